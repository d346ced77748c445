// Comets: large, stationary monsters that stand in their own zone on a level map.
// Every level has file rows per kingdom, capped at MaxKindsPerMap different kinds.
//
// Each row brings its own spots first; the rest are drawn in a ring around the map centre.
//
// Comets called in by a character vanish once nobody has hit them for CallIdleSeconds. See comets.json.
namespace Obverio.Shared;

/// <summary>
/// Wraps one comets.json entry and clamps its raw values on read. Loot is the MonsterInfo that
/// CometData.Index builds from the same entry.
/// </summary>
public sealed record CometInfo(CometDto Dto, MonsterInfo? Loot)
{
    public string Id => Dto.Id;
    public string NameKey => Dto.NameKey;
    public string Model => Dto.Model;
    public int Level => Math.Max(1, Dto.Level);
    public int Rank => MonsterRank.Clamp(Dto.Rank);

    /// <summary>
    /// A positive file value wins. Otherwise the HP is computed once from Level and Defense and
    /// kept in _autoHp. A computed result of zero or less is not kept, so it is computed again on
    /// the next read.
    /// </summary>
    public int MaxHp => Dto.MaxHp > 0 ? Dto.MaxHp : _autoHp <= 0 ? _autoHp = CometRules.AutoHp(Level, Defense) : _autoHp;
    int _autoHp;
    /// <summary>
    /// A file value below zero becomes 0. With no file value, the defense comes from level and
    /// rank.
    /// </summary>
    public int Defense => Dto.Defense is { } d ? Math.Max(0, d) : MonsterRank.Defense(Level, Rank);
    public float Height => Math.Max(0.5f, Dto.Height);
    public float RespawnSeconds => Math.Max(1f, Dto.RespawnSeconds);
    /// <summary>
    /// Example: Height 2 gives 0.6, which is raised to 0.8. Height 5 gives 1.5.
    /// </summary>
    public float HitRadius => Math.Max(0.8f, Height * 0.3f);
    public Rgb? Tint => string.IsNullOrEmpty(Dto.Tint) ? null : Rgb.FromHex(Dto.Tint);
    /// <summary>
    /// With no glow in the file, it falls back to white.
    /// </summary>
    public Rgb Glow => Rgb.FromHex(string.IsNullOrEmpty(Dto.Glow) ? "#ffffff" : Dto.Glow);

    /// <summary>
    /// Keeps the waves whose wave number is at most the call number, whose count is positive and
    /// whose monster is known. For example, call 2 keeps waves 1 and 2 and drops wave 3. A call
    /// below 1 yields an empty list.
    /// </summary>
    public List<CometWaveDto> GroupsAllowed(int call) =>
        call < 1 ? new()
        : Dto.Waves.FindAll(r => r.Wave <= call && r.Count > 0 && MonsterData.Get(r.Monster) is not null);

    public int GroupsFor(int call) => CometRules.GroupsFor(Dto.WaveGroups, call);
    public bool HasWaves => Dto.Waves.Count > 0;
}

public static class CometData
{
    /// <summary>
    /// RowsFor uses this cap to limit the number of different comet ids that one level and kingdom
    /// get.
    /// </summary>
    public const int MaxKindsPerMap = 3;

    static CometsFile? _file;
    /// <summary>
    /// Stays null until File is first read or Reset is given a file. This is why the readers below
    /// touch File before they use it.
    /// </summary>
    static Dictionary<string, CometInfo> _byId = null!;

    /// <summary>
    /// The first read loads and indexes comets.json. Later reads return the cached file.
    /// </summary>
    public static CometsFile File => _file ??= Load();

    public static CometSettingsDto Settings => File.Settings;

    static CometsFile Load()
    {
        var file = DataFiles.Read<CometsFile>("comets.json");
        // Indexing happens before _file is assigned, so _byId is ready once File returns.
        _byId = Index(file);
        return file;
    }

