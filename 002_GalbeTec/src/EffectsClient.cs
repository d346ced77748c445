using System;
using System.Linq;
using Obverio.Shared;
using Godot;

/// Timed effects that come off the server: buffs and statuses. The server
/// decides who is buffed and who is stunned; the client only shows it.
public static class EffectsClient
{
    public static bool Stunned { get; private set; }
    public static float SlowFactor { get; private set; } = 1f;

    /// The mover never sees the BUFF; it sees the OUTCOME: the summed move
    /// speed bonus of all active buffs.
    public static float BuffMoveFactor { get; private set; } = 1f;

    /// Status bonuses get a prefix, so they never collide with the buff ids.
    const string StatusPrefix = "status:";

    /// The four buff skills — every id that must not outlive a reset or a
    /// fresh buff state.
    static readonly string[] BuffIds = { "buff_attack", "buff_speed", "buff_aura", "buff_defense" };

    public static void Reset()
    {
        // Clears the local outcomes along with the bonus entries, so nothing stays stunned or
        // slowed after a reset.
        Stunned = false;
        SlowFactor = 1f;
        BuffMoveFactor = 1f;
        // Touches only buff and status entries; other bonuses in the shared list survive.
        GameSession.Bonuses.RemoveWhere(bonus =>
            BuffIds.Contains(bonus.Id) || bonus.Id.StartsWith(StatusPrefix));
    }

    /// <summary>
    /// Any kind other than the first three maps to the defense buff.
    /// </summary>
    static string IdOf(string kind) => kind switch
    {
        "Attack" => "buff_attack",
        "Speed" => "buff_speed",
        "Aura" => "buff_aura",
        _ => "buff_defense",
    };

    public static void OnBuffState(BuffStateMsg message)
    {
        var bonuses = GameSession.Bonuses;
        // Percent bonuses are summed and floored at 0.1: bonuses of 20 and -10 give 1.1; a total
        // of -95 would give 0.05 and is raised to 0.1. Unknown skills add nothing.
        BuffMoveFactor = Math.Max(0.1f, 1f + message.Buffs.Sum(buff =>
        {
            var info = SkillDatabase.Get(buff.Skill);
            return info == null ? 0f : info.BuffValuesAt(GameSession.Skills.Level(info.Id)).MoveSpeedPercent;
        }) / 100f);

        // The message is a full snapshot: any buff entry missing from it is removed next.
        var wanted = message.Buffs.Select(buff => IdOf(buff.Kind)).ToHashSet();
        // A buff the server has dropped:
        bonuses.RemoveWhere(bonus => BuffIds.Contains(bonus.Id) && !wanted.Contains(bonus.Id));

        foreach (var buff in message.Buffs)
        {
            var id = IdOf(buff.Kind);
            var existing = bonuses.Find(id);
            // A snapshot repeats unchanged buffs: only touch the countdown.
            if (existing != null && Math.Abs(existing.Value - buff.Amount) < 0.0001f)
            {
                existing.Remaining = buff.Seconds;
                continue;
            }

            var info = SkillDatabase.Get(buff.Skill);
            // An unknown skill adds no entry, but an existing entry with a changed amount also
            // stays as it was.
            if (info == null) continue;
            bonuses.Add(new BonusEffect(id, info.NameKey, info.IconPath,
                GameBootstrap.ToGodot(info.Color), buff.Seconds, buff.Amount));
        }
    }

    public static void OnStatusState(StatusStateMsg message)
    {
        // Any single Stun or Slow entry is enough; several of one kind count once.
        Stunned = message.Statuses.Any(status => status.Status == "Stun");
        SlowFactor = message.Statuses.Any(status => status.Status == "Slow")
            ? PvpConfig.SlowFactor : 1f;

        var bonuses = GameSession.Bonuses;
        var wanted = message.Statuses.Select(status => StatusPrefix + status.Status).ToHashSet();
        // Same snapshot rule as buffs: statuses absent from the message lose their entry.
        bonuses.RemoveWhere(bonus => bonus.Id.StartsWith(StatusPrefix) && !wanted.Contains(bonus.Id));

        foreach (var status in message.Statuses)
        {
            var id = StatusPrefix + status.Status;
            var existing = bonuses.Find(id);
            // A known status only restarts its countdown; its look never changes.
            if (existing != null) { existing.Remaining = status.Seconds; continue; }

            // Any unlisted status falls back to the bleed name and colour.
            var (nameKey, color) = status.Status switch
            {
                "Stun" => ("STATUS_STUN", new Color("ffd24a")),
                "Slow" => ("STATUS_SLOW", new Color("6fb0ff")),
                "Poison" => ("STATUS_POISON", new Color("7be06f")),
                _ => ("STATUS_BLEED", new Color("e0504a")),
            };
            bonuses.Add(new BonusEffect(id, nameKey, "res://assets/icons/skill_burst.svg", color,
                status.Seconds, 0f));
        }
    }

    /// Referee codes of buffs and statuses to a visible text; null for any other.
    public static string ErrorText(string code) => code switch
    {
        "buff_active" => TKeys.Tr("BUFF_ACTIVE"),
        "stunned" => TKeys.Tr("STATUS_STUNNED"),
        _ => null,
    };
}
