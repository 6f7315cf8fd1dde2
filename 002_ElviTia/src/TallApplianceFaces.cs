/*
 * Finds the library card for the requested design, works out which appliance faces it needs, makes
 * sure each exists as a project texture, and stores the asset Ids on the request. Single throws if
 * no card, or more than one, has that name.
 */
using System;using System.IO;using System.Linq;using System.Windows;using System.Windows.Media;using System.Windows.Media.Imaging;
namespace ElviTia;
public static class TallApplianceFaces
{
 public static void Attach(Project project,LocalKitchenRequest request)
 {
  var kind=LocalKitchenLibrary.Cards.Single(c=>c.Name==request.Design).Kind;
  string[] faces=kind=="tallboth"?["microwave","otg"]:[kind=="tallmicro"?"microwave":"otg"];
  // Only faces not yet in the library are counted, so the limit is checked before anything is
  // imported. For example, 29 assets with both faces missing gives 31, which throws.
  if(project.Assets.Count+faces.Count(k=>!project.Assets.Any(a=>a.Name=="Console3D built-in "+k+" face v1"&&a.Kind=="texture"))>30)throw new IOException("Free space for appliance textures in the project library first (30 asset limit).");
  // Reuses a texture with the same name and kind, or imports the bundled image and then looks up
  // the new asset's Id by name.
  string Pick(string k){var name="Console3D built-in "+k+" face v1";var existing=project.Assets.FirstOrDefault(a=>a.Name==name&&a.Kind=="texture");if(existing is not null){if(!File.Exists(project.Resolve(existing.Path)))throw new IOException("The saved appliance texture is missing. Restore the project asset first.");return existing.Id;}var src=Path.Combine(AppContext.BaseDirectory,"BuiltInLibrary",k+"-face.png");if(!File.Exists(src))throw new IOException("Built-in appliance image missing. Run from the complete application folder.");AssetLibrary.Add(project,[new LibraryCandidate("texture",src,name,"")]);return project.Assets.Single(a=>a.Name==name&&a.Kind=="texture").Id;}
  if(kind is "tallmicro" or "tallboth")request.MicrowaveTexture=Pick("microwave");
  if(kind is "talloven" or "tallboth")request.OvenTexture=Pick("otg");
 }
}
