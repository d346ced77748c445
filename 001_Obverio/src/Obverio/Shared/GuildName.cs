using System.Collections.Generic;

namespace Obverio.Shared;

/// <summary>Member info in the guild window (every list member, online or not).</summary>
public sealed record GuildFighterInfo(string Name, int Level, ClassId Class, bool Online, bool IsLeader);

/// <summary>
/// One batch of guild changes for players; empty lists mean nothing of that kind changed.
/// </summary>
public sealed class GuildChanges
{
   public List<GuildStore> Guilds { get; } = [];

   /// <summary>Deleted guild numbers.</summary>
   public List<int> Removed { get; } = [];

   /// <summary>Leaver name → character id.</summary>
   public Dictionary<string, long> Leaves { get; } = [];

   /// <summary>
   /// True when any of the three lists holds an entry; an empty batch need not be sent.
   /// </summary>
   public bool Any => Guilds.Count > 0 || Removed.Count > 0 || Leaves.Count > 0;
}
