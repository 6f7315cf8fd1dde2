/*
 * Builds a WPF panel for editing a kitchen configuration: a layout list, option tiles, twelve
 * dimension boxes shown in the chosen units, handle, shutter and opening pickers, and placement
 * notes. The constructor wires every control through local closures. Read and the save button both
 * call the same builder, which converts the entered dimensions to millimetres and validates the
 * result against the room. SetService and SetBreakfast let outside code check those tiles, and
 * checking a tile shows or hides its height row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ElviTia;
public sealed class KitchenConfigurationEditor:StackPanel{
 /// <summary>
 /// These delegates are assigned in the constructor to local functions, so outside callers can
 /// reach controls that exist only as constructor locals.
 /// </summary>
 readonly Action<bool> setService,setBreakfast; readonly Func<KitchenConfiguration> readSettings;
 public void SetService(bool selected)=>setService(selected); public void SetBreakfast(bool selected)=>setBreakfast(selected);
 /// <summary>
 /// Builds a fresh configuration from the current state of the controls. It throws
 /// InvalidDataException when a dimension is blank, and Validate may also throw.
 /// </summary>
 public KitchenConfiguration Read()=>readSettings();
 /// <summary>
 /// Starts as the value passed in and changes only after a save whose callback returns without
 /// throwing.
 /// </summary>
 public KitchenConfiguration Result{get;private set;}
 public KitchenConfigurationEditor(Window owner,KitchenConfiguration value,string units,RoomSetup room,Action<KitchenConfiguration> saved,Func<RoomSetup>? currentRoom=null){Result=value;Margin=new Thickness(4);
 Children.Add(new TextBlock{Text="Kitchen configuration",FontSize=23,Margin=new Thickness(0,0,0,12)});Children.Add(new TextBlock{Text="Layout"});
 var layout=new ComboBox{ItemsSource=KitchenConfiguration.Layouts,SelectedItem=value.Layout,Margin=new Thickness(0,4,0,12)};Children.Add(layout);
 ToggleButton CreateToggle(string name)=>SelectionTiles.Create(name,value.Items.Contains(name));
 var grid=new UniformGrid{Columns=2};Children.Add(grid);var checks=KitchenConfiguration.Options.Select(CreateToggle).ToArray();
 // Single throws unless exactly one tile's Tag equals that name, so renaming an entry in
 // KitchenConfiguration.Options breaks these lookups and the later ones.
 foreach(var c in checks)grid.Children.Add(c);void ApplyBreakfast(bool selected)=>checks.Single(c=>(string?)c.Tag=="Breakfast counter").IsChecked=selected;void ApplyService(bool selected)=>checks.Single(c=>(string?)c.Tag=="Service counter").IsChecked=selected;
 setBreakfast=ApplyBreakfast;setService=ApplyService;
 // factor scales entered units to millimetres in ReadHeight. fields keeps the text boxes in tuple
 // order, and BuildConfiguration reads them by index: 0 is counter height and 11 is setback, so
 // reordering the list means updating those indices.
 var factor=OutputUnits.For(units).MillimetersPerUnit;var fields=new List<TextBox>();
 foreach(var (label,millimeters) in new[]{("Counter finished height",value.CounterHeight),("Counter depth",value.CounterDepth),("Upper cabinet depth",value.UpperDepth),
 ("Upper cabinet height",value.UpperHeight),("Gap above counter",value.UpperGap),("Top trolley height · default 6 in",value.TopDrawerHeight),
 ("Middle trolley height · default 8 in",value.MiddleDrawerHeight),("Bottom trolley height · default 12 in",value.BottomDrawerHeight),
 ("Dado height · default 24 in",value.DadoHeight),("Breakfast finished top height · default 42 in",value.BreakfastHeight),("Service counter top height · default 33 in",value.ServiceHeight),
 ("Base cabinet setback · 0 = flush",value.BaseSetback)}){
  var row=new Grid{Margin=new Thickness(0,5,0,0)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(78)});
  row.Children.Add(new TextBlock{Text=label+" ("+DimensionDisplay.UnitLabel(units)+")",VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap});
  var input=new TextBox{Text=DimensionDisplay.FromMillimeters(millimeters,units)};Grid.SetColumn(input,1);row.Children.Add(input);fields.Add(input);Children.Add(row);
  // Moves the setback row to sit directly after the counter depth row (fields[1]). Its index in
  // fields stays 11.
  if(label.StartsWith("Base cabinet setback")){input.Tag="BaseSetback";Children.Remove(row);Children.Insert(Children.IndexOf((UIElement)fields[1].Parent)+1,row);
   var hint=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new Thickness(0,4,0,8)};Children.Insert(Children.IndexOf(row)+1,hint);
   void UpdateHint(){try{double? counter=RoomSetup.ParseHeight(fields[1].Text,units,"Counter depth"),setback=RoomSetup.ParseHeight(input.Text,units,"Setback");
   // Shows counter depth minus setback in the entered units; for example, a depth of 600 with a
   // setback of 50 gives 550. A blank, negative or too-large setback gets the smaller-setback
   // prompt, and a parse exception asks for a valid dimension.
   hint.Text=counter is not null&&setback is>=0&&setback<counter?"Base depth from these settings: "+DimensionDisplay.Format(counter.Value-setback.Value,units)+" · Drawing dimensions take priority.":"Enter a setback smaller than the counter depth.";}catch{hint.Text="Enter a valid dimension.";}}
   input.TextChanged+=(_,_)=>UpdateHint();fields[1].TextChanged+=(_,_)=>UpdateHint();UpdateHint();}
  if(label.StartsWith("Service")){input.Tag="ServiceHeight";var service=checks.Single(c=>(string?)c.Tag=="Service counter");
   // The service height row is visible only while the Service counter tile is checked, and it is
   // set once now for the initial state.
   void UpdateVisibility()=>row.Visibility=service.IsChecked==true?Visibility.Visible:Visibility.Collapsed;service.Checked+=(_,_)=>UpdateVisibility();service.Unchecked+=(_,_)=>UpdateVisibility();UpdateVisibility();}
  if(label.StartsWith("Breakfast")){input.Tag="BreakfastHeight";var breakfast=checks.Single(c=>(string?)c.Tag=="Breakfast counter");
   void UpdateVisibility()=>row.Visibility=breakfast.IsChecked==true?Visibility.Visible:Visibility.Collapsed;breakfast.Checked+=(_,_)=>UpdateVisibility();breakfast.Unchecked+=(_,_)=>UpdateVisibility();UpdateVisibility();}
 }
 Children.Add(new TextBlock{Text="Choose the handle shape from the photos. Choose its colour separately. Cabinet colour stays separate.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(3,12,0,4)});
 var baseHandle=new PictureChoice("Base cabinet handle design",KitchenConfiguration.BaseHandles,value.EffectiveBaseHandle);Children.Add(baseHandle);
 // Adds its label and box to Children when called, so each picker lands after whatever was added
 // just before it.
 ComboBox CreateColourPicker(string label,string selected){Children.Add(new TextBlock{Text=label,Margin=new Thickness(3,8,0,4)});var box=new ComboBox{ItemsSource=KitchenConfiguration.HandleColours,SelectedItem=selected,Tag=label};Children.Add(box);return box;}
 var baseColour=CreateColourPicker("Base handle colour",value.EffectiveBaseHandleColour);
 var shutter=new PictureChoice("Upper cabinet shutters",KitchenConfiguration.Shutters,value.UpperShutter);Children.Add(shutter);
 var handle=new PictureChoice("Upper cabinet handle design",KitchenConfiguration.UpperHandles,value.EffectiveUpperHandle);Children.Add(handle);
 var upperColour=CreateColourPicker("Upper handle colour",value.EffectiveUpperHandleColour);
 var opening=new PictureChoice("Upper cabinet opening",KitchenConfiguration.Openings,value.UpperOpening);Children.Add(opening);
 Children.Add(new TextBlock{Text="Locations / appliance model or dimensions",Margin=new Thickness(0,12,0,5)});var notes=new TextBox{Text=value.PlacementNotes,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=70,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Children.Add(notes);
 Children.Add(new TextBlock{Text="Drawing dimensions take priority. Defaults are for concept modeling; appliance fit requires its specifications. In an existing model, save these settings then request the kitchen change in chat.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)});
 var save=new Button{Content="Apply kitchen settings",HorizontalAlignment=HorizontalAlignment.Right};Children.Add(save);
 // Parses field i in the editor's units and scales it to millimetres; with a factor of 25.4, an
 // entry of 24 stores 609.6. A null parse raises InvalidDataException, whose message the save
 // handler shows.
 double ReadHeight(int i)=>(RoomSetup.ParseHeight(fields[i].Text,units,"Kitchen dimension")??throw new InvalidDataException("Enter all kitchen dimensions."))*factor;
 // When the breakfast or service tile is unchecked, the original height is kept, so its hidden row
 // is never parsed. Validation uses the live room from currentRoom when one is supplied, and
 // otherwise the room given at construction.
 KitchenConfiguration BuildConfiguration(){var c=new KitchenConfiguration{Enabled=true,Layout=layout.SelectedItem?.ToString()??"From drawing",
  Items=checks.Where(c=>c.IsChecked==true).Select(c=>(string)c.Tag!).ToArray(),BaseSetback=ReadHeight(11),CounterHeight=ReadHeight(0),CounterDepth=ReadHeight(1),
  UpperDepth=ReadHeight(2),UpperHeight=ReadHeight(3),UpperGap=ReadHeight(4),TopDrawerHeight=ReadHeight(5),MiddleDrawerHeight=ReadHeight(6),BottomDrawerHeight=ReadHeight(7),DadoHeight=ReadHeight(8),
  BreakfastHeight=checks.Single(c=>(string?)c.Tag=="Breakfast counter").IsChecked==true?ReadHeight(9):value.BreakfastHeight,
  ServiceHeight=checks.Single(c=>(string?)c.Tag=="Service counter").IsChecked==true?ReadHeight(10):value.ServiceHeight,
  UpperShutter=shutter.Selected,BaseHandle=baseHandle.Selected,BaseHandleColour=(string?)baseColour.SelectedItem,
  UpperHandle=handle.Selected,UpperHandleColour=(string?)upperColour.SelectedItem,UpperOpening=opening.Selected,PlacementNotes=notes.Text};c.Validate(currentRoom?.Invoke()??room);return c;}
 readSettings=BuildConfiguration;
 // saved runs before Result is updated, so a throwing callback leaves Result unchanged. Only
 // InvalidDataException is caught and shown. The button keeps its saved caption afterwards.
 save.Click+=(_,_)=>{try{var next=Read();saved(next);Result=next;save.Content="Kitchen settings saved ✓";}catch(InvalidDataException ex){ThemedMessageBox.Show(owner,ex.Message,"Kitchen settings");}};}}
