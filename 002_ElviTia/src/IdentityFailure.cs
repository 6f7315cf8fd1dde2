namespace ElviTia.Identity;

/// <summary>An error reply of the sign-in service. RequiresSignIn marks codes after which the stored session is unusable.</summary>
public sealed class IdentityFailure(string message, string code) : Exception(message)
{
    public string Code { get; } = code;
    public bool RequiresSignIn => Code is "TOKEN_EXPIRED" or "USER_DISABLED" or "USER_NOT_FOUND" or "INVALID_REFRESH_TOKEN" or "INVALID_ID_TOKEN" or "SESSION_MISMATCH";
}
