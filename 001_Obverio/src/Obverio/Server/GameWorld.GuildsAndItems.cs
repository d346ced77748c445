/*
 * Handles the player requests and per-tick upkeep for fishing results, friends, guilds, the guild
 * bank and guild skills, guild wars and their arena, items and ground loot, the item shop, and the
 * language and leadership books. Most handlers share one pattern. They drop the request if the
 * player is dead, call Strike with a weight, pass the real decision to a rules or directory
 * object, then report any non-Ok result through Fail or an ErrorMsg. Any path that changes a
 * character sheet sets player.SheetDirty. The tick methods check per-player flags left by those
 * directories: the pending guild item refund, the queued arena move, the war restore and the guild
 * buffs.
 */
using System.Collections.Concurrent;

namespace Obverio.Server;

public sealed partial class GameWorld
{
    /// <summary>
    /// Sends a snapshot of the minigame, with the phase sent by its enum name, so the client can
    /// draw the cursor, the zone and the bite timer.
    /// </summary>
    private static void SendFishState(ServerPlayer player, FishingGame game) => player.Send(new FishStateMsg
    {
        Phase = game.Phase.ToString(),
        Cursor = game.Cursor,
        Zone = game.ZoneCenter,
        Progress = game.Progress,
        BiteLeft = game.BiteTimeLeft,
    });

    /// <summary>
    /// Ends a fishing minigame. Only the Caught phase goes on to roll a catch, and every other
    /// phase is reported as a failure code.
    /// </summary>
    private void FinishFishingGame(ServerPlayer player, FishingSession session)
    {
        var game = session.Game;
        if (game.Phase != FishingPhase.Caught)
        {
            // TooLate is checked before EarlyPull, so a late pull is reported as too_late even if
            // an early pull was also recorded; any other non-caught phase becomes escaped.
            EndFishing(player, session,
                game.Phase == FishingPhase.TooLate ? "too_late"
                : game.EarlyPull ? "too_early" : "escaped");
            return;
        }

        // The session is cleared before the catch is landed, so the player is out of fishing
        // whatever Land returns.
        player.Fishing = null;
        var sheet = player.Sheet;
        var result = FishingCatchRules.Land(session, player.X, player.Z, sheet.Inventory,
            sheet.Equipment, _rng, out var rodPoint);
        // Only an actual catch changes the inventory, so Nothing, Full and escape leave the dirty
        // flag as it was.
        player.SheetDirty |= result == ReelResult.Caught;
        player.Send(new FishResultMsg
        {
            Result = result switch
            {
                ReelResult.Caught => "caught",
                ReelResult.Nothing => "nothing",
                ReelResult.Full => "full",
                _ => "escaped",
            },
            ItemId = result == ReelResult.Caught ? session.Catch : "",
            RodPoint = rodPoint,
        });
    }

    /// <summary>낚시만 끝낸다. 장비와 잔 생명력은 그대로 남겨 둔다.</summary>
    private static void EndFishing(ServerPlayer player, FishingSession session, string result)
    {
        // The result message carries no item id and no rod point, unlike the landed case.
        player.Fishing = null;
        player.Send(new FishResultMsg { Result = result });
    }

    /// <summary>친구 상태를 읽어 두고 있는 동안 접속 중임을 알려 준다.</summary>
    private void OnFriendJoin(ServerPlayer player)
    {
        Friends.Login(player);
    }

    /// <summary>접속 해제 시 다른 친구에게 꺼졌음을 알린다.</summary>
    private void OnFriendLeaving(ServerPlayer player)
    {
        Friends.Logout(player);
    }

    private void HandleFriend(ServerPlayer player, FriendMsg message)
    {
        switch (message)
        {
            case FriendOpenMsg:
                player.Send(Friends.ListFor(player));
                break;
            case FriendAddMsg addMsg:
                // Only a rate-limited add request is penalised; other failed adds pass silently.
                if (Friends.Request(player, addMsg.Name) == FriendResult.Rate)
                    Strike(player, 0.3f);
                break;
            case FriendAnswerMsg ansMsg:
                Friends.Answer(player, ansMsg.Name, ansMsg.Accept);
                break;
            case FriendRemoveMsg remMsg:
                Friends.Remove(player, remMsg.Name);
                break;
        }

    }

    private void OnGuildJoin(ServerPlayer player)
    {
        // The chat's guild reference is set again on every join, before the login is recorded.
        Chat.Guilds = Guilds;
        Guilds.Login(player);
    }

