/*
 * Runs the identity client against a fake HTTP handler that returns one fixed status and body and
 * records each request's address and body. The tests cover three cases: a sign-in reply is mapped
 * into a session, an error reply becomes an IdentityFailure that says whether the user must sign
 * in again, and a refresh keeps the user's fields while replacing the tokens and the expiry.
 */
using System.Net;
using ElviTia.Identity;

namespace ElviTia.Tests;

public class IdentityTests
{
    /// <summary>
    /// Every request gets the same status and body. Requests lets a test check the URL and body
    /// that were actually sent. Content is read unconditionally, so every request sent through this
    /// fake must carry a body.
    /// </summary>
    sealed class FakeServer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<(Uri Uri, string Body)> Requests { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add((request.RequestUri!, await request.Content!.ReadAsStringAsync(ct)));
            return new(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// The URL assertions show that "KEY" becomes the key query parameter and that the third and
    /// fourth values are the bases for sign-in and token calls.
    /// </summary>
    static readonly CustomerConfiguration configuration = new("http://127.0.0.1/backend/", "KEY", "http://127.0.0.1/identity/v1/", "http://127.0.0.1/token/v1/", "", "", "", "");

    static FirebaseIdentity Identity(FakeServer server) => new(new HttpClient(server), configuration);

    [Fact]
    public async Task SignInTurnsReplyIntoSession()
    {
        var server = new FakeServer(HttpStatusCode.OK, """{"localId":"u1","email":"a@b.in","displayName":"","idToken":"id1","refreshToken":"r1","expiresIn":"3600"}""");
        var session = await Identity(server).SignIn("a@b.in", "secret", false);
        // An empty displayName in the reply comes back as null, not as an empty string.
        Assert.Equal(("u1", "a@b.in", null, "id1", "r1"), (session.UserId, session.Email, session.DisplayName, session.IdToken, session.RefreshToken));
        // The string "3600" is treated as seconds and turned into an absolute expiry. The 59–60
        // minute window leaves room for the time the test takes.
        Assert.InRange(session.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(60));
        Assert.Equal("http://127.0.0.1/identity/v1/accounts:signInWithPassword?key=KEY", server.Requests[0].Uri.AbsoluteUri);
        Assert.Contains("\"returnSecureToken\":true", server.Requests[0].Body);
    }

    [Theory]
    [InlineData("TOKEN_EXPIRED", true)]
    [InlineData("INVALID_PASSWORD : The password is invalid.", false)]
    public async Task ErrorReplyBecomesIdentityFailure(string message, bool requiresSignIn)
    {
        // With three dollar signs, single braces stay literal JSON and only {{{message}}} is
        // interpolated.
        var server = new FakeServer(HttpStatusCode.BadRequest, $$$"""{"error":{"code":400,"message":"{{{message}}}"}}""");
        var failure = await Assert.ThrowsAsync<IdentityFailure>(() => Identity(server).SignIn("a@b.in", "wrong", false));
        // A TOKEN_EXPIRED reply must require signing in again, while a wrong password must not.
        Assert.Equal(requiresSignIn, failure.RequiresSignIn);
    }

    [Fact]
    public async Task RefreshKeepsUserAndReplacesToken()
    {
        var server = new FakeServer(HttpStatusCode.OK, """{"id_token":"id2","refresh_token":"r2","expires_in":"3600","user_id":"u1"}""");
        // The old session starts with an empty IdToken and DateTimeOffset.MinValue, so the test
        // can see both values replaced.
        var old = new IdentitySession("u1", "a@b.in", "Asha", "", "r1", DateTimeOffset.MinValue);
        var session = await Identity(server).Refresh(old);
        // The expected session is the old one with three fields swapped. ExpiresAt is copied from
        // the result because it depends on the clock.
        Assert.Equal(old with { IdToken = "id2", RefreshToken = "r2", ExpiresAt = session.ExpiresAt }, session);
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(59));
        // The refresh request is a form-encoded body that carries the old session's refresh token.
        Assert.Equal(("http://127.0.0.1/token/v1/token?key=KEY", "grant_type=refresh_token&refresh_token=r1"), (server.Requests[0].Uri.AbsoluteUri, server.Requests[0].Body));
    }
}
