/*
 * Builds the editable 3D preview of a saved scene and the controls for acting on selected objects.
 * For each object's triangle range in the loaded mesh it builds a frozen geometry once, caches it
 * by start triangle, and gives it texture coordinates from the object's inverse placement. Each
 * redraw then sets a colour or image brush, an optional selection glow and the current move
 * transform. A dialog passes the selected ids and typed notes to ObjectInstructionsRequested. Move
 * mode fills the gizmo and arrow panels, whose repeat buttons call NudgeObject only while
 * moveActive, and StartObjectMove checks the selection before opening a session and redrawing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    /// <summary>
    /// Returns false without drawing anything when there is no editable scene or mesh ranges, so
    /// the caller can draw by other means; otherwise returns true once all models are added to
    /// world.
    /// </summary>
    private bool DrawEditableGeometry()
    {
        if (externalMesh || loadedMesh == null || objectRanges
           .Count == 0 || editableScene == null)
        {
            return false;
        }
        cameraHidden = new HashSet<string>(
           PreviewCameras.Hidden(project,activeCameraId),StringComparer.Ordinal);
        // These per-draw maps are rebuilt from scratch, while editGeometry and textureImages
        // persist across redraws as caches.
        editModels.Clear();        selectionBaseMaterials.Clear();
        highlightedObjects =
           new HashSet<string>(selectedObjects,StringComparer.Ordinal);
        wallHighlightDrawn = selectedWallFace != null;
        // ToDictionary throws if two scene objects share an Id.
        var objects = editableScene.Objects.ToDictionary(o => o.Id);
        var positions = loadedMesh.Geometry.Positions;
        foreach (var span in objectRanges)
        {
            // Start and Count are in triangles, three positions each, and the end check uses long
            // arithmetic. For example, Start 10 and Count 4 need indices up to 41, so
            // positions.Count must be at least 42.
            if (cameraHidden.Contains(span.Id)||span.Start<0||span.Count<0||
               (span.Start+span.Count)*3L>positions.Count){continue;}
            var sceneObject = objects.GetValueOrDefault(span.Id);
            // Geometry is cached per Start, so a later change to an object's rotation, position or
            // finish data only shows once this cache entry is removed.
            if (!editGeometry.TryGetValue(span.Start, out var geometry))
            {
                var editPositions = new Point3DCollection();
                var texture = new PointCollection();
                // Children apply in order: rotation about X, then Y, then Z, in degrees, then
                // translation; with no scene object the group stays empty, i.e. identity.
                var plan = new Transform3DGroup();
                if (sceneObject != null)
                {
                    plan.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1,0,0),
                       sceneObject.Rotation[0])));
                    plan.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0,1,0),
                       sceneObject.Rotation[1])));
                    plan.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0,0,1),
                       sceneObject.Rotation[2])));
                    plan.Children.Add(new TranslateTransform3D(
                       sceneObject.Position[0],sceneObject.Position[1],sceneObject.Position[2]));
                }
                // Rotations and a translation are always invertible, so Inverse is not null here.
                var finishLocal = plan.Inverse!;
                for (int i = span.Start * 3; i < (span.Start + span.Count) * 3; i += 3)
                {
                    var finish=new Point3D[3];
                    for(int k=0;k<3;k++){ var source=positions[i+k];
                        // Normalized mesh positions are expanded back to source coordinates, then
                        // scaled by 1000 before the inverse placement maps them into the object's
                        // local frame.
                        var sourcePoint=loadedMesh.SourceCenter+(Vector3D)source*loadedMesh.SourceExtent;
                        // Known objects are true millimeter solids; every vertex
                        // uses one exact inverse transform for wall/furniture finish.
                        finish[k]=finishLocal.Transform(new Point3D(sourcePoint.X*1000,sourcePoint.Y*1000,sourcePoint.Z*1000));
                        if(sceneObject?.MirrorX==true){finish[k].X=-finish[k].X;}}
                    // With a three-value FinishNormal, only triangles whose unit normal has a dot
                    // product of at least 0.99 with it are kept; the rest are dropped from the
                    // geometry entirely. A degenerate triangle normalizes to NaN, so the
                    // comparison is false and it is kept.
                    if (sceneObject?.FinishNormal.Length == 3)
                    {
                        var normal=Vector3D.CrossProduct(positions[i+1]-positions[i],
                           positions[i+2]-positions[i]);
                        normal.Normalize();
                        var n=sceneObject.FinishNormal;
                        if(normal.X*n[0]+normal.Y*n[1]+normal.Z*n[2]<0.99){continue;}
                    }
                    // Positions stay in normalized mesh space; the local finish coordinates feed
                    // only the texture coordinates.
                    for(int k=0;k<3;k++){editPositions.Add(positions[i+k]);}
                    if(sceneObject!=null)
                    {
                        // A finish with a U/V rectangle uses it; otherwise the
                    // texture is projected onto the dominant normal plane.
                    var finishedNormal=Vector3D.CrossProduct(finish[1]-finish[0],finish[2]-finish[0]);
                    for(int k=0;k<3;k++){
                        var p=finish[k];
                        // FinishUv is read as offset U, offset V, width, height. With
                        // Size[0]=1000, p.X=250 and q={0,0,1,1}, U = 0.75.
                        if(sceneObject.FinishUv.Length==4){
                            var q=sceneObject.FinishUv;
                            texture.Add(new Point(q[0]+(p.X/sceneObject.Size[0]+0.5)*q[2],
                               1-(q[1]+p.Z/sceneObject.Size[2]*q[3])));
                        } else {
                            // Ties favour the Z plane, and an X/Y tie uses the X–Z projection. Z
                            // is not offset by 0.5, so Z from 0 to Size[2] maps V from 1 down to
                            // 0.
                            texture.Add(Math.Abs(finishedNormal.Z)>=
                               Math.Max(Math.Abs(finishedNormal.X),Math.Abs(finishedNormal.Y))
                                  ? new Point(p.X/sceneObject.Size[0]+0.5,1-(p.Y/sceneObject.Size[1]+0.5))
                                  : Math.Abs(finishedNormal.X)>Math.Abs(finishedNormal.Y)
                                     ? new Point(p.Y/sceneObject.Size[1]+0.5,1-p.Z/sceneObject.Size[2])
                                     : new Point(p.X/sceneObject.Size[0]+0.5,1-p.Z/sceneObject.Size[2]));
                        }
                    }}
                }
                geometry = new MeshGeometry3D { Positions = editPositions,
                   TextureCoordinates = texture };
                // Freezing makes the cached mesh immutable so every later redraw can reuse the
                // same instance.
                geometry.Freeze();
                editGeometry[span.Start]=geometry;
            }
            // Without materialColors every object is light gray and no texture is loaded.
            Brush brush = new SolidColorBrush(materialColors
               ? Color.FromRgb((byte)span.Color[0],
                    (byte)span.Color[1], (byte)span.Color[2]) : Colors.LightGray);
            string? textureId = sceneObject?.TextureId;
            if (materialColors && textureId is { Length: > 0 })
            {
                try
                {
                    // Each texture id is decoded once and cached; Single throws when no asset or
                    // more than one asset has that id.
                    if (!textureImages.TryGetValue(textureId, out var image))
                    {
                        var asset = project.Assets.Single(a => a.Id == textureId);
                        var bitmap = new BitmapImage(); bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        // OnLoad reads the whole file during EndInit, and the 1024-pixel decode
                        // width bounds memory per texture.
                        bitmap.DecodePixelWidth = 1024;
                        bitmap.UriSource = new Uri(project.Resolve(asset.Path)); bitmap.EndInit(); bitmap.Freeze();
                        textureImages[textureId] = image = bitmap;
                    }
                    // The tiled brush is scaled about its centre (0.5, 0.5); TextureMirror negates
                    // only the horizontal scale.
                    brush=new ImageBrush(image){ViewportUnits=BrushMappingMode.RelativeToBoundingBox,
                        TileMode=TileMode.Tile,RelativeTransform=new ScaleTransform(sceneObject!.TextureScale*(sceneObject.TextureMirror?-1:1),sceneObject.TextureScale,0.5,0.5)};
                }
                catch{}
            }
            var diffuse = new DiffuseMaterial(brush);
            diffuse.Freeze();
            // The plain diffuse material is kept per id separately from the highlighted group.
            selectionBaseMaterials[span.Id]=diffuse;
            var material = new MaterialGroup();
            material.Children.Add(diffuse);
            // The selection glow is skipped while a wall face is selected; that face is drawn by
            // DrawSelectedWallFace instead.
            if (highlightedObjects.Contains(span.Id) && selectedWallFace == null)
            {
                // Keep the diffuse material so focus highlights reveal real
                // texture/shading.
                material.Children.Add(new EmissiveMaterial(new SolidColorBrush(
                    Color.FromArgb(85,20,180,120))));
            }
            material.Freeze();
            var model = new GeometryModel3D(geometry, material)
            {
                // Product finishing changes only furniture exterior textures.
                // Internal carcass surfaces must stay untouched.
                BackMaterial = sceneObject?.FinishFaceKey.Length > 0 ? null : material
            };
            // The move transform is attached per model, so a pending offset shows without
            // rebuilding the cached geometry.
            model.Transform = MoveTransform(span.Id);
            editModels[span.Id]=model;
            world.Children.Add(model);
        }
        // The edge mesh is one piece with no per-object transform, so it is left out while any
        // object is hidden or a move is active or pending.
        if (cameraHidden.Count==0 && !moveActive && !movePending && showEdges && loadedMesh.Edges != null)
        {
            Material darkEdges=new DiffuseMaterial(Brushes.DimGray);
            world.Children.Add(new GeometryModel3D(loadedMesh.Edges,darkEdges){BackMaterial=darkEdges});
        }
        DrawSelectedWallFace(); UpdateMoveGizmo();
        return true;
    }

    /// <summary>
    /// Receives the selection snapshot and the typed notes.
    /// </summary>
    public Func<string[], string, Task>? ObjectInstructionsRequested { get; set; }

    private async Task OpenObjectInstructions()
    {
        try
        {
            // The dialog does not open when FlushWallSave returns false.
            if (editableScene == null||ObjectInstructionsRequested==null || !FlushWallSave()){return;}
            // The snapshot is what gets submitted; the group-expanded targets only feed the label
            // and the wardrobe check.
            var snapshot=selectedObjects.ToArray();
            var targets=snapshot.SelectMany(id=>PreviewSelection.Group(editableScene,id)).Distinct().ToArray();
            var dialog=new Window{Owner=DialogOwner,Title="Add instructions — remodel selected objects",Width=500,
                WindowStartupLocation=WindowStartupLocation.CenterOwner};
            var panel=new StackPanel{Margin=new Thickness(18)};
            panel.Children.Add(new TextBlock{Text="Selected: "+string.Join(", ",editableScene.Objects
                .Where(o=>targets.Contains(o.Id)).Select(o=>CustomerCopy.Clean(o.AssemblyName.Length>0?o.AssemblyName:o.Label)).Distinct()),
                TextWrapping=TextWrapping.Wrap,MaxHeight=70});
            panel.Children.Add(new TextBlock{
                Text="Describe your changes, for example: Make 6 drawers and 6 shutters, keeping the cabinet size unchanged.",
                TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,6)});
            if(editableScene.Objects.Any(o=>targets.Contains(o.Id)&&WardrobeDesign.IsWardrobe(o))){
                var design=new Button{Content="Choose wardrobe design...",Margin=new Thickness(0,4,0,8)};
                panel.Children.Add(design);
                // Setting DialogResult closes the dialog before the wardrobe designer opens, so
                // the remodel is not submitted.
                design.Click+=async(_,_)=>{dialog.DialogResult=false;await OpenWardrobeDesign();};
            }
            var notes=new TextBox{Height=120,MaxLength=4000,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,
                VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            panel.Children.Add(notes);
            var kitchen=new Button{Content="Kitchen — cabinet design...",Margin=new Thickness(0,4,0,8)};
            // Inserted at index 1, just after the selection label and before the example text.
            panel.Children.Insert(1,kitchen);
            kitchen.Click+=async(_,_)=>
            {
                dialog.DialogResult=false;
                await OpenKitchenDesign();
            };
            panel.Children.Add(new TextBlock{Text="Submitting starts modeling automatically. Changes appear after modeling completes.",TextWrapping=TextWrapping.Wrap});
            var buttons=new StackPanel{Orientation=Orientation.Horizontal};
            var send=new Button{Content="Start remodel",IsEnabled=false};
            var cancel=new Button{Content="Cancel",IsCancel=true};
            buttons.Children.Add(send);buttons.Children.Add(cancel);panel.Children.Add(buttons);
            // Start remodel stays disabled until the notes contain non-whitespace text.
            notes.TextChanged+=(_,_)=>send.IsEnabled=!string.IsNullOrWhiteSpace(notes.Text);
            send.Click+=(_,_)=>dialog.DialogResult=true;
            dialog.Content=panel;dialog.Loaded+=(_,_)=>notes.Focus();
            // Anything but true (Cancel, Esc, closing, or a design button) returns without
            // submitting.
            if(DialogLayout.Show(dialog)!=true){return;}
            // Exceptions from building the dialog or from the callback are shown in the status
            // line.
            await ObjectInstructionsRequested(snapshot,notes.Text);status.Text="Remodel submitted. Processing automatically.";
        }catch(Exception ex){status.Text=ex.Message;}
    }

    public Func<string[], double[], string, Task>? ObjectMoveRequested { get; set; }
    /// <summary>
    /// When MillimetersPerUnit is not 1 the steps are 0.1, 0.5, 1 and 3 times 25.4; otherwise they
    /// are 1, 5, 25 and 100.
    /// </summary>
    private double[] ProjectMoveSteps => OutputUnits.For(ProjectUnits.ForProject(project))
        .MillimetersPerUnit!=1?new[]{2.54,12.7,25.4,76.2}:new[]{1.0,5,25,100};

    private void InitializeMoveControls(Grid layers)
    {
        moveStep.ItemsSource=ProjectMoveSteps.Select(v=>v.ToString(ProjectUnits.For(project).Format)+
           " "+OutputUnits.For(ProjectUnits.ForProject(project)).Suffix).ToArray();
        // Index 2 selects the third step, 25 or 25.4.
        moveStep.SelectedIndex=2;
        layers.Children.Add(moveGizmo);
        // RepeatButton gives continuous press instead of a spike per click.
        foreach(var item in new[]
        {
            (Text:"←",Direction:0,X:0.0,Y:35.0),
            (Text:"→",Direction:1,X:80.0,Y:35.0),
            (Text:"↑",Direction:2,X:40.0,Y:0.0),
            (Text:"↓",Direction:3,X:40.0,Y:70.0)
        })
        {
            // After a 400 ms hold the button repeats every 100 ms; directions 0 to 3 mean left,
            // right, up and down.
            var button=new RepeatButton{Content=item.Text,Width=34,Height=32,
               Foreground=Brushes.DarkGreen,FontWeight=FontWeights.Bold,Delay=400,Interval=100};
            button.Click+=(_,_)=>{if(moveActive){ NudgeObject(item.Direction);}};
            Canvas.SetLeft(button,item.X);Canvas.SetTop(button,item.Y);moveGizmo.Children.Add(button);
        }
        var controlPanel=new StackPanel();
        controlPanel.Children.Add(moveTitle);
        var stepRow=new StackPanel { Orientation=Orientation.Horizontal };
        stepRow.Children.Add(new TextBlock{Text="Step: ",VerticalAlignment=VerticalAlignment.Center});
        stepRow.Children.Add(moveStep);controlPanel.Children.Add(stepRow);
        // A 3×3 grid; the arrow buttons fill the middle column, the middle row, and the right
        // column for depth.
        for(int i=0;i<3;i++){moveArrows.RowDefinitions.Add(new RowDefinition());
            moveArrows.ColumnDefinitions.Add(new ColumnDefinition());}
        void Add(string text,int row,int column,int direction)
        {
            // Width grows with the label but is at least 23; "Right →" gives 7 × 7.3 = 51.1.
            var button=new RepeatButton{Content=text,Width=Math.Max(23,text.Length*7.3),Height=32,
               Foreground=Brushes.DarkGreen,FontWeight=FontWeights.Bold,Delay=450,Interval=75};
            button.Click+=(_,_)=>{if(moveActive){ NudgeObject(direction);}};
            Grid.SetRow(button,row);Grid.SetColumn(button,column);moveArrows.Children.Add(button);
        }
        // Directions 4 and 5 (Away, Near) add depth, which the canvas gizmo lacks.
        Add("↑ Up",0,1,2);Add("← Left",1,0,0);Add("Right →",1,2,1);
        Add("↓ Down",2,1,3);Add("Away",0,2,4);Add("Near",2,2,5);
        controlPanel.Children.Add(moveArrows);
        controlPanel.Children.Add(moveInfo);controlPanel.Children.Add(boundaryShrink);
        var commands=new StackPanel { Orientation = Orientation.Horizontal };
        var finish=new Button { Content = "Apply · Enter",Margin=new Thickness(3) };
        finish.Click+=async(_,_)=>await CommitObjectMove();
        var cancel=new Button { Content = "Cancel · Esc",Margin=new Thickness(3) };
        cancel.Click+=(_,_)=>CancelObjectMove();
        commands.Children.Add(finish);commands.Children.Add(cancel);
        controlPanel.Children.Add(commands);moveControls.Child=controlPanel;layers.Children.Add(moveControls);
    }

    private void StartObjectMove()
    {
        // A pending move blocks a new one before the active check, so the user sees why M did
        // nothing.
        if(movePending){status.Text="Move queued. Wait for the updated preview.";return;}
        if(moveActive){return;}
        if(externalMesh||editableScene==null||loadedMesh==null||ObjectMoveRequested==null||selectedObjects.Length==0)
        {
            status.Text="Select an object in the saved editable preview, then press M.";return;
        }
        // These checks run in order: finishes bound to a wall face, structural walls, then base
        // kitchen units, which switch to boundary editing instead of a free move.
        if(editableScene.Objects.Any(o=>selectedObjects.Contains(o.Id)&&o.FinishFaceKey.Length>0))
        {
            status.Text="This finish is attached to its wall face. Use Mirror / Scale in image mode, or apply it to another face.";return;
        }
        if(editableScene.Objects.Any(o=>selectedObjects.Contains(o.Id) && o.WallCode.Length>0))
        {
            status.Text="Select furniture or wall decoration; structural walls remain fixed.";return;
        }
        if(editableScene.Objects.Any(o=>selectedObjects.Contains(o.Id)&&BaseKitchenHandles.IsBase(o)))
        {
            StartKitchenBoundary(true);return;
        }
        // Each start increments moveSession and clears opening groups, per-object transforms, the
        // opening preview and any running measurement.
        moveSession++;moveOpeningGroups=null;moveTransforms.Clear();openingPreview=null;measurement.Stop();
        // moveTargets is a copy, so changing the selection during the move does not change what
        // moves.
        moveTargets=selectedObjects.ToArray();moveDelta=default;moveActive=true;
        moveControls.Visibility=Visibility.Visible;
        moveInfo.Text="Arrows move the whole selection. Shift = fine movement.";
        // Redrawing applies the move state, which among other things hides the edge mesh.
        DrawMesh();
    }
}
