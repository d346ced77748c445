/*
 * Checks that a world answers a joined player's ping with a pong whose T matches the sent value,
 * here 1234.
 */
namespace Obverio.Tests;

public class WorldTests
{
    [Fact]
    public void PingComesBackAsPongWithTheSameT()
    {
        var test = new TestWorld();
        var world = test.World();
        var player = test.Join(world, "Pim");

        world.Handle(player, new PingMsg { T = 1234 });

        Assert.Contains(TestWorld.Drain(player), m => m is PongMsg { T: 1234 });
    }
}
