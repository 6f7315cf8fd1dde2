/*
 * Immutable records describe render inputs: a tagged image with optional object and wall-face
 * references, and a handoff of folder, prompt and image strings queued per camera.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Rhino;

namespace ElviTia
{
    // ── Data contracts ────────────────────────────────────────────────

    public sealed record RenderImage(
        string Path,
        string Role,
        string Name,
        string Target = "",
        string[]? ObjectIds = null,
        string WallFaceId = "");

    public sealed record RenderHandoff(string Folder, string Prompt, string[] Images);

    public sealed record RenderQueueItem(string CameraName, RenderHandoff Handoff);

    /// <summary>
    /// The Items list can still be changed after the batch is created, even though the record's
    /// properties cannot be reassigned.
    /// </summary>
    public sealed record RenderBatch(string Folder, List<RenderQueueItem> Items);
}
