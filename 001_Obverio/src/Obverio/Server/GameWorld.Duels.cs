/*
 * Handles player messages for direct-message lookup, the doctor NPC, dropping items, duels, effect
 * items, buff skills and fishing, and runs the per-tick updates for duels, effects and fishing.
 * Handlers check preconditions, ask a rules class (DoctorRules, DuelRules, TeleportScrollRules,
 * FishingCatchRules and others) for a result, change the player's sheet, set SheetDirty and reply
 * with a message. A duel is one ServerDuel object held in both players' Duel field and in _duels;
 * EndDuel unhooks it from all three, and TickDuels moves it from Request through Countdown to
 * Fight. Effects and fishing keep countdown timers on the player or session, which the tick
 * methods use to decide when to resend state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obverio.Server;

public sealed partial class GameWorld
{
    /// <summary>
    /// Hook asked on rename whether the new name is in use; when it is unset, the null-conditional
    /// call is not true and the rename is not blocked.
    /// </summary>
    public Func<string, bool>? NameTaken { get; set; }

    /// <summary>
    /// Rate-limited by TakeChatToken. The reply echoes the target's stored name when found, or else
    /// the requested name trimmed (empty when it is null).
    /// </summary>
    void HandleDmQuery(ServerPlayer player, DmQueryMsg message)
    {
        if (!TakeChatToken(player)) return;
        var target = FindAnywhere(message.Name);
        // A target who has blocked the asker counts as not there.
        if (target != null && target != player)
        {
            lock (target.Blocked)
            {
                // Blocked holds lower-cased names, so the asker's name is lower-cased before the
                // lookup.
                if (target.Blocked.Contains(player.Sheet.Name.ToLowerInvariant())) target = null;
            }
        }
        // Asking about yourself also reports offline with no kingdom, because the player is
        // excluded just like a missing target.
        var exists = target != null && target != player;
        player.Send(new DmStatusMsg
        {
            Name = target?.Sheet.Name ?? (message.Name ?? "").Trim(),
            Online = exists,
            Kingdom = exists ? target!.Sheet.Kingdom : default,
            HasKingdom = exists,
        });
    }

    /// <summary>
    /// Serves open, give and reset messages. The player must be alive, at a doctor NPC and near it
    /// by DoctorRules before any action, and Strike is applied with 0.1 first.
    /// </summary>
    void HandleDoctor(ServerPlayer player, DoctorMsg message)
    {
        if (player.Dead) return;
        if (!RequireNpc(player, NpcKind.Doctor)) return;
        if (!DoctorRules.Near(Level, player.X, player.Z)) { Fail(player, "doctor_far"); return; }

        Strike(player, 0.1f);
        var sheet = player.Sheet;
        var now = DoctorNow();
        // Initial value read only when neither case matches; a DoctorOpenMsg returns before the
        // outcome is used.
        var outcome = new DoctorOutcome(DoctorResult.Given, false);
        var changed = false;

        switch (message)
        {
            case DoctorGiveMsg:
                outcome = DoctorRules.Give(sheet.Doctor, sheet.Inventory, _rng, now);
                // Both a success and a failed attempt change the book or inventory, so both count
                // as changes.
                changed = outcome.Result is DoctorResult.Given or DoctorResult.Failed;
                break;

            case DoctorResetMsg:
                outcome = DoctorRules.UseRecipe(sheet.Doctor, sheet.Inventory, now);
                changed = outcome.Result == DoctorResult.Reset;
                break;
        }

        if (changed)
        {
            // Inventory changed, so collect-quest counts are resynced before the sheet is marked
            // for saving.
            sheet.Quests.SyncCollect(sheet.Inventory);
            player.SheetDirty = true;
        }
        // The current book state is sent on every path that got this far, including opening and
        // failed attempts, so the client always shows the latest count and timer.
        player.Send(StateFor(sheet.Doctor, now));

        if (message is DoctorOpenMsg) return;
        // An empty code means the result is a success kind, which is then mapped to one of the
        // three result codes.
        var failure = DoctorRules.Code(outcome.Result);
        if (!string.IsNullOrEmpty(failure)) { Fail(player, failure); return; }
        player.Send(new DoctorResultMsg
        {
            Code = outcome.Result == DoctorResult.Given ? "doctor_given"
                : outcome.Result == DoctorResult.Failed ? "doctor_failed"
                : "doctor_reset",
            BuffGranted = outcome.BuffGranted,
        });
    }

    /// <summary>
    /// Combines the player's own progress (count, time left at now, done) with the fixed config
    /// values for item, recipe, buff and success chance.
    /// </summary>
    public static DoctorStateMsg StateFor(DoctorBook book, long now) => new()
    {
        Count = book.Count,
        Needed = DoctorConfig.ItemCount,
        Seconds = book.SecondsLeft(now),
        Done = book.Done,
        Item = DoctorConfig.Item,
        Recipe = DoctorConfig.ResetItem,
        BuffKind = DoctorConfig.BuffKind.ToString(),
        BuffPercent = DoctorConfig.BuffPercent,
        SuccessPercent = DoctorConfig.SuccessPercent,
    };

    /// <summary>
    /// Check validates the slot first, so Take can be assumed non-null. The loot lands at a spot
    /// computed from position and yaw, or at the player's feet when that spot is not walkable.
    /// </summary>
    void HandleDropItem(ServerPlayer player, DropItemMsg message)
    {
        if (player.Dead) return;
        var inv = player.Sheet.Inventory;
        var err = ItemDropRules.Check(inv, message.Index);
        if (err is not null) { player.Send(new ErrorMsg { Code = err }); return; }
        var loot = ItemDropRules.Take(inv, message.Index)!;
        var (dx, dz) = ItemDropRules.Spot(player.X, player.Z, player.Yaw);
        if (!_map.CanWalk(dx, dz)) (dx, dz) = (player.X, player.Z);
        DropLoot(loot, dx, dz, player);
        player.SheetDirty = true;
    }

    public ServerDuel? DuelOf(ServerPlayer player) => player.Duel;

    bool InSafe(ServerPlayer player) => _map.InSafeZone(player.X, player.Z);

    /// <summary>
    /// A snapshot of level, kingdom, death and safe-zone state that DuelRules judges.
    /// </summary>
    PvpFighter FighterOf(ServerPlayer player)
        => new(player.Sheet.Stats.Level, player.Sheet.Kingdom, player.Dead, InSafe(player));

    /// <summary>
    /// True in Countdown or Fight; a pending request or no duel gives false.
    /// </summary>
    static bool InActiveDuel(ServerPlayer player)
        => player.Duel is { Phase: not DuelPhase.Request };

    /// <summary>Whether a message is held back while the player is in a duel.</summary>
    public static bool IsDuelLocked(ClientMsg message)
        => message is TradeRequestMsg or LeaveRequestMsg or ChannelSwitchMsg or PortalMsg
            or ShopBuyMsg or ShopSellMsg or UpgradeMsg or MailMsg
            or KingdomChangeMsg or RenameMsg
        || message is StorageMsg && message is not StorageCloseMsg;

    /// <summary>
    /// For a cancel, the target of a pending request counts as declining and anyone else as
    /// cancelling; passing the player as the ender keeps them from being told again.
    /// </summary>
    void HandleDuel(ServerPlayer player, DuelMsg message)
    {
        switch (message)
        {
            case DuelRequestMsg request: HandleDuelRequest(player, request); return;
            case DuelAnswerMsg answer: HandleDuelAnswer(player, answer); return;
            case DuelCancelMsg:
                if (player.Duel is { } mine) EndDuel(mine,
                    mine.Phase == DuelPhase.Request && mine.Target == player ? "declined" : "cancelled", null, player);
                return;
            default: return;
        }
    }

    void HandleDuelRequest(ServerPlayer player, DuelRequestMsg message)
    {
        var target = FindPlayer(message.Name);
        if (target is null) { Fail(player, "duel_not_found"); return; }
        if (target == player) return;

        // Either side trading, having a pending exit or taking part in a war blocks the duel.
        var blocked = player.Trade is not null || target.Trade is not null
            || player.Exit.Kind.Length > 0 || target.Exit.Kind.Length > 0 || Wars.IsParticipant(player) || Wars.IsParticipant(target);
        // The fourth argument is true when either player already has any duel, pending requests
        // included.
        var code = DuelRules.CanStart(FighterOf(player), FighterOf(target),
            Distance(player.X, player.Z, target.X, target.Z), player.Duel != null || target.Duel != null, blocked);
        if (code is not null) { Fail(player, code); return; }

        // A challenger who blocked the target gets an error; a target who blocked the challenger
        // causes a silent return below, with no reply to the challenger.
        if (player.Blocked.Contains(target.Sheet.Name.ToLowerInvariant()))
        {
            Fail(player, "duel_blocked");
            return;
        }

        Strike(player, 0.5f);
        if (target.Blocked.Contains(player.Sheet.Name.ToLowerInvariant())) return;
        // Left starts at the request timeout and is counted down by TickDuels until it expires
        // into "expired".
        var duel = new ServerDuel { Challenger = player, Target = target,
            Phase = DuelPhase.Request, Left = PvpConfig.DuelRequestSeconds };
        player.Duel = duel;
        target.Duel = duel;
        _duels.Add(duel);
        target.Send(new DuelInviteMsg
        {
            From = player.Sheet.Name, FromId = player.Id, Seconds = duel.Left
        });
    }

    /// <summary>
    /// Only the target of a pending request may answer; anything else is ignored.
    /// </summary>
    void HandleDuelAnswer(ServerPlayer player, DuelAnswerMsg message)
    {
        var duel = player.Duel;
        if (duel is not { Phase: DuelPhase.Request } || duel.Target != player) return;

        if (!message.Accept) { EndDuel(duel, "declined", null, player); return; }

        // They might have walked off, or started something in the meantime.
        var challenger = duel.Challenger;
        var blocked = player.Trade is not null || challenger.Trade is not null
            || player.Exit.Kind.Length > 0 || challenger.Exit.Kind.Length > 0
            || Wars.IsParticipant(player) || Wars.IsParticipant(challenger);
        // Conditions are checked again at answer time; the in-duel flag is passed as false because
        // both players are in this very duel.
        var code = DuelRules.CanStart(FighterOf(challenger), FighterOf(player),
            Distance(player.X, player.Z, challenger.X, challenger.Z), false, blocked);
        if (code is not null)
        {
            // Ended while still in Request phase with no ender, so the target gets the invite-end
            // message, both get a "busy" end, and then both get the failure code.
            EndDuel(duel, "busy", null, null);
            Fail(player, code);
            Fail(challenger, code);
            return;
        }

        // LastShown holds the whole second last sent. Example: Left 3.0 gives LastShown 3; at 2.9
        // the ceiling is still 3, so nothing is sent; at 1.95 the ceiling is 2 and state goes out.
        duel.Phase = DuelPhase.Countdown;
        duel.Left = PvpConfig.DuelStartSeconds;
        duel.LastShown = (int)Math.Ceiling(duel.Left);
        player.Send(new DuelInviteEndMsg());
        // Trades and pending exits are cancelled for both only once the duel is accepted, not when
        // it is requested.
        CancelTradeOf(player, "cancelled");
        CancelTradeOf(challenger, "cancelled");
        CancelLeave(player);
        CancelLeave(challenger);

        // A start delay of zero or less skips the countdown and starts the fight at once.
        if (duel.Left <= 0) StartFight(duel);
        else SendDuelState(duel);
    }

    void StartFight(ServerDuel duel)
    {
        duel.Phase = DuelPhase.Fight;
        duel.Left = 0;
        SendDuelState(duel);
    }

    void SendDuelState(ServerDuel duel)
    {
        // Each side gets the other as partner; Seconds is clamped at 0 because Left can drop below
        // zero within a tick.
        var phase = duel.Phase == DuelPhase.Fight ? "fight" : "countdown";
        foreach (var p in new[] { duel.Challenger, duel.Target })
        {
            var other = duel.Other(p);
            p.Send(new DuelStateMsg
            {
                Partner = other.Sheet.Name, PartnerId = other.Id,
                Phase = phase, Seconds = Math.Max(0f, duel.Left),
            });
        }
    }

    /// <param name="loser">Who lost; null when the duel ends without a winner.</param>
    /// <param name="by">Who ended it; during a request they are not told again.</param>
    void EndDuel(ServerDuel duel, string code, ServerPlayer? loser, ServerPlayer? by)
    {
        // Remove fails when the duel has already ended, so a second call for the same duel does
        // nothing.
        if (!_duels.Remove(duel)) return;
        // Captured before the players are unhooked; it decides which messages go out below.
        var request = duel.Phase == DuelPhase.Request;
        duel.Challenger.Duel = null;
        duel.Target.Duel = null;
        // PvP statuses are cleared only for duels that got past the request.
        if (!request)
        {
            ClearPvpStatuses(duel.Challenger);
            ClearPvpStatuses(duel.Target);
        }

        foreach (var p in new[] { duel.Challenger, duel.Target })
        {
            var other = duel.Other(p);
            if (request)
            {
                if (p == duel.Target) p.Send(new DuelInviteEndMsg());
                // The player who ended a request is not told; when the challenger withdraws, the
                // target only gets the invite-end message and no end message.
                if (p == by || (p == duel.Target && by == duel.Challenger)) continue; // they already know

                p.Send(new DuelEndMsg { Code = code, Partner = other.Sheet.Name });
            }
            else if (loser is not null)
                p.Send(new DuelEndMsg
                {
                    Code = p == loser ? "lost" : "won", Partner = other.Sheet.Name, Won = p != loser,
                });
            else
                p.Send(new DuelEndMsg { Code = code, Partner = other.Sheet.Name });
        }

        // A win is counted only for a duel that reached countdown or fight and had a loser; a
        // loser who is not dead afterwards gets Shield raised to at least 2.
        if (!request && loser is not null) CountPvpEvent(duel.Other(loser), loser, "duel_win");
        if (loser is not null && !loser.Dead) loser.Shield = Math.Max(loser.Shield, 2f);
    }

    /// <summary>
    /// The loser is revived with a configured fraction of HP, DeadTime and SheetSendIn are zeroed,
    /// the sheet is marked dirty, and then the duel ends with them as loser.
    /// </summary>
    void FinishDuelByHit(ServerDuel duel, ServerPlayer loser)
    {
        loser.Sheet.Stats.ReviveWith(PvpConfig.DuelLoserHpFraction);
        loser.DeadTime = 0;
        loser.SheetDirty = true;
        loser.SheetSendIn = 0;
        EndDuel(duel, "lost", loser, null);
    }

    /// <summary>
    /// The player is passed as the ender, so during a request they get no end message of their own.
    /// </summary>
    void CancelDuelOf(ServerPlayer player, string code)
    {
        if (player.Duel is { } duel) EndDuel(duel, code, null, player);
    }

    void TickDuels(float dt)
    {
        // Iterates over a copy because EndDuel removes duels from _duels during the loop.
        foreach (var duel in _duels.ToList())
        {
            var challenger = duel.Challenger;
            var target = duel.Target;
            if (duel.Phase == DuelPhase.Request)
            {
                // A pending request counts down even while both are alive; expiry is checked
                // before death.
                duel.Left -= dt;
                if (duel.Left <= 0) EndDuel(duel, "expired", null, null);
                else if (challenger.Dead || target.Dead) EndDuel(duel, "dead", null, null);
                continue;
            }

            // In the same death there is no loser: nobody gets beaten for going down with their opponent
            if (challenger.Dead != target.Dead) { EndDuel(duel, "lost", challenger.Dead ? challenger : target, null); continue; }
            // Both are dead at once, so the duel ends with no loser.
            if (challenger.Dead) { EndDuel(duel, "dead", null, null); continue; }
            // Safe-zone and distance checks apply in both countdown and fight, and end the duel
            // with no loser.
            if (InSafe(challenger) || InSafe(target)) { EndDuel(duel, "safe_zone", null, null); continue; }
            if (Distance(challenger.X, challenger.Z, target.X, target.Z) > PvpConfig.DuelMaxDistance)
            { EndDuel(duel, "far", null, null); continue; }

            if (duel.Phase == DuelPhase.Countdown)
            {
                duel.Left -= dt;
                if (duel.Left <= 0) StartFight(duel);
                else if ((int)Math.Ceiling(duel.Left) < duel.LastShown)
                {
                    duel.LastShown = (int)Math.Ceiling(duel.Left);
                    SendDuelState(duel);
                }
            }
        }
    }

    /// <summary>Items used for an effect rather than for stats: forge tools, chests, horns,
    /// scrolls. Returns whether the item was one of them.</summary>
    bool UseEffectItem(ServerPlayer player, int index, ItemInfo info)
    {
        // True means the item was handled here, even when the reply is only a hint; false leaves
        // it to the caller.
        switch (info.Use)
        {
            case ItemUse.ForgeScroll:
            case ItemUse.ForgeStone:
            case ItemUse.ChestKey:
            case ItemUse.Gem:
            case ItemUse.Refiner:
            case ItemUse.GemArmor:
            case ItemUse.GemOre:
                // Tools and keys are not used directly; the reply code tells the client how to
                // apply them, with a separate code for chest keys.
                player.Send(new ErrorMsg { Code = info.Use == ItemUse.ChestKey ? "chest_key_drag" : "tool_drag" });
                return true;
            case ItemUse.Chest:
                OpenChest(player, index);
                return true;
            case ItemUse.WarHorn:
                UseWarHorn(player, index, info);
                return true;
            case ItemUse.FirstAid:
                player.Send(new ErrorMsg { Code = "first_aid_how" });
                return true;
            case ItemUse.RebirthRespec:
                UseRebirthRespec(player, index);
                return true;
            case ItemUse.BestiaryCard:
                UseBestiaryCard(player, index);
                return true;
            case ItemUse.SkillReset:
            case ItemUse.SkillResetAll:
            case ItemUse.SkillResetOne:
            case ItemUse.KingdomChange:
            case ItemUse.KingdomChangeSpecial:
            case ItemUse.SkillChange:
            case ItemUse.Rename:
                return true; // acted on when messaged, not when used
            case ItemUse.TeleportScroll:
            case ItemUse.TeleportScrollMarked:
                UseTeleport(player, index, info);
                return true;
            default:
                return false;
        }
    }

    void OpenChest(ServerPlayer player, int index)
    {
        var sheet = player.Sheet;
        // On success the item id and count come back through out parameters and are sent inside
        // the code string as chest_opened:id:count.
        var result = ChestRules.OpenPlain(sheet.Inventory, index, _rng, out var itemId, out var count);
        if (result == ChestOpenResult.Ok)
        {
            sheet.Quests.SyncCollect(sheet.Inventory);
            player.Send(new ErrorMsg { Code = $"chest_opened:{itemId}:{count}" });
        }
        else
        {
            var code = ChestRules.Code(result);
            if (!string.IsNullOrEmpty(code)) player.Send(new ErrorMsg { Code = code });
        }
    }

    void UseWarHorn(ServerPlayer player, int index, ItemInfo info)
    {
        // Every living monster within the horn's radius targets the player and is alerted.
        var radius = WarHornRules.Radius(info);
        var answered = 0;
        foreach (var monster in _monsters)
        {
            if (!monster.Brain.IsAlive || Distance(player.X, player.Z, monster.Brain.X, monster.Brain.Z) > radius) continue;
            monster.TargetPlayer = player.Id;
            monster.Brain.Alert();
            answered++;
        }
        // The horn is used up only when at least one monster answered.
        if (answered == 0) { player.Send(new ErrorMsg { Code = "war_horn_none" }); return; }

        player.Sheet.Inventory.RemoveOne(index);
        player.Send(new ErrorMsg { Code = "war_horn_ok" });
    }

    void UseTeleport(ServerPlayer player, int index, ItemInfo info)
    {
        // A pending duel request does not block, since InActiveDuel ignores the Request phase.
        if (player.Travel is not null || InActiveDuel(player) || Wars.IsParticipant(player))
        {
            player.Send(new ErrorMsg { Code = "teleport_busy" });
            return;
        }

        var sheet = player.Sheet;
        // An unmarked scroll is marked at the current kingdom, level and position, and whatever
        // code Mark returns is sent.
        if (info.Use == ItemUse.TeleportScroll)
        {
            player.Send(new ErrorMsg
            {
                Code = TeleportScrollRules.Mark(sheet.Inventory, index, sheet.Kingdom, Level, player.X, player.Z),
            });
            return;
        }

        // A marked scroll only works a few seconds out of combat.
        if (player.SinceCombat < 5f)
        {
            player.Send(new ErrorMsg { Code = "teleport_combat" });
            return;
        }

        var failure = TeleportScrollRules.Use(sheet.Inventory, index, sheet.Kingdom,
            Level, out var destLevel, out var spotX, out var spotZ);
        // An empty failure string means success; the destination then goes into player.Travel.
        if (failure.Length > 0) { player.Send(new ErrorMsg { Code = failure }); return; }

        player.Travel = new TravelRequest(destLevel, spotX, spotZ);
    }

    void HandleEffectMessage(ServerPlayer player, ClientMsg message)
    {
        // Dead or travelling players are ignored.
        if (player.Dead || player.Travel is not null) return;
        var sheet = player.Sheet;

        switch (message)
        {
            case KingdomChangeMsg kingdomChange:
            {
                // The slot index is range-checked before indexing; an out-of-range index passes
                // null to ItemDatabase.Get, which the rules then judge.
                var item = ItemDatabase.Get(kingdomChange.Index is >= 0 and < Inventory.Size
                    ? sheet.Inventory[kingdomChange.Index]?.ItemId : null);
                var result = KingdomChangeRules.Check(item, sheet.Kingdom, kingdomChange.Kingdom, Guilds?.InGuild(sheet.Name) == true, player.Party is not null, out var target);
                if (result != KingdomChangeResult.Ok) { player.Send(new ErrorMsg { Code = KingdomChangeRules.Code(result) }); return; }
                // The item is used up, the kingdom is set, and the player is sent to the arrival
                // point of the new kingdom.
                sheet.Inventory.RemoveOne(kingdomChange.Index);
                sheet.Kingdom = target;
                player.SheetDirty = true;
                var (arrivalLevel, arrivalX, arrivalZ) = KingdomChangeRules.Arrival(target);
                player.Travel = new(arrivalLevel, arrivalX, arrivalZ);
                return;
            }
            case RenameMsg rename:
            {
                var item = ItemDatabase.Get(rename.Index is >= 0 and < Inventory.Size
                    ? sheet.Inventory[rename.Index]?.ItemId : null);
                // Friend count is 0 when there is no Friends service.
                var friends = Friends?.FriendsOf(sheet.Name).Count ?? 0;
                var result = RenameRules.Check(item, sheet.Name, rename.Name, Guilds?.InGuild(sheet.Name) == true, player.Party is not null, friends);
                if (result != RenameResult.Ok) { player.Send(new ErrorMsg { Code = RenameRules.Code(result) }); return; }
                // The taken-name check is skipped when the new name differs from the current one
                // only in case, so changing only the case of one's own name does not clash with
                // oneself.
                if (!string.Equals(sheet.Name, rename.Name, StringComparison.OrdinalIgnoreCase) && NameTaken?.Invoke(rename.Name) == true)
                { player.Send(new ErrorMsg { Code = RenameRules.Code(RenameResult.Taken) }); return; }
                sheet.Inventory.RemoveOne(rename.Index);
                sheet.Name = rename.Name;
                player.SheetDirty = true;
                player.Send(new ErrorMsg { Code = "rename_ok" });
                return;
            }
            default:
                return;
        }
    }

    /// <summary>
    /// Example: an attack bonus of 0.15 gives a factor of 1.15.
    /// </summary>
    static float AttackFactor(ServerPlayer player)
        => 1f + BuffRules.AttackBonus(player.Effects);

    void HandleBuffSkill(ServerPlayer player, SkillInfo skill, int level)
    {
        var sheet = player.Sheet;
        if (!BuffRules.IsBuffSkill(skill)) return;
        // The checks run in order: cooldown, an active buff of the same kind, then SP. SP is spent
        // only after the first two pass.
        if (sheet.Cooldowns.Remaining(skill.Id) > 0f) { Strike(player, 0.5f); Fail(player, "cooldown"); return; }
        if (player.Effects.HasBuff(skill.Buff)) { Fail(player, "buff_active"); return; }
        if (!sheet.Stats.TrySpendSp(skill.SpCostAt(level))) { Fail(player, "no_mana"); return; }

        // The cooldown is shortened by cast speed from equipment plus rebirth.
        sheet.Cooldowns.Start(skill.Id, SkillRules.Cooldown(skill, sheet.Equipment.BonusTotal("cast_speed") + sheet.Stats.RebirthCastSpeed, level));
        // Casting counts as combat, which restarts the wait before a marked teleport scroll works.
        player.SinceCombat = 0f;
        player.SheetDirty = true;
        BuffRules.Start(player.Effects, skill, level, sheet.Stats.LeadSkillSeconds);
        SendBuffState(player);
    }

    static void SendBuffState(ServerPlayer player)
    {
        // Buffs are applied to stats before the list is sent, and the periodic resend timer
        // restarts.
        BuffRules.ApplyToStats(player.Effects, player.Sheet.Stats);
        player.EffectsStateIn = EffectsStateInterval;
        player.Send(new BuffStateMsg
        {
            Buffs = player.Effects.Buffs.Select(buff => new BuffEntry
            {
                Skill = buff.Skill,
                Kind = buff.Kind.ToString(),
                Amount = buff.Amount,
                Seconds = MathF.Max(0f, buff.Seconds),
            }).ToList(),
        });
    }

    static void SendStatusState(ServerPlayer player)
    {
        player.EffectsStateIn = EffectsStateInterval;
        player.Send(new StatusStateMsg
        {
            Statuses = player.Effects.Statuses.Select(status => new StatusEntry
            {
                Status = status.Status.ToString(),
                Seconds = MathF.Max(0f, status.Seconds),
            }).ToList(),
        });
    }

    void TickEffects(ServerPlayer player, float dt)
    {
        var fx = player.Effects;
        // With no effects, only stun immunity counts down, clamped at 0.
        if (fx.IsEmpty)
        {
            fx.StunImmunity = Math.Max(0f, fx.StunImmunity - dt);
            return;
        }

        if (player.Dead)
        {
            // On death everything is cleared and only the lists that had entries are resent.
            var hadBuffs = fx.Buffs.Count > 0;
            var hadStatuses = fx.Statuses.Count > 0;
            fx.Clear();
            if (hadBuffs) SendBuffState(player);
            if (hadStatuses) SendStatusState(player);
            return;
        }

        var changed = BuffRules.Tick(fx, dt);
        var statusesChanged = false;
        player.StatusCheckIn -= dt;
        // Once a second, statuses are dropped from any source whose attacker is gone or may no
        // longer attack this player under the PvP check.
        if (player.StatusCheckIn <= 0f)
        {
            player.StatusCheckIn = 1f;
            foreach (var source in fx.Statuses.Select(status => status.Source).Distinct().ToList())
            {
                var attacker = PlayerById(source);
                if (attacker is null || !CheckPvp(attacker, player).Allowed)
                    statusesChanged |= fx.ClearStatuses(source);
            }
        }

        // Shared buffer that Tick fills with (attacker id, damage) pairs for this player.
        _dots.Clear();
        statusesChanged |= PvpStatusRules.Tick(fx, dt, _dots);
        foreach (var (attackerId, amount) in _dots)
        {
            // Stops once the victim dies or becomes immune partway through the list.
            if (player.Dead || player.Immune) break;
            var attacker = PlayerById(attackerId);
            // The attacker is gone.
            if (attacker is null) continue;
            var verdict = CheckPvp(attacker, player);
            if (!verdict.Allowed) { statusesChanged |= fx.ClearStatuses(attackerId); continue; }
            OnPlayerCombat(attacker, player);
            ApplyPvpDamage(attacker, player, amount, false, verdict.Reason, true);
        }
        if (changed) SendBuffState(player);
        // Damage-over-time may have killed the player in this tick, which also forces a status
        // resend.
        if (statusesChanged || player.Dead) SendStatusState(player);

        // The Send methods restart EffectsStateIn, so both lists are resent at each interval while
        // any effect lasts.
        player.EffectsStateIn -= dt;
        if (player.EffectsStateIn <= 0f)
        {
            if (!fx.IsEmpty)
            {
                if (fx.Buffs.Count > 0) SendBuffState(player);
                if (fx.Statuses.Count > 0) SendStatusState(player);
            }
        }
    }

    void ApplyPvpStatuses(ServerPlayer attacker, ServerPlayer victim)
    {
        if (victim.Dead) return;
        // Rolled from the attacker's attack, both sides' equipment and the victim's current
        // effects; each status records the attacker id as its source, which the checks in
        // TickEffects clear by.
        var rolled = PvpStatusRules.Roll(attacker.Sheet.Stats.Attack, attacker.Sheet.Equipment,
            victim.Sheet.Equipment, victim.Effects, _rng);
        if (rolled.Count == 0) return;
        foreach (var effect in rolled)
            victim.Effects.Apply(effect.Status, effect.Seconds, effect.DamagePerSecond, attacker.Id);
        SendStatusState(victim);
    }

    void ClearPvpStatuses(ServerPlayer player)
    {
        // State is sent only when something was cleared.
        if (player.Effects.ClearStatuses(0)) SendStatusState(player);
    }

    void HandleFishing(ServerPlayer player, ClientMsg message)
    {
        switch (message)
        {
            case FishCastMsg cast: HandleFishCast(player, cast); break;
            case FishHoldMsg hold: HandleFishHold(player, hold); break;
            case FishReelMsg: break;
            case FishCancelMsg: player.Fishing = null; break;
            case FishKillMsg kill: HandleFishKill(player, kill); break;
            // A negative Fire selects the campfire grill. This guarded case must stay above the
            // plain FishGrillMsg case, which would otherwise take every grill message.
            case FishGrillMsg grill when grill.Fire < 0:
                HandleCampfireGrill(player, grill);
                break;
            case FishGrillMsg grill: HandleFishGrill(player, grill); break;
            case CampfirePlaceMsg place: HandleCampfirePlace(player, place); break;
            case RodUpgradeMsg: HandleRodUpgrade(player); break;
        }
    }

    void HandleFishCast(ServerPlayer player, FishCastMsg message)
    {
        if (player.Dead) return;
        if (Transformed(player)) { Fail(player, "transform_no_fishing"); return; }
        if (RidingBlocks(player, "mount_no_fishing")) return;
        // A session less than a second old blocks a new cast; an older one is dropped and
        // replaced.
        if (player.Fishing is { } running && _time - running.StartTime < 1.0)
        { Fail(player, FishingCatchRules.Code(CastResult.Busy)); return; }
        player.Fishing = null; // a finished line is not in the way of the next cast

        if (!_map.NearWater(player.X, player.Z, message.Yaw))
        { Fail(player, FishingCatchRules.Code(CastResult.NoWater)); return; }

        var sheet = player.Sheet;
        // On success Cast returns the new session through its out parameter; the sheet is marked
        // dirty after the cast.
        var result = FishingCatchRules.Cast(sheet.Inventory, sheet.Equipment,
            sheet.Boosts, _rng, _time, player.X, player.Z, out var session);
        if (result != CastResult.Ok) { Fail(player, FishingCatchRules.Code(result)); return; }

        StartFishingGame(session!);
        player.Fishing = session;
        player.SheetDirty = true;
        player.Send(new FishCastOkMsg
        {
            BiteSeconds = session!.BiteSeconds,
            Rarity = session.Rarity,
            Sight = session.Sight,
            SightItem = session.Sight ? session.Catch : "",
        });
    }

    void HandleFishKill(ServerPlayer player, FishKillMsg message)
    {
        if (player.Dead) return;
        var result = FishPrepRules.Kill(player.Sheet.Inventory, message.Index, _rng, out var killed);
        // A slot without a live fish is ignored silently; every other result marks the sheet and
        // sends its code.
        if (result == FishKillResult.NotLive) return;
        player.SheetDirty = true;
        Fail(player, FishPrepRules.Code(result));
    }

    void HandleFishGrill(ServerPlayer player, FishGrillMsg message)
    {
        if (player.Dead) return;
        var result = FishPrepRules.Grill(player.Sheet.Inventory, message.Fish, message.Fire, out _);
        // Only a successful grill or a fire going out changes the inventory.
        player.SheetDirty |= result is FishGrillResult.Ok or FishGrillResult.FireOut;
        var code = FishPrepRules.Code(result);
        if (!string.IsNullOrEmpty(code)) Fail(player, code);
    }

    void HandleRodUpgrade(ServerPlayer player)
    {
        if (!RequireTown(player) || !RequireNpc(player, NpcKind.Angler)) return;
        Strike(player, 0.3f);
        var result = RodMastery.Upgrade(player.Sheet.Equipment, _rng, out var level);
        // Success and failure both change equipment and get a result message; any other result is
        // sent as an error code.
        if (result is RodUpgradeResult.Success or RodUpgradeResult.Failed)
        { player.SheetDirty = true; player.Send(new RodUpgradeResultMsg { Result = result == RodUpgradeResult.Success ? "success" : "failed", Level = level }); }
        else Fail(player, RodMastery.Code(result));
    }

    void StartFishingGame(FishingSession session)
    {
        session.Game = new FishingGame();
        // Difficulty follows the catch's rarity; the line starts held with no pending press.
        session.Game.Start(_rng, FishingDifficulty.ForRarity(session.Rarity), session.BiteSeconds);
        session.Holding = true;
        session.PressedSinceTick = false;
        session.StateIn = 0f;
    }

    static void HandleFishHold(ServerPlayer player, FishHoldMsg message)
    {
        var session = player.Fishing;
        if (session?.Game is null) return;
        // A press after a release is remembered until the next tick, so a tap shorter than one
        // tick still counts.
        if (message.Hold && !session.Holding) session.PressedSinceTick = true;
        session.Holding = message.Hold;
    }

    void TickFishing(ServerPlayer player, float dt)
    {
        var session = player.Fishing;
        if (session is null) return;

        if (session.Game is null)
        {
            // The bite never came
            if (_time - session.StartTime > FishingCatchRules.MaxRoundSeconds(session))
                player.Fishing = null;
            return;
        }

        var dx = player.X - session.X;
        var dz = player.Z - session.Z;
        // Moving more than 1.5 units from the cast spot (compared squared) ends the catch.
        // Example: dx 1 and dz 1.2 give 2.44, which is over 2.25, so the fish escapes.
        if (player.Dead || dx * dx + dz * dz > 1.5f * 1.5f
            || _time - session.StartTime > FishingCatchRules.MaxRoundSeconds(session))
        {
            EndFishing(player, session, "escaped");
            return;
        }

        var game = session.Game;
        var phaseBefore = game.Phase;
        // A press that began since the last tick still counts even if it was already let go:
        // half the tick runs released, the other half held.
        var pressed = session.PressedSinceTick;
        session.PressedSinceTick = false;
        if (pressed)
        {
            game.Update(dt * 0.5f, false);
            if (!game.Finished) game.Update(dt * 0.5f, true);
        }
        else game.Update(dt, session.Holding);
        if (game.Finished) { FinishFishingGame(player, session); return; }

        session.StateIn -= dt;
        // State is sent on any phase change, and every FishStateInterval during Bite and Reeling.
        if (game.Phase != phaseBefore || (game.Phase is FishingPhase.Bite or FishingPhase.Reeling && session.StateIn <= 0f))
        {
            session.StateIn = FishStateInterval;
            SendFishState(player, game);
        }
    }
}
