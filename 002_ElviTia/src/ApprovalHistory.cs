/*
 * Keeps a per-project JSON list of approved runs. Reading returns an empty list when the file is
 * absent, and recording adds the current run with a UTC time at most once.
 */
using System.IO;

namespace ElviTia;

public sealed record ModelApproval(string Run, DateTime At);

public static class ApprovalHistory
{
    public static List<ModelApproval> Read(Project p)
    {
        var path = p.Resolve("Chat/approvals.json");
        if (!File.Exists(path)) return new ();
        return Json.Read<List<ModelApproval>>(path);
    }

    public static void Record(Project p)
    {
        var items = Read(p);
        if (items.Any(e => e.Run == p.CurrentRun)) return;
        items.Add(new(p.CurrentRun, DateTime.UtcNow));
        Json.Save(p.Resolve("Chat/approvals.json"), items);
    }
}
