/*
 * Runs the per-frame simulation and the session rules for one world instance. It covers
 * self-rescue and revive, the logout countdown, channel switches, lingering after a disconnect in
 * combat, placement of wandering bosses, personal and shop storage, skill training, monster slam
 * attacks with knockback, melee area swings and teleporter travel. Tick advances the world clock,
 * steps every player, steps awake monsters only while players are present, then runs roamers and
 * the other subsystems, and sends snapshots on an interval. Per-player exit state is started by
 * the request handlers, advanced by TickSession and cancelled by hits, movement or other actions.
 * Roam sites are kept in RoamSites under RoamLock, which also holds entries from other GameWorld
 * instances, so each channel can keep its boss away from the same boss elsewhere.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Obverio.Server;

public sealed partial class GameWorld
{
    /// <summary>
    /// One wandering boss: its zone, the spawned monster, a key built from the zone monster id and
    /// an index, and the last site it was given. The last site lets the next pick keep a minimum
    /// distance from it.
    /// </summary>
    public sealed class Roamer
    {
        public SpawnZone Zone = null!;
        public ServerMonster Monster = null!;
        public string Key = "";
        /// <summary>
        /// False until a site has been found, so the first pick skips the minimum-move check.
        /// </summary>
        public bool HasLast;
        public float LastX, LastZ;
    }

    /// <summary>
    /// Lets a living player kill their own character so they can use revive. It is refused while
    /// travelling, trading, duelling or in a war, and refused while in combat or before
    /// RescueCombatWait seconds have passed since the last combat.
    /// </summary>
    private void HandleRescue(ServerPlayer player)
    {
        if (player.Dead) return;
        bool busy = player.Travel != null || player.TravelStarted || player.Trade != null || InActiveDuel(player)
            || Wars.IsParticipant(player);
        if (busy) { Fail(player, "rescue_busy"); return; }
        if (InCombat(player) || player.SinceCombat < RescueCombatWait)
        { Fail(player, "rescue_combat"); return; }
        Strike(player, 0.5f);
        CancelMining(player);
        player.Fishing = null;
        // Deals damage equal to the current Hp.
        player.Sheet.Stats.TakeDamage(player.Sheet.Stats.Hp);
        player.DiedByPlayer = false;
        // HandleRevive reads this flag to skip experience loss for a rescue death.
        player.DiedByRescue = true;
        // Restarts the dead clock that ReviveRules.Allowed checks against.
        player.DeadTime = 0;
        player.SheetDirty = true;
        // Monsters that were chasing this player drop the target.
        foreach (ServerMonster m in _monsters)
            if (m.TargetPlayer == player.Id) m.TargetPlayer = 0;
    }

    /// <summary>
    /// In the guild arena, a player whose side has a spawn returns there at once with full health.
    /// Everyone else must pass ReviveRules, which weighs reviving in place against time spent dead.
    /// Reviving in place gives half health, and reviving at a spawn moves the player and gives full
    /// health.
    /// </summary>
    private void HandleRevive(ServerPlayer player, ReviveMsg revive)
    {
        if (!player.Dead) return;
        var stats = player.Sheet.Stats;
        // Gildenarena: ohne Wartezeit zurück an den Startpunkt des eigenen Bundes;
        // wer dort keinen hat, kehrt auf dem normalen Weg zurück.
        var arena = GuildArenaSite.Is(Level) ? Wars.ArenaSpawnOf(player) : null;
        if (arena == null && !ReviveRules.Allowed(revive.Here, player.DeadTime))
        {
            player.Send(new ErrorMsg { Code = "wait" });
            return;
        }
        // Outside the arena only; inside the arena the player is always moved to the arena spawn,
        // even when Here is set.
        if (revive.Here && arena == null)
        {
            stats.ReviveWith(0.5f);
        }
        else
        {
            var spawn = arena ?? _map.FindSpawn();
            player.X = spawn.X;
            player.Z = spawn.Z;
            stats.ReviveWith(1f);
        }

        // Experience is lost only for deaths that were neither caused by a player nor by a rescue.
        // The amount depends on whether the player revives in place.
        if (!player.DiedByPlayer && !player.DiedByRescue)
        {
            float experienceLost = ExpTable.DeathLoss(revive.Here, _rng);
            if (experienceLost > 0) stats.LoseExp(experienceLost);
        }
        // Both flags are cleared so they do not carry over to the next death.
        player.DiedByPlayer = false;
        player.DiedByRescue = false;
        player.Shield = ReviveShield;
        player.Stealth = StealthSeconds;
        // 6 is also above the 5-second SinceCombat gate in HandleTeleporter.
        player.SinceCombat = 6f;  // keine 5-Sekunden-Kampfsperre
        player.LastMoveTime = _time; // ignore stale inputs from before death
        player.SheetDirty = true;
        // Sent in both branches so the client snaps to the server position, which has changed
        // after a spawn revive.
        player.Send(new CorrectMsg { X = player.X, Z = player.Z });
    }

    /// <summary>
    /// Builds a roamer with the key "monsterId#index" and places its monster at a freshly picked
    /// site. When no site is found, it logs a warning and returns null without adding anything.
    /// </summary>
    private ServerMonster SpawnRoamer(SpawnZone zone, int index)
    {
        var roamer = new Roamer { Zone = zone, Key = $"{zone.Monster.Id}#{index}" };
        var site = PickRoamSite(roamer);
        if (site == null)
        {
            GameLog.Warning($"Wanderboss {zone.Monster.Id}: kein begehbarer Platz auf Karte {Level} gefunden");
            return null!;
        }
        var monster = new ServerMonster
        {
            Id = _nextId++, Brain = new MonsterBrain(zone.Monster, zone.WanderRadius, site.Value.X, site.Value.Z, _rng),
        };
        roamer.Monster = monster;
        // Every respawn asks PickRoamSite again, so the boss reappears at a new place rather than
        // its old spot.
        monster.Brain.RespawnSite = () => PickRoamSite(roamer);
        // The monster goes into _monsters for normal ticking and the roamer into _roamers so
        // TickRoamers can keep its respawn running.
        _monsters.Add(monster);
        _roamers.Add(roamer);
        return monster;
    }

    /// <summary>Testhilfe: einen Wanderboss nach der Ladung aus der Datenkarte nachreichen.</summary>
    public ServerMonster AddRoamerForTest(MonsterInfo info, float wanderRadius = 3f)
        => SpawnRoamer(new SpawnZone(info, info.Id, 1, wanderRadius, 0, 0, 1, 1), _roamers.Count);

    /// <summary>
    /// Sucht eine zufällige begehbare Stelle für den Boss. Zuerst mit vollen Mindestabständen zur
    /// letzten Stelle und zu anderen Kanälen, später mit kleineren, zuletzt ohne.
    /// </summary>
    private (float X, float Z)? PickRoamSite(Roamer roamer)
    {
        // The seed mixes level, kingdom, channel, RoamSalt, the key and a counter that rises on
        // every draw. Each channel and each successive draw therefore get different points.
        // HashCode.Combine is seeded per process, so sequences differ between runs.
        var random = new Random(HashCode.Combine(Level, (int)Kingdom, Channel, RoamSalt, _roamDraws++, roamer.Key));
        (float X, float Z)? site = null;
        // Up to 600 random points, stopping at the first that passes.
        for (int attempt = 0; attempt < 600 && site == null; attempt++)
        {
            // Attempts 0–249 use the full RoamMinMove and RoamMinOtherChannel. Attempts 250–449
            // use 100 and 60, and attempts 450–599 drop both distances. For example, attempt 300
            // needs 100 units from the last site and 60 from the boss in another channel.
            int stage = attempt < 250 ? 0 : attempt < 450 ? 1 : 2;
            float minMove = stage switch { 0 => RoamMinMove, 1 => 100f, _ => 0f };
            float minOtherChannel = stage switch { 0 => RoamMinOtherChannel, 1 => 60f, _ => 0f };
            var (minX, maxX, minZ, maxZ) = RoamBounds();
            float x = minX + (float)random.NextDouble() * (maxX - minX);
            float z = minZ + (float)random.NextDouble() * (maxZ - minZ);
            if (!IsRoamSite(x, z)) continue;
            if (roamer.HasLast && Distance(x, z, roamer.LastX, roamer.LastZ) < minMove) continue;
            // The lock in NearOtherChannel is skipped entirely in the last stage.
            if (minOtherChannel > 0 && NearOtherChannel(roamer.Key, x, z, minOtherChannel)) continue;
            site = (x, z);
        }
        // The last site and the shared record change only on success; on failure the previous
        // values stay and null is returned.
        if (site is { } found)
        {
            roamer.LastX = found.X;
            roamer.LastZ = found.Z;
            roamer.HasLast = true;
            RememberRoamSite(roamer.Key, found.X, found.Z);
        }
        return site;
    }

    /// <summary>
    /// Uses the walk grid's extent when there is one. For example, MinX -50, Width 200 and Cell 0.5
    /// give an x range of -50 to 50. Without a grid it uses a square of side 2×Radius centred on
    /// the origin.
    /// </summary>
    private (float MinX, float MaxX, float MinZ, float MaxZ) RoamBounds()
    {
        WalkGrid? grid = _map.Grid;
        if (grid != null)
            return (grid.MinX, grid.MinX + grid.Width * grid.Cell, grid.MinZ, grid.MinZ + grid.Height * grid.Cell);
        return (-_map.Radius, _map.Radius, -_map.Radius, _map.Radius);
    }

    /// <summary>
    /// A site must be inside the map, walkable and at least RoamKeepClear from a safe zone.
    /// </summary>
    private bool IsRoamSite(float x, float z)
    {
        if (!_map.Inside(x, z) || !_map.CanWalk(x, z) || _map.NearSafeZone(x, z, RoamKeepClear)) return false;
        // Auf Abenteuerkarten: rings um die Stelle begehbar und fern von Portalen.
        if (AdventureMaps.Is(Level))
        {
            // The point and four points 3 units away along each axis must all be walkable, so the
            // boss does not stand at an edge.
            if (!AdventureMaps.IsWalkable(Level, x, z) || !AdventureMaps.IsWalkable(Level, x + 3, z)
                || !AdventureMaps.IsWalkable(Level, x - 3, z) || !AdventureMaps.IsWalkable(Level, x, z + 3)
                || !AdventureMaps.IsWalkable(Level, x, z - 3)) return false;
            foreach (var portal in AdventureMaps.Portals(Level))
                if (Distance(x, z, portal.X, portal.Z) < RoamKeepClear) return false;
            // On level 16 the temple gate is kept clear as well.
            if (Level == 16 && TempleGateSite.Near(x, z, RoamKeepClear)) return false;
        }
        return true;
    }

    /// <summary>Steht derselbe Boss in einem anderen Kanal dieser Karte näher als <paramref name="distance"/>?</summary>
    private bool NearOtherChannel(string key, float x, float z, float distance)
    {
        // Prefixing the level keeps the same boss key on different maps apart.
        key = $"{Level}/{key}";
        lock (RoamLock)
        {
            foreach (var site in RoamSites)
            {
                // Skips other bosses, entries whose world has been garbage-collected, and this
                // world's own entry.
                if (site.Key != key || !site.World.TryGetTarget(out var world) || world == this) continue;
                if (Distance(x, z, site.X, site.Z) < distance) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Drops entries of collected worlds and this world's previous entry for the key, then adds the
    /// new one, so each world holds at most one entry per key. The weak reference keeps the list
    /// from holding closed worlds alive.
    /// </summary>
    private void RememberRoamSite(string key, float x, float z)
    {
        key = $"{Level}/{key}";
        lock (RoamLock)
        {
            RoamSites.RemoveAll(s => !s.World.TryGetTarget(out var world) || (world == this && s.Key == key));
            RoamSites.Add((new WeakReference<GameWorld>(this), key, x, z));
        }
    }

    /// <summary>
    /// Tick steps a monster only when players are present and it is awake. This loop steps a dead
    /// roamer exactly in the other case, so no roamer is stepped twice and no dead roamer is left
    /// waiting forever. Living roamers are not stepped here.
    /// </summary>
    private void TickRoamers(float dt)
    {
        // Dead roamers keep their respawn running even when the main loop skips them.
        foreach (Roamer roamer in _roamers)
        {
            ServerMonster monster = roamer.Monster;
            if (!monster.Brain.IsAlive && (_players.Count == 0 || !IsAwake(monster)))
                TickMonster(monster, dt);
        }
    }

    /// <summary>Is some living monster in this room chasing the player?</summary>
    private bool IsChased(ServerPlayer player)
    {
        foreach (ServerMonster monster in _monsters)
            if (monster.TargetPlayer == player.Id && monster.Brain.IsAlive
                && monster.Brain.State == MonsterBrain.Mode.Chase)
                return true;
        return false;
    }

    /// <summary>
    /// Combat means either a recent monster or PvP hit, counted by SinceMonsterHit, or a living
    /// monster actively chasing the player.
    /// </summary>
    public bool InCombat(ServerPlayer player) => SessionRules.InCombat(player.Exit.SinceMonsterHit, IsChased(player));

    /// <summary>
    /// Restarts the hit clock that TickSession advances every frame.
    /// </summary>
    private void OnMonsterHit(ServerPlayer player)
    {
        player.Exit.SinceMonsterHit = 0;
        CancelLeave(player); // hit while counting down aborts the countdown
    }

    /// <summary>Player-vs-player always counts as combat for both sides.</summary>
    private void OnPlayerCombat(ServerPlayer attacker, ServerPlayer victim)
    {
        attacker.SinceCombat = 0;
        victim.SinceCombat = 0;
        OnMonsterHit(attacker);
        OnMonsterHit(victim);
    }

    /// <summary>
    /// Starts a logout-style countdown of SessionConfig.LogoutSeconds. The checks run in order: a
    /// valid kind, no running countdown, no open trade, no active duel, and not in combat. Dead
    /// players may start it even while monsters still chase them.
    /// </summary>
    private void HandleLeaveRequest(ServerPlayer player, LeaveRequestMsg message)
    {
        SessionExitState exit = player.Exit;
        if (!SessionRules.IsKind(message.Kind)) return; // unknown kind: ignore quietly
        if (exit.Kind.Length > 0) return;               // a countdown is already running
        ServerTrade? trade = player.Trade;
        if (trade is { Open: true })
        {
            Fail(player, "leave_trade");
            return;
        }
        // Während eines Zweikampfs kein Verlassen
        if (InActiveDuel(player))
        {
            Fail(player, "leave_duel");
            return;
        }
        if (!player.Dead && InCombat(player))
        {
            Fail(player, "leave_combat");
            return;
        }
        // Left and LastShown start equal, so TickSession sends nothing until the displayed whole
        // second drops. The start position is the reference for LeaveMoveCheck.
        exit.Kind = message.Kind;
        exit.Left = SessionConfig.LogoutSeconds;
        exit.LastShown = SessionConfig.LogoutSeconds;
        exit.StartX = player.X;
        exit.StartZ = player.Z;
        player.Send(new LeaveCountMsg { Kind = exit.Kind, Seconds = exit.LastShown });
    }

    /// <summary>
    /// Does nothing when no countdown runs. The kind is read before it is cleared so the cancel
    /// message can name it.
    /// </summary>
    private void CancelLeave(ServerPlayer player)
    {
        SessionExitState exit = player.Exit;
        if (exit.Kind.Length == 0) return;
        string kind = exit.Kind;
        exit.Kind = "";
        player.Send(new LeaveCountMsg { Kind = kind, Seconds = 0, Cancelled = true });
    }

    /// <summary>
    /// Queues a channel change by setting ChannelRequest; nothing here moves the player. A dead
    /// player or a pending request is ignored. An out-of-range channel is struck, and the same
    /// channel, an open trade, combat or a running cooldown each fail with a code.
    /// </summary>
    private void HandleChannelSwitch(ServerPlayer player, ChannelSwitchMsg message)
    {
        SessionExitState exit = player.Exit;
        if (player.Dead || exit.ChannelRequest != 0) return;
        if (!SessionRules.IsChannel(message.Channel)) { Strike(player, 1f); return; }
        if (message.Channel == Channel) { Fail(player, "channel_same"); return; }
        ServerTrade? trade = player.Trade;
        if (trade is { Open: true })
        {
            Fail(player, "channel_trade");
            return;
        }
        // Im Kampf nicht wechseln
        if (InCombat(player))
        {
            Fail(player, "channel_combat");
            return;
        }
        // The cooldown is set on each accepted request and counted down in TickSession, so a
        // second switch within ChannelCooldownSeconds fails here.
        if (exit.ChannelReadyIn > 0)
        {
            Fail(player, "channel_wait");
            return;
        }
        // Cancelled only after every check passes, so a refused switch leaves the countdown
        // running.
        CancelLeave(player); // different action cancels any running countdown
        if (Wars.IsParticipant(player)) player.Send(new WarLeftMsg { Reason = "channel" });
        exit.ChannelReadyIn = SessionConfig.ChannelCooldownSeconds;
        exit.ChannelRequest = message.Channel;
    }

    /// <summary>
    /// Trennt sich ein Spieler mitten im Kampf, bleibt seine Figur noch eine Weile in der Welt.
    /// Liefert <c>false</c>, wenn das nicht nötig oder nicht möglich ist.
    /// </summary>
    public bool TryBeginLinger(ServerPlayer player)
    {
        if (SessionConfig.LingerSeconds <= 0 || player.Kicked || player.Dead || player.Lingering
            || !InCombat(player)) return false;
        OnPlayerLeaving(player);
        Wars.OnLeaving(player);
        CancelLeave(player);
        CancelMining(player);
        player.Fishing = null;
        player.Exit.ChannelRequest = 0;
        player.Travel = null;
        player.Lingering = true;
        player.LingerLeft = SessionConfig.LingerSeconds;
        player.LingerDue = false;
        // Queued messages for the gone client are discarded.
        while (player.Outbox.TryDequeue(out _)) { }
        return true;
    }

    /// <summary>Reconnect while still lingering: the same simulation state continues.</summary>
    public void ResumeAfterLinger(ServerPlayer player)
    {
        OnPlayerLeaving(player);
        CancelLeave(player);
        CancelMining(player);
        player.Fishing = null;
        player.Exit.ChannelRequest = 0;
        player.Travel = null;
        player.TravelStarted = false;
        player.Lingering = false;
        player.LingerDue = false;
        player.LingerLeft = 0;
        while (player.Outbox.TryDequeue(out _)) { }
        // Puts the player back into _players if they were removed while away.
        if (!_players.ContainsKey(player.Id)) _players[player.Id] = player;
    }

    /// <summary>
    /// LingerDue is set once and stays set. For example, with 10 seconds allowed, if combat ends
    /// after 3 seconds, it becomes due on that frame rather than at 10.
    /// </summary>
    private void TickLinger(ServerPlayer player, float dt)
    {
        player.LingerLeft -= dt;
        // Fällig bei Tod, nach Ablauf der Frist oder sobald kein Kampf mehr läuft.
        if (!player.LingerDue && (player.Dead || player.LingerLeft <= 0 || !InCombat(player)))
            player.LingerDue = true;
    }

    /// <summary>
    /// Every frame, the hit clock grows and the channel cooldown falls toward 0. When a countdown
    /// runs out, its kind moves to Due and the countdown ends; otherwise the client is told each
    /// whole second.
    /// </summary>
    private void TickSession(ServerPlayer player, float dt)
    {
        SessionExitState exit = player.Exit;
        exit.SinceMonsterHit += dt;
        if (player.Lingering) TickLinger(player, dt);
        exit.ChannelReadyIn = Math.Max(0, exit.ChannelReadyIn - dt);
        if (exit.Kind.Length == 0) return;
        exit.Left -= dt;
        if (exit.Left <= 0)
        {
            exit.Due = exit.Kind;
            exit.Kind = "";
            return;
        }
        // With 10 seconds, Left 9.97 shows 10 and nothing is sent. Left 8.99 shows 9, which is
        // sent once.
        int shown = (int)Math.Ceiling(exit.Left);
        if (shown >= exit.LastShown) return;
        exit.LastShown = shown;
        // Combat that starts during the countdown cancels it at the next whole-second step.
        if (!player.Dead && InCombat(player)) CancelLeave(player);
        else player.Send(new LeaveCountMsg { Kind = exit.Kind, Seconds = shown });
    }

    /// <summary>Called right after any position change: a moving player cancels the countdown.</summary>
    private void LeaveMoveCheck(ServerPlayer player)
    {
        SessionExitState exit = player.Exit;
        if (exit.Kind.Length > 0
            && Distance(player.X, player.Z, exit.StartX, exit.StartZ) > 0.3f)
            CancelLeave(player);
    }

    /// <summary>
    /// Created on first use and kept on the player.
    /// </summary>
    private StorageData ShopStorageOf(ServerPlayer player) => player.ShopStorage ??= ShopStorageRules.NewData();

    public StorageStateMsg ShopStorageState(ServerPlayer player) =>
        new() { Shop = true, View = ShopStorageOf(player).ToView(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) };

    /// <summary>
    /// Unlike HandleStorage, this needs no town or NPC. It supports only open, close, create,
    /// unlock, withdraw and move; any other request gets storage_withdraw_only.
    /// </summary>
    private void HandleShopStorage(ServerPlayer player, StorageMsg message)
    {
        Strike(player, 0.1f);
        StorageData storage = ShopStorageOf(player);
        Inventory inventory = player.Sheet.Inventory;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        StorageResult result = StorageResult.Ok;
        bool withdrawal = false;
        string? weakCode = null;
        switch (message)
        {
            // Opening and closing both lock, so every session needs a fresh unlock.
            case StorageOpenMsg or StorageCloseMsg: StorageRules.Lock(storage); break;
            case StorageCreateMsg create:
                result = ShopStorageRules.Create(storage, create.Pin); break;
            case StorageUnlockMsg unlock: result = StorageRules.Unlock(storage, unlock.Pin, now); break;
            case StorageWithdrawMsg withdraw:
                result = ShopStorageRules.Withdraw(storage, inventory, withdraw.From, withdraw.To);
                withdrawal = true; break;
            case StorageMoveMsg move: result = StorageRules.MoveInside(storage, move.From, move.To); break;
            default: weakCode = "storage_withdraw_only"; break;
        }
        // Quest collection progress is resynced because the inventory gained items.
        if (result == StorageResult.Ok && withdrawal)
        {
            player.Sheet.Quests.SyncCollect(inventory);
            player.SheetDirty = true;
        }
        // Changes inside the storage also mark the sheet for saving, even without a withdrawal.
        if (storage.Dirty) player.SheetDirty = true;
        // The current view is sent before any error, also on failure.
        player.Send(new StorageStateMsg { Shop = true, View = storage.ToView(now) });
        if (weakCode != null) Fail(player, weakCode);
        else if (result != StorageResult.Ok) Fail(player, StorageRules.ErrorCode(result));
    }

    /// <summary>
    /// Learning a skill level only marks the sheet and sends no result. Item use and teacher reset
    /// each send a SkillResultMsg. Dead players and unknown messages are ignored.
    /// </summary>
    private void HandleSkillLevels(ServerPlayer player, ClientMsg message)
    {
        if (player.Dead) return;
        CharacterSheet sheet = player.Sheet;
        var freeSkills = SkillTrainingRules.FreeSkills(sheet.Class, sheet.LegacyStarterSkills);

        SkillItemOutcome outcome;
        switch (message)
        {
            case SkillLearnMsg learn:
            {
                SkillInfo? skill = SkillDatabase.Get(learn.Skill);
                // Fails for an unknown skill, a skill of another class, or when LevelUp refuses.
                if (skill == null || skill.Class != sheet.Class || !sheet.Skills.LevelUp(skill, sheet.Stats,
                        sheet.ClassBranch ?? ""))
                {
                    Strike(player, BlockedCorrectionInterval);
                    return;
                }
                player.SheetDirty = true;
                return;
            }
            case SkillItemMsg useItem:
                outcome = SkillTrainingRules.Use(sheet.Skills, sheet.Stats, sheet.Inventory, useItem.Index,
                    sheet.Class, sheet.ClassBranch, freeSkills, SkillNow(), _rng, useItem.Skill);
                // A class reset clears the chosen branch as well.
                if (outcome.Result == SkillItemResult.ClassReset) sheet.ClassBranch = "";
                break;
            case SkillTeacherResetMsg:
                // Outside a town or away from a teacher it returns without a strike or result.
                if (!RequireTown(player) || !RequireNpc(player, NpcKind.Teacher)) return;
                outcome = SkillTrainingRules.TeacherReset(sheet.Skills, sheet.Stats, sheet.Inventory,
                    sheet.Class, freeSkills);
                break;
            default:
                return;
        }
        Strike(player, 0.1f);
        player.SheetDirty = true;
        player.Send(new SkillResultMsg
        {
            Code = SkillTrainingRules.Code(outcome.Result),
            Skill = outcome.Skill ?? "",
            Left = outcome.Left,
            WaitSeconds = outcome.WaitSeconds,
            Points = outcome.Points,
            Rank = string.IsNullOrEmpty(outcome.Skill) ? 0 : sheet.Skills.Level(outcome.Skill),
        });
    }

    /// <summary>
    /// Wirkung einer Spielerfertigkeit auf die Wachziele der Gildenarena. Liefert den
    /// insgesamt angerichteten Schaden.
    /// </summary>
    private int SkillOnObjectives(ServerPlayer player, SkillMsg message, SkillInfo skill, float factor)
    {
        WarObjectivesMsg? view;
        if (player.Dead || !GuildArenaSite.Is(Level)
            || (view = Wars.ObjectivesFor(player)) == null) return 0;
        int damage = Math.Max(1, (int)MathF.Round(player.Sheet.Stats.Attack * factor));
        float range = skill.Range + MeleeSlack;
        int applied = 0;
        if (SkillDatabase.ProjectileOf(skill.Id) != null)
        {
            // Geschoss: nur das anvisierte Wachziel.
            if (GuildWarDirectory.IsObjectiveId(message.Target)
                && Wars.HitObjective(player, message.Target, damage, range) == null) applied += damage;
        }
        else
        {
            // Flächenwirkung: jedes Wachziel in der Form der Fertigkeit nimmt einen Treffer.
            float sin = MathF.Sin(player.Yaw), cos = MathF.Cos(player.Yaw);
            foreach (WarObjectiveView item in view.Items)
            {
                // Rotates the offset into the player's facing frame so InSkillShape can test it
                // against the skill's shape.
                float dx = item.X - player.X, dz = item.Z - player.Z;
                if (!item.Active || !HitShapes.InSkillShape(skill, dx * cos - dz * sin, dx * sin + dz * cos,
                        WarArenaConfig.ObjectiveRadius)) continue;
                // The range is widened by the objective radius to match the widened shape test.
                if (Wars.HitObjective(player, item.Id, damage, range + WarArenaConfig.ObjectiveRadius) == null) applied += damage;
            }
        }
        return applied;
    }

    /// <summary>
    /// Runs the slam cycle. When the cooldown is over and a chasing target is in range, a windup
    /// starts; when SlamLeft reaches 0 the slam lands. An escort holds its respawn while its leader
    /// is dead.
    /// </summary>
    private void TickMonsterSpecials(ServerMonster monster, ServerPlayer? target, float dt)
    {
        MonsterBrain brain = monster.Brain;
        // Ein Begleiter kehrt erst zurück, wenn sein Anführer lebt.
        if (monster.EscortOf != null) brain.HoldRespawn = !monster.EscortOf.Brain.IsAlive;
        MonsterInfo info = brain.Info;
        if (!info.HasSlam || !brain.IsAlive)
        {
            // A dead monster or one without a slam loses any pending windup, so it cannot land
            // later.
            monster.SlamLeft = 0;
            return;
        }
        monster.SlamCooldown = Math.Max(0, monster.SlamCooldown - dt);
        if (monster.SlamLeft > 0)
        {
            monster.SlamLeft -= dt;
            if (monster.SlamLeft <= 0)
            {
                monster.SlamLeft = 0;
                ExecuteSlam(monster);
            }
        }
        else if (monster.SlamCooldown <= 0 && target != null && brain.State == MonsterBrain.Mode.Chase
                 && Distance(brain.X, brain.Z, target.X, target.Z) <= info.SlamRange)
        {
            // Ausholen: das Monster steht still, bis der Schlag niedergeht.
            monster.SlamLeft = Math.Max(0.3f, info.SlamWindup);
            monster.SlamCooldown = info.SlamInterval;
            brain.ApplyStatus(MonsterStatus.Stun, monster.SlamLeft, 0f);
            Broadcast(new MonsterSkillMsg
            {
                Id = monster.Id, Skill = "slam", Seconds = monster.SlamLeft, Range = info.SlamRange,
            }, brain.X, brain.Z);
        }
    }

    /// <summary>
    /// Hits every living, non-immune player outside a safe zone within SlamRange of where the
    /// monster stands when the slam lands. Damage is max(1, round(Attack × max(1, SlamDamage) /
    /// 100)), so Attack 80 with SlamDamage 150 gives 120.
    /// </summary>
    private void ExecuteSlam(ServerMonster monster)
    {
        MonsterBrain brain = monster.Brain;
        MonsterInfo info = brain.Info;
        int damage = Math.Max(1, (int)MathF.Round(info.Attack * Math.Max(1, info.SlamDamage) / 100f));
        foreach (ServerPlayer player in _players.Values)
        {
            if (player.Dead || player.Immune || _map.InSafeZone(player.X, player.Z)) continue;
            if (Distance(brain.X, brain.Z, player.X, player.Z) > info.SlamRange) continue;
            Hurt(player, monster, damage);
            // Only players who survive the hit are pushed back.
            if (!player.Dead && info.SlamKnockback > 0)
                Knockback(player, brain.X, brain.Z, info.SlamKnockback);
        }
    }

    /// <summary>Schiebt den Spieler in halben Metern vom Ursprung weg, bis ein Hindernis oder eine Schutzzone kommt.</summary>
    private void Knockback(ServerPlayer player, float fromX, float fromZ, float meters)
    {
        float dx = player.X - fromX, dz = player.Z - fromZ;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        if (length < 0.01f)
        {
            float angle = _rng.Next() * MathF.PI * 2f;
            dx = MathF.Cos(angle);
            dz = MathF.Sin(angle);
            length = 1f;
        }
        dx /= length;
        dz /= length;
        float toX = player.X, toZ = player.Z;
        // The push advances in KnockbackStep increments and stops at the first point outside the
        // map, not standable or in a safe zone, keeping the last good point. With a step of 0.5
        // and 2 meters, it tries 0.5, 1, 1.5 and 2; the 0.001 slack keeps the last step despite
        // float drift.
        for (float step = KnockbackStep; step <= meters + 0.001f; step += KnockbackStep)
        {
            float x = player.X + dx * step, z = player.Z + dz * step;
            if (!_map.Inside(x, z) || !_map.CanStand(x, z) || _map.InSafeZone(x, z)) break;
            toX = x;
            toZ = z;
        }
        // No position change, no correction.
        if (Math.Abs(toX - player.X) < 0.01f && Math.Abs(toZ - player.Z) < 0.01f) return;
        player.X = toX;
        player.Z = toZ;
        // Resetting LastMoveTime keeps earlier client inputs from undoing the push.
        player.LastMoveTime = _time;
        player.Send(new CorrectMsg { X = toX, Z = toZ });
    }

    /// <summary>
    /// Shop requests go to HandleShopStorage. Otherwise a town is always needed, and a storekeeper
    /// for everything except closing. Create, deposit, withdraw and expand change the inventory, so
    /// quest progress is synced and the sheet marked only when they succeed.
    /// </summary>
    private void HandleStorage(ServerPlayer player, StorageMsg message)
    {
        if (message.Shop)
        {
            HandleShopStorage(player, message);
            return;
        }
        if (!RequireTown(player) || message is not StorageCloseMsg && !RequireNpc(player, NpcKind.Storekeeper))
            return;
        Strike(player, 0.1f);
        StorageData storage = player.Storage ??= new StorageData();
        Inventory inventory = player.Sheet.Inventory;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        StorageResult result = StorageResult.Ok;
        bool changed = false;
        switch (message)
        {
            case StorageOpenMsg or StorageCloseMsg: StorageRules.Lock(storage); break;
            case StorageCreateMsg create:
                result = StorageRules.Create(storage, inventory, create.Pin);
                changed = true; break;
            case StorageUnlockMsg unlock: result = StorageRules.Unlock(storage, unlock.Pin, now); break;
            case StorageDepositMsg deposit:
                result = StorageRules.Deposit(storage, inventory, deposit.From, deposit.To);
                changed = true; break;
            case StorageWithdrawMsg withdraw:
                result = StorageRules.Withdraw(storage, inventory, withdraw.From, withdraw.To);
                changed = true; break;
            case StorageMoveMsg move: result = StorageRules.MoveInside(storage, move.From, move.To); break;
            case StorageExpandMsg:
                result = StorageRules.Expand(storage, inventory);
                changed = true; break;
        }
        if (result == StorageResult.Ok && changed)
        {
            player.Sheet.Quests.SyncCollect(inventory);
            player.SheetDirty = true;
        }
        player.Send(new StorageStateMsg { View = storage.ToView(now) });
        if (result != StorageResult.Ok) Fail(player, StorageRules.ErrorCode(result));
    }

    /// <summary>Nahkampfschlag auf ein Monster samt Flächenschlag; liefert die Zahl der Treffer.</summary>
    private int ResolveSwing(ServerPlayer player, ServerMonster target, float multiplier)
    {
        ResolveHit(player, target, multiplier);
        return 1 + SwingAround(player, target.Brain.X, target.Brain.Z, multiplier, target.Id);
    }

    /// <summary>
    /// Flächenschlag des Nahkampfs: trifft alles in der Schlagbox in Richtung des Ziels außer dem
    /// Hauptziel. Liefert die Zahl der zusätzlichen Treffer.
    /// </summary>
    private int SwingAround(ServerPlayer player, float towardX, float towardZ, float multiplier, int primaryId)
    {
        if (player.Dead || CombatRules.IsRanged(player.Sheet.Class, CombatRules.WeaponKindOf(player.Sheet.Equipment)))
            return 0;
        float dirX = towardX - player.X, dirZ = towardZ - player.Z;
        float dirYaw = (dirX * dirX + dirZ * dirZ) > 0.0001f
            ? MathF.Atan2(-dirX, -dirZ) : player.Yaw;
        float sin = MathF.Sin(dirYaw), cos = MathF.Cos(dirYaw);
        // A target passes when its centre, widened by its own radius, lies in the box from
        // SwingBack behind to SwingReach ahead within HalfWidth sideways. Larger targets are
        // therefore caught sooner.
        bool Within(float px, float pz, float reach)
        {
            MeleeHitbox.WorldToLocal(px - player.X, pz - player.Z, sin, cos,
                out float forward, out float right);
            return forward >= -(HitShapes.SwingBack + reach) && forward <= HitShapes.SwingReach + reach
                && MathF.Abs(right) <= MeleeHitbox.HalfWidth;
        }
        int hits = 0;
        // The loops walk over copies because hits can change the collections.
        foreach (ServerMonster monster in _monsters.ToArray())
        {
            if (monster.Id == primaryId || !monster.Brain.IsAlive
                || !Within(monster.Brain.X, monster.Brain.Z, monster.HitRadius)) continue;
            ResolveHit(player, monster, multiplier);
            hits++;
        }
        foreach (ServerPlayer victim in _players.Values.ToArray())
        {
            if (victim == player || victim.Id == primaryId || victim.Dead
                || !Within(victim.X, victim.Z, 0.5f)) continue;
            // Players are hit only when CheckPvp allows it.
            PvpVerdict verdict = CheckPvp(player, victim);
            if (!verdict.Allowed) continue;
            ResolvePvpHit(player, victim, verdict, multiplier, false);
            hits++;
        }
        if (_comets != null)
            foreach (CometInstance comet in _comets.All.ToArray())
            {
                if (comet.Id == primaryId || !comet.Alive
                    || !Within(comet.X, comet.Z, comet.Info.HitRadius)) continue;
                ResolveCometHit(player, comet, multiplier);
                hits++;
            }
        WarObjectivesMsg? view = GuildArenaSite.Is(Level) ? Wars.ObjectivesFor(player) : null;
        if (view != null)
            foreach (WarObjectiveView item in view.Items)
            {
                if (item.Id == primaryId || !item.Active || !Within(item.X, item.Z, WarArenaConfig.ObjectiveRadius)) continue;
                // Objectives take the raw Attack value with a 5-unit range, not the multiplier.
                if (Wars.HitObjective(player, item.Id, player.Sheet.Stats.Attack, 5f) != null) continue;
                hits++;
            }
        return hits;
    }

    /// <summary>Flächenschlag in Richtung eines Wachziels, ohne es selbst noch einmal zu treffen.</summary>
    private void SwingAroundObjective(ServerPlayer player, int objectiveId, float multiplier)
    {
        WarObjectiveView? target = Wars.ObjectivesFor(player)?.Items.Find(o => o.Id == objectiveId);
        // Without the objective it aims one unit ahead along the player's yaw, which converts back
        // to the same yaw in SwingAround.
        SwingAround(player, target?.X ?? player.X - MathF.Sin(player.Yaw),
            target?.Z ?? player.Z - MathF.Cos(player.Yaw), multiplier, objectiveId);
    }

    /// <summary>Testhilfe: ein Monster an fester Stelle in die Welt stellen.</summary>
    public ServerMonster AddMonsterForTest(MonsterInfo info, float x, float z)
    {
        // Wander radius 0 keeps the monster at the given spot.
        var monster = new ServerMonster
        {
            Id = _nextId++, Brain = new MonsterBrain(info, 0f, x, z, _rng),
        };
        _monsters.Add(monster);
        return monster;
    }

    private void HandleTeleporter(ServerPlayer player, TeleporterTravelMsg message)
    {
        // On the desert level only a dead player is stopped before the NPC check; elsewhere a town
        // is required. The teleporter NPC is needed in both cases. The chain then rejects busy
        // players and those in combat or within 5 seconds of it.
        if (Level == DesertSite.Level ? player.Dead : !RequireTown(player)) { }
        else if (!RequireNpc(player, NpcKind.Teleporter)) { }
        else if (player.Travel != null || player.TravelStarted || player.Trade != null || InActiveDuel(player)
                 || Wars.IsParticipant(player))
            Fail(player, "teleporter_busy");
        else if (InCombat(player) || player.SinceCombat < 5f)
            Fail(player, "teleporter_combat");
        else
        {
            Strike(player, BlockedCorrectionInterval);
            Inventory inventory = player.Sheet.Inventory;
            // Only Closed and NoGold stop here; other results go on to spending.
            switch (TeleporterRules.Check(player.Sheet.Kingdom, message.Level, inventory.Gold, out float x, out float z,
                        Level))
            {
                case TeleportCheck.Closed:
                    Fail(player, "teleporter_closed");
                    return;
                case TeleportCheck.NoGold:
                    Fail(player, "no_gold");
                    return;
            }
            // The gold is spent here, and the move itself is left to the stored TravelRequest,
            // which carries the price.
            if (!inventory.TrySpendGold(TeleporterRules.Price))
            {
                Fail(player, "no_gold");
                return;
            }
            CancelMining(player);
            player.Fishing = null;
            player.SheetDirty = true;
            player.Travel = new TravelRequest(message.Level, x, z, false, TeleporterRules.Price, null);
            player.Send(new ErrorMsg { Code = "teleporter_ok" });
        }
    }

    /// <summary>
    /// With no players present, monsters are not stepped at all; roamers still keep their respawn
    /// running.
    /// </summary>
    public void Tick(float dt)
    {
        _time += dt;

        foreach (ServerPlayer player in _players.Values)
            TickPlayer(player, dt);

        if (_players.Count > 0)  // nobody here: monsters wait
            foreach (ServerMonster monster in _monsters)
                if (IsAwake(monster)) TickMonster(monster, dt);
        TickRoamers(dt);
        TickPioneers(dt);
        TickLoot(dt);
        TickMining(dt);
        TickComets(dt);
        TickParties(dt);
        TickGuild();
        TickTrades(dt);
        TickDuels(dt);
        TickWars(dt);
        PropagatePacks();

        // The timer is reset to the full interval rather than carrying the overshoot. With an
        // interval of 0.1 and dt 0.033, a snapshot goes out every fourth frame, about every 0.132
        // seconds. _tick counts snapshots, not frames.
        _snapshotIn -= dt;
        if (_snapshotIn <= 0)
        {
            _snapshotIn = SnapshotInterval;
            _tick++;
            SendSnapshots();
        }
    }
}
