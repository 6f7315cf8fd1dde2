/*
 * Decides which furniture a move, rotate or resize instruction refers to, and packages those
 * targets for a planning request. Targets needs an edit verb and exactly one object family named
 * in the instruction. It collects matching furniture or decorative objects, then narrows them to
 * those near the wall named as the source, or near any given face. NearFace is that proximity
 * test. Encode serializes the targets together with their wall, neighbor and room context and the
 * editing rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElviTia;

public static class UnitRevisionScope
{
    /// <summary>
    /// Each inner array holds English and Hindi words for one kind of object; a match on any word
    /// selects the whole family.
    /// </summary>
    private static readonly string[][] Families =
    [
        ["lcd", "tv", "television", "एलसीडी", "टीवी"], ["sofa", "couch", "सोफा"], ["crockery", "क्रॉकरी"], ["wardrobe", "अलमारी"]
    ];
    /// <summary>
    /// Whole-word, case-insensitive match in which a boundary means no adjacent letter or digit, so
    /// "tv" matches "the tv unit" but not "tvstand".
    /// </summary>
    private static bool Word(string text, string word) => Regex.IsMatch(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(word) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);

    public static List<SceneObject>? Targets(Scene scene, string instruction, List<WallFace> faces)
    {
        // Returns null, meaning no scoped targets, when there are no faces or the instruction has
        // no English or Hindi edit verb.
        if (faces.Count == 0 || !Regex.IsMatch(instruction, "(?i)\\b(move|shift|relocate|rotate|reposition|transfer|resize|rescale|shorten|reduce|enlarge)\\b|मूव|शिफ्ट|स्थानांतर|घुमाओ")) return null;
        // The clause runs from the first English move or resize verb to the next comma, semicolon
        // or newline; "rotate" is not in this pattern, so a rotate-only instruction leaves the
        // clause empty.
        string editClause = Regex.Match(instruction, "(?i)\\b(?:move|shift|relocate|resize|rescale|shorten|reduce|enlarge)\\b[^,;\\n]*").Value;
        var families = Families.Where(f => f.Any(w => Word(editClause.Length > 0 ? editClause : instruction, w))).ToArray();
        // If the clause names no family, the whole instruction is searched instead.
        if (families.Length == 0) families = Families.Where(f => f.Any(w => Word(instruction, w))).ToArray();
        // Zero families or several families make the instruction ambiguous, so no targets are
        // returned.
        if (families.Length != 1) return null;
        // Boundary walls are excluded; the label plus the id (with underscores turned into spaces)
        // must contain a word from the chosen family.
        var candidates = scene.Objects.Where(o => !WallFaceSections.BoundaryWall(o) && (o.Category is "furniture" or "decorative_prop") && families[0].Any(w => Word(o.Label + " " + o.Id.Replace('_', ' '), w))).ToList();
        if (candidates.Count == 0) return null;
        // A face is a source when its number, the id without "Wall ", follows "from" or "from
        // wall", or precedes "se" or "से" within 32 characters. The lookahead keeps "2" from
        // matching "21" or "2.5". For example, "move the TV from wall 2 to wall 4" selects the
        // face with id "Wall 2".
        var sources = faces.Where(face => { string number = Regex.Escape(face.Id.Replace("Wall ", "")); return Regex.IsMatch(instruction, "(?i)\\bfrom\\s+(?:wall\\s+)?" + number + "(?![\\p{L}\\p{N}]|\\.\\d)") || Regex.IsMatch(instruction, "(?i)(?<![\\p{L}\\p{N}])" + number + "(?![\\p{L}\\p{N}]|\\.\\d).{0,32}?(?:\\bse\\b|से)"); }).ToList();
        // With exactly one source, only candidates near that face are kept; otherwise a candidate
        // near any face is kept. An empty result becomes null.
        if (sources.Count == 1)
        { candidates = candidates.Where(o => NearFace(sources[0], o)).ToList(); if (candidates.Count == 0) return null; }
        else if (faces.Count > 0)
        { candidates = candidates.Where(o => faces.Any(f => NearFace(f, o))).ToList(); if (candidates.Count == 0) return null; }
        return candidates;
    }
    /// <summary>
    /// True when the object's footprint overlaps a band in front of the face: from 30 behind the
    /// surface to 1200 into the room along the normal, and across the face's start-to-end span
    /// widened by 30 at each end.
    /// </summary>
    public static bool NearFace(WallFace face, SceneObject part)
    {
        if (face.Area is not { } b) return false;
        double tolerance = 30;
        var corners = WallFaceSections.Corners(part);
        // "inside" is each corner's distance past the surface along the normal; "along" is its
        // position on the normal turned a right angle. Example: normal (0, 1), SurfaceMm 100,
        // corner Y values 150 and 600 give inside values of 50 and 500, which fall within the
        // band.
        double[] inward = face.Normal; double[] inside = corners.Select(p => p.X * inward[0] + p.Y * inward[1] - b.SurfaceMm).ToArray(); double[] along = corners.Select(p => p.X * inward[1] - p.Y * inward[0]).ToArray();
        return inside.Max() >= -tolerance && inside.Min() <= 1200 && along.Max() >= b.StartMm - tolerance && along.Min() <= b.EndMm + tolerance;
    }

    /// <summary>
    /// Targets carry full geometry and material fields, while neighbors carry only placement
    /// fields. Groups are built from the targets alone, so neighbors never join a group.
    /// </summary>
    public static string Encode(RevisionContext c)
    {
        string unit = "millimeters";
        var units = c.Targets.Select(o => new { o.Id, o.Label, o.AssemblyId, o.AssemblyName, o.Kind, o.Position, o.Size, o.Rotation, o.Color, o.Opacity, o.Category, o.Profile, o.ArchRise, o.FrameWidth, o.BevelRadius, o.AssetId, o.AssetNodes, o.TextureId, o.PlanOutline, o.PlanDetails });
        var unitGroups = ObjectGroups.Build(new Scene { Objects = c.Targets });
        return CompactPlanning.Encode(new
        {
            unit, units, unitGroups,
            selectedWalls = c.SelectedFaces.Select(f => WallRequest.FaceGeometry(c, f)), readOnlyNeighbors = c.Neighbors.Select(o => new { o.Id, o.Label, o.AssemblyId, o.AssemblyName, o.Kind, o.Position, o.Size, o.Rotation, o.Category }), c.Rooms, c.Omitted, rule = "The request may edit existing groups and/or add new items. Ceiling and floor are separate editable surfaces; walls in readOnlyNeighbors provide room boundaries, never edit them. For a ceiling drop use the existing ceiling as zero datum: 4 inches down is -101.6 mm in Z, not global Z=0. Keep perimeter offsets at the original elevation when requested. Follow actual room boundary geometry, including L-shaped corners, not a bounding rectangle. Empty editableUnitParts means create only the requested new geometry, using read-only anchors for placement. Door-handle requests change hardware only; door requests target the door assembly. Pendant requests change fixture geometry, not the ceiling. For a few planters use 2 modestly sized planters unless a count is given, keep circulation clear, and state this assumption. All listed editableUnitParts are authorized targets; do not ask the user to select them or make them editable. Apply each instruction only to its matching object group. For a move or rotation transform the whole assembly around a common pivot; do not rotate individual parts independently. For explicit redesign, update/rebuild the targeted group only. Preserve any other groups. Move the complete named assembly together, preserving its IDs, materials and detailing. Preserve sizes and relative part offsets for a move unless the user explicitly permits resizing/reconfiguration in their clarification. When resizing is authorized, fit the complete assembly within the destination usable bounds and preserve the requested TV diagonal; do not ask again for resize permission or target selection. Use the source/destination face normals and room-side section bounds; walls and readOnlyNeighbors are not editable. Do not recreate or delete the unit unless the user explicitly requested a redesign/replacement/removal. If it cannot physically fit without resizing or blocking openings, explain the actual dimensions/conflict rather than asking for target permissions. Never change unrelated objects."
        });
    }
}
