namespace ElviTia;

public sealed class ModelingChatEntry
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Detail { get; set; } = "";
    public string Text { get; set; } = "";
    public string[] SelectedObjectIds { get; set; } = Array.Empty<string>();
    public string? WindowAction { get; set; } = "";
    public string? EffectiveText { get; set; } = "";
    public string[] Attachments { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Both timestamps stay null until set by the caller.
    /// </summary>
    public DateTime? SentAt { get; set; } = null;
    public DateTime? FinishedAt { get; set; } = null;
    public string? CompletedRun { get; set; } = "";
    public string Status { get; set; } = "Sent";
    public bool AdditionsOnly { get; set; } = false;
    public int HistoryCount { get; set; } = 0;
    /// <summary>The manifest of the revision this message produced; empty until it has one.</summary>
    public string Manifest { get; set; } = "";
    /// <summary>The model that answered, or a ModelingChatStore marker.</summary>
    public string Model { get; set; } = ModelingChatStore.PendingMessage;
}
