/*
 * Drives the interactive model preview. Viewport drags pan the camera target with the right or
 * middle button and orbit it with the left button. An appearance menu switches colors, edges or a
 * lit render, and nudges move the selected scene objects by a chosen step on a background task. A
 * refresh reloads the saved project output, reuses native geometry for parts whose triangles match
 * exactly, and keeps the surviving selection. All of this works on shared window state (camera,
 * target, yaw/pitch, moveSession, calculatingMove, editGeometry), and CameraVerticalCorrection
 * converts poses between a tilted look and a level look with vertical lens shift.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    private sealed partial class ViewportDragHandler
    {
        internal void OnSurfaceMouseMove(object sender, MouseEventArgs e)
        {
            // Movement is ignored unless the surface holds mouse capture.
            if (!surface.IsMouseCaptured) return;
            ModelPreviewWindow window = Owner.Owner;
            Point point = e.GetPosition(surface);
            // A drag starts once the pointer is more than 4 pixels from the press point, e.g. 3 px
            // right and 3 px down gives about 4.24. Nothing here resets dragged, so later small
            // moves keep counting.
            if ((point - window.mouseDown).Length > 4) window.dragged = true;
            if (!window.dragged) return;
            double dx = point.X - window.last.X;
            double dy = point.Y - window.last.Y;
            // Deltas are taken from the last processed point, not from the press point, so each
            // event applies only its own increment.
            window.last = point;
            window.BeginFreeCameraMovement();
            if (e.RightButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed)
            {
                Vector3D look = window.camera.LookDirection;
                look.Normalize();
                Vector3D right = Vector3D.CrossProduct(look, new Vector3D(0, 0, 1));
                right.Normalize();
                Vector3D up = Vector3D.CrossProduct(right, look);
                // The pan scales with camera distance and is divided by the surface height,
                // floored at 200. For example, dx=100, distance=10 and height 500 shift the target
                // 2 units along -right.
                window.target = window.target + (-right * dx + up * dy) * window.distance
                    / Math.Max(200, surface.ActualHeight);
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Each pixel turns 0.008 radians. Pitch is clamped to ±1.56, just inside ±π/2, so
                // the orbit never reaches a vertical look.
                window.yaw = window.yaw - dx * 0.008;
                window.pitch = Math.Clamp(window.pitch + dy * 0.008, -1.56, 1.56);
            }
            window.UpdateCamera();
            // The changed view is queued for saving after every drag step.
            window.QueueWallSave();
        }

        internal async void AppearanceChanged(object sender, SelectionChangedEventArgs e)
        {
            ModelPreviewWindow window = Owner.Owner;
            int choice = appearanceChoice.SelectedIndex;
            // Index 0 acts as a prompt, so the combo works as a command menu. Resetting it to 0
            // lets the same entry be picked again, and the nested call this triggers returns here
            // at once.
            if (choice <= 0) return;
            appearanceChoice.SelectedIndex = 0;
            // Choice 4 opens the lit preview, 3 toggles edges, 1 selects grey, and any other index
            // selects material colors.
            if (choice == 4)
            {
                await window.ShowLitPreview();
                return;
            }
            else if (choice == 3)
            {
                window.showEdges = !window.showEdges;
                ((ComboBoxItem)appearanceChoice.Items[3]).Content = window.showEdges
                    ? "Hide edges" : "Show edges";
            }
            else window.materialColors = choice != 1;
            window.DrawMesh();
            // In edge mode the status also notes when the loaded mesh has no edge data to outline.
            window.status.Text = choice == 3
                ? window.showEdges ? window.loadedMesh?.Edges == null
                    ? "Edges enabled; outlines are unavailable for this mesh."
                    : "Edges shown" : "Edges hidden"
                : ((window.materialColors ? "Colors" : "Grey Color")
                + (window.showEdges ? " · edges on" : " · edges off"));
        }
    }

    private async void NudgeMove(int direction)
    {
        // The request is built before the guard, but nothing runs unless the guard passes.
        var flags = new MoveFlagHandler { direction = direction, Window = this };
        var request = new MoveRequest { Context = flags };
        // calculatingMove blocks overlapping nudges until the finally block clears it.
        if (!moveActive || calculatingMove) return;
        // While a kitchen boundary is being resized, the direction goes to that resize instead of
        // the objects.
        if (boundaryResize != null)
        {
            NudgeKitchenBoundary(request.Context.direction);
            return;
        }
        Vector3D forward = camera.LookDirection;
        // Forward is flattened onto the floor plane, so forward and back moves never change
        // height. A straight-down camera falls back to +Y.
        forward.Z = 0;
        if (forward.Length < 1e-8) forward = new Vector3D(0, 1, 0);
        forward.Normalize();
        Vector3D right = Vector3D.CrossProduct(forward, new Vector3D(0, 0, 1));
        right.Normalize();
        // Direction codes are 0 left, 1 right, 2 up, 3 down, 4 forward; any other value means
        // backward.
        request.vector = request.Context.direction switch
        {
            0 => -right,
            1 => right,
            2 => new Vector3D(0, 0, 1),
            3 => new Vector3D(0, 0, -1),
            4 => forward,
            _ => -forward
        };
        // A negative SelectedIndex (nothing chosen) uses the first step. Holding Shift divides the
        // step by 10, e.g. 10 becomes 1.
        request.step = ProjectMoveSteps[Math.Max(0, moveStep.SelectedIndex)];
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) request.step = request.step / 10;
        request.session = moveSession;
        request.scene = editableScene;
        // The target ids are copied into an array so the background computation works on a fixed
        // snapshot.
        request.ids = moveTargets.ToArray();
        request.previous = moveDelta;
        request.known = moveOpeningGroups;
        calculatingMove = true;
        try
        {
            try
            {
                var applier = new MoveApplier { Request = request };
                // The move is computed off the UI thread, and its result is applied back on the
                // dispatcher.
                applier.result = await Task.Run(applier.Request.ComputeMove);
                await Dispatcher.InvokeAsync(applier.ApplyMove);
            }
            catch (Exception error)
            {
                var handler = new MoveErrorHandler { Request = request, ex = error };
                await Dispatcher.InvokeAsync(handler.ShowError);
            }
        }
        finally
        {
            // This runs on success and on error, so a failed move never leaves nudging locked.
            await Dispatcher.InvokeAsync(request.Context.ClearCalculatingMove);
        }
    }

    private async Task<bool> RefreshSavedPreview()
    {
        // Returns true when finished or nothing is needed, including after a shown error. Returns
        // false when the refresh is deferred because it is busy, editing, or state changed while
        // loading.
        if (closed || externalMesh) return true;
        if (refreshingSavedPreview || EditingMove) return false;
        // The session is captured so a move started during the awaits can be detected afterwards.
        int session = moveSession;
        refreshingSavedPreview = true;
        try
        {
            Project source = Project.Open(project.Manifest);
            string nextRun = source.CurrentRun;
            OutputUnits nextUnits = OutputUnits.Read(source.Resolve(nextRun));
            (string Path, List<PreviewObjectRange> Ranges) data = source.CurrentModeler == "Blender"
                && !source.ImportedMax && !source.LiveMax
                ? await EditablePreview.Load(source,
                    Installation.Detect().Blender
                    ?? throw new IOException("Blender is not installed."),
                    litWork.Token)
                : (source.Resolve($"{nextRun}/preview.stl"), []);
            Scene nextScene = await Task.Run(() => Scene.Read(source), litWork.Token);
            PreviewMesh mesh = await Task.Run(() => PreviewMeshReader.Read(data.Path, litWork.Token), litWork.Token);
            if (closed) return true;
            if (externalMesh) return true;
            // After the awaits, the result is dropped if editing began, the move session changed,
            // or the project switched runs.
            if (EditingMove || session != moveSession
                || project.CurrentRun != nextRun)
                return false;
            if (!FlushWallSave()) return false;
            if (!wallPanel.ReadyToRefresh()) return false;
            PreserveViewFrom(this);
            string[] ids = selectedObjects;
            string[] openIds = openGroup;
            // Reuse proven native geometry for parts that did not change.
            var retainedNative = new Dictionary<int, MeshGeometry3D>();
            // Native geometry is reused only when the mesh center and extent are unchanged,
            // because raw positions are compared directly.
            if (loadedMesh is { } oldMesh && editableScene != null
                && oldMesh.SourceCenter == mesh.SourceCenter
                && oldMesh.SourceExtent == mesh.SourceExtent)
            {
                var oldObjects = editableScene.Objects.ToDictionary(object_ => object_.Id);
                var newObjects = nextScene.Objects.ToDictionary(object_ => object_.Id);
                // An object counts as unchanged when its id exists in both scenes with identical
                // encoded positions and faces.
                var unchanged = oldObjects
                    .Where(pair => newObjects.TryGetValue(pair.Key, out SceneObject? next)
                        && next.Geometry.PositionsBase64 == pair.Value.Geometry.PositionsBase64
                        && next.Geometry.FacesBase64 == pair.Value.Geometry.FacesBase64)
                    .Select(pair => pair.Key).ToHashSet();
                var savedRanges = objectRanges.GroupBy(range => range.Id)
                    .ToDictionary(group => group.Key, group => group.ToList());
                foreach (PreviewObjectRange range in data.Ranges.Where(range =>
                             unchanged.Contains(range.Id)))
                {
                    if (!savedRanges.TryGetValue(range.Id, out List<PreviewObjectRange>? oldRanges))
                        continue;
                    foreach (PreviewObjectRange old in oldRanges.Where(old =>
                                 old.Count == range.Count))
                    {
                        if (!editGeometry.TryGetValue(old.Start, out MeshGeometry3D? original))
                            continue;
                        bool identical = true;
                        // Compares range.Count*3 consecutive positions; for Start=10 and Count=2
                        // that is indices 30 to 35. The first exact old match is kept, keyed by
                        // the new range start.
                        for (int value = 0; value < range.Count * 3; value++)
                        {
                            if (oldMesh.Geometry.Positions[old.Start * 3 + value]
                                != mesh.Geometry.Positions[range.Start * 3 + value])
                            {
                                identical = false;
                                break;
                            }
                        }
                        if (identical)
                        {
                            retainedNative[range.Start] = original;
                            break;
                        }
                    }
                }
            }
            // Window state is committed only after every check has passed, so a rejected refresh
            // leaves the old preview intact.
            run = nextRun;
            outputUnits = nextUnits;
            loadedMesh = mesh;
            editableScene = nextScene;
            objectRanges = data.Ranges;
            externalMesh = false;
            HasQueuedMovePreview = false;
            continuousKitchenDraft = false;
            // editGeometry is rebuilt holding only the retained entries, keyed by their new
            // starts.
            editGeometry.Clear();
            foreach (var pair in retainedNative) editGeometry[pair.Key] = pair.Value;
            textureImages.Clear();
            moveTransforms.Clear();
            openingPreview = null;
            cameraPanel.SetRun(run);
            wallPanel.SetRun(run);
            measurement.SetMesh(mesh,
                PreviewWallFocus.MillimetersPerMeshUnit(source.CurrentModeler, nextUnits), null);
            RestoreQueuedView();
            HashSet<string> targetIds = nextScene.Objects.Select(object_ => object_.Id)
                .ToHashSet();
            // Previous selections and open groups keep only the ids that still exist in the new
            // scene.
            selectedObjects = ids.Where(targetIds.Contains).ToArray();
            openGroup = openIds.Where(targetIds.Contains).ToArray();
            DrawMesh();
            status.Text = "Model updated in this preview. Continue editing.";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as finished only if the window closed; otherwise it reports a
            // deferral.
            return closed;
        }
        catch (Exception error)
        {
            if (!closed) status.Text = $"Preview update: {error.Message}";
            // Other errors are shown and reported as finished, so callers do not keep retrying.
            return true;
        }
        finally
        {
            refreshingSavedPreview = false;
        }
    }
}

public static class CameraVerticalCorrection
{
    /// <summary>
    /// Turns a lens-shift pose back into a tilted one. Target Z becomes position Z +
    /// 2·horizontal·tan(fov/2)·shift, with fov in degrees. For example, horizontal 10, fov 90 and
    /// shift 0.25 raise the target by 5. A pose that is not level just drops its shift.
    /// </summary>
    public static PreviewCameraPose Remove(PreviewCameraPose pose)
    {
        if (Math.Abs(pose.Target.Z - pose.Position.Z) > 1e-8)
            return pose with { VerticalShift = 0, VerticalCorrection = false };
        Vector3D direction = pose.Target - pose.Position;
        double horizontal = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        return pose with
        {
            Target = new Point3D(pose.Target.X, pose.Target.Y,
                pose.Position.Z + 2 * horizontal
                * Math.Tan(pose.Fov * Math.PI / 360) * pose.VerticalShift),
            VerticalShift = 0,
            VerticalCorrection = false
        };
    }

    /// <summary>
    /// Inverse of Remove: the vertical tilt becomes extra shift dz/(2·horizontal·tan(fov/2)), so
    /// dz=5, horizontal 10 and fov 90 add 0.25. The target is then leveled and the shift clamped to
    /// ±1.
    /// </summary>
    public static PreviewCameraPose Apply(PreviewCameraPose pose)
    {
        if (!pose.VerticalCorrection) return pose;
        Vector3D direction = pose.Target - pose.Position;
        double horizontal = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        // Look straight up or down is a singularity: perspective slope is
        // almost meaningless there, so retain the saved camera instead of
        // inventing an enormous correction.
        if (horizontal < 1e-6 || Math.Abs(direction.Z) > horizontal * 10) return pose;
        double shift = pose.VerticalShift + direction.Z / (2 * horizontal
            * Math.Tan(pose.Fov * Math.PI / 360));
        return pose with
        {
            Target = new Point3D(pose.Target.X, pose.Target.Y, pose.Position.Z),
            VerticalShift = Math.Clamp(shift, -1, 1)
        };
    }
}
