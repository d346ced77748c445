/*
 * Runs a guild entirely on the client for local play, keeping one GuildRecord in static state that
 * every instance shares. Each command checks membership, leadership or rank rights through the
 * Require helpers, changes the record, then calls Publish. Publish copies the player's current
 * level into their entry and pushes a view of the record into GameSession.Guild; failures only
 * post a chat line. With no second player, invites are only announced, successor handover
 * completes at once, and guild levelling is refused. ToSave and Restore convert the record to and
 * from the character save, while the static debug helpers fill rosters, invites and skills for
 * scene tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared;
using Godot;

namespace Obverio.Client;

/// <summary>
/// Local fixture for development and scene tests.
/// </summary>
public sealed class LocalGuildService : IGuildService
{
    /// <summary>
    /// The local guild, null when the player is in none; Publish then clears the session guild.
    /// </summary>
    private static GuildRecord _record;
    /// <summary>
    /// Passed to GuildSkillRules.Use on every skill use; it is static and never cleared here, so
    /// its entries outlive a guild.
    /// </summary>
    private static readonly Dictionary<string, long> ReadyAt = new();
    private static GuildData Guild => GameSession.Guild;

    /// <summary>
    /// Falls back to "Held" when no character name is set; member lookups by this name decide which
    /// entry is the player.
    /// </summary>
    private static string Self => string.IsNullOrEmpty(GameSession.CharacterName)
        ? "Held"
        : GameSession.CharacterName;

    /// <summary>
    /// Null when there is no guild or the player's name is not on its roster.
    /// </summary>
    private static GuildMemberRecord Me => _record?.Find(Self);

    private static void Publish()
    {
        if (_record == null)
        {
            Guild.Clear();
            return;
        }
        var me = Me;
        if (me != null)
            me.Level = GameSession.Stats.Level;
        // Every member goes into the view, since the predicate accepts all.
        Guild.Set(_record.ToView(_ => true), Self);
    }

    public void Refresh() => Publish();

    public void Create(string name)
    {
        // The founding checks run first, then the gold payment, then the record is built. A failed
        // check spends no gold, and a failed payment leaves no guild. Without a Node3D player, X
        // and Z are float.MaxValue.
        name = name.Trim();
        var player = Player.Current as Node3D;
        var position = player?.GlobalPosition ?? new Vector3(float.MaxValue, 0, float.MaxValue);
        string error = GuildFounding.CheckFound(
            Guild.InGuild, name, GameSession.Stats.Level,
            GameSession.Inventory.Gold, GameSession.MapLevel,
            position.X, position.Z);
        if (error != null)
        {
            SayText(GuildUi.ErrorText(error));
            return;
        }
        if (!GameSession.Inventory.TrySpendGold(GuildConfig.FoundCost))
        {
            SayText(GuildUi.ErrorText("guild_no_gold"));
            return;
        }
        // The founder record uses guild id 1, the session kingdom and the player's level and
        // class.
        _record = GuildRecord.Create(
            1, name, GameSession.Kingdom, Self, GameSession.Stats.Level
            , GameSession.Class, Now());
        Publish();
        Say("GUILD_CREATED");
    }

    public void Invite(string name)
    {
        if (!RequireRight(GuildPermission.Invite))
            return;
        // Only the member limit is checked; the invite is announced in chat and nobody is added to
        // the roster.
        if (_record.Members.Count >= GuildConfig.MaxMembers)
        {
            Say("GUILD_FULL");
            return;
        }
        var target = TestPlayers.Find(name);
        if (target != null)
            GameSession.Chat.AddSystem(TKeys.Tr("GUILD_EV_INVITED") + " " + target.PlayerName);
        else
            GameSession.Chat.AddSystem(TKeys.Tr("PARTY_NOT_FOUND") + ": " + name);
    }

    public void AcceptInvite()
    {
        var invite = Guild.PendingInvite;
        if (invite == null)
        {
            Say("GUILD_NO_INVITE");
            return;
        }
        if (Guild.InGuild)
        {
            Say("GUILD_ALREADY");
            return;
        }
        // Joining builds a new guild with id 2, founded by the inviter at level 40 as a warrior,
        // then adds the player at rank 14.
        _record = GuildRecord.Create(
            2, invite.GuildName, GameSession.Kingdom, invite.From, 40, ClassId.Warrior, Now());
        _record.Members.Add(new GuildMemberRecord
        {
            Name = Self,
            Level = GameSession.Stats.Level,
            Class = GameSession.Class,
            Rank = 14,
            LastSeen = Now(),
        });
        // The invite is cleared only after the new guild is published.
        Publish();
        Guild.SetInvite(null);
        Say("GUILD_JOINED");
    }

    public void DeclineInvite()
    {
        if (Guild.PendingInvite == null)
        {
            Say("GUILD_NO_INVITE");
            return;
        }
        Guild.SetInvite(null);
    }

    public void Leave()
    {
        if (!RequireGuild())
            return;
        // A leader is refused with the leader-leave error and the record stays as it is.
        if (Me.IsLeader)
        {
            SayText(GuildUi.ErrorText("guild_leader_leave"));
            return;
        }
        _record = null;
        Publish();
        Say("GUILD_LEFT");
    }

    public void Kick(string name)
    {
        if (!RequireGuild() || !RequireRight(GuildPermission.Kick))
            return;
        var target = _record.Find(name);
        if (target == null)
        {
            SayText(TKeys.Tr("PARTY_NOT_FOUND") + ": " + name);
            return;
        }
        // The name must be on the roster first; CanKick then decides whether this player may
        // remove that member.
        if (!_record.CanKick(Me, target))
        {
            Say("GUILD_NO_RIGHT");
            return;
        }
        _record.Members.Remove(target);
        Publish();
        SayText(target.Name + " " + TKeys.Tr("GUILD_KICKED"));
    }

    public void SetRankName(int rank, string name)
    {
        if (!RequireLeader())
            return;
        // A null result from CleanRankName and a rank GuildRecord.ValidRank rejects both give the
        // invalid message.
        string cleaned = GuildRules.CleanRankName(name);
        if (!GuildRecord.ValidRank(rank) || cleaned == null)
        {
            Say("GUILD_ERR_INVALID");
            return;
        }
        _record.Ranks[rank].Name = cleaned;
        Publish();
    }

    public void SetRankPermissions(int rank, GuildPermission permissions)
    {
        if (!RequireLeader())
            return;
        if (!GuildRecord.ValidRank(rank))
        {
            Say("GUILD_ERR_INVALID");
            return;
        }
        // Bits outside GuildPermission.All are dropped before storing.
        _record.Ranks[rank].Permissions = permissions & GuildPermission.All;
        Publish();
    }

    public void SetMemberRank(string name, int rank)
    {
        if (!RequireLeader())
            return;
        var target = _record.Find(name);
        if (target == null)
        {
            SayText(TKeys.Tr("PARTY_NOT_FOUND") + ": " + name);
            return;
        }
        // The leader's entry never changes rank here, and only ranks GuildRecord.ValidRank accepts
        // are stored.
        if (target.IsLeader || !GuildRecord.ValidRank(rank))
        {
            Say("GUILD_ERR_INVALID");
            return;
        }
        target.Rank = rank;
        Publish();
    }

    public void SetNotice(string text)
    {
        if (!RequireGuild())
            return;
        // Text that cleans to empty removes the notice, which the leader or the member who posted
        // it may do, with names compared ignoring case. Posting needs the Notice right, so a
        // member who lost that right can still clear their own notice.
        text = GuildRules.CleanNotice(text);
        var me = Me;
        bool rescind = text.Length == 0;
        bool ok = rescind
            ? me.IsLeader || string.Equals(
                _record.NoticeBy, me.Name, StringComparison.OrdinalIgnoreCase)
            : _record.Can(me, GuildPermission.Notice);
        if (!ok)
        {
            Say("GUILD_NO_RIGHT");
            return;
        }
        _record.Notice = text;
        // NoticeBy is emptied on removal, so after that only the leader passes the removal check.
        _record.NoticeBy = rescind ? "" : me.Name;
        Publish();
    }

    public void Disband()
    {
        if (!RequireLeader())
            return;
        var player = Player.Current as Node3D;
        var position = player?.GlobalPosition ?? new Vector3(float.MaxValue, 0, float.MaxValue);
        // Disbanding needs GuildFounding.NearGuard to accept the player's position on the current
        // map, and the guild's kingdom must match the session's.
        if (!GuildFounding.NearGuard(GameSession.MapLevel, position.X, position.Z)
            || _record.Kingdom != GameSession.Kingdom)
        {
            Say("GUILD_DISBAND_AT_GUARD");
            return;
        }
        _record = null;
        Publish();
        Say("GUILD_DISBANDED");
    }

    public void StartSuccessor(string name, int itemIndex)
    {
        if (!RequireLeader())
            return;
        // An index outside the inventory counts as no item.
        var stack = itemIndex >= 0 && itemIndex < Inventory.Size
            ? GameSession.Inventory[itemIndex]
            : null;
        var target = _record.Find(name);
        // The item check comes before the target checks, so with both wrong the missing-item
        // message is shown.
        if (stack?.ItemId != GuildConfig.SuccessorItem)
        {
            Say("GUILD_ERR_NO_ITEM");
            return;
        }
        if (target == null || target.IsLeader)
        {
            Say("GUILD_ERR_INVALID");
            return;
        }
        if (target.Level < GuildConfig.SuccessorMinLevel)
        {
            SayText(GuildUi.ErrorText("guild_successor_level"));
            return;
        }
        // Local play has no second player to answer, so the leader transfer
        // completes immediately. The item is checked before it is spent.
        GameSession.Inventory.RemoveOne(itemIndex);
        _record.MakeLeader(target);
        Publish();
        SayText(target.Name + " " + TKeys.Tr("GUILD_NEW_LEADER"));
    }

    public void AnswerSuccessor(bool accept)
    {
        Guild.SetHandover(null);
    }

    public void LevelUp()
    {
        // Refused offline with the online-only message; the record does not change.
        SayText(TKeys.Tr("GUILD_SKILL_ONLINE_ONLY"));
    }

    public void FillMana(long amount)
    {
        // Refused offline the same way as LevelUp; the amount is not used.
        SayText(TKeys.Tr("GUILD_SKILL_ONLINE_ONLY"));
    }

    public void AddSkillPoint(string skillId)
    {
        if (!RequireRight(GuildPermission.Skills))
            return;
        // Finish publishes only on success; otherwise the rule's error code becomes chat text.
        Finish(GuildSkillRules.SetPoint(_record.Skills, skillId));
    }

    public void UseSkill(string skillId)
    {
        if (!RequireRight(GuildPermission.Skills))
            return;
        // The shared ReadyAt table and the current Unix time go to the rule on every use.
        Finish(GuildSkillRules.Use(_record.Skills, skillId, Now(), ReadyAt, false));
    }

    // ------------------------------------------------------------------ local helpers

    /// <summary>Serializable form for the character save.</summary>
    public static GuildSave ToSave()
    {
        // Without a guild, a GuildSave is returned with none of these fields set.
        var save = new GuildSave();
        if (_record == null)
            return save;
        save.Name = _record.Name;
        save.Notice = _record.Notice;
        save.NoticeBy = _record.NoticeBy;
        save.Kingdom = _record.Kingdom;
        // Permissions are stored as plain ints; Restore masks them back to GuildPermission.All.
        save.Ranks = _record.Ranks.Select(rank => new GuildRankSave
        {
            Name = rank.Name,
            Permissions = (int)rank.Permissions,
        }).ToList();
        // The player's entry is marked by a case-insensitive name match against Self.
        save.Members = _record.Members.Select(member => new GuildMemberSave
        {
            Id = member.Key,
            Name = member.Name,
            Level = member.Level,
            Class = member.Class,
            Rank = member.Rank,
            IsLeader = member.IsLeader,
            IsSelf = string.Equals(member.Name, Self, StringComparison.OrdinalIgnoreCase),
        }).ToList();
        return save;
    }

    public static void Restore(GuildSave save)
    {
        // The record is cleared first, so an invalid save leaves the player with no guild; Publish
        // and the invite reset run in every case.
        _record = null;
        bool valid = save != null && !string.IsNullOrEmpty(save.Name) && save.Members.Count > 0;
        if (valid)
        {
            // Saves from before ranks existed carry no rank table.
            bool legacy = save.Ranks.Count == 0;
            // A legacy save takes its kingdom from the current session; every restored guild gets
            // id 1 and a creation time of now.
            var record = new GuildRecord
            {
                Id = 1,
                Name = save.Name,
                Kingdom = legacy ? GameSession.Kingdom : save.Kingdom,
                Notice = save.Notice ?? "",
                NoticeBy = save.NoticeBy ?? "",
                Created = Now(),
            };
            // All 15 rank slots are always built. A saved rank keeps its name and masked
            // permissions; a missing slot gets an empty name and the default permissions, except
            // slot 1 in a legacy save, which gets Invite, Kick and Notice.
            for (int i = 0; i < 15; i++)
            {
                var rank = save.Ranks.ElementAtOrDefault(i);
                var permissions = rank != null
                    ? (GuildPermission)(rank.Permissions & (int)GuildPermission.All)
                    : i == 1 && legacy
                        ? GuildPermission.Invite | GuildPermission.Kick | GuildPermission.Notice
                        : GuildConfig.DefaultRankPermissions;
                record.Ranks.Add(new GuildRankSlot { Name = rank?.Name ?? "", Permissions = permissions });
            }
            foreach (var member in save.Members)
            {
                // In legacy saves, rank 0 becomes leader at rank 0, rank 1 stays 1, and anything
                // else becomes 14. Newer saves keep the stored leader flag and clamp the rank to
                // 0–14, so 20 becomes 14 and -3 becomes 0.
                bool leader = legacy ? member.Rank == 0 : member.IsLeader;
                int rankNumber = legacy
                    ? member.Rank == 0 ? 0
                        : member.Rank == 1 ? 1 : 14
                    : Math.Clamp(member.Rank, 0, 14);
                record.Members.Add(new GuildMemberRecord
                {
                    Name = member.Name,
                    Level = member.Level,
                    Class = member.Class,
                    Rank = rankNumber,
                    IsLeader = leader,
                    LastSeen = Now(),
                });
            }
            _record = record;
        }
        Publish();
        GameSession.Guild.SetInvite(null);
    }

    /// <summary>Debug roster fill used by the scene tests.</summary>
    public static void AddTestMember(string name, int level = 5)
    {
        // Does nothing without a guild, with a full roster, or when the name is already a member.
        if (_record == null || _record.Members.Count >= GuildConfig.MaxMembers || _record.Find(name) != null)
            return;
        _record.Members.Add(new GuildMemberRecord
        {
            Name = name,
            Level = level,
            Class = ClassId.Mage,
            Rank = 14,
            LastSeen = Now(),
        });
        Publish();
        SayText(name + " " + TKeys.Tr("GUILD_JOINED"));
    }

    /// <summary>Debug invite from a third party for the scene tests.</summary>
    public static void SimulateInvite(string guildName, string from)
    {
        Guild.SetInvite(new GuildInvite(guildName, from));
        GameSession.Chat.AddSystem(TKeys.Tr("GUILD_INVITED_BY") + ": " + from + " (" + guildName + ")");
    }

    /// <summary>Debug guild skill state for the scene tests.</summary>
    public static void SetDemoSkills(int level, int mana, params (string, int)[] points)
    {
        if (_record == null)
            return;
        // Replaces the record's skill state with one built from this level, mana and point list.
        var skills = new GuildSkillsView { Level = level, Mana = mana };
        foreach (var (skillId, count) in points)
            skills.Points[skillId] = count;
        _record.Skills = GuildSkillState.From(skills);
        Publish();
    }

    private static void Finish(GuildSkillResult result)
    {
        if (result != GuildSkillResult.Ok)
        {
            SayText(GuildUi.ErrorText(GuildSkillRules.ErrorCode(result)));
            return;
        }
        Publish();
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static bool RequireGuild()
    {
        // Also fails when a guild exists but the player's name is not on its roster.
        if (_record == null || Me == null)
        {
            Say("GUILD_NOT_IN");
            return false;
        }
        return true;
    }

    private static bool RequireLeader()
    {
        // Membership is checked first, so a player outside a guild gets the not-in-guild message
        // rather than the leader error.
        if (!RequireGuild())
            return false;
        if (!Me.IsLeader)
        {
            SayText(GuildUi.ErrorText("guild_not_leader"));
            return false;
        }
        return true;
    }

    private static bool RequireRight(GuildPermission permission)
    {
        if (!RequireGuild())
            return false;
        if (!_record.Can(Me, permission))
        {
            Say("GUILD_NO_RIGHT");
            return false;
        }
        return true;
    }

    private static void Say(string key) => GameSession.Chat.AddSystem(TKeys.Tr(key));

    private static void SayText(string text)
    {
        // Skips null or empty text, so an error without mapped text posts nothing.
        if (!string.IsNullOrEmpty(text))
            GameSession.Chat.AddSystem(text);
    }
}
