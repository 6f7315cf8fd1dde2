/*
 * Part of the main window: holds the local-app-data paths for saved pane and recent-project state,
 * handles window load, close and shutdown, and supplies small helpers for files, settings and
 * units. Closing is refused while work is active; once closed, background renders stop and chat
 * preview work is cancelled.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino;
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Runtime.InteropServices;
using Environment = System.Environment;
namespace ElviTia; public partial class MainWindow : Window{
private static readonly string ConversationPaneFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElviTia","conversation-pane.json");
private static readonly string RecentFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElviTia","recent.json");

private void ScrollChatToEnd(){ChatScroll.ScrollToEnd();}

/// <summary>
/// The signature is the file length plus its last UTC write ticks, so a change in size or write
/// time gives a new value.
/// </summary>
internal static string GetFileSignature(string path){var info=new System.IO.FileInfo(path);return info.Exists?info.Length+":"+info.LastWriteTimeUtc.Ticks:"missing";}

private void ApplyKitchenConfiguration(KitchenConfiguration next){
 // Validate runs against the current room setup before assignment, so if it throws,
 // kitchenSettings keeps its old value.
 next.Validate(ReadRoomSetup());kitchenSettings=next;if(project!=null)SaveBrief();
}

private RoomSetup GetRoomSetup(){return ReadRoomSetup();}

private void RestoreConversationHeightOnLoad(object sender,RoutedEventArgs e){RestoreConversationHeight();}
private void OnWindowClosed(object sender,EventArgs e){BackgroundCameraRenders.StopAll();chatPreviewWork?.Cancel();chatPreviewWork?.Dispose();}
/// <summary>
/// Closing is cancelled while a job runs, preview edits are queued, or they are still draining.
/// </summary>
private void OnWindowClosing(object sender,System.ComponentModel.CancelEventArgs e){if(work!=null||previewEdits.Count>0||drainingPreviewEdits){e.Cancel=true;StatusText.Text="Use Stop and wait for the active job to end before closing.";}}

/// <summary>
/// Paths are compared ignoring case.
/// </summary>
private bool IsPendingAsset(LibraryCandidate c){return pendingAssets.Any(p=>p.Path.Equals(c.Path,StringComparison.OrdinalIgnoreCase));}
/// <summary>
/// The names must match exactly. For example, "Feet" gives 304.8, so 2 feet is 609.6 mm.
/// </summary>
internal static double UnitsToMillimetersFactor(string units){return units switch{"Millimeters"=>1,"Centimeters"=>10,"Meters"=>1000,"Inches"=>25.4,"Feet"=>304.8,_=>throw new System.IO.InvalidDataException("Invalid height units.")};}

 public sealed record RecentProject(string Name,string Path); }
