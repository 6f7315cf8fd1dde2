/*
 * Turns a selected window assembly and a chosen action into an edit instruction, checks the scene
 * after that edit, shows preview progress, expands page sections one at a time, and starts a
 * credit-pack checkout. WindowOptions.Instruction accepts only a whole window group, and Validate
 * compares the scenes before and after the edit. Additions are checked by WallAdditionEdit, while
 * redesigns must keep the opening's extents within 2 units. RazorpayPayments.EnsureAccount makes
 * sure a signed-in profile exists before BeginCheckout posts the plan to the backend.
 * BeginCheckout then checks that the returned order matches the plan before it gives back a
 * checkout address.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ElviTia;

public static class WindowOptions
{
    /// <summary>
    /// The first three entries are the ones IsAddition recognizes; the last two are redesigns of
    /// the window itself.
    /// </summary>
    public static readonly string[] Actions =
        ["Add Blinds", "Add Curtains", "Add pelmet with AC", "Sliding Window", "Openable Window"];

    public static bool IsAddition(string action) => action is "Add Blinds" or "Add Curtains" or "Add pelmet with AC";

    /// <summary>
    /// Returns every id of the "Window" group that contains id, or an empty array when no window
    /// group holds it.
    /// </summary>
    public static string[] Targets(Scene scene, string id) =>
        ObjectGroups.Build(scene).FirstOrDefault(group => group.Name == "Window" && group.ObjectIds.Contains(id))?.ObjectIds ?? [];

    /// <summary>
    /// Returns quietly when the edit is accepted and throws IOException otherwise.
    /// </summary>
    public static void Validate(Scene before, Scene after, string[] ids, string action)
    {
        if (IsAddition(action))
        {
            // Additions are checked only by WallAdditionEdit, so the bounds comparison below never
            // runs for them.
            WallAdditionEdit.Validate(before, after);
            return;
        }
        PreviewReferenceDesign.Validate(before, after, ids);
        var oldObjects = before.Objects.Where(o => ids.Contains(o.Id)).ToArray();
        var other = before.Objects.Where(o => !ids.Contains(o.Id)).Select(o => o.Id).ToHashSet();
        // Keeps every object in the new scene except those that were unselected before, so it
        // holds the rebuilt window parts plus anything newly created.
        var newObjects = after.Objects.Where(o => !other.Contains(o.Id)).ToArray();
        // An empty result, or one that encodes the same as the old parts, means nothing was
        // redesigned.
        if (newObjects.Length == 0 || Json.Encode(oldObjects) == Json.Encode(newObjects))
            throw new IOException("The requested window redesign was not created.");
        // The selected part with the largest Size[0] * Size[1] fixes the horizontal axis used for
        // comparison.
        var anchor = oldObjects.OrderByDescending(o => o.Size[0] * o.Size[1]).First();
        // Adds 90 degrees when the anchor is deeper than it is wide, so the axis follows its
        // longer side. For example, rotation 0 with size 10 by 120 gives 90 degrees and projects
        // onto Y.
        double angle = (anchor.Rotation[2] + (anchor.Size[1] > anchor.Size[0] ? 90 : 0)) * Math.PI / 180;
        // Projects every corner onto that axis and returns [min along, max along, min Z, max Z].
        double[] Bounds(IEnumerable<SceneObject> objects)
        {
            var points = objects.SelectMany(WallFaceSections.Corners).ToArray();
            var along = points.Select(p => p.X * Math.Cos(angle) + p.Y * Math.Sin(angle)).ToArray();
            return [along.Min(), along.Max(), points.Min(p => p.Z), points.Max(p => p.Z)];
        }
        var oldBounds = Bounds(oldObjects);
        var newBounds = Bounds(newObjects);
        // Each extent is compared with the same index in the other array. For example, old [0,
        // 120, 90, 210] against new [0, 121.5, 90, 213] fails on the top edge, because 3 is more
        // than 2.
        if (oldBounds.Zip(newBounds).Any(pair => Math.Abs(pair.First - pair.Second) > 2))
            throw new IOException("Window redesign changed its opening dimensions or location; no model was applied.");
    }

    /// <summary>
    /// Builds the full instruction text and throws IOException for an unknown action, no ids, or a
    /// selection that is not exactly one window group.
    /// </summary>
    public static string Instruction(Scene scene, string[] ids, string action, string notes)
    {
        if (!Actions.Contains(action) || ids.Length == 0) throw new IOException("Select a window and a valid window option.");
        var targets = Targets(scene, ids[0]);
        // The comparison is by set, so the order of ids and repeated ids do not matter.
        if (targets.Length == 0 || !targets.ToHashSet().SetEquals(ids)) throw new IOException("Select one complete window assembly.");
        var assembly = $"Selected window assembly IDs: {string.Join(", ", ids)}. Use the saved model for exact location, orientation and dimensions. ";
        // Addition text asks for a separate accessory assembly. Redesign text fixes the outer
        // opening and asks for one shared window assemblyId, which matches the extents Validate
        // checks.
        var work = IsAddition(action)
            ? $"Add {(action == "Add Blinds" ? "fitted blinds including headrail, blind material/slats and bottom rail" : action == "Add Curtains" ? "curtains including curtain track/rod, supports and fabric panels" : "a pelmet with AC including pelmet box, supports and air-conditioning unit")} on the room-facing side of ONLY this window. Fit its width and height, keeping supports clear of the opening. Preserve the entire existing window and every existing object exactly. Create the new accessory as its own complete assembly with one unique assemblyId; do not group it with the window. Do not add both blinds and curtains unless requested. "
            : $"Redesign ONLY this complete window as a {(action == "Sliding Window" ? "sliding window with tracks and sliding framed glass sashes" : "openable hinged casement window with hinges, handles and framed glass sashes, shown closed")}. Keep the existing outer opening dimensions, sill and lintel levels, position, orientation and frame profile thickness. Reposition/rebuild internal members without stretching the frame cross-section. All window parts must share one window assemblyId. Preserve existing nearby blinds, curtains and AC. ";
        // The user's notes are appended word for word at the end.
        return $"{action}. {assembly}{work}Preserve all unrelated objects, walls, wall openings, rooms and cameras. Do not alter the host wall. No unrelated decoration. Additional user instructions: {notes}";
    }
}

public sealed class PreviewWorkProgress : StackPanel
{
    private readonly TextBlock stage = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBlock timing = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100, Height = 5, Margin = new Thickness(0, 5, 0, 0), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 137, 105)) };
    /// <summary>
    /// The panel stays collapsed until Apply receives a visible snapshot.
    /// </summary>
    public PreviewWorkProgress()
    {
        Margin = new Thickness(12, 0, 12, 8);
        Children.Add(stage); Children.Add(timing); Children.Add(bar);
        Visibility = Visibility.Collapsed;
    }
    public void Apply(WorkTimingSnapshot value, string detail)
    {
        // A null snapshot collapses the panel and returns before the children are touched.
        Visibility = value?.Visible == true ? Visibility.Visible : Visibility.Collapsed;
        if (value is null) return;
        timing.Text = value.Text;
        bar.Value = value.Percent;
        // Detail text shows only while the snapshot is active; an empty stage line is collapsed so
        // it takes no space.
        stage.Text = value.Active ? detail : "";
        stage.Visibility = stage.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}

public static class ProgressiveSections
{
    /// <summary>
    /// Expands at most one section per call: the first visible, collapsed expander not yet in
    /// revealed, and only if its top lies within the viewport minus 24 units. It returns true when
    /// it expanded one, so callers can repeat. Because the section is recorded in revealed, one the
    /// user collapses again is not reopened.
    /// </summary>
    public static bool RevealNext(ScrollViewer scroll, IEnumerable<Expander> sections, HashSet<Expander> revealed)
    {
        // A viewport of zero or less means layout has not run yet, so no position can be judged.
        if (scroll.ViewportHeight <= 0) return false;
        var next = sections.FirstOrDefault(s => s.Visibility == Visibility.Visible && !s.IsExpanded && !revealed.Contains(s));
        if (next?.Visibility != Visibility.Visible) return false;
        if (next.TranslatePoint(new System.Windows.Point(0, 0), scroll).Y > scroll.ViewportHeight - 24) return false;
        revealed.Add(next); next.IsExpanded = true;
        return true;
    }
}

public static class RazorpayPayments
{
    public const string PaymentPage = "https://razorpay.me/@examplestore";
    public const string StarterButtonId = "pl_STARTER_BUTTON_ID";
    public const string StarterPaymentPage = "https://razorpay.com/payment-button/pl_STARTER_BUTTON_ID/view";
    public const string StudioButtonId = "pl_STUDIO_BUTTON_ID";
    public const string ProfessionalButtonId = "pl_PROFESSIONAL_BUTTON_ID";
    public const string ProfessionalPaymentPage = "https://razorpay.com/payment-button/pl_PROFESSIONAL_BUTTON_ID/view";
    public const string StudioPaymentPage = "https://razorpay.com/payment-button/pl_STUDIO_BUTTON_ID/view";

    /// <summary>
    /// Opens the general payment page in a PaymentBrowserWindow.
    /// </summary>
    public static void OpenPaymentPage() { new PaymentBrowserWindow(PaymentPage).Show(); }

    /// <summary>
    /// A sign-in-required failure or a missing email triggers signIn once. If there is still no
    /// email it returns false without reloading; otherwise it reloads the profile. Any other
    /// failure from loadProfile propagates.
    /// </summary>
    public static async Task<bool> EnsureAccount(Func<Task> loadProfile, Func<string?> email, Action signIn)
    {
        bool expired = false;
        try { await loadProfile(); } catch (Identity.IdentityFailure failure) when (failure.RequiresSignIn) { expired = true; }
        if (expired || email() is null)
        {
            signIn();
            if (email() is null) return false;
            await loadProfile();
        }
        return email() is not null;
    }

    public static async Task<string> BeginCheckout(Commercial.CreditPlan plan)
    {
        var billing = await CustomerAccount.Billing();
        if (!billing.CheckoutEnabled)
            throw new InvalidOperationException("Checkout is not active yet. Please contact WelsaVan support.");
        if (!billing.EmailVerified) throw new InvalidOperationException("Verify your email before purchasing credits.");
        if (billing.Mode is not ("test" or "live")) throw new InvalidDataException("Unknown payment mode.");
        var backend = CustomerAccount.Configuration.Backend();
        // With redirects off, a 3xx reply is not a success status and ends in the generic
        // unavailable message.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(45) };
        // The billing mode picks the live or the test checkout route relative to the backend base
        // address.
        using var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, new Uri(backend, billing.Mode == "live" ? "v1/checkout" : "v1/test/checkout"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await CustomerAccount.Token());
        request.Content = System.Net.Http.Json.JsonContent.Create(new { planId = plan.Id });
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(response.StatusCode == System.Net.HttpStatusCode.Gone
                ? "The Starter pack (INR 999) has been discontinued. Choose Starter: INR 2,499 for 10,000 credits. Your existing credits remain valid."
                : response.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "Verify your email, then try again."
                    : response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        ? "Sign in again before checkout."
                        : "Checkout is unavailable. No payment has been confirmed.");
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = json.RootElement; var order = root.GetProperty("order");
        // The amount is compared in hundredths of a rupee, so a plan priced 2499 must come back as
        // 249900. A missing property makes GetProperty throw.
        if (root.GetProperty("mode").GetString() != billing.Mode ||
            order.GetProperty("planId").GetString() != plan.Id ||
            order.GetProperty("amount").GetInt32() != (int)(plan.PriceInr * 100) ||
            order.GetProperty("credits").GetInt32() != plan.Credits ||
            order.GetProperty("currency").GetString() != "INR")
        { throw new InvalidDataException("Checkout does not match your selected pack."); }
        var path = root.GetProperty("checkoutPath").GetString() ?? "";
        // The path must be "/checkout/" plus the mode, then "#" and exactly 64 uppercase hex
        // characters.
        if (!Regex.IsMatch(path, "^/checkout/" + billing.Mode + "#[A-F0-9]{64}$")) throw new InvalidDataException("Invalid checkout address.");
        return new Uri(backend, path).AbsoluteUri;
    }
}
