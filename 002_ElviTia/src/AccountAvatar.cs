/*
 * A 72-pixel circular avatar that shows up to two initials and overlays a Google-hosted photo once
 * one downloads. It is hidden when no email is set. SetAccount ignores repeated identical calls.
 * Each change bumps a generation counter, so a photo that arrives late for an earlier account is
 * discarded.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElviTia;

public sealed class AccountAvatar : Grid
{
    /// <summary>
    /// Shared client with no redirects, a 10-second timeout and a 2 MiB response cap.
    /// </summary>
    static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 2 * 1024 * 1024 };
    readonly Image photo = new() { Stretch = Stretch.UniformToFill };
    readonly TextBlock initials = new() { FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(35, 89, 76)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    string? current;
    int generation;
    /// <summary>
    /// The photo is added after the initials so that a loaded image covers them. The clip makes
    /// both circular.
    /// </summary>
    public AccountAvatar() { Width = 72; Height = 72; HorizontalAlignment = HorizontalAlignment.Left; Margin = new Thickness(0, 0, 0, 14); Background = new SolidColorBrush(Color.FromRgb(226, 237, 229)); Clip = new EllipseGeometry(new Point(36, 36), 36, 36); Children.Add(initials); Children.Add(photo); Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Accepts only https URLs with no user info and the default port, whose host is
    /// googleusercontent.com or a subdomain of it.
    /// </summary>
    public static bool IsGooglePhoto(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort && (uri.Host == "googleusercontent.com" || uri.Host.EndsWith(".googleusercontent.com", StringComparison.OrdinalIgnoreCase));
    public void SetAccount(string? email, string? name, string? url)
    {
        var key = (email ?? "") + "|" + (name ?? "") + "|" + (url ?? "");
        if (key == current) return;
        current = key;
        var request = ++generation;
        photo.Source = null;
        Visibility = email == null ? Visibility.Collapsed : Visibility.Visible;
        var source = string.IsNullOrWhiteSpace(name) ? email ?? "" : name;
        var words = source.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Takes the first text element of the first two words: "ada lovelace" gives "AL". With no
        // words the text is empty.
        initials.Text = string.Concat(words.Take(2).Select(w => StringInfo.GetNextTextElement(w))).ToUpperInvariant();
        if (email != null && IsGooglePhoto(url!)) _ = Load(url!, request);
    }
    async Task Load(string url, int request)
    {
        try
        {
            using var stream = new MemoryStream(await http.GetByteArrayAsync(url));
            var image = new BitmapImage();
            // Decodes at 144 pixels, twice the display width. OnLoad caching lets the stream be
            // disposed, and freezing allows use on the UI.
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 144; image.StreamSource = stream; image.EndInit(); image.Freeze();
            // Only the latest request may set the photo.
            if (request == generation) photo.Source = image;
        }
        catch { }
    }
}
