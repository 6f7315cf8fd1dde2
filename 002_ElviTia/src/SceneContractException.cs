namespace ElviTia;

/// <summary>A saved model does not meet the editable scene contract. Missing names the absent parts.</summary>
public sealed class SceneContractException(string message, string[] missing) : Exception(message)
{
    public string[] Missing { get; } = missing;
}
