/*
 * Runs the per-tick updates for players, monsters and ground loot. It also handles shop, forge and
 * transformation requests, and declares small state classes for duels, mining, parties, trades and
 * travel. Handlers change state and set SheetDirty rather than sending directly. SendSheetIfDue,
 * called at the end of TickPlayer, then batches those changes into one sheet message.
 * TickTransform runs inside TickPlayer, and the transform handlers share the TransformStateIn
 * timer with it.
 */
using System.Runtime.CompilerServices;

namespace Obverio.Server;

public sealed partial class GameWorld
{
    /// <summary>
    /// Returns true at once for any monster that is dead, hidden, targeting a player or targeting a
    /// pioneer. An idle, visible, living monster is awake only if some player is within 140 units.
    /// </summary>
    private bool IsAwake(ServerMonster monster)
    {
        var brain = monster.Brain;
        if (!(brain.IsAlive && !brain.Hidden && monster.TargetPlayer == 0)
            || monster.TargetPioneer != 0)
            return true;
        foreach (var player in _players.Values)
        {
            if (Distance(player.X, player.Z, brain.X, brain.Z) <= 140f)
                return true;
        }
        return false;
    }

    private void TickPlayer(ServerPlayer player, float dt)
    {
        var sheet = player.Sheet;
        var stats = sheet.Stats;
        sheet.Cooldowns.Update(dt);
        // These two countdowns keep dropping below zero. Shield, Stealth and Strikes are clamped
        // at zero instead.
        player.AttackReadyIn -= dt;
        player.Shield = Math.Max(0f, player.Shield - dt);
        player.Stealth = Math.Max(0f, player.Stealth - dt);
        player.Strikes = Math.Max(0f, player.Strikes - dt);
        // Chat tokens refill at 0.5 per second up to 3, so an empty pool is full again after 6
        // seconds.
        player.ChatTokens = Math.Min(3f, player.ChatTokens + dt * 0.5f);
        player.PartyPingReadyIn -= dt;
        TickBoosts(player, dt);
        TickTransform(player, dt);
        TickEffects(player, dt);
        TickBankWatch(player);
        TickSession(player, dt);
        TickFishing(player, dt);
        TickMiningPlayer(player);

        // A dead player still updates mount and sheet, and is sent to a city revive once
        // AutoCityDue holds. Regeneration and rank are skipped.
        if (player.Dead)
        {
            player.DeadTime += dt;
            TickMount(player, dt);
            SendSheetIfDue(player, dt);
            if (ReviveRules.AutoCityDue(player.DeadTime))   // Court vers les fontaines et revit seul
                HandleRevive(player, new ReviveMsg { Here = false });
            return;
        }

        // DeadTime is cleared on every living tick, so the next death counts from zero.
        player.DeadTime = 0f;
        player.SinceCombat += dt;
        TickMount(player, dt);
        TickRank(player, dt);

        // Régénération hors combat, pondérée par les bonus d'équipement.
        if (player.SinceCombat >= RegenDelay && (stats.Hp < stats.MaxHp || stats.Sp < stats.MaxSp))
        {
            // Each stat regenerates 2% of its maximum per second, scaled by the bonus percent. For
            // example, MaxHp 500, dt 0.05 and hp_regen 20 add 500·0.02·0.05·1.2 = 0.6. Both
            // carries grow while either stat is below its maximum.
            player.HpCarry += stats.MaxHp * 0.02f * dt * (1f + sheet.Equipment.BonusTotal("hp_regen") / 100f);
            player.SpCarry += stats.MaxSp * 0.02f * dt * (1f + sheet.Equipment.BonusTotal("sp_regen") / 100f);
            // Only whole points are applied. With 0.6 per tick, the second tick reaches 1.2, heals
            // 1 and keeps 0.2.
            if (player.HpCarry >= 1f)
            {
                var whole = (int)player.HpCarry;
                player.HpCarry -= whole;
                stats.Heal(whole);
                player.SheetDirty = true;
            }
            if (player.SpCarry >= 1f)
            {
                var whole = (int)player.SpCarry;
                player.SpCarry -= whole;
                stats.RestoreSp(whole);
                player.SheetDirty = true;
            }
        }

        SendSheetIfDue(player, dt);
    }

