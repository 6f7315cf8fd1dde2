/*
 * Records AI request usage and credit charges in a per-project ledger and exports a customer
 * credit history workbook. A UsageSession loads the ledger and appends one step for an
 * instruction. It adds a row per request through Start or Cached and fills that row in through
 * Complete, and each change is saved at once. TokenWorkbook merges the ledger rows with the
 * current user's render download and render submission records into one spreadsheet, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ElviTia.Commercial;

namespace ElviTia;

public sealed class UsageSession
{
    private readonly Project project;
    private readonly UsageLedger ledger;
    private readonly UsageStep step;
    public UsageSession(Project p, string run, string instruction)
    {
        project = p; ledger = UsageLedger.Load(p);
        // Steps are numbered one past the existing count. A blank instruction is recorded as
        // initial generation using the project's instructions.
        step = new UsageStep { Number = ledger.Steps.Count + 1, Run = run, Instruction = string.IsNullOrWhiteSpace(instruction) ? "Initial generation: " + p.Instructions : instruction };
        ledger.Steps.Add(step); Save();
    }
    /// <summary>
    /// The operation text is cut to its first 240 characters.
    /// </summary>
    public string BillingContext(string stage) => JsonSerializer.Serialize(new { projectName = project.Name, operation = (step.Instruction + " / " + stage).Length > 240 ? (step.Instruction + " / " + stage)[..240] : step.Instruction + " / " + stage });
    public UsageRequest Start(string stage, string model, string effort)
    {
        // The row is saved as pending before any response exists, so a request that never
        // completes still appears in the ledger.
        var row = new UsageRequest { Number = step.Requests.Count + 1, Stage = stage, Model = model, Effort = effort, Status = "Request started; usage pending" };
        step.Requests.Add(row); Save(); return row;
    }
    /// <summary>
    /// Number gives null unless the key holds an integer that fits in a long; Text gives an empty
    /// string when the key is missing or is not a string.
    /// </summary>
    private static long? Number(JsonElement obj, string key) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    private static string Text(JsonElement obj, string key) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    public void Complete(UsageRequest row, JsonElement? response, string status)
    {
        row.Status = status;
        if (response is { } r)
        {
            // Charged credits are taken only when they are a non-negative whole number; otherwise
            // the row keeps its earlier value.
            if (r.TryGetProperty("console3d_billing", out var billing) && billing.TryGetProperty("chargedCredits", out var charged) && charged.TryGetDecimal(out var credits) && credits >= 0 && credits == decimal.Truncate(credits)) row.ChargedCredits = (long)credits;
            row.ServiceTier = Text(r, "service_tier"); if (row.ServiceTier.Length == 0) row.ServiceTier = "default";
            // A model or status reported in the response overrides the one supplied by the caller.
            row.ResponseId = Text(r, "id"); var model = Text(r, "model"); if (model.Length > 0) row.Model = model; var s = Text(r, "status"); if (s.Length > 0) row.Status = s;
            if (r.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
            {
                row.Input = Number(u, "input_tokens"); row.Output = Number(u, "output_tokens"); row.Total = Number(u, "total_tokens");
                if (u.TryGetProperty("input_tokens_details", out var input)) { row.CachedInput = Number(input, "cached_tokens"); row.CacheWriteTokens = Number(input, "cache_write_tokens"); }
                if (u.TryGetProperty("output_tokens_details", out var output)) row.Reasoning = Number(output, "reasoning_tokens");
            }
        }
        // When another row anywhere in the ledger already has this response id, the response was
        // fetched again, so this row is zeroed to avoid counting its tokens and credits twice.
        if (row.ResponseId.Length > 0 && ledger.Steps.SelectMany(x => x.Requests).Any(other => !ReferenceEquals(other, row) && other.ResponseId == row.ResponseId))
        {
            row.ChargedCredits = 0; row.Input = row.Output = row.CachedInput = row.CacheWriteTokens = row.Reasoning = row.Total = 0;
            row.Status = "Existing response retrieved; already recorded, no new charge";
        }
        Save();
    }
    /// <summary>
    /// Records a stage that needed no request, with every count set to zero. The status is
    /// "operation;" when the stage name contains "skipped", and "cache;" otherwise.
    /// </summary>
    public void Cached(string stage) { step.Requests.Add(new UsageRequest { Number = step.Requests.Count + 1, Stage = stage, ChargedCredits = 0, EstimatedUsd = 0, PricingNote = "operation;", Status = stage.Contains("skipped") ? "operation;" : "cache;", Input = 0, Output = 0, CachedInput = 0, CacheWriteTokens = 0, Reasoning = 0, Total = 0 }); Save(); }
    public void Finish(string outcome) { step.Outcome = outcome; Save(); }
    private void Save()
    {
        // The trial wallet follows every save; a failed sync is kept for LoadCreditState to retry.
        ledger.CreditTrackingError = "";
        try { CreditWallet.Sync(project, ledger); } catch (Exception ex) { ledger.CreditTrackingError = ex.Message; }
        Json.Save(UsageLedger.PathFor(project), ledger);
    }
}

public static class TokenWorkbook
{
    public static string PathFor(Project p) => p.Resolve("Customer Credit History.xlsx");
    public static void Export(Project p, UsageLedger ledger)
    {
        // Each entry pairs a timestamp, used only for sorting, with the five cells that are
        // displayed.
        var rows = ledger.Steps.SelectMany(s => s.Requests.Select(r => (r.Time, new object[] { r.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), s.Instruction + " / " + r.Stage, string.IsNullOrEmpty(r.Effort) ? "Not applicable" : r.Effort, r.ChargedCredits, r.Status }))).ToList();
        // Renders count only once the current user has downloaded them; a null credit value shows
        // as sync pending.
        rows.AddRange(RenderBilling.Read(p).Where(r => r.Downloaded && r.UserId == CustomerAccount.UserId).Select(r => (r.Time, new object[] { r.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), "ChatGPT render: " + Path.GetFileName(r.File), "Not applicable", r.ChargedCredits, r.ChargedCredits == null ? "Downloaded; credit sync pending" : "Downloaded" })));
        rows.AddRange(RenderSubmissionBilling.Read(p).Where(r => r.State == "Sent" && r.UserId == CustomerAccount.UserId).Select(r => (r.Time, new object[] { r.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), "ChatGPT render submission: " + r.Camera, "Not applicable", r.Coins, r.Coins == null ? "Submitted; coin sync pending" : "Submitted" })));
        var bytes = Commercial.ReportWorkbook.Create(p.Name + " - Credit history", "Actual charged credits only. Not recorded means no confirmed charge is available. Reasoning level is shown for AI work.", ["Date (local)", "Work", "Reasoning level", "Credits deducted", "Status"], rows.OrderByDescending(r => r.Item1).Select(r => r.Item2));
        // The bytes go to a uniquely named temp file that is then moved over the workbook, so the
        // existing file is replaced only after the full write succeeds.
        string path = PathFor(p), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes); File.Move(temp, path, true);
    }
}
