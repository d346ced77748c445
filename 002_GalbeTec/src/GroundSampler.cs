/*
 * Picks points on the terrain that are clear of the spawn point, rivers, portals and towns, and
 * can also require them to be high enough and flat enough. TryFindGround draws a random X and Z
 * inside the square ±MapRadius and passes it to Check. IsGood runs the strict check on a point the
 * caller supplies. Check writes the terrain height into Y before it tests height and slope.
 */
using Godot;
using GalbeTec;

public static class GroundSampler
{
	public const float MapRadius = 230f;
	const float SpawnClearRadius = 10;
	const float PortalClearRadius = 22;
	const float RiverClearDistance = 15;
	const float MinHeight = 2.5f;
	const float MinFlatness = 0.9f;

	public static bool TryFindGround(Terrain3D terrain, int seed, RandomNumberGenerator rng, bool requireDryAndFlat, out Vector3 ground)
	{
		ground = new Vector3(rng.RandfRange(-MapRadius, MapRadius), 0, rng.RandfRange(-MapRadius, MapRadius));
		return Check(terrain, seed, requireDryAndFlat, ref ground);
	}

	public static bool IsGood(Terrain3D terrain, int seed, ref Vector3 ground)
		=> Check(terrain, seed, true, ref ground);

	static bool Check(Terrain3D terrain, int seed, bool requireDryAndFlat, ref Vector3 ground)
	{
		Vector3 spawn = TerrainBuilder.SpawnPoint(seed);
		float gx = ground.X;
		float gz = ground.Z;
		if ((ground - spawn).Length() < SpawnClearRadius
			|| TerrainBuilder.RiverDistance(gx, gz, seed) < RiverClearDistance
			|| MapShape.DistanceToPortal(gx, gz) < PortalClearRadius
			|| MapShape.InTown(gx, gz, 8f))
			return false;
		ground.Y = TerrainBuilder.HeightAt(terrain, ground);
		if (!requireDryAndFlat)
			return true;
		if (ground.Y < MinHeight)
			return false;
		// The normal's Y is the cosine of the slope angle, so 0.9 lets through slopes up to about
		// 26 degrees.
		return terrain.Data.GetNormal(ground).Y >= MinFlatness;
	}
}
