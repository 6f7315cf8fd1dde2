namespace ElviTia;

/// <summary>
/// The owner's direct OpenAI key route, kept by Vault. Enabled is fixed when the app is compiled: it is
/// on only in a build compiled with the OWNER_BUILD symbol, so a customer build always goes through the
/// backend and its credit checks.
/// </summary>
public static class OwnerApi
{
#if OWNER_BUILD
    public const bool Enabled = true;
#else
    public const bool Enabled = false;
#endif
    public static bool HasKey => Enabled && !string.IsNullOrWhiteSpace(Vault.Load());
    public static string RequireKey() => Enabled && Vault.Load() is { } key && !string.IsNullOrWhiteSpace(key)
        ? key : throw new InvalidOperationException("Configure the owner API key before AI planning.");
}
