namespace ElviTia.Identity;

/// <summary>A signed-in Firebase user; the refresh token renews IdToken when ExpiresAt is near.</summary>
public sealed record IdentitySession(string UserId, string Email, string? DisplayName, string IdToken, string RefreshToken, DateTimeOffset ExpiresAt);
