namespace Obverio.Shared;

/// <summary>
/// The polar lobby: four island paths at the corners around a peak stack, joined by narrow ice bridges.
/// </summary>
public static class IceLandSite
{
	public const int Level = 22;

	public const float HalfSize = 256f;
	public const float WaterBed = -1.6f;

	/// <summary>The band of shallow water that rings every island.</summary>
	public const float BankWidth = 5f;
	/// <summary>Half the walkable width of a bridge deck (the rails stand a little outside it).</summary>
	public const float BridgeWalkHalf = 3.3f;
	/// <summary>Half the whole bridge, rails included.</summary>
	public const float BridgeHalf = 3.9f;
	public const float BridgeLandReach = 6f;

	/// <summary>The distance from the middle at which the outer rim starts to rise.</summary>
	public const float RimStart = 240f;
	public const float RimWalk = 234f;
	public const float MaxWalkSlope = 0.8f;

	/// <summary>The band between land and water, kept intact on every island.</summary>
	public const float CliffWidth = 2.5f;
	/// <summary>How wide the cut into a tier is where the ascent leads up.</summary>
	public const float RampWidth = 14f;
	/// <summary>How much the ascent turns from one tier to the next.</summary>
	public const float RampTurn = 2.1f;

	public static bool Is(int level) => level == Level;

	/// <summary><see cref="Islands"/> indices: the corners in portal order, the centre, then the other islands.</summary>
	public const int West = 0, NorthWest = 1, NorthEast = 2, East = 3, Center = 4;
	public const int MidWest = 5, MidEast = 6, MidNorthWest = 7, MidNorthEast = 8;
	public const int SouthWest = 9, SouthEast = 10;
	public const int South = 11;

	public static string StartName(int portal) => Islands[portal].Name;

	/// <summary>Which corner island a colour steers to.</summary>
	public static int CornerOf(KingdomId kingdom) => kingdom switch
	{
		KingdomId.Yellow => West,
		KingdomId.Red => NorthWest,
		KingdomId.Blue => NorthEast,
		_ => East
	};

	/// <summary>
	/// The island pairs joined by a bridge. A bridge doesn't run between the two centres: each end stands where
	/// the line between them leaves its island's rim, pulled back onto the land by <see cref="BridgeLandReach"/>.
	/// </summary>
	private static readonly (int A, int B)[] Links =
	{
		(West, MidWest), (MidWest, Center), (East, MidEast), (MidEast, Center),
		(NorthWest, MidNorthWest), (MidNorthWest, Center), (NorthEast, MidNorthEast), (MidNorthEast, Center),
		(MidWest, SouthWest), (MidEast, SouthEast), (SouthWest, South), (SouthEast, South)
	};

	public static readonly Island[] Islands =
	{
		new("Reifstrand", Kind.Start, -194f, 28f, 38f, 54f, 6f, 2, 3.5f, 0.00f, 17f, 12f, 1.0f),
		new("Nebelzinne", Kind.Start, -146f, -158f, 48f, 42f, 6f, 2, 3.5f, 0.80f, 17f, 12f, 1.0f),
		new("Eisdorn", Kind.Start, 146f, -158f, 48f, 42f, 6f, 2, 3.5f, 2.30f, 17f, 12f, 1.0f),
		new("Firnhafen", Kind.Start, 194f, 28f, 38f, 54f, 6f, 2, 3.5f, 3.10f, 17f, 12f, 1.0f),

		new("Gipfelthron", Kind.Center, 0f, 0f, 67f, 64f, 22f, 4, 4f, 1.6f, 16f, 11f, 1.4f),

		new("Westgrat", Kind.Mid, -112f, 22f, 36f, 46f, 14f, 1, 4f, 4.20f, 18f, 12f, 1.3f),
		new("Ostgrat", Kind.Mid, 112f, 22f, 36f, 46f, 14f, 1, 4f, 5.20f, 18f, 12f, 1.3f),
		new("Nordwestgrat", Kind.Mid, -76f, -86f, 40f, 40f, 14f, 1, 4f, 1.00f, 18f, 12f, 1.3f),
		new("Nordostgrat", Kind.Mid, 76f, -86f, 40f, 40f, 14f, 1, 4f, 2.10f, 18f, 12f, 1.3f),
		new("Südwestgrat", Kind.Mid, -72f, 118f, 38f, 40f, 14f, 1, 4f, 0.40f, 18f, 12f, 1.3f),
		new("Südostgrat", Kind.Mid, 72f, 118f, 38f, 40f, 14f, 1, 4f, 2.70f, 18f, 12f, 1.3f),
		new("Südscholle", Kind.Mid, 0f, 190f, 52f, 42f, 10f, 2, 3.5f, 4.70f, 17f, 12f, 1.1f),
	};

