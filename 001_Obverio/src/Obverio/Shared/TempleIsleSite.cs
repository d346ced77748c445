namespace Obverio.Shared;

/// <summary>
/// Level 7: the temple isles. Twelve lake isles in a ring, joined by
/// causeways, and a pyramid of terraces in the middle that you climb by
/// stairs. The builder and the server read this one table, so the model and
/// the physics cannot disagree about where the ground is.
///
/// World is centred on the origin; X and Z run from -168 to +168.
/// </summary>
public static class TempleIsleSite
{
	public const int Level = 7;

	/// <summary>The lake floor, below every isle's platform.</summary>
	public const float SeaBed = -4f;
	/// <summary>The starting isle's platform height.</summary>
	public const float IsleHeight = 3f;
	/// <summary>Half the width of a causeway.</summary>
	public const float WayHalf = 4f;
	/// <summary>How far each stair reaches out from its terrace's foot.</summary>
	public const float StairOut = 4f;
	/// <summary>How far it reaches INTO the terrace above.</summary>
	public const float StairIn = 6f;

	public const float PortalX = -168f;
	public const float PortalZ = 168f;

	/// <summary>How much each isle in sequence rises over the one before.</summary>
	public const float IsleStep = 0.4f;
	/// <summary>The terrace that carries plants.</summary>
	public const int GardenTerrace = 1;

	public static bool Is(int level) => level == Level;

	public enum IsleKind { Start, Lanterns, Garden, Plaza, Guardians, Wild }

	/// <param name="Kind">What the isle is for; the flora scatter keys off it.</param>
	/// <param name="OnWay">Whether the isle's platform counts as walkable ground.</param>
	public readonly record struct Isle(float X, float Z, float HalfX, float HalfZ,
		float Height, IsleKind Kind, bool OnWay);

	/// <summary>The twelve isles in sequence, each a step higher than the one
	/// before. The first is the start, next to the portal.</summary>
	public static readonly Isle[] Isles =
	{
		new(-150f, 150f, 34f, 34f, 3.0f, IsleKind.Start, true),
		new(-150f,  50f, 30f, 34f, 3.4f, IsleKind.Wild, true),
		new(-150f, -50f, 30f, 34f, 3.8f, IsleKind.Wild, true),
		new(-150f, -150f, 34f, 30f, 4.2f, IsleKind.Wild, true),
		new( -50f, -152f, 32f, 24f, 4.6f, IsleKind.Wild, true),
		new(  50f, -152f, 32f, 24f, 5.0f, IsleKind.Wild, true),
		new( 150f, -150f, 34f, 30f, 5.4f, IsleKind.Wild, true),
		new( 150f,  -50f, 30f, 34f, 5.8f, IsleKind.Wild, true),
		new( 150f,   50f, 34f, 34f, 6.2f, IsleKind.Guardians, true),
		new( 150f,  150f, 34f, 34f, 6.6f, IsleKind.Plaza, true),
		new(  50f,  150f, 32f, 24f, 7.0f, IsleKind.Garden, true),
		new( -50f,  150f, 32f, 24f, 7.4f, IsleKind.Lanterns, true),
	};

	/// <param name="X0">Start on the first isle's platform edge.</param>
	/// <param name="X1">End on the second's, so the way overlaps both.</param>
	public readonly record struct Causeway(float X0, float Z0, float X1, float Z1,
		float H0, float H1);

	static Causeway Dam(int from, int to, float x0, float z0, float x1, float z1) =>
		new(x0, z0, x1, z1, Isles[from].Height, Isles[to].Height);

	// Each way runs from one isle's edge to the next isle's edge, carrying the
	// heights of both.
	public static readonly Causeway[] Causeways =
	{
		// west side, top to bottom
		Dam(0, 1, -150f, 116f, -150f, 84f),
		Dam(1, 2, -150f,  16f, -150f, -16f),
		Dam(2, 3, -150f, -84f, -150f, -120f),
		// south, west to east
		Dam(3, 4, -116f, -150f, -82f, -150f),
		Dam(4, 5,  -18f, -152f,  18f, -152f),
		Dam(5, 6,   82f, -150f,  116f, -150f),
		// east side, bottom to top
		Dam(6, 7,  150f, -120f, 150f, -84f),
		Dam(7, 8,  150f,  -16f, 150f, 16f),
		Dam(8, 9,  150f,   84f, 150f, 116f),
		// north, east to west
		Dam(9, 10,  116f, 150f,  82f, 150f),
		Dam(10, 11,  18f, 150f, -18f, 150f),
		// last isle down to the foot of the pyramid's first stair
		Dam(11, 11, -50f, 126f, -50f, 100f),
	};

