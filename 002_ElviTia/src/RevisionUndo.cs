/*
 * Keeps undo and redo stacks of model revisions as JSON lists under the project's Undo folder.
 * Record pushes a before/after entry with its backup path and empties the redo stack. Undo pops
 * the newest entry, keeps a safety copy of the current model, restores the checkpoint and pushes a
 * redo record pointing at that copy; Redo reverses these steps. Both hold an exclusive lock on
 * .generation.lock and refuse to run if the manifest changed since load.
 */
using System.IO;
using System.Text.Json.Serialization;
namespace ElviTia;
public sealed class UndoRecord{public string BeforeRun{get;set;}="";public string AfterRun{get;set;}="";public string Modeler{get;set;}="";public string Backup{get;set;}="";}
/// <summary>
/// Checkpoint is the safety copy taken during undo, relative to the project root; Modeler and
/// OutputUnit are the values that redo puts back.
/// </summary>
public sealed record RedoRecord(UndoRecord Undo,string Checkpoint,string Modeler,string OutputUnit);
public static class RevisionUndo{
static string PathFor(Project p)=>p.Resolve("Undo/stack.json");
static string RedoPath(Project p)=>p.Resolve("Undo/redo.json");
public static List<RedoRecord> ReadRedo(Project p)=>File.Exists(RedoPath(p))?Json.Read<List<RedoRecord>>(RedoPath(p)):new();
/// <summary>
/// Keeps the scene as it was before a local preview edit, under the chat entry that made it.
/// </summary>
public static void Capture(Project p,string entryId,Scene before)=>Json.Save(p.Resolve("Undo/Entries/"+entryId+".json"),before);
public static List<UndoRecord> Read(Project p)=>File.Exists(PathFor(p))?Json.Read<List<UndoRecord>>(PathFor(p)):new();
public static void Record(Project p,string beforeRun,string afterRun,string modeler,string backup){
// Any new correction clears the redo history, even when the early return below then records no
// undo entry.
Json.Save(RedoPath(p),new List<RedoRecord>());
if(beforeRun.Length==0||!File.Exists(backup))return;
var all=Read(p);
all.Add(new(){BeforeRun=beforeRun,AfterRun=afterRun,Modeler=modeler,Backup=System.IO.Path.GetRelativePath(p.Root,backup)});
Json.Save(PathFor(p),all);
}
public static async Task Undo(Project p,CancellationToken token){
// Hold the generation lock through validation, the file switch and metadata commit.
using var editLock=new FileStream(p.Resolve(".generation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
var fresh=Project.Open(p.Manifest);
if(fresh.Updated!=p.Updated)throw new IOException("Reopen the project; it changed in another window.");
var all=Read(p);
var last=all.LastOrDefault()??throw new InvalidOperationException("No undo checkpoint recorded yet. Undo becomes available for corrections made with this version.");
// Example: when the stack ends in a record from run A to run B, undo proceeds only while the
// current run is B, and afterwards the current run is A.
if(last.AfterRun!=p.CurrentRun)throw new IOException("Undo history does not match the current model.");
string backup=p.Resolve(last.Backup);if(!File.Exists(backup))throw new FileNotFoundException("Undo checkpoint is missing",backup);
string safetyStamp=DateTime.UtcNow.ToString("yyyyMMddHHmmss")+Guid.NewGuid().ToString("N")[..6];
string safety=p.Resolve("Undo/"+safetyStamp+Modelers.Extension(p.CurrentModeler));
Directory.CreateDirectory(Path.GetDirectoryName(safety)!);Json.Save(p.Resolve("Undo/"+safetyStamp+"-project.json"),p);
// In live mode Max restores the checkpoint and writes the safety copy itself. Otherwise the
// current file is copied aside, and the backup is published with the stamp taken before the copy.
if(p.LiveMax)await MaxLive.Send(p,"restore",new(){["checkpoint"]=last.Backup,["safety"]=System.IO.Path.GetRelativePath(p.Root,safety)},token);
else{string cur=WorkingModel.Current(p);string mtime=WorkingModel.Stamp(cur);File.Copy(cur,safety);WorkingModel.Publish(p,backup,last.Modeler,cur,mtime);}
var redo=ReadRedo(p);
redo.Add(new(last,System.IO.Path.GetRelativePath(p.Root,safety),p.CurrentModeler,p.OutputUnit));
p.UndoneRuns.Add(p.CurrentRun);p.CurrentRun=last.BeforeRun;p.Modeler=last.Modeler;p.PendingRun="";p.PendingRevision="";p.ApprovedRun="";p.ActiveObjectIds=Array.Empty<string>();
string units=p.Resolve(p.CurrentRun+"/output-units.json");
// The output unit follows the restored run when that run has an output-units.json; otherwise the
// current value stays.
if(File.Exists(units))p.OutputUnit=Json.Read<OutputUnits>(units).Name;
p.Status="Last correction undone · previous model restored";p.Save();
all.RemoveAt(all.Count-1);Json.Save(PathFor(p),all);
Json.Save(RedoPath(p),redo);
}
public static async Task Redo(Project p,CancellationToken token){
using var editLock=new FileStream(p.Resolve(".generation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
var fresh=Project.Open(p.Manifest);
if(fresh.Updated!=p.Updated)throw new IOException("Reopen the project; it changed in another window.");
var redo=ReadRedo(p);var last=redo.LastOrDefault()??throw new InvalidOperationException("No undone correction to redo.");
// Redo requires that the current run is still the one the undone record started from, that is, the
// state Undo left.
if(last.Undo.BeforeRun!=p.CurrentRun)throw new IOException("Redo history does not match the current model.");
string backup=p.Resolve(last.Checkpoint);if(!File.Exists(backup))throw new FileNotFoundException("Redo checkpoint is missing",backup);
string stampToken=Guid.NewGuid().ToString("N");string safety=p.Resolve("Undo/redo-safety-"+stampToken+Modelers.Extension(p.CurrentModeler));Json.Save(p.Resolve("Undo/redo-safety-"+stampToken+"-project.json"),p);
if(p.LiveMax)await MaxLive.Send(p,"restore",new(){["checkpoint"]=last.Checkpoint,["safety"]=System.IO.Path.GetRelativePath(p.Root,safety)},token);
else{string cur=WorkingModel.Current(p);string mtime=WorkingModel.Stamp(cur);File.Copy(cur,safety);WorkingModel.Publish(p,backup,last.Modeler,cur,mtime);}
p.CurrentRun=last.Undo.AfterRun;p.Modeler=last.Modeler;p.OutputUnit=last.OutputUnit;p.UndoneRuns.RemoveAll(r=>r==p.CurrentRun);p.PendingRun="";p.PendingRevision="";p.ApprovedRun="";p.ActiveObjectIds=Array.Empty<string>();p.Status="Correction redone";p.Save();
// The record moves back onto the undo stack, so a later Undo can reverse this redo.
var done=Read(p);done.Add(last.Undo);Json.Save(PathFor(p),done);
redo.RemoveAt(redo.Count-1);Json.Save(RedoPath(p),redo);}
}
