/*
 * Fishing actions work two ways. Online, each action becomes a server message, and the server's
 * answers come back through OnCastOk, OnState, OnError, OnResult and OnRodUpgrade. Offline, the
 * same rule classes run locally and their results feed those same events and handlers, so the UI
 * sees one flow. A successful offline Cast stores its session in _offline, and Reel or Cancel
 * clears it. Time for the local rules comes only from Advance. FishingDemo is a debug-build helper
 * that drives these actions from environment variables.
 */
using System;
using System.Linq;
using Godot;
using static TKeys;

/// <summary>Angeln: online über den Server, offline lokal mit denselben Regeln.</summary>
public static class FishingActions
{
    /// <summary>
    /// Set only by a successful offline Cast and cleared by Reel and Cancel.
    /// </summary>
    static FishingSession? _offline;

    static double Now => Clock;
    /// <summary>
    /// Moves only through Advance. Offline bite and reel timing therefore depend on callers
    /// advancing it each frame.
    /// </summary>
    static double _clock;
    public static double Clock => _clock;
    public static void Advance(double seconds) => _clock += seconds;

    public static event Action<FishCastOkMsg>? CastAnswered;
    public static event Action<string>? CastRefused;
    public static event Action<FishStateMsg>? StateChanged;
    public static event Action<FishResultMsg>? Resulted;

    /// <summary>
    /// Online, only the yaw is sent, so the position argument is used just offline.
    /// </summary>
    public static void Cast(Vector3 position, float yaw)
    {
        if (Online.Active)
        {
            Online.Send(new FishCastMsg { Yaw = yaw });
            return;
        }
        // A debug build with OBVERIO_FISHFAST=1 passes 0.5 as the fastest bite time. Otherwise
        // null leaves the rules' own timing.
        float? fastest = OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_FISHFAST") == "1" ? 0.5f : null;
        var result = FishingCatchRules.Cast(GameSession.Inventory, GameSession.Equipment,
            GameSession.Boosts, GameBootstrap.Random, Now, position.X, position.Z, out var session,
            fastest);
        // A refusal is both reported to the UI and raised as CastRefused with the rule's code.
        if (result != CastResult.Ok)
        {
            FishingUi.Report(FishingCatchRules.Code(result));
            CastRefused?.Invoke(FishingCatchRules.Code(result));
            return;
        }
        _offline = session;
        // Builds the same message the server would send. SightItem carries the catch only when
        // Sight is true.
        CastAnswered?.Invoke(new FishCastOkMsg
        {
            BiteSeconds = session!.BiteSeconds,
            Rarity = session.Rarity,
            Sight = session.Sight,
            SightItem = session.Sight ? session.Catch : "",
        });
    }

    public static void Reel(bool success, Vector3 position)
    {
        if (Online.Active) return; // online antwortet der Server
        // Taken and cleared before the rules run, so every offline reel ends the session, even a
        // TooFast one.
        var session = _offline;
        _offline = null;
        var res = FishingCatchRules.Reel(session, success, Now, position.X, position.Z,
            GameSession.Inventory, GameSession.Equipment, GameBootstrap.Random, out var rodPoint);
        if (res == ReelResult.TooFast) return; // zu früh: nichts melden
        // Every result other than Caught, Nothing and Full maps to "escaped".
        var result = new FishResultMsg
        {
            Result = res switch
            {
                ReelResult.Caught => "caught", ReelResult.Nothing => "nothing",
                ReelResult.Full => "full", _ => "escaped",
            },
            ItemId = res == ReelResult.Caught ? session!.Catch : "",
            RodPoint = rodPoint,
        };
        // Handled by the same method as a server result.
        OnResult(result);
    }

    public static void Cancel()
    {
        // The local session is cleared in both modes.
        _offline = null;
        if (Online.Active) Online.Send(new FishCancelMsg());
    }

