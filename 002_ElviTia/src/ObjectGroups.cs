/*
 * Sorts scene objects into named families by matching English and Hindi words in their labels and
 * ids, groups them into selectable units, and works out from a free-text request which objects an
 * edit should touch. Build forms groups from shared assembly ids and from spatial clustering of
 * loose objects of one family, then folds door handles into a single nearby door. The text helpers
 * blank "do not change" or "preserve" clauses and floor-to-ceiling height phrases before families
 * are read. Targets splits the request into clauses, picks the families being edited, narrows
 * repeated groups by key, wall face or room, and throws a clarification exception when it still
 * cannot tell which one is meant. AnchorIds and Targets each call Build afresh, so groups are
 * rebuilt on every call.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ElviTia;

public static class ObjectGroups
{
    /// <summary>
    /// List order matters: the fallback loop in Family keeps the first family that matches, so
    /// "Door handle" coming ahead of "Door" makes a "door handle" label a handle.
    /// </summary>
    static readonly (string Name, string[] Words)[] Families =
[
        ("Window", ["window", "windows", "खिड़की", "विंडो"]),
        ("Blinds", ["blind", "blinds", "roller shade", "ब्लाइंड"]),
        ("Cove light", ["cove light", "cove lighting", "cove strip"]),
        ("Door handle", ["door handle", "door knob", "doorknob", "handle", "knob", "डोर हैंडल", "हैंडल"]),
        ("Pendant light", ["pendant", "pendant light", "hanging light", "chandelier", "पेंडेंट", "झूमर"]),
        ("Fan", ["fan", "ceiling fan", "पंखा"]),
        ("AC", ["ac", "a c", "air conditioner", "air conditioning", "एसी"]),
        ("Rug", ["rug", "carpet", "रग", "कारपेट"]),
        ("Planter", ["planter", "plant", "plants", "गमला", "पौधा", "पौधे"]),
        ("Door", ["door", "डोर", "दरवाजा", "दरवाज़ा"]),
        ("LCD unit", ["lcd", "tv", "television", "एलसीडी", "टीवी"]),
        ("Side table", ["side table", "bedside table", "nightstand", "end table", "साइड टेबल"]),
        ("Centre table", ["centre table", "center table", "central table", "coffee table", "सेंटर टेबल"]),
        ("Sofa", ["sofa", "couch", "सोफा"]), ("Dining set", ["dining", "dinning", "डाइनिंग"]),
        ("Crockery unit", ["crockery", "क्रॉकरी"]),
        ("Wardrobe", ["wardrobe", "wardrob", "almirah", "अलमारी", "वार्डरोब"]),
        ("Console", ["console", "console table", "कंसोल"]), ("Curtains", ["curtain", "curtains", "पर्दे"]),
        ("Bed", ["bed", "बेड"]), ("Chair", ["chair", "chairs", "कुर्सी"]), ("Desk", ["desk", "study table", "study desk", "स्टडी टेबल"]),
        ("Cabinet", ["cabinet", "storage unit"]),
        ("Floor", ["floor", "flooring", "फ्लोर"]), ("Ceiling", ["ceiling", "सीलिंग"])
    ];
    /// <summary>
    /// Underscores and hyphens become spaces and whitespace runs collapse, so "door_handle-01"
    /// becomes "door handle 01" and matches the entry "door handle".
    /// </summary>
    static string Clean(string s) => Regex.Replace(s.Replace('_', ' ').Replace('-', ' '), @"\s+", " ").Trim();
    /// <summary>
    /// The word must not touch a letter or digit on either side, and a word ending in a Latin
    /// letter other than s gets an optional "s", so "chair" finds "Chairs" and "ac" finds "ACs" but
    /// not "back"; Hindi words match only as written.
    /// </summary>
    static bool Has(string s, string word) => Regex.IsMatch(Clean(s), @"(?<![\p{L}\p{N}])" + Regex.Escape(word) + (Regex.IsMatch(word, "[a-z]$", RegexOptions.IgnoreCase) && !word.EndsWith("s") ? "s?" : "") + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);
    static string Family(SceneObject o)
    {
        var text = o.Label + " " + o.Id;
        // An AC word alone classifies only objects without a wall code; a wall-coded one also
        // needs an explicit phrase such as "split ac" or "indoor unit", otherwise it falls to the
        // next line and gets no family.
        if (Families.First(f => f.Name == "AC").Words.Any(a => Has(text, a)) && (o.WallCode.Length == 0 || Regex.IsMatch(Clean(text), @"(?i)split\s+ac|indoor\s+(?:body|unit)|discharge|louver|air\s+conditioner"))) return "AC";
        if (o.WallCode.Length > 0) return "";
        // These are tested before Ceiling, so "ceiling fan" becomes Fan; Where keeps list order,
        // so Cove light beats Pendant light, which beats Fan.
        var exact = Families.Where(f => f.Name is "Fan" or "Pendant light" or "Cove light").FirstOrDefault(f => f.Words.Any(a => Has(text, a)));
        // exact is a value tuple, so a miss gives a default tuple whose Name is null.
        if (exact.Name != null) return exact.Name;
        if (Families.First(f => f.Name == "Blinds").Words.Any(a => Has(text, a))) return "Blinds";
        if (Families.First(f => f.Name == "Curtains").Words.Any(a => Has(text, a))) return "Curtains";
        // A window word counts only without "door" and when the object is architecture or names a
        // window part, e.g. "window_2_frame" cleans to "window 2 frame" and qualifies, while a
        // prop called "window seat" does not.
        if (Families.First(f => f.Name == "Window").Words.Any(a => Has(text, a)) && !Has(text, "door") && (o.Category == "architecture" || Regex.IsMatch(Clean(text), @"(?i)\bwindow\s+(?:\d+\s+)?(?:glass|frame|handle|pane|sash|mullion|jamb|sill)\b"))) return "Window";
        // Remaining architecture is grouped only when it looks like a floor, ceiling, door or
        // handle; other shell pieces end here with no family.
        if (o.Category == "architecture" && !Regex.IsMatch(text, @"(?i)\bfloor(?:ing)?\b|\bceiling\b|\bdoor\b|\bhandle\b|\bknob\b|दरवाजा|डोर")) return "";
        if (Regex.IsMatch(text, @"(?i)\bceiling\b|सीलिंग") && !Regex.IsMatch(text, @"(?i)pendant|chandelier|cove|hanging light|fan|पंखा")) return "Ceiling";
        if (Regex.IsMatch(text, @"(?i)\bfloor(?:ing)?\b|फ्लोर") && o.Category == "architecture") return "Floor";
        // Window and Blinds are skipped because they were already decided above under stricter
        // conditions.
        foreach (var family in Families.Where(f => f.Name is not ("Window" or "Blinds")))
            if (family.Words.Any(a => Has(text, a))) return family.Name;
        // Unmatched furniture and props become a one-off family named by their cleaned label, or
        // the id when the label is empty; Targets matches such names against the request text.
        return o.Category is "furniture" or "decorative_prop" ? Clean(o.Label.Length > 0 ? o.Label : o.Id) : "";
    }
    /// <summary>
    /// Label-derived names are turned into "", so only families from the fixed list come back.
    /// </summary>
    public static string ReferenceFamily(SceneObject obj)
    {
        var family = Family(obj);
        return Families.Any(f => f.Name == family) ? family : "";
    }
    public static List<ObjectGroup> Build(Scene scene)
    {
        // Wall-free objects sharing an assembly id form one group keyed "assembly:" plus the id;
        // its name comes from classifying the assembly name with the first member's category, then
        // the first member with a non-empty family, then the raw assembly name.
        var result = scene.Objects.Where(o => o.AssemblyId.Length > 0 && o.WallCode.Length == 0).GroupBy(o => o.AssemblyId)
            .Select(g => new ObjectGroup("assembly:" + g.Key, Family(new(){Label=g.First().AssemblyName,Category=g.First().Category}) is { Length: > 0 } f ? f : g.Select(Family).FirstOrDefault(n => n.Length > 0) ?? g.First().AssemblyName, g.Select(o => o.Id).ToArray())).ToList();
        // A 3-value position and size are required because Near measures boxes; objects with no
        // family are dropped and the rest are clustered per family name.
        foreach (var family in scene.Objects.Where(o => o.AssemblyId.Length == 0 && o.Position.Length == 3 && o.Size.Length == 3).Select(o => (Object: o, Name: Family(o))).Where(x => x.Name.Length > 0).GroupBy(x => x.Name))
        {
            var list = family.Select(x => x.Object).OrderBy(o => o.Id, StringComparer.Ordinal).ToList();
            while (list.Count > 0)
            {
                var cluster = new List<SceneObject> { list[0] }; list.RemoveAt(0);
                // cluster grows inside the loop, so membership chains: chairs c1, c2, c3 with
                // c1–c2 300 apart, c2–c3 350 and c1–c3 650 all join under the 400 limit. A
                // candidate must also be AssemblyCompatible with every member already present.
                for (var i = 0; i < cluster.Count; i++)
                    foreach (var next in list.ToArray())
                        if (cluster.All(member => AssemblyCompatible(member, next, family.Key)) && Near(cluster[i], next, family.Key == "Dining set" ? 900 : 400)) { cluster.Add(next); list.Remove(next); }
                // Stable uniqueness should survive the revision that creates or
                // reveals a fourth identical item, without renaming AI-0001.
                var first = cluster.Select(o => o.Id).Order(StringComparer.Ordinal).First();
                // The seed is the smallest remaining ordinal id and later members sort after it,
                // so the key is always the seed's id.
                result.Add(new($"item:{first}", family.Key, cluster.Select(o => o.Id).Order(StringComparer.Ordinal).ToArray()));
            }
        }
        // ToArray snapshots the handle groups because result is modified inside the loop.
        foreach (var hardware in result.Where(g => g.Name == "Door handle").ToArray())
        {
            // A door group qualifies when any of its objects lies within 100 of any handle object;
            // only a single qualifying door absorbs the handle ids, the handle group itself stays
            // in the result, and with none or several doors nothing merges.
            var doors = result.Where(g => g.Name == "Door" && scene.Objects.Any(h => hardware.ObjectIds.Contains(h.Id) && scene.Objects.Any(d => g.ObjectIds.Contains(d.Id) && Near(h, d, 100)))).ToArray();
            // A handle renders with its host door, so the visible thing the user
            // selects is one object; its handle parts join the door's group.
            if (doors.Length == 1) { var p = doors[0]; result[result.IndexOf(p)] = p with { ObjectIds = p.ObjectIds.Concat(hardware.ObjectIds).Distinct().Order().ToArray() }; }
        }
        return result;
    }

    /// <summary>
    /// Only Window, Blinds, AC and Door can refuse a pairing; two objects conflict only when both
    /// keys are non-empty and differ, e.g. "door_1_leaf" and "door_2_leaf" give "1" and "2" and
    /// stay apart even when touching.
    /// </summary>
    static bool AssemblyCompatible(SceneObject a, SceneObject b, string family)
    {
        string Key(SceneObject o)
        {
            // An "opening_<hex>_window_" or "opening_<hex>_door_" id is keyed by its opening
            // prefix, ahead of any number.
            var anchored = Regex.Match(o.Id, @"^(opening_[a-f0-9]+)_(?:window|door)_");
            if (anchored.Success) return anchored.Groups[1].Value;
            var name = family == "Door" ? "doors?" : family == "Window" ? "windows?" : family == "Blinds" ? "(?:windows?|blinds?|roller shade)" : "(?:ac|air conditioner)";
            // The number must follow the family word, spaces allowed, and not run into more
            // digits; the id is tried before the label.
            foreach (var value in new[] { o.Id, o.Label }) { var m = Regex.Match(Clean(value), @"(?i)(?<![\p{L}\p{N}])" + name + @"\s*(\d+)(?!\d)"); if (m.Success) return m.Groups[1].Value; }
            return "";
        }
        return family is not ("Window" or "Blinds" or "AC" or "Door") || (Key(a) is var ka && Key(b) is var kb && (ka.Length == 0 || kb.Length == 0 || ka == kb));
    }
    /// <summary>
    /// Per axis the gap between the boxes spanned by each object's corners is zero when ranges
    /// overlap, and the three gaps combine as a Euclidean distance: 300 in X and 400 in Y give 500,
    /// failing a 400 limit.
    /// </summary>
    static bool Near(SceneObject a, SceneObject b, double gap) { var ac = WallFaceSections.Corners(a); var bc = WallFaceSections.Corners(b); double axis(Func<System.Windows.Media.Media3D.Point3D,double> get)=>Math.Max(0,Math.Max(ac.Min(get)-bc.Max(get),bc.Min(get)-ac.Max(get))); return Math.Sqrt(Math.Pow(axis(p=>p.X),2)+Math.Pow(axis(p=>p.Y),2)+Math.Pow(axis(p=>p.Z),2))<=gap; }
    public static bool MentionsFurniture(string text) => Families.Where(f => f.Name is not ("Floor" or "Ceiling")).Any(f => f.Words.Any(a => Has(text, a)));
    /// <summary>
    /// "Move the sofa. Do not change the rug." keeps only the sofa sentence, since each protected
    /// phrase is blanked up to the next period or line end.
    /// </summary>
    public static string ActionText(string text) => Regex.Replace(text, @"(?im)(?:do\s+not|don['’]t|must\s+not|never)\s+(?:change|modify|alter|move|edit|touch)\b[^.\r\n]*(?:\.|$)|\bpreserve\b[^.\r\n]*(?:\.|$)", " ");
    // Room height words are room constraints, not a request to edit ceiling/floor.
    static string WithoutSurfaceBounds(string text) {
        text = Regex.Replace(text, @"(?i)\bfloor\s+to\s+(?:the\s+)?ceiling\b", " height reference ");
        text = Regex.Replace(text, @"(?i)(?<![\p{L}\p{N}])(?:up\s+to|upto|till|until|below|above|beneath)\s+(?:the\s+)?(?:ceiling|floor|सीलिंग|फ्लोर)(?![\p{L}\p{N}])", " height reference ");
        // The surface comes first in Hindi and Hinglish phrasing, as in "ceiling tak" or "floor ke
        // neeche".
        return Regex.Replace(text, @"(?i)(?<![\p{L}\p{N}])(?:ceiling|floor|सीलिंग|फ्लोर)\s+(?:tak|तक|(?:ke|के)\s+(?:neeche|niche|upar|upper|नीचे|ऊपर))(?![\p{L}\p{N}])", " height reference ");
    }
    /// <summary>
    /// "paint the walls and floor" returns false: a floor word survives stripping, but a wall edit
    /// is also asked for.
    /// </summary>
    public static bool SurfaceRequest(string text) => Regex.IsMatch(WithoutSurfaceBounds(ActionText(text)), @"(?i)\b(ceiling|floor|flooring)\b|सीलिंग|फ्लोर")
        && !Regex.IsMatch(WithoutSurfaceBounds(ActionText(text)), @"(?i)\b(?:paint|move|resize|demolish|remove|change|modify)\s+(?:the\s+)?(?:\w+\s+)?walls?\b");
    static HashSet<string> Requested(string text)
    {
        // Collapsing "door handle" to "handle" keeps Door from also being requested.
        var cleaned = Regex.Replace(WithoutSurfaceBounds(text), @"(?i)door\s+(?:handle|knob)|डोर\s*हैंडल", "handle");
        // With a pendant or chandelier named, every ceiling word is removed so "ceiling pendant"
        // requests only the light.
        if (Regex.IsMatch(cleaned, @"(?i)pendant|hanging light|chandelier|पेंडेंट|झूमर")) cleaned = Regex.Replace(cleaned, @"(?i)ceiling|सीलिंग", "");
        cleaned = Regex.Replace(cleaned, @"(?i)(?:ceiling|सीलिंग)\s*(fan|पंखा)", "$1");
        return Families.Where(f => f.Words.Any(a => Has(cleaned, a))).Select(f => f.Name).ToHashSet();
    }
    /// <summary>
    /// The text skips ActionText here, so a family named only in a "do not change" clause still
    /// contributes its ids.
    /// </summary>
    public static HashSet<string> AnchorIds(Scene scene, string text)
    {
        var names = Requested(text);
        return Build(scene).Where(g => names.Contains(g.Name)).SelectMany(g => g.ObjectIds).ToHashSet();
    }
    /// <summary>
    /// Returns null when nothing is eligible and no family is named, an empty list when families
    /// are named but none qualifies, otherwise the chosen objects in scene order; throws
    /// InvalidDataException when several groups of one family remain and the text lacks all, both
    /// or every.
    /// </summary>
    public static List<SceneObject>? Targets(Scene scene, string text, List<WallFace> faces)
    {
        var groups = Build(scene);
        text = ActionText(text);
        var requested = Requested(text);
        // Conjunctions start a new edit clause.
        var editable = new HashSet<string>();
        // In "add a planter and move the sofa" only Sofa becomes editable, because the first
        // clause creates without a moving verb.
        foreach (var clause in Regex.Split(text, @"[,;\n]|\band\b|\baur\b", RegexOptions.IgnoreCase))
        {
            if (Regex.IsMatch(clause, @"(?i)\b(?:stays?|remains?)\s+(?:unchanged|as\s+is)\b|\bkeep\b.*\b(?:unchanged|as\s+is)\b")) continue;
            var group = Requested(clause);
            var creating = Regex.IsMatch(clause, @"(?i)\b(add|create|place new)\b|जोड़|लगाओ|\b(?:lagao|lagado|laga\s+do|lagana)\b");
            var moving = Regex.IsMatch(clause, @"(?i)\b(move|rotate|resize|replace|redesign|change|shift|modify|lower|drop|raise)\b|बदल|घुमाओ|मूव");
            if (!creating || moving) editable.UnionWith(group);
        }
        var ceilingOnly = Regex.IsMatch(text, @"(?i)\bonly\s+(?:modify/create\s+|modify\s+|change\s+|the\s+)*(?:ceiling)\b");
        var floorOnly = Regex.IsMatch(text, @"(?i)\bonly\s+(?:modify/create\s+|modify\s+|change\s+|the\s+)*(?:floor|flooring)\b");
        if (ceilingOnly) editable.IntersectWith(new[] { "Ceiling", "Cove light" });
        else if (floorOnly) editable.IntersectWith(new[] { "Floor" });
        // A group is also eligible when its key appears in the text, or when its label-derived
        // name does.
        var eligible = groups.Where(g => editable.Contains(g.Name) || Has(text, g.Tag) || (!Families.Any(f => f.Name == g.Name) && Has(text, g.Name))).ToList();
        if (eligible.Count == 0) return requested.Count > 0 ? new List<SceneObject>() : null;
        var selected = new List<ObjectGroup>();
        foreach (var family in eligible.GroupBy(g => g.Name))
        {
            var candidates = family.ToList();
            var tagged = candidates.Where(g => text.Contains(g.Tag, StringComparison.OrdinalIgnoreCase)).ToList();
            if (tagged.Count > 0) candidates = tagged;
            else if (candidates.Count > 1)
            {
                // A face with id "Wall B" is named by "from wall B" or "from B"; with none named
                // every face is used.
                var namedFaces = faces.Where(f => Regex.IsMatch(text, @"(?i)\bfrom\s+(?:wall\s+)?" + Regex.Escape(f.Id.Replace("Wall ", "")) + @"\b")).ToList();
                var scope = namedFaces.Count > 0 ? namedFaces : faces;
                var near = candidates.Where(g => scene.Objects.Any(o => g.ObjectIds.Contains(o.Id) && scope.Any(f => UnitRevisionScope.NearFace(f, o)))).ToList();
                if (near.Count == 1) candidates = near;
                else
                {
                    var named = candidates.Where(g => scene.Objects.Where(o => g.ObjectIds.Contains(o.Id)).Any(o => scene.Rooms.Any(r => RoomMentioned(text, r) && InRoom(o, r)))).ToList();
                    if (named.Count == 1) candidates = named;
                }
            }
            if (candidates.Count > 1 && !Regex.IsMatch(text, @"(?i)\b(all|both|every)\b|सभी|दोनों")) throw new InvalidDataException($"Please clarify: There is more than one {family.Key}. Which room or nearby wall do you mean?");
            selected.AddRange(candidates);
        }
        var ids = selected.SelectMany(g => g.ObjectIds).ToHashSet();
        var selectedRooms = scene.Rooms.Where(r => RoomMentioned(text, r)).ToArray();
        if ((ceilingOnly || floorOnly) && selectedRooms.Length > 0)
            ids.IntersectWith(scene.Objects.Where(o => selectedRooms.Any(r => InRoom(o, r))).Select(o => o.Id));
        return scene.Objects.Where(o => ids.Contains(o.Id)).ToList();
    }
    /// <summary>
    /// Letter runs longer than three characters outside the generic list also match, so "Living
    /// Room" is found by "living" but not by "room".
    /// </summary>
    static bool RoomMentioned(string text, CameraRoom r)
        => Has(text, r.Name) || Regex.Matches(r.Name, @"[\p{L}]+").Select(m => m.Value).Where(w => w.Length > 3 && !new ReadOnlySpan<string>(new[] { "room", "area", "plain", "bounds", "open", "plan", "rectangle", "stepped", "supplied" }).Contains(w.ToLowerInvariant())).Any(w => Has(text, w));
    static bool InRoom(SceneObject o, CameraRoom r)
    {
        // A room without a 3-value centre contains nothing, and an object without a position is in no room.
        if (r.Center.Length != 3 || o.Position.Length < 2) return false;
        // The offset is rotated into room axes and tested strictly against half width and depth:
        // centre (0,0), width 4000, depth 3000, no rotation puts (1500, 1000) inside and (2000, 0)
        // outside.
        var a = -r.Rotation * Math.PI / 180; var x = o.Position[0] - r.Center[0]; var y = o.Position[1] - r.Center[1];
        return Math.Abs(x * Math.Cos(a) - y * Math.Sin(a)) < r.Width / 2 && Math.Abs(x * Math.Sin(a) + y * Math.Cos(a)) < r.Depth / 2;
    }
}
