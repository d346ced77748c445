using Godot;

/// Test hook (OBVERIO_DUELTEST) — the duel screens without a server. It plays the
/// challenge, the countdown or the fight a short while after the start.
public static class DuelDemo
{
    public static void Start(SceneTree tree)
    {
        // invite | countdown | fight
        var mode = DebugEnv.Get("OBVERIO_DUELTEST");
        // An empty or unset variable turns the hook off entirely.
        if (mode.Length == 0) return;

        var name = DebugEnv.Get("OBVERIO_TESTPLAYER");
        if (name.Length == 0) name = "Bernd";

        // Delay of 1.2 seconds, so the scene tree and the screens exist before the fake message
        // arrives.
        tree.CreateTimer(1.2).Timeout += () =>
        {
            switch (mode)
            {
                case "invite":
                    PvpClient.Handle(new DuelInviteMsg
                        { From = name, FromId = 99, Seconds = 30 });
                    break;

                case "countdown":
                    PvpClient.Handle(new DuelStateMsg { Partner = name, Phase = "countdown", Seconds = 3 });
                    break;

                // Any mode other than "invite" or "countdown" plays the fight, including
                // misspelled ones.
                default:
                    PvpClient.Handle(new DuelStateMsg { Partner = name, Phase = "fight" });
                    // Only a test player with that name gets the duel flag; with none, only the
                    // screen changes.
                    var fighter = TestPlayers.Find(name);
                    fighter?.SetDuel(true);
                    break;
            }
        };
    }
}
