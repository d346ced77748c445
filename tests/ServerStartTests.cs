/*
 * Checks the server process end to end: a new character is welcomed and echoes a ping, a reconnect
 * loads the saved character, and bad logins, tokens and names are refused with their codes. Each
 * test uses names that no other test uses, because all of them share one running server.
 */
namespace Obverio.Tests;

[Collection("server")]
public class ServerStartTests(ServerFixture server)
{
    [Fact]
    public async Task NewCharacterIsWelcomedAndAnswersPing()
    {
        var (client, welcome) = await server.EnterNewAsync("Ada");
        Assert.Equal("Ada", welcome.Sheet.CharacterName);
        Assert.Equal(1, welcome.MapLevel);

        await client.SendAsync(new PingMsg { T = 77 });
        Assert.Equal(77, (await client.ExpectAsync<PongMsg>()).T);
        await client.CloseAsync();
    }

    [Fact]
    public async Task ReconnectLoadsTheSavedCharacter()
    {
        var (client, _) = await server.EnterNewAsync("Bruno", ClassId.Mage, KingdomId.Red);
        await client.CloseAsync();
        await Task.Delay(200);

        // A hello without Create loads the account's existing character, which must still be the
        // Mage of the Red kingdom made above.
        var again = await server.ConnectAsync(new HelloMsg { Token = await server.LoginAsync("Bruno") });
        var welcome = await again.ExpectAsync<WelcomeMsg>();
        Assert.Equal("Bruno", welcome.Sheet.CharacterName);
        Assert.Equal(ClassId.Mage, welcome.Sheet.Class);
        Assert.Equal(KingdomId.Red, welcome.Sheet.Kingdom);
        await again.CloseAsync();
    }

    [Fact]
    public async Task WrongPasswordBadTokenAndTakenNameAreRefused()
    {
        await server.LoginAsync("Carla", "right");
        var wrong = await server.Http.PostAsJsonAsync(server.Url + "/api/login", new { name = "Carla", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var stranger = await server.ConnectAsync(new HelloMsg { Token = new string('a', 64) });
        Assert.Equal("auth", (await stranger.ExpectAsync<ErrorMsg>()).Code);

        var (first, _) = await server.EnterNewAsync("Dora");
        // The create request asks for "dora" under a second account; the name_taken answer shows
        // that names are compared with Dora without regard to case.
        var taken = await server.ConnectAsync(new HelloMsg
        {
            Token = await server.LoginAsync("Dorian"), Create = new CreateRequest { Name = "dora" },
        });
        Assert.Equal("name_taken", (await taken.ExpectAsync<ErrorMsg>()).Code);
        await first.CloseAsync();
    }
}
