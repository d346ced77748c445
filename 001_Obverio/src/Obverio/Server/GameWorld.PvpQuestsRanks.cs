/*
 * Runs the server side of player trades, portal use, premium and tool items, item links in chat,
 * boost and regen ticks, prestige marks, player-versus-player hits, quests, rank points, rebirth
 * and stat points, all as part of the game world. Trade messages change a trade's offers through
 * ChangedOffer, which clears both ready flags and resends the state; when both sides are ready,
 * CompleteTrade commits the offers, and EndTrade is the one exit that removes a trade from _trades
 * and tells both players. Player hits pass from HandlePvpAttack, SkillOnPlayer or SkillInShape
 * through CheckPvp, then ResolvePvpHit and ApplyPvpDamage, and a kill goes on to OnPvpKill, which
 * applies the war score and rank penalties. Most handlers set SheetDirty after they change a
 * character sheet, and some also push a full SheetMsg.
 */
using System.Numerics;
using System.Text.Json;

namespace Obverio.Server;

public sealed partial class GameWorld
{
    // ==================================================================
    // Обмен
    // ==================================================================

    private void HandleTradeItem(ServerPlayer player, TradeItemMsg message)
    {
        // A trade that is missing or still only an invite (not Open) ignores item messages. Strike
        // is charged before the add/remove split, so removals count as well as additions.
        var trade = player.Trade;
        if (trade == null || !trade.Open) return;
        Strike(player, 0.05f);
        var offer = trade.OfferOf(player);

        if (!message.Add)
        {
            // Снять обратно в инвентарь. Слот пригодился бы, но игра шлёт индекс
            // инвентаря — снимаем именно его стек.
            int owner = player.Sheet.Inventory.OwnerOf(message.Index);
            // The client sends an inventory index, so an entry is removed when its index equals
            // that index or the stack owner that OwnerOf resolves it to. ChangedOffer runs only
            // when something was removed, so a no-op removal does not clear the ready flags.
            int removed = offer.Items.RemoveAll(item =>
                item.Index == message.Index || item.Index == owner);
            if (removed > 0) ChangedOffer(trade);
            return;
        }
        string? reason = TradeRules.CheckItem(player.Sheet.Inventory, message.Index, out int index);
        // The notice code is the reason with its first "trade_".Length characters cut off, so a
        // reason "trade_x" is shown as "x".
        if (reason != null) { Notice(player, reason["trade_".Length..]); return; }
        // The comparison uses the index that CheckItem returned, not the raw message index. An
        // item already in the offer is ignored without resending state.
        if (offer.Items.Any(item => item.Index == index)) return;
        if (offer.Items.Count >= TradeRules.MaxItems)
        {
            // The cap is checked before adding, so an offer holds at most TradeRules.MaxItems
            // entries.
            Notice(player, "too_many"); return;
        }
        var stack = player.Sheet.Inventory[index];
        // The offer keeps a Copy of the stack with its current count. TradeRules.Matches later
        // compares that record against the live inventory.
        offer.Items.Add((index, stack.Copy(stack.Count)));
        ChangedOffer(trade);
    }

    private void HandleTradeGold(ServerPlayer player, TradeGoldMsg message)
    {
        var trade = player.Trade;
        if (trade == null || !trade.Open) return;
        Strike(player, 0.05f);
        // Accepted gold lies in 0..min(current gold, MaxGold). On rejection the state is resent so
        // the client shows the server's value again.
        if (message.Gold < 0 || message.Gold > player.Sheet.Inventory.Gold
            || message.Gold > TradeRules.MaxGold)
        {
            Notice(player, "gold"); SendTradeState(trade); return;
        }
        var offer = trade.OfferOf(player);
        // Resending the same amount does nothing, so it does not clear either side's ready flag.
        if (offer.Gold == message.Gold) return;
        offer.Gold = message.Gold; ChangedOffer(trade);
    }

    private void HandleTradeReady(ServerPlayer player, TradeReadyMsg message)
    {
        var trade = player.Trade;
        if (trade == null || !trade.Open) return;
        var offer = trade.OfferOf(player);
        // Withdrawing readiness clears only this side's flag and leaves the partner's as it is.
        if (!message.Ready) { offer.Ready = false; SendTradeState(trade); return; }
        // The check runs when a player tries to confirm. If the offered items no longer match the
        // inventory, the whole trade ends instead of being re-readied.
        if (!TradeRules.Matches(player.Sheet.Inventory, offer))
        {
            // Не предлагаем подписать то, что уже не лежит в инвентаре.
            EndTrade(trade, "changed", null); return;
        }
        offer.Ready = true;
        // CompleteTrade either ends the trade or sends state itself, so the return skips a second
        // SendTradeState.
        if (trade.OfferFrom.Ready && trade.OfferTo.Ready)
        {
            CompleteTrade(trade); return;
        }
        SendTradeState(trade);
    }

    private void ChangedOffer(ServerTrade trade)
    {
        // Any change to either offer clears both sides' ready flags, so neither player can
        // complete on terms set after they agreed.
        trade.OfferFrom.ResetReady();
        trade.OfferTo.ResetReady();
        SendTradeState(trade);
    }

