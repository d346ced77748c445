namespace Obverio.Shared;

/// <summary>
/// Kill experience for a party is split between the members, with a bonus for sticking
/// together: each extra member adds 10% of the total, up to +50% at six or more players.
/// </summary>
public static class PartyRules
{
    private const float BonusPerExtraMember = 0.10f;
    private const float MaxBonus = 0.50f;

    /// <summary>Experience each of <paramref name="members"/> gets from one <paramref name="baseExp"/> kill (at least 1).</summary>
    public static int ShareOf(int baseExp, int members)
    {
        // Solo play, or a count of zero or less, returns the experience unsplit and without the
        // at-least-1 floor.
        if (members <= 1)
        {
            return baseExp;
        }

        float bonus = Math.Min(MaxBonus, BonusPerExtraMember * (members - 1));
        // 1000 experience split among 3 members gets a 0.2 bonus: 1200 / 3 = 400 each, truncated.
        return Math.Max(1, (int)(baseExp * (1f + bonus) / members));
    }
}
