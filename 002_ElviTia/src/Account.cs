/*
 * Prices model requests in dollars and credits, keeps a local trial wallet of those estimates, and
 * shows the server's coin history in a window. CreditPricing.Quote turns token counts, model and
 * service tier into a dollar estimate. CreditWallet.Sync writes each quote back onto the ledger
 * request and inserts or replaces one CreditRecord per request in a JSON wallet, under a lock
 * file; CreditWalletState derives spent, pending and remaining credits from those records.
 * StepSummary and CreditHistoryWindow report coins the server has confirmed instead. StartTrial
 * must run before Sync records anything, because Sync skips a missing wallet file or an unstarted
 * trial.
 */
#pragma warning disable CS0612, CS0618
using System;
using System.Collections.Generic; using System.IO; using System.Linq; using System.Net.Http; using System.Text.Json.Serialization; using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Media;

namespace ElviTia;

public static class CreditPricing
{
    public const string Version = "2026-09-24-standard-v1";

    /// <summary>
    /// Returns a null amount with a reason whenever any input is missing or inconsistent, so
    /// callers can keep the request as pending. Rates are dollars per million tokens. For example,
    /// gpt-6-sol at the default tier with 1,000 input tokens (200 cached, 100 cache writes) and 500
    /// output tokens gives (700×2 + 200×0.2 + 100×2.5 + 500×10) / 1,000,000 = $0.00669.
    /// </summary>
    public static CostQuote Quote(UsageRequest r)
    {
        // Local operations, cache hits and skipped steps (UsageSession.Cached) cost zero before any
        // token or model check, so they are priced even with missing counts or an unknown model.
        if (r.Status.StartsWith("Local ") || r.Status is "cache;" or "operation;") {return new(0, "Model operation");}
        if (r.Input is null || r.Output is null) {return new(null, "Usage unavailable/pending; reconcile with provider");}
        if (r.Input < 0 || r.Output < 0) {return new(null, "Invalid token counts");}
        // The per-million input rate for each known model. Any other model maps to -1, which the
        // next check rejects.
        var input = r.Model switch {"gpt-6-astra" => 10m, "gpt-6-sol" => 2m, "gpt-6-luna" => 0.1m, _ => -1m};
        if (input < 0) {return new(null, "Unpriced model: " + r.Model);}
        if (r.CachedInput is null || r.CacheWriteTokens is null) {return new(null, "Cache usage incomplete; price pending");}
        // Cached reads and cache writes are parts of the input count, so together they may not
        // exceed it.
        if (r.CachedInput < 0 || r.CacheWriteTokens < 0 ||
            r.CachedInput + r.CacheWriteTokens > r.Input) {return new(null, "Invalid input/cache partition");}
        // The tier multiplies the whole cost. Unknown tiers map to 0 and are rejected below, after
        // the rates are computed.
        var tier = r.ServiceTier switch {"default" or "standard" => 1m, "priority" or "fast" => 2m, "flex" or "batch" => .5m, _ => 0m};
        const long ratesUpTo = 272_000;
        // A request with more than 272,000 input tokens counts as long context, and every token in
        // it is billed at the raised rates. Input doubles and output goes from 5× to 7.5× the
        // input rate.
        bool longContext = r.Input > ratesUpTo;
        decimal longInput = input * (longContext ? 2 : 1);
        decimal longOutput = input * 5 * (longContext ? 1.5m : 1);
        if (tier == 0) {return new(null, "Unpriced service tier: " + r.ServiceTier);}
        // Uncached input costs the full rate, cached reads 10% of it and cache writes 125%. Output
        // is added at its own rate.
        decimal usd = ((r.Input.Value - r.CachedInput.Value - r.CacheWriteTokens.Value) * longInput +
            r.CachedInput.Value * longInput * .1m + r.CacheWriteTokens.Value * longInput * 1.25m +
            r.Output.Value * longOutput) * tier / 1_000_000m;
        return new(usd, "Estimated API cost  /  " + Version + "  /  " + r.ServiceTier + (longContext ? "  /  long context" : "") + "; reasoning included in output");
    }

