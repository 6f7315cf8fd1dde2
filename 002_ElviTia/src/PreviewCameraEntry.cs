/*
 * Pairs a camera id and display name with its wall face and native camera.
 */
namespace ElviTia;
public sealed record PreviewCameraEntry(string Id,string Name,WallFace Face,Camera Native);
