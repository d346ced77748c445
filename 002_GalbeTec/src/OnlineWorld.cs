/*
 * Runs the client side of an online session for one map scene by turning server messages into
 * scene objects, UI updates and chat lines, and by sending the local player's movement and
 * keep-alive traffic back. Each frame, _Process drains queued server messages through Handle, then
 * sends movement, a heartbeat and the test hooks, and finally checks for a lost connection.
 * Snapshots rebuild monsters, other players, loot and pioneers through id-keyed dictionaries that
 * create, update or free nodes under the parent map. _Ready swaps the session services to online
 * implementations and _ExitTree restores the local ones, leaving the server unless a travel is in
 * progress.
 */
using Obverio.Shared;
using Godot;
using System.Collections.Generic;
using System.Linq;
using GalbeTec;

/// <summary>
/// Multiplayer scene logic: model sync from server snapshots, own movement,
/// incoming attacks.
/// </summary>
public partial class OnlineWorld : Node
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only when it still points at this node, so a newer
    /// scene's instance is not nulled by an older one exiting.
    /// </summary>
    public static OnlineWorld Instance { get; private set; }

    /// <summary>
    /// Seconds between movement checks; SendMove sends at most one MoveMsg per interval.
    /// </summary>
    private const float MoveInterval = 0.1f;
    /// <summary>
    /// Seconds the "connection lost" chat line stays visible before the scene returns to the main
    /// menu.
    /// </summary>
    private const float LostGoodbyeSeconds = 3f;
    private const float CorrectionPause = 0.15f;
    /// <summary>
    /// Counts up to MoveInterval; a server correction sets it negative to delay the next send.
    /// </summary>
    private float _moveTimer;
    /// <summary>
    /// Sequence number for MoveMsg, pre-incremented so the first message carries 1.
    /// </summary>
    private int _seq;
    /// <summary>
    /// Starts at float.MaxValue so the first distance check in SendMove is huge and the first
    /// position is always sent.
    /// </summary>
    private Vector2 _lastPosition = new Vector2(float.MaxValue, float.MaxValue);
    private float _lastYaw;
    private float _lostTimer;
    /// <summary>
    /// Keeps the lost-connection chat line from being added more than once.
    /// </summary>
    private bool _lostShown;
    /// <summary>
    /// Becomes true on the first snapshot that arrives while terrain exists; it is never reset to
    /// false.
    /// </summary>
    public bool HasSnapshot { get; private set; }
    private float _heartbeat;

    /// <summary>
    /// TEST: OBVERIO_AUTOATTACK=1 attacks automatically, click uses the normal
    /// action bar path. Without this, nothing happens on its own.
    /// </summary>
    private float _autoTimer;

    /// <summary>
    /// Guards TravelAsync against repeated TravelMsg and tells _ExitTree not to call Online.Leave,
    /// because the travel already reconnected.
    /// </summary>
    private bool _travelling;

    /// <summary>
    /// Scene nodes keyed by server id; each sync method frees and removes entries whose ids are
    /// absent from the latest snapshot.
    /// </summary>
    private readonly Dictionary<int, Monster> _monsters = new Dictionary<int, Monster>();
    private readonly Dictionary<int, RemotePlayer> _players = new Dictionary<int, RemotePlayer>();
    private readonly Dictionary<int, GroundItem> _loot = new Dictionary<int, GroundItem>();
    private readonly Dictionary<int, PioneerFigure> _pioneers = new Dictionary<int, PioneerFigure>();

    /// <summary>
    /// Created monsters, players, loot and pioneers are parented to this node, so they are freed
    /// with the map scene.
    /// </summary>
    private Node Map => GetParent();
    /// <summary>
    /// Null when no WorldMap or terrain is current; ApplySnapshot then drops the snapshot.
    /// </summary>
    private Terrain3D Terrain => WorldMap.Current?.Terrain;

    /// <summary>Body of another player by network id, or null.</summary>
    public Node3D PlayerNode(int id) => _players.GetValueOrDefault(id);

    // ---- setup / teardown ----

    public override void _Ready()
    {
        // Replaces the local services with online ones for the lifetime of this node; _ExitTree
        // puts local ones back in the same order.
        Instance = this;
        GameSession.PartyService = new OnlinePartyService();
        GameSession.ClassChoice = new OnlineClassChoiceService();
        GameSession.StorageService = new OnlineStorageService();
        GameSession.GuildService = new OnlineGuildService();
        // Clears any guild invite or handover left over from before entering the online scene.
        GameSession.Guild.SetInvite(null);
        GameSession.Guild.SetHandover(null);
        GameSession.GuildService.Refresh();
        FriendClient.Refresh();
        // Walk prediction is only loaded when the parent is a WorldMap, using its kingdom and the
        // session's map level.
        if (GetParent() is WorldMap wm) WalkPrediction.Load(wm.Kingdom, GameSession.MapLevel);
        // Subscribes to block list changes and sends the current list once, so the server holds
        // the list from the start of the session.
        PlayerBlocks.Changed += SendBlockList;
        SendBlockList();
    }

    public override void _ExitTree()
    {
        // Unsubscribes first so a block list change after this node leaves the tree no longer
        // triggers a send.
        PlayerBlocks.Changed -= SendBlockList;
        if (Instance == this) Instance = null;
        WalkPrediction.Clear();
        // Resets services, guild and party state and all client helpers, so an offline scene
        // starts without online leftovers.
        GameSession.PartyService = new LocalPartyService();
        GameSession.ClassChoice = new LocalClassChoiceService();
        GameSession.StorageService = new LocalStorageService();
        GameSession.GuildService = new LocalGuildService();
        GameSession.Guild.Clear();
        GameSession.Guild.SetInvite(null);
        GameSession.Guild.SetHandover(null);
        GameSession.Party.Clear();
        GameSession.Party.SetInvite(null);
        TradeClient.Reset();
        PvpClient.Reset();
        WarClient.Reset();
        DmClient.Reset();
        FriendClient.Reset();
        // A travel handles its own reconnect; any other exit leaves the server.
        if (!_travelling) Online.Leave();
    }

    // ---- block list ----

    /// <summary>Uploads your block list; the server blocks on your behalf.</summary>
    private static void SendBlockList()
    {
        // Sends the whole list each time rather than a change, so the server copy matches
        // PlayerBlocks.All after every change.
        Online.Send(new BlockListMsg { Names = PlayerBlocks.All.ToList() });
    }

    /// <summary>Party key for a network id: your own id maps to "self".</summary>
    internal static string sq(int id) => id == Online.PlayerId ? "self" : id.ToString();

    // ---- main loop ----

    public override void _Process(double delta)
    {
        // Bounded drain: at most 200 messages per frame.
        for (int burst = 0; burst++ < 200 && Online.TryDequeue(out ServerMsg message);) Handle(message);
        // Runs after the message drain, so a CorrectMsg handled this frame has already moved the
        // player and reset the move timer.
        SendMove((float)delta);
        SendHeartbeat((float)delta);
        DebugAutoAttack((float)delta);
        // MoveProbe gets this node and the frame time after movement is sent and before the
        // connection check.
        MoveProbe.Tick((float)delta, this);
        CheckConnection((float)delta);
    }

    /// <summary>Keep-alive ping every 10 seconds.</summary>
    private void SendHeartbeat(float step)
    {
        // Accumulates frame time; at 10 seconds it resets to zero and sends the engine's
        // millisecond tick count as T.
        _heartbeat += step;
        if (_heartbeat >= 10.0f) { _heartbeat = 0f; Online.Send(new PingMsg { T = (long)Time.GetTicksMsec() }); }
    }

    /// <summary>
    /// Test hook, inert without an env var: OBVERIO_AUTOATTACK=1 fights
    /// automatically with the normal attack path. OBVERIO_AUTOATTACK=walk
    /// adds: walk towards the nearest online monster until in reach, then attack.
    /// </summary>
    private void DebugAutoAttack(float step)
    {
        // An empty value or "click" returns at once, so without the variable the hook does
        // nothing.
        var mode = DebugEnv.Get("OBVERIO_AUTOATTACK"); // TEST hook
        if (mode.Length == 0 || mode == "click") return;
        var player = Player.Current;
        if (player == null || player.IsDead) return;

        // Walk mode picks the nearest remote, living monster whose info id is "dog" and moves
        // toward it until it is within 3 units.
        if (mode == "walk")
        {
            Monster target = null;
            var targetRange = float.MaxValue;
            foreach (var monster in Monster.All)
            {
                // The distance is computed for every monster, and the filter then skips
                // non-matching ones before they can become the target.
                var range = monster.GlobalPosition.DistanceTo(player.GlobalPosition);
                if (!monster.IsRemote || !monster.IsAlive || monster.Info.Id != "dog") continue;
                if (range < targetRange) { target = monster; targetRange = range; }
            }
            if (target != null && targetRange > 3f)
            {
                var direction = target.GlobalPosition - player.GlobalPosition; direction.Y = 0;
                // The step is capped at the remaining distance minus 2.5, so the walk stops short
                // of the target; at 6 units per second and a 0.016 s frame, a target 4 away gives
                // a step of min(0.096, 1.5) = 0.096.
                var stride = direction.Normalized() * Mathf.Min(6f * step, targetRange - 2.5f);
                player.TeleportTo(player.GlobalPosition.X + stride.X, player.GlobalPosition.Z + stride.Z);
                // LookAt turns -Z toward the given point, so looking at the mirrored point turns
                // the body's +Z toward the monster.
                player.LookAt(player.GlobalPosition + new Vector3(-direction.X, 0, -direction.Z), Vector3.Up);
                return; // attack from reach, not an instant hit range away
            }
        }

        // Attacks at most every 0.9 seconds; the walk branch returns before this, so the timer
        // only runs once the target is within reach.
        _autoTimer += step; if (_autoTimer < 0.9f) return; _autoTimer = 0f;
        Monster enemy = null;
        // Starting at 3.5 means only monsters closer than 3.5 units can be picked, and the nearest
        // of them wins.
        var enemyRange = 3.5f;
        foreach (var monster in Monster.All)
        {
            var range = monster.GlobalPosition.DistanceTo(player.GlobalPosition);
            if (!monster.IsRemote || !monster.IsAlive) continue;
            if (range < enemyRange) { enemy = monster; enemyRange = range; }
        }
        if (enemy != null) Online.Send(new AttackMsg { Target = enemy.RemoteId });
        // Asks to pick up every non-gold drop within 3 units on each attack tick; drops whose
        // nodes are already freed are skipped.
        foreach (var drop in _loot.Values)
        {
            if (!GodotObject.IsInstanceValid(drop) || drop.IsGold) continue;
            if (drop.GlobalPosition.DistanceTo(player.GlobalPosition) < 3f) Online.Send(new PickupMsg { Id = drop.RemoteId });
        }
    }

    /// <summary>
    /// Sends the player's ground position and yaw at most every MoveInterval, and only when either
    /// changed noticeably since the last send.
    /// </summary>
    private void SendMove(float step)
    {
        _moveTimer += step;
        if (_moveTimer < MoveInterval) return;
        var player = Player.Current;
        // The timer is not reset while the player is missing or dead, so the first frame with a
        // living player sends at once.
        if (player == null || player.IsDead) return;
        _moveTimer = 0f;
        var position = new Vector2(player.GlobalPosition.X, player.GlobalPosition.Z);
        var yaw = player.Rotation.Y;
        // No send while nothing moved.
        if (position.DistanceTo(_lastPosition) < 0.02f && Mathf.Abs(yaw - _lastYaw) < 0.02f) return;
        // The sent values become the reference for the next comparison, so small drifts add up
        // until they pass 0.02.
        _lastPosition = position;
        _lastYaw = yaw;
        // The 2D vector stores Z in its Y component, which is why Z is read from position.Y.
        Online.Send(new MoveMsg { Seq = ++_seq, X = position.X, Z = position.Y, Yaw = yaw });
        MoveProbe.OnSent();
    }

    private void CheckConnection(float step)
    {
        // Does nothing while the connection holds; once it is lost, the timer only counts up.
        if (!Online.Lost) return;
        if (!_lostShown) { _lostShown = true; GameSession.Chat.AddSystem(TKeys.Tr("ONLINE_LOST")); }
        _lostTimer += step;
        // Show it for a few seconds, then leave
        if (_lostTimer >= LostGoodbyeSeconds) { Online.Leave(); GetTree().ChangeSceneToFile("res://scenes/MainMenu.tscn"); }
    }

    /// <summary>
    /// Maps a server error code to feedback by asking each client helper in turn; the first that
    /// recognises the code handles it and the rest are skipped, so reordering the checks changes
    /// which text a shared code gets.
    /// </summary>
    private void HandleError(string code)
    {
        var rebirth = RebirthClient.ErrorText(code);
        if (rebirth != null) { GameSession.Chat.AddSystem(rebirth); return; }
        var bestiary = BestiaryClient.ErrorText(code);
        if (bestiary != null) { GameSession.Chat.AddSystem(bestiary); return; }
        var rank = RankClient.ErrorText(code);
        if (rank != null) { GameSession.Chat.AddSystem(rank); return; }
        var prestige = PrestigeClient.ErrorText(code);
        if (prestige != null) { GameSession.Chat.AddSystem(prestige); return; }
        var effects = EffectsClient.ErrorText(code);
        if (effects != null) { GameSession.Chat.AddSystem(effects); return; }
        var pvp = PvpClient.ErrorText(code);
        if (pvp != null)
        {
            GameSession.Chat.AddSystem(pvp);
            // Only codes starting with "pvp_" also drop the player's PvP target; other PvP texts
            // are shown without touching it.
            if (code.StartsWith("pvp_")) Player.Current?.ClearPvpTarget();
            return;
        }
        var war = WarClient.ErrorText(code);
        if (war != null) { GameSession.Chat.AddSystem(war); return; }
        // Storage replies go to the storage page; guild bank replies go to the
        // open bank page, otherwise to the chat.
        if (StorageUi.IsStorageCode(code)) { StorageUi.Report(code); return; }
        var guildBank = GuildBankClient.ErrorText(code);
        if (guildBank != null)
        {
            // With the bank page open, bank errors go to that page, except "guild_bank_not_empty",
            // which always goes to chat.
            if (GuildBankClient.IsOpen && code != "guild_bank_not_empty") GuildBankClient.Report(guildBank);
            else GameSession.Chat.AddSystem(guildBank);
            return;
        }
        // MailClient returns true when it handled the code itself, so nothing is added to chat
        // here.
        if (MailClient.OnError(code)) return;
        // Shop and guild codes are claimed first and then translated; a claimed code without a
        // text falls through to the later checks.
        if (ItemShopUi.IsOwnCode(code))
        {
            var text = ItemShopUi.Text(code);
            if (text != null) { GameSession.Chat.AddSystem(text); return; }
        }
        if (GuildUi.IsOwnCode(code))
        {
            var guild = GuildUi.ErrorText(code);
            if (guild != null) { GameSession.Chat.AddSystem(guild); return; }
        }
        var comet = CometCallActions.Text(code);
        if (comet != null) { GameSession.Chat.AddSystem(comet); return; }
        var transform = TransformActions.Text(code);
        if (transform != null) { GameSession.Chat.AddSystem(transform); return; }
        var leadership = LeadershipActions.Text(code);
        if (leadership != null) { GameSession.Chat.AddSystem(leadership); return; }
        // Doctor, mining and fishing codes also reach their action classes, which can reset their
        // own state as well as report.
        if (DoctorActions.IsDoctorCode(code)) { DoctorActions.OnError(code); return; }
        if (MiningActions.OnError(code)) return;
        var session = SessionUi.Text(code);
        if (session != null) { GameSession.Chat.AddSystem(session); return; }
        var chatText = ChatPresenter.ErrorText(code);
        if (chatText != null) { GameSession.Chat.AddSystem(chatText); return; }
        var loot = LootUi.Text(code);
        if (loot != null) { GameSession.Chat.AddSystem(loot); return; }
        var fishing = FishingUi.Text(code);
        if (fishing != null) { FishingActions.OnError(code); GameSession.Chat.AddSystem(fishing); return; }
        // The part after "port_channel:" is put into the translated message; for example,
        // "port_channel:3" formats "3" into PORT_OTHER_CHANNEL.
        if (code != null && code.StartsWith("port_channel:")) { GameSession.Chat.AddSystem(string.Format(TKeys.Tr("PORT_OTHER_CHANNEL"), code["port_channel:".Length..])); return; }
        var teleporter = TeleporterActions.Text(code);
        if (teleporter != null) { GameSession.Chat.AddSystem(teleporter); return; }
        var rescue = Player.RescueText(code);
        if (rescue != null) { GameSession.Chat.AddSystem(rescue); return; }
        var premium = PremiumUi.Text(code);
        if (premium != null) { GameSession.Chat.AddSystem(premium); return; }
        // Codes matched by none of the checks above or the cases below show nothing.
        switch (code)
        {
            case "portal_closed": GameSession.Chat.AddSystem(TKeys.Tr("PORTAL_CLOSED")); break;
            case "no_gold": GameSession.Chat.AddSystem(TKeys.Tr("SHOP_NO_GOLD")); break;
            case "no_material": GameSession.Chat.AddSystem(TKeys.Tr("UPGRADE_NO_MATERIAL")); break;
            case "max_level": GameSession.Chat.AddSystem(TKeys.Tr("UPGRADE_MAX")); break;
            case "too_far": GameSession.Chat.AddSystem(TKeys.Tr("SHOP_TOO_FAR")); break;
            case "npc_missing": GameSession.Chat.AddSystem(TKeys.Tr("NPC_MISSING")); break;
            case "class_already":
            case "class_unknown":
            case "class_low_level":
            case "class_wrong_base":
                GameSession.Chat.AddSystem(ClassChoiceUi.ErrorText(code));
                break;
            case "mount_unlocked": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_UNLOCKED")); break;
            case "mount_already": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_ALREADY")); break;
            case "mount_no_time": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_NO_TIME")); break;
            case "mount_time_over": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_TIME_OVER")); break;
            case "mount_not_full": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_CAGE_NOT_FULL")); break;
            case "mount_riding": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_ERR_RIDING")); break;
            case "mount_caged": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_CAGED")); break;
            case "mount_call_ok": case "mount_call_fail": case "mount_call_wait":
            case "mount_call_no_gold": case "mount_call_no_mount":
                MountCallActions.Notice(code);
                break;
            case "mount_no_skill": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_NO_SKILL")); break;
            case "party_not_found": GameSession.Chat.AddSystem(TKeys.Tr("PARTY_NOT_FOUND")); break;
            case "party_full": GameSession.Chat.AddSystem(TKeys.Tr("PARTY_FULL")); break;
            case "party_leader_only": GameSession.Chat.AddSystem(TKeys.Tr("PARTY_LEADER_ONLY")); break;
            case "party_busy": GameSession.Chat.AddSystem(TKeys.Tr("PARTY_BUSY")); break;
            // Fires when the server reports the same character signed in twice: it leaves the
            // server and defers the switch to the main menu until the current message processing
            // has finished.
            case "duplicate":
                GameSession.Chat.AddSystem(TKeys.Tr("ONLINE_DUPLICATE"));
                // Marks the loss as already shown and starts the timer at 2, so if CheckConnection
                // sees a lost connection it only has about one more second before reaching
                // LostGoodbyeSeconds.
                _lostShown = true; Online.Leave(); _lostTimer = 2f;
                Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/MainMenu.tscn")).CallDeferred();
                break;
            case "no_mana": GameSession.Chat.AddSystem(TKeys.Tr("SKILL_NO_MANA")); break;
            case "inventory_full": GameSession.Chat.AddSystem(TKeys.Tr("INVENTORY_FULL")); break;
            case "admin_only": GameSession.Chat.AddSystem(TKeys.Tr("ADMIN_ONLY")); break;
            case "cmd_unknown": GameSession.Chat.AddSystem(TKeys.Tr("CMD_NOT_FOUND")); break;
            case "port_usage": GameSession.Chat.AddSystem(TKeys.Tr("PORT_USAGE")); break;
            case "port_not_found": GameSession.Chat.AddSystem(TKeys.Tr("PORT_NOT_FOUND")); break;
            case "port_ambiguous": GameSession.Chat.AddSystem(TKeys.Tr("PORT_AMBIGUOUS")); break;
            case "port_other_kingdom": GameSession.Chat.AddSystem(TKeys.Tr("PORT_OTHER_KINGDOM")); break;
            case "port_blocked": GameSession.Chat.AddSystem(TKeys.Tr("PORT_BLOCKED")); break;
        }
    }

    private static void ApplyParty(PartyStateMsg state)
    {
        // A state with fewer than two members clears the party, so a lone member shows as having
        // no party.
        if (state.Members.Count < 2) { GameSession.Party.Clear(); return; }
        // Members and the leader are keyed through sq, so the local player always appears as
        // "self" and the others by their numeric id.
        GameSession.Party.SetMembers(state.Members.Select(member => new PartyMember(
            sq(member.Id), member.Name, member.Level, member.Hp, member.MaxHp,
            member.Class, member.Id == Online.PlayerId, member.HasBranch)), sq(state.LeaderId));
        // Roles use the same keys as SetMembers, so each role lines up with its member entry.
        GameSession.Party.SetRoles(
            state.Members.Select(member => new KeyValuePair<string, string>(sq(member.Id), member.Role)),
            state.LeaderRank);
    }

    private static void ShowPartyNotice(PartyNoticeMsg notice)
    {
        // Known codes prefix the other player's name to a translated text; unknown codes yield
        // null and add nothing to chat.
        var text = notice.Code switch
        {
            "declined" => notice.Name + " " + TKeys.Tr("PARTY_DECLINED"),
            "expired" => notice.Name + ": " + TKeys.Tr("PARTY_INVITE_EXPIRED"),
            "joined" => notice.Name + " " + TKeys.Tr("PARTY_JOINED"),
            "kicked" => notice.Name + " " + TKeys.Tr("PARTY_KICKED"),
            _ => null
        };
        if (text != null) GameSession.Chat.AddSystem(text);
    }

    /// <summary>Server says: different scene. Scene switch always after the snapshot.</summary>
    private async void TravelAsync(TravelMsg travel)
    {
        // The flag stays true during the whole reconnect, so a second TravelMsg arriving meanwhile
        // is ignored.
        if (_travelling) return;
        _travelling = true;
        EffectsClient.Reset();
        // A travel without a level keeps the current target.
        LoadingOverlay.Show(false);
        LoadingOverlay.Extend();
        // A level of zero or less keeps the current map level as the loading target.
        LoadingOverlay.SetTarget(travel.Level > 0 ? travel.Level : GameSession.MapLevel, GameSession.Kingdom);
        if (travel.Channel > 0) ChannelSwitcher.Remember(travel.Channel);
        Sfx.StopMusic();
        // Leaves before entering again; EnterAsync returns null on success or an error code.
        Online.Leave();
        string error = await Online.EnterAsync();
        // On failure the flag is reset first, so the coming scene change lets _ExitTree call
        // Online.Leave as on any normal exit.
        if (error != null) { _travelling = false; LoadingOverlay.Hide(); GameSession.Chat.AddSystem(Online.ErrorText(error)); GetTree().ChangeSceneToFile("res://scenes/MainMenu.tscn"); return; }
        // On success _travelling stays true, so this node's _ExitTree during the scene change
        // skips Online.Leave.
        GetTree().ChangeSceneToFile(GameSession.MapScenePath);
    }

    private static void ShowUpgrade(UpgradeResultMsg result)
    {
        var info = ItemDatabase.Get(result.ItemId);
        // Falls back to the raw item id when the database has no entry for it.
        var name = info != null ? TKeys.Tr(info.NameKey) : result.ItemId;
        // Only the exact result "success" counts as success; every other value plays the failure
        // sound and text.
        var ok = result.Result == "success";
        Sfx.Play(ok ? "upgrade_ok" : "upgrade_fail");
        GameSession.Chat.AddSystem(ok
            ? $"{TKeys.Tr("UPGRADE_SUCCESS")}: {name} +{result.Plus}"
            : TKeys.Tr("UPGRADE_FAILED") + ": " + name);
        if (Player.Current != null) CombatFx.FloatingText(Player.Current, TKeys.Tr(ok ? "UPGRADE_SUCCESS" : "UPGRADE_FAILED"),
            ok ? new Color("ffe066") : new Color("ff6a5a"), 2.4f);
    }

    private static void ShowWhisper(WhisperMsg whisper)
    {
        // A block drops the message entirely; your own echoed messages are never dropped
        var own = string.Equals(whisper.From, GameSession.CharacterName, System.StringComparison.OrdinalIgnoreCase);
        // The comparison ignores case, so an echo of your own whisper is recognised even if the
        // server changes the name's casing.
        if (!own && PlayerBlocks.IsBlocked(whisper.From)) return;
        // Your own echo is shown with an arrow and the recipient, and an incoming whisper with the
        // sender and a [w] marker.
        GameSession.Chat.Add(new ChatMessage(ChatKind.Normal,
            own ? "-> " + whisper.To : whisper.From + " [w]", whisper.Text));
    }

    // ---- server messages ----

    private void Handle(ServerMsg message)
    {
        // Own attack accepted: further own movement is resync, not manipulation
        if (message is HitMsg probeHit && probeHit.Attacker == Online.PlayerId) MoveProbe.OnAttack();
        // TEST tap: with OBVERIO_AUTOATTACK set, every message except snapshots is
        // printed with a short detail and engine stats.
        if (DebugEnv.Get("OBVERIO_AUTOATTACK").Length > 0 && !MoveProbe.Driving && message is not SnapMsg)
            GD.Print($"[ONLINE] {message.GetType().Name} " + message switch {
                HitMsg h => $"Schaden {h.Damage} Kill {h.Killed}",
                SheetMsg s => $"Stufe {s.Sheet.Stats.Level} EXP {s.Sheet.Stats.Exp} Gold {s.Sheet.Gold}",
                ErrorMsg e => e.Code,
                _ => ""
            } + $" | Knoten {Performance.GetMonitor(Performance.Monitor.ObjectNodeCount)} Objekte {Performance.GetMonitor(Performance.Monitor.ObjectCount)} Speicher {Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0:0} MB FPS {Engine.GetFramesPerSecond()}");
        // Dispatches each server message by type to the code that owns it; types with no case are
        // ignored.
        switch (message)
        {
            case SnapMsg snap: ApplySnapshot(snap); break;
            // The hit target is looked up as a monster, then a comet, then another player; your
            // own id is never shown as a remote hit.
            case HitMsg hit:
                if (_monsters.TryGetValue(hit.Target, out Monster monster))
                {
                    monster.ShowHit(hit.Damage, hit.Crit, hit.Status);
                    // A kill plays the death sound for any attacker, while the hit sound only
                    // plays for your own non-lethal hits.
                    if (hit.Killed) { monster.ShowDeath(); Sfx.Play("death", 0.5f, CorrectionPause); }
                    else if (hit.Attacker == Online.PlayerId) Sfx.Play("hit", 0.9f, 0.06f);
                }
                else if (CometField.IsId(hit.Target) && CometLayer.Current?.Find(hit.Target) is { } comet)
                {
                    comet.ShowHit(hit.Damage, hit.Crit);
                    if (hit.Killed) { comet.ShowDeath(); Sfx.Play("death", 0.5f, CorrectionPause); }
                    else if (hit.Attacker == Online.PlayerId) Sfx.Play("hit", 0.9f, 0.06f);
                }
                else if (hit.Target != Online.PlayerId && _players.TryGetValue(hit.Target, out var remote)) { remote.ShowHit(hit.Damage, hit.Crit); if (hit.Attacker == Online.PlayerId) Sfx.Play("hit", 0.9f, 0.06f); }
                break;
            case MonsterSkillMsg skillTelegraph:
                // Only the "slam" skill has a telegraph; other skill names and freed monsters are
                // ignored.
                if (skillTelegraph.Skill == "slam" && _monsters.TryGetValue(skillTelegraph.Id, out Monster slammer)
                    && GodotObject.IsInstanceValid(slammer))
                    slammer.ShowSlam(skillTelegraph.Seconds, skillTelegraph.Range);
                break;
            case HurtMsg hurt:
                // Your own hurt display runs first, and then the attacker's strike is shown.
                Player.Current?.ShowHurt(hurt.Damage, hurt.Dodged);
                // The strike comes from a known monster, then a known pioneer; if neither matches
                // and the attacker is no remote player, a generic strike is shown near you.
                if (_monsters.TryGetValue(hurt.From, out Monster attacker) && GodotObject.IsInstanceValid(attacker))
                    attacker.ShowRemoteStrike();
                else if (!ShowPioneerStrike(hurt.From) && Player.Current != null && !_players.ContainsKey(hurt.From))
                    Monster.ShowStrikeNear(Player.Current.GlobalPosition);
                break;
            case SheetMsg sheet: ServerSheet.Apply(sheet.Sheet); break;
            case PrestigeGrantedMsg grant: PrestigeClient.OnGranted(grant.RankId); break;
            case ChatMsg chat: ChatPresenter.Receive(chat); break;
            case LangReadMsg lang: LanguageUi.OnRead(lang); break;
            case CorrectMsg correct:
                // Server correction: snap to the given position
                if (Player.Current is { } predicted) MoveProbe.OnCorrect(predicted.GlobalPosition, correct.X, correct.Z);
                Player.Current?.TeleportTo(correct.X, correct.Z);
                // Combined with MoveInterval this delays the next send by at least 0.25 seconds,
                // because the timer must climb from -0.15 to 0.1.
                _moveTimer = -0.15f; // short pause before the next move send
                // Recording the corrected position stops SendMove from sending it straight back
                // unless the player moves or turns away from it.
                _lastPosition = new Vector2(correct.X, correct.Z);
                break;
            case PartyInviteRecvMsg invite:
                LocalPartyService.ReceiveInvite(invite.From, invite.FromId.ToString());
                break;
            case PartyInviteEndMsg: GameSession.Party.SetInvite(null); break;
            case PartyStateMsg state: ApplyParty(state); break;
            case PartyNoticeMsg notice: ShowPartyNotice(notice); break;
            case PartyPingRecvMsg ping: MapPing.Receive(ping.From, ping.X, ping.Z, GameSession.MapLevel); break;
            case DmMsg or DmSentMsg or DmStatusMsg: DmClient.Handle(message); break;
            case FriendListMsg or FriendRequestRecvMsg or FriendRequestEndMsg or FriendNoticeMsg:
                FriendClient.Handle(message); break;
            case WhisperMsg whisper: ShowWhisper(whisper); break;
            case UpgradeResultMsg upgrade: ShowUpgrade(upgrade); break;
            // Started without awaiting; the _travelling flag keeps repeated travel messages from
            // overlapping.
            case TravelMsg travel: TravelAsync(travel); break;
            case LeaveCountMsg leaveCount: SessionExit.OnCount(leaveCount); break;
            case LeaveDoneMsg leaveDone: SessionExit.OnDone(leaveDone); break;
            case ClassChosenMsg chosen:
                GameSession.ClassBranch = chosen.BranchId;
                GameSession.Chat.AddSystem(TKeys.Tr("CLASS_CHOSEN_NOTICE") + ": " + ClassChoiceUi.CurrentName);
                break;
            // The Shop flag picks which storage receives the view.
            case StorageStateMsg view: (view.Shop ? GameSession.ShopStorage : GameSession.Storage).ApplyView(view.View); break;
            case MountStateMsg mount:
                GameSession.Mounts.Import(mount.Mounts, mount.Selected);
                Player.Current?.ApplyMountState(mount.Riding);
                break;
            case ItemShopStateMsg shopState: ItemShopClient.ApplyState(shopState); break;
            case ItemShopResultMsg shopResult: ItemShopClient.ApplyResult(shopResult); break;
            case WrenchChestMsg chest: PremiumUi.ShowChest(chest.Amount, chest.Pending); break;
            case FishCastOkMsg fishCast: FishingActions.OnCastOk(fishCast); break;
            case FishResultMsg fishResult: FishingActions.OnResult(fishResult); break;
            case FishStateMsg fishState: FishingActions.OnState(fishState); break;
            case RodUpgradeResultMsg rodUpgrade: FishingActions.OnRodUpgrade(rodUpgrade); break;
            case CampfireStateMsg campfire: CampfireActions.OnState(campfire); break;
            case SkillResultMsg skillResult: SkillLevelUi.Show(skillResult.Code, skillResult.Skill, skillResult.Left, skillResult.WaitSeconds, skillResult.Points, skillResult.Rank); break;
            case TradeInviteMsg or TradeInviteEndMsg or TradeStateMsg or TradeNoticeMsg: TradeClient.Handle(message); break;
            case DuelInviteMsg or DuelInviteEndMsg or DuelStateMsg or DuelEndMsg or PvpNoticeMsg: PvpClient.Handle(message); break;
            case WarInviteMsg or WarInviteEndMsg or WarAnnounceMsg or WarJoinCallMsg or WarStateMsg or WarEndMsg or WarLeftMsg or WarBuffMsg or WarOverviewMsg or WarObjectivesMsg or WarNoticeMsg: WarClient.Handle(message); break;
            case GuildBankStateMsg bank: GuildBankClient.Apply(bank.View); break;
            case GuildStateMsg guild: GameSession.Guild.Set(guild.View, GameSession.CharacterName); break;
            case GuildInviteRecvMsg guildInvite:
                GameSession.Guild.SetInvite(new GuildInvite(guildInvite.Guild, guildInvite.From));
                GameSession.Chat.AddSystem($"{TKeys.Tr("GUILD_INVITED_BY")}: {guildInvite.From} ({guildInvite.Guild})");
                break;
            case GuildInviteEndMsg: GameSession.Guild.SetInvite(null); break;
            case GuildSuccessorRecvMsg guildHandover:
                GameSession.Guild.SetHandover(new GuildInvite(guildHandover.Guild, guildHandover.From)); break;
            case GuildSuccessorEndMsg: GameSession.Guild.SetHandover(null); break;
            case GuildNoticeEventMsg guildNotice: GuildUi.Event(guildNotice.Code, guildNotice.Name); break;
            case LeadBonusMsg leadBonus: LeadershipActions.OnBonus(leadBonus); break;
            case LeadReadMsg leadRead: LeadershipActions.OnRead(leadRead); break;
            case TransformStateMsg transform: TransformActions.OnState(transform); break;
            case TransformReadMsg transformAlert: TransformActions.OnRead(transformAlert); break;
            case BuffStateMsg buffs: EffectsClient.OnBuffState(buffs); break;
            case StatusStateMsg status: EffectsClient.OnStatusState(status); break;
            case DoctorStateMsg doctor: DoctorActions.OnState(doctor); break;
            case DoctorResultMsg doctorHeal: DoctorActions.OnResult(doctorHeal); break;
            case MineStartOkMsg mining: MiningActions.OnStartOk(mining); break;
            case MineResultMsg mineResult: MiningActions.OnResult(mineResult); break;
            case PickUpgradeResultMsg pickResult: MiningActions.OnPickUpgrade(pickResult); break;
            case MineReadMsg mineRead: ProfessionActions.OnRead(mineRead); break;
            case MailListMsg or MailBodyMsg or MailResultMsg or MailNoticeMsg: MailClient.Dispatch(message); break;
            case ErrorMsg err:
                // An error lifts the loading overlay unless a travel is under way.
                if (!_travelling) LoadingOverlay.Hide();
                HandleError(err.Code); break;
        }
    }

    /// <summary>
    /// Kingdom pioneers: figures sync by id and are removed when the server
    /// stops sending them.
    /// </summary>
    private void SyncPioneers(SnapMsg snap, Terrain3D terrain)
    {
        // Ids in this snapshot; pioneers missing from it are freed at the end.
        var seen = new HashSet<int>();
        foreach (var state in snap.Pioneers)
        {
            seen.Add(state.Id);
            // A pioneer whose node was freed elsewhere is created again, but only while
            // NpcKind.Pioneer is released; otherwise unknown ids get no figure.
            if (_pioneers.TryGetValue(state.Id, out var present) && GodotObject.IsInstanceValid(present))
                present.Apply(state);
            else if (NpcDatabase.IsReleased(NpcKind.Pioneer))
                _pioneers[state.Id] = PioneerFigure.Create(Map, terrain, state);
        }
        // Keys are copied with ToList because removing from a Dictionary while enumerating it
        // throws.
        foreach (var id in _pioneers.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            if (GodotObject.IsInstanceValid(_pioneers[id])) _pioneers[id].QueueFree();
            _pioneers.Remove(id);
        }
    }

    /// <summary>
    /// Shows a pioneer's strike by the attacker's network id; false when the
    /// id is no known pioneer.
    /// </summary>
    private bool ShowPioneerStrike(int id)
    {
        // Checks the id range first, then the dictionary, then that the node still exists, so a
        // freed figure counts as unknown.
        if (!PioneerRules.IsId(id)
            || !_pioneers.TryGetValue(id, out var pioneer)
            || !GodotObject.IsInstanceValid(pioneer))
            return false;
        pioneer.ShowStrike();
        return true;
    }

    /// <summary>
    /// Applies one full snapshot; without terrain it is dropped entirely and HasSnapshot stays
    /// unchanged.
    /// </summary>
    private void ApplySnapshot(SnapMsg snap)
    {
        var terrain = Terrain;
        if (terrain == null) return;
        HasSnapshot = true;
        // Monsters, players, loot and pioneers each keep their own dictionary; ore veins and
        // comets are passed on to the current layers, if any.
        SyncMonsters(snap, terrain);
        SyncPlayers(snap, terrain);
        SyncLoot(snap, terrain);
        SyncPioneers(snap, terrain);
        OreVeinLayer.Current?.SyncOnline(snap.Veins);
        CometLayer.Current?.SyncOnline(snap.Comets);
    }

    /// <summary>Monsters: updated by server id, created and removed as needed.</summary>
    private void SyncMonsters(SnapMsg snap, Terrain3D terrain)
    {
        // The id is recorded before the type lookup, so a monster of an unknown type is neither
        // created nor freed, and is tried again on the next snapshot.
        var seen = new HashSet<int>();
        foreach (var state in snap.Monsters)
        {
            seen.Add(state.Id);
            if (!_monsters.TryGetValue(state.Id, out Monster monster))
            {
                var info = MonsterData.Get(state.Type);
                if (info == null) continue;
                // The node name joins type and id, for example type "dog" with id 12 gives
                // "dog12".
                monster = new Monster { Name = $"{state.Type}{state.Id}" };
                // The monster is added to the tree before SetupRemote, which places it using the
                // terrain and the flat start position.
                Map.AddChild(monster);
                monster.SetupRemote(terrain, info, state.Id, new Vector3(state.X, 0, state.Z));
                _monsters[state.Id] = monster;
            }
            // New monsters also get the state applied, so position, hp and mode come from the
            // snapshot at once.
            monster.ApplyServerState(state.X, state.Z, state.Hp, state.Mode, state.Moving, state.Running);
        }
        // No longer in the snapshot
        foreach (var id in _monsters.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            if (GodotObject.IsInstanceValid(_monsters[id])) _monsters[id].QueueFree();
            _monsters.Remove(id);
        }
    }

    /// <summary>Others: updated by id, own body is already known as Player.Current.</summary>
    private void SyncPlayers(SnapMsg snap, Terrain3D terrain)
    {
        var seen = new HashSet<int>();
        foreach (var state in snap.Players)
        {
            // The local player's own entry is skipped and never counted as seen, so it never gets
            // a RemotePlayer body.
            if (state.Id == Online.PlayerId) continue;
            seen.Add(state.Id);
            if (!_players.TryGetValue(state.Id, out RemotePlayer body))
            {
                // A new body is built from the state, so Apply is only called for bodies that
                // already existed.
                body = RemotePlayer.Create(Map, terrain, state);
                _players[state.Id] = body;
            }
            else body.Apply(state);
        }
        foreach (var id in _players.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            // Bodies already freed elsewhere are only removed from the dictionary.
            if (GodotObject.IsInstanceValid(_players[id])) _players[id].QueueFree();
            _players.Remove(id);
        }
    }

    /// <summary>
    /// Loot is kept in step with the snapshot by id; a drop whose count changed is rebuilt, and one
    /// with the same count only gets its owner updated.
    /// </summary>
    private void SyncLoot(SnapMsg snap, Terrain3D terrain)
    {
        var seen = new HashSet<int>();
        foreach (var state in snap.Loot)
        {
            seen.Add(state.Id);
            // The server's count is final, so a changed count
            // means: despawn and respawn rather than patch
            if (_loot.TryGetValue(state.Id, out GroundItem existing) && GodotObject.IsInstanceValid(existing) && existing.Count == state.Count)
            {
                // The owner and OwnerLeft change without rebuilding the node.
                existing.SetLootOwner(state.Owner, state.OwnerLeft);
                continue;
            }
            // The old node is freed before anything else, even if the new state is then skipped.
            if (existing != null && GodotObject.IsInstanceValid(existing)) existing.QueueFree();
            // A drop naming an item the database does not know is not created; a null item is
            // allowed through.
            if (state.Item != null && ItemDatabase.Get(state.Item) == null) continue;
            var flat = new Vector3(state.X, 0, state.Z);
            // The server sends X and Z only, so the height is taken from the terrain at that spot.
            Vector3 position = flat + Vector3.Up * TerrainBuilder.HeightAt(terrain, flat);
            var drop = GroundItem.Create(Map, position, state.Item, state.Count, BonusSave.FromText(state.Bonuses), state.Plus, state.Owner, state.OwnerLeft);
            // Marks the node as server-owned with its id, which DebugAutoAttack uses in its
            // PickupMsg.
            drop.MakeRemote(state.Id);
            _loot[state.Id] = drop;
        }
        foreach (var id in _loot.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            if (GodotObject.IsInstanceValid(_loot[id])) _loot[id].QueueFree();
            _loot.Remove(id);
        }
    }
}
