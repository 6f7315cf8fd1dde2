namespace ElviTia;

/// <summary>The kind of change a modeling task makes.</summary>
public static class RevisionKinds
{
    public const string AddSmallObject = "add-small-object";
}
