/*
 * Client side of party leadership: formats leadership codes, durations and role effects, and
 * applies leadership results. Online, role assignment goes to the server, and LeadReadMsg and
 * LeadBonusMsg results update the session. Offline, AssignRole and UseOffline call LeadershipRules
 * directly, and RefreshOffline recomputes the player's party bonus from the current roles. When
 * offline, a debug setting can set the leadership rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared;
using Godot;

namespace Obverio.Client;
public static class LeadershipActions
{
    public static string Text(string code, int number = 0, string label = "")
    {
        // Returns null for anything that is not a "lead_" code. "lead_advanced" fills the rank
        // label into the localized text and "lead_progress" fills the number; other codes use the
        // text as is.
        if (code == null || !code.StartsWith("lead_"))
            return null;
        string localized = TKeys.Tr(TKeys.LeadCode(code));
        return code == "lead_advanced" ? string.Format(localized, label)
            : code == "lead_progress" ? string.Format(localized, number) : localized;
    }

    public static string Duration(long seconds)
    {
        // Negative input counts as zero, and leftover seconds round up to whole minutes, so 3661
        // gives "1 h 2 min" and 30 gives "1 min".
        seconds = Math.Max(0, seconds);
        long hours = seconds / 3600;
        long minutes = (seconds % 3600 + 59) / 60;
        return hours <= 0 ? $"{minutes} min" : $"{hours} h {minutes} min";
    }

    public static string EffectText(string roleId, int rank)
    {
        var role = Leadership.Role(roleId);
        // Empty for an unknown role; the value is shown with up to two decimals, so 2.5 prints as
        // 2.5 and 3 as 3.
        float value = Leadership.Value(roleId, rank);
        return role == null ? ""
            : string.Format(TKeys.Tr(TKeys.LeadEffect(role.Stat)), value.ToString("0.##"));
    }

    public static void AssignRole(string memberId, string roleId)
    {
        var party = GameSession.Party;
        if (!party.IsLeader)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("PARTY_LEADER_ONLY"));
            return;
        }
        // Online, a member id that does not parse as an integer sends nothing and shows no
        // message.
        if (Online.Active)
        {
            if (int.TryParse(memberId, out int id))
                Online.Send(new LeadRoleMsg { MemberId = id, Role = roleId ?? "" });
            return;
        }
        // Offline, the local player acts as "self", and a member not found in the party counts as
        // having no branch.
        var member = party.Members.FirstOrDefault(m => m.Id == memberId);
        var result = LeadershipRules.Assign(party.Roles, GameSession.Leadership.Rank, "self", memberId, roleId,
            member?.HasBranch ?? false);
        GameSession.Chat.AddSystem(Text(LeadershipRules.Code(result)) ?? "");
        RefreshOffline();
    }

    public static void ApplyDebugRank()
    {
        string raw = DebugEnv.Get("OBVERIO_LEADRANK");
        if (raw.Length == 0 || Online.Active)
            return;
        int rank = Leadership.RankOf(raw);
        if (rank < 0)
            return;
        GameSession.Leadership.Set(rank, 0, -1);
        GD.Print("[LEAD] Führung " + Leadership.Label(rank));
    }

    public static void RefreshOffline()
    {
        if (Online.Active)
            return;
        var party = GameSession.Party;
        if (!party.InParty)
        {
            GameSession.Stats.SetLeadership(LeadershipBonus.None);
            return;
        }
        // A leader uses their own leadership rank; a member keeps the rank already stored for the
        // leader.
        party.SetLeaderRank(party.IsLeader ? GameSession.Leadership.Rank : party.LeaderRank);
        // For the local player, the branch flag comes from the session's class branch rather than
        // the party entry.
        var members = party.Members.Select(m => new LeadershipMember(m.Id, true,
            m.IsSelf ? !string.IsNullOrEmpty(GameSession.ClassBranch) : m.HasBranch));
        var bonuses = LeadershipRules.Compute(party.LeaderRank, party.LeaderId,
            party.Roles.ToDictionary(p => p.Key, p => p.Value), members);
        // The bonus computed for the "self" entry becomes the player's; with no such entry, the
        // dictionary's default value is applied.
        GameSession.Stats.SetLeadership(bonuses.GetValueOrDefault("self"));
    }

    public static bool UseOffline(int index, ItemInfo info)
    {
        if (info.Use != ItemUse.LeadershipBook)
            return false;
        var outcome = LeadershipRules.Read(GameSession.Leadership, GameSession.Stats,
            GameSession.Inventory, index, GameSession.ClassBranch,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), GameBootstrap.Random);
        Report(LeadershipRules.Code(outcome.Result), outcome.Left, outcome.WaitSeconds);
        RefreshOffline();
        return true;
    }

    public static void OnRead(LeadReadMsg message)
    {
        // The book progress count is kept only on a progress result; any other result sets it to
        // zero.
        GameSession.Leadership.Set(message.Rank,
            message.Code == "lead_progress" ? GameSession.Leadership.Done : 0,
            -1);
        Report(message.Code, message.Left, message.WaitSeconds);
    }

    public static void OnBonus(LeadBonusMsg message)
        => GameSession.Stats.SetLeadership(message.ToBonus());

    private static void Report(string code, int left, long waitSeconds)
    {
        // Waiting results format the remaining time into the text; all others go through Text with
        // the books left and the current rank label. The level-up sound plays only on an advance.
        string text = code == "lead_waiting"
            ? string.Format(TKeys.Tr(TKeys.LeadCode(code)), Duration(waitSeconds))
            : Text(code, left, GameSession.Leadership.Label);
        if (text != null)
            GameSession.Chat.AddSystem(text);
        if (code == "lead_advanced")
            Sfx.Play("levelup", 1f, 0.06f);
    }
}
