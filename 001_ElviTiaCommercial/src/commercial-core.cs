/*
 * Creates Razorpay checkout orders for named credit packs and defines the wallet's stored data.
 * Create checks that the key prefix matches the chosen mode, looks up the pack, converts its rupee
 * price to paise and posts a Basic-authenticated order. It then rejects any response that does not
 * echo the expected order before returning a CheckoutOrder. WalletState holds a version number
 * with lists of accounts, jobs and events, and jobs and events point to an account through
 * AccountId.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ElviTia.Commercial;

public sealed record AccountCreated(string Id, string Token);

public sealed class RazorpayTestOrders(HttpClient http, string keyId, string keySecret, bool live = false)
{
    public async Task<CheckoutOrder> Create(string planId, CancellationToken ct = default)
    {
        // Live mode needs a key starting with rzp_live_ and test mode needs rzp_test_, compared
        // ordinally, and the secret must not be blank.
        if (!keyId.StartsWith(live ? "rzp_live_" : "rzp_test_", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(keySecret))
            throw new InvalidOperationException("Razorpay credentials do not match the selected payment mode.");
        // Straight line pricing: one gateway order for exactly one named pack.
        var plan = PlanCatalog.AvailablePlans.SingleOrDefault(p => p.Id == planId)
            ?? throw new ArgumentException("Unknown credit pack.");
        // Price is sent in paise, so 499.00 becomes 49900. Fractional paise are truncated, and
        // checked throws OverflowException if the value exceeds the int range.
        int amount = checked((int)(plan.PriceInr * 100M));
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.razorpay.com/v1/orders")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(keyId + ":" + keySecret))) },
            Content = JsonContent.Create(new
            {
                amount,
                currency = "INR",
                receipt = (live ? "live_" : "test_") + Guid.NewGuid().ToString("N"),
                partial_payment = false,
                notes = new { pack = plan.Id, pricing_version = "2026-10-26-named-packs-v5" }
            })
        };
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Razorpay did not create checkout. Check server credentials and merchant activation.");
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var root = json.RootElement;
        var id = root.GetProperty("id").GetString() ?? "";
        // The order id, amount, currency and status must all match what was sent. GetProperty
        // throws if any of these fields is absent.
        if (!Regex.IsMatch(id, @"^order_[A-Za-z0-9]+$") || root.GetProperty("amount").GetInt32() != amount ||
            root.GetProperty("currency").GetString() != "INR" || root.GetProperty("status").GetString() != "created")
            throw new InvalidDataException("Checkout order does not match the selected pack.");
        return new(id, keyId, plan.Id, amount, "INR", plan.Credits);
    }
}

public sealed class WalletJob
{
    public string AccountId { get; set; } = "";
    public string Id { get; set; } = "";
    public string RequestHash { get; set; } = "";
    public CreditQuote ReservedQuote { get; set; } = default!;
    public MarginPolicy Policy { get; set; } = new();
    /// <summary>
    /// A new job starts as "Reserved", and FinalQuote and FinalCost stay null until set.
    /// </summary>
    public string Status { get; set; } = "Reserved";
    public CreditQuote? FinalQuote { get; set; }
    public OperationCost? FinalCost { get; set; }
    public string ProviderReceipt { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
public sealed record WalletEvent(
    long Sequence,
    DateTimeOffset At,
    string AccountId,
    string Kind,
    string Reference,
    decimal CreditDelta,
    decimal? ProviderCostInr);

/// <summary>
/// The wallet account that WalletJob.AccountId and WalletEvent.AccountId name.
/// </summary>
public sealed class WalletAccount
{
    public string Id { get; set; } = "";
}

public sealed class WalletState
{
    /// <summary>
    /// A newly constructed state starts at version 1, with the three lists below empty.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<WalletAccount> Accounts { get; set; } = [];
    public List<WalletJob> Jobs { get; set; } = [];
    public List<WalletEvent> Events { get; set; } = [];
}
