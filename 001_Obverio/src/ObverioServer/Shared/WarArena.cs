using System;
using System.Collections.Generic;

namespace ObverioServer.Shared;

/// <summary>
/// One object on the war map: a cannon, a tower, the shield or a flag. Ids start at
/// <see cref="WarArenaConfig.ObjectiveIdBase"/>.
/// </summary>
public sealed class WarObjective
{
    /// <summary>
    /// Set once from the arena counter, so ids in one arena never repeat.
    /// </summary>
    public int Id { get; init; }

    public WarObjectiveType Type { get; set; }

    /// <summary>Side that owns the object: -1 — neutral.</summary>
    public int Owner { get; set; } = -1;

    /// <summary>Which side has to destroy the object, -1 — everyone.</summary>
    public int Attackers { get; set; } = -1;

    public float X { get; set; }
    public float Z { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }

    /// <summary>What the destruction of this object is worth.</summary>
    public int Points { get; set; }

    /// <summary>The object is still standing.</summary>
    public bool Active { get; set; } = true;

    /// <summary>When, Unix-sec, the destroyed object comes back. 0 — not planned.</summary>
    public long RespawnAt { get; set; }

    /// <summary>The player carrying the flag. An empty string — nobody carries it.</summary>
    public string Carrier { get; set; } = "";

    /// <summary>Home coordinates — where the flag returns to.</summary>
    public float HomeX { get; set; }
    public float HomeZ { get; set; }

    /// <summary>The flag is at its home point.</summary>
    public bool AtHome { get; set; } = true;

    /// <summary>Unix-sec, when a dropped flag returns home. 0 — not planned.</summary>
    public long ReturnAt { get; set; }

    public WarObjectiveView ToView() => new()
    {
        Id = Id, Type = Type, Side = Owner, X = X, Z = Z,
        Hp = Hp, MaxHp = MaxHp, Points = Points, Active = Active,
        Carried = Carrier.Length > 0,
    };
}

/// <summary>
/// The contents of the war arena of one war: objectives, deaths, spectators and rounds.
/// </summary>
public sealed class WarArena
{
    public List<WarObjective> Objectives { get; } = [];

    /// <summary>Deaths per player in the current round.</summary>
    public Dictionary<string, int> Deaths { get; } = [];

    /// <summary>The current round (number from 1).</summary>
    public int Round { get; set; } = 1;

    /// <summary>How many rounds the war has.</summary>
    public int Rounds { get; set; } = 1;

    /// <summary>Players who only watch the war.</summary>
    public HashSet<string> Spectators { get; } = [];

    /// <summary>How many players were spawned on each side.</summary>
    public int[] SpawnCount { get; } = [0, 0];

    /// <summary>Players on their way into the arena.</summary>
    public HashSet<string> Arriving { get; } = [];

    /// <summary>The next object number, counted from <see cref="WarArenaConfig.ObjectiveIdBase"/>.</summary>
    private int _nextId = WarArenaConfig.ObjectiveIdBase;

    /// <summary>
    /// The room channel is this war's own room of the war map (<see cref="GuildWarMaps.RoomChannel"/>).
    /// </summary>
    public WarArena(WarKind kind, long warId)
    {
        Kind = kind;
        Level = GuildWarMaps.LevelOf(kind);
        RoomChannel = GuildWarMaps.RoomChannel(warId);
        // The seed is derived from the war id, so the same war replays the same random sequence;
        // unchecked lets the product wrap instead of throwing.
        Rng = new Random(unchecked((int)(warId * 7919 + 17)));
    }

    public WarKind Kind { get; }
    public int Level { get; }
    public int RoomChannel { get; }

    /// <summary>All the randomness of the war, seeded from the war id.</summary>
    public Random Rng { get; }

    /// <summary>Which side attacks.</summary>
    public int AttackerSide { get; set; }

    /// <summary>When, Unix-sec, the current round ends. 0 — not started.</summary>
    public long RoundEndsAt { get; set; }

    /// <summary>The state has changed — push it to the participants.</summary>
    public bool Dirty { get; set; }

    /// <summary>When the state was last pushed.</summary>
    public long LastPush { get; set; }

    public WarObjective Add(WarObjectiveType type, int owner, int attackers, float x, float z, int points = 0)
    {
        // Hp and MaxHp start equal; a flag starts with 0.
        var hp = WarArenaConfig.HpFor(type);
        // The home point is the spawn point, so a flag returns to where it was placed.
        var o = new WarObjective
        {
            Id = _nextId++, Type = type, Owner = owner, Attackers = attackers,
            X = x, Z = z, HomeX = x, HomeZ = z, Hp = hp, MaxHp = hp, Points = points,
        };
        Objectives.Add(o);
        return o;
    }

    /// <summary>
    /// Linear search; null when the id is not in this arena.
    /// </summary>
    public WarObjective? Find(int id) => Objectives.Find(o => o.Id == id);

    /// <summary>Whether the id belongs to a war objective rather than a monster.</summary>
    public static bool IsObjectiveId(int id) => id >= WarArenaConfig.ObjectiveIdBase;
}
