namespace ElviTia;

/// <summary>customer-config.json beside the executable: the backend and sign-in addresses and the public client identifiers.</summary>
public sealed record CustomerConfiguration(string BackendUrl, string ApiKey, string IdentityUrl, string TokenUrl, string GoogleClientId, string GoogleClientSecret, string GoogleAuthorizationUrl, string GoogleTokenUrl)
{
    public Uri Backend() => new(BackendUrl);
}