    static Dictionary<string, CometInfo> Index(CometsFile file)
    {
        var dict = new Dictionary<string, CometInfo>();
        foreach (var dto in file.Comets)
        {
            // Entries without an id are skipped. If an id appears twice, the later entry replaces
            // the earlier one.
            if (string.IsNullOrEmpty(dto.Id)) continue;
            // The loot view is a monster that never moves, attacks or aggroes. GoldMax is raised
            // to at least GoldMin, MaxHp to at least 1 and the respawn time to at least 1 second.
            var loot = new MonsterInfo(
                Id: dto.Id, NameKey: dto.NameKey, ModelPath: dto.Model,
                Height: dto.Height, Speed: 0f,
                Level: dto.Level, MaxHp: Math.Max(1, dto.MaxHp),
                Attack: 0, Exp: dto.Exp, Aggressive: false, AggroRange: 0f, GoldMin: dto.GoldMin,
                GoldMax: Math.Max(dto.GoldMin, dto.GoldMax),
                Drops: dto.Drops.Select(d => new DropEntry(
                    d.Item, d.Chance, d.Min, d.Max, d.Plus, d.PlusMax, d.MaxAbove, d.MaxBelow)).ToArray(),
                null, Math.Max(1f, dto.RespawnSeconds),
                Released: dto.Released, Rank: MonsterRank.Clamp(dto.Rank));
            dict[dto.Id] = new CometInfo(dto, loot);
        }
        return dict;
    }

    /// <summary>
    /// Swaps in a given file and indexes it. Passing null clears both fields, so the next access
    /// loads comets.json again.
    /// </summary>
    public static void Reset(CometsFile? file = null)
    {
        _file = file;
        _byId = file is null ? null! : Index(file);
    }

    public static IEnumerable<CometInfo> All { get { _ = File; return _byId.Values; } }

    public static CometInfo? Get(string? id)
    {
        _ = File;
        // A null or unknown id returns null.
        return id is not null && _byId.TryGetValue(id, out var info) ? info : null;
    }

    public static bool AppliesTo(CometMapDto row, KingdomId kingdom) =>
        KingdomNames.Matches(row.Kingdom, kingdom);

    // The released comets of a level: a row per applying kingdom, at most MaxKindsPerMap different kinds.
    public static List<(CometMapDto Row, CometInfo Info)> RowsFor(int level, KingdomId kingdom)
    {
        _ = File;
        var rows = new List<(CometMapDto Row, CometInfo Info)>();
        var kinds = new HashSet<string>();
        foreach (var row in File.Maps)
        {
            // Rows for other levels, rows whose kingdom does not match and rows with no count are
            // skipped.
            if (row.Level != level || !AppliesTo(row, kingdom)) continue;
            if (row.Count <= 0) continue;
            var info = Get(row.Comet);
            // A row whose comet is unknown or not released is skipped.
            if (info is null || info.Dto?.Released != true) continue;
            // Rows are taken in file order. Once three kinds are in, only rows of those kinds
            // pass. Example: rows A, B, C, A, D keep A, B, C and A, and drop D.
            if (!kinds.Contains(info.Id) && kinds.Count >= MaxKindsPerMap) continue;
            kinds.Add(info.Id);
            rows.Add((row, info));
        }
        return rows;
    }

    public static bool HasAny(int level, KingdomId kingdom) => RowsFor(level, kingdom).Count > 0;
}

