namespace Obverio.Server.Games;

/// <summary>Catch-bar tuning: a rarer fish shrinks the zone, quickens it, and slows progress.</summary>
public sealed record FishingDifficulty(float ZoneSize, float ZoneSpeed, float CursorRise, float CursorFall,
	float ProgressGain, float ProgressLoss, float MaxSeconds)
{
	/// <summary>Rarity 0 is easy; rarity 4 and above is the punishing end.</summary>
	public static FishingDifficulty ForRarity(int rarity)
	{
		// Rarities outside 0 to 4 are clamped. At 4 the zone is 0.16, moves at 0.70, progress
		// rises 0.16 per second and falls 0.18 per second.
		int r = Math.Clamp(rarity, 0, 4);
		return new FishingDifficulty(
			ZoneSize: 0.30f - 0.035f * r,
			ZoneSpeed: 0.30f + 0.10f * r,
			CursorRise: 0.95f,
			CursorFall: 1.35f,
			ProgressGain: 0.24f - 0.02f * r,
			ProgressLoss: 0.10f + 0.02f * r,
			MaxSeconds: 40f);
	}
}