	/// <summary>
	/// The pyramid, outermost first. Half shrinks as the height climbs.
	/// </summary>
	public readonly record struct Terrace(float Half, float Height);

	/// <summary>
	/// Heights must rise and halves must fall inward, since TerraceAt and LowerHeight both rely on
	/// that order.
	/// </summary>
	public static readonly Terrace[] Terraces =
	{
		new(96f, 8f),
		new(74f, 13f),
		new(54f, 18f),
		new(36f, 23f),
		new(20f, 28f),
	};

	/// <summary>Which side of its terrace a stair climbs from. The other three
	/// sides stay clear, so each level is one flight to find rather than a
	/// climb on every face.</summary>
	public enum Side { East, North, West, South }

	/// <param name="Terrace">The terrace climbed onto.</param>
	/// <param name="Offset">Where on its side the stair sits, measured across
	///   the way out.</param>
	public readonly record struct Stair(int Terrace, Side Side, float Offset);

	// One stair per terrace, each on a different side from the one below.
	public static readonly Stair[] Stairs =
	{
		new(0, Side.South, -50f),
		new(1, Side.North,   0f),
		new(2, Side.West,    0f),
		new(3, Side.South,   0f),
		new(4, Side.East,    0f),
	};

	/// <summary>The length of a stair: out from its terrace's rim and in onto
	/// the terrace above.</summary>
	public static float StairRun => StairOut + StairIn;

	/// <summary>The ground the first stair starts from: the last isle's height.</summary>
	public static float EntryHeight => Isles[^1].Height;

	/// <summary>The ground a terrace's foot stands on.</summary>
	public static float LowerHeight(int terrace) =>
		terrace == 0 ? EntryHeight : Terraces[terrace - 1].Height;

	/// <summary>The direction a side's stair points.</summary>
	public static (float X, float Z) Outward(Side side) => side switch
	{
		Side.East => (1f, 0f),
		Side.North => (0f, -1f),
		Side.West => (-1f, 0f),
		_ => (0f, 1f),
	};

	/// <summary>A point in the stair's own frame: <paramref name="along"/> runs
	/// from zero at its foot up to <see cref="StairRun"/> where it meets the
	/// terrace, <paramref name="lateral"/> is sideways off its centre line.</summary>
	public static void StairCoordinates(Stair stair, float x, float z,
		out float along, out float lateral)
	{
		// Outward is a unit axis, so depth is the distance from the centre along the stair's
		// direction. North points toward negative Z and any unlisted side falls to South, toward
		// positive Z.
		var (ox, oz) = Outward(stair.Side);
		float depth = x * ox + z * oz;
		// The stair's foot stands StairOut beyond the terrace rim. For terrace 1 (Half 74) the
		// foot is at 78, and along 10 (StairRun) lands at 68, six metres onto the terrace.
		float foot = Terraces[stair.Terrace].Half + StairOut;
		along = foot - depth;
		// Lateral uses whichever axis runs across the stair, so Offset shifts an east or west
		// stair in Z and a north or south stair in X.
		lateral = (ox != 0 ? z : x) - stair.Offset;
	}

	/// <summary>Back out of <see cref="StairCoordinates"/>: the world point of a
	/// position in the stair's frame.</summary>
	public static (float X, float Z) StairPoint(Stair stair, float along, float lateral = 0f)
	{
		var (ox, oz) = Outward(stair.Side);
		float foot = Terraces[stair.Terrace].Half + StairOut;
		float depth = foot - along;
		float offset = stair.Offset + lateral;
		// This must stay the exact inverse of StairCoordinates, or a route built with StairPoint
		// will miss the stair that OnStair tests.
		return ox != 0 ? (ox * depth, offset) : (offset, oz * depth);
	}

	/// <summary>Whether these coordinates are on a stair.</summary>
	public static bool OnStair(float x, float z) => OnStair(x, z, 0f, out _);

	/// <param name="margin">Shrinks the width of what counts as on the stair.</param>
	static bool OnStair(float x, float z, float margin, out float height)
	{
		foreach (var stair in Stairs)
		{
			StairCoordinates(stair, x, z, out float along, out float lateral);
			// Both ends are inclusive, and a positive margin narrows only the sides. Half width is
			// StairOut, so a stair is 8 wide.
			if (along < 0 || along > StairRun || MathF.Abs(lateral) > StairOut - margin)
				continue;
			float low = LowerHeight(stair.Terrace);
			// The height rises linearly from the foot's ground to the terrace. On stair 1 (8 up to
			// 13), along 5 gives 8 + 5 * 5 / 10 = 10.5.
			height = low + (Terraces[stair.Terrace].Height - low) * (along / StairRun);
			return true;
		}
		// The first matching stair wins, so stairs must not overlap.
		height = 0f;
		return false;
	}

