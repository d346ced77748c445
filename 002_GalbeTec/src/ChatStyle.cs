using Godot;

/// <summary>
/// Sprach-Trennung im Chat (Entscheidung 6.1): jeder Ort eine fest zugeordnete Farbe, überall derselbe
/// Name. Reines Anzeige-Array — die Hexwerte sind Pinsel-Absichten, kein Balancing (Katalog-Leitlinie
/// "Farbe ist Anzeige").
/// </summary>
public static class ChatStyle
{
    public const string SystemHex = "ffd966";   // System-Hinweise: wie der Beute-Hinweis

    /// <summary>
    /// Anything else, including Normal, falls back to the default blue.
    /// </summary>
    public static string Hex(ChatChannel channel) => channel switch
    {
        ChatChannel.Kingdom => "ffb06b",
        ChatChannel.Guild => "8fe58f",
        ChatChannel.Party => "86b4ff",
        ChatChannel.Gm => "ffe94a",
        ChatChannel.King => SystemHex,
        _ => "9fd3ff",
    };

    public static Color ColorOf(ChatChannel channel) => new Color(Hex(channel));

    /// <summary>Beschriftung des Orts — Listenzeile und Absenderschild benennen ihn.</summary>
    public static string Tag(ChatChannel channel) => channel switch
    {
        ChatChannel.Kingdom => "[" + TKeys.Tr("CHAT_CH_KINGDOM") + "] ",
        ChatChannel.Guild => "[" + TKeys.Tr("CHAT_CH_GUILD") + "] ",
        ChatChannel.Party => "[" + TKeys.Tr("CHAT_CH_PARTY") + "] ",
        ChatChannel.Gm => "[" + TKeys.Tr("CHAT_CH_GM") + "] ",
        ChatChannel.King => "[" + TKeys.Tr("CHAT_CH_KING") + "] ",
        _ => "",
    };

    /// <summary>Absender in seiner Ortsfarbe + Beschriftung.</summary>
    public static string Who(ChatMessage message) =>
        $"[color=#{Hex(message.Channel)}]{Escape(Tag(message.Channel) + message.Sender)}[/color]";

    /// <summary>Chatzeile, jede mit ihrer Ortsfarbe.</summary>
    public static string Line(ChatMessage message)
    {
        // Gm lines are coloured whole, so the text is not tinted separately.
        if (message.Channel == ChatChannel.Gm)
        {
            // GM-Stimme: der ganze Ruf in Gelb, Absender und Satz eine Farbe.
            return $"[color=#{Hex(ChatChannel.Gm)}]{Escape(Tag(ChatChannel.Gm) + message.Sender)} : {Escape(message.Text)}[/color]";
        }
        string who = Escape(Tag(message.Channel) + message.Sender);
        string text = Escape(message.Text);
        // Satzfarbe leicht gedämpft — der Orts-Ton bleibt beim Absender.
        string body = message.Channel == ChatChannel.Normal ? text : $"[color=#{Tint(message.Channel)}]{text}[/color]";
        return $"[color=#{Hex(message.Channel)}]{who} :[/color] {body}";
    }

    /// <summary>Ortsfarbe, zur Hälfte mit Weiß gemischt.</summary>
    private static string Tint(ChatChannel channel)
    {
        Color color = ColorOf(channel);
        // Weight 0.55 moves 55% toward white, e.g. a red channel value of 0x86 (134) becomes about
        // 200.
        color = color.Lerp(Colors.White, 0.55f);
        // Written without alpha, to match the six-digit hex used in [color=#...].
        return color.ToHtml(false);
    }

    /// <summary>Zeile ohne Farb-Klammern: Beschriftung, Absender und Satz.</summary>
    public static string Plain(ChatMessage message)
    {
        // Unescaped and without colour; meant for places that do not parse BBCode.
        return Tag(message.Channel) + message.Sender + " : " + message.Text;
    }

    /// <summary>
    /// Null becomes empty; only '[' needs escaping for Godot's RichTextLabel BBCode.
    /// </summary>
    public static string Escape(string text) => (text ?? "").Replace("[", "[lb]");
}
