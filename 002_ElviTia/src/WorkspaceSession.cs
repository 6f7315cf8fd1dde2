namespace ElviTia;

/// <summary>Settings shared by the workspace windows in this session.</summary>
public static class WorkspaceSession
{
    public static SessionSettings Settings { get; } = new();

    public sealed class SessionSettings
    {
        /// <summary>The saved preview measurement unit.</summary>
        public string MeasurementUnits => MeasurementSettings.Read("Feet / Inches").Units;
    }
}
