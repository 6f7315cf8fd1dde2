using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>Text shown to customers: no internal part ids, provider names or marker prefixes.</summary>
public static class CustomerCopy
{
    public static string Clean(string text)
    {
        text = Regex.Replace(text ?? "", @"\bLocal appliance:\s*", "");
        text = Regex.Replace(text, @"\s*\((?:id|ids|object|objects)\s*:?\s*[A-Za-z][A-Za-z0-9_]*(?:\s*,\s*[A-Za-z][A-Za-z0-9_]*)*\)", "", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"\b(?:OpenAI|ChatGPT)\b", "Console 3D");
        return Regex.Replace(text, @"[ \t]+", " ").Trim();
    }

    /// <summary>A finished step: the AI summary, or the customer's own request when the work ran locally.</summary>
    public static string Completed(string text, bool ai)
    {
        text = Clean(text);
        if (text.Length == 0) return "Model ready.";
        return ai ? text : "Done: " + text.TrimEnd('.') + ".";
    }

    /// <summary>Progress while a job runs: one line, ending in an ellipsis.</summary>
    public static string Working(string text)
    {
        var line = Clean(text).Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        return line.Length == 0 ? "Working…" : line.TrimEnd('.', '…') + "…";
    }
}
