/*
 * Checks a selection of saved scene objects, measures its footprint and height, and turns kitchen
 * design choices into one bounded text instruction. The window calls Parts and Size once to fill
 * its default dimension boxes. When the user confirms, it calls Prompt, which runs Parts and Size
 * again before checking the options and building the text. The static Sections, Categories,
 * Fronts, Handles and Presets arrays supply the dialog's choices, and Prompt uses the same arrays
 * to check what it receives. The result is stored in Instructions, and DialogResult is set only
 * when Prompt returns without throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace ElviTia;
public static class KitchenDesign {
 /// <summary>
 /// Prompt compares sections by exact string, and Sections[0] is the only section that allows
 /// resizing. Editing this text changes both the validation and the wording of the instruction.
 /// </summary>
 public static readonly string[]Sections=["Whole selected assembly","Left section (facing cabinet)","Middle section (facing cabinet)","Right section (facing cabinet)"];
 /// <summary>
 /// The dialog offers these arrays as its choices, and Prompt accepts only values found in them.
 /// "Keep existing" comes first, so a combo box at its default index 0 selects it.
 /// </summary>
 public static readonly string[]Categories=["Base cabinet","Upper cabinet","Tall unit","Corner cabinet","Platform / countertop"], Fronts=["Keep existing","Solid shutter","Aluminium profile + clear glass","Aluminium profile + frosted glass","Aluminium profile + fluted glass","Open shelves"], Handles=["Keep existing","Standard handle","Edge/profile handle","Recessed pull","Push-to-open"];
 /// <summary>
 /// Each preset is identified by its Category and Name together. Its Detail text is shown in the
 /// dialog and inserted into the instruction. Prompt also tests some preset names literally
 /// ("stack", "Wicker basket unit", "Internal pantry drawers", the glass and lift-up names), so
 /// renaming one can silently drop its check.
 /// </summary>
 public static readonly KitchenPreset[]Presets=[new("Base cabinet","Drawer / trolley stack","Replace doors/interior with the chosen number of separate drawers/trolleys; use shallow cutlery at top and deeper storage below. Fit fronts, boxes/baskets, runners and handles inside the available carcass."),new("Base cabinet","Bottle / spice pull-out","One narrow pull-out frame with tiered bottle/spice baskets; derive width from this bay."),new("Base cabinet","Wicker basket unit","Chosen number of wicker-look pull-out basket inserts and supports."),new("Base cabinet","Pot and pan drawers","Deep drawers with separate boxes and pan storage dividers."),new("Base cabinet","Cutlery organiser","Retain cabinet front/layout and add a compartmented insert in its top drawer; if no drawer exists convert only the top bay."),new("Base cabinet","Waste / recycling pull-out","Pull-out bin unit with removable bin geometry and access; preserve sink plumbing clearance if present."),new("Base cabinet","Under-sink storage","U-shaped/shallow storage avoiding the existing sink bowl and plumbing zone; preserve sink and countertop."),new("Base cabinet","Shelves + shutters","Chosen number of internal shelf levels with hinged shutters."),new("Upper cabinet","Profile glass shutters","Replace selected cabinet fronts with aluminium-profile framed glass shutters; keep internal shelves and carcass."),new("Upper cabinet","Hydraulic lift-up","Lift-up shutter with simplified lift arms; retain usable internal shelves and check ceiling clearance."),new("Upper cabinet","Bi-fold lift-up","Two folding front panels with simplified lift mechanism; keep closed in the saved scene."),new("Upper cabinet","Dish / plate rack","Plate rack, glass shelf and drip tray within this cabinet; no new sink or plumbing."),new("Upper cabinet","Open display shelves","Remove obsolete front shutters and handles; provide selected shelf count."),new("Upper cabinet","Lockable cabinet","Enclosed shutter with visible lock fitting and shelves; conceptual locker, not a certified safe."),new("Tall unit","Microwave bay","Insert a dedicated microwave bay and appliance representation; preserve other bays."),new("Tall unit","OTG / built-in oven bay","Insert a dedicated OTG/oven bay and appliance representation; do not assume a countertop OTG permits enclosed installation."),new("Tall unit","Microwave + oven","Separate accessible microwave and oven bays without overlap, with storage in the remaining height."),new("Tall unit","Pantry pull-out","Tall pantry frame with tiered baskets and front; maintain full pull-out access."),new("Tall unit","Internal pantry drawers","Chosen number of full-extension internal drawer levels behind cabinet doors."),new("Tall unit","Appliance garage","Accessible appliance storage bay with retracting/rolling shutter representation; no unrequested appliances."),new("Corner cabinet","Swing-out corner baskets","Corner trays/baskets with simplified swing-out supports and door access; match actual left/right corner."),new("Corner cabinet","Carousel / rotating trays","Rotating corner trays on a central support inside the actual corner footprint."),new("Corner cabinet","Blind-corner pull-out","Linked pull-out baskets accessing the blind corner; do not overlap the neighboring cabinet."),new("Platform / countertop","Granite finish","Change selected countertop finish to granite; retain its shape, thickness and existing cutouts."),new("Platform / countertop","Quartz finish","Change selected countertop finish to quartz; retain shape, thickness and cutouts."),new("Platform / countertop","Solid surface finish","Change selected countertop to a solid-surface appearance; preserve all openings."),new("Platform / countertop","Edge profile","Apply a restrained rounded edge to the exposed countertop edge, radius bounded by half its thickness; preserve cutouts.")];
 /// <summary>
 /// Every id must exist in the scene. Each id is expanded to its whole group, and duplicates are
 /// removed through the set, while the returned parts keep scene order. Any part with a WallCode,
 /// or whose category is exactly wall, floor or ceiling in any case, rejects the whole selection.
 /// The parts must then form exactly one group when rebuilt as a temporary scene. Failures throw
 /// IOException, whose message the dialog shows.
 /// </summary>
 public static SceneObject[] Parts(Scene scene,string[] selected){if(selected.Length==0||selected.Any(id=>!scene.Objects.Any(o=>o.Id==id)))throw new IOException("Select one saved cabinet or platform first.");var ids=selected.SelectMany(id=>PreviewSelection.Group(scene,id)).ToHashSet();var parts=scene.Objects.Where(o=>ids.Contains(o.Id)).ToArray();if(parts.Any(o=>o.WallCode.Length>0||Regex.IsMatch(o.Category,"(?i)^(wall|floor|ceiling)$")))throw new IOException("Select a cabinet or platform, not structural geometry.");if(ObjectGroups.Build(new Scene{Objects=parts.ToList()}).Count!=1)throw new IOException("Select one cabinet assembly at a time. Multiple cabinets cannot share one design selection.");return parts;}
 /// <summary>
 /// Labels and assembly names are tested in a fixed order, and the first match wins. For example,
 /// "corner pantry" gives Tall unit because tall and pantry are tested first. "Platform over base
 /// cabinet" gives Base cabinet, because platform only counts when neither cabinet nor carcass
 /// appears.
 /// </summary>
 public static string Detect(SceneObject[] parts){var text=string.Join(" ",parts.Select(p=>p.Label+" "+p.AssemblyName));if(Regex.IsMatch(text,"(?i)tall|pantry"))return"Tall unit";if(Regex.IsMatch(text,"(?i)corner"))return"Corner cabinet";if(Regex.IsMatch(text,"(?i)upper|overhead|wall cabinet|loft"))return"Upper cabinet";if(Regex.IsMatch(text,"(?i)countertop|platform|worktop")&&!Regex.IsMatch(text,"(?i)cabinet|carcass"))return"Platform / countertop";return"Base cabinet";}
 /// <summary>
 /// The part with the largest volume sets the reference frame through its Z rotation a. Each part's
 /// four footprint corners are turned by that part's own Z rotation b, offset from its centre, and
 /// then rotated by -a into the reference frame. Width and depth are the extents along the
 /// reference X and Y axes. A single 600 by 560 part rotated 90 degrees therefore still measures
 /// 600 wide and 560 deep. Any X or Y rotation above 0.01 degrees stops the measurement.
 /// </summary>
 public static(double Width,double Depth,double Height)Size(SceneObject[] parts){var p=parts.MaxBy(q=>q.Size[0]*q.Size[1]*q.Size[2]);var a=p.Rotation[2]*Math.PI/180;var pts=new List<(double X,double Y)>();foreach(var o in parts){if(o.Rotation.Take(2).Any(v=>Math.Abs(v)>.01))throw new IOException("Tilted assemblies need the normal instructions editor.");var b=o.Rotation[2]*Math.PI/180;foreach(double lx in new[]{-o.Size[0]/2,o.Size[0]/2})foreach(double ly in new[]{-o.Size[1]/2,o.Size[1]/2}){var x=o.Position[0]+lx*Math.Cos(b)-ly*Math.Sin(b);var y=o.Position[1]+lx*Math.Sin(b)+ly*Math.Cos(b);pts.Add((x*Math.Cos(a)+y*Math.Sin(a),-x*Math.Sin(a)+y*Math.Cos(a)));}}
 // Height runs from the lowest Position[2] to the highest Position[2]+Size[2]. For example, a
 // carcass at 0 with height 720 and a top at 720 with thickness 40 give 760.
 return(pts.Max(q=>q.X)-pts.Min(q=>q.X),pts.Max(q=>q.Y)-pts.Min(q=>q.Y),parts.Max(q=>q.Position[2]+q.Size[2])-parts.Min(q=>q.Position[2]));}
 /// <summary>
 /// Parts and Size run again here, so the scene is re-validated at submit time. "Keep layout /
 /// resize" is the only design name accepted without a preset, and Count must be 1 to 8. Without
 /// Resize, the measured envelope replaces the Width, Depth and Height in the options. Resizing is
 /// allowed only for the whole assembly, and each dimension must be finite and greater than 0, up
 /// to 10000 mm. N writes up to three decimals with a dot, for example 1200.5, whatever the
 /// machine's culture.
 /// </summary>
 public static string Prompt(Scene scene,string[] ids,KitchenEditOptions o){var original=Size(Parts(scene,ids));var preset=Presets.FirstOrDefault(p=>p.Category==o.Category&&p.Name==o.Preset);if(!Categories.Contains(o.Category)||(preset==null&&o.Preset!="Keep layout / resize")||!Fronts.Contains(o.Front)||!Handles.Contains(o.Handle)||o.Count<1||o.Count>8)throw new IOException("Choose valid kitchen design options and a count from 1 to 8.");var w=o.Resize?o.Width:original.Width;var d=o.Resize?o.Depth:original.Depth;var h=o.Resize?o.Height:original.Height;if(!Sections.Contains(o.Section))throw new IOException("Choose the cabinet section before submitting: whole assembly, left, middle or right.");if(o.Resize&&o.Section!=Sections[0])throw new IOException("Resize a single selected cabinet using Whole selected assembly; section-only changes preserve the overall size.");if(new[]{w,d,h}.Any(v=>!double.IsFinite(v)||v<=0||v>10000))throw new IOException("Dimensions must be positive and at most 10,000 mm.");string N(double n)=>n.ToString("0.###",CultureInfo.InvariantCulture);
  // Every category except platforms needs at least 100 mm in each dimension. Stacked presets
  // reserve 60 mm and need at least 80 mm per item. With h=720 and 8 drawers the result is
  // (720-60)/8=82.5, which passes. With h=600 it is 67.5, which is rejected.
  if(o.Category!="Platform / countertop"&&(w<100||d<100||h<100))throw new IOException("Selected envelope is too small for a cabinet. Check the complete selection.");if((o.Preset.Contains("stack")||o.Preset=="Wicker basket unit"||o.Preset=="Internal pantry drawers")&&(h-60)/o.Count<80)throw new IOException("Too many drawers/baskets for the available height. Reduce their count.");
  // The glass shutter preset accepts only a glass front or Keep existing.
  if(o.Preset=="Profile glass shutters"&&o.Front is "Solid shutter" or "Open shelves")throw new IOException("Choose a glass front or Keep existing for the glass shutter preset.");
  if(o.Preset is"Hydraulic lift-up"or"Bi-fold lift-up"&&o.Front=="Open shelves")throw new IOException("Lift-up hardware requires a shutter front.");
  // Without a matching preset, for example "Keep layout / resize", a generic preserve-the-layout
  // sentence takes the place of Detail. Notes are inserted as typed, between the fixed rules and
  // the section statement.
  var prompt="KITCHEN SELECTED-ASSEMBLY DESIGN. Category: "+o.Category+". Design: "+o.Preset+". "+(preset?.Detail??"Preserve the existing internal layout and materials unless the options below change them.")+" Count of drawers/baskets/shelf levels where applicable: "+o.Count+". Front: "+o.Front+". Handle: "+o.Handle+". "+(o.Resize?$"Explicitly resize ONLY the selected assembly to local width {N(w)}, depth {N(d)}, height {N(h)} mm, anchored at existing XY center and bottom elevation. Preserve rotation. Check fit against neighboring cabinets, countertop and openings; if resizing requires changing an unselected item, ask rather than altering it. ":"Keep the exact existing envelope, position and rotation. ")+"Replace selected parts in place; do not duplicate the cabinet or rebuild the kitchen. Preserve every unrelated assembly, countertop, sink, hob, walls and openings. If a separately modeled countertop is unselected, do not resize it. If selected geometry includes multiple physical bays in one assembly and the intended bay is unclear, ask which bay instead of converting the entire run. Keep carcass when compatible; remove obsolete fronts/hardware only as required. Frame glass infill separately with restrained opacity. For Profile glass shutters with Keep existing front, use clear glass in aluminium profiles. Keep existing appearance for other Keep existing options. For drawer counts use complete separate fronts/boxes or baskets, runners, reveals and handles. Mechanical hardware is concept geometry, not a certified mechanism or animation. Appliance bays must follow provided model dimensions and ventilation requirements; otherwise disclose concept-only assumptions and do not claim cabinet-safe OTG installation. No unrequested appliances, lofts or adjacent cabinets. "+o.Notes+" Explicit user-selected section: "+o.Section+". Left/right are while facing the cabinet front. Apply this design only to that section, retaining other sections/fronts exactly. Whole selected assembly means all bays of the selected assembly, not one bay. This section decision has already been made locally; do not ask the same choice again. Resolve actual bay geometry from selected parts; clarify only if the chosen section cannot be identified or physically fit.";
  // The 4000-character limit applies to the whole text. Only the notes vary in length without
  // bound, so the message blames them.
  if(prompt.Length>4000)throw new IOException("Optional notes are too long.");return prompt;}
}
public sealed partial class KitchenDesignWindow:Window{
 /// <summary>
 /// Instructions stays empty until a confirmed submit succeeds.
 /// </summary>
 public string Instructions{get;private set;}="";
 /// <summary>
 /// The factor converts typed values from the display unit to millimetres, the unit Prompt checks
 /// against. An invalid selection throws here, before any control is built.
 /// </summary>
 public KitchenDesignWindow(Scene scene,string[] ids,string units){var factor=OutputUnits.For(units).MillimetersPerUnit;var size=KitchenDesign.Size(KitchenDesign.Parts(scene,ids));var panel=new StackPanel{Margin=new Thickness(18)};Width=620;Height=650;Title="Design selected cabinet";
  // Helpers add controls to the panel in call order, so the order of these calls sets the layout.
  Text("Changes cabinet/platform in place; locate and save the AlGuide for price.");var type=KitchenDesign.Detect(KitchenDesign.Parts(scene,ids));
  // Every row starts at its first item. The preset list holds only "Keep layout / resize" until
  // RefreshPresets runs at the end of the constructor.
  var category=AddChoiceRow("Design category",KitchenDesign.Categories);var preset=AddChoiceRow("Specific design",["Keep layout / resize"]);var section=AddChoiceRow("Section to design",KitchenDesign.Sections);var front=AddChoiceRow("Changed front",KitchenDesign.Fronts);
  var handle=AddChoiceRow("Changed handle",KitchenDesign.Handles);
  // The dimension boxes are placed in the three-column grid and start disabled, showing the
  // measured size in the chosen unit.
  var count=AddChoiceRow("Number of drawers / baskets / shelves",Enumerable.Range(1,8).Select(n=>n.ToString()));var description=Text("Retain the layout; optionally change size or front finish.");var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=3};var width=AddDimensionBox("Width",size.Width);var depth=AddDimensionBox("Depth",size.Depth);var height=AddDimensionBox("Height",size.Height);var resize=new CheckBox{Content="Resize this selection",Margin=new Thickness(0,10,0,0)};var notes=new TextBox{Height=90,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,Margin=new Thickness(0,12,0,0)};
  // The grid is added after the resize box, so the checkbox appears above the dimensions.
  panel.Children.Add(resize);panel.Children.Add(grid);panel.Children.Add(notes);
  // Changing category rebuilds the preset list and resets it to "Keep layout / resize". For
  // platforms, the front, handle and count rows are disabled. Submit then sends "Keep existing"
  // for front and handle, but it still reads count from its current selection.
  void RefreshPresets(){preset.ItemsSource=new[]{"Keep layout / resize"}.Concat(KitchenDesign.Presets.Where(p=>p.Category==(string)category.SelectedItem).Select(p=>p.Name)).ToArray();preset.SelectedIndex=0;var platform=(string)category.SelectedItem=="Platform / countertop";front.IsEnabled=handle.IsEnabled=count.IsEnabled=!platform;UpdateDescription();}
  // The description falls back to the same default text when the chosen preset has no match.
  category.SelectionChanged+=(_,_)=>RefreshPresets();preset.SelectionChanged+=(_,_)=>UpdateDescription();void UpdateDescription()=>description.Text=KitchenDesign.Presets.FirstOrDefault(p=>p.Category==(string)category.SelectedItem&&p.Name==(string)preset.SelectedItem)?.Detail??"Retain the layout; optionally change size or front finish.";
  // Unchecking only disables the boxes; their typed text remains and is ignored on submit.
  resize.Checked+=(_,_)=>width.IsEnabled=depth.IsEnabled=height.IsEnabled=true;resize.Unchecked+=(_,_)=>width.IsEnabled=depth.IsEnabled=height.IsEnabled=false;
  var error=new TextBlock{Foreground=System.Windows.Media.Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
  var ok=new Button{Content="Enter instructions",IsDefault=true,Width=160,Height=32,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};
  // The unselected-section guard comes first, so no request is built without a section. Typed
  // sizes are parsed in the display unit and multiplied by factor. Format and invalid-operation
  // errors become one generic dimension message, and other exceptions show their own text.
  // DialogResult is set only after Prompt returns, so any error leaves the dialog open with the
  // message shown.
  ok.Click+=(_,_)=>{try{if(section.SelectedItem==null)throw new IOException("Choose Whole assembly, Left, Middle or Right section first. No request has been sent.");Instructions=KitchenDesign.Prompt(scene,ids,new KitchenEditOptions{Category=(string)category.SelectedItem!,Preset=(string)preset.SelectedItem!,Front=front.IsEnabled?(string)front.SelectedItem!:"Keep existing",Handle=handle.IsEnabled?(string)handle.SelectedItem!:"Keep existing",Count=int.Parse((string)count.SelectedItem!),Resize=resize.IsChecked==true,Width=resize.IsChecked==true?ParseDimension(width):size.Width,Depth=resize.IsChecked==true?ParseDimension(depth):size.Depth,Height=resize.IsChecked==true?ParseDimension(height):size.Height,Notes=notes.Text,Section=(string)section.SelectedItem!});DialogResult=true;}catch(Exception x){error.Text=x is FormatException or InvalidOperationException?"Enter valid dimensions for the selected unit.":x.Message;}double ParseDimension(TextBox b)=>RoomSetup.ParseHeight(b.Text,units,"Cabinet size")!.Value*factor;};
  // The scroll viewer lets the fixed 650-pixel-high window reach every control.
  panel.Children.Add(ok);panel.Children.Add(error);Content=new System.Windows.Controls.ScrollViewer{Content=panel};
  TextBlock Text(string text){var b=new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,4)};panel.Children.Add(b);return b;}
  ComboBox AddChoiceRow(string label,IEnumerable<string> choices){panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,8,0,4)});var b=new ComboBox{ItemsSource=choices.ToArray(),SelectedIndex=0};panel.Children.Add(b);return b;}
  // Boxes are added to the grid, not the panel. RefreshPresets runs last, after all handlers are
  // attached, so the first category's presets and description are filled in.
  TextBox AddDimensionBox(string label,double value){var stack=new StackPanel{Margin=new Thickness(0,0,10,0)};stack.Children.Add(new TextBlock{Text=label+" ("+DimensionDisplay.UnitLabel(units)+")"});var box=new TextBox{Text=DimensionDisplay.FromMillimeters(value,units),IsEnabled=false};stack.Children.Add(box);grid.Children.Add(stack);return box;}RefreshPresets();
 }
}
