/*
 * Holds one character's command rank, with book progress and the next allowed read time, and moves
 * it to and from a plain save object. The static Leadership class reads leadership.json once and
 * caches it until Reload. It maps ranks to tier labels, role values, leader share and training
 * recipes. Ranks here start at 0. Role values and leader-share thresholds are keyed by rank label
 * strings, so Value, Unlocked, UnlockRank and LeaderSharePercent all depend on Label and RankOf.
 */
namespace Obverio.Shared;

/// <summary>Authority training or promotion progress.</summary>
public sealed class LeadershipSave
{
    public int Rank { get; set; }
    public int Done { get; set; }
    public long NextRead { get; set; }
}

/// <summary>One character's command rank.</summary>
public sealed class LeadershipBook
{
    public int Rank { get; private set; }
    public int Done { get; private set; }
    public long NextRead { get; private set; }
    public string Label => Leadership.Label(Rank);
    public event Action? Changed;

    public void Set(int rank, int done = 0, long nextRead = -1)
    {
        // A negative nextRead leaves the stored time alone, so promoting a rank with the defaults
        // keeps the current wait.
        Rank = Math.Clamp(rank, 0, Leadership.MaxRank);
        Done = Math.Max(0, done);
        if (nextRead >= 0) NextRead = nextRead;
        Changed?.Invoke();
    }

    public void SetDone(int done)
    {
        Done = Math.Max(0, done);
        Changed?.Invoke();
    }

    public void SetNextRead(long when)
    {
        NextRead = when;
        Changed?.Invoke();
    }

    /// <summary>
    /// A null save passes an explicit 0 for nextRead; since 0 is not negative, it overwrites any
    /// earlier wait rather than keeping it.
    /// </summary>
    public void Import(LeadershipSave? save) => Set(save?.Rank ?? 0, save?.Done ?? 0, save?.NextRead ?? 0);
    public LeadershipSave Export() => new() { Rank = Rank, Done = Done, NextRead = NextRead };
}

/// <summary>One rank-banded training recipe in config/leadership.json's array order.</summary>
public sealed class LeadershipTrainingDto
{
    public int FromRank { get; set; }
    public int ToRank { get; set; }
    public string Item { get; set; } = "";
    /// <summary>Books needed per rank in the band; the last entry repeats.</summary>
    public List<int> Books { get; set; } = new();
    public float Chance { get; set; } = 50;
    public long ExpCost { get; set; } = 20000;
    public float WaitMinHours { get; set; } = 18;
    public float WaitMaxHours { get; set; } = 30;
}

public sealed class LeadershipShareDto
{
    public string From { get; set; } = "";
    public float Percent { get; set; }
}

public sealed class LeadershipRoleDto
{
    public string Id { get; set; } = "";
    public string Stat { get; set; } = "";
    public string Icon { get; set; } = "";
    public Dictionary<string, float> Values { get; set; } = new();
}

public sealed class LeadershipFile
{
    public List<SkillTierDto> Tiers { get; set; } = new();
    public List<LeadershipTrainingDto> Training { get; set; } = new();
    public float Range { get; set; } = 70;
    /// <summary>Attacker holders allowed at the highest rank.</summary>
    public int MaxAttackersAtPerfect { get; set; } = 3;
    public List<LeadershipShareDto> LeaderShare { get; set; } = new();
    public float HealShare { get; set; } = 50;
    public List<LeadershipRoleDto> Roles { get; set; } = new();
}

/// <summary>Command ranks, roles and training from leadership.json.</summary>
public static class Leadership
{
    public const string Attacker = "attacker";

    private static LeadershipFile? _data;
    private static LeadershipFile Data => _data ??= DataFiles.Read<LeadershipFile>("leadership.json");
    public static void Reload() => _data = null;
    public static IReadOnlyList<LeadershipRoleDto> Roles => Data.Roles;
    public static IReadOnlyList<LeadershipTrainingDto> Training => Data.Training;
    public static float Range => Data.Range;
    public static float HealShare => Data.HealShare;
    public static int MaxAttackersAtPerfect => Math.Max(1, Data.MaxAttackersAtPerfect);
    /// <summary>
    /// The top rank is one less than the total tier count. For example, counts 5 and 3 give ranks 0
    /// to 7, and no tiers gives 0.
    /// </summary>
    public static int MaxRank => Math.Max(0, Data.Tiers.Sum(t => t.Count) - 1);
    public static bool IsPerfect(int rank) => rank >= MaxRank;

