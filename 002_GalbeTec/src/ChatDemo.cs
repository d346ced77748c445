using Godot;

/// <summary>Fills the chat with one example message per tab, to check the layout.</summary>
public static class ChatDemo
{
    public static void RunIfRequested(Node3D hero)
    {
        if (DebugEnv.Get("OBVERIO_CHATDEMO") != "1") return;
        // Delayed one second, presumably so the chat UI exists; the timer belongs to the scene
        // tree, not the hero.
        hero.GetTree().CreateTimer(1).Timeout += () =>
        {
            // OBVERIO_TESTPLAYER names one of the test players who also speaks in the demo
            string line = DebugEnv.Get("OBVERIO_TESTPLAYER");
            Show(ChatChannel.Kingdom, "Rosa", "Hallo ins Reich!");
            Show(ChatChannel.Party, "Gero", "Treffen am Marktplatz");
            Show(ChatChannel.Guild, "Bernd", "Ich heile gleich");
            Show(ChatChannel.King, "Hüter", "Wartung um acht Uhr");
            // Falls back to the translated test name when no character name is set.
            ChatPresenter.Show(new ChatMessage(ChatKind.Normal,
                string.IsNullOrEmpty(GameSession.CharacterName) ? TKeys.Tr("TEST_HERO") : GameSession.CharacterName, "Guten Tag zusammen!"), 0);
            // the named test player gets a speech bubble and a line in the chat log
            RemotePlayer? bubble = TestPlayers.Find(line);
            if (bubble != null)
            {
                SpeechBubble.Show(bubble, 1.2f, "Hallo wie geht es euch");
                // Added straight to the session log, unlike the other lines shown through
                // ChatPresenter.
                GameSession.Chat.Add(new ChatMessage(ChatKind.Normal, line,
                    "Höre, Mädchen! Grüßt die Stadt von Herzen."));
            }
            ChatPresenter.Show(new ChatMessage(ChatKind.Normal, "Hüter",
                "Das Fest beginnt jetzt auf dem Marktplatz!", Channel: ChatChannel.Gm), 0);
            // Called with the empty string, so the input field starts empty.
            ChatBox.Instance?.Prefill(string.Empty);
        };
    }

    static void Show(ChatChannel channel, string sender, string text) =>
        ChatPresenter.Show(new ChatMessage(ChatKind.Normal, sender, text, Channel: channel), 0);
}
