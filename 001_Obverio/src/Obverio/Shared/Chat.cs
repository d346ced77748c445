using System.Collections.Concurrent;

namespace Obverio.Shared;

/// <summary>
/// Das Chatsystem des Servers. Die Zielgruppe jeder Botschaft folgt dem Kanal:
/// Karten-Chat an die Umgebung, «Allgemein» an das eigene Koenigreich, Gilde und
/// Gruppe an die eigenen Mitglieder, «GM» und «King» an alle.
/// Zwischen Koenigreichen wird jede Botschaft pro Hoerer nach seiner Sprachkenntnis maskiert.
/// </summary>
public sealed class ChatHub
{
    public const string KingItem = "kingchat";

    /// <summary>
    /// Used as a concurrent set of joined players; the byte value is ignored, so Join twice keeps
    /// one entry.
    /// </summary>
    private readonly ConcurrentDictionary<ServerPlayer, byte> _players = new();
    /// <summary>
    /// Incremented once per delivered message and used as the masking seed, so repeats of the same
    /// text mask differently.
    /// </summary>
    private int _serial;
    /// <summary>
    /// Defaults to a directory without guilds, so the guild channel is refused until a real one is
    /// set.
    /// </summary>
    public IGuildDirectory Guilds { get; set; } = new NoGuilds();

    /// <summary>Alle angemeldeten Spieler.</summary>
    public IEnumerable<ServerPlayer> Everyone => _players.Keys;

    public void Join(ServerPlayer player) => _players[player] = 0;
    public void Leave(ServerPlayer player) => _players.TryRemove(player, out _);

    /// <summary>Die Gruppe des Senders; leer ohne Gruppe.</summary>
    public IEnumerable<ServerPlayer> PartyAudience(ServerPlayer sender) =>
        sender.Party?.Members ?? Enumerable.Empty<ServerPlayer>();

    /// <summary>
    /// Ob eine Botschaft gegeben werden kann; leer, wenn ja, sonst der Fehlercode. Die Pruefung geht
    /// vor der Zustellung, denn eine abgelehnte Botschaft darf keinen Gegenstand verbrauchen.
    /// </summary>
    public string Check(ServerPlayer sender, ChatChannel channel) => channel switch
    {
        ChatChannel.Guild when string.IsNullOrEmpty(Guilds.GuildOf(sender)) => "chat_no_guild",
        ChatChannel.Party when sender.Party is null => "chat_no_party",
        ChatChannel.Gm when !sender.IsStaff => "chat_not_staff",
        ChatChannel.King when !sender.IsStaff && sender.Sheet.Inventory.Find(KingItem) < 0 => "chat_no_king",
        _ => "",
    };