    private void OnGuildLeaving(ServerPlayer player)
    {
        // When Logout returns true, one successor item is given back. With canDrop false, any part
        // that does not fit in the bag is not placed on the ground.
        if (Guilds.Logout(player)) RefundSuccessor(player, 1, canDrop: false);
    }

    private void TickGuild()
    {
        // The pending refund is read and set to zero in one atomic step, so the amount refunded is
        // exactly the amount taken from the field.
        foreach (var player in _players.Values)
            if (player.GuildItemRefund > 0)
                RefundSuccessor(player, Interlocked.Exchange(ref player.GuildItemRefund, 0), canDrop: true);
    }

    private void RefundSuccessor(ServerPlayer player, int count, bool canDrop)
    {
        // Add returns how many items did not fit, so 3 items with room for 1 leaves 2. Those 2 are
        // dropped one unit east of the player only when canDrop allows it.
        int left = player.Sheet.Inventory.Add(GuildConfig.SuccessorItem, count);
        if (left > 0 && canDrop)
            DropLoot(new LootDrop(GuildConfig.SuccessorItem, left), player.X + 1f,
                player.Z, player);
        player.SheetDirty = true;
    }

    private void HandleGuild(ServerPlayer player, GuildMsg message)
    {
        // Opening the guild window is served even while dead and costs no Strike; every other
        // guild action needs a living player.
        if (message is GuildOpenMsg) { player.Send(new GuildStateMsg { View = Guilds.ViewFor(player) }); return; }
        if (player.Dead) return;
        Strike(player, 0.1f);
        var result = message switch
        {
            GuildCreateMsg create => GuildCreate(player, create.Name),
            GuildInviteMsg invite => GuildInvitePlayer(player, invite.Name),
            GuildAnswerMsg answer => Guilds.AnswerInvite(player, answer.Accept),
            GuildLeaveMsg => Guilds.Leave(player),
            GuildKickMsg kick => Guilds.Kick(player, kick.Name),
            GuildRankNameMsg rank => Guilds.SetRankName(player, rank.Rank, rank.Name),
            GuildRankPermMsg perm => Guilds.SetRankPermissions(player, perm.Rank, perm.Permissions),
            GuildMemberRankMsg member => Guilds.SetMemberRank(player, member.Name, member.Rank),
            GuildNoticeMsg notice => Guilds.SetNotice(player, notice.Text),
            GuildDisbandMsg => GuildDisband(player),
            GuildSuccessorMsg start => GuildStartSuccessor(player, start),
            GuildSuccessorAnswerMsg answer => Guilds.AnswerHandover(player, answer.Accept),
            _ => GuildResult.Invalid,
        };
        // Each result other than Ok is mapped to a client error code, and Ok sends nothing from
        // here.
        if (result != GuildResult.Ok) Fail(player, GuildCodes.Code(result));
    }

    private GuildResult GuildCreate(ServerPlayer player, string name)
    {
        // A null name becomes empty and padding is trimmed, so " Abc " is checked and stored as
        // "Abc".
        name = (name ?? "").Trim();
        var sheet = player.Sheet;
        var check = GuildFounding.CheckFound(Guilds.InGuild(sheet.Name), name,
            sheet.Stats.Level, sheet.Inventory.Gold, Level, player.X, player.Z);
        if (check != null) return GuildFounding.ToResult(check);
        long cost = GuildConfig.FoundCost;
        // The fee is taken before the guild is created and returned if Create fails, so a failed
        // creation costs nothing.
        if (!sheet.Inventory.TrySpendGold(cost)) return GuildResult.NoGold;
        var result = Guilds.Create(player, name);
        if (result != GuildResult.Ok) { sheet.Inventory.AddGold(cost); return result; }
        player.SheetDirty = true;
        player.Send(new GuildNoticeEventMsg { Code = "created", Name = name });
        return GuildResult.Ok;
    }

    private GuildResult GuildInvitePlayer(ServerPlayer player, string name)
    {
        var target = FindPlayer(name);
        // A missing target and an out-of-range target both return NotFound, so the inviter cannot
        // tell the two apart.
        if (target is null || Distance(player.X, player.Z, target.X, target.Z) > InviteRange)
            return GuildResult.NotFound;
        if (target == player || target.Dead) return GuildResult.Invalid;
        Strike(player, 0.4f);
        // The block set is locked while it is read. Names are compared in lower case, and a block
        // returns Ok without inviting, so no error and no invited notice reach the inviter.
        lock (target.Blocked)
            if (target.Blocked.Contains(player.Sheet.Name.ToLowerInvariant()))
                return GuildResult.Ok;
        var result = Guilds.Invite(player, target);
        if (result == GuildResult.Ok)
            player.Send(new GuildNoticeEventMsg { Code = "invited", Name = target.Sheet.Name });
        return result;
    }