    private void CompleteTrade(ServerTrade trade)
    {
        var a = trade.From;
        var b = trade.To;
        // Commit applies both offers together. Its result decides whether the trade ends, stays
        // open for a retry, or is cancelled.
        var result = TradeRules.Commit(a.Sheet.Inventory, trade.OfferFrom,
                                     b.Sheet.Inventory, trade.OfferTo);
        switch (result)
        {
            case TradeCommitResult.Ok:
            {
                // On success each side's quest collect progress is re-synced with its new
                // inventory, the sheet is marked dirty and SheetSendIn is set to 0.
                foreach (var side in new[] { a, b })
                {
                    // Собранное по квесту могло покинуть или прийти в инвентарь — синхронизируем целиком.
                    side.Sheet.Quests.SyncCollect(side.Sheet.Inventory);
                    side.SheetDirty = true;
                    side.SheetSendIn = 0f;
                }
                // Each player records the other in TradeSaveWith before the trade is removed.
                a.TradeSaveWith = b; b.TradeSaveWith = a;
                EndTrade(trade, "done", null);
                break;
            }
            case TradeCommitResult.FullA:
            case TradeCommitResult.FullB:
            {
                // A full inventory keeps the trade open with both flags cleared. The full player
                // gets "full_self", and the partner gets "full_other" with that player's name.
                var full = result == TradeCommitResult.FullA ? a : b;
                // Оба возвращаются в NotReady.
                trade.OfferFrom.ResetReady(); trade.OfferTo.ResetReady();
                Notice(full, "full_self"); Notice(trade.Other(full), "full_other", full.Sheet.Name);
                SendTradeState(trade);
                break;
            }
            case TradeCommitResult.GoldCap:
            {
                // A gold cap failure ends the trade, with no retry as in the full-inventory case.
                EndTrade(trade, "gold_cap", null);
                break;
            }
            default:
            {
                // Any other commit result is treated like a changed offer and ends the trade.
                EndTrade(trade, "changed", null);
                break;
            }
        }
    }

    private void EndTrade(ServerTrade trade, string code, ServerPlayer? by)
    {
        // Remove returns false for a trade that has already ended, so a second call, for example
        // from TickTrades and a handler in the same frame, does nothing.
        if (!_trades.Remove(trade)) return;
        trade.From.Trade = null; trade.To.Trade = null;
        foreach (var player in new[] { trade.From, trade.To })
        {
            // A trade that never opened is still an invite, so only the invited To player gets
            // TradeInviteEndMsg. Once open, both get a closed TradeStateMsg.
            if (!trade.Open)
            {
                if (player == trade.To) player.Send(new TradeInviteEndMsg());
            }
            else player.Send(new TradeStateMsg { Open = false });
            // The player passed as by, the one who caused the end, gets no notice unless the code
            // is "done". Everyone else gets the code with the partner's name.
            if (player != by || code == "done")
                Notice(player, code, trade.Other(player).Sheet.Name);
        }
    }

    private void SendTradeState(ServerTrade trade)
    {
        // Each side gets its own offer as Mine and the partner's as Theirs, so the two messages
        // mirror each other.
        foreach (var side in new[] { trade.From, trade.To })
        {
            var partner = trade.Other(side);
            side.Send(new TradeStateMsg
            {
                Open = true,
                Partner = partner.Sheet.Name,
                Mine = ViewOf(trade.OfferOf(side)),
                Theirs = ViewOf(trade.OfferOf(partner)),
            });
        }
    }

    /// <summary>
    /// Items are turned into save records with StackSave.From, which keeps each item's inventory
    /// index.
    /// </summary>
    private static TradeSideView ViewOf(TradeOffer offer) => new()
    {
        Gold = offer.Gold,
        Ready = offer.Ready,
        Items = offer.Items.Select(item => StackSave.From(item.Index, item.Stack)).ToList(),
    };

    private void TickTrades(float dt)
    {
        // The loop runs over a snapshot because EndTrade removes entries from _trades during
        // iteration.
        foreach (var trade in _trades.ToArray())
        {
            if (!trade.Open)
            {
                // An unopened invite counts down Left by dt. With Left 0.03 and dt 0.05 it becomes
                // -0.02 and ends as "expired"; otherwise it ends as "dead" only if the inviter
                // died.
                trade.Left -= dt;
                if (trade.Left <= 0f || trade.From.Dead)
                    EndTrade(trade, trade.Left <= 0f ? "expired" : "dead", null);
            }
            else if (trade.From.Dead || trade.To.Dead) EndTrade(trade, "dead", null);
            else if (Distance(trade.From.X, trade.From.Z, trade.To.X, trade.To.Z)
                     > TradeRules.KeepRange)
                EndTrade(trade, "far", null);
            else if (!TradeRules.Matches(trade.From.Sheet.Inventory, trade.OfferFrom)
                     || !TradeRules.Matches(trade.To.Sheet.Inventory, trade.OfferTo))
                EndTrade(trade, "changed", null);
        }
    }

    private void CancelTradeOf(ServerPlayer player, string code)
    {
        // The cancelling player is passed as by, so only the partner is told the code.
        var trade = player.Trade; if (trade != null) EndTrade(trade, code, player);
    }

    /// <summary>
    /// The world's kingdom. It selects the portal list and, on maps that are not shared, the PvP
    /// room kingdom.
    /// </summary>
    public KingdomId Kingdom { get; set; }