    /// <summary>
    /// Builds a two-line header (task number with local time, and the first non-empty line of the
    /// instruction) plus one billing line.
    /// </summary>
    public static string StepSummary(UsageStep step, Project? project = null)
    {
        var task = step.Instruction.Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Modeling request";
        // A line of 111 or more characters is cut to 107 characters plus "...", so the result
        // stays at 110.
        if (task.Length > 110) {task = task[..107] + "...";}
        string result = "Task " + step.Number + " - " + step.Time.ToLocalTime().ToString("dd MMM yyyy h:mm tt") + "\n" +
            task + "\n";
        // A server billing record for this run and the current user takes precedence over the
        // per-request figures. When there are several, the last one read is used.
        if (project is not null && WorkBilling.Read(project).LastOrDefault(r => r.Run == step.Run && r.UserId == CustomerAccount.UserId) is {} billed)
        {
            return result + (billed.Cancelled ? "Change cancelled; reservation released." :
                billed.ChargedCoins is {} coins ? (coins > 0 ? "Confirmed charge: " + coins.ToString("N0") + " coins." : "No coins deducted under the configured rate.") :
                "Coin deduction awaiting server confirmation. Check credit history.");
        }
        if (step.Requests.Count == 0) {return result + "Billing not confirmed; check credit history.";}
        // Local-only steps have nothing awaiting confirmation, so they get a fixed message.
        bool local = IsLocal(step);
        if (local) {return result + "No confirmed coin deduction recorded for this edit.";}
        // Requests without a confirmed charge are counted separately rather than treated as zero,
        // so a partial total is labelled as partial.
        long charged = step.Requests.Where(r => r.ChargedCredits.HasValue).Sum(r => r.ChargedCredits!.Value);
        int unconfirmed = step.Requests.Count(r => !r.ChargedCredits.HasValue);
        return result + (unconfirmed > 0 ? $"Confirmed charges: {charged:N0} coins; {unconfirmed} request(s) awaiting billing confirmation." :
            charged > 0 ? $"Confirmed charge: {charged:N0} coins." : "No confirmed coin deduction recorded.");
    }

    /// <summary>
    /// True only when the step has at least one request and every request is a local, cached or
    /// skipped operation charged exactly zero.
    /// </summary>
    public static bool IsLocal(UsageStep step) => step.Requests.Count > 0 &&
        step.Requests.All(r => (r.Status.StartsWith("Local ", StringComparison.Ordinal) || r.Status is "cache;" or "operation;") && r.ChargedCredits == 0);

    /// <summary>
    /// Finds ledger steps for a chat message that never completed. A step matches if it is not in
    /// the completed runs, its instruction equals the message's text or effective text, and its
    /// time falls within the send and finish times, ends included.
    /// </summary>
    public static IEnumerable<UsageStep> FailedSteps(UsageLedger ledger, ModelingChatEntry message, IEnumerable<string> completedRuns)
    {
        // A completed message or one without both timestamps has no time window to search, so
        // nothing is returned.
        if (message.CompletedRun.Length > 0 || message.SentAt is null || message.FinishedAt is null) {return Array.Empty<UsageStep>();}
        var completed = completedRuns.ToHashSet();
        return ledger.Steps.Where(s => !completed.Contains(s.Run) && (s.Instruction == message.Text || s.Instruction == message.EffectiveText) &&
            s.Time >= message.SentAt.Value && s.Time <= message.FinishedAt.Value).ToArray();
    }
}

public sealed class CreditRecord
{
    public string Key {get; set;} = "";
    public string ResponseId {get; set;} = "";
    public string Project {get; set;} = "";
    public string Step {get; set;} = "";
    public string Stage {get; set;} = "";
    public string Model {get; set;} = "";
    public string Effort {get; set;} = "";
    public DateTime At {get; set;}
    public decimal? Usd {get; set;}
    /// <summary>
    /// One dollar is 1,000 credits, so $0.00669 becomes 6.69. A pending record (null dollars) has
    /// null credits.
    /// </summary>
    [JsonIgnore] public decimal? Credits => Usd is null ? null : Usd.Value * 1000;
    public string Note {get; set;} = "";
}

public sealed class CreditWalletState
{
    public DateTime? Started {get; set;}
    public decimal GrantedCredits {get; set;}
    public decimal BudgetUsd {get; set;}
    public List<CreditRecord> Records {get; set;} = [];
    /// <summary>
    /// Records are grouped by response id, or by key when there is none, and only the last record
    /// in each group counts. This keeps two records for one response from being charged twice.
    /// Pending records add zero.
    /// </summary>
    [JsonIgnore] public decimal Spent => Records.GroupBy(r => r.ResponseId.Length > 0 ? r.ResponseId : r.Key)
        .Sum(g => g.Last().Credits ?? 0);
    /// <summary>
    /// Counts every record with no price yet, without grouping, so the summary can mark the balance
    /// as provisional.
    /// </summary>
    [JsonIgnore] public int Pending => Records.Count(r => r.Usd is null);
    [JsonIgnore] public decimal Remaining => GrantedCredits - Spent;
}