    private const float InviteRange = 140f;

    private GuildResult GuildDisband(ServerPlayer player)
    {
        // Disbanding needs three things: being near a guard, standing in the player's own kingdom,
        // and a guild kingdom that is either unknown or the same as the player's. Failing any of
        // them is reported as Far.
        if (!(GuildFounding.NearGuard(Level, player.X, player.Z) &&
              Kingdom == player.Sheet.Kingdom &&
              (Guilds.KingdomOf(player) is not { } kingdom || kingdom == player.Sheet.Kingdom)))
            return GuildResult.Far;
        return Guilds.Disband(player);
    }

    private GuildResult GuildStartSuccessor(ServerPlayer player, GuildSuccessorMsg message)
    {
        var inv = player.Sheet.Inventory;
        // The index must be inside the full inventory size and must hold a successor item. The
        // item is removed only after the handover has actually started.
        if (message.Index is not (>= 0 and < Inventory.Size) || inv[message.Index]?.ItemId != GuildConfig.SuccessorItem)
            return GuildResult.NoItem;
        var result = Guilds.StartHandover(player, message.Name);
        if (result == GuildResult.Ok) { inv.RemoveOne(message.Index); player.SheetDirty = true; }
        return result;
    }

    private void TickBankWatch(ServerPlayer player)
    {
        // Stops bank view updates once the player dies or walks away from the bank site.
        if (player.BankWatching && (player.Dead ||
            !GuildBankSite.Near(Level, player.X, player.Z)))
            player.BankWatching = false;
    }

    private void HandleGuildBank(ServerPlayer player, GuildBankMsg message)
    {
        if (player.Dead) return;
        // Bank use needs the bank site and the player's own kingdom. Failing that also ends
        // watching, so no further bank views are pushed.
        if (!GuildBankSite.Near(Level, player.X, player.Z) ||
            Kingdom != player.Sheet.Kingdom)
        {
            player.BankWatching = false;
            Fail(player, GuildBankRules.ErrorCode(GuildBankResult.Far));
            return;
        }
        Strike(player, 0.1f);
        var result = Guilds.BankApply(player, message, out var view, out int guildId);
        // A nonzero guildId means the guild bank was touched. The save guild is recorded and the
        // save counter bumped so the change can be saved.
        if (guildId != 0)
        {
            // Every bank action except a move inside the bank may change the bag, so collect
            // quests are re-synced against the new inventory.
            if (message is not GuildBankMoveMsg)
            {
                player.Sheet.Quests.SyncCollect(player.Sheet.Inventory);
                player.SheetDirty = true;
            }
            player.BankSaveGuild = guildId;
            player.BankSaveSeq++;
        }
        // The current view is sent even on failure, and a null view turns watching off.
        player.BankWatching = view != null;
        player.Send(new GuildBankStateMsg { View = view });
        if (result != GuildBankResult.Ok) Fail(player, GuildBankRules.ErrorCode(result));
    }

    private void HandleGuildSkills(ServerPlayer player, GuildSkillMsg message)
    {
        if (player.Dead) return;
        // Levelling up and filling mana need the bank site; other skill messages can be sent from
        // anywhere.
        if ((message is GuildLevelUpMsg or GuildManaFillMsg) &&
            (!GuildBankSite.Near(Level, player.X, player.Z) ||
             Kingdom != player.Sheet.Kingdom))
        {
            Fail(player, GuildSkillRules.ErrorCode(GuildSkillResult.Far));
            return;
        }
        Strike(player, 0.1f);
        // The war flag is computed only for skill use, because only that request depends on being
        // in a fight.
        var result = Guilds.SkillApply(player, message, out int guildId,
            inWar: message is GuildSkillUseMsg && Wars.IsFighting(player));
        // A buff is granted only for a successful use, with the level read from the guild that
        // SkillApply reported.
        if (result == GuildSkillResult.Ok && message is GuildSkillUseMsg use)
            ApplyGuildSkillBuff(player, use.Skill, guildId);
        if (guildId != 0)
        {
            player.BankSaveGuild = guildId;
            player.BankSaveSeq++;
        }
        if (result != GuildSkillResult.Ok)
            Fail(player, GuildSkillRules.ErrorCode(result));
    }

    public GuildWarDirectory Wars => Guilds.Wars;

