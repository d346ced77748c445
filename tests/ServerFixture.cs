/*
 * Runs the world server as a child dotnet process on a free loopback port with its own temporary
 * saves folder, and gives tests helpers to reach it over HTTP and WebSocket. The constructor
 * writes an account with the gm role into the saves folder before the process starts, then blocks
 * until the server answers HTTP; Dispose kills the process tree and deletes the folder. The HTTP
 * helpers log in and send bearer-token calls, while Client wraps one socket and reads whole
 * messages. The fixture is shared by a test collection, so the accounts and characters that one
 * test creates stay on the same server for the others.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Obverio;
using Obverio.Shared;
using Xunit;

namespace Obverio.Tests;

/// <summary>The world server started as its own process on loopback, with a fresh saves folder.</summary>
public sealed class ServerFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string Url;
    public readonly string Saves = Directory.CreateTempSubdirectory("obverio-saves").FullName;
    public readonly HttpClient Http = new();
    /// <summary>What the server wrote to its console, line by line.</summary>
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Output = new();
    private readonly Process _server;

    public ServerFixture()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped right away so the server
        // process can bind that number through OBVERIO_PORT.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // An operator's staff account: registered through the sign-in stand-in, then made "gm" in its file.
        var accounts = Path.Combine(Saves, "accounts.json");
        new SignIn(accounts).Login("Gamma", "secret", out _);
        // A plain text replace: it matches only when the file holds exactly "Role":"player" with
        // no spacing, and each such entry becomes gm.
        File.WriteAllText(accounts, File.ReadAllText(accounts).Replace("\"Role\":\"player\"", "\"Role\":\"gm\""));
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ObverioServer.dll"))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root,
        };
        start.Environment["OBVERIO_PORT"] = port.ToString();
        start.Environment["OBVERIO_SAVES"] = Saves;
        _server = Process.Start(start)!;
        _server.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        // Error output is read and dropped; both streams are redirected, and leaving one unread
        // could let the child block on a full pipe.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        // Polls up to 100 times, 100 ms apart, so for about 10 seconds. GetAsync throws only when
        // no connection is made, so any HTTP answer, even an error status, counts as started.
        for (int i = 0; i < 100; i++)
        {
            try { Http.GetAsync(Url + "/api/me").Wait(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("the server did not start");
    }

    /// <summary>
    /// Walks up from the test output folder to the first directory that holds Obverio.slnx; if none
    /// does, Parent becomes null and the loop throws a NullReferenceException.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Obverio.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>Logs in (registering a new name) and returns the answer.</summary>
    public async Task<JsonElement> LoginJsonAsync(string name, string password = "secret")
    {
        var response = await Http.PostAsJsonAsync(Url + "/api/login", new { name, password });
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>The character delete code that the sign-in stand-in "mailed" to a new account on the console.</summary>
    public async Task<string> DeleteCodeAsync(string name)
    {
        // Checks up to 50 times, with the 100 ms Task.Delay running in the loop's step, so for
        // about 5 seconds. Output keeps every line, so the oldest matching line wins, and the code
        // is its last space-separated word.
        for (int i = 0; i < 50; i++, await Task.Delay(100))
            if (Output.FirstOrDefault(line => line.StartsWith($"mail to {name}:")) is { } line) return line.Split(' ')[^1];
        throw new TimeoutException("no delete code for " + name);
    }

    public async Task<string> LoginAsync(string name, string password = "secret")
        => (await LoginJsonAsync(name, password)).GetProperty("token").GetString()!;

    /// <summary>A GET or POST with the account's token, answering the parsed body.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> CallAsync(HttpMethod method, string path, string token, object? body = null)
    {
        var request = new HttpRequestMessage(method, Url + path);
        request.Headers.Authorization = new("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body);
        var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The status is returned, not checked. An empty body gives default(JsonElement), whose
        // ValueKind is Undefined, and a body that is not JSON makes Parse throw.
        return (response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement : default);
    }

    public async Task<Client> ConnectAsync(HelloMsg hello)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(Url.Replace("http://", "ws://") + "/ws"), default);
        var client = new Client(socket);
        await client.SendAsync(hello);
        return client;
    }

    /// <summary>Logs in a new account and enters the world with a new character.</summary>
    public async Task<(Client Client, WelcomeMsg Welcome)> EnterNewAsync(string name, ClassId classId = ClassId.Warrior,
        KingdomId kingdom = KingdomId.Yellow)
    {
        var client = await ConnectAsync(new HelloMsg
        {
            Token = await LoginAsync(name), Create = new CreateRequest { Name = name, Class = classId, Kingdom = kingdom },
        });
        return (client, await client.ExpectAsync<WelcomeMsg>());
    }

    public void Dispose()
    {
        _server.Kill(true);
        _server.WaitForExit();
        Directory.Delete(Saves, true);
    }

    public sealed class Client(ClientWebSocket socket) : IDisposable
    {
        public Task SendAsync(ClientMsg message)
            => socket.SendAsync(Encoding.UTF8.GetBytes(Net.ToJson(message)), WebSocketMessageType.Text, true, default);

        /// <summary>The next message of type T, skipping others; fails after a few seconds.</summary>
        public async Task<T> ExpectAsync<T>(Func<T, bool>? match = null, int seconds = 5) where T : ServerMsg
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            var buffer = new byte[1 << 20];
            while (true)
            {
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    // Each receive writes after the bytes already read. One timeout token spans
                    // the whole call rather than each message, so a wait longer than the given
                    // seconds cancels the receive and throws.
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), timeout.Token);
                    count += result.Count;
                } while (!result.EndOfMessage);
                Assert.NotEqual(WebSocketMessageType.Close, result.MessageType);
                // Messages of another type, and those that fail match, are consumed and lost, so a
                // later ExpectAsync cannot see them.
                if (Net.ParseServer(Encoding.UTF8.GetString(buffer, 0, count)) is T message && (match == null || match(message)))
                    return message;
            }
        }

        public async Task CloseAsync()
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
            socket.Dispose();
        }

        public void Dispose() => socket.Dispose();
    }
}

/// <summary>
/// xUnit gives every class marked [Collection("server")] the same ServerFixture instance and does
/// not run those classes in parallel with each other.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
