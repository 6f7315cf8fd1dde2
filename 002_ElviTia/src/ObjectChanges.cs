/*
 * Diffs two scenes by object id into ids to keep, remove and build, records the older scene's ids
 * alongside them, and loads a saved diff from a run folder.
 */
namespace ElviTia;

/// <summary>Object-level additions and removals for the current run, distinguished from whole-scene unchanged output.</summary>
public sealed class ObjectChanges {
  public string[] KeepIds { get; set; } = Array.Empty<string>();
  public string[] PreviousIds { get; set; } = Array.Empty<string>();
  public string[] RemoveIds { get; set; } = Array.Empty<string>();
  public string[] BuildIds { get; set; } = Array.Empty<string>();

  /// <summary>
  /// A run without changes.json yields empty arrays.
  /// </summary>
  public static ObjectChanges Read(string run)
    => File.Exists(Path.Combine(run, "changes.json")) ? Json.Read<ObjectChanges>(Path.Combine(run, "changes.json")) : new();

  public static ObjectChanges Create(Scene? old, Scene next) {
    // ToDictionary throws if either scene repeats an id.
    var previous = old?.Objects.ToDictionary(o => o.Id) ?? new Dictionary<string, SceneObject>();
    var current = next.Objects.ToDictionary(o => o.Id);
    var keep = current.Where(p => previous.TryGetValue(p.Key, out var before) && IsUnchanged(before, p.Value)).Select(p => p.Key).ToArray();
    // A changed object is both removed and rebuilt: old {a, b} and new {b, c} with b edited gives
    // keep [], remove [a, b], build [b, c].
    return new(){KeepIds=keep,PreviousIds=previous.Keys.ToArray(),RemoveIds=previous.Keys.Except(keep).ToArray(),BuildIds=current.Keys.Except(keep).ToArray()};
  }

  /// <summary>
  /// Numeric arrays must match in length and agree per element within 1e-6, asset nodes are
  /// compared ignoring order, and plan data is compared by its JSON encoding.
  /// </summary>
  internal static bool IsUnchanged(SceneObject a, SceneObject b) => a.FinishFaceKey==b.FinishFaceKey && a.FinishFaceId==b.FinishFaceId && a.FinishNormal.SequenceEqual(b.FinishNormal) && a.FinishUv.SequenceEqual(b.FinishUv) && a.MirrorX==b.MirrorX && a.TextureMirror==b.TextureMirror && a.TextureScale==b.TextureScale && a.Kind==b.Kind && a.Profile==b.Profile && a.ArchRise==b.ArchRise && a.FrameWidth==b.FrameWidth && a.BevelRadius==b.BevelRadius && Json.Encode(a.PlanOutline)==Json.Encode(b.PlanOutline) && Json.Encode(a.PlanDetails)==Json.Encode(b.PlanDetails) && a.AssetNodes.Order().SequenceEqual(b.AssetNodes.Order()) && a.AssetId==b.AssetId && a.TextureId==b.TextureId && Math.Abs(a.Opacity-b.Opacity)<.000001 && new[]{(a.Position,b.Position),(a.Size,b.Size),(a.Rotation,b.Rotation),(a.Color,b.Color)}.All(v=>v.Item1.Length==v.Item2.Length && v.Item1.Zip(v.Item2).All(p=>Math.Abs(p.First-p.Second)<.000001));
}
