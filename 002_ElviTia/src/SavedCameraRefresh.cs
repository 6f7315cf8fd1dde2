/*
 * Fingerprints the current run, the modeler and eight fixed project files as one pipe-joined
 * string, so comparing two stamps reveals any change.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Windows;
namespace ElviTia;
public static class SavedCameraRefresh {
    /// <summary>
    /// Each file adds its length and LastWriteTimeUtc ticks as "length:ticks", or "missing" when it
    /// is absent.
    /// </summary>
    public static string Stamp(Project p)=>p.CurrentRun+"|"+p.CurrentModeler+"|"+string.Join("|",new[]{"Preview/cameras.json","Preview/wall-names.json",p.CurrentRun+"/scene.json",p.CurrentRun+"/preview.stl",p.CurrentRun+"/preview-receipt.json",p.CurrentRun+"/output-units.json",p.CurrentRun+"/native-lighting.json",p.CurrentRun+"/model.blend"}.Select(relative=>{var f=new FileInfo(p.Resolve(relative));return f.Exists?f.Length+":"+f.LastWriteTimeUtc.Ticks:"missing";}));}
