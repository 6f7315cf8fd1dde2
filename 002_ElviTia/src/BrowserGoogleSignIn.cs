/*
 * Signs a user in with Google through the system browser and a loopback HTTP listener, then turns
 * the result into an IdentitySession. SignIn picks a free port, opens the authorization URL with a
 * random state and a PKCE challenge, and waits for the single redirect. It answers the browser
 * with a short page, then exchanges the code and verifier at the token URL. The returned ID token
 * goes to signInWithIdp through FirebaseIdentity.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ElviTia.Identity;

/// <summary>
/// Google sign-in in the system browser: an authorization-code request with PKCE redirects to a
/// loopback listener, the code is exchanged for a Google ID token, and Firebase signInWithIdp turns
/// that into an IdentitySession.
/// </summary>
public sealed class BrowserGoogleSignIn(HttpClient http, CustomerConfiguration configuration)
{
    public async Task<IdentitySession> SignIn(Func<Uri, Process> open, Action<string> progress, CancellationToken ct)
    {
        int port;
        // Binding port 0 lets the system choose a free loopback port; the probe is stopped so the
        // HttpListener can take that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        string redirect = $"http://127.0.0.1:{port}/", state = Random(), verifier = Random();
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        // S256 challenge: the base64url SHA-256 of the verifier. Only the verifier itself is sent
        // later, in the token exchange.
        string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        using (open(new Uri($"{configuration.GoogleAuthorizationUrl}?client_id={Uri.EscapeDataString(configuration.GoogleClientId)}&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code&scope=openid%20email%20profile&state={state}&code_challenge={challenge}&code_challenge_method=S256&prompt=select_account"))) { }
        progress("Continue signing in with Google in your browser.");
        HttpListenerContext context;
        // Cancelling stops the listener, which makes the pending wait throw; that exception is
        // rethrown as a cancellation.
        using (ct.Register(listener.Stop))
        {
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
        var query = context.Request.QueryString;
        // The redirect is accepted only when its state matches the value sent and a code is
        // present.
        bool accepted = query["state"] == state && !string.IsNullOrEmpty(query["code"]);
        byte[] page = Encoding.UTF8.GetBytes($"<html><body><p>{(accepted ? "Signed in. You can close this window and return to ElviTia." : "Sign-in was not completed. Return to ElviTia and try again.")}</p></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, ct);
        context.Response.Close();
        // The browser already has its page before this failure. A returned error such as
        // access_denied becomes ACCESS_DENIED.
        if (!accepted) throw new IdentityFailure("Google sign-in was cancelled or did not complete.", (query["error"] ?? "GOOGLE_SIGN_IN_FAILED").ToUpperInvariant());
        progress("Completing sign-in…");
        var firebase = new FirebaseIdentity(http, configuration);
        var google = await firebase.Send(configuration.GoogleTokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = query["code"]!, ["client_id"] = configuration.GoogleClientId, ["client_secret"] = configuration.GoogleClientSecret,
            ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code", ["code_verifier"] = verifier
        }));
        // GetProperty throws if the token response has no id_token.
        string idToken = google.GetProperty("id_token").GetString()!;
        return await firebase.Session("accounts:signInWithIdp", new { requestUri = redirect, postBody = $"id_token={idToken}&providerId=google.com", returnSecureToken = true, returnIdpCredential = true });
    }

    static string Random() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
