namespace ElviTia;

/// <summary>
/// A texture applied to, or removed from, one captured wall face. Id becomes the assembly id of
/// the finish objects FaceTextureEdit creates.
/// </summary>
public sealed class FaceTextureRequest
{
    public string Id { get; set; } = "wall_finish_" + Guid.NewGuid().ToString("N")[..8];
    public WallFace Face { get; set; } = default!;
    public bool Remove { get; set; }
    public string TextureId { get; set; } = "";
}
