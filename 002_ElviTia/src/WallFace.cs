/*
 * Builds two opposite faces for each wall code from scene objects and resolves user instructions
 * to them. Ensure writes a shared normal and side names into each wall's objects. All turns those
 * into faces and splits them into sections. Resolve matches by id first, then by name words.
 * Rename saves a new face name under a file lock.
 */
using System.Text.RegularExpressions;
namespace ElviTia;
// Resolves a user reference or assignment to exact wall sides.

public sealed record WallFace(string Id,string WallCode,string Name,double[] Normal,string[] ObjectIds){
 /// <summary>
 /// Rename treats an empty BaseId as the face's own Id.
 /// </summary>
 public string BaseId{get;init;}="";public string NameKey{get;init;}="";public WallFaceArea? Area{get;init;}
}public static class WallFaces{public static void Ensure(Scene s){foreach(var g in s.Objects.Where(o=>o.WallCode.Length>0).GroupBy(o=>o.WallCode)){var first=g.OrderByDescending(o=>o.Size.Length==3?Math.Max(o.Size[0],o.Size[1]):0).First();var n=g.Select(o=>o.WallFaceNormal).FirstOrDefault(v=>v is{Length:3}&&v.All(double.IsFinite)&&Math.Abs(v[0]*v[0]+v[1]*v[1]-1)<.001&&Math.Abs(v[2])<.001);
 // Without a stored horizontal unit normal, one comes from the largest object's Z rotation,
 // flipped so y is positive, or x when y is zero: 90° on a wide object gives (-1,0), flipped to
 // (1,0).
 if(n==null){double angle=(first.Rotation.Length==3?first.Rotation[2]:0)*Math.PI/180;bool tall=first.Size.Length==3&&first.Size[1]>first.Size[0];double x=tall?Math.Cos(angle):-Math.Sin(angle),y=tall?Math.Sin(angle):Math.Cos(angle);if(y<-1e-6||Math.Abs(y)<1e-6&&x<0){x=-x;y=-y;}n=[x,y,0];}
 // Each object gets its own copy of the normal.
 var side1=g.Select(o=>o.WallFace1Name).FirstOrDefault(n=>!string.IsNullOrWhiteSpace(n))??"Side 1 · name this room/face";var side2=g.Select(o=>o.WallFace2Name).FirstOrDefault(n=>!string.IsNullOrWhiteSpace(n))??"Side 2 · name this room/face";foreach(var o in g){o.WallFaceNormal=n.ToArray();o.WallFace1Name=side1;o.WallFace2Name=side2;}}}
/// <summary>
/// Side 2 uses the negated normal, so for code C the faces are C1 and C2.
/// </summary>
public static List<WallFace> All(Scene s){Ensure(s);return s.Objects.Where(o=>o.WallCode.Length>0).GroupBy(o=>o.WallCode).SelectMany(g=>{var first=g.First();return new WallFace[]{new(g.Key+"1",g.Key,first.WallFace1Name,first.WallFaceNormal,g.Select(x=>x.Id).ToArray()),new(g.Key+"2",g.Key,first.WallFace2Name,first.WallFaceNormal.Select(x=>-x).ToArray(),g.Select(x=>x.Id).ToArray())};}).SelectMany(f=>WallFaceSections.Split(s,f)).ToList();}
/// <summary>
/// Matches a whole token, ignoring case: 'A1' matches 'on A1' but not 'A12' or 'A1.5'.
/// </summary>
static bool Mentions(string text,string value)=>Regex.IsMatch(text,@"(?<![\p{L}\p{N}])"+Regex.Escape(value)+@"(?![\p{L}\p{N}]|\.\d)",RegexOptions.IgnoreCase);
/// <summary>
/// Reduces placeholder names to 'name this room/face'.
/// </summary>
static string Friendly(string value)=>Regex.Replace(value,@"(?i)^Side\s+[12]\s*[·—:\-]?\s*","").Trim();
/// <summary>
/// Digits are dropped, and 'Side 2 · TV wall' ends as {lcd} after synonym folding and stop-word
/// removal.
/// </summary>
static HashSet<string> Terms(string value){var words=Regex.Matches(Friendly(value).ToLowerInvariant(),@"[\p{L}\p{M}]+").Select(m=>m.Value).ToHashSet();
foreach(var group in new[]{new[]{"lcd","tv","एलसीडी","टीवी"},new[]{"sofa","couch","सोफा"},new[]{"crockery","क्रॉकरी"},new[]{"window","विंडो","खिड़की"}})if(group.Any(words.Contains)){words.ExceptWith(group);words.Add(group[0]);}
words.ExceptWith(new[]{"wall","side","face","the","unit","room","back","wali","wala","वॉल","वाली","के","की","पर"});return words;}
public static List<WallFace> Resolve(Scene scene,string instruction,IEnumerable<string>? assignedIds=null,bool? names=null){var faces=All(scene);var assigned=(assignedIds??[]).ToHashSet();
// Stale assignments fail rather than being silently dropped.
if(assigned.Any(id=>!faces.Any(f=>f.Id==id))) throw new InvalidDataException("An assigned wall side is no longer available. Choose its destination again.");
// 'Wall B2' also matches a bare 'B2'.
var matches=faces.Where(f=>assigned.Contains(f.Id)||Mentions(instruction,f.Id)||Mentions(instruction,f.Id.Replace("Wall ",""))).ToList();if(matches.Count>0)return matches;
// When names is null, word matching runs only for non-surface requests that name no furniture or
// mention a wall.
if(!(names??(!ObjectGroups.SurfaceRequest(instruction)&&(!ObjectGroups.MentionsFurniture(instruction)||Regex.IsMatch(instruction,@"(?i)\bwall\b|वॉल|दीवार"))))) return[];
HashSet<string> parents=faces.Where(f=>Mentions(instruction,f.WallCode)).Select(f=>f.WallCode).ToHashSet();
// Faces still carrying the placeholder name cannot match by words.
var named=faces.Where(f=>parents.Count==0||parents.Contains(f.WallCode)).Where(f=>Friendly(f.Name).Length>0&&!Friendly(f.Name).Equals("name this room/face",StringComparison.OrdinalIgnoreCase)).ToList();
// A face qualifies when all of its name terms appear in the instruction.
var instructionWords=Terms(instruction);var subset=named.Where(f=>Terms(f.Name).Count>0&&Terms(f.Name).IsSubsetOf(instructionWords)).ToList();
// Otherwise the face sharing the most terms wins, and a tie at the top count is ambiguous.
if(subset.Count==0){var scored=named.Select(f=>(f,matched:Terms(f.Name).Count(instructionWords.Contains))).Where(x=>x.matched>0).ToList();if(scored.Count>0){var best=scored.Where(x=>x.matched==scored.Max(y=>y.matched)).ToList();if(best.Count==1)return[best[0].f];throw Ambiguous(best.Select(x=>x.f));}}
// Faces with identical term sets cannot be told apart.
if(subset.Count>0){if(subset.GroupBy(f=>string.Join(" ",Terms(f.Name).Order())).Any(g=>g.Count()>1)) throw Ambiguous(subset);return subset;}
// Ask the user which exact face/section they mean.
if(parents.Count>0&&Regex.IsMatch(instruction,@"(?i)panel|lcd|tv|platform|cabinet|paint|wallpaper|tile|finish|cladding|पैनल|प्लेटफॉर्म|एलसीडी|रंग"))throw Ambiguous(faces.Where(f=>parents.Contains(f.WallCode)));
return[];}
static InvalidDataException Ambiguous(IEnumerable<WallFace> faces)=>new("Choose the wall side beside the reference image (Show wall previews it): "+string.Join("; ",faces.Select(f=>f.Id+" — "+f.Name))+". is needed to select it.");
/// <summary>
/// The unshared lock file and the run and timestamp check abort the rename if the project changed
/// concurrently. Names must differ, ignoring case, from other faces' names and ids. Constrained
/// sections store the name by NameKey; other faces write it to the side 1 or side 2 field of every
/// object on the wall.
/// </summary>
public static void Rename(Project p,string run,string id,string name){name=name.Trim();if(name.Length is<1 or>120||name.Any(char.IsControl))throw new InvalidDataException("Use a face name of 1–120 characters.");using var _=new FileStream(p.Resolve(".generation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);var latest=Project.Open(p.Manifest);if(latest.CurrentRun!=run||p.CurrentRun!=run||latest.Updated!=p.Updated)throw new IOException("Project changed. Reopen the project before renaming faces.");string path=p.Resolve(run+"/scene.json");var s=Json.Read<Scene>(path);WallIdentity.Ensure(s);var faces=All(s);var face=faces.Single(f=>f.Id==id);if(faces.Any(f=>f.Id!=id&&(f.Name.Equals(name,StringComparison.OrdinalIgnoreCase)||f.Id.Equals(name,StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Another face uses this name. Include the room name.");if(face.Area?.Constrained??false)s.WallSectionNames[face.NameKey]=name;else foreach(var o in s.Objects.Where(o=>o.WallCode==face.WallCode))if((face.BaseId.Length>0?face.BaseId:id)==face.WallCode+"1")o.WallFace1Name=name;else o.WallFace2Name=name;
// All writes happen before the lock is released.
Json.Save(path,s);RevisionFiles.InvalidateDraft(p);p.Save();}}
