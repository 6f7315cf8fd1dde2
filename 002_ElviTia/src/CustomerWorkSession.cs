namespace ElviTia;

/// <summary>
/// Whether paid work may start: HasAccess holds the backend's last answer for the signed-in account
/// and is false until one confirms a live, verified account with available credits.
/// </summary>
public sealed class CustomerWorkSession
{
    public bool HasAccess { get; private set; }

    /// <summary>Reads the balance again; a failed read revokes access and propagates.</summary>
    public async Task EnforceAsync()
    {
        try { HasAccess = CustomerWorkAccess.HasCredits(await CustomerAccount.Billing(), 1); }
        catch { HasAccess = false; throw; }
    }

    /// <summary>As EnforceAsync, but a failure only leaves access revoked.</summary>
    public async Task RefreshSilentlyAsync(CancellationToken ct)
    {
        try { await EnforceAsync().WaitAsync(ct); }
        catch (Exception) { HasAccess = false; }
    }
}
