namespace ElviTia;

/// <summary>A plan move of objects of a run by X and Y millimetres.</summary>
public sealed record LocalMoveRequest(string Run, string[] Ids, double X, double Y);
