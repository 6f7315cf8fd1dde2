/*
 * Cuts a rectangular window or door opening into a straight wall made of one or more box-shaped
 * host pieces, or fits a window into a matching empty gap, then adds frame and glass boxes. Create
 * copies the scene and measures each host along the wall and in height. It checks that the opening
 * fits and lies entirely over solid wall, splits each overlapped host into the pieces around the
 * opening, and finally calls Validate to prove nothing else changed. Lintel supplies a head height
 * taken from the instructions or from existing windows and doors, in millimetres.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class AddOpening
{
	/// <summary>
	/// Returns a lintel height in mm. An explicit value in the instructions wins: feet and the
	/// apostrophe convert by 304.8, and inches and the double quote by 25.4, so "lintel 7ft" gives
	/// 2133.6.
	/// </summary>
	public static double Lintel(Project p, Scene scene)
	{
		var explicitHeight = Regex.Match(p.Instructions, @"(?i)lint[eai]?l\s*(?:level|height|ht)?\s*[:=]?\s*(\d+(?:\.\d+)?)\s*(feet|foot|ft|'|inches|inch|in|""|mm)");
		if (explicitHeight.Success)
		{
			var value = double.Parse(explicitHeight.Groups[1].Value, CultureInfo.InvariantCulture);
			var unit = explicitHeight.Groups[2].Value.ToLowerInvariant();
			return value * (unit == "mm" ? 1 : unit is "inches" or "inch" or "in" or "\"" ? 25.4 : 304.8);
		}
		// Otherwise takes the top of each window or door group (highest Position z plus height),
		// keeping only tops strictly between 1200 and 4000.
		var heights = ObjectGroups.Build(scene).Where(g => g.Name is "Window" or "Door")
			.Select(g => scene.Objects.Where(o => g.ObjectIds.Contains(o.Id)).Max(o => o.Position[2] + o.Size[2]))
			.Where(z => z > 1200 && z < 4000).ToArray();
		// With no usable tops, defaults to 7 feet, which is 2133.6 mm.
		if (heights.Length == 0) return 7 * 12 * 25.4;
		// Buckets tops to the nearest 10 mm and averages the most common bucket. Tops 2100, 2102
		// and 2400 fall in buckets 210, 210 and 240, giving 2101. On a tied count the bucket seen
		// first wins.
		return heights.GroupBy(z => Math.Round(z / 10)).OrderByDescending(g => g.Count()).First().Average();
	}
	/// <summary>
	/// A wall already split by earlier openings is treated as one wall through its shared WallCode.
	/// Single throws unless exactly one object has WallId.
	/// </summary>
	public static string[] Hosts(Scene scene, AddOpeningRequest r)
	{
		var wall = scene.Objects.Single(o => o.Id == r.WallId);
		return scene.Objects.Where(o => o.WallCode == wall.WallCode && WallFaceSections.BoundaryWall(o)).Select(o => o.Id).ToArray();
	}
	public static Scene Create(Scene source, AddOpeningRequest r)
	{
		// Rejects kinds other than Window or Door, non-finite numbers, and openings narrower or
		// shorter than 200 mm before any geometry is touched.
		if (r.Kind is not ("Window" or "Door") || new[] { r.Along, r.Width, r.Sill, r.Lintel }.Any(v => !double.IsFinite(v)) || r.Width < 200 || r.Sill < 0 || r.Lintel - r.Sill < 200) throw new IOException("Enter a valid width, sill and lintel; opening width/height must be at least 200 mm.");
		var result = OpeningGeometry.Copy(source);
		var wall = source.Objects.Single(o => o.Id == r.WallId);
		var ids = Hosts(source, r); if (ids.Length == 0) throw new IOException("Select a structural wall.");
		// Adds 90 degrees when the box is longer in Y than in X, so (ux, uy) runs along the wall's
		// length. (nx, ny) is its normal, plane is the wall position's offset along that normal,
		// and thickness is the shorter plan side.
		var angle = (wall.Rotation[2] + (wall.Size[1] > wall.Size[0] ? 90 : 0)) * Math.PI / 180;
		var ux = Math.Cos(angle); var uy = Math.Sin(angle); var nx = -uy; var ny = ux; var plane = wall.Position[0] * nx + wall.Position[1] * ny; var thickness = Math.Min(wall.Size[0], wall.Size[1]);
		var hosts = source.Objects.Where(o => ids.Contains(o.Id)).ToArray();
		(double s0, double s1, double z0, double z1) Span(SceneObject o)
		{
			// Each host must be an unprofiled box with no X or Y tilt, and its position must lie
			// within 1 mm of the selected wall's plane. Its corners are then projected to give its
			// extent along the wall and in height.
			if (o.Kind != "box" || o.Profile.Length != 0 || Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001 || Math.Abs(o.Position[0] * nx + o.Position[1] * ny - plane) > 1) throw new IOException("This tool requires a straight rectangular wall.");
			var c = WallFaceSections.Corners(o);
			return (c.Min(p => p.X * ux + p.Y * uy), c.Max(p => p.X * ux + p.Y * uy), c.Min(p => p.Z), c.Max(p => p.Z));
		}
		var spans = hosts.Select(Span).ToArray();
		// Along is the opening's centre, so Along 1000 with Width 900 spans 550 to 1450.
		double l = r.Along - r.Width / 2, right = r.Along + r.Width / 2, b = r.Sill, t = r.Lintel;
		// The sides and top must stay more than 1 mm inside the outermost host extents, while the
		// sill may sit exactly on the wall's base.
		if (l <= spans.Min(q => q.Item1) + 1 || right >= spans.Max(q => q.Item2) - 1 || b < spans.Min(q => q.Item3) || t >= spans.Max(q => q.Item4) - 1) throw new IOException("The opening must fit inside the wall. Reduce width or change alignment.");
		// Host edges inside the opening, plus the opening's own edges, split it into a grid of
		// cells.
		var xs = spans.SelectMany(q => new[] { q.Item1, q.Item2 }).Append(l).Append(right).Distinct().Where(x => x >= l && x <= right).Order().ToArray();
		var zs = spans.SelectMany(q => new[] { q.Item3, q.Item4 }).Append(b).Append(t).Distinct().Where(z => z >= b && z <= t).Order().ToArray();
		if (r.FillExistingGap)
		{
			// Fitting needs a window that matches, within 0.1 mm, an empty opening found on the
			// same wall in the source scene.
			if (r.Kind != "Window" || !EmptyWindowOpenings.Find(source).Any(g => g.WallId == r.WallId && Math.Abs(g.Along - r.Along) < .1 && Math.Abs(g.Width - r.Width) < .1 && Math.Abs(g.Sill - r.Sill) < .1 && Math.Abs(g.Lintel - r.Lintel) < .1)) throw new IOException("This empty opening has changed or is occupied. Reload the preview and select it again.");
		}
		else
		{
			// A new opening requires every cell centre to lie within some host, so it cannot cross
			// an existing gap.
			for (var i = 0; i < xs.Length - 1; i++)
				for (var j = 0; j < zs.Length - 1; j++)
				{
					var cx = (xs[i] + xs[i + 1]) / 2; var cz = (zs[j] + zs[j + 1]) / 2;
					if (!spans.Any(q => cx >= q.Item1 && cx <= q.Item2 && cz >= q.Item3 && cz <= q.Item4)) throw new IOException("This location overlaps an existing opening or wall gap.");
				}
		}
		var frame = new SceneObject { Kind = "box", Category = "architecture", Color = new[] { 70.0, 70, 65 } };
		// Clones the template through a JSON round trip so edits to the copy leave the template
		// alone. It places the box with its base at z0, midway between x0 and x1 on the wall
		// plane, and turned to the wall's angle.
		SceneObject Box(SceneObject template, string id, double x0, double x1, double z0, double z1) { var o = JsonSerializer.Deserialize<SceneObject>(Json.Encode(template), Json.Options)!; o.Id = id; o.Position = new[] { ux * (x0 + x1) / 2 + nx * plane, uy * (x0 + x1) / 2 + ny * plane, z0 }; o.Rotation = new[] { 0.0, 0, angle * 180 / Math.PI }; o.Size = new[] { x1 - x0, thickness, z1 - z0 }; return o; }
		// Every added id starts with r.Id plus an underscore, which is how Validate recognises new
		// objects.
		var frameWidth = 38.1; var prefix = r.Id + "_" + r.Kind.ToLowerInvariant();
		void Add(string name, double x0, double x1, double z0, double z1, bool glass = false)
		{
			var o = Box(frame, prefix + "_" + name, x0, x1, z0, z1); o.AssemblyId = r.Id; o.AssemblyName = r.Kind + " " + r.Id; o.Label = r.Kind + " " + r.Id + " " + name.Replace('_', ' ');
			// Frames are at most 75 mm deep and glass is 8 mm deep and translucent.
			o.Size[1] = glass ? 8 : Math.Min(thickness, 75); if (glass) { o.Color = new[] { 175.0, 215, 220 }; o.Opacity = .35; }
			result.Objects.Add(o);
		}
		if (!r.FillExistingGap)
		{
			var wallCounter = 0;
			foreach (var host in hosts)
			{
				var span = Span(host);
				// Hosts that do not overlap the opening stay unchanged.
				if (span.s1 <= l || span.s0 >= right || span.z1 <= b || span.z0 >= t) continue;
				result.Objects.RemoveAll(o => o.Id == host.Id);
				var pieces = new List<(double, double, double, double)>();
				// The overlapped host is replaced by up to four pieces: full-height strips left
				// and right of the opening, plus pieces below the sill and above the lintel across
				// the overlapped width.
				if (span.s0 < l) pieces.Add((span.s0, l, span.z0, span.z1));
				if (span.s1 > right) pieces.Add((right, span.s1, span.z0, span.z1));
				var x0 = Math.Max(span.s0, l); var x1 = Math.Min(span.s1, right);
				if (span.z0 < b) pieces.Add((x0, x1, span.z0, b));
				if (span.z1 > t) pieces.Add((x0, x1, t, span.z1));
				var wallIndex = 0;
				// Slivers under 1 mm are dropped. The first remaining piece keeps the host's id,
				// and the rest get ids numbered across all hosts.
				foreach (var p in pieces.Where(v => v.Item2 - v.Item1 >= 1 && v.Item4 - v.Item3 >= 1))
					result.Objects.Add(Box(host, wallIndex++ == 0 ? host.Id : r.Id + "_wall_" + wallCounter++, p.Item1, p.Item2, p.Item3, p.Item4));
			}
		}
		// The jambs run the full opening height and the head sits between them. Only windows get a
		// bottom rail, so a door's glass reaches the sill. A 900 mm window gets glass 900 − 2×38.1
		// = 823.8 mm wide.
		Add("left_frame", l, l + frameWidth, b, t);
		Add("right_frame", right - frameWidth, right, b, t);
		Add("top_frame", l + frameWidth, right - frameWidth, t - frameWidth, t);
		if (r.Kind == "Window") Add("bottom_frame", l + frameWidth, right - frameWidth, b, b + frameWidth);
		Add("glass", l + frameWidth, right - frameWidth, b + (r.Kind == "Window" ? frameWidth : 0), t - frameWidth, true);
		Validate(source, result, ids, r.Id);
		return result;
	}
	/// <summary>Cuts a new opening and returns the result with the host walls it cut.</summary>
	public static (Scene Scene, string[] Hosts) Insert(Scene source, AddOpeningRequest r) => (Create(source, r), Hosts(source, r));
	/// <summary>Fits a window into an existing empty opening; the walls stay uncut.</summary>
	public static (Scene Scene, string[] Hosts) FitWindow(Scene source, AddOpeningRequest r)
	{
		// This sets the flag on the caller's request object, so it stays set after the call.
		r.FillExistingGap = true;
		return Insert(source, r);
	}
	/// <summary>
	/// Runs the scene's own checks, then compares the JSON of both scenes after removing host ids
	/// and ids that begin with prefix plus an underscore. Any remaining difference throws.
	/// </summary>
	public static void Validate(Scene original, Scene proposed, string[] hosts, string prefix)
	{
		proposed.Validate();
		var a = OpeningGeometry.Copy(original); var b = OpeningGeometry.Copy(proposed);
		a.Objects.RemoveAll(o => hosts.Contains(o.Id));
		b.Objects.RemoveAll(o => hosts.Contains(o.Id) || o.Id.StartsWith(prefix + "_", StringComparison.Ordinal));
		if (Json.Encode(a) != Json.Encode(b)) throw new IOException("Opening creation must preserve unrelated geometry.");
	}
}
