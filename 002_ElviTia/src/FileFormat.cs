namespace ElviTia;

/// <summary>Mesh file formats the preview reads.</summary>
public enum FileFormat { Gltf }
