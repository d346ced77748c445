/*
 * Fixed string error codes for guild war operations, each a lowercase key with the war_ prefix.
 * Because they are plain strings and not enum values, any code that compares against them depends
 * on the exact text, so renaming a constant is harmless but editing a value changes what it
 * matches.
 */
namespace Obverio.Shared;

/// <summary>
/// Kody błędów wojen gildii.
/// </summary>
public static class GuildWarCodes
{
    public const string NotInGuild     = "war_not_in_guild";
    public const string NotLeader      = "war_not_leader";
    public const string KindOff        = "war_kind_off";
    public const string Minutes        = "war_minutes";
    public const string Points         = "war_points";
    /// <summary>
    /// NotFound's text carries an extra guild_ segment that its member name does not have.
    /// </summary>
    public const string NotFound       = "war_guild_not_found";
    public const string Self           = "war_self";
    public const string Busy           = "war_busy";
    public const string NoFighters     = "war_no_fighters";
    public const string OppNoFighters  = "war_opp_no_fighters";
    public const string LeaderOffline  = "war_leader_offline";
    public const string NoRequest      = "war_no_request";
    public const string TooLate        = "war_too_late";
    public const string NotFighter     = "war_not_fighter";
    public const string NotRunning     = "war_not_running";
    public const string Locked         = "war_locked";
    public const string Dead           = "war_dead";
    public const string Running        = "war_running";
}
