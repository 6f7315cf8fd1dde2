using Microsoft.Web.WebView2.Core;

namespace ElviTia;

public static class VisualRefresh
{
    /// <summary>
    /// Polls every 100 ms, for at most 10 s, until the current browser's document reports
    /// readyState "complete". The getter is asked again each time because the viewer may be
    /// recreated; a missing or closing browser counts as not ready. Running out of time is not an
    /// error.
    /// </summary>
    public static async Task WaitForCoreWebView2DocumentCompleteAsync(Func<CoreWebView2?> browser)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (browser() is { } core && await core.ExecuteScriptAsync("document.readyState") == "\"complete\"") return;
            }
            catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
            await Task.Delay(100);
        }
    }
}
