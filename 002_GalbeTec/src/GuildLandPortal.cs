/*
 * Places a test portal to the guild land level at the town market spot on the Blue kingdom's first
 * map, and can enter it automatically. The overridden members set the target level, model, size,
 * swirl colors and label color for the GmPortal base.
 */
using Godot;

/// <summary>Testtor zum Zunftland am Marktplatz der ersten Karte der Kinder; über eine Umgebungsvariable wird es gleich nach dem Laden betreten.</summary>
public partial class GuildLandPortal : GmPortal
{
    /// <summary>
    /// Computed once, at type initialization, from the X and Z of the market spot for
    /// GuildLandSite.Level.
    /// </summary>
    private static readonly Vector2 PlazaOffset = new Vector2(MapPortals.MarketSpotOf(GuildLandSite.Level).X, MapPortals.MarketSpotOf(GuildLandSite.Level).Z);

    protected override int TargetLevel => GuildLandSite.Level;

    protected override string Model => "res://assets/buildings/portal_leer.glb";

    protected override float Size => 6f;

    protected override void AddSwirl(Aabb bounds) =>
        PortalAnimation.Swirl(this, bounds, 0f, new Color(0.42f, 0.62f, 0.40f), new Color(0.95f, 0.88f, 0.55f), 0.62f, 0.78f, 0.47f, 1f);

    public static void CreateIfTest(Node parent, GalbeTec.Terrain3D terrain, KingdomId kingdom)
    {
        // Any other kingdom or map level gets no portal.
        if (kingdom != KingdomId.Blue || GameSession.MapLevel != 1) return;
        // Town is a 2D point whose Y serves as world Z; a height of 0 is passed to GmPortal.Place.
        var portal = GmPortal.Place(new GuildLandPortal { Name = "GuildLandPortal" }, parent, terrain, new Vector3(MapShape.Town.X + PlazaOffset.X, 0, MapShape.Town.Y + PlazaOffset.Y));
        // With the variable set to "1", Interact runs once after 1.5 seconds; GetTree needs the
        // portal to be in the scene tree by then.
        if (DebugEnv.Get("OBVERIO_USEGUILDLANDPORTAL") == "1") portal.GetTree().CreateTimer(1.5).Timeout += portal.Interact;
    }

    protected override Color LabelColor => new Color(0.75f, 0.95f, 0.60f, 1f);
}
