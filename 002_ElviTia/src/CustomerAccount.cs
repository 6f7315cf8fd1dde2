/*
 * Holds the single signed-in customer session for the process and exposes sign-in, sign-out, token
 * and billing calls around it. Reads and changes of the session go through the one-slot gate. The
 * session is loaded lazily from Vault and saved back without its ID token or expiry, so the first
 * Token or LoadProfile after a restart refreshes it. When an identity call reports that sign-in is
 * required, the stored credential is deleted and the failure is rethrown. Billing sends the
 * current token to the backend, and BalanceText formats its result.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using ElviTia.Identity;

namespace ElviTia;

public static class CustomerAccount
{
    const string Credential = "ElviTia/CustomerSession";
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches callers such as Billing as a non-success
    /// status.
    /// </summary>
    static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// SemaphoreSlim is not re-entrant, so code that already holds the gate calls Identity directly
    /// rather than Token.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1, 1);
    static IdentitySession? session; static bool loaded;
    static readonly JsonSerializerOptions options = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Reads and parses customer-config.json beside the executable on every access.
    /// </summary>
    public static CustomerConfiguration Configuration => JsonSerializer.Deserialize<CustomerConfiguration>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "customer-config.json")), options) ?? throw new InvalidOperationException("Account configuration unavailable.");
    static FirebaseIdentity Identity => new(http, Configuration);
    public static string? Email => session?.Email;
    internal static string? UserId => session?.UserId;
    public static string? DisplayName => session?.DisplayName;
    public static string? PhotoUrl { get; private set; }

    /// <summary>Refreshes profile display data and clears an unrecoverable session only.</summary>
    public static async Task LoadProfile()
    {
        await gate.WaitAsync();
        try
        {
            Load();
            if (session is null) return;
            // Refreshes when the token expires within two minutes; a session restored by Load has
            // ExpiresAt at MinValue and always refreshes here.
            if (session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(2)) session = await Identity.Refresh(session);
            IdentityProfile profile = await Identity.Profile(session.IdToken);
            if (profile.UserId != session.UserId) throw new IdentityFailure("Account session does not match this application.", "SESSION_MISMATCH");
            session = session with { DisplayName = profile.DisplayName, Email = profile.Email };
            PhotoUrl = profile.PhotoUrl;
            Save();
        }
        catch (IdentityFailure failure) when (failure.RequiresSignIn)
        {
            session = null; PhotoUrl = null; loaded = true; Vault.Delete(Credential); throw;
        }
        finally { gate.Release(); }
    }

    static void Load()
    {
        // loaded is never reset to false in this class, so the vault is read at most once per
        // process.
        if (loaded) return;
        string? encoded = Vault.Load(Credential);
        session = encoded is null ? null : JsonSerializer.Deserialize<IdentitySession>(encoded, options);
        loaded = true;
    }

    static void Save()
    {
        // Stores the session without its ID token and expiry, so a reloaded session has an empty
        // token that must be refreshed before use.
        if (session is not null) Vault.SaveSession(JsonSerializer.Serialize(session with { IdToken = "", ExpiresAt = DateTimeOffset.MinValue }, options), Credential);
    }

    public static async Task SignIn(string email, string password, bool create)
    {
        await gate.WaitAsync();
        try { PhotoUrl = null; session = await Identity.SignIn(email, password, create); loaded = true; Save(); }
        finally { gate.Release(); }
        // Runs after the gate is released because Token acquires the gate itself.
        if (create) await Identity.VerifyEmail(await Token());
    }

    public static async Task SignInGoogle(Action<string> progress, CancellationToken ct)
    {
        using HttpClient browserHttp = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(120) };
        await gate.WaitAsync(ct);
        try
        {
            session = await new BrowserGoogleSignIn(browserHttp, Configuration).SignIn(uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })!, progress, ct);
            PhotoUrl = null;
            loaded = true;
            Save();
        }
        finally { gate.Release(); }
    }

    public static async Task<string> Token(bool force = false)
    {
        await gate.WaitAsync();
        try
        {
            Load();
            if (session is null) throw new InvalidOperationException("Sign in to your account before using online services.");
            // force refreshes even a token that is still valid, and the refreshed session is saved
            // so its other fields persist.
            if (force || session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(2)) { session = await Identity.Refresh(session); Save(); }
            return session.IdToken;
        }
        catch (IdentityFailure failure) when (failure.RequiresSignIn)
        {
            session = null; PhotoUrl = null; loaded = true; Vault.Delete(Credential); throw;
        }
        finally { gate.Release(); }
    }

    public static async Task SignOut()
    {
        await gate.WaitAsync();
        try { Vault.Delete(Credential); session = null; PhotoUrl = null; loaded = true; }
        finally { gate.Release(); }
    }

    public static async Task VerifyEmail()
    {
        await Identity.VerifyEmail(await Token());
    }

    public static Task Reset(string email)
    {
        return Identity.ResetPassword(email);
    }

    public sealed record BillingState(string Mode, bool CheckoutEnabled, bool HasPurchase, decimal AvailableCredits, bool EmailVerified, decimal RenderCredits = 50m);
    /// <summary>Authoritative server-side billing/credit read. Balance text alone is never cached as entitlement.</summary>
    public static async Task<BillingState> Billing()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Configuration.Backend(), "v1/billing"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Token());
        using var response = await http.SendAsync(request);
        // Any non-success status becomes one generic error for the caller to show.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Could not verify your purchase status. Please retry from My account.");
        return JsonSerializer.Deserialize<BillingState>(await response.Content.ReadAsStringAsync(), options) ?? throw new InvalidDataException("Invalid billing response.");
    }

    /// <summary>
    /// Credits are floored before formatting, e.g. 12.7 shows as 12. Mode "test" switches the
    /// label, and an unverified email adds a third line.
    /// </summary>
    public static string BalanceText(BillingState state) => $"{Email}\n{decimal.Floor(state.AvailableCredits):N0} {(state.Mode == "test" ? "TEST credits (not spendable on live services)" : "Design Credits available")}" + (state.EmailVerified ? "" : "\nVerify your email before purchasing.");
    public static async Task<string> Balance() => BalanceText(await Billing());
}
