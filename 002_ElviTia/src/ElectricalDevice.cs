namespace ElviTia;
using System.Text.Json.Nodes;
// One device fitted on a switchboard.
public sealed class ElectricalDevice { public string Code { get; set; } = "S1"; public string Type { get; set; } = "Switch"; public int Modules { get; set; } = 1; public string Rating { get; set; } = "Confirm load rating"; public string Load { get; set; } = ""; public string ObjectId { get; set; } = ""; }
