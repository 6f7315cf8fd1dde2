/*
 * Keeps the account credit balance, the modeling chat history and the revision composer of the
 * main window up to date. Both balance refreshes fetch through BalanceRefresh.Fetch and apply the
 * result only if the signed-in user and a captured revision or work stamp are unchanged after the
 * await, and they coordinate through the refreshingBilling flag. Chat history is rendered lazily:
 * StartChatPages expects chatPageRows to be filled with row builders, then LoadOlderChat runs them
 * one page at a time and moves the new elements to the top. Clarification options, pasted images
 * and the saved composer height feed the same conversation pane.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElviTia;

using static CustomerAccount;

partial class MainWindow
{
    /// <summary>
    /// True while RefreshSyncedBalance awaits a fetch; a second call then returns early, and
    /// RefreshCredits polls it up to five times at 250 ms (about 1.25 s) before reading.
    /// </summary>
    bool refreshingBilling;

    // The authenticated website backend is the balance authority. Offline or
    // failed refreshes deliberately retain the last confirmed disclosure.
    async Task RefreshSyncedBalance(Func<Task<BillingState>>? fetch = null)
    {
        // The sidebar is refreshed even when this call bails out below.
        UpdateSidebarAccount();
        if (refreshingBilling) return;
        var user = UserId;
        // User and revision are captured so a result or error that arrives after either has
        // changed is dropped instead of painted.
        var revision = balanceRevision;
        if (user is null)
        {
            CreditBalance.Text = "Sign in to view your credit balance.";
            return;
        }
        refreshingBilling = true;
        try
        {
            // Callers can pass their own fetch delegate; without one, Billing is used.
            var state = await BalanceRefresh.Fetch(fetch ?? Billing);
            if (UserId == user && balanceRevision == revision) UpdateBillingBalance(state);
        }
        catch
        {
            // On any failure a previously confirmed balance stays visible with a suffix; only when
            // none was ever shown does the retry hint appear.
            if (UserId == user && balanceRevision == revision)
                CreditBalance.Text = lastBalanceText is null
                    ? "Balance refresh unavailable · Retry in My account"
                    : $"{lastBalanceText}\nLast confirmed · Refresh unavailable";
        }
        finally { refreshingBilling = false; }
    }

    async void OpenChatGptRender(object sender, RoutedEventArgs e)
    {
        // The handler stops silently when Ensure reports false.
        if (!await CustomerWorkAccess.Ensure(this, 50)) return;
        Try(() =>
        {
            var run = project?.CurrentRun;
            if (run is not { Length: > 0 })
                throw new InvalidOperationException("Generate a model/view first, then open ChatGPT Render.");
            // The tab key is built from the manifest, so opening again for the same manifest
            // reuses that key in OpenWorkspaceTab.
            var snapshot = Project.Open(project!.Manifest);
            OpenWorkspaceTab($"render:{snapshot.Manifest}", $"ChatGPT Render - {snapshot.Name}", () => new ChatGptRenderWindow(snapshot));
        });
    }

    // ---------------- Chat history paging ----------------

    const int ChatPageSize = 20;
    /// <summary>
    /// One builder per message; each appends that message's elements to ChatMessages. Rows toward
    /// the end are rendered first.
    /// </summary>
    readonly List<Action> chatPageRows = [];
    /// <summary>
    /// A single shared button kept at index 0 of ChatMessages; pages are inserted right behind it.
    /// </summary>
    readonly Button olderChat = new()
    {
        Margin = new(8),
        HorizontalAlignment = HorizontalAlignment.Center,
        Padding = new(14, 6, 14, 6),
    };
    /// <summary>
    /// Count of rows not yet rendered: rows [0, chatPageCursor) are still pending.
    /// </summary>
    int chatPageCursor;
    bool pagingChat, chatPagingHooked;

    void StartChatPages()
    {
        // The click handler is attached once so repeated StartChatPages calls don't stack
        // duplicate handlers.
        if (!chatPagingHooked)
        {
            olderChat.Click += (_, _) => LoadOlderChat();
            chatPagingHooked = true;
        }
        chatPageCursor = chatPageRows.Count;
        ChatMessages.Children.Insert(0, olderChat);
        LoadOlderChat(initial: true);
    }

    void LoadOlderChat(bool initial = false)
    {
        // Guards against reentry and hides the button once every row is rendered.
        if (pagingChat || chatPageCursor is 0)
        {
            olderChat.Visibility = Visibility.Collapsed;
            return;
        }
        pagingChat = true;
        // Offset and extent are captured before inserting so the viewport can be kept on the same
        // messages afterwards.
        var position = ChatScroll.VerticalOffset;
        var extent = ChatScroll.ExtentHeight;
        try
        {
            // Example: 45 rows with cursor 45 gives first 25 and runs rows 25..44; the next click
            // gives first 5, then 0.
            var first = Math.Max(0, chatPageCursor - ChatPageSize);
            var before = ChatMessages.Children.Count;
            for (var index = first; index < chatPageCursor; index++) chatPageRows[index]();
            // Prepend newer-to-oldest elements as one ordered batch; inserting
            // each page repeatedly would scramble messages and attachments.
            var created = ChatMessages.Children.Cast<UIElement>().Skip(before).ToArray();
            foreach (var element in created) ChatMessages.Children.Remove(element);
            // Inserting at i + 1 keeps the button at index 0 and preserves the order in which the
            // builders created the elements.
            for (var i = 0; i < created.Length; i++) ChatMessages.Children.Insert(i + 1, created[i]);
            chatPageCursor = first;
            // With first 25 this reads "Load 20 older messages (25 remaining)"; with first 5 it
            // reads "Load 5 older messages (5 remaining)".
            olderChat.Content = $"Load {Math.Min(ChatPageSize, first)} older messages ({first} remaining)";
            olderChat.Visibility = first > 0 ? Visibility.Visible : Visibility.Collapsed;
            ChatScroll.UpdateLayout();
            // The first page jumps to the newest message after layout; later pages shift the
            // offset by the extent growth, e.g. offset 0 with extent 1000 to 1600 scrolls to 600.
            if (initial) Dispatcher.BeginInvoke(ChatScroll.ScrollToEnd);
            else ChatScroll.ScrollToVerticalOffset(position + (ChatScroll.ExtentHeight - extent));
        }
        finally { pagingChat = false; }
    }

    /// <summary>
    /// Null gives an empty string; other values are converted to local time first.
    /// </summary>
    static string ChatTime(DateTime? time) => time is null ? "" : time.Value.ToLocalTime().ToString("dd MMM yyyy · h:mm tt");

    void AddSentMessage(ModelingChatEntry message)
    {
        // The timestamp goes on a second line only when SentAt is set.
        AddUser($"{CustomerCopy.Clean(message.Text)}{(message.SentAt is null ? "" : "\n" + ChatTime(message.SentAt))}");
        AddReferenceImages(message.Attachments);
        // The "Submitted" note appears only for queued messages that previewEdits still lists for
        // this same project object and message id.
        if (message.Status is "Queued" &&
            project is { } owner &&
            previewEdits.Any(item => ReferenceEquals(item.Owner, owner) && item.Entry.Id == message.Id))
        {
            var pending = new StackPanel { Margin = new(8), HorizontalAlignment = HorizontalAlignment.Left };
            pending.Children.Add(new TextBlock
            {
                Text = "Submitted. Modeling starts automatically when the current work finishes.",
                TextWrapping = TextWrapping.Wrap,
            });
            ChatMessages.Children.Add(pending);
        }
    }

    void AddReferenceImages(IEnumerable<string> references)
    {
        // Each reference becomes its own right-aligned bubble; without a project nothing is added.
        if (project is null) return;
        foreach (var reference in references)
        {
            var path = project.Resolve(reference);
            var stack = new StackPanel();
            stack.Children.Add(SelectableChatText.Create(
                $"Reference · {System.IO.Path.GetFileName(path)}",
                Brushes.White,
                12,
                margin: new(0, 0, 0, 6)));
            // A preview is built only for image files that exist. OnLoad reads the whole image at
            // EndInit, DecodePixelWidth caps its decoded size, and Freeze makes the bitmap
            // immutable.
            if (RevisionFiles.IsImage(path) && File.Exists(path))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 650;
                    image.UriSource = new(path, UriKind.Absolute);
                    image.EndInit();
                    image.Freeze();
                    var preview = new Image
                    {
                        Source = image,
                        Stretch = Stretch.Uniform,
                        MaxWidth = 420,
                        MaxHeight = 300,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Cursor = Cursors.Hand,
                        ToolTip = "Click to open original image",
                    };
                    preview.MouseLeftButtonUp += (_, _) => Try(() =>
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
                    stack.Children.Add(preview);
                }
                catch
                {
                    // A decode failure leaves a text note, and the Open reference button below is
                    // still added.
                    stack.Children.Add(SelectableChatText.Create("Preview unavailable · open the reference below", Brushes.White, 12));
                }
            }
            if (File.Exists(path))
            {
                var open = new Button
                {
                    Content = "Open reference",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new(8, 3, 8, 3),
                };
                open.Click += (_, _) => Try(() =>
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
                stack.Children.Add(open);
            }
            else
            {
                stack.Children.Add(SelectableChatText.Create("Reference file is missing", Brushes.White, 12));
            }
            ChatMessages.Children.Add(new Border
            {
                Child = stack,
                Background = new SolidColorBrush(Color.FromRgb(36, 92, 78)),
                CornerRadius = new(12),
                Padding = new(12),
                Margin = new(80, 4, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Right,
                MaxWidth = 470,
            });
        }
        // While paging, LoadOlderChat sets the scroll position itself, so no jump to the end here.
        if (!pagingChat) Dispatcher.BeginInvoke(ChatScroll.ScrollToEnd);
    }

    void AddClarificationChoices(ModelingChatEntry message)
    {
        // Options are offered only for the latest chat entry when it needs attention, no work or
        // pending run exists, the message has no completed run, and its history count matches the
        // project's.
        if (project is null || work is not null || project.PendingRun.Length > 0 ||
            message.CompletedRun.Length > 0 || message.Status != "Needs attention" ||
            message.HistoryCount != project.History.Count ||
            ModelingChat.Read(project).LastOrDefault()?.Id != message.Id)
            return;
        var choices = ClarificationChoices.Parse(message.Detail);
        if (choices.Count is 0) return;

        var panel = new StackPanel { Margin = new(10, 4, 40, 10), MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock
        {
            Text = "Choose an answer to send · AI usage may charge coins",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 6),
        });
        // Root is captured so a click can detect that another project was opened in the meantime.
        var root = project.Root;
        List<Button> choiceRows = [];
        foreach (var choice in choices)
        {
            var button = new Button { HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new(0, 3, 0, 3) };
            button.Content = new TextBlock
            {
                Text = $"Option {choiceRows.Count + 1} · {choice.Label}",
                TextWrapping = TextWrapping.Wrap,
            };
            button.Click += (_, _) =>
            {
                if (UserId is null)
                {
                    ThemedMessageBox.Show(this, "Sign in before choosing a model option.", "Sign in",
                        image: MessageBoxImage.Information);
                    return;
                }
                // State is checked again at click time because work may have started since the
                // buttons were built.
                if (work is not null || activeHistoryCount > 0 || ModelingChat.IsLocked(root))
                {
                    StatusText.Text = "Project work finished before your option could be sent. Select it again or type continue.";
                    return;
                }
                var active = project;
                if (active is null || !SameProject(active.Root, root))
                {
                    ThemedMessageBox.Show(this, "The project changed before the option was sent. Review the project and choose it again.", "Selection changed",
                        image: MessageBoxImage.Information);
                    return;
                }
                // The button is disabled before sending to block a second click. The answer text
                // is written into RevisionInput, pending images on the project are cleared, and
                // ApplyChange runs with the button as sender.
                button.IsEnabled = false;
                RevisionInput.Text = "Answer to the pending clarification: " + Revisions.Message(choice, refinement: false);
                if (RevisionFiles.HasImages(active)) RevisionFiles.Clear(active);
                ApplyChange(button, new RoutedEventArgs());
            };
            panel.Children.Add(button);
            choiceRows.Add(button);
        }
        // Example with 10 options: pages start at 0 and 4, then 8 is clamped to 6, showing
        // "Options 7-10 of 10" with More options disabled because 6 + 4 is not below 10.
        const int pageSize = 4;
        if (choiceRows.Count > pageSize)
        {
            var page = new StackPanel { Orientation = Orientation.Horizontal };
            var back = new Button { Content = "Previous" };
            var next = new Button { Content = "More options" };
            var more = new TextBlock { Margin = new(8), VerticalAlignment = VerticalAlignment.Center };
            page.Children.Add(back);
            page.Children.Add(more);
            page.Children.Add(next);
            panel.Children.Add(page);
            var first = 0;
            void Page()
            {
                first = Math.Clamp(first, 0, Math.Max(0, choiceRows.Count - pageSize));
                for (var index = 0; index < choiceRows.Count; index++)
                    choiceRows[index].Visibility = index >= first && index < first + pageSize
                        ? Visibility.Visible : Visibility.Collapsed;
                back.IsEnabled = first is > 0;
                next.IsEnabled = first + pageSize < choiceRows.Count;
                more.Text = choiceRows.Count > pageSize ? $"Options {first + 1}-{Math.Min(choiceRows.Count, first + pageSize)} of {choiceRows.Count}" : "All options";
            }
            back.Click += (_, _) => { first -= pageSize; Page(); };
            next.Click += (_, _) => { first += pageSize; Page(); };
            Page();
        }
        ChatMessages.Children.Add(panel);
    }

    void RevisionInputKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl alone sends; Ctrl+Shift+Enter and others fall through. Handled is set even
        // when no send happens.
        if (e.Key is Key.Enter && Keyboard.Modifiers is ModifierKeys.Control)
        {
            e.Handled = true;
            if (project is not null && work is null) ApplyChange(sender, new RoutedEventArgs());
            return;
        }
        PasteRevisionImage(sender, e);
    }

    void PasteRevisionImage(object sender, KeyEventArgs e)
    {
        // Only Ctrl+V with an open project and no running work is intercepted; other keys reach
        // the text box normally.
        if (e.Key is not Key.V || Keyboard.Modifiers is not ModifierKeys.Control ||
            project is null || work is not null)
            return;
        try
        {
            if (Clipboard.ContainsImage())
            {
                e.Handled = true;
                // A clipboard bitmap is written to a uniquely named temp PNG (CreateNew fails
                // rather than overwrite), attached and saved under the edit lock, and the temp
                // file is deleted in finally whether or not attaching succeeds.
                var source = Clipboard.GetImage() ??
                    throw new IOException("Could not read the clipboard image. Copy the screenshot again.");
                using var edit = LockForEdit();
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "Screenshot-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    using (var stream = new FileStream(path,
                        FileMode.CreateNew, FileAccess.Write))
                        encoder.Save(stream);
                    RevisionFiles.Add(project, [path]);
                    project.Save();
                }
                finally
                {
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            else if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
                // A file list is taken only if every file is an image; otherwise Handled stays
                // false and the text box pastes as usual.
                if (files.Length is 0 || !files.All(RevisionFiles.IsImage)) return;
                e.Handled = true;
                using var edit = LockForEdit();
                RevisionFiles.Add(project, files);
                project.Save();
            }
            else return;
            UpdateRevisionAttachments();
            ApplyButton.Content = "SEND CHANGE";
            StatusText.Text = "Image attached. Add your instructions, then Send Change.";
        }
        catch (Exception exception)
        {
            // Errors mark the key handled so a failed image paste doesn't also paste into the
            // text.
            e.Handled = true;
            StatusText.Text = "Image could not be attached: " + exception.Message;
            ThemedMessageBox.Show(this, StatusText.Text, "Paste image", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    void RestoreConversationHeight()
    {
        try
        {
            if (!File.Exists(ConversationPaneFile)) return;
            var height = Json.Read<ConversationPanePreference>(ConversationPaneFile).ComposerHeight;
            // Missing files and values that aren't finite or are below 170 are ignored.
            if (!double.IsFinite(height) || height < 170) return;
            // The composer keeps at least 170 px and leaves 170 px for the rest: layout 600 caps
            // it at 430, so a stored 500 becomes 430; layout 300 pins it to 170.
            var maximum = Math.Max(170, ConversationLayout.ActualHeight - 170);
            ComposerRow.Height = new(Math.Clamp(height, 170, maximum), GridUnitType.Pixel);
        }
        catch (IOException) { }
        catch (JsonException) { }
    }

    void SaveConversationHeight(object sender, DragCompletedEventArgs e)
    {
        var height = ComposerRow.ActualHeight;
        // Only finite heights of at least 170 are saved; write errors are dropped.
        if (!double.IsFinite(height) || height < 170) return;
        try { Json.Save(ConversationPaneFile, new ConversationPanePreference { ComposerHeight = height }); }
        catch (IOException) { }
    }

    void SetupCredits()
    {
        // Ticks and the first load both refresh; the timer stops when the window closes.
        creditTimer.Tick += async (_, _) => await RefreshCredits();
        Loaded += async (_, _) => { creditTimer.Start(); await RefreshCredits(); };
        Closed += (_, _) => creditTimer.Stop();
    }

    async Task RefreshCredits()
    {
        UpdateSidebarAccount();
        var user = UserId;
        // Never replace a healthy confirmed balance with unavailable while an older
        // fetch or periodic read is still in progress. Wait for the current write
        // to finish, then read the backend again.
        for (var attempt = 0; refreshingBilling && attempt < 5; attempt++)
            await Task.Delay(250);
        // After waiting out an in-flight synced refresh, a signed-out user gets the sign-in prompt
        // instead of a fetch.
        if (user is null)
        {
            CreditBalance.Text = "Sign in to view your credit balance.";
            return;
        }
        // Cleared in finally whatever the fetch outcome.
        readingCredits = true;
        try
        {
            // Read the guarded local marker before Billing can import a historical
            // or dated-summary value. A new local spend leaves this different
            // baseline in place, so the old lower server balance cannot repaint it.
            var stamp = LocalBalance.WorkStamp(user);
            var state = await BalanceRefresh.Fetch(Billing);
            if (UserId == user && LocalBalance.WorkStamp(user) == stamp)
                UpdateBillingBalance(state);
        }
        catch (HttpRequestException) { MarkCreditsOffline(user); }
        catch (TaskCanceledException) { MarkCreditsIncomplete(user); }
        catch (JsonException) { MarkCreditsOffline(user); }
        // Do not clear a last known balance for a transient account/workbench error.
        // Preserve it and let the next refresh request retry without the row
        // claiming that checking credits completed.
        catch { MarkCreditsIncomplete(user); }
        finally { readingCredits = false; }
    }
}