    private void HandleWar(ServerPlayer player, GuildWarMsg message)
    {
        // The overview request is served even while dead and without a Strike.
        if (message is WarOpenMsg) { player.Send(Wars.OverviewFor(player)); return; }
        if (player.Dead) { Fail(player, "war_dead"); return; }
        Strike(player, BlockedCorrectionInterval);
        // Unknown war messages still cost a Strike but do nothing else.
        if (message is not (WarChallengeMsg or WarAnswerMsg or WarJoinMsg or WarCancelMsg)) return;
        string? error = message switch
        {
            WarChallengeMsg m => Wars.Challenge(
                player, m.GuildName, m.Kind, m.Minutes, m.PointLimit),
            WarAnswerMsg m => Wars.Answer(player, m.Id, m.Accept),
            WarJoinMsg m => m.Join && (player.Trade != null || player.Duel != null)
                ? "war_locked" : Wars.Join(player, m.Id, m.Join),
            WarCancelMsg m => Wars.Cancel(player, m.Id),
            _ => null,
        };
        if (error != null) Fail(player, error);
        // The refreshed overview is sent after every handled request, whether it failed or not.
        player.Send(Wars.OverviewFor(player));
    }

    /// <summary>
    /// The war directory is ticked first, then arena players, then guild buffs.
    /// </summary>
    private void TickWars(float dt)
    {
        Wars.Tick();
        if (GuildArenaSite.Is(Level)) TickArenaPlayers();
        foreach (var player in _players.Values)
        {
            if (player.GuildBuffs.Count == 0) continue;
            bool fighting = Wars.IsFighting(player);
            // A player who is no longer fighting loses all buffs, and the empty set is applied at
            // once so the buffed stats are reset. While fighting, stats are reapplied only when
            // Tick reports a change.
            if (!fighting) player.GuildBuffs.Clear();
            if (!fighting || GuildWarBuffs.Tick(player.GuildBuffs, dt))
            {
                GuildWarBuffs.Apply(player.GuildBuffs, player.Sheet.Stats);
                player.SheetDirty = true;
            }
        }
    }

    private void TickArenaPlayers()
    {
        bool hasWars = Wars.HasArenaWars;
        foreach (var player in _players.Values)
        {
            // A queued arena move is done once. The position and LastMoveTime are set here and the
            // client is told with a CorrectMsg.
            if (player.WarMoveTo is { } arenaPoint)
            {
                player.WarMoveTo = null;
                player.X = arenaPoint.X;
                player.Z = arenaPoint.Z;
                player.LastMoveTime = _time;
                player.Send(new CorrectMsg { X = arenaPoint.X, Z = arenaPoint.Z });
            }
            // The restore flag or an arrival reported by the directory revives a dead player with
            // ReviveWith(1f) or heals a living one to full.
            if (player.WarRestore || Wars.TakeArrival(player))
            {
                player.WarRestore = false;
                var stats = player.Sheet.Stats;
                if (player.Dead) stats.ReviveWith(1f); else stats.Heal(stats.MaxHp);
                player.SheetDirty = true;
            }
            // Position updates go to the war directory only while arena wars exist.
            if (hasWars) Wars.OnPlayerPosition(player);
        }
    }

    private void HandleObjectiveAttack(ServerPlayer player, int objectiveId)
    {
        if (player.Dead) return;
        // A swing is accepted if the remaining cooldown is no more than AttackTolerance; otherwise
        // it is refused and penalised.
        if (player.AttackReadyIn > AttackTolerance)
        {
            Strike(player, 0.5f);
            Fail(player, "cooldown");
            return;
        }
        player.BreakProtection();
        var sheet = player.Sheet;
        var attackWeapon = CombatRules.WeaponKindOf(sheet.Equipment);
        bool ranged = CombatRules.IsRanged(sheet.Class, attackWeapon);
        string? error = Wars.HitObjective(player, objectiveId,
            sheet.Stats.Attack, ranged ? RangedReach : 4f);
        // war_no_arena is dropped silently, without a Strike or an error. A range error gets the
        // lighter 0.5 Strike.
        if (error == "war_no_arena") return;
        if (error != null)
        {
            Strike(player, error == "range" ? 0.5f : BlockedCorrectionInterval);
            Fail(player, error);
            return;
        }
        float speed = sheet.Equipment.BonusTotal("attack_speed") + sheet.Stats.ExtraAttackSpeed;
        float interval = CombatRules.AttackInterval(sheet.Class, speed,
            CombatRules.IsTwoHanded(sheet.Equipment), attackWeapon);
        // A negative leftover is cut to zero before the interval is added. With an interval of
        // 0.8, a leftover of -0.05 gives 0.8, and a leftover of 0.03 that is within tolerance
        // gives 0.83.
        player.AttackReadyIn = Math.Max(player.AttackReadyIn, 0f) + interval;
        player.SinceCombat = 0f;
        SwingAroundObjective(player, objectiveId, AttackFactor(player));
    }