    private void HandlePortal(ServerPlayer player, PortalMsg message)
    {
        // Portal requests are ignored while dead or while a travel request is already pending.
        if (player.Dead || player.Travel != null)
            return;
        // The portal list depends on the player's kingdom, the world's kingdom and the level, and
        // the message index points into that list.
        var portals = PortalData.For(PortalData.ListKingdom(player.Sheet.Kingdom, Kingdom,
                                                            Level), Level);
        // An index outside the list gets Strike(1) and no reply.
        if (message.Index < 0 || message.Index >= portals.Count) { Strike(player, 1f); return; }
        var portal = portals[message.Index];
        // A portal with no target level, a staff-only portal for a non-staff player, a server-only
        // portal or a target level that MapLevels disallows all report "portal_closed".
        if (portal.TargetLevel <= 0 || (portal.StaffOnly && !player.IsStaff) || portal.ServerOnly
            || !MapLevels.PortalTargetAllowed(portal.TargetLevel)) { Fail(player, "portal_closed"); return; }
        // Дальность до портала проверяется сервером.
        if (Distance(player.X, player.Z, portal.X, portal.Z) > 9f)
        { Fail(player, "too_far"); return; }
        // The kingdom to visit is worked out from both kingdoms, the current level and the
        // portal's target.
        var visitKingdom = PortalData.VisitAfter(player.Sheet.Kingdom, Kingdom, Level,
                                                 portal.TargetLevel, portal.TargetKingdom);
        // The handler only queues a TravelRequest with the portal's arrival point and does not
        // move the player itself.
        player.Travel = new TravelRequest(portal.TargetLevel, portal.ArrivalX, portal.ArrivalZ, false,
                                          0, visitKingdom);
        // War participants are told they left the war, with reason "portal".
        if (Wars.IsParticipant(player))
            player.Send(new WarLeftMsg { Reason = "portal" });
    }

    // ==================================================================
    // Бустеры
    // ==================================================================

    private bool UsePremium(ServerPlayer player, int index, ItemInfo info)
    {
        // Returns false only for item uses this method does not handle. Every handled use returns
        // true, even when the action fails, and any result code is sent to the player.
        CharacterSheet sheet = player.Sheet;
        string code = "";
        switch (info.Use)
        {
            case ItemUse.ToggleBoost: code = BoostRules.Code(BoostRules.Toggle(sheet.Boosts, sheet.Inventory, index));
                break;
            case ItemUse.Boost or ItemUse.LanguageRing:
                code = BoostRules.Code(BoostRules.Use(sheet.Boosts, sheet.Inventory, index)); break;
            case ItemUse.ExpJar: code = ExpJarRules.Code(ExpJarRules.Use(sheet.Inventory, sheet.Stats, index, out _)); break;
            case ItemUse.WrenchChest:
                // The request reference combines the account id with a new GUID in "N" format (32
                // hex digits, no hyphens), so each open gets its own reference.
                string requestRef = WrenchChestRules.RefFor(player.AccountId, Guid.NewGuid().ToString("N"));
                ChestResult chest = WrenchChestRules.Open(sheet.Inventory, index, sheet.PendingWrenches,
                    requestRef, out WrenchCredit _);
                code = WrenchChestRules.Code(chest);
                // The credit itself is not granted here. A successful open only sets
                // WrenchCreditDue on the player.
                if (chest == ChestResult.Ok) player.WrenchCreditDue = true;
                break;
            // Enchant and inspect items are not used this way. They only reply with a hint code.
            case ItemUse.RerollBonuses or ItemUse.AddBonus: code = "enchant_drag"; break;
            case ItemUse.Inspect: code = "link_how"; break;
            default: return false;
        }
        // An empty code sends nothing, and non-empty codes go out as ErrorMsg whether they report
        // success or failure.
        if (code.Length > 0) player.Send(new ErrorMsg { Code = code });
        return true;
    }

    // ==================================================================
    // Применение предмета к предмету
    // ==================================================================

    private void HandleApplyItem(ServerPlayer player, ApplyItemMsg message)
    {
        if (player.Dead) return;
        // ItemToolRules.Apply does the whole tool-on-target work using the world's random source.
        // This handler only turns the outcome into a message.
        ToolOutcome outcome = ItemToolRules.Apply(player.Sheet.Inventory, message.Tool, message.Target, _rng);
        // Reply priority: an upgrade result first, then "chest_opened" with the item id and count
        // appended (for example "chest_opened:<id>:3"), then any other code.
        if (outcome.Result.Length > 0)
            player.Send(new UpgradeResultMsg { Result = outcome.Result, ItemId = outcome.ItemId, Plus = outcome.Plus });
        else if (outcome.Code == "chest_opened")
            player.Send(new ErrorMsg { Code = $"chest_opened:{outcome.ItemId}:{outcome.Count}" });
        else if (outcome.Code.Length > 0)
            player.Send(new ErrorMsg { Code = outcome.Code });
        // The |= keeps a dirty flag that was already set even when this outcome changed nothing.
        player.SheetDirty |= outcome.Changed;
    }

    // ==================================================================
    // Показ предметов в чате
    // ==================================================================

