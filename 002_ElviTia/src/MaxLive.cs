/*
 * Drives a running 3ds Max session through JSON files in the project's Live folder. Prepare writes
 * Live/config.json with a fresh session id, plus a MAXScript launcher that loads the Python
 * bridge. Send then drops one request file per call into Live/requests and polls Live/results for
 * the answer with the same name. Refresh and Context build on the scene index that Send returns.
 */
using System.IO;
using System.Text;
using System.Text.Json;
namespace ElviTia;
public static class MaxLive{
public static string Prepare(Project p){if(p.CurrentRun.Length==0||p.CurrentModeler!="3ds Max")throw new InvalidOperationException("Open an existing MAX project/model first.");
string tx=p.Resolve("Live/transaction.json");
if(File.Exists(tx)){using var j=JsonDocument.Parse(File.ReadAllText(tx));var s=j.RootElement.GetProperty("status").GetString();if(s=="preview"||s=="building")throw new IOException("Resolve the pending preview before reconnecting. Its recovery checkpoint is recorded in Live/transaction.json.");}
// Every call mints a new session id, so a bridge left over from an earlier connect no longer
// matches config.json, and Send rejects its status file.
var cfg=p.Resolve("Live/config.json");var session=Guid.NewGuid().ToString("N");Json.Save(cfg,new{root=p.Root,run=WorkingModel.Current(p),session});
string script=RuntimeTemplates.Materialize("live_bridge.py",p.Resolve("Live/Runtime"));
// The Python first stops any bridge already loaded as elvitia_live, refusing if that bridge holds
// a transaction. It then loads the materialized script under that name and calls connect with the
// config path. Both paths are JSON-serialized, so they arrive as quoted, escaped string literals.
string cmd="import sys,importlib.util\nold=sys.modules.get('elvitia_live')\nif old and old._bridge:\n if old._bridge.transaction: raise RuntimeError('Apply or discard pending preview first')\n old._bridge.timer.stop()\nspec=importlib.util.spec_from_file_location('elvitia_live',"+JsonSerializer.Serialize(script)+")\nm=importlib.util.module_from_spec(spec)\nsys.modules['elvitia_live']=m\nspec.loader.exec_module(m)\nm.connect("+JsonSerializer.Serialize(cfg)+")";
// MAXScript strings cannot safely carry these JSON/Python quoting rules on ordinary Windows paths.
string encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(cmd));
string launch=p.Resolve("Live/Connect Console3D.ms");
// Base64 text is plain ASCII, so the launcher can be written as ASCII and the command passes
// through one MAXScript string unchanged.
File.WriteAllText(launch,"python.Execute \"import base64;exec(base64.b64decode('"+encoded+"').decode('utf-8'))\"",Encoding.ASCII);return launch;}
public static async Task<JsonElement> Send(Project p,string action,Dictionary<string,object>? arguments,CancellationToken token){
var cfgPath=p.Resolve("Live/config.json");if(!File.Exists(cfgPath))throw new InvalidOperationException("Use Connect Max and run its connector script in 3ds Max first.");
using var cfg=JsonDocument.Parse(File.ReadAllText(cfgPath));string session=cfg.RootElement.GetProperty("session").GetString()!;
string statusPath=p.Resolve("Live/status.json");
if(!File.Exists(statusPath))throw new IOException("Max connector is not running. Run Connect Console3D.ms inside Max.");
// The connector counts as alive only if its status carries this session and its time is at most 15
// seconds old; a time 20 seconds behind now fails even when the session matches.
using(var status=JsonDocument.Parse(File.ReadAllText(statusPath))){if(status.RootElement.GetProperty("session").GetString()!=session||DateTimeOffset.UtcNow.ToUnixTimeSeconds()-status.RootElement.GetProperty("time").GetDouble()>15)throw new IOException("Max connector is disconnected or busy. Wait for Max, then reconnect if needed.");}
token.ThrowIfCancellationRequested();
string id=DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff")+"-"+Guid.NewGuid().ToString("N");
string req=p.Resolve("Live/requests/"+id+".json"),res=p.Resolve("Live/results/"+id+".json");
var data=arguments??new();data["action"]=action;data["session"]=session;Json.Save(req,data);
var deadline=DateTime.UtcNow.AddMinutes(20);bool cancelSent=false;
while(DateTime.UtcNow<deadline){
 // On cancellation the .cancel marker is written only once and polling continues, because the
 // eventual result decides what this call reports.
 if(token.IsCancellationRequested&&!cancelSent){File.WriteAllText(req+".cancel","cancel");cancelSent=true;}
 if(File.Exists(res)){string t=await File.ReadAllTextAsync(res,CancellationToken.None);using var doc=JsonDocument.Parse(t);var root=doc.RootElement.Clone();
  if(!root.GetProperty("ok").GetBoolean()){if(cancelSent)throw new OperationCanceledException(token);throw new IOException("Max connector: "+root.GetProperty("error").GetString());}
 // A successful answer that arrives after cancellation still counts for commit and restore. For
 // any other action the call ends as cancelled, and a preview is first rolled back by sending
 // discard with this request's run argument, using CancellationToken.None.
 if(cancelSent&&action is not"commit"and not"restore"){if(action=="preview")await Send(p,"discard",new(){["run"]=data["run"]},CancellationToken.None);throw new OperationCanceledException(token);}
 return root.GetProperty("data").Clone();}
 await Task.Delay(300);}
File.WriteAllText(req+".cancel","timeout");
throw new TimeoutException("Max did not respond. The operation outcome is unknown; inspect Live/transaction.json and Max before retrying. Do not assume the main file is unchanged.");}
public static async Task<JsonElement> Refresh(Project p,CancellationToken token){var data=await Send(p,"index",null,token);p.LiveSceneRevision=data.GetProperty("revision").GetInt64();return data;}
public static string Context(Project p,JsonElement index){
var sel=index.GetProperty("objects").EnumerateArray().Where(o=>p.ActiveObjectIds.Contains(o.GetProperty("id").GetString())).ToList();
// Each stored object id must still be found in the index. An empty match fails, and so does a
// count below ActiveObjectIds.Length, which means some id vanished.
if(sel.Count==0||sel.Count!=p.ActiveObjectIds.Length)throw new InvalidDataException("Select the target objects in Max and click Use Max selection. The old selection is empty or no longer exists.");
if(sel.Count>120)throw new InvalidDataException("Select up to 120 target objects, or one unit at a time.");
if(sel.Any(o=>o.TryGetProperty("inspectionError",out _)))throw new InvalidDataException("Some selected objects cannot be inspected. Select readable geometry or a supported asset.");
// Objects with a non-empty logicalId are generated and collected as distinct IDs. Those with an
// empty or null logicalId are native Max nodes, recorded by name and as an id-to-name map.
p.ActiveGeneratedIds=sel.Select(o=>o.GetProperty("logicalId").GetString()??"").Where(s=>s.Length>0).Distinct().ToArray();
p.ActiveNativeNames=sel.Where(o=>string.IsNullOrEmpty(o.GetProperty("logicalId").GetString())).Select(o=>o.GetProperty("name").GetString()).ToArray();
p.ActiveNativeTargets=sel.Where(o=>string.IsNullOrEmpty(o.GetProperty("logicalId").GetString())).ToDictionary(o=>o.GetProperty("id").GetString()!,o=>o.GetProperty("name").GetString()!);
return CompactPlanning.Encode(new{unitSystem=index.GetProperty("unitSystem").GetString(),systemScale=index.GetProperty("systemScale").GetDouble(),activeRoom=p.ActiveRoom,selectedObjects=sel.Select(o=>o.Clone()),instructions="Only selected stable IDs are editable. Generated logical IDs use scene patches. Original native nodes use nativeEdits with nodeId plus the current nodeName. Respect group/parent relationships; clarify if incomplete."});}}
