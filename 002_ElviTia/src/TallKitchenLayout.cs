/*
 * Replaces a selected tall unit's fronts with one full-height front on a copy of the scene, then
 * passes it to LocalKitchenLibrary.Create with TallPrepared set. It first checks that the
 * selection is a single tall or pantry unit with no appliances in it.
 */
using System;using System.IO;using System.Linq;using System.Text.RegularExpressions;
namespace ElviTia;
public static class TallKitchenLayout
{
 public static Scene Create(Scene source,LocalKitchenRequest request)
 {
  var bay=LocalKitchenLibrary.Resolve(source,request.FrontId);
  if(!Regex.IsMatch(bay.Front.AssemblyName+" "+bay.Front.Label,"tall|pantry",RegexOptions.IgnoreCase))throw new IOException("Select a shutter belonging to one tall unit first.");
  var bayFronts=bay.Group.Where(LocalKitchenLibrary.IsFront).Select(o=>o.KitchenBayFront??o).ToArray();
  if(bayFronts.Length==0)throw new IOException("No tall-unit shutter bounds found.");
  // Each front's offset from the selected front is projected onto the bay axis (Ux, Uy). An offset
  // above 5, or a width more than 5 from the bay width, means a neighbouring cabinet was picked
  // up.
  if(bayFronts.Any(o=>Math.Abs((o.Position[0]-bay.Front.Position[0])*bay.Ux+(o.Position[1]-bay.Front.Position[1])*bay.Uy)>5 || Math.Abs(Math.Max(o.Size[0],o.Size[1])-bay.Width)>5))throw new IOException("Select a single tall unit, not adjacent tall cabinets.");
  // The new front spans from the lowest front bottom to the highest front top.
  var bottom=bayFronts.Min(o=>o.Position[2]);var top=bayFronts.Max(o=>o.Position[2]+o.Size[2]);
  // Collects the parts to remove: bay-keyed objects, fronts, and shelves or hardware found by
  // label.
  var ids=bay.Group.Where(o=>o.KitchenBayKey.Length>0||LocalKitchenLibrary.IsFront(o)||Regex.IsMatch(o.Label,@"\b(shelf|shelves|handle|pull|knob|drawer|basket|runner)\b",RegexOptions.IgnoreCase)).Select(o=>o.Id).ToHashSet();
  // Any appliance-labelled part not in the removal set stops the layout.
  if(bay.Group.Any(o=>!ids.Contains(o.Id)&&Regex.IsMatch(o.Label,@"\b(oven|microwave|fridge|sink|hob)\b",RegexOptions.IgnoreCase)))throw new IOException("Remove existing appliances before applying a new tall-unit layout.");
  // Work on an isolated copy of the scene.
  var s=OpeningGeometry.Copy(source);
  // The JSON round trip clones the selected front so the source scene is untouched. The clone
  // keeps the requested front Id and is cleared of its bay links.
  s.Objects.RemoveAll(o=>ids.Contains(o.Id));var front=System.Text.Json.JsonSerializer.Deserialize<SceneObject>(Json.Encode(bay.Front),Json.Options)!;front.Id=request.FrontId;front.Position[2]=bottom;front.Size[2]=top-bottom;front.KitchenBayFront=null;front.KitchenBayKey=front.KitchenPartStamp="";s.Objects.Add(front);
  // A copy of the request carries TallPrepared, so the caller's request is left unchanged.
  var staged=System.Text.Json.JsonSerializer.Deserialize<LocalKitchenRequest>(Json.Encode(request),Json.Options)!;staged.TallPrepared=true;return LocalKitchenLibrary.Create(s,staged);
 }
}
