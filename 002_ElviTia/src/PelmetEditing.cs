/*
 * Resizes a pelmet assembly along its own horizontal axis, provides a dialog for entering the edge
 * changes, and stores state for AI requests whose outcome is unknown. PelmetEditing finds the
 * pelmet parts from one selected object, checks their shape and the host wall, and returns a
 * changed copy of the scene. The dialog calls Resize on each edit to preview and again on apply,
 * keeping only the request. PendingAiRecovery reads its saved state from the project's usage
 * folder and, through a per-async-flow flag, refuses POST requests when only an existing request
 * may be checked.
 */
namespace ElviTia;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

/// <summary>
/// Widens or narrows the selected pelmet at either end along its own axis.
/// The result is checked against the host wall and kept as a numeric result in inches.
/// </summary>
public static class PelmetEditing
{
    /// <summary>
    /// True only for objects that belong to an assembly, meaning the id is non-empty, and whose
    /// assembly name is one of the four pelmet variants.
    /// </summary>
    static bool Known(SceneObject o)
    {
        return o.AssemblyId.Length > 0 && o.AssemblyName is "Pelmet with AC" or "Pelmet" or "Pelmet AC" or "Pelmet curtains";
    }

    public static bool IsAc(Scene s, string id)
    {
        // Single throws unless exactly one object has this id.
        var selected = s.Objects.Single(x => x.Id == id);
        return Known(selected) && selected.Label.StartsWith("AC ", StringComparison.Ordinal);
    }

    public static string[]? Selection(Scene s, string id)
    {
        var selected = s.Objects.Single(x => x.Id == id);
        if (!Known(selected)) return null;
        var member = SelectionGroup(selected);
        // Collects every object in the same assembly and the same selection group, so picking any
        // fold selects all folds of that pelmet.
        return s.Objects.Where(p => p.AssemblyId == selected.AssemblyId && SelectionGroup(p) == member).Select(p => p.Id).ToArray();
    }

    // Groups the parts of a pelmet assembly: AC units, curtain fabric folds
    // and the remaining pelmet parts each form their own selection.
    internal static int SelectionGroup(SceneObject p) => p.Label.StartsWith("AC ") ? 1
        : p.Label == "Curtain fabric fold" ? 2 : 0;

    public static string[]? Parts(Scene s, string id)
    {
        var ids = Selection(s, id);
        // The selection counts as a complete pelmet only if it includes the front fascia, which
        // Resize uses as its reference part.
        return ids != null && s.Objects.Any(o => ids.Contains(o.Id) && o.Label == "Pelmet front fascia") ? ids : null;
    }

