/*
 * Loads every monster definition and spawn zone once, in the static constructor, from
 * monsters.json. Monsters are indexed by id first, then each zone is resolved against that index
 * and kept only if its monster exists and is released and, when it names a team, every member is
 * known and released and there are one to four of them. Rejected zones produce a warning and are
 * dropped, so Zones holds only accepted zones in file order. All later lookups read this shared
 * state, which nothing changes after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obverio.Shared.Monster;

/// <summary>
/// Datengetriebene Monsterdefinitionen und Spawngebiete aus
/// <c>Obverio.Shared/Data/monsters.json</c>.
/// </summary>
public static class MonsterData
{
    private static readonly Dictionary<string, MonsterInfo> Monsters = new();

    static MonsterData()
    {
        var monsterFile = DataFiles.Read<MonstersFile>("monsters.json");
        foreach (var record in monsterFile.Monsters)
        {
            // A repeated id overwrites the earlier record, so the last definition in the file
            // wins.
            Monsters[record.Id] = DataConvert.ToInfo(record);
        }

        var zoneList = new List<SpawnZone>();
        foreach (var record in monsterFile.Zones)
        {
            // Zones are resolved only after every monster is indexed, so a zone may name a monster
            // listed anywhere in the file.
            if (Monsters.TryGetValue(record.Monster, out var monster))
            {
                if (!monster.Released)
                {
                    GameLog.Warning($"Gebiet mit nicht fertigem Monster übersprungen: {record.Monster}");
                    continue;
                }
                // Stays null when the record has no team, and SpawnZone then treats the zone as a
                // plain pack of its own monster.
                MonsterInfo[]? team = null;
                // Members are split on commas with blanks trimmed and empty entries dropped: "a,
                // ,b" gives two members, while "a,x" with x unknown maps x to null and drops the
                // whole zone.
                if (!string.IsNullOrWhiteSpace(record.Team))
                {
                    // Rotte: Mitgliederliste — unfertige oder unbekannte Mitglieder
                    // lassen das ganze Gebiet ausfallen.
                    var members = record.Team.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(id => Monsters.TryGetValue(id, out var m) && m.Released ? m : null)
                        .ToArray();
                    // Viererrotte: mehr Mitglieder gehen nicht in eine Gruppe
                    if (members.Length == 0 || members.Length > 4 || members.Any(m => m is null))
                    {
                        GameLog.Warning($"Team mit unbekanntem oder nicht fertigem Monster oder mehr als 4 Mitgliedern übersprungen: {record.Team}");
                        continue;
                    }
                    // The check above has already ruled out null members.
                    team = members!;
                }
                zoneList.Add(new SpawnZone(
                    monster,
                    record.BaseName,
                    record.Count,
                    record.WanderRadius,
                    record.MinDistance,
                    record.MaxDistance,
                    record.PackMin,
                    record.PackMax,
                    record.Level,
                    record.CenterX,
                    record.CenterZ,
                    record.AreaMinX,
                    record.AreaMaxX,
                    record.AreaMinZ,
                    record.AreaMaxZ,
                    team,
                    record.RoamAnywhere));
            }
            else
            {
                GameLog.Warning($"Gebiet verweist auf unbekanntes Monster: {record.Monster}");
            }
        }
        // Zones is assigned only here; its property has no setter.
        Zones = zoneList.ToArray();
    }

    /// <summary>Alle Monsterdefinitionen aus <c>monsters.json</c>.</summary>
    public static System.Collections.Generic.IEnumerable<MonsterInfo> All => Monsters.Values;

    /// <summary>Alle geografischen Wanderzonen aus <c>monsters.json</c>.</summary>
    public static SpawnZone[] Zones { get; }

    /// <summary>Die Zonen einer Stufe: ihre eigenen plus die offenen Welt-Zonen
    /// (<see cref="SpawnZone.Level"/> 0) — auf den Sonderkarten gibt es keine
    /// Welt-Zonen, dort zählen allein ihre eigenen Zonen.</summary>
    public static IEnumerable<SpawnZone> ZonesFor(int level)
        => Array.FindAll(Zones, zone => zone.Level == level
            || zone.Level == 0
                && !TowerSite.IsTower(level) && !TempleIsleSite.Is(level) && !DesertSite.Is(level)
                && !SummitAbyssSite.Is(level) && !GuildArenaSite.Is(level) && !AdventureMaps.Is(level)
                && !GuildLandSite.Is(level) && !BlackKingdomSite.Is(level));

    /// <summary>
    /// A null id returns null directly, since Dictionary.TryGetValue throws on a null key.
    /// </summary>
    public static MonsterInfo? Get(string? id)
        => id is not null && Monsters.TryGetValue(id, out var monster) ? monster : null;

    /// <summary>Monster mit dieser Nummer (gleiche Nummer = gleiche Figur); 0 = <c>null</c>.</summary>
    public static MonsterInfo? ByNo(int no)
        => no <= 0 ? null : Monsters.Values.FirstOrDefault(m => m.No == no);
}
