/*
 * Builds a rounded, left-aligned note whose text lists the coin charge for six kinds of paid work;
 * each figure comes from BusinessPricing.WorkCredits, looked up by a fixed key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElviTia.Commercial;

namespace ElviTia;

/// <summary>The chat note on a new design that lists the standard coin charge of each kind of paid work.</summary>
public static class CustomerCoins
{
    public static Border Create()
    {
        var pricing = new BusinessPricing();
        // Each tuple pairs the label shown to the customer with the key passed to WorkCredits, so
        // adding a kind of work means adding one tuple here. N0 formats the charge as a grouped
        // whole number in the current culture, for example 1200 becomes "1,200".
        var kinds = new[] { ("Base design", "base-design"), ("Upper design", "upper-design"), ("Loft edit", "loft-edit"), ("Pelmet / AC", "pelmet-ac"), ("Blinds", "blinds"), ("Wall art", "wall-art") };
        // The left alignment, a 50 px right margin and a 680 px maximum width set the note's
        // position and width.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(236, 242, 235)), CornerRadius = new CornerRadius(12), Padding = new Thickness(13, 10, 13, 10),
            Margin = new Thickness(0, 5, 50, 5), HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 680,
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(32, 58, 60)),
                Text = "Design Credits (coins) are charged only after a change is saved: " + string.Join(" · ", kinds.Select(k => $"{k.Item1} {pricing.WorkCredits(k.Item2):N0}")) + ". AI requests show their coin reserve before they start; your account balance decides what can run."
            }
        };
    }
}
