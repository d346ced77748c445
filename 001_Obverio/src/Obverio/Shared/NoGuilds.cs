namespace Obverio.Shared;

/// <summary>
/// Puts every player in no guild by returning an empty name.
/// </summary>
public sealed class NoGuilds : IGuildDirectory
{
    public string GuildOf(ServerPlayer player) { return ""; }
}
