/*
 * Portal data grouped per map by level and kingdom, each entry giving position, target and arrival
 * point.
 */
namespace Obverio.Shared;

/// <summary>Portal: Position, Ziel und Ankunftspunkt.</summary>
public sealed class PortalDto
{
    public float X { get; set; }
    public float Z { get; set; }
    public int TargetLevel { get; set; }
    public int TargetPortal { get; set; }
    public float ArrivalX { get; set; }
    public float ArrivalZ { get; set; }
    public bool StaffOnly { get; set; }
    public bool ServerOnly { get; set; }
    /// <summary>
    /// Defaults to -1, unlike the other numeric fields, which default to 0.
    /// </summary>
    public int TargetKingdom { get; set; } = -1;
}

/// <summary>Alle Portale einer Karte.</summary>
public sealed class PortalMapDto
{
    public int Level { get; set; }
    public string Kingdom { get; set; } = "";
    public List<PortalDto> Portals { get; set; } = new();
}

public sealed class PortalsFile
{
    public List<PortalMapDto> Maps { get; set; } = new();
}
