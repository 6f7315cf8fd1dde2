/*
 * Shows modal message dialogs and defines the per-project token-usage ledger. ThemedMessageBox
 * picks an owner window, builds a MessageDialog, shows it modally and returns the result of the
 * button clicked. MessageDialog builds its layout in code: a right-aligned button row docked at
 * the bottom and a scrollable message above it. Yes/No captions are reworded for a few specific
 * titles and messages. The ledger is a list of steps, each holding its requests, stored as JSON
 * under the project's Usage folder; Load returns the stored ledger, and Summary totals the last
 * step.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Runtime.InteropServices;using System.Threading;using System.Text.RegularExpressions;using System.Net.Http;using System.Net.Http.Json;using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Media3D;using System.Windows.Threading;

namespace ElviTia;

public static class ThemedMessageBox
{
 public static MessageBoxResult Show(string message,string title="Console 3D",MessageBoxButton buttons=MessageBoxButton.OK,MessageBoxImage image=MessageBoxImage.None,MessageBoxResult defaultResult=MessageBoxResult.None)
  => Show(null,message,title,buttons,image,defaultResult);
 public static MessageBoxResult Show(Window? owner,string message,string title="Console 3D",MessageBoxButton buttons=MessageBoxButton.OK,MessageBoxImage image=MessageBoxImage.None,MessageBoxResult defaultResult=MessageBoxResult.None)
 {
  // A null or hidden owner falls back to the application's active window; if no window is active,
  // the dialog is shown with no owner.
  owner=owner?.IsVisible==true?owner:Application.Current?.Windows.Cast<Window>().FirstOrDefault(w=>w.IsActive);
  var dialog=new MessageDialog(message,title,buttons,image,defaultResult);
  if(owner is not null) dialog.Owner=owner;
  dialog.ShowDialog();
  return dialog.Result;
 }
}
public sealed class MessageDialog:Window
{
 /// <summary>
 /// OK and Cancel keep their enum names. Yes and No are reworded only for three exact titles or a
 /// message with a given prefix, and the title is checked first. For example, the title "Delete
 /// objects" gives "Delete parts" and "Keep parts"; any other case gives plain "Yes" and "No".
 /// </summary>
 static string Label(MessageBoxResult option,string title,string message)
  => option is not(MessageBoxResult.Yes or MessageBoxResult.No)?option.ToString():option==MessageBoxResult.Yes
   ? (title=="Delete objects"?"Delete parts":title=="Save render camera"?"Save camera":title=="Credits required"?"Open credit packs":message.StartsWith("Save working drawing details")?"Save details":"Yes")
   : (title=="Delete objects"?"Keep parts":title=="Save render camera"?"Cancel":title=="Credits required"?"Not now":message.StartsWith("Save working drawing details")?"Don't save":"No");
 public MessageBoxResult Result{get;private set;}
 public MessageDialog(string message,string title,MessageBoxButton buttons,MessageBoxImage image,MessageBoxResult defaultResult=MessageBoxResult.None)
 {
  Title=title;Width=480;SizeToContent=SizeToContent.Height;MaxHeight=Math.Max(200,SystemParameters.WorkArea.Height-48);MaxWidth=Math.Max(240,SystemParameters.WorkArea.Width-32);ResizeMode=ResizeMode.NoResize;ShowInTaskbar=false;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  // This is also the result when the window is closed without a click: No for YesNo, OK for OK,
  // and Cancel otherwise. The button with this value is marked IsCancel, so Escape picks it.
  Result=buttons switch{MessageBoxButton.YesNo=>MessageBoxResult.No,MessageBoxButton.OK=>MessageBoxResult.OK,_=>MessageBoxResult.Cancel};
  var options=buttons switch{MessageBoxButton.YesNo=>new[]{MessageBoxResult.Yes,MessageBoxResult.No},MessageBoxButton.YesNoCancel=>new[]{MessageBoxResult.Yes,MessageBoxResult.No,MessageBoxResult.Cancel},MessageBoxButton.OKCancel=>new[]{MessageBoxResult.OK,MessageBoxResult.Cancel},_=>new[]{MessageBoxResult.OK}};
  // A default that is not one of the shown buttons, including None, falls back to the close
  // result. For example, YesNo with a default of None makes No the highlighted, focused default
  // button.
  if(!options.Contains(defaultResult))defaultResult=Result;
  var root=new DockPanel{Margin=new Thickness(22,14,22,22),LastChildFill=true};
  var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,20,0,0)};
  // The button row is added before the message so that LastChildFill gives the remaining space to
  // the message area.
  DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
  foreach(var option in options){
   var button=new Button{Content=Label(option,title,message),IsDefault=option==defaultResult,IsCancel=option==Result,Padding=new Thickness(16,10,16,10),Margin=new Thickness(8,0,0,0)};
   if(option==defaultResult){button.Background=new SolidColorBrush(Color.FromRgb(37,91,79));button.Foreground=Brushes.White;}
   // Each foreach iteration captures its own option, so every button records its own value before
   // closing.
   button.Click+=(_,_)=>{Result=option;Close();};
   // Focus is set on Loaded because the button cannot take keyboard focus before the window is
   // shown.
   actions.Children.Add(button);if(option==defaultResult)Loaded+=(_,_)=>button.Focus();}
  var content=new StackPanel();
  // The heading comes from the icon; any icon other than Error, Warning or Question gets
  // "Information".
  if(image!=MessageBoxImage.None)content.Children.Add(new TextBlock{Text=image==MessageBoxImage.Error?"Something needs attention":image==MessageBoxImage.Warning?"Please review":image==MessageBoxImage.Question?"Please confirm":"Information",Foreground=new SolidColorBrush(Color.FromRgb(54,121,99)),FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,10)});
  content.Children.Add(new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,LineHeight=21});
  // The message area is capped 230 below the work-area height, with a minimum of 100, which leaves
  // room for the margins and buttons inside the window's own cap.
  root.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=Math.Max(100,SystemParameters.WorkArea.Height-230)});
  Content=root;Loaded+=(_,_)=>DialogTheme.Apply(this);
 }
}

/// <summary>
/// Holds the usage of one request. A null token count means the value was not reported. The
/// properties marked JsonIgnore are kept in memory but never written to the ledger file.
/// </summary>
public sealed class UsageRequest{
 public DateTime Time{get;set;}=DateTime.UtcNow;public string Stage{get;set;}="";public string Model{get;set;}="";public string Effort{get;set;}="";
 public string Status{get;set;}="";public string ResponseId{get;set;}="";
 [System.Text.Json.Serialization.JsonIgnore]public decimal? EstimatedUsd{get;set;}
 public long? ChargedCredits{get;set;}
 public string ServiceTier{get;set;}="default";
 public int Number{get;set;}
 public long? Input{get;set;}public long? CachedInput{get;set;}public long? CacheWriteTokens{get;set;}public long? Output{get;set;}public long? Reasoning{get;set;}public long? Total{get;set;}
 [System.Text.Json.Serialization.JsonIgnore]public string PricingNote{get;set;}="Usage pending";
}
public sealed class UsageLedger{public int Version{get;set;}=1;public List<UsageStep>Steps{get;set;}=new();public string CreditTrackingError{get;set;}="";
 public static string PathFor(Project p)=>p.Resolve("Usage/token-usage.json");
 /// <summary>
 /// A missing file gives an empty ledger. The file is read twice, once as the ledger object and
 /// once as raw text. If the raw text mentions either ignored property, saving the loaded object
 /// rewrites the file without them. The check is a case-insensitive search over the whole text.
 /// </summary>
 public static UsageLedger Load(Project p){if(!File.Exists(PathFor(p)))return new();var ledger=Json.Read<UsageLedger>(PathFor(p));var text=File.ReadAllText(PathFor(p));
  // Rewrite ledgers that still contain fields which are no longer stored.
  if(text.Contains("EstimatedUsd",StringComparison.OrdinalIgnoreCase)||text.Contains("PricingNote",StringComparison.OrdinalIgnoreCase))Json.Save(PathFor(p),ledger);return ledger;}
 /// <summary>
 /// Only the last step is summed, and missing counts add as zero. Cache writes are shown only when
 /// every request reported them. For example, two requests with one Output null add " · 1
 /// request(s) have unavailable usage".
 /// </summary>
 public static string Summary(Project p){var step=Load(p).Steps.LastOrDefault();if(step is null)return "Token usage will appear after the first request.";var requests=step.Requests;var unavailable=requests.Count(r=>r.Input is null||r.Output is null);return $"Step {step.Number} known usage: input {requests.Sum(r=>r.Input??0):N0} · output {requests.Sum(r=>r.Output??0):N0} · reasoning {requests.Sum(r=>r.Reasoning??0):N0} (included in output) · cache read {requests.Sum(r=>r.CachedInput??0):N0} · cache write {(requests.All(r=>r.CacheWriteTokens is not null)?requests.Sum(r=>r.CacheWriteTokens??0).ToString("N0"):"unavailable/partial")} (within input)"+(unavailable>0?$" · {unavailable} request(s) have unavailable usage":"");} }
/// <summary>
/// Each new step gets a 32-character hex Id with no hyphens.
/// </summary>
public sealed class UsageStep{public string Id{get;set;}=Guid.NewGuid().ToString("N");public int Number{get;set;}public string Run{get;set;}="";public string Instruction{get;set;}="";
 public DateTime Time{get;set;}=DateTime.UtcNow;public string Outcome{get;set;}="Started";public List<UsageRequest>Requests{get;set;}=new();
 /// <summary>The design version label this step produced ("3" or "v3"), and its charge as reported and as billed.</summary>
 public string Version{get;set;}="";public string Model{get;set;}="";public string Detail{get;set;}="";public decimal ServiceReported{get;set;}public decimal FinalCost{get;set;}}
