namespace ElviTia;

/// <summary>
/// The local record of one billed work transaction (WorkBilling keeps them in
/// Usage/work-receipts.json). ChargedCoins stays null until the backend confirms the charge.
/// </summary>
public sealed class WorkReceipt
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string Run { get; set; } = "";
    public long? ChargedCoins { get; set; }
    public bool Cancelled { get; set; }
}
