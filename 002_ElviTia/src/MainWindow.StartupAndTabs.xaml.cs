/*
 * Runs the startup account and credit checks, turns a wall selection in a 3D preview into a queued
 * modeling edit, and keeps extra workspaces as tabs inside the main window. ShowStartupPlans
 * either enters owner API mode or loads the customer profile, prompting for payment until an email
 * and usable credits exist. CaptureWallAddition raises capturingPreviewEdits while it runs, then
 * either queues a built-in library item or builds a modeling prompt. In both cases it saves a chat
 * entry before enqueuing the edit, and it schedules DrainPreviewEdits on exit. InitializeWorkspace
 * must run before OpenWorkspaceTab, which returns without doing anything while the tab fields are
 * null.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

/// <summary>
/// Keeps movable workspaces inside the main software window instead of creating
/// independent native windows.
/// </summary>
public partial class MainWindow : Window
{
    internal async Task ShowStartupPlans()
    {
        // Owner API mode skips the customer profile and credit checks entirely, and asks for a key
        // only when none is stored.
        if (OwnerApi.Enabled)
        {
            OwnerApiButton.Visibility = Visibility.Visible;
            CreditBalance.Text = "OWNER TEST · Direct API billing · No Design Credits used";
            if (!OwnerApi.HasKey) new OwnerApiWindow { Owner = this }.ShowDialog();
            return;
        }
        try
        {
            await CustomerAccount.LoadProfile();
            UpdateSidebarAccount();
            // A profile without an email means no signed-in customer. The payment window is
            // offered once, and if there is still no email afterwards, startup stops before any
            // balance is fetched.
            if (CustomerAccount.Email is null)
            {
                new RazorpayPaymentWindow { Owner = this }.ShowDialog();
                UpdateSidebarAccount();
                if (CustomerAccount.Email is null) return;
            }
            var state = await BalanceRefresh.Fetch(CustomerAccount.Billing);
            UpdateBillingBalance(state);
            // The payment window opens again when nothing was purchased or when fewer than one
            // credit remains, for example 0.
            if (!state.HasPurchase || state.AvailableCredits < 1)
                new RazorpayPaymentWindow { Owner = this }.ShowDialog();
        }
        catch
        {
            // Any exception from loading the profile, fetching the balance or the dialogs ends up
            // here. The user can keep working locally and no payment is requested.
            CreditBalance.Text = "Purchase status unavailable. Open My account to retry.";
            ThemedMessageBox.Show(this, "We could not verify your purchase status. You can continue local work and retry from Settings → My account. No payment has been requested.",
                "Console3D account", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task CaptureWallAddition(ModelPreviewWindow window, Project owner, string id, string kind, string run)
    {
        // The preview must belong to the project that is open now. A preview left over from
        // another project is rejected.
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");

        // Stays raised for the whole capture. The finally block lowers it again and then schedules
        // a drain.
        capturingPreviewEdits++;
        try
        {
        ModelPlacement.CheckProject(owner);
        // Prefers the live scene from the preview and falls back to the saved scene.json of the
        // given run.
        Scene current = window.MoveSnapshot() ?? Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
        var identified = OpeningGeometry.Copy(current);
        WallIdentity.Ensure(identified);
        // Faces are matched on the copy after WallIdentity.Ensure. An id with no match stops the
        // capture before any dialog opens.
        var faces = WallFaces.All(identified).Where(f => f.Id == id).ToList();
        if (faces.Count == 0) throw new IOException("Select a named wall first.");
        // Present every queued library addition, even when it is no
        // longer actually open in the 3D session.
        foreach (var pending in previewEdits.Where(j => ReferenceEquals(j.Owner, owner) && j.LibraryAddition is not null))
        {
            // Each queued library addition for this project is applied to current in turn, so the
            // dialog shows what is already pending.
            try { current = BuiltInWallLibrary.Create(current, pending.LibraryAddition!); }
            catch (IOException) { /* Obsolete pending edits remain in queue/history; do not let one stale item disable future additions. */ }
        }
        // The last argument is true only when kind is "Paneling".
        var dialog = new WallLibraryDialog(window.DialogOwner, current, faces, faces[0].Id, kind == "Paneling");
        if (DialogLayout.Show(dialog) != true) return;
        if (!dialog.Custom)
        {
            var request = dialog.Request;
            BuiltInWallLibrary.Create(current, request);
            var selectedFace = BuiltInWallLibrary.Face(current, request.FaceId);
            // Single throws unless exactly one library item has the requested id.
            var item = BuiltInWallLibrary.Items().Single(i => i.Id == request.ItemId);
            // HistoryCount records how long the project history was when the edit was queued.
            var chatEntry = new ModelingChatEntry { SentAt = DateTime.UtcNow, Text = "Add built-in " + item.Category + " · " + item.Name + " on " + selectedFace.Name, Status = "Queued", HistoryCount = owner.History.Count };
            // Before keeps the selected face's objects as they were before the addition.
            var edit = new PreviewQueuedEdit { Owner = owner, LibraryAddition = request, TargetIds = selectedFace.ObjectIds, Before = current.Objects.Where(o => selectedFace.ObjectIds.Contains(o.Id)).ToList(), Entry = chatEntry };
            // The whole chat log is read, extended by one entry and rewritten.
            var entries = ModelingChat.Read(owner); entries.Add(chatEntry); Json.Save(owner.Resolve("Chat/modeling-messages.json"), entries);
            EnqueuePreviewEdit(edit);
            AddSentMessage(chatEntry);
            AddAssistant("Adding built-in model");
            return;
        }
        var notes = new StackPanel { Margin = new Thickness(20) };
        var dialog2 = new Window { Title = "Add " + kind + " — modeling AI", Owner = window.DialogOwner, Width = 490, Height = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Content = notes };
        notes.Children.Add(new TextBlock { Text = "Choose the wall side / room", Margin = new Thickness(0, 0, 0, 6) });
        // Preselects the face chosen in the library dialog. FindIndex returns -1 when it is
        // absent, and Math.Max turns that into the first face.
        var combo = new ComboBox { ItemsSource = faces.Select(f => f.Id + " — " + f.Name).ToArray(), SelectedIndex = Math.Max(0, faces.FindIndex(f => f.Id == dialog.SelectedFaceId)) }; notes.Children.Add(combo);
        notes.Children.Add(new TextBlock { Text = kind == "Paneling" ? "Describe paneling, finish and dimensions" : "Describe clock, painting, photo frame or other wall item; include size and height", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6) });
        var text = new TextBox { Height = 75, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap }; notes.Children.Add(text);
        // An empty source means no reference image was chosen.
        var source = ""; var image = new Button { Content = "Choose reference image (optional)…", Margin = new Thickness(0, 10, 0, 8) };
        image.Click += (_, __) => { var f = new Microsoft.Win32.OpenFileDialog { Filter = "Reference image|*.png;*.jpg;*.jpeg;*.webp" }; if (f.ShowDialog(dialog2) == true) { source = f.FileName; image.Content = Path.GetFileName(source); } };
        notes.Children.Add(image);
        notes.Children.Add(new TextBlock { Text = "Adds separate objects in front of this wall. Existing walls and openings stay unchanged.", TextWrapping = TextWrapping.Wrap });
        var send = new Button { Content = "Send · Add to modeling queue", MinHeight = 40, Margin = new Thickness(0, 12, 0, 0) }; notes.Children.Add(send);
        // Send needs either text or an image. Otherwise the text box gets focus and the dialog
        // stays open.
        send.Click += (_, __) => { if (string.IsNullOrWhiteSpace(text.Text) && source.Length == 0) { text.Focus(); return; } dialog2.DialogResult = true; };
        if (DialogLayout.Show(dialog2) != true) return;
        // The combo items were built from faces in the same order, so the selected index maps
        // straight back to a face.
        var face = faces[combo.SelectedIndex];
        // The chosen image is validated and copied into a new unique folder inside the project.
        // reference keeps the project-relative path for the attachment, and source now points to
        // the copy.
        var reference = ""; if (source.Length > 0) { RevisionFiles.Validate(new[] { source }); reference = "References/WallAdditions/" + Guid.NewGuid().ToString("N") + "/" + Path.GetFileName(source); var copied = owner.Resolve(reference); Directory.CreateDirectory(Path.GetDirectoryName(copied)!); File.Copy(source, copied); source = copied; }
        var prompt = "Add " + (kind == "Paneling" ? "paneling" : "wall accessories (clock, painting or photo frame as requested)") + " on wall face " + face.Id + " — " + face.Name + ". " + text.Text.Trim() + ". Add NEW separate objects only, outward on this selected face, within its bounds and clear of openings. Preserve ALL existing walls, doors, windows, furniture, rooms and cameras exactly. Never replace, delete, cut or resize the host wall. Match the attached reference design and materials when supplied. Do not add unrequested items.";
        var before = current.Objects.Where(o => face.ObjectIds.Contains(o.Id)).ToList();
        var additionEntry = new ModelingChatEntry { SentAt = DateTime.UtcNow, Text = prompt, Attachments = reference.Length > 0 ? new[] { reference } : Array.Empty<string>(), Status = "Queued", HistoryCount = owner.History.Count };
        // A source stamp is taken only when an image was attached.
        var additionEdit = new PreviewQueuedEdit { Owner = owner, ReferenceDesign = true, WallAddition = true, AdditionFace = face, WallFaceId = face.Id, Source = source, SourceStamp = source.Length > 0 ? WorkingModel.Stamp(source) : "", TargetIds = before.Select(o => o.Id).ToArray(), Before = before, Entry = additionEntry };
        var additionEntries = ModelingChat.Read(owner); additionEntries.Add(additionEntry); Json.Save(owner.Resolve("Chat/modeling-messages.json"), additionEntries);
        EnqueuePreviewEdit(additionEdit);
        AddSentMessage(additionEntry);
        AddAssistant("Queued: Add " + kind + " on " + face.Name + ". Modeling will start automatically; the new object appears when modeling finishes.");
        }
        finally
        {
            capturingPreviewEdits--;
            // BeginInvoke queues the drain on the dispatcher, and it is scheduled even when the
            // dialog was cancelled or an exception was thrown.
            Dispatcher.BeginInvoke(DrainPreviewEdits);
        }
        // The method contains no other await, so it completes synchronously.
        await Task.CompletedTask;
    }

    private void InitializeWorkspace()
    {
        // The XAML content is detached first because a WPF element can have only one logical
        // parent, and it is reparented into workspaceViews below.
        var projectView = (FrameworkElement)Content;
        Content = null;
        var layout = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(244, 245, 240)) };
        Content = layout;
        var tabs = new TabControl
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        workspaceTabs = tabs;
        var header = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        var update = new Button
        {
            Content = "Check updates",
            ToolTip = "Installed v" + SoftwareUpdates.Installed.ToString(3),
            Margin = new Thickness(8, 4, 12, 4),
            Padding = new Thickness(12, 7, 12, 7),
            VerticalAlignment = VerticalAlignment.Top
        };
        softwareUpdateButton = update;
        update.Click += CheckSoftwareUpdates;
        // The update button is added and docked right before the tabs, so the tab strip fills the
        // rest of the header.
        DockPanel.SetDock(update, Dock.Right);
        header.Children.Add(update);
        header.Children.Add(workspaceTabs);
        workspaceViews = new Grid();
        // As the last child of the DockPanel, the view grid fills the space under the header.
        layout.Children.Add(workspaceViews);
        workspaceViews.Children.Add(projectView);
        // A tab's Tag holds the view that becomes visible when that tab is selected.
        var projectTab = new TabItem { Header = "Project", Padding = new Thickness(20, 9, 20, 9), Tag = projectView };
        workspaceTabs.Items.Add(projectTab);
        workspaceTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors inside hosted views, so only
            // events raised by the tab control itself are handled.
            if (!ReferenceEquals(e.Source, workspaceTabs)) return;
            foreach (FrameworkElement view in workspaceViews.Children)
                view.Visibility = (workspaceTabs.SelectedItem as TabItem)?.Tag == view ? Visibility.Visible : Visibility.Collapsed;
        };
        // Selecting the Project tab runs the handler, which sets the initial visibility of every
        // view.
        workspaceTabs.SelectedItem = projectTab;
    }

    /// <summary>One working-drawings tab per project, keyed by its manifest.</summary>
    private void OpenDrawingsTab(Project owner, Func<WorkspaceDocumentWindow> create) =>
        OpenWorkspaceTab("drawings:" + owner.Manifest, "2D Working Drawings (Beta) - " + owner.Name, create);

    /// <summary>
    /// Tabs are deduplicated by key. If the key is already open, its tab is selected and create is
    /// not called.
    /// </summary>
    private void OpenWorkspaceTab(string key, string title, Func<WorkspaceDocumentWindow> create)
    {
        // Until InitializeWorkspace has run, this does nothing.
        if (workspaceTabs is null || workspaceViews is null) return;
        if (workspaceDocuments.TryGetValue(key, out var existing))
        {
            workspaceTabs.SelectedItem = existing.Item1;
            return;
        }
        var document = create();
        var hostedView = document.Mount(this);
        // The new view starts collapsed, and the selection handler shows it once its tab is
        // selected.
        hostedView.Visibility = Visibility.Collapsed;
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        var close = new Button
        {
            Content = "×",
            ToolTip = "Close tab",
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(12, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        header.Children.Add(close);
        var tab = new TabItem
        {
            Header = header,
            Tag = hostedView,
            ToolTip = document.Title,
            Padding = new Thickness(12, 7, 10, 7)
        };
        // The tuple holds the tab, the view and the document. OnClosing uses the third item.
        workspaceDocuments.Add(key, (tab, hostedView, document));
        workspaceViews.Children.Add(hostedView);
        workspaceTabs.Items.Add(tab);
        close.Click += (_, e) =>
        {
            // Marks the click handled so it stops bubbling, then lets the document decide whether
            // it really closes.
            e.Handled = true;
            document.Close();
        };
        // Cleanup happens only when the document actually closes, however that close was started.
        document.Closed += (_, _) =>
        {
            workspaceViews.Children.Remove(hostedView);
            workspaceTabs.Items.Remove(tab);
            workspaceDocuments.Remove(key);
            // If the removed tab was the selected one, selection falls back to the first tab, the
            // Project tab.
            if (workspaceTabs.SelectedItem is null) workspaceTabs.SelectedIndex = 0;
        };
        workspaceTabs.SelectedItem = tab;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;
        // ToArray takes a snapshot because each Closed handler removes its entry from the
        // dictionary during the loop.
        foreach (var document in workspaceDocuments.Values.ToArray())
        {
            document.Item3.Close();
            // A document that stays open cancels the main window's close, and the remaining
            // documents are left alone.
            if (!document.Item3.DocumentClosed)
            {
                e.Cancel = true;
                return;
            }
        }
    }
}
