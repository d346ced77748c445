using Godot;
using Godot.Collections;
using GalbeTec;

/// <summary>
/// Portal on the market square leading to level 7. It renders the
/// <c>portal_leer.glb</c> mesh over the shared <see cref="PortalAnimation.Swirl"/>
/// effect, in gold/cream colours.
/// </summary>
public partial class TempleIslePortal : GmPortal
{
    /// <summary>Offset of the plaza from the town centre, taken from the market
    /// spot of level 7.</summary>
    private static readonly Vector2 PlazaOffset =
        new(MapPortals.MarketSpotOf(7).X, MapPortals.MarketSpotOf(7).Z);

    /// <summary>
    /// Level this portal sends players to; it matches the market spot used for PlazaOffset.
    /// </summary>
    protected override int TargetLevel => 7;
    protected override string Model => "res://assets/buildings/portal_leer.glb";
    protected override float Size => 6f;
    protected override Color LabelColor => new(1f, 0.78f, 0.35f);

    /// <summary>Gold/cream swirl colours.</summary>
    protected override void AddSwirl(Aabb bounds) => PortalAnimation.Swirl(this, bounds, 0f,
            new Color(0.95f, 0.6f, 0.15f), new Color(1f, 0.92f, 0.6f), 0.62f, 0.78f, 0.47f);

    /// <summary>Places the portal on the market square for one kingdom on map
    /// level 1. <c>OBVERIO_USETEMPLEPORTAL=1</c> additionally fires it automatically
    /// after a short delay.</summary>
    public static void CreateIfTest(Node parent, Terrain3D terrain, KingdomId kingdom)
    {
        // Only the Wizards kingdom gets this portal, and only on map level 1, so every other call
        // returns without placing anything.
        if (kingdom != KingdomId.Blue) return;
        if (GameSession.MapLevel != 1) return;

        var portal = Place(new TempleIslePortal { Name = "TempleIslePortal" }, parent, terrain,
            new Vector3(MapShape.Town.X + PlazaOffset.X, 0f, MapShape.Town.Y + PlazaOffset.Y));
        // Any value other than exactly "1", including an unset variable, leaves the portal placed
        // but not fired.
        if (DebugEnv.Get("OBVERIO_USETEMPLEPORTAL") != "1") return;
        // The 1.5 second timer runs on the portal's own tree, so the portal has to be placed in
        // the tree before this line.
        portal.GetTree().CreateTimer(1.5).Timeout += portal.Interact;
    }
}
