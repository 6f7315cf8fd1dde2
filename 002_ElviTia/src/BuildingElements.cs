/*
 * Data classes for wall library items and for requests that place a library item on a wall face,
 * with size and position values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed class WallLibraryItem { public string Id {get;set;}=""; public string Category {get;set;}=""; public string Name {get;set;}=""; public double Width {get;set;} public double Height {get;set;} public double Depth {get;set;} public double Bottom {get;set;} public int Variant {get;set;} public double[][] Frames {get;set;} = []; public override string ToString()=>Name; }
/// <summary>
/// Each new request gets a distinct default `Id` made from `library_` and the first 12 hex
/// characters of a GUID, unless one is assigned.
/// </summary>
public sealed class WallLibraryRequest { public string Id {get;set;}="library_"+Guid.NewGuid().ToString("N")[..12]; public string ItemId {get;set;}=""; public string FaceId {get;set;}=""; public WallFace? BoundFace {get;set;} public double Width {get;set;} public double Height {get;set;} public double Along {get;set;} public double Bottom {get;set;} }