/// <summary>A comet standing (or lying) on the level map. Deaths are time bound: a live one has DeadFor < 0.</summary>
public sealed class CometInstance
{
    /// <summary>
    /// Planned comets get IdBase plus their index in CometField's list. Called comets get ids
    /// counting up from CalledIdBase.
    /// </summary>
    public int Id { get; init; }
    public CometInfo Info { get; init; } = null!;
    /// <summary>
    /// Group is the index into the field's plan. Slot is the index into that group's Slots. Both
    /// are -1 for called comets.
    /// </summary>
    public int Group { get; init; }
    public int Slot { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public int Hp { get; set; }
    public bool Alive => DeadFor < 0f;
    /// <summary>
    /// Damage sets this to 0 on death and Tick adds elapsed time to it. TryRevive puts it back to
    /// -1.
    /// </summary>
    public float DeadFor { get; set; } = -1f;
    /// <summary>
    /// TryRevive clears this back to 0.
    /// </summary>
    public int LastAttacker { get; set; }
    public float Age { get; set; }
    /// <summary>Seconds since the last hit. Called comets vanish at CallIdleSeconds, see CometField.</summary>
    public float SinceHit { get; set; }
    /// <summary>
    /// Damage and TryRevive reset this to 0.
    /// </summary>
    public float RegenCarry { get; set; }
    public DamageLedger Damage { get; } = new();

    /// <summary>
    /// ResetWaves clears these wave-progress fields when a comet revives.
    /// </summary>
    public bool FirstWaveDone { get; set; }
    public int ThresholdsDone { get; set; }
    public int WavesDone { get; set; }

    /// <summary>A comet that was put on the map by a character: tied to that caller, not placed by rule.</summary>
    public string CalledBy { get; init; } = "";
    public bool Called { get; init; }

    public void ResetWaves() { FirstWaveDone = false; ThresholdsDone = 0; WavesDone = 0; }
}

/// <summary>
/// The placed comets of a level: deaths and respawns, and the called comets that come on top of
/// what the level planned.
/// </summary>
public sealed class CometField
{
    /// <summary>
    /// Planned ids start here. IsId accepts the next hundred million ids, and that range also
    /// covers the called ids.
    /// </summary>
    public const int IdBase = 1800000000;

    /// <summary>
    /// Each planned comet's Group is an index into this list, and TryRevive looks its spots up
    /// through it.
    /// </summary>
    readonly List<CometSlots> _plan;
    readonly IRandom _rng;
    readonly List<CometInstance> _all = new();
    /// <summary>
    /// The number of planned comets. They fill _all from index 0 up to this count, with Id equal to
    /// IdBase plus their index, and are never removed. Called comets are appended after them.
    /// </summary>
    int _planned;

    // Called comets get their own ids, apart from the planned ones.
    public const int CalledIdBase = 1801000000;
    int _nextCalled = CalledIdBase;

    /// <summary>
    /// For each group, the constructor places up to Count comets on distinct spots picked at
    /// random. A group with fewer spots than Count gets only as many comets as it has spots.
    /// </summary>
    public CometField(List<CometSlots> plan, IRandom rng)
    {
        _plan = plan;
        _rng = rng;
        int id = IdBase;
        for (int g = 0; g < plan.Count; g++)
        {
            var list = plan[g];
            var free = new List<int>();
            for (int i = 0; i < list.Slots.Count; i++) free.Add(i);
            for (int n = 0; n < list.Count && free.Count > 0; n++)
            {
                // Math.Min keeps the index in range if the random value reaches 1. Example: 4 free
                // spots and a draw of 0.6 give index 2.
                int pick = free[Math.Min(free.Count - 1, (int)(_rng.Next() * free.Count))];
                // The spot is removed by value, which is safe because the list holds each index
                // once.
                free.Remove(pick);
                var spot = list.Slots[pick];
                _all.Add(new CometInstance { Id = id++, Info = list.Info, Group = g, Slot = pick,
                    X = spot.x, Z = spot.z, Hp = list.Info.MaxHp });
            }
        }
        _planned = _all.Count;
    }

    public static bool IsId(int id) => id >= IdBase && id < IdBase + 100000000;

    public IReadOnlyList<CometInstance> All => _all;
    public IReadOnlyList<CometSlots> Plan => _plan;

    /// <summary>
    /// A planned id maps straight to its index, so 1800000003 returns _all[3] when at least four
    /// comets are planned. Any other id is searched for among the called comets.
    /// </summary>
    public CometInstance? Find(int id)
    {
        int at = id - IdBase;
        if (at >= 0 && at < _planned) return _all[at];
        for (int i = _planned; i < _all.Count; i++)
        {
            var c = _all[i];
            if (c.Id == id) return c;
        }
        return null;
    }

