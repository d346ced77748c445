using Godot;

/// <summary>
/// Chat auf dem Bildschirm: nimmt Durchsage und System-Nachricht entgegen, hängt sie ins Protokoll und
/// lässt den Kopf eigener Chat-Sätze ihre Blase zeigen. Szenenübergreifend im Spiel — eine einzige
/// Einlaufstelle.
/// </summary>
public static class ChatPresenter
{
    private const float PlayerHeadHeight = 1.26f;   // Kopf-Anker, wie bei den eigenen Schriften

    /// <summary>Durchsage vom Server; System-Stimmen (Beute-Karussell) erkennt der Server am Ort.</summary>
    public static void Receive(ChatMsg message)
    {
        // Blocking never applies to System messages, so server announcements always get through.
        if (message.Channel != ChatChannel.King && PlayerBlocks.IsBlocked(message.From))
        {
            return;
        }
        // The loot sender is replaced by a localized name and its tab-separated payload by
        // readable text, keeping channel and sender id.
        if (message.From == "[Beute]")
        {
            message = new ChatMsg
            {
                From = TKeys.Tr("LOOT_ROLL_SENDER"),
                Text = RollText(message.Text),
                Channel = message.Channel,
                FromId = message.FromId,
            };
        }
        // Cleaned before display; the result may be null, which later allows a bubble.
        ItemLink link = ItemLinkRules.Clean(message.Link);
        Show(new ChatMessage(ChatKind.Normal, message.From, message.Text ?? "", link, message.Channel), message.FromId);
    }

    private static string RollText(string raw)
    {
        // Format: item id, winner, then name/roll pairs, e.g. "sword\tAna\tAna\t87\tBo\t12" ->
        // "<name>: Ana 87, Bo 12 -> Ana". With fewer than two fields the raw text is shown
        // unchanged.
        string[] parts = (raw ?? "").Split('\t');
        if (parts.Length < 2)
        {
            return raw ?? "";
        }
        ItemInfo item = ItemDatabase.Get(parts[0]);
        string name = item == null ? parts[0] : TKeys.Tr(item.NameKey);
        var rolls = new System.Collections.Generic.List<string>();
        // An odd trailing field without a partner is dropped.
        for (int i = 2; i + 1 < parts.Length; i += 2)
        {
            rolls.Add($"{parts[i]} {parts[i + 1]}");
        }
        return $"{name}: {string.Join(", ", rolls)} -> {parts[1]}";
    }

    public static void Show(ChatMessage message, int fromId)
    {
        // System messages go to the log as a single pre-tagged line with no sender plus a banner,
        // and never a bubble.
        if (message.Channel == ChatChannel.King)
        {
            // Server-Heroldsruf (König-System): systemweit, mit Banderole über dem Bildschirm.
            GameSession.Chat.Add(new ChatMessage(ChatKind.System, "",
                ChatStyle.Tag(ChatChannel.King) + message.Sender + " : " + message.Text, null, ChatChannel.King));
            KingBanner.Show(message.Text);
            return;
        }

        GameSession.Chat.Add(message);
        // Blase nur, wenn der Ton wirklich am Körper sitzt (Beschriftung p/normal) — andere Orte stehen
        // nur im Protokoll, wie bisher; Links ebenfalls (Leitlinie "Item-Links").
        if (message.Channel == ChatChannel.Normal && message.Link == null && message.Text.Length > 0)
        {
            // An id of 0 counts as the local player, as does the player's own online id.
            bool own = fromId == 0 || fromId == Online.PlayerId;
            // Head may be null for a remote player not in the world; SpeechBubble.Show receives it
            // as is.
            Node3D head = own ? Player.Current : OnlineWorld.Instance?.PlayerNode(fromId);
            SpeechBubble.Show(head, PlayerHeadHeight, message.Text);
        }
    }

    /// <summary>Untertitel für die Chat-Absagen des Servers (Leitlinie "Schreiben, wo man steht").</summary>
    public static string ErrorText(string code)
    {
        // Unknown codes return null, so callers must handle a missing text.
        return code switch
        {
            "chat_no_guild" => TKeys.Tr("CHAT_ERR_NO_GUILD"),
            "chat_no_party" => TKeys.Tr("CHAT_ERR_NO_PARTY"),
            "chat_not_staff" => TKeys.Tr("CHAT_ERR_NOT_STAFF"),
            "chat_no_king" => TKeys.Tr("CHAT_ERR_NO_KING"),
            "chat_rate" => TKeys.Tr("CHAT_ERR_RATE"),
            _ => null,
        };
    }
}