    private void HandleShowItem(ServerPlayer player, ShowItemMsg message)
    {
        // The slot name is parsed only for equipped items. An equipped request whose slot does not
        // parse is dropped without a reply.
        ItemSlot slot = message.Equipped && Enum.TryParse(message.Slot, out ItemSlot parsedSlot)
            ? parsedSlot : ItemSlot.None;
        if (message.Equipped && slot == ItemSlot.None) return;
        // Item links cannot go to Party or King chat. Those requests are posted to Normal chat
        // instead.
        ChatChannel channel = message.Channel is ChatChannel.Party or ChatChannel.King
            ? ChatChannel.Normal : message.Channel;
        // A link costs one chat token, and a player with less than a whole token gets Strike(0.5)
        // and "chat_rate".
        if (player.ChatTokens < 1f)
        {
            Strike(player, 0.5f); player.Send(new ErrorMsg { Code = "chat_rate" }); return;
        }
        string? gate = Chat.Check(player, channel);
        // Chat.Check returning null or an empty string both mean the channel is allowed.
        if (gate != null && gate.Length > 0) { Fail(player, gate); return; }
        CharacterSheet sheet = player.Sheet;
        LinkResult made = ItemLinkRules.Make(sheet.Inventory, sheet.Equipment,
                                             message.Equipped, slot, message.Index,
                                             sheet.Name, out ItemLink? link);
        if (made != LinkResult.Ok)
        {
            player.Send(new ErrorMsg { Code = ItemLinkRules.Code(made) }); return;
        }
        // The token is spent only after the link is built, so a failed Make costs nothing.
        player.ChatTokens -= 1f;
        player.SheetDirty = true;
        Chat.Deliver(player, channel, "", link, ChatNearby(player));
    }

    private static void TickBoosts(ServerPlayer player, float dt)
    {
        // Each boost tick can set the dirty flag separately, so any one change is enough to save.
        if (player.Sheet.Boosts.Tick(dt)) player.SheetDirty = true;
        // ToggleClock gathers fractional time and passes only whole seconds to SyncToggles.
        // Starting at 0.7 with dt 0.5 gives 1.2, so 1 second is synced and 0.2 carries over.
        player.ToggleClock += dt;
        if (player.ToggleClock >= 1.0)
        {
            long seconds = (long)player.ToggleClock;
            player.ToggleClock -= seconds;
            if (BoostRules.SyncToggles(player.Sheet.Boosts, player.Sheet.Inventory, seconds))
                player.SheetDirty = true;
        }
        // Восстановление жизни и маны.
        if (player.Sheet.Regen.Tick(player.Sheet.Stats, dt)) player.SheetDirty = true;
    }

    /// <summary>Выдача престижного ранга администратором. Признак игрок получает адресно.</summary>
    public PrestigeGrantResult GrantPrestigeRank(ServerPlayer player, string rankId)
    {
        // Any result other than Ok from Grant is returned unchanged, and nothing is sent.
        PrestigeGrantResult result = PrestigeRankRules.Grant(player.Sheet.Stats, rankId);
        if (result != PrestigeGrantResult.Ok) return result;
        // The id sent to the player is the catalog entry's Id, trimmed, not the raw argument.
        string grantedId = PrestigeRanks.Find(rankId).Id.Trim();
        player.SheetDirty = true;
        player.Send(new PrestigeGrantedMsg { RankId = grantedId });
        player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
        return PrestigeGrantResult.Ok;
    }

    /// <summary>Игрок сам выбирает свой признак; пустая строка снимает его.
    /// Отказ приходит ответом, не закрывая соединение.</summary>
    private void HandlePrestigeShow(ServerPlayer player, PrestigeShowMsg message)
    {
        // A null id is treated as empty and is trimmed, so a whitespace-only id clears the mark as
        // well.
        string? rejection = PrestigeRankRules.Select(player.Sheet.Stats, (message.RankId ?? "").Trim());
        if (rejection != null) { Fail(player, rejection); return; }
        player.SheetDirty = true;
        player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
    }

    private static string? PrestigeShownFor(ServerPlayer other)
    {
        // Returns null for an empty mark or for one no longer found in PrestigeRanks, so removed
        // ranks are not shown.
        string shown = other.Sheet.Stats.ShownPrestigeRank;
        return shown.Length > 0 && PrestigeRanks.Find(shown) != null ? shown : null;
    }
    /// <summary>
    /// Levels 3 and above count as shared maps, and on those RoomKingdom is null instead of the
    /// world kingdom.
    /// </summary>
    public bool SharedMap => Level >= 3;
    private KingdomId? RoomKingdom => SharedMap ? null : Kingdom;

    /// <summary>
    /// Id 0 never resolves to a player.
    /// </summary>
    private ServerPlayer? PlayerById(int id)
        => id != 0 && _players.TryGetValue(id, out var target) ? target : null;

    /// <summary>
    /// Легальность удара игрока по игроку: арена войны гильдий, дуэль, партия,
    /// тот же клан, война.
    /// </summary>
    public PvpVerdict CheckPvp(ServerPlayer attacker, ServerPlayer target)
    {
        // Self-attack is rejected before anything else is checked.
        if (attacker == target) return PvpVerdict.No("pvp_self");
        // On the guild arena only war opponents may hit each other, and a target standing in its
        // own side's start zone is protected. A negative side skips the zone check.
        if (GuildArenaSite.Is(Level))
        {
            if (!WarOpponents(attacker, target)) return PvpVerdict.No("pvp_not_opponent");
            int side = Wars.ArenaSideOf(target);
            if (side >= 0 && GuildArenaSite.IsStartZone(Level, side, target.X, target.Z))
                return PvpVerdict.No("pvp_safe_zone");
        }
        // Two players in different duels, or one duelling and one not, get DuelRelation.Other.
        var duelRelation = DuelRelation.None;
        // The duel relation is only worked out when one of the two is in an active duel.
        // Countdown means the same duel has not yet reached the fight phase.
        if (InActiveDuel(attacker) || InActiveDuel(target))
            duelRelation = attacker.Duel != null && attacker.Duel == target.Duel
                ? attacker.Duel.Phase == DuelPhase.Fight ? DuelRelation.Fighting : DuelRelation.Countdown
                : DuelRelation.Other;
        // An empty guild string never counts as the same guild, so two players without a guild are
        // not treated as guildmates.
        string attackerGuild = Guilds.GuildOf(attacker);
        var context = new PvpContext(
            RoomKingdom,
            attacker.Party != null && attacker.Party == target.Party,
            attackerGuild.Length > 0 && attackerGuild == Guilds.GuildOf(target),
            duelRelation,
            WarOpponents(attacker, target));
        PvpFighter attackerFighter = FighterOf(attacker), targetFighter = FighterOf(target);
        // The final decision is made by PvpRules.CanAttack from both fighters and the context
        // built here.
        return PvpRules.CanAttack(in attackerFighter, in targetFighter, in context);
    }