    public static Scene Resize(Scene source, string[] ids, PelmetWidthChange change)
    {
        // The ids must match exactly the set Parts rebuilds from the first id, so a partial or
        // mixed selection is rejected.
        if (ids.Length == 0 || Parts(source, ids[0]) is not { } validated || !validated.ToHashSet().SetEquals(ids))
            throw new IOException("Select the complete pelmet again.");
        var parts = source.Objects.Where(o => ids.Contains(o.Id)).ToArray();
        var front = parts.Single(o => o.Label == "Pelmet front fascia");
        // All parts must be unmirrored boxes turned only about Z, at the fascia's angle within
        // 0.001 degrees, so one axis describes them all.
        if (parts.Any(o => o.Kind != "box" || Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001
            || Math.Abs(o.Rotation[2] - front.Rotation[2]) > .001 || o.MirrorX))
            throw new IOException("Use these width controls on an upright, unmirrored pelmet.");

        bool finiteChange = double.IsFinite(change.Left) && double.IsFinite(change.Right)
            && Math.Abs(change.Left) <= 10000 && Math.Abs(change.Right) <= 10000;
        if (!finiteChange) throw new IOException("Enter a valid side adjustment.");
        // Sizes are in millimetres; the dialog converts inches with 25.4 before calling.
        double width = front.Size[0] + change.Left + change.Right;
        if (width < 100 || width > 15000) throw new IOException("Pelmet width must be between 4″ and 15 metres.");

        double angle = front.Rotation[2] * Math.PI / 180;
        // (ux, uy) is the pelmet's width axis in plan, and center is the fascia centre projected
        // onto it.
        double ux = Math.Cos(angle), uy = Math.Sin(angle);
        double center = front.Position[0] * ux + front.Position[1] * uy;
        var faceCorners = WallFaceSections.Corners(front);
        // Midpoint of the fascia corners projected on the perpendicular (-uy, ux), used to find
        // walls standing close behind or in front.
        double normal = (faceCorners.Min(p => -p.X * uy + p.Y * ux) + faceCorners.Max(p => -p.X * uy + p.Y * ux)) / 2;
        var boundaryWall = source.Objects.Where(WallFaceSections.BoundaryWall)
            .Where(o =>
            {
                // A wall's long side is its axis, so 90 degrees is added when its Y size is
                // larger.
                double wallAngle = (o.Rotation[2] + (o.Size[1] > o.Size[0] ? 90 : 0)) * Math.PI / 180;
                var corners = WallFaceSections.Corners(o);
                // A host wall must be parallel, have its midplane within 850 of the fascia's, and
                // overlap the fascia's height range.
                return Math.Abs(Math.Sin(wallAngle - angle)) < .01
                    && Math.Abs((corners.Min(p => -p.X * uy + p.Y * ux) + corners.Max(p => -p.X * uy + p.Y * ux)) / 2 - normal) < 850
                    && corners.Max(p => p.Z) > front.Position[2] && corners.Min(p => p.Z) < front.Position[2] + front.Size[2];
            })
            .SelectMany(WallFaceSections.Corners).ToArray();
        double left = center - front.Size[0] / 2 - change.Left;
        double right = center + front.Size[0] / 2 + change.Right;
        // Without a matching wall no bound is checked; otherwise each new end may pass the wall's
        // extent on the axis by at most 0.5.
        if (boundaryWall.Length > 0 && (left < boundaryWall.Min(p => p.X * ux + p.Y * uy) - .5 || right > boundaryWall.Max(p => p.X * ux + p.Y * uy) + .5))
            throw new IOException("That side extends beyond the host wall. Reduce the adjustment.");

        // Only the copy is edited, so a later throw leaves the source scene untouched.
        var scene = OpeningGeometry.Copy(source);
        // Example: Left 50 and Right 30 widen the body by 80 and move its centre by (30 − 50) / 2
        // = −10, so its left end moves out 50 and its right end 30.
        double frontShift = (change.Right - change.Left) / 2;
        foreach (var p in scene.Objects.Where(o => ids.Contains(o.Id)))
        {
            double shift = frontShift;
            // Returns keep their size and follow their own end, moving by the change on that side.
            if (p.Label == "Pelmet left return") shift = -change.Left;
            else if (p.Label == "Pelmet right return") shift = change.Right;
            else
            {
                p.Size[0] += change.Left + change.Right;
                // Checked per widened part, so a narrow track fails even when the fascia is still
                // wide enough.
                if (p.Size[0] < 10) throw new IOException("Pelmet is too narrow for its track and side panels.");
            }
            p.Position[0] += ux * shift;
            p.Position[1] += uy * shift;
        }
        scene.Validate();
        return scene;
    }
}

