using System.IO;
using System.Windows;
using System.Windows.Controls;
namespace ElviTia;

public sealed record WorkTimingSnapshot(string Text, double Percent, bool Active, bool Visible);

// Non-modal work feedback. Expected time is scoped (ChatGPT, modeling, render) and blended into
// a private per-user file after success; visible maximum is 95% until work actually finishes,
// so a stuck background process cannot pretend to be complete.
public sealed class WorkTimingPanel : StackPanel
{
    static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "work-timings.json");
    readonly TextBlock text; readonly ProgressBar bar; readonly System.Windows.Threading.DispatcherTimer timer; readonly System.Windows.Threading.DispatcherTimer completionHideTimer; readonly System.Diagnostics.Stopwatch watch;
    string kind = ""; double expected; int count = 1, done; bool active;
    /// <summary>When set, the timer keeps running after the panel is unloaded. Keep explicit opt-in
    /// because many panels are constructed for every active viewport/window but visible only in one slot.</summary>
    public bool KeepRunningWhenHidden { get; set; }
    public event Action? Changed;
    public WorkTimingSnapshot Snapshot => new(text.Text, bar.Value, active, Visibility == Visibility.Visible);

    public WorkTimingPanel()
    {
        text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 5, 0, 2) };
        bar = new ProgressBar { Height = 5, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 3, 0, 3) };
        timer = new() { Interval = TimeSpan.FromSeconds(1) };
        // Keep the just-completed estimate/final time visible long enough for a human or an
        // app-state audit to see it. The next Begin() clears this timer immediately.
        completionHideTimer = new() { Interval = TimeSpan.FromSeconds(12) };
        completionHideTimer.Tick += (_, _) => { completionHideTimer.Stop(); if (!active) { Visibility = Visibility.Collapsed; Changed?.Invoke(); } };
        watch = new(); Children.Add(text); Children.Add(bar); Visibility = Visibility.Collapsed; timer.Tick += (_, _) => Update();
        // Stop the clock when unloaded unless opted in; resume it when loaded again while work is active.
        Unloaded += (_, _) => { if (!KeepRunningWhenHidden) timer.Stop(); };
        Loaded += (_, _) => { if (active) timer.Start(); };
    }
    public static double DefaultSeconds(string category) => category switch { "ChatGPT render" => 50, "ChatGPT submission" => 10, "Model edit" => 120, "AI modeling" => 240, _ => 180 };
    public void Begin(string category, int total = 1)
    {
        completionHideTimer.Stop();
        // A total below 1 counts as a single item.
        kind = category; count = Math.Max(1, total); done = 0; expected = DefaultSeconds(category);
        // A saved value for this category replaces the default, clamped to 5–3600 seconds; a
        // missing or unreadable file keeps the default.
        try { if (Json.Read<Dictionary<string, double>>(FilePath).TryGetValue(category, out var saved)) expected = Math.Clamp(saved, 5, 3600); } catch { }
        active = true; Visibility = Visibility.Visible; watch.Restart(); timer.Start(); Update();
    }
    /// <summary>
    /// Extra completions never push done past count.
    /// </summary>
    public void CompletedItem() { done = Math.Min(count, done + 1); Update(); }
    public static (double Percent, double Remaining, bool Overdue) Estimate(double elapsed, double seconds, int count, int done)
    {
        double total = seconds * Math.Max(1, count), counted = 100.0 * done / Math.Max(1, count);
        // Example: 2 items at 60 s each, 30 s elapsed, 1 done gives a total of 120 s, 50% counted
        // and 25% by time. It shows 50% with 90 s left, and never more than 95% while running.
        return (Math.Min(95, Math.Max(counted, elapsed / total * 100)), Math.Max(0, total - elapsed), elapsed >= total);
    }
    /// <summary>
    /// Hours appear only from 3600 s; negative input shows as 0:00.
    /// </summary>
    static string Duration(double seconds) { var t = TimeSpan.FromSeconds(Math.Max(0, seconds)); return t.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss"); }
    void Update()
    {
        if (!active) return;
        var e = Estimate(watch.Elapsed.TotalSeconds, expected, count, done);
        bar.Value = e.Percent;
        text.Text = $"{kind} · Estimated {e.Percent:0}% · Elapsed {Duration(watch.Elapsed.TotalSeconds)} · " + (e.Overdue ? "Taking longer than estimated; remaining time unknown" : "Time left ≈ " + Duration(e.Remaining) + " · Estimated total " + Duration(expected * count)) + (count > 1 ? $" · {done}/{count} renders completed" : "");
        Changed?.Invoke();
    }
    public void Finish(bool success, bool recordSample = true)
    {
        if (!active) return;
        // On failure the bar keeps its last value instead of jumping to 100.
        active = false; watch.Stop(); timer.Stop(); bar.Value = success ? 100 : bar.Value;
        text.Text = kind + " · " + (success ? "Completed · 100%" : "Stopped / needs attention") + " · Total time " + Duration(watch.Elapsed.TotalSeconds);
        Changed?.Invoke();
        if (success) completionHideTimer.Start();
        // Stores seconds per item as a blend of 60% old and 40% new: an old value of 100 and a
        // sample of 150 give 120. Read and write failures are ignored.
        if (success && recordSample) try { var d = File.Exists(FilePath) ? Json.Read<Dictionary<string, double>>(FilePath) : new(); var sample = watch.Elapsed.TotalSeconds / count; d[kind] = d.TryGetValue(kind, out var old) ? old * 0.6 + sample * 0.4 : sample; Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); Json.Save(FilePath, d); } catch { }
    }
}
