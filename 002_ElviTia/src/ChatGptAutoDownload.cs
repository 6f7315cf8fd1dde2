/*
 * Watches the conversation shown in an embedded WebView2 page and saves each newly generated image
 * into the project. A timer polls every two seconds and injects the `Scan` script to list large,
 * loaded images in assistant messages below the latest user message. An image is acted on only
 * after two ready polls in a row. It first tries to fetch the bytes in the page and write them
 * directly, and falls back to clicking the image's Download control or opening a viewer or share
 * sheet to reach one. Browser downloads started this way are passed to `Track`, which records
 * them. `pending`, `viewerKey`, `inFlight` and `batchGeneration` keep one action running at a time
 * and drop results from an older batch or page.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
namespace ElviTia;
/// <summary>
/// Runs entirely from timer ticks and WebView callbacks; after `Dispose` the awaits already in
/// progress still finish but check `disposed` before reporting or raising events.
/// </summary>
public sealed class ChatGptAutoDownload : IDisposable
{
    /// <summary>
    /// Raised with the absolute saved path and the canonical page, only when the save still belongs
    /// to the armed batch on the same page it started on.
    /// </summary>
    public event Action<string, string>? Saved;
    /// <summary>
    /// Carries a user-facing message; raised only while a batch is armed.
    /// </summary>
    public event Action<string>? BatchFailed;
    /// <summary>
    /// While `batchArmed` is set, the first scan of a page does not mark existing renders as
    /// ignored, and `Track` accepts image downloads that were not started here. `retryLatest`
    /// narrows scanning to the last row `results` returns.
    /// </summary>
    bool batchArmed, retryLatest;
    /// <summary>
    /// Incremented by `ArmBatch` and `DisarmBatch`; saves capture it at the start and compare it
    /// later, so a save begun under one batch cannot raise `Saved` for the next.
    /// </summary>
    int batchGeneration;
    /// <summary>
    /// Refuses to start while a click is awaiting its download, a save is in flight, or a viewer
    /// walk is active. Otherwise it clears the sets that would skip the render, so the next scan
    /// can act on the latest image again.
    /// </summary>
    public void RetryCurrent()
    {
        if (pending.Length > 0 || inFlight.Count > 0 || viewerKey.Length > 0)
        {
            report("An image download is already in progress.");
            return;
        }
        retryLatest = true;
        // With `retryLatest` set, the baseline pass that follows ignores nothing, so an
        // already-finished render becomes eligible.
        baseline = false;
        ignored.Clear();
        stable.Clear();
        directTried.Clear();
        report("Checking the latest existing render for download. No prompt will be sent.");
    }
    /// <summary>
    /// Resetting `document` to empty makes the next `Poll` treat the page as newly entered, and
    /// clearing `pending` abandons any click still waiting for its download.
    /// </summary>
    public void ArmBatch()
    {
        retryLatest = false;
        batchGeneration++;
        batchArmed = true;
        document = "";
        pending = "";
        stable.Clear();
        directTried.Clear();
        baseline = false;
    }
    public void DisarmBatch() { batchArmed = false; batchGeneration++; }
    /// <summary>
    /// A `DispatcherTimer` ticks on the UI thread, so all fields are touched from that thread;
    /// `busy` is what stops a slow tick from overlapping the next one across its awaits.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// When set, work happens only on `about:blank` and the credit sync is skipped.
    /// </summary>
    readonly bool offlineTest;
    readonly CoreWebView2 core; readonly Project project; readonly Action<string> report;
    /// <summary>
    /// Failure count per key. Nothing in this class resets it, so counts accumulate for the
    /// object's lifetime.
    /// </summary>
    readonly Dictionary<string, int> downloadRetries = [];
    /// <summary>
    /// Keys that have had their one direct byte fetch. `Add` returning false skips the fetch on
    /// later polls until `RetryDownload` removes the key.
    /// </summary>
    readonly HashSet<string> directTried = [];
    /// <summary>
    /// Keys currently being written by `SavePageImage` or tracked by `Track`; scanning skips them
    /// and a second `Track` for the same key throws.
    /// </summary>
    readonly HashSet<string> inFlight = [];
    /// <summary>
    /// Non-empty while the viewer or share walk for that key is running. While it is set, `Poll`
    /// does nothing but drive that walk.
    /// </summary>
    string viewerKey = "";
    DateTime viewerAt;
    /// <summary>
    /// `shareOpened` records that the share sheet was already clicked, so later ticks pass
    /// `allowShare` false and only look for Download. `baseline` is false until the first scan
    /// after a page change has been taken.
    /// </summary>
    bool shareOpened, baseline, disposed, busy;
    string viewerImageId = "";
    /// <summary>
    /// `ignored` holds keys never to act on, either renders present before watching began or ones
    /// that failed too often. `notified` makes the "Render detected" message appear once per key.
    /// </summary>
    readonly HashSet<string> ignored = [], notified = [];
    /// <summary>
    /// Maps key to the project-relative file path. A key is skipped only while that file still
    /// exists, so deleting the file makes the render eligible again.
    /// </summary>
    readonly Dictionary<string, string> saved;
    /// <summary>
    /// Counts consecutive polls in which a key was ready; a not-ready poll removes it.
    /// </summary>
    readonly Dictionary<string, int> stable = [];
    /// <summary>
    /// `document` is the canonical page seen by the previous poll. `pending` is the key whose
    /// Download click was sent and which `Track` is expected to claim.
    /// </summary>
    string document = "", pending = "";
    DateTime lastDiagnostic, lastBillingCheck, pendingAt;
    string Index => project.Resolve("Renders/ChatGPT/auto-downloads.json");
    public ChatGptAutoDownload(CoreWebView2 core, Project project, Action<string> report, bool offlineTest = false)
    {
        this.offlineTest = offlineTest;
        this.core = core; this.project = project; this.report = report;
        // Index loads once here; afterwards the in-memory dictionary is the source and is
        // rewritten whole on each save.
        saved = File.Exists(Index) ? Json.Read<Dictionary<string, string>>(Index) : [];
        // Polling starts immediately; ticks return early until the WebView shows an allowed page.
        timer.Tick += async (_, _) => await Poll(); timer.Start();
    }
    public void Dispose() { disposed = true; timer.Stop(); }
    /// <summary>
    /// Hashes page and id together into 64 uppercase hex characters, so the same image URL on two
    /// conversations gives two keys. The key is also the saved file name.
    /// </summary>
    static string Key(string page, string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(page + "|" + id)));
    bool Allowed() => offlineTest ? core.Source == "about:blank" : ChatGptComposer.Allowed(core.Source);
    bool billingBusy;
    /// <summary>
    /// Runs unawaited from `Poll`. `lastBillingCheck` is stamped at the start, so the next sync
    /// begins at least 15 seconds after this one began, and `billingBusy` prevents two running at
    /// once.
    /// </summary>
    async Task SyncCredits()
    {
        billingBusy = true; lastBillingCheck = DateTime.UtcNow;
        try { await RenderSubmissionBilling.RecoverVisible(project, core); }
        catch (Exception ex) { if (!disposed) report("Render credit sync pending: " + ex.Message); }
        finally { billingBusy = false; }
    }
    /// <summary>
    /// Each tick goes through the phases in order and stops at the first that applies: credit sync,
    /// page-change reset, waiting on a pending click, driving a viewer walk, then scanning. At most
    /// one click is sent per tick.
    /// </summary>
    async Task Poll()
    {
        // `busy` is set only after these checks, so an early return never leaves it stuck.
        if (busy || disposed || !Allowed()) return;
        busy = true;
        try
        {
            if (!offlineTest && !billingBusy && DateTime.UtcNow - lastBillingCheck > TimeSpan.FromSeconds(15))
                _ = SyncCredits();
            string page = RenderBatchNavigation.Canonical(core.Source);
            // Changing page drops per-page state. `retryLatest` survives only the first page seen,
            // since a retry belongs to the page it was requested on.
            if (document != page) { if (document.Length > 0) retryLatest = false; document = page; baseline = false; stable.Clear(); viewerKey = ""; }
            // A sent Download click blocks all scanning until `Track` clears `pending`. Example:
            // click at t=0 and no download seen; the first tick after t=15 s treats it as a
            // failure and calls `RetryDownload`.
            if (pending.Length > 0)
            {
                if (DateTime.UtcNow - pendingAt > TimeSpan.FromSeconds(15))
                {
                    string stalePending = pending;
                    pending = "";
                    viewerKey = "";
                    RetryDownload(stalePending);
                }
                return;
            }
            // `allowShare` stays true until the share sheet has been opened once. `viewerImageId`
            // lets the script find the share button beside the image in the chat when no viewer
            // surface is open.
            if (viewerKey.Length > 0)
            {
                string action = await core.ExecuteScriptAsync("(()=>{" + Scan + ViewerScan + "return viewerAction(" +
                    (shareOpened ? "false" : "true") + "," + JsonSerializer.Serialize(viewerImageId) + ");})()");
                // The script returns JSON text `null` when there is no single usable control yet,
                // so the walk waits for a later tick.
                if (action != "null")
                {
                    using JsonDocument doc = JsonDocument.Parse(action);
                    // A share click refreshes `viewerAt`, giving the Download button in the sheet
                    // another 20 seconds. A download click moves the key into `pending`, and that
                    // phase runs first on later ticks.
                    bool sharing = doc.RootElement.GetProperty("kind").GetString() == "share";
                    if (sharing) { shareOpened = true; viewerAt = DateTime.UtcNow; }
                    else { pending = viewerKey; pendingAt = DateTime.UtcNow; }
                    // If the click cannot be placed, both states are dropped; `stable` still holds
                    // the count, so a later scan can reopen the viewer.
                    if (!await ClickPoint(action))
                    {
                        pending = ""; viewerKey = ""; return;
                    }
                    report(sharing ? "Opening image sharing options to access Download..." : "Downloading the original render...");
                }
                else if (DateTime.UtcNow - viewerAt > TimeSpan.FromSeconds(20))
                {
                    string expiredViewer = viewerKey;
                    viewerKey = "";
                    RetryDownload(expiredViewer);
                }
                return;
            }
            // Diagnostics run at most every 15 seconds, and only while a batch or retry is active.
            if ((batchArmed || retryLatest) && DateTime.UtcNow - lastDiagnostic > TimeSpan.FromSeconds(15))
                await Diagnose();
            string scan = await core.ExecuteScriptAsync("(()=>{" + Scan + "return results();})()");
            // Checked again after the script await, because navigation or disposal may happen
            // while it runs; results from another page would produce keys for the wrong
            // conversation.
            if (disposed || !Allowed() || RenderBatchNavigation.Canonical(core.Source) != page) return;
            using JsonDocument scanDoc = JsonDocument.Parse(scan);
            // Anything other than an array, such as a script error result, skips the tick.
            if (scanDoc.RootElement.ValueKind != JsonValueKind.Array) return;
            JsonElement[] rows = [.. scanDoc.RootElement.EnumerateArray()];
            if (retryLatest) rows = rows.TakeLast(1).ToArray();
            // The first scan on a page only takes a baseline. Unless a batch or retry is active,
            // every image already ready is ignored, so old renders in a reopened chat are not
            // downloaded. Nothing is acted on in that tick.
            if (!baseline)
            {
                if (!batchArmed && !retryLatest) foreach (JsonElement row in rows.Where(e => e.GetProperty("ready").GetBoolean())) ignored.Add(Key(page, row.GetProperty("id").GetString()!));
                baseline = true; return;
            }
            foreach (JsonElement entry in rows)
            {
                string id = entry.GetProperty("id").GetString()!, key = Key(page, id);
                // Skipped: saves in progress, ignored keys, and keys whose recorded file still
                // exists.
                if (inFlight.Contains(key) || ignored.Contains(key) || (saved.TryGetValue(key, out string? savedPath) &&
                    File.Exists(project.Resolve(savedPath)))) continue;
                if (!entry.GetProperty("ready").GetBoolean()) { stable.Remove(key); continue; }
                // Example: ready on tick 1 gives count 1 and is skipped; ready again on tick 2
                // gives 2 and proceeds, so an image must stay ready about two seconds.
                stable[key] = stable.GetValueOrDefault(key) + 1;
                if (stable[key] < 2) continue;
                // The direct fetch is tried once per key. A true result ends this tick's scan,
                // whether the image was saved, the save was abandoned as stale, or a save was
                // already running.
                if (directTried.Add(key) && await SavePageImage(page, id, key)) break;
                // No Download control sits next to the image, so each tick moves the mouse over it
                // to reveal its hover controls. From the fourth ready poll on it also tries
                // opening the image.
                if (!entry.GetProperty("download").GetBoolean())
                {
                    // The center is clamped to one pixel inside the viewport so the synthetic move
                    // always lands on the page.
                    string point = await core.ExecuteScriptAsync("(()=>{" + Scan + "const r=results(true).find(r=>r.id===" +
                        JsonSerializer.Serialize(id) + ");if(!r?.image)return null;r.image.scrollIntoView({block:'nearest'});const b=r.image.getBoundingClientRect();return {x:Math.max(1,Math.min(innerWidth-2,b.left+b.width/2)),y:Math.max(1,Math.min(innerHeight-2,b.top+b.height/2))};})()");
                    using (JsonDocument p = JsonDocument.Parse(point))
                    {
                        if (p.RootElement.ValueKind == JsonValueKind.Object)
                            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                                JsonSerializer.Serialize(new { type = "mouseMoved", x = p.RootElement.GetProperty("x").GetDouble(), y = p.RootElement.GetProperty("y").GetDouble() }));
                        // A count of at least four means two ticks of hovering have already failed
                        // to expose a Download control.
                        if (stable[key] >= 4)
                        {
                            // Show controls for the exact generated image first; only then click its
                            // coordinate-specific Download control in the exposed action group.
                            string imagePoint = await core.ExecuteScriptAsync("(()=>{" + Scan + "if([...document.querySelectorAll('[role=dialog],dialog[open]')].some(visible))return null;const r=results(true).find(r=>r.id===" +
                                JsonSerializer.Serialize(id) + ");if(!r?.image)return null;return point(r.image);})()");
                            if (imagePoint != "null")
                            {
                                // Viewer state is set before the click so the next tick drives the
                                // walk; it is cleared again if the click could not be placed.
                                viewerKey = key;
                                viewerImageId = id;
                                shareOpened = false;
                                viewerAt = DateTime.UtcNow;
                                if (await ClickPoint(imagePoint))
                                {
                                    report("Opening the generated image to find its Download button...");
                                    continue;
                                }
                                viewerKey = "";
                            }
                        }
                        else if (notified.Add(key)) report("Render detected. Revealing its Download control...");
                    }
                    continue;
                }
                // `pending` is set before clicking because the browser may start the download, and
                // call `Track`, before the click call returns.
                pending = key; pendingAt = DateTime.UtcNow;
                // The script clicks only if the row is still ready and still has its button,
                // returning the button center or null.
                string clickScript = "(()=>{" + Scan + "const r=results(true).find(r=>r.id===" +
                JsonSerializer.Serialize(id) + ");return r?.ready&&r.button?point(r.button):null;})()";
                string clickRaw = await core.ExecuteScriptAsync(clickScript);
                // A false result means the button was gone or covered. Clearing `stable` makes the
                // render wait for two ready polls again before another attempt.
                if (!await ClickPoint(clickRaw)) { pending = ""; stable.Remove(key); report("Render changed before download; checking its Download control again."); return; }
                report("Generated render ready. Starting automatic download…"); return;
                // One render, one action: ignore any other image actions on older visible
                // messages until this render's walk has resolved or failed.
            }
        }
        catch (Exception ex) { if (!disposed) report("Automatic render download paused: " + ex.Message); }
        finally { busy = false; }
    }
    /// <summary>
    /// The first two failures per key put the direct fetch back in play by removing the key from
    /// `directTried`. The third ignores the key. Example: failures 1 and 2 retry; failure 3 stops
    /// retries and, if armed, raises `BatchFailed`.
    /// </summary>
    void RetryDownload(string key)
    {
        int attempts = downloadRetries.GetValueOrDefault(key) + 1;
        downloadRetries[key] = attempts;
        if (attempts <= 2) { directTried.Remove(key); report("Retrying image download automatically…"); return; }
        ignored.Add(key);
        report("Image is ready, but download could not finish. Your render is kept in this chat.");
        if (batchArmed) BatchFailed?.Invoke("Image download could not finish. The existing render is kept in this chat.");
    }
    /// <summary>
    /// Shared prelude of every injected script. `results` returns one row per visible loaded image
    /// at least 256×160 in assistant messages that follow the latest user message. The row id is
    /// the message id plus the image URL with token, signature and expiry parameters removed, so a
    /// re-signed URL keeps the same id. `ready` is false while a stop button or busy indicator
    /// shows. `download` is true when some ancestor holds exactly one large image and exactly one
    /// Download control.
    /// </summary>
    public const string Scan = """
function headingTurns(role){
 const wanted=role==='user'?/^You said:?$/i:/^ChatGPT said:?$/i;
 const headings=[...document.querySelectorAll('h1,h2,h3,h4,h5,h6,[role="heading"]')];
 const roots=[];
 for(const heading of headings.filter(h=>wanted.test(h.textContent.trim()))){
  for(let e=heading.parentElement;e&&e!==document.body&&e!==document.documentElement;e=e.parentElement){
   const contained=headings.filter(h=>e.contains(h)&&/^(You|ChatGPT) said:?$/i.test(h.textContent.trim()));
   if(contained.length!==1)break;
   // Stop at the first actual message body, never its conversation/composer ancestor.
   const content=(e.textContent||'').replace(heading.textContent,'').trim();
   if(e.querySelector('img')||content.length>0){roots.push(e);break;}
  }
 }
 return roots;
}
""" + """
const visible=e=>!!e&&e.getClientRects().length>0;
function point(e){e.scrollIntoView({block:'nearest',inline:'nearest'});const b=e.getBoundingClientRect();const x=b.left+b.width/2,y=b.top+b.height/2;if(x<0||y<0||x>=innerWidth||y>=innerHeight)return null;const hit=document.elementFromPoint(x,y);return hit&&(e.contains(hit)||hit.contains(e))?{x,y}:null;}
const enabled=b=>visible(b)&&!b.disabled&&b.getAttribute('aria-disabled')!=='true';
function label(b){
 const labels=[b.getAttribute('aria-label'),b.getAttribute('title'),b.getAttribute('data-tooltip'),...['aria-labelledby','aria-describedby'].flatMap(a=>(b.getAttribute(a)||'').split(/\s+/).filter(Boolean).map(id=>document.getElementById(id)?.textContent)),b.querySelector('svg title')?.textContent,b.textContent];
 // Share sheets often put the visible "Download" caption beside the icon button.
 const p=b.parentElement;if(p&&p.querySelectorAll('button,a,[role="button"]').length===1&&(p.textContent||'').trim().length<=40)labels.push(p.textContent);
 return labels.filter(Boolean).map(t=>t.trim().replace(/^[↓⇩\s]+/u,"")).find(t=>/^(download(?: (?:this )?image)?|save image|share(?: image)?)$/i.test(t))||'';
}
const isDownload=b=>enabled(b)&&(b.hasAttribute('download')||/^(?:download-image|image-download)(?:-button)?$/.test(b.getAttribute('data-testid')||'')||/^(download(?: (?:this )?image)?|save image)$/i.test(label(b)));

function results(withButton=false){
 const stopped=[...document.querySelectorAll('button')].some(b=>visible(b)&&(b.dataset.testid==='stop-button'||/^stop (generating|streaming|response)$/i.test(b.getAttribute('aria-label')||'')));
 const items=[],seen=new Set();
 const latestUser=[...document.querySelectorAll('[data-message-author-role="user"],[data-turn="user"]'),...headingTurns("user")].sort((a,b)=>a.compareDocumentPosition(b)&Node.DOCUMENT_POSITION_FOLLOWING?-1:1).at(-1);
 const candidates=[...document.querySelectorAll('[data-message-author-role="assistant"],[data-turn="assistant"]'),...document.querySelectorAll('[data-testid^="conversation-turn-"]')].filter(e=>e.matches('[data-message-author-role="assistant"],[data-turn="assistant"]')||[...e.querySelectorAll('h1,h2,h3,h4,h5,h6,[role=heading]')].some(h=>/^ChatGPT said:?$/i.test(h.textContent.trim())));
 candidates.push(...headingTurns("assistant"));
 for(const message of candidates){
  const scope=headingTurns('assistant').includes(message)?message:message.matches('[data-message-author-role="assistant"],[data-turn="assistant"]')&&message.querySelector('img')?message:message.closest('[data-testid^="conversation-turn-"],article')||message;
  if(scope.querySelector('[data-message-author-role="user"]')||seen.has(scope))continue;seen.add(scope);
  const messageId=message.getAttribute('data-message-id')||message.closest('[data-message-id]')?.getAttribute('data-message-id')||scope.getAttribute('data-testid')||scope.id||'assistant-result';
  for(const img of scope.querySelectorAll('img')){
   if(latestUser&&!(latestUser.compareDocumentPosition(img)&Node.DOCUMENT_POSITION_FOLLOWING))continue;
   if(!visible(img)||!img.complete||img.naturalWidth<256||img.naturalHeight<160)continue;
   let container=img.parentElement,button=null;
   while(container&&scope.contains(container)){
    const images=[...container.querySelectorAll('img')].filter(i=>i.naturalWidth>=256&&i.naturalHeight>=256);
    const downloads=[...container.querySelectorAll('button,a[download]')].filter(isDownload);
    if(images.length===1&&downloads.length===1){button=downloads[0];break;}
    container=container.parentElement;
   }
   const source=new URL(img.currentSrc||img.src,location.href);for(const key of ['token','sig','signature','expires'])source.searchParams.delete(key);
   const id=messageId+'|'+source.href;
   items.push({id,ready:!stopped&&![...scope.querySelectorAll('[aria-busy="true"],[role="progressbar"]')].some(visible),download:!!button,...(withButton?{button,image:img}: {})});
  }
 }
 return items;
}
""";
    /// <summary>
    /// `viewerSurfaces` collects visible dialogs plus fixed-position ancestors of large images
    /// covering at least 65% of the viewport, keeping only those that contain a large loaded image.
    /// `viewerAction` returns a point with kind `download` only when exactly one unobstructed
    /// Download control exists, and returns null when there are several. When share is allowed it
    /// otherwise looks for a single Share button, beside the tracked image if no surface is open.
    /// </summary>
    public const string ViewerScan = """
// Fullscreen image editors need not expose role=dialog. Limit actions to an
// image surface opened by this downloader, and require an unobstructed target.
function viewerSurfaces(){
 const roots=[...document.querySelectorAll('[role="dialog"],dialog[open],[aria-modal="true"]')].filter(visible);
 for(const img of document.querySelectorAll('img')){
  if(!visible(img)||!img.complete||img.naturalWidth<256||img.naturalHeight<256)continue;
  for(let e=img.parentElement;e&&e!==document.body&&e!==document.documentElement;e=e.parentElement){
   const r=e.getBoundingClientRect(),style=getComputedStyle(e);
   if(style.position==='fixed'&&r.width>=innerWidth*.65&&r.height>=innerHeight*.65){roots.push(e);break;}
  }
 }
 return [...new Set(roots)].filter(e=>[...e.querySelectorAll('img')].some(i=>visible(i)&&i.complete&&i.naturalWidth>=256&&i.naturalHeight>=256));
}
function viewerAction(allowShare=false,imageId=""){
 const roots=viewerSurfaces();
 if(!roots.length&&allowShare&&imageId){
  const r=results(true).find(r=>r.id===imageId);
  const scope=r?.image?.closest('article')||r?.image?.closest('[data-message-author-role="assistant"],[data-turn="assistant"]');
  for(let e=r?.image?.parentElement;e&&scope?.contains(e);e=e.parentElement){
   const images=[...e.querySelectorAll('img')].filter(i=>i.naturalWidth>=256&&i.naturalHeight>=256);
   const shares=[...e.querySelectorAll('button,[role="button"]')].filter(b=>enabled(b)&&/^share(?: image)?$/i.test(label(b))&&point(b));
   if(images.length===1&&shares.length===1)return {...point(shares[0]),kind:'share'};
  }
 }

 const controls=[...new Set(roots.flatMap(e=>[...e.querySelectorAll('button,a[download],[role="button"]')]))];
 const downloads=controls.filter(b=>isDownload(b)&&point(b));
 if(downloads.length===1)return {...point(downloads[0]),kind:'download'};
 if(downloads.length>1)return null;
 if(allowShare){const shares=controls.filter(b=>enabled(b)&&/^share(?: image)?$/i.test(label(b))&&point(b));if(shares.length===1)return {...point(shares[0]),kind:'share'};}
 return null;
}
function viewerDownload(){const action=viewerAction(false);return action?{x:action.x,y:action.y}:null;}

""";
    /// <summary>
    /// Relies on the caller defining `url`. It sends cookies, times out after 20 seconds, and
    /// accepts only PNG, JPEG or WebP between 1 KiB and 40 MiB. Bytes are converted in 32768-byte
    /// chunks because spreading a whole large array into `String.fromCharCode` can exceed argument
    /// limits.
    /// </summary>
    public const string FetchImage = """
const response=await fetch(url,{credentials:'include',signal:AbortSignal.timeout(20000)});
if(!response.ok)throw Error('Image fetch failed: '+response.status);
const blob=await response.blob();
if(!['image/png','image/jpeg','image/webp'].includes(blob.type)||blob.size<1024||blob.size>40*1024*1024)throw Error('Invalid image payload');
const bytes=new Uint8Array(await blob.arrayBuffer());let binary='';
for(let offset=0;offset<bytes.length;offset+=32768)binary+=String.fromCharCode(...bytes.subarray(offset,offset+32768));
return {base64:btoa(binary),mime:blob.type,size:blob.size};
""";
    /// <summary>
    /// True means the caller should stop handling this row in this tick: saved, already in flight,
    /// or abandoned because the batch or page changed. False means the direct path failed and the
    /// Download controls should be tried.
    /// </summary>
    async Task<bool> SavePageImage(string page, string id, string key)
    {
        // Captured before any await, so a batch armed or disarmed during the fetch is detected.
        int generation = batchGeneration;
        bool written = false;
        if (!inFlight.Add(key)) return true;
        try
        {
            report("Saving the generated image directly...");
            string script = "(async()=>{" + Scan + "const r=results(true).find(x=>x.id===" + JsonSerializer.Serialize(id) +
                ");if(!r?.ready||!r.image)throw Error('Render is no longer ready');const url=r.image.currentSrc||r.image.src;" +
                FetchImage + "})()";
            // Sent through DevTools with `awaitPromise` so the async fetch's resolved object comes
            // back by value in `result.value`.
            string raw = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new
            { expression = script, returnByValue = true, awaitPromise = true }));
            using JsonDocument reply = JsonDocument.Parse(raw);
            // A script throw, including the not-ready and bad-payload checks, arrives here as
            // `exceptionDetails`.
            if (reply.RootElement.TryGetProperty("exceptionDetails", out _))
                throw new IOException("Browser could not read image bytes.");
            JsonElement value = reply.RootElement.GetProperty("result").GetProperty("value");
            byte[] bytes = Convert.FromBase64String(value.GetProperty("base64").GetString()!);
            // The decoded length must match the blob size the page reported and fall within the
            // same 1 KiB to 40 MiB range.
            if (bytes.Length != value.GetProperty("size").GetInt32() || bytes.Length < 1024 || bytes.Length > 40 * 1024 * 1024)
                throw new IOException("Invalid image length.");
            using (MemoryStream dimensionStream = new(bytes))
            {
                // Decoding confirms the bytes form an image and checks its real pixel size against
                // the same 256×160 floor the scan uses.
                System.Windows.Media.Imaging.BitmapDecoder decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    dimensionStream, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                if (decoder.Frames[0].PixelWidth < 256 || decoder.Frames[0].PixelHeight < 160)
                    throw new IOException("Image is too small.");
            }
            // SPA navigation or a newer batch may finish between bytes and disk.
            if (disposed || !Allowed() || RenderBatchNavigation.Canonical(core.Source) != page || generation != batchGeneration) return true;
            // Any other MIME type throws, which sends the caller to the Download-control path.
            string extension = value.GetProperty("mime").GetString() switch
            { "image/png" => ".png", "image/jpeg" => ".jpg", "image/webp" => ".webp", _ => throw new IOException("Unsupported image format.") };
            string path = project.Resolve("Renders/ChatGPT/" + key + extension);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Checked a second time because the directory call can take long enough for the batch
            // or page to change.
            if (disposed || generation != batchGeneration || RenderBatchNavigation.Canonical(core.Source) != page) return true;
            // Writing to a temporary file and moving it over the target means the final path never
            // holds a partial image; an existing file with the same key is replaced.
            string temp = path + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes);
            // `written` marks that the image is on disk, so a failure while updating the index
            // must not fall back to a second download.
            File.Move(temp, path, true); written = true;
            saved[key] = Path.GetRelativePath(project.Root, path);
            Json.Save(Index, saved);
            report("Image saved to this project.");
            if (!disposed && SameBatch(generation, batchGeneration, batchArmed, page, core.Source)) Saved?.Invoke(path, page);
            return true;
        }
        catch (Exception ex)
        {
            // The image exists but the index update failed; true is returned so the render is not
            // downloaded again through the button.
            if (written)
            {
                report("Image saved; download record update pending: " + ex.Message);
                if (batchArmed) BatchFailed?.Invoke("Image saved; download record update pending. Reopen the render tab to retry.");
                return true;
            }
            report("Direct image save unavailable; trying the image Download control. " + ex.Message); return false;
        }
        finally { inFlight.Remove(key); }
    }
    /// <summary>
    /// Expects the JSON text of an object with `x` and `y` in viewport CSS pixels. JSON `null` or
    /// any non-object yields false with no input sent. Otherwise it sends move, press and release
    /// at the same point as one left click.
    /// </summary>
    async Task<bool> ClickPoint(string raw)
    {
        using (JsonDocument point = JsonDocument.Parse(raw))
        {
            if (point.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            double x = point.RootElement.GetProperty("x").GetDouble();
            double y = point.RootElement.GetProperty("y").GetDouble();
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new
            { type = "mouseMoved", x, y }));
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new
            { type = "mousePressed", x, y, button = "left", clickCount = 1 }));
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new
            { type = "mouseReleased", x, y, button = "left", clickCount = 1 }));
            return true;
        }
    }
    /// <summary>
    /// Accepts chat pages where either the MIME type is an image type or the file extension is a
    /// common image extension, so a missing or generic MIME type still passes.
    /// </summary>
    public static bool IsBatchImage(string page, string mime, string path)
        => RenderBatchNavigation.IsChat(page) && (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
            new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(Path.GetExtension(path).ToLowerInvariant()));
    /// <summary>
    /// Pages are compared in canonical form so differing URLs for one conversation still match.
    /// </summary>
    public static bool SameBatch(int started, int current, bool armed, string startedPage, string currentPage)
        => armed && started == current && RenderBatchNavigation.Canonical(startedPage) == RenderBatchNavigation.Canonical(currentPage);
    /// <summary>
    /// Receives a browser download with its target path. It claims the key from `pending` if a
    /// click is waiting. Otherwise, while armed, any image download on a chat page gets a key built
    /// from the download URI. Other downloads are left alone.
    /// </summary>
    public async Task Track(CoreWebView2DownloadOperation operation, string path)
    {
        string page = RenderBatchNavigation.Canonical(core.Source);
        int generation = batchGeneration;
        if (pending.Length == 0 && (!batchArmed || !IsBatchImage(page, operation.MimeType, path))) return;
        string key = pending.Length > 0 ? pending : Key(page, "manual:" + operation.Uri);
        // Clearing both lets `Poll` go back to scanning as soon as a download has started.
        pending = ""; viewerKey = "";
        bool completed = false;
        if (!inFlight.Add(key))
        {
            throw new IOException("This image is already downloading.");
        }
        // Runs now and on every state change. `completed` ensures the record is written once even
        // if several change events see the Completed state.
        async Task Run()
        {
            if (operation.State == CoreWebView2DownloadState.Completed && !completed)
            {
                // A missing or empty file leaves `completed` unset, so a later state change can
                // try again.
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                {
                    return;
                }

                completed = true;
                try
                {
                    // If saving the index fails, the key stays in `inFlight`, so scanning keeps
                    // skipping this render for as long as the object lives.
                    saved[key] = Path.GetRelativePath(project.Root, path);
                    Json.Save(Index, saved);
                }
                catch (Exception error)
                {
                    if (!disposed)
                    {
                        report("Image saved; download record update pending: " + error.Message);
                        if (batchArmed)
                            BatchFailed?.Invoke("Image saved. Download record update is pending; reopen this render tab to retry.");
                    }
                    return;
                }
                if (disposed) return;
                inFlight.Remove(key);
                report("Image saved to this project.");
                if (SameBatch(generation, batchGeneration, batchArmed, page, core.Source)) Saved?.Invoke(path, page);
            }
            else if (operation.State == CoreWebView2DownloadState.Interrupted
                && !disposed)
            {
                // Removing the key lets the render be picked up again by a later scan or a manual
                // download.
                inFlight.Remove(key);
                report("Render download was interrupted. Use Download on that image to retry.");
                if (SameBatch(generation, batchGeneration, batchArmed, page, core.Source)) BatchFailed?.Invoke("Render download was interrupted.");
            }
        }
        // Handler is attached after the key is claimed and stays attached for the operation's
        // life.
        async void OnStateChanged(object? _, object __) => await Run();
        operation.StateChanged += OnStateChanged;
        await Run();
    }
    /// <summary>
    /// Overwrites `download-diagnostic.json` with a snapshot of counts plus, for each image at
    /// least 256 pixels wide, up to seven ancestors with their role, turn, test id and heading
    /// kinds, then reports a short status.
    /// </summary>
    public async Task Diagnose()
    {
        lastDiagnostic = DateTime.UtcNow;
        try
        {
            string raw = await core.ExecuteScriptAsync("(()=>{" + Scan + """
const rows=results();return {assistantMarkers:document.querySelectorAll('[data-message-author-role=assistant],[data-turn=assistant]').length,turnContainers:document.querySelectorAll('[data-testid^=conversation-turn-]').length,detected:rows.length,ready:rows.filter(r=>r.ready).length,images:[...document.images].filter(i=>i.naturalWidth>=256).map(i=>({width:i.naturalWidth,height:i.naturalHeight,complete:i.complete,visible:visible(i),ancestors:(()=>{const a=[];for(let e=i;e&&a.length<7;e=e.parentElement)a.push({tag:e.tagName,role:e.getAttribute('data-message-author-role'),turn:e.getAttribute('data-turn'),testid:e.getAttribute('data-testid'),headings:[...e.querySelectorAll('h1,h2,h3,h4,h5,h6')].slice(0,3).map(h=>/^ChatGPT said:?$/i.test(h.textContent.trim())?'assistant':/^You said:?$/i.test(h.textContent.trim())?'user':'other')});return a;})()}))};})()
""");
            string file = project.Resolve("Renders/ChatGPT/download-diagnostic.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, raw);
            using JsonDocument d = JsonDocument.Parse(raw);
            int detected = d.RootElement.GetProperty("detected").GetInt32(), ready = d.RootElement.GetProperty("ready").GetInt32();
            // While armed, only ready versus rendering is reported; otherwise the detected and
            // ready counts are shown.
            if (batchArmed) report(ready > 0 ? "Image ready. Saving automatically…" : "Rendering… the image will save automatically.");
            else report($"Render check: {detected} image(s) detected, {ready} ready.");
        }
        catch (Exception ex) { report("Render diagnostic failed: " + ex.Message); }
    }
}