/// <summary>Left/right edge control for pelmet widening and narrowing.</summary>
public sealed class PelmetWidthDialog : Window
{
    public ObjectTransformRequest? Request { get; private set; }
    /// <summary>
    /// When reverse is true the entered left and right values are swapped before use.
    /// </summary>
    public PelmetWidthDialog(Window owner, Scene scene, string[] ids, bool reverse)
    {
        // A workspace document window gives its own dialog owner; any other window is used
        // directly.
        this.Owner = owner is WorkspaceDocumentWindow doc ? doc.DialogOwner : owner;
        Title = "Pelmet width · left / right";
        Width = 460; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var front = scene.Objects.Single(o => ids.Contains(o.Id) && o.Label == "Pelmet front fascia");
        var panel = new StackPanel { Margin = new Thickness(18) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = $"Current width: {front.Size[0] / 25.4:0.##}″", FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "Adjust either edge (″). Positive makes it wider; negative makes it narrower. Left/right follow your current view.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        TextBox AddEdgeInput(string label)
        {
            panel.Children.Add(new TextBlock { Text = label });
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var box = new TextBox { Text = "0", Width = 90 };
            row.Children.Add(box);
            foreach (int step in new[] { -1, 1 })
            {
                var btn = new Button { Content = step < 0 ? "− 1″" : "+ 1″" };
                // Unparsable text is left as is; otherwise the value steps by one inch.
                btn.Click += (_, _) => { if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) box.Text = (v + step).ToString(CultureInfo.InvariantCulture); };
                row.Children.Add(btn);
            }
            panel.Children.Add(row); return box;
        }
        var left = AddEdgeInput("← Left edge"); var right = AddEdgeInput("Right edge →");
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) };
        panel.Children.Add(info);
        panel.Children.Add(new TextBlock { Text = "Only the pelmet and its track change width. AC, curtains and wall stay in place.", TextWrapping = TextWrapping.Wrap });
        var row2 = new StackPanel { Orientation = Orientation.Horizontal };
        var apply = new Button { Content = "Apply width" };
        row2.Children.Add(apply); row2.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        panel.Children.Add(row2);
        ObjectTransformRequest BuildRequest()
        {
            // Text is read in invariant culture and converted from inches to millimetres; bad text
            // throws, which Preview and Apply catch.
            double leftMm = double.Parse(left.Text, CultureInfo.InvariantCulture) * 25.4, rightMm = double.Parse(right.Text, CultureInfo.InvariantCulture) * 25.4;
            return new() { Ids = ids.ToArray(), PelmetWidth = new PelmetWidthChange { Left = reverse ? rightMm : leftMm, Right = reverse ? leftMm : rightMm } };
        }
        void Preview()
        {
            // Resize runs only to validate; its scene is discarded and the width shown comes from
            // the fascia plus both changes.
            try { var r = BuildRequest(); PelmetEditing.Resize(scene, ids, r.PelmetWidth); info.Text = $"New width: {(front.Size[0] + r.PelmetWidth.Left + r.PelmetWidth.Right) / 25.4:0.##}″"; apply.IsEnabled = true; }
            catch (Exception ex) { info.Text = ex.Message; apply.IsEnabled = false; }
        }
        left.TextChanged += (_, _) => Preview(); right.TextChanged += (_, _) => Preview();
        // Validation runs again on apply, and Request is set only when it succeeds.
        apply.Click += (_, _) => { try { var r = BuildRequest(); PelmetEditing.Resize(scene, ids, r.PelmetWidth); Request = r; DialogResult = true; } catch (Exception ex) { info.Text = ex.Message; } };
        // Sets the first message and the enabled state of Apply before any edit.
        Preview();
    }
}

/// <summary>Saved state of an AI request whose completion could not be confirmed.</summary>
public sealed class PendingAiRecovery
{
    public const string TimeoutMessage = "Connection timed out while contacting the service. You did not stop this task. The server may still be processing it; charges are not yet confirmed. Use Check / resume pending request to retrieve the same request without submitting new AI work.";
    /// <summary>
    /// AsyncLocal keeps the flag per async flow, so setting it for a resume check doesn't affect
    /// other flows.
    /// </summary>
    public static readonly AsyncLocal<bool> ReadOnly = new();

    public bool AdditionsOnly { get; set; }
    public string Error { get; set; } = "Request completion is unconfirmed. Check the saved request before starting new work.";
    public string WindowAction { get; set; } = "";
    public string Revision { get; set; } = "";
    public string[] ReferenceIds { get; set; } = Array.Empty<string>();
    public string[] Attachments { get; set; } = Array.Empty<string>();
    public string CurrentRun { get; set; } = "";
    public string Modeler { get; set; } = "";

    public static string PathFor(Project p) => p.Resolve("Usage/pending-ai-recovery.json");

    public static PendingAiRecovery? Read(Project p) =>
        File.Exists(PathFor(p)) ? Json.Read<PendingAiRecovery>(PathFor(p)) : null;

    /// <summary>
    /// Polling uses GET; a new submission uses POST, which RequireExisting refuses while the
    /// read-only flag is set.
    /// </summary>
    public static HttpMethod Method(bool poll)
    {
        RequireExisting(poll);
        return poll ? HttpMethod.Get : HttpMethod.Post;
    }

    /// <summary>
    /// Builds the exception for the caller to throw; it isn't thrown here.
    /// </summary>
    public static IOException MissingJob() =>
        new("The saved request was not found on the server (HTTP 404). No replacement request was submitted. Its previous billing status is unconfirmed; check your credit history before starting new work.");

    public static void RequireExisting(bool exists)
    {
        // Throws only while the read-only flag is set and no saved request matched.
        if (ReadOnly.Value && !exists)
            throw new IOException("No matching saved request was found for these exact selections and files. No new AI request was sent and no new charge was initiated. Keep the original settings; check the previous request and billing before starting new work.");
    }

    public static bool LegacyPending(Project p)
    {
        var last = UsageLedger.Load(p).Steps.LastOrDefault();
        // Looks only at the last ledger step; an empty ledger gives false, and status text is
        // matched case-sensitively.
        return last != null && last.Requests.Any(r => r.Status.Contains("Timed out") || r.Status.Contains("Transport failed"));
    }
}
