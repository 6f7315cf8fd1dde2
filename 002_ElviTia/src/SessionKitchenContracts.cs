/*
 * Sorts a scene object into a cabinet category from its label and assembly text, and checks a
 * design name against the local library cards for that category. Also defines a preset record and
 * an options holder for kitchen edits.
 */
using System.Linq;

namespace ElviTia;
public static class KitchenContext{
 public static string Category(SceneObject front){string text=front.Label+" "+front.AssemblyName+" "+front.AssemblyId;
  // Checks run in this order and ignore case, so text containing both "tall" and "upper" counts as
  // an Upper cabinet; unmatched text is a Base cabinet.
  return System.Text.RegularExpressions.Regex.IsMatch(text,"(?i)loft")?"Loft":
  System.Text.RegularExpressions.Regex.IsMatch(text,"(?i)upper|overhead|wall cabinet")?"Upper cabinet":
  System.Text.RegularExpressions.Regex.IsMatch(text,"(?i)tall|pantry")?"Tall unit":"Base cabinet";}
 /// <summary>
 /// Lofts are checked against the Upper cabinet cards.
 /// </summary>
 public static bool Allows(SceneObject front,string design){string category=Category(front);if(category=="Loft")category="Upper cabinet";
  return LocalKitchenLibrary.Cards.Any(c=>c.Category==category&&c.Name==design);}
}
public sealed record KitchenPreset(string Category,string Name,string Detail);
public sealed class KitchenEditOptions{public bool Resize{get;set;}public string Category{get;set;}="Base cabinet";public string Preset{get;set;}="Keep layout / resize";
 public double Width{get;set;}public double Depth{get;set;}public double Height{get;set;}
 public string Front{get;set;}="Keep existing";public string Handle{get;set;}="Keep existing";public int Count{get;set;}=3;public string Notes{get;set;}="";public string Section{get;set;}="";}
