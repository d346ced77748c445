/*
 * Computes procedural terrain for level 9 as pure functions of (x, z), with no mutable state. The
 * base is a meadow at height 140, carved by two SpiralRamp instances: Mountain adds up to Rise and
 * Abyss subtracts up to Depth. Height layers noise, hills, a sea shore, ponds and a raised outer
 * rim on top of the ramps. Slope, IsWalkable, InWater, InDeepWater and AllowsPlants all
 * re-evaluate Height, so each of their calls costs several full terrain evaluations. Route,
 * Terraces and OnPath reuse the ramp geometry through Climb and HalfWidth. Hash and Value supply
 * deterministic value noise keyed by integer seeds.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

public static class SummitAbyssSite
{
	public const int Level = 9;
	public const float HalfSize = 400f;
	public const int HeightmapSize = 1024;

	public const float MeadowHeight = 140f;
	public const float Rise = 120f;
	public const float Depth = 120f;
	public const float MeadowFlatRadius = 46f;
	public const float PortalX = 0f;
	public const float PortalZ = 26f;
	private const float SpiralOffset = 215f;
	private const float SpiralStartRadius = 132f;
	private const float SpiralEndRadius = 30f;
	private const float SpiralTurns = 2.5f;
	public const float PlateauRadius = 22f;
	private const float PlateauFade = 4f;
	public const float RampHalfWidth = 5f;
	public const float TerraceHalfWidth = 16f;
	public const float TerraceLength = 56f;
	private const float TerraceFade = 10f;
	public const int TerraceCount = 5;
	public const float MaxWalkSlope = 0.8f;

	public const float SeaShoreZ = -16f;
	private const float SeaRimMargin = 26f;
	public const float SeaDepth = 7f;
	private const float SeaBank = 9f;
	private const float SeaSlope = 28f;

	public const float ShipX = 4f;
	public const float ShipZ = -160f;
	public const float ShipScale = 0.7f;
	public const float ShipYawDegrees = 90f;
	public const float ShipHalfLength = 34.3f;
	public const float ShipHalfWidth = 12.95f;

	public const float PondWaterDrop = 0.5f;
	public const float PondDepth = 2.4f;
	private const float PondBank = 7f;

	public static bool Is(int level)
		=> level == Level;

	/// <summary>
	/// The final argument 5π equals SpiralTurns × 2π. The two ramps differ in the sign of the
	/// offset and in a start angle of 0 versus π.
	/// </summary>
	public static readonly SpiralRamp Mountain = new(-SpiralOffset, 0f, SpiralStartRadius, SpiralEndRadius, 0f, 5f * MathF.PI);
	public static readonly SpiralRamp Abyss = new(SpiralOffset, 0f, SpiralStartRadius, SpiralEndRadius, MathF.PI, 5f * MathF.PI);

	public static float SeaDistance(float x, float z)
	{
		// The shoreline wavers by up to about ±6 around z = -16, because Value stays near [-1, 1].
		float shore = SeaShoreZ + Value(x * 0.025f, 3.7f, 97) * 6f;
		float radius = SpiralStartRadius + Mountain.TurnSpacing + SeaRimMargin;
		float rim = MathF.Min(Mountain.DistanceToCenter(x, z), Abyss.DistanceToCenter(x, z)) - radius;
		// The result is positive on the sea side of the shore. Taking the minimum with the
		// distance beyond the spiral rims keeps it negative near either ramp.
		return MathF.Min(shore - z, rim);
	}

	public static bool InWater(float x, float z)
		=> (SeaDistance(x, z) > -1f || PondDistance(x, z, out _) < PondWaterDrop) && Height(x, z) < PondWaterHeight;

	public static float PondWaterHeight
		=> MeadowHeight - PondWaterDrop;

	public readonly record struct Pond(float X, float Z, float Radius);

	public static readonly Pond[] Ponds =
	[
		new Pond(-22f, 74f, 7.5f),
		new Pond(30f, 108f, 9f),
	];
	private static readonly (float X, float Z, float Height, float Width)[] Hills =
	[
		(-55f, -250f, 14f, 34f),
		(60f, -290f, 11f, 26f),
		(36f, 44f, 3f, 13f),
		(-34f, 132f, 6f, 22f),
		(22f, 190f, 9f, 28f),
		(-16f, 262f, 10f, 30f),
		(32f, 322f, 7f, 24f),
	];
	private static readonly (float X0, float Z0, float X1, float Z1)[] MeadowPath =
	[
		(0f, 26f, 0f, 0f),
		(-83f, 0f, 83f, 0f),
	];
	/// <summary>
	/// Returns the distance to the nearest of the path segments by projecting onto each segment
	/// with t clamped to [0, 1]. For example, (10, 5) against (-83,0)-(83,0) gives t = 93/166 ≈
	/// 0.56, a closest point of (10, 0) and a distance of 5.
	/// </summary>
	public static float MeadowPathDistance(float x, float z)
	{
		var nearest = float.MaxValue;
		foreach (var (x0, z0, x1, z1) in MeadowPath)
		{
			var dx = x1 - x0; var dz = z1 - z0;
			var t = Math.Clamp(((x - x0) * dx + (z - z0) * dz) / (dx * dx + dz * dz), 0f, 1f);
			nearest = MathF.Min(nearest, Distance(x, z, x0 + dx * t, z0 + dz * t));
		}
		return nearest;
	}

	/// <summary>
	/// The result is a signed distance to the nearest pond edge, negative inside a pond. Ponds must
	/// not be empty, because nearest starts at Ponds[0].
	/// </summary>
	public static float PondDistance(float x, float z, out Pond nearest)
	{
		var distance = float.MaxValue;
		nearest = Ponds[0];
		foreach (var pond in Ponds)
		{
			var value = Distance(x, z, pond.X, pond.Z) - pond.Radius;
			if (value < distance)
			{
				distance = value;
				nearest = pond;
			}
		}
		return distance;
	}

	public static (float Mountain, float Abyss) Shape(float x, float z)
		=> (SpiralShape(Mountain, x, z, out _), SpiralShape(Abyss, x, z, out _));

	public static bool AllowsPlants(float x, float z)
	{
		var radius = SpiralStartRadius + Mountain.TurnSpacing + 6f;
		return Mountain.DistanceToCenter(x, z) > radius
			&& Abyss.DistanceToCenter(x, z) > radius
			&& MathF.Max(MathF.Abs(x), MathF.Abs(z)) < 360f
			&& Distance(x, z, PortalX, PortalZ) > 12f
			&& PondDistance(x, z, out _) > 1.5f
			&& (SeaDistance(x, z) < -2f || Height(x, z) > PondWaterHeight + MaxWalkSlope);
	}

	public static float TerraceMiddleLength(int index)
		=> TerraceMiddle(index);

	/// <summary>
	/// With 5 terraces the midpoints fall at 1/6, 2/6 and so on up to 5/6 of the ramp's total
	/// length.
	/// </summary>
	private static float TerraceMiddle(int index)
		=> Mountain.TotalLength * (index + 1) / (TerraceCount + 1);

	/// <summary>
	/// This is the arc length that actually climbs, with the five flat 56-unit terraces removed.
	/// </summary>
	private static float RampLength
		=> Mountain.TotalLength - TerraceCount * TerraceLength;

	/// <summary>
	/// Returns the height fraction 0..1 along the ramp. Arc length spent inside a terrace is
	/// subtracted so the level stays constant across it. Each span starts SeaSlope (28, half of
	/// TerraceLength) before a midpoint, so it is centred on that midpoint. For example, a point 10
	/// past TerraceMiddle(0) has 38 units in that terrace, giving (position - 38) / RampLength.
	/// </summary>
	public static float Climb(SpiralRamp ramp, float theta)
	{
		if (theta <= 0f) return 0f;
		if (theta >= ramp.TurnAngle) return 1f;
		var position = ramp.ArcLength(theta);
		var inTerrace = 0f;
		for (var i = 0; i < TerraceCount; i++)
		{
			var from = TerraceMiddle(i) - SeaSlope;
			inTerrace += Math.Clamp(position - from, 0f, TerraceLength);
		}
		return Math.Clamp((position - inTerrace) / RampLength, 0f, 1f);
	}

	public static float HalfWidth(SpiralRamp ramp, float theta)
	{
		if (theta <= 0f || theta >= ramp.TurnAngle) return RampHalfWidth;
		var position = ramp.ArcLength(theta);
		var plateau = 0f;
		for (var i = 0; i < TerraceCount; i++)
		{
			var from = TerraceMiddle(i) - SeaSlope;
			var to = from + TerraceLength;
			// A terrace ramps in over TerraceFade before its span and fades out over the same
			// distance after it. The half-width therefore eases from 5 to 16 and back.
			plateau = MathF.Max(plateau, MathF.Min(Smooth(from - TerraceFade, from, position), 1f - Smooth(to, to + TerraceFade, position)));
		}
		return RampHalfWidth + (TerraceHalfWidth - RampHalfWidth) * plateau;
	}

	public readonly record struct Terrace(int Index, bool Mountain, float X, float Z, float Height);

	/// <summary>
	/// Yields ten terraces, the five Mountain ones first, each with its terrain height sampled at
	/// the ramp centre line.
	/// </summary>
	public static IEnumerable<Terrace> Terraces()
	{
		foreach (var mountain in new[] { true, false })
		{
			var ramp = mountain ? Mountain : Abyss;
			for (var i = 0; i < TerraceCount; i++)
			{
				var theta = ramp.ThetaAtLength(TerraceMiddle(i));
				var (x, z) = ramp.PointAt(theta);
				yield return new Terrace(i, mountain, x, z, Height(x, z));
			}
		}
	}

	public static List<(float X, float Z)> Route(bool mountain, float step = 6f)
	{
		var ramp = mountain ? Mountain : Abyss;
		// The route starts at the two meadow points (0, 18) and (0, 0). It then samples the ramp
		// every step units of arc length, adds the ramp end, and finishes 9 units short of the
		// portal along the line from that end.
		var route = new List<(float X, float Z)> { (0f, 18f), (0f, 0f) };
		for (var s = 0f; s < ramp.TotalLength; s += step)
			route.Add(ramp.PointAt(ramp.ThetaAtLength(s)));
		route.Add(ramp.PointAt(ramp.TurnAngle));
		var (gx, gz) = mountain ? SummitPortal : BottomPortal;
		var (fx, fz) = ramp.PointAt(ramp.TurnAngle);
		var dx = gx - fx; var dz = gz - fz;
		var length = MathF.Sqrt(dx * dx + dz * dz);
		route.Add((gx - dx / length * 9f, gz - dz / length * 9f));
		return route;
	}

	public static float Height(float x, float z)
	{
		float height = MeadowHeight,
			mountain = SpiralShape(Mountain, x, z, out var mountainWall),
			abyss = SpiralShape(Abyss, x, z, out var abyssWall),
			wall = MathF.Max(mountainWall, abyssWall);
		// With mountain and abyss both at 1 the offsets are +120 and -120, giving SummitHeight 260
		// and BottomHeight 20.
		height += Rise * mountain - Depth * abyss;

		// Rough noise of up to 4.5 is applied only on the steep walls between spiral turns.
		if (wall > 0f)
			height += Value(x * 0.09f, z * 0.09f, 91) * 4.5f * wall;

		var radius = SpiralStartRadius + Mountain.TurnSpacing;
		// flat is 0 within radius + 5 of either spiral centre and 1 beyond radius + 32. It gates
		// meadow noise and hills so they never disturb the ramps.
		var flat = Smooth(radius + 5f, radius + 32, Mountain.DistanceToCenter(x, z))
			* Smooth(radius + 5f, radius + 32, Abyss.DistanceToCenter(x, z));
		var pond = PondDistance(x, z, out var water);
		flat *= Smooth(PondBank, PondBank * 3f, pond);
		var sea = SeaDistance(x, z);
		// Meadow noise also fades out within about 46 to 76 of the origin and near the sea.
		var meadow = flat * Smooth(MeadowFlatRadius, MeadowFlatRadius + 30f, MathF.Sqrt(x * x + z * z))
			* Smooth(9f, 29f, -sea);
		height += (Value(x * 0.012f, z * 0.012f, 93) + 0.4f * Value(x * 0.035f, z * 0.035f, 94)) * 3f * meadow;

		var hills = 0f;
		// Hills are suppressed along the meadow path and around the portal at (0, 26).
		var hillField = flat * Smooth(PondBank, 20f, MeadowPathDistance(x, z)) * Smooth(PondBank * 2f, SeaSlope, Distance(x, z, 0f, PortalZ));
		if (hillField > 0f)
			foreach (var (hx, hz, h, width) in Hills)
			{
				var d = Distance(x, z, hx, hz) / width;
				hills += h * MathF.Exp(-d * d) * hillField;
			}
		height += hills;

		if (sea > -SeaBank)
		{
			var below = PondWaterHeight - 0.05f;
			// Offshore, the ground sinks from just below the water surface to 7 below the meadow
			// over 28 units, and the hills are added back. Within 9 of the shore on land, the
			// ground blends down to that same level.
			height = sea > 0f
				? Lerp(below, MeadowHeight - SeaDepth, Smooth(0f, SeaSlope, sea)) + hills
				: Lerp(below, height, Smooth(0f, SeaBank, -sea));
		}

		if (pond < PondBank)
		{
			var below = PondWaterHeight - 0.05f;
			if (pond < 0f)
				height = Lerp(MeadowHeight - PondDepth, below, Smooth(-water.Radius * MaxWalkSlope, 0f, pond));
			else
				height = Lerp(below, height, Smooth(0f, PondBank, pond));
		}

		// The raise begins where the larger coordinate, jittered by up to ±14, passes 372 and is
		// full by 440. Its peak is 75 × (0.7 + 0.6 × up to 1), or at most about 97.5.
		var harbor = MathF.Max(MathF.Abs(x), MathF.Abs(z)) + Value(x * 0.02f, z * 0.02f, 95) * 14f;
		var ship = Smooth(372f, 440f, harbor);
		height += 75f * ship * ship * (ShipScale + 0.6f * (1f - MathF.Abs(Value(x * 0.04f + 3f, z * 0.04f, 96))));
		return height;
	}

	private static float SpiralShape(SpiralRamp ramp, float x, float z, out float wall)
	{
		// ramp.Bracket supplies the two ramp angles enclosing the point, plus the point's radius.
		ramp.Bracket(x, z, out var low, out var high, out var radius);
		var outerLow = ramp.CenterRadius(low) - HalfWidth(ramp, low);
		var innerHigh = ramp.CenterRadius(high) + HalfWidth(ramp, high);
		var levelLow = Climb(ramp, low);
		var levelHigh = Climb(ramp, high);
		wall = 0f;
		float shape;
		// The outer level is kept outside the low turn's outer edge, or where the two turns
		// overlap. The inner level is kept inside the high turn's inner edge. In between the two
		// levels blend, and wall peaks at 1 midway once the levels differ by at least 1/6.
		if (radius >= outerLow || outerLow <= innerHigh)
			shape = levelLow;
		else if (radius <= innerHigh)
			shape = levelHigh;
		else
		{
			var between = Smooth(innerHigh, outerLow, radius);
			shape = levelHigh + (levelLow - levelHigh) * between;
			wall = 4f * between * (1f - between) * Math.Clamp(MathF.Abs(levelLow - levelHigh) * 6f, 0f, 1f);
		}
		var around = Smooth(PlateauRadius, PlateauRadius + PlateauFade, radius);
		wall *= around;
		// Within PlateauRadius (22) of the centre the shape is forced to 1, which gives a flat
		// summit or floor, faded over the next 4 units.
		return 1f + (shape - 1f) * around;
	}

	public static float Slope(float x, float z)
	{
		// A central difference over ±1 unit, which calls Height four times.
		var dx = (Height(x + 1f, z) - Height(x - 1f, z)) * 0.5f;
		var dz = (Height(x, z + 1f) - Height(x, z - 1f)) * 0.5f;
		return MathF.Sqrt(dx * dx + dz * dz);
	}

	public static bool IsWalkable(float x, float z)
		=> MathF.Max(MathF.Abs(x), MathF.Abs(z)) < 396f && Slope(x, z) <= MaxWalkSlope && !InDeepWater(x, z);

	public static float SummitHeight => MeadowHeight + Rise;
	public static float BottomHeight => MeadowHeight - Depth;
	public static (float X, float Z) SummitPortal => (Mountain.CenterX, Mountain.CenterZ);
	public static (float X, float Z) BottomPortal => (Abyss.CenterX, Abyss.CenterZ);

	public static bool InDeepWater(float x, float z)
		=> (PondDistance(x, z, out _) < 0f || SeaDistance(x, z) > 0f) && Height(x, z) < PondWaterHeight - 0.3f;

	public static float Darkness(float height)
		=> Smooth(0f, Depth, MeadowHeight - height);

	public static float Altitude(float height)
		=> Smooth(0f, Rise, height - MeadowHeight);

	public static bool OnPath(float x, float z, out bool mountain, out float offset, out bool terrace)
	{
		// The ramp is chosen by side of the map: x < 0 tests Mountain and anything else tests
		// Abyss.
		mountain = x < 0f;
		var ramp = mountain ? Mountain : Abyss;
		terrace = false;
		offset = float.MaxValue;
		if (!ramp.TryNearest(x, z, out var distance, out var theta, out var _)) return false;
		var width = HalfWidth(ramp, theta);
		// offset is the distance from the centre line as a fraction of the local half-width, so 1
		// is the edge. terrace is true where the width exceeds 9.
		offset = distance / width;
		terrace = width > RampHalfWidth + 4f;
		return offset <= 1f;
	}

	private static float Lerp(float a, float b, float t)
		=> a + (b - a) * t;

	private static float Distance(float x, float z, float ox, float oz)
	{
		var dx = x - ox;
		var dz = z - oz;
		return MathF.Sqrt(dx * dx + dz * dz);
	}

	private static float Smooth(float from, float to, float value)
	{
		// Smoothstep: the input is clamped to [0, 1] and eased as 3t² - 2t³.
		var t = Math.Clamp((value - from) / (to - from), 0f, 1f);
		return t * t * (3f - 2f * t);
	}

	private static float Hash(int x, int z, int seed)
	{
		// Integer overflow wraps under C#'s default unchecked arithmetic, and >> on int is an
		// arithmetic shift.
		var value = x * 374761393 + z * 668265263 + seed * 1442695041;
		value = (value ^ (value >> 13)) * 1274126177;
		value ^= value >> 16;
		// The low 24 bits (0 to 16777215) map to between -1 and just above 1.
		return (value & 0x00FFFFFF) / 8388607f - 1f;
	}

	public static float Value(float x, float z, int seed)
	{
		// Lattice corners come from Hash, and the cell-local fractions are eased with smoothstep
		// before bilinear blending, so the result is continuous across cells.
		var cellX = (int)MathF.Floor(x);
		var cellZ = (int)MathF.Floor(z);
		var tx = x - cellX;
		var tz = z - cellZ;
		tx = tx * tx * (3f - 2f * tx);
		tz = tz * tz * (3f - 2f * tz);
		var a = Lerp(Hash(cellX, cellZ, seed), Hash(cellX + 1, cellZ, seed), tx);
		var b = Lerp(Hash(cellX, cellZ + 1, seed), Hash(cellX + 1, cellZ + 1, seed), tx);
		return Lerp(a, b, tz);
	}
}
