namespace ElviTia;

/// <summary>One explicit non-empty material/element conjunction.</summary>
public sealed record ObjectGroup(string Tag, string Name, string[] ObjectIds);
