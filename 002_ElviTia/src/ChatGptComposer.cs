/*
 * Attaches prepared image files and a prompt to the ChatGPT composer in a WebView2 page, sends
 * them, and confirms each stage by injecting JavaScript that reads the composer's state. Fill
 * requires an empty, idle composer and valid files. It drops the files through DevTools drag
 * events and polls until the image count matches and uploads settle. It then inserts the prompt
 * and polls until text, images and Send readiness hold twice in a row. SendVerified checks that
 * state again, records how many user turns exist, clicks the single Send button, and then polls
 * SubmissionDom until a newer user turn shows the prompt and images.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
namespace ElviTia;
public static class ChatGptComposer
{
    /// <summary>
    /// Page helpers for spotting submitted user messages. A turn is found by author-role data
    /// attributes, or by a "You said" heading whose nearest ancestor holds exactly one such heading
    /// plus an image or other text. userTurns widens each marker to its enclosing turn unless that
    /// turn holds an assistant message, then drops duplicates and nested matches. submitted looks
    /// only at turns after the first prior ones. On a miss it clicks one expand control per turn,
    /// marked through a data attribute, so a later poll can read the hidden text.
    /// </summary>
    public const string SubmissionDom = @"function headingTurns(role){
 const wanted=role==='user'?/^You said:?$/i:/^ChatGPT said:?$/i;
 const headings=[...document.querySelectorAll('h1,h2,h3,h4,h5,h6,[role=""heading""]')];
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
}function userTurns(){
const markers=[...document.querySelectorAll('[data-message-author-role=""user""],[data-turn=""user""]'),...headingTurns(""user"")];
const turns=markers.map(e=>{const turn=e.closest('article,[data-testid^=""conversation-turn-""]');return turn&&!turn.querySelector('[data-message-author-role=""assistant""],[data-turn=""assistant""]')?turn:e;});
return [...new Set(turns)].filter((e,i,a)=>!a.some(x=>x!==e&&x.contains(e)));
}
function submitted(prompt,images,prior){
const normal=t=>(t||'').replace(/[\u200B\uFEFF]/g,'').replace(/\s+/g,' ').trim();
const turns=userTurns();if(turns.length<=prior)return false;const wanted=normal(prompt);if(!wanted)return false;
return turns.slice(prior).some(e=>{
 // Collapsed long prompts can hide their ending from innerText while textContent retains it.
 const matches=normal(e.innerText).includes(wanted)||normal(e.textContent).includes(wanted);
 if(matches&&e.querySelectorAll('img').length>=images)return true;
 // Expand only the new USER turn, never a composer, assistant action, or Send button.
 // React may render the hidden prompt/attachments on the next poll.
 const controls=[...e.querySelectorAll('button,[role=""button""]')];
 const expand=controls.find(b=>/^(show more|read more|expand message)$/i.test((b.innerText||b.getAttribute('aria-label')||'').trim())&&!b.disabled);
 if(expand&&!expand.dataset.aaiSubmissionExpanded){expand.dataset.aaiSubmissionExpanded='true';expand.click();}
 return false;
});
}";
    /// <summary>
    /// Helpers put in front of every composer script so composer, area and state are in scope.
    /// state returns either {error} or a snapshot: text with zero-width characters removed, visible
    /// images of at least 24×24 pixels, an upload-failure alert flag, files held by file inputs,
    /// progress indicators, a stop button anywhere on the page (busy), and an enabled Send button
    /// (ready).
    /// </summary>
    public const string Dom = @"const visible=e=>!!e&&e.getClientRects().length>0;
const text=e=>e.value??e.innerText??'';
function composer(){const c=document.querySelector('#prompt-textarea');if(visible(c))return c;const a=[...document.querySelectorAll('textarea,[contenteditable=""true""][role=""textbox""]')].filter(visible);return a.length===1?a[0]:null;}
function area(c){
const form=c.closest('form');if(form&&!form.querySelector('nav,aside,[data-message-author-role]'))return form;
for(let a=c.parentElement,n=0;a&&a!==document.body&&n<7;a=a.parentElement,n++){
 if(a.querySelector('nav,aside,[data-message-author-role]'))break;
 const controls=[...a.querySelectorAll('button')].filter(visible);
 if(controls.some(b=>b.dataset.testid==='send-button'||/^(send|send message|send prompt|start voice mode|use voice mode|dictate|add files and more|add photos.*|attach.*)$/i.test(b.getAttribute('aria-label')||'')))return a;
}
return null;
}
function attachments(f){
const images=[...f.querySelectorAll('img')].filter(i=>visible(i)&&i.getBoundingClientRect().width>=24&&i.getBoundingClientRect().height>=24);
return images.length;
}
function state(){
 const c=composer();if(!c)return {error:'ChatGPT message box is not available. Sign in inside this browser and open a chat, then retry Auto attach.'};
 const f=area(c);if(!f)return {error:'Could not identify the ChatGPT composer safely. Reload ChatGPT and retry; your draft was kept.'};const buttons=[...f.querySelectorAll('button')].filter(visible);
 const send=buttons.find(b=>b.dataset.testid==='send-button'||/^(send|send message|send prompt)$/i.test(b.getAttribute('aria-label')||''));
 return {text:text(c).replace(/[\u200B\uFEFF]/g,'').trim(),images:attachments(f),
  uploadError:[...f.querySelectorAll('[role=""alert""]')].some(e=>visible(e)&&/upload.*(fail|error)|unable to upload|file.*too large/i.test(text(e))),
  files:[...f.querySelectorAll('input[type=file]')].reduce((n,i)=>n+(i.files?.length||0),0),
  uploading:[...f.querySelectorAll('[role=""progressbar""],[aria-busy=""true""]')].some(visible),
  busy:[...document.querySelectorAll('button')].some(b=>visible(b)&&(b.dataset.testid==='stop-button'||/^stop (generating|streaming|response)$/i.test(b.getAttribute('aria-label')||''))),
  ready:!!send&&!send.disabled&&send.getAttribute('aria-disabled')!=='true'};
}";
    /// <summary>
    /// An exception from Fill stops the call before any Send. SendVerified gets no report callback
    /// here, so its polling messages are not shown.
    /// </summary>
    public static async Task FillAndSend(CoreWebView2 core, RenderHandoff package, CancellationToken token, Action<string> report, bool offlineTest = false)
    {
        await Fill(core, package, token, report, offlineTest);
        report("Images and prompt verified. Sending automatically…");
        await SendVerified(core, package, token, offlineTest);
        report("Sent to ChatGPT automatically. Waiting for the render…");
    }
    /// <summary>
    /// Accepts only an absolute https URL whose host is exactly chatgpt.com, so http, other hosts
    /// and subdomains all return false.
    /// </summary>
    public static bool Allowed(string source) => Uri.TryCreate(source, UriKind.Absolute, out Uri uri) && uri.Scheme == "https" && uri.Host == "chatgpt.com";
    public static async Task Fill(CoreWebView2 core, RenderHandoff package, CancellationToken token, Action<string> report, bool offlineTest = false)
    {
        // Offline tests run against about:blank instead of the live site.
        bool IsChatGptOrigin() => offlineTest ? core.Source == "about:blank" : Allowed(core.Source);
        void EnsureChatGptOrigin()
        {
            token.ThrowIfCancellationRequested();
            if (!IsChatGptOrigin()) throw new InvalidOperationException("Open ChatGPT and sign in inside this app first. Images are only attached on chatgpt.com.");
        }
        // Wraps code in an immediately invoked function after Dom, and checks the origin before
        // and after the await because the page can navigate while the script runs. The result is
        // cloned because the JsonDocument is disposed when the function returns. A non-object
        // result, such as null from a script that returns nothing, counts as not ready, and an
        // {error} object is thrown with the page's message.
        async Task<JsonElement> EvaluatePageState(string code)
        {
            EnsureChatGptOrigin();
            string raw = await core.ExecuteScriptAsync("(()=>{" + Dom + code + "})()");
            EnsureChatGptOrigin();
            using var doc = JsonDocument.Parse(raw);
            JsonElement e = doc.RootElement.Clone();
            if (e.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("ChatGPT page is not ready.");
            if (e.TryGetProperty("error", out JsonElement error)) throw new InvalidOperationException(error.GetString());
            return e;
        }
        // Attaching needs an untouched composer: no text, no visible images and no files waiting
        // in file inputs.
        JsonElement state = await EvaluatePageState("return state();");
        if (!string.IsNullOrWhiteSpace(state.GetProperty("text").GetString()) || state.GetProperty("images").GetInt32() > 0 || state.GetProperty("files").GetInt32() > 0)
        {
            throw new InvalidOperationException("ChatGPT already contains a draft or attachments. Send or clear it before attaching another camera. Your draft was kept.");
        }
        if (state.GetProperty("busy").GetBoolean()) throw new InvalidOperationException("ChatGPT is generating. Wait for it to finish, then retry.");
        // Allowed are 1 to MaxAttachments existing image files, each at most 20 MiB (20,971,520
        // bytes) and together at most 60 MiB.
        if (package.Images.Length < 1 || package.Images.Length > ChatGptRender.MaxAttachments || package.Images.Any(f => !File.Exists(f) || !ChatGptRender.IsImage(f) || new FileInfo(f).Length > 20L * 1024 * 1024) || package.Images.Sum(f => new FileInfo(f).Length) > 60L * 1024 * 1024) throw new InvalidDataException("Prepared images are missing or exceed the attachment limits.");
        EnsureChatGptOrigin();
        // Drop point: the composer's horizontal centre, and vertically half its height but no more
        // than 24 px below its top. A 40 px tall box gives top+20; a 200 px box gives top+24.
        JsonElement point = await EvaluatePageState("const c=composer();const r=c.getBoundingClientRect();return {x:r.left+r.width/2,y:r.top+Math.min(r.height/2,24)};");
        double x = point.GetProperty("x").GetDouble(), y = point.GetProperty("y").GetDouble();
        // Files go as absolute paths; in the DevTools drag data, an operations mask of 1 allows
        // copy.
        var drag = new { items = Array.Empty<object>(), files = package.Images.Select(Path.GetFullPath).ToArray(), dragOperationsMask = 1 };
        report("Uploading camera image and references…");
        // The three events go in the order a real drag produces them, with the origin checked
        // before each.
        foreach (string type in new[] { "dragEnter", "dragOver", "drop" }) { EnsureChatGptOrigin(); await core.CallDevToolsProtocolMethodAsync("Input.dispatchDragEvent", Js(new { type, x, y, data = drag })); }
        // Upload wait: up to 90 seconds, polled every 750 ms. uploadReady counts consecutive polls
        // with the exact image count and no progress indicator. With 3 images, polls reading "3
        // uploading", "3 idle", "3 idle" give 0, 1, 2, and the loop exits.
        DateTime uploadLimit = DateTime.UtcNow.AddSeconds(90); int uploadReady = 0; JsonElement s; int images;
        while (true)
        {
            s = await EvaluatePageState("return state();");
            images = s.GetProperty("images").GetInt32();
            // No prompt has been typed yet, so any text that appears means someone else edited the
            // draft.
            if (!string.IsNullOrWhiteSpace(s.GetProperty("text").GetString())) throw new InvalidOperationException("The draft changed during upload. Your text was kept; nothing was sent.");
            if (images > package.Images.Length) throw new InvalidOperationException("Unexpected extra attachments appeared. Review the draft; nothing was sent.");
            if (s.GetProperty("uploadError").GetBoolean()) throw new InvalidOperationException("ChatGPT reported an upload error. Check its attachment message; nothing was sent.");
            if (images == package.Images.Length)
            {
                if (!s.GetProperty("uploading").GetBoolean()) uploadReady++; else uploadReady = 0;
                if (uploadReady >= 2) break;
            }
            else uploadReady = 0;
            // The deadline is checked after the readiness test, so a poll that reaches the second
            // idle reading still succeeds at the limit.
            if (DateTime.UtcNow >= uploadLimit) throw new InvalidOperationException("ChatGPT did not confirm all image uploads. Check the attachments and retry the verified transfer. No prompt or Send was added.");
            report($"Uploading images: {images} / {package.Images.Length} ready. Prompt will follow after upload.");
            await Task.Delay(750, token);
        }
        // Refuses to type if text has appeared. For a textarea it calls the native value setter
        // and then fires input, so a framework that tracks the value sees a change. For a
        // contenteditable box it uses execCommand insertText, whose false result is reported as an
        // error. The prompt is embedded as a JSON string literal.
        await EvaluatePageState("const c=composer();if(!c||text(c).trim())return {error:'The message changed while images were attaching. Your text was kept; review the draft.'};c.focus();const value=" + Js(package.Prompt) + ";if(c.tagName==='TEXTAREA'){Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype,'value').set.call(c,value);c.dispatchEvent(new Event('input',{bubbles:true}));}else{if(!document.execCommand('insertText',false,value))return {error:'ChatGPT did not accept the prompt. Review the attached images before retrying.'};}return {ok:true};");
        // A text mismatch after whitespace collapsing fails at once. Images, idle uploads and an
        // enabled Send must hold on two consecutive 750 ms polls within 90 seconds.
        DateTime promptLimit = DateTime.UtcNow.AddSeconds(90); int promptReady = 0;
        while (true)
        {
            JsonElement check = await EvaluatePageState("return state();");
            if (Normal(check.GetProperty("text").GetString() ?? "") != Normal(package.Prompt)) throw new InvalidOperationException("The draft text changed or could not be confirmed. Review ChatGPT; no Send was clicked.");
            bool ok = check.GetProperty("images").GetInt32() == package.Images.Length && !check.GetProperty("uploading").GetBoolean() && check.GetProperty("ready").GetBoolean();
            promptReady = ok ? promptReady + 1 : 0;
            if (promptReady >= 2) { report("Images and prompt are attached and verified."); return; }
            if (DateTime.UtcNow >= promptLimit) throw new InvalidOperationException("Images/prompt transfer was attempted, but upload completion could not be verified. Check ChatGPT before retrying; nothing was sent.");
            report($"Prompt filled. Waiting for {package.Images.Length} image attachments…");
            await Task.Delay(750, token);
        }
    }
    /// <summary>
    /// beforeClick runs right before the click script, after the draft has been checked and the
    /// prior turn count taken.
    /// </summary>
    public static async Task SendVerified(CoreWebView2 core, RenderHandoff package, CancellationToken token, bool offlineTest = false, Action beforeClick = null, Action<string> report = null)
    {
        token.ThrowIfCancellationRequested();
        // The origin is checked only here; the scripts that follow run without another check.
        if (!(offlineTest ? core.Source == "about:blank" : Allowed(core.Source))) throw new InvalidOperationException("ChatGPT origin changed before Send.");
        // The click script checks state again inside the same evaluation as the click, leaving no
        // await between the check and the click. It clicks only when the composer area holds
        // exactly one visible Send button.
        string sendScript = "(()=>{" + Dom + "const s=state();if(s.error)return {error:s.error};const norm=t=>t.replace(/\\s+/g,' ').trim();if(norm(s.text)!==norm(" + JsonSerializer.Serialize(package.Prompt) + ")||s.images!==" + package.Images.Length + "||s.uploading||s.busy||!s.ready)return {error:'Draft or attachments changed before Send. Batch stopped without sending.'};const f=area(composer());const buttons=[...f.querySelectorAll('button')].filter(b=>visible(b)&&(b.dataset.testid==='send-button'||/^(send|send message|send prompt)$/i.test(b.getAttribute('aria-label')||'')));if(buttons.length!==1)return {error:'Send control is ambiguous. Batch stopped.'};buttons[0].click();return {sent:true};})()";
        // A check in C# before the click; a page {error} fails here with a generic message rather
        // than the page's text.
        using (JsonDocument current = JsonDocument.Parse(await core.ExecuteScriptAsync("(()=>{" + Dom + "return state();})()")))
        {
            JsonElement s = current.RootElement;
            if (s.TryGetProperty("error", out _) || Normal(s.GetProperty("text").GetString() ?? "") != Normal(package.Prompt)
                || s.GetProperty("images").GetInt32() != package.Images.Length
                || s.GetProperty("uploading").GetBoolean() || s.GetProperty("busy").GetBoolean()
                || !s.GetProperty("ready").GetBoolean())
                throw new InvalidOperationException("Draft or attachments changed. Nothing was submitted.");
        }
        // Counted before clicking, so submitted considers only turns at index prior or later as
        // the new message.
        int prior = await UserMessageCount(core);
        beforeClick?.Invoke();
        using JsonDocument result = JsonDocument.Parse(await core.ExecuteScriptAsync(sendScript));
        // A result without sent:true, which includes any {error} from the click script, means no
        // click was confirmed; the page's error text is used when present.
        if (!result.RootElement.TryGetProperty("sent", out JsonElement sent) || !sent.GetBoolean())
            throw new SubmissionNotDispatchedException(result.RootElement.TryGetProperty("error", out JsonElement e) ? e.GetString() : "Send was not dispatched.");
        // Offline tests stop after the click, because about:blank fails Submitted's origin check.
        if (!offlineTest)
        {
            // Up to 120 seconds at 500 ms per poll. polls++ % 10 reports on polls 0, 10, 20…,
            // roughly every five seconds plus script time. The IOException does not resend the
            // prompt.
            DateTime deadline = DateTime.UtcNow.AddSeconds(120);
            int polls = 0;
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                if (await Submitted(core, package.Prompt, package.Images.Length, prior)) return;
                if (polls++ % 10 == 0) report?.Invoke("Send clicked. Checking the submitted message and attachments automatically; no resend is needed…");
                await Task.Delay(500, token);
            }
            throw new IOException("Could not verify the submitted message and attachments in this chat. The prompt was not resent. Use Check pending submission in the original conversation.");
        }
    }
    /// <summary>
    /// Throws if the script result is not a JSON number.
    /// </summary>
    public static async Task<int> UserMessageCount(CoreWebView2 core)
    {
        using JsonDocument doc = JsonDocument.Parse(await core.ExecuteScriptAsync("(()=>{" + SubmissionDom + "return userTurns().length;})()"));
        return doc.RootElement.GetInt32();
    }
    /// <summary>
    /// Returns false for any page other than chatgpt.com. ExecuteScriptAsync returns JSON text, so
    /// only the literal "true" counts as confirmed.
    /// </summary>
    public static async Task<bool> Submitted(CoreWebView2 core, string prompt, int images, int prior)
    {
        if (!Allowed(core.Source)) return false;
        string promptJson = JsonSerializer.Serialize(prompt);
        string imagesJson = images.ToString();
        string priorJson = prior.ToString();
        return await core.ExecuteScriptAsync("(()=>{" + SubmissionDom + "return submitted(" + promptJson + "," + imagesJson + "," + priorJson + ");})()") == "true";
    }
    /// <summary>
    /// Collapses each run of whitespace into one space and trims, so "a\n\n b " becomes "a b".
    /// Zero-width characters are stripped by the page script, not here.
    /// </summary>
    static string Normal(string text) => Regex.Replace(text, @"\s+", " ").Trim();
    /// <summary>
    /// The JSON is used both as JavaScript literals inside scripts and as DevTools parameters.
    /// </summary>
    internal static string Js(object value) => JsonSerializer.Serialize(value);
}
