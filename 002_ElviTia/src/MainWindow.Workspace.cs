/*
 * Builds the workspace dialogs and the capture steps for queued model edits. The credits, top-up,
 * feedback and layout-choice windows are mostly assembled in code and shown modally. The elevation
 * and face-texture captures raise capturingPreviewEdits while they run. Each capture appends a
 * chat entry to Chat/modeling-messages.json, queues a PreviewQueuedEdit, and finally lowers the
 * counter and schedules DrainPreviewEdits on the dispatcher. ReviewElevation is the later step for
 * an elevation job: it checks the draft against the baseline run the import was pinned to.
 * EnsureDirectDrawingReady reads the same counter and queue state, so direct drawing edits are
 * refused while any model edit is pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ElviTia;

public partial class MainWindow
{
    /// <summary>
    /// Loads the credit state for the current project and shows it in a modal window: a summary,
    /// two notes, a start button and a grid of usage records.
    /// </summary>
    private void OpenCredits(object sender, RoutedEventArgs e)
    {
        Try(() =>
        {
            // Only the wallet half of the loaded state is used; the second tuple element is
            // discarded.
            var (wallet, _) = new CreditSnapshotContext { current = project }.LoadCreditState();
            var dialog = new Window
            {
                Owner = this,
                Title = "Credits · monetization trial",
                Width = 1100,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var dock = new DockPanel { Margin = new Thickness(20) };
            dialog.Content = dock;

            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            dock.Children.Add(header);
            header.Children.Add(new TextBlock
            {
                Text = CreditWallet.Summary(wallet),
                FontSize = 21,
                TextWrapping = TextWrapping.Wrap
            });
            header.Children.Add(new TextBlock
            {
                Text = "Trial conversion: $10 API budget = 10,000 app credits. 1 credit = $0.001. No profit markup. Estimated provider cost is converted using model, input/output, cache reads/writes and service tier; reasoning is already included in output. Failed calls with reported usage still count.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 8)
            });
            header.Children.Add(new TextBlock
            {
                Text = "Start this trial after you fund your API account. This does not buy API credit, check your OpenAI balance, or enforce a spending cap. It tracks new requests across projects on this Windows account.  Production customer billing needs a server-side wallet.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // The button is enabled only when the loaded wallet has no Started value, so the trial
            // can be started once from this dialog.
            var startTrial = new Button
            {
                Content = "Start $10 / 10,000-credit trial",
                IsEnabled = !wallet.Started.HasValue,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 8, 12, 8)
            };
            // The dialog is closed before RefreshCredits is awaited. Errors from starting the
            // trial or refreshing are shown in a message box owned by the dialog.
            startTrial.Click += async (_, _) =>
            {
                try
                {
                    CreditWallet.StartTrial(null);
                    dialog.Close();
                    await RefreshCredits();
                }
                catch (Exception error)
                {
                    ThemedMessageBox.Show(dialog, error.Message, "Credits",
                        MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                }
            };
            header.Children.Add(startTrial);

            // Records are ordered newest first and copied into a list when the dialog is built.
            // Later wallet changes do not appear until the dialog is opened again.
            var records = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                Margin = new Thickness(0, 14, 0, 0),
                ItemsSource = wallet.Records.OrderByDescending(r => r.At).ToList()
            };
            (string Header, string Property)[] columns =
            [
                ("Time", "At"),
                ("Project", "Project"),
                ("Task", "Step"),
                ("Stage", "Stage"),
                ("Model", "Model"),
                ("Effort", "Effort"),
                ("USD estimate", "Usd"),
                ("Credits", "Credits"),
                ("Status", "Note")
            ];
            // Each tuple binds a column header to a record property. Only Usd gets a format:
            // 0.0123 shows as "0.01". Task and Status get a fixed width of 230; every other column
            // sizes itself.
            foreach (var column in columns)
            {
                records.Columns.Add(new DataGridTextColumn
                {
                    Header = column.Header,
                    Binding = new Binding(column.Property)
                    {
                        StringFormat = column.Property == "Usd" ? "{0:0.00}" : null
                    },
                    Width = column.Header == "Task" || column.Header == "Status"
                        ? new DataGridLength(230)
                        : DataGridLength.Auto
                });
            }
            dock.Children.Add(records);
            // ShowDialog blocks until the window closes, so the whole build runs inside Try.
            dialog.ShowDialog();
        });
    }

    /// <summary>
    /// When expectedUser is given and the signed-in user differs, nothing is shown and an
    /// IOException is thrown. A null expectedUser skips the check. After the modal payment window
    /// closes, the returned task refreshes the synced balance.
    /// </summary>
    private Task OpenCreditTopUp(Commercial.CreditPlan plan, string expectedUser)
    {
        if (expectedUser != null && CustomerAccount.UserId != expectedUser)
        {
            throw new IOException("Account changed. Open the credit packs from My account.");
        }
        new RazorpayPaymentWindow(null, null, plan) { Owner = this }.ShowDialog();
        return RefreshSyncedBalance(null);
    }

    /// <summary>
    /// Guard for direct drawing edits. Owner must still be the open project, and its CurrentRun
    /// must equal the run the drawing was loaded from.
    /// </summary>
    private void EnsureDirectDrawingReady(Project owner, string expected)
    {
        if (project != owner || owner.CurrentRun != expected)
        {
            throw new IOException("The model changed. Reload the drawing before editing.");
        }
        // Any of these counts as an unfinished model edit: running work, a drain in progress,
        // queued edits, a capture in progress, or a preview window for this owner that is moving
        // objects or has a queued move preview.
        if (work != null || drainingPreviewEdits || previewEdits.Count > 0 || capturingPreviewEdits > 0
            || previewEditWindows.Any(x => x.Item2 == owner && (x.Item1.EditingMove || x.Item1.HasQueuedMovePreview)))
        {
            throw new IOException("Finish the current model edit first.");
        }
    }

    /// <summary>
    /// Needs a current run whose folder holds scene.json; for a run named r1 the path is
    /// owner.Resolve("r1/scene.json"). The context's CreateDocumentWindow is passed to
    /// OpenDrawingsTab to build the tab's window.
    /// </summary>
    private void OpenDirectWorkingDrawings(object sender, RoutedEventArgs e)
    {
        Try(() =>
        {
            var context = new LinkedResizeContext { ownerWindow = this };
            if (string.IsNullOrEmpty(project?.CurrentRun))
            {
                throw new IOException("Generate or import a model first.");
            }
            context.owner = project;
            context.path = context.owner.Resolve(context.owner.CurrentRun + "/scene.json");
            if (!File.Exists(context.path))
            {
                throw new IOException("This project version has no editable model for working drawings.");
            }
            OpenDrawingsTab(context.owner, context.CreateDocumentWindow);
        });
    }

    /// <summary>
    /// Runs the elevation import dialog for one named wall face. It stores the reference image and
    /// request under the project, then queues a wall-addition edit whose draft is later checked by
    /// ReviewElevation.
    /// </summary>
    private async Task CaptureElevation(ModelPreviewWindow window, Project owner, string id, string run)
    {
        if (project != owner || owner.CurrentRun != run)
        {
            throw new IOException("Reopen the current project's preview.");
        }
        // Paired with the decrement in finally. While the counter is above zero,
        // EnsureDirectDrawingReady refuses direct drawing edits.
        capturingPreviewEdits++;
        try
        {
            ModelPlacement.CheckProject(owner);
            Scene scene = Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
            // Wall identities are assigned on the result of OpeningGeometry.Copy, not on scene.
            // The face lookup uses the identified copy, while the dialog and the Before list use
            // scene as it was read.
            Scene identified = OpeningGeometry.Copy(scene);
            WallIdentity.Ensure(identified);
            // The face must match the id and have an Area; otherwise the user is asked to pick a
            // named face.
            WallFace face = WallFaces.All(identified).FirstOrDefault(f => f.Id == id && f.Area != null)
                ?? throw new IOException("Select a named wall face.");
            var importDialog = new ElevationImportDialog(owner, scene, face) { Owner = window.DialogOwner };
            // A cancelled dialog returns early, but finally still lowers the counter and schedules
            // a drain.
            if (DialogLayout.Show(importDialog) != true)
            {
                return;
            }
            ElevationImportRequest request = importDialog.Request;
            // A resumed import keeps the request's existing baseline and folder. A new one pins
            // the baseline to the current run and gets a fresh folder named by a 32-hex-digit
            // GUID.
            if (!importDialog.Resume)
            {
                request.BaselineRun = run;
                request.Folder = "References/Elevations/" + Guid.NewGuid().ToString("N");
            }
            string folder = owner.Resolve(request.Folder);
            Directory.CreateDirectory(folder);
            // attachment is project-relative for the chat entry; source is the resolved absolute
            // path stored on the edit.
            string attachment = request.Folder + "/" + Path.GetFileName(importDialog.Source);
            string source = owner.Resolve(attachment);
            // Files are written only for a new import. The fresh GUID folder means File.Copy does
            // not meet an existing target.
            if (!importDialog.Resume)
            {
                File.Copy(importDialog.Source, source);
                Json.Save(Path.Combine(folder, "request.json"), request);
                File.WriteAllText(Path.Combine(folder, "source-name.txt"), Path.GetFileName(source));
            }
            // HistoryCount records how many history entries existed when the edit was queued.
            var entry = new ModelingChatEntry
            {
                SentAt = DateTime.UtcNow,
                Text = request.Prompt(),
                Attachments = new[] { attachment },
                Status = "Queued",
                HistoryCount = owner.History.Count
            };
            // Before holds the scene objects listed in the face's ObjectIds, captured from the
            // scene as read at capture time.
            var edit = new PreviewQueuedEdit
            {
                Owner = owner,
                ReferenceDesign = true,
                WallAddition = true,
                AdditionFace = face,
                WallFaceId = face.Id,
                ElevationImport = request,
                Source = source,
                SourceStamp = WorkingModel.Stamp(source),
                TargetIds = face.ObjectIds,
                Before = scene.Objects.Where(o => face.ObjectIds.Contains(o.Id)).ToList(),
                Entry = entry
            };
            // The chat file is updated before the edit is queued, so the queued entry is already
            // persisted.
            List<ModelingChatEntry> chat = ModelingChat.Read(owner);
            chat.Add(entry);
            Json.Save(owner.Resolve("Chat/modeling-messages.json"), chat);
            EnqueuePreviewEdit(edit);
            AddSentMessage(entry);
            AddAssistant("Elevation draft queued for " + face.Name + ". Review dimensions and the 3D draft before Apply to selected wall.");
        }
        finally
        {
            capturingPreviewEdits--;
            // BeginInvoke defers the drain until after the counter has dropped. It is scheduled
            // even when nothing was queued.
            Dispatcher.BeginInvoke(new Action(() => DrainPreviewEdits()));
        }
        // The method has no other await; this keeps the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Called with a queued elevation job and the model's draft. It fails if the project's run has
    /// moved past the baseline. The draft is validated before the review dialog and again after
    /// approval. It is saved as draft-scene.json, then approved-scene.json, in the request folder,
    /// and the same draft is returned.
    /// </summary>
    private Task<Scene> ReviewElevation(PreviewQueuedEdit job, Scene draft, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ElevationImportRequest request = job.ElevationImport;
        Project owner = job.Owner;
        if (owner.CurrentRun != request.BaselineRun)
        {
            throw new IOException("The model changed after elevation setup. Start a fresh import on the current wall.");
        }
        Scene baseline = Json.Read<Scene>(owner.Resolve(request.BaselineRun + "/scene.json"));
        request.Validate(baseline, draft);
        Json.Save(owner.Resolve(request.Folder + "/draft-scene.json"), draft);
        var dialog = new ElevationDraftDialog(owner, request, baseline, draft, job.Source) { Owner = this };
        // Cancelling the token closes the dialog on the dispatcher. Disposing the registration at
        // the end of the using stops later cancellations from touching it.
        using (token.Register(() => Dispatcher.BeginInvoke(new Action(() => dialog.Close()))))
        {
            if (DialogLayout.Show(dialog) != true)
            {
                // Rejecting, or a close caused by cancellation, ends here. draft-scene.json stays
                // on disk, as the message says.
                throw new OperationCanceledException("Elevation draft kept; no model changes applied.");
            }
            // Catches a cancellation that arrives after the user approved but before the approved
            // scene is saved.
            token.ThrowIfCancellationRequested();
            request.Validate(baseline, draft);
            Json.Save(owner.Resolve(request.Folder + "/approved-scene.json"), draft);
            return Task.FromResult(draft);
        }
    }

    /// <summary>
    /// Only for the open project when its modeler is Blender. It uses the preview window's current
    /// move snapshot as the scene. When remove is true, no file is picked and source stays empty.
    /// </summary>
    private async Task CaptureFaceTexture(ModelPreviewWindow window, Project owner, WallFace face, bool remove)
    {
        if (project != owner || owner.CurrentModeler != "Blender")
        {
            throw new IOException("Open this Blender project's preview again.");
        }
        capturingPreviewEdits++;
        try
        {
            ModelPlacement.CheckProject(owner);
            Scene scene = window.MoveSnapshot() ?? throw new IOException("Reload preview.");
            FaceTextureEdit.Resolve(scene, face);
            string source = "";
            if (!remove)
            {
                var picker = new OpenFileDialog
                {
                    Title = "Texture for " + face.Id + " — " + face.Name,
                    Filter = "Texture image|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"
                };
                // Cancelling the file picker returns without queuing; finally still runs.
                if (picker.ShowDialog(window.DialogOwner) != true)
                {
                    return;
                }
                source = picker.FileName;
            }
            var request = new FaceTextureRequest { Face = face, Remove = remove };
            var entry = new ModelingChatEntry
            {
                SentAt = DateTime.UtcNow,
                Text = (remove ? "Restore default on face " : "Apply texture to face ") + face.Id + " — " + face.Name + " (this room section and side only)",
                Status = "Queued",
                HistoryCount = owner.History.Count
            };
            // The edit targets the face objects, the area's boundary objects, and objects whose
            // FinishFaceKey matches the face, without duplicates. For example, [a,b], [b,c] and
            // [d] give [a,b,c,d].
            string[] dependencies = face.ObjectIds
                .Concat(face.Area.BoundaryObjectIds)
                .Concat(scene.Objects.Where(o => o.FinishFaceKey == face.NameKey).Select(o => o.Id))
                .Distinct()
                .ToArray();
            var edit = new PreviewQueuedEdit
            {
                Owner = owner,
                FaceTexture = request,
                Texture = true,
                Source = source,
                SourceStamp = source.Length > 0 ? WorkingModel.Stamp(source) : "",
                TargetIds = dependencies,
                Before = scene.Objects.Where(o => dependencies.Contains(o.Id)).ToList(),
                Entry = entry
            };
            List<ModelingChatEntry> chat = ModelingChat.Read(owner);
            chat.Add(entry);
            Json.Save(owner.Resolve("Chat/modeling-messages.json"), chat);
            EnqueuePreviewEdit(edit);
            AddSentMessage(entry);
        }
        finally
        {
            capturingPreviewEdits--;
            Dispatcher.BeginInvoke(new Action(() => DrainPreviewEdits()));
        }
    }

    private void OpenFeedback(object sender, RoutedEventArgs e)
    {
        new FeedbackWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Returns the candidates in their original order. For Blender, each model candidate without a
    /// .blend extension (compared case-insensitively) is converted into its own new temp folder.
    /// All other candidates pass through unchanged. A missing Blender install fails only when a
    /// conversion is needed.
    /// </summary>
    private async Task<List<LibraryCandidate>> PrepareLocalModels(List<LibraryCandidate> chosen, string modeler, CancellationToken token)
    {
        var result = new List<LibraryCandidate>();
        foreach (LibraryCandidate item in chosen)
        {
            token.ThrowIfCancellationRequested();
            if (modeler == "Blender" && item.Kind == "model"
                && !Path.GetExtension(item.Path).Equals(".blend", StringComparison.OrdinalIgnoreCase))
            {
                Report("Preparing selected model:" + item.Display);
                string converted = await BlenderModelImport.Convert(
                    installed.Blender ?? throw new IOException("Blender is required."),
                    item.Path,
                    Path.Combine(Path.GetTempPath(), "ElviTia-SelectedModels", Guid.NewGuid().ToString("N")),
                    token,
                    installed.MaxBatch);
                result.Add(new LibraryCandidate(item.Kind, converted, item.Display, item.Category));
            }
            else
            {
                result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Opens the kitchen editor inside KitchenConfigurationButton. It is refused while modeling
    /// work runs, and it ignores routed clicks whose original source is not the button itself, such
    /// as clicks from controls inside the editor once it becomes the button's content.
    /// </summary>
    private void ConfigureKitchen(object sender, RoutedEventArgs e)
    {
        if (work != null)
        {
            ThemedMessageBox.Show(this, "Wait for modeling to finish before changing kitchen settings.", "Kitchen settings",
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            return;
        }
        if (e.OriginalSource != KitchenConfigurationButton)
        {
            return;
        }
        try
        {
            // The editor is already shown, so opening it again is skipped.
            if (KitchenConfigurationButton.Content is KitchenConfigurationEditor)
            {
                return;
            }
            // Counter items found in the model contents are appended to the settings once each, so
            // repeated openings add no duplicates.
            if (ReadModelContents().Contains("Breakfast counter") && !kitchenSettings.Items.Contains("Breakfast counter"))
            {
                kitchenSettings.Items = [.. kitchenSettings.Items, "Breakfast counter"];
            }
            if (ReadModelContents().Contains("Service counter") && !kitchenSettings.Items.Contains("Service counter"))
            {
                kitchenSettings.Items = [.. kitchenSettings.Items, "Service counter"];
            }
            var room = ReadRoomSetup();
            // The callback validates the new settings against a fresh room setup before adopting
            // them. It saves the brief only when a project is open.
            KitchenConfigurationButton.Content = new KitchenConfigurationEditor(this, kitchenSettings, room.Units, room,
                next =>
                {
                    next.Validate(ReadRoomSetup());
                    kitchenSettings = next;
                    if (project != null)
                    {
                        SaveBrief();
                    }
                },
                () => ReadRoomSetup());
            // A WPF element can have only one parent, so the sill row is detached before being
            // inserted as the editor's second child.
            if (KitchenSillRow.Parent is Panel parent)
            {
                parent.Children.Remove(KitchenSillRow);
            }
            KitchenSillRow.Margin = new Thickness(0, 4, 0, 12);
            ((KitchenConfigurationEditor)KitchenConfigurationButton.Content).Children.Insert(1, KitchenSillRow);
        }
        catch (InvalidDataException error)
        {
            ThemedMessageBox.Show(this, error.Message, "Kitchen settings",
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }
    }

    private void ModelerChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateLayoutControls();
    }

    /// <summary>
    /// Returns early while any needed control is still null or no modeler is chosen, as happens
    /// before the window finishes loading.
    /// </summary>
    private void UpdateLayoutControls()
    {
        if (LayoutOptionsPanel == null || GenerateButton == null || Preview3DButton == null || ModelerChoice.SelectedItem == null)
        {
            return;
        }
        bool layout = Choice(ModelerChoice) == "AutoCAD 2D Layout";
        LayoutOptionsPanel.Visibility = layout ? Visibility.Visible : Visibility.Collapsed;
        if (CadAgentCheck != null)
        {
            CadAgentCheck.Visibility = layout ? Visibility.Visible : Visibility.Collapsed;
        }
        if (RevisionPanel != null && project != null)
        {
            RevisionPanel.IsEnabled = work == null;
        }
        // The generate label changes only when there is no current run. A pending run switches it
        // to continue/review wording.
        if (string.IsNullOrEmpty(project?.CurrentRun))
        {
            bool pending = !string.IsNullOrEmpty(project?.PendingRun);
            GenerateButton.Content = layout
                ? (pending ? "CONTINUE / REVIEW 2D LAYOUTS" : "GENERATE 2D LAYOUT")
                : (pending ? "REVIEW PLACEMENT  →" : "GENERATE 3D MODEL  →");
        }
        // The preview label follows the project's modeler, not the combo box choice.
        Preview3DButton.Content = project?.CurrentModeler == "AutoCAD 2D Layout" ? "2D Preview" : "3D Preview";
        if (!string.IsNullOrEmpty(project?.PendingRun) && layout)
        {
            ApplyButton.Content = "CONTINUE / REVIEW LAYOUTS";
        }
        if (layout)
        {
            RevisionInput.ToolTip = "Example: Place sofa_1 against the west wall; move lcd_unit_1 opposite it. Keep the entrance clear.";
        }
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so no file handle stays open. Freeze makes the
    /// bitmap read-only and usable from other threads.
    /// </summary>
    private static BitmapImage LayoutImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Shows one card per option. It returns the chosen option's index from
    /// LayoutOptionList.IndexOfOption, or -1 if the window is closed without a choice. The dialog
    /// is modal, so the task is already complete when returned.
    /// </summary>
    private Task<int> ChooseLayout(IReadOnlyList<LayoutOption> options, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        int selected = -1;
        var dialog = new Window
        {
            Title = "Choose a 2D furniture layout",
            Width = 1120,
            Height = 760,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White
        };
        var dock = new DockPanel { Margin = new Thickness(16) };
        var intro = new TextBlock
        {
            Text = "Choose one layout to use as the working DWG. Original walls remain. These are schematic previews—inspect door swings, circulation and dimensions in the DWG before approving. Closing retains the options for later review.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 15)
        };
        DockPanel.SetDock(intro, Dock.Top);
        dock.Children.Add(intro);

        var cards = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (LayoutOption option in options)
        {
            var card = new StackPanel { Width = 335, Margin = new Thickness(8) };
            card.Children.Add(new TextBlock
            {
                Text = "Option " + option.Number,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold
            });
            card.Children.Add(new Image
            {
                Source = LayoutImage(option.Preview),
                Height = 280,
                Stretch = Stretch.Uniform
            });
            card.Children.Add(new TextBlock
            {
                Text = option.Summary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 12)
            });

            var inspect = new Button { Content = "Inspect DWG in AutoCAD", Padding = new Thickness(12) };
            // Opens the option's DWG with the detected AutoCAD executable. Errors, including a
            // missing install, go through Try.
            inspect.Click += (_, _) => Try(() =>
            {
                if (installed.AutoCad == null)
                {
                    throw new IOException("AutoCAD not detected.");
                }
                Process.Start(new ProcessStartInfo(installed.AutoCad)
                {
                    UseShellExecute = true,
                    ArgumentList = { option.Drawing }
                });
            });
            card.Children.Add(inspect);

            // The index is computed for each option and captured by this card's click handler.
            int index = LayoutOptionList.IndexOfOption(options, option);
            var use = new Button
            {
                Content = "Use option " + option.Number,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 8, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(216, 233, 221))
            };
            use.Click += (_, _) =>
            {
                // Setting DialogResult closes the modal window and ends ShowDialog.
                selected = index;
                dialog.DialogResult = true;
            };
            card.Children.Add(use);
            cards.Children.Add(card);
        }

        dock.Children.Add(new ScrollViewer
        {
            Content = cards,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        dialog.Content = dock;
        dialog.ShowDialog();
        // selected is still -1 when the window was closed any way other than a Use button.
        return Task.FromResult(selected);
    }
}