    /// <summary>
    /// Fiche envoyée à son propriétaire : au plus une fois par demi-seconde,
    /// immédiatement quand l'état de mort change.
    /// </summary>
    private void SendSheetIfDue(ServerPlayer player, float dt)
    {
        // The countdown keeps falling while nothing is dirty, so the first change after a quiet
        // spell goes out immediately.
        player.SheetSendIn -= dt;
        var deadChanged = player.Dead != player.SheetShowedDead;
        // A change in death state bypasses the timer. Any other change waits until the countdown
        // expires; a sheet dirtied at SheetSendIn 0.2 goes out 0.2 seconds later.
        if ((player.SheetDirty || deadChanged) && (player.SheetSendIn <= 0f || deadChanged))
        {
            player.SheetDirty = false;
            player.SheetSendIn = SheetInterval;
            // Recording the state that was shown makes a death change trigger only one immediate
            // send.
            player.SheetShowedDead = player.Dead;
            // Le journal des quêtes est recalé sur l'inventaire à chaque envoi.
            player.Sheet.Quests.SyncCollect(player.Sheet.Inventory);
            player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
        }
    }

    private void TickMonster(ServerMonster monster, float dt)
    {
        var brain = monster.Brain;
        // Appât du pionnier : s'il retient la bête, le tour s'arrête là.
        if (monster.TargetPioneer != 0 && (monster.TargetPlayer == 0 || !_players.ContainsKey(monster.TargetPlayer)))
        {
            if (TickMonsterOnBait(monster, dt))
                return;
        }
        ServerPlayer? chased = null;
        // The current target is kept only if it is present, alive, unstealthed and outside safe
        // zones. Otherwise only an aggressive, wandering monster looks for the nearest player
        // within AggroRange; any other monster gets null.
        if (monster.TargetPlayer != 0
            && _players.TryGetValue(monster.TargetPlayer, out var prey) && !prey.Dead
            && prey.Stealth <= 0f && !_map.InSafeZone(prey.X, prey.Z))
            chased = prey;
        else if (brain.Info.Aggressive && brain.State == MonsterBrain.Mode.Wander)
            chased = NearestPlayer(brain.X, brain.Z, brain.Info.AggroRange);

        // The specials run before the brain tick, so they see this tick's chased player, which may
        // be null.
        TickMonsterSpecials(monster, chased, dt);
        var target = chased == null
            ? (PlayerTarget?)null
            : new PlayerTarget(chased.X, chased.Z, chased.Dead, _map.InSafeZone(chased.X, chased.Z));
        var result = brain.Tick(dt, target, _map.CanWalk);

        // Chasing stores the player id, while Wander and Return clear it. Any other state leaves
        // the previous id untouched.
        if (chased != null && brain.State == MonsterBrain.Mode.Chase)
            monster.TargetPlayer = chased.Id;
        else if (brain.State is MonsterBrain.Mode.Wander or MonsterBrain.Mode.Return)
            monster.TargetPlayer = 0;

        // Dégâts sur la durée : si la bête en meurt, la récompense revient au
        // joueur qu'elle vise.
        if (result.StatusDamage > 0)
        {
            Broadcast(new HitMsg
            {
                Target = monster.Id, Damage = result.StatusDamage,
                Killed = result.StatusKilled, Status = true
            }, brain.X, brain.Z);
            // The reward looks up TargetPlayer after the update above. A monster that switched to
            // Wander or Return this tick therefore has id 0, and no player is rewarded.
            if (result.StatusKilled && _players.TryGetValue(monster.TargetPlayer, out var poisoner))
            {
                Reward(poisoner, monster);
                poisoner.SheetDirty = true;
            }
        }
        if (result.Respawned)
            monster.TargetPlayer = 0;
        // Damage is applied only to the player chased this tick.
        if (result.Attacked && chased != null)
            Hurt(chased, monster, result.AttackDamage);
    }

