using System;
using System.Collections.Generic;
using System.Linq;

namespace Obverio.Server;

/// <summary>One member of a guild as the directory keeps it, online or not.</summary>
public sealed class GuildMemberRecord
{
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public ClassId Class { get; set; }
    public int Rank { get; set; }
    public bool IsLeader { get; set; }
    /// <summary>Unix seconds of the last login or logout.</summary>
    public long LastSeen { get; set; }

    /// <summary>The lowercase name the directory indexes members by.</summary>
    public string Key => Name.ToLowerInvariant();
}

/// <summary>One of the guild's rank slots: its name and what it may do.</summary>
public sealed class GuildRankSlot
{
    public string Name { get; set; } = "";
    public GuildPermission Permissions { get; set; }
}

/// <summary>A guild as the directory keeps it in memory.</summary>
public sealed class GuildRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public KingdomId Kingdom { get; set; }
    public string Notice { get; set; } = "";
    public string NoticeBy { get; set; } = "";
    /// <summary>Unix seconds of the founding.</summary>
    public long Created { get; set; }
    public List<GuildRankSlot> Ranks { get; set; } = new();
    public List<GuildMemberRecord> Members { get; set; } = new();
    public GuildSkillState Skills { get; set; } = new();

    public GuildMemberRecord? Leader => Members.FirstOrDefault(member => member.IsLeader);

    public static bool ValidRank(int rank) => rank >= 0 && rank < GuildRules.RankCount;

    /// <summary>A new guild with every rank slot on the default rights and the founder as leader.</summary>
    public static GuildRecord Create(int id, string name, KingdomId kingdom,
        string leader, int level, ClassId cls, long now)
    {
        var record = new GuildRecord { Id = id, Name = name, Kingdom = kingdom, Created = now };
        for (var i = 0; i < GuildRules.RankCount; i++)
            record.Ranks.Add(new GuildRankSlot { Permissions = GuildConfig.DefaultRankPermissions });
        record.Members.Add(new GuildMemberRecord
        {
            Name = leader, Level = level, Class = cls, Rank = 0, IsLeader = true, LastSeen = now,
        });
        return record;
    }

    public GuildMemberRecord? Find(string name) => Members
        .FirstOrDefault(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The leader holds every right; others hold those of their rank slot.</summary>
    public bool Can(GuildMemberRecord member, GuildPermission permission)
    {
        var held = member.IsLeader ? GuildPermission.All
            : Ranks.ElementAtOrDefault(member.Rank)?.Permissions ?? GuildPermission.None;
        return (held & permission) == permission;
    }

    /// <summary>Nobody kicks themselves or the leader; non-leaders only kick lower ranks (higher numbers).</summary>
    public bool CanKick(GuildMemberRecord self, GuildMemberRecord target) =>
        !ReferenceEquals(self, target) && !target.IsLeader && Can(self, GuildPermission.Kick)
        && (self.IsLeader || target.Rank > self.Rank);

    /// <summary>Moves the lead to <paramref name="member"/>; the old leader keeps their rank slot.</summary>
    public void MakeLeader(GuildMemberRecord member)
    {
        foreach (var other in Members) other.IsLeader = ReferenceEquals(other, member);
    }

    public GuildView ToView(Func<GuildMemberRecord, bool> online) => new()
    {
        Name = Name,
        Kingdom = Kingdom,
        Notice = Notice,
        NoticeBy = NoticeBy,
        MaxMembers = GuildConfig.MaxMembers,
        Skills = Skills.ToView(),
        Ranks = Ranks.Select(rank => new GuildRankView { Name = rank.Name, Permissions = (int)rank.Permissions }).ToList(),
        Members = Members.Select(member => new GuildMemberView
        {
            Name = member.Name, Level = member.Level, Class = member.Class,
            Rank = member.Rank, Leader = member.IsLeader, Online = online(member),
        }).ToList(),
    };
}

/// <summary>
/// The saved form of a guild: a copy, so later changes to the record don't reach it. Skills are
/// saved apart (see <see cref="IGuildDirectory.SkillsSnapshot"/>).
/// </summary>
public sealed class GuildStore
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public KingdomId Kingdom { get; set; }
    public string Notice { get; set; } = "";
    public string NoticeBy { get; set; } = "";
    public long Created { get; set; }
    public List<GuildRankSlot> Ranks { get; set; } = new();
    public List<GuildMemberRecord> Members { get; set; } = new();

    public static GuildStore From(GuildRecord record) => new()
    {
        Id = record.Id, Name = record.Name, Kingdom = record.Kingdom,
        Notice = record.Notice, NoticeBy = record.NoticeBy, Created = record.Created,
        Ranks = CopyRanks(record.Ranks), Members = CopyMembers(record.Members),
    };

    public GuildRecord ToRecord() => new()
    {
        Id = Id, Name = Name, Kingdom = Kingdom,
        Notice = Notice, NoticeBy = NoticeBy, Created = Created,
        Ranks = CopyRanks(Ranks), Members = CopyMembers(Members),
    };

    private static List<GuildRankSlot> CopyRanks(List<GuildRankSlot> ranks) =>
        ranks.Select(rank => new GuildRankSlot { Name = rank.Name, Permissions = rank.Permissions }).ToList();

    private static List<GuildMemberRecord> CopyMembers(List<GuildMemberRecord> members) =>
        members.Select(member => new GuildMemberRecord
        {
            Name = member.Name, Level = member.Level, Class = member.Class,
            Rank = member.Rank, IsLeader = member.IsLeader, LastSeen = member.LastSeen,
        }).ToList();
}
