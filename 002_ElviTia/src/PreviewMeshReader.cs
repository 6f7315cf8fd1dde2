using System.Globalization;
using System.Text;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class PreviewMeshReader
{
    /// <summary>
    /// Reads a binary STL (80-byte header, triangle count, 50 bytes per triangle) or, when the size
    /// does not match that layout, an ASCII STL. Binary face attributes become the base colours.
    /// Geometry is frozen, so a mesh read on a worker thread can be shown on the UI thread.
    /// </summary>
    public static PreviewMesh Read(string path, CancellationToken token)
    {
        byte[] data = File.ReadAllBytes(path);
        var points = new List<Point3D>();
        var colors = new List<ushort>();
        long count = data.Length >= 84 ? BitConverter.ToUInt32(data, 80) : -1;
        if (count >= 0 && 84 + 50 * count == data.Length)
            for (int t = 0; t < count; t++)
            {
                if (t % 4096 == 0) token.ThrowIfCancellationRequested();
                int o = 84 + 50 * t + 12;
                for (int v = 0; v < 3; v++, o += 12)
                    points.Add(new(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8)));
                colors.Add(BitConverter.ToUInt16(data, o));
            }
        else
            foreach (string line in Encoding.ASCII.GetString(data).Split('\n'))
            {
                string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 4 && words[0] == "vertex")
                    points.Add(new(Number(words[1]), Number(words[2]), Number(words[3])));
            }
        if (points.Count == 0 || points.Count % 3 != 0) throw new InvalidDataException("The STL file has no complete triangles: " + path);
        Point3D low = points[0], high = points[0];
        foreach (Point3D p in points)
        {
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) throw new InvalidDataException("The STL file has invalid coordinates: " + path);
            low = new(Math.Min(low.X, p.X), Math.Min(low.Y, p.Y), Math.Min(low.Z, p.Z));
            high = new(Math.Max(high.X, p.X), Math.Max(high.Y, p.Y), Math.Max(high.Z, p.Z));
        }
        var center = new Point3D((low.X + high.X) / 2, (low.Y + high.Y) / 2, (low.Z + high.Z) / 2);
        double extent = Math.Max(high.X - low.X, Math.Max(high.Y - low.Y, high.Z - low.Z));
        // A single point or a flat dot has no size; 1 keeps the coordinates unscaled.
        if (!(extent > 0)) extent = 1;
        var positions = new Point3DCollection(points.Count);
        foreach (Point3D p in points) positions.Add((Point3D)((p - center) / extent));
        positions.Freeze();
        var geometry = new MeshGeometry3D { Positions = positions };
        geometry.Freeze();
        return new PreviewMesh(geometry, PreviewStyle.ColorParts(positions, [.. colors], token), PreviewStyle.Edges(positions, token),
            positions.Count / 3, center, extent);

        double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value : throw new InvalidDataException("The STL file has an invalid vertex: " + path);
    }
}