    /// <summary>
    /// Si un membre de meute poursuit un joueur, les membres qui flânent
    /// prennent la même cible.
    /// </summary>
    private void PropagatePacks()
    {
        // The first chasing member in pack order sets the target. Only wandering members are
        // alerted and retargeted, and nothing changes if the chaser's target has left _players.
        foreach (var pack in _packs.Values)
        {
            ServerMonster? chaser = null;
            foreach (var m in pack)
            {
                if (m.Brain.State == MonsterBrain.Mode.Chase && m.TargetPlayer != 0)
                { chaser = m; break; }
            }
            if (chaser == null)
                continue;
            foreach (var monster in pack)
            {
                if (ReferenceEquals(monster, chaser) || monster.Brain.State != MonsterBrain.Mode.Wander
                    || !_players.ContainsKey(chaser.TargetPlayer))
                    continue;
                monster.Brain.Alert();
                monster.TargetPlayer = chaser.TargetPlayer;
            }
        }
    }

    private ServerPlayer? NearestPlayer(float x, float z, float range)
    {
        // Le plus près gagne, pas le premier trouvé.
        ServerPlayer? best = null;
        // The search radius shrinks to each match, so a later player replaces the best only at
        // equal or shorter distance. With range 100 and players at 80 then 80, the second one
        // wins.
        var bestRange = range;
        foreach (var player in _players.Values)
        {
            if (player.Dead || player.Stealth > 0f || _map.InSafeZone(player.X, player.Z))
                continue;
            var distance = Distance(x, z, player.X, player.Z);
            if (distance > bestRange)
                continue;
            best = player;
            bestRange = distance;
        }
        return best;
    }

    /// <summary>Le butin au sol disparaît au bout de LootLifetime secondes.</summary>
    private void TickLoot(float dt)
    {
        // Expired ids are collected first and removed after the loop, so _loot is not changed
        // while its values are being enumerated. The list is created only when something expires.
        List<int>? despawned = null;
        foreach (var loot in _loot.Values)
        {
            loot.Age += dt;
            if (loot.Age >= LootLifetime)
                (despawned ??= new List<int>()).Add(loot.Id);
        }
        if (despawned != null)
            foreach (var id in despawned)
                _loot.Remove(id);
    }

    /// <summary>
    /// A dead player is refused with no message. A living player outside a safe zone gets too_far.
    /// </summary>
    private bool RequireTown(ServerPlayer player)
    {
        if (player.Dead)
            return false;
        if (!_map.InSafeZone(player.X, player.Z))
        { Fail(player, "too_far"); return false; }
        return true;
    }

    private void HandleShopBuy(ServerPlayer player, ShopBuyMsg message)
    {
        if (!RequireTown(player)
            || !RequireNpc(player, NpcDatabase.ShopKeeper(message.Shop ?? "")))
            return;
        // Strike is called before the outcome is known, so failed purchases also count.
        Strike(player, 0.2f);
        var result = ShopRules.Buy(player.Sheet.Inventory, message.ItemId, message.Shop ?? "");
        // A BuyResult not listed here ends the handler with no message and no sheet update.
        switch (result)
        {
            case BuyResult.Ok:
                MarkRankTrade(player);
                player.SheetDirty = true;
                return;
            case BuyResult.NoGold:
                Fail(player, "no_gold");
                break;
            case BuyResult.Full:
                Fail(player, "inventory_full");
                break;
        }
    }

    private void HandleShopSell(ServerPlayer player, ShopSellMsg message)
    {
        if (!RequireTown(player))
            return;
        // Selling works at a merchant or an angler. When neither is in reach, too_far is sent if
        // either kind is released, and npc_missing otherwise.
        if (!AtNpc(player, NpcKind.Merchant) && !AtNpc(player, NpcKind.Angler))
        {
            Fail(player, NpcDatabase.IsReleased(NpcKind.Merchant)
                         || NpcDatabase.IsReleased(NpcKind.Angler)
                ? "too_far" : "npc_missing");
            return;
        }
        Strike(player, 0.2f);
        // A failed sale sends nothing and leaves the sheet untouched.
        if (ShopRules.Sell(player.Sheet.Inventory, message.Index, out _, out _, out _))
        {
            MarkRankTrade(player);
            player.SheetDirty = true;
        }
    }

