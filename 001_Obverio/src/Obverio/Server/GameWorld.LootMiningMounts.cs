/*
 * Shares out the loot of a slain monster or comet core, stacks loose items on the ground, and
 * handles the mail, mining, mount, movement, snapshot, NPC and party-invite requests that players
 * send to the world. A kill moves through LootOwnerOf, LootGroupOf, LootRules.Roll and Distribute,
 * and then either pays gold into inventories or places items with DropLootMerged. Handlers share
 * _rng, _time, _loot and per-player fields such as Strikes, MoveBudget, Mining and RidingMount.
 * Mining and riding are started by requests and then driven by the tick methods. Strike only adds
 * points and raises Kicked; nothing here lowers them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObverioData;

namespace Obverio.Server;

public sealed partial class GameWorld
{
    /// <summary>
    /// The owner is always the first entry. A party member joins only if the damage ledger shows
    /// damage from them, they are alive, they are within ShareRange of the loot point and they are
    /// not fighting in a war. The member != owner check keeps the owner from being listed twice.
    /// Without a party the group holds only the owner.
    /// </summary>
    private List<ServerPlayer> LootGroupOf(ServerPlayer owner, DamageLedger damage, float x, float z)
    {
        var group = new List<ServerPlayer> { owner };
        if (owner.Party != null)
        {
            foreach (ServerPlayer member in owner.Party.Members)
            {
                if (member != owner && damage.Of(member.Id) > 0 && !member.Dead
                    && Distance(member.X, member.Z, x, z) <= ShareRange && !Wars.IsFighting(member))
                    group.Add(member);
            }
        }
        return group;
    }

    /// <summary>전투가 지나간 시신은 함께한 무리의 것이다 — 장비·획득률은 처치자의 것을 쓴다</summary>
    private void DistributeLoot(ServerPlayer killer, ServerMonster monster)
    {
        // The owner, who may not be the killer, supplies the gear and boosts for the roll below.
        ServerPlayer owner = LootOwnerOf(monster, killer);
        var group = LootGroupOf(owner, monster.Damage, monster.Brain.X, monster.Brain.Z);
        Equipment gear = owner.Sheet.Equipment;
        BoostBook boosts = owner.Sheet.Boosts;
        var levels = group.Select(m => m.Sheet.Stats.Level).ToList();
        // The roll uses the owner's double_gold and double_drop totals and a drop factor from
        // their boosts times their rank. The multiplier is 1, and the levels of the whole group
        // are passed. The two trailing flags are the reverse of the comet call.
        List<LootDrop> drops = LootRules.Roll(monster.Brain.Info, gear.BonusTotal("double_gold"), gear.BonusTotal("double_drop"), _rng, BoostRules.DropFactor(boosts) * RankRules.DropFactor(owner.Sheet.Stats.RankPoints), 1f, monster.Brain.Info.Level, levels, false, true);
        // The ledger is cleared only after LootGroupOf has read it. Clearing it earlier would
        // shrink the group to the owner alone.
        monster.Damage.Clear();
        // The boss flag is passed as showRolls, so roll results are announced to the group only
        // for boss kills.
        Distribute(drops, group, owner, monster.Brain.X, monster.Brain.Z, SpeedTolerance, monster.Brain.Info.IsBoss);
    }

    /// <summary>혜성핵은 함께한 무리가 나눈다. 멀어진 무리원은 받지 않는다</summary>
    private void DistributeCometLoot(ServerPlayer killer, CometInstance comet)
    {
        CometInfo info = comet.Info;
        ServerPlayer owner = LootOwnerOf(comet.Damage, killer);
        var group = LootGroupOf(owner, comet.Damage, comet.X, comet.Z);
        Equipment gear = owner.Sheet.Equipment;
        BoostBook boosts = owner.Sheet.Boosts;
        // The loot multiplier depends on the owner's level against the comet's level.
        float mult = CometRules.LootFactor(owner.Sheet.Stats.Level, info.Level);
        List<LootDrop> drops = LootRules.Roll(info.Loot, gear.BonusTotal("double_gold"), gear.BonusTotal("double_drop"), _rng, BoostRules.DropFactor(boosts) * RankRules.DropFactor(owner.Sheet.Stats.RankPoints), mult, info.Level, group.Select(m => m.Sheet.Stats.Level).ToList(), true, false);
        comet.Damage.Clear();
        // Uses a fixed 1.6 scatter. showRolls keeps its default of false, so comet rolls are never
        // announced.
        Distribute(drops, group, owner, comet.X, comet.Z, spread: 1.6f);
    }

    /// <summary>
    /// Each drop goes down one of four paths: gold straight to the owner's bag, gold split across
    /// the party, gold left on the ground, or an item rolled among the eligible members and placed
    /// near the kill point.
    /// </summary>
    private void Distribute(List<LootDrop> drops, List<ServerPlayer> group, ServerPlayer owner, float cx, float cz, float spread, bool showRolls = false)
    {
        BoostBook boosts = owner.Sheet.Boosts;
        foreach (LootDrop drop in drops)
        {
            // Empty gold drops are skipped before any path can pay or place them.
            if (drop.IsGold && drop.Count <= 0)
                continue;
            // With the gold-to-bag boost, all gold goes to the owner, scaled by their rebirth
            // stats, and the party split is bypassed.
            if (drop.IsGold && BoostRules.GoldToBag(boosts))
            {
                owner.Sheet.Inventory.AddGold(RebirthRules.ScaleLoot(drop.Count, owner.Sheet.Stats));
                owner.SheetDirty = true;
                continue;
            }
            // The owner is put first in payees, so shares[0] is always the owner's. Each share is
            // scaled by its receiver's own stats, and a share that scales to 0 is not paid.
            if (drop.IsGold && owner.Party != null)
            {
                var payees = new List<ServerPlayer> { owner };
                payees.AddRange(group.Where(m => m != owner));
                int[] shares = LootOwnership.SplitGold(drop.Count, payees.Count);
                for (int i = 0; i < payees.Count; i++)
                {
                    int gold = RebirthRules.ScaleLoot(shares[i], payees[i].Sheet.Stats);
                    if (gold > 0) { payees[i].Sheet.Inventory.AddGold(gold); payees[i].SheetDirty = true; }
                }
                continue;
            }
            // The offset is Next() * 2 * spread - spread. For example, Next() = 0.25 with spread
            // 1.6 gives 0.8 - 1.6 = -0.8.
            float x = cx + (_rng.Next() * 2f * spread - spread);
            float z = cz + (_rng.Next() * 2f * spread - spread);
            // Gold reaches this point only when the owner has no party, and it is dropped on the
            // ground at the owner's rebirth scale.
            if (drop.IsGold)
            {
                LootDrop shrunk = drop with { Count = RebirthRules.ScaleLoot(drop.Count, owner.Sheet.Stats) };
                if (shrunk.Count > 0)
                    DropLootMerged(shrunk, x, z, owner);
                continue;
            }
            // 레벨에 안 맞는 물건은 주머니로 못 가니, 맞는 사람만 굴림에 낸다
            List<ServerPlayer> eligible = group.Where(m => drop.Gate == null || drop.Gate.Allows(m.Sheet.Stats.Level)).ToList();
            // If no member passes the level gate, the owner still gets the item.
            if (eligible.Count == 0)
                eligible.Add(owner);
            // With a single eligible member there is no roll and no announcement.
            ServerPlayer recipient = eligible[0];
            if (eligible.Count > 1)
            {
                var (winner, rolls) = LootRules.RollOff(eligible.Count, _rng);
                recipient = eligible[winner];
                if (showRolls)
                    AnnounceRoll(group, drop, eligible, rolls, winner);
            }
            // KeepDrop can discard the item for the winner even after the roll was announced.
            if (!RebirthRules.KeepDrop(recipient.Sheet.Stats, _rng))
                continue;
            DropLootMerged(drop, x, z, recipient);
        }
    }

    /// <summary>고유 아이템·옵션·강화치가 붙은 물건은 따로 떨군다. 같은 물건이 가까이 있으면 최대 스택까지 합친다</summary>
    private GroundLoot DropLootMerged(LootDrop drop, float x, float z, ServerPlayer? owner)
    {
        // Unique items, items with bonuses and items with a plus are always dropped as their own
        // pile and never merged.
        bool binds = drop.IsUnique || (drop.Bonuses is { Count: > 0 } || drop.Plus > 0);
        if (binds)
            return DropLoot(drop, x, z, owner);
        // Gold matches only piles whose OwnerId is 0. Items match only piles of the same owner.
        int ownerId = drop.IsGold ? 0 : (owner?.Id ?? 0);
        // The first pile in dictionary order that passes every check takes the drop.
        foreach (GroundLoot loot in _loot.Values)
        {
            LootDrop other = loot.Drop;
            // The target pile must hold the same item with no bonuses or plus, have the same owner
            // id, be no older than LootMergeMaxAge and lie within LootMergeRadius of the new spot.
            if (other.ItemId != drop.ItemId || other.Bonuses is { Count: > 0 } || other.Plus > 0 || loot.OwnerId != ownerId || loot.Age > LootMergeMaxAge || Distance(loot.X, loot.Z, x, z) > LootMergeRadius)
                continue;
            // Gold has no cap, because the check below is skipped for it. An item id missing from
            // the database caps at 1. For example, with MaxStack 20, a pile of 15 plus a drop of 6
            // gives 21, so this pile is passed over.
            int max = drop.IsGold ? 0 : (ItemDatabase.Get(drop.ItemId)?.MaxStack ?? 1);
            if (!drop.IsGold && other.Count + drop.Count > max)
                continue;
            // The merged pile keeps the old pile's id, position, age and owner, so its reservation
            // timer is not reset. The level gate also comes from the old pile.
            var merged = new GroundLoot { Id = loot.Id, Drop = new LootDrop(drop.ItemId, other.Count + drop.Count, null, 0, other.Gate), X = loot.X, Z = loot.Z, Age = loot.Age, Owner = loot.Owner, OwnerId = loot.OwnerId };
            _loot[loot.Id] = merged;
            return merged;
        }
        // If no pile fits, a fresh pile is made at the scattered spot.
        return DropLoot(drop, x, z, owner);
    }

    /// <summary>무리 모두에게 보인다. 이름·주사위가 탭으로 잇닿는다</summary>
    private static void AnnounceRoll(List<ServerPlayer> group, LootDrop drop, List<ServerPlayer> eligible, int[] rolls, int winner)
    {
        // The text is item id, winner name, then name and roll pairs. For example, A rolled 12, B
        // rolled 7 and B won gives item, B, A, 12, B, 7, joined by tabs. The whole group receives
        // it, including members who were not eligible.
        string names = string.Join("\t", eligible.Select((member, i) => $"{member.Sheet.Name}\t{rolls[i]}"));
        var line = new ChatMsg { From = LootRollSender, Channel = ChatChannel.Party, Text = $"{drop.ItemId}\t{eligible[winner].Sheet.Name}\t{names}" };
        foreach (ServerPlayer member in group)
            member.Send(line);
    }

    // ------------------------------------------------------------- 편지 ----
    public MailDirectory Mail
    {
        get
        {
            // Attaches the online-list delegate on every read if it is missing, so a directory set
            // through the setter picks it up on its next use.
            _mail.Online ??= () => Chat.Everyone;
            return _mail;
        }
        set => _mail = value;
    }

    private void OnMailJoin(ServerPlayer player)
    {
        // Registers the name and kingdom on every join, then notifies the player only when there
        // is unread mail.
        Mail.RegisterName(player.Sheet.Name, player.Sheet.Kingdom);
        int unread = Mail.Unread(player.Sheet.Name);
        if (unread > 0)
            player.Send(new MailNoticeMsg { Unread = unread });
    }

    private void HandleMail(ServerPlayer player, MailMsg message)
    {
        if (!RequireTown(player) || !RequireNpc(player, NpcKind.Storekeeper))
            return;
        // While a return exit is pending, only open and read requests pass.
        if (message is not (MailOpenMsg or MailReadMsg) && player.Exit.Kind.Length > 0)
        { Fail(player, "mail_busy"); return; }     // 귀환 예약 중에는 열기·읽기만 받는다
        // Every request that passes the town and NPC checks costs 0.1 strike points, even if it
        // changes nothing.
        Strike(player, 0.1f);
        MailOutcome outcome = MailHandler.Run(Mail, player, message);
        if (!outcome.Changed)
            return;
        // Records the changed mail id for saving. Urgent outcomes also mark the save as due and
        // resync collect-quest progress against the inventory.
        player.MailSave.Add(outcome.Id);
        if (outcome.Urgent)
        {
            player.MailSaveDue = true;
            player.Sheet.Quests.SyncCollect(player.Sheet.Inventory);
            player.SheetDirty = true;
        }
    }

    /// <summary>
    /// Created on first access. AddVeinsTo reads _mining directly, so sending snapshots never
    /// creates the field.
    /// </summary>
    public MiningField MiningVeins => _mining ??= new MiningField(Level, _rng, CanPlaceVein);

    /// <summary>생성기에 넘기는 터 판정이지, 채광 허용 판정은 아니다</summary>
    private bool CanPlaceVein(float x, float z) =>
        _map.Inside(x, z) && _map.CanWalk(x, z) && _map.CanStand(x, z) && !_map.InSafeZone(x, z);

    // ----------------------------------------------------------------- 수신 --
    private void HandleMining(ServerPlayer player, ClientMsg message)
    {
        // Message types other than these three are ignored.
        switch (message)
        {
            case MineStartMsg start:
                HandleMineStart(player, start);
                break;
            case MineCancelMsg:
                CancelMining(player, tell: true);
                break;
            case PickUpgradeMsg:
                HandlePickUpgrade(player);
                break;
        }
    }

    /// <summary>
    /// The checks run in order: dead (silent), transformed, riding, level and equipment rules, vein
    /// exists, within reach, not already mining. Strike points are charged only after all of them
    /// pass.
    /// </summary>
    private void HandleMineStart(ServerPlayer player, MineStartMsg message)
    {
        if (player.Dead)
            return;
        if (Transformed(player))
        {
            Fail(player, "mine_transformed");
            return;
        }
        if (player.RidingMount.Length > 0)
        {
            Fail(player, "mine_riding");
            return;
        }

        CharacterSheet s = player.Sheet;
        MineBegin can = MiningRules.Begin(s.Stats.Level, s.Equipment);
        if (can != MineBegin.Ok)
        {
            Fail(player, MiningRules.Code(can));
            return;
        }

        MiningVein? vein = MiningVeins.Find(message.VeinId);
        if (vein == null)
        {
            Fail(player, "mine_gone");
            return;
        }
        // Reach gets the same MoveSlack tolerance that movement uses.
        if (Distance(player.X, player.Z, vein.X, vein.Z) > Mining.Reach + MoveSlack)
        {
            Fail(player, "mine_far");
            return;
        }
        if (player.Mining != null)
        {
            Fail(player, "mine_busy");
            return;
        }

        Strike(player, 0.05f);
        // The start position is stored so the tick can cancel the session if the player walks
        // away.
        player.Mining = new MineSession { VeinId = vein.Id, StartTime = _time, X = player.X, Z = player.Z };
        player.Send(new MineStartOkMsg { VeinId = vein.Id, Seconds = Mining.AttemptSeconds });
    }

    /// <summary>
    /// Does nothing if no session is active. A message goes to the client only when tell is set.
    /// </summary>
    private void CancelMining(ServerPlayer player, bool tell = false)
    {
        if (player.Mining == null)
            return;
        player.Mining = null;
        if (tell)
            player.Send(new MineResultMsg { Result = "cancelled" });
    }

    private void TickMiningPlayer(ServerPlayer player)
    {
        MineSession? session = player.Mining;
        if (session == null)
            return;
        // Moving more than 1 unit from the start position cancels the attempt, as do death,
        // transforming or mounting.
        if (player.Dead || Transformed(player) || player.RidingMount.Length > 0
            || Distance(player.X, player.Z, session.X, session.Z) > 1f)
        {
            CancelMining(player, tell: true);
            return;
        }
        if (_time - session.StartTime < Mining.AttemptSeconds)
            return;

        // The session is cleared before resolving, so each start request yields exactly one
        // attempt.
        player.Mining = null;
        MiningVein? vein = MiningVeins.Find(session.VeinId);
        if (vein == null)
        {
            player.Send(new MineResultMsg { Result = "gone" });       // 끝나던 시점에 이미 사라짐
            return;
        }

        CharacterSheet s = player.Sheet;
        MineAttempt r = MiningRules.Resolve(s.Mining, s.Equipment, s.Inventory, Mining.Vein(vein.Kind), _rng);
        if (r.Outcome == MineOutcome.NoPickaxe)
        {
            Fail(player, "mine_no_pickaxe");
            // A missing pickaxe sends the error code and also a cancelled result to close the
            // client's attempt.
            player.Send(new MineResultMsg { Result = "cancelled" });
            return;
        }

        int left = vein.Left;
        if (r.Outcome == MineOutcome.Ore)
            left = Math.Max(0, MiningVeins.Take(vein.Id));
        // The sheet is marked dirty for ore, full and miss alike.
        player.SheetDirty = true;
        player.Send(new MineResultMsg
        {
            Result = r.Outcome == MineOutcome.Ore ? "ore" : r.Outcome == MineOutcome.Full ? "full" : "miss",
            Ore = r.Ore,
            Amount = r.Amount,
            Point = r.Point,
            Left = left,
        });
    }

    private void UseProfessionBook(ServerPlayer player, int index)
    {
        CharacterSheet s = player.Sheet;
        // An index outside the inventory is treated as an empty slot.
        ItemStack? stack = index is >= 0 and < Inventory.Size ? s.Inventory[index] : null;
        (string Id, int Item)? found = Professions.OfItem(stack?.ItemId);
        if (found == null)
            return;
        ProfessionBook? book = s.Profession(found.Value.Id);
        if (book == null)
            return;
        // Reads with the current LeadNow() value. The result and the book's rank are sent, and the
        // sheet is marked dirty, whatever the outcome.
        ProfessionReadOutcome r = ProfessionRules.Read(book, s.Stats, s.Inventory, index, LeadNow(), _rng);
        player.Send(new MineReadMsg
        {
            Code = ProfessionRules.Code(found.Value.Id, r.Result),
            WaitSeconds = r.WaitSeconds,
            Rank = book.Rank,
            Profession = found.Value.Id,
            Done = book.Done,
        });
        player.SheetDirty = true;
    }

    private void HandlePickUpgrade(ServerPlayer player)
    {
        if (!RequireTown(player) || !RequireNpc(player, NpcKind.Blacksmith))
            return;
        // Costs 0.3 strike points once the town and blacksmith checks pass.
        Strike(player, 0.3f);
        PickUpgradeResult outcome = PickaxeMastery.Upgrade(player.Sheet.Equipment, _rng, out int level);
        // Both success and failure change the sheet and report the new level. Every other outcome
        // becomes an error code.
        if (outcome is PickUpgradeResult.Success or PickUpgradeResult.Failed)
        {
            player.SheetDirty = true;
            player.Send(new PickUpgradeResultMsg { Result = outcome == PickUpgradeResult.Success ? "success" : "failed", Level = level });
        }
        else
            Fail(player, PickaxeMastery.Code(outcome));
    }

    private void TickMining(float dt)
    {
        // The anchor list is reused every tick and holds only living players' positions.
        _veinAnchors.Clear();
        foreach (ServerPlayer player in _players.Values)
        {
            if (!player.Dead)
                _veinAnchors.Add((player.X, player.Z));
        }
        MiningVeins.Tick(dt, _veinAnchors);
    }

    /// <summary>스냅에는 보이는 거리 안의 맥만 싣는다</summary>
    private void AddVeinsTo(SnapMsg snapshot, ServerPlayer player)
    {
        if (_mining == null)
            return;
        foreach (MiningVein vein in _mining.Veins)
        {
            // Uses the same view radius as players and monsters.
            if (Distance(player.X, player.Z, vein.X, vein.Z) > Net.ViewRadius)
                continue;
            snapshot.Veins.Add(new VeinState { Id = vein.Id, Kind = vein.Kind, X = vein.X, Z = vein.Z });
        }
    }

    private void HandleMountUnlock(ServerPlayer player, int index)
    {
        // Any result other than the two handled cases is dropped silently.
        MountResult result = MountRules.Unlock(player.Sheet.Mounts, player.Sheet.Inventory, index);
        switch (result)
        {
            case MountResult.Ok:
                player.SheetDirty = true;
                // The success notice also travels as an error code.
                Fail(player, "mount_unlocked");
                SendMountState(player);
                break;
            case MountResult.AlreadyUnlocked:
                Fail(player, "mount_already");
                break;
        }
    }

    private void HandleMountSelect(ServerPlayer player, MountSelectMsg message)
    {
        Strike(player, 0.05f);
        // The state is sent only when Select reports a change.
        if (player.Sheet.Mounts.Select(message.Id))
        {
            player.SheetDirty = true;
            SendMountState(player);
        }
    }

    private void HandleMountRide(ServerPlayer player, MountRideMsg message)
    {
        Strike(player, 0.05f);
        // An empty id means dismount.
        if (message.Id.Length == 0)
        {
            StopRiding(player);
            return;
        }
        // Dead, already-riding or fishing players are ignored with no error.
        if (player.Dead || player.RidingMount.Length > 0 || player.Fishing != null)
            return;
        if (Transformed(player))
        {
            Fail(player, "transform_no_mount");
            return;
        }
        switch (MountRules.CanRide(player.Sheet.Mounts, message.Id))
        {
            case MountResult.Tired:
                Fail(player, "mount_no_time");                       // 시간이 없으면 못 탄다(잠금 전까지)
                return;
            case MountResult.Ok:
                break;
            default:
                return;
        }
        player.RidingMount = message.Id;
        // Resets the periodic state timer so updates restart from this moment.
        player.MountStateIn = MountStateInterval;
        SendMountState(player);
    }

    private void HandleMountCage(ServerPlayer player, MountCageMsg message)
    {
        Strike(player, 0.1f);
        // A mount cannot be caged while it is being ridden.
        if (player.RidingMount == message.Id)
        {
            Fail(player, "mount_riding");                            // 타던 말은 넣지 않는다
            return;
        }
        switch (MountRules.Cage(player.Sheet.Mounts, player.Sheet.Inventory, message.Id))
        {
            case MountResult.Ok:
                player.SheetDirty = true;
                Fail(player, "mount_caged");
                SendMountState(player);
                break;
            case MountResult.NotFull:
                Fail(player, "mount_not_full");
                break;
            case MountResult.NoRoom:
                Fail(player, "inventory_full");
                break;
        }
    }

    /// <summary>말을 타는 동안은 못 하는 일들. true면 받아주지 않은 것이다</summary>
    private static bool RidingBlocks(ServerPlayer player, string code)
    {
        // Returns true after sending the code when the player is mounted. Callers should then drop
        // the request.
        if (player.RidingMount.Length == 0)
            return false;
        Fail(player, code);
        return true;
    }

    private void StopRiding(ServerPlayer player)
    {
        // Does nothing when not riding, so repeated calls send no duplicate state.
        if (player.RidingMount.Length == 0)
            return;
        player.RidingMount = "";
        SendMountState(player);
    }

    private void TickMount(ServerPlayer player, float dt)
    {
        // The call cooldown counts down even when the player is not riding, and never goes below
        // 0.
        player.MountCallWait = Math.Max(0f, player.MountCallWait - dt);
        if (player.RidingMount.Length == 0)
            return;
        if (player.Dead)
        {
            StopRiding(player);
            return;
        }
        // Riding ends when Drain reports that the time has run out or the mount is no longer
        // unlocked.
        if (player.Sheet.Mounts.Drain(player.RidingMount, dt) || !player.Sheet.Mounts.IsUnlocked(player.RidingMount))
        {
            Fail(player, "mount_time_over");
            player.SheetDirty = true;
            StopRiding(player);
            return;
        }
        // While riding, mount state is resent every MountStateInterval seconds.
        player.MountStateIn -= dt;
        if (player.MountStateIn <= 0f)
        {
            player.MountStateIn = MountStateInterval;
            SendMountState(player);
        }
    }

    private static void SendMountState(ServerPlayer player)
    {
        MountBook mounts = player.Sheet.Mounts;
        player.Send(new MountStateMsg
        {
            Mounts = mounts.Export(),
            Selected = mounts.Selected,
            Riding = player.RidingMount,
        });
    }

    private void HandleMountCall(ServerPlayer player)
    {
        Strike(player, 0.05f);
        if (player.Dead || player.Fishing != null)
            return;
        if (player.RidingMount.Length > 0)
        {
            Fail(player, "mount_riding");
            return;
        }
        if (Transformed(player))
        {
            Fail(player, "transform_no_mount");
            return;
        }
        if (player.MountCallWait > 0f)
        {
            Fail(player, "mount_call_wait");
            return;
        }
        MountBook mounts = player.Sheet.Mounts;
        // The selected mount counts as ridable only if CanRide returns Ok.
        bool ridable = mounts.Selected.Length > 0 && MountRules.CanRide(mounts, mounts.Selected) == MountResult.Ok;
        switch (MountCallRules.Call(player.Sheet.Inventory, player.Sheet.Riding.Rank, Professions.MaxRank, ridable, _rng))
        {
            case MountCallResult.NoMount:
                Fail(player, "mount_call_no_mount");
                return;
            case MountCallResult.NoGold:
                Fail(player, "mount_call_no_gold");
                return;
            case MountCallResult.Missed:
                // Both a missed call and a successful one start a 3 second wait. No-mount and
                // no-gold do not.
                player.MountCallWait = 3f;
                player.SheetDirty = true;
                Fail(player, "mount_call_fail");
                return;
            case MountCallResult.Ok:
                break;
            default:
                return;
        }
        player.MountCallWait = 3f;
        player.SheetDirty = true;
        Fail(player, "mount_call_ok");
        SendMountState(player);
    }

    private void Strike(ServerPlayer player, float points)
    {
        // Points add up and are never reduced here. Once the total passes MaxStrikes, the player
        // is flagged to be kicked.
        player.Strikes += points;
        if (player.Strikes > MaxStrikes)
            player.Kicked = true;
    }

    private void HandleMove(ServerPlayer player, MoveMsg move)
    {
        // Death or a non-finite target snaps the client back to the server position.
        if (player.Dead || !float.IsFinite(move.X) || !float.IsFinite(move.Z))
        {
            player.Send(new CorrectMsg { X = player.X, Z = player.Z });
            return;
        }
        if (player.Effects.IsStunned)
        {
            // Stunned time does not count toward the movement budget, because LastMoveTime is
            // advanced without adding any.
            player.LastMoveTime = _time;
            if (_time - player.LastBlockedCorrection >= BlockedCorrectionInterval)
            {
                player.LastBlockedCorrection = _time;
                player.Send(new CorrectMsg { X = player.X, Z = player.Z });
            }
            return;
        }

        // The move_speed bonus factor is floored at 0.1. Riding multiplies speed by 1.6, and the
        // war, boost, buff and PvP factors are multiplied in on top.
        float speed = PlayerSpeed * Math.Max(0.1f, 1f + player.Sheet.Equipment.BonusTotal("move_speed") / 100f)
            * (player.RidingMount.Length > 0 ? 1.6f : 1f)
            * GuildWarBuffs.MoveFactor(player.GuildBuffs) * Wars.MoveFactor(player)
            * BoostRules.SpeedFactor(player.Sheet.Boosts) * BuffRules.SpeedFactor(player.Effects)
            * PvpStatusRules.SpeedFactor(player.Effects);
        float allowed = speed * SpeedTolerance;
        // Elapsed time is clamped to 0 to 1 second, so a long pause banks at most one second of
        // allowance.
        float elapsed = (float)Math.Clamp(_time - player.LastMoveTime, 0d, 1d);
        player.LastMoveTime = _time;
        // The budget is also capped at MoveSlack plus a quarter second of allowance. For example,
        // with allowed 10/s and 0.5 s elapsed, it gains 5 but cannot exceed MoveSlack + 2.5.
        player.MoveBudget = Math.Min(player.MoveBudget + allowed * elapsed, MoveSlack + allowed * 0.25f);

        float dx = move.X - player.X;
        float dz = move.Z - player.Z;
        float step = MathF.Sqrt(dx * dx + dz * dz);
        // Speed is checked first, then map bounds, then standing and passage from the current
        // position.
        MoveRejectReason? reject =
            step > player.MoveBudget ? MoveRejectReason.Speed
            : !_map.Inside(move.X, move.Z) ? MoveRejectReason.Outside
            : !_map.CanStand(move.X, move.Z) || !_map.CanPass(player.X, player.Z, move.X, move.Z) ? MoveRejectReason.Blocked
            : null;

        if (reject is MoveRejectReason reason)
        {
            if (reason == MoveRejectReason.Speed)
            {
                // A speed rejection always corrects the client. Blocked or outside rejections
                // correct it at most once per BlockedCorrectionInterval.
                Strike(player, SpeedStrike);
                player.Send(new CorrectMsg { X = player.X, Z = player.Z });
            }
            else
            {
                Strike(player, BlockedStrike);
                if (_time - player.LastBlockedCorrection >= BlockedCorrectionInterval)
                {
                    player.LastBlockedCorrection = _time;
                    player.Send(new CorrectMsg { X = player.X, Z = player.Z });
                }
            }
            // The rejection event is raised at most once per RejectLogInterval for each player.
            if (_time - player.LastRejectLog >= RejectLogInterval)
            {
                player.LastRejectLog = _time;
                MoveRejected?.Invoke(player, reason, move.X, move.Z);
            }
            return;
        }

        // An accepted move spends its length from the budget.
        player.MoveBudget -= step;
        player.X = move.X;
        player.Z = move.Z;
        LeaveMoveCheck(player);
        // A non-finite yaw keeps the previous facing.
        player.Yaw = float.IsFinite(move.Yaw) ? move.Yaw : player.Yaw;
    }

    private float ReachFor(ServerPlayer player, ServerMonster monster) =>
        (CombatRules.IsRanged(player.Sheet.Class, CombatRules.WeaponKindOf(player.Sheet.Equipment)) ? RangedReach : 4f) + monster.HitRadius;

    private static float Distance(float ax, float az, float bx, float bz)
    {
        float dx = ax - bx;
        float dz = az - bz;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    private ServerMonster? FindMonster(int id)
    {
        foreach (ServerMonster monster in _monsters)
        {
            if (monster.Id == id)
                return monster;
        }
        return null;
    }

    private void Broadcast(ServerMsg message, float x, float z)
    {
        foreach (ServerPlayer player in _players.Values)
        {
            if (Distance(player.X, player.Z, x, z) <= Net.ViewRadius)
                player.Send(message);
        }
    }

    private string? GuildNameFor(ServerPlayer other)
    {
        // An empty guild name is cached as null. TryGetValue still finds that entry, so each
        // player is looked up once per snapshot round.
        if (!_guildNames.TryGetValue(other.Id, out string? name))
        {
            string raw = Guilds.NameOf(other);
            name = raw.Length > 0 ? raw : null;
            _guildNames[other.Id] = name;
        }
        return name;
    }

    private void SendSnapshots()
    {
        // The guild-name cache lasts only for one round of snapshots.
        _guildNames.Clear();
        // 전쟁이 없으면 관계를 따지지 않는다
        bool someoneFights = Wars.ParticipantCount > 0;
        foreach (ServerPlayer player in _players.Values)
        {
            var snapshot = new SnapMsg { Tick = _tick };
            foreach (ServerPlayer other in _players.Values)
            {
                // Stealthed players are hidden from others but always included in their own
                // snapshot.
                if (other != player && other.Stealth > 0f)
                    continue;
                if (Distance(player.X, player.Z, other.X, other.Z) > Net.ViewRadius)
                    continue;
                var state = new PlayerState
                {
                    Id = other.Id, Name = other.Sheet.Name, Class = other.Sheet.Class, Level = other.Sheet.Stats.Level,
                    X = other.X, Z = other.Z, Yaw = other.Yaw, Hp = other.Sheet.Stats.Hp, MaxHp = other.Sheet.Stats.MaxHp,
                    Dead = other.Dead,
                };
                PlayerLook.Fill(state, other);
                state.Duel = InActiveDuel(other);
                // With no war participants, the relation is always 0.
                state.War = someoneFights ? Wars.RelationFor(player, other) : 0;
                state.Guild = GuildNameFor(other);
                state.Prestige = PrestigeShownFor(other);
                state.Rank = RankShownFor(other);
                snapshot.Players.Add(state);
            }
            _nearby.Clear();
            foreach (ServerMonster monster in _monsters)
            {
                MonsterBrain b = monster.Brain;
                float d = Distance(player.X, player.Z, b.X, b.Z);
                // Hidden monsters and monsters outside the view radius are left out.
                if (!b.Hidden && d <= Net.ViewRadius)
                    _nearby.Add((d, monster));
            }
            // 가까운 것만 보낸다
            if (_nearby.Count > Net.MaxVisibleMonsters)
            {
                // Only when there are too many, they are sorted by distance and the nearest
                // MaxVisibleMonsters are kept.
                _nearby.Sort((a, b) => a.D.CompareTo(b.D));
                _nearby.RemoveRange(Net.MaxVisibleMonsters, _nearby.Count - Net.MaxVisibleMonsters);
            }
            foreach ((float _, ServerMonster monster) in _nearby)
            {
                MonsterBrain b = monster.Brain;
                snapshot.Monsters.Add(new MonsterState
                {
                    Id = monster.Id, Type = b.Info.Id, X = b.X, Z = b.Z, Hp = b.Hp, Mode = (int)b.State,
                    Moving = b.Moving, Running = b.Moving && b.Running,
                });
            }
            foreach (GroundLoot loot in _loot.Values)
            {
                if (Distance(player.X, player.Z, loot.X, loot.Z) <= Net.ViewRadius)
                    snapshot.Loot.Add(new LootState
                    {
                        Id = loot.Id, Item = loot.Drop.ItemId, Count = loot.Drop.Count, X = loot.X, Z = loot.Z,
                        Bonuses = loot.Drop.Bonuses is { Count: > 0 } ? BonusSave.ToText(loot.Drop.Bonuses) : null,
                        Plus = loot.Drop.Plus,
                        Owner = LootOwnership.IsReserved(loot.Owner, loot.Age) ? loot.Owner : null,
                        OwnerLeft = LootOwnership.SecondsLeft(loot.Owner, loot.Age),
                    });
            }
            AddVeinsTo(snapshot, player);
            AddCometsTo(snapshot, player);
            AddPioneersTo(snapshot, player);
            player.Send(snapshot);
        }
    }

    /// <summary>
    /// Fails with npc_missing if the NPC kind is not released, then too_far if the player is not
    /// near its spot.
    /// </summary>
    private bool RequireNpc(ServerPlayer player, NpcKind kind)
    {
        if (!NpcDatabase.IsReleased(kind))
        {
            Fail(player, "npc_missing");
            return false;
        }
        if (!NearNpc(player, kind))
        {
            Fail(player, "too_far");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs the same checks as RequireNpc without sending errors.
    /// </summary>
    private bool AtNpc(ServerPlayer player, NpcKind kind) => NpcDatabase.IsReleased(kind) && NearNpc(player, kind);

    private bool NearNpc(ServerPlayer player, NpcKind kind) => NpcSpots.Near(Kingdom, Level, kind, player.X, player.Z);

    public ServerPartyInvite? InviteFor(ServerPlayer player) => _invites.GetValueOrDefault(player.Id);

    private ServerPlayer? FindPlayer(string name)
    {
        name = (name ?? "").Trim();
        // Trims the name and matches it case-insensitively. A blank name finds nobody, and
        // otherwise the first match wins.
        return name.Length == 0 ? null : _players.Values.FirstOrDefault(other => string.Equals(other.Sheet.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Also carries success notices such as mount_unlocked.
    /// </summary>
    private static void Fail(ServerPlayer player, string code) => player.Send(new ErrorMsg { Code = code });

    private void HandlePartyInvite(ServerPlayer player, PartyInviteMsg message)
    {
        ServerPlayer? target = FindPlayer(message.Name);
        if (target == null)
        { Fail(player, "party_not_found"); return; }
        // Inviting yourself is ignored silently.
        if (target == player)
            return;
        if (player.Party != null && player.Party.Leader != player)
        { Fail(player, "party_leader_only"); return; }
        // Size counts current members, or 1 with no party, plus this player's pending invites. For
        // example, 5 members and 3 pending gives 8, which is full.
        int size = (player.Party?.Members.Count ?? 1) + _invites.Values.Count(invite => invite.From == player);
        if (size >= 8)
        { Fail(player, "party_full"); return; }
        if (target.Party != null || _invites.ContainsKey(target.Id))
        { Fail(player, "party_busy"); return; }
        Strike(player, 0.5f);
        // If the target has blocked the inviter, the invite is dropped after the strike cost, and
        // the inviter is told nothing.
        if (target.Blocked.Contains(player.Sheet.Name.ToLowerInvariant()))
            return;
        // The invite is keyed by target, so each target holds at most one pending invite, with 30
        // seconds left.
        _invites[target.Id] = new ServerPartyInvite { From = player, To = target, Left = 30f };
        target.Send(new PartyInviteRecvMsg { From = player.Sheet.Name, FromId = player.Id, Seconds = 30f });
    }
}
