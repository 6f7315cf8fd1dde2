/*
 * Tracks each render prompt sent to ChatGPT through a local receipt and a backend coin charge. A
 * receipt moves from Prepared to Dispatching to Sent, or to Cancelled, and is saved at each step
 * so that recovery methods can settle it after a crash. Call reserves, completes or cancels coins
 * for one receipt. Transfer drives the fill-and-send sequence around those calls, while
 * RecoverVisible and ConfirmPending check the open chat to promote Dispatching receipts. Reserve
 * notices and an async-local scope carry coin-shortfall messages to callers.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviTia;

/// <summary>
/// Id is the attempt key. Images and PriorMessages are passed to ChatGptComposer.Submitted to
/// recognize the sent message. Coins stays null until the backend returns a charge.
/// </summary>
public sealed class RenderSubmissionReceipt
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string State { get; set; } = "Prepared";
    public string Chat { get; set; } = "";
    public string Camera { get; set; } = "";
    public string Prompt { get; set; } = "";
    public int Images { get; set; }
    public int PriorMessages { get; set; }
    public long? Coins { get; set; }
    public DateTime Time { get; set; } = DateTime.UtcNow;
}

public static class RenderSubmissionBilling
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private static string PathFor(Project p) => p.Resolve("Usage/render-submissions.json");
    public static List<RenderSubmissionReceipt> Read(Project p)
    {
        if (!File.Exists(PathFor(p))) return [];
        return Json.Read<List<RenderSubmissionReceipt>>(PathFor(p));
    }
    /// <summary>
    /// Replaces any entry with the same Id and UserId, so repeated saves update one receipt in
    /// place.
    /// </summary>
    private static void Save(Project p, RenderSubmissionReceipt r)
    {
        var all = Read(p); all.RemoveAll(x => x.Id == r.Id && x.UserId == r.UserId); all.Add(r); Json.Save(PathFor(p), all);
    }
    /// <summary>
    /// Refuses a receipt owned by another signed-in user. A failed status throws with the backend's
    /// error text when the body is JSON with an error field, else with a generic message; success
    /// returns chargedCredits.
    /// </summary>
    private static async Task<long> Call(RenderSubmissionReceipt r, string action)
    {
        var access = await CustomerAccount.Token();
        if (CustomerAccount.UserId != r.UserId) throw new IOException("Sign in with the account that submitted this render to sync coins.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(CustomerAccount.Configuration.Backend(), $"v1/work/{r.Id}/{action}"));
        request.Headers.Authorization = new("Bearer", access);
        request.Content = JsonContent.Create(new { kind = "render-submission", projectName = r.ProjectName });
        using var response = await http.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var message = "Render coin sync is unavailable. Retry sync without resending the prompt.";
            try { using var doc = JsonDocument.Parse(json); if (doc.RootElement.TryGetProperty("error", out var e)) message = e.GetString() ?? message; } catch (JsonException) { }
            throw new IOException(message);
        }
        using var result = JsonDocument.Parse(json);
        return result.RootElement.GetProperty("chargedCredits").GetInt64();
    }
    /// <summary>
    /// Settles the current user's Sent receipts that have no charge yet, saving after each so a
    /// later failure keeps earlier results.
    /// </summary>
    public static async Task Recover(Project p)
    {
        foreach (var receipt in Read(p).Where(r => r.UserId == CustomerAccount.UserId && r.State == "Sent" && r.Coins is null))
        { receipt.Coins = await Call(receipt, "complete"); Save(p, receipt); }
    }
    /// <summary>
    /// Checks only Dispatching receipts older than 45 seconds whose chat is the open page; those
    /// not yet visible stay Dispatching without error. Recover then completes the promoted ones and
    /// any older unsettled Sent ones.
    /// </summary>
    public static async Task RecoverVisible(Project p, Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        var receipts = await Task.Run(() => Read(p));
        foreach (var receipt in receipts.Where(r => r.UserId == CustomerAccount.UserId && r.State == "Dispatching" &&
                 DateTime.UtcNow - r.Time > TimeSpan.FromSeconds(45)))
        {
            if (RenderBatchNavigation.Canonical(core.Source) != RenderBatchNavigation.Canonical(receipt.Chat)) continue;
            if (await ChatGptComposer.Submitted(core, receipt.Prompt, receipt.Images, receipt.PriorMessages))
            { receipt.State = "Sent"; Save(p, receipt); }
        }
        await Recover(p);
    }
    /// <summary>
    /// Unlike RecoverVisible this has no age limit and throws at the first receipt on another chat
    /// or not yet visible, leaving later ones untouched.
    /// </summary>
    public static async Task ConfirmPending(Project p, Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        _ = await CustomerAccount.Token();
        foreach (var receipt in Read(p).Where(r => r.UserId == CustomerAccount.UserId && r.State == "Dispatching"))
        {
            if (RenderBatchNavigation.Canonical(core.Source) != RenderBatchNavigation.Canonical(receipt.Chat))
                throw new IOException("Open the original render chat before checking this pending submission.");
            if (!await ChatGptComposer.Submitted(core, receipt.Prompt, receipt.Images, receipt.PriorMessages))
                throw new IOException("Submission is still unconfirmed. Do not send this render again; check the original ChatGPT conversation.");
            receipt.State = "Sent"; Save(p, receipt);
        }
        await Recover(p);
    }
    /// <summary>
    /// A Dispatching receipt for the same key and user may already be in the chat, so the attempt
    /// is blocked.
    /// </summary>
    public static void GuardAttempt(IEnumerable<RenderSubmissionReceipt> receipts, string key, string uid)
    {
        if (receipts.Any(r => r.UserId == uid && r.Id == key && r.State == "Dispatching"))
            throw new IOException("This attempt may already have been sent. Use Generate for a new attempt; the old prompt will not be resent.");
    }
    public static async Task Transfer(Project p, Microsoft.Web.WebView2.Core.CoreWebView2 core, RenderHandoff package,
        string key, string camera, CancellationToken token, Action<string> report, Action beforeSend, Action afterSend)
    {
        _ = await CustomerAccount.Token();
        var uid = CustomerAccount.UserId ?? throw new IOException("Sign in before rendering.");
        var all = Read(p);
        GuardAttempt(all, key, uid);
        // An existing receipt for the key is reused; a Sent one only has its charge synced.
        var r = all.FirstOrDefault(x => x.Id == key && x.UserId == uid) ?? new RenderSubmissionReceipt { Id = key, UserId = uid, ProjectName = p.Name, Camera = camera, Prompt = package.Prompt, Images = package.Images.Length };
        if (r.State == "Sent") { await Recover(p); return; }
        // The previous attempt was explicitly abandoned before this new click. Release its single reservation so a stale
        // pre-send draft cannot consume the whole account; never touch the new Dispatching/Sent operation.
        foreach (var abandoned in all.Where(x => x.UserId == uid && x.State == "Prepared" && x.Id != key))
        { await Call(abandoned, "cancel"); abandoned.State = "Cancelled"; Save(p, abandoned); }
        // Saved as Prepared before reserving, so a failure after the reservation leaves a record
        // the catch block or a later attempt can cancel.
        r.State = "Prepared";
        r.Chat = core.Source;
        Save(p, r);
        try
        {
            await Call(r, "reserve");
            token.ThrowIfCancellationRequested();
            await ChatGptComposer.Fill(core, package, token, report, false);
            // Record the baseline after filling and before SendVerified so an early autonomous assistant turn cannot
            // be mistaken for the user's own unconfirmed message.
            r.PriorMessages = await ChatGptComposer.UserMessageCount(core); beforeSend();
            // The callback marks Dispatching at the moment of dispatch, before verification ends,
            // so GuardAttempt and the recovery methods see it.
            await ChatGptComposer.SendVerified(core, package, token, false, () => { r.State = "Dispatching"; r.Chat = core.Source; Save(p, r); }, report);
            r.State = "Sent"; r.Chat = core.Source; Save(p, r); afterSend();
            // If complete fails here, the receipt is already Sent with no Coins, so Recover can
            // finish it later without resending.
            r.Coins = await Call(r, "complete"); Save(p, r); report($"Render submitted · Confirmed charge: {r.Coins:N0} coins. Waiting for ChatGPT…");
        }
        catch (Exception ex)
        {
            // Before dispatch: release the reservation. After dispatch, a user reply in the other still-live tab must
            // not make this task-level Enter cancellation erase an already-confirmed submission.
            if (ex is SubmissionNotDispatchedException) r.State = "Prepared";
            // Cancel errors are swallowed so the original exception is rethrown. A failed cancel
            // leaves the receipt Prepared, and a later Transfer with another key cancels it. A
            // Sent receipt is left as it is.
            if (r.State == "Prepared") { try { await Call(r, "cancel"); r.State = "Cancelled"; Save(p, r); } catch { } }
            else if (r.State == "Dispatching") { r.Chat = core.Source; Save(p, r); }
            throw;
        }
    }
}

public sealed class ReserveCoinsNotice
{
    public string RequestId { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string UserId { get; set; } = "";
    public decimal RequiredReserve { get; set; }
    public decimal AvailableCoins { get; set; }
    /// <summary>
    /// Clamped at zero. The message rounds it up: a reserve of 150.4 with 100 available gives 50.4
    /// and asks for 51 more.
    /// </summary>
    public decimal Shortfall => Math.Max(0m, RequiredReserve - AvailableCoins);
    public DateTime At { get; set; } = DateTime.UtcNow;
    public string Message => $"API task reserve required: {RequiredReserve:N0} coins\n" +
        $"Available coins: {AvailableCoins:N0}" +
        (Shortfall > 0 ? $"\nAdd at least {Math.Ceiling(Shortfall):N0} more coins to start this task." :
            "\nSufficient balance for this request.") +
        "\nReserve is a temporary hold, not the final charge.";

    /// <summary>
    /// TaskId is not set here. A non-positive reserve or a negative balance is rejected.
    /// </summary>
    public static ReserveCoinsNotice Parse(string json, string id, string uid)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var required = root.GetProperty("requiredReserve").GetDecimal();
        var available = root.GetProperty("availableCoins").GetDecimal();
        if (required <= 0 || available < 0) throw new IOException("Invalid reserve information.");
        return new() { RequestId = id, UserId = uid, RequiredReserve = required, AvailableCoins = available };
    }

    public static List<ReserveCoinsNotice> Read(Project p) =>
        File.Exists(p.Resolve("Chat/reserve-coins.json"))
            ? Json.Read<List<ReserveCoinsNotice>>(p.Resolve("Chat/reserve-coins.json"))
            : [];

    /// <summary>
    /// Replaces any notice with the same request and user, keeping one per pair.
    /// </summary>
    public static void Save(Project p, ReserveCoinsNotice notice)
    {
        var all = Read(p);
        all.RemoveAll(x => x.RequestId == notice.RequestId && x.UserId == notice.UserId);
        all.Add(notice);
        Json.Save(p.Resolve("Chat/reserve-coins.json"), all);
    }
}

/// <summary>
/// Installs a notice handler for the current async flow. Notify reaches the innermost active scope
/// or does nothing, and Dispose restores the outer handler so nested scopes unwind in order.
/// </summary>
public sealed class ReserveCoinsScope : IDisposable
{
    private static readonly AsyncLocal<Func<ReserveCoinsNotice, Task>?> current = new();
    private readonly Func<ReserveCoinsNotice, Task>? previous;
    public ReserveCoinsScope(Func<ReserveCoinsNotice, Task> action) { previous = current.Value; current.Value = action; }
    public static Task Notify(ReserveCoinsNotice n) => current.Value?.Invoke(n) ?? Task.CompletedTask;
    public void Dispose() => current.Value = previous;
}
