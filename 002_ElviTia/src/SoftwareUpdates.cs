namespace ElviTia;

public static class SoftwareUpdates
{
    /// <summary>The running build's assembly version; 0.0.0 when it carries none.</summary>
    public static Version Installed => typeof(SoftwareUpdates).Assembly.GetName().Version ?? new Version(0, 0, 0);
}
