/*
 * Builds the modal dialog for changing one kitchen shutter bay in a scene, along with side
 * actions: a shared base-cabinet handle, filling a gap beside a cabinet, resizing, loft changes
 * and a free-text route. The constructor creates the controls and wires closures over shared
 * locals such as chosen, the selected front and the unit factor. ResetSelection rebuilds the
 * design gallery whenever the target front changes, and RefreshForCard shows or hides options for
 * the picked card. The apply, handle and gap actions run LocalKitchenLibrary.Create before storing
 * Request and setting DialogResult, while the sub-dialog buttons adopt the request their dialog
 * returns. Thumbnail draws the schematic gallery pictures.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

public sealed class LocalKitchenWindow : Window {
 /// <summary>
 /// Set by whichever action closes the dialog with true, either directly or copied from a
 /// sub-dialog; the free-text route leaves it unset.
 /// </summary>
 public LocalKitchenRequest Request { get; private set; }
 /// <summary>
 /// True only when the free-text / reference button closed the dialog.
 /// </summary>
 public bool Advanced { get; private set; }
 /// <summary>
 /// ids narrows the fronts offered through LocalKitchenLibrary.Fronts, clicked is the object id to
 /// preselect, and units names the display unit for every length shown or typed.
 /// </summary>
 public LocalKitchenWindow(Scene scene, string[] ids, string clicked, string units) {
  Title = "Kitchen library · models"; Width = 720; Height = 740; WindowStartupLocation = WindowStartupLocation.CenterOwner; var root = new StackPanel { Margin = new Thickness(20) }; Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
 root.Children.Add(new TextBlock { Text = "Choose a kitchen design", FontSize = 24, FontWeight = FontWeights.SemiBold }); root.Children.Add(new TextBlock { Text = "Console 3D kitchen designs", Margin = new(0,6,0,14) });
 // Objects that share a non-empty KitchenBayKey collapse to the first one, so a bay with several
 // shutter pieces is listed once; objects with an empty key stay separate per Id.
 var fronts = LocalKitchenLibrary.Fronts(scene, ids).DistinctBy(o => o.KitchenBayKey.Length > 0 ? o.KitchenBayKey : o.Id).ToArray();
 var target = new ComboBox { ItemsSource = fronts, DisplayMemberPath = "DisplayLabel", Margin = new(0, 4, 0, 10) };
 // Takes the front whose Id is clicked, or the bay representative whose key matches the clicked
 // object's key, because deduplication may have dropped the clicked object itself; with no match a
 // lone front is used, otherwise nothing is selected and RefreshDimensions shows the prompt.
 root.Children.Add(new TextBlock { Text = "Selected shutter / bay" }); root.Children.Add(target); target.SelectedItem = fronts.FirstOrDefault(f => f.Id == clicked || (f.KitchenBayKey.Length > 0 && scene.Objects.Any(o => o.Id == clicked && o.KitchenBayKey == f.KitchenBayKey))) ?? (fronts.Length == 1 ? fronts[0] : null);
 var dimensions = new TextBlock { TextWrapping = TextWrapping.Wrap }; root.Children.Add(dimensions);
 // The category combo is never added to the layout; it only holds the category that
 // MatchesCategory filters the gallery by, while categoryLabel displays it.
 var category = new ComboBox { ItemsSource = new[] { "Base cabinet", "Upper cabinet", "Tall unit" }, SelectedIndex = 0, Margin = new(0, 12, 0, 8) }; var categoryLabel = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new(0, 12, 0, 8) }; root.Children.Add(categoryLabel);
 // Detect's answer is used only when it is one of the three entries; ResetSelection at the end of
 // the constructor reassigns it from the selected front's category anyway.
 if (fronts.Length > 0) { string design = KitchenDesign.Detect(fronts); if (category.Items.Contains(design)) category.SelectedItem = design; }
 // chosen holds the Name of the clicked gallery card; empty means no design was picked, which
 // apply checks through KitchenContext.Allows.
 var gallery = new WrapPanel(); root.Children.Add(gallery); string chosen = "";
 // Millimetres = value in units × factor: bay sizes are divided by factor for display and the
 // parsed depth is multiplied by it for the request.
 double factor = OutputUnits.For(units).MillimetersPerUnit; var depthLabel = new TextBlock { Text = $"Usable insert depth ({units})", Margin = new(0, 12, 0, 4) }; root.Children.Add(depthLabel); var depth = new TextBox { Width = 150, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MaxLength = 12 }; root.Children.Add(depth);
 var options = new StackPanel(); var custom = new Expander { Header = "Customize", Content = options, Margin = new(0,10,0,4) }; root.Children.Add(custom);
 // Links each option combo to its caption so both can be hidden together and the handle caption
 // can later be moved and relabelled.
 var optionLabels = new System.Collections.Generic.Dictionary<ComboBox, TextBlock>();
 ComboBox AddOptionCombo(string label, string[] values) { var l = new TextBlock { Text = label, Margin = new(0, 5, 0, 3) }; options.Children.Add(l); var b = new ComboBox { ItemsSource = values, SelectedIndex = 0 }; options.Children.Add(b); optionLabels[b] = l; return b; }
 // Index 0 means the preset count and indices 1–6 equal the count, because apply passes
 // SelectedIndex straight through as Count.
 var compartments = AddOptionCombo("Drawers / baskets / shelves", new[] { "Preset count", "1", "2", "3", "4", "5", "6" });
 // The scene's stored base handle is preselected only if it is one of the known styles.
 var handles = AddOptionCombo("Handle · same for all base cabinets", BaseKitchenHandles.Styles); if (BaseKitchenHandles.Styles.Contains(scene.BaseKitchenHandle)) handles.SelectedItem = scene.BaseKitchenHandle;
 // The combo leaves the layout but still holds the selected style; the picture cards below set it
 // and every request reads it.
 options.Children.Remove(handles);
 var handleCards = new WrapPanel(); options.Children.Add(handleCards);
 foreach (string name in handles.Items.Cast<string>()) {
  // Draws a schematic handle on a wood swatch: names containing "recessed" get a groove and lip,
  // "C-" names an extra top strip, three named styles one shape each, and any other name a blank
  // swatch.
  var sample = new Canvas { Width = 90, Height = 45, Background = Brushes.BurlyWood }; void AddShutterPart(double x,double y,double w,double h){var r=new System.Windows.Shapes.Rectangle{Width=w,Height=h,Fill=Brushes.DimGray};Canvas.SetLeft(r,x);Canvas.SetTop(r,y);sample.Children.Add(r);} if (name.Contains("recessed")) {AddShutterPart(8,6,74,10);AddShutterPart(8,15,74,3);if(name.StartsWith("C-"))AddShutterPart(8,4,74,3);} else if(name=="Knob")AddShutterPart(42,12,8,8); else if(name=="Edge profile")AddShutterPart(4,3,82,3); else if(name=="Bar handle")AddShutterPart(25,10,40,5);
  var panel=new StackPanel{}; panel.Children.Add(sample); panel.Children.Add(new TextBlock{Text=name,TextWrapping=TextWrapping.Wrap,TextAlignment=System.Windows.TextAlignment.Center}); var button=new Button
  {Content=panel,Width=112,Height=88,Margin=new(3),BorderThickness=new Thickness(name==(string?)handles.SelectedItem?3:1)};
  // Selection is shown only by border width, so a click resets every card to 1 and sets the
  // clicked one to 3.
  button.Click+=(_,_)=>{ handles.SelectedItem = name; foreach (Button child in handleCards.Children) child.BorderThickness=new(1); button.BorderThickness=new(3);}; handleCards.Children.Add(button);
 }
 custom.IsExpanded = false;
 var allHandles = new Button { Content = "Apply handle to all base cabinets", Margin = new(0, 6, 0, 6) }; options.Children.Add(allHandles);
 // Moves the handle caption, cards and apply-to-all button out of the collapsed Customize expander
 // into a panel placed just above the gallery, so handle choice stays visible.
 var handleSection = new StackPanel { Margin = new(0, 8, 0, 10) }; foreach (UIElement moved in new UIElement[] { optionLabels[handles], handleCards, allHandles }) { options.Children.Remove(moved); handleSection.Children.Add(moved); }
 root.Children.Insert(root.Children.IndexOf(gallery), handleSection);
 // Sends a handles-only request for the selected front through Create before closing; failures go
 // to a message box instead of the error line.
 allHandles.Click += (_, _) => { try { if (target.SelectedItem is not SceneObject front) throw new IOException("Select a base cabinet first."); var r=new LocalKitchenRequest{FrontId=front.Id,Design="Common base cabinet handles",Handle=(string?)handles.SelectedItem,HandlesOnly=true}; LocalKitchenLibrary.Create(scene,r); Request=r; DialogResult=true; } catch (Exception ex) { ThemedMessageBox.Show(this,ex.Message,"Base cabinet handles",MessageBoxButton.OK,MessageBoxImage.None,MessageBoxResult.None); } };
 // Enabled only after a wicker or tall card is clicked; otherwise the click handler resets it to
 // Open baskets.
 var basketFront=AddOptionCombo("Wicker basket front",new[]{"Open baskets","Cane front per basket","Full-height cane shutter"}); basketFront.IsEnabled = false;
 var finish=AddOptionCombo("Finish colour",new[]{"Keep existing","Warm white","Oak tone","Charcoal","Sage"});
 var detail=new TextBlock{Text="Width and height follow the selected shutter. Shared carcass and neighboring bays stay in place. Thumbnails are schematic; fittings are static concept geometry.",TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,8)}; root.Children.Add(detail);
 var error=new TextBlock{Foreground=Brushes.DarkRed,TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,8)}; root.Children.Add(error);
 var buttons=new WrapPanel(); root.Children.Add(buttons); var apply=new Button{Content="Apply",Padding=new(16,8,16,8)}; buttons.Children.Add(apply); buttons.Children.Add(new Button{Content="Cancel",IsCancel=true});
 var gapPanel = new StackPanel(); var gapSection = new Expander { Header = "Add cabinets in an empty gap", Content = gapPanel, Margin = new(0,12,0,0) }; root.Children.Add(gapSection); gapPanel.Children.Add(new TextBlock { Text = "Select the cabinet next to the gap. Left/right is measured facing the cabinet.", TextWrapping = TextWrapping.Wrap });
 var gapSide = new ComboBox { ItemsSource = new[] { "Right gap", "Left gap" }, SelectedIndex = 0 }; gapPanel.Children.Add(gapSide); var gapDesign = new ComboBox { ItemsSource = new[] { "Bottle pull-out", "Solid hinged shutter", "3 drawers", "Rolling shutter" }, SelectedIndex = 0 }; gapPanel.Children.Add(gapDesign); var gapCount = new ComboBox { ItemsSource = new[] { "1 cabinet", "2 cabinets", "3 cabinets" }, SelectedIndex = 0 }; gapPanel.Children.Add(gapCount);
 // GapRight is true for the first entry ("Right gap") and GapCount maps indexes 0–2 to 1–3
 // cabinets; Create runs before Request and DialogResult are set, so a failure keeps the dialog
 // open with the unit-converted message.
 var fill = new Button { Content = "Fill gap" }; gapPanel.Children.Add(fill); fill.Click += (_, _) => { try { if (!(target.SelectedItem is SceneObject front)) throw new IOException("Select the cabinet next to the gap."); var r = new LocalKitchenRequest { FrontId = front.Id, FillKitchenGap = true, GapRight = gapSide.SelectedIndex == 0, GapCount = gapCount.SelectedIndex + 1, Design = (string?)gapDesign.SelectedItem }; LocalKitchenLibrary.Create(scene, r); Request = r; DialogResult = true; } catch (Exception e) { error.Text = ProjectUnitText.Convert(e.Message, units); } };
 // The resize sub-dialog builds its own request; this window adopts it and closes only when that
 // dialog returns true.
 var resize=new Button{Content="Resize separate cabinet",Margin=new(0,12,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Left};root.Children.Add(resize);resize.Click+=(_,_)=>{try{if(!(target.SelectedItem is SceneObject front))throw new IOException("Select one cabinet shutter first.");var d=new LocalKitchenResizeWindow(scene,front.Id,units){Owner=this};if(d.ShowDialog()==true){Request=d.Request;DialogResult=true;}}catch(Exception e){error.Text=ProjectUnitText.Convert(e.Message,units);}};
 // Moves the resize button into the More options panel, ahead of the free-text button.
 var reference=new Button{Content="Free-text / reference design",Margin=new(0,12,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Left}; var more=new StackPanel();root.Children.Remove(resize);more.Children.Add(resize);more.Children.Add(reference);
 root.Children.Add(new Expander{Header="More options",Margin=new(0,12,0,0),Content=more});
 // Closes without building a request; Advanced is the only marker of this route.
 reference.Click += (_, _) => { Advanced = true; DialogResult = true; };
 // Two Insert(0) calls leave More options ordered as loft depth, loft height, resize, free-text.
 var loftDepth=new Button{Content="Change loft depth"};var loftHeight=new Button{Content="Change loft height"};more.Children.Insert(0,loftHeight);more.Children.Insert(0,loftDepth);
 // Inserted at the gallery's current index, so it lands between the handle panel and the gallery;
 // with no front selected the click does nothing.
 var convertLoft=new Button{Content="Convert to Loft..."};root.Children.Insert(root.Children.IndexOf(gallery),convertLoft);convertLoft.Click+=(_,_)=>{try{if(!(target.SelectedItem is SceneObject front))return;var d=new ConvertLoftWindow(scene,front.Id,units){Owner=this};if(d.ShowDialog()==true){Request=d.Request;DialogResult=true;}}catch(Exception e){error.Text=e.Message;}};
 loftDepth.Click+=(_,_)=>{try{if(!(target.SelectedItem is SceneObject front))return;var d=new LoftDepthWindow(scene,front.Id,units){Owner=this};if(d.ShowDialog()==true){Request=d.Request;DialogResult=true;}}catch(Exception e){error.Text=ProjectUnitText.Convert(e.Message,units);}};
 loftHeight.Click+=(_,_)=>{try{if(!(target.SelectedItem is SceneObject front))return;var d=new LoftHeightWindow(scene,front.Id,units){Owner=this};if(d.ShowDialog()==true){Request=d.Request;DialogResult=true;}}catch(Exception e){error.Text=ProjectUnitText.Convert(e.Message,units);}};
 // Each change of front recomputes the dimensions and rebuilds the gallery; the same pair runs
 // once here to fill the initial state.
 target.SelectionChanged += (_,_) => { RefreshDimensions(); ResetSelection(); }; ResetSelection(); RefreshDimensions();
 // Depth is parsed in display units and multiplied by factor to millimetres; Count is the raw
 // compartments index, so 0 asks for the preset, and SetBaseHandles follows the category
 // ResetSelection set from the front.
 apply.Click += (_, _) => { try { if (!(target.SelectedItem is SceneObject front)) throw new IOException("Select one shutter first."); if (!KitchenContext.Allows(front, chosen)) throw new IOException("Choose a design for the selected cabinet type."); var r=new LocalKitchenRequest{FrontId=front.Id,Design=chosen,Depth=ParseDepth(depth.Text, units) * factor,Count=compartments.SelectedIndex,Handle=(string?)handles.SelectedItem,SetBaseHandles=(string?)category.SelectedItem == "Base cabinet",BasketFront=(string?)basketFront.SelectedItem,Finish=(string?)finish.SelectedItem}; LocalKitchenLibrary.Create(scene,r); Request=r; DialogResult=true; } catch (Exception e) { error.Text=ProjectUnitText.Convert(e.Message,units); } };
 // Empty when no front is selected, which makes every category comparison below false.
 string SelectedCategory() => target.SelectedItem is SceneObject front ? KitchenContext.Category(front) : "";
 void SetOptionVisible(ComboBox box, bool show) { box.Visibility = optionLabels[box].Visibility = show ? Visibility.Visible : Visibility.Collapsed; }
 // Receives null after a reset, meaning no design is picked, and the card after a gallery click;
 // special marks glass-like kinds that take no handle, and basket marks wicker and tall kinds.
 void RefreshForCard(KitchenCard? card){ bool isBase=SelectedCategory()=="Base cabinet"; bool special=card?.Kind is "glass" or "frosted" or "fluted" or "crockery"; bool basket=card?.Kind=="wicker"||(card?.Kind.StartsWith("tall") ?? false);
  // The depth box is hidden for door-like kinds, but apply still parses the value
  // RefreshDimensions prefilled.
  custom.Visibility = card is null ? Visibility.Collapsed : Visibility.Visible; bool showDepth = card!=null && card.Kind is not ("solid" or "glass" or "double" or "fluted" or "bifold" or "frosted" or "rolling" or "crockery" or "lift"); depth.Visibility = depthLabel.Visibility = showDepth ? Visibility.Visible : Visibility.Collapsed;
  SetOptionVisible(compartments, card?.Kind is "drawer" or "wicker" or "cutlery" or "pullout" or "wire" or "shelf" or "crockery"); SetOptionVisible(basketFront, basket); SetOptionVisible(finish, card!=null);
  // Handles appear for a base front with no design picked, or for a picked card that is not
  // glass-like, shelf, wicker or rolling.
  bool showHandles = (isBase&&card==null) || (card!=null&&!special&&card.Kind is not ("shelf" or "wicker" or "rolling"));
  handleSection.Visibility = showHandles ? Visibility.Visible : Visibility.Collapsed;
  handleCards.IsEnabled = showHandles;
  // Non-base fronts see only the Bar handle, Knob and Handleless cards, each identified by the
  // last TextBlock in its panel; apply-to-all appears only for base fronts whose handles are
  // visible.
  optionLabels[handles].Text = isBase ? "Handle · all base cabinets" : "Shutter handle"; optionLabels[handles].Visibility = handleCards.Visibility = showHandles ? Visibility.Visible : Visibility.Collapsed; foreach (Button choice in handleCards.Children) { string name=((StackPanel)choice.Content).Children.OfType<TextBlock>().Last().Text; choice.Visibility = isBase || (name is "Bar handle" or "Knob" or "Handleless") ? Visibility.Visible : Visibility.Collapsed; } allHandles.Visibility = isBase&showHandles?Visibility.Visible:Visibility.Collapsed;
  // Convert to Loft needs a selected non-loft front, while the loft depth and height buttons
  // appear only for loft fronts.
  convertLoft.Visibility=SelectedCategory()!="Loft"&&target.SelectedItem is SceneObject?Visibility.Visible:Visibility.Collapsed;loftDepth.Visibility=loftHeight.Visibility=SelectedCategory()=="Loft"?Visibility.Visible:Visibility.Collapsed;
  // Resize needs a front with a bay key; gap filling is offered only for base cabinets.
  resize.Visibility = target.SelectedItem is SceneObject selected && selected.KitchenBayKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed; gapSection.Visibility = isBase ? Visibility.Visible : Visibility.Collapsed;
  apply.IsEnabled=card!=null; }
 // Depth is floored, not rounded, to two decimals: with a factor of 10 a 567.89 mm bay gives
 // 56.789, then 5678.9, floored to 5678, shown as "56.78", never above the bay's depth and always
 // within ParseDepth's two-decimal limit.
 void RefreshDimensions() { try { error.Text=""; if (target.SelectedItem is not SceneObject o) throw new IOException("Click one shutter in the preview, or choose it above."); var bay=LocalKitchenLibrary.Resolve(scene,o.Id); dimensions.Text=$"{bay.Width/factor:0.00} wide × {bay.Height/factor:0.00} high ({units}) · only this shutter bay"; depth.Text=(Math.Floor(bay.Depth/factor*100)/100).ToString("0.00",System.Globalization.CultureInfo.InvariantCulture); } catch (Exception e) { dimensions.Text=""; depth.Text=""; error.Text=ProjectUnitText.Convert(e.Message,units); } }
 // A card matches when its category equals the combo's, except that wire cards are left out of the
 // base gallery.
 bool MatchesCategory(KitchenCard c) => c.Category==(string?)category.SelectedItem && !(c.Category=="Base cabinet"&&c.Kind=="wire");
 // Loft fronts browse the upper-cabinet gallery, and the handle defaults to the scene's base
 // handle for base fronts, else Bar handle. A card click records its name, forces Handleless for
 // glass-like kinds or the scene handle for base fronts, redraws the handle and gallery borders,
 // resets compartments to the preset and enables it only for sectioned kinds, then writes a detail
 // line chosen by kind.
 void ResetSelection() { chosen=""; custom.IsExpanded=false; category.SelectedItem = SelectedCategory()=="Loft"?"Upper cabinet":SelectedCategory(); categoryLabel.Text=SelectedCategory()+" · Choose a design"; handles.SelectedItem = SelectedCategory()=="Base cabinet"&&scene.BaseKitchenHandle.Length>0 ? scene.BaseKitchenHandle : "Bar handle"; RefreshForCard(null); gallery.Children.Clear(); foreach (var card in LocalKitchenLibrary.Cards.Where(MatchesCategory)) { var thumb=Thumbnail(card); var stack=new StackPanel{Children={thumb,new TextBlock{Text=card.Name,TextWrapping=TextWrapping.Wrap,TextAlignment=System.Windows.TextAlignment.Center,Margin=new(2,6,2,2)}}}; var button=new Button{Content=stack,Width=145,Height=170,Margin=new(3),BorderThickness=new(1)}; gallery.Children.Add(button); button.Click+=(_,_)=>{ chosen=card.Name; bool special=card.Kind is "glass" or "frosted" or "fluted" or "crockery"; handleCards.IsEnabled=!special; handles.SelectedItem = special ? "Handleless" : ((string?)category.SelectedItem=="Base cabinet"&&scene.BaseKitchenHandle.Length>0 ? scene.BaseKitchenHandle : (string?)handles.SelectedItem); foreach (Button choice in handleCards.Children) { string? a=(choice.Content as StackPanel)?.Children.OfType<TextBlock>().LastOrDefault()?.Text; choice.BorderThickness=new(a==(string?)handles.SelectedItem?3:1); } basketFront.IsEnabled=card.Kind=="wicker"||card.Kind.StartsWith("tall"); if(!basketFront.IsEnabled)basketFront.SelectedIndex=0; compartments.SelectedIndex=0; compartments.IsEnabled=card.Kind is "drawer" or "wire" or "wicker" or "shelf" or "pullout" or "crockery"; foreach (Button child in gallery.Children) child.BorderThickness=new(1); button.BorderThickness=new(3); detail.Text = card.Kind=="pantry"||card.Name=="Tall crockery unit" ? $"{card.Name} · uses the complete tall unit; outer carcass stays unchanged." : card.Kind.StartsWith("tall") ? $"{card.Name} · uses the complete tall unit, replacing its doors/interior; outer sides stay unchanged. Generic appliance fronts, not brand-specific dimensions." : $"{card.Name} · {card.Count} section(s). Fits the selected shutter width and height; shared panels remain unchanged.";
  // Drawer and cutlery designs add a note on shelf clearing before RefreshForCard shows the
  // options for the card.
  if(card.Kind is "drawer" or "cutlery") detail.Text+=" Middle shelves in this bay are cleared automatically; adjoining and blind-corner shelf portions are retained."; RefreshForCard(card); };} }
 }
 /// <summary>
 /// Returns the depth in the given units; the caller multiplies by the unit factor.
 /// </summary>
 public static double ParseDepth(string text,string units) {
  // Any dot followed by three or more digits fails, so "12.345" is rejected and "12.34" passes.
  if (System.Text.RegularExpressions.Regex.IsMatch(text,@"\.[0-9]{3,}")) throw new IOException("Enter depth with at most two decimal places.");
  var value=RoomSetup.ParseHeight(text,units,"Insert depth");
  // A null parse result, NaN, infinity, zero or a negative value all end in the same message.
  if (value is not {} d || !double.IsFinite(d) || d <= 0) throw new IOException("Enter a positive insert depth.");
  return d;
 }
 /// <summary>
 /// Draws a 120×95 schematic chosen by Kind; the first matching branch wins, and any kind not
 /// listed falls through to Count stacked sections.
 /// </summary>
 public static Canvas Thumbnail(KitchenCard c) {
  var root=new Canvas{Width=120,Height=95,Background=new SolidColorBrush(Color.FromRgb(244,243,237))};void bar(double x,double y,double w,double h,Brush f){var r=new System.Windows.Shapes.Rectangle{Width=w,Height=h,Fill=f,StrokeThickness=0};Canvas.SetLeft(r,x);Canvas.SetTop(r,y);root.Children.Add(r);}
  // Rolling shutter: horizontal slats every 5 px from y 12 to 82, plus a bottom pull.
  if(c.Kind=="rolling"){bar(25,8,70,80,Brushes.Silver);for(int i=12;i<84;i+=5)bar(26,i,68,1,Brushes.Gray);bar(48,82,24,3,Brushes.DimGray);}
  else if(c.Kind=="crockery"){bar(25,8,70,80,Brushes.DarkSlateGray);bar(29,12,62,72,Brushes.LightSteelBlue);for(int i=1;i<=c.Count;i++)bar(29,12+i*70.0/(c.Count+1),62,2,Brushes.Tan);bar(30,13,2,69,Brushes.LightGoldenrodYellow);bar(88,13,2,69,Brushes.LightGoldenrodYellow);}
  else if(c.Kind=="pantry"){bar(25,8,70,80,Brushes.BurlyWood);bar(84,42,3,22,Brushes.DimGray);}
  else if(c.Kind.StartsWith("tall")){bar(25,10,70,26,Brushes.Black);bar(29,14,48,18,Brushes.DarkSlateGray);bar(82,15,8,8,Brushes.Silver);if(c.Kind=="tallboth"){bar(25,38,70,22,Brushes.Black);bar(30,42,60,3,Brushes.Silver);}for(int u=0;u<2;u++){bar(25,63+u*11,70,9,Brushes.Tan);for(int x=30;x<95;x+=6)bar(x,64+u*11,1,7,Brushes.Peru);}}
  else if (c.Kind is "lift" or "bifold") {
   // Lift and bifold doors share one panel with hinge strips on both sides; bifold adds a fold
   // line near mid-height.
   bar(25,10,70,75,Brushes.BurlyWood); bar(27,12,4,35,Brushes.SlateGray); bar(89,12,4,35,Brushes.SlateGray);
   if(c.Kind=="bifold") bar(25,47,70,2,Brushes.DimGray);
   bar(48,77,24,3,Brushes.DimGray);
  } else if(c.Kind is "glass" or "frosted" or "fluted" or "crockery") { bar(25,10,70,75,c.Kind=="glass"?Brushes.LightBlue:Brushes.LightSteelBlue); if(c.Kind=="fluted")for(int i=30;i<95;i+=7)bar(i,11,1,73,Brushes.SlateGray);} else for (int i=0; i<c.Count; i++) {
   // Plain kinds split 78 px evenly, so Count 3 gives t 26 at y 9, 35 and 61; cutlery makes the
   // first section 17.16 px and later ones 30.42 px (78 × 0.39), so Count 3 lands at y 9, 26.16
   // and 56.58, again filling 78 px.
   double t=c.Kind=="cutlery"?(i==0?17.16:30.42):78.0/c.Count,y=c.Kind=="cutlery"?9+(i==0?0:17.16+(i-1)*78*0.39):9+i*t;bool hardware=c.Kind is "wire" or "wicker" or "pullout";
   // Each front starts 2 px below its section and is 5 px shorter than it, leaving gaps; shelves
   // are drawn as a 4 px line instead.
   bar(25,y+2,70,c.Kind=="shelf"?4:t-5,c.Kind=="wicker"?Brushes.Tan:Brushes.BurlyWood);
   // Wicker gets a weave of vertical and horizontal strips, a rim and a pull slot; wire and
   // pull-out get rods every 9 px and a middle rail; other non-shelf kinds get a centred handle
   // bar.
   if(c.Kind=="wicker") { for(int x=29;x<95;x+=5)bar(x,y+3,2,t-7,Brushes.Peru); for(double yy=y+5;yy<y+t-4;yy+=4)bar(26,yy,68,2,Brushes.Goldenrod); bar(24,y+1,72,4,Brushes.Sienna); bar(49,y+2,22,2,Brushes.Black);} else if(hardware) {for(int x=30;x<95;x+=9)bar(x,y+3,1,t-7,Brushes.DimGray);bar(26,y+t/2,68,1,Brushes.DimGray);} else if(c.Kind!="shelf")bar(48,y+6,24,2,Brushes.DimGray);
  }
  // In the section branch a Count of zero draws nothing, so the canvas stays bare.
  return root;
 }
}