public static class CreditWallet
{
    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElviTia", "Credits", "trial-wallet.json");
    public static CreditWalletState Load(string? path = null)
        => File.Exists(path ?? FilePath) ? Json.Read<CreditWalletState>(path ?? FilePath) : new();
    /// <summary>
    /// Performs a read-modify-write on the wallet file. The lock file is opened with
    /// FileShare.None, so a second process trying to change the wallet fails to open it while this
    /// change is in progress.
    /// </summary>
    static void Change(System.Action<CreditWalletState> change, string? path)
    {
        path ??= FilePath; Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var locked = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var result = Load(path); change(result); Json.Save(path, result);
    }
    /// <summary>
    /// Throws if a trial already exists, which leaves the stored balance and records untouched.
    /// Otherwise it grants 10,000 credits against a $10 budget.
    /// </summary>
    public static void StartTrial(string? path = null) => Change(w =>
    {
        if (w.Started is not null) {throw new InvalidOperationException("Trial already started. Existing balance/history were kept.");}
        w.Started = DateTime.UtcNow; w.GrantedCredits = 10_000m; w.BudgetUsd = 10;
    }, path);
    /// <summary>
    /// Does nothing unless the wallet file exists and a trial has started. Only requests made at or
    /// after the trial start are recorded.
    /// </summary>
    public static void Sync(Project project, UsageLedger ledger, string? path = null)
    {
        if (!File.Exists(path ?? FilePath)) {return;}
        Change(w =>
        {
            if (w.Started is null) {return;}
            foreach (var step in ledger.Steps)
            foreach (var request in step.Requests.Where(r => r.Time >= w.Started.Value))
            {
                (request.EstimatedUsd, request.PricingNote) = CreditPricing.Quote(request);
                // The key is built from the upper-cased project root, the step id and the request
                // number. Syncing the same request again replaces its record instead of adding
                // another.
                var key = LibraryCache.Hash(project.Root.ToUpperInvariant() + "|" + step.Id + "|" +
                    request.Number);
                var record = new CreditRecord {Key = key, ResponseId = request.ResponseId, Project = project.Name, Step = step.Instruction,
                    Stage = request.Stage, Model = request.Model, Effort = request.Effort,
                    At = request.Time, Usd = request.EstimatedUsd, Note = request.PricingNote};
                var index = w.Records.FindIndex(x => x.Key == key);
                if (index < 0) {w.Records.Add(record);} else {w.Records[index] = record;}
            }
        }, path);
    }
    public static string Summary(CreditWalletState w) => w.Started is null ? "Trial not started / $10 = 10,00" :
        $"{w.Remaining:N2} / {w.GrantedCredits:N0} credits left\nUsed {w.Spent:N2}  /  estimated ${w.Spent / 1000m:0.00}" +
        (w.Pending > 0 ? $"\n{w.Pending} request(s) pending - balance provisional" : "");
}