    /// <summary>A character puts a comet on the map: on the spot they asked for, no rule applied.</summary>
    public CometInstance AddCalled(CometInfo info, float x, float z, string caller)
    {
        // When the counter reaches the top of the IsId range, it wraps back to CalledIdBase.
        if (_nextCalled >= IdBase + 100000000) _nextCalled = CalledIdBase;
        var comet = new CometInstance
        {
            Id = _nextCalled++, Info = info, Group = -1, Slot = -1, X = x, Z = z,
            Hp = info.MaxHp, Called = true, CalledBy = caller ?? "",
        };
        _all.Add(comet);
        return comet;
    }

    /// <summary>
    /// Counts living called comets. With a caller given, only that caller's comets are counted.
    /// </summary>
    public int CalledCount(string? caller = null)
    {
        int n = 0;
        foreach (var c in _all)
            if (c.Called && c.Alive && (caller is null || c.CalledBy == caller)) n++;
        return n;
    }

    /// <summary>
    /// A negative amount counts as zero. Any hit on a living comet, even one for zero damage,
    /// resets SinceHit and RegenCarry. Returns true only for the hit that brings HP to 0. A hit on
    /// a dead comet changes nothing and returns false.
    /// </summary>
    public bool Damage(CometInstance comet, int amount)
    {
        if (!comet.Alive) return false;
        comet.Hp = Math.Max(0, comet.Hp - Math.Max(0, amount));
        comet.SinceHit = 0;
        comet.RegenCarry = 0;
        if (comet.Hp > 0) return false;
        comet.DeadFor = 0f;
        return true;
    }

    /// <param name="playerNear">True while a player stands on the place (it may not appear under them).</param>
    public void Tick(float dt, Func<float, float, float, bool> playerNear)
    {
        foreach (var c in _all)
        {
            if (c.Alive)
            {
                c.Age += dt;
                CometRules.Regen(c, dt);
                continue;
            }
            c.DeadFor += dt;
            if (c.Called) continue;   // called comets vanish, they are not brought back later
            if (c.DeadFor >= c.Info.RespawnSeconds)
            {
                // When no spot is free, DeadFor is set one second short of the respawn time, so
                // the next attempt comes about a second later. Example: with RespawnSeconds 30, a
                // failure at 30 sets it to 29.
                if (!TryRevive(c, playerNear))
                    c.DeadFor = Math.Max(0f, c.Info.RespawnSeconds - 1f);
            }
        }

        // Called comets melt away once nobody has touched them for a while.
        float melt = Math.Max(1f, CometData.Settings.CallIdleSeconds);
        // The loop walks backwards and stops at _planned. This way RemoveAt never shifts an index
        // still to be visited, and planned comets keep the positions that Find depends on. The
        // idle limit is never below one second.
        for (int i = _all.Count - 1; i >= _planned; i--)
            if (!_all[i].Alive || _all[i].SinceHit >= melt) _all.RemoveAt(i);
    }

    /// <summary>
    /// A spot counts as free when no other living comet of the same group holds it, no player is
    /// within PlayerClearance and no living called comet is within MinSpacing. Without a free spot,
    /// the comet stays dead and false is returned.
    /// </summary>
    private bool TryRevive(CometInstance comet, Func<float, float, float, bool> playerNear)
    {
        var spots = _plan[comet.Group].Slots;
        var free = new List<int>();
        for (int i = 0; i < spots.Count; i++)
        {
            if (IsTaken(comet, i)) continue;
            if (playerNear(spots[i].x, spots[i].z, CometData.Settings.PlayerClearance)) continue;
            if (CalledNear(spots[i].x, spots[i].z)) continue;
            free.Add(i);
        }
        if (free.Count == 0) return false;
        // The old spot is dropped only if another spot is free. If the old spot is not in the
        // list, Remove does nothing.
        if (free.Count > 1) free.Remove(comet.Slot);   // try to rise somewhere else, if there is something else
        int pick = free[Math.Min(free.Count - 1, (int)(_rng.Next() * free.Count))];
        comet.Slot = pick;
        comet.X = spots[pick].x;
        comet.Z = spots[pick].z;
        // Revival restores full HP and clears every per-life counter, including the wave progress.
        comet.Hp = comet.Info.MaxHp;
        comet.DeadFor = -1f;
        comet.LastAttacker = 0;
        comet.Age = 0f;
        comet.SinceHit = 0f;
        comet.RegenCarry = 0f;
        comet.ResetWaves();
        return true;
    }