    private void ApplyGuildSkillBuff(ServerPlayer player, string skillId, int guildId)
    {
        var def = GuildSkillConfig.Find(skillId);
        // The level is the guild's current points in that skill, or 0 when the guild or the skill
        // has no entry; an unknown skill or level 0 grants nothing.
        int level = Guilds.SkillsOf(guildId) is { } views &&
            views.Points.TryGetValue(skillId, out int current) ? current : 0;
        if (def == null || level <= 0) return;
        var buff = GuildWarBuffs.Add(player.GuildBuffs, def, level);
        GuildWarBuffs.Apply(player.GuildBuffs, player.Sheet.Stats);
        player.SheetDirty = true;
        player.Send(new WarBuffMsg
        {
            Skill = buff.Skill, Kind = buff.Kind, Percent = buff.Percent,
            Seconds = (int)Math.Ceiling(buff.Seconds),
        });
    }

    private bool WarOpponents(ServerPlayer a, ServerPlayer b) => Wars.AreOpponents(a, b);

    private void HandleUse(ServerPlayer player, UseItemMsg use)
    {
        var sheet = player.Sheet;
        // The index is checked against the full inventory size and must hold an item.
        if (player.Dead || use.Index is < 0 or >= Inventory.Size || sheet.Inventory[use.Index] is null) return;
        var def = ItemDatabase.Get(sheet.Inventory[use.Index]!.ItemId);
        if (def == null) return; // 클라이언트가 모르는 ID는 건드리지 않는다
        // Successor items do nothing when used here; they are used up only by starting a guild
        // handover.
        if (def.Use == ItemUse.GuildSuccessor) return;
        if (def.Use == ItemUse.LanguageBook) { UseLanguageBook(player, use.Index); return; }

        if (def.Use == ItemUse.Transform)
        {
            UseTransformOrb(player, use.Index);
            player.SheetDirty = true;
            return;
        }
        if (def.Use == ItemUse.TransformBook)
        {
            UseTransformBook(player, use.Index);
            return;
        }

        if (def.Use is ItemUse.MiningBook or ItemUse.ProfessionBook)
        {
            UseProfessionBook(player, use.Index);
            return;
        }

        if (def.Use == ItemUse.LeadershipBook) { UseLeadershipBook(player, use.Index); return; }

        if (def.Use == ItemUse.CometCall) { UseCometCall(player, use.Index); return; }

        // Special uses are checked before equipping, so an item with one of these uses is never
        // equipped through this path.
        if (UseEffectItem(player, use.Index, def)) { player.SheetDirty = true; return; }

        // Premium items are tried only for items without an equipment slot.
        if (def.Slot is ItemSlot.None && UsePremium(player, use.Index, def)) { player.SheetDirty = true; return; }

        if (def.Slot is not ItemSlot.None)
        {
            var result = ItemRules.Equip(sheet.Inventory, sheet.Equipment, sheet.Stats, sheet.Class, use.Index);
            if (result != EquipResult.Ok)
                player.Send(new ErrorMsg { Code = result == EquipResult.WrongClass ? "wrong_class" : "need_level" });
        }
        else if (def.Use == ItemUse.CallMount) HandleMountUnlock(player, use.Index);
        else if (def.Use == ItemUse.ExpandInventory)
        {
            string? error = InventoryExpansion.Code(
                InventoryExpansion.Use(sheet.Inventory, use.Index));
            if (!string.IsNullOrEmpty(error)) player.Send(new ErrorMsg { Code = error });
        }
        else if (def.Use != ItemUse.None)
            ItemRules.Drink(sheet.Inventory, sheet.Stats, sheet.Cooldowns, use.Index, out _, sheet.Regen);
        // The sheet is marked changed on every path that gets this far, including a failed equip.
        player.SheetDirty = true;
    }

    private void HandleUnequip(ServerPlayer player, UnequipMsg message)
    {
        // The slot name must match an ItemSlot member exactly, since this TryParse overload is
        // case-sensitive, and None is refused.
        if (player.Dead || !Enum.TryParse<ItemSlot>(message.Slot, out var slot) || slot is ItemSlot.None) return;
        // inventory_full is sent only when Unequip fails and reports full.
        if (!ItemRules.Unequip(player.Sheet.Inventory, player.Sheet.Equipment, slot, out bool full) && full)
            player.Send(new ErrorMsg { Code = "inventory_full" });
        player.SheetDirty = true;
    }

