/*
 * Copies the server's save snapshot into the local game session and runs the client side of
 * leaving, player trade and guild wars from server messages. It also holds demo helpers that feed
 * those same handlers, or spawn fake remote players, without a connection. ServerSheet.Apply
 * writes a SaveData into GameSession and rebuilds inventory and equipment only when their
 * serialized JSON differs from the previous call. SessionExit, TradeClient and WarClient keep
 * static state that server messages overwrite through OnCount/OnDone or Handle. Listeners learn of
 * updates through their Changed events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared;
using Godot;

/// <summary>
/// Serverblatt dieses Spielers uebernehmen.
/// </summary>
public static class ServerSheet
{
    /// <summary>
    /// JSON fingerprints of the bag and gear last applied. Both start empty, and no JSON
    /// serialization is empty, so the first Apply always counts both as changed.
    /// </summary>
    private static string _bagPrint = "";
    private static string _gearPrint = "";

    /// <summary>
    /// Order matters. Stats come before bag and gear, vitals after gear, and skill training after
    /// skills. With initial set, bag and gear are rebuilt even if unchanged, and quick slots,
    /// bonuses and cooldowns are reset; otherwise those three are left as they are.
    /// </summary>
    public static void Apply(SaveData data, bool initial = false)
    {
        // Welche Seite sich tatsaechlich geaendert hat - denn nur dann ist sie neu zu verrechnen.
        string bagPrint = System.Text.Json.JsonSerializer.Serialize(
            new { data.Gold, data.InventoryPages, data.Inventory });
        // Gold, page count and items form one fingerprint, so a change to any of them rebuilds the
        // whole bag.
        string gearPrint = System.Text.Json.JsonSerializer.Serialize(data.Equipment);
        bool bagChanged = initial || bagPrint != _bagPrint;
        bool gearChanged = initial || gearPrint != _gearPrint;
        // Both fingerprints are stored whether or not their side changed, so the next call
        // compares against this data.
        _bagPrint = bagPrint;
        _gearPrint = gearPrint;

        GameSession.Class = data.Class;
        GameSession.Kingdom = data.Kingdom;
        GameSession.CharacterName = data.CharacterName;
        GameSession.ClassBranch = data.ClassBranch;
        GameSession.LegacyStarterSkills = data.LegacyStarterSkills;

        var s = GameSession.Stats;
        // Only the live stat values are imported here; HP and SP wait until the equipment is in
        // place.
        s.ImportLive(data.Class, data.Stats);
        if (bagChanged)
        {
            // Saved stacks are kept only if their slot lies in 0..Inventory.Size-1, their item id
            // is known to ItemDatabase and their count is positive; the rest are dropped without
            // notice. The page count passes through InventoryExpansion.Clamp first.
            GameSession.Inventory.ReplaceAll(data.Gold, InventoryExpansion.Clamp(data.InventoryPages),
                data.Inventory.Where(saved => saved.Slot is >= 0 and < Inventory.Size
                                              && ItemDatabase.Get(saved.ItemId) != null && saved.Count > 0)
                    .Select(saved => (saved.Slot, saved.ToStack())));
        }

        if (gearChanged)
        {
            var gear = new List<(ItemSlot, EquippedItem)>();
            foreach (var (key, n) in data.Equipment)
            {
                // Entries whose key is not an ItemSlot name, or whose item id is unknown, are
                // skipped. Plus is clamped to 0..9 and Charge is raised to at least 0. For
                // example, Plus 12 and Charge -5 become 9 and 0.
                if (!Enum.TryParse(key, out ItemSlot slot) || ItemDatabase.Get(n.Id) == null) continue;
                gear.Add((slot, new EquippedItem(n.Id, Math.Clamp(n.Plus, 0, 9),
                    BonusSave.FromText(n.Bonuses), Math.Max(0, n.Charge))));
            }

            // The collected list is handed over in one call, even when every entry was filtered
            // out and it is empty.
            GameSession.Equipment.ReplaceAll(gear);
        }

        // HP/SP erst nach der Ausruestung - sie haengen von den max-Werten ab.
        s.ApplyVitals(data.Stats.Hp, data.Stats.Sp);

        GameSession.Skills.Import(data.Skills);
        // Skill-Ueben vor dem Schnellzugriff - der sagt, welche erlernten Skills "Fertig" sind.
        GameSession.Skills.ImportTraining(data.SkillTraining, data.SkillFocus);
        // A null mount section leaves the current mount state untouched.
        if (data.Mounts != null)
        {
            GameSession.Mounts.Import(data.Mounts, data.MountSelected);
        }

        // The quest log is cleared and rebuilt on every Apply; saved ids unknown to QuestDatabase
        // simply vanish.
        GameSession.Quests.Clear();
        foreach (var saved in data.Quests)
        {
            var quest = QuestDatabase.Get(saved.Id);
            if (quest != null) GameSession.Quests.Restore(quest, saved.Progress);
        }

        GameSession.Quests.RestoreDone(data.DoneQuests);

        if (initial)
        {
            GameSession.QuickSlots.Clear();
            // Reads no more than QuickSlotData.Count entries, so extra saved entries are ignored.
            // Each entry has the form kind:id and is split at the first colon only. For example,
            // "item:potion_hp" becomes an item entry. A missing colon, an unknown kind or an
            // unknown id leaves that slot empty after the Clear.
            for (int i = 0; i < Math.Min(QuickSlotData.Count, data.QuickSlots.Count); i++)
            {
                var token = data.QuickSlots[i].Split(':', 2);
                if (token.Length != 2) continue;
                if (token[0] == "item" && ItemDatabase.Get(token[1]) != null)
                    GameSession.QuickSlots.Set(i, new QuickEntry(QuickKind.Item, token[1]));
                else if (token[0] == "skill" && SkillDatabase.Get(token[1]) != null)
                    GameSession.QuickSlots.Set(i, new QuickEntry(QuickKind.Skill, token[1]));
            }

            // Bonuses and cooldowns are wiped only on the initial load, so later resyncs keep
            // running timers.
            GameSession.Bonuses.Clear();
            GameSession.Cooldowns.Clear();
        }

        // These imports run on every Apply, unlike the bag and gear, which rebuild only on change.
        GameSession.Boosts.Import(data.Boosts);
        // Professions: nach dem Gepaeck, damit Herstellen die Rohstoffe sicher findet.
        GameSession.Doctor.Import(data.Doctor);
        GameSession.Leadership.Import(data.Leadership);
        GameSession.Transform.Import(data.Transform);
        GameSession.Mining.Import(data.Mining);
        GameSession.Fishing.Import(data.Fishing);
        GameSession.Riding.Import(data.Riding);
        GameSession.Pet.Import(data.Pet);
        GameSession.Alchemy.Import(data.Alchemy);
        GameSession.Bestiary.Import(data.Bestiary);
        GameSession.Prestige.Import(data.Prestige);
        GameSession.Languages.Import(data.Languages);
    }
}

/// <summary>
/// Tests ohne Verbindung und Account. Nur im Editor.
/// </summary>
public static class SessionDemo
{
    /// <summary>
    /// Bildtest fuer den Zwei-Zustand-Knopf: OBVERIO_SHOWLEAVE=1 zaehlt den Logout eine Weile herunter.
    /// Von Hand pruefbar, wann welcher Text auf dem Knopf steht - Logout und Beenden unverwechselbar.
    /// </summary>
    public static void Start(Node host, EscMenuWindow menu)
    {
        // Server-Testseite fuer den Kanalteil des Fensters: deterministisch, ohne Verbindung.
        if (DebugEnv.Get("OBVERIO_SHOWCHANNELS").Length > 0)
        {
            // Fixed server name, channel and per-channel player counts, so the channel list looks
            // the same on every run.
            GameSession.ServerName = "Obverio";
            GameSession.Channel = 2;
            GameSession.ChannelPlayers = new[] { 12, 0, 87, 119, 45, 130 };
            // The 0.6 s timer lets the scene settle before the menu opens with its channel list.
            host.GetTree().CreateTimer(0.6).Timeout += () => menu.ShowWithChannelList();
        }

        // Lade-Overlay zur Bildpruefung: OBVERIO_SHOWLOADING=1 spielt es ab.
        if (DebugEnv.Get("OBVERIO_SHOWLOADING").Length > 0)
        {
            host.GetTree().CreateTimer(0.5).Timeout += () => LoadingOverlay.Show(true, 45f);
        }

        // The leave countdown demo runs only when OBVERIO_SHOWLEAVE holds a non-empty value.
        if (DebugEnv.Get("OBVERIO_SHOWLEAVE").Length <= 0) return;
        host.GetTree().CreateTimer(0.5).Timeout += () => Tick(host, 5);
    }

    /// <summary>
    /// Feeds SessionExit.OnCount the same way server count messages would. Starting from 5, it
    /// sends 5, 4, 3, 2 and 1 at 0.2 s steps, then a cancellation instead of a done message, so the
    /// demo never logs out.
    /// </summary>
    private static void Tick(Node host, int left)
    {
        // Als Wartendrueckmeldung melden - dieselbe Verzweigung wie beim echten Fernzaehlen.
        SessionExit.OnCount(new LeaveCountMsg { Kind = "logout", Seconds = left });
        // The recursion ends at 1: that call sends its count, schedules no further timer and falls
        // through to the cancel.
        if (left > 1)
        {
            host.GetTree().CreateTimer(0.2).Timeout += () => Tick(host, left - 1);
            return;
        }

        // Zu Ende gezaehlt: als abgebrochen melden.
        SessionExit.OnCount(new LeaveCountMsg { Kind = "logout", Cancelled = true });
    }
}

/// <summary>
/// Spielende und Abmeldung. Online zaehlt zuerst der Server herunter.
/// </summary>
public static class SessionExit
{
    /// <summary>Was gerade herunterzaehlt: "" / "logout" / "quit" / "character".</summary>
    public static string CountingKind { get; private set; } = string.Empty;

    /// <summary>Sekunden bis zur Ausfuehrung; fuer die Anzeige am Knopf.</summary>
    public static int CountingSeconds { get; private set; }

    /// <summary>
    /// Engine ticks in milliseconds when the last count message arrived. Counting holds only for
    /// 2500 ms after it. For example, a message at 10000 ms leaves Counting false at 12600 ms, even
    /// though CountingKind is still set.
    /// </summary>
    private static ulong _countAt;

    /// <summary>
    /// Zaehlt der angezeigte Knopf gerade herunter? Ein veraltetes Zaehlsignal (Server wieder weg,
    /// keine Abbruchnachricht gekommen) loest sich nach kurzer Zeit von selbst auf.
    /// </summary>
    public static bool Counting => CountingKind.Length > 0 && Time.GetTicksMsec() - _countAt < 2500;

    /// <summary>Anfordern (Esc-Fenster). Offline sofort, online zaehlt der Server herunter.</summary>
    public static void Request(string kind)
    {
        // Online, nothing happens locally yet; the server answers with count messages and finally
        // a done message, which lands in OnDone.
        if (Online.Active)
        {
            Online.Send(new LeaveRequestMsg { Kind = kind });
            return;
        }

        Perform(kind);
    }

    /// <summary>Zaehlen abbrechen: der Server bricht ab.</summary>
    public static void Cancel()
    {
        // Sends only while online and counting, and changes no local state. CountingKind is
        // cleared when the server's cancelled message reaches OnCount.
        if (Online.Active && Counting)
        {
            Online.Send(new LeaveCancelMsg());
        }
    }

    /// <summary>
    /// A cancellation clears the kind but leaves CountingSeconds as it was. Any other message
    /// records kind, seconds and arrival time. Kinds other than character and quit get the logout
    /// text.
    /// </summary>
    public static void OnCount(LeaveCountMsg message)
    {
        if (message.Cancelled)
        {
            CountingKind = string.Empty;
            GameSession.Chat.AddSystem(TKeys.Tr("SESSION_CANCELLED"));
            return;
        }

        CountingKind = message.Kind;
        CountingSeconds = message.Seconds;
        _countAt = Time.GetTicksMsec();
        string key = message.Kind switch
        {
            "character" => "SESSION_CHARACTER_IN",
            "quit" => "SESSION_QUIT_IN",
            _ => "SESSION_LOGOUT_IN",
        };
        GameSession.Chat.AddSystem($"{TKeys.Tr(key)} {message.Seconds} ...");
    }

    /// <summary>
    /// The kind is cleared before acting, so Counting is already false while the scene changes.
    /// </summary>
    public static void OnDone(LeaveDoneMsg message)
    {
        CountingKind = string.Empty;
        Perform(message.Kind);
    }

    /// <summary>
    /// Does nothing when the main loop is not a SceneTree. "quit" leaves the online session, then
    /// saves and quits through the world if one exists, otherwise quits the tree. "logout" goes to
    /// Logout. Every other kind, including "character", returns to the main menu: through the
    /// world's ExitToMenu when a world exists, otherwise by setting ReturnToCharacters and loading
    /// the menu scene directly.
    /// </summary>
    private static void Perform(string kind)
    {
        if (Engine.GetMainLoop() is not SceneTree tree) return;

        switch (kind)
        {
            case "quit":
            {
                Online.Leave();
                if (WorldMap.Current is { } world)
                {
                    world.SaveAndQuit();
                    break;
                }

                tree.Quit();
                break;
            }
            case "logout":
                Logout(tree);
                break;
            default:
                Online.Leave();
                if (WorldMap.Current is { } worldToMenu)
                {
                    worldToMenu.ExitToMenu();
                    break;
                }

                GameSession.ReturnToCharacters = true;
                tree.ChangeSceneToFile("res://scenes/MainMenu.tscn");
                break;
        }
    }

    /// <summary>
    /// Async void, so Perform returns before the logout finishes. The scene change waits until the
    /// server logout call has completed, and ReturnToCharacters is set false for the menu.
    /// </summary>
    private static async void Logout(SceneTree tree)
    {
        Online.Leave();
        // Der letzte Track soll nicht ueber den Anmeldebildschirm ausklingen.
        Sfx.StopMusic();
        await ServerClient.LogoutAsync();
        GameSession.ReturnToCharacters = false;
        tree.ChangeSceneToFile("res://scenes/MainMenu.tscn");
    }
}

/// <summary>
/// Fester Text fuer Sofortmeldungen ohne eigene Zeichenkette - die uebrigen Meldungen
/// bringen ihren Text schon unterwegs mit.
/// </summary>
public static class SessionUi
{
    /// <summary>
    /// Returns null for any code not listed here. leave_trade and channel_trade share one text.
    /// </summary>
    public static string? Text(string code) => code switch
    {
        "leave_combat" => TKeys.Tr("SESSION_IN_COMBAT"),
        "leave_trade" or "channel_trade" => TKeys.Tr("SESSION_TRADE"),
        "channel_combat" => TKeys.Tr("SESSION_CHANNEL_COMBAT"),
        "channel_wait" => TKeys.Tr("SESSION_CHANNEL_WAIT"),
        "channel_full" => TKeys.Tr("SESSION_CHANNEL_FULL"),
        "channel_same" => TKeys.Tr("SESSION_CHANNEL_SAME"),
        _ => null,
    };
}

public static class TestPlayers
{
    /// <summary>
    /// Every fake remote player spawned so far. The count also drives the position, id and level of
    /// the next one.
    /// </summary>
    private static readonly List<RemotePlayer> All = new();

    /// <summary>
    /// Entries whose Godot object has been freed are skipped, and names match case-insensitively.
    /// </summary>
    public static RemotePlayer? Find(string name) =>
        All.FirstOrDefault(player => GodotObject.IsInstanceValid(player)
                                     && string.Equals(player.PlayerName, name, StringComparison.OrdinalIgnoreCase));

    public static void Spawn(string name)
    {
        var world = WorldMap.Current;
        var local = Player.Current;
        // Does nothing without terrain or a local player, or when a live test player already has
        // this name.
        if (world?.Terrain == null || local == null || Find(name) != null) return;

        // Im Kreis um einen herum, damit sie sich finden.
        var offset = new Vector3(Mathf.Cos(All.Count * 1.3f) * 3.5f, 0f, Mathf.Sin(All.Count * 1.3f) * 3.5f - 3f);
        // Ids count down from -1 (-1, -2, ...) and levels count up from 5 with each spawn.
        var state = new PlayerState
        {
            Id = -1 - All.Count,
            Name = name,
            Class = ClassId.Warrior,
            Level = 5 + All.Count,
            X = local.GlobalPosition.X + offset.X,
            Z = local.GlobalPosition.Z + offset.Z,
            Hp = 100,
            MaxHp = 100,
        };

        // Nur im Test: OBVERIO_TESTLOOK="mage" oder "mage,sword_iron,armor_cotton_plain" -
        // der Reihe nach Klasse, Waffe, Ruestung, Reittier.
        var look = DebugEnv.Get("OBVERIO_TESTLOOK").Split(',');
        // Weapon, armor and mount apply only when the first field parses as a ClassId; empty
        // fields become null. For example, "mage,,armor_cotton_plain" gives a mage with no weapon
        // and that armor. An unset variable splits to a single empty field and fails the length
        // check.
        if (look.Length > 0 && look[0].Length > 0 && Enum.TryParse(look[0], ignoreCase: true, out ClassId look_class))
        {
            state.Class = look_class;
            state.Weapon = look.Length > 1 && look[1].Length > 0 ? look[1] : null;
            state.Armor = look.Length > 2 && look[2].Length > 0 ? look[2] : null;
            state.Mount = look.Length > 3 && look[3].Length > 0 ? look[3] : null;
        }
        var player = RemotePlayer.Create(world, world.Terrain, state);
        // Marked as a test player before being added to the list that Find searches.
        player.IsTest = true;
        All.Add(player);
    }
}

/// <summary>
/// Handel zwischen Fernsicht und Fenster.
/// </summary>
public static class TradeClient
{
    public static bool IsOpen { get; private set; }
    public static string Partner { get; private set; } = "";
    public static TradeSideView Mine { get; private set; } = new();
    public static TradeSideView Theirs { get; private set; } = new();
    public static string? InviteFrom { get; private set; }
    public static float InviteSeconds { get; private set; }

    public static event Action? Changed;

    /// <summary>
    /// Offline, a chat notice is shown instead of sending.
    /// </summary>
    public static void Request(string name)
    {
        if (!Online.Active)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("PLAYER_TRADE_SOON"));
            return;
        }

        Online.Send(new TradeRequestMsg { Name = name });
    }

    /// <summary>
    /// A decline clears the invite at once; an accept waits for the server's trade state to open
    /// the window.
    /// </summary>
    public static void Answer(bool accept)
    {
        Online.Send(new TradeAnswerMsg { Accept = accept });
        if (!accept) { InviteFrom = null; Changed?.Invoke(); }
    }

    /// <summary>
    /// Offering is sent only while the window is open, unlike Withdraw, SetGold and SetReady, which
    /// always send.
    /// </summary>
    public static void Offer(int index)
    {
        if (IsOpen) Online.Send(new TradeItemMsg { Index = index });
    }

    public static void Withdraw(int index) => Online.Send(new TradeItemMsg { Index = index, Add = false });
    public static void SetGold(long gold) => Online.Send(new TradeGoldMsg { Gold = gold });
    public static void SetReady(bool ready) => Online.Send(new TradeReadyMsg { Ready = ready });
    /// <summary>
    /// Cancellation is sent only when a trade or invite exists, but the local state is always reset
    /// and listeners are notified.
    /// </summary>
    public static void Cancel()
    {
        if (IsOpen || InviteFrom != null) Online.Send(new TradeCancelMsg());
        Reset();
    }

    public static void Reset()
    {
        IsOpen = false;
        InviteFrom = null;
        Mine = new TradeSideView();
        Theirs = new TradeSideView();
        Changed?.Invoke();
    }

    /// <summary>
    /// The invite countdown can go below zero; it never clears the invite itself.
    /// </summary>
    public static void TickInvite(float delta)
    {
        if (InviteFrom != null) InviteSeconds -= delta;
    }

    /// <summary>
    /// An invite from a blocked player is not stored, yet Changed still fires. An open state clears
    /// any pending invite, and missing sides become empty views. Notices go to chat and return
    /// without Changed. Any other message type still fires Changed.
    /// </summary>
    public static void Handle(ServerMsg message)
    {
        if (message is TradeInviteMsg invite)
        {
            // Einladung von einem gesperrten Spieler gar nicht erst anzeigen.
            if (PlayerBlocks.IsBlocked(invite.From)) { Changed?.Invoke(); return; }

            InviteFrom = invite.From;
            InviteSeconds = invite.Seconds;
        }
        else if (message is TradeInviteEndMsg) InviteFrom = null;
        else if (message is TradeStateMsg state)
        {
            IsOpen = state.Open;
            Partner = state.Partner ?? "";
            Mine = state.Mine ?? new TradeSideView();
            Theirs = state.Theirs ?? new TradeSideView();
            if (state.Open) InviteFrom = null;
        }
        else if (message is TradeNoticeMsg notice)
        {
            Report(notice);
            return;
        }

        Changed?.Invoke();
    }

    private static void Report(TradeNoticeMsg notice)
    {
        string? text = Text(notice.Code, notice.Name);
        if (text != null) GameSession.Chat.AddSystem(text);
    }

    /// <summary>
    /// The partner name plus a space prefixes only the codes that name someone. For example, name
    /// "Anna" with "busy" yields "Anna " and the translated text. An empty name adds nothing, and
    /// unknown codes return null.
    /// </summary>
    public static string? Text(string code, string name)
    {
        string who = string.IsNullOrEmpty(name) ? "" : name + " ";
        return code switch
        {
            "done" => TKeys.Tr("TRADE_DONE"),
            "cancelled" => TKeys.Tr("TRADE_CANCELLED"),
            "declined" => who + TKeys.Tr("TRADE_DECLINED"),
            "expired" => TKeys.Tr("TRADE_EXPIRED"),
            "far" => who + TKeys.Tr("TRADE_FAR"),
            "dead" => TKeys.Tr("TRADE_DEAD"),
            "left" => who + TKeys.Tr("TRADE_LEFT"),
            "changed" => TKeys.Tr("TRADE_CHANGED"),
            "busy" => who + TKeys.Tr("TRADE_BUSY"),
            "not_found" => TKeys.Tr("TRADE_NOT_FOUND"),
            "blocked" => who + TKeys.Tr("TRADE_BLOCKED"),
            "full_self" => TKeys.Tr("TRADE_FULL_SELF"),
            "full_other" => who + TKeys.Tr("TRADE_FULL_OTHER"),
            "gold" => TKeys.Tr("TRADE_GOLD_BAD"),
            "no_trade" => TKeys.Tr("TRADE_NO_TRADE"),
            "charged" => TKeys.Tr("TRADE_CHARGED"),
            "too_many" => TKeys.Tr("TRADE_TOO_MANY"),
            "locked" => TKeys.Tr("TRADE_LOCKED"),
            "gold_cap" => TKeys.Tr("TRADE_GOLD_CAP"),
            _ => null,
        };
    }
}

/// <summary>
/// Beide Handelsseiten ohne Verbindung.
/// </summary>
public static class TradeDemo
{
    public static bool Running { get; private set; }

    /// <summary>
    /// Builds both trade sides locally and passes them through TradeClient.Handle as an open trade
    /// state, as if the server had sent it. The ready flag is the same for both sides, and Running
    /// is set here and not cleared in this class.
    /// </summary>
    public static void Start(bool ready)
    {
        Running = true;
        var mine = new TradeSideView
        {
            Gold = 1500,
            Ready = ready,
        };
        mine.Items.Add(new StackSave
        {
            Slot = 0,
            ItemId = "sword_plain",
            Count = 1,
            Plus = 3,
            Bonuses = new() { "crit_chance:2" },
        });
        mine.Items.Add(new StackSave { Slot = 5, ItemId = "potion_hp", Count = 25 });

        var theirs = new TradeSideView
        {
            Gold = 300,
            Ready = ready,
        };
        theirs.Items.Add(new StackSave { Slot = 1, ItemId = "armor_red_plate", Count = 1, Plus = 1 });
        theirs.Items.Add(new StackSave { Slot = 2, ItemId = "potion_sp", Count = 10 });
        theirs.Items.Add(new StackSave { Slot = 3, ItemId = "boots_patched", Count = 1 });
        TradeClient.Handle(new TradeStateMsg { Open = true, Partner = "Bernd", Mine = mine, Theirs = theirs });
    }
}

/// <summary>
/// Automatisches Gildenkrieg-System. Fensterstand, Einladungen, Beitritte und die
/// Schritte des Gildenmeisters im laufenden Krieg. Alle Bilder kommen vom Server.
/// </summary>
public static class WarClient
{
    /// <summary>
    /// A received guild buff whose Left seconds count down in Tick until it is removed.
    /// </summary>
    public sealed class BuffView
    {
        public string Skill = "";
        public double Percent;
        public float Left;
    }

    public static WarOverviewMsg? Overview { get; private set; }
    public static WarStateMsg? State { get; private set; }

    /// <summary>Die Ziele des laufenden Krieges haben sich geaendert.</summary>
    public static event Action? ObjectivesChanged;
    public static WarObjectivesMsg? Objectives { get; private set; }
    /// <summary>
    /// Local countdown of the war state, reset from SecondsLeft by each state or overview message.
    /// </summary>
    public static float StateLeft { get; private set; }
    /// <summary>Einladung, die gerade auf Antwort wartet (als Gildenmeister).</summary>
    public static WarInviteMsg? Invite { get; private set; }
    public static float InviteSeconds { get; private set; }
    public static WarJoinCallMsg? JoinCall { get; private set; }
    public static float JoinSeconds { get; private set; }
    /// <summary>Bezogene Gildenbuffs.</summary>
    public static List<BuffView> Buffs { get; } = new();

    /// <summary>Man kaempft im laufenden Krieg mit.</summary>
    public static bool Fighting =>
        State is { Participating: true, Phase: "running" };

    public static bool Running => State is { Phase: "running" };

    public static event Action? Changed;

    /// <summary>Fenster oeffnen.</summary>
    public static void Open()
    {
        if (Online.Active) Online.Send(new WarOpenMsg());
    }

    /// <summary>
    /// Nothing is sent offline; a null guild name is sent as an empty string.
    /// </summary>
    public static void Challenge(string guildName, WarKind kind, int minutes, int pointLimit)
    {
        if (Online.Active)
        {
            Online.Send(new WarChallengeMsg
            {
                GuildName = (guildName ?? "").Trim(),
                Kind = kind, Minutes = minutes, PointLimit = pointLimit,
            });
        }
    }

    /// <summary>
    /// Without a pending invite this does nothing. The invite is cleared locally right after
    /// sending.
    /// </summary>
    public static void Answer(bool accept)
    {
        if (Invite == null) return;
        Online.Send(new WarAnswerMsg { Id = Invite.Id, Accept = accept });
        Invite = null;
        Changed?.Invoke();
    }

    public static void Join(bool join)
    {
        if (JoinCall == null) return;
        Online.Send(new WarJoinMsg { Id = JoinCall.Id, Join = join });
        JoinCall = null;
        Changed?.Invoke();
    }

    /// <summary>Mitglied hoert im Fenster auf oder wird wieder aufgenommen.</summary>
    public static void JoinWar(long id, bool join)
    {
        // Unlike Challenge, this sends without checking Online.Active.
        Online.Send(new WarJoinMsg { Id = id, Join = join });
    }

    /// <summary>Ablehnung widerrufen oder offene Einladung zurueckziehen.</summary>
    public static void Cancel(long id) => Online.Send(new WarCancelMsg { Id = id });

    /// <summary>Bei Anmeldung und Zeichenwechsel zuruecksetzen.</summary>
    public static void Reset()
    {
        // ObjectivesChanged fires before the other fields are cleared, and Changed fires last.
        Overview = null;
        Objectives = null;
        ObjectivesChanged?.Invoke();
        State = null;
        Invite = null;
        JoinCall = null;
        Buffs.Clear();
        Changed?.Invoke();
    }

    /// <summary>Zeit tickt von selbst herunter, damit die Anzeige waehrend des Krieges lebt.</summary>
    public static void Tick(float delta)
    {
        // StateLeft stops at 0, and InviteSeconds keeps going negative. A join call is dropped
        // only one second past its deadline: with Seconds 10 it disappears after 11 s.
        if (State != null) StateLeft = Math.Max(0f, StateLeft - delta);
        if (Invite != null) InviteSeconds -= delta;
        if (JoinCall != null)
        {
            JoinSeconds -= delta;
            if (JoinSeconds <= -1f) JoinCall = null;
        }

        if (Buffs.Count > 0)
        {
            // The predicate itself subtracts delta, so each buff is decremented and removed in one
            // pass. For example, Left 0.3 with delta 0.5 gives -0.2 and is removed.
            Buffs.RemoveAll(buff => (buff.Left -= delta) <= 0f);
        }
    }

    /// <summary>
    /// Objectives and notices return early without Changed. Every other message, including
    /// unmatched types, ends with Changed.
    /// </summary>
    public static void Handle(ServerMsg message)
    {
        switch (message)
        {
            case WarObjectivesMsg objectives:
                Objectives = objectives;
                ObjectivesChanged?.Invoke();
                return;
            case WarNoticeMsg notice:
                Say(NoticeText(notice));
                return;
            case WarOverviewMsg overview:
                Overview = overview;
                State = overview.State;
                StateLeft = overview.State?.SecondsLeft ?? 0;
                // An incoming invite from the overview is taken only when none is pending, so a
                // pending invite keeps its running countdown.
                if (overview.Incoming != null && Invite == null)
                {
                    Invite = overview.Incoming;
                    InviteSeconds = overview.Incoming.Seconds;
                }

                break;
            case WarInviteMsg incoming:
                Invite = incoming;
                InviteSeconds = incoming.Seconds;
                Say(string.Format(TKeys.Tr("WAR_INVITE_TEXT"), incoming.From,
                    KindName(incoming.Kind), incoming.Minutes));
                break;
            case WarInviteEndMsg:
                Invite = null;
                break;
            case WarAnnounceMsg announce:
            {
                string text = string.Format(TKeys.Tr("WAR_ANNOUNCE"),
                    announce.GuildA, announce.GuildB, TimeText(announce.SecondsLeft));
                Say(text);
                KingBanner.Show(text);
                break;
            }
            case WarJoinCallMsg call:
                JoinCall = call;
                JoinSeconds = call.Seconds;
                break;
            case WarStateMsg state:
            {
                // The old running flag is read before State is replaced, so the start text appears
                // only on the change into running.
                bool wasRunning = Running;
                State = state;
                StateLeft = state.SecondsLeft;
                if (!wasRunning && state.Phase == "running")
                {
                    Say(string.Format(TKeys.Tr("WAR_STARTED"), state.Opponent));
                }

                // Once the war runs, any open join call is dropped.
                if (state.Phase == "running") JoinCall = null;
                break;
            }
            case WarEndMsg end:
                Objectives = null;
                ObjectivesChanged?.Invoke();
                State = null;
                Invite = null;
                JoinCall = null;
                Buffs.Clear();
                Say(EndText(end));
                // Rangzahlen und Gildenstand sind jetzt neu.
                Open();
                break;
            case WarLeftMsg:
                // Messages carry no way to edit one field, so a copy is built with Participating
                // false and the own fighter count reduced by one, never below 0. Without a current
                // state, only the buffs are cleared.
                if (State != null) State = new WarStateMsg
                {
                    Id = State.Id,
                    Phase = State.Phase,
                    Kind = State.Kind,
                    Opponent = State.Opponent,
                    ScoreOwn = State.ScoreOwn,
                    ScoreOpp = State.ScoreOpp,
                    SecondsLeft = State.SecondsLeft,
                    PointLimit = State.PointLimit,
                    Participating = false,
                    OwnCount = Math.Max(0, State.OwnCount - 1),
                    OppCount = State.OppCount,
                };
                Buffs.Clear();
                Say(TKeys.Tr("WAR_LEFT"));
                break;
            case WarBuffMsg buff:
                // A buff for the same skill replaces the old one instead of stacking.
                Buffs.RemoveAll(existing => existing.Skill == buff.Skill);
                Buffs.Add(new BuffView { Skill = buff.Skill, Percent = buff.Percent, Left = buff.Seconds });
                Say(string.Format(TKeys.Tr("WAR_BUFF"), SkillName(buff.Skill),
                    buff.Percent.ToString("0.#"), buff.Seconds));
                break;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Unknown codes give an empty string, which Handle still passes to Say.
    /// </summary>
    private static string NoticeText(WarNoticeMsg notice)
        => notice.Code switch
        {
            "flag_taken" => string.Format(TKeys.Tr("WAR_NOTICE_FLAG_TAKEN"), notice.Name),
            "flag_dropped" => TKeys.Tr("WAR_NOTICE_FLAG_DROPPED"),
            "flag_returned" => TKeys.Tr("WAR_NOTICE_FLAG_RETURNED"),
            "flag_captured" => string.Format(TKeys.Tr("WAR_NOTICE_FLAG_CAPTURED"), notice.Name, notice.Value),
            "target_destroyed" => string.Format(TKeys.Tr("WAR_NOTICE_TARGET"), notice.Name),
            "round_start" => string.Format(TKeys.Tr("WAR_NOTICE_ROUND_START"), notice.Value),
            "round_end" => string.Format(TKeys.Tr("WAR_NOTICE_ROUND_END"), notice.Name, notice.Value),
            "spectator" => TKeys.Tr("WAR_NOTICE_SPECTATOR"),
            _ => "",
        };

    private static string EndText(WarEndMsg end)
    {
        // Non-negative changes get an explicit plus: 15 becomes "+15", 0 becomes "+0", and -8
        // stays "-8".
        string delta = end.RankDelta >= 0 ? $"+{end.RankDelta}" : $"{end.RankDelta}";
        // Declined and expired wars show no rank change, and any unlisted result falls back to the
        // cancelled text.
        return end.Result switch
        {
            "won" => string.Format(TKeys.Tr("WAR_WON"), end.Opponent, delta),
            "lost" => string.Format(TKeys.Tr("WAR_LOST"), end.Opponent, delta),
            "draw" => string.Format(TKeys.Tr("WAR_DRAW"), end.Opponent, delta),
            "declined" => string.Format(TKeys.Tr("WAR_DECLINED"), end.Opponent),
            "expired" => string.Format(TKeys.Tr("WAR_EXPIRED"), end.Opponent),
            _ => string.Format(TKeys.Tr("WAR_CANCELLED"), end.Opponent),
        };
    }

    /// <summary>
    /// Any kind not listed maps to the time-attack key.
    /// </summary>
    public static string KindName(WarKind kind) => TKeys.Tr(kind switch
    {
        WarKind.Field => "WAR_KIND_FIELD",
        WarKind.Arena => "WAR_KIND_ARENA",
        WarKind.Flags => "WAR_KIND_FLAGS",
        WarKind.Shield => "WAR_KIND_SHIELD",
        WarKind.Annihilation => "WAR_KIND_ANNIHILATION",
        _ => "WAR_KIND_TIMEATTACK",
    });

    public static string SkillName(string skillId)
    {
        var def = GuildSkillConfig.Find(skillId);
        // An id without a config entry is shown as the raw id.
        return def == null ? skillId : TKeys.Tr(def.NameKey);
    }

    /// <summary>Restzeit als 5:00 / 0:42.</summary>
    public static string ClockText(int seconds)
    {
        // Negative input shows as 0:00, and seconds are padded to two digits: 65 becomes "1:05".
        seconds = Math.Max(0, seconds);
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    private static string TimeText(int seconds)
        => seconds >= 60 ? $"{(seconds + 30) / 60} min" : $"{seconds} s";

    private static void Say(string text) => GameSession.Chat.AddSystem(text);

    /// <summary>Fehlercode in klare Worte.</summary>
    public static string? ErrorText(string code)
        => code switch
        {
            "war_not_leader" or "war_not_in_guild" => TKeys.Tr("WAR_ERR_LEADER"),
            "war_kind_off" or "war_minutes" or "war_points"
                => TKeys.Tr("WAR_ERR_TERMS"),
            "war_guild_not_found" or "war_self" => TKeys.Tr("WAR_ERR_TARGET"),
            "war_running" or "war_busy" => TKeys.Tr("WAR_ERR_BUSY"),
            "war_opp_no_fighters" or "war_no_fighters" => TKeys.Tr("WAR_ERR_FIGHTERS"),
            "war_leader_offline" => TKeys.Tr("WAR_ERR_OFFLINE"),
            "pvp_not_opponent" or "war_not_yours" or "war_spectator" or "war_no_target"
                => TKeys.Tr("WAR_ERR_OBJECTIVE"),
            "war_no_request" or "war_too_late" or "war_locked"
                or "war_dead" or "war_not_fighter" or "war_not_running"
                => TKeys.Tr("WAR_ERR_NOW"),
            _ => null,
        };
}
