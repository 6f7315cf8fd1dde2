using System.IO;
using System.Linq;
namespace ElviTia;
public sealed record ScopedReply(string Instruction,string[] Ids,string[] Attachments,bool Additions,string WindowAction);
/// <summary>Association for a one-word answer to a model clarification.</summary>
public static class ScopedClarification {
    public static ScopedReply? Find(Project project,string reply) {
        // Returns null unless this is a clarification reply, a run exists and no revision
        // attachments are pending.
        if(!ModelingChat.IsClarificationReply(project,reply)||project.CurrentRun.Length==0||project.RevisionAttachments.Count>0)return null;
        // The pending question can be separated from its original request by
        // sequential skipped turns. Gather the contiguous unresolved set in
        // chronological order; the newest answer wins against an older window.
        var run=ModelingChat.Read(project).AsEnumerable().Reverse().TakeWhile(e=>e.HistoryCount==project.History.Count&&e.CompletedRun.Length==0&&e.Status=="Needs attention"&&e.Detail.Contains("Please clarify:",StringComparison.OrdinalIgnoreCase)).Reverse().ToArray();
        // No unresolved clarification entries means there is nothing to answer.
        if(run.Length==0)return null;
        var qp=project.Resolve("Chat/preview-edit-queue.json");var queue=File.Exists(qp)?Json.Read<List<PreviewQueuedEdit>>(qp):new List<PreviewQueuedEdit>();
        // Scans newest first. An entry's own selection beats its queued job's targets, and entries
        // without ids are skipped.
        for(int n=run.Length-1;n>=0;n--){var entry=run[n];var old=queue.LastOrDefault(j=>j.Entry.Id==entry.Id&&j.ReferenceDesign);var ids=entry.SelectedObjectIds.Length>0?entry.SelectedObjectIds:old?.TargetIds ?? Array.Empty<string>();
            if(ids.Length==0)continue;
            // Later entries' answers are appended in chronological order.
            var text=entry.EffectiveText.Length>0?entry.EffectiveText:entry.Text;foreach(var later in run.Skip(n+1))text+="\nUser clarification: "+later.Text;
            // With a queued selection, additions mean a wall addition or an addition window
            // action.
            return new(text+"\nAnswer to the pending question (latest explicit detail overrides conflicting earlier details): "+reply,ids,entry.Attachments,entry.SelectedObjectIds.Length>0?entry.AdditionsOnly:old!.WallAddition||WindowOptions.IsAddition(old.WindowAction),entry.SelectedObjectIds.Length>0?entry.WindowAction:old!.WindowAction);
        }
        // Returns null when no entry in the run carries target ids.
        return null;
    }
}
