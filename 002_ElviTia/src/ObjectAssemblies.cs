/*
 * Holds the assembly-grouping instructions as text, and infers groups for objects that lack an
 * assemblyId by matching the id stem that comes before a part word.
 */
using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>Packaged capability and deterministic backward grouping for physical component sets.</summary>
public static class ObjectAssemblies {
  public const string Rules =
    "OBJECT ASSEMBLIES: Every newly created physical object must have an assemblyId and assemblyName. "
    + "Assign the SAME assemblyId to all its component parts: body, legs, arms, cushions, glass, horizontal/vertical frames, handles, blades, motor, rod, fittings and trim. "
    + "Each independent physical object/instance has its OWN assemblyId; never group the entire room or adjacent unrelated objects. "
    + "A window/frame/handle is one assembly, its blind is another, and AC is another. Keep sofa types/instances and separate fans distinct. "
    + "Names describe complete objects, not individual parts. Preserve existing assemblyId/assemblyName when editing parts. "
    + "Double-click selection is handled locally; never ask users to instruct grouping item by item.";

  /// <summary>Returns the ids of ungrouped generated parts that share one object stem, or null when they don't form a group.</summary>
  public static string[]? Legacy(Scene scene, SceneObject obj) {
    // Wall-coded objects and assets are never grouped by stem, and stems shorter than three
    // characters or that mention chairs or dining are excluded.
    if (obj.WallCode.Length > 0 || obj.Kind == "asset")
      return null;
    var stem = AssemblyStem(obj);
    if (stem.Length < 3 || Regex.IsMatch(stem, "chair|dining|dinning"))
      return null;
    var peer = scene.Objects.Where(o => o.WallCode.Length == 0 && o.AssemblyId.Length == 0 && AssemblyStem(o) == stem).ToArray();
    // A single match is not a group, so fewer than two peers gives null.
    return peer.Length <= 1 ? null : peer.Select(o => o.Id).ToArray();
  }

  internal static string AssemblyStem(SceneObject o) {
    // The stem is the shortest prefix followed by an optional side word, a part word, an optional
    // number and any tail; e.g. ceiling_fan_blade_3 gives ceiling_fan, because fan is not a part
    // word.
    var m = Regex.Match(o.Id.ToLowerInvariant(),
      @"^(.+?)[_-](?:(?:left|right|front|rear|back|top|bottom|upper|lower|north|south|east|west)[_-])?(?:body|motor|blade|rod|canopy|housing|seat|cushion|arm|leg|frame|glass|handle|panel|shelf|support|base|stand|trim|rail|slat|pipe|pole|backrest)(?:[_-]?\d+)?(?:[_-].*)?$");
    return m.Success ? m.Groups[1].Value : "";
  }
}
