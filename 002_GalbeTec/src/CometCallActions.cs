/*
 * Uses comet-call inventory items in the offline game by checking them against CometCallRules.
 * UseOffline builds a request from the player position, map level, kingdom and remaining cooldown,
 * then asks Decide for a verdict. On success it consumes one item, adds the called comet to the
 * current layer's field and starts the cooldown held in the static _readyAt. Text turns rejection
 * codes into localized chat messages, and TipLine formats an item's level range for its tooltip.
 * In debug offline builds, DebugTick uses an item named by an environment variable once, after one
 * second.
 */
using System;
using Godot;
using GalbeTec;

/// <summary>
/// Einsatz der CometCall-Gegenstaende im Offline-Spiel — gleicher Regelkatalog wie der Server.
/// </summary>
public static class CometCallActions
{
    /// <summary>
    /// A value of -1 marks the demo as done, and DebugTick then returns early for the rest of the
    /// process.
    /// </summary>
    private static float _debugTimer;
    private static double _readyAt;

    /// <summary>Headless-Demo: `OBVERIO_COMETCALL=blue` ruft eine blaue Kugel beim Spieler.</summary>
    public static void DebugTick(float delta)
    {
        if (_debugTimer < 0f || !OS.IsDebugBuild() || Online.Active) return;
        string id = DebugEnv.Get("OBVERIO_COMETCALL");
        if (string.IsNullOrEmpty(id)) return;
        _debugTimer += delta;
        if (_debugTimer < 1f) return;
        _debugTimer = -1f;
        string item = "comet_call_" + id;
        // One item is added when none is owned, so the demo also works with an empty inventory.
        if (GameSession.Inventory.Find(item) < 0) GameSession.Inventory.Add(item, 1);
        int index = GameSession.Inventory.Find(item);
        if (index < 0) return;
        var info = ItemDatabase.Get(item);
        if (info == null) return;
        UseOffline(index, info);
        GD.Print($"[COMETCALL] benutzt {item}, übrig {GameSession.Inventory.CountOf(item)}");
    }

    /// <summary>Meldung zu einem Ablehnungscode — null fuer unbekannte Codes.</summary>
    public static string Text(string code)
    {
        // Unknown codes map to null, and UseOffline then posts nothing to chat.
        return code switch
        {
            "comet_call_none" => TKeys.Tr("COMET_CALL_ERR_NONE"),
            "comet_call_map" => TKeys.Tr("COMET_CALL_ERR_MAP"),
            "comet_call_safe" => TKeys.Tr("COMET_CALL_ERR_SAFE"),
            "comet_call_wait" => TKeys.Tr("COMET_CALL_ERR_WAIT"),
            "comet_call_own" => TKeys.Tr("COMET_CALL_ERR_OWN"),
            "comet_call_full" => TKeys.Tr("COMET_CALL_ERR_FULL"),
            "comet_call_room" => TKeys.Tr("COMET_CALL_ERR_ROOM"),
            _ => null
        };
    }

    /// <summary>Zeile auf der Namenskarte im Inventar — null für Nicht-CometCalls.</summary>
    public static string TipLine(ItemInfo info)
    {
        if (info == null || info.Use != ItemUse.CometCall) return null;
        var def = CometCallRules.For(info.Id);
        // The localized format receives the minimum level as {0} and the maximum as {1}.
        return def == null ? null : string.Format(TKeys.Tr("COMET_CALL_TIP"), def.MinLevel, def.MaxLevel);
    }

    /// <summary>Offline-Aktivierung: gleiche Regeln wie der Server, nur das eigene Feld.</summary>
    public static bool UseOffline(int index, ItemInfo info)
    {
        // This returns false only for items that are not comet calls. Rejections and a missing
        // player still return true, and the item is removed only on Ok.
        if (info.Use != ItemUse.CometCall) return false;
        var player = Player.Current;
        if (player == null || !GodotObject.IsInstanceValid(player)) return true;
        var layer = CometLayer.Current;
        int level = GameSession.MapLevel;
        var kingdom = GameSession.Kingdom;
        // Gleiche Karte wie auf dem Server.
        var map = CometPlacement.MapFor(WalkPrediction.Grid, level);
        // This is seconds since engine start, the same clock that _readyAt is based on.
        double now = Time.GetTicksMsec() / 1000.0;
        // WaitLeft is the remaining cooldown, never below zero; with _readyAt at 12.5 and now at
        // 10 it is 2.5.
        var request = new CometCallRequest
        {
            ItemId = info.Id,
            Level = level,
            Kingdom = kingdom,
            X = player.GlobalPosition.X,
            Z = player.GlobalPosition.Z,
            Yaw = player.Rotation.Y,
            Caller = GameSession.CharacterName ?? "",
            WaitLeft = (float)Math.Max(0d, _readyAt - now)
        };
        // Decide receives a placement validator, the safe-zone check, the layer's field (null if
        // there is no layer) and the shared random source.
        var (result, called, required, kills) = CometCallRules.Decide(request,
            CometPlacement.Validator(map, kingdom, level), map.InSafeZone, layer?.Field,
            GameBootstrap.Random);
        if (result != CometCallResult.Ok)
        {
            string nein = Text(CometCallRules.Code(result));
            if (nein != null) GameSession.Chat.AddSystem(nein);
            return true;
        }
        GameSession.Inventory.RemoveOne(index);
        layer.Field.AddCalled(called, required, kills, request.Caller);
        // The next use becomes possible after the configured number of cooldown seconds.
        _readyAt = now + CometData.Settings.CallCooldownSeconds;
        GD.Print($"[COMETCALL] {called.Id} Stufe {called.Level} bei {required:0.0}/{kills:0.0}");
        return true;
    }
}
