namespace ElviTia;

public static class FurnitureCatalog
{
    /// <summary>Whether the built-in library data shipped beside the app (BuiltInLibrary/wall-items.json) is present.</summary>
    public static bool HasBundleData => File.Exists(BuiltInWallLibrary.CatalogPath);
}