    public static bool Kill(int index)
    {
        // Only live fish can be killed. Anything else, including an empty slot, returns false so
        // callers can try another action.
        if (FishingData.FishOf(GameSession.Inventory[index]?.ItemId).Item2 != FishState.Live)
            return false;
        if (Online.Active) { Online.Send(new FishKillMsg { Index = index }); return true; }
        // Offline the outcome is only reported. The method still returns true once the fish passed
        // the check.
        FishingUi.Report(FishPrepRules.Code(FishPrepRules.Kill(GameSession.Inventory, index,
            GameBootstrap.Random, out _)));
        return true;
    }

    public static bool Grill(int fish, int target)
    {
        // Toter oder ausgenommener Fisch auf ein Feuer im Beutel
        int fire = GameSession.Inventory.OwnerOf(target);
        if (fire < 0 || FishingData.FishOf(GameSession.Inventory[fish]?.ItemId).Item2
            is not (FishState.Dead or FishState.Live)
            || !FishPrepRules.IsCampfire(GameSession.Inventory[fire]?.ItemId)) return false;
        if (Online.Active) { Online.Send(new FishGrillMsg { Fish = fish, Fire = fire }); return true; }
        var result = FishPrepRules.Grill(GameSession.Inventory, fish, fire, out var dish);
        // FireOut still counts as grilled. It is announced like Ok, with an extra notice.
        if (result is FishGrillResult.Ok or FishGrillResult.FireOut)
        {
            GameSession.Chat.AddSystem(Tr("FISH_GRILLED") + ": " + FishingUi.Name(dish!));
            Sfx.Play("pickup", 1f, 0.06f);
            if (result == FishGrillResult.FireOut) FishingUi.Report("fish_fire_out");
        }
        else FishingUi.Report(FishPrepRules.Code(result));
        // True means the request was handled, even when the grill rule refused it.
        return true;
    }

    /// <summary>Benutzen eines Angel-Gegenstands aus dem Beutel.</summary>
    public static bool Use(int index, ItemInfo info)
    {
        switch (info.Use)
        {
            case ItemUse.Fish:
                // Zuerst an einem Feuer grillen, sonst töten
                if (!CampfireActions.GrillHere(index) && !Kill(index))
                    FishingUi.Report("fish_grill_how");
                return true;
            case ItemUse.Campfire:
                CampfireActions.Place(index);
                return true;
            case ItemUse.FishBook: FishingUi.Report("fish_book"); return true;
            case ItemUse.Bait: return true;
            // False lets the caller handle items that are not fishing items.
            default: return false;
        }
    }

    /// <summary>Rute verbessern: online über den Server, offline hier.</summary>
    public static void UpgradeRod()
    {
        if (Online.Active) { Online.Send(new RodUpgradeMsg()); return; }
        var result = RodMastery.Upgrade(GameSession.Equipment, GameBootstrap.Random, out int level);
        // Success and Failed share the same path as a server answer. Other results only report
        // their code.
        if (result is RodUpgradeResult.Success or RodUpgradeResult.Failed)
            OnRodUpgrade(new RodUpgradeResultMsg
            {
                Result = result == RodUpgradeResult.Success ? "success" : "failed",
                Level = level,
            });
        else FishingUi.Report(RodMastery.Code(result));
    }

    // ---------- Antworten ----------

    public static void OnCastOk(FishCastOkMsg message) => CastAnswered?.Invoke(message);
    public static void OnState(FishStateMsg message) => StateChanged?.Invoke(message);

    /// <summary>Halten der Taste während des Wartens; nur online an den Server.</summary>
    public static void SendHold(bool hold)
    {
        // Offline this does nothing.
        if (Online.Active) Online.Send(new FishHoldMsg { Hold = hold });
    }

    public static void OnError(string code)
    {
        // Only these four cast codes are raised as refusals. Other codes are ignored here.
        if (code is "fish_no_rod" or "fish_no_bait" or "fish_busy" or "fish_no_water")
            CastRefused?.Invoke(code);
    }

