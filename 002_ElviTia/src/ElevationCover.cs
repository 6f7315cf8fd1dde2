namespace ElviTia;

/// <summary>
/// A closed front's outline on an elevation sheet (sheet units), and how far it stands in front of
/// the wall surface. Lines of parts behind it are hidden inside the outline.
/// </summary>
public sealed record ElevationCover(string Id, double Left, double Right, double Bottom, double Top, double Front);
