/*
 * Collects and stores a user-confirmed scale reference for each source file before modeling.
 * Ensure returns a stored MeasurementInfo after revalidating it. Otherwise it asks through the
 * callback, fills missing units from the project, validates the answer and saves it on the
 * project, keyed by the file path.
 */
using System.IO;
namespace ElviTia;
public sealed class MeasurementInfo{
public string Units{get;set;}="";
public string Feature{get;set;}="";
public string Size{get;set;}="";
public string OtherSizes{get;set;}="";
/// <summary>
/// JSON-ignored alias of OtherSizes, so the value is serialized only once, under OtherSizes.
/// </summary>
[System.Text.Json.Serialization.JsonIgnore]public string OtherDimensions{get=>OtherSizes;set=>OtherSizes=value;}
public void Validate(){OutputUnits.For(Units);if(string.IsNullOrWhiteSpace(Feature)||Feature.Length>300||string.IsNullOrWhiteSpace(Size)||Size.Length>300||OtherSizes.Length>3000)throw new InvalidDataException("Specify a clearly identifiable wall/object and its known size.");}
public string Context=>"User-confirmed source units: "+Units+"\nKnown feature: "+Feature+"\nActual size: "+Size+"\nAdditional dimensions: "+OtherSizes+"\nUse these measurements as scale references. Do not silently assume a different scale.";
}
public static class Measurements{
public static async Task<MeasurementInfo> Ensure(Project p,string file,Func<string,CancellationToken,Task<MeasurementInfo?>>? ask,CancellationToken token){
if(p.Measurements.TryGetValue(file,out var existing)){existing.Validate();return existing;}
if(ask==null)throw new InvalidDataException("Measurements are required for "+Path.GetFileName(file)+". Specify units and a known dimension before modeling.");
// A null answer from the callback is treated as the user cancelling.
var m=await ask(Path.GetFileName(file),token)??throw new OperationCanceledException(token);token.ThrowIfCancellationRequested();
// An answer without units follows the project setting, resolved as ProjectUnits.ForProject does ("From drawing" is no length unit).
if(m.Units.Length==0)m.Units=ProjectUnits.ForProject(p);m.Validate();
p.Measurements[file]=m;p.Save();return m;
}
}
