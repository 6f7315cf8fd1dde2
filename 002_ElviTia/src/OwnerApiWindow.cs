/*
 * Builds a fixed-width dialog entirely in code: a heading, a line saying whether a key is stored,
 * a password box, a red error line and three buttons. Save hands the typed key to Vault.Save and
 * Clear removes the stored entry through Vault.Delete. On success either one closes the dialog
 * with a true result. If either throws, the dialog stays open and shows the exception message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

/// <summary>
/// Owner builds only (OwnerApi.Enabled): enters or clears the owner's OpenAI API key, which Vault
/// keeps in Windows Credential Manager.
/// </summary>
public sealed class OwnerApiWindow : Window
{
    public OwnerApiWindow()
    {
        Title = "Owner API key"; Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(20) }; Content = root;
        root.Children.Add(new TextBlock { Text = "OpenAI API key", FontSize = 22 });
        // The stored or not-stored wording is read once through OwnerApi.HasKey while the window
        // is built. It does not change while the dialog stays open.
        root.Children.Add(new TextBlock { Text = (OwnerApi.HasKey ? "A key is stored. " : "No key is stored. ") + "AI requests go straight to OpenAI with this key and are billed to its account; no Design Credits are used.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        var key = new PasswordBox { Margin = new Thickness(0, 0, 0, 8) }; root.Children.Add(key);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(0, 0, 0, 8) }; root.Children.Add(error);
        var actions = new WrapPanel(); root.Children.Add(actions);
        // IsDefault lets Enter press Save, and IsCancel on the Cancel button lets Escape close the
        // dialog without setting a result.
        var save = new Button { Content = "Save key", IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
        var clear = new Button { Content = "Clear stored key", Margin = new Thickness(0, 0, 6, 0) };
        actions.Children.Add(save); actions.Children.Add(clear); actions.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        save.Click += (_, _) =>
        {
            // The key is read from the PasswordBox only at this moment. Setting DialogResult is
            // what closes the dialog.
            try { Vault.Save(key.Password); DialogResult = true; }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        clear.Click += (_, _) =>
        {
            try { Vault.Delete("ElviTia/OpenAI"); DialogResult = true; }
            catch (Exception ex) { error.Text = ex.Message; }
        };
    }
}
