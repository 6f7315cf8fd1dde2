/*
 * Turns validated room boxes into a scene's camera list and supplies swatch images and an editor
 * for floor finishes. Apply walks each room and proposes one eye-height camera per wall. It tests
 * each spot against every scene object with Contains and pulls a blocked spot toward the centre.
 * scene.Cameras is replaced only after every room succeeds. Thumbnail draws a vector picture for a
 * finish name. FloorFinishEditor uses it for a default PictureChoice and one expandable
 * PictureChoice per room, keeping overrides in a case-insensitive dictionary that Read copies out.
 */
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

/// <summary>Places four eye-height cameras per room, one facing each wall.</summary>
public static class RoomCameras
{
    /// <summary>
    /// Needs 1–20 rooms whose Ids are distinct under ordinal, case-sensitive string equality.
    /// maximum is clamped to 1–4 and keeps the first cameras per room in North, East, South, West
    /// order.
    /// </summary>
    public static void Apply(Scene scene, int maximum = 4)
    {
        if (scene.Rooms is null or { Count: < 1 or > 20 })
            throw new InvalidDataException("Identify 1–20 rooms for camera placement.");
        if (scene.Rooms.Select(r => r.Id).Distinct().Count() != scene.Rooms.Count)
            throw new InvalidDataException("Camera room IDs must be unique.");

        var cameras = new List<Camera>();
        foreach (var room in scene.Rooms)
        {
            room.Validate();
            // Keeps cameras off the walls. For width 400, depth 300 and eye height 160, inset =
            // min(24, 32) = 24, so hw = 176 and hd = 126.
            double inset = Math.Min(Math.Min(room.Width, room.Depth) * .08, room.EyeHeight * .2);
            double hw = room.Width / 2 - inset, hd = room.Depth / 2 - inset, angle = room.Rotation * Math.PI / 180;
            // Rotates a room-local offset counterclockwise by Rotation in the x/y plane about the
            // centre and lifts it to floor height plus eye height.
            double[] Local(double px, double py) => new[]
            {
                room.Center[0] + px * Math.Cos(angle) - py * Math.Sin(angle),
                room.Center[1] + px * Math.Sin(angle) + py * Math.Cos(angle),
                room.Center[2] + room.EyeHeight
            };
            // One camera facing each wall. A blocked position moves step by
            // step toward the room centre until it is clear of furniture.
            foreach (var (name, perspective, px, py, tx, ty) in new[] {
                ("North", "one-point", 0.0, -hd, 0.0, hd), ("East", "one-point", -hw, 0.0, hw, 0.0),
                ("South", "one-point", 0.0, hd, 0.0, -hd), ("West", "one-point", hw, 0.0, -hw, 0.0) })
            {
                double[]? position = null;
                // Scales the wall offset toward the centre. With hd = 126, North tries py = -126,
                // -107.1, -88.2, -69.3 and then -50.4.
                foreach (var frac in new[] { 1.0, .85, .70, .55, .40 })
                {
                    var candidate = Local(px * frac, py * frac);
                    // The padding is 2% of eye height, 3.2 for an eye height of 160, so a point
                    // just outside a box still counts as blocked.
                    if (!scene.Objects.Any(o => Contains(o, candidate, room.EyeHeight * .02))) { position = candidate; break; }
                }
                // When all five tries are blocked the whole call fails, and cameras already built
                // for earlier rooms are discarded.
                if (position == null) throw new InvalidDataException(
                    $"No clear camera position for {room.Name} / {name}. Review room bounds or obstructing furniture.");
                // The target stays on the opposite wall's inset point and is not scaled, so a
                // pulled-in camera still looks across the full room.
                cameras.Add(new Camera
                {
                    Position = position, Target = Local(tx, ty), Fov = 65,
                    Name = $"{room.Name} · {name}", RoomId = room.Id, Perspective = perspective
                });
            }
        }
        // GroupBy keeps rooms in first-seen order and cameras in insertion order. maximum = 2
        // keeps North and East, and 0 or a negative value still keeps North.
        scene.Cameras = cameras.GroupBy(c => c.RoomId)
            .SelectMany(group => group.Take(Math.Clamp(maximum, 1, 4))).ToList();
    }

