/*
 * Turns a user's wardrobe redesign choices into one plain-text instruction for replacing a
 * selected wardrobe assembly in a Scene, and supplies the WPF dialog that collects those choices.
 * The dialog packs its preset and field values into WardrobeOptions and passes them to
 * WardrobeDesign.Prompt on every edit. Prompt checks the selection and each option, measures the
 * existing footprint with Footprint, and converts inch values to millimetres in the text. A Prompt
 * exception clears Instructions and disables the apply button, so a caller that gets DialogResult
 * true has a validated instruction. A small data type for window-covering requests sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ElviTia;

/// <summary>
/// Door holds "sliding", "hinged" or "none" in the shown presets; Loft or FullHeight carry the top
/// to the ceiling, Open drops all shutters, and Side reserves part of the width for open shelves.
/// </summary>
public sealed record WardrobePreset(string Name,string Door,bool Loft,bool FullHeight,bool Open=false,bool Side=false);

/// <summary>
/// Heights and border are in inches; Prompt rejects out-of-range values, and each string must
/// exactly match one of the choices listed in Prompt.
/// </summary>
public sealed class WardrobeOptions
{
    /// <summary>
    /// Preset indexes WardrobeDesign.Presets; CeilingInches starts at 0, which fails Prompt's
    /// 24–300 check, so it must always be set.
    /// </summary>
    public int Preset{get;set;}public double CeilingInches{get;set;}
    public double HeightInches{get;set;}=84;public int Shutters{get;set;}=2;public int LoftShutters{get;set;}=4;public double BorderInches{get;set;}=2;
    public string BorderSides{get;set;}="Sides and top";
    public string ShelfSide{get;set;}="Right";
    public string Finish{get;set;}="Keep existing";
    public string Interior{get;set;}="Hanging, shelves and drawers";
}

public static class WardrobeDesign
{
    /// <summary>
    /// Only objects with no wall code count, and the pattern matches case-insensitively against the
    /// label and assembly name joined by a space.
    /// </summary>
    public static bool IsWardrobe(SceneObject o) => o.WallCode.Length==0 && Regex.IsMatch(o.Label+" "+o.AssemblyName,"(?i)wardrobe|almirah|closet|वार्डरोब|अलमारी");
    /// <summary>
    /// Converts wall height to inches by a unit factor, so 10 with "Feet" gives 120; a null height
    /// or unrecognised unit string gives 0.
    /// </summary>
    public static double Ceiling(RoomSetup r)=>(r.WallHeight??0)*(r.Units=="Feet"?12:r.Units=="Inches"?1:r.Units=="Millimeters"?.039370078740157477:r.Units=="Centimeters"?.3937007874015748:r.Units=="Meters"?39.37007874015748:0);
    public static readonly WardrobePreset[] Presets=
    [
        new("Sliding + loft","sliding",true,false),new("Full-height sliding","sliding",false,true),
        new("Sliding without loft","sliding",false,false),new("Openable + loft","hinged",true,false),
        new("Full-height openable","hinged",false,true),new("Openable without loft","hinged",false,false),
        new("Open wardrobe","none",false,false,true),new("Wardrobe + side shelves","hinged",false,false,false,true),
    ];
    /// <summary>
    /// Takes the yaw of the largest-volume part as the reference frame and rotates every part's
    /// four XY corners into it, then measures the bounding box. For a single 1200 by 600 part at
    /// 90°, the corners return to its own frame, giving (1200, 600). Needs at least one part, since
    /// First throws on an empty array.
    /// </summary>
    public static (double Width,double Depth) Footprint(SceneObject[] parts)
    {
        var yaw=parts.OrderByDescending(p=>p.Size[0]*p.Size[1]*p.Size[2]).First().Rotation[2]*Math.PI/180;
        var points=new List<(double X,double Y)>();
        // Each corner is first rotated by its part's own yaw and offset by its position, then
        // rotated by the negative reference yaw.
        foreach(var p in parts){var a=p.Rotation[2]*Math.PI/180;foreach(var x in new[]{-p.Size[0]/2,p.Size[0]/2})foreach(var y in new[]{-p.Size[1]/2,p.Size[1]/2}){var wx=p.Position[0]+x*Math.Cos(a)-y*Math.Sin(a);var wy=p.Position[1]+x*Math.Sin(a)+y*Math.Cos(a);points.Add((wx*Math.Cos(yaw)+wy*Math.Sin(yaw),-wx*Math.Sin(yaw)+wy*Math.Cos(yaw)));}}
        // The longer extent is always reported as width, whichever axis it lies on.
        var w=points.Max(p=>p.X)-points.Min(p=>p.X);var d=points.Max(p=>p.Y)-points.Min(p=>p.Y);return(Math.Max(w,d),Math.Min(w,d));
    }
    /// <summary>
    /// Every failure throws IOException with a message meant for the user, which the dialog shows
    /// directly.
    /// </summary>
    public static string Prompt(Scene scene,string[] selected,WardrobeOptions o)
    {
        if(o.Preset<0||o.Preset>=Presets.Length)throw new IOException("Choose a wardrobe design.");
        // Each selected id is widened to the ids PreviewSelection.Group returns, so picking one
        // part pulls in its whole group.
        var ids=selected.SelectMany(id=>PreviewSelection.Group(scene,id)).Distinct().ToHashSet();
        var parts=scene.Objects.Where(p=>ids.Contains(p.Id)).ToArray();
        // At least one part must pass IsWardrobe, and no part may carry a wall code.
        if(parts.Length==0||!parts.Any(IsWardrobe)||parts.Any(p=>p.WallCode.Length>0))throw new IOException("Select one complete wardrobe assembly first.");
        // Grouping only the selected parts must yield exactly one group, which rejects selections
        // spanning two wardrobes.
        if(ObjectGroups.Build(new Scene{Objects=parts.ToList()}).Count!=1)throw new IOException("Select only one wardrobe at a time.");
        var design=Presets[o.Preset];if(!double.IsFinite(o.HeightInches)||o.HeightInches<12||o.HeightInches>240||!double.IsFinite(o.CeilingInches)||o.CeilingInches<24||o.CeilingInches>300)throw new IOException("Enter wardrobe and ceiling heights in inches. Confirm the room ceiling before applying.");
        // The lowest part position is divided by 25.4, converting millimetres to inches; N prints
        // up to three decimals in invariant culture.
        double floor=parts.Min(p=>p.Position[2])/25.4;string N(double n)=>n.ToString("0.###",CultureInfo.InvariantCulture);
        // Loft and full-height designs top out at the ceiling. With ceiling 108 and height 84, a
        // loft gets 24 inches, which passes; at height 104 the 4-inch gap fails the 6-inch
        // minimum.
        double top=design.FullHeight||design.Loft?o.CeilingInches:o.HeightInches;if(top<=floor+12||top>o.CeilingInches||design.Loft&&o.CeilingInches-o.HeightInches<6)throw new IOException("Wardrobe must fit below the ceiling; leave at least 6 inches for a separate loft.");
        if(o.Shutters<2||o.Shutters>8||o.LoftShutters<1||o.LoftShutters>12)throw new IOException("Choose 2-8 main shutters and 1-12 loft shutters.");
        if(!double.IsFinite(o.BorderInches)||o.BorderInches<0||o.BorderInches>6)throw new IOException("Border face width must be 0-6 inches.");
        if(!new[]{"Sides and top","All four sides"}.Contains(o.BorderSides)||!new[]{"Left","Right","Both"}.Contains(o.ShelfSide)||!new[]{"Keep existing","Plain wood","Fluted wood","Mirror","Glass"}.Contains(o.Finish)||!new[]{"Hanging, shelves and drawers","Hanging and shelves","Shelves only"}.Contains(o.Interior))throw new IOException("Choose valid design options.");
        // The border is removed from both sides in millimetres: width 2400 with a 2-inch border
        // leaves 2400 − 101.6 = 2298.4.
        var (width,depth)=Footprint(parts);var openWidth=width-o.BorderInches*25.4*2;if(openWidth<200||depth<200)throw new IOException("Selected wardrobe is too small for this design.");
        // Side-shelf designs give doors 80% of the open width. With 2298.4 mm, four sliding
        // shutters get 574.6 mm each and pass the 450 mm minimum, while six get 383 mm and fail.
        // Open designs skip this check.
        var doorWidth=design.Side?openWidth*.8:openWidth;if(!design.Open&&doorWidth/o.Shutters<(design.Door=="sliding"?450:250))throw new IOException("Too many shutters for the existing width. Reduce the shutter count.");
        // Loft shutters use the full open width, not the 80% door share, with at least 200 mm
        // each.
        if(design.Loft&&openWidth/o.LoftShutters<200)throw new IOException("Too many loft shutters for the existing width.");
        // With a loft, the main shutters stop at HeightInches; otherwise they run to the computed
        // top.
        return $"WARDROBE DESIGN: {design.Name}. Replace the selected wardrobe, do not duplicate it. Preserve its existing XY location, orientation, total width ({N(width)} mm), depth ({N(depth)} mm) and base elevation. Explicitly change its top elevation to {N(top*25.4)} mm above finished floor. Room ceiling is {N(o.CeilingInches*25.4)} mm above finished floor. "
        +(design.Open?"Open storage with no doors or sliding tracks. ":$"Main wardrobe: {o.Shutters} {design.Door} shutters, from its existing base to {N((design.Loft?o.HeightInches:top)*25.4)} mm above finished floor. ")
        +(design.Loft?$"Separate loft from {N(o.HeightInches*25.4)} mm to ceiling, {o.LoftShutters} equal hinged/openable shutters. ":"No separate loft. ")
        +(o.BorderInches==0?"No decorative outer border. ":$"Decorative outer border FACE WIDTH {N(o.BorderInches*25.4)} mm, {o.BorderSides}; this is NOT panel thickness, depth or bevel radius. Keep it inside the existing total width. ")
        +(design.Side?"Open side shelves on "+o.ShelfSide.ToLowerInvariant()+" when facing the wardrobe front; include them within the existing total width. ":"")
        +$"Finish: {o.Finish}. Interior: {o.Interior}. Use practical panel thickness and small edge radii no larger than half the thinnest part. Remove obsolete shutters, handles and tracks; retain/rebuild the carcass as required. Group all wardrobe parts in one complete assembly. Preserve all unrelated objects, walls, rooms and cameras. Do not add any unrequested furniture.";
    }
}
/// <summary>
/// Instructions holds the last prompt that passed validation, or an empty string while the inputs
/// are invalid.
/// </summary>
public sealed class WardrobeDesignWindow:Window
{
    public string Instructions{get;private set;}="";
    public WardrobeDesignWindow(Scene scene,string[] ids)
    {
        Title="Wardrobe design & size";Width=960;Height=600;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var root=new Grid{Margin=new Thickness(16)};
        var grid=new UniformGrid{Columns=3,Rows=3,Margin=new Thickness(0,0,0,10)};
        // refresh starts as a no-op so the field helpers can attach handlers before the real
        // lambda is assigned; handlers read the variable when they fire, so they reach the later
        // value.
        int selected=0;var fields=new UniformGrid{Columns=5,Rows=2};Action refresh=()=>{};
        var buttons=new List<Button>();
        // index is copied per iteration so each button's click handler keeps its own preset
        // number.
        for(int i=0;i<WardrobeDesign.Presets.Length;i++){int index=i;var p=WardrobeDesign.Presets[i];var b=new Button{ToolTip=p.Name,Margin=new Thickness(4),Content=Thumbnail(p)};b.Click+=(_,_)=>{selected=index;refresh();};buttons.Add(b);grid.Children.Add(b);}
        var height=AddTextField("Height","84");
        var loft=AddTextField("Loft shutters",""+(WardrobeDesign.Presets[0].Loft?4:0));
        var shutters=AddTextField("Shutters",""+(WardrobeDesign.Presets[0].Open?0:2));
        var shelves=AddComboField("Shelves","Right","Both");
        // The ceiling default comes from the room's wall height, rounded; it is 0 when that height
        // or its units are missing.
        var ceil=AddTextField("Ceiling inches",""+Math.Round(WardrobeDesign.Ceiling(scene.Room)));var border=AddTextField("Border face inches","2");
        var sides=AddComboField("Border sides","Sides and top","All four sides");var finish=AddComboField("Finish","Keep existing","Plain wood","Fluted wood","Mirror","Glass");
        var interior=AddComboField("Interior fit-out","Hanging, shelves and drawers","Hanging and shelves","Shelves only");var summary=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true};
        var error=new TextBlock{Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
        var apply=new Button{Content="Preview then approve",Width=210,Height=34,HorizontalAlignment=HorizontalAlignment.Right,IsEnabled=false};
        // Redraws the selection borders, enables only the fields the preset uses, and rebuilds the
        // prompt from current values.
        refresh=()=>{
            var p=WardrobeDesign.Presets[selected];for(int j=0;j<buttons.Count;j++){buttons[j].BorderBrush=j==selected?Brushes.DarkGreen:Brushes.LightGray;buttons[j].BorderThickness=new Thickness(j==selected?3:1);}
            height.IsEnabled=!p.FullHeight;loft.IsEnabled=p.Loft;shutters.IsEnabled=!p.Open;shelves.IsEnabled=p.Side;
            // Disabled fields are replaced by fixed values (84, 2, 4) rather than parsed, so stale
            // text in them cannot block a valid design.
            try{var o=new WardrobeOptions{Preset=selected,HeightInches=p.FullHeight?84:ParseInches(height),CeilingInches=ParseInches(ceil),Shutters=p.Open?2:int.Parse(shutters.Text),LoftShutters=p.Loft?int.Parse(loft.Text):4,BorderInches=ParseInches(border),BorderSides=(string)sides.SelectedItem,ShelfSide=(string)shelves.SelectedItem,Finish=(string)finish.SelectedItem,Interior=(string)interior.SelectedItem};
                Instructions=WardrobeDesign.Prompt(scene,ids,o);summary.Text=$"{p.Name}\nExisting width, depth and position retained. Main top: {(p.FullHeight?o.CeilingInches:o.HeightInches):0.##}″; ceiling: {o.CeilingInches:0.##}″.\n"+(p.Open?"Open storage; no shutters.":$"{o.Shutters} {p.Door} shutters.")+(p.Loft?$" Loft to ceiling with {o.LoftShutters} openable shutters.":" No separate loft.")+$"\nBorder: {o.BorderInches:0.##}″ face width, {o.BorderSides.ToLowerInvariant()}. Finish: {o.Finish}."+(p.Side?" Open shelves: "+o.ShelfSide.ToLowerInvariant()+".":"");error.Text="";apply.IsEnabled=true;
            }catch(Exception e){Instructions="";apply.IsEnabled=false;summary.Text="";error.Text=e is FormatException or OverflowException?"Enter valid numbers for the active fields.":(e.InnerException?.Message??e.Message);}
        };
        TextBox AddTextField(string title,string value){var b=new TextBox{Text=value,Margin=new Thickness(0,4,12,8)};b.TextChanged+=(_,_)=>refresh();var p=new StackPanel();p.Children.Add(new TextBlock{Text=title});p.Children.Add(b);fields.Children.Add(p);return b;}
        ComboBox AddComboField(string title,params string[] values){var c=new ComboBox{ItemsSource=values,SelectedIndex=0,Margin=new Thickness(0,4,12,8)};c.SelectionChanged+=(_,_)=>refresh();var p=new StackPanel();p.Children.Add(new TextBlock{Text=title});p.Children.Add(c);fields.Children.Add(p);return c;}
        // refresh runs again on click so the dialog closes only if the current values still pass.
        apply.Click+=(_,_)=>{refresh();if(apply.IsEnabled)DialogResult=true;};
        var controls=new Grid();controls.ColumnDefinitions.Add(new ColumnDefinition());controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});Grid.SetColumn(summary,0);Grid.SetColumn(apply,1);controls.Children.Add(summary);controls.Children.Add(apply);
        root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(130)});root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        Grid.SetRow(grid,0);Grid.SetRow(fields,1);Grid.SetRow(controls,2);Grid.SetRow(error,3);root.Children.Add(grid);root.Children.Add(fields);root.Children.Add(controls);root.Children.Add(error);
        // The first refresh fills the summary and sets the apply button state before the window is
        // shown.
        Content=root;refresh();
    }
    /// <summary>
    /// Draws a 156 by 118 sketch. Tall designs start at y 5 and others at 25; a loft takes the top
    /// 28 pixels; pivot marks the right edge of the doors, 112 when side shelves fill 112–138.
    /// </summary>
    public static FrameworkElement Thumbnail(WardrobePreset p)
    {
        var c=new Canvas{Width=156,Height=118,Background=Brushes.WhiteSmoke};
        void Box(double x,double y,double w,double h,Brush fill){var r=new Rectangle{Width=w,Height=h,Fill=fill,Stroke=Brushes.DimGray};Canvas.SetLeft(r,x);Canvas.SetTop(r,y);c.Children.Add(r);}
        int topY=p.FullHeight||p.Loft?5:25;int mainTop=p.Loft?33:topY;int pivot=p.Side?112:138;
        Box(18,topY,120,108-topY,Brushes.Tan);
        if(p.Loft)for(int i=0;i<4;i++)Box(18+i*30,topY,30,28,Brushes.BurlyWood);
        // Open designs show shelf lines every 20 pixels and a central divider instead of doors.
        if(p.Open){for(int y=mainTop+20;y<105;y+=20)Box(18,y,120,2,Brushes.SaddleBrown); Box(77,mainTop,2,108-mainTop,Brushes.SaddleBrown);}
        else{Box(18,mainTop,(pivot-18)/2,108-mainTop,Brushes.BurlyWood);Box(18+(pivot-18)/2,mainTop,(pivot-18)/2,108-mainTop,Brushes.Tan);
            // Handles sit near the outer edges for sliding doors and near the middle for hinged
            // doors.
            Box(p.Door=="sliding"?43:71,65,2,17,Brushes.DimGray);Box(p.Door=="sliding"?108:83,65,2,17,Brushes.DimGray);
            // Sliding designs add a bottom track across the door span.
            if(p.Door=="sliding")Box(18,103,pivot-18,3,Brushes.DimGray);
        }
        if(p.Side){Box(112,mainTop,26,108-mainTop,Brushes.Wheat);for(int y=mainTop+20;y<105;y+=20)Box(112,y,26,2,Brushes.SaddleBrown);}
        return c;
    }
    /// <summary>
    /// Uses invariant culture, so a comma decimal throws FormatException, which refresh reports as
    /// an invalid number.
    /// </summary>
    internal static double ParseInches(TextBox b)=>double.Parse(b.Text,CultureInfo.InvariantCulture);
}
public sealed class WindowCoveringRequest
{
    /// <summary>
    /// The default id is "covering_" followed by the first 12 hex digits of a new GUID.
    /// </summary>
    public string Id{get;set;}="covering_"+Guid.NewGuid().ToString("N")[..12];
    public string[] WindowIds{get;set;}=[];
    public string Style{get;set;}="Roller blind";
    public bool Half{get;set;}=true;public double[] Normal{get;set;}=[0,1];public double[] Color{get;set;}=[205,194,173];
    public PelmetDimensions? Pelmet{get;set;}
}