    private void HandlePvpAttack(ServerPlayer attacker, ServerPlayer victim)
    {
        if (attacker.Dead) return;
        PvpVerdict verdict = CheckPvp(attacker, victim);
        // Checks run in order: legality, then cooldown, then range. Each failure ends the attack
        // with a Strike and a Fail code.
        if (!verdict.Allowed)
        {
            Strike(attacker, BlockedCorrectionInterval); Fail(attacker, verdict.Code); return;
        }
        // An attack is accepted while AttackReadyIn is still up to AttackTolerance above zero.
        if (attacker.AttackReadyIn > AttackTolerance)
        { Strike(attacker, 0.5f); Fail(attacker, "cooldown"); return; }
        CharacterSheet sheet = attacker.Sheet;
        bool ranged = CombatRules.IsRanged(sheet.Class, CombatRules.WeaponKindOf(sheet.Equipment));
        // Reach is RangedReach for ranged weapons or 4 for melee, plus 0.5. A melee attacker 4.6
        // away is rejected because 4.6 > 4.5.
        if (Distance(attacker.X, attacker.Z, victim.X, victim.Z)
            > (ranged ? RangedReach : 4f) + 0.5f)
        { Strike(attacker, 0.5f); Fail(attacker, "range"); return; }

        float interval = CombatRules.AttackInterval(sheet.Class, sheet.Equipment.BonusTotal("attack_speed")
            + sheet.Stats.ExtraAttackSpeed, CombatRules.IsTwoHanded(sheet.Equipment),
            CombatRules.WeaponKindOf(sheet.Equipment));
        // Leftover negative time is clamped to 0 before the interval is added, while an early
        // attack carries its remaining wait forward. Ready -0.3 with interval 1.2 gives 1.2; ready
        // 0.1 gives 1.3.
        attacker.AttackReadyIn = Math.Max(attacker.AttackReadyIn, 0f) + interval;
        attacker.BreakProtection();
        ResolvePvpHit(attacker, victim, verdict, AttackFactor(attacker), false);
        // Удар по игроку разворачивает атакующего в его сторону.
        SwingAround(attacker, victim.X, victim.Z, AttackFactor(attacker), victim.Id);
    }

    /// <summary>
    /// Returns the damage dealt. An illegal target gets a Strike and Fail, but a target out of
    /// reach just returns 0 with no reply.
    /// </summary>
    private int SkillOnPlayer(ServerPlayer attacker, ServerPlayer victim, SkillInfo skill, float factor)
    {
        PvpVerdict verdict = CheckPvp(attacker, victim);
        if (!verdict.Allowed) { Strike(attacker, BlockedCorrectionInterval); Fail(attacker, verdict.Code); return 0; }
        if (Distance(attacker.X, attacker.Z, victim.X, victim.Z)
            > skill.Range + 0.5f + MeleeSlack) return 0;
        return ResolvePvpHit(attacker, victim, verdict, factor, true);
    }

    /// <summary>
    /// Sums damage over every other player inside the skill's shape. Illegal targets are skipped
    /// silently, unlike in SkillOnPlayer.
    /// </summary>
    private int SkillInShape(ServerPlayer attacker, SkillInfo skill, float factor,
                             float sin, float cos)
    {
        int total = 0;
        foreach (var other in _players.Values.ToArray())
        {
            if (other == attacker) continue;
            // The offset to each player is rotated by sin/cos into the skill's own frame before
            // the shape test, which pads the shape by 0.5.
            float dx = other.X - attacker.X, dz = other.Z - attacker.Z;
            if (!HitShapes.InSkillShape(skill, dx * cos - dz * sin, dx * sin + dz * cos, 0.5f)) continue;
            PvpVerdict verdict = CheckPvp(attacker, other);
            if (verdict.Allowed)
                total += ResolvePvpHit(attacker, other, verdict, factor, true);
        }
        return total;
    }