	public sealed record Island(
		string Name, Kind Kind, float X, float Z, float Rx, float Rz,
		float Base, int Tiers, float Step, float RampAngle, float FirstInset, float Spacing, float Hills)
	{
		public float Mean => MathF.Sqrt(Rx * Rz);
		public float Top => Base + Tiers * Step;
	}

	public readonly record struct Bridge(
		(float X, float Z) A, (float X, float Z) B, int IslandA, int IslandB, float HeightA, float HeightB);

	public enum Kind { Start, Mid, Center }

	public static readonly Bridge[] Bridges = BuildBridges();

	/// <summary>
	/// Each bridge ends <see cref="BridgeLandReach"/> inside both rims; its deck runs from one island's base
	/// height to the other's.
	/// </summary>
	private static Bridge[] BuildBridges()
	{
		var bridges = new List<Bridge>();
		foreach (var (a, b) in Links)
		{
			var first = Islands[a];
			var second = Islands[b];

			var dX = second.X - first.X;
			var dZ = second.Z - first.Z;
			var length = AdventureMaps.Dist(first.X, first.Z, second.X, second.Z);
			var ux = dX / length;
			var uz = dZ / length;

			// Walked along the line from the island's centre, out to where that leaves the island.
			var outA = RimReach(first, ux, uz) - BridgeLandReach;
			var outB = RimReach(second, -ux, -uz) - BridgeLandReach;

			bridges.Add(new Bridge(
				(first.X + ux * outA, first.Z + uz * outA),
				(second.X - ux * outB, second.Z - uz * outB),
				a, b,
				first.Base, second.Base));
		}
		return bridges.ToArray();
	}

	/// <summary>Metres along a direction from an island's centre to where it leaves that island.</summary>
	private static float RimReach(Island island, float ux, float uz)
	{
		// Solves (t·ux/Rx)² + (t·uz/Rz)² = 1 for t; with a unit direction along an axis it gives
		// Rx or Rz exactly, e.g. (1,0) on Reifstrand gives 38.
		var denominator = MathF.Sqrt((ux * ux) / (island.Rx * island.Rx) + (uz * uz) / (island.Rz * island.Rz));
		return 1f / denominator;
	}

	/// <summary>The open water between the two rims: the bridge length less both land reaches.</summary>
	public static float GapOf(Bridge bridge)
	{
		var length = AdventureMaps.Dist(bridge.A.X, bridge.A.Z, bridge.B.X, bridge.B.Z);
		// A and B each already stand BridgeLandReach inside a rim, so the open water is the
		// end-to-end length less both reaches.
		return length - 2f * BridgeLandReach;
	}

	/// <summary>One gate per corner island, a little outward from its centre.</summary>
	public static readonly AdventurePortalSpot[] Portals = BuildPortals();

	private static AdventurePortalSpot[] BuildPortals()
	{
		var spots = new List<AdventurePortalSpot>();
		// Only the four corner indices West to East receive a gate, so Portals index matches the
		// corner indices.
		for (var i = 0; i <= East; i++)
		{
			var island = Islands[i];
			var length = MathF.Sqrt(island.X * island.X + island.Z * island.Z);
			// Pushes the gate 4 m further along the line from the map centre through the island
			// centre; an island at the exact map centre would divide by zero.
			spots.Add(new AdventurePortalSpot(island.X + island.X / length * 4f, island.Z + island.Z / length * 4f));
		}
		return spots.ToArray();
	}

