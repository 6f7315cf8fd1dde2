/*
 * Stores library folder settings as JSON under local application data, lists candidate files for a
 * modeler and copies chosen ones into a project. Browse yields category-folder models first and
 * then the modeler's model root and the texture root, skipping any full path already seen, so a
 * file that also lies in a category folder keeps its category. LibraryCandidate carries picker
 * selection and a lazily loaded thumbnail. AssetLibrary copies candidates into the project, marks
 * preferred assets per category, maps asset ids to files usable by one modeler and checks a
 * scene's asset references against that map.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviTia;

public sealed class LibrarySettings
{
    public static readonly string[] Categories = ["Curtains","Fan","Chair","Dining table","Centre table","Sofa","TV unit","Rug"];
    public string SketchUpModels { get; set; } = "";
    public string MaxModels { get; set; } = "";
    public string BlenderModels { get; set; } = "";
    public string Textures { get; set; } = "";
    public Dictionary<string,string> CategoryFolders { get; set; } = new();
    public bool AutoSelect { get; set; } = true;

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "settings.json");
    public static LibrarySettings Load() => File.Exists(FilePath) ? Json.Read<LibrarySettings>(FilePath) : new();
    public void Save()
    {
        // An empty path means "not set"; any other must be absolute and exist, and the check runs
        // before writing so a bad folder leaves the saved file unchanged.
        foreach(var f in new[]{SketchUpModels,MaxModels,BlenderModels,Textures}.Concat(CategoryFolders.Values))
            if(f.Length>0 && (!Path.IsPathFullyQualified(f)||!Directory.Exists(f))) throw new ArgumentException("Choose existing library folders.");
        Json.Save(FilePath,this);
    }
    public IEnumerable<LibraryCandidate> Browse(string modeler)
    {
        // Any modeler other than SketchUp and Blender reads MaxModels.
        string exact = modeler == "SketchUp" ? SketchUpModels : modeler=="Blender" ? BlenderModels : MaxModels;
        (string Root,string Kind,string Extension)[] roots = [
            (exact,"model",Modelers.Extension(modeler)),(Textures,"texture","")];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Browse is an iterator, so these missing-folder exceptions surface while the caller
        // enumerates, after earlier items may already have been yielded.
        foreach(var entry in CategoryFolders.Where(e=>!string.IsNullOrWhiteSpace(e.Value)))
        {
            if(!Directory.Exists(entry.Value)) throw new DirectoryNotFoundException("Category folder unavailable: "+entry.Value);
            foreach(var path in Directory.EnumerateFiles(entry.Value,"*",new EnumerationOptions
                { RecurseSubdirectories=true, AttributesToSkip=FileAttributes.System|FileAttributes.ReparsePoint }))
                if((modeler == "Blender" ? BlenderModelImport.Supports(path) : Path.GetExtension(path).Equals(Modelers.Extension(modeler),StringComparison.OrdinalIgnoreCase)) && seen.Add(Path.GetFullPath(path)))
                    yield return new("model",path,entry.Key+" / "+Path.GetRelativePath(entry.Value,path),entry.Key);
        }
        foreach(var source in roots)
        {
            if(string.IsNullOrWhiteSpace(source.Root)) continue;
            if(!Directory.Exists(source.Root)) throw new DirectoryNotFoundException("Library folder is unavailable: "+source.Root);
            // Unlike the category scan, which uses default options, IgnoreInaccessible is false
            // here, so an unreadable subfolder throws instead of being skipped.
            foreach(var path in Directory.EnumerateFiles(source.Root,"*",new EnumerationOptions
                { RecurseSubdirectories=true, IgnoreInaccessible=false, AttributesToSkip=FileAttributes.System|FileAttributes.ReparsePoint }))
            {
                var extension = Path.GetExtension(path).ToLowerInvariant();
                bool wanted = source.Kind=="model" ? (modeler == "Blender" ? BlenderModelImport.Supports(path) : extension==source.Extension)
                    : extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff";
                // Root items get no category, which the picker shows as "Other / textures".
                if(wanted && seen.Add(Path.GetFullPath(path))) yield return new(source.Kind,path,Path.GetRelativePath(source.Root,path));
            }
        }
    }
}

public sealed class LibraryCandidate(string kind,string path,string display,string category="") : System.ComponentModel.INotifyPropertyChanged
{
    public string Category { get; } = category;
    public string Kind { get; } = kind;
    public string Path { get; } = path;
    public string Display { get; } = display;
    bool selected;
    System.Windows.Media.Imaging.BitmapSource? thumbnail;
    Task? loading;
    /// <summary>
    /// Notifies only on a real change, so setting the same value raises nothing.
    /// </summary>
    public bool IsSelected { get => selected; set { if(selected==value) return; selected=value; PropertyChanged?.Invoke(this,new(nameof(IsSelected))); } }
    public System.Windows.Media.Imaging.BitmapSource? Thumbnail
    {
        get => thumbnail;
        private set { thumbnail=value; PropertyChanged?.Invoke(this,new(nameof(Thumbnail))); }
    }
    /// <summary>
    /// The first call starts the load and later calls return that same task, including a failed
    /// one, so no retry happens.
    /// </summary>
    public Task LoadThumbnailAsync() => loading ??= Load();
    async Task Load() => Thumbnail = await AssetThumbnails.Load(Path);
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public override string ToString() => $"{Kind.ToUpperInvariant()}  ·  {Display}";
}

public static class AssetLibrary
{
    /// <summary>
    /// A missing file gives an empty map rather than an error.
    /// </summary>
    public static Dictionary<string,string> SourceMap(string run) =>
        File.Exists(Path.Combine(run,"asset-sources.json"))
            ? Json.Read<Dictionary<string,string>>(Path.Combine(run,"asset-sources.json")) : new();
    public static string[] SourceDirectories(string run) =>
        File.Exists(Path.Combine(run,"asset-directories.json")) ? Json.Read<string[]>(Path.Combine(run,"asset-directories.json")) : Array.Empty<string>();
    public static void Add(Project project,IEnumerable<LibraryCandidate> candidates)
    {
        // Duplicates are judged by display name (ignoring case) and kind, not by source path;
        // repeats within the incoming candidates are not removed.
        var additions = candidates.Where(c=>!project.Assets.Any(a=>a.Name.Equals(c.Display,StringComparison.OrdinalIgnoreCase)&&a.Kind==c.Kind)).ToList();
        // The limit counts existing plus new assets: 28 existing and 3 additions make 31 and throw
        // before any file is copied.
        if(project.Assets.Count+additions.Count>30) throw new ArgumentException("Select at most 30 models and textures per project.");
        foreach(var candidate in additions)
        {
            if(!File.Exists(candidate.Path)) throw new FileNotFoundException("Library file is missing.",candidate.Path);
            var extension=Path.GetExtension(candidate.Path).ToLowerInvariant();
            // Any of the three model extensions passes here, whatever modeler the project uses.
            bool valid=candidate.Kind=="model" ? extension is ".skp"or".max"or".blend" : extension is ".png"or".jpg"or".jpeg"or".bmp"or".tif"or".tiff";
            if(!valid) throw new InvalidDataException("Unsupported library file.");
            // The id is "a_" plus 12 hex digits of a new GUID, and the copy is named by that id
            // plus the source extension.
            string id="a_"+Guid.NewGuid().ToString("N")[..12], rel="Input/Assets/"+id+extension;
            Directory.CreateDirectory(Path.GetDirectoryName(project.Resolve(rel))!);
            // A failure on a later candidate leaves earlier copies and their asset entries in
            // place.
            File.Copy(candidate.Path,project.Resolve(rel));
            project.Assets.Add(new(){Id=id,Kind=candidate.Kind,Name=candidate.Display,Category=candidate.Category,Path=rel,SourceDirectory=Path.GetDirectoryName(candidate.Path)!});
        }
    }

    public static void Prefer(Project project,IEnumerable<LibraryCandidate> candidates)
    {
        // Only categories present among the tagged candidates are touched; e.g. candidates {Sofa
        // "A"} against assets Sofa A and Sofa B set A preferred and B not, while Fan assets keep
        // their flag.
        var tagged=candidates.Where(c=>c.Category.Length>0).ToList();
        foreach(var category in tagged.Select(c=>c.Category).Distinct())
            foreach(var asset in project.Assets.Where(a=>a.Category==category))
                asset.Preferred=tagged.Any(c=>c.Category==category&&c.Display==asset.Name);
    }
    public static Dictionary<string,string> Paths(Project project,string modeler)
    {
        var paths=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(var asset in project.Assets)
        {
            // Models are kept only when their extension matches this modeler's; textures are
            // always kept.
            if((asset.Kind=="model" && Path.GetExtension(asset.Path).Equals(Modelers.Extension(modeler),StringComparison.OrdinalIgnoreCase)) || asset.Kind=="texture")
            {
                string full=project.Resolve(asset.Path);
                if(!File.Exists(full)) throw new FileNotFoundException("Selected project asset is missing: "+asset.Name,full);
                // Each kept asset must exist on disk, otherwise the whole call throws.
                paths.Add(asset.Id,full);
            }
        }
        return paths;
    }
    public static void ValidateScene(Scene scene,Project project,string modeler)
    {
        // This map holds textures as well as models, so each check below also tests Kind.
        var modelAssets=Paths(project,modeler);
        foreach(var edit in scene.NativeEdits)
            if(edit.TextureId.Length>0 && (!modelAssets.ContainsKey(edit.TextureId)||project.Assets.Single(a=>a.Id==edit.TextureId).Kind!="texture"))
                throw new InvalidDataException("AI chose a native edit texture outside this project library.");
        foreach(var obj in scene.Objects)
        {
            // Node lists must be present, hold at most 100 names and contain no repeats.
            if(obj.AssetNodes==null||obj.AssetNodes.Length>100||obj.AssetNodes.Distinct().Count()!=obj.AssetNodes.Length) throw new InvalidDataException("Invalid library component selection.");
            if(obj.AssetNodes.Length>0)
            {
                // Picking components is limited to asset objects when the modeler is 3ds Max.
                if(modeler!="3ds Max"||obj.Kind!="asset") throw new InvalidDataException("Component selection is supported only for MAX library assets.");
                var asset=project.Assets.SingleOrDefault(a=>a.Id==obj.AssetId);
                if(asset==null) throw new InvalidDataException("Unknown library asset.");
                if(asset.Inspection.Length==0) throw new InvalidDataException("Inspect this library model before selecting its components.");
                using var inspection=JsonDocument.Parse(asset.Inspection);
                // The inspection JSON must hold an "objects" array whose items have a "name"; each
                // chosen node must match exactly one name, so names shared by two objects are
                // rejected.
                var names=inspection.RootElement.GetProperty("objects").EnumerateArray().Select(x=>x.GetProperty("name").GetString()!).ToArray();
                if(obj.AssetNodes.Any(n=>names.Count(x=>x==n)!=1)) throw new InvalidDataException("Library component is missing or its name is ambiguous.");
            }
            // Asset objects must point at a model kept by Paths, which excludes models made for
            // another modeler.
            if(obj.Kind=="asset" && (!modelAssets.ContainsKey(obj.AssetId)||project.Assets.Single(a=>a.Id==obj.AssetId).Kind!="model"))
                throw new InvalidDataException("AI chose a model outside this project's selected library.");
            if(obj.TextureId.Length>0 && (!modelAssets.ContainsKey(obj.TextureId)||project.Assets.Single(a=>a.Id==obj.TextureId).Kind!="texture"))
                throw new InvalidDataException("AI chose a texture outside this project's selected library.");
        }
    }
}