    /// <summary>Формула PvP-удара плюс множители мира.</summary>
    private int ResolvePvpHit(ServerPlayer attacker, ServerPlayer victim,
                              PvpVerdict verdict, float multiplier, bool isSkill)
    {
        // A dead victim returns 0 before combat is recorded. OnPlayerCombat runs before the
        // immunity check, so hitting an immune target still counts as combat.
        if (victim.Dead) return 0;
        OnPlayerCombat(attacker, victim);
        if (victim.Immune) return 0;
        CharacterSheet sheet = attacker.Sheet;
        CharacterStats stats = sheet.Stats;
        WeaponKind weaponKind = CombatRules.WeaponKindOf(sheet.Equipment);
        bool ranged = CombatRules.IsRanged(sheet.Class, weaponKind);
        bool ninjaBowBackstab = sheet.Class == ClassId.Ninja && weaponKind == WeaponKind.Bow;
        int attack = CombatRules.EffectiveAttack(stats, sheet.Class, weaponKind, isSkill);
        // The class bonus is a percentage: a bonus of 15 gives a factor of 1 + 15/100 = 1.15.
        float damageVsClass = 1 + sheet.Equipment.BonusTotal(
            CombatRules.DamageVsClassBonus(victim.Sheet.Class)) / 100f;
        // The skill or attack factor, the class factor and the transform factor are multiplied
        // into one damage multiplier for PvpHit.
        PvpHitResult result = CombatRules.PvpHit(attack,
            multiplier * damageVsClass * TransformRules.DamageFactor(sheet.Transform),
            stats.CritChance, sheet.Class, isSkill, ninjaBowBackstab,
            isMelee: !ranged,
            victim.Sheet.Stats, victim.Sheet.Equipment, _rng,
            targetDefenseBuff: BuffRules.DefenseBonus(victim.Effects),
            attackerBlockPierce: sheet.Equipment.BonusTotal("block_pierce"));
        // Dodges and blocks look the same to the victim, both sent as Dodged. The attacker is sent
        // nothing and the method returns 0.
        if (result.Dodged || result.Blocked)
        {
            victim.Send(new HurtMsg { Dodged = true, From = attacker.Id }); return 0;
        }
        if (result.Reflected)   // урон уходит атакующему, к защитнику не доходит
        {
            // Reflected damage is applied with the victim as source and the attacker as target,
            // and the attacker's return value is 0.
            ApplyPvpDamage(victim, attacker, result.Damage, result.Crit, verdict.Reason, false);
            return 0;
        }
        // SP loss is taken before HP damage is applied.
        if (result.SpLost > 0) victim.Sheet.Stats.TrySpendSp(result.SpLost);
        bool victimKilled = ApplyPvpDamage(attacker, victim, result.Damage, result.Crit,
                                           verdict.Reason, false);
        // Life drain comes from the damage dealt and the attacker's dmg_to_hp bonus plus rebirth
        // lifesteal. It heals only an attacker who is still alive.
        int leech = CombatRules.LifeDrain(result.Damage,
            sheet.Equipment.BonusTotal("dmg_to_hp") + sheet.Stats.RebirthLifesteal);
        if (leech > 0 && !attacker.Dead) { stats.Heal(leech); attacker.SheetDirty = true; }
        // Statuses are applied only to a victim who survived.
        if (!victimKilled) ApplyPvpStatuses(attacker, victim);
        return result.Damage;
    }

    /// <summary>Списание HP; true — цель погибла.</summary>
    private bool ApplyPvpDamage(ServerPlayer source, ServerPlayer target, int damage,
                                bool crit, PvpReason reason, bool overTime)
    {
        // Death is read from target.Dead after TakeDamage, so the broadcast Killed flag matches
        // the new HP.
        target.Sheet.Stats.TakeDamage(damage); target.SheetDirty = true;
        bool killed = target.Dead;
        // The hit is broadcast around the target's position, and overTime is sent as the Status
        // flag.
        Broadcast(new HitMsg { Target = target.Id, Attacker = source.Id,
                               Damage = damage, Crit = crit, Killed = killed,
                               Status = overTime }, target.X, target.Z);
        target.Send(new HurtMsg { Damage = damage, From = source.Id });
        if (killed) OnPvpKill(source, target, reason);
        return killed;
    }

    /// <summary>
    /// Гибель в PvP. В дуэли — завершение дуэли; иначе таймер поднятия, счёт войны,
    /// штрафы ранга и сброс агр-целей: монстр, бивший погибшего, перенацеливается.
    /// </summary>
    private void OnPvpKill(ServerPlayer killer, ServerPlayer victim, PvpReason reason)
    {
        // A duel kill only finishes the duel. It skips the death timer, war score, rank penalties
        // and monster retargeting.
        if (reason == PvpReason.Duel && victim.Duel is { } duel)
        { FinishDuelByHit(duel, victim); return; }
        victim.DeadTime = 0f;
        victim.DiedByPlayer = true;
        Wars.OnKill(killer, victim);
        // A war kill event is counted only when both players are war participants.
        if (Wars.IsParticipant(killer) && Wars.IsParticipant(victim))
            CountPvpEvent(killer, victim, "war_kill");
        // The killer's penalty is applied before the victim's death-rank loss roll.
        ApplyRankKillPenalty(killer, victim, reason);
        OnPlayerDeathRank(victim);   // списание заслуженного звания
        foreach (var monster in _monsters)
            if (monster.TargetPlayer == victim.Id) monster.TargetPlayer = 0;
        killer.Send(new PvpNoticeMsg { Code = "killed", Name = victim.Sheet.Name });
        victim.Send(new PvpNoticeMsg { Code = "killed_by", Name = killer.Sheet.Name });
    }

    private void HandleQuestAccept(ServerPlayer player, QuestAcceptMsg message)
    {

        // Acceptance requires being in town, a known quest id and standing at that quest's giver.
        // Any failure returns without a reply.
        if (!RequireTown(player) || QuestDatabase.Get(message.Id) is not
                { } quest || !RequireNpc(player, quest.Giver)) return;
        Strike(player, BlockedCorrectionInterval);
        CharacterSheet sheet = player.Sheet;
        // Syncing right after acceptance lets items already in the inventory count toward a
        // collect goal.
        if (sheet.Quests.Accept(quest, sheet.Stats.Level)) { sheet.Quests.SyncCollect(sheet.Inventory); player.SheetDirty = true; }
    }