	// --- The landscape ----------------------------------------------------------------------------

	/// <summary>
	/// How far a point is inside an island: positive → shore at zero → negative off it, measured on the island's
	/// ellipse and scaled by its mean radius.
	/// </summary>
	public static float IslandDistance(Island island, float x, float z)
	{
		var nx = (x - island.X) / island.Rx;
		var nz = (z - island.Z) / island.Rz;
		return (1f - MathF.Sqrt(nx * nx + nz * nz)) * island.Mean;
	}

	public static float LandDistance(float x, float z, out int owner)
	{
		var dist = -9999f;
		owner = 0;
		for (var i = 0; i < Islands.Length; i++)
		{
			var value = IslandDistance(Islands[i], x, z);
			// Only the island the point lies deepest inside counts; where two ellipses overlap,
			// the larger value wins and that island owns the height and tiers.
			if (value > dist)
			{
				dist = value;
				owner = i;
			}
		}
		// The noise term lets the coast wobble by up to about 1.3 m either way, so shore, band and
		// decor limits all follow the wobbled line, not the bare ellipse.
		return dist + 1.3f * SummitAbyssSite.Value(x * 0.05f, z * 0.05f, 411);
	}

	public static float LandDistance(float x, float z) => LandDistance(x, z, out _);

	public static int IslandAt(float x, float z)
	{
		var dist = LandDistance(x, z, out var owner);
		return dist >= CliffWidth ? owner : -1;
	}

	/// How strongly an angle faces the direction the ascent leads up.
	private static float Ramp(float angle, float rampAngle) => MathF.Pow(MathF.Max(0f, MathF.Cos(angle - rampAngle)), 5f);

	private static float IslandHeight(Island island, float x, float z, float land)
	{
		var height = island.Base;
		var angle = MathF.Atan2(z - island.Z, x - island.X);
		for (var tier = 0; tier < island.Tiers; tier++)
		{
			var inset = island.FirstInset + tier * island.Spacing;
			// Facing away from the ramp the cut is only CliffWidth wide; facing it squarely it
			// widens to RampWidth, and the turn of RampTurn per tier winds the ascent round the
			// peak.
			var width = AdventureMaps.Lerp(CliffWidth, RampWidth, Ramp(angle, island.RampAngle + tier * RampTurn));
			// Each tier adds one Step, blended over the cut width centred on its inset, so a point
			// well inside all insets stands at Base + Tiers·Step, which is Top.
			height += island.Step * AdventureMaps.Smooth(inset - width * 0.5f, inset + width * 0.5f, land);
		}

		// A bit further in the rough hills fade in, so the whole island isn't one slope.
		var hills = AdventureMaps.Smooth(10f, 22f, land);
		if (hills > 0)
		{
			var broad = SummitAbyssSite.Value(x * 0.035f, z * 0.035f, 421);
			var knolls = 1f - MathF.Abs(SummitAbyssSite.Value(x * 0.022f, z * 0.022f, 422));
			var surface = SummitAbyssSite.Value(x * 0.1f, z * 0.1f, 423);
			height += hills * island.Hills * (0.9f * broad + 1.1f * (knolls - 0.4f) + 0.3f * surface);
		}

		return height;
	}

	public static float Height(float x, float z)
	{
		var land = LandDistance(x, z, out var owner);
		var ocean = WaterBed + 0.4f * SummitAbyssSite.Value(x * 0.2f, z * 0.2f, 424);

		var island = ocean;
		// Beyond a metre off the shore the island height is never computed, so the sea bed costs
		// no tier or hill work.
		if (land > -1f)
		{
			// From 1 m off shore to 5 m inside, the ground blends from sea bed to island height,
			// which is the shallow bank of BankWidth.
			island = AdventureMaps.Lerp(ocean, IslandHeight(Islands[owner], x, z, land), AdventureMaps.Smooth(-1f, 5f, land));
		}

		var outer = MathF.Max(MathF.Abs(x), MathF.Abs(z)) + 5f * SummitAbyssSite.Value(x * 0.05f, z * 0.05f, 425);
		// Past RimStart the rim climbs up to 60 m by 264; the squared blend keeps the foot gentle
		// and the top steep.
		var rise = AdventureMaps.Smooth(RimStart, 264f, outer);
		return island + 60f * rise * rise;
	}