    /// <summary>
    /// Stellt eine Botschaft allen Hoerern des Kanals zu, die den Sender nicht blockieren;
    /// liefert den Fehlercode oder leer.
    /// </summary>
    public string Deliver(ServerPlayer sender, ChatChannel channel, string text, ItemLink? link,
        IEnumerable<ServerPlayer> nearby)
    {
        // Checked before the audience is built and before any item is removed, so a refused
        // message costs nothing.
        var refusal = Check(sender, channel);
        if (refusal.Length > 0) return refusal;

        var audience = Audience(sender, channel, nearby);
        // Staff send on this channel for free; everyone else loses one item per message, after
        // Check has confirmed they hold one.
        if (channel == ChatChannel.King && !sender.IsStaff)
        {
            // Ohne Teamrecht verbraucht jede Botschaft einen Gegenstand.
            sender.Sheet.Inventory.RemoveOne(sender.Sheet.Inventory.Find(KingItem));
            sender.SheetDirty = true;
        }

        var serial = Interlocked.Increment(ref _serial);
        var language = Languages.OfKingdom(sender.Sheet.Kingdom);
        // Block lists are compared by lower-cased name, so blocking is case-insensitive only if
        // entries are stored lower-cased.
        var key = sender.Sheet.Name.ToLowerInvariant();

        // Pro Verstaendnisgrad nur einmal maskieren, damit alle Hoerer denselben Schleier sehen.
        var byPercent = new Dictionary<int, ChatMsg>();
        // Distinct guards against a player listed twice in nearby or a party, which would
        // otherwise receive the message twice.
        foreach (var listener in audience.Distinct())
        {
            // The sender always gets their own copy, and the king channel ignores blocks.
            if (listener != sender && channel != ChatChannel.King && IsBlocking(listener, key)) continue;
            // Staff and king messages are never masked; an all-languages boost on either side also
            // lifts masking.
            var crosses = !(channel is ChatChannel.Gm or ChatChannel.King)
                         && listener.Sheet.Kingdom != sender.Sheet.Kingdom
                         && !listener.Sheet.Boosts.Has(BoostKind.AllLanguages)
                         && !sender.Sheet.Boosts.Has(BoostKind.AllLanguages);
            var percent = crosses
                ? LanguageWriting.Percent(sender.Sheet.Languages, sender.Sheet.Kingdom,
                                          listener.Sheet.Languages, listener.Sheet.Kingdom)
                : 100;
            // Listeners with the same percent share one ChatMsg instance, so the same words are
            // hidden for all of them.
            if (!byPercent.TryGetValue(percent, out var message))
            {
                message = new ChatMsg
                {
                    From = sender.Sheet.Name, FromId = sender.Id, Channel = channel, Link = link,
                    Text = percent >= 100 ? text : ChatMasking.Mask(text, percent, serial),
                };
                byPercent[percent] = message;
            }
            listener.Send(message);
        }
        return "";
    }

    private IEnumerable<ServerPlayer> Audience(ServerPlayer sender, ChatChannel channel,
                                               IEnumerable<ServerPlayer> nearby)
    {
        switch (channel)
        {
            case ChatChannel.Kingdom:
                // The audience is copied to a list so a Join or Leave during delivery does not
                // change it mid-loop.
                return Everyone.Where(p => p.Sheet.Kingdom == sender.Sheet.Kingdom).ToList();
            case ChatChannel.Guild:
                var guild = Guilds.GuildOf(sender);
                // With no guild both sides can be empty, but Check refuses that case before this
                // runs.
                return Everyone.Where(p => Guilds.GuildOf(p) == guild).ToList();
            case ChatChannel.Party:
                return PartyAudience(sender).ToList();
            case ChatChannel.Gm:
            case ChatChannel.King:
                return Everyone.ToList();
            default:
                return nearby.ToList();
        }
    }

    private static bool IsBlocking(ServerPlayer listener, string senderKey)
    {
        // Locks on the listener's own set, so any code editing Blocked must take the same lock.
        lock (listener.Blocked) return listener.Blocked.Contains(senderKey);
    }
}

/// <summary>Eine Zeile im Chatprotokoll.</summary>
public record ChatMessage(
    ChatKind Kind,
    string Sender,
    string Text,
    ItemLink? Link = null,
    ChatChannel Channel = ChatChannel.Normal);

/// <summary>
/// Das Chatprotokoll; nur die letzten Botschaften bleiben erhalten.
/// </summary>
public sealed class ChatLog
{
    private const int MaxMessages = 100;
    private readonly List<ChatMessage> _messages = new();
    public event Action<ChatMessage>? Added;

    public IReadOnlyList<ChatMessage> Messages => _messages;

    public void Add(ChatMessage message)
    {
        _messages.Add(message);
        // Drops the oldest entry once the log exceeds 100, so it never holds more than 100 lines.
        if (_messages.Count > MaxMessages) _messages.RemoveAt(0);
        Added?.Invoke(message);
    }

    public void AddSystem(string text) => Add(new ChatMessage(ChatKind.System, "", text));
}

