/*
 * Keeps the curve and bevel fields of generated scene parts consistent. Rules is instruction text
 * describing them, and Schema adds the same fields to a JSON schema. NormalizeGenerated clamps
 * oversized bevels and reports each change, and Validate then rejects anything still out of range.
 * Parts of kind "asset" are never clamped and may not carry a profile or bevel.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace ElviTia;

public static class CurvedGeometry
{
    public const string Rules = "BLENDER CURVES: For smooth arched cabinet glazing/panels use kind box with profile arched_panel; for an arched surround use profile arched_frame. The silhouette is in local XZ and extruded through local Y. size is full width/depth/height, archRise is the upper elliptical arch rise, frameWidth is border width, all millimeters. The application builds 64 arc segments locally; do not approximate an arch using many rotated boxes. For other objects profile is empty, archRise/frameWidth zero. bevelRadius gives a small rounded edge in millimeters, <= half the smallest part dimension; use 1–3 mm for cabinet edges where appropriate, zero for walls, glazing or deliberately sharp parts. Imported assets are untouched. Preserve existing curve parameters on revisions.";
    public static List<string> NormalizeGenerated(IEnumerable<SceneObject> objects)
    {
        List<string> changes = [];
        // Clamps only non-asset parts with three finite sizes of at least 1 mm and a finite,
        // non-negative bevel; other malformed values are left unchanged for Validate to reject.
        foreach (SceneObject o in objects) if (o.Kind != "asset" && o.Size.Length == 3 && o.Size.All(d => double.IsFinite(d) && d >= 1) && double.IsFinite(o.BevelRadius) && o.BevelRadius >= 0)
        {
            // Example: size [600, 18, 720] with bevel 12 gives a maximum of 9, so the bevel
            // becomes 9 and one change message is recorded.
            double maximum = o.Size.Min() / 2;
            if (o.BevelRadius <= maximum) continue;
            double original = o.BevelRadius;
            o.BevelRadius = maximum;
            changes.Add($"Adjusted edge radius for {o.Id} from {original:0.###} to {maximum:0.###} mm to fit the part thickness.");
        }
        return changes;
    }
    public static void Validate(SceneObject o)
    {
        // Rejects any profile outside the four names, and any NaN, infinite or negative rise,
        // frame width or bevel.
        if (o.Profile is not ("" or "arched_panel" or "arched_frame" or "sink_partition") || !double.IsFinite(o.ArchRise) || !double.IsFinite(o.FrameWidth) || !double.IsFinite(o.BevelRadius) || o.ArchRise < 0 || o.FrameWidth < 0 || o.BevelRadius < 0) throw new InvalidDataException("Invalid curved geometry parameters.");
        if (o.Kind == "asset" && (o.Profile.Length > 0 || o.BevelRadius > 0)) throw new InvalidDataException("Asset models retain their original geometry; curve options apply only to generated parts.");
        if (o.Size.Length == 3 && o.BevelRadius > o.Size.Min() / 2) throw new InvalidDataException("Edge radius exceeds half the smallest part dimension.");
        // A non-empty profile needs kind "box" with 0 < archRise <= Size[2], the height per Rules.
        // arched_frame also needs 0 < frameWidth < min(archRise, min(Size[0], Size[2]) / 2), e.g.
        // size [800, 20, 1200] with rise 200 allows widths below 200.
        if (o.Size.Length == 3 && o.Profile is not "" && (o.Kind != "box" || o.ArchRise <= 0 || o.ArchRise > o.Size[2] || (o.Profile == "arched_frame" && (o.FrameWidth <= 0 || o.FrameWidth >= Math.Min(o.ArchRise, Math.Min(o.Size[0], o.Size[2]) / 2))))) throw new InvalidDataException("Invalid arch size/frame width.");
    }
    public static void Schema(JsonNode schema, bool patch)
    {
        // patch picks the upsertObjects item schema instead of objects; the four fields go into
        // that item's properties and its required list.
        JsonNode i = schema["properties"]![patch ? "upsertObjects" : "objects"]!["items"]!;
        var p = i["properties"]!.AsObject();
        p["profile"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("", "arched_panel", "arched_frame", "sink_partition") };
        foreach (string name in new[] { "archRise", "frameWidth", "bevelRadius" }) p[name] = new JsonObject { ["type"] = "number", ["minimum"] = 0 };
        foreach (string name in new[] { "profile", "archRise", "frameWidth", "bevelRadius" }) i["required"]!.AsArray().Add(name);
    }
}
