/*
 * Sorts a queued local edit into a billing category, then keeps per-user work receipts in a
 * project JSON file while reserving, completing or cancelling the matching transaction on a
 * backend over HTTP. Reserve saves the receipt before calling the server, so an interrupted edit
 * can be resumed or settled later by Recover. Every server call goes through a retry wrapper.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
namespace ElviTia;
public static class WorkBilling
{
 /// <summary>
 /// Rules are checked in order and the first match wins, so a kitchen edit with CompleteInterior
 /// returns null even when loft flags are also set; null means the edit is not billed.
 /// </summary>
 public static string Category(PreviewQueuedEdit job)
 {
  var l=job.LocalKitchen;
  if(l!=null)
  {
   if(l.CompleteInterior)return null;
   if(l.ConvertToLoft)return l.ChangeLoftDepthOnConvert?"loft-edit":null;
   if(l.Ceiling!=null||l.Addition=="Sink side partition"||l.Addition=="Chimney cover")return null;
   if(l.LoftDepthOnly||l.LoftHeightOnly)return"loft-edit";
   // Only the resize branch below reads this value.
   bool targetsLoft=job.Before.Where(o=>job.TargetIds.Contains(o.Id)).Any(o=>KitchenContext.Category(o)=="Loft");
   if(l.DrawingDraft.Length>0)return null;
   if(l.BoundaryResize||l.Resize||l.BoundaryBatch.Length>0)return targetsLoft?"loft-edit":null;
   if(l.MarkedStorage!=null)return l.MarkedStorage.Design=="Loft"?"loft-edit":"upper-design";
   if(l.Addition=="Window loft")return"loft-edit";
   if(l.HandlesOnly||l.SetBaseHandles||l.FillKitchenGap)return"base-design";
   var f=job.Before.FirstOrDefault(o=>o.Id==l.FrontId);
   // A missing front falls back to base-design; a Loft front gives loft-edit and an Upper cabinet
   // front gives upper-design.
   return f==null?"base-design":KitchenContext.Category(f)=="Loft"?"loft-edit":KitchenContext.Category(f)=="Upper cabinet"?"upper-design":"base-design";
  }
  // Any Loft object in Before qualifies, not only the transformed one; scales within 1e-6 of 1
  // count as unchanged.
  var o2=job.ObjectTransform;if(o2!=null&&!o2.TextureOnly&&Math.Abs(o2.Scale-1)>1e-6&&job.Before.Any(o=>KitchenContext.Category(o)=="Loft"))return"loft-edit";
  // Billed only when a moved object's Id matches a Loft object and its Size sequence differs from
  // that object's.
  if(job.MovedObjects.Any(m=>job.Before.Any(o=>o.Id==m.Id&&KitchenContext.Category(o)=="Loft"&&!m.Size.SequenceEqual(o.Size))))return"loft-edit";
  // A pelmet takes precedence over the blind style check.
  if(job.WindowCovering is {} c)return c.Pelmet!=null?"pelmet-ac":WindowCoveringLibrary.Blinds.Contains(c.Style)?"blinds":null;
  if(job.LibraryAddition is {} library&&BuiltInWallLibrary.Items().Any(i=>i.Id==library.ItemId&&i.Category is "Painting" or "Photo frames"))return"wall-art";
  return null;
 }
 /// <summary>
 /// Hashing the entry Id gives the same uppercase hex Id on every call, so a retry or resume reuses
 /// one server transaction.
 /// </summary>
 public static string Id(PreviewQueuedEdit job)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("work:"+job.Entry.Id)));
 static string PathFor(Project p)=>p.Resolve("Usage/work-receipts.json");
 public static List<WorkReceipt> Read(Project p)=>File.Exists(PathFor(p))?Json.Read<List<WorkReceipt>>(PathFor(p)):[];
 /// <summary>
 /// Replaces any receipt with the same Id and UserId, then rewrites the whole file.
 /// </summary>
 static void Save(Project p,WorkReceipt r){var list=Read(p);list.RemoveAll(x=>x.Id==r.Id&&x.UserId==r.UserId);list.Add(r);Json.Save(PathFor(p),list);}
 public static async Task<long> RetrySameTransaction(Func<Task<long>>operation,Func<Task>wait=null)
 {
  // Attempts 0 and 1 wait and retry; attempt 2 throws, so the operation runs at most three times.
  // Other exception types propagate at once.
  for(int attempt=0;;attempt++)
  {
   try{return await operation();}catch(Exception e)when(e is OperationCanceledException or HttpRequestException)
   {
    if(attempt>=2)throw new IOException("Local edit billing could not be confirmed after 3 connection attempts. This is not an AI-generation request. Use Resume local edit to retry the saved transaction; do not submit a new design. Any previously confirmed charge will not be repeated.",e);
    await(wait?.Invoke()??Task.Delay(2000));
   }
  }
 }
 static readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(25)};
 static Task<long>Call(WorkReceipt r,string action)=>RetrySameTransaction(()=>CallOnce(r,action));
 static async Task<long>CallOnce(WorkReceipt r,string action)
 {
  string token=await CustomerAccount.Token(false);
  // Checked after the token call, so a different signed-in user stops here before any request is
  // sent.
  if(CustomerAccount.UserId!=r.UserId)throw new IOException("Sign in with the account that started this change to sync coins.");
  using var req=new HttpRequestMessage(HttpMethod.Post,new Uri(CustomerAccount.Configuration.Backend(),"v1/work/"+r.Id+"/"+action));
  req.Headers.Authorization=new("Bearer",token);req.Content=JsonContent.Create(new{r.Kind,r.ProjectName});
  using var res=await http.SendAsync(req);var text=await res.Content.ReadAsStringAsync();
  // Uses the server's "error" string when the body is JSON with that property; otherwise the
  // generic message is kept.
  if(!res.IsSuccessStatusCode){string message="Coin sync could not be confirmed. Retry the same transaction after the service is available.";try{using var d=JsonDocument.Parse(text);if(d.RootElement.TryGetProperty("error",out var e))message=e.GetString()??message;}catch(JsonException){}throw new IOException(message);}
  using var doc=JsonDocument.Parse(text);
  return doc.RootElement.GetProperty("chargedCredits").GetInt64();
 }
 /// <summary>
 /// An empty Run never counts as delivered.
 /// </summary>
 public static bool Delivered(Project p,WorkReceipt r)=>r.Run.Length>0&&(p.CurrentRun==r.Run||p.History.Any(h=>h.Run==r.Run));
 public static async Task<WorkReceipt>Reserve(Project p,string id,string kind,string run)
 {
  // Token retrieval runs with the same retries before any receipt is read or written.
  await RetrySameTransaction(async()=>{await CustomerAccount.Token(false);return 0L;});
  string uid=CustomerAccount.UserId??throw new IOException("Sign in before making this change.");
  if(Read(p).Any(x=>x.Id==id&&x.UserId!=uid))throw new IOException("Sign in with the original account to resume this local edit.");
  WorkReceipt r=Read(p).FirstOrDefault(x=>x.Id==id&&x.UserId==uid)??new(){Id=id,UserId=uid,Kind=kind,ProjectName=p.Name};
  if(r.Kind!=kind)throw new IOException("Transaction category changed. Reopen the design.");
  // The receipt is saved before the reserve call, so a failed call still leaves a resumable
  // receipt; Cancelled is cleared for reuse.
  r.Run=run;r.Cancelled=false;Save(p,r);await Call(r,"reserve");return r;
 }
 /// <summary>
 /// A non-null ChargedCoins marks completion, so repeated calls do not charge again.
 /// </summary>
 public static async Task Complete(Project p,WorkReceipt r){if(r.ChargedCoins!=null)return;r.ChargedCoins=await Call(r,"complete");Save(p,r);}
 /// <summary>
 /// Delivered work is never cancelled.
 /// </summary>
 public static async Task Cancel(Project p,WorkReceipt r){if(Delivered(p,r))return;await Call(r,"cancel");r.Cancelled=true;Save(p,r);}
 public static async Task Recover(Project p)
 {
  // Settles only the current user's unresolved receipts: completes delivered runs, cancels the
  // rest.
  foreach(var r in Read(p).Where(r=>r.UserId==CustomerAccount.UserId&&r.ChargedCoins==null&&!r.Cancelled)){if(Delivered(p,r))await Complete(p,r);else await Cancel(p,r);}
 }
 /// <summary>
 /// Returns false when no receipt exists or its run was not delivered.
 /// </summary>
 public static async Task<bool>ResumeDelivered(Project p,string id){var r=Read(p).FirstOrDefault(x=>x.Id==id&&x.UserId==CustomerAccount.UserId);if(r==null||!Delivered(p,r))return false;await Complete(p,r);return true;}
}
/// <summary>
/// Forwards each gateway operation to WorkBilling.
/// </summary>
public sealed class ServerWorkBillingGateway:IWorkBillingGateway
{
 public Task<WorkReceipt>Reserve(Project p,string id,string kind,string run)=>WorkBilling.Reserve(p,id,kind,run);
 public Task Complete(Project p,WorkReceipt receipt)=>WorkBilling.Complete(p,receipt);
 public Task Cancel(Project p,WorkReceipt receipt)=>WorkBilling.Cancel(p,receipt);
}