    /// <summary>
    /// Checks against living comets of every kind. Squared distances are compared, so no square
    /// root is needed, and a distance exactly equal to spacing does not count as near.
    /// </summary>
    public bool AnyNear(float x, float z, float spacing)
    {
        foreach (var c in _all)
            if (c.Alive && (c.X - x) * (c.X - x) + (c.Z - z) * (c.Z - z) < spacing * spacing) return true;
        return false;
    }

    private bool CalledNear(float x, float z)
    {
        float s = CometData.Settings.MinSpacing;
        // Only the called comets, which sit from _planned onward, are checked here.
        for (int i = _planned; i < _all.Count; i++)
        {
            var c = _all[i];
            if (!c.Alive) continue;
            if ((c.X - x) * (c.X - x) + (c.Z - z) * (c.Z - z) < s * s) return true;
        }
        return false;
    }

    private bool IsTaken(CometInstance except, int slot)
    {
        foreach (var c in _all)
            if (!ReferenceEquals(c, except) && c.Group == except.Group && c.Alive && c.Slot == slot) return true;
        return false;
    }
}

/// <summary>
/// One group per accepted map row. Count is how many of its comets stand at once. Slots can hold
/// more spots than Count, which leaves room for revivals to move.
/// </summary>
public sealed class CometSlots
{
    public CometInfo Info { get; init; } = null!;
    public int Count { get; init; }
    public List<(float x, float z)> Slots { get; } = new();
}

/// <summary>
/// Where the comets stand: the row's own spots first, then random draws in a ring around the map
/// centre. The draws are seeded by level and kingdom, so the same plan comes out every time.
/// </summary>
public static class CometPlacement
{
    public static ServerMap MapFor(WalkGrid grid, int level)
    {
        var map = new ServerMap(260f, MapLevels.HasTownSafeZone(level) ? 56f : 0f, grid);
        // Level 1 marks its temple as safe. Tower levels and ravine village levels each add their
        // own safe circle.
        map.TempleSafe = level == 1;
        if (TowerSite.IsTower(level))
            map.SafeCircles.Add((0f, 34f, 12f));
        RavineVillageSite.AddSafeCircle(map, level);
        return map;
    }

    public static List<CometSlots> PlanFor(WalkGrid grid, KingdomId kingdom, int level)
        => Plan(MapFor(grid, level), kingdom, level);

    /// <summary>
    /// Returns null except on guild-land levels. There, a point is blocked within 16 of the
    /// kingdom's centre, within 14 of its portal, or within a plot's radius plus 4.
    /// </summary>
    public static System.Func<float, float, bool>? ExtraBlock(int level, KingdomId kingdom)
    {
        if (!GuildLandSite.Is(level)) return null;
        var (cx, cz) = GuildLandSite.Center(kingdom);
        var (px, pz) = GuildLandSite.Portal(kingdom);
        return (x, z) =>
        {
            // Keep clear of the centre, the kingdom's portal and every plot.
            if (Dist(x, z, cx, cz) < 16f) return true;
            if (Dist(x, z, px, pz) < 14f) return true;
            foreach (var plot in GuildLandSite.Plots(kingdom))
                if (Dist(x, z, plot.X, plot.Z) < plot.Radius + 4f) return true;
            return false;
        };
    }

    static float Dist(float ax, float az, float bx, float bz)
        => MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