    /// <summary>Квест сдаётся у того, кто его дал.</summary>
    private void HandleQuestTurnIn(ServerPlayer player, QuestTurnInMsg message)
    {
        QuestInfo? info;
        if (!RequireTown(player) || (info = QuestDatabase.Get(message.Id)) == null
            || !RequireNpc(player, info.Giver)) return;
        Strike(player, BlockedCorrectionInterval);
        CharacterSheet sheet = player.Sheet;
        // Collect quests re-sync progress first. A held quest with too few items reports
        // "no_material" and marks the sheet dirty, since the sync may have changed progress.
        if (info.Type == QuestType.Collect)
        {
            sheet.Quests.SyncCollect(sheet.Inventory);
            if (sheet.Quests.Find(info.Id) != null && sheet.Inventory.CountOf(info.Target) < info.Goal)
            { player.SheetDirty = true; Fail(player, "no_material"); return; }
        }
        // Only a quest the player holds and has completed goes on.
        if (sheet.Quests.Find(info.Id) is not { IsComplete: true }) return;
        // RemoveItems returns how many were removed. Fewer than Goal stops the turn-in before the
        // quest is closed.
        if (info.Type == QuestType.Collect && sheet.Inventory.RemoveItems(info.Target, info.Goal)
            < info.Goal) return;
        // Состояние обновляется только после списания материалов: иначе награда
        // закрывала бы квест без предметов, которые должен был принести игрок.
        if (!sheet.Quests.Complete(info.Id)) return;
        QuestReward reward = info.Reward;
        if (reward.Gold > 0) sheet.Inventory.AddGold(reward.Gold);
        foreach (ItemReward it in reward.Items)
        {
            // Reward item ids are resolved for the player's class, and ids the item database does
            // not know are skipped.
            string resolved = ItemDatabase.Resolve(it.ItemId, sheet.Class);
            if (ItemDatabase.Get(resolved) == null) continue;
            // Add returns what did not fit. Adding 10 when 7 fit leaves 3, which are dropped one
            // unit along X from the player.
            int rest = sheet.Inventory.Add(resolved, it.Count);
            if (rest > 0)        // переполнение — на землю
                DropLoot(new LootDrop(resolved, rest), player.X + 1f, player.Z, player);
        }
        sheet.Stats.AddExp(reward.Exp);
        // A final sync updates collect progress after the materials were taken and the rewards
        // added.
        sheet.Quests.SyncCollect(sheet.Inventory);
        player.SheetDirty = true;
    }

    /// <summary>Разговор с NPC для заданий: засчитывается только у того, к кому подошли.</summary>
    private void HandleQuestTalk(ServerPlayer player, QuestTalkMsg message)
    {
        // The NPC name must parse as an NpcKind, and the player must be at that NPC, for the talk
        // to count.
        if (!RequireTown(player) || !Enum.TryParse(message.Npc, out NpcKind npc) || !AtNpc(player, npc)) return;
        player.Sheet.Quests.OnTalk(npc);
        player.SheetDirty = true;
    }

    private void HandleQuestReached(ServerPlayer player, QuestReachedMsg message)
    {
        // Only Explore quests the player holds can be reached, and dead players are ignored.
        if (player.Dead || player.Sheet.Quests.Find(message.Id)?.Info?.Type != QuestType.Explore)
        {
            return;
        }
        // The spot depends on the player's kingdom. A quest with no spot for it is ignored.
        if (QuestDatabase.SpotFor(message.Id, player.Sheet.Kingdom) is not (float spotX, float spotZ, float spotRadius))
        {
            return;
        }
        // A claim farther than the spot radius plus ExploreSlack gets Strike(1) and is not
        // counted.
        if (Distance(player.X, player.Z, spotX, spotZ) > spotRadius + ExploreSlack)
        {
            Strike(player, 1f);
            return;
        }
        player.Sheet.Quests.OnReached(message.Id);
        player.SheetDirty = true;
    }

    // === Ранговая система ===

    /// <summary>
    /// Очки ранга за время. Копит только живой, не путешествующий и не воюющий игрок
    /// вне безопасной зоны; игрок с отрицательным рангом копит также во время обмена
    /// или рыбалки.
    /// </summary>
    private void TickRank(ServerPlayer player, float dt)
    {
        if (!RankConfig.Enabled || player.Lingering || player.Travel != null
            || Wars.IsFighting(player)) return;
        CharacterStats stats = player.Sheet.Stats;
        bool outsideSafeZone = !_map.InSafeZone(player.X, player.Z);
        // A player with negative rank also earns while fishing, trading, or inside the
        // RankTradeUntil window that MarkRankTrade sets.
        bool negativeBusy = RankRules.IsNegative(stats.RankPoints)
            && (player.Fishing != null || player.Trade != null || _time < player.RankTradeUntil);
        // AccrueTime keeps partial progress in RankTimeCarry by reference, so short ticks add up
        // between calls.
        int points = RankRules.AccrueTime(ref player.RankTimeCarry, dt, stats.RankPoints,
                                          outsideSafeZone || negativeBusy);
        if (points <= 0) return;
        // Time points go into the non-kill bucket of RankLimit under the hourly time cap. Kill
        // points use the other bucket.
        int granted = player.RankLimit.Take(false, points,
                                            RankConfig.MaxTimePointsPerHour, _time);
        // The sheet is marked dirty only when AddRankPoints reports a nonzero change.
        if (granted > 0 && stats.AddRankPoints(granted) != 0) player.SheetDirty = true;
    }

