using System;
using System.Collections.Generic;

/// <summary>
/// Static layout of the two spider dungeon levels below the spider den: square rooms on a 3 by 3
/// grid round the map centre, straight corridors between neighbouring rooms and a flat floor.
/// Portal 0 sits in the first room, portal 1 in the last; the rooms are listed in walking order.
/// </summary>
public static class SpiderDungeonSite
{
    private const int UpperLevel = 20;
    private const int LowerLevel = 21;

    /// <summary>The floor height everywhere; the client lays its floor quads at the same height.</summary>
    private const float FloorY = 4f;

    /// <summary>Distance between neighbouring room centres.</summary>
    private const float Spacing = 40f;

    /// <summary>How far beyond its room centre a portal stands, away from the map centre.</summary>
    private const float PortalOffset = 4f;

    /// <summary>Where a portal leads: the target level and the portal index arrived at there.</summary>
    public readonly record struct PortalLink(int TargetLevel, int TargetPortal);

    private static DungeonRoom Room(int col, int row, float half, bool boss = false) =>
        new(col, row, (col - 1) * Spacing, (row - 1) * Spacing, half, boss);

    /// <summary>The first level: a snake through all nine rooms with two shortcuts through the middle.</summary>
    private static readonly SpiderDungeonLayout Upper = new(
        new[]
        {
            Room(0, 0, 12f), Room(1, 0, 10f), Room(2, 0, 10f),
            Room(2, 1, 10f), Room(1, 1, 14f), Room(0, 1, 10f),
            Room(0, 2, 10f), Room(1, 2, 10f), Room(2, 2, 12f),
        },
        new[] { (0, 1), (1, 2), (2, 3), (3, 4), (4, 5), (5, 6), (6, 7), (7, 8), (1, 4), (4, 7) });

    /// <summary>The second level: the same grid walked the other way round, ending in the boss room.</summary>
    private static readonly SpiderDungeonLayout Lower = new(
        new[]
        {
            Room(0, 0, 12f), Room(0, 1, 10f), Room(0, 2, 10f),
            Room(1, 2, 10f), Room(1, 1, 14f), Room(1, 0, 10f),
            Room(2, 0, 10f), Room(2, 1, 10f), Room(2, 2, 16f, boss: true),
        },
        new[] { (0, 1), (1, 2), (2, 3), (3, 4), (4, 5), (5, 6), (6, 7), (7, 8), (1, 4) });

    public static bool Is(int level) => level is UpperLevel or LowerLevel;

    public static SpiderDungeonLayout For(int level) => level == LowerLevel ? Lower : Upper;

    public static float Height(float x, float z) => FloorY;

    public static bool IsWalkable(int level, float x, float z) => For(level).IsWalkable(x, z);

    /// <summary>The square round the layout: its centre and half side.</summary>
    public static (float X, float Z, float Half) Frame(int level)
    {
        var layout = For(level);
        return ((layout.MinX + layout.MaxX) * 0.5f, (layout.MinZ + layout.MaxZ) * 0.5f,
            MathF.Max(layout.MaxX - layout.MinX, layout.MaxZ - layout.MinZ) * 0.5f);
    }

    /// <summary>
    /// Portal 0 in the first room and portal 1 in the last, each a little beyond the room centre
    /// away from the map centre, so the arrival point (a step towards the centre) is in the room.
    /// </summary>
    public static IReadOnlyList<AdventurePortalSpot> Portals(int level)
    {
        var rooms = For(level).Rooms;
        return new[] { PortalIn(rooms[0]), PortalIn(rooms[rooms.Count - 1]) };
    }

    private static AdventurePortalSpot PortalIn(DungeonRoom room)
    {
        // The first and last rooms are corner rooms, never at the centre, so length is not zero.
        float length = MathF.Sqrt(room.X * room.X + room.Z * room.Z);
        return new AdventurePortalSpot(room.X + room.X / length * PortalOffset, room.Z + room.Z / length * PortalOffset);
    }

