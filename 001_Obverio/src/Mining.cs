/// <summary>
/// Loads the mining settings from mining.json on first use and keeps them until Reset, sorting the
/// rank, pick-chance and pick-level tables so lookups can rely on ascending order. The static
/// Mining class turns those settings into rank labels, a success chance and weighted vein rolls per
/// map level. MiningField keeps one map's veins under ids that are never reused. Take spends one
/// use of a vein and removes it when none are left. Tick ages veins out and, while players are
/// present, periodically calls TrySpawn to place a rolled vein near a random player.
/// </summary>
public sealed class MiningRankChanceDto { public int Rank { get; set; } public float Bonus { get; set; } }
public sealed class MiningPickChanceDto { public int Level { get; set; } public float Bonus { get; set; } }
public sealed class PickLevelDto { public int Level { get; set; } public long Points { get; set; } public float UpgradeChance { get; set; } }
public sealed class VeinDto
{
    public string Id { get; set; } = "";
    public string NameKey { get; set; } = "";
    public string Ore { get; set; } = "";
    public string Refined { get; set; } = "";
    public string Color { get; set; } = "#ffffff";
}
public sealed class MiningMapDto { public int Level { get; set; } public int MaxVeins { get; set; } }
public sealed class MiningSpawnDto { public int Level { get; set; } public string Vein { get; set; } = ""; public float Weight { get; set; } }

public sealed class MiningFile
{
    public int MinLevel { get; set; } = 30;
    public float AttemptSeconds { get; set; } = 3;
    public float Reach { get; set; } = 3;
    public int OreAmount { get; set; } = 1;
    /// <summary>
    /// Chance adds this to the rank and pick bonuses, then clamps the sum to 0..MaxChance.
    /// </summary>
    public float BaseChance { get; set; } = 25;
    public float MaxChance { get; set; } = 80;
    public float FailPointLoss { get; set; } = 10;
    public float VeinSeconds { get; set; } = 600;
    /// <summary>
    /// Add gives each new vein at least one use, even when this is zero or negative.
    /// </summary>
    public int VeinUses { get; set; } = 5;
    public float MinSpacing { get; set; } = 12;
    /// <summary>
    /// Tick waits at least 1 second between spawn attempts, whatever this holds.
    /// </summary>
    public float SpawnIntervalSeconds { get; set; } = 20;
    public float SpawnMinDistance { get; set; } = 20;
    public float SpawnMaxDistance { get; set; } = 110;
    public List<SkillTierDto> Tiers { get; set; } = [];
    public string BookItem { get; set; } = "mining_book";
    public float BookChance { get; set; } = 100;
    public long BookExpCost { get; set; }
    public float BookWaitMinHours { get; set; }
    public float BookWaitMaxHours { get; set; }
    public List<MiningRankChanceDto> RankChances { get; set; } = [];
    public List<MiningPickChanceDto> PickChances { get; set; } = [];
    public List<PickLevelDto> PickLevels { get; set; } = [];
    public List<VeinDto> Veins { get; set; } = [];
    public List<MiningMapDto> Maps { get; set; } = [];
    public List<MiningSpawnDto> Spawns { get; set; } = [];
}

public static class Mining
{
    static MiningFile? _file;
    public static MiningFile File => _file ??= Load();

    static MiningFile Load()
    {
        var f = DataFiles.Read<MiningFile>("mining.json");
        // Blend walks its points in order and assumes ascending X, so these tables are sorted once
        // here. Unsorted, it would interpolate on the wrong segment.
        f.PickLevels.Sort((a, b) => a.Level.CompareTo(b.Level));
        f.RankChances.Sort((a, b) => a.Rank.CompareTo(b.Rank));
        f.PickChances.Sort((a, b) => a.Level.CompareTo(b.Level));
        return f;
    }

    /// <summary>
    /// Passing null clears the cache, so the next access to File reads mining.json again.
    /// </summary>
    public static void Reset(MiningFile? file = null) => _file = file;

    public static int MinLevel => File.MinLevel;

    public static float AttemptSeconds => Math.Max(0.1f, File.AttemptSeconds);

    public static float Reach => Math.Max(0.5f, File.Reach);

    public static IReadOnlyList<VeinDto> Veins => File.Veins;

    public static VeinDto? Vein(string id) => id is null ? null : File.Veins.FirstOrDefault(v => v.Id == id);

    public static int MaxRank => Math.Max(1, File.Tiers.Sum(t => t.Count));

