using System.Text.Json.Serialization;

namespace ElviTia;

/// <summary>
/// A project folder holding project.json (camelCase: "name", "updated", ...) beside its inputs,
/// references and run folders. Paths stored in the manifest are relative to the folder.
/// </summary>
public sealed partial class Project
{
    public const string ManifestName = "project.json";

    [JsonIgnore] public string Root { get; private set; } = "";
    [JsonIgnore] public string Manifest { get; private set; } = "";

    public string Name { get; set; } = "";
    public DateTime Updated { get; set; }
    public string Status { get; set; } = "";
    public string Input { get; set; } = "";
    public bool ImportedMax { get; set; }
    public List<string> References { get; set; } = new();
    public string Type { get; set; } = "";
    public string Units { get; set; } = "From drawing";
    public string Modeler { get; set; } = "";
    public string PlanningModel { get; set; } = "";
    public string PlanningEffort { get; set; } = "";
    public string Instructions { get; set; } = "";
    public string ColourTheme { get; set; } = "";
    public string SpaceLayout { get; set; } = "";
    public string FloorFinish { get; set; } = "";
    public string[] ModelContentsSelection { get; set; } = Array.Empty<string>();
    public RoomSetup RoomSetup { get; set; } = RoomSetup.Defaults();
    public KitchenConfiguration Kitchen { get; set; } = new();
    public StaircaseConfiguration Staircase { get; set; } = new();
    public Dictionary<string, string> RoomFloorFinishes { get; set; } = new();
    public bool CadAgent { get; set; }
    public bool EconomyRevisions { get; set; }
    public int LayoutOptions { get; set; }
    public bool LocalLibrarySelection { get; set; }
    public List<ProjectAsset> Assets { get; set; } = new();
    public Dictionary<string, MeasurementInfo> Measurements { get; set; } = new();

    public string CurrentRun { get; set; } = "";
    public string OutputUnit { get; set; } = "";
    public string PendingRun { get; set; } = "";
    public string PendingRevision { get; set; } = "";
    public string ApprovedRun { get; set; } = "";
    public string CurrentKitchenRun { get; set; } = "";
    public List<Revision> History { get; set; } = new();
    public List<string> UndoneRuns { get; set; } = new();
    public List<string> RevisionAttachments { get; set; } = new();
    public Dictionary<string, string> ReferenceTargets { get; set; } = new();

    public bool LiveMax { get; set; }
    public long LiveSceneRevision { get; set; }
    public string ActiveRoom { get; set; } = "";
    public string[] ActiveObjectIds { get; set; } = Array.Empty<string>();
    public string[] ActiveGeneratedIds { get; set; } = Array.Empty<string>();
    public string?[] ActiveNativeNames { get; set; } = Array.Empty<string>();
    public Dictionary<string, string> ActiveNativeTargets { get; set; } = new();
    /// <summary>The customer contact shown on the project's chat bubbles.</summary>
    public string BubbleContact { get; set; } = "";

    /// <summary>The modeler that built the current run; the chosen modeler before any run exists.</summary>
    [JsonIgnore] public string CurrentModeler => History.LastOrDefault(r => r.Run == CurrentRun)?.Modeler ?? Modeler;

    /// <summary>The current run's editable scene file.</summary>
    [JsonIgnore] public string CurrentModel => Resolve(CurrentRun + "/scene.json");

    /// <summary>The saved brief as model requirements: instructions, layout, contents, heights, kitchen, stairs and floors.</summary>
    [JsonIgnore]
    public string DesignBrief =>
        $"{Instructions}\nSpace layout: {SpaceLayout}. Model contents: {string.Join(", ", ModelContentsSelection)}. Floor finish: {FloorFinish}.\n{RoomSetup.Prompt()}\n"
        + Kitchen.Prompt(RoomSetup) + Staircase.Prompt(RoomSetup, ModelContentsSelection) + RoomFloors.Prompt(RoomFloorFinishes, ModelContentsSelection);

    public string Resolve(string relative) => Path.GetFullPath(Path.Combine(Root, relative));

    public void Save()
    {
        Updated = DateTime.UtcNow;
        Json.Save(Manifest, this);
    }

    /// <summary>Reloads the manifest, taking up what other windows saved since this copy was read.</summary>
    public async Task Sync()
    {
        var fresh = await Task.Run(() => Open(Manifest));
        foreach (var property in typeof(Project).GetProperties().Where(p => p.CanWrite && p.SetMethod!.IsPublic))
            property.SetValue(this, property.GetValue(fresh));
    }

    public static Project Open(string manifest)
    {
        var project = Json.Read<Project>(manifest);
        project.Manifest = Path.GetFullPath(manifest);
        project.Root = Path.GetDirectoryName(project.Manifest)!;
        return project;
    }

    /// <summary>
    /// Makes storage/name with the input copied to Input/ and the reference images to References/,
    /// then saves the manifest. An existing project folder is never reused.
    /// </summary>
    public static Project Create(string storage, string name, string input, List<string> references)
    {
        name = ProjectRename.ValidName(name);
        if (!File.Exists(input)) throw new FileNotFoundException("Select an existing input file.", input);
        ValidateReferences(references);
        string folder = Path.Combine(storage, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException("A folder named \"" + Path.GetFileName(folder) + "\" already exists here. Choose another project name or folder.");
        var project = new Project { Name = name, Root = Path.GetFullPath(folder), ImportedMax = Path.GetExtension(input).Equals(".max", StringComparison.OrdinalIgnoreCase) };
        project.Manifest = Path.Combine(project.Root, ManifestName);
        project.Input = Copy(input, "Input");
        project.References = references.Select(r => Copy(r, "References")).ToList();
        project.Save();
        return project;

        string Copy(string source, string directory)
        {
            string relative = directory + "/" + Path.GetFileName(source);
            Directory.CreateDirectory(project.Resolve(directory));
            File.Copy(source, project.Resolve(relative));
            return relative;
        }
    }
    /// <summary>Reference files are sent as images: each must be an existing, non-empty PNG, JPG or WebP of at most 10 MB.</summary>
    public static void ValidateReferences(List<string> files)
    {
        foreach (var file in files)
        {
            if (!RevisionFiles.IsImage(file))
                throw new InvalidDataException("Design references must be PNG, JPG or WebP images: " + Path.GetFileName(file));
            if (!File.Exists(file)) throw new FileNotFoundException("Design reference is missing.", file);
            long length = new FileInfo(file).Length;
            if (length < 1 || length > 10L * 1024 * 1024)
                throw new InvalidDataException("Design references must be non-empty and at most 10 MB: " + Path.GetFileName(file));
        }
    }
}
