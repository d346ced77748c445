using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>One step of the kill milestones.</summary>
public sealed class BestiaryRankDto
{
    public int Rank { get; set; } = 1;
    public int ImageKills { get; set; } = 100;
    public int PlaceKills { get; set; } = 500;
    public int DropKills { get; set; } = 1_000;
    public int TeleportKills { get; set; } = 5_000;
    /// <summary>
    /// A card is given every this many points.
    /// </summary>
    public int CardEvery { get; set; } = 500;
}

/// <summary>A tier of difficulty.</summary>
public sealed class TierDto
{
    public string Id { get; set; } = "";
    public string NameKey { get; set; } = "";
    public int Order { get; set; } = 1;
}

/// <summary>Whether the book exists, and what the card and teleportation allow.</summary>
public sealed class BestiarySettingsDto
{
    /// <summary>The master switch for the book.</summary>
    public bool Enabled { get; set; } = true;

    public int CardMaxRank { get; set; } = 5;
    public int CardPoints { get; set; } = 100;

    public int TeleportPerDay { get; set; } = 1;
    public float TeleportOffset { get; set; } = 2.5f;

    /// <summary>How many levels a monster may stand above its voyager.</summary>
    public int MaxLevelAbove { get; set; }
}

public sealed class BestiaryFile
{
    public BestiarySettingsDto Settings { get; set; } = new();
    public List<BestiaryRankDto> Ranks { get; set; } = new();
    public List<TierDto> Tiers { get; set; } = new();
    /// <summary>
    /// Monster ids left out of the bestiary.
    /// </summary>
    public List<string> Excluded { get; set; } = new();
}

/// <summary>What the book records of one voyager, as it is saved.</summary>
public sealed class BestiarySave
{
    public Dictionary<string, int> Kills { get; set; } = new();
    public Dictionary<string, int> Bonus { get; set; } = new();
    /// <summary>When the daily teleport counter last changed: a new day resets it.</summary>
    public long TeleportDay { get; set; }
    public int TeleportsToday { get; set; }
}

/// <summary>What a voyager has slain, in the shape the page reads it.</summary>
public sealed class BestiaryBook
{
    /// <summary>
    /// TeleportDay and TeleportsToday change only through MarkTeleport and Import.
    /// </summary>
    public long TeleportDay { get; private set; }
    public int TeleportsToday { get; private set; }

    /// <summary>
    /// A null id gives 0 here, but AddKill and AddBonus throw on null because Dictionary keys may
    /// not be null.
    /// </summary>
    public int Kills(string monsterId) => monsterId is not null
        && _kills.TryGetValue(monsterId, out var count) ? count : 0;

    /// <summary>Kills plus whatever bonus points were added: what the ranks count.</summary>
    public int Points(string monsterId) => Kills(monsterId)
        + (monsterId is not null && _bonus.TryGetValue(monsterId, out var extra) ? extra : 0);

    public int AddKill(string monsterId)
    {
        // Adding in long and capping at int.MaxValue - 1 means a count can never overflow, however
        // many kills are added.
        var kills = (int)Math.Min(int.MaxValue - 1, Kills(monsterId) + 1L);
        _kills[monsterId] = kills;
        Changed?.Invoke();
        return kills;
    }

    public void AddBonus(string monsterId, int points)
    {
        // A negative amount is treated as 0, so bonus points can only grow; the entry is still
        // created and Changed still fires.
        _bonus[monsterId] = (int)Math.Min(int.MaxValue - 1,
            (_bonus.TryGetValue(monsterId, out var current) ? current : 0) + (long)Math.Max(0, points));
        Changed?.Invoke();
    }

    /// <summary>
    /// A count recorded on any other day reads as 0, so nothing has to reset it at midnight.
    /// </summary>
    public int UsedToday(long today) => TeleportDay == today ? TeleportsToday : 0;

    public void MarkTeleport(long today)
    {
        // UsedToday has to be read before TeleportDay is moved to today, so that a new day starts
        // again from 1.
        TeleportsToday = UsedToday(today) + 1;
        TeleportDay = today;
        Changed?.Invoke();
    }

    /// <summary>Every monster the book has kills or bonus points for.</summary>
    public IEnumerable<string> Known => _kills.Keys.Concat(_bonus.Keys).Distinct();

    /// <summary>Raised when the book changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// The dictionaries are copied so that a save taken now does not change as the book changes
    /// later.
    /// </summary>
    public BestiarySave Export() => new()
    {
        Kills = new Dictionary<string, int>(_kills),
        Bonus = new Dictionary<string, int>(_bonus),
        TeleportDay = TeleportDay,
        TeleportsToday = TeleportsToday
    };

    /// <summary>Loads a save, dropping unknown monsters and counts that are not positive.</summary>
    public void Import(BestiarySave? save)
    {
        // Everything is cleared first, so a null save leaves an empty book and not leftovers from
        // the previous one.
        _kills.Clear();
        _bonus.Clear();
        TeleportDay = 0;
        TeleportsToday = 0;
        if (save is not null)
        {
            foreach (var (id, kills) in save.Kills ?? new())
                if (MonsterData.Get(id) is not null && kills > 0) _kills[id] = Math.Min(kills, 100_000_000);
            foreach (var (id, points) in save.Bonus ?? new())
                if (MonsterData.Get(id) is not null && points > 0) _bonus[id] = Math.Min(points, BestiaryRules.MaxPoints);
            TeleportDay = Math.Max(0, save.TeleportDay);
            // The teleport count is clamped to 0 to 1,000, so a corrupt save cannot stop or flood
            // daily teleports.
            TeleportsToday = Math.Clamp(save.TeleportsToday, 0, 1_000);
        }
        // Changed fires even for a null save, because the book was still reset.
        Changed?.Invoke();
    }

    readonly Dictionary<string, int> _kills = new();
    readonly Dictionary<string, int> _bonus = new();
}