    public static List<CometSlots> Plan(ServerMap map, KingdomId kingdom, int level,
        Func<float, float, bool>? extraBlocked = null)
    {
        // When the caller passes no block, the guild-land block for this level and kingdom is
        // used.
        extraBlocked ??= ExtraBlock(level, kingdom);
        var result = new List<CometSlots>();
        var rows = CometData.RowsFor(level, kingdom);
        if (rows.Count == 0) return result;
        var settings = CometData.Settings;
        var valid = Validator(map, kingdom, level, extraBlocked);
        // uint arithmetic wraps, so the seed depends only on level and kingdom. Example: level 2
        // with kingdom value 0 gives 2 × 7919 + 17 = 15855.
        var rng = new Lcg((uint)(level * 7919) + (uint)kingdom * 104729u + 17u);

        var all = new List<(float x, float z)>();
        float spacing2 = settings.MinSpacing * settings.MinSpacing;
        foreach (var (row, info) in rows)
        {
            // Example: Count 3 with SlotFactor 1.5 gives ceil(4.5) = 5 spots. A factor below 1
            // counts as 1, so the target is never below Count.
            int target = Math.Max(row.Count,
                (int)MathF.Ceiling(row.Count * Math.Max(1f, settings.SlotFactor)));
            var group = new CometSlots { Info = info, Count = row.Count };

            // The row's own spots come first.
            foreach (var s in row.Spots)
            {
                // The row's own spots skip the spacing check but still go into the shared list, so
                // the random draws later keep their distance from them.
                if (group.Slots.Count >= target || !valid(s.X, s.Z)) continue;
                group.Slots.Add((s.X, s.Z));
                all.Add((s.X, s.Z));
            }

            // The rest in a ring around the map centre.
            float inner = Math.Max(0f, row.MinDistance);
            // The outer radius is kept at least one unit beyond the inner one, so the ring never
            // has zero width.
            float outer = Math.Max(inner + 1f, row.MaxDistance);
            // The number of tries is limited, so a crowded map can leave a group with fewer spots
            // than its target, and even fewer than its Count.
            int attempts = settings.SlotAttempts * Math.Max(1, target);
            for (int a = 0; a < attempts && group.Slots.Count < target; a++)
            {
                float ang = rng.Next() * MathF.PI * 2f;
                // Taking the square root of a uniform value between inner² and outer² spreads the
                // points evenly over the ring's area. Example: inner 10, outer 20 and a draw of
                // 0.5 give √250 ≈ 15.8.
                float r = MathF.Sqrt(inner * inner + rng.Next() * (outer * outer - inner * inner));
                float x = MathF.Cos(ang) * r, z = MathF.Sin(ang) * r;
                // Spacing is checked against the spots of every group placed so far, not just this
                // one.
                if (!valid(x, z) || Near(all, x, z, spacing2)) continue;
                group.Slots.Add((x, z));
                all.Add((x, z));
            }
            result.Add(group);
        }
        return result;
    }

    static bool Near(List<(float x, float z)> points, float x, float z, float spacing2)
    {
        foreach (var (px, pz) in points)
        {
            float dx = px - x, dz = pz - z;
            if (dx * dx + dz * dz < spacing2) return true;
        }
        return false;
    }

    /// <summary>Walkable, outside safe zones, reachable, and clear all around.</summary>
    public static Func<float, float, bool> Validator(ServerMap map, KingdomId kingdom, int level,
        Func<float, float, bool>? extraBlocked = null)
    {
        var settings = CometData.Settings;
        // The flood fill runs once, when the validator is built, and the returned check reuses its
        // result.
        var reachable = Reachable(map, kingdom, level);
        return (x, z) =>
        {
            if (!map.Inside(x, z) || !map.CanWalk(x, z) || !map.CanStand(x, z)) return false;
            if (map.InSafeZone(x, z)) return false;
            if (extraBlocked is not null && extraBlocked(x, z)) return false;
            // A null set means the map has no grid, and then reachability is not checked.
            if (reachable is not null && !reachable.Contains(CellOf(map.Grid, x, z))) return false;
            // In each of the eight directions, the check looks for safe zones at SafeMargin and
            // for walkable ground inside the map at Clearance. Standing room is checked only at
            // the centre point.
            foreach (var (dx, dz) in Around)
            {
                float px = x + dx * settings.SafeMargin, pz = z + dz * settings.SafeMargin;
                if (map.InSafeZone(px, pz)) return false;
                float nx = x + dx * settings.Clearance, nz = z + dz * settings.Clearance;
                if (!map.Inside(nx, nz) || !map.CanWalk(nx, nz)) return false;
                if (extraBlocked is not null && extraBlocked(nx, nz)) return false;
            }
            return true;
        };
    }