public sealed class CreditHistoryWindow : Window
{
    /// <summary>
    /// A single client with a 60-second timeout is shared by every window instance.
    /// </summary>
    static readonly System.Net.Http.HttpClient http = new() {Timeout = TimeSpan.FromSeconds(60)};
    readonly System.Windows.Controls.TextBlock summary, period, status;
    readonly System.Windows.Controls.Button refresh;
    readonly System.Windows.Controls.DataGrid grid;
    /// <summary>
    /// The source of the history report. The constructor takes a replacement loader, otherwise it
    /// uses the backend fetch.
    /// </summary>
    readonly System.Func<Task<ElviTia.Commercial.CreditHistoryReport>> load;
    /// <summary>
    /// Set while a load is in progress, so Refresh clicks and the Loaded event cannot start
    /// overlapping loads.
    /// </summary>
    bool loading;
    public CreditHistoryWindow(System.Func<Task<ElviTia.Commercial.CreditHistoryReport>>? loader = null)
    {
        summary = new() {FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap};
        period = new() {Margin = new(0, 10, 0, 14), TextWrapping = TextWrapping.Wrap};
        status = new() {Margin = new(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap};
        refresh = new() {Content = "Refresh", Padding = new(18, 8, 18, 8)};
        grid = new() {AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserReorderColumns = false, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, RowHeaderWidth = 0,
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(216, 225, 220)),
            HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(230, 236, 232)),
            RowHeight = double.NaN, MinRowHeight = 48};
        load = loader ?? Fetch;
        Title = "Credit history"; Width = 1120; Height = 650; MinWidth = 850; MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(247, 248, 243));
        Foreground = new SolidColorBrush(Color.FromRgb(32, 59, 53));
        FontFamily = new("Segoe UI"); FontSize = 13;
        var root = new DockPanel {Margin = new(24)};
        Content = root;
        var header = new DockPanel {Margin = new(0, 0, 0, 18)};
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        DockPanel.SetDock(refresh, Dock.Right); header.Children.Add(refresh);
        header.Children.Add(new System.Windows.Controls.TextBlock {Text = "Your coins", FontSize = 28, FontWeight = FontWeights.SemiBold});
        var totals = new StackPanel(); totals.Children.Add(summary); totals.Children.Add(period);
        DockPanel.SetDock(totals, Dock.Top); root.Children.Add(totals);
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        root.Children.Add(grid);
        Column("Date", "Date", 128); Column("Project", "Project", 1, true); Column("Work", "Work", 1.8, true);
        Column("Reasoning", "Reasoning", 90); Column("Added", "Added", 70); Column("Used", "Used", 70); Column("Balance", "Balance", 85);
        refresh.Click += Reload; Loaded += Reload;
    }
    /// <summary>
    /// Adapts the async reload to the Click and Loaded event handler signature.
    /// </summary>
    async void Reload(object? _, RoutedEventArgs? __) => await Reload();
    public async Task Reload()
    {
        if (loading) {return;}
        // Clears the old report before loading, so a failed load never leaves stale figures on
        // screen.
        loading = true; refresh.IsEnabled = false; status.Text = "Loading your account history..."; grid.ItemsSource = null;
        summary.Text = ""; period.Text = "";
        try {ShowReport(await load());}
        catch (Exception error)
        {
            // Network failures and timeouts get a generic retry hint. Other errors, including
            // Fetch's own messages, are shown as they are.
            status.Text = "History could not load. " + (error is HttpRequestException or TaskCanceledException ?
                "Check your connection and try Refresh." : error.Message);
        }
        finally {loading = false; refresh.IsEnabled = true;}
    }
    public void ShowReport(ElviTia.Commercial.CreditHistoryReport report)
    {
        // Coins left are rounded down to whole coins, so a fractional balance is never shown as
        // more than is available.
        summary.Text = $"Added {report.Added:N0}    Used {report.Used:N0}    Coins left {Math.Floor(report.Available):N0}";
        period.Text = (report.RechargeAt is {} at ?
            $"All recharges and work · Last recharge: {at.ToLocalTime():dd MMM yyyy, h:mm tt}" +
            (report.RechargeInr is {} inr ? $" (₹{inr:N0})" : "") + " · All projects" : "All account history · All projects") +
            (report.Mode == "test" ? " · TEST wallet" : "") +
            (report.OpeningBalance != 0 ? $"\nBalance carried forward: {report.OpeningBalance:N0} coins." : "") +
            (report.Reserved > 0 ? $"\n{report.Reserved:N0} coins are reserved for work in progress. Coins left excludes these holds." : "");
        // Each entry becomes an anonymous row whose property names match the binding paths given
        // to Column. A zero in Added or Used is shown as a dash.
        grid.ItemsSource = report.Entries.Select(r => new {Date = r.At.ToLocalTime().ToString("dd MMM yyyy\nh:mm tt"),
            Project = r.Project, Work = r.Work + (r.Status == "Completed" ? "" : "\n" + r.Status), Reasoning = r.Reasoning,
            Added = r.Added == 0 ? "—" : r.Added.ToString("N0"), Used = r.Used == 0 ? "—" : r.Used.ToString("N0"),
            Balance = r.Balance.ToString("N0")}).ToArray();
        status.Text = report.Entries.Count == 0 ? "Your next recharge and work will appear here." :
            "Newest entries first. All recharges and work are included; each balance is the amount after that entry.";
    }
    /// <summary>
    /// Fetches the report with a bearer token. The user id is captured first so that a report
    /// fetched while the account changed is rejected rather than shown.
    /// </summary>
    static async Task<ElviTia.Commercial.CreditHistoryReport> Fetch()
    {
        string token = await CustomerAccount.Token(false), uid = CustomerAccount.UserId!;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(CustomerAccount.Configuration.Backend(), "v1/credit-history"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        // An Unauthorized response asks the user to sign in again. Any other failure status gets a
        // generic message.
        if (!response.IsSuccessStatusCode) {throw new InvalidOperationException(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Sign in again to view your history." : "Account history is temporarily unavailable.");}
        var report = System.Text.Json.JsonSerializer.Deserialize<ElviTia.Commercial.CreditHistoryReport>(await response.Content.ReadAsStringAsync(), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        if (report is null) {throw new InvalidOperationException("Invalid account history response.");}
        if (CustomerAccount.UserId != uid) {throw new InvalidOperationException("Account changed. Close this window and reopen history.");}
        return report;
    }
    /// <summary>
    /// Adds a wrapping text column. With star set, the width is a share of the remaining space;
    /// otherwise it is a fixed width in pixels.
    /// </summary>
    void Column(string title, string path, double width, bool star = false)
    {
        var wrap = new Style(typeof(System.Windows.Controls.TextBlock));
        wrap.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        wrap.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(8, 10, 8, 10)));
        grid.Columns.Add(new DataGridTextColumn {Header = title, Binding = new Binding(path),
            Width = new DataGridLength(width, star ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel),
            ElementStyle = wrap});
    }
}
