/*
 * Repairs known garbled character sequences in display text by replacing each one with the symbol
 * it should show: arrows, a check mark, dashes, an ellipsis, a middle dot, curly quotes, a
 * multiplication sign, a degree sign and a rupee sign.
 */
using System;

namespace ElviTia;

public static class UiText
{
    public static string Clean(string text)
    {
        // Most symbols are listed twice: once in a printable spelling and once with control
        // characters in the U+0080 to U+009F range. The replacements are ordinal and independent,
        // and no replacement symbol contains a search sequence, so the order of the calls does not
        // change the result.
        text = text.Replace("â†’", "→", StringComparison.Ordinal);
        text = text.Replace("â\u0086\u0092", "→", StringComparison.Ordinal);
        text = text.Replace("â\u0086\u0090", "←", StringComparison.Ordinal);
        text = text.Replace("âœ“", "✓", StringComparison.Ordinal);
        text = text.Replace("â\u009C\u0093", "✓", StringComparison.Ordinal);
        text = text.Replace("â€”", "—", StringComparison.Ordinal);
        text = text.Replace("â\u0080\u0094", "—", StringComparison.Ordinal);
        text = text.Replace("â€“", "–", StringComparison.Ordinal);
        text = text.Replace("â\u0080\u0093", "–", StringComparison.Ordinal);
        text = text.Replace("â€¦", "…", StringComparison.Ordinal);
        text = text.Replace("â\u0080¦", "…", StringComparison.Ordinal);
        text = text.Replace("Â·", "·", StringComparison.Ordinal);
        text = text.Replace("â€™", "’", StringComparison.Ordinal);
        text = text.Replace("â\u0080\u0099", "’", StringComparison.Ordinal);
        text = text.Replace("â€˜", "‘", StringComparison.Ordinal);
        text = text.Replace("â\u0080\u0098", "‘", StringComparison.Ordinal);
        text = text.Replace("â€œ", "“", StringComparison.Ordinal);
        text = text.Replace("â\u0080\u009C", "“", StringComparison.Ordinal);
        text = text.Replace("â\u0080\u009D", "”", StringComparison.Ordinal);
        text = text.Replace("Ã—", "×", StringComparison.Ordinal);
        text = text.Replace("Ã\u0097", "×", StringComparison.Ordinal);
        text = text.Replace("Â°", "°", StringComparison.Ordinal);
        text = text.Replace("â‚¹", "₹", StringComparison.Ordinal);
        text = text.Replace("â\u0082¹", "₹", StringComparison.Ordinal);
        return text;
    }
}
