using Godot;

/// <summary>
/// A town portal leading into an adventure/dungeon (level >= 15). Walking into
/// it goes straight through (no dialog).
///
/// THIS IS THE TEST/DEBUG SETUP - NOT THE FINAL DESIGN. Right now there is one
/// free portal in every town's middle that jumps straight to Spiderland, so the
/// new kingdom levels can be tried out without the real mechanics (likely a
/// quest / gated portal). Expect all of this to be replaced once the game has
/// its proper way of entering the later levels.
/// </summary>
public partial class AdventurePortal : GmPortal
{
	// Where you appear when you arrive at a level's gate (= the gate of where
	// you came from). Ice Land is the one big map with four entrances, one near
	// each corner - you arrive at the one nearest your home town. Every other
	// level has a single gate and uses slot 0 (its centre).
	protected override int ArrivalPortal => _spot.Level == IceLandSite.Level
		? IceLandSite.CornerOf(GameSession.Kingdom)
		: 0;

	/// <summary>The spot of a level's gate: the world offset, the swirl colour,
	///    the label colour - and whether EVERYONE gets one (not just Magic Isle)
	///    plus its debug key. The only thing that differs per level.</summary>
	private sealed record Spot(int Level, Vector2 Offset, Color Swirl, Color Light,
		string NameKey, string Debug, bool Everyone = false, string PortalKey = null);

	// Each level's gate rides in the SAME spot - just outside the Magic Label -
	// so going up a level leaves everything else where it was. Only the colour
	// changes, run down the Spot row:
	//   15 - green (every town - the big adventure)
	//   16 - dark green
	//   17 - fiery orange
	//   22 - icy blue
	// Every level's gate reuses the same portal model and animation; only its
	// colour marks the level. Spider Land's gate carries its own label above it,
	// the others keep the old "Adventure" name.
	private static readonly Spot[] Spots =
	{
		new(15, OffsetOf(15), new Color(0.35f, 0.75f, 0.45f), new Color(0.85f, 1f, 0.85f),
			"MAP_SPIDERDEN_NAME", "15", Everyone: true, PortalKey: "PORTAL_SPIDER"),
		new(16, OffsetOf(16), new Color(0.35f, 0.6f, 0.20f), new Color(0.9f, 1f, 0.7f),
			"MAP_ORCVALLEY_NAME", "16"),
		new(17, OffsetOf(17), new Color(0.95f, 0.35f, 0.08f), new Color(1f, 0.8f, 0.45f),
			"MAP_FIRELAND_NAME", "17"),
		new(22, OffsetOf(22), new Color(0.45f, 0.78f, 1f), new Color(0.85f, 0.95f, 1f),
			"MAP_ICELAND_NAME", "22"),
	};

	/// <summary>A level's gate spot, read off the town's world layout - the one
	///    every gate shares: just outside the Magic Label.</summary>
	private static Vector2 OffsetOf(int level) => new Vector2(
		MapPortals.MarketSpotOf(level).X, MapPortals.MarketSpotOf(level).Z);

	/// <summary>
	/// Set only through the initializer in CreateIfTest, so every member below that reads it
	/// assumes a portal built there; one made any other way has no spot and cannot work out its
	/// level, colours or label.
	/// </summary>
	private Spot _spot;

	// The magic level whose gate this is - the only thing that differs per town.
	protected override int TargetLevel => _spot.Level;

	protected override string Model =>
		"res://assets/buildings/portal_leer.glb";

	// Closer to neatly pass around a man (dead centre - a height or two
	// either side) without offering more elbow room for a horse to
	// squeeze through.
	protected override float Size => 6.0f;

	/// <summary>The swirl is tinted to the level, like the Magic / Market labels'
	///    groups - the rings keep their own shades against it.</summary>
	protected override void AddSwirl(Aabb bounds) { PortalAnimation.Swirl(this, bounds, 0f, _spot.Swirl, _spot.Light); }

	/// <summary>Test build only: put the free Spider Land portal in the middle
	///    of EVERY town's square (just outside its Magic Label) so any kingdom /
	///    save can get at it. Remove this call to restore the normal way in.
	///    See the component description.</summary>
	public static void CreateIfTest(Node parent, GalbeTec.Terrain3D terrain, KingdomId kingdom)
	{
		// Portals are placed only while the overworld (map level 1) is being built, so entering an
		// adventure level never places gates inside it.
		if (GameSession.MapLevel != 1)
			return;
		// Runs down the whole Spots row, so each level listed there gets its own gate at its own
		// offset from the town centre.
		foreach (var spot in Spots)
		{
			// Some levels are for everyone, the rest stay Magic Isle's own. And
			// not in multiplayer - there's no lobby to come back through, so the
			// first player through would strand the others.
			if (!spot.Everyone && (kingdom != KingdomId.Blue || Online.Active
				|| WalkBaker.Baking))
				continue;
			// The town centre plus the level's offset gives the ground position; Y is left at 0
			// here and the height is left to Place, which is given the terrain.
			GmPortal gate = Place(new AdventurePortal
				{
					Name = $"AdventurePortal{spot.Level}",
					_spot = spot,
				}, parent, terrain,
				new Vector3(MapShape.Town.X + spot.Offset.X, 0f,
					MapShape.Town.Y + spot.Offset.Y));
			// Walk one in automatically, to work on that level while nobody else is
			// around - see DebugEnv.
			if (DebugEnv.Get("OBVERIO_USEADVENTUREPORTAL") == spot.Debug)
				gate.GetTree().CreateTimer(1.5).Timeout += gate.Interact;
		}
	}

	/// <summary>The word above the gate, in the level's own colour - a spot
	///    with its own portal key (Spider Land's) gets that label, the rest
	///    keep the old "Adventure" label.</summary>
	protected override Color LabelColor => _spot.Light;

	/// <summary>
	/// A level with no portal key of its own falls back to the base decoration, the shared
	/// "Adventure" label.
	/// </summary>
	protected override void Decorate(Aabb bounds)
	{
		// Only Spider Land's spot sets a portal key, so only level 15 goes on to the custom label
		// below.
		if (_spot.PortalKey == null)
		{
			// Returning here keeps the base label and the custom label from both being drawn on
			// one gate.
			base.Decorate(bounds);
			return;
		}
		// The label sits half a unit above the top of the model's bounds, translated from the key
		// and tinted with the level's light colour.
		AddChild(PortalLabel.Create(TKeys.Tr(_spot.PortalKey), LabelColor, bounds.Size.Y + 0.5f));
	}
}
