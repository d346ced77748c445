using System;
using Godot;

/// <summary>Doktor-Auftrag. Haelt den gespiegelten Auftragsstand des Doktors fuer
/// <see cref="DoctorWindow"/> und uebersetzt Spielerbefehle und Ereignisse in das Protokoll.
/// Offline wird dieselbe Regellogik direkt ausgefuehrt.</summary>
public readonly record struct DoctorInfo(
    int Count, int Needed, long Seconds, bool Done, string Item, BoostKind BuffKind, int BuffPercent);

public static class DoctorActions
{
    const string BonusId = "doctor:buff";

    /// <summary>
    /// Last state reported by the server, and the tick time in milliseconds when it arrived, used
    /// to count down the remaining time.
    /// </summary>
    static DoctorStateMsg _state;
    static ulong _stateAt;

    /// <summary>Der Doktorstand hat sich geaendert (neue Spielerdaten, Abgabe, Ruecksetzung).</summary>
    public static event Action Changed;

    /// <summary>Gehoert der Code zum Doktor (Fehler- oder Ergebniscode)?</summary>
    public static bool IsDoctorCode(string code)
    {
        return code != null && code.StartsWith("doctor_", StringComparison.Ordinal);
    }

    static long LocalNow { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

    /// <summary>Der aktuelle Auftragsstand. Online die letzte gemeldete Wirklichkeit (der verbleibende
    /// Countdown wird bis zur Anzeige hochgerechnet), offline der lokale Doktor der Sitzung.</summary>
    public static DoctorInfo Info()
    {
        // Until the first state message arrives, even online play falls back to the local session
        // book.
        if (Online.Active && _state != null)
        {
            // Whole seconds since the message arrived; the remaining time is clamped at zero so it
            // never shows negative.
            long elapsed = (long)((Time.GetTicksMsec() - _stateAt) / 1000UL);
            BoostKind kind = DataFiles.ParseEnum(_state.BuffKind, BoostKind.Attack);
            return new DoctorInfo(_state.Count, _state.Needed, Math.Max(0L, _state.Seconds - elapsed),
                _state.Done, _state.Item, kind, _state.BuffPercent);
        }
        DoctorBook book = GameSession.Doctor;
        return new DoctorInfo(book.Count, DoctorConfig.ItemCount, book.SecondsLeft(LocalNow), book.Done,
            DoctorConfig.Item, DoctorConfig.BuffKind, DoctorConfig.BuffPercent);
    }

    /// <summary>Der Spieler oeffnet sein Fenster.</summary>
    public static void Open()
    {
        if (Online.Active) Online.Send(new DoctorOpenMsg());
        // Raised right away even online, so the window draws the current mirror before the
        // server's answer.
        Changed?.Invoke();
    }

    /// <summary>Der Spieler will den geforderten Gegenstand abgeben.</summary>
    public static void Give()
    {
        // Online the result comes back later through OnResult or OnError; nothing is reported
        // here.
        if (Online.Active) { Online.Send(new DoctorGiveMsg()); return; }
        DoctorOutcome outcome = DoctorRules.Give(GameSession.Doctor, GameSession.Inventory, GameBootstrap.Random, LocalNow);
        string code;
        switch (outcome.Result)
        {
            case DoctorResult.Given: code = "doctor_given"; break;
            case DoctorResult.Failed: code = "doctor_failed"; break;
            default: code = DoctorRules.Code(outcome.Result); break;
        }
        Report(code, outcome.BuffGranted);
    }

    /// <summary>Der Spieler benutzt das Rechenbuch und schickt den Auftrag neu.</summary>
    public static void Reset()
    {
        if (Online.Active) { Online.Send(new DoctorResetMsg()); return; }
        DoctorOutcome outcome = DoctorRules.UseRecipe(GameSession.Doctor, GameSession.Inventory, LocalNow);
        Report(outcome.Result == DoctorResult.Reset ? "doctor_reset" : DoctorRules.Code(outcome.Result), false);
    }

    public static void OnState(DoctorStateMsg message)
    {
        _state = message;
        _stateAt = Time.GetTicksMsec();
        Changed?.Invoke();
    }

    public static void OnResult(DoctorResultMsg message)
    {
        Report(message.Code, message.BuffGranted);
    }

    public static void OnError(string code)
    {
        Report(code, false);
    }

    /// <summary>Restzeit fuer das Fenster, etwa "21 h 30 min" oder "4 min 12 s".</summary>
    public static string Duration(long seconds)
    {
        // Example: 77400 s gives "21 h 30 min", 252 s gives "4 min 12 s", and 42 s gives "42 s".
        long hours = seconds / 3600, minutes = seconds % 3600 / 60;
        if (hours > 0) return $"{hours} h {minutes:00} min";
        return minutes > 0 ? $"{minutes} min {seconds % 60:00} s" : $"{seconds} s";
    }

    /// <summary>Anzeigezeile des Passivbonus: Prozent und Art.</summary>
    public static string BuffLine(BoostKind kind, int percent)
    {
        return $"+{percent} % {TKeys.Tr(TKeys.DoctorKind(kind))}";
    }

    /// <summary>Meldet ein Ergebnis im Chat und kuendigt einen neuen Passivbonus an.</summary>
    static void Report(string code, bool buffGranted)
    {
        // Info is read after the change, so the given count already includes this handover.
        DoctorInfo info = Info();
        string message = code switch
        {
            "doctor_given" => String.Format(TKeys.Tr("DOCTOR_GIVEN"), info.Count, info.Needed),
            "doctor_failed" => TKeys.Tr("DOCTOR_FAILED"),
            "doctor_reset" => TKeys.Tr("DOCTOR_RESET_OK"),
            _ when IsDoctorCode(code) => TKeys.Tr(TKeys.DoctorError(code)),
            _ => null,
        };
        if (message != null) GameSession.Chat.AddSystem(message);
        if (buffGranted)
        {
            GameSession.Chat.AddSystem(String.Format(TKeys.Tr("DOCTOR_BUFF_GRANTED"),
                info.BuffPercent, TKeys.Tr(TKeys.DoctorKind(info.BuffKind))));
            Sfx.Play("levelup", 1.0f, 0.06f);
        }
        Changed?.Invoke();
    }

    /// <summary>Spiegelt den Passivbonus ins allgemeine Bonusfeld, sobald der Auftrag erledigt ist;
    /// der Eintrag laeuft ohne Ablaufzeit.</summary>
    public static void SyncBonus()
    {
        ActiveBonuses bonuses = GameSession.Bonuses;
        // The local book decides even online. Removing the entry raises Changed on every call,
        // even when nothing was there.
        if (!GameSession.Doctor.Done)
        {
            bonuses.RemoveWhere(bonus => bonus.Id == BonusId);
            Changed?.Invoke();
            return;
        }
        // Wert und Zeile kommen von der Config, damit online kein anderer Passivbonus rechnet.
        // Der Eintrag wandert darum auch bei einem Werteabgleich im laufenden Spiel mit.
        BoostKind kind = DoctorConfig.BuffKind;
        int percent = DoctorConfig.BuffPercent;
        BonusEffect active = bonuses.Find(BonusId);
        string detail = BuffLine(kind, percent);
        // Rebuilt only when the text differs, so a changed config value replaces the entry and the
        // event is not fired every frame.
        if (active != null && active.Detail == detail) return;
        // Infinite remaining time means the entry never runs out; 10 percent is stored as 0.1.
        bonuses.Add(new BonusEffect(BonusId, "DOCTOR_BUFF_NAME", "res://assets/icons/person.svg",
            new Color("6fb3a2"), float.PositiveInfinity, percent / 100f) { Detail = detail });
        Changed?.Invoke();
    }
}