	/// <summary>
	/// The distance to the nearest bridge, with the deck height interpolated between that bridge's two ends.
	/// </summary>
	public static float BridgeDistance(float x, float z, out float deck)
	{
		var best = float.MaxValue;
		deck = 0f;
		foreach (var bridge in Bridges)
		{
			var d = AdventureMaps.SegmentDistance(x, z, bridge.A.X, bridge.A.Z, bridge.B.X, bridge.B.Z, out var t);
			if (d < best)
			{
				best = d;
				deck = AdventureMaps.Lerp(bridge.HeightA, bridge.HeightB, t);
			}
		}
		return best;
	}

	public static bool OnBridge(float x, float z) => BridgeDistance(x, z, out _) <= BridgeWalkHalf;

	public static bool IsWalkable(float x, float z)
	{
		// The square edge at RimWalk stops walking just before the rim begins to rise at RimStart.
		if (MathF.Max(MathF.Abs(x), MathF.Abs(z)) > RimWalk) return false;
		// Bridges are tested before land so a deck over water stays walkable whatever the ground
		// height or slope beneath it.
		if (OnBridge(x, z)) return true;
		// Land inside the shore band or steeper than MaxWalkSlope is not walkable, which keeps
		// tier cliffs closed except where a ramp cuts them.
		return LandDistance(x, z) >= CliffWidth && AdventureMaps.Slope(Height, x, z) <= MaxWalkSlope;
	}

	public static byte GridCell(float x, float z) => (byte)(IsWalkable(x, z) ? 2 : 0);

	public static float TierHeight(Island island, int tier) => island.Base + tier * island.Step;

	/// <summary>Decor stays on walkable land, away from the shore, the bridges, the gates and the spawn spots.</summary>
	public static bool AllowsDecor(float x, float z)
	{
		if (!IsWalkable(x, z) || LandDistance(x, z) < 6f || BridgeDistance(x, z, out _) < 8f) return false;
		foreach (var portal in Portals)
		{
			if (AdventureMaps.Dist(x, z, portal.X, portal.Z) < 12f) return false;
		}
		foreach (var spot in SpawnSpots)
		{
			if (AdventureMaps.Dist(x, z, spot.X, spot.Z) < spot.Radius + 3f) return false;
		}
		return true;
	}

	public static readonly IReadOnlyList<AdventureSpot> SpawnSpots = BuildSpots();

	private static AdventureSpot[] BuildSpots()
	{
		var spots = new List<AdventureSpot>();
		for (var i = 0; i < Islands.Length; i++)
		{
			var island = Islands[i];
			if (island.Kind == Kind.Center)
			{
				// On the centre island the angle argument is taken as a bearing; BridgeHalf here
				// is used as an angle in radians.
				AddSpot(spots, island, island.Mean - 5f, BridgeHalf, "camp", 5f);
				// Tier -1 is the ring between the shore and the first cliff; each later tier sits
				// between its cliff and the next, or up to Mean − 12 at the top.
				for (var tier = -1; tier < island.Tiers; tier++)
				{
					// One station per tier between its two cliffs, and a second one on the lowest two.
					var low = tier < 0 ? 4f : island.FirstInset + tier * island.Spacing + 3f;
					var high = tier + 1 < island.Tiers
						? island.FirstInset + (tier + 1) * island.Spacing - 3f
						: island.Mean - 12f;
					AddSpot(spots, island, (low + high) * 0.5f, 0.5f + tier * 1.3f, "field", 6f);
					if (tier is -1 or 0) AddSpot(spots, island, (low + high) * 0.5f, 3.6f + tier * 1.3f, "field", 6f);
				}
			}
			else
			{
				var edge = island.Mean - 6f;
				// Islands north of the map centre (negative Z) take one bearing for their camp and
				// the rest another.
				AddSpot(spots, island, edge, Math.Atan2(island.Z, island.X) < 0 ? 1.2f : 0.4f,
					island.Kind == Kind.Start ? "camp" : "field", island.Kind == Kind.Start ? 5f : 7f);
				AddSpot(spots, island, 10f, island.RampAngle + 2.6f, "field", 6f);
				if (island.Tiers > 1) AddSpot(spots, island, island.FirstInset + island.Spacing * 0.5f + 2f, island.RampAngle + 1f, "field", 5f);
			}
		}
		return spots.ToArray();
	}

