/*
 * Runs the server side of chat, GM slash commands, attacks and skills on monsters, damage to
 * players, kill rewards, bestiary cards and teleports, prestige counting, campfires and comet
 * calls. Each inbound message goes to a Handle* method. It first refuses players who are dead,
 * trading, travelling or stunned, then asks a rules class for the decision. It then changes the
 * sheet, sets SheetDirty and answers with a message or a Fail code. Player hits flow through
 * ResolveHit to Reward, which calls CountBestiaryKill and DistributeLoot; Hurt handles damage the
 * other way. The world clock _time, the shared _rng, _map and the campfire, PvP-stamp and
 * comet-cooldown dictionaries carry state between calls.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Obverio.Server;

/// <summary>
/// The authoritative simulation: movement, combat, monster AI, loot, leveling and the town stays.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>The same winner, loser and event are counted at most once per this many seconds.</summary>
    public const float PvpEventRepeatSeconds = 600f;

    public const float PlayerSpeed = 7f;
    public const float SpeedTolerance = 1.3f;   // measured speed may exceed the cap by 30 % (lag, floats, corrections)
    public const float MoveSlack = 0.7f;        // a move may jump max-speed × window + slack — one glitched/dropped window isn't teleportation
    public const float AttackTolerance = 0.15f; // attack may arrive this much earlier
    public const float MeleeSlack = 0.8f;       // extra reach on top of hit radii — never a teleport
    public const float RangedReach = 11f;
    public const float PickupReach = 3.6f;
    public const float GoldReach = 2.6f;
    public const float LootLifetime = 180f;
    public const float RegenDelay = 6f;
    public const float ReviveHereDelay = 10f;
    public const float ReviveShield = 3f;
    public const float StealthSeconds = 5f;
    public const float SnapshotInterval = 0.1f;
    public const float SheetInterval = 0.5f;

    // --- anti-cheat ---
    public const float MaxStrikes = 40f;
    public const float BlockedStrike = 0.1f;
    public const float SpeedStrike = 1f;
    public const float BlockedCorrectionInterval = 0.2f;
    public const float RejectLogInterval = 5f;
    /// <summary>
    /// CleanChatText cuts the text to this many characters before stripping and trimming, so a
    /// delivered line can end up shorter but never longer.
    /// </summary>
    public const int MaxChatLength = 200;

    private readonly ServerMap _map;

    /// <summary>
    /// The single random source for crits, dodges, status rolls, drop-in chances and comet
    /// placement.
    /// </summary>
    private readonly IRandom _rng;
    /// <summary>
    /// World clock in seconds. It is compared against PvpEventRepeatSeconds, campfire expiry
    /// (Burning, Until) and the comet-call cooldowns stored in _cometCallReady.
    /// </summary>
    private double _time;
    private float _snapshotIn;
    private long _tick;

    // --- admin commands (GMs) ---

    /// <summary>
    /// A staff action was carried out: the acting player, an action key ("gm.item", "gm.port")
    /// and a readable description of what was done.
    /// </summary>
    public event Action<ServerPlayer, string, string> StaffAction;

    /// <summary>
    /// Only /port and /item are recognised. Any other slash text is dropped silently, and a
    /// non-staff player gets admin_only only when trying one of these two.
    /// </summary>
    private void HandleAdminCommand(ServerPlayer player, string text)
    {
        // Repeated spaces yield no empty entries, so "/item   x" still splits cleanly and
        // parts[1..] is the argument list.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return;
        var command = parts[0];

        bool isPort = command.Equals("/port", StringComparison.OrdinalIgnoreCase);
        bool isItem = command.Equals("/item", StringComparison.OrdinalIgnoreCase);
        if (!isPort && !isItem) return;
        if (!player.IsStaff) { Fail(player, "admin_only"); return; }

        // The remaining arguments are joined again with single spaces, so map or player names
        // containing spaces reach HandlePort intact.
        if (isPort) { HandlePort(player, string.Join(' ', parts[1..])); return; }

        // /item {id} +{level} x{count}: one log line for the whole stack, with the amount actually given.
        if (!AdminItemCommand.TryParse(parts[1..], out var info, out var count, out var level))
        { Fail(player, "cmd_unknown"); return; }
        // Give returns the amount it could not place. For example, x10 with room for 7 gives left
        // = 3: the log line reads x7 and inventory_full is sent.
        int left = AdminItemCommand.Give(player.Sheet.Inventory, info, count, level);
        string described = $"{player.Sheet.Name} /item {info.Id} +{level} x{count - left}";
        GameLog.Warning("Admin-Befehl: " + described);
        StaffAction?.Invoke(player, "gm.item", described);
        player.SheetDirty = true;
        if (left > 0) Fail(player, "inventory_full");
    }

    /// <summary>
    /// Resolution order is an exact map name, then a player by name anywhere (never the caller),
    /// then a map-name prefix. All of it is refused while the caller is dead, already travelling,
    /// dueling or in a war.
    /// </summary>
    private void HandlePort(ServerPlayer player, string argument)
    {
        if (argument.Length == 0) { Fail(player, "port_usage"); return; }
        if (player.Dead || player.Travel != null || player.TravelStarted || InActiveDuel(player)
            || Wars.IsParticipant(player)) { Fail(player, "teleport_busy"); return; }

        var kingdom = player.Sheet.Kingdom;
        // With prefix: false only a full map-name match gives a mode other than None.
        var mode = MapPort.Resolve(argument, kingdom, prefix: false, out int map);
        ServerPlayer target = null;
        if (mode == PortMapResult.None)
        {
            target = FindAnywhere(argument);
            // Naming yourself counts as no player found, so the lookup falls through to the prefix
            // map search.
            if (ReferenceEquals(target, player)) target = null;
            // Prefix matching runs only when neither an exact map nor a player matched. Its mode
            // drives the switch below.
            if (target == null) mode = MapPort.Resolve(argument, kingdom, prefix: true, out map);
        }

        float x, z;
        string code;
        if (target != null)
        {
            // Porting to a player uses the player's current map and position. It is still subject
            // to the portal-target rule and the same-kingdom room rule for that map.
            map = target.Sheet.MapLevel;
            if (!MapLevels.PortalTargetAllowed(map)) { Fail(player, "port_blocked"); return; }
            if (!MapPort.SameRoomKingdom(kingdom, target.Sheet.Kingdom, map))
                { Fail(player, "port_other_kingdom"); return; }
            (x, z) = (target.X, target.Z);
            code = $"{player.Sheet.Name} /port Spieler {target.Sheet.Name} Karte {map} {MapCoords.Format(x, z)}";
        }
        else
        {
            switch (mode)
            {
                case PortMapResult.Ok: break;
                case PortMapResult.Ambiguous: Fail(player, "port_ambiguous"); return;
                case PortMapResult.Foreign: Fail(player, "port_other_kingdom"); return;
                case PortMapResult.NotPortable: Fail(player, "port_blocked"); return;
                default: Fail(player, "port_not_found"); return;
            }
            (x, z) = MapPortals.Arrival(kingdom, map, -1);
            code = $"{player.Sheet.Name} /port Karte {map} {MapCoords.Format(x, z)}";
        }

        // Before leaving, any trade is cancelled with reason "left", mining stops without a
        // message and fishing is cleared.
        CancelTradeOf(player, "left");
        CancelMining(player, tell: false);
        player.Fishing = null;
        GameLog.Warning("Admin-Befehl: " + code);
        StaffAction?.Invoke(player, "gm.port", code);

        // Only a travel request is stored here. While it is non-null, the busy check at the top
        // refuses any further /port.
        player.Travel = new TravelRequest(map, x, z);
        // A target on another channel does not stop the port. The caller additionally receives
        // port_channel:N with that channel number.
        if (target != null && target.Channel != player.Channel) Fail(player, $"port_channel:{target.Channel}");
    }

    /// <summary>Counts a kill for collector cards and achievements; a card is given when one is due.</summary>
    private void CountBestiaryKill(ServerPlayer earner, ServerMonster monster)
    {
        // A kill counts only when BestiaryRules.Counts accepts the monster info, the earner's
        // level and whether the monster was summoned. Uncounted kills add nothing to the bestiary
        // or to achievements.
        var info = monster.Brain.Info;
        if (!BestiaryRules.Counts(info, earner.Sheet.Stats.Level, monster.Summoned)) return;
        var book = earner.Sheet.Bestiary;
        int count = book.AddKill(info.Id);
        // Achievements count the same kill, gated by the same Counts() rule.
        PrestigeRules.CountKill(earner.Sheet, info.Id);
        earner.SheetDirty = true;
        // CardDue is checked after AddKill, so the kill that reaches the threshold is the one that
        // yields the card, placed at the monster's position.
        if (BestiaryRules.CardDue(info, count, book.Points(info.Id)))
            GiveBestiaryCard(earner, info, monster.Brain.X, monster.Brain.Z);
    }

    /// <summary>One card for the entry, dropped to the ground if the bag is full.</summary>
    private void GiveBestiaryCard(ServerPlayer player, MonsterInfo info, float x, float z)
    {
        // Add returns the amount that did not fit. When the single card does not fit, it is
        // dropped as loot at the given spot, and the "card got" notice is sent in both cases.
        string cardId = BestiaryRules.CardId(info.Id);
        // A card is an ordinary catalogued item; one the game no longer knows has nothing to drop.
        if (ItemDatabase.Get(cardId) == null) return;

        int left = player.Sheet.Inventory.Add(cardId, 1);
        if (left > 0) DropLoot(new LootDrop(cardId, 1), x, z, player);
        player.Send(new ErrorMsg { Code = "bestiary_card_got:" + info.Id });
    }

    private void UseBestiaryCard(ServerPlayer player, int index)
    {
        if (player.Dead || player.Trade != null)
        { Fail(player, BestiaryRules.Code(BestiaryResult.Busy)); return; }

        var card = player.Sheet.Inventory[index];
        // The monster id is read before UseCard because a successful use removes the card from
        // that slot. An empty slot gives a null id, and UseCard's result decides the reply.
        string bestiaryId = card == null ? null : BestiaryRules.MonsterOfCard(card.ItemId)?.Id;
        var result = BestiaryRules.UseCard(player.Sheet, index);
        if (result != BestiaryResult.Ok)
        { Fail(player, BestiaryRules.Code(result)); return; }

        // Collect objectives recount now that the card has left the bag.
        player.Sheet.Quests.SyncCollect(player.Sheet.Inventory);
        player.SheetDirty = true;

        // The success code travels through the same Fail path as errors, with the monster id
        // appended.
        Fail(player, "bestiary_card_ok:" + bestiaryId);
        // A full sheet is sent so the client sees both the card gone from the bag and the updated
        // bestiary.
        player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
    }

    /// <summary>
    /// Refused while busy, and also during combat or within 5 seconds of the last combat. This file
    /// resets SinceCombat to 0 on every attack, skill or incoming hit.
    /// </summary>
    private void HandleBestiaryTeleport(ServerPlayer player, BestiaryTeleportMsg message)
    {
        var info = MonsterData.Get(message.Monster);
        if (player.Dead || player.Travel != null || player.TravelStarted || player.Trade != null || InActiveDuel(player) || Wars.IsParticipant(player))
        { Fail(player, BestiaryRules.Code(BestiaryResult.Busy)); return; }
        if (InCombat(player) || player.SinceCombat < 5f)
        { Fail(player, BestiaryRules.Code(BestiaryResult.Busy)); return; }

        var result = BestiaryRules.CheckTeleport(player.Sheet.Bestiary, info);
        if (result != BestiaryResult.Ok)
        { Fail(player, BestiaryRules.Code(result)); return; }

        // Picks the nearest living, non-summoned monster of the requested kind by planar distance,
        // from anywhere in _monsters.
        ServerMonster target = null;
        float best = float.MaxValue;
        foreach (var monster in _monsters)
        {
            if (monster.Brain.Info.Id != info.Id || !monster.Brain.IsAlive || monster.Summoned)
                continue;
            float monsterDistance = Distance(player.X, player.Z, monster.Brain.X, monster.Brain.Z);
            if (monsterDistance < best) { target = monster; best = monsterDistance; }
        }
        if (target == null) { Fail(player, "bestiary_no_monster"); return; }

        var settings = BestiaryRules.Settings;
        // The landing spot lies TeleportOffset units (at least 1) from the monster, on the side
        // the player stood. For example, player (10,0), monster (0,0), offset 3 gives (3,0).
        // Positions closer than 0.01 land on the monster's +X side.
        var dx = player.X - target.Brain.X;
        var dz = player.Z - target.Brain.Z;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        float distanceUnits = MathF.Max(1f, settings.TeleportOffset);
        float x = distance > 0.01f ? target.Brain.X + dx / distance * distanceUnits : target.Brain.X + distanceUnits;
        float z = distance > 0.01f ? target.Brain.Z + dz / distance * distanceUnits : target.Brain.Z;
        // If the spot cannot be stood on, or the path from the monster to it is blocked, the
        // player is placed on the monster's exact position instead.
        if (!_map.CanStand(x, z) || !_map.CanPass(target.Brain.X, target.Brain.Z, x, z))
        {
            x = target.Brain.X;
            z = target.Brain.Z;
        }

        CancelMining(player, tell: false);
        player.Fishing = null;
        // The use is stamped with BestiaryRules.Today(). The position is then set server-side and
        // pushed to the client through CorrectMsg.
        player.Sheet.Bestiary.MarkTeleport(BestiaryRules.Today());
        player.X = x; player.Z = z;
        player.LastMoveTime = _time;
        player.SheetDirty = true;
        player.Send(new CorrectMsg { X = x, Z = z });
        Fail(player, "bestiary_teleport_ok");
    }

    private void HandlePrestigeClaim(ServerPlayer player, PrestigeClaimMsg message)
    {
        if (player.Dead || player.Trade != null)
        { Fail(player, "ptask_busy"); return; }

        // Claim applies the task on the sheet. Get is read only after an Ok result, and a task
        // without a RewardRank grants no rank.
        var result = PrestigeRules.Claim(player.Sheet, message.Task);
        if (result != PrestigeResult.Ok)
        { Fail(player, PrestigeRules.Code(result)); return; }

        player.SheetDirty = true;
        var task = PrestigeRules.Get(message.Task);
        if (!string.IsNullOrWhiteSpace(task.RewardRank))
            GrantPrestigeRank(player, task.RewardRank);

        Fail(player, "ptask_claim_ok:" + task.Id);
        player.Send(new SheetMsg { Sheet = player.Sheet.ToSave(player.X, player.Z) });
    }

    private static void CountPrestigeDamage(ServerPlayer player, int damage, int hpBefore)
    {
        // Only the hit points the monster actually had count as damage.
        int counted = Math.Min(damage, Math.Max(0, hpBefore));
        if (counted <= 0) return;
        PrestigeRules.CountDamage(player.Sheet, CombatRules.WeaponKindOf(player.Sheet.Equipment), counted);
        player.SheetDirty = true;
    }

    private void CountPvpEvent(ServerPlayer winner, ServerPlayer loser, string eventId)
    {
        // Deduplicates on winner, loser and event for 600 s. The same pair and event at t=100 and
        // t=500 counts once; at t=701 it counts again.
        var key = (winner.Id, loser.Id, eventId);
        if (_pvpEventStamp.TryGetValue(key, out double last) && _time - last < PvpEventRepeatSeconds)
            return;
        _pvpEventStamp[key] = _time;
        // Past 2000 entries, only stamps older than the repeat window are removed. They are
        // collected with ToList first so the dictionary is not changed while it is being
        // enumerated.
        if (_pvpEventStamp.Count > 2000)
            foreach (var old in _pvpEventStamp.Where(pair => _time - pair.Value >= PvpEventRepeatSeconds).Select(pair => pair.Key).ToList())
                _pvpEventStamp.Remove(old);
        PrestigeRules.CountEvent(winner.Sheet, eventId);
        winner.SheetDirty = true;
    }

    private const float EffectsStateInterval = 2f;
    public const float FishStateInterval = 0.1f;

    /// <summary>
    /// Milliseconds, unlike the float second constants around it.
    /// </summary>
    public const long ItemShopOpenCooldownMs = 2000;

    // --- field-loot merge ---
    public const float LootMergeRadius = 3f;
    public const float LootMergeMaxAge = 5f;
    /// <summary>
    /// Sender name shown on loot-roll chat lines.
    /// </summary>
    public const string LootRollSender = "[Beute]";

    // --- mining veins ---
    private MiningField _mining;

    public const float MountStateInterval = 5f;

    /// <summary>Party roster interval. Shares <see cref="_partyStateIn"/> with the roster reader.</summary>
    public const float PartyStateInterval = 1f;

    /// <summary>At most one minimap ping per player per this long.</summary>
    public const float PartyPingCooldown = 2f;

    /// <summary>The /block list size per account.</summary>
    public const int MaxBlocked = 200;

    /// <summary>Kill-sharing reach in map units: party members within this distance of the killed monster share the experience.</summary>
    public const float ShareRange = 70f;

    private float _partyStateIn;

    public const float PlayerHitRadius = 0.5f;

    // --- road reveal of the level maps ---
    public const float ExploreSlack = 2.5f;

    public const float RescueCombatWait = 5f;

    public const float RoamMinMove = 250f;

    public const float RoamMinOtherChannel = 150f;

    public const float RoamKeepClear = 40f;

    private int _roamDraws;

    private const float KnockbackStep = 0.5f;

    public const float TransformStateInterval = 5f;

    /// <summary>The comet-call placement check, built on first use.</summary>
    private Func<float, float, bool> _cometCallValid;

    /// <summary>The world's comet field, or null when this map carries none. Built by <see cref="EnsureComets"/>.</summary>
    private CometField _comets;

    /// <summary>True once <see cref="EnsureComets"/> ran, so the data check is done once.</summary>
    private bool _cometsChecked;

    /// <summary>The player's burning campfire, or null; an expired one is forgotten.</summary>
    public PlacedCampfire CampfireOf(ServerPlayer player)
    {
        // A missing or no longer burning fire both end with the entry removed. Removing an absent
        // key has no effect.
        if (_campfires.TryGetValue(player.Id, out var fire) && fire.Burning(_time)) return fire;
        _campfires.Remove(player.Id);
        return null;
    }

    private void HandleCampfirePlace(ServerPlayer player, CampfirePlaceMsg message)
    {
        if (player.Dead) return;
        // The current fire, if any, is handed to Place. Only an Ok result stores the new fire,
        // replacing the player's old entry.
        var result = CampfireRules.Place(player.Sheet.Inventory, message.Index, CampfireOf(player),
                                         player.X, player.Z, message.Yaw, _time, out var fire);
        if (result != CampfirePlaceResult.Ok)
        {
            var failure = CampfireRules.Code(result);
            // An empty code means the refusal is silent.
            if (!string.IsNullOrEmpty(failure)) Fail(player, failure);
            return;
        }
        _campfires[player.Id] = fire;
        player.SheetDirty = true;
        SendCampfire(player, fire);
    }

    private void HandleCampfireGrill(ServerPlayer player, FishGrillMsg message)
    {
        if (player.Dead) return;
        var fire = CampfireOf(player);
        var result = CampfireRules.Grill(player.Sheet.Inventory, message.Fish, fire, player.X, player.Z,
                                         _time, out string _);
        // Ok and FireOut both mark the sheet and resend the state. CampfireOf is read again so the
        // client gets the fire as it stands after grilling, or an inactive state if it is no
        // longer returned.
        if (result is FishGrillResult.Ok or FishGrillResult.FireOut)
        {
            player.SheetDirty = true;
            SendCampfire(player, CampfireOf(player));
        }
        var code = FishPrepRules.Code(result);
        if (!string.IsNullOrEmpty(code)) Fail(player, code);
    }

    private void SendCampfire(ServerPlayer player, PlacedCampfire fire)
    {
        // A null fire sends a default message, which tells the client no fire is active. Seconds
        // is the remaining burn time, Until minus the world clock.
        var state = fire == null
            ? new CampfireStateMsg()
            : new CampfireStateMsg
            {
                Active = true,
                X = fire.X,
                Z = fire.Z,
                Charges = fire.Charges,
                Seconds = (float)(fire.Until - _time),
            };
        player.Send(state);
    }

    // --- chat ---

    private void HandleChat(ServerPlayer player, ChatSendMsg chat)
    {
        // Null text counts as empty. The whisper prefix needs the trailing space, so a bare "/w"
        // falls through to the slash-command path.
        var text = (chat.Text ?? "").Trim();
        if (text.StartsWith("/w ", StringComparison.OrdinalIgnoreCase))
        {
            HandleWhisper(player, text.Substring(3).Trim());
            return;
        }
        if (text.Length == 0) return;

        var channel = chat.Channel;
        // Channel prefixes are parsed, and slash text goes to admin commands, only when the client
        // chose the Normal channel. On other channels a leading '/' is sent as ordinary chat.
        if (channel == ChatChannel.Normal && ChatParser.Parse(text, out var parsedChannel, out var parsedText))
        {
            channel = parsedChannel;
            text = parsedText;
        }
        else if (channel == ChatChannel.Normal && text[0] == '/')
        {
            HandleAdminCommand(player, text);
            return;
        }

        text = CleanChatText(text);
        if (text.Length == 0) return;
        // The token is taken only after cleaning, so lines that strip down to nothing cost no
        // token.
        if (!TakeChatToken(player)) return;

        var error = Chat.Deliver(player, channel, text, null, ChatNearby(player));
        if (!string.IsNullOrEmpty(error))
        {
            player.ChatTokens += 1f; // a refused line costs nothing
            Fail(player, error);
        }
    }

    /// <summary>
    /// Token bucket: each line costs one whole token. With less than one token, the player gets a
    /// 0.5 strike and chat_rate, and the line is dropped.
    /// </summary>
    private bool TakeChatToken(ServerPlayer player)
    {
        if (player.ChatTokens < 1f)
        {
            Strike(player, 0.5f);
            player.Send(new ErrorMsg { Code = "chat_rate" });
            return false;
        }
        player.ChatTokens -= 1f;
        return true;
    }

    private static string CleanChatText(string text)
    {
        if (text.Length > MaxChatLength) text = text.Substring(0, MaxChatLength);
        return TextSafety.Strip(text).Trim();
    }

    /// <summary>
    /// Everyone within 140 map units of the speaker, with the speaker always included.
    /// </summary>
    private List<ServerPlayer> ChatNearby(ServerPlayer player) =>
        _players.Values
            .Where(other => ReferenceEquals(other, player) || Distance(player.X, player.Z, other.X, other.Z) <= 140f)
            .ToList();

    // --- class, attacks and skills ---

    private void HandleClassChoose(ServerPlayer player, ClassChooseMsg message)
    {
        // Allowed only in town beside a Teacher NPC. The branch is passed by ref, but the sheet
        // takes the new value only on an Ok result.
        if (!RequireTown(player) || !RequireNpc(player, NpcKind.Teacher)) return;
        Strike(player, BlockedCorrectionInterval);
        var sheet = player.Sheet;
        string branch = sheet.ClassBranch;
        var result = ClassBranches.Choose(sheet.Class, sheet.Stats, ref branch, message.BranchId);
        if (result != ClassChoiceResult.Ok)
        {
            Fail(player, ClassBranches.ErrorCode(result));
            return;
        }
        sheet.ClassBranch = branch;
        player.SheetDirty = true;
        player.Send(new ClassChosenMsg { BranchId = branch, SkillPoints = sheet.Stats.SkillPoints });
    }

    /// <summary>
    /// Dispatch order: stun, then mounted-weapon rule, then guild-war objective ids, then comet
    /// ids, then monsters, and finally a player id, which goes to PvP. The dead check comes after
    /// the PvP branch.
    /// </summary>
    private void HandleAttack(ServerPlayer player, AttackMsg attack)
    {
        if (player.Effects.IsStunned) { Fail(player, "stunned"); return; }
        if (player.RidingMount.Length > 0 && !CombatRules.CanAttackMounted(CombatRules.WeaponKindOf(player.Sheet.Equipment)))
        { Fail(player, "mounted_weapon"); return; }
        if (GuildWarDirectory.IsObjectiveId(attack.Target)) { HandleObjectiveAttack(player, attack.Target); return; }
        if (CometField.IsId(attack.Target)) { HandleCometAttack(player, attack); return; }

        var monster = FindMonster(attack.Target);
        if (monster == null)
        {
            var victim = PlayerById(attack.Target);
            if (victim != null) { HandlePvpAttack(player, victim); return; }
        }
        if (player.Dead || monster == null || !monster.Brain.IsAlive) return;

        // An attack up to 0.15 s early is still accepted.
        if (player.AttackReadyIn > AttackTolerance)
        {
            Strike(player, 0.5f);
            player.Send(new ErrorMsg { Code = "cooldown" });
            return;
        }
        if (Distance(player.X, player.Z, monster.Brain.X, monster.Brain.Z) > ReachFor(player, monster))
        {
            Strike(player, 0.5f);
            player.Send(new ErrorMsg { Code = "range" });
            return;
        }

        var equipment = player.Sheet.Equipment;
        float interval = CombatRules.AttackInterval(player.Sheet.Class,
            equipment.BonusTotal("attack_speed") + player.Sheet.Stats.ExtraAttackSpeed,
            CombatRules.IsTwoHanded(equipment), CombatRules.WeaponKindOf(equipment));
        // The remaining wait carries over. An attack accepted with 0.1 s left and a 1.0 s interval
        // sets 1.1 s, so early hits gain no speed, and idle time below zero is not banked as extra
        // swings.
        player.AttackReadyIn = Math.Max(player.AttackReadyIn, 0f) + interval;
        player.SinceCombat = 0f;
        player.BreakProtection();
        ResolveSwing(player, monster, AttackFactor(player));
    }

    private void HandleSkill(ServerPlayer player, SkillMsg message)
    {
        var skill = SkillDatabase.Get(message.Id);
        var sheet = player.Sheet;
        int level = skill == null ? 0 : sheet.Skills.Level(skill.Id);
        // Unknown, unlearned, other-class or placeholder skills are ignored without a reply.
        if (player.Dead || skill == null || level == 0 || skill.Class != sheet.Class || skill.Placeholder) return;
        if (Transformed(player)) { Fail(player, "transform_no_skill"); return; }
        if (player.Effects.IsStunned) { Fail(player, "stunned"); return; }

        // Buff skills go straight to HandleBuffSkill, before the cooldown and SP checks below.
        if (skill.Shape == SkillShape.Buff)
        {
            player.BreakProtection();
            HandleBuffSkill(player, skill, level);
            return;
        }
        if (sheet.Cooldowns.Remaining(skill.Id) > 0f)
        {
            Strike(player, 0.5f);
            player.Send(new ErrorMsg { Code = "cooldown" });
            return;
        }
        if (!sheet.Stats.TrySpendSp(skill.SpCostAt(level)))
        {
            player.Send(new ErrorMsg { Code = "no_mana" });
            return;
        }

        sheet.Cooldowns.Start(skill.Id, SkillRules.Cooldown(skill, sheet.Equipment.BonusTotal("cast_speed") + sheet.Stats.RebirthCastSpeed, level));
        player.SinceCombat = 0f;
        player.BreakProtection();
        player.SheetDirty = true;
        // The client's facing is taken only when finite. The shape test below depends on it.
        if (float.IsFinite(message.Yaw)) player.Yaw = message.Yaw;

        float factor = SkillRules.DamageFactor(AttackFactor(player), skill, level);
        int dealt = 0;
        // Projectile skills hit one target: the named monster, else the named player, else the
        // nearest living monster in front. The range check adds the target's hit radius and
        // MeleeSlack.
        if (SkillDatabase.ProjectileOf(skill.Id).HasValue)
        {
            var target = FindMonster(message.Target);
            var victim = target == null ? PlayerById(message.Target) : null;
            if (victim != null)
            {
                dealt += SkillOnPlayer(player, victim, skill, factor);
            }
            else
            {
                target ??= NearestInFront(player, skill.Range);
                if (target != null && target.Brain.IsAlive
                    && Distance(player.X, player.Z, target.Brain.X, target.Brain.Z) <= skill.Range + target.HitRadius + MeleeSlack)
                    dealt += ResolveHit(player, target, factor, true);
            }
        }
        else
        {
            // Each monster's offset is rotated into the player's frame. At yaw 0, side equals dx
            // and forward equals dz.
            float sin = MathF.Sin(player.Yaw);
            float cos = MathF.Cos(player.Yaw);
            dealt += SkillInShape(player, skill, factor, sin, cos);

            var hits = new List<ServerMonster>();
            // Hits are collected from a copy first and applied afterwards, so kills and rewards do
            // not run during the scan.
            foreach (var monster in _monsters.ToArray())
            {
                if (!monster.Brain.IsAlive) continue;
                float dx = monster.Brain.X - player.X;
                float dz = monster.Brain.Z - player.Z;
                float side = dx * cos - dz * sin;
                float forward = dx * sin + dz * cos;
                if (HitShapes.InSkillShape(skill, side, forward, monster.HitRadius)) hits.Add(monster);
            }

            // The stun roll applies only to monsters still alive after the hit, for 2 seconds.
            float stunChance = skill.StunChanceAt(level);
            foreach (var monster in hits)
            {
                dealt += ResolveHit(player, monster, factor, true);
                if (monster.Brain.IsAlive && CombatRules.Chance(stunChance, _rng))
                    monster.Brain.ApplyStatus(MonsterStatus.Stun, 2f, 0f);
            }
        }

        dealt += SkillOnComets(player, message, skill, factor);
        // Drain heals from the total dealt to monsters, players and comets together.
        int heal = SkillRules.DrainHeal(dealt, skill.Drain);
        if (heal > 0 && !player.Dead) sheet.Stats.Heal(heal);
    }

    private ServerMonster NearestInFront(ServerPlayer player, float range)
    {
        ServerMonster nearest = null;
        // Starting at range + 1 lets a monster at most one unit past the range win. A monster
        // counts as in front when its offset has a positive dot product with (-sin yaw, -cos yaw),
        // which is -Z at yaw 0.
        float best = range + 1f;
        float forwardX = -MathF.Sin(player.Yaw);
        float forwardZ = -MathF.Cos(player.Yaw);
        foreach (var monster in _monsters)
        {
            if (!monster.Brain.IsAlive) continue;
            float dx = monster.Brain.X - player.X;
            float dz = monster.Brain.Z - player.Z;
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            if (distance < best && dx * forwardX + dz * forwardZ > 0f)
            {
                nearest = monster;
                best = distance;
            }
        }
        return nearest;
    }

    private int ResolveHit(ServerPlayer player, ServerMonster monster, float multiplier, bool isSkill = false)
    {
        var sheet = player.Sheet;
        var equipment = sheet.Equipment;
        var stats = sheet.Stats;
        // Pipeline: effective attack, then HeroHit with the multiplier scaled by the transform
        // factor and the race bonus, which also rolls the crit, then the monster's defense. The
        // result is the damage dealt.
        int attack = CombatRules.EffectiveAttack(stats, sheet.Class, CombatRules.WeaponKindOf(equipment), isSkill);
        var (raw, crit) = CombatRules.HeroHit(attack, multiplier * TransformRules.DamageFactor(sheet.Transform),
            GearBonuses.VsRace(equipment, monster.Brain.Info.Race), stats.CritChance, _rng);
        int damage = MonsterRank.AfterDefense(raw, monster.Brain.Info.Defense);
        // A monster already dead has hpBefore 0, so no prestige damage is counted for it.
        int hpBefore = monster.Brain.IsAlive ? monster.Brain.Hp : 0;
        bool killed = monster.Brain.TakeDamage(damage);
        CountPrestigeDamage(player, damage, hpBefore);
        // Damage is tallied per player on the monster, and the monster's target switches to the
        // latest attacker.
        monster.Damage.Add(player.Id, damage);
        monster.TargetPlayer = player.Id;
        Broadcast(new HitMsg { Target = monster.Id, Attacker = player.Id, Damage = damage, Crit = crit, Killed = killed },
                  monster.Brain.X, monster.Brain.Z);

        // Lifesteal and the leadership heal-on-hit roll add together. Mana steal is a separate
        // chance roll.
        int heal = CombatRules.LifeDrain(damage, equipment.BonusTotal("dmg_to_hp") + stats.RebirthLifesteal)
                 + LeadershipRules.HealOnHit(damage, stats.LeadHealChance, _rng);
        if (heal > 0 && !player.Dead) stats.Heal(heal);
        if (CombatRules.Chance(equipment.BonusTotal("mana_steal"), _rng))
            stats.RestoreSp(CombatRules.ManaSteal(damage));

        if (killed)
        {
            // On a kill only the reward runs. Hit statuses are rolled only on survivors.
            Reward(player, monster);
        }
        else
        {
            foreach (var effect in CombatRules.RollHitStatuses(stats.Attack, equipment.BonusTotal("stun_chance"),
                         equipment.BonusTotal("slow_chance"), equipment.BonusTotal("poison_chance"),
                         equipment.BonusTotal("bleed_attack"), _rng))
                monster.Brain.ApplyStatus(effect.Status, effect.Seconds, effect.DamagePerSecond);
        }
        player.SheetDirty = true;
        // Returns the damage so skill callers can sum it for drain.
        return damage;
    }

    private void Reward(ServerPlayer player, ServerMonster monster)
    {
        // A killer fighting in a war earns nothing, and no loot is distributed.
        if (Wars.IsFighting(player)) return;

        // Sharers are the killer plus living party members within ShareRange of the monster. Any
        // of them fighting in a war are then removed.
        var sharers = new List<ServerPlayer> { player };
        if (player.Party != null)
        {
            foreach (var member in player.Party.Members)
            {
                if (!ReferenceEquals(member, player) && !member.Dead
                    && Distance(member.X, member.Z, monster.Brain.X, monster.Brain.Z) <= ShareRange)
                    sharers.Add(member);
            }
        }
        sharers.RemoveAll(Wars.IsFighting);

        int partyBonus = BoostRules.PartyExpPercent(sharers.Select(m => m.Sheet.Boosts));
        foreach (var sharer in sharers)
        {
            bool extra = CombatRules.Chance(sharer.Sheet.Equipment.BonusTotal("exp_chance"), _rng);
            long exp = CombatRules.KillExp(monster.Brain.Info.Exp, monster.Brain.Info.Level, sharer.Sheet.Stats.Level, sharers.Count, extra);
            // The party bonus is a whole percent on long values. For example, 1000 exp with a 10%
            // bonus gives 1100.
            exp += exp * partyBonus / 100L;
            sharer.Sheet.Stats.AddExp(BoostRules.KillExpGain(exp, sharer.Sheet.Boosts, sharer.Sheet.Inventory));
            sharer.Sheet.Quests.OnKill(monster.Brain.Info.NameKey);
            AwardRankKill(sharer, monster);
            CountBestiaryKill(sharer, monster);
            sharer.SheetDirty = true;
        }
        // Loot is distributed once per kill, through the killer, after every sharer got
        // experience.
        DistributeLoot(player, monster);
    }

    private void Hurt(ServerPlayer player, ServerMonster monster, int rawDamage)
    {
        // SinceCombat and OnMonsterHit update even when the hit is then dodged.
        if (player.Dead || player.Immune) return;
        var sheet = player.Sheet;
        var stats = sheet.Stats;
        player.SinceCombat = 0f;
        OnMonsterHit(player);

        if (CombatRules.Dodged(stats.DodgeChance, _rng))
        {
            player.Send(new HurtMsg { Dodged = true, From = monster.Id });
            return;
        }

        int damage = CombatRules.IncomingDamage(stats, rawDamage, BuffRules.DefenseBonus(player.Effects),
            GearBonuses.Resist(sheet.Equipment, monster.Brain.Info.AttackType));

        // On a reflect, the whole computed damage goes to the monster instead and the player takes
        // none. The monster can die from it and grant the normal reward.
        if (CombatRules.Chance(sheet.Equipment.BonusTotal("reflect_chance"), _rng))
        {
            bool killed = monster.Brain.TakeDamage(damage);
            monster.Damage.Add(player.Id, damage);
            Broadcast(new HitMsg { Target = monster.Id, Attacker = player.Id, Damage = damage, Killed = killed },
                      monster.Brain.X, monster.Brain.Z);
            if (killed)
            {
                Reward(player, monster);
                player.SheetDirty = true;
            }
            return;
        }

        int absorbed = CombatRules.DamageToSp(damage, sheet.Equipment.BonusTotal("dmg_to_sp"), stats.Sp);
        // SP absorbs part of the hit only if the SP can be paid, and at least 1 damage always
        // remains. For example, 50 damage with 20 absorbed leaves 30; with 60 absorbed it leaves
        // 1.
        if (absorbed > 0 && stats.TrySpendSp(absorbed)) damage = Math.Max(1, damage - absorbed);
        stats.TakeDamage(damage);
        player.SheetDirty = true;
        player.Send(new HurtMsg { Damage = damage, From = monster.Id });

        if (player.Dead)
        {
            // On death, every monster aimed at this player drops its target.
            player.DeadTime = 0f;
            OnPlayerDeathRank(player);
            foreach (var other in _monsters)
                if (other.TargetPlayer == player.Id) other.TargetPlayer = 0;
        }
    }

    // --- comets ---

    private void UseCometCall(ServerPlayer player, int index)
    {
        var stack = player.Sheet.Inventory[index];
        // An empty slot returns without a reply.
        if (stack == null) return;

        // A field exists only on maps where comet calls are allowed. The cooldown is keyed by
        // character name, not player id.
        var field = CometCallRules.MapAllowed(Level, Kingdom) ? EnsureComets() : null;
        string caller = player.Sheet.Name;
        double wait = _cometCallReady.TryGetValue(caller, out var ready) ? Math.Max(0d, ready - _time) : 0d;
        var request = new CometCallRequest
        {
            ItemId = stack.ItemId,
            Level = Level,
            Kingdom = Kingdom,
            InWar = Wars.IsFighting(player),
            X = player.X,
            Z = player.Z,
            Yaw = player.Yaw,
            Caller = caller,
            WaitLeft = (float)wait,
        };
        // No placement validator is passed when there is no field. The item is consumed and the
        // cooldown set only on an Ok result.
        var (result, comet, x, z) = CometCallRules.Decide(request, field == null ? null : CometCallValidator(),
                                                           _map.InSafeZone, field, _rng);
        if (result != CometCallResult.Ok)
        {
            var code = CometCallRules.Code(result);
            if (!string.IsNullOrEmpty(code)) player.Send(new ErrorMsg { Code = code });
            return;
        }

        player.Sheet.Inventory.RemoveOne(index);
        field.AddCalled(comet, x, z, caller);
        _cometCallReady[caller] = _time + Math.Max(0f, CometData.Settings.CallCooldownSeconds);
        player.SheetDirty = true;
    }

    /// <summary>
    /// Built once and cached for the lifetime of this world.
    /// </summary>
    private Func<float, float, bool> CometCallValidator() =>
        _cometCallValid ??= CometPlacement.Validator(_map, Kingdom, Level, CometPlacement.ExtraBlock(Level, Kingdom));

    /// <summary>The world's comet field, or null when none was built.</summary>
    public CometField Comets => _comets;

    /// <summary>Builds the comet field on first use when the map has comet data; returns it or null.</summary>
    public CometField EnsureComets()
    {
        // Checked only once. A map without comet data keeps returning null without checking again.
        if (!_cometsChecked)
        {
            _cometsChecked = true;
            if (CometData.HasAny(Level, Kingdom))
                _comets = new CometField(CometPlacement.Plan(_map, Kingdom, Level, null), _rng);
        }
        return _comets;
    }
}
