namespace ElviTia;

public static class LayoutOptionList
{
    /// <summary>The option's position in the list, matched by its number; -1 when it is not listed.</summary>
    public static int IndexOfOption(IReadOnlyList<LayoutOption> options, LayoutOption option)
    {
        for (int i = 0; i < options.Count; i++) if (options[i].Number == option.Number) return i;
        return -1;
    }
}