    private void HandleMoveItem(ServerPlayer player, MoveItemMsg message)
    {
        var inv = player.Sheet.Inventory;
        // The source may be any slot in the inventory, but the target must be below Usable, and
        // moving a slot onto itself is ignored.
        if (message.From < 0 || message.To < 0 || message.From >= Inventory.Size
            || message.To >= inv.Usable || message.From == message.To) return;
        inv.Move(message.From, message.To);
        player.SheetDirty = true;
    }

    private void HandlePickup(ServerPlayer player, PickupMsg pickup)
    {
        // An unknown loot id is ignored, which covers loot already taken by someone else.
        if (player.Dead || !_loot.TryGetValue(pickup.Id, out var loot)) return;
        if (Distance(player.X, player.Z, loot.X, loot.Z) > PickupReach)
        {
            Strike(player, 0.5f);
            player.Send(new ErrorMsg { Code = "range" });
            return;
        }
        Collect(player, loot);
    }

    /// <summary>월드에 드롭을 놓고 그 인스턴스를 돌려준다.</summary>
    public GroundLoot DropLoot(LootDrop drop, float x, float z, ServerPlayer? owner)
    {
        // Gold drops are never given an owner. With no owner the record holds an empty name and id
        // 0.
        if (drop.IsGold) owner = null;
        var loot = new GroundLoot
        {
            Id = _nextId++,
            Drop = drop,
            X = x,
            Z = z,
            Owner = owner?.Sheet.Name ?? "",
            OwnerId = owner?.Id ?? 0,
        };
        _loot[loot.Id] = loot;
        return loot;
    }

    private void Collect(ServerPlayer player, GroundLoot loot, bool quiet = false)
    {
        // 임자를 찾아 동행 여부를 정해 주고, 실제 표기는 LootOwnership이 한다.
        ServerPlayer? owner = loot.OwnerId != 0 && _players.TryGetValue(loot.OwnerId, out var o) ? o : null;
        // The party counts as shared only when the owner is online and both players point to the
        // same party object.
        bool sameParty = owner != null && player.Party != null && ReferenceEquals(owner.Party, player.Party);
        var verdict = LootOwnership.Check(loot.Owner, loot.Age, player.Sheet.Name, sameParty);
        if (verdict == LootPickup.NotYours)
        {
            if (!quiet) player.Send(new ErrorMsg { Code = "loot_not_yours" });
            return;
        }
        // With ForOwner the items go into the owner's bag even though another player picked them
        // up.
        var receiver = verdict == LootPickup.ForOwner ? owner! : player;

        var drop = loot.Drop;
        // Party gold is shared between the picker and each other online, living member within
        // ShareRange. For example, a picker and two nearby members split the count three ways
        // using SplitGold. The whole drop is then removed.
        if (drop.IsGold && player.Party != null)
        {
            var sharers = new List<ServerPlayer> { player };
            sharers.AddRange(player.Party.Members.Where(m =>
                m != player && _players.ContainsKey(m.Id) && !m.Dead &&
                Distance(m.X, m.Z, player.X, player.Z) <= ShareRange));
            int[] shares = LootOwnership.SplitGold(drop.Count, sharers.Count);
            for (int i = 0; i < sharers.Count; i++)
            {
                sharers[i].Sheet.Inventory.AddGold(shares[i]);
                sharers[i].SheetDirty = true;
            }
            _loot.Remove(loot.Id);
            return;
        }

        int left = LootOwnership.Give(receiver.Sheet.Inventory, drop);
        // If nothing fit, the loot stays on the ground unchanged and the picker hears whose bag
        // was full.
        if (left >= drop.Count)
        {
            if (!quiet) player.Send(new ErrorMsg { Code = verdict == LootPickup.ForOwner ? "loot_owner_full" : "inventory_full" });
            return;
        }
        // A partial pickup puts a new record under the same id with the rest of the count, keeping
        // the position, age and owner. If 20 arrows are picked up and 15 fit, 5 stay on the
        // ground.
        if (left > 0)
            _loot[loot.Id] = new GroundLoot
            {
                Id = loot.Id, Drop = new LootDrop(drop.ItemId, left, drop.Bonuses, drop.Plus),
                X = loot.X, Z = loot.Z, Age = loot.Age, Owner = loot.Owner, OwnerId = loot.OwnerId,
            };
        else
            _loot.Remove(loot.Id);
        receiver.SheetDirty = true;
        if (verdict == LootPickup.ForOwner) player.Send(new ErrorMsg { Code = "loot_for_owner" });
    }

