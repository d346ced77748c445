/*
 * Keeps one live websocket session to the world server. EnterAsync performs the handshake
 * directly: hello out, then the first reply read in place. Only after a welcome does it start the
 * background receive loop, and the lag pump if lag is set. The receive loop stamps each complete
 * message with a due time and queues it. The main thread pulls due messages through TryDequeue and
 * sends through Send. Leave cancels the shared token, which stops both background tasks and closes
 * the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// The client's live connection to the world server: a websocket plus one
/// background task that only ever puts complete messages into the inbox.
/// Everything that touches the scene tree remains on Godot's main thread.
/// </summary>
public static class Online
{
    public static bool Active { get; private set; }
    public static bool Lost { get; private set; }
    public static int PlayerId { get; private set; }

    /// <summary>
    /// Entries arrive in order, and their Due values never decrease because Millis is read once. So
    /// TryDequeue only needs to check the head.
    /// </summary>
    static readonly ConcurrentQueue<(long Due, ServerMsg Message)> Inbox =
        new ConcurrentQueue<(long Due, ServerMsg Message)>();
    // Sender lag keeps its own outbox and pump, so it never waits
    // behind the receive loop.
    static readonly ConcurrentQueue<(long Due, ClientMsg Message)> LagOutbox =
        new ConcurrentQueue<(long Due, ClientMsg Message)>();
    static ClientWebSocket _socket;
    static CancellationTokenSource _cancel;
    /// <summary>
    /// Every send on the socket passes through this lock, so the lag pump and direct sends never
    /// run two SendAsync calls on the socket at once.
    /// </summary>
    static readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);

    public static bool Wanted =>
        ServerClient.Enabled && GameSession.Account.LoggedIn;

    /// <summary>Error code from the server into the translated text for
    /// the login screen.</summary>
    public static string ErrorText(string code) => code switch
    {
        "name_taken" => TKeys.Tr("LOGIN_NAME_TAKEN"),
        "name_invalid" => string.Format(TKeys.Tr("NAME_ERR_CHARACTER"), 3, 20),
        "banned" => TKeys.Tr("LOGIN_BANNED"),
        "version" => TKeys.Tr("ONLINE_OLD"),
        "auth" => TKeys.Tr("LOGIN_FAILED"),
        "connect" => TKeys.Tr("ONLINE_FAILED"),
        _ => TKeys.Tr("ONLINE_FAILED") + " (" + code + ")",
    };

    /// <summary>http://host:port becomes ws://host:port/ws.</summary>
    public static string WebSocketUrl =>
        ServerClient.BaseUrl.Replace("https://", "wss://")
                            .Replace("http://", "ws://") + "/ws";

    /// <summary>
    /// Connects, says hello and waits for the welcome or an error. Null
    /// means the player is in; otherwise the error code comes back.
    /// </summary>
    public static async Task<string> EnterAsync(CreateRequest create = null)
    {
        Leave();
        _cancel = new CancellationTokenSource();
        var socket = new ClientWebSocket();
        try
        {
            // Linked to the session token, so a Leave during connecting cancels it as well as the
            // 15 second limit.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                _cancel.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            await socket.ConnectAsync(new Uri(WebSocketUrl), timeout.Token);
            await SendAsync(socket, new HelloMsg
            {
                Token = GameSession.Account.Token,
                Slot = GameSession.CharacterSlot,
                Channel = GameSession.Channel,
                Create = create,
            }, timeout.Token);
            // Read directly, before any receive loop exists, so the welcome or error cannot be
            // taken by another reader.
            var first = await ReceiveAsync(socket, timeout.Token);
            if (first is ErrorMsg error)
            {
                socket.Dispose();
                return error.Code;
            }
            if (first is not WelcomeMsg welcome)
            {
                socket.Dispose();
                return "connect";
            }
            _socket = socket;
            PlayerId = welcome.PlayerId;
            ServerSheet.Apply(welcome.Sheet, initial: true);
            // Out-of-range levels are pulled into 1..22: 0 becomes 1 and 30 becomes 22.
            GameSession.MapLevel = Math.Clamp(welcome.MapLevel, 1, 22);
            // A visit is recorded only for a valid kingdom other than the player's own. With own
            // kingdom 0, a MapKingdom of 1 gives a visit to 1, while 0, -1 or 3 give null.
            GameSession.VisitKingdom = welcome.MapKingdom >= 0
                && welcome.MapKingdom <= 2
                && welcome.MapKingdom != (int)GameSession.Kingdom
                ? (KingdomId?)welcome.MapKingdom : null;
            LoadingOverlay.SetTarget(GameSession.MapLevel, GameSession.MapKingdom);
            GameSession.SavedPosition = new Vector3(welcome.X, 0, welcome.Z);
            // Lost is reset here because a previous session's receive loop may have set it.
            Lost = false;
            Active = true;
            // Both tasks get the session token, so the Leave at the start of the next EnterAsync
            // stops them.
            _ = Task.Run(() => ReceiveLoopAsync(socket, _cancel.Token));
            if (OnlineLag.Millis > 0)
            {
                // Stale entries from an earlier lagged session are dropped before the new pump
                // starts.
                LagOutbox.Clear();
                _ = Task.Run(() => LagPumpAsync(socket, _cancel.Token));
            }
            return null;
        }
        catch (Exception error) when (
            error is OperationCanceledException ||
            error is WebSocketException ||
            error is HttpRequestException ||
            error is System.IO.IOException)
        {
            GD.PushWarning("Online: Verbindung fehlgeschlagen: " + error.Message);
            socket.Dispose();
            return "connect";
        }
    }

    public static void Send(ClientMsg message)
    {
        // _socket is read once, so the state check and the send use the same socket even if Leave
        // clears the field meanwhile.
        var socket = _socket;
        if (!Active || socket == null || socket.State != WebSocketState.Open) return;
        if (OnlineLag.Millis > 0)
        {
            // With lag on, the message only waits in LagOutbox; LagPumpAsync sends it later.
            LagOutbox.Enqueue((OnlineLag.Due, message));
            return;
        }
        _ = SendSafeAsync(socket, message);
    }

    public static bool TryDequeue(out ServerMsg message)
    {
        message = null;
        // With Millis 300, a message received at tick 1000 is due at 1300, and this returns false
        // until Now reaches 1300.
        if (!Inbox.TryPeek(out var due) || due.Due > OnlineLag.Now ||
            !Inbox.TryDequeue(out due)) return false;
        message = due.Message;
        return true;
    }

    /// <summary>
    /// Sender-side lag: holds this client's outgoing messages, in their
    /// original order, until the configured delay has passed. The server
    /// still hears the same sequence, just late.
    /// </summary>
    static async Task LagPumpAsync(ClientWebSocket socket, CancellationToken cancel)
    {
        try
        {
            while (!cancel.IsCancellationRequested && socket.State ==
                   WebSocketState.Open)
            {
                // Sends every due message in queue order, then polls again about 2 ms later.
                while (LagOutbox.TryPeek(out var next) && next.Due <= OnlineLag.Now &&
                       LagOutbox.TryDequeue(out next))
                    await SendAsync(socket, next.Message, cancel);
                await Task.Delay(2, cancel);
            }
        }
        catch (Exception error) when (
            error is OperationCanceledException or WebSocketException or
            ObjectDisposedException or InvalidOperationException) { }
    }

    public static void Leave()
    {
        // Active goes false first, so Send stops using the socket before it is cleared.
        Active = false;
        GameSession.VisitKingdom = null;
        var socket = _socket;
        _socket = null;
        // Cancelling before the loops notice the close makes ReceiveLoopAsync skip setting Lost,
        // so a deliberate leave is not reported as a lost connection.
        _cancel?.Cancel();
        // Clearing the inbox keeps messages from the old session out of the next one.
        Inbox.Clear();
        if (socket != null) _ = CloseSafeAsync(socket);
    }

    static async Task SendSafeAsync(ClientWebSocket socket, ClientMsg message)
    {
        try { await SendAsync(socket, message, CancellationToken.None); }
        catch (Exception error) when (
            error is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    static async Task CloseSafeAsync(ClientWebSocket socket)
    {
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                // The close handshake gets at most 2 seconds; the socket is disposed in any case.
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", close.Token);
            }
        }
        catch (Exception) { }
        finally { socket.Dispose(); }
    }

    static async Task SendAsync(ClientWebSocket socket, ClientMsg message,
        CancellationToken cancel)
    {
        // Serialized before waiting on the lock, so the lock is held only for the actual send.
        byte[] bytes = Encoding.UTF8.GetBytes(Net.ToJson(message));
        await SendLock.WaitAsync(cancel);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel);
        }
        finally { SendLock.Release(); }
    }

    static async Task<ServerMsg> ReceiveAsync(ClientWebSocket socket,
        CancellationToken cancel)
    {
        // Frames are gathered in 64 KiB reads until EndOfMessage and then parsed as one UTF-8
        // text.
        var buffer = new byte[64 * 1024];
        using var all = new System.IO.MemoryStream();
        do
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel);
            // A close frame yields null, which ends the receive loop.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            all.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Net.ParseServer(Encoding.UTF8.GetString(all.ToArray()));
        }
        while (all.Length <= 512L * 1024);
        // Once more than 512 KiB have been gathered without the message ending, this also returns
        // null and the receive loop stops.
        return null;
    }

    static async Task ReceiveLoopAsync(ClientWebSocket socket,
        CancellationToken cancel)
    {
        try
        {
            while (socket.State == WebSocketState.Open && !cancel.IsCancellationRequested)
            {
                ServerMsg message = await ReceiveAsync(socket, cancel);
                if (message == null) break;
                // Each message gets its due time when it is received, so receive lag counts from
                // arrival.
                Inbox.Enqueue((OnlineLag.Due, message));
            }
        }
        catch (Exception error) when (
            error is OperationCanceledException or WebSocketException or
            System.IO.IOException or ObjectDisposedException) { }
        // Any end without cancellation, such as a server close, an oversized message or a socket
        // error, marks the connection as lost.
        if (!cancel.IsCancellationRequested) Lost = true;
    }
}
