/*
 * Builds a WPF panel of credit top-up buttons, one per plan in PlanCatalog.AvailablePlans, with a
 * status line beneath them, and detects server text asking for more coins. Each click hands its
 * plan to the caller's open callback. The whole button row stays disabled until that task
 * finishes, and any exception message appears in the status line.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ElviTia.Commercial;

namespace ElviTia;

public static class CreditTopUps
{
    /// <summary>
    /// Returns true only when all three phrases appear, in any letter case, so a message carrying
    /// just one of them does not offer top-ups.
    /// </summary>
    public static bool Needed(string text) => text.Contains("API task reserve required:", StringComparison.OrdinalIgnoreCase) && text.Contains("Add at least", StringComparison.OrdinalIgnoreCase) && text.Contains("more coins", StringComparison.OrdinalIgnoreCase);
    public static StackPanel Create(Func<CreditPlan, Task> open)
    {
        StackPanel root = new() { Margin = new Thickness(0, 10, 0, 0) };
        WrapPanel buttons = new();
        root.Children.Add(buttons);
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
        root.Children.Add(status);
        foreach (CreditPlan plan in PlanCatalog.AvailablePlans)
        {
            StackPanel content = new();
            content.Children.Add(new TextBlock { Text = plan.Name, FontWeight = FontWeights.SemiBold });
            // N0 formats with the current culture's grouping and no decimals, e.g. 1500 credits
            // reads "Add 1,500 credits" under an English culture.
            content.Children.Add(new TextBlock { Text = $"Add {plan.Credits:N0} credits" });
            content.Children.Add(new TextBlock { Text = $"₹{plan.PriceInr:N0}", FontSize = 11 });
            Button btn = new() { Content = content, Tag = plan, Margin = new Thickness(3), Padding = new Thickness(10, 8, 10, 8) };
            buttons.Children.Add(btn);
            AutomationProperties.SetName(btn, $"{plan.Name}: Add {plan.Credits:N0} credits");
            btn.Click += async (_, _) =>
            {
                // Ignores a click that arrives while another plan's open task is still running.
                if (!buttons.IsEnabled) return;
                buttons.IsEnabled = false; status.Text = "";
                try { await open(plan); }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { buttons.IsEnabled = true; }
            };
        }
        return root;
    }
}