    /// <summary>Звание для показа над игроком: tier по очкам ранга, иначе особое звание.</summary>
    public static string? RankShownFor(ServerPlayer player)
    {
        // A tier from rank points wins over the stored special rank. Null is returned when neither
        // exists.
        CharacterStats stats = player.Sheet.Stats;
        RankTierDto? tier = RankRules.TierOf(stats.RankPoints);
        if (tier != null) return tier.Id;
        return RankConfig.Extra(stats.RankId)?.Id;
    }

    private void MarkRankTrade(ServerPlayer player)
    {
        // A TradeSeconds of 0 or less leaves the window as it was.
        if (RankConfig.TradeSeconds > 0) player.RankTradeUntil = _time + RankConfig.TradeSeconds;
    }

    private void AwardRankKill(ServerPlayer earner, ServerMonster monster)
    {
        // Kill points are awarded only to a living earner outside the safe zone, with the amount
        // set by the monster and the earner's level.
        if (!RankConfig.Enabled || earner.Dead || _map.InSafeZone(earner.X, earner.Z)) return;
        int points = RankRules.KillPoints(monster.Brain.Info, earner.Sheet.Stats.Level);
        int granted = earner.RankLimit.Take(true, points,
                                            RankConfig.MaxKillPointsPerHour, _time);
        if (granted > 0 && earner.Sheet.Stats.AddRankPoints(granted) != 0) earner.SheetDirty = true;
    }

    /// <summary>Штраф ранга за незаконное убийство: делится между убийцей и его партией.
    /// Возвращает списанные очки.</summary>
    public int ApplyRankKillPenalty(ServerPlayer killer, ServerPlayer victim, PvpReason reason)
    {
        // Duel and war kills, self-kills and a disabled rank system are never penalised.
        bool lawfulPvp = !RankConfig.Enabled || killer == victim
            || reason is PvpReason.Duel or PvpReason.War;
        // A penalty also needs a PvpFree killer of the victim's own kingdom who is neither
        // fighting in a war nor in a duel.
        if (lawfulPvp || !killer.PvpFree || killer.Sheet.Kingdom != victim.Sheet.Kingdom
            || Wars.IsFighting(killer) || killer.Duel != null) return 0;
        int penalty = RankConfig.KillPenalty;
        if (penalty <= 0) return 0;
        // The killer comes first in the list, then the other party members, in the order
        // SplitPenalty's parts are applied.
        var receivers = new List<ServerPlayer> { killer };
        if (killer.Party != null)
            receivers.AddRange(killer.Party.Members.Where(member => member != killer));
        int[] parts = RankRules.SplitPenalty(penalty, receivers.Count);
        int added = 0;
        for (int i = 0; i < receivers.Count; i++)
        {
            // AddRankPoints returns the change actually applied, so the total counts real losses.
            // Parts 4 and 3 applied as -4 and -2 return 6.
            added -= receivers[i].Sheet.Stats.AddRankPoints(-parts[i]);
            receivers[i].SheetDirty = true;
        }
        return added;
    }

    /// <summary>Возможная потеря заслуженного звания при смерти вне войны и дуэли.</summary>
    private void OnPlayerDeathRank(ServerPlayer player)
    {
        // Rank loss is not rolled for deaths during a war fight or a duel.
        if (Wars.IsFighting(player) || player.Duel != null) return;
        RankRules.LossResult loss = RankRules.RollLoss(player.Sheet, _rng);
        // No lost ranks means no dirty flag and no message.
        if (loss.Lost.Count == 0) return;
        player.SheetDirty = true;
        Fail(player, loss.Protected ? "rank_protected" : "rank_loss");
    }

    // === Перерождение ===

    private void HandleRebirth(ServerPlayer player, RebirthDoMsg message)
    {
        // Rebirth is refused while dead, trading, travelling, exiting, in an active duel or taking
        // part in a war.
        if (player.Dead || player.Trade != null || player.Travel != null || player.TravelStarted
            || player.Exit.Kind.Length > 0 || InActiveDuel(player) || Wars.IsParticipant(player))
        {
            Fail(player, "rebirth_busy");
            return;
        }
        // The rebirth NPC is required only when the config asks for it.
        if (RebirthConfig.NpcRequired && !RequireNpc(player, NpcKind.Rebirth)) return;
        Strike(player, 0.1f);
        RebirthResult result = RebirthRules.Perform(player.Sheet, RebirthNow());
        if (result != RebirthResult.Ok) { Fail(player, RebirthRules.Code(result)); return; }
        player.SheetDirty = true;
        // Success is reported through Fail with the code "rebirth_ok", followed by the full sheet.
        Fail(player, "rebirth_ok");
        player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
    }

    // === Очки характеристик ===

    private void HandleStatSpend(ServerPlayer player, StatSpendMsg message)
    {
        // Attribute values outside the enum are ignored without a reply.
        if (player.Dead || !Enum.IsDefined(message.Attribute)) return;
        if (!player.Sheet.Stats.SpendStatPoint(message.Attribute)) return;
        player.SheetDirty = true;
        player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
    }

    private void UseRebirthRespec(ServerPlayer player, int index)
    {
        // Respec failures and success are both reported as codes through Fail, and only success
        // sends the full sheet.
        RebirthResult result = RebirthRules.Respec(player.Sheet, index);
        if (result != RebirthResult.Ok) { Fail(player, RebirthRules.Code(result)); return; }
        player.SheetDirty = true;
        Fail(player, "rebirth_respec_ok");
        player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
    }
}
