/*
 * Turns viewport clicks in the 3D model preview into a scene selection and, on right-click, into a
 * context menu of edits. The click is ray-picked against the loaded mesh and mapped to the scene
 * object whose triangle range holds the hit. For wall or finish objects, the hit is scaled from
 * mesh units to millimetres to pick one wall face. The selection rules read and rewrite the shared
 * selectedObjects, openGroup and selectedWallFace state. Most menu items delegate to one
 * AsyncCommands instance, which carries the clicked object, face, appliance point and delete ids.
 * ClosePreviewGroup and ApplyPreviewEdit work on the same selection and status text.
 */
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    /// <summary>
    /// menu is true for a context click. open asks to open the clicked object's group rather than
    /// select it as a whole.
    /// </summary>
    private void SelectPreviewObject(Point point, bool menu, bool open = false)
    {
        // Clicks are ignored while a move is active or pending, for an external mesh, or before
        // both a mesh and an editable scene exist, so a move in progress never has its selection
        // changed underneath it.
        if (moveActive || movePending || externalMesh || loadedMesh is null || editableScene is null)
            return;
        // Hidden objects are filtered out of the pick. The last argument is the position count
        // divided by three, so 900 positions give 300.
        MeasureHit? hit = PreviewRuler.Pick(
            loadedMesh, camera, point, viewport.ActualWidth, viewport.ActualHeight, false,
            PreviewSelection.VisibilityFilter(objectRanges, cameraHidden,
                loadedMesh.Geometry.Positions.Count / 3));
        // Takes the first object range whose triangle span contains the hit triangle. With no hit,
        // part is null.
        PreviewObjectRange? part = hit is null ? null : objectRanges.FirstOrDefault(
            range => range.ContainsTriangle(hit.Triangle));
        // The id match is case-insensitive. When part is null, no item matches, so obj is null.
        SceneObject? obj = editableScene.Objects.FirstOrDefault(item =>
            string.Equals(item.Id, part?.ObjectId, StringComparison.OrdinalIgnoreCase));
        // Shift only extends the selection on a left click. A right-click never adds.
        bool add = !menu && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (obj is null)
        {
            // A plain left click on empty space clears the selection, the open group and the wall
            // face. A right-click or Shift-click on empty space leaves all of them as they were.
            if (!menu && !add)
            {
                selectedObjects = [];
                openGroup = [];
                selectedWallFace = null;
                wallPanel.ClearSelection();
                RefreshSelectionHighlight();
            }
            return;
        }
        // This is recorded before face picking, so it stays set even if the pick below fails and
        // the click is abandoned.
        kitchenClickedPartId = obj.Id;
        WallFace? clickedFace = null;
        // Only objects with a wall code or a finish face key get a face picked.
        if (obj.WallCode.Length > 0 || obj.FinishFaceKey.Length > 0)
            try
            {
                double scale = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
                // The mesh is stored normalised, so the model point is SourceCenter + point ×
                // SourceExtent, and it is then multiplied by scale. For example, centre (0,0,0),
                // extent 5 and hit x 0.2 give model x 1, which a scale of 1000 turns into 1000.
                Point3D modelHit = loadedMesh.SourceCenter + (Vector3D)hit!.Point * loadedMesh.SourceExtent;
                // The eye position uses the same mapping. The hit-to-eye vector passed below is
                // left in model units, not scaled.
                Point3D eyeModel = loadedMesh.SourceCenter + (Vector3D)camera.Position * loadedMesh.SourceExtent;
                clickedFace = FaceTextureEdit.Pick(editableScene, obj.Id, new Point3D(
                        modelHit.X * scale, modelHit.Y * scale, modelHit.Z * scale),
                    eyeModel - modelHit, selectedWallFace?.Id);
                selectedWallFace = clickedFace;
                wallPanel.SelectFace(clickedFace.Id);
            }
            catch (Exception error) { status.Text = error.Message; return; }
        else { selectedWallFace = null; wallPanel.ClearSelection(); }
        if (add)
        {
            // Shift-click collects targets for the open group. Outside an open group, ids the mesh
            // lists as loft fallbacks are dropped before Extend merges them into the current
            // selection.
            string[] targets = PreviewSelection.ClickTargets(editableScene, obj.Id, openGroup)
                .Where(id => !(openGroup.Length == 0 && loadedMesh!.LoftFallbackIds.Contains(id)))
                .ToArray();
            selectedObjects = PreviewSelection.Extend(selectedObjects, targets);
            // Shift-clicking an object outside the open group closes that group.
            if (!openGroup.Contains(obj.Id))
                openGroup = [];
        }
        else if (!PreviewSelection.KeepOnContextClick(menu, selectedObjects, obj.Id))
        {
            if (PreviewSelection.IsIndividualKitchenFront(obj))
            {
                openGroup = [];
                selectedObjects = [obj.Id];
            }
            else if (PelmetEditing.IsAc(editableScene, obj.Id))
            {
                openGroup = [];
                selectedObjects = PreviewSelection.Group(editableScene, obj.Id);
            }
            else if (open)
            {
                openGroup = PreviewSelection.Group(editableScene, obj.Id);
                selectedObjects = [obj.Id];
            }
            else if (openGroup.Contains(obj.Id))
            {
                // A right-click on a part already in the selection keeps the multi-part selection,
                // so the menu acts on all of it.
                if (!menu || !selectedObjects.Contains(obj.Id))
                    selectedObjects = [obj.Id];
            }
            else
            {
                openGroup = [];
                if (!menu || !selectedObjects.Contains(obj.Id))
                    selectedObjects = PreviewSelection.Group(editableScene, obj.Id);
            }
        }
        RefreshSelectionHighlight();
        status.Text = $"{(openGroup.Length > 0 ? "Group open - Esc to close - " : "")}" +
            $"Selected: {CustomerCopy.Clean(obj.Label)} - {selectedObjects.Length} part(s) - Shift+click: add to selection - M: move - right-click to edit";
        // When a face was picked, its line replaces the general selection text.
        if (clickedFace is not null)
            status.Text = $"Selected face: {clickedFace.Id} - {clickedFace.Name} - this room section and side only";
        // A left click ends here. Only a context click builds the menu.
        if (!menu)
            return;
        // The object and face are fixed now. appliancePoint and deleteIds are assigned to commands
        // further down, before the menu opens.
        AsyncCommands commands = new() { Owner = this, obj = obj, clickedFace = clickedFace };
        ContextMenu context = new();
        MenuItem hide = new()
        {
            Header = "Hide in this camera",
            IsEnabled = activeCameraId is not null
        };
        hide.Click += (_, _) =>
        {
            // The camera is checked again at click time, because IsEnabled only reflects the state
            // when the menu was built.
            if (activeCameraId is null) return;
            ChangeCameraVisibility([obj.Id], false);
        };
        context.Items.Add(hide);
        if (openGroup.Length > 0)
        {
            MenuItem close = new() { Header = "Close group" };
            close.Click += (_, _) => ClosePreviewGroup();
            context.Items.Add(close);
        }
        MenuItem texture = new()
        {
            Header = obj.TextureId.Length > 0 ? "Replace texture..." : "Add texture...",
            IsEnabled = EditRequested is not null && obj.Kind != "asset"
        };
        texture.Click += (_, _) => commands.OnFaceTexture();
        context.Items.Add(texture);
        // Remove is offered when the object has a texture or a face was picked, and never for
        // assets.
        if ((obj.TextureId.Length > 0 || clickedFace is not null) && obj.Kind != "asset")
        {
            MenuItem remove = new()
            {
                Header = "Remove texture / Restore default",
                IsEnabled = RemoveTextureRequested is not null
            };
            remove.Click += commands.OnRemoveTextureClick;
            context.Items.Add(remove);
        }
        if (obj.WallCode.Length > 0 && hit is not null)
        {
            foreach (string kind in new[] { "Door", "Window" })
            {
                MenuItem item = new()
                {
                    Header = $"Add {kind}...",
                    IsEnabled = AddOpeningRequested is not null
                };
                // Unlike the appliance point below, the opening point stays in model units, not
                // millimetres. Each handler object captures its own kind and point for its loop
                // pass.
                Point3D clicked = loadedMesh.SourceCenter + (Vector3D)hit.Point * loadedMesh.SourceExtent;
                item.Click += new OpeningClickHandler { kind = kind, clicked = clicked, Commands = commands }.OnOpeningClicked;
                context.Items.Add(item);
            }
        }
        if (clickedFace is not null)
        {
            MenuItem bins = new()
            {
                Header = "Mark area - add storage...",
            };
            bins.Click += commands.OnOpenMarkedStorageClick;
            context.Items.Add(bins);
        }
        if (clickedFace is not null)
        {
            foreach (string kind in new[] { "Paneling", "Stuffs" })
            {
                MenuItem item = new()
                {
                    Header = $"Add {kind}...",
                    IsEnabled = WallAdditionRequested is not null
                };
                item.Click += new WallAdditionHandler { kind = kind, Commands = commands }.OnWallAdditionClicked;
                context.Items.Add(item);
            }
        }
        if (clickedFace is not null)
        {
            MenuItem elevation = new()
            {
                Header = "Create 3D from elevation...",
                IsEnabled = ElevationRequested is not null
            };
            elevation.Click += commands.OnElevationClick;
            context.Items.Add(elevation);
        }
        // This stays null when nothing was hit. The hit is in preview-mesh units; as for face
        // picking above, it is scaled to the millimetres the request uses.
        double[]? appliancePoint = null;
        if (hit is not null)
        {
            Point3D clicked = loadedMesh.SourceCenter + (Vector3D)hit.Point * loadedMesh.SourceExtent;
            double mm = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
            appliancePoint = [clicked.X * mm, clicked.Y * mm, clicked.Z * mm];
        }
        commands.appliancePoint = appliancePoint;
        MenuItem appliances = new()
        {
            Header = "Ready appliances...",
            IsEnabled = LocalKitchenRequested is not null
        };
        appliances.Click += (_, _) => commands.OnReadyAppliance();
        context.Items.Add(appliances);
        AddWindowOptions(context, obj);
        // Ceiling objects get the designs item and skip the loft, kitchen design, handle, resize
        // and dimension items below.
        bool ceiling = PreviewContextTargets.IsCeiling(editableScene, obj);
        if (ceiling)
        {
            MenuItem designs = new() { Header = "Ceiling designs..." };
            designs.Click += commands.OnOpenCeilingDesignClick;
            context.Items.Add(designs);
        }
        // Converting is offered only for non-loft objects that have an assembly id. Loft objects
        // get the height and depth items instead.
        if (!ceiling && !LoftDepthEdit.IsLoft(obj) && obj.AssemblyId.Length > 0)
        {
            MenuItem convert = new() { Header = "Convert to Loft..." };
            convert.Click += (_, _) => commands.OnConvertLoft();
            context.Items.Add(convert);
        }
        if (!ceiling && LoftDepthEdit.IsLoft(obj))
        {
            MenuItem height = new() { Header = "Change loft height..." };
            height.Click += (_, _) => commands.OnLoftHeight();
            context.Items.Add(height);
        }
        if (!ceiling && LoftDepthEdit.IsLoft(obj))
        {
            // The header switches to the plural wording when more than one part is selected.
            MenuItem depth = new() { Header = selectedObjects.Length > 1
                ? "Change selected loft depths..." : "Change loft depth..." };
            depth.Click += (_, _) => commands.OnLoftDepth();
            context.Items.Add(depth);
        }
        // The case-insensitive search covers label, assembly name and id, so a label of "Bay
        // Window" matches.
        if (Regex.IsMatch($"{obj.Label} {obj.AssemblyName} {obj.Id}", "window", RegexOptions.IgnoreCase))
        {
            MenuItem above = new() { Header = "Add loft above window..." };
            above.Click += (_, _) => commands.OnWindowLoft();
            context.Items.Add(above);
        }
        if (SinkSidePartition.IsTarget(obj))
        {
            MenuItem partition = new() { Header = "Add sink side partition..." };
            partition.Click += (_, _) => commands.OnSinkSidePartition();
            context.Items.Add(partition);
        }
        // This search checks only the label and id, not the assembly name.
        if (Regex.IsMatch($"{obj.Label} {obj.Id}", "chimney|duct|flue|hood", RegexOptions.IgnoreCase))
        {
            MenuItem shutter = new() { Header = "Hide chimney duct with shutters..." };
            shutter.Click += (_, _) => commands.OnChimneyCover();
            context.Items.Add(shutter);
        }
        AddPelmetEditing(context, obj);
        MenuItem replace = new()
        {
            Header = "Replace model...",
            IsEnabled = EditRequested is not null && obj.WallCode.Length == 0
        };
        replace.Click += async (_, _) => await ApplyPreviewEdit([obj.Id], false);
        context.Items.Add(replace);
        // This is shown when any group of the selection holds a wardrobe.
        if (selectedObjects.SelectMany(commands.GetPreviewGroup).Distinct().Any(commands.HasWardrobeWithId))
        {
            MenuItem wardrobe = new() { Header = "Wardrobe design...",
                IsEnabled = ObjectInstructionsRequested is not null };
            wardrobe.Click += (_, _) => commands.OnEditWardrobe();
            context.Items.Add(wardrobe);
        }
        if (!ceiling && obj.WallCode.Length == 0)
        {
            MenuItem design = new()
            {
                Header = CountertopDesign.IsCountertop(obj) ? "Countertop - Sink / Hob..." : "Kitchen design...",
                IsEnabled = ObjectInstructionsRequested is not null
            };
            design.Click += (_, _) => commands.OnEditKitchen();
            context.Items.Add(design);
        }
        // Handles are offered only for base cabinets that are not countertops, and need both
        // request handlers.
        if (!ceiling && !CountertopDesign.IsCountertop(obj) && BaseKitchenHandles.IsBase(obj))
        {
            MenuItem handles = new()
            {
                Header = "Change base cabinet handles...",
                IsEnabled = LocalKitchenRequested is not null && ObjectInstructionsRequested is not null
            };
            handles.Click += (_, _) => commands.OnEditBaseHandles();
            context.Items.Add(handles);
        }
        MenuItem instruct = new()
        {
            Header = "Add instructions...",
            IsEnabled = ObjectInstructionsRequested is not null && obj.WallCode.Length == 0
        };
        instruct.Click += (_, _) => commands.OnObjectInstructions();
        context.Items.Add(instruct);
        MenuItem environment = new() { Header = "Link render reference image..." };
        environment.Click += commands.OnLinkRenderReferenceClick;
        context.Items.Add(environment);
        MenuItem extract = new()
        {
            Header = "Redesign from reference image...",
            IsEnabled = ReferenceRequested is not null && obj.WallCode.Length == 0
        };
        extract.Click += async (_, _) =>
        {
            try
            {
                // The request runs only if pending wall edits flush successfully. Any exception is
                // shown in the status bar rather than escaping the async handler.
                if (ReferenceRequested is not null && FlushWallSave())
                    await ReferenceRequested(selectedObjects, run);
            }
            catch (Exception error) { status.Text = error.Message; }
        };
        context.Items.Add(extract);
        MenuItem transform = new() { Header = "Transform" };
        MenuItem move = new()
        {
            Header = "Move",
            InputGestureText = "M",
            IsEnabled = ObjectMoveRequested is not null
        };
        move.Click += commands.OnStartObjectMoveClick;
        transform.Items.Add(move);
        MenuItem mirror = new()
        {
            Header = "Mirror...",
            IsEnabled = ObjectTransformRequested is not null
        };
        mirror.Click += commands.OnMirrorClick;
        transform.Items.Add(mirror);
        MenuItem scaling = new()
        {
            Header = "Scale...",
            IsEnabled = ObjectTransformRequested is not null
        };
        scaling.Click += commands.OnScaleClick;
        transform.Items.Add(scaling);
        MenuItem copy = new()
        {
            Header = "Copy",
            InputGestureText = "C",
            IsEnabled = ObjectCopyRequested is not null
        };
        copy.Click += commands.OnStartObjectCopyClick;
        transform.Items.Add(copy);
        MenuItem plan = new()
        {
            Header = "Move in plan...",
            IsEnabled = PlanMoveRequested is not null && obj.Kind == "asset"
        };
        plan.Click += async (_, _) =>
        {
            try
            {
                // The same flush-then-request rule applies here, with errors shown in the status
                // bar.
                if (PlanMoveRequested is not null && FlushWallSave())
                    await PlanMoveRequested([obj.Id], run);
            }
            catch (Exception error) { status.Text = error.Message; }
        };
        transform.Items.Add(plan);
        context.Items.Add(transform);
        if (!ceiling)
        {
            MenuItem opening = new()
            {
                Header = obj.KitchenBayKey.Length > 0 ? "Adjust cabinet boundary (S)..." : "Resize opening (S)...",
                IsEnabled = obj.KitchenBayKey.Length > 0
                    ? LocalKitchenRequested is not null
                    : OpeningResizeRequested is not null
            };
            opening.Click += commands.OnResizeOpeningClick;
            context.Items.Add(opening);
        }
        // Exact dimensions are offered only for kitchen bay groups.
        if (!ceiling && obj.KitchenBayKey.Length > 0)
        {
            MenuItem size = new() { Header = "Exact group dimensions..." };
            size.Click += commands.OnExactDimensionsClick;
            context.Items.Add(size);
        }
        if (selectedObjects.Length > 1)
        {
            MenuItem only = new() { Header = "Select only this part" };
            // Narrowing to one part leaves openGroup as it is.
            only.Click += (_, _) =>
            {
                selectedObjects = [obj.Id];
                RefreshSelectionHighlight();
                status.Text = $"Selected only: {CustomerCopy.Clean(obj.Label)}";
            };
            context.Items.Add(only);
        }
        context.Items.Add(new Separator());
        // The copy fixes the ids to delete at the moment the menu opens. Choosing "Select only
        // this part" first does not shrink the deletion, and the header count comes from the same
        // copy.
        string[] deleteIds = [.. selectedObjects];
        commands.deleteIds = deleteIds;
        MenuItem delete = new()
        {
            Header = deleteIds.Length > 1
                ? $"Delete selection ({deleteIds.Length} parts)..."
                : "Delete selected object...",
            IsEnabled = DeleteObjectsRequested is not null
        };
        delete.Click += commands.OnDeleteObjectsClick;
        context.Items.Add(delete);
        // The menu is anchored to the viewport and opened immediately.
        context.PlacementTarget = viewport;
        context.IsOpen = true;
    }

    /// <summary>
    /// Closing a group selects all of its parts. With no group open it returns false and changes
    /// nothing.
    /// </summary>
    private bool ClosePreviewGroup()
    {
        if (openGroup.Length == 0)
            return false;
        selectedObjects = openGroup;
        openGroup = [];
        RefreshSelectionHighlight();
        status.Text = $"Group closed - {selectedObjects.Length} parts selected";
        return true;
    }

    /// <summary>
    /// Sends ids to the edit handler after flushing wall edits, and does nothing if the handler is
    /// missing or the flush fails.
    /// </summary>
    private async Task ApplyPreviewEdit(string[] ids, bool texture)
    {
        try
        {
            if (EditRequested is null || !FlushWallSave())
                return;
            await EditRequested(ids, texture, run);
            status.Text = "Preview ready. Queued edits run in the background.";
        }
        catch (Exception error) { status.Text = error.Message; }
        finally
        {
            // The finally block re-enables the window on success, early return or error, unless it
            // has been closed.
            if (!closed)
                IsEnabled = true;
        }
    }
}