    public static string Label(int rank)
    {
        rank = Math.Clamp(rank, 0, MaxRank);
        int first = 0;
        foreach (var tier in Data.Tiers)
        {
            if (rank < first + tier.Count)
            {
                // A tier with an empty label is numbered by the absolute rank; otherwise the
                // number counts from 1 within the tier. With tiers of counts 5 and 3, rank 6 gives
                // first 5 and number 2.
                int number = tier.Label.Length == 0 ? rank : rank - first + 1;
                return tier.Numbered ? $"{tier.Label}{number}" : tier.Label;
            }
            first += tier.Count;
        }
        // Reached when the tiers hold no ranks, for example an empty tier list.
        return rank.ToString();
    }

    public static int RankOf(string label)
    {
        // The input is trimmed and matched case-insensitively against each rank's label in turn.
        // The lowest matching rank wins, so an unnumbered tier label resolves to that tier's first
        // rank. An unknown or null label gives -1.
        for (int rank = 0; rank <= MaxRank; rank++)
            if (string.Equals(Label(rank), label?.Trim(), StringComparison.OrdinalIgnoreCase)) return rank;
        return -1;
    }

    /// <summary>Id of the tier holding this rank; the last tier for ranks above the top.</summary>
    public static string TierOf(int rank)
    {
        int first = 0;
        foreach (var tier in Data.Tiers)
        {
            // No clamping happens here, so a negative rank lands in the first tier.
            if (rank < first + tier.Count) return tier.Id;
            first += tier.Count;
        }
        return Data.Tiers.Count == 0 ? "" : Data.Tiers[^1].Id;
    }

    public static LeadershipRoleDto? Role(string id) => Data.Roles.FirstOrDefault(r => r.Id == id);
    /// <summary>
    /// Values are looked up by the rank's label, so every rank in an unnumbered tier shares one
    /// value. A missing role or label yields 0, which Unlocked treats as locked.
    /// </summary>
    public static float Value(string roleId, int rank) => Role(roleId)?.Values.GetValueOrDefault(Label(rank)) ?? 0;
    public static bool Unlocked(string roleId, int rank) => Value(roleId, rank) > 0;

    /// <summary>The first rank at which a role is displayed as available for selection.</summary>
    public static int UnlockRank(string roleId)
    {
        for (int rank = 0; rank <= MaxRank; rank++) if (Unlocked(roleId, rank)) return rank;
        return -1;
    }

    /// <summary>Attacker holds the configured number of slots at the highest rank; every other case holds one.</summary>
    public static int MaxHolders(string roleId, int rank) => roleId == Attacker && IsPerfect(rank) ? MaxAttackersAtPerfect : 1;

    public static float LeaderSharePercent(int rank)
    {
        float best = 0;
        int bestRank = -1;
        foreach (var allocation in Data.LeaderShare)
        {
            int from = RankOf(allocation.From);
            // Picks the entry with the highest resolvable From rank not above this rank; labels
            // that RankOf cannot resolve are skipped. For example, From rank 0 at 10 and From rank
            // 5 at 20 give 20 for rank 6.
            if (from >= 0 && rank >= from && from > bestRank) { bestRank = from; best = allocation.Percent; }
        }
        return best;
    }

    /// <summary>
    /// Bands are searched in array order, so when bands overlap, the earlier one wins.
    /// </summary>
    public static LeadershipTrainingDto? TrainingFor(int rank) =>
        rank >= MaxRank ? null
            : Data.Training.FirstOrDefault(t => rank >= t.FromRank && rank <= t.ToRank);

    public static int BooksNeeded(int rank)
    {
        var training = TrainingFor(rank);
        if (training is null) return 0;
        if (training.Books.Count == 0) return 1;
        // The offset from FromRank is clamped so the last entry repeats. For example, FromRank 2
        // with Books [1,3] at rank 5 gives index 1, so 3 books. Entries below 1 count as 1.
        int index = Math.Min(rank - training.FromRank, training.Books.Count - 1);
        return Math.Max(1, training.Books[index]);
    }

    /// <summary>
    /// When several bands use the same item, the first band in array order is returned.
    /// </summary>
    public static LeadershipTrainingDto? BookFor(string? itemId) =>
        itemId is null ? null : Data.Training.FirstOrDefault(t => t.Item == itemId);
}
