namespace ElviTia;

/// <summary>
/// The owner's direct OpenAI key route, kept by Vault. Enabled is fixed when the app is compiled and is
/// off: a customer build always goes through the backend and its credit checks.
/// </summary>
public static class OwnerApi
{
    public const bool Enabled = false;
    public static bool HasKey => Enabled && !string.IsNullOrWhiteSpace(Vault.Load());
    public static string RequireKey() => Enabled && Vault.Load() is { } key && !string.IsNullOrWhiteSpace(key)
        ? key : throw new InvalidOperationException("Configure the owner API key before AI planning.");
}
