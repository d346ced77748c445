namespace Obverio.Shared;

/// <summary>
/// Founding gate: near the guard, a valid name, minimum level and enough gold.
/// Errors are stable keys.
/// </summary>
public static class GuildFounding
{
   /// <summary>Guard position.</summary>
   public const int GuardLevel = 1;
   public const float GuardX = 9f, GuardZ = 19f, Range = 7f;

   public const string ErrorAlready = "guild_already", ErrorName = "guild_name_bad",
       ErrorFar = "guild_not_at_guard", ErrorLevel = "guild_level", ErrorGold = "guild_no_gold";

   /// <summary>Within range of the guild field guard (same map, flat distance).</summary>
   public static bool NearGuard(int mapLevel, float x, float z)
   {
       // Off the guard's map, or while the guard is not released, nobody counts as near.
       if (mapLevel != GuardLevel || !NpcDatabase.IsReleased(NpcKind.GuildGuard)) return false;
       float dx = x - GuardX, dz = z - GuardZ;
       // Compares squared distances, so no square root; at (16, 19) dx is 7, 49 ≤ 49, still near.
       return dx * dx + dz * dz <= Range * Range;
   }

   /// <summary>Null = clear; otherwise one of the Error* keys.</summary>
   public static string Check(bool inGuild, string name, int mapLevel, float x, float z)
   {
       // Order sets which error shows: membership, then distance, then name.
       if (inGuild) return ErrorAlready;
       if (!NearGuard(mapLevel, x, z)) return ErrorFar;
       // A null name becomes empty and is trimmed before validation.
       return GuildRules.ValidName((name ?? "").Trim()) ? null : ErrorName;
   }

   /// <summary>The full founding gate: Check + minimum level + gold. Null = clear.</summary>
   public static string CheckFound(bool inGuild, string name, int level, long gold,
       int mapLevel, float x, float z)
   {
       string e = Check(inGuild, name, mapLevel, x, z);
       if (e != null) return e;
       // Level and gold are checked only after the cheaper position and name checks pass.
       if (level < GuildConfig.FoundMinLevel) return ErrorLevel;
       return gold < GuildConfig.FoundCost ? ErrorGold : null;
   }

   /// <summary>
   /// Any key not listed here, null included, maps to Invalid.
   /// </summary>
   public static GuildResult ToResult(string error) => error switch
   {
       ErrorAlready => GuildResult.AlreadyInGuild, ErrorFar => GuildResult.Far,
       ErrorName => GuildResult.NameBad, ErrorLevel => GuildResult.Level,
       ErrorGold => GuildResult.NoGold,
       _ => GuildResult.Invalid,
   };
}