    /// <summary>
    /// "escaped" adds no chat line, but Resulted is still raised.
    /// </summary>
    public static void OnResult(FishResultMsg message)
    {
        switch (message.Result)
        {
            case "caught": GameSession.Chat.AddSystem(Tr("FISH_GOT") + ": " + FishingUi.Name(message.ItemId!)); Sfx.Play("pickup", 1f, 0.06f); break;
            case "nothing": GameSession.Chat.AddSystem(Tr("FISH_NOTHING")); break;
            case "full": GameSession.Chat.AddSystem(Tr("INVENTORY_FULL")); break;
        }
        if (message.RodPoint)
        {
            GameSession.Chat.AddSystem(Tr("FISH_ROD_POINT"));
            var rod = RodMastery.WornRod(GameSession.Equipment);
            // Warns when the worn rod's points are full after this gain.
            if (rod != null && RodMastery.IsFull(rod.Id, rod.Charge)) GameSession.Chat.AddSystem(Tr("FISH_ROD_FULL"));
        }
        Resulted?.Invoke(message);
    }

    public static void OnRodUpgrade(RodUpgradeResultMsg message)
    {
        bool ok = message.Result == "success";
        Sfx.Play(ok ? "upgrade_ok" : "upgrade_fail");
        GameSession.Chat.AddSystem(ok ? $"{Tr("ROD_UPGRADE_OK")} {message.Level}" : Tr("ROD_UPGRADE_FAIL"));
        // The floating text appears only when a player exists.
        if (Player.Current is { } self)
            CombatFx.FloatingText(self, ok ? $"{Tr("ROD_LEVEL")} {message.Level}" : Tr("UPGRADE_FAILED"),
                ok ? new Color("ffe066") : new Color("ff6a5a"));
    }
}

/// <summary>Testhilfe (nur im Debug-Build): Angelgerät, Köder und Rutenstufe aus Umgebungsvariablen
/// setzen.</summary>
public static class FishingDemo
{
    /// <summary>
    /// Does nothing outside debug builds. Each requested helper runs on its own SceneTree timer
    /// (0.5 s, 1 s or 2 s), and passing true lets the timers also run while the tree is paused.
    /// </summary>
    public static void RunIfRequested(Node3D hero)
    {
        if (!OS.IsDebugBuild()) return;
        string kit = DebugEnv.Get("OBVERIO_FISHKIT");
        if (kit is "basic" or "trained" or "pro") hero.GetTree().CreateTimer(0.5, true).Timeout += () => GiveKit("rod_" + kit);
        if (DebugEnv.Get("OBVERIO_FISHPREP") == "1") hero.GetTree().CreateTimer(2.0, true).Timeout += Prepare;
        if (DebugEnv.Get("OBVERIO_FISHING") == "campfire") hero.GetTree().CreateTimer(1.0, true).Timeout += PlaceCampfire;
        if (int.TryParse(DebugEnv.Get("OBVERIO_RODUPGRADE"), out int tries) && tries > 0)
            hero.GetTree().CreateTimer(1.0, true).Timeout += () =>
            {
                // Each try goes through UpgradeRod, so online it sends one request per try.
                for (int i = 0; i < tries; i++) FishingActions.UpgradeRod();
                var rod = RodMastery.WornRod(GameSession.Equipment);
                GD.Print($"[FISHKIT] nach {tries} Versuchen: {(rod == null ? "-" : FishingUi.RodLine(rod.Id, rod.Charge))}");
            };
    }