    private void HandleUpgrade(ServerPlayer player, UpgradeMsg message)
    {
        if (!RequireTown(player) || !RequireNpc(player, NpcKind.Blacksmith))
            return;
        Strike(player, 0.3f);
        var slot = ItemSlot.None;
        // The slot is parsed only for equipped items, and a slot name that cannot be parsed ends
        // the request silently after the Strike. Inventory upgrades pass ItemSlot.None.
        if (message.Equipped && !Enum.TryParse(message.Slot, out slot))
            return;
        var sheet = player.Sheet;
        var outcome = ForgeRules.Upgrade(sheet.Inventory, sheet.Equipment, message.Equipped,
                                         slot, message.Index,
                                         _rng, out var newId, out var plus);
        // Success and Failed both change the item, so both mark the sheet and report newId and
        // plus. The other outcomes only send a failure code.
        switch (outcome)
        {
            case UpgradeOutcome.Success:
            case UpgradeOutcome.Failed:
                player.SheetDirty = true;
                player.Send(new UpgradeResultMsg
                {
                    Result = outcome == UpgradeOutcome.Success ? "success" : "failed",
                    ItemId = newId, Plus = plus
                });
                return;
            case UpgradeOutcome.NoGold:
                Fail(player, "no_gold");
                return;
            case UpgradeOutcome.NoMaterial:
                Fail(player, "no_material");
                break;
            case UpgradeOutcome.MaxLevel:
                Fail(player, "max_level");
                break;
        }
    }

    // ---- Transformation ----

    /// <summary>Orbe de transformation : lance la forme si le joueur n'est pas monté.</summary>
    private void UseTransformOrb(ServerPlayer player, int index)
    {
        // Riding blocks the transformation before any orb is checked or used.
        if (player.RidingMount.Length > 0)
        { Fail(player, "transform_riding"); return; }
        var result = TransformRules.Start(player.Sheet.Transform, player.Sheet.Inventory,
                                          index, player.Sheet.Stats.Level);
        // The result code is sent through Fail for every result, including Ok.
        Fail(player, TransformRules.Code(result));
        if (result == TransformResult.Ok)
        {
            // Resetting the timer puts the next periodic state message a full interval after this
            // immediate one.
            player.TransformStateIn = TransformStateInterval;
            player.SheetDirty = true;
            SendTransformState(player);
        }
    }

    private void UseTransformBook(ServerPlayer player, int index)
    {
        var sheet = player.Sheet;
        // The sheet is marked dirty whatever the outcome, and the reply always carries the current
        // rank.
        var outcome = TransformRules.Read(sheet.Transform, sheet.Stats, sheet.Inventory,
                                          index, LeadNow(), _rng);
        player.Send(new TransformReadMsg
        {
            Code = TransformRules.Code(outcome.Result), Left = outcome.Left,
            WaitSeconds = outcome.WaitSeconds, Rank = sheet.Transform.Rank
        });
        player.SheetDirty = true;
    }

    private void HandleTransformEnd(ServerPlayer player)
    {
        // The Strike is counted even when no form is active.
        Strike(player, 0.05f);
        if (player.Sheet.Transform.Active)
            EndTransform(player, "transform_ended");
    }

    /// <summary>Fin de transformation : état, message et fiche remis à jour.</summary>
    private void EndTransform(ServerPlayer player, string code)
    {
        player.Sheet.Transform.End();
        player.SheetDirty = true;
        // An empty code ends the transformation without a message to the player.
        if (code.Length > 0)
            Fail(player, code);
        SendTransformState(player);
    }