    /// <summary>
    /// Undoes the object's rotations in z, y, x order, each by the negated angle, to put the point
    /// in the box's local frame. The box is centred in x and y and rises from its position in z.
    /// Objects with malformed arrays never block.
    /// </summary>
    private static bool Contains(SceneObject o, double[] point, double pad)
    {
        if (o.Position.Length != 3 || o.Size.Length != 3 || o.Rotation.Length != 3) return false;
        var p = new[] { point[0] - o.Position[0], point[1] - o.Position[1], point[2] - o.Position[2] };
        for (int axis = 2; axis >= 0; axis--)
        {
            double angle = -o.Rotation[axis] * Math.PI / 180, co = Math.Cos(angle), si = Math.Sin(angle);
            // Picks the two axes turned by the current rotation. Axis 2 turns x/y, axis 1 turns
            // z/x, and axis 0 turns y/z.
            int a = (axis + 1) % 3, b = (axis + 2) % 3;
            double ra = p[a]*co - p[b]*si, rb = p[a]*si + p[b]*co;
            p[a] = ra; p[b] = rb;
        }
        // The comparisons are strict, so a point exactly on the padded boundary is clear.
        return Math.Abs(p[0]) < o.Size[0]/2 + pad && Math.Abs(p[1]) < o.Size[1]/2 + pad
            && p[2] > -pad && p[2] < o.Size[2] + pad;
    }
}

public static partial class RoomFloors
{
    /// <summary>
    /// Draws a 120×64 swatch whose fill depends on the option; unknown names get the light fill.
    /// Tiles get a 30×32 grid. Wood and vinyl get 16-high plank rows with joints alternating at 40
    /// and 80, and wood adds grain. Marble gets diagonal veins, and anything else gets nested
    /// rectangles.
    /// </summary>
    public static Image Thumbnail(string option)
    {
        var d = new DrawingGroup();
        using (var c = d.Open())
        {
            var line = new Pen(Brushes.White, 1.5); var pattern = new Pen(new SolidColorBrush(Color.FromRgb(137,151,143)), 1);
            var paint = option switch { "Wood / laminate" => new SolidColorBrush(Color.FromRgb(185,139,89)),
                "Vinyl" => new SolidColorBrush(Color.FromRgb(167,164,151)), _ => new SolidColorBrush(Color.FromRgb(226,226,215)) };
            c.DrawRectangle(paint, null, new Rect(0,0,120,64));
            if (option == "Tiles") { for (int x=0;x<=120;x+=30)c.DrawLine(line,new Point(x,0),new Point(x,64)); for(int y=0;y<=64;y+=32)c.DrawLine(line,new Point(0,y),new Point(120,y)); }
            else if (option == "Wood / laminate" || option == "Vinyl") { for(int y=0;y<64;y+=16){c.DrawLine(line,new Point(0,y),new Point(120,y));c.DrawLine(line,new Point(y%32==0?40:80,y),new Point(y%32==0?40:80,y+16)); if (option == "Wood / laminate") for(int i=3;i<15;i+=5)c.DrawLine(pattern,new Point(2,y+i),new Point(118,y+i+1));}}
            else if (option == "Marble / stone") { for(int i=-30;i<120;i+=36){c.DrawLine(pattern,new Point(i,0),new Point(i+25,25));c.DrawLine(pattern,new Point(i+25,25),new Point(i+12,42));c.DrawLine(pattern,new Point(i+12,42),new Point(i+50,64));}}
            else { c.DrawRectangle(Brushes.White, pattern, new Rect(28,6,64,52)); c.DrawRectangle(null, pattern, new Rect(36,14,20,20)); c.DrawRectangle(null,pattern,new Rect(60,14,24,35)); }
        }
        // Freezing makes the drawing unmodifiable, so it can be shared by the returned image.
        d.Freeze();
        return new Image { Source = new DrawingImage(d), Height = 46, Stretch = Stretch.Uniform, Margin = new Thickness(0,0,0,4) };
    }
}

