/*
 * A dialog for managing the customer account. Each action button runs its CustomerAccount
 * operation through Run, which disables every action and shows the outcome on the status line. Run
 * then refreshes the account view through ShowAccount, and loading the profile on open goes
 * through the same path. Google sign-in keeps its token source in a field so that closing the
 * window cancels it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

/// <summary>
/// My account: email sign-in, account creation, Google sign-in, email verification, password reset
/// and sign-out, each through CustomerAccount. The balance shown is read from the backend.
/// </summary>
public sealed class CustomerAccountWindow : Window
{
    readonly AccountAvatar avatar = new();
    readonly TextBlock account = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(0, 10, 0, 0) };
    readonly TextBox email = new() { Margin = new Thickness(0, 2, 0, 8) };
    readonly PasswordBox password = new() { Margin = new Thickness(0, 2, 0, 10) };
    /// <summary>
    /// Enabled only while an account email is known; ShowAccount sets them after each operation.
    /// </summary>
    readonly Button verify, signOut;
    readonly List<Button> buttons = [];
    CancellationTokenSource? google;

    public CustomerAccountWindow()
    {
        Title = "My account"; Width = 440; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(20) }; Content = root;
        root.Children.Add(new TextBlock { Text = "My account", FontSize = 22, Margin = new Thickness(0, 0, 0, 12) });
        root.Children.Add(avatar); root.Children.Add(account);
        root.Children.Add(new TextBlock { Text = "Email" }); root.Children.Add(email);
        root.Children.Add(new TextBlock { Text = "Password" }); root.Children.Add(password);
        var actions = new WrapPanel(); root.Children.Add(actions);
        // Registers a button that runs its operation through Run and shows done on success.
        Button Add(string text, Func<Task> run, string done)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6) };
            button.Click += async (_, _) => await Run(run, done);
            actions.Children.Add(button); buttons.Add(button); return button;
        }
        Add("Sign in", () => CustomerAccount.SignIn(email.Text.Trim(), password.Password, false), "Signed in.");
        // Account creation is the same SignIn call with the last argument true.
        Add("Create account", () => CustomerAccount.SignIn(email.Text.Trim(), password.Password, true), "Account created. Open the link in the verification email we sent you.");
        Add("Sign in with Google", SignInGoogle, "Signed in with Google.");
        Add("Update session", () => CustomerAccount.Token(true), "Session updated.");
        Add("Reset password", () => CustomerAccount.Reset(email.Text.Trim()), "Password reset email sent.");
        verify = Add("Verify email", CustomerAccount.VerifyEmail, "Verification email sent. Open its link, then reopen My account.");
        signOut = Add("Sign out", CustomerAccount.SignOut, "Signed out.");
        root.Children.Add(status);
        root.Children.Add(new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) });
        // The profile load uses an empty done message, so a successful load leaves the status
        // blank.
        Loaded += async (_, _) => await Run(CustomerAccount.LoadProfile, "");
        Closed += (_, _) => google?.Cancel();
    }

    async Task SignInGoogle()
    {
        // The same source is held in google so that closing the window cancels the browser wait.
        // It is cleared and disposed when sign-in ends.
        using var cancel = google = new CancellationTokenSource();
        // Progress messages are marshalled to the window's thread before the status is set.
        try { await CustomerAccount.SignInGoogle(message => Dispatcher.Invoke(() => status.Text = message), cancel.Token); }
        finally { google = null; }
    }

    /// <summary>Runs one account operation with every action disabled, then shows the account as it now stands.</summary>
    async Task Run(Func<Task> operation, string done)
    {
        foreach (var button in buttons) button.IsEnabled = false;
        status.Foreground = Brushes.DimGray; status.Text = "Please wait…";
        // done is shown only if the operation completes; a cancellation and any other exception
        // each get their own message.
        try { await operation(); status.Text = done; }
        catch (OperationCanceledException) { status.Text = "Sign-in cancelled."; }
        catch (Exception exception) { status.Foreground = Brushes.DarkRed; status.Text = exception.Message; }
        // All buttons are re-enabled first, then ShowAccount disables Verify email and Sign out
        // again when no one is signed in.
        foreach (var button in buttons) button.IsEnabled = true;
        await ShowAccount();
    }

    async Task ShowAccount()
    {
        avatar.SetAccount(CustomerAccount.Email, CustomerAccount.DisplayName, CustomerAccount.PhotoUrl);
        verify.IsEnabled = signOut.IsEnabled = CustomerAccount.Email is not null;
        if (CustomerAccount.Email is null) { account.Text = "Not signed in. Sign in or create an account to use Design Credits."; return; }
        // Only an empty email box is filled, so typed text is kept.
        if (email.Text.Length == 0) email.Text = CustomerAccount.Email;
        var name = CustomerAccount.DisplayName is { Length: > 0 } display ? display + "\n" : "";
        account.Text = name + CustomerAccount.Email;
        // On success the second line shows the balance text in place of the email. If the read
        // fails, the email stays and a retry note is added.
        try { account.Text = name + await CustomerAccount.Balance(); }
        catch (Exception) { account.Text += "\nBalance unavailable. Reopen My account to retry."; }
    }
}
