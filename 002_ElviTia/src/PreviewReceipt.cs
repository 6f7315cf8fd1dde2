namespace ElviTia;

/// <summary>
/// Run/preview-receipt.json: the stamps of the display mesh and object index a preview was built
/// from, so a changed file is noticed and the preview rebuilt.
/// </summary>
public sealed class PreviewReceipt
{
    public string MeshStamp { get; set; } = "";
    public string ObjectIndexStamp { get; set; } = "";
}
