/*
 * Immutable record holding a user's id, email, optional name and photo URL.
 */
namespace ElviTia.Identity;

public sealed record IdentityProfile(string UserId, string Email, string? DisplayName, string? PhotoUrl);
