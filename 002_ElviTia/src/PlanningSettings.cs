namespace ElviTia;

/// <summary>The planning models that have a price in Account.Quote, and the reasoning efforts they accept.</summary>
public static class PlanningSettings
{
    public static readonly string[] Models = ["gpt-6-astra", "gpt-6-sol", "gpt-6-luna"];
    public static readonly string[] Efforts = ["minimal", "low", "medium", "high"];

    public static void Validate(string model, string effort)
    {
        if (!Models.Contains(model)) throw new InvalidDataException("Choose a supported planning model.");
        if (!Efforts.Contains(effort)) throw new InvalidDataException("Choose a valid AI effort: low, medium or high.");
    }
}
