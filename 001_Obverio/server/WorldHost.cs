using Obverio.Shared;

namespace Obverio.Server.Host;

/// <summary>
/// The running worlds: one <see cref="GameWorld"/> per map level, kingdom room and channel, made
/// when first needed and ticked together. Everything that touches a world holds <see cref="Gate"/>.
/// </summary>
public sealed class WorldHost(CharacterStore store)
{
    public const float TickSeconds = 0.05f;

    public readonly object Gate = new();
    private readonly Dictionary<(int Level, KingdomId Room, int Channel), GameWorld> _worlds = new();

    // What players share across worlds.
    public FriendDirectory Friends { get; } = new();
    public GuildDirectory Guilds { get; } = new();
    public MailDirectory Mail { get; } = new();
    public CharacterStore Store => store;

    public IEnumerable<GameWorld> Worlds => _worlds.Values;

    public GameWorld WorldFor(int level, KingdomId kingdom, int channel)
    {
        var room = MapLevels.RoomKingdom(kingdom, level);
        if (_worlds.TryGetValue((level, room, channel), out var world)) return world;
        var text = DataStore.Source.ReadText(MapLevels.GridFile(room, level))
                   ?? (MapLevels.LegacyGridFile(room, level) is { } legacy ? DataStore.Source.ReadText(legacy) : null);
        var grid = text == null ? null : WalkGrid.FromJson(text);
        var map = grid != null ? CometPlacement.MapFor(grid, level)
                               : new ServerMap(260f, MapLevels.HasTownSafeZone(level) ? 56f : 0f);
        world = new GameWorld(map, new SystemRandom())
        {
            Level = level, Kingdom = room, Channel = channel,
            Friends = Friends, Guilds = Guilds, Mail = Mail, NameTaken = store.NameTaken,
        };
        world.SpawnMonsters();
        world.SpawnPioneers();
        _worlds[(level, room, channel)] = world;
        return world;
    }

    /// <summary>Players on a channel, over all its worlds.</summary>
    public int PlayersOn(int channel) => _worlds.Where(w => w.Key.Channel == channel).Sum(w => w.Value.Players.Count);

    public void Tick()
    {
        lock (Gate)
            foreach (var world in _worlds.Values.ToList())
                world.Tick(TickSeconds);
    }

    public void Save(ServerPlayer player)
        => store.Save(player.AccountId, player.Slot, player.Sheet.ToSave(player.X, player.Z));

    public async Task RunAsync(CancellationToken cancel)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(TickSeconds));
        while (await timer.WaitForNextTickAsync(cancel)) Tick();
    }
}
