/*
 * Sends bestiary teleport and prestige claim requests to the server, and turns monster, task, tier
 * and map ids and server result codes into translated display text. Lookups fall back to the raw
 * id or a placeholder when no entry exists. ErrorText splits a "kind:arg" code, formats the known
 * kinds with their argument, and maps other bestiary_ and ptask_ kinds onto translation keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public static class BestiaryClient
{
    /// <summary>
    /// Teleport and Claim only send while online; offline they do nothing.
    /// </summary>
    public static void Teleport(string monsterId)
    {
        if (Online.Active) Online.Send(new BestiaryTeleportMsg { Monster = monsterId });
    }

    public static void Claim(string taskId)
    {
        if (Online.Active) Online.Send(new PrestigeClaimMsg { Task = taskId });
    }

    public static string MonsterName(MonsterInfo info)
    {
        return info == null ? "?" : TKeys.Tr(info.NameKey);
    }

    public static string TaskName(PrestigeTaskDto task)
    {
        // A translation equal to its own key counts as missing, so the order is translated name,
        // then NameDe, then the raw Id.
        if (!String.IsNullOrEmpty(task.NameKey))
        {
            string key = TKeys.Tr(task.NameKey);
            if (key != task.NameKey) return key;
        }
        if (!String.IsNullOrEmpty(task.NameDe)) return task.NameDe;
        return task.Id;
    }

    public static string TierName(string tierId)
    {
        // The tier match ignores case; an unknown tier id is returned as it stands.
        TierDto tier = BestiaryRules.Tiers.FirstOrDefault(t =>
            String.Equals(t.Id, tierId, StringComparison.OrdinalIgnoreCase));
        return tier == null ? tierId : TKeys.Tr(tier.NameKey);
    }

    public static Color TierColor(string tierId)
    {
        // A null or unknown tier gets a neutral grey.
        switch ((tierId ?? "").ToLowerInvariant())
        {
            case "copper": return new Color("c47a45");
            case "silver": return new Color("c9d6ea");
            case "gold": return new Color("f0c040");
            case "platinum": return new Color("8fe3f2");
            default: return new Color(0.45f, 0.45f, 0.45f);
        }
    }

    public static List<int> MapsOf(string monsterId)
    {
        List<int> maps = new List<int>();
        // Levels 1 through MaxLevel are checked and each is added at most once, so the list is
        // ascending and empty when no zone holds the monster.
        for (int level = 1; level <= MapShape.MaxLevel; level++)
        {
            if (MonsterData.ZonesFor(level).Any(z => z.Monster.Id == monsterId)) maps.Add(level);
        }
        return maps;
    }

    public static string MapName(int level)
    {
        return TKeys.Tr(MapNames.Key(level, GameSession.Kingdom));
    }

    public static string ErrorText(string code)
    {
        if (code == null) return null;
        // The code splits at the first colon: "bestiary_card_ok:m1" gives kind "bestiary_card_ok"
        // and arg "m1", and a code without a colon gives an empty arg.
        int colon = code.IndexOf(':');
        string kind = colon >= 0 ? code.Substring(0, colon) : code;
        string arg = colon >= 0 ? code.Substring(colon + 1) : "";

        if (kind == "bestiary_card_ok")
        {
            return String.Format(TKeys.Tr("BESTIARY_MSG_CARD_OK"),
                MonsterName(MonsterData.Get(arg)), BestiaryRules.Settings.CardPoints);
        }
        if (kind == "bestiary_card_got")
        {
            return String.Format(TKeys.Tr("BESTIARY_MSG_CARD_GOT"), MonsterName(MonsterData.Get(arg)));
        }
        if (kind == "ptask_claim_ok")
        {
            PrestigeTaskDto task = PrestigeRules.Get(arg);
            return String.Format(TKeys.Tr("PTASK_MSG_OK"), task == null ? arg : TaskName(task));
        }
        if (kind == "bestiary_teleport_ok") return TKeys.Tr("BESTIARY_MSG_TELEPORT_OK");
        if (kind == "bestiary_no_monster") return TKeys.Tr("BESTIARY_MSG_NO_MONSTER");
        // Other prefixed kinds become keys such as "ptask_x" to "PTASK_MSG_X"; null is returned
        // when no translation exists.
        if (kind.StartsWith("bestiary_", StringComparison.Ordinal) ||
            kind.StartsWith("ptask_", StringComparison.Ordinal))
        {
            string key = (kind.StartsWith("ptask_", StringComparison.Ordinal)
                ? "PTASK_MSG_" + kind.Substring("ptask_".Length)
                : "BESTIARY_MSG_" + kind.Substring("bestiary_".Length)).ToUpperInvariant();
            string tr = TKeys.Tr(key);
            return tr == key ? null : tr;
        }
        // Codes from other systems yield null.
        return null;
    }
}