    /// <summary>
    /// The first level's entry leads back to the den's second portal and its exit down to the second
    /// level; the second level's entry leads back up and its exit, past the boss, home to town.
    /// </summary>
    public static PortalLink LinkOf(int level, int portal) => level == LowerLevel
        ? portal == 0 ? new PortalLink(UpperLevel, 1) : new PortalLink(1, -1)
        : portal == 0 ? new PortalLink(SpiderDenSite.Level, 1) : new PortalLink(LowerLevel, 0);

    /// <summary>Every room but the entry room, where voyagers arrive, holds monsters; boss rooms hold the boss.</summary>
    public static IReadOnlyList<AdventureSpot> SpawnSpots(int level)
    {
        var rooms = For(level).Rooms;
        var spots = new List<AdventureSpot>();
        for (var i = 1; i < rooms.Count; i++)
            spots.Add(new AdventureSpot(rooms[i].X, rooms[i].Z, rooms[i].Half * 0.7f, rooms[i].Boss ? "boss" : "room"));
        return spots;
    }

    /// <summary>From the entry through every room in walking order to the exit.</summary>
    public static List<(float X, float Z)> RouteWaypoints(int level)
    {
        var points = new List<(float X, float Z)> { AdventureMaps.Arrival(level, 0) };
        foreach (var room in For(level).Rooms)
            points.Add((room.X, room.Z));
        points.Add(AdventureMaps.Arrival(level, 1));
        return points;
    }
}

/// <summary>
/// One dungeon level's geometry, built from its rooms and the pairs of neighbouring rooms joined by
/// corridors: the corridors, the wall faces round the whole outline, the pillars and the bounds.
/// </summary>
public sealed class SpiderDungeonLayout
{
    /// <summary>Half the width of a corridor.</summary>
    private const float CorridorHalf = 3f;

    /// <summary>Radius of a pillar shaft.</summary>
    private const float PillarRadius = 1f;

    /// <summary>Pillars stand at this share of the half side from the room centre, on both axes.</summary>
    private const float PillarInset = 0.6f;