/// <summary>Sprachangleichung: was ein Hoerer von einer fremden Botschaft versteht.</summary>
public static class ChatMasking
{
    /// <summary>
    /// Bei weniger als 100 Prozent bleibt nur ein Teil der Woerter lesbar — der Rest wird durch
    /// Fragezeichen ersetzt. Welche Woerter erhalten bleiben, haengt von Wort, Position und dem
    /// Startwert der Botschaft ab und aendert sich deshalb nicht pro Empfaenger.
    /// </summary>
    public static string Mask(string text, int percent, int seed)
    {
        // A null text yields an empty string, not null.
        if (string.IsNullOrEmpty(text) || percent >= 100) return text ?? "";
        var result = new System.Text.StringBuilder(text.Length);
        int index = 0, start = 0;
        // Uses <= so a trailing space still yields a final empty word; empty words stay empty, so
        // "a  b" keeps both spaces.
        while (start <= text.Length)
        {
            var end = text.IndexOf(' ', start);
            if (end < 0) end = text.Length;
            var word = text.Substring(start, end - start);
            // Percent 0 hides every word; otherwise a word stays readable when its hash mod 100 is
            // below percent, e.g. hash 1234 at 40 percent gives 34 < 40, readable.
            var readable = percent > 0 && word.Length > 0 && Hash(word, seed, index) % 100 < percent;
            // Hidden words keep their length as question marks, so "Hallo Welt" can become "?????
            // Welt".
            result.Append(readable ? word : new string('?', word.Length));
            if (end < text.Length) result.Append(' ');
            index++;
            start = end + 1;
        }
        return result.ToString();
    }

    private static uint Hash(string word, int seed, int index)
    {
        // FNV-1a over the characters, then the seed and word position are mixed in, so the same
        // word at another position can mask differently.
        uint h = 2166136261;
        foreach (var c in word) h = (h ^ c) * 16777619;
        h = (h ^ (uint)seed) * 16777619;
        h = (h ^ (uint)index) * 16777619;
        // Folds high bits into the low ones so mod 100 depends on the whole hash.
        h ^= h >> 15;
        return h;
    }
}

public static class ChatParser
{
    /// <summary>
    /// Liest das Kanalpraefix aus der Nachricht: <c>!</c> Allgemein, <c>%</c> Gilde, <c>/g</c> Gruppe,
    /// <c>/gm</c> als Teammitglied an alle, <c>/king</c> an alle. Ohne gueltiges Praefix liefert sie false,
    /// und der Kanal bleibt der Kartenchat.
    /// </summary>
    public static bool Parse(string? input, out ChatChannel channel, out string text)
    {
        text = (input ?? "").Trim();
        channel = ChatChannel.Normal;
        // Whitespace-only input counts as map chat with empty text.
        if (text.Length == 0) return false;
        // The single-character prefixes need no following space, so "!hi" goes to the kingdom.
        if (text[0] == '!')      { channel = ChatChannel.Kingdom; text = text[1..].Trim(); return true; }
        if (text[0] == '%')      { channel = ChatChannel.Guild;   text = text[1..].Trim(); return true; }
        if (text[0] != '/')      return false;
        var space = text.IndexOf(' ');
        var word = space < 0 ? text : text[..space];
        var rest = space < 0 ? "" : text[(space + 1)..].Trim();
        // Slash commands are matched case-insensitively and must be followed by a space or end the
        // input.
        var parsed = word.ToLowerInvariant() switch
        {
            "/gruppe" or "/g" => (ChatChannel?)ChatChannel.Party,
            "/gm"             => ChatChannel.Gm,
            "/king"           => ChatChannel.King,
            _                 => null,
        };
        // An unknown slash command returns false with the trimmed input left as text on the map
        // channel.
        if (parsed is null) return false;
        channel = parsed.Value;
        text    = rest;
        return true;
    }

    /// <summary>Das Praefix, das den Kanal zurueckholt; der Kartenchat braucht keines.</summary>
    public static string Prefix(ChatChannel channel) => channel switch
    {
        ChatChannel.Kingdom => "!",
        ChatChannel.Guild   => "%",
        ChatChannel.Party   => "/g ",
        _                   => "",
    };
}
