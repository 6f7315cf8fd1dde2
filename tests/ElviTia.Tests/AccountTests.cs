/*
 * Checks that BalanceText shows 12.75 live credits as 12, labels test-mode credits as unspendable,
 * and asks an unverified account to verify its email.
 */
namespace ElviTia.Tests;

public class AccountTests
{
    [Fact]
    public void BalanceTextShowsWholeCreditsModeAndVerification()
    {
        var live = CustomerAccount.BalanceText(new("live", true, true, 12.75m, true));
        Assert.EndsWith("\n12 Design Credits available", live);
        var test = CustomerAccount.BalanceText(new("test", true, false, 300m, false));
        Assert.Contains("300 TEST credits (not spendable on live services)", test);
        Assert.EndsWith("\nVerify your email before purchasing.", test);
    }
}