	/// <param name="margin">Shrinks the ribbon from its long edges only; its
	///   ends stay as built, since they run onto the isles they join.</param>
	static bool OnCauseway(float x, float z, float margin) =>
		OnCauseway(x, z, margin, out _);

	static bool OnCauseway(float x, float z, float margin, out float height)
	{
		foreach (var way in Causeways)
		{
			// Widened only across the way, never along it.
			float x0 = Math.Min(way.X0, way.X1) - (way.X0 == way.X1 ? WayHalf - margin : 0f);
			// Only the axis the way does not run along is widened, so a way 8 wide keeps its built
			// length and still overlaps both isles.
			float x1 = Math.Max(way.X0, way.X1) + (way.X0 == way.X1 ? WayHalf - margin : 0f);
			float z0 = Math.Min(way.Z0, way.Z1) - (way.Z0 == way.Z1 ? WayHalf - margin : 0f);
			float z1 = Math.Max(way.Z0, way.Z1) + (way.Z0 == way.Z1 ? WayHalf - margin : 0f);
			if (x < x0 || x > x1 || z < z0 || z > z1)
				continue;
			height = CausewayHeight(way, x, z);
			return true;
		}
		// A miss reports SeaBed so callers get lake floor, not zero.
		height = SeaBed;
		return false;
	}

	/// <summary>Where a point on the ribbon is up it, from its near end to its
	/// far end: the height runs evenly from the first isle's to the second's.</summary>
	public static float CausewayHeight(Causeway way, float x, float z)
	{
		float run = MathF.Abs(way.X1 - way.X0) + MathF.Abs(way.Z1 - way.Z0);
		// A way with coincident ends has no direction, and dividing by its zero length would give
		// NaN.
		if (run < 0.001f) return way.H0;
		float along = way.X0 == way.X1
			? (z - way.Z0) / (way.Z1 - way.Z0)
			: (x - way.X0) / (way.X1 - way.X0);
		// The clamp pins points in the widened margins or past the ends to the end heights.
		// Dam(11, 11) carries 7.4 at both ends and stays flat.
		return way.H0 + (way.H1 - way.H0) * Math.Clamp(along, 0f, 1f);
	}

	/// <summary>Whether a point lies on the strip of an isle that leads to a
	/// causeway meeting that isle's edge.</summary>
	/// <param name="extra">Widens the strip by that many metres beyond the
	/// causeway's half width.</param>
	public static bool OnIsleStrip(Isle isle, float x, float z, float extra = 0f)
	{
		float round = WayHalf + extra;
		foreach (var way in Causeways)
		{
			foreach (var (jx, jz) in new[] { (way.X0, way.Z0), (way.X1, way.Z1) })
			{
				// A way's end counts for this isle when it lies within half a
				// metre of one of its edges.
				float dx = jx - isle.X, dz = jz - isle.Z;
				// This matches a way end on an X edge of the isle, within half a metre, and inside
				// its Z extent. The next test does the same for the Z edges.
				bool eastWest = MathF.Abs(MathF.Abs(dx) - isle.HalfX) < 0.5f
					&& MathF.Abs(dz) < isle.HalfZ;
				bool northSouth = MathF.Abs(MathF.Abs(dz) - isle.HalfZ) < 0.5f
					&& MathF.Abs(dx) < isle.HalfX;
				// The strip starts at the edge and reaches across the isle until it is round
				// metres past the centre on the far side.
				if (eastWest && MathF.Abs(z - jz) < round
					&& (x - isle.X) * MathF.Sign(dx) > -round)
					return true;
				if (northSouth && MathF.Abs(x - jx) < round
					&& (z - isle.Z) * MathF.Sign(dz) > -round)
					return true;
			}
		}
		return false;
	}

	public static int TerraceAt(float x, float z)
	{
		// Terraces are squares, so the larger axis decides which one a point is in.
		float reach = MathF.Max(MathF.Abs(x), MathF.Abs(z));
		int found = -1;
		for (int i = 0; i < Terraces.Length; i++)
			if (reach <= Terraces[i].Half)
				found = i;
		return found;
	}