public sealed class FloorFinishEditor : StackPanel
{
    private readonly Dictionary<string, string> values;
    private readonly List<string> roomNames;
    private readonly Expander roomSection;

    /// <summary>
    /// Copies overrides for listed rooms into a new dictionary with the default comparer. Rooms
    /// left on "Use default" have no key.
    /// </summary>
    public Dictionary<string, string> Read() =>
        values.Where(p => roomNames.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value);
    private readonly StackPanel rows = new();
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };

    public FloorFinishEditor(string layout, string general, Dictionary<string, string> saved, Action<string> changed)
    {
        // Copying saved with a case-insensitive comparer throws ArgumentException if two keys
        // differ only in case.
        values = new(saved, StringComparer.OrdinalIgnoreCase);
        // Layout rooms come first, then saved names not in the layout. Distinct keeps the first
        // spelling seen.
        roomNames = RoomFloors.Rooms(layout).Concat(saved.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var generalChoice = new PictureChoice("Floor finish · default for all rooms", SpaceLayouts.Finishes, general,
            RoomFloors.Thumbnail);
        generalChoice.Changed += changed;
        Children.Add(generalChoice);
        roomSection = new Expander
        {
            Header = "Different floor by room",
            Content = rows,
            Margin = new Thickness(0, 8, 0, 0),
            IsExpanded = saved.Count > 0
        };
        Children.Add(roomSection);
        rows.Children.Add(new TextBlock { Text = "Only change rooms that need a different finish. Use names from your drawing.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(3, 4, 3, 6) });
        foreach (var room in roomNames.ToArray()) AddRoom(room);
        var addRoom = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var add = new Button { Content = "Add room", Padding = new Thickness(8, 4, 8, 4) };
        DockPanel.SetDock(add, Dock.Right); addRoom.Children.Add(add);
        var input = new TextBox { ToolTip = "Room name from your drawing", MaxLength = 80 };
        addRoom.Children.Add(input);
        rows.Children.Add(addRoom); rows.Children.Add(message);
        add.Click += (_, _) =>
        {
            string room = input.Text.Trim();
            // The checks run in order: blank or control characters, then a case-insensitive
            // duplicate, then the 30-name cap, which counts layout rooms too.
            if (room.Length == 0 || room.Any(char.IsControl)) { message.Text = "Enter a room name from your drawing."; return; }
            if (roomNames.Contains(room, StringComparer.OrdinalIgnoreCase)) { message.Text = "This room is already listed."; return; }
            if (roomNames.Count >= 30) { message.Text = "Up to 30 rooms can be configured."; return; }
            roomNames.Add(room); AddRoom(room); input.Clear(); message.Text = "";
        };
    }

    private void AddRoom(string name)
    {
        string selection = values.GetValueOrDefault(name, "Use default");
        var section = new Expander { Header = name + " · " + selection, Margin = new Thickness(2, 4, 2, 4) };
        var content = new StackPanel();
        section.Content = content;
        var choice = new PictureChoice("Choose floor for " + name, ["Use default", .. SpaceLayouts.Finishes], selection, RoomFloors.Thumbnail);
        content.Children.Add(choice);
        choice.Changed += value =>
        {
            // Per-room picks only update values and the header; the changed callback is raised
            // only by the default choice.
            if (value == "Use default") values.Remove(name); else values[name] = value;
            section.Header = name + " · " + value;
        };
        // Slot 0 holds the hint text, so room i goes to slot i + 1. A room added later lands just
        // before the add row, and Math.Min keeps the index in range.
        rows.Children.Insert(Math.Min(rows.Children.Count, roomNames.IndexOf(name) + 1), section);
    }
}
