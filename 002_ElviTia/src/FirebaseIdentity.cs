/*
 * Wraps the Firebase Identity Toolkit and secure-token REST calls: sign-up and sign-in, token
 * refresh, profile lookup, and verification and password-reset emails. Every call posts through
 * Send, which returns the parsed JSON body on success. On failure, Send turns the service's error
 * code into a customer message inside an IdentityFailure. Each session stores an absolute expiry
 * computed from the reply's lifetime in seconds when the reply arrives.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElviTia.Identity;

/// <summary>Firebase email/password sign-in over the Identity Toolkit and secure-token REST endpoints.</summary>
public sealed class FirebaseIdentity(HttpClient http, CustomerConfiguration configuration)
{
    /// <summary>
    /// The create flag chooses accounts:signUp over signInWithPassword. returnSecureToken makes the
    /// reply include the id and refresh tokens that Session reads.
    /// </summary>
    public Task<IdentitySession> SignIn(string email, string password, bool create) =>
        Session(create ? "accounts:signUp" : "accounts:signInWithPassword", new { email, password, returnSecureToken = true });

    public async Task<IdentitySession> Refresh(IdentitySession session)
    {
        // A refresh goes to the secure-token endpoint with a form-encoded body and snake_case
        // fields. The identity calls instead send JSON and receive camelCase fields.
        var reply = await Send(configuration.TokenUrl.TrimEnd('/') + "/token?key=" + Uri.EscapeDataString(configuration.ApiKey),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = session.RefreshToken }));
        // The with expression keeps the user id, email and display name of the old session and
        // replaces only the tokens and the expiry.
        return session with { IdToken = reply.GetProperty("id_token").GetString()!, RefreshToken = reply.GetProperty("refresh_token").GetString()!, ExpiresAt = Expiry(reply.GetProperty("expires_in")) };
    }

    public async Task<IdentityProfile> Profile(string idToken)
    {
        // A missing or empty users array is reported as USER_NOT_FOUND.
        var users = (await Identity("accounts:lookup", new { idToken })).TryGetProperty("users", out var u) ? u.EnumerateArray().ToList() : [];
        if (users.Count == 0) throw new IdentityFailure("This account no longer exists. Sign in again.", "USER_NOT_FOUND");
        return new(users[0].GetProperty("localId").GetString()!, Text(users[0], "email") ?? "", Text(users[0], "displayName"), Text(users[0], "photoUrl"));
    }

    public Task VerifyEmail(string idToken) => Identity("accounts:sendOobCode", new { requestType = "VERIFY_EMAIL", idToken });

    public Task ResetPassword(string email) => Identity("accounts:sendOobCode", new { requestType = "PASSWORD_RESET", email });

    /// <summary>
    /// GetProperty throws when localId, idToken, refreshToken or expiresIn is missing. Email and
    /// display name are optional.
    /// </summary>
    internal async Task<IdentitySession> Session(string endpoint, object body)
    {
        var reply = await Identity(endpoint, body);
        return new(reply.GetProperty("localId").GetString()!, Text(reply, "email") ?? "", Text(reply, "displayName"), reply.GetProperty("idToken").GetString()!, reply.GetProperty("refreshToken").GetString()!, Expiry(reply.GetProperty("expiresIn")));
    }

    Task<JsonElement> Identity(string endpoint, object body) =>
        Send(configuration.IdentityUrl.TrimEnd('/') + "/" + endpoint + "?key=" + Uri.EscapeDataString(configuration.ApiKey), JsonContent.Create(body));

    internal async Task<JsonElement> Send(string url, HttpContent content)
    {
        using var response = await http.PostAsync(url, content);
        string text = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode) return JsonSerializer.Deserialize<JsonElement>(text);
        string? error = null;
        // The error field may be a plain string or an object with a message. Any parse or shape
        // failure leaves error null.
        try { var e = JsonSerializer.Deserialize<JsonElement>(text).GetProperty("error"); error = e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetProperty("message").GetString(); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        // The code is the text before the first colon, upper-cased: "WEAK_PASSWORD : Password
        // should be…" gives WEAK_PASSWORD. With no readable error, a 503 reply gives HTTP_503.
        string code = error?.Split(':')[0].Trim().ToUpperInvariant() ?? $"HTTP_{(int)response.StatusCode}";
        throw new IdentityFailure(code switch
        {
            "EMAIL_EXISTS" => "An account already exists for this email.",
            "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS" => "The email or password is incorrect.",
            "WEAK_PASSWORD" => "Use a password of at least 6 characters.",
            "TOO_MANY_ATTEMPTS_TRY_LATER" => "Too many attempts. Try again later.",
            "USER_DISABLED" => "This account has been disabled.",
            "TOKEN_EXPIRED" or "USER_NOT_FOUND" or "INVALID_REFRESH_TOKEN" or "INVALID_ID_TOKEN" => "Your session has ended. Sign in again.",
            _ => $"Account service error ({code})."
        }, code);
    }

    /// <summary>
    /// Returns null for an absent, non-string or empty value.
    /// </summary>
    static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// The lifetime arrives as a string of seconds: "3600" gives the current UTC time plus one
    /// hour.
    /// </summary>
    static DateTimeOffset Expiry(JsonElement seconds) => DateTimeOffset.UtcNow.AddSeconds(double.Parse(seconds.GetString()!, CultureInfo.InvariantCulture));
}
