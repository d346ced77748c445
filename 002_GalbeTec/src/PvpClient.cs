/*
 * Keeps the client's view of PvP duels in static state. Server messages passed to Handle update
 * that state, and the UI reads it through the properties. Request, Answer and Cancel send duel
 * messages through Online. Duel results and kill notices become translated system chat lines.
 * TickInvite and TickCountdown move the local timers down by the given delta between server
 * updates and do not raise Changed.
 */
using System;

/// <summary>PvP po stronie klienta: info z protokołu PvP do czatu.</summary>
public static class PvpClient
{
    public static string Partner { get; private set; } = "";
    public static string InviteFrom { get; private set; }
    public static float InviteSeconds { get; private set; }
    /// <summary>
    /// The countdown phase also counts as a duel. Partner must never be null, so it starts as ""
    /// and is reset to "" rather than null.
    /// </summary>
    public static bool InDuel => Partner.Length > 0;
    public static bool Countdown { get; private set; }
    public static float Seconds { get; private set; }

    public static event Action Changed;

    // --- Zaproszenia ---

    public static void Request(string name)
    {
        if (Online.Active) Online.Send(new DuelRequestMsg { Name = name });
    }

    /// <summary>
    /// Clears the pending invite locally right after sending, without waiting for the server to
    /// confirm.
    /// </summary>
    public static void Answer(bool accept)
    {
        Online.Send(new DuelAnswerMsg { Accept = accept });
        InviteFrom = null;
        Changed?.Invoke();
    }

    public static void Cancel()
    {
        if (InDuel) Online.Send(new DuelCancelMsg());
    }

    public static void Reset()
    {
        InviteFrom = null;
        Partner = "";
        Countdown = false;
        Seconds = 0;
        Changed?.Invoke();
    }

    public static void TickInvite(float delta)
    {
        // The timer only runs while an invite is pending, and it is not clamped, so it can go
        // below zero.
        if (InviteFrom != null) InviteSeconds -= delta;
    }

    /// <summary>Odlicza licznik wyzwania, nie schodząc poniżej zera.</summary>
    public static void TickCountdown(float delta) =>
        Seconds = Math.Max(0, Seconds - delta);

    // --- Wiadomości serwera ---

    public static int MinLevel => PvpConfig.MinPvpLevel;

    /// <summary>Klucz powodu, dla którego pojedynek nie jest możliwy. Null = można.</summary>
    public static string DuelBlock(int targetLevel)
    {
        if (!Online.Active || InDuel) return "DUEL_NOT_POSSIBLE";
        // Both levels must reach MinLevel. For example, with MinLevel 10, own level 12 and target
        // level 9, this returns "DUEL_LEVEL".
        if (GameSession.Stats.Level >= MinLevel && targetLevel >= MinLevel) return null;
        return "DUEL_LEVEL";
    }

    public static void Handle(ServerMsg message)
    {
        bool wasDueling;

        switch (message)
        {
            case DuelInviteMsg invite:
                // Invites from blocked players are dropped, though Changed still fires below.
                if (!PlayerBlocks.IsBlocked(invite.From))
                {
                    InviteFrom = invite.From;
                    InviteSeconds = invite.Seconds;
                }

                break;

            case DuelInviteEndMsg:
                InviteFrom = null;
                break;

            case DuelStateMsg state:
                // Records whether the fight phase was already running, so repeated state messages
                // during a fight are not announced again.
                wasDueling = InDuel && !Countdown;
                Partner = state.Partner ?? "";
                Countdown = state.Phase == "countdown";
                Seconds = state.Seconds;
                InviteFrom = null;

                // Announces the fight only on entering it. During the countdown it announces only
                // whole seconds of at least 1: 3.0 prints 3, while 2.5 is skipped because it lies
                // 0.5 from its ceiling of 3.
                if (!Countdown && !wasDueling)
                    Say($"{TKeys.Tr("DUEL_VS")} {Partner}: {TKeys.Tr("DUEL_FIGHT")}");
                else if (Countdown && state.Seconds >= 1 && !wasDueling
                         && Math.Abs(state.Seconds - Math.Ceiling(state.Seconds)) < 0.01f)
                    Say($"{TKeys.Tr("DUEL_VS")} {Partner}: {TKeys.Tr("DUEL_STARTS_IN")} {(int)state.Seconds}");
                break;

            case DuelEndMsg end:
                Partner = "";
                Countdown = false;
                Say(EndText(end));
                break;

            case PvpNoticeMsg notice:
                string player = notice.Code == "killed_by"
                    ? notice.Name + " " + TKeys.Tr("PVP_KILLED_BY")
                    : TKeys.Tr("PVP_KILLED") + " " + notice.Name;
                Say(player);
                // Returns early so Changed does not fire, since a notice changes no state.
                return;

            default:
                break;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Both "won" and "lost" name the winner: the own character when Won is true, otherwise the
    /// partner. Unknown codes fall back to DUEL_VOID.
    /// </summary>
    private static string EndText(DuelEndMsg end) => end.Code switch
    {
        "won" or "lost" => (end.Won ? GameSession.CharacterName : end.Partner) + " " + TKeys.Tr("DUEL_WON"),
        "declined" => end.Partner + " " + TKeys.Tr("DUEL_DECLINED"),
        "expired" => TKeys.Tr("DUEL_EXPIRED"),
        _ => TKeys.Tr("DUEL_VOID"),
    };

    private static void Say(string text) => GameSession.Chat.AddSystem(text);

    /// <summary>Kody PvP do tekstu. Null, gdy nie dotyczy PvP.</summary>
    public static string ErrorText(string code) => code switch
    {
        "pvp_safe_zone" => TKeys.Tr("PVP_SAFE_ZONE"),
        "pvp_same_kingdom" or "pvp_ally" or "pvp_dead" or "pvp_self" or "pvp_newbie_self" or "pvp_newbie_target"
            => TKeys.Tr("PVP_NOT_ALLOWED"),
        "pvp_duel_wait" or "pvp_duel_other" => TKeys.Tr("PVP_DUEL_NOT_NOW"),
        "duel_level" => TKeys.Tr("DUEL_LEVEL"),
        "duel_far" or "duel_not_found" or "duel_busy" or "duel_blocked" => TKeys.Tr("DUEL_NOT_POSSIBLE"),
        "leave_duel" or "duel_locked" => TKeys.Tr("DUEL_LOCKED"),
        _ => null,
    };
}
