/*
 * Deserialises a reply with one object and one camera using Json.Options, and checks that
 * Scene.Validate accepts it and refuses several broken variants. It also checks that each property
 * in scene.schema.json matches a public instance property of Scene, SceneObject or Camera.
 */
namespace ElviTia.Tests;

public class SceneTests
{
    const string Reply = """
        {"clarification":"","summary":"One cabinet","assumptions":[],
         "objects":[{"id":"cabinet_1","label":"Base cabinet","kind":"box","category":"furniture","assetId":"","textureId":"",
                     "position":[0,0,0],"size":[600,560,720],"rotation":[0,0,0],"color":[200,200,200],"opacity":1}],
         "cameras":[{"name":"Overview","position":[3000,3000,1600],"target":[0,0,0],"fov":60}],
         "rooms":[],"lights":[],"nativeEdits":[]}
        """;

    /// <summary>
    /// Each call parses a fresh scene, so a change made in one case cannot leak into another. The
    /// change is applied before the caller validates.
    /// </summary>
    static Scene Planned(Action<Scene>? change = null)
    {
        var scene = System.Text.Json.JsonSerializer.Deserialize<Scene>(Reply, Json.Options)!;
        change?.Invoke(scene);
        return scene;
    }

    [Fact]
    public void APlannedReplyPassesTheSceneContract() => Planned().Validate();

    [Fact]
    public void RepliesThatBreakTheContractAreRefused()
    {
        // Adding a second parsed copy of the object gives two objects with the id "cabinet_1".
        Assert.Throws<InvalidDataException>(() => Planned(s => s.Objects.Add(Planned().Objects[0])).Validate());
        // The later cases are kind "asset" with an empty assetId, a width of zero, a camera aimed
        // at its own position, and a scene with no objects.
        Assert.Throws<InvalidDataException>(() => Planned(s => s.Objects[0].Kind = "asset").Validate());
        Assert.Throws<InvalidDataException>(() => Planned(s => s.Objects[0].Size = [0, 560, 720]).Validate());
        Assert.Throws<InvalidDataException>(() => Planned(s => s.Cameras[0].Target = s.Cameras[0].Position).Validate());
        Assert.Throws<InvalidDataException>(() => Planned(s => s.Objects.Clear()).Validate());
    }

    [Fact]
    public void EverySchemaFieldIsOneTheSceneReads()
    {
        // The schema is read from the test output folder beside the assembly.
        using var schema = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "scene.schema.json")));
        void Check(System.Text.Json.JsonElement properties, Type type)
        {
            // The match ignores case because the schema names are camelCase. On failure, the
            // message gives the type and field.
            foreach (var field in properties.EnumerateObject())
                Assert.True(type.GetProperty(field.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase) != null, type.Name + "." + field.Name);
        }
        var root = schema.RootElement.GetProperty("properties");
        Check(root, typeof(Scene));
        Check(root.GetProperty("objects").GetProperty("items").GetProperty("properties"), typeof(SceneObject));
        Check(root.GetProperty("cameras").GetProperty("items").GetProperty("properties"), typeof(Camera));
    }
}