	private static void AddSpot(List<AdventureSpot> list, Island island, float inset, float angle, string kind, float radius)
	{
		// The inset is turned into a fraction of the mean radius and applied to both radii, so the
		// spot sits on a scaled copy of the island's ellipse.
		var ring = 1f - inset / island.Mean;
		for (var step = 0; step < 36; step++)
		{
			// Search alternately either side of the wanted angle, a little further out each time.
			var around = angle + (step % 2 == 0 ? 1 : -1) * ((step + 1) / 2) * 0.17f;
			var x = island.X + MathF.Cos(around) * ring * island.Rx;
			var z = island.Z + MathF.Sin(around) * ring * island.Rz;
			// Only 70 % of the radius must be walkable, checked at the centre and eight points
			// round it.
			if (SpotFree(x, z, radius * 0.7f))
			{
				list.Add(new AdventureSpot(x, z, radius, kind));
				return;
			}
		}
	}

	private static bool SpotFree(float x, float z, float radius)
	{
		if (!IsWalkable(x, z)) return false;
		for (var step = 0; step < 8; step++)
		{
			var angle = step * MathF.PI / 4f;
			if (!IsWalkable(x + MathF.Cos(angle) * radius, z + MathF.Sin(angle) * radius)) return false;
		}
		foreach (var portal in Portals)
		{
			if (AdventureMaps.Dist(x, z, portal.X, portal.Z) < 7f) return false;
		}
		return true;
	}

	/// <summary>
	/// The grey footpaths — from every bridge end to the nearest gate or spawn spot on the same island, or to
	/// the island's centre when there is none, so a path never runs across band or water.
	/// </summary>
	public static List<(float X, float Z)[]> Trails()
	{
		var steps = new List<(float X, float Z)>();
		foreach (var portal in Portals) steps.Add((portal.X, portal.Z));
		foreach (var spot in SpawnSpots) steps.Add((spot.X, spot.Z));

		var trails = new List<(float X, float Z)[]>();
		foreach (var bridge in Bridges)
		{
			// Both ends of every bridge get their own path, so each bridge yields exactly two
			// trails.
			foreach (var (end, owner) in new[] { (bridge.A, bridge.IslandA), (bridge.B, bridge.IslandB) })
			{
				var island = Islands[owner];
				var spine = (X: island.X, Z: island.Z);
				var best = float.MaxValue;
				foreach (var step in steps)
				{
					var distance = AdventureMaps.Dist(end.X, end.Z, step.X, step.Z);
					// Only points whose ground belongs to the same island qualify; if none does,
					// the path runs to the island's centre instead.
					if (distance < best && IslandAt(step.X, step.Z) == owner)
					{
						best = distance;
						spine = step;
					}
				}
				trails.Add(new[] { end, spine });
			}
		}
		return trails;
	}

	// --- Storyline --------------------------------------------------------------------------------

	/// <summary>The middle of the centre island.</summary>
	public static (float X, float Z) Summit => (Islands[Center].X, Islands[Center].Z);

	public static List<(float X, float Z)> RouteWaypoints() => new()
	{
		AdventureMaps.Arrival(Level, West),
		Summit,
		AdventureMaps.Arrival(Level, NorthWest),
		Summit,
		AdventureMaps.Arrival(Level, NorthEast),
		Summit,
		AdventureMaps.Arrival(Level, East)
	};
}
