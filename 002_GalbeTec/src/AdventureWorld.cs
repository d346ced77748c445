using Godot;

/// <summary>
/// Entry point that builds whichever new level (one using the Adventure frame)
/// is being played here - Ice Land, Orc Valley, Fire Land, Spider Land or the
/// Spider dungeon (GameSession.MapLevel: 22 / 16 / 17 / 15 / 20-21).
/// The ring zones are off.
/// </summary>
public static class AdventureWorld
{
	// A safe circle around the level's arrival spot, so it is never painted
	// black / forbidden right where the player comes in.
	private const float ArrivalSafeRadius = 8.0f;
	// Every new level is its own map with its own terrain and graphics blend - the whole
	// world is them, so no plain ground elsewhere.
	public static MapLayoutData CreateLayout()
	{
		// The safe circle is centred on this level's own arrival point, so a new level only needs
		// an arrival entry in AdventureMaps to stay clear where players come in.
		var (arrivalX, arrivalZ) = AdventureMaps.Arrival(GameSession.MapLevel, 0);
		return new MapLayoutData
		{
			SafeZone = new SafeZoneData
			{
				X = arrivalX,
				Z = arrivalZ,
				Radius = ArrivalSafeRadius,
			},
			// No ring zones on these levels.
			RingZones = false,
		};
	}

	public static void Create(Node3D parent, GalbeTec.Terrain3D terrain)
	{
		// A map level not listed here builds nothing at all, which leaves only bare terrain.
		switch (GameSession.MapLevel)
		{
			case 15: SpiderDen.Create(parent, terrain); break;
			case 16: OrcValley.Create(parent, terrain); break;
			case 17: FireLand.Create(parent, terrain); break;
			// Levels 20 and 21 both use the Spider dungeon builder.
			case 20: case 21: SpiderDungeon.Create(parent, terrain); break;
			case 22: IceLand.Create(parent, terrain); break;
		}
	}
}
