using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HttpClient = System.Net.Http.HttpClient;

/// <summary>Die Verbindung zum Obverio-Server: Anmelden, Abmelden, Spielstand.</summary>
public static class ServerClient
{
    public const string DefaultUrl = "https://obverio.games-portal.example";
    private const string AccountFile = "user://account.dat";
    private const int Slot = 0;

    /// <summary>Adresse des Servers. Im Release-Spiel immer <see cref="DefaultUrl"/>. <c>OBVERIO_SERVER</c> überschreibt sie für die Entwicklung.</summary>
    public static string BaseUrl
    {
        get
        {
            string url = DebugEnv.Get("OBVERIO_SERVER");
            return string.IsNullOrEmpty(url) ? DefaultUrl : url.TrimEnd('/');
        }
    }

    /// <summary>Das Anmelden gilt im Release immer. In der Entwicklung nur mit <c>OBVERIO_LOGIN=1</c>.</summary>
    public static bool Enabled => OS.HasFeature("template") || DebugEnv.Get("OBVERIO_LOGIN") == "1";

    /// <summary>Ob ein Spielstart ohne Konto zulässig ist: in der Entwicklung immer, im Release nur mit <c>OBVERIO_OFFLINE=1</c>.</summary>
    public static bool OfflineAllowed => !OS.HasFeature("template") || DebugEnv.Get("OBVERIO_OFFLINE") == "1";

    private static AccountState Account => GameSession.Account;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Der „Konto einrichten"-Link der Startseite. Der Standard gilt auch offline; liefert
    /// <c>/api/status</c> einen Link, ersetzt er ihn.</summary>
    public static string RegisterUrl { get; private set; } = "https://www.games-portal.example/homepage/moduls/login.php";

    /// <summary>Ein Wert aus den Stärken eines Charakters; fehlt er, gilt 0.</summary>
    private static int Reading(string name, ref JsonElement status) =>
        status.TryGetProperty(name, out var value) && value.TryGetInt32(out int reading) ? reading : 0;

    private static HttpRequestMessage Request(HttpMethod method, string path, string? body = null)
    {
        var request = new HttpRequestMessage(method, BaseUrl + path);
        if (Account.LoggedIn)
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Account.Token);
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>Meldet mit Name und Passwort an. Im Erfolgsfall
    /// stehen Kennung und Sitzungsmarke in <c>Account</c>.</summary>
    /// <param name="remember">Angemeldet bleiben: die Sitzung auf dem Gerät merken.</param>
    public static async Task<LoginOutcome> LoginAsync(string name, string password, bool remember = true)
    {
        try
        {
            string body = JsonSerializer.Serialize(new { name, password });
            // The bearer header is added only when already logged in, so a second login sends the
            // old token along with the credentials.
            using var response = await Http.SendAsync(Request(HttpMethod.Post, "/api/login", body));
            if (response.IsSuccessStatusCode)
            {
                string text = await response.Content.ReadAsStringAsync();
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                // A missing token, id, name or role property throws KeyNotFoundException, which
                // lands in the general catch and reports ServerError; the fields assigned before
                // it stay changed.
                Account.Token = root.GetProperty("token").GetString() ?? "";
                Account.Id = root.GetProperty("id").GetInt32();
                Account.Name = root.GetProperty("name").GetString() ?? name;
                Account.Role = root.GetProperty("role").GetString() ?? "player";
                // Without remember, any file from an earlier remembered login is removed as well,
                // so the next start cannot resume it.
                if (remember)
                    SaveAccount();
                else
                    DeleteAccountFiles();   // auch ein zuvor gemerktes Konto gilt damit nicht mehr
                return LoginOutcome.Ok;
            }
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => LoginOutcome.WrongCredentials,
                HttpStatusCode.Forbidden => LoginOutcome.Banned,
                HttpStatusCode.TooManyRequests => LoginOutcome.TooMany,
                _ => LoginOutcome.ServerError,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return LoginOutcome.NoConnection;
        }
        catch (Exception ex)
        {
            GD.PushWarning("Anmeldung: " + ex.Message);
            return LoginOutcome.ServerError;
        }
    }

