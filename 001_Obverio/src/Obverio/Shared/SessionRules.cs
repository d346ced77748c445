namespace Obverio.Shared;

// Logging out and changing channel, as pure rules: only combat blocks either,
// and being attacked keeps you in combat too.
public static class SessionRules
{
    public const string Logout = "logout";
    public const string Character = "character";
    public const string Quit = "quit";

    public static bool IsKind(string kind) => kind == Logout || kind == Character || kind == Quit;

    // Mid combat when a monster hit you within the last combat-seconds.
    public static bool InCombat(float secondsSinceMonsterHit, bool chasedByMonster)
        => chasedByMonster || secondsSinceMonsterHit < SessionConfig.CombatSeconds;

    // Channels are numbered 1 to 6.
    public static bool IsChannel(int channel) => channel is >= 1 and <= 6;

    // A channel holds at most 120 players.
    public static bool IsFull(int playersInChannel) => playersInChannel >= 120;
}