	public static int IsleAt(float x, float z, float margin = 0f)
	{
		for (int i = 0; i < Isles.Length; i++)
		{
			var (cx, cz, halfX, halfZ, _, _, _) = Isles[i];
			// The margin shrinks the isle on every side. A margin of half the isle or more matches
			// nothing.
			if (MathF.Abs(x - cx) <= halfX - margin && MathF.Abs(z - cz) <= halfZ - margin)
				return i;
		}
		return -1;
	}

	/// <summary>
	/// The height the walk puts the avatar on, in the same world the builder
	/// and the server use.
	/// </summary>
	public static float Height(float x, float z)
	{
		// Stairs are checked first. They cut StairIn into the terrace above and overhang the one
		// below, so a terrace lookup there would give a step instead of a slope.
		if (OnStair(x, z, 0f, out float up)) return up;
		int terrace = TerraceAt(x, z);
		// Terraces come before isles, and both come before causeways, so where a way overlaps an
		// isle the flat platform height wins.
		if (terrace >= 0) return Terraces[terrace].Height;
		int isle = IsleAt(x, z);
		if (isle >= 0) return Isles[isle].Height;
		return OnCauseway(x, z, 0f, out float wayHeight) ? wayHeight : SeaBed;
	}

	/// <summary>Whether flora and props may be planted at a point.</summary>
	public static bool AllowsPlants(float x, float z)
	{
		int terrace = TerraceAt(x, z);
		// The garden terrace reads Terraces[terrace + 1], so it needs
		// a terrace inside it.
		if (terrace == GardenTerrace)
		{
			float reach = MathF.Max(MathF.Abs(x), MathF.Abs(z));
			float higher = Terraces[terrace].Half, lower = Terraces[terrace + 1].Half;
			// For terrace 1 (74 to 54) this keeps two planting rings, 56.5–59.5 and 68.5–72. It
			// clears the rims and a 9-metre band around the midline at 64.
			if (reach < lower + 2.5f || reach > higher - 2f
				|| MathF.Abs(reach - (higher + lower) / 2f) < 4.5f)
				return false;
			foreach (var stair in Stairs)
			{
				StairCoordinates(stair, x, z, out float along, out float lateral);
				// Stairs stay clear 10 metres sideways and 14 beyond either end, which covers the
				// approach and the landing.
				if (MathF.Abs(lateral) < 10f && along > -14f && along < StairRun + 14f)
					return false;
			}
			return true;
		}
		if (terrace >= 0) return false;
		// A 5-metre margin keeps plants off every isle's rim.
		int isleIndex = IsleAt(x, z, 5f);
		if (isleIndex < 0) return false;
		var isle = Isles[isleIndex];
		return isle.Kind switch
		{
			IsleKind.Wild => !OnIsleStrip(isle, x, z, 2f),
			IsleKind.Garden => MathF.Abs(z - isle.Z) > 7f,
			IsleKind.Start => z < isle.Z - 7f,
			_ => false,
		};
	}

	/// <summary>
	/// A walk around the site, for sweeping the generated collision: every
	/// isle in turn, then down the last causeway and up the terraces.
	/// </summary>
	public static List<(float X, float Z)> RouteWaypoints() => new()
	{
		(-162.3f, 162.3f),
		(-150f, 150f), (-150f, 50f), (-150f, -50f), (-150f, -150f), (-50f, -150f),
		(50f, -150f), (150f, -150f), (150f, -50f), (150f, 50f), (150f, 150f),
		(50f, 150f), (-50f, 150f),
		(-50f, 100f), (-50f, 88f), (-50f, 85f),
		(-85f, 85f), (-85f, -85f),
		(0f, -85f), (0f, -68f), (0f, -64f),
		(-64f, -64f), (-64f, 0f), (-48f, 0f), (-43f, 0f),
		(-43f, 45f), (0f, 45f), (0f, 30f), (0f, 24f),
		(28f, 24f), (28f, 0f), (12f, 0f),
	};

	public static bool IsWalkable(float x, float z)
	{
		// A 0.01 margin trims the side edges of stairs and ways, so a point exactly on a border is
		// not walkable. Terraces get no margin.
		if (OnStair(x, z, 0.01f, out _) || TerraceAt(x, z) >= 0
			|| OnCauseway(x, z, 0.01f))
			return true;
		int index = IsleAt(x, z, 0.01f);
		// An isle only counts as ground when its OnWay flag is set.
		return index >= 0 && Isles[index].OnWay;
	}
}
