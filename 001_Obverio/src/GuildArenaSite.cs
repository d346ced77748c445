/*
 * Defines five mirrored team arenas, for levels 10 to 14: terrain height and slope, obstacles,
 * spawn and mode points, walkability and grid paths. Each arena is point-symmetric: noise is
 * averaged with its reflection and Pair adds every obstacle with its copy at (−x, −z), so both
 * sides get the same ground. IsWalkable combines bounds, islands, Slope (built on Height) and
 * obstacles. WalkGridOf samples it into a cached grid, and Distances runs Dijkstra over that grid
 * for PathLengthToCenter, Connected and Route. Static fields start up in textual order, and the
 * obstacle builders read Configs through For.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Геометрия командных арен (уровни 10–14): высота рельефа, склон, проходимость,
/// препятствия, точки игровых режимов и поиск пути по сетке клеток.
/// </summary>
public static class GuildArenaSite
{
    /// <summary>
    /// Count must equal LastLevel − FirstLevel + 1 and the length of both Configs and Cache,
    /// because For and Obstacles clamp the variant to 1…Count before indexing.
    /// </summary>
    public const int FirstLevel = 10, LastLevel = 14, Count = 5;
    public const float IslandRadius = 26f;
    /// <summary>Размер высотной карты в вершинах.</summary>
    public const int HeightmapSize = 256;

    /// <summary>Зазор, добавляемый к размеру препятствия при проверке блокировки.</summary>
    public const float Clearance = 1.6f;
    /// <summary>Максимальный проходимый склон.</summary>
    public const float MaxWalkSlope = 0.8f;
    /// <summary>Шаг сетки поиска пути.</summary>
    public const float PathCell = 2f;
    public static bool Is(int level) => level >= FirstLevel && level <= LastLevel;
    /// <summary>1-based вариант арены (1…5) для шума и таблиц.</summary>
    public static int Variant(int level) => level - FirstLevel + 1;
    public static bool IsTwinIslands(int level) => level == LastLevel;

    /// <summary>Параметры арены уровня (вне диапазона — ближайшая).</summary>
    public static Config For(int level) => Configs[Math.Clamp(Variant(level), 1, Count) - 1];

    /// <summary>Полуширина поля.</summary>
    public static float HalfSizeOf(int level) => For(level).HalfSize;

    // ── Стартовые зоны и центр ──────
    public static (float X, float Z) StartPoint(int level, int side)
    {
        // Sides sit on the X axis at ±StartDistance, so side 1 is the point reflection of side 0.
        // Any side value other than 0 counts as side 1.
        var c = For(level);
        return side == 0 ? (-c.StartDistance, 0f) : (c.StartDistance, 0f);
    }

    public static (float X, float Z) Center => (0f, 0f);

    /// <summary>В радиусе стартовой зоны своей стороны.</summary>
    public static bool IsStartZone(int level, int side, float x, float z)
    {
        var (cx, cz) = StartPoint(level, side);
        // Level 10 example: side 0 starts at (−40, 0) with StartRadius 8, so (−34, 0) is inside
        // the zone and (−31, 0) is not.
        return Dist(x, z, cx, cz) <= For(level).StartRadius;
    }

    public static bool IsStartZone(int level, float x, float z) =>
        IsStartZone(level, 0, x, z) || IsStartZone(level, 1, x, z);

    /// <summary>В радиусе центра поля.</summary>
    public static bool InCenter(int level, float x, float z) => Dist(x, z, 0, 0) <= For(level).CenterRadius;

    /// <summary>Новички рассыпаются по своей стартовой зоне (не стопкой в одной точке).</summary>
    public static (float X, float Z) SpawnFor(int level, int side, int index = 0)
    {
        var (cx, cz) = StartPoint(level, side);
        // Index 0 and any negative index get the exact start point. Larger indices fan out around
        // it.
        if (index <= 0) return (cx, cz);
        // Спираль внутри стартовой зоны: удаление растёт по корню индекса.
        float angle = index * 2.399963f; // золотой угол
        // The golden-angle step keeps spawns from lining up. The radius grows with the square root
        // of the index and stops growing at index 40. With StartRadius 8, index 10 lands
        // 8·0.7·√0.25 = 2.8 from the start, and every index from 40 up lands at 5.6.
        float dist = For(level).StartRadius * 0.7f * MathF.Sqrt(Math.Min(index, 40) / 40f);
        return (cx + MathF.Cos(angle) * dist, cz + MathF.Sin(angle) * dist);
    }

    /// <summary>Портал возврата: у края поля по −Z (<c>HalfSize − 10</c>); на Близнецах — у острова стороны 0.</summary>
    public static (float X, float Z) ReturnPortal(int level) => IsTwinIslands(level)
        ? (-For(level).StartDistance, -22f)
        : (0f, -(For(level).HalfSize - 10f));

    // ── Высота: ложе + зеркальный шум + подъём центра + подъём к краю поля ────
    public static float Height(int level, float x, float z)
    {
        var cfg = For(level);
        int idx = Variant(level);

        // Шум зеркально симметричен: одинаков для обеих сторон.
        float hillV = 0.5f * (Noise(idx, x, z) + Noise(idx, -x, -z));

        // Маска шума: ровные стартовые зоны, центр и портал возврата.
        var startA = StartPoint(level, 0);
        var startB = StartPoint(level, 1);
        var ret = ReturnPortal(level);
        // The product is 0 within StartRadius+2 of either start, within CenterRadius−2 of the
        // center and within 5 of the portal or its mirror. It rises smoothly to 1 beyond those
        // areas, so those places take no noise.
        float flatMask = Smooth(cfg.StartRadius + 2f, cfg.StartRadius + 10f, MathF.Min(Dist(x, z, startA.X, startA.Z), Dist(x, z, startB.X, startB.Z)))
                 * Smooth(cfg.CenterRadius - 2f, cfg.CenterRadius + 10f, Dist(x, z, 0, 0))
                 * Smooth(5f, 13f, MathF.Min(Dist(x, z, ret.X, ret.Z), Dist(x, z, -ret.X, -ret.Z)));

        // Level 10 has RollAmplitude 0, so its ground is flat at BaseHeight apart from the center
        // rise and the edge ramp.
        float h = cfg.BaseHeight + hillV * cfg.RollAmplitude * flatMask;
        // Вздымание центра: h = base + centerRise·(1 − smoothstep(r, r+8, d)).
        if (cfg.CenterRise > 0f)
        {
            float dCenter = Dist(x, z, 0, 0);
            h += cfg.CenterRise * (1f - Smooth(cfg.CenterRadius, cfg.CenterRadius + 8f, dCenter));
        }
        // Подъём к краю поля с зеркальным шумом.
        float r = MathF.Max(MathF.Abs(x), MathF.Abs(z));
        // r is the Chebyshev distance, so the ramp follows the square outline of the field. It
        // starts 3 units inside HalfSize and is at full strength 10 units beyond it.
        float rampGate = Smooth(cfg.HalfSize - 3f, cfg.HalfSize + 10f, r);
        int kSide = 120 + idx;
        float edgeNoise = 0.5f * (SummitAbyssSite.Value(x * 0.08f, z * 0.08f, kSide) + SummitAbyssSite.Value(-x * 0.08f, -z * 0.08f, kSide));
        // The edge noise is mirrored like the hill noise, so the wall around the field rises the
        // same way on both sides.
        h += 34f * rampGate * rampGate * (MaxWalkSlope + 0.4f * edgeNoise);

        // Близнецы: за пределами островов земля поднимается.
        if (IsTwinIslands(level))
        {
            float dStart = MathF.Min(Dist(x, z, startA.X, startA.Z), Dist(x, z, startB.X, startB.Z));
            // The raise starts 25 from either start and is complete at 30. OnIsland's 25.5 limit
            // falls inside this band.
            h += 16f * Smooth(25f, 30f, dStart);
        }

        return h;
    }

    /// <summary>
    /// Two octaves, with the finer one weighted 0.35. The seed depends on the variant, so each
    /// arena gets different hills from the same function.
    /// </summary>
    private static float Noise(int variant, float x, float z) =>
        SummitAbyssSite.Value(x * 0.045f, z * 0.045f, 110 + variant) + 0.35f * SummitAbyssSite.Value(x * 0.11f, z * 0.11f, 115 + variant);

    /// <summary>Модуль градиента высоты (центральная разность ±1).</summary>
    public static float Slope(int level, float x, float z)
    {
        // Samples one unit to each side on both axes, so every Slope call costs four Height
        // evaluations.
        float gx = (Height(level, x + 1f, z) - Height(level, x - 1f, z)) * 0.5f;
        float gz = (Height(level, x, z + 1f) - Height(level, x, z - 1f)) * 0.5f;
        return MathF.Sqrt(gx * gx + gz * gz);
    }

    /// <summary>Внутри поля: |x| и |z| &lt; HalfSize − 2.</summary>
    public static bool InsideBounds(int level, float x, float z) =>
        MathF.Max(MathF.Abs(x), MathF.Abs(z)) < For(level).HalfSize - 2f;

    /// <summary>Точка внутри препятствия, расширенного на <see cref="Clearance"/>:
    /// стена — прямоугольник, остальные — круг.</summary>
    public static bool IsBlockedByObstacle(int level, float x, float z)
    {
        foreach (var o in Obstacles(level))
        {
            if (o.Shape == ArenaShape.Wall)
            {
                // A wall is an axis-aligned rectangle with half-extents A and B. Other shapes use
                // A as a radius, and Clearance widens both kinds.
                if (MathF.Abs(x - o.X) < o.A + Clearance && MathF.Abs(z - o.Z) < o.B + Clearance) return true;
            }
            else
            {
                // A rock built with radius Clearance blocks a circle of radius 3.2.
                float rr = o.A + Clearance;
                float dx = x - o.X, dz = z - o.Z;
                if (dx * dx + dz * dz < rr * rr) return true;
            }
        }
        return false;
    }

    /// <summary>Проходимость: внутри поля, на острове (для Близнецов), склон не круче
    /// <see cref="MaxWalkSlope"/> и вне препятствий.</summary>
    public static bool IsWalkable(int level, float x, float z)
    {
        // The checks run from cheapest to dearest. Slope, which needs four Height calls, runs only
        // after the bounds and island checks pass.
        if (!InsideBounds(level, x, z)) return false;
        // На Близнецах ходить можно только по островам.
        if (IsTwinIslands(level) && !OnIsland(level, x, z)) return false;
        if (Slope(level, x, z) > MaxWalkSlope) return false;
        return !IsBlockedByObstacle(level, x, z);
    }

    /// <summary>Внутри одного из двух островов вокруг стартовых точек.</summary>
    public static bool OnIsland(int level, float x, float z)
    {
        var (ax, az) = StartPoint(level, 0);
        var (bx, bz) = StartPoint(level, 1);
        // Each island has radius 25.5 around its start, half a unit inside IslandRadius.
        return Dist(x, z, ax, az) <= IslandRadius - 0.5f || Dist(x, z, bx, bz) <= IslandRadius - 0.5f;
    }

    private static float Dist(float x, float z, float ox, float oz)
    { float dx = x - ox, dz = z - oz; return MathF.Sqrt(dx * dx + dz * dz); }

    private static float Smooth(float from, float to, float value)
    {
        // Standard smoothstep: values at or below from give 0, values at or above to give 1, and
        // Smooth(0, 10, 5) = 0.5. Passing from > to reverses the ramp, and the fall-off terms in
        // Height and Room rely on the usual order.
        float t = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    // ── Препятствия ───
    public static IReadOnlyList<ArenaObstacle> Obstacles(int level) => Cache[Math.Clamp(Variant(level), 1, Count) - 1];

    /// <summary>
    /// Four angles from π/8 in steps of π/4 at radius 17; their mirrored copies fill the other
    /// half, giving eight evenly spaced pillars around the center.
    /// </summary>
    private static ArenaObstacle[] BuildRuins() // RuinsCourt (level 10)
    {
        var list = new List<ArenaObstacle>();
        for (int i = 0; i < 4; i++)
        {
            float angle = 0.3926991f + i * MathF.PI / 4f;
            Pair(list, ArenaShape.Pillar, MathF.Cos(angle) * 17f, MathF.Sin(angle) * 17f, 1.1f);
        }
        // Wall arguments are half-extents: this wall is 0.9 wide in X and 6.5 in Z, each half.
        Pair(list, ArenaShape.Wall, -22f, 0, 0.9f, 6.5f);
        Pair(list, ArenaShape.Wall, -7f, -25f, 5.5f, 0.9f);
        Pair(list, ArenaShape.Pillar, -28f, 11f, 1f);
        Pair(list, ArenaShape.Pillar, -28, -11f, 1f);
        Pair(list, ArenaShape.Pillar, -14f, 30f, 1f);
        Pair(list, ArenaShape.Rock, -32f, 24f, Clearance);
        Pair(list, ArenaShape.Rock, -12f, -12f, 1.3f);
        return list.ToArray();
    }

    private static ArenaObstacle[] BuildForest()
    {
        var list = new List<ArenaObstacle>();
        // ForestRuins (level 11): 4 rocks + 6 tree clusters.
        Pair(list, ArenaShape.Rock, -13f, -10f, 1.7f);
        Pair(list, ArenaShape.Rock, -29f, 7f, 1.9f);
        Pair(list, ArenaShape.Rock, -40f, -22f, 2.2f);
        Pair(list, ArenaShape.Rock, -9f, 31f, 1.8f);
        // Cluster passes its level to Room, so tree placement is checked against the level-11
        // config: HalfSize 66, starts at ±50.
        Cluster(list, 11, 1, -30, -20, 7, 1.5f, 5.5f, 0.9f);
        Cluster(list, 11, 2, -21f, 24f, 7, 1.5f, 5.5f, 0.9f);
        Cluster(list, 11, 3, -8f, -30f, 6, 1.5f, 5f, 0.9f);
        Cluster(list, 11, 4, -44f, 20f, 6, 1.5f, 5f, 0.9f);
        Cluster(list, 11, 5, -20f, 5f, 6, 1.5f, 4.5f, 0.9f);
        Cluster(list, 11, 6, 3f, 22f, 5, 1.5f, 4.5f, 0.9f);
        return list.ToArray();
    }

    private static ArenaObstacle[] BuildVolcano()
    {
        var list = new List<ArenaObstacle>();
        // BlackVolcano (level 12): 3 lava pools + 5 rocks.
        Pair(list, ArenaShape.Lava, -18f, -21f, 5.5f);
        Pair(list, ArenaShape.Lava, -9f, 27f, 4.5f);
        Pair(list, ArenaShape.Lava, -35f, -13f, 3.5f);
        Pair(list, ArenaShape.Rock, -25f, 5f, 2f);
        Pair(list, ArenaShape.Rock, -15f, -6f, 1.8f);
        Pair(list, ArenaShape.Rock, -30f, 18f, 2.2f);
        Pair(list, ArenaShape.Rock, -14f, -40f, 2.4f);
        Pair(list, ArenaShape.Rock, -42f, -30f, 2f);
        return list.ToArray();
    }

    private static ArenaObstacle[] BuildCannons()
    {
        var list = new List<ArenaObstacle>();
        // ToxicGarden (level 13): 3 rocks + 2 pillars.
        Pair(list, ArenaShape.Rock, -22f, -8f, 1.8f);
        Pair(list, ArenaShape.Rock, -8f, 18f, Clearance);
        Pair(list, ArenaShape.Pillar, -40f, 24f, 1f);
        Pair(list, ArenaShape.Pillar, -12f, -44f, 1f);
        Pair(list, ArenaShape.Rock, -30f, -38f, 2.1f);
        return list.ToArray();
    }

    private static ArenaObstacle[] BuildTwins()
    {
        var list = new List<ArenaObstacle>();
        // SpaceDock (level 14): 1 rock + 2 pillars, зеркально парами.
        Pair(list, ArenaShape.Rock, -24f, -6f, Clearance);
        Pair(list, ArenaShape.Pillar, -44f, -22f, 1f);
        Pair(list, ArenaShape.Pillar, -58f, 10f, 1f);
        return list.ToArray();
    }

    /// <summary>
    /// Configs lists these fields in constructor order. HalfSize sets the field bounds and the path
    /// grid; StartDistance places both starts on the X axis.
    /// </summary>
    public sealed record Config(float HalfSize, float StartDistance, float StartRadius, float CenterRadius, float BaseHeight, float RollAmplitude, float CenterRise);
    public readonly record struct ArenaSpot(float X, float Z, int Points);

    /// <summary>Точки режима «Аннигиляция»: центральная на 10 очков и зеркальные пары для двух сторон.</summary>
    public static IReadOnlyList<ArenaSpot> AnnihilationSpots(int level)
    {
        // Thirteen spots: a center spot worth 10 and six mirrored pairs. Together they hold 10 +
        // 2·25 = 60 points, split evenly between the two halves.
        var spots = new List<ArenaSpot> { new(0f, 0f, 10) };
        void Mirrored(float x, float z, int points) { spots.Add(new(x, z, points)); spots.Add(new(-x, -z, points)); }
        Mirrored(16f, -24f, 6);
        Mirrored(16f, 24f, 6);
        Mirrored(0f, 30f, 5);
        Mirrored(28f, 0f, 4);
        Mirrored(34f, 14f, 2);
        Mirrored(34f, -14f, 2);
        return spots;
    }

    /// <summary>Три точки режима на время у старта стороны 0; для стороны 1 — отражённые.</summary>
    public static IReadOnlyList<(float X, float Z)> TimeAttackSpots(int level, int side)
    {
        var (cx, _) = StartPoint(level, 0);
        // For level 10, cx = −40, so side 0 gets (−28, −12), (−28, 12) and (−54, 0), and side 1
        // gets their reflections (28, 12), (28, −12) and (54, 0).
        var spots = new List<(float, float)> { (cx + 12, -12), (cx + 12, 12), (cx - 14, 0) };
        return side == 0 ? spots : spots.ConvertAll(s => (-s.Item1, -s.Item2));
    }

    // ── Проходимость по сетке клеток и поиск пути ──
    private static int CellCount(int level) => (int)(For(level).HalfSize * 2f / PathCell) + 1;

    /// <summary>
    /// Cell 0 lies on −HalfSize. With HalfSize 56 there are 57 cells, centered from −56 to 56 in
    /// steps of 2, and cell 28 sits on 0.
    /// </summary>
    private static float CellCenter(int level, int index) => -For(level).HalfSize + index * PathCell;

    /// <summary>Клетка проходима, если проходимы её центр и четыре точки на ±1 по диагоналям.</summary>
    private static bool[,] WalkGridOf(int level)
    {
        // The lock lets concurrent callers share the cache, and the grid is built only once per
        // level number. The cache key is the raw level, so out-of-range levels that clamp to the
        // same config still get their own entries.
        lock (WalkCache)
        {
            if (WalkCache.TryGetValue(level, out var cached)) return cached;
            int n = CellCount(level);
            var grid = new bool[n, n];
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    float x = CellCenter(level, i), z = CellCenter(level, j);
                    // A cell counts as free only if its center and four corners at ±1 are all
                    // walkable, which costs five IsWalkable calls per cell. Border cells always
                    // fail, because ±HalfSize is outside InsideBounds.
                    grid[i, j] = IsWalkable(level, x, z)
                        && IsWalkable(level, x - 1f, z - 1f) && IsWalkable(level, x + 1f, z - 1f)
                        && IsWalkable(level, x - 1f, z + 1f) && IsWalkable(level, x + 1f, z + 1f);
                }
            }
            WalkCache[level] = grid;
            return grid;
        }
    }

    private static (int I, int J) CellOf(int level, float x, float z)
    {
        int n = CellCount(level);
        float half = For(level).HalfSize;
        // Rounds to the nearest cell center and clamps, so points off the field map to border
        // cells. Level 10 start (−40, 0) maps to cell (8, 28).
        return (Math.Clamp((int)MathF.Round((x + half) / PathCell), 0, n - 1),
                Math.Clamp((int)MathF.Round((z + half) / PathCell), 0, n - 1));
    }

    /// <summary>Дейкстра по 8 соседям; диагональ только если свободны обе смежные клетки.</summary>
    private static float[,] Distances(int level, (int I, int J) start, out (int I, int J)[,] previous)
    {
        var grid = WalkGridOf(level);
        int n = CellCount(level);
        var dist = new float[n, n];
        previous = new (int I, int J)[n, n];
        for (int j = 0; j < n; j++)
        {
            for (int i = 0; i < n; i++)
            {
                dist[i, j] = float.MaxValue;
                previous[i, j] = (-1, -1);
            }
        }
        var queue = new PriorityQueue<(int I, int J), float>();
        // The start cell's own walkability is never checked; only its neighbours must be free.
        dist[start.I, start.J] = 0f;
        queue.Enqueue(start, 0f);
        while (queue.TryDequeue(out var cell, out float d))
        {
            // The queue cannot lower priorities, so a cell may be queued many times. Stale entries
            // with a larger distance are skipped here.
            if (d > dist[cell.I, cell.J]) continue;
            for (int dj = -1; dj <= 1; dj++)
            {
                for (int di = -1; di <= 1; di++)
                {
                    if (di == 0 && dj == 0) continue;
                    int ni = cell.I + di, nj = cell.J + dj;
                    if (ni < 0 || nj < 0 || ni >= n || nj >= n || !grid[ni, nj]) continue;
                    // A diagonal step also needs both side cells free, so paths never cut the
                    // corner of a blocked cell.
                    if (di != 0 && dj != 0 && (!grid[cell.I + di, cell.J] || !grid[cell.I, cell.J + dj])) continue;
                    // A straight step costs 2 units and a diagonal 2·√2 ≈ 2.83, so lengths come
                    // out in world units.
                    float nd = d + (di != 0 && dj != 0 ? 1.4142135f : 1f) * PathCell;
                    if (nd < dist[ni, nj])
                    {
                        dist[ni, nj] = nd;
                        previous[ni, nj] = cell;
                        queue.Enqueue((ni, nj), nd);
                    }
                }
            }
        }
        return dist;
    }

    /// <summary>
    /// A single center cell at n/2; for both odd counts used here (57 and 67) this cell's center is
    /// 0.
    /// </summary>
    private static (int I, int J)[] CenterCells(int level) =>
        new[] { (CellCount(level) / 2, CellCount(level) / 2) };

    /// <summary>Длина пути от старта стороны до центра; −1, если центр недостижим.</summary>
    public static float PathLengthToCenter(int level, int side)
    {
        var (sx, sz) = StartPoint(level, side);
        var dist = Distances(level, CellOf(level, sx, sz), out _);
        float best = float.MaxValue;
        foreach (var (i, j) in CenterCells(level))
            best = MathF.Min(best, dist[i, j]);
        // float.MaxValue marks unreached cells, and this maps it to −1.
        return best == float.MaxValue ? -1f : best;
    }

    public static bool Connected(int level, (float X, float Z) from, (float X, float Z) to)
    {
        var a = CellOf(level, from.X, from.Z);
        var b = CellOf(level, to.X, to.Z);
        // Each call runs a full Dijkstra from the first point; no distances are cached between
        // calls.
        return Distances(level, a, out _)[b.I, b.J] < float.MaxValue;
    }

    private static List<(float X, float Z)> PathToCenter(int level, int side)
    {
        var (sx, sz) = StartPoint(level, side);
        var dist = Distances(level, CellOf(level, sx, sz), out var previous);
        var target = CenterCells(level)[0];
        foreach (var c in CenterCells(level))
            if (dist[c.I, c.J] < dist[target.I, target.J]) target = c;
        var path = new List<(float X, float Z)>();
        var cell = target;
        // The walk back stops at the (−1, −1) that the start cell keeps. If the center was never
        // reached, its own predecessor is (−1, −1), so the list holds only the center cell.
        while (cell.I >= 0)
        {
            path.Add((CellCenter(level, cell.I), CellCenter(level, cell.J)));
            cell = previous[cell.I, cell.J];
        }
        path.Reverse();
        return path;
    }

    /// <summary>Маршрут от старта стороны 0 через центр к старту стороны 1 (без первой клетки).</summary>
    public static List<(float X, float Z)> Route(int level)
    {
        var first = PathToCenter(level, 0);
        var second = PathToCenter(level, 1);
        // The side-1 half is reversed so it runs from the center out to start 1. The center cell
        // then ends the first half and begins the second, so it appears twice.
        second.Reverse();
        var all = new List<(float X, float Z)>();
        all.AddRange(first);
        all.AddRange(second);
        var route = new List<(float X, float Z)>();
        // Skips the side-0 start cell and ends on the exact side-1 start point rather than its
        // cell center.
        for (int i = 1; i < all.Count; i++) route.Add(all[i]);
        route.Add(StartPoint(level, 1));
        return route;
    }

    private static readonly Config[] Configs = new[]
    {
        //  halfSize, startDist, startR, centerR, baseHeight, rollAmp, centerRise
        new Config(56f, 40f, 8f, 10f, 8f, 0.0f, 0.35f), // RuinsCourt
        new Config(66f, 50f, 8f, 10f, 6f, 1.8f, 0.0f), // ForestRuins
        new Config(60f, 44f, 8f, 10f, 10f, 2.4f, 1.8f), // BlackVolcano
        new Config(64f, 48f, 8f, 10f, 7f, 1.2f, 0.0f), // ToxicGarden
        new Config(70f, 42f, 8f, 10f, 9f, 0.8f, 0.0f), // SpaceDock
    };

    /// <summary>
    /// Runs after Configs is set, because BuildForest calls For through Cluster and Room. Moving
    /// this field above Configs would make that call fail during static initialization.
    /// </summary>
    private static readonly ArenaObstacle[][] Cache = new[] { BuildRuins(), BuildForest(), BuildVolcano(), BuildCannons(), BuildTwins() };

    private static readonly Dictionary<int, bool[,]> WalkCache = new();
    private static void Pair(List<ArenaObstacle> list, ArenaShape shape, float x, float z, float a, float b = 0f)
    {
        list.Add(new ArenaObstacle(shape, x, z, a, b));
        // Every obstacle gets a copy at (−x, −z), so each Build method lists only one side's half.
        list.Add(new ArenaObstacle(shape, -x, -z, a, b));
    }
    // Детерминированный хеш в [0, 1).
    private static float Hash01(int seed, int a, int b)
    {
        unchecked
        {
            int h = seed * 374761393 + a * 668265263 + b * 1442695041;
            // Mixes the seed and both indices with integer overflow allowed. The low 24 bits are
            // divided by 2^24, giving a value in [0, 1).
            h = (h ^ (h >> 13)) * 1274126177; h ^= h >> 16; return (h & 0xFFFFFF) / (float)0x1000000;
        }
    }
    // Свободно ли место для дерева: в пределах поля, вдали от стартов, центра, прохода и других препятствий.
    private static bool Room(int level, List<ArenaObstacle> list, float x, float z, float spacing)
    {
        var cfg = For(level);
        float half = cfg.HalfSize - 5f;
        if (MathF.Abs(x) > half || MathF.Abs(z) > half) return false;
        foreach (int side in new[] { 0, 1 })
        {
            var (sx, sz) = StartPoint(level, side);
            if (Dist(x, z, sx, sz) < cfg.StartRadius + 4f) return false;
        }
        if (Dist(x, z, 0, 0) < cfg.CenterRadius + 5f) return false;
        // Keeps trees out of an 8-wide strip along X = 0 near both Z edges, the same band where
        // the return portal and its mirror sit.
        if (MathF.Abs(x) < 8f && MathF.Abs(z) > cfg.HalfSize - IslandRadius) return false;
        // The distance to the mirror point is twice the distance from the center, so this rejects
        // trees whose mirrored twin would overlap them.
        if (Dist(x, z, -x, -z) < spacing) return false;
        foreach (var o in list)
            if (Dist(x, z, o.X, o.Z) < spacing + o.A + o.B) return false;
        return true;
    }
    // Кучка деревьев вокруг точки, зеркально парами.
    private static void Cluster(List<ArenaObstacle> list, int level, int seed, float cx, float cz, int count, float radiusMin, float radiusMax, float treeRadius)
    {
        for (int i = 0; i < count; i++)
        {
            // Angle and radius come from Hash01 with the same seed and index, so every run
            // produces the same cluster.
            float angle = Hash01(seed, i, 1) * MathF.PI * 2f;
            float radius = radiusMin + Hash01(seed, i, 2) * (radiusMax - radiusMin);
            float x = cx + MathF.Cos(angle) * radius, z = cz + MathF.Sin(angle) * radius;
            // A rejected candidate is dropped, not retried, so a cluster may end up with fewer
            // trees than count. Each accepted tree adds two obstacles.
            if (!Room(level, list, x, z, 3f)) continue;
            Pair(list, ArenaShape.Tree, x, z, treeRadius);
        }
    }
}