    /// <summary>
    /// Mort ou fin du temps : forme retirée. Sinon l'état est renvoyé au joueur
    /// toutes les cinq secondes.
    /// </summary>
    private void TickTransform(ServerPlayer player, float dt)
    {
        // Death is checked before Tick, so a dead player gets transform_ended rather than
        // transform_expired. A true result from Tick means the time has run out.
        var book = player.Sheet.Transform;
        if (!book.Active)
            return;
        if (player.Dead)
        { EndTransform(player, "transform_ended"); return; }
        if (book.Tick(dt))
        { EndTransform(player, "transform_expired"); return; }
        player.TransformStateIn -= dt;
        if (player.TransformStateIn <= 0f)
        {
            player.TransformStateIn = TransformStateInterval;
            SendTransformState(player);
        }
    }

    private static void SendTransformState(ServerPlayer player)
    {
        var book = player.Sheet.Transform;
        // An inactive form is sent as an empty monster name and 0 seconds. EndTransform calls this
        // after End, so the client learns that the form is gone.
        player.Send(new TransformStateMsg
        { Monster = book.Active ? book.Monster : "", Seconds = book.Active ? book.Seconds : 0d });
    }

    /// <summary>Vrai tant que le joueur porte une forme.</summary>
    private bool Transformed(ServerPlayer player) => player.Sheet.Transform.Active;

    /// <summary>
    /// The salt mixes the process tick count with the hash of a fresh GUID. It is computed once per
    /// process and stays publicly writable.
    /// </summary>
    public static int RoamSalt = Environment.TickCount ^ Guid.NewGuid().GetHashCode();
    private static readonly object RoamLock = new();
    /// <summary>
    /// Worlds are held through weak references, so a listed world can still be collected.
    /// </summary>
    private static readonly List<(WeakReference<GameWorld> World, string Key, float X, float Z)> RoamSites = new();
}

#region Duel
public sealed class ServerDuel
{
    public required ServerPlayer Challenger { get; init; }
    public required ServerPlayer Target { get; init; }
    public DuelPhase Phase { get; set; }
    public float Left { get; set; }
    public int LastShown { get; set; }

    /// <summary>
    /// Any player other than the challenger, including one outside the duel, gets the challenger
    /// back.
    /// </summary>
    public ServerPlayer Other(ServerPlayer player) =>
        ReferenceEquals(player, Challenger) ? Target : Challenger;
}
#endregion

#region Minage
/// <summary>Session de minage en cours sur un filon.</summary>
internal sealed class MineSession
{
    public required int VeinId { get; init; }
    public required double StartTime { get; init; }
    public required float X { get; init; }
    public required float Z { get; init; }
}
#endregion

#region Groupe
public sealed class ServerParty
{
    public ServerPlayer? Leader { get; set; }
    public List<ServerPlayer> Members { get; } = new();
    /// <summary>Rôle de chaque membre, par nom.</summary>
    public Dictionary<string, string> Roles { get; } = new();
}

public sealed class ServerPartyInvite
{
    public required ServerPlayer From { get; init; }
    public required ServerPlayer To { get; init; }
    public float Left { get; set; }
}
#endregion

#region Échange
public sealed class ServerTrade
{
    public required ServerPlayer From { get; init; }
    public required ServerPlayer To { get; init; }
    public TradeOffer OfferFrom { get; } = new();
    public TradeOffer OfferTo { get; } = new();
    public bool Open { get; set; }
    public float Left { get; set; }

    /// <summary>
    /// Just as in Other, every player except From gets OfferTo.
    /// </summary>
    public TradeOffer OfferOf(ServerPlayer player) => ReferenceEquals(player, From) ? OfferFrom : OfferTo;

    public ServerPlayer Other(ServerPlayer player) => ReferenceEquals(player, From) ? To : From;
}
#endregion

#region Requêtes NPC
/// <summary>
/// Server defaults to false, RefundGold to 0 and Visit to null.
/// </summary>
public sealed record TravelRequest(int Level, float X, float Z, bool Server = false,
                                   long RefundGold = 0,
                                   KingdomId? Visit = null);
#endregion
