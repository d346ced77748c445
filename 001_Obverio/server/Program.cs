using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Obverio;
using Obverio.Server;
using Obverio.Server.Host;
using Obverio.Shared;

// The world server: the game data from a folder, the worlds ticking, /ws for the game and the
// HTTP calls that ServerClient makes. Settings: OBVERIO_PORT, OBVERIO_DATA, OBVERIO_SAVES.
var port = int.TryParse(Environment.GetEnvironmentVariable("OBVERIO_PORT"), out var p) ? p : 5080;
var dataFolder = Environment.GetEnvironmentVariable("OBVERIO_DATA") ?? Path.Combine("002_GalbeTec", "data");
var savesFolder = Environment.GetEnvironmentVariable("OBVERIO_SAVES") ?? "saves";

DataStore.Source = new FolderSource(dataFolder);
GameLog.Warning = message => Console.WriteLine("warning: " + message);
GameLog.Error = message => Console.Error.WriteLine("error: " + message);

var host = new WorldHost(new CharacterStore(Path.Combine(savesFolder, "characters")));
var signIn = new SignIn(Path.Combine(savesFolder, "accounts.json"));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
_ = host.RunAsync(app.Lifetime.ApplicationStopping);

string? Bearer(HttpRequest request)
    => request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ") ? value["Bearer ".Length..] : null;

app.MapPost("/api/login", async (HttpRequest request) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
    string name = body.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
    string password = body.TryGetProperty("password", out var w) ? w.GetString() ?? "" : "";
    if (signIn.Login(name, password, out var reason) is not { } login)
        return Results.StatusCode(reason == "locked" ? 429 : 401);
    return Results.Json(new { token = login.Token, id = login.Account.Id, name = login.Account.Name, role = "player" });
});
app.MapGet("/api/me", (HttpRequest request)
    => signIn.Find(Bearer(request)) is { } account ? Results.Json(new { name = account.Name }) : Results.StatusCode(401));
app.MapPost("/api/logout", (HttpRequest request) => { signIn.Logout(Bearer(request)); return Results.Ok(); });

app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await new Session(socket, host, signIn).RunAsync(context.RequestAborted);
});

app.Run();

/// <summary>The data folder the game reads, as the client's res://data/.</summary>
sealed class FolderSource(string folder) : IDataSource
{
    public string? ReadText(string file)
    {
        var path = Path.Combine(folder, file);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}

/// <summary>One /ws connection: hello, welcome, then client messages into the world and the
/// player's outbox back out.</summary>
sealed class Session(WebSocket socket, WorldHost host, SignIn signIn)
{
    private GameWorld _world = null!;
    private ServerPlayer _player = null!;

    public async Task RunAsync(CancellationToken cancel)
    {
        if (Net.ParseClient(await ReceiveAsync(cancel) ?? "") is not HelloMsg hello) return;
        var error = Enter(hello);
        if (error != null)
        {
            await SendAsync(new ErrorMsg { Code = error }, cancel);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, error, cancel);
            return;
        }
        var pump = PumpAsync(cancel);
        try
        {
            while (await ReceiveAsync(cancel) is { } text)
                if (Net.ParseClient(text) is { } message and not HelloMsg)
                    lock (host.Gate) _world.Handle(_player, message);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        lock (host.Gate)
        {
            if (!_world.TryBeginLinger(_player)) _world.Leave(_player);
            host.Save(_player);
        }
        await pump;
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }

    /// <summary>Signs the hello in and joins its character to a world; an error code or null.</summary>
    private string? Enter(HelloMsg hello)
    {
        if (signIn.Find(hello.Token) is not { } account) return "auth";
        if (hello.Version != Net.Version) return "version";
        if (hello.Slot is < 0 or >= Net.MaxCharacters) return "slot";
        lock (host.Gate)
        {
            CharacterSheet sheet;
            float[]? position = null;
            if (hello.Create is { } create)
            {
                if (!NameRules.ValidCharacterName(create.Name)) return "name_invalid";
                if (host.Store.NameTaken(create.Name)) return "name_taken";
                sheet = CharacterSheet.CreateNew(create.Name, create.Class, create.Kingdom);
            }
            else if (host.Store.Load(account.Id, hello.Slot) is { } save)
            {
                sheet = CharacterSheet.FromSave(save);
                position = save.Position;
            }
            else return "no_character";

            int channel = SessionRules.IsChannel(hello.Channel) ? hello.Channel : 1;
            // A full channel sends the player to the first one with room.
            if (SessionRules.IsFull(host.PlayersOn(channel)))
                channel = Enumerable.Range(1, Net.Channels).FirstOrDefault(c => !SessionRules.IsFull(host.PlayersOn(c)), channel);
            var (x, z) = position is [var px, _, var pz] ? (px, pz) : MapLevels.TownStart;
            _world = host.WorldFor(sheet.MapLevel, sheet.Kingdom, channel);
            _player = _world.Join(account.Id, sheet, x, z);
            _player.Slot = hello.Slot;
            host.Save(_player);
            _player.Send(new WelcomeMsg
            {
                PlayerId = _player.Id, Sheet = sheet.ToSave(_player.X, _player.Z), X = _player.X, Z = _player.Z,
                MapLevel = sheet.MapLevel, MapKingdom = (int)sheet.Kingdom,
                ServerTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
        }
        return null;
    }

    /// <summary>Sends what the world leaves in the player's outbox until the socket closes.</summary>
    private async Task PumpAsync(CancellationToken cancel)
    {
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                while (_player.Outbox.TryDequeue(out var message)) await SendAsync(message, cancel);
                await Task.Delay(10, cancel);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    private Task SendAsync(ServerMsg message, CancellationToken cancel)
        => socket.SendAsync(Encoding.UTF8.GetBytes(Net.ToJson(message)), WebSocketMessageType.Text, true, cancel);

    private async Task<string?> ReceiveAsync(CancellationToken cancel)
    {
        var buffer = new byte[64 * 1024];
        using var all = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancel);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            all.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(all.ToArray());
        }
    }
}