    /// <summary>
    /// Ranks are counted across the tiers in order. With tiers A (3, numbered) and B (2,
    /// unnumbered), rank 2 gives "A2" and rank 4 gives "B". With no tiers, MaxRank is 1 and the
    /// loop falls through to "1".
    /// </summary>
    public static string Label(int rank)
    {
        rank = Math.Clamp(rank, 1, MaxRank);
        var start = 1;
        foreach (var tier in File.Tiers)
        {
            if (rank < start + tier.Count) return tier.Numbered ? $"{tier.Label}{rank - start + 1}" : tier.Label;
            start += tier.Count;
        }
        return rank.ToString();
    }

    /// <summary>
    /// One past the highest listed level. Listed levels 0..4 give 5.
    /// </summary>
    public static int MaxPickLevel => File.PickLevels.Count == 0 ? 0 : File.PickLevels.Max(l => l.Level) + 1;

    /// <summary>
    /// An exact entry wins. Below MaxPickLevel, the nearest listed level is used, and a tie goes to
    /// the lower level because the list is sorted and OrderBy keeps that order: with 2 and 4
    /// listed, 3 gets 2. At or above the maximum, the entry has zero points and zero chance.
    /// </summary>
    public static PickLevelDto PickLevel(int level)
        => File.PickLevels.FirstOrDefault(l => l.Level == level)
            ?? (level < MaxPickLevel ? File.PickLevels.OrderBy(l => Math.Abs(l.Level - level)).FirstOrDefault()
                    ?? new() { Level = level, Points = 1000, UpgradeChance = 100 }
                : new PickLevelDto { Level = level });

    /// <summary>
    /// Piecewise-linear interpolation, held flat beyond both ends. With points (1,0) and (10,18), x
    /// = 4 gives 0 + 18·3/9 = 6. The 0.0001 floor keeps two points with the same X from dividing by
    /// zero.
    /// </summary>
    static float Blend(IReadOnlyList<(float X, float Y)> points, float x)
    {
        if (points.Count == 0) return 0;
        if (x <= points[0].X) return points[0].Y;
        for (var i = 1; i < points.Count; i++)
        {
            if (x > points[i].X) continue;
            var a = points[i - 1];
            var b = points[i];
            return a.Y + (b.Y - a.Y) * ((x - a.X) / Math.Max(0.0001f, b.X - a.X));
        }
        return points[^1].Y;
    }

    public static float RankBonus(int rank) => Blend(File.RankChances.Select(p => ((float)p.Rank, p.Bonus)).ToList(), rank);

    public static float PickBonus(int level) => Blend(File.PickChances.Select(p => ((float)p.Level, p.Bonus)).ToList(), level);

    /// <summary>
    /// Base 25, rank bonus 6 and pick bonus 10 give 41. Any sum above MaxChance (80 by default) is
    /// capped.
    /// </summary>
    public static float Chance(int rank, int pickLevel) => Math.Clamp(
        File.BaseChance + RankBonus(rank) + PickBonus(pickLevel), 0f, File.MaxChance);

    /// <summary>
    /// A level without a map entry allows no veins, so TrySpawn is never called there.
    /// </summary>
    public static int MaxVeins(int level) => File.Maps.FirstOrDefault(m => m.Level == level)?.MaxVeins ?? 0;

    /// <summary>
    /// Entries with a non-positive weight or an unknown vein id are dropped, so they can never be
    /// rolled.
    /// </summary>
    public static List<(VeinDto Vein, float Weight)> SpawnsOn(int level)
        => File.Spawns.Where(s => s.Level == level && s.Weight > 0 && Vein(s.Vein) is not null)
            .Select(s => (Vein(s.Vein)!, s.Weight)).ToList();

    /// <summary>
    /// Weights 3 and 1 give a total of 4. A roll of 3.2 is still 0.2 after the first weight and
    /// -0.8 after the second, so the second vein is chosen.
    /// </summary>
    public static VeinDto? RollVein(int level, IRandom rng)
    {
        var spawns = SpawnsOn(level);
        var total = spawns.Sum(o => o.Weight);
        if (total <= 0) return null;
        var roll = rng.Next() * total;
        foreach (var (vein, weight) in spawns)
        {
            roll -= weight;
            if (roll < 0) return vein;
        }
        // Used only when the roll never drops below zero, e.g. when it lands exactly on the total.
        return spawns[^1].Vein;
    }

    public static bool IsBook(string itemId) => itemId is not null && itemId == File.BookItem;
}