    /// <summary>Stellt die gemerkte Sitzung wieder her — einmal je Spielstart.</summary>
    public static async Task<ResumeOutcome> ResumeAsync()
    {
        // Called again after a successful resume or login, this returns at once without asking the
        // server.
        if (Account.LoggedIn)
            return ResumeOutcome.Valid;
        var saved = ReadSavedAccount();
        if (saved == null)
        {
            DeleteAccountFiles();   // weder gemerkt noch zurückgewiesen
            return ResumeOutcome.None;
        }
        try
        {
            var request = Request(HttpMethod.Get, "/api/me");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + saved.Token);
            using var response = await Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                using var me = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // The stored id and role are kept; only the name is taken from the server reply,
                // falling back to the stored one when it is null.
                Account.Token = saved.Token;
                Account.Id = saved.Id;
                Account.Name = me.RootElement.GetProperty("name").GetString() ?? saved.Name;
                Account.Role = saved.Role;
                SaveAccount();      // mit dem Namen, unter dem das Konto gerade geführt wird
                return ResumeOutcome.Valid;
            }
            // Any non-success status, not only 401, discards the remembered session.
            DeleteAccountFiles();
            return ResumeOutcome.Invalid;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only transport failures keep the file; a malformed reply body throws out of this
            // method uncaught.
            return ResumeOutcome.NoConnection;   // nicht löschen — der Server war nur kurz weg
        }
    }

    /// <summary>Der Name des gemerkten Kontos — nur für die Begrüßung und die Anmeldemaske;
    /// ob eine Marke noch gilt, entscheidet allein der Server beim Wiederherstellen.</summary>
    public static string SavedName() => ReadSavedAccount()?.Name ?? "";

    /// <summary>Der <c>/api/status</c>-Stand: Registrierungs-Link, Servername, Belegung je Kanal,
    /// Kanalgröße und Serverzeit. Ohne Antwort bleiben die
    /// Vorgaben stehen — so läuft das Spiel auch mit ausgefallenem Server.</summary>
    public static async Task FetchStatusAsync()
    {
        try
        {
            // Sent without Request, so no token is attached; the status is read the same whether
            // logged in or not.
            using var response = await Http.GetAsync(BaseUrl + "/api/status");
            if (!response.IsSuccessStatusCode) return;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (document.RootElement.TryGetProperty("registerUrl", out var url))
            {
                var value = url.GetString();
                if (!string.IsNullOrEmpty(value))
                    RegisterUrl = value;
            }
            // An empty or null name leaves the previous server name, as with the register link.
            if (document.RootElement.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } serverName)
                GameSession.ServerName = serverName;
            if (document.RootElement.TryGetProperty("channels", out var channels) && channels.ValueKind == JsonValueKind.Array)
            {
                // At most six channels are kept; extra entries are skipped and non-integer entries
                // leave their slot at 0, while the index still advances so later channels keep
                // their position.
                var counts = new int[6];
                int index = 0;
                foreach (var channel in channels.EnumerateArray())
                {
                    if (index < counts.Length && channel.TryGetInt32(out int count))
                        counts[index] = count;
                    index++;
                }
                GameSession.ChannelPlayers = counts;
            }
            // Zero or negative capacities are ignored, so the previous value stays and a divisor
            // taken from it cannot become zero.
            if (document.RootElement.TryGetProperty("channelCapacity", out var capacity) && capacity.TryGetInt32(out int limit) && limit > 0)
                GameSession.ChannelCapacity = limit;
            // die Serverzeit als Abstand zur Uhr des Geräts
            if (document.RootElement.TryGetProperty("time", out var clock) && clock.TryGetDateTime(out var serverTime))
                GameSession.ServerClockOffset = serverTime.ToUniversalTime() - DateTime.UtcNow;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Die Charaktere der angemeldeten Kennung mit Stufe, Klasse, Reich, Stärken, Zweig, Gilde und geplanter Löschung.
    /// <c>null</c>: nicht erreichbar; ein leeres Ergebnis: noch keiner.</summary>
    public static async Task<List<CharacterEntry>?> ListCharactersAsync()
    {
        try
        {
            using var response = await Http.SendAsync(Request(HttpMethod.Get, "/api/characters"));
            if (!response.IsSuccessStatusCode)
                return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var characters = new List<CharacterEntry>();
            // EnumerateArray throws InvalidOperationException when the root is not an array; the
            // catch below turns that into null.
            foreach (var character in document.RootElement.EnumerateArray())
            {
                StatsSnapshot? snapshot = null;
                // fehlt das Feld oder ist es kein Objekt, bleibt der Charakter ohne Stärken
                if (character.TryGetProperty("stats", out var stats) && stats.ValueKind == JsonValueKind.Object)
                    snapshot = new StatsSnapshot { Level = character.GetProperty("level").GetInt32(),
                        Strength = Reading("strength", ref stats), Intelligence = Reading("intelligence", ref stats),
                        Defense = Reading("defense", ref stats), Vitality = Reading("vitality", ref stats) };
                // A missing required property throws KeyNotFoundException, and the whole list then
                // comes back as null rather than a partial list.
                characters.Add(new CharacterEntry(
                    character.GetProperty("slot").GetInt32(),
                    character.GetProperty("name").GetString() ?? "",
                    (ClassId)character.GetProperty("class").GetInt32(),
                    (KingdomId)character.GetProperty("kingdom").GetInt32(),
                    character.GetProperty("level").GetInt32(),
                    snapshot,
                    // fehlt das Feld, bleibt der Zweig leer
                    character.TryGetProperty("branch", out var branch) && branch.ValueKind == JsonValueKind.String ? branch.GetString() ?? "" : "",
                    // fehlt das Feld, ohne Gilde
                    character.TryGetProperty("guild", out var guild) && guild.ValueKind == JsonValueKind.String ? guild.GetString() ?? "" : "",
                    // die geplante Löschung — ohne Angabe keine
                    character.TryGetProperty("deleteAt", out var dropping) && dropping.ValueKind == JsonValueKind.String && dropping.TryGetDateTime(out var due) ? due.ToUniversalTime() : null));
            }
            return characters;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null on success, otherwise the server's error code or one of the fallbacks from
    /// PostForErrorAsync.
    /// </summary>
    public static async Task<string?> DeleteCharacterAsync(int slot, string code) =>
        await PostForErrorAsync($"/api/characters/{slot}/delete",
            new StringContent(JsonSerializer.Serialize(new { code }), Encoding.UTF8, "application/json"));

    /// <summary>Nimmt die vorgemerkte Löschung zurück.</summary>
    public static async Task<string?> CancelDeleteCharacterAsync(int slot) =>
        await PostForErrorAsync($"/api/characters/{slot}/delete/cancel", null);

    /// <summary>Sendet ab und liefert die Fehlerkennung aus der Antwort — <c>null</c> bei Erfolg.</summary>
    private static async Task<string?> PostForErrorAsync(string path, HttpContent? content)
    {
        try
        {
            // The body is set after Request builds the message so that any HttpContent can be
            // passed, including null for no body.
            var request = Request(HttpMethod.Post, path);
            request.Content = content;
            using var response = await Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
                return null;
            try
            {
                // An empty or non-JSON error body throws JsonException; that is caught below and
                // falls through to the status-based code.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                    return error.GetString();
            }
            catch (JsonException) { /* keine Fehlerkennung */ }
            // Without an error field only 429 is told apart; every other failing status is
            // reported as unreachable.
            return response.StatusCode == HttpStatusCode.TooManyRequests ? "too_many_attempts" : "unreachable";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "unreachable";
        }
    }

    public static async Task LogoutAsync()
    {
        if (Account.LoggedIn)
        {
            try
            {
                // The reply is not inspected; the local session is cleared whatever the server
                // answers.
                using var response = await Http.SendAsync(Request(HttpMethod.Post, "/api/logout"));
            }
            catch (Exception) { /* offline: trotzdem abmelden */ }
        }
        // Runs even when the server call failed, so logging out always removes the remembered
        // session from the device.
        ClearAccount();
    }

    /// <summary>Schlüssel der gemerkten Sitzungsmarke. Manipulationserschwernis, kein echter Schutz.</summary>
    private static string AccountKey => "obverio-merker-v1|" + OS.GetUniqueId() + "|ACCOUNT_KEY_SALT_PLACEHOLDER";

    /// <summary>Die gemerkte Sitzung; fehlt sie oder ist sie unlesbar, <c>null</c>.</summary>
    private static AccountState? ReadSavedAccount()
    {
        if (!FileAccess.FileExists(AccountFile)) return null;
        try
        {
            // A wrong key or a damaged file makes this return null, which counts as no saved
            // session.
            using var file = FileAccess.OpenEncryptedWithPass(AccountFile, FileAccess.ModeFlags.Read, AccountKey);
            if (file == null) return null;
            var saved = JsonSerializer.Deserialize<AccountState>(file.GetAsText());
            // Tokens shorter than 32 characters are treated as no saved session.
            return saved != null && saved.Token is { Length: >= 32 } ? saved : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Übernimmt die gemerkte Sitzung ohne Rückfrage beim Server in den Kontostand.</summary>
    private static void LoadAccount()
    {
        // An account already in memory is never overwritten from the file.
        if (Account.LoggedIn) return;
        var saved = ReadSavedAccount();
        if (saved == null)
        {
            DeleteAccountFiles();   // weder gemerkt noch zurückgewiesen
            return;
        }
        Account.Token = saved.Token;
        Account.Id = saved.Id;
        Account.Name = saved.Name;
        Account.Role = saved.Role;
    }

    private static void SaveAccount()
    {
        // Overwrites the whole file; if it cannot be opened the session is simply not remembered
        // and nothing is reported.
        using var file = FileAccess.OpenEncryptedWithPass(AccountFile, FileAccess.ModeFlags.Write, AccountKey);
        if (file == null) return;
        file.StoreString(JsonSerializer.Serialize(new AccountState
            { Token = Account.Token, Id = Account.Id, Name = Account.Name, Role = Account.Role }));
    }

    /// <summary>Löscht die gemerkte Sitzung — auch die ältere Datei <c>account.json</c>.</summary>
    private static void DeleteAccountFiles()
    {
        // Both the current encrypted file and the older plain file are removed, so no earlier
        // session survives.
        foreach (string path in new[] { AccountFile, "user://account.json" })
        {
            if (FileAccess.FileExists(path))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
        }
    }

    public static void ClearAccount()
    {
        Account.Token = ""; Account.Id = 0; Account.Name = ""; Account.Role = "player";
        DeleteAccountFiles();
    }

    // === Spielstand ===

    /// <summary>Den Spielstand vom Server laden; <c>null</c>, falls es keinen gibt oder der Server nicht erreichbar ist.</summary>
    public static async Task<string?> DownloadSaveAsync()
    {
        try
        {
            // Always fetches character slot 0.
            using var response = await Http.SendAsync(Request(HttpMethod.Get, $"/api/characters/{Slot}"));
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Prüft die Spieldaten-Versionen und lädt, was abweicht, nach <c>user://serverdata/</c>. Fällt der Server
    /// aus, bleiben die lokalen Dateien stehen.</summary>
    public static async Task SyncDataAsync()
    {
        try
        {
            // One 12 second budget covers the index and every file download together, on top of
            // the 15 second per-request timeout.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            string indexJson = await Http.GetStringAsync(BaseUrl + "/data/index", cancel.Token);
            var index = JsonSerializer.Deserialize<List<DataIndexEntry>>(indexJson, Json) ?? new List<DataIndexEntry>();
            var versions = ServerData.ReadVersions();
            bool changed = false;
            foreach (var entry in index)
            {
                // nur reine Dateinamen, keine Pfade vom Server
                if (entry.Name.Contains('/') || entry.Name.Contains('\\') || !entry.Name.EndsWith(".json", StringComparison.Ordinal))
                    continue;
                // A file is fetched again when its version differs or when the local copy is gone
                // even though the version matches.
                if (versions.Files.TryGetValue(entry.Name, out int known) && known == entry.Version && ServerData.Has(entry.Name))
                    continue;
                string body = await Http.GetStringAsync(BaseUrl + "/data/" + entry.Name, cancel.Token);
                // Parse throws on invalid JSON before Write, so a broken download never replaces
                // the local file.
                using var check = JsonDocument.Parse(body);   // nur parsbare JSON ablegen
                ServerData.Write(entry.Name, body);
                versions.Files[entry.Name] = entry.Version;
                changed = true;
            }
            // An error in the middle aborts the loop before this line, so files already written
            // stay on disk with their old version entry and are fetched again next time.
            if (changed)
                ServerData.WriteVersions(versions);
        }
        catch (Exception ex)
        {
            GD.PushWarning("Spieldaten vom Server nicht aktualisiert: " + ex.Message);
        }
    }

    private sealed class DataIndexEntry
    {
        public string Name { get; set; } = "";
        public int Version { get; set; }
    }
}
