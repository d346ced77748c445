/*
 * Models a rectangular temple footprint on level 7 with a gate opening near its middle. Blocks and
 * Near answer collision and proximity tests against that footprint. Flatten levels the ground to
 * the platform height and blends it back to the given terrain outside a slightly larger rectangle.
 */
#nullable enable
using System;

public static class TempleGateSite
{
	public const int Level = 7;
	public const int GatePortalIndex = 4;
	public const float Scale = 21.05f;
	public const float CenterX = 0f;
	public const float CenterZ = -17f;
	public const float HalfWidth = 20f;
	public const float HalfDepth = 14.8f;
	public const float PlatformHeight = 8f;
	public const float OpeningHalf = 4.6f;
	public const float GateOffsetZ = -3.4f;
	private const float BackWallGap = 2f;
	private const float FlatHalfX = 24f;
	private const float FlatHalfZ = 17f;
	private const float Blend = 9f;

	public static (float X, float Z) Gate => (CenterX, CenterZ + GateOffsetZ);

	public static bool Blocks(float x, float z)
	{
		var across = MathF.Abs(x - CenterX);
		if (across > HalfWidth || MathF.Abs(z - CenterZ) > HalfDepth) return false;
		// The gate sits at (0, -20.4). Inside the rectangle only the opening, where |x| < 4.6 and
		// z ≥ -22.4, stays passable. For example, (0, -18) is open and (0, -25) is blocked.
		return across >= OpeningHalf || z < Gate.Z - BackWallGap;
	}

	public static bool Near(float x, float z, float margin)
		=> MathF.Abs(x - CenterX) <= HalfWidth + margin && MathF.Abs(z - CenterZ) <= HalfDepth + margin;

	public static float Flatten(float x, float z, float height)
	{
		// distance is 0 anywhere inside the 24 × 17 half-extent rectangle and grows with Euclidean
		// distance outside it. That distance drives the blend over Blend units between
		// PlatformHeight and the given height.
		var across = MathF.Max(0f, MathF.Abs(x - CenterX) - FlatHalfX);
		var along = MathF.Max(0f, MathF.Abs(z - CenterZ) - FlatHalfZ);
		var distance = MathF.Sqrt(across * across + along * along);
		return AdventureMaps.Lerp(PlatformHeight, height, AdventureMaps.Smooth(0f, Blend, distance));
	}
}
