using Godot;
using GalbeTec;

/// <summary>Portal aus der Marktstadt in die Tiefen der Sage (Level 9). Liegt an einem Platz
/// der Stadt. Eine Rune schwebt darüber.</summary>
public partial class SummitAbyssPortal : GmPortal
{
    /// <summary>
    /// Only the X and Z of the market spot are kept, because the portal's height comes from the
    /// terrain when it is placed.
    /// </summary>
    private static readonly Vector2 PlazaOffset = new Vector2(MapPortals.MarketSpotOf(9).X, MapPortals.MarketSpotOf(9).Z);

    protected override int TargetLevel => 9;
    protected override string Model => "res://assets/buildings/portal_leer.glb";
    protected override float Size => 6f;

    /// <summary>Kalter blaugrauer Wirbel mit warmem, orangem Schein.</summary>
    protected override void AddSwirl(Aabb bounds) =>
        PortalAnimation.Swirl(this, bounds, 0f, new Color(0.45f, 0.50f, 0.62f), new Color(1.00f, 0.62f, 0.30f),
            0.62f, 0.78f, 0.47f);

    /// <summary>
    /// Does nothing outside map level 1, so the portal only appears in the town.
    /// </summary>
    public static void CreateOnTown(Node parent, Terrain3D terrain)
    {
        if (GameSession.MapLevel != 1)
            return;
        // The plaza offset is relative to the town centre, so moving the town moves the portal
        // with it.
        var portal = Place(new SummitAbyssPortal { Name = "SummitAbyssPortal" }, parent, terrain,
            new Vector3(MapShape.Town.X + PlazaOffset.X, 0f, MapShape.Town.Y + PlazaOffset.Y));

        // Debug-Sprung: OBVERIO_USESUMMITPORTAL=1 — nach kurzer Zeit durch das Tor.
        if (DebugEnv.Get("OBVERIO_USESUMMITPORTAL") == "1")
            portal.GetTree().CreateTimer(1.5).Timeout += portal.Interact;
    }

    protected override Color LabelColor => new Color(0.95f, 0.75f, 0.55f);
}
