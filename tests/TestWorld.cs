namespace Obverio.Tests;

/// <summary>Worlds built in-process the way the server builds them: the shipped data, a
/// <see cref="WorldHost"/> with its store and billing stand-in, its ticks and host duties.</summary>
public sealed class TestWorld
{
    static TestWorld() => DataStore.Source = new FolderSource(Path.Combine(ServerFixture.Root, "002_GalbeTec", "data"));

    public readonly WorldHost Host = new(new CharacterStore(Directory.CreateTempSubdirectory("obverio-test").FullName), new Billing());
    private int _accounts;

    public GameWorld World(int level = 1, KingdomId kingdom = KingdomId.Yellow, int channel = 1)
        => Host.WorldFor(level, kingdom, channel);

    /// <summary>A new character of the class and kingdom joined to the world at the spot.</summary>
    public ServerPlayer Join(GameWorld world, string name, ClassId classId = ClassId.Warrior,
        KingdomId? kingdom = null, float x = 0f, float z = 22f)
    {
        var player = world.Join(++_accounts, CharacterSheet.CreateNew(name, classId, kingdom ?? world.Kingdom), x, z);
        player.Slot = 0;
        return player;
    }

    /// <summary>Runs the host's ticks (worlds and duties) for the seconds given.</summary>
    public void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += WorldHost.TickSeconds) Host.Tick();
    }

    /// <summary>Empties the player's outbox and returns what was in it.</summary>
    public static List<ServerMsg> Drain(ServerPlayer player)
    {
        var list = new List<ServerMsg>();
        while (player.Outbox.TryDequeue(out var message)) list.Add(message);
        return list;
    }
}
