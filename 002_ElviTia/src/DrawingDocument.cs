/*
 * Data model for a working-drawing set: per-part notes, service routes and output settings, held
 * in one document that is stored as JSON, plus the line and text records that generated sheets are
 * made of. Electrical boards live on the document but are left out of its JSON and loaded
 * separately.
 */
namespace ElviTia;
public sealed class DrawingDetail{public string ObjectId{get;set;}="";public string Name{get;set;}="";public string Dimensions{get;set;}="";public string Material{get;set;}="";public string PlyThickness{get;set;}="";public string ApplianceModel{get;set;}="";public string RequiredOpening{get;set;}="";public string VentilationClearance{get;set;}="";public string Notes{get;set;}="";}
/// <summary>
/// Each point is a pair in model millimetres. Build rejects the whole sheet if any point lacks
/// exactly two finite numbers, and draws routes only on elevations of the face whose Id matches
/// FaceId.
/// </summary>
public sealed class ServiceRoute{public string FaceId{get;set;}="";public string Name{get;set;}="Cable route";public string Service{get;set;}="Electrical";public string Specification{get;set;}="";public string Verification{get;set;}="Proposed";public List<double[]>Points{get;set;}=[];}
/// <summary>
/// Empty Units means the project's own units are used. Format is normalised against the units on
/// every load and save, and only FractionDenominator values 1, 2, 4 up to 64 are honoured (anything
/// else formats as 16ths).
/// </summary>
public sealed class DrawingSettings
{public bool ShowCabinetNotes{get;set;}public Dictionary<string,double[]>LabelOffsetsMm{get;set;}=[];public string TextAlignment{get;set;}="Aligned with dimension line";public string Units{get;set;}="";public string Format{get;set;}="Decimal";public int FractionDenominator{get;set;}=16;public string Dimensions{get;set;}="Cabinets + overall";public double TextSize{get;set;}=14;public string DimensionLayout{get;set;}="Double outer rows";public double RowSpacing{get;set;}=3;public double MinimumDetailMm{get;set;}=25;public string Paper{get;set;}="A3";public List<string>SelectedIds{get;set;}=[];}
/// <summary>
/// Electrical is JSON-ignored, so it is refilled from the electrical layout on each load and export
/// rather than read from details.json.
/// </summary>
public sealed class DrawingDocument{[System.Text.Json.Serialization.JsonIgnore]public List<ElectricalBoard>Electrical{get;set;}=[];public DrawingTemplate Template{get;set;}=new();public DrawingSettings Settings{get;set;}=new();public string SourceRun{get;set;}="";public string Revision{get;set;}="A";public string Notes{get;set;}="";public List<DrawingDetail>Details{get;set;}=[];public List<ServiceRoute>Routes{get;set;}=[];}
public sealed record DrawingLine(double X1,double Y1,double X2,double Y2,string Layer="MODEL");
/// <summary>
/// Angle is in degrees; the SVG writer negates it because it flips the y axis, while the DXF writer
/// passes it through unchanged.
/// </summary>
public sealed record DrawingText(double X,double Y,string Value,string Layer="DIMENSIONS",double Angle=0)
{
 public string PlacementKey{get;init;}="";
 public double AnchorX{get;init;}
 public double AnchorY{get;init;}
}
