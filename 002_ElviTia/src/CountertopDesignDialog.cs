/*
 * Builds the sink and hob choices for a selected countertop and turns them into a written
 * instruction for adding that appliance to the 3D model. The dialog collects the choices through
 * WPF controls held in InstructionFormHandlers, which keeps the summary and faucet controls in
 * step on every change. On confirm, CountertopDesign.Instruction checks the inputs and writes the
 * text into Instructions, and the dialog closes with DialogResult true. "Use ready model" instead
 * sets UseReadyModel and closes with Instructions left empty. Bad input raises IOException, and
 * its message is shown in the dialog's error line.
 */
using System.Globalization;
namespace ElviTia;
public static class CountertopDesign
{
    /// <summary>
    /// The order of Sinks and Hobs matters: the dialog picks entries by index, such as index 2 of
    /// Hobs for "4-burner hob".
    /// </summary>
    public static readonly string[] Sinks = { "Single-bowl sink", "Double-bowl sink", "One-and-a-half bowl sink", "Single-bowl sink with left drainboard", "Single-bowl sink with right drainboard", "Undermount single-bowl sink", "Round single-bowl sink", "Farmhouse apron-front sink" };
    public static readonly string[] Hobs = { "2-burner hob", "3-burner hob", "4-burner hob", "5-burner hob" };
    /// <summary>
    /// Sinks come before Hobs, and Instruction accepts only a string that is in this combined list.
    /// </summary>
    public static readonly string[] Designs = Sinks.Concat(Hobs).ToArray();
    /// <summary>
    /// True only for a part with no WallCode whose label names a countertop-like surface, and whose
    /// label mentions no handle, shutter or door. For example, "Kitchen Worktop left" passes
    /// because the match ignores case and allows "work top", while "Countertop door" fails.
    /// </summary>
    public static bool IsCountertop(SceneObject o)
    { return o.WallCode.Length == 0 && System.Text.RegularExpressions.Regex.IsMatch(o.Label, @"(?i)counter\s*top|work\s*top|kitchen platform|stone platform|preparation counter|counter (north|south|east|west|between)|hob (rear|front) cutout strip") && !System.Text.RegularExpressions.Regex.IsMatch(o.Label, @"(?i)handle|shutter|door"); }
    /// <summary>
    /// Checks every argument before any text is built, so invalid input never yields a partial
    /// instruction. Width and depth are both given or both null, and null means automatic fit.
    /// </summary>
    public static string Instruction(string id, string design, bool faucet, bool existing, double? width, double? depth, string units, int faucetCount = 1, string faucetMount = "Countertop-mounted")
    {
        // Only one or two faucets and the two listed mounting strings are accepted, matching the
        // dialog's quantity and mounting lists.
        if (faucetCount is < 1 or > 2 || faucetMount is not ("Countertop-mounted" or "Wall-mounted")) throw new IOException("Choose one or two faucets and a valid mounting type.");
        if (!Designs.Contains(design)) throw new IOException("Choose a sink or hob.");
        // Width and depth must both be present or both absent. The IsFinite checks catch NaN,
        // which slips past the <= 0 comparison, as well as infinities.
        if ((width.HasValue != depth.HasValue) || (width.HasValue && width <= 0) || (depth.HasValue && depth <= 0) || (width.HasValue && !double.IsFinite(width.Value)) || (depth.HasValue && !double.IsFinite(depth.Value)))
            throw new IOException("Enter both positive width and depth, or leave both blank for automatic fit.");
        // The value returned by OutputUnits.For is not kept.
        OutputUnits.For(units);
        // Numbers are formatted with the invariant culture, so width 60.5, depth 50 and units "cm"
        // give "Requested outer dimensions: 60.5 × 50 cm (width × depth)." in every locale.
        string size = width.HasValue ? string.Format(CultureInfo.InvariantCulture, "Requested outer dimensions: {0} × {1} {2} (width × depth).", width.Value, depth!.Value, units) : "Fit the existing opening, or choose a size that fits entirely within this countertop if making a new opening.";
        // The tests run in order and the first match wins, so "Single-bowl sink with left
        // drainboard" gets the drainboard note. Plain single, double and round sinks and all hobs
        // get no extra note.
        string shape = design.Contains("drainboard") ? "Drainboard left/right is as viewed by a person standing in front of the cabinet. " : design.StartsWith("Undermount") ? "Mount the bowl below the countertop surface with its rim concealed. " : design.StartsWith("Farmhouse") ? "Use an exposed front apron only if the existing cabinet opening supports it; otherwise request clarification without cutting or replacing the cabinet front. " : design.StartsWith("One-and-a-half") ? "Use one main bowl and one smaller secondary bowl. " : "";
        // Faucet text appears only when the design name contains "sink" and faucet is true, so a
        // hob always gets "Do not add a faucet." For two faucets the text places one over each
        // bowl, and the mounting text then depends on whether it is wall or countertop mounted.
        return $"Add a {design} on countertop part ID {id}. {shape}" + ((design.Contains("sink")&&faucet)?($"Include {faucetCount} {faucetMount.ToLowerInvariant()} faucet(s). "+(faucetCount==2?"Place one faucet over each bowl; do not duplicate the sink. ":"")+(faucetMount=="Wall-mounted"?"Mount against an existing solid wall above the sink, with spouts reaching the bowl; do not attach to window glass. If no suitable wall exists, ask for clarification. Do not cut the wall or alter plumbing. ":"Mount on the countertop or sink deck behind the bowl, with spouts reaching the bowl. ")):"Do not add a faucet. ")+
            $"{size} "+(existing?"Use the existing cutout at this selected part; do not make a second opening. If no actual cutout can be identified, ask for clarification instead of guessing.":"Place centrally within the selected countertop part, create the required countertop cutout, and keep its outer edges and material unchanged.")+" Add only the requested appliance in a separate complete assembly. Preserve all existing appliances, cabinets, drawers, shutters, plumbing, walls and cameras. Do not replace unrelated countertop sections. Check available space above and below; do not intersect structural sides or drawers. This is a 3D model addition, not a render.";
    }
}
/// <summary>
/// Modal dialog for one countertop part. A caller reads Instructions or UseReadyModel after the
/// dialog returns true.
/// </summary>
public sealed class CountertopDesignWindow : System.Windows.Window{
    public string Instructions{get;private set;}="";public bool UseReadyModel{get;private set;}
 /// <summary>
 /// The constructor lays out every control in one vertical panel, wires the events, and only then
 /// selects the first category.
 /// </summary>
 public CountertopDesignWindow(SceneObject top,string units){
  Title="Countertop - Sink / Hob";Width=460;SizeToContent=System.Windows.SizeToContent.Height;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;
  var panel=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(18)};Content=panel;
  // A single InstructionFormHandlers owns all the form controls. Its ReadyModel member carries the
  // window, the part and the units, which the confirm handler also reads.
  var form=new InstructionFormHandlers{ReadyModel=new ReadyModelHandlers{OwnerWindow=this,top=top,units=units},category=new(){ItemsSource=new[]{"Sink","Hob"}},design=new(),
   faucet=new(){Content="Add faucet",IsChecked=true},faucetOptions=new(),quantity=new(){ItemsSource=new[]{1,2},SelectedIndex=0},mounting=new(){ItemsSource=new[]{"Countertop-mounted","Wall-mounted"},SelectedIndex=0},
   placement=new(){ItemsSource=new[]{"Use the existing cutout","Make a new opening"},SelectedIndex=0},width=new(),depth=new(),summary=new(){TextWrapping=System.Windows.TextWrapping.Wrap},error=new(){Foreground=System.Windows.Media.Brushes.Firebrick,TextWrapping=System.Windows.TextWrapping.Wrap}};
  // Adds a caption and its control to the main panel, or to another panel when one is passed. This
  // is how the faucet quantity and mounting rows end up inside faucetOptions, which can then be
  // hidden as a group.
  void Add(string label,System.Windows.UIElement control,System.Windows.Controls.Panel? into=null){(into??panel).Children.Add(new System.Windows.Controls.TextBlock{Text=label,Margin=new System.Windows.Thickness(0,8,0,2)});(into??panel).Children.Add(control);}
  panel.Children.Add(new System.Windows.Controls.TextBlock{Text="Countertop: "+top.DisplayLabel,TextWrapping=System.Windows.TextWrapping.Wrap});
  Add("Category",form.category);Add("Design",form.design);panel.Children.Add(form.faucet);
  // faucetOptions is added to the window after its own rows are filled, so the rows sit below the
  // "Add faucet" box.
  Add("Faucets",form.quantity,form.faucetOptions);Add("Mounting",form.mounting,form.faucetOptions);panel.Children.Add(form.faucetOptions);
  Add("Placement",form.placement);Add("Width ("+units+", blank = automatic fit)",form.width);Add("Depth ("+units+", blank = automatic fit)",form.depth);
  panel.Children.Add(form.summary);panel.Children.Add(form.error);
  var buttons=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new System.Windows.Thickness(0,12,0,0)};
  var confirm=new System.Windows.Controls.Button{Content="Add to countertop",IsDefault=true,Padding=new System.Windows.Thickness(10,4,10,4)};var ready=new System.Windows.Controls.Button{Content="Use ready model",Margin=new System.Windows.Thickness(8,0,0,0)};
  buttons.Children.Add(confirm);buttons.Children.Add(ready);buttons.Children.Add(new System.Windows.Controls.Button{Content="Cancel",IsCancel=true,Margin=new System.Windows.Thickness(8,0,0,0)});panel.Children.Add(buttons);
  // The handlers are attached before the category is selected on purpose. Otherwise the first
  // selection would not fill the design list or the summary.
  form.category.SelectionChanged+=form.OnCategoryChanged;form.design.SelectionChanged+=form.OnDesignChanged;form.quantity.SelectionChanged+=form.OnQuantityChanged;form.mounting.SelectionChanged+=form.OnMountingChanged;
  form.faucet.Checked+=form.OnFaucetChecked;form.faucet.Unchecked+=form.OnFaucetUnchecked;confirm.Click+=form.OnConfirmClicked;ready.Click+=form.ReadyModel.OnUseReadyModelClicked;
  // Setting the index raises OnCategoryChanged. That fills the design list, which in turn raises
  // OnDesignChanged and RefreshSummary.
  form.category.SelectedIndex=0;
 }
 /// <summary>
 /// A blank box gives null, meaning automatic fit. Parsing uses the invariant culture and float
 /// style, so "60.5" and "1e2" (100) are accepted, but "60,5" is rejected with an IOException that
 /// the confirm handler shows to the user.
 /// </summary>
 internal static double? ParseOptionalSize(System.Windows.Controls.TextBox t){if(string.IsNullOrWhiteSpace(t.Text))return null;if(!double.TryParse(t.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v))throw new IOException("Enter a valid size using a decimal point.");return v;}
 private sealed class ReadyModelHandlers{
  public CountertopDesignWindow OwnerWindow=null!;public SceneObject top=null!;public string units="";
  /// <summary>
  /// Closes the dialog as accepted without building any instruction text.
  /// </summary>
  internal void OnUseReadyModelClicked(object sender,System.Windows.RoutedEventArgs e){OwnerWindow.UseReadyModel=true;OwnerWindow.DialogResult=true;}
 }
 /// <summary>
 /// Holds the form controls and reacts to their changes. The category controls which design list is
 /// shown, and the faucet box controls whether the faucet options are visible.
 /// </summary>
 private sealed class InstructionFormHandlers{
  public System.Windows.Controls.ComboBox category=null!;public System.Windows.Controls.CheckBox faucet=null!;public System.Windows.Controls.StackPanel faucetOptions=null!;public System.Windows.Controls.TextBlock summary=null!;
  public System.Windows.Controls.ComboBox design=null!;public System.Windows.Controls.ComboBox quantity=null!;public System.Windows.Controls.ComboBox mounting=null!;public System.Windows.Controls.ComboBox placement=null!;
  public System.Windows.Controls.TextBox width=null!;public System.Windows.Controls.TextBox depth=null!;public System.Windows.Controls.TextBlock error=null!;
  public ReadyModelHandlers ReadyModel=null!;
  /// <summary>
  /// Category index 0 is "Sink". The faucet box shows only for sinks, and the faucet options show
  /// only when it is also checked.
  /// </summary>
  internal void RefreshSummary(){
   bool sink=category.SelectedIndex==0;
   faucet.Visibility=sink?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
   faucetOptions.Visibility=sink&&faucet.IsChecked==true?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
   // For example, this gives "Selected: Double-bowl sink + 2 Countertop-mounted faucet(s)", or
   // "Selected: 4-burner hob" for a hob.
   summary.Text=sink?(faucet.IsChecked==true?$"Selected: {design.SelectedItem} + {quantity.SelectedItem} {mounting.SelectedItem} faucet(s)":"Selected: "+design.SelectedItem?.ToString()+" · No faucet"):"Selected: "+design.SelectedItem?.ToString();
  }
  /// <summary>
  /// Swaps the design list and preselects the first sink, or "4-burner hob" (index 2) for hobs.
  /// This fires OnDesignChanged.
  /// </summary>
  internal void OnCategoryChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){bool sink=category.SelectedIndex==0;design.ItemsSource=sink?CountertopDesign.Sinks:CountertopDesign.Hobs;design.SelectedIndex=sink?0:2;RefreshSummary();}
  /// <summary>
  /// A double-bowl sink defaults to two faucets (quantity index 1). Every other design resets the
  /// quantity to one.
  /// </summary>
  internal void OnDesignChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){quantity.SelectedIndex=design.SelectedItem as string=="Double-bowl sink"?1:0;RefreshSummary();}
  internal void OnQuantityChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){RefreshSummary();}
  internal void OnMountingChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){RefreshSummary();}
  internal void OnFaucetChecked(object sender,System.Windows.RoutedEventArgs e){RefreshSummary();}
  internal void OnFaucetUnchecked(object sender,System.Windows.RoutedEventArgs e){RefreshSummary();}
  /// <summary>
  /// Placement index 0 ("Use the existing cutout") becomes existing = true. The quantity item is
  /// cast to int because that list holds boxed integers.
  /// </summary>
  internal void OnConfirmClicked(object sender,System.Windows.RoutedEventArgs e){
   try{
    ReadyModel.OwnerWindow.Instructions=CountertopDesign.Instruction(ReadyModel.top.Id,(string)design.SelectedItem,faucet.IsChecked==true,placement.SelectedIndex==0,ParseOptionalSize(width),ParseOptionalSize(depth),ReadyModel.units,(int)quantity.SelectedItem,(string)mounting.SelectedItem);
    ReadyModel.OwnerWindow.DialogResult=true;
   }catch(Exception ex){error.Text=ex.Message;}
  }
 }
}
