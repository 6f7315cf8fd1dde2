/*
 * Plain data holders for appliances: a placement request with a generated id, and a named model
 * made of scene parts.
 */
using System;
using System.Collections.Generic;

namespace ElviTia;

public sealed class LocalApplianceRequest
{
    /// <summary>
    /// The id is "appliance_" followed by the first 12 hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = "appliance_" + Guid.NewGuid().ToString("N")[..12];
    public string Kind { get; set; } = "Sink";
    public string HostId { get; set; } = "";
    public double[] Position { get; set; } = new double[3];
    public double[] Size { get; set; } = [600, 500, 220];
    public double Angle { get; set; }
}

public sealed class ApplianceModel
{
    public string Name { get; set; } = "";
    public double[] Size { get; set; } = [];
    public List<SceneObject> Parts { get; set; } = [];
}
