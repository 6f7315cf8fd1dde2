/*
 * Shows a finished render in a window with copy, save and re-render actions, and links revision
 * attachment images to wall faces of the current run's scene, turning those links into prompt text
 * or a compact encoding. It also sorts scene objects into room-scoped reference groups by matching
 * regular expressions against their id and label, then reconciles saved render references with the
 * regrouped scene. Render look settings (theme, scope, texture and mood board images) live in one
 * project JSON file, and imports save that file immediately.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElviTia;

public sealed class RealisticPreviewWindow : Window
{
    public RealisticPreviewWindow(Window owner,string imagePath,Func<Task> render)
    {
        Owner=owner;Title="Realistic preview · lights and textures";Width=1000;Height=780;
        // OnLoad reads the whole file during EndInit so the file is not kept locked, and Freeze
        // makes the bitmap read-only so the same instance can feed the Image, the clipboard and
        // the PNG encoder.
        var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;
        bitmap.UriSource=new Uri(Path.GetFullPath(imagePath));bitmap.EndInit();bitmap.Freeze();
        var root=new DockPanel{};Content=root;
        var toolbar=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(8)};DockPanel.SetDock(toolbar,Dock.Top);root.Children.Add(toolbar);
        var status=new TextBlock{Margin=new Thickness(10,5,10,5),TextWrapping=TextWrapping.Wrap};DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
        var copy=new Button{Content="Copy image",Margin=new Thickness(4)};
        copy.Click+=(_,_)=>{try{Clipboard.SetImage(bitmap);status.Text="Image copied.";}catch(Exception ex){status.Text="Could not copy image: "+ex.Message;}};toolbar.Children.Add(copy);
        var save=new Button{Content="Save image…",Margin=new Thickness(4)};
        // Cancelling the dialog returns without touching the status text; the saved file is always
        // re-encoded as PNG from the loaded bitmap, whatever the source format was.
        save.Click+=(_,_)=>{try{var d=new SaveFileDialog{Title="Save realistic preview",Filter="PNG image (*.png)|*.png",DefaultExt=".png",AddExtension=true,FileName="Console3D-realistic-preview.png"};if(d.ShowDialog(this)!=true)return;var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(d.FileName);encoder.Save(stream);status.Text="Saved: "+d.FileName;}catch(Exception ex){status.Text="Could not save image: "+ex.Message;}};toolbar.Children.Add(save);
        // The button starts disabled when no render callback was given.
        var renderButton=new Button{Content="Render",Margin=new Thickness(4),IsEnabled=render!=null};toolbar.Children.Add(renderButton);
        // The button stays disabled while the callback is awaited so a second click cannot start
        // another render; afterwards it is re-enabled only if a callback exists, and any exception
        // text goes to the status line.
        renderButton.Click+=async(_,_)=>{renderButton.IsEnabled=false;try{status.Text="Opening render for this view…";await render!();status.Text="Render workspace opened.";}catch(Exception ex){status.Text=ex.Message;}finally{renderButton.IsEnabled=render!=null;}};
        root.Children.Add(new Image{Source=bitmap,Stretch=Stretch.Uniform});
    }
}
public static class ReferenceAssignments
{
    public static List<WallFace> Faces(Project p)
    {
        // With no current run, or no scene.json for it, the list is empty.
        if(p.CurrentRun=="")return new();
        var path=p.Resolve(p.CurrentRun+"/scene.json");if(!File.Exists(path))return new();
        var scene=Json.Read<Scene>(path);WallIdentity.Ensure(scene);return WallFaces.All(scene);
    }
    /// <summary>
    /// Yields the distinct non-empty target ids of attachments, in the order their first attachment
    /// appears.
    /// </summary>
    public static string[] SelectedIds(Project p) => p.RevisionAttachments.Where(f=>p.ReferenceTargets.TryGetValue(f,out var t)&&t.Length>0).Select(f=>p.ReferenceTargets[f]).Distinct().ToArray();
    /// <summary>
    /// Image numbers are 1-based positions in the full attachment list, counting unassigned files,
    /// so with attachments a, b, c and only c assigned the entry has image=3. A target id with no
    /// matching face throws InvalidDataException.
    /// </summary>
    public static string Encode(Project p,Scene scene) {var faces=WallFaces.All(scene);return CompactPlanning.Encode(p.RevisionAttachments.Select((file,index)=>new{file,index}).Where(x=>p.ReferenceTargets.TryGetValue(x.file,out var id)&&id.Length>0).Select(x=>{var face=faces.SingleOrDefault(f=>f.Id==p.ReferenceTargets[x.file])??throw new InvalidDataException("Choose a valid reference destination.");return new{image=x.index+1,file=Path.GetFileName(x.file),targetId=face.Id,targetName=face.Name,direction=face.Normal};}));}
    /// <summary>
    /// Faces reloads the scene from disk on each call, so Compose reads the scene once per assigned
    /// file.
    /// </summary>
    public static string Description(Project p,string file) { if(!p.ReferenceTargets.TryGetValue(file,out var id)||id.Length==0)return "";var face=Faces(p).SingleOrDefault(f=>f.Id==id)??throw new InvalidDataException("The assigned wall side no longer exists. Select it again for "+Path.GetFileName(file));return face.Id+" — "+face.Name; }
    public static string Compose(Project p, string instruction)
    {
        var assigned=p.RevisionAttachments.Where(f=>p.ReferenceTargets.TryGetValue(f,out var t)&&t.Length>0).ToArray();
        // With nothing assigned the instruction is returned unchanged, even when blank.
        if(assigned.Length==0) return instruction;
        var lines=assigned.Select(f=>Path.GetFileName(f)+" -> "+Description(p,f));
        // Each appended line is the file name, " -> ", then the face id and name joined by " — ".
        return (string.IsNullOrWhiteSpace(instruction)?"Apply the attached designs to their assigned wall faces.":instruction)
            +"\nReference assignments (each mapped image applies only to its own destination; unassigned images are supplemental context, not extra destinations):\n"+string.Join("\n",lines);
    }
}
public static class ReferenceGroups
{
    /// <summary>
    /// Matching ignores case, so "Chair" and "chair" hit the same patterns.
    /// </summary>
    private static bool Has(string text,string pattern)=>Regex.IsMatch(text,pattern,RegexOptions.IgnoreCase);
    public static string Name(SceneObject obj)
    {
        // Underscores and hyphens become spaces so \b can see word edges: "visitor_chair_1"
        // becomes "visitor chair 1" and later yields "Visitor chairs". An empty result means the
        // object joins no group.
        var text=(obj.Id+" "+obj.Label).Replace('_',' ').Replace('-',' ');
        // Both tests must pass, though "air conditioner" satisfies both alone; this runs before
        // the wall-code check, so wall-mounted units are still grouped as AC.
        if(Has(text,"\\bac\\b|air conditioner|एसी") && Has(text,"indoor|outlet|louver|split|discharge|air conditioner"))return "AC";
        if(obj.WallCode.Length>0)return "";
        // Crockery and LCD units are checked before the architecture exclusion, so they group even
        // when categorised as architecture.
        if(Has(text,"\\bcrock(?:ery)?\\b|क्रॉकरी"))return "Crockery unit";
        if(Has(text,"\\blcd\\s+unit\\b|\\btv\\s+unit\\b|\\btelevision\\s+unit\\b"))return "LCD unit";
        if(obj.Category=="architecture")return "";// do not collapse walls and doors into furniture groups
        if(Has(text,"chair|कुर्सी")){
            if(Has(text,"visitor|guest|विजिटर"))return "Visitor chairs";
            if(Has(text,"boss|executive|manager|\\bmd\\b|बॉस"))return "Boss chairs";
            if(Has(text,"dining|dinning|डाइनिंग"))return "Dining chairs";
            if(Has(text,"workstation|work station|staff|task chair"))return "Workstation chairs";
            if(Has(text,"discussion|meeting|conference"))return "Discussion chairs";
            return "Chairs";
        }
        // Seat counts are tested in a fixed order, so a label naming three seats wins over any
        // later match; "loveseat" counts as two seats.
        if(Has(text,"sofa|couch|सोफा|\\b(?:one|two|three|four|single|double|1|2|3|4)\\s*seater\\b|loveseat|settee")){
            if(Has(text,@"\b(?:three|3)\s*seater\b"))return "Three-seater sofa";
            if(Has(text,@"\b(?:two|2|double)\s*seater\b|loveseat"))return "Two-seater sofa";
            if(Has(text,@"\b(?:one|1|single)\s*seater\b"))return "One-seater sofa";
            if(Has(text,@"\b(?:four|4)\s*seater\b"))return "Four-seater sofa";
            if(Has(text,@"\bl\s*shape|sectional|corner sofa"))return "L-shaped sofa";
            return "Sofas";
        }
        if(Has(text,"credenza"))return "Credenza";
        // Centre and coffee tables are tested first, so "coffee side table" becomes a centre
        // table; boss wording wins over meeting wording.
        if(Has(text,"table|desk|टेबल")){
            if(Has(text,"centre|center|coffee"))return "Centre table";
            if(Has(text,"side table|end table"))return "Side table";
            if(Has(text,"boss|executive|manager|\\bmd\\b"))return "Boss table";
            if(Has(text,"discussion|meeting|conference"))return "Discussion table";
            if(Has(text,"workstation|work station|staff"))return "Workstation desks";
            if(Has(text,"dining|dinning"))return "Dining table";
            return "Table / desk";
        }
        // Dining set, Floor and Ceiling families are suppressed; without a family, furniture and
        // decorative props form a group named by their own label, or id when the label is empty.
        var family=ObjectGroups.ReferenceFamily(obj);if(family is "Dining set" or "Floor" or "Ceiling")return "";
        return family.Length>0?family:obj.Category is "furniture" or "decorative_prop"?(obj.Label.Length>0?obj.Label:obj.Id):"";
    }
    /// <summary>
    /// Returns a grouping key and a display name. The object's x/y offset is rotated by minus the
    /// room rotation, in degrees, into room axes and compared with half the width and depth.
    /// Example: centre (0,0), width 4, depth 2, rotation 90, object at (0,1.5) gives x=1.5≤2 and
    /// y=0≤1, so it is inside. Sorting by area makes an inner room win over an enclosing one.
    /// </summary>
    private static (string Key,string Name) Room(Scene scene,SceneObject obj)
    {
        // First, rooms whose rectangle contains the object: choose the smallest one.
        var containing=scene.Rooms.Where(r=>r.Center.Length==3&&obj.Position.Length==3)
            .Where(r=>{var a=-r.Rotation*Math.PI/180;var dx=obj.Position[0]-r.Center[0];var dy=obj.Position[1]-r.Center[1];var x=Math.Abs(dx*Math.Cos(a)-dy*Math.Sin(a));var y=Math.Abs(dx*Math.Sin(a)+dy*Math.Cos(a));return x<=r.Width/2&&y<=r.Depth/2;})
            .OrderBy(r=>r.Width*r.Depth).ToArray();
        if(containing.Length>0){var r=containing[0];return (r.Id,r.Name.Length>0?r.Name:r.Id);}
        var text=(obj.Id+" "+obj.Label).Replace('_',' ').Replace('-',' ');
        // When no rectangle contains the object, keywords are tried in this order and the first
        // match wins, keyed with a "named:" prefix.
        foreach(var rule in new[]{("MD cabin",@"\bmd\b"),("Boss cabin",@"boss|executive|manager"),("Waiting area","waiting"),("Reception","reception"),("Workstation","workstation|work station|staff"),("Discussion area","discussion|meeting|conference")})if(Has(text,rule.Item2))return ("named:"+rule.Item1,rule.Item1);
        return ("unassigned","Unassigned room");
    }
    public static List<ObjectGroup> Build(Scene scene)
    {
        // ToDictionary throws if two objects share an id.
        var classification=scene.Objects.ToDictionary(o=>o.Id,o=>(Room(scene,o),Name(o)));
        // Every part of a chair assembly takes the room of its seat or cushion part, falling back
        // to the first part, plus the first specific chair group name found among the parts, so a
        // whole chair lands in one group.
        foreach(var assembly in ChairSelection.Instances(scene)){
            var ids=scene.Objects.Where(o=>assembly.ObjectIds.Contains(o.Id)).ToArray();
            var seatOrPrimary=ids.FirstOrDefault(o=>Has(o.Id+" "+o.Label,"seat|cushion"))??ids[0];
            var name=ids.Select(Name).FirstOrDefault(n=>n.EndsWith("chairs")&&n!="Chairs")??"Chairs";
            foreach(var o in ids)classification[o.Id]=(Room(scene,seatOrPrimary),name);
        }
        // Objects with an empty name are dropped; groups are keyed by room key and name, ordered
        // by room display name then group name, and tagged "reference-room:<room key>|<name>".
        return scene.Objects.Where(o=>classification[o.Id].Item2.Length>0)
            .GroupBy(o=>classification[o.Id]).OrderBy(g=>g.Key.Item1.Item2).ThenBy(g=>g.Key.Item2)
            .Select(g=>new ObjectGroup("reference-room:"+g.Key.Item1.Item1+"|"+g.Key.Item2,g.Key.Item1.Item2+" · "+g.Key.Item2,g.Select(o=>o.Id).Distinct().Order().ToArray()))
            .ToList();
    }
    /// <summary>
    /// References that are removed, or whose key starts with auto: or selection:, are left as they
    /// are. An exact tag match refreshes the name and ids. A single overlapping group retargets the
    /// reference, while several overlapping groups replace it with one disabled reference per group
    /// on the same image path; with no overlap it is left unchanged.
    /// </summary>
    public static void Resolve(Scene scene,List<ObjectRenderReference> refs)
    {
        var current=Build(scene);
        // The loop walks a copy because the list itself may gain and lose entries.
        foreach(var r in refs.ToArray()){
            if(r.Removed||r.GroupKey.StartsWith("auto:")||r.GroupKey.StartsWith("selection:"))continue;
            var exact=current.FirstOrDefault(g=>g.Tag==r.GroupKey);
            if(exact!=null){r.Name=exact.Name;r.Ids=exact.ObjectIds;continue;}
            var overlaps=current.Where(g=>r.Ids.Intersect(g.ObjectIds).Any()).ToList();
            if(overlaps.Count==1){r.GroupKey=overlaps[0].Tag;r.Name=overlaps[0].Name;r.Ids=overlaps[0].ObjectIds;}
            else if(overlaps.Count>1){refs.Remove(r);foreach(var o in overlaps)refs.Add(new ObjectRenderReference{Path=r.Path,GroupKey=o.Tag,Name=o.Name,Ids=o.ObjectIds,Enabled=false});}
        }
    }
}
public sealed class RenderTexture { public string Path { get; set; } = ""; public string Target { get; set; } = ""; public bool Enabled { get; set; } = true; }
public sealed class RenderAppearance
{
    /// <summary>
    /// Load rejects any scope outside this list.
    /// </summary>
    public static readonly string[] Scopes = { "Selected camera views", "Entire room", "Entire home / bungalow" };
    public string Theme { get; set; } = "";
    public string Scope { get; set; } = "Selected camera views";
    public List<RenderTexture> MoodBoards { get; set; } = new();
    public List<RenderTexture> Textures { get; set; } = new();
    private const string FileName = "Renders/ChatGPT/render-look.json";
    public static RenderAppearance Load(Project p)
    {
        // Without a saved file, defaults take the project's colour theme; nothing is written until
        // Save.
        string path=p.Resolve(FileName);var x=File.Exists(path)?Json.Read<RenderAppearance>(path):new RenderAppearance{Theme=p.ColourTheme};
        if(!Scopes.Contains(x.Scope)||x.Textures==null||x.MoodBoards==null||x.Theme==null)throw new InvalidDataException("Invalid saved render colour settings.");
        // Each stored path goes through p.Resolve, so any exception it throws for a path surfaces
        // at load time.
        foreach(var t in x.Textures.Concat(x.MoodBoards))p.Resolve(t.Path);return x;
    }
    public void Save(Project p) => Json.Save(p.Resolve(FileName),this);
    public RenderTexture Import(Project p,string source) => ImportImage(p,source,false);
    public RenderTexture ImportMoodBoard(Project p,string source) => ImportImage(p,source,true);
    private RenderTexture ImportImage(Project p,string source,bool mood)
    {
        // Accepted files are between 1 byte and 20*1024*1024 = 20,971,520 bytes.
        if(!ChatGptRender.IsImage(source)||!File.Exists(source)||new FileInfo(source).Length<1||new FileInfo(source).Length>20*1024*1024)
            throw new InvalidDataException("Choose a PNG, JPG or WebP texture image up to 20 MB.");
        // A fresh GUID folder per import keeps two files with the same name from colliding.
        var rel=(mood?"References/RenderMoodBoards/":"References/RenderTextures/")+Guid.NewGuid().ToString("N")+"/"+Path.GetFileName(source);var dest=p.Resolve(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);File.Copy(source,dest);
        // Importing a mood board switches the scope to "Entire room"; either import saves the
        // settings at once.
        var item=new RenderTexture{Path=rel};if(mood){MoodBoards.Add(item);Scope="Entire room";}else Textures.Add(item);Save(p);return item;
    }
    /// <summary>
    /// Only enabled items are sent; textures carry their trimmed target, while mood boards always
    /// target "Entire room".
    /// </summary>
    public List<RenderImage> Images(Project p) => Textures.Where(t=>t.Enabled).Select(t=>new RenderImage(p.Resolve(t.Path),"Texture reference",Path.GetFileName(t.Path),t.Target.Trim(),null,"")).Concat(MoodBoards.Where(t=>t.Enabled).Select(t=>new RenderImage(p.Resolve(t.Path),"Colour mood board",Path.GetFileName(t.Path),"Entire room",null,""))).ToList();
    /// <summary>
    /// Returns empty for a blank theme; any enabled mood board forces the stated scope to "Entire
    /// room" over the stored one.
    /// </summary>
    public string Instructions() => string.IsNullOrWhiteSpace(Theme)?"":"Colour theme ("+(MoodBoards.Any(t=>t.Enabled)?"Entire room":Scope)+"): "+Theme.Trim()+". Keep consistent across views.";
}
