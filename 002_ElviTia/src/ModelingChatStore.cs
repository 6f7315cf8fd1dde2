namespace ElviTia;

/// <summary>Model values that mark chat entries and revisions made without a planning model.</summary>
public static class ModelingChatStore
{
    /// <summary>A revision produced by the appearance (render colour) flow; its Plan text is the reply.</summary>
    public const string AppearanceModel = "appearance";
    /// <summary>A sent message whose revision has not been recorded yet.</summary>
    public const string PendingMessage = "pending";
}
