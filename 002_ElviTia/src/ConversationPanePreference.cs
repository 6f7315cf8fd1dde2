namespace ElviTia;

/// <summary>The conversation composer height in pixels, kept in conversation-pane.json.</summary>
public sealed class ConversationPanePreference
{
    public double ComposerHeight { get; set; }
}
