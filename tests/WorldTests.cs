using Obverio;
using Obverio.Server;
using Obverio.Shared;
using Xunit;

namespace Obverio.Tests;

public class WorldTests
{
    sealed class FolderData(string folder) : IDataSource
    {
        public string? ReadText(string file)
        {
            var path = Path.Combine(folder, file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    static GameWorld NewWorld()
    {
        DataStore.Source = new FolderData(Path.Combine(AppContext.BaseDirectory, "data"));
        return new GameWorld(new ServerMap(260f, 56f), new SystemRandom(1)) { Level = 1, Channel = 1 };
    }

    [Fact]
    public void PingComesBackAsPongWithTheSameT()
    {
        var world = NewWorld();
        var player = world.Join(1, new CharacterSheet(), 0f, 22f);

        world.Handle(player, new PingMsg { T = 1234 });

        Assert.Contains(player.Outbox, m => m is PongMsg { T: 1234 });
    }
}