    // ---- NPC 상점 ----

    private void HandleItemShop(ServerPlayer player, ItemShopMsg message)
    {
        // Every shop message costs a Strike, including ones dropped by the throttle.
        Strike(player, 0.1f);
        switch (message)
        {
            case ItemShopOpenMsg or ItemShopClaimMsg:
                long now = Environment.TickCount64;
                // Open and claim are throttled by a busy flag and a millisecond cooldown. An
                // accepted request is stored in ItemShopRequest for later handling.
                if (player.ItemShopOpenBusy || now < player.ItemShopOpenReadyAt) return;
                player.ItemShopOpenBusy = true;
                player.ItemShopOpenReadyAt = now + ItemShopOpenCooldownMs;
                player.ItemShopRequest = message;
                return;
            case ItemShopBuyMsg buy:
                // Only one purchase may be pending. A second one is answered at once with
                // itemshop_busy and echoes the purchase and entry ids.
                if (player.ItemShopBusy)
                {
                    player.Send(new ItemShopResultMsg { PurchaseId = buy.PurchaseId ?? "", EntryId = buy.EntryId, Code = "itemshop_busy" });
                    return;
                }
                // The entry is checked against the current catalog and the player's storage grid
                // before the busy flag is set, so a refused purchase never blocks later ones.
                var buyResult = ItemShopRules.Check(ItemShopCatalog.Current, buy.EntryId,
                    buy.PurchaseId, ShopStorageOf(player).Grid, out var entry);
                if (buyResult != ItemShopResult.Ok)
                {
                    player.Send(new ItemShopResultMsg { PurchaseId = buy.PurchaseId ?? "", EntryId = buy.EntryId, Code = ItemShopRules.ErrorCode(buyResult) });
                    return;
                }
                player.ItemShopBusy = true;
                player.ItemShopRequest = buy;
                return;
        }
    }

    public bool DeliverItemShop(ServerPlayer player, ItemShopEntry entry,
        string reference = "")
    {
        // 기록으로 확인해, 서버가 쇼핑몰 전송에 실패했거나 완료를 알리지 못했을 때의
        // 중복 지급을 막는다.
        if (reference.Length > 0 && player.Sheet.ShopDeliveries.Contains(reference)) return true;
        // An empty reference skips the duplicate check. A failed storage delivery returns false
        // and leaves the sheet unmarked.
        if (!ShopStorageRules.Deliver(ShopStorageOf(player), entry.ItemId, entry.Count, reference))
            return false;
        player.SheetDirty = true;
        return true;
    }

    public void ForgetItemShopDelivery(ServerPlayer player, string reference)
    {
        // Each record is cleared on its own, and the sheet is marked only if something was
        // removed.
        if (player.Sheet.ShopDeliveries.Remove(reference)) player.SheetDirty = true;
        if (ShopStorageRules.Forget(ShopStorageOf(player), reference)) player.SheetDirty = true;
    }

    // ---- 언어책 ----

    /// <summary>언어책을 읽어 능력 등급을 올린다.</summary>
    private void UseLanguageBook(ServerPlayer player, int index)
    {
        var sheet = player.Sheet;
        var outcome = LanguageRules.Read(sheet.Languages, sheet.Kingdom, sheet.Stats,
            sheet.Inventory, index, LeadNow(), _rng);
        // The reply carries the rank after reading, so a successful read shows the new rank.
        player.Send(new LangReadMsg
        {
            Code = LanguageRules.Code(outcome.Result),
            Language = outcome.Language,
            Rank = sheet.Languages.Rank(outcome.Language),
            Left = outcome.Left,
            WaitSeconds = outcome.WaitSeconds,
        });
        player.SheetDirty = true;
    }

    // ---- 통수(리더십) ----
    // 파티장이 다른 멤버 Id로만 요청한다. 멤버 목록은 매번 파티에서 검증한다.