/// <summary>Ein Erzvorkommen auf der Karte: Art, Ort, Alter und die restlichen Treffer.</summary>
public sealed class MiningVein
{
    public int Id { get; init; }
    public string Kind { get; init; } = "";
    public float X { get; init; }
    public float Z { get; init; }
    /// <summary>
    /// Seconds added by Tick. The vein is dropped once this reaches VeinSeconds.
    /// </summary>
    public float Age { get; set; }
    public int Left { get; set; }
}

/// <summary>Die Vorkommen einer Karte mit der Entstehung nach der Bergbau-Datei (mining.json). Reine Regel:
/// was da liegt, wie lange, und was neu erscheint.</summary>
public sealed class MiningField(int level, IRandom rng, Func<float, float, bool> canPlace)
{
    readonly Dictionary<int, MiningVein> _veins = [];
    int _nextId = 1;
    /// <summary>
    /// Starts at 1, so the first spawn attempt comes about one second after players appear.
    /// </summary>
    float _spawnIn = 1;

    public int Level => level;

    public IReadOnlyCollection<MiningVein> Veins => _veins.Values;

    public MiningVein? Find(int id) => _veins.TryGetValue(id, out var v) ? v : null;

    public MiningVein Add(string kind, float x, float z)
    {
        var vein = new MiningVein { Id = _nextId++, Kind = kind, X = x, Z = z, Left = Math.Max(1, Mining.File.VeinUses) };
        _veins[vein.Id] = vein;
        return vein;
    }

    public void Remove(int id) => _veins.Remove(id);

    /// <summary>Einen Hieb auf ein Vorkommen zählen und die restlichen Treffer liefern. 0 = gerade erschöpft
    /// (und entfernt), -1 = es gab kein Vorkommen dazu (längst weg / jemand war schneller).</summary>
    public int Take(int id)
    {
        // With 5 uses, successive hits return 4, 3, 2 and 1, and the fifth returns 0 and removes
        // the vein. Any later hit returns -1.
        if (!_veins.TryGetValue(id, out var v)) return -1;
        v.Left--;
        if (v.Left > 0) return v.Left;
        _veins.Remove(id);
        return 0;
    }

    /// <summary>Schritt der Entstehung: alte Vorkommen fallen weg, und hin und wieder kommt ein neues dazu —
    /// nur wenn Spieler da sind, um einen von ihnen herum und nie zu dicht an einem anderen.</summary>
    public void Tick(float dt, IReadOnlyList<(float X, float Z)> players)
    {
        // The list is created only once some vein has expired, and the ids are removed after the
        // loop.
        List<int>? old = null;
        foreach (var v in _veins.Values)
        {
            v.Age += dt;
            if (v.Age < Mining.File.VeinSeconds) continue;
            (old ??= []).Add(v.Id);
        }
        if (old is not null) foreach (var id in old) _veins.Remove(id);
        // Veins keep aging with no players present, but the spawn timer stays frozen.
        if (players.Count == 0) return;
        _spawnIn -= dt;
        if (_spawnIn > 0) return;
        // The timer restarts before the attempt, so a failed placement still waits a full
        // interval.
        _spawnIn = Math.Max(1, Mining.File.SpawnIntervalSeconds);
        if (_veins.Count < Mining.MaxVeins(level)) TrySpawn(players);
    }

    void TrySpawn(IReadOnlyList<(float X, float Z)> players)
    {
        var kind = Mining.RollVein(level, rng);
        if (kind is null) return;
        var f = Mining.File;
        // If all 16 placements fail, nothing spawns until the next interval.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            // Min keeps the index in range should the random value reach 1.
            var p = players[Math.Min(players.Count - 1, (int)(rng.Next() * players.Count))];
            var ang = rng.Next() * MathF.PI * 2;
            // The distance is uniform between the minimum and maximum. When the maximum is below
            // the minimum, the distance is the minimum.
            var dist = f.SpawnMinDistance + rng.Next() * Math.Max(0, f.SpawnMaxDistance - f.SpawnMinDistance);
            var x = p.X + MathF.Cos(ang) * dist;
            var z = p.Z + MathF.Sin(ang) * dist;
            // Compares squared distances: a MinSpacing of 12 rejects spots closer than 144 squared
            // units to any vein.
            if (!canPlace(x, z) || _veins.Values.Any(v => (v.X - x) * (v.X - x) + (v.Z - z) * (v.Z - z)
                                                          < f.MinSpacing * f.MinSpacing)) continue;
            Add(kind.Id, x, z);
            return;
        }
    }
}