    /// <summary>
    /// Cells are numbered row by row. Example: with MinX and MinZ at 0, Cell 2 and Width 100, the
    /// point (5, 7) falls in row 3, column 2, which is cell 302.
    /// </summary>
    static int CellOf(WalkGrid grid, float x, float z)
        => (int)((z - grid.MinZ) / grid.Cell) * grid.Width + (int)((x - grid.MinX) / grid.Cell);

    // The walkable cells connected to the arrival point (or the spawn when the level has no portal).
    public static HashSet<int>? Reachable(ServerMap map, KingdomId kingdom, int level)
    {
        var grid = map.Grid;
        if (grid is null) return null;
        float sx, sz;
        // A level without portals starts from the map spawn. Otherwise it starts from the first
        // arrival point.
        if (PortalData.For(kingdom, level).Count <= 0) (sx, sz) = map.FindSpawn();
        else (sx, sz) = MapPortals.Arrival(kingdom, level, 0);
        int start = -1;
        // Searches square rings of growing size, up to 40 cells out, for the nearest cell that can
        // be stood on. The break leaves the inner loop, and the start < 0 conditions end the outer
        // loops.
        for (int ring = 0; ring <= 40 && start < 0; ring++)
        for (int dxi = -ring; dxi <= ring && start < 0; dxi++)
        for (int dzi = -ring; dzi <= ring; dzi++)
        {
            // Only cells on the ring's border are tested, so each cell is looked at once.
            if (Math.Max(Math.Abs(dxi), Math.Abs(dzi)) != ring) continue;
            if (!grid.CanStand(sx + dxi * grid.Cell, sz + dzi * grid.Cell)) continue;
            start = CellOf(grid, sx + dxi * grid.Cell, sz + dzi * grid.Cell);
            break;
        }
        var result = new HashSet<int>();
        // With no standable start, the set is empty, and the validator then rejects every point.
        if (start < 0) return result;
        var queue = new Queue<int>();
        queue.Enqueue(start);
        result.Add(start);
        // A breadth-first fill over all eight neighbours. It tests each neighbour at its cell
        // centre and stays within the grid bounds.
        while (queue.Count > 0)
        {
            int c = queue.Dequeue();
            int gz = c / grid.Width, gx = c % grid.Width;
            for (int dzi = -1; dzi <= 1; dzi++)
            for (int dxi = -1; dxi <= 1; dxi++)
            {
                if (dxi == 0 && dzi == 0) continue;
                int z = gz + dzi, x = gx + dxi;
                if (z < 0 || x < 0 || z >= grid.Height || x >= grid.Width) continue;
                int other = z * grid.Width + x;
                if (result.Contains(other)) continue;
                if (!grid.CanStand(grid.MinX + (x + 0.5f) * grid.Cell, grid.MinZ + (z + 0.5f) * grid.Cell)) continue;
                result.Add(other);
                queue.Enqueue(other);
            }
        }
        return result;
    }

    /// <summary>
    /// Eight unit directions. The diagonals are about 1/√2 on each axis, so every probe lies at the
    /// same distance.
    /// </summary>
    static readonly (float dx, float dz)[] Around =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1), (0.707f, 0.707f), (-0.707f, 0.707f), (0.707f, -0.707f), (-0.707f, -0.707f),
    };

    /// <summary>
    /// A small deterministic generator. Its seed is mixed once in the constructor, so nearby seeds
    /// start far apart.
    /// </summary>
    sealed class Lcg
    {
        uint _state;
        public Lcg(uint seed) => _state = seed * 2654435761u + 12345u;
        public float Next()
        {
            _state = _state * 1664525u + 1013904223u;
            // The top 24 bits of the state are divided by 2^24, which gives values from 0 up to
            // but never including 1.
            return (_state >> 8) / 16777216f;
        }
    }
}
