using System;
using System.Text.Json;

namespace ElviTia;

public sealed record KitchenCard(string Category,string Name,string Kind,int Count);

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
    /// <summary>
    /// This is a shallow copy. Arrays and nested requests such as Appliance, Ceiling and
    /// BoundaryBatch stay shared with the original, so replace them before changing them on the
    /// copy.
    /// </summary>
    public LocalKitchenRequest Copy()=>(LocalKitchenRequest)MemberwiseClone();
}
