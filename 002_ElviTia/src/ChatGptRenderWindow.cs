/*
 * A workspace tab with an embedded ChatGPT browser and a side panel for choosing project images
 * and an instruction. Initialize sets up WebView2 with its own data folder, routes downloads into
 * the project through ChatGptAutoDownload, and runs billing recovery. Send builds the prompt and
 * package from the chosen images and hands them to RenderSubmissionBilling.Transfer. The sending
 * token source marks a send in progress. Send and CheckPending both return at once while it is set
 * or before the browser is ready.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ElviTia;

/// <summary>
/// Workspace tab that sends a camera view and its references to ChatGPT and saves the returned
/// renders into the project. Each send is reserved, verified and charged through
/// RenderSubmissionBilling.
/// </summary>
public sealed class ChatGptRenderWindow : WorkspaceDocumentWindow
{
    readonly Project project;
    readonly WebView2 browser = new();
    readonly ListBox images = new() { SelectionMode = SelectionMode.Multiple, MaxHeight = 320 };
    readonly TextBox instruction = new() { Height = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    ChatGptAutoDownload? downloads;
    /// <summary>
    /// Non-null only while Send runs; Closed cancels it.
    /// </summary>
    CancellationTokenSource? sending;
    readonly RenderAppearancePanel look;
    readonly ObjectReferencePanel objects;

    public ChatGptRenderWindow(Project project)
    {
        this.project = project;
        Title = "ChatGPT Render - " + project.Name;
        var side = new StackPanel { Width = 340, Margin = new Thickness(10) };
        side.Children.Add(new TextBlock { Text = "Select the camera view first, then any references.", TextWrapping = TextWrapping.Wrap });
        side.Children.Add(images);
        side.Children.Add(new TextBlock { Text = "Render instruction", Margin = new Thickness(0, 8, 0, 2) });
        side.Children.Add(instruction);
        var send = new Button { Content = "Send to ChatGPT · uses render coins", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 6, 10, 6) };
        send.Click += async (_, _) => await Send();
        var retry = new Button { Content = "Download latest render again", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
        // downloads stays null until Initialize completes, so this does nothing before then.
        retry.Click += (_, _) => downloads?.RetryCurrent();
        var completed = new Button { Content = "Render Completed…", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
        completed.Click += (_, _) => MarkRenderCompleted();
        var pending = new Button { Content = "Check pending submission", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
        pending.Click += async (_, _) => await CheckPending(pending);
        side.Children.Add(send); side.Children.Add(retry); side.Children.Add(completed); side.Children.Add(pending); side.Children.Add(status);
        side.Children.Add(new TextBlock { Text = "360 panoramas", Margin = new Thickness(0, 8, 0, 2) });
        foreach (var record in PanoramaRenders.Read(project))
        {
            var panorama = new Button { Content = record.Name, Margin = new Thickness(0, 2, 0, 0), ToolTip = record.Image };
            // Errors from opening a panorama go to the status line instead of escaping the click
            // handler.
            panorama.Click += (_, _) => { try { PanoramaRenders.Open(project, record, DialogOwner); } catch (Exception ex) { Report(ex.Message); } };
            side.Children.Add(panorama);
        }
        side.Children.Add(look = new RenderAppearancePanel(project)); side.Children.Add(objects = new ObjectReferencePanel(project));
        var layout = new DockPanel();
        var scroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Left);
        layout.Children.Add(scroll); layout.Children.Add(browser);
        Content = layout;
        // The tab is reselected, not rebuilt, when it is opened again, so images saved since then
        // are listed each time it is shown.
        layout.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) ListImages(); };
        // Initialization runs on Loaded; until it completes, CoreWebView2 is null and Send and
        // CheckPending do nothing.
        Loaded += async (_, _) => await Initialize();
        Closed += (_, _) => { sending?.Cancel(); downloads?.Dispose(); browser.Dispose(); };
    }

    async Task Initialize()
    {
        try
        {
            // A fixed user data folder under local application data keeps this browser's profile,
            // such as a ChatGPT sign-in, between sessions.
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "ChatGptBrowser"));
            await browser.EnsureCoreWebView2Async(environment);
            downloads = new ChatGptAutoDownload(browser.CoreWebView2, project, Report);
            downloads.Saved += (path, _) => Report("Render saved: " + path);
            browser.CoreWebView2.DownloadStarting += async (_, e) =>
            {
                // The download is redirected into the project. If no path can be given, it is
                // cancelled and the reason is shown, and only redirected downloads are tracked.
                try { e.ResultFilePath = ChatGptRender.DownloadPath(project, e.ResultFilePath); }
                catch (Exception ex) { e.Cancel = true; Report(ex.Message); return; }
                await downloads.Track(e.DownloadOperation, e.ResultFilePath);
            };
            browser.CoreWebView2.Navigate("https://chatgpt.com/");
            // Billing recovery runs after navigation starts, render billing before submission
            // billing. A failure is shown on the status line.
            await RenderBilling.Recover(project);
            await RenderSubmissionBilling.Recover(project);
        }
        catch (Exception ex) { Report(ex.Message); }
    }

    void ListImages()
    {
        // Selection is remembered by image path and restored after the list is rebuilt.
        var chosen = images.SelectedItems.Cast<ListBoxItem>().Select(i => ((RenderImage)i.Tag).Path).ToHashSet();
        images.Items.Clear();
        foreach (var image in ChatGptRender.Images(project))
        {
            var item = new ListBoxItem { Content = image.Role + " · " + image.Name, Tag = image, ToolTip = image.Path };
            images.Items.Add(item);
            if (chosen.Contains(image.Path)) images.SelectedItems.Add(item);
        }
    }

    /// <summary>
    /// Dispatcher.Invoke lets download and billing callbacks report from any thread.
    /// </summary>
    void Report(string text) => Dispatcher.Invoke(() => status.Text = CustomerCopy.Clean(text));

    async Task Send()
    {
        if (sending != null || browser.CoreWebView2 is null) return;
        // List selections come first, then appearance and object references, and selected[0]'s
        // name is passed to Transfer, so the camera view must be selected first.
        var selected = images.SelectedItems.Cast<ListBoxItem>().Select(i => (RenderImage)i.Tag).Concat(look.Images()).Concat(objects.Images()).ToList();
        sending = new CancellationTokenSource();
        try
        {
            // Thrown inside the try so the empty case is reported and sending is still cleared.
            if (selected.Count == 0) throw new InvalidOperationException("Select a camera view first.");
            var prompt = ChatGptRender.Prompt(project, selected, (instruction.Text + "\n" + look.Instructions()).Trim(), project.ColourTheme);
            var package = ChatGptRender.Prepare(project, selected, prompt);
            // The key is the SHA-256 hex of run, prompt and image paths joined with |, so
            // repeating the same send gives the same key.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(project.CurrentRun + "|" + prompt + "|" + string.Join("|", selected.Select(s => s.Path)))));
            // The two callbacks arm the download batch and report that the package was sent;
            // Transfer decides when each is called.
            await RenderSubmissionBilling.Transfer(project, browser.CoreWebView2, package, key, selected[0].Name, sending.Token, Report,
                () => downloads?.ArmBatch(), () => Report("Sent. The render is saved here when ChatGPT finishes."));
        }
        catch (Exception ex) { Report(ex.Message); }
        finally { sending.Dispose(); sending = null; }
    }

    async Task CheckPending(Button button)
    {
        if (sending != null || browser.CoreWebView2 is null) return;
        // The button stays disabled until the check finishes, so it cannot be started twice.
        button.IsEnabled = false;
        try { await RenderSubmissionBilling.ConfirmPending(project, browser.CoreWebView2); Report("Pending submissions checked. Render coins are synced."); }
        catch (Exception ex) { Report(ex.Message); }
        finally { button.IsEnabled = true; }
    }

    void MarkRenderCompleted()
    {
        try
        {
            // Only cameras visible in the current run's scene are offered.
            var cameras = PreviewCameras.Visible(project, PreviewCameras.ReadScene(project, project.CurrentRun));
            var dialog = new RenderCompletedDialog(this, cameras, PreviewCameras.Completed(project));
            // Both the listed camera ids and the ticked ones are passed, and only when the dialog
            // is confirmed.
            if (dialog.ShowDialog() == true) PreviewCameras.SetRenderCompleted(project, cameras.Select(c => c.Id), dialog.CompletedIds);
        }
        catch (Exception ex) { Report(ex.Message); }
    }
}
