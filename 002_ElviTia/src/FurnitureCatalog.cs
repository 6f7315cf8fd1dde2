namespace ElviTia;

public static class FurnitureCatalog
{
    /// <summary>Whether the furniture bundle shipped beside the app (furniture-catalog.json) is present.</summary>
    public static bool HasBundleData => File.Exists(Path.Combine(AppContext.BaseDirectory, "furniture-catalog.json"));
}