    public SpiderDungeonLayout(DungeonRoom[] rooms, (int From, int To)[] links)
    {
        Rooms = rooms;
        var corridors = new List<DungeonCorridor>();
        foreach (var (from, to) in links)
        {
            var a = rooms[from];
            var b = rooms[to];
            // Links join grid neighbours only: the corridor runs straight from one room's wall to
            // the other's, CorridorHalf either side of the line between their centres.
            if (a.Row == b.Row)
            {
                var (left, right) = a.X < b.X ? (a, b) : (b, a);
                corridors.Add(new DungeonCorridor(from, to, left.X + left.Half, a.Z - CorridorHalf, right.X - right.Half, a.Z + CorridorHalf));
            }
            else
            {
                var (near, far) = a.Z < b.Z ? (a, b) : (b, a);
                corridors.Add(new DungeonCorridor(from, to, a.X - CorridorHalf, near.Z + near.Half, a.X + CorridorHalf, far.Z - far.Half));
            }
        }
        Corridors = corridors;

        var faces = new List<DungeonWallFace>();
        var pillars = new List<DungeonPillar>();
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        for (var i = 0; i < rooms.Length; i++)
        {
            var room = rooms[i];
            foreach (var (dc, dr) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                // The wall on this side, cut open where a corridor leaves towards the neighbour.
                float? gapFrom = null, gapTo = null;
                foreach (var c in corridors)
                {
                    if (c.FromRoom != i && c.ToRoom != i) continue;
                    var other = rooms[c.FromRoom == i ? c.ToRoom : c.FromRoom];
                    if (other.Col - room.Col != dc || other.Row - room.Row != dr) continue;
                    gapFrom = dc != 0 ? c.MinZ : c.MinX;
                    gapTo = dc != 0 ? c.MaxZ : c.MaxX;
                }
                var start = (dc != 0 ? room.Z : room.X) - room.Half;
                var end = (dc != 0 ? room.Z : room.X) + room.Half;
                var line = dc != 0 ? room.X + dc * room.Half : room.Z + dr * room.Half;
                if (gapFrom is float g0 && gapTo is float g1)
                {
                    AddFace(faces, dc != 0, line, start, g0, -dc, -dr, room.Boss);
                    AddFace(faces, dc != 0, line, g1, end, -dc, -dr, room.Boss);
                }
                else
                    AddFace(faces, dc != 0, line, start, end, -dc, -dr, room.Boss);
            }

            foreach (var (sx, sz) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
                pillars.Add(new DungeonPillar(room.X + sx * room.Half * PillarInset, room.Z + sz * room.Half * PillarInset, room.Boss));

            minX = MathF.Min(minX, room.X - room.Half);
            minZ = MathF.Min(minZ, room.Z - room.Half);
            maxX = MathF.Max(maxX, room.X + room.Half);
            maxZ = MathF.Max(maxZ, room.Z + room.Half);
        }

        // A corridor's two long sides, facing into it.
        foreach (var c in corridors)
        {
            if (rooms[c.FromRoom].Row == rooms[c.ToRoom].Row)
            {
                AddFace(faces, false, c.MinZ, c.MinX, c.MaxX, 0, 1, false);
                AddFace(faces, false, c.MaxZ, c.MinX, c.MaxX, 0, -1, false);
            }
            else
            {
                AddFace(faces, true, c.MinX, c.MinZ, c.MaxZ, 1, 0, false);
                AddFace(faces, true, c.MaxX, c.MinZ, c.MaxZ, -1, 0, false);
            }
        }

        WallFaces = faces;
        Pillars = pillars;
        MinX = minX;
        MinZ = minZ;
        MaxX = maxX;
        MaxZ = maxZ;
    }

    /// <summary>
    /// A face on the line x = line (alongZ) or z = line, from start to end along it, with its normal
    /// pointing into the walkable side.
    /// </summary>
    private static void AddFace(List<DungeonWallFace> faces, bool alongZ, float line, float start, float end, int normalX, int normalZ, bool boss)
    {
        if (end <= start) return;
        faces.Add(alongZ
            ? new DungeonWallFace(line, start, line, end, normalX, normalZ, boss)
            : new DungeonWallFace(start, line, end, line, normalX, normalZ, boss));
    }

    public IReadOnlyList<DungeonRoom> Rooms { get; }
    public IReadOnlyList<DungeonCorridor> Corridors { get; }
    public IReadOnlyList<DungeonWallFace> WallFaces { get; }
    public IReadOnlyList<DungeonPillar> Pillars { get; }
    public float MinX { get; }
    public float MinZ { get; }
    public float MaxX { get; }
    public float MaxZ { get; }

    /// <summary>The index of the room containing the point, or -1 outside every room.</summary>
    public int RoomAt(float x, float z)
    {
        for (var i = 0; i < Rooms.Count; i++)
        {
            var room = Rooms[i];
            if (MathF.Abs(x - room.X) <= room.Half && MathF.Abs(z - room.Z) <= room.Half)
                return i;
        }
        return -1;
    }

    /// <summary>On the floor of a room or corridor and off every pillar shaft.</summary>
    public bool IsWalkable(float x, float z)
    {
        foreach (var pillar in Pillars)
        {
            var dx = x - pillar.X;
            var dz = z - pillar.Z;
            if (dx * dx + dz * dz < PillarRadius * PillarRadius) return false;
        }
        if (RoomAt(x, z) >= 0) return true;
        foreach (var c in Corridors)
        {
            if (x >= c.MinX && x <= c.MaxX && z >= c.MinZ && z <= c.MaxZ)
                return true;
        }
        return false;
    }
}

/// <summary>
/// One straight piece of dungeon wall from (X0, Z0) to (X1, Z1); the normal points away from the
/// wall into the room or corridor, and Boss marks a boss room's wall.
/// </summary>
public readonly record struct DungeonWallFace(float X0, float Z0, float X1, float Z1, float NormalX, float NormalZ, bool Boss);

/// <summary>A pillar standing in a room; Boss when that room is a boss room.</summary>
public readonly record struct DungeonPillar(float X, float Z, bool Boss);
