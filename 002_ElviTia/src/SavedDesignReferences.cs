using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Windows;
namespace ElviTia;
public static class SavedDesignReferences {
    const string FileName="Renders/ChatGPT/object-references.json";
    public static List<ObjectRenderReference>Load(Project p){
        // A missing references file starts an empty list.
        var refs=File.Exists(p.Resolve(FileName))?Json.Read<List<ObjectRenderReference>>(p.Resolve(FileName)):new();
        // Modifications from before this feature have no render-time selection
        // of their own. Reconstruct including objects created by those bounded
        // wall/window edits, then correlate each changed item with its UI key.
        if(p.CurrentRun.Length==0)return refs;
        // Face ids and object ids are checked against the current run's scene.
        var scene=Json.Read<Scene>(p.Resolve(p.CurrentRun+"/scene.json"));
        var faces=WallFaces.All(scene);bool changed=false;
        // For each revision, added collects ids that are new or changed since the previous
        // revision, compared by encoded JSON. The first revision stays empty.
        for(int i=0;i<p.History.Count;i++){var rev=p.History[i];var added=new HashSet<string>();var cur=p.Resolve(rev.Run+"/scene.json");
            if(i>0&&File.Exists(cur)){var prevPath=p.Resolve(p.History[i-1].Run+"/scene.json");
                // ToDictionary throws if the earlier scene repeats an id.
                if(File.Exists(prevPath)){var old=Json.Read<Scene>(prevPath).Objects.ToDictionary(o=>o.Id);added=Json.Read<Scene>(cur).Objects.Where(o=>!old.TryGetValue(o.Id,out var q)||Json.Encode(o)!=Json.Encode(q)).Select(o=>o.Id).ToHashSet();}}
            foreach(string file in rev.Attachments??Array.Empty<string>()){
                // Attachments with no recorded target face are skipped.
                if(!p.ReferenceTargets.TryGetValue(file,out var face)||face.Length==0)continue;
                // Prefer changes actually attached to the selected wall. For
                // trim/filler edits, the boundary automatically includes a
                // newly added nearby object, not just unrelated overall bounds.
                var f=faces.FirstOrDefault(f=>f.Id==face);
                // Only added, unassigned objects near the face travel with it. If the face no
                // longer exists, none do.
                var wallIds=f==null?Array.Empty<string>():scene.Objects.Where(o=>added.Contains(o.Id)&&o.WallCode.Length==0&&UnitRevisionScope.NearFace(f,o)).Select(o=>o.Id).ToArray();
                // The group key makes repeated loads add each reference once.
                AddReference(file,face,face,wallIds,"auto:wall:"+face+":"+file);
            }
        }
        // Also capture when the structured modeler asks which range/area to
        // focus on: use the final completed window/wall change for that request.
        var q=p.Resolve("Chat/preview-edit-queue.json");
        // The fulfilling revision is the first history entry from HistoryCount onward whose
        // instruction matches the queued text.
        if(File.Exists(q)){foreach(var job in Json.Read<List<PreviewQueuedEdit>>(q).Where(j=>j.Status=="Completed"&&j.ReferenceDesign&&j.Source.Length>0)){var res=p.History.Skip(job.Entry.HistoryCount).FirstOrDefault(h=>h.Instruction==job.Entry.Text)
 ;if(res!=null&&File.Exists(p.Resolve(res.Run+"/scene.json"))){var s=Json.Read<Scene>(p.Resolve(res.Run+"/scene.json"));
                // Without an earlier scene, oldIds stays empty and no new objects are added.
                var oldIds=new HashSet<string>();if(job.Entry.HistoryCount>0){var old=p.Resolve(p.History[job.Entry.HistoryCount-1].Run+"/scene.json");if(File.Exists(old))oldIds=Json.Read<Scene>(old).Objects.Select(o=>o.Id).ToHashSet();}
                // Wall jobs key by face and file; object jobs key by chat entry.
                var ids=job.TargetIds.Concat(s.Objects.Where(o=>oldIds.Count>0&&!oldIds.Contains(o.Id)).Select(o=>o.Id)).Distinct().ToArray();string rel=Path.GetRelativePath(p.Root,job.Source);AddReference(rel,job.WallFaceId,job.Before.FirstOrDefault()?.Label??"Selected model",ids,job.WallFaceId.Length>0?"auto:wall:"+job.WallFaceId+":"+rel:"auto:object:"+job.Entry.Id);}}}
        // The file is rewritten only when a reference was added.
        if(changed)Json.Save(p.Resolve(FileName),refs);return refs;
        // Skips non-images, missing files, existing keys, and faces absent from the current scene.
        void AddReference(string path,string faceId,string name,string[]ids,string key){if(!RevisionFiles.IsImage(path)||!File.Exists(p.Resolve(path))||refs.Any(r=>r.GroupKey==key))return;var target=faces.FirstOrDefault(f=>f.Id==faceId);if(faceId.Length>0&&target==null)return;
                    // The target wall remains the subject; nearby objects added
                    // to remove an obstruction can travel with its wall view.
                    var sids=ids.Where(id=>scene.Objects.Any(o=>o.Id==id)).Concat(target?.ObjectIds??Array.Empty<string>()).Distinct().ToArray();if(sids.Length==0)return;
                    refs.Add(new(){Path=path,Name=target==null?name:target.Id+" — "+target.Name+" (this wall face only)",Ids=sids,GroupKey=key,WallFaceId=faceId});changed=true;}
    }
    public static bool Facing(Project p,RenderImage reference,double[]cameraMeters){
        // References not tied to a wall are always treated as facing.
        if(reference.WallFaceId.Length==0)return true;
        if(cameraMeters is null)throw new IOException("Refresh camera visibility for wall references.");
        var scene=Json.Read<Scene>(p.Resolve(p.CurrentRun+"/scene.json"));var face=WallFaces.All(scene).FirstOrDefault(f=>f.Id==reference.WallFaceId);
        if(face is null)return false;
        // The geometry is serialized and parsed only to read surfaceBottomCenterMm.
        using var geom=System.Text.Json.JsonDocument.Parse(Json.Encode(WallRequest.FaceGeometry(CompactPlanning.Context(scene,"",face.ObjectIds,[face.Id]),face)));
        // The camera is in metres and the point in millimetres. A camera 2 m out along the normal
        // gives 2000, which exceeds the 1 mm margin.
        var point=geom.RootElement.GetProperty("surfaceBottomCenterMm").EnumerateArray().Select(x=>x.GetDouble()).ToArray();
        // Separate a camera from and facing a wall by 1 mm so every valid
        // side-elevation comparison has a material separation margin. A tied
        // result would otherwise be too close to trust as direction visibility.
        return Enumerable.Range(0,3).Sum(i=>(cameraMeters[i]*1000-point[i])*face.Normal[i])>1;
    }
}
