/*
 * Turns clicks in the model preview window into calls on the owning window. Small handler objects
 * each hold the state one click needs, such as a kind string, a clicked point or a direction, plus
 * a link back to the shared AsyncCommands or the window, and forward to it when the event fires.
 * Face texture and wall addition requests go ahead only when a handler is attached and
 * FlushWallSave returns true. Exceptions they raise are shown in the status text.
 */
using ElviTia.Commercial;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    private sealed partial class AsyncCommands
    {
        internal async void OnConvertLoft() => await Owner.OpenConvertLoft(obj.Id);
        internal async void OnLoftHeight() => await Owner.OpenLoftHeight(obj.Id);
        internal async void OnLoftDepth() => await Owner.OpenLoftDepth(obj.Id);
        /// <summary>
        /// The three kitchen additions open the same dialog and differ only by the label string
        /// passed in.
        /// </summary>
        internal async void OnWindowLoft() => await Owner.OpenKitchenAddition(obj.Id, "Window loft");
        internal async void OnSinkSidePartition() => await Owner.OpenKitchenAddition(obj.Id, "Sink side partition");
        internal async void OnChimneyCover() => await Owner.OpenKitchenAddition(obj.Id, "Chimney cover");
        internal async void OnEditWardrobe() => await Owner.OpenWardrobeDesign();
        internal async void OnEditKitchen() => await Owner.OpenKitchenDesign();
        /// <summary>
        /// Editing base handles opens the same kitchen design view as OnEditKitchen.
        /// </summary>
        internal async void OnEditBaseHandles() => await Owner.OpenKitchenDesign();

        internal async void OnFaceTexture()
        {
            // With a clicked face, only that face is textured; without one, the edit is applied to
            // the whole object instead.
            if (clickedFace is not null)
            {
                try
                {
                    // If no handler is attached or the wall save flush fails, the method returns
                    // quietly with no status message.
                    if (Owner.FaceTextureRequested == null || !Owner.FlushWallSave()) return;
                    await Owner.FaceTextureRequested(clickedFace, false);
                }
                catch (Exception ex) { Owner.status.Text = ex.Message; }
                // Returning here keeps the face path from also running the whole-object edit
                // below.
                return;
            }
            await Owner.ApplyPreviewEdit(new[] { obj.Id }, true);
        }

        internal async void OnReadyAppliance() => await Owner.OpenReadyAppliance(obj.Id, null, appliancePoint);
        /// <summary>
        /// The current selection is copied to an array at the moment of the click.
        /// </summary>
        internal async void OnApplySelection() => await Owner.ApplyPreviewEdit(Owner.selectedObjects.ToArray(), false);
        internal async void OnObjectInstructions() => await Owner.OpenObjectInstructions();
    }

    private sealed class OpeningClickHandler
    {
        public string kind;
        public Point3D clicked;
        public AsyncCommands Commands;

        /// <summary>
        /// Passes the point that was stored in this handler when the menu item was built.
        /// </summary>
        internal void OnOpeningClicked(object? sender, RoutedEventArgs e) => Commands.Owner.OpenAddOpening(Commands.obj, kind, clicked, null);
    }

    private sealed class WallAdditionHandler
    {
        public string kind;
        public AsyncCommands Commands;

        internal async void OnWallAdditionClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (Commands.Owner.WallAdditionRequested == null || !Commands.Owner.FlushWallSave()) return;
                // clickedFace is read from Commands when the click happens, not stored in this
                // handler.
                await Commands.Owner.WallAdditionRequested(Commands.clickedFace.Id, kind, Commands.Owner.run);
            }
            catch (Exception ex) { Commands.Owner.status.Text = ex.Message; }
        }
    }

    private sealed class ArrowPanelHandler
    {
        public ModelPreviewWindow Window;
        public Grid arrows;

        internal string FormatLength(double v) => ProjectUnitText.Length(v, ProjectUnits.ForProject(Window.project));

        internal void AddArrowButton(string label, int row, int col, int direction)
        {
            var handler = new DirectionClickHandler { ArrowPanel = this, direction = direction };
            // Holding the button fires Click after 400 ms and then every 100 ms, so each repeat
            // nudges the object again.
            var b = new RepeatButton { Content = label, Padding = new Thickness(9), Margin = new Thickness(2), Delay = 400, Interval = 100 };
            b.Click += handler.OnArrowClicked;
            Grid.SetRow(b, row); Grid.SetColumn(b, col);
            arrows.Children.Add(b);
        }

        internal async void OnCommitMoveClicked(object? sender, RoutedEventArgs e) => await Window.CommitObjectMove();
        internal void OnCancelMoveClicked(object? sender, RoutedEventArgs e) => Window.CancelObjectMove();
    }

    private sealed class MoveButtonItem
    {
        public (string, int, double, double) item;
        public ArrowPanelHandler ArrowPanel;

        /// <summary>
        /// Only the tuple's second value is used, as the nudge direction.
        /// </summary>
        internal void OnNudgeClicked(object? sender, RoutedEventArgs e) => ArrowPanel.Window.NudgeObject(item.Item2);
    }

    private sealed class DirectionClickHandler
    {
        public int direction;
        public ArrowPanelHandler ArrowPanel;

        internal void OnArrowClicked(object? sender, RoutedEventArgs e) => ArrowPanel.Window.NudgeObject(direction);
    }

    private sealed class MoveFlagHandler
    {
        public int direction;
        public ModelPreviewWindow Window;

        /// <summary>
        /// The assignment expression yields false, so this method always returns false after
        /// clearing the flag.
        /// </summary>
        internal bool ClearCalculatingMove() => Window.calculatingMove = false;
    }
}
