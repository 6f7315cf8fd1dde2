using System;
using System.Text.Json;

namespace ElviTia;

public sealed record KitchenCard(string Category,string Name,string Kind,int Count);
/// <summary>A plan rectangle in scene millimetres.</summary>
public sealed record KitchenBounds(double X1,double Y1,double X2,double Y2);

/// <summary>
/// Properties that are not set keep the defaults given below.
/// </summary>
public sealed class LocalKitchenRequest
{
    /// <summary>
    /// Ids are "kitchen_local_" plus the first 12 hex digits of a new GUID.
    /// </summary>
    public string Id{get;set;}="kitchen_local_"+Guid.NewGuid().ToString("N")[..12];
    public LocalApplianceRequest Appliance{get;set;}
    public DrawingResizeRequest DrawingResize{get;set;}
    public DrawingResizeRequest[] DrawingDraft{get;set;}=Array.Empty<DrawingResizeRequest>();
    public MarkedStorageRequest MarkedStorage{get;set;}
    /// <summary>
    /// Holds further requests of this same type, each with its own Id.
    /// </summary>
    public LocalKitchenRequest[] BoundaryBatch{get;set;}=Array.Empty<LocalKitchenRequest>();
    public bool PartitionRight{get;set;}
    public bool PartitionReverse{get;set;}
    public bool PartitionCurved{get;set;}=true;
    public double PartitionThickness{get;set;}=20;
    public double PartitionFrontHeight{get;set;}=120;
    public bool SlideBay{get;set;}
    public bool FillKitchenGap{get;set;}
    public bool GapRight{get;set;}=true;
    public int GapCount{get;set;}=1;
    public string MicrowaveTexture{get;set;}="";
    public string OvenTexture{get;set;}="";
    public string FrontId{get;set;}="";
    public string Design{get;set;}="";
    public double Depth{get;set;}=450;
    public string Handle{get;set;}="Bar handle";
    public bool SetBaseHandles{get;set;}
    public string BasketFront{get;set;}="Open baskets";
    public string Finish{get;set;}="Keep existing";
    public bool HandlesOnly{get;set;}
    public bool BoundaryResize{get;set;}
    public double LeftEdgeDelta{get;set;}
    public double RightEdgeDelta{get;set;}
    public string ResizeAnchor{get;set;}="Centre / front / bottom";
    public bool TallPrepared{get;set;}
    public CeilingRequest Ceiling{get;set;}
    public string Addition{get;set;}="";
    public int Count{get;set;}
    public double Gap{get;set;}=50;
    public bool Resize{get;set;}
    public double Width{get;set;}
    public double Height{get;set;}
    public bool AutoWindowFacing{get;set;}
    public double Facing{get;set;}
    public string[] LoftIds{get;set;}=Array.Empty<string>();
    public bool CompleteInterior{get;set;}
    public bool ConvertToLoft{get;set;}
    public bool ChangeLoftDepthOnConvert{get;set;}
    public bool KeepLoftTop{get;set;}=true;
    public bool LoftDepthOnly{get;set;}
    public bool ResizeInsertOnly{get;set;}
    public bool LoftHeightOnly{get;set;}
    /// <summary>What the request makes ("appliance" …), the run it was drawn on and the point picked for it.</summary>
    public string Kind{get;set;}="";
    public string Run{get;set;}="";
    public double[]? Point{get;set;}
    /// <summary>
    /// A kitchen drawn in plan: the room rectangle, the wall it runs along ("north", "south",
    /// "east", "west", "northsouth" or "eastwest"), the part ids it sizes and its insets from the
    /// room edges; a missing inset is zero.
    /// </summary>
    public KitchenBounds? Bounds{get;set;}
    public string Boundary{get;set;}="";
    public string[] Ids{get;set;}=Array.Empty<string>();
    public double? Left{get;set;}
    public double? Right{get;set;}
    public double? Top{get;set;}
    public double? Bottom{get;set;}
    public string Description=>string.Join(" · ",new[]{Kind,Design,Addition,Boundary.Length>0?Boundary+" run":""}.Where(s=>s.Length>0)) is {Length:>0} d?d:"kitchen layout";
    /// <summary>The drawn room must have a size, the wall must be known and each inset must fit inside the room.</summary>
    public void Validate(Scene scene)
    {
        if(Bounds is not {} b||!(b.X2>b.X1)||!(b.Y2>b.Y1))throw new System.IO.InvalidDataException("Draw the kitchen area in the plan first.");
        if(Boundary is not("north" or "south" or "east" or "west" or "northsouth" or "eastwest"))throw new System.IO.InvalidDataException("Choose the wall the kitchen runs along.");
        foreach(var (inset,span) in new[]{(Left,b.X2-b.X1),(Right,b.X2-b.X1),(Top,b.Y2-b.Y1),(Bottom,b.Y2-b.Y1)})
            if(inset is {} v&&(!double.IsFinite(v)||v<0||v>=span))throw new System.IO.InvalidDataException("Kitchen sizes must fit inside the drawn room.");
    }
    /// <summary>
    /// This is a shallow copy. Arrays and nested requests such as Appliance, Ceiling and
    /// BoundaryBatch stay shared with the original, so replace them before changing them on the
    /// copy.
    /// </summary>
    public LocalKitchenRequest Copy()=>(LocalKitchenRequest)MemberwiseClone();
}