    static void GiveKit(string rodId)
    {
        var bag = GameSession.Inventory;
        // Opens four bag pages before adding the kit items.
        bag.UnlockedPages = 4;
        // OBVERIO_FISHKIT_LEVEL overrides the level, if it parses. Otherwise the rod starts at its
        // normal level.
        int level = int.TryParse(DebugEnv.Get("OBVERIO_FISHKIT_LEVEL"), out int lv) ? lv : RodMastery.StartLevel(rodId);
        int points = DebugEnv.Get("OBVERIO_FISHKIT_FULL") == "1" ? RodMastery.MaxPoints(level) : 0;
        // Equips the rod with level and points packed into its charge.
        GameSession.Equipment.Set(ItemSlot.Weapon, rodId, charge: RodMastery.Pack(level, points));
        bag.Add("bait_worm", 30);
        bag.Add("bait_shrimp", 5);
        bag.Add("campfire", 1);
        bag.Add("fish_orb", 2);
        bag.Add("fish_book", 1);
        if (DebugEnv.Get("OBVERIO_FISHKIT_ORB") == "1") ItemActions.UseSlot(bag.Find("fish_orb"));
        GD.Print($"[FISHKIT] {rodId} {FishingUi.RodLine(rodId, GameSession.Equipment.GetItem(ItemSlot.Weapon)!.Charge)}, Köder {bag.CountOf("bait_worm")}");
    }

    /// <summary>Testhilfe: ein Feuer setzen und zwei Fische benutzen, dann den Stand ausgeben.</summary>
    static void PlaceCampfire()
    {
        var bag = GameSession.Inventory;
        bag.Add("campfire", 1);
        bag.Add("fish_carp", 1);
        bag.Add("fish_perch_dead", 1);
        // The fire is placed first, so the two fish used after it can be grilled.
        ItemActions.UseSlot(bag.Find("campfire"));
        ItemActions.UseSlot(bag.Find("fish_carp"));
        ItemActions.UseSlot(bag.Find("fish_perch_dead"));
        GD.Print($"[CAMPFIRE] im Beutel: Feuer {bag.CountOf("campfire")}, Karpfen gegrillt {bag.CountOf("fish_carp_grilled")}, Barsch gegrillt {bag.CountOf("fish_perch_grilled")}, Anzeige {CampfireView.IsShown}, Held {Player.Current?.GlobalPosition} Blick {Player.Current?.GlobalRotation.Y:0.00}, Feuer {CampfireView.Where}");
    }

    /// <summary>Testhilfe: jede Fischart in den Beutel, töten und grillen, dann Schaden nehmen und zwei
    /// gegrillte Fische essen.</summary>
    static void Prepare()
    {
        var bag = GameSession.Inventory;
        bag.UnlockedPages = 4;
        if (bag.Find("campfire") < 0) bag.Add("campfire", 1);
        // Zwei je Art
        foreach (var kind in FishingData.File.Fish) { bag.Add(kind.Live, 1); bag.Add(kind.Live, 1); }
        foreach (var kind in FishingData.File.Fish)
        {
            // Kills one live fish of the kind, then grills whichever live one Find still returns,
            // if any.
            FishingActions.Kill(bag.Find(kind.Live));
            int f = bag.Find(kind.Live);
            if (f >= 0) FishingActions.Grill(f, bag.Find("campfire"));
        }
        // Halbe Lebenspunkte, dann zwei gegrillte Fische essen
        GameSession.Stats.TakeDamage(GameSession.Stats.MaxHp / 2);
        ItemActions.UseSlot(bag.Find("fish_carp_grilled"));
        ItemActions.UseSlot(bag.Find("fish_koi_red_grilled"));
        // Scans 180 bag slots and lists every stack that is a fish item in any state.
        var items = Enumerable.Range(0, 180).Select(i => bag[i]).Where(s => s != null
            && FishingData.FishOf(s.ItemId).Item2 != FishState.None).Select(s => $"{s!.ItemId}x{s.Count}");
        GD.Print($"[FISHKIT] Beutel: {string.Join(" ", items)} | Feuer-Ladung {bag[bag.Find("campfire")]?.Charge} | HP {GameSession.Stats.Hp}/{GameSession.Stats.MaxHp} | Boosts {string.Join(" ", GameSession.Boosts.Items.Select(b => $"{b.Kind}:{b.Percent}%"))}");
    }
}
