/*
 * Builds a launch-readiness report for the product as an anonymous object and can save it as JSON.
 * The report combines a SHA-256 hash of the running executable, the assembly version and the plan
 * catalog with a fixed list of per-area launch checks. OwnerApi.Enabled switches the activation
 * fields and the build-mode check between owner-test and customer-routing states. SaveReport
 * writes the report to a fixed file name inside a given directory.
 */
using System.Security.Cryptography;
using ElviTia.Commercial;
namespace ElviTia;
/// <summary>
/// One report row: the area checked, its status label and a free-text explanation.
/// </summary>
public sealed record LaunchCheck(string Area,string State,string Detail);
public static class CommercialLaunch
{
 /// <summary>
 /// The hash is null when the process path is unknown or the file is missing, and it reads the
 /// whole executable into memory. The version keeps three components, for example 1.2.3, and is
 /// null if the assembly has no version.
 /// </summary>
 public static object Report()=>new{executableSha256=Environment.ProcessPath is{}exe&&File.Exists(exe)?Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe))):null,softwareVersion=typeof(CommercialLaunch).Assembly.GetName().Version?.ToString(3),productName="Console3D",customerDistribution=false,customerActivationReady=OwnerApi.Enabled,customerActivationState=OwnerApi.Enabled?"Owner test — direct provider billing":"Customer candidate — server activation pending",paymentProvider="Razorpay",paymentMode="Test only",paymentReadiness="Test implementation; captured-payment end-to-end acceptance pending",members=false,plans=PlanCatalog.Plans,packs="One-time credit packs",testing="Pending confirmation",storage=0.50m,checks=Checks()};
 /// <summary>
 /// Only the first entry depends on OwnerApi.Enabled; every other row is fixed text.
 /// </summary>
 public static List<LaunchCheck>Checks()=>new()
 {
  new("Build mode",OwnerApi.Enabled?"Blocked":"Customer routing",OwnerApi.Enabled?"Owner API-key build must not be distributed to customers.":"Direct API entry is disabled; authenticated backend routing is selected."),
  new("Plans","Configured","INR 999 / 350; INR 2499 / 1000; INR 9999 / 4500 Tax and validity terms are pending."),
  new("Server wallet","Implemented","Firestore account ledger and atomic reservation/settlement exist. Live AI job usage is not integrated."),
  new("Customer account","Acceptance pending","Firebase Google/email sign-in implemented. Verify clean-PC sign-in, refresh, logout and app/website account identity."),
  new("Paid AI gateway","Blocked","Server provider execution and metered credit settlement are not connected. Customer AI requests currently receive 503."),
  new("Final rendering","Separate customer ChatGPT account","Owner confirmed: final renders use the customer's ChatGPT account. No Design Credit charge for browser renders. Availability and limits depend on that account; automatic transfer/download acceptance remains pending."),
  new("Payments","Test only","Account-bound test orders, signature verification and isolated test credit fulfillment implemented. Live orders, webhook acceptance, refunds and reconciliation remain pending."),
  new("Admin reporting","Console 3D update","Customer recharge and usage reporting added; actual profit remains unknown without actual provider costs, fees, tax and refunds."),
  new("Customer package","Blocked","Runtime automation scripts remain in the publish folder. Source-distribution restriction, clean-machine testing, signing and installer review must be resolved before distribution."),
  new("Commercial terms","Pending","Confirm business identity, tax, support, cancellation, credit validity, refund and privacy/retention terms."),
  new("End-to-end acceptance","Pending","Complete login → verified payment → credits → room generation/revision/render → usage settlement → synchronized balances and interruption/retry tests.")
 };
 /// <summary>
 /// Creates the directory if needed and writes launch-readiness.json there through Json.Save,
 /// replacing any earlier report, then returns the full path.
 /// </summary>
 public static string SaveReport(string directory)
 {Directory.CreateDirectory(directory);var path=Path.Combine(directory,"launch-readiness.json");Json.Save(path,Report());return path;}
}
