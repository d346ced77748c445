/*
 * Runs the game server. Settings come from environment variables with defaults, and the data
 * source is pointed at a folder. The character store, the world host (with its guilds and social
 * data restored) and the account sign-in are then built, and the tick loop starts in the
 * background. HTTP endpoints handle sign-in, status, character listing and deletion, and the data
 * files. Each /ws socket goes to a Session, which sends client messages into its world under
 * host.Gate while a second loop drains the player's outbox back to the socket.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Obverio;
using Obverio.Server;
using Obverio.Server.Host;
using Obverio.Shared;

// The world server: the game data from a folder, the worlds ticking, /ws for the game and the
// HTTP calls that ServerClient makes. Settings: OBVERIO_PORT, OBVERIO_DATA, OBVERIO_SAVES, OBVERIO_NAME.
var port = int.TryParse(Environment.GetEnvironmentVariable("OBVERIO_PORT"), out var p) ? p : 5080;
var dataFolder = Environment.GetEnvironmentVariable("OBVERIO_DATA") ?? Path.Combine("002_GalbeTec", "data");
var savesFolder = Environment.GetEnvironmentVariable("OBVERIO_SAVES") ?? "saves";
var serverName = Environment.GetEnvironmentVariable("OBVERIO_NAME") ?? "Obverio";

// The source must be set before any world is made, because WorldHost.WorldFor reads map grids
// through DataStore.Source.
DataStore.Source = new FolderSource(dataFolder);
GameLog.Warning = message => Console.WriteLine("warning: " + message);
GameLog.Error = message => Console.Error.WriteLine("error: " + message);
ItemShopCatalog.Current = DataFiles.Read<ItemShopCatalog>("itemshop.json");

var store = new CharacterStore(Path.Combine(savesFolder, "characters"));
var host = new WorldHost(store, new Billing());
host.LoadGuilds(Path.Combine(savesFolder, "guilds"));
// LoadSocial hands store.Characters() to the mail directory, so the store must be built first; its
// constructor indexes every saved name.
host.LoadSocial(Path.Combine(savesFolder, "social"));
var signIn = new SignIn(Path.Combine(savesFolder, "accounts.json"));
var deleteTries = new AttemptLimiter();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
// The tick loop is not awaited, so app.Run below can serve requests while it runs; it stops once
// ApplicationStopping is cancelled.
_ = host.RunAsync(app.Lifetime.ApplicationStopping);

// "Bearer abc" yields "abc"; a missing header or any other scheme yields null, which Find then
// resolves to no account.
string? Token(HttpRequest request)
    => request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ") ? value["Bearer ".Length..] : null;
SignIn.Account? Bearer(HttpRequest request) => signIn.Find(Token(request));

app.MapPost("/api/login", async (HttpRequest request) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
    string name = body.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
    string password = body.TryGetProperty("password", out var w) ? w.GetString() ?? "" : "";
    // Missing name or password fields arrive as empty strings; a "locked" reason maps to 429 and
    // any other failure to 401.
    if (signIn.Login(name, password, out var reason) is not { } login)
        return Results.StatusCode(reason == "locked" ? 429 : 401);
    return Results.Json(new { token = login.Token, id = login.Account.Id, name = login.Account.Name, role = login.Account.Role });
});
app.MapGet("/api/me", (HttpRequest request)
    => Bearer(request) is { } account ? Results.Json(new { name = account.Name }) : Results.StatusCode(401));
app.MapPost("/api/logout", (HttpRequest request) =>
{
    signIn.Logout(Token(request));
    return Results.Ok();
});

app.MapGet("/api/status", () =>
{
    int[] channels;
    // PlayersOn reads the worlds that Tick creates, so it is counted under the gate; index 0 holds
    // channel 1, so with three channels the array is [on 1, on 2, on 3].
    lock (host.Gate) channels = Enumerable.Range(1, Net.Channels).Select(host.PlayersOn).ToArray();
    return Results.Json(new { name = serverName, channels, channelCapacity = Net.ChannelCapacity, time = DateTime.UtcNow });
});

app.MapGet("/api/characters", (HttpRequest request) =>
{
    if (Bearer(request) is not { } account) return Results.StatusCode(401);
    var list = new List<object>();
    foreach (var (slot, save) in store.All(account.Id))
    {
        // Listing also carries out deletions whose time has passed, so those characters are
        // removed here and left out of the reply.
        var asked = store.DeleteAsked(account.Id, slot);
        // A deletion whose day has come removes the character.
        if (DeleteCodeRules.CharacterDeleteDue(asked, DateTime.UtcNow)) { store.Delete(account.Id, slot); continue; }
        var stats = save.Stats;
        // deleteAt is null when no deletion was asked, because adding the delay to a null time
        // stays null.
        list.Add(new
        {
            slot, name = save.CharacterName, @class = (int)save.Class, kingdom = (int)save.Kingdom, level = stats.Level,
            stats = new { strength = stats.Strength, intelligence = stats.Intelligence, defense = stats.Defense, vitality = stats.Vitality },
            branch = save.ClassBranch, guild = host.Guilds.NameOf(save.CharacterName),
            deleteAt = asked + DeleteCodeRules.CharacterDeleteDelay,
        });
    }
    return Results.Json(list);
});

app.MapGet("/api/characters/{slot:int}", (HttpRequest request, int slot)
    => Bearer(request) is { } account && store.Load(account.Id, slot) is { } save
        ? Results.Text(SaveJson.Serialize(save), "application/json") : Results.NotFound());

app.MapPost("/api/characters/{slot:int}/delete", async (HttpRequest request, int slot) =>
{
    // A missing account and an empty slot both answer 401.
    if (Bearer(request) is not { } account || store.Load(account.Id, slot) is not { } save) return Results.StatusCode(401);
    // Failures are counted per account rather than per slot, so wrong codes on any slot share one
    // lockout.
    var key = account.Id.ToString();
    if (deleteTries.IsLocked(key, DateTime.UtcNow)) return Results.Json(new { error = "too_many_attempts" }, statusCode: 429);
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
    string? code = body.TryGetProperty("code", out var c) ? c.GetString() : null;
    // Gate gets only whether the account has a delete code; the code is verified, and a wrong one
    // counted, only when Gate returns no error.
    string? error = DeleteCodeRules.Gate(account.DeleteCodeHash.Length > 0, null);
    if (error == null && !DeleteCodeRules.Verify(account.DeleteCodeHash, code))
    {
        deleteTries.Fail(key, DateTime.UtcNow);
        error = "delete_code_wrong";
    }
    // Worlds and guild membership change on each tick, so they are checked under the gate; ??=
    // skips these checks when an earlier error is already set.
    lock (host.Gate)
        error ??= host.Worlds.Any(w => w.Players.Any(pl => pl.AccountId == account.Id && pl.Slot == slot)) ? "char_in_world"
            : AccountDeleteRules.Blocker(new AccountDeleteFacts(account.IsStaff, false, host.Guilds.InGuild(save.CharacterName),
                save.PendingWrenches.Count, save.ShopDeliveries.Count));
    if (error != null) return Results.Json(new { error }, statusCode: 400);
    // Only the request time is stored; the character is actually removed by a later character
    // listing once CharacterDeleteDue holds.
    store.AskDelete(account.Id, slot, DateTime.UtcNow);
    return Results.Ok();
});

app.MapPost("/api/characters/{slot:int}/delete/cancel", (HttpRequest request, int slot) =>
{
    if (Bearer(request) is not { } account) return Results.StatusCode(401);
    store.AskDelete(account.Id, slot, null);
    return Results.Ok();
});

// The game data, each file with a version that changes with its content.
app.MapGet("/data/index", () => Directory.GetFiles(dataFolder, "*.json").Select(path => new
{
    name = Path.GetFileName(path),
    version = BitConverter.ToInt32(SHA256.HashData(File.ReadAllBytes(path))) & int.MaxValue,
}));
// Files are served from the same source the server reads, so the client gets the server's text; an
// unknown name gives 404.
app.MapGet("/data/{name}", (string name) => DataStore.Source.ReadText(name) is { } text && !name.Contains("..")
    ? Results.Text(text, "application/json") : Results.NotFound());

app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    // The socket stays open until the session finishes, and is then disposed by the using.
    await new Session(socket, host, signIn).RunAsync(context.RequestAborted);
});

app.Run();

/// <summary>One /ws connection: hello, welcome, then client messages into the world and the
/// player's outbox back out.</summary>
sealed class Session(WebSocket socket, WorldHost host, SignIn signIn)
{
    /// <summary>
    /// Both are set by host.Enter before the pump starts and before any message is handled.
    /// </summary>
    private GameWorld _world = null!;
    private ServerPlayer _player = null!;

    public async Task RunAsync(CancellationToken cancel)
    {
        // The first message must be a hello; anything else, or a close (read as ""), ends the
        // connection without a reply.
        if (Net.ParseClient(await ReceiveAsync(cancel) ?? "") is not HelloMsg hello) return;
        var account = signIn.Find(hello.Token);
        // The checks run in order and the first failure wins; for example, a valid token and
        // version with Slot equal to MaxCharacters gives "slot".
        string? error = account == null ? "auth"
            : hello.Version != Net.Version ? "version"
            : hello.Slot is < 0 or >= Net.MaxCharacters ? "slot"
            : null;
        if (error == null)
            lock (host.Gate) error = host.Enter(this, account!.Id, hello, out _world, out _player, account.IsStaff);
        if (error != null)
        {
            await SendAsync(new ErrorMsg { Code = error }, cancel);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, error, cancel);
            return;
        }
        // The pump starts only after Enter, so the welcome that Enter queues first is the first
        // message sent.
        var pump = PumpAsync(cancel);
        try
        {
            // Repeated hellos are ignored, and messages are dropped once this connection no longer
            // plays the player; a close ends the loop.
            while (await ReceiveAsync(cancel) is { } text)
                if (Net.ParseClient(text) is { } message and not HelloMsg)
                    lock (host.Gate)
                        if (host.Plays(this, _world, _player)) _world.Handle(_player, message);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        // Disconnect does nothing when a newer connection owns the player, so a session that was
        // taken over leaves the character in the world.
        lock (host.Gate) host.Disconnect(this, _world, _player);
        await pump;
        // This answers the client's close handshake; an aborted or already closed socket is left
        // alone.
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }

    /// <summary>Sends what the world leaves in the player's outbox until the socket closes or
    /// another connection takes the player over or the world kicks it.</summary>
    private async Task PumpAsync(CancellationToken cancel)
    {
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                bool takenOver;
                lock (host.Gate) takenOver = host.TakenFrom(this, _player) || _player.Kicked;
                // Ownership and kicks are checked about every 10 ms, between outbox drains.
                if (takenOver) { socket.Abort(); return; }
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
        // Messages larger than 64 KiB arrive over several reads and are put together in the stream
        // until EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var all = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancel);
            // A close frame returns null and discards any partly received message.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            all.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(all.ToArray());
        }
    }
}
