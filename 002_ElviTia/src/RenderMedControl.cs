/*
 * Routes AI requests through the customer backend as resumable, billed jobs, and gates paid work
 * on a live, verified account with enough credits. CustomerGatewayHandler maps each request body
 * to a stable idempotency id saved in a pending file. It quotes the coin reserve before the first
 * submission, then submits or polls the job until a final status, deleting the pending file except
 * on 401 or 403. CustomerWorkAccess reads the balance only when the signed-in user stays the same
 * across the call, and Ensure adds the sign-in, shortfall and credit-pack dialogs.
 */
namespace ElviTia;

public sealed class CustomerGatewayHandler:System.Net.Http.HttpClientHandler
{
static readonly object PendingLock=new();
public CustomerGatewayHandler(){AllowAutoRedirect=false;}
protected override async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request,System.Threading.CancellationToken cancellationToken)
{
var operation=request.RequestUri?.AbsolutePath.TrimStart('/')??"";
// Only the responses operation, with or without a v1/ prefix, passes; every other path throws
// before any network call.
if(operation.StartsWith("v1/",System.StringComparison.Ordinal))operation=operation[3..];
if(operation!="responses")throw new System.InvalidOperationException("Use ChatGPT Render for images. Rendering is separate from Design Credits.");
await CustomerAccount.Token(false);
var uid=CustomerAccount.UserId??throw new System.InvalidOperationException("Sign in to continue.");
var backend=CustomerAccount.Configuration.Backend();
var bytes=await request.Content!.ReadAsByteArrayAsync(cancellationToken);
// The key hashes backend, user and a hash of the body, so the same request from the same account
// on the same backend maps to the same pending file and resumes instead of starting a new job.
var key=System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(backend.AbsoluteUri+"|"+uid+"|"+System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)))));
var folder=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"Console3D","PendingAI");
var file=System.IO.Path.Combine(folder,key+".txt");
// The static lock makes the exists-check and the read or creation of the pending id atomic across
// handler instances in this process.
bool existing;string id;lock(PendingLock){System.IO.Directory.CreateDirectory(folder);existing=System.IO.File.Exists(file);PendingAiRecovery.RequireExisting(existing);
id=existing?System.IO.File.ReadAllText(file).Trim():System.Guid.NewGuid().ToString("N");
if(!existing)System.IO.File.WriteAllText(file,id);}
// A found pending file means the job may already exist, so the loop starts by polling it by id
// rather than submitting.
var poll=existing;bool quoted=false;
while(true)
{
cancellationToken.ThrowIfCancellationRequested();
// Each round stops if the signed-in user differs from the one the id was made for.
if(CustomerAccount.UserId!=uid)throw new System.InvalidOperationException("The account changed. Sign in to the original account to resume this request.");
// A fresh message is built each round because an HttpRequestMessage cannot be sent twice; polls go
// to the job by id, first submissions to responses.
using var call=new System.Net.Http.HttpRequestMessage(PendingAiRecovery.Method(poll),new System.Uri(backend,poll?"v1/ai/jobs/"+id:"v1/ai/responses"));
call.Headers.Authorization=new("Bearer",await CustomerAccount.Token(false));
if(!poll)
{
// Nothing was submitted under this id yet, so a refused check drops it; a retry then quotes again.
try{
var billing=await CustomerAccount.Billing();
if(CustomerAccount.UserId!=uid||billing.Mode!="live"||!billing.EmailVerified)throw new System.InvalidOperationException("Sign in with a verified account before starting AI work.");
if(!quoted)
{
using(var quote=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,new System.Uri(backend,"v1/ai/quote"))){quote.Headers.Authorization=new("Bearer",await CustomerAccount.Token(false));
quote.Content=new System.Net.Http.ByteArrayContent(bytes);quote.Content.Headers.ContentType=new("application/json");
using var qr=await base.SendAsync(quote,cancellationToken);
if(!qr.IsSuccessStatusCode)throw new System.IO.IOException("Could not verify the required coin reserve. No new API generation started. Please retry after the service is updated or available.");
var notice=ReserveCoinsNotice.Parse(await qr.Content.ReadAsStringAsync(cancellationToken),id,uid);
if(CustomerAccount.UserId!=uid)throw new System.IO.IOException("Account changed before reserve check.");
await ReserveCoinsScope.Notify(notice);
// A positive shortfall stops before submission; the catch below deletes the pending file, so the
// next try gets a new id and a new quote.
if(notice.Shortfall>0)throw new System.IO.IOException(notice.Message);
quoted=true;}}
call.Headers.Add("Idempotency-Key",id);
// The optional work context is Base64-encoded so any text fits in a header value.
if(request.Options.TryGetValue(new System.Net.Http.HttpRequestOptionsKey<string>("Console3DWork"),out string context))call.Headers.Add("X-Console3D-Context",System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(context)));
call.Content=new System.Net.Http.ByteArrayContent(bytes);call.Content.Headers.ContentType=new("application/json");
}catch{lock(PendingLock)System.IO.File.Delete(file);throw;}
}
System.Net.Http.HttpResponseMessage response;
// A transport failure may still have delivered the submission, so the next round polls by id after
// 3 seconds instead of resubmitting.
try{response=await base.SendAsync(call,cancellationToken);}
catch(System.Net.Http.HttpRequestException) when(!cancellationToken.IsCancellationRequested)
{poll=true;await System.Threading.Tasks.Task.Delay(3000,cancellationToken);continue;}
if(response.StatusCode==System.Net.HttpStatusCode.PaymentRequired)
{
var payment=await response.Content.ReadAsStringAsync(cancellationToken);
// A 402 body is forwarded as a reserve notice when it parses; otherwise it is ignored, and the
// response still returns below.
try{await ReserveCoinsScope.Notify(ReserveCoinsNotice.Parse(payment,id,uid));}
catch(System.Text.Json.JsonException){}
catch(System.InvalidOperationException){}
}
if(response.StatusCode==System.Net.HttpStatusCode.NotFound&&poll){response.Dispose();throw PendingAiRecovery.MissingJob();}
if(response.StatusCode==System.Net.HttpStatusCode.Accepted)
{
response.Dispose();poll=true;await System.Threading.Tasks.Task.Delay(3000,cancellationToken);continue;
}
// Rate limits and gateway timeouts are retried by polling after 5 seconds, unless the body reports
// ai_result_expired, which is returned as final.
if((response.StatusCode is System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout)&&!(await response.Content.ReadAsStringAsync(cancellationToken)).Contains("ai_result_expired",System.StringComparison.Ordinal)){response.Dispose();poll=true;await System.Threading.Tasks.Task.Delay(5000,cancellationToken);continue;}
// 401 and 403 keep the pending file, so after signing in again the same id is resumed; any other
// final status clears it.
if(response.StatusCode is not System.Net.HttpStatusCode.Unauthorized and not System.Net.HttpStatusCode.Forbidden)lock(PendingLock)if(System.IO.File.Exists(file))System.IO.File.Delete(file);
return response;
}
}
}

