namespace ElviTia;

/// <summary>The editable preview cannot be built from the saved model. Missing lists what the model lacks; an empty list allows a plain mesh preview instead.</summary>
public sealed class ScenePreviewUnavailableException(string message, string[] missing) : IOException(message)
{
    public string[] Missing { get; } = missing;
}