    /// <summary>파티장의 역할 지정 요청을 검증한다.</summary>
    private void HandleLeadRole(ServerPlayer player, LeadRoleMsg message)
    {
        var party = player.Party;
        if (party is null || party.Leader != player)
        {
            Fail(player, "party_leader_only");
            return;
        }
        // 검증한 한 명의 Id만 넘긴다. 있지도 않은 이는 규칙에 닿기 전에 거른다.
        var member = party.Members.FirstOrDefault(m => m.Id == message.MemberId);
        if (member is null)
        {
            Fail(player, LeadershipRules.Code(LeadAssignResult.NotMember));
            return;
        }
        string role = (message.Role ?? "").Trim();
        var result = LeadershipRules.Assign(party.Roles, player.Sheet.Leadership.Rank,
            player.Id.ToString(), member.Id.ToString(), role,
            !string.IsNullOrEmpty(member.Sheet.ClassBranch));
        // 잘못된 요청을 반복하는 것으로 초당 횟수 제한을 우회하지 못하게 한다.
        if (result is not (LeadAssignResult.Ok or LeadAssignResult.Removed)) Strike(player, BlockedCorrectionInterval);
        Fail(player, LeadershipRules.Code(result));
        RefreshLeadership(party);
        SendPartyState(party);
    }

    /// <summary>리더 요건과 파티 상태에서 멤버별 보너스를 계산해 적용한다.</summary>
    private void RefreshLeadership(ServerParty? party)
    {
        if (party?.Leader is null) return;
        var leader = party.Leader;
        // Roles of players who have left are pruned before the bonuses are computed.
        LeadershipRules.Prune(party.Roles, party.Members.Select(m => m.Id.ToString()));
        var members = party.Members.Select(m => new LeadershipMember(
            m.Id.ToString(),
            m == leader || !m.Dead && !leader.Dead &&
                Distance(m.X, m.Z, leader.X, leader.Z) <= Leadership.Range,
            !string.IsNullOrEmpty(m.Sheet.ClassBranch)));
        var bonuses = LeadershipRules.Compute(leader.Sheet.Leadership.Rank, leader.Id.ToString(),
            party.Roles, members);
        foreach (var member in party.Members)
            ApplyLeadership(member, bonuses.GetValueOrDefault(member.Id.ToString()));
    }

    private void ClearLeadership(ServerPlayer player) => ApplyLeadership(player, LeadershipBonus.None);

    private void ApplyLeadership(ServerPlayer player, LeadershipBonus bonus)
    {
        // Stats are updated on every call, but the message is sent only when the bonus differs
        // from the last one sent to that player.
        player.Sheet.Stats.SetLeadership(bonus);
        if (_leadSent.GetValueOrDefault(player.Id) == bonus) return;
        _leadSent[player.Id] = bonus;
        player.Send(LeadBonusMsg.From(bonus));
    }

    /// <summary>통수 개념서를 읽어 전직 후보를 덧씌운다.</summary>
    private void UseLeadershipBook(ServerPlayer player, int index)
    {
        var sheet = player.Sheet;
        var outcome = LeadershipRules.Read(sheet.Leadership, sheet.Stats, sheet.Inventory,
            index, sheet.ClassBranch, LeadNow(), _rng);
        player.Send(new LeadReadMsg
        {
            Code = LeadershipRules.Code(outcome.Result),
            Left = outcome.Left,
            WaitSeconds = outcome.WaitSeconds,
            Rank = sheet.Leadership.Rank,
        });
        // 바뀐 칭호 보너스를 파티 멤버들에게 다시 폄친다.
        if (outcome.Result == LeadReadResult.Advanced && player.Party is { } party)
        {
            RefreshLeadership(party);
            SendPartyState(party);
        }
        player.SheetDirty = true;
    }

    /// <summary>
    /// Clears the last-sent record, so the next ApplyLeadership always sends a message.
    /// </summary>
    private void ForgetLeadership(ServerPlayer player) => _leadSent.Remove(player.Id);

    /// <summary>임자는 접속 중이고 길드전 중이 아닌 사람 중 가장 큰 타격자다.</summary>
    private ServerPlayer? LootOwnerOf(ServerMonster monster, ServerPlayer killer)
        => LootOwnerOf(monster.Damage, killer);

    /// <summary>
    /// 피해 장부에서 임자를 고른다.
    /// 임자는 접속 중이고 길드전 중이 아닌 사람 중 가장 큰 타격자다.
    /// </summary>
    private ServerPlayer? LootOwnerOf(DamageLedger damage, ServerPlayer killer)
    {
        // Top is given a filter of online players who are not in a war fight. If no one passes, or
        // the chosen id is no longer online, the killer gets the loot.
        int ownerId = damage.Top(
            id => _players.TryGetValue(id, out var candidate) && !Wars.IsFighting(candidate));
        return ownerId != 0 && _players.TryGetValue(ownerId, out var owner) ? owner : killer;
    }
}
