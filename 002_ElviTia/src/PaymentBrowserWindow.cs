/*
 * Hosts a checkout page in a WebView2 window and reports a confirmed payment through the
 * PaymentVerified event. AllowedNavigation limits navigation, external app launches are cancelled,
 * and popups open as owned child windows on the same WebView2 environment. Same-origin POST
 * responses under the checkout path are read and passed to VerifiedResponse, and the first
 * accepted one raises PaymentVerified once. Initialize runs on Loaded and completes Ready with
 * true, or with false on failure or close.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ElviTia;

public sealed class PaymentBrowserWindow : Window
{
    private readonly WebView2 browser = new();
    private readonly TextBlock address = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock status = new() { Text = "Loading secure payment page...", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 8, 12, 8) };
    private readonly string initial;
    /// <summary>
    /// When null, Initialize creates an environment with its user-data folder under
    /// LocalApplicationData, and popups reuse whichever environment was used.
    /// </summary>
    private readonly CoreWebView2Environment? sharedEnvironment;
    /// <summary>
    /// The Closed handler closes every open child, and each child removes itself when it closes.
    /// </summary>
    private readonly List<PaymentBrowserWindow> popups = [];
    private bool closed;
    /// <summary>
    /// Completes true after the initial Navigate call, or false on failure or close. Only the first
    /// result sticks.
    /// </summary>
    private readonly TaskCompletionSource<bool> ready = new();
    /// <summary>
    /// Set before PaymentVerified is raised, so later matching responses do not raise it again.
    /// </summary>
    private bool paymentVerified;
    public Task<bool> Ready => ready.Task;
    public event Action? PaymentVerified;
    /// <summary>
    /// Every check must pass. The page must be https with no user info, a 65-character fragment
    /// ('#' plus 64 hex digits), and a /checkout/live or /checkout/test path. The call must be a
    /// 200 POST to the same scheme, host and port, with no query, at that path plus /verify or
    /// /details. The sent token must equal the fragment without '#', and the response must say
    /// credited or duplicate with a non-negative balance. Bad URIs, bad JSON or missing properties
    /// land in the catch and give false.
    /// </summary>
    public static bool VerifiedResponse(string initial, string endpoint, string method, string request, int status, string response)
    {
        try
        {
            var page = new Uri(initial); var verify = new Uri(endpoint);
            if (page.Scheme != "https" || page.UserInfo.Length > 0 || page.Fragment.Length != 65 ||
                !page.Fragment[1..].All(Uri.IsHexDigit) ||
                page.AbsolutePath is not "/checkout/live" and not "/checkout/test" ||
                method != "POST" || status != 200 || verify.GetLeftPart(UriPartial.Authority) != page.GetLeftPart(UriPartial.Authority) ||
                verify.Query.Length > 0 ||
                (verify.AbsolutePath != page.AbsolutePath + "/verify" && verify.AbsolutePath != page.AbsolutePath + "/details")) return false;
            using var sent = JsonDocument.Parse(request); using var body = JsonDocument.Parse(response);
            return sent.RootElement.GetProperty("token").GetString() == page.Fragment[1..] &&
                body.RootElement.GetProperty("status").GetString() is "credited" or "duplicate" &&
                body.RootElement.GetProperty("balance").TryGetDecimal(out var balance) && balance >= 0;
        }
        catch { return false; }
    }
    public static bool AllowedNavigation(string value) => value == "about:blank" ||
        (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.UserInfo.Length == 0 && (uri.Scheme == "https" ||
         (uri.Scheme == "http" && uri.Host == "127.0.0.1")));
    public PaymentBrowserWindow(string url, CoreWebView2Environment? environment = null)
    {
        if (!AllowedNavigation(url)) throw new ArgumentException("Unsupported payment address.");
        initial = url; sharedEnvironment = environment; Title = "Razorpay | Payment checkout";
        // A fixed monitor-sized window can clip the mobile checkout's QR and payment form.
        Width = Math.Min(620, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(800, SystemParameters.WorkArea.Height - 24);
        // Minimum sizes never exceed the chosen size. For example, a 400-pixel-wide work area
        // gives Width 376 and MinWidth 376.
        MinWidth = Math.Min(380, Width); MinHeight = Math.Min(440, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel(); Content = panel;
        var toolbar = new DockPanel { Margin = new Thickness(10) }; DockPanel.SetDock(toolbar, Dock.Top); panel.Children.Add(toolbar);
        Button(toolbar, "Back", BackClicked); Button(toolbar, "Reload", ReloadClicked);
        toolbar.Children.Add(address);
        // The trigger collapses the status line whenever its text is empty, which is how a
        // successful navigation hides it.
        var overlay = new Style(typeof(TextBlock));
        var hidden = new Trigger { Property = TextBlock.TextProperty, Value = "" };
        hidden.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        overlay.Triggers.Add(hidden);
        status.Style = overlay; DockPanel.SetDock(status, Dock.Bottom); panel.Children.Add(status);
        panel.Children.Add(browser);
        Loaded += async (_, _) => await Initialize();
        // ToArray is needed because each child's Closed handler removes it from popups during the
        // loop. TrySetResult(false) does nothing if Ready already completed.
        Closed += (_, _) => { closed = true; foreach (var child in popups.ToArray()) child.Close(); browser.Dispose(); ready.TrySetResult(false); };
    }
    private async Task Initialize()
    {
        try
        {
            var environment = sharedEnvironment ?? await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "PaymentBrowser"));
            // Closed is rechecked after each await, so setup stops once the window has closed and
            // the browser has been disposed.
            if (closed) { return; }
            await browser.EnsureCoreWebView2Async(environment);
            if (closed) { return; }
            var core = browser.CoreWebView2;
            var account = CustomerAccount.Email;
            // Autofill is added only when an account email is known and the initial address is one
            // of the three listed.
            if (!string.IsNullOrWhiteSpace(account) &&
                new[]
                {
                    "https://razorpay.com/payment-button/PAYMENT_BUTTON_ID_1/view",
                    "https://razorpay.com/payment-button/PAYMENT_BUTTON_ID_2/view",
                    "https://razorpay.com/payment-button/PAYMENT_BUTTON_ID_3/view"
                }.Contains(initial))
            {
                // Email and URL go in as JSON-encoded JavaScript literals. The script acts only in
                // the top frame at the exact checkout origin and path. It fills empty, enabled,
                // editable email inputs the user has not typed in, each at most once. It uses the
                // native value setter plus input and change events so page scripts see the value.
                // The observer catches fields rendered later and stops after 120000 ms.
                var autofill = """
const accountEmail=__EMAIL__;const checkoutUrl=__URL__;(()=>{
 if(location.origin+location.pathname!==checkoutUrl||window.top!==window)return;
 const touched=new WeakSet();
 document.addEventListener('input',e=>{if(e.isTrusted)touched.add(e.target);},true);
 function fill(){
  for(const input of document.querySelectorAll('input[type="email"],input[name="email"]')){
   if(input.value||input.disabled||input.readOnly||touched.has(input))continue;
   touched.add(input);
   Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set.call(input,accountEmail);
   input.dispatchEvent(new Event('input',{bubbles:true}));
   input.dispatchEvent(new Event('change',{bubbles:true}));
  }
 }
 const observer=new MutationObserver(fill);
 observer.observe(document,{childList:true,subtree:true});
 document.addEventListener('DOMContentLoaded',fill,{once:true});fill();
 setTimeout(()=>observer.disconnect(),120000);
})();
"""
                    .Replace("__EMAIL__", JsonSerializer.Serialize(account), StringComparison.Ordinal)
                    .Replace("__URL__", JsonSerializer.Serialize(initial), StringComparison.Ordinal);
                await core.AddScriptToExecuteOnDocumentCreatedAsync(autofill);
            }
            core.WebResourceResponseReceived += async (_, e) =>
            {
                if (closed || paymentVerified || PaymentVerified is null) return;
                try
                {
                    var page = new Uri(initial); var response = new Uri(e.Request.Uri);
                    // Cheap filters come first: same origin, a path below the checkout path, and a
                    // POST with status 200.
                    if (response.GetLeftPart(UriPartial.Authority) != page.GetLeftPart(UriPartial.Authority) ||
                        !response.AbsolutePath.StartsWith(page.AbsolutePath + "/", StringComparison.Ordinal) ||
                        e.Request.Method != "POST" || e.Response.StatusCode != 200) return;
                    var stream = e.Request.Content; if (stream is null) return;
                    // The request stream is rewound to read it and its position is restored
                    // afterwards. leaveOpen keeps the reader from closing it.
                    var start = stream.CanSeek ? stream.Position : 0;
                    if (stream.CanSeek) stream.Position = 0;
                    string sent; using (var reader = new StreamReader(stream, leaveOpen: true)) sent = reader.ReadToEnd();
                    if (stream.CanSeek) stream.Position = start;
                    using var body = await e.Response.GetContentAsync(); using var bodyReader = new StreamReader(body);
                    var text = await bodyReader.ReadToEndAsync();
                    // closed and paymentVerified are rechecked because the awaits above let the
                    // window close, or another response verify, first.
                    if (!closed && !paymentVerified && VerifiedResponse(initial, e.Request.Uri, e.Request.Method, sent, e.Response.StatusCode, text))
                    {
                        paymentVerified = true; PaymentVerified?.Invoke();
                    }
                }
                catch { }
            };
            // Host objects and web messages are both off, so page script has neither channel to
            // the app.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.NavigationStarting += (_, e) =>
            {
                // Blocked navigations are cancelled and explained in the status line. Allowed ones
                // show a loading message until NavigationCompleted clears it.
                if (!AllowedNavigation(e.Uri)) { e.Cancel = true; status.Text = "Use the QR or web payment option. External apps are not opened by this checkout."; return; }
                status.Text = "Loading payment page...";
            };
            core.SourceChanged += (_, _) => address.Text = core.Source;
            core.NavigationCompleted += (_, e) => status.Text = e.IsSuccess ? "" : "Could not load checkout (" + e.WebErrorStatus + "). Check your connection and press Reload.";
            core.LaunchingExternalUriScheme += (_, e) => { e.Cancel = true; status.Text = "Choose QR or another web payment method to stay inside this window."; };
            // Razorpay/card flows may call window.open. Keep the requested WebView2
            // as that new browser's own opener so cross-window/parent messages survive.
            core.NewWindowRequested += async (_, e) =>
            {
                // Handled stops WebView2 from opening its own window, so a refused address stays
                // unopened.
                e.Handled = true;
                if (closed || !AllowedNavigation(e.Uri))
                {
                    status.Text = "This payment link cannot be opened inside the app. Choose QR or a web payment method.";
                    return;
                }
                // The deferral holds the request until the child's WebView2 is ready, and it is
                // released in finally on every path.
                var deferral = e.GetDeferral();
                try
                {
                    PaymentBrowserWindow? child = null;
                    try
                    {
                        // The child starts at about:blank and does not navigate itself, so
                        // assigning its CoreWebView2 as NewWindow lets WebView2 load the requested
                        // page into it.
                        child = new PaymentBrowserWindow("about:blank", environment)
                        {
                            Owner = this, Title = "Razorpay | Payment verification"
                        };
                        popups.Add(child); child.Closed += (_, _) => popups.Remove(child);
                        child.Show();
                        if (await child.Ready && !closed) e.NewWindow = child.browser.CoreWebView2;
                    }
                    catch (Exception failure)
                    {
                        child?.Close();
                        if (!closed) status.Text = "Could not open payment verification: " + failure.Message;
                    }
                }
                finally { deferral.Dispose(); }
            };
            // Script calls to window.close() close this window.
            core.WindowCloseRequested += (_, _) => Close();
            // Popup children skip this, because their content arrives through NewWindow.
            if (initial != "about:blank") core.Navigate(initial);
            ready.TrySetResult(true);
        }
        catch (Exception failure)
        {
            if (!closed) status.Text = "Payment browser could not start. Install Microsoft Edge WebView2 Runtime and reopen checkout. " + failure.Message;
            ready.TrySetResult(false);
        }
    }
    private Button Button(DockPanel toolbar, string label, Action action)
    {
        var button = new Button { Content = label, Padding = new Thickness(10, 6, 10, 6) };
        // Errors from toolbar actions are shown in the status line instead of propagating.
        button.Click += (_, _) => { try { action(); } catch (Exception failure) { status.Text = failure.Message; } };
        toolbar.Children.Add(button); return button;
    }
    /// <summary>
    /// The null-conditional checks make Back and Reload do nothing before WebView2 has initialized.
    /// </summary>
    private void BackClicked() { if (browser.CoreWebView2?.CanGoBack == true) browser.GoBack(); }

    private void ReloadClicked() { browser.CoreWebView2?.Reload(); }
}
