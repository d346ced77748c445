using Godot;
using GalbeTec;

/// <summary>
/// Test portal on the market plaza of map level 1 that leads into the desert
/// (level 8), built from the empty portal model.
/// </summary>
public partial class DesertPortal : GmPortal
{
    static readonly Vector2 PlazaOffset =
        new(MapPortals.MarketSpotOf(DesertSite.Level).X, MapPortals.MarketSpotOf(DesertSite.Level).Z);

    protected override int TargetLevel => DesertSite.Level;
    /// <summary>
    /// Which desert corner portal is the arrival point depends on the current kingdom.
    /// </summary>
    protected override int ArrivalPortal => DesertSite.CornerOf(GameSession.Kingdom);
    protected override string Model => "res://assets/buildings/portal_leer.glb";
    protected override float Size => 6f;

    protected override void AddSwirl(Aabb bounds)
    {
        PortalAnimation.Swirl(this, bounds, 0f,
            new Color(0.15f, 0.75f, 0.65f), new Color(0.85f, 1, 0.9f),
            0.62f, 0.78f, 0.47f, 1f);
    }

    /// <summary>Places the portal only for the Korrigan kingdom on map level 1.</summary>
    public static void CreateIfTest(Node parent, Terrain3D terrain, KingdomId kingdom)
    {
        // This test portal only exists for Korrigan on map level 1.
        if (kingdom != KingdomId.Blue || GameSession.MapLevel != 1) return;
        var portal = Place(new DesertPortal { Name = "DesertPortal" },
            parent, terrain, new Vector3(MapShape.Town.X + PlazaOffset.X, 0, MapShape.Town.Y + PlazaOffset.Y));
        // With the debug variable set to "1", the portal is entered by itself after 1.5 seconds.
        if (DebugEnv.Get("OBVERIO_USEDESERTPORTAL") == "1")
            portal.GetTree().CreateTimer(1.5).Timeout += portal.Interact;
    }

    protected override Color LabelColor => new(0.55f, 0.95f, 0.85f);
}