public static class CustomerWorkAccess
{
/// <summary>
/// Guards Ensure against overlapping checks; a second call while one runs returns false at once.
/// </summary>
static bool checking;
public static bool HasCredits(CustomerAccount.BillingState state,decimal minimum)=>state.Mode=="live"&&state.EmailVerified&&state.HasPurchase&&state.AvailableCredits>=minimum;
public static async System.Threading.Tasks.Task<CustomerAccount.BillingState> ReadVerifiedBalance(System.Func<System.Threading.Tasks.Task> load,System.Func<string> userId,System.Action signIn,System.Func<System.Threading.Tasks.Task<CustomerAccount.BillingState>> billing)
{
await load();
if(userId()==null){signIn();if(userId()==null)return null;}
var uid=userId();var state=await billing();
// A balance is returned only if the same user is signed in before and after the billing call.
return uid!=null&&userId()==uid?state:null;
}
/// <summary>
/// Throws CustomerWorkAccessException unless the backend confirms a live, verified account with at
/// least minimum available credits. Nothing is shown; callers report the message.
/// </summary>
public static async System.Threading.Tasks.Task RequireAsync(decimal minimum,string action)
{
CustomerAccount.BillingState b;
try{b=await CustomerAccount.Billing();}
catch(System.Exception e){throw new CustomerWorkAccessException($"Sign in and confirm your available credits before {action}.",e);}
if(!HasCredits(b,minimum))throw new CustomerWorkAccessException(b.Mode!="live"?"Live credits are required to start work. Test credits cannot be used.":$"Your account needs available coins before {action}. Recharge your account to continue.");
}
/// <summary>
/// Called once paid queued work has returned: the session must still confirm credits for the same
/// account, or the queue stops with CustomerWorkAccessException. The run and entry become the user's
/// local work stamp, so a retried commit of the same work changes nothing.
/// </summary>
public static async System.Threading.Tasks.Task CommitChargeAsync(CustomerWorkSession session,string? run,string entryId)
{
// The user is captured before EnforceAsync, so a switch during the check fails the commit instead
// of stamping another account.
var uid=CustomerAccount.UserId;
try{await session.EnforceAsync();}
catch(System.Exception e){throw new CustomerWorkAccessException("Available credits could not be confirmed after this edit.",e);}
if(!session.HasAccess||uid==null||CustomerAccount.UserId!=uid)throw new CustomerWorkAccessException("Available credits are not confirmed for this account.");
// The stamp key is run|entryId; a null run yields |entryId.
LocalBalance.Spend(uid,run+"|"+entryId);
}
public static async System.Threading.Tasks.Task<bool> Ensure(System.Windows.Window owner,decimal minimum=1)
{
if(owner is WorkspaceDocumentWindow document)owner=document.DialogOwner;
if(checking)return false;
checking=true;
try
{var b=await ReadVerifiedBalance(CustomerAccount.LoadProfile,()=>CustomerAccount.UserId,()=>new CustomerAccountWindow{Owner=owner}.ShowDialog(),CustomerAccount.Billing);if(b==null)return false;
// A minimum of 0 needs only a live, verified account, with no purchase or balance check.
if(minimum==0&&b.Mode=="live"&&b.EmailVerified)return true;
// 50 marks a render request: a positive RenderCredits price replaces it, e.g. RenderCredits 30
// makes the minimum 30, else 50 stays.
var renderCost=minimum==50;
if(renderCost)minimum=b.RenderCredits>0?b.RenderCredits:50;
if(HasCredits(b,minimum))return true;
var message=b.Mode!="live"?"Live credits are required to start work. Test credits cannot be used.":renderCost?$"At least {minimum:0} coins are required to generate a render. Recharge your account to continue.":"Your account needs available coins before work can start. Recharge your account to continue.";
// Whether or not the packs window opens, this returns false, so the work does not start in this
// call.
if(ThemedMessageBox.Show(owner,message+"\n\nOpen credit packs?","Credits required",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Information)==System.Windows.MessageBoxResult.Yes)new RazorpayPaymentWindow(null,null,null){Owner=owner}.ShowDialog();return false;
}
catch(System.Exception){ThemedMessageBox.Show(owner,"Unable to verify your account and credit balance. Check your connection and sign in again if needed, then retry. No work has started.","Account verification required",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);return false;}
finally{checking=false;}
}
}
