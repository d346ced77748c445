/*
 * GameWorld simulates one channel. SpawnMonsters fills the map from the zones for the current
 * Level, and Join and Leave register players and connect them to the chat, guild, mail and friend
 * hooks. Handle first checks the trade lock, then the duel lock, then routes each client message
 * to its handler. Comets tick with the world and can be hit by attacks and skills. A non-lethal
 * hit summons timed monster waves, and a kill pays experience to the hitter's nearby party.
 * Monsters and players take ids from one shared counter and draw positions and rolls from one
 * random source.
 */
using Obverio.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obverio.Server;

/// <summary>
/// The whole world on one channel: the map, the monsters, the loot, and every player on it.
/// One of these per channel.
/// </summary>
public sealed partial class GameWorld
{
    /// <summary>
    /// Read-only view over the same list that SpawnMonsters and SummonWaves add to and
    /// RemoveSummoned prunes during comet ticks.
    /// </summary>
    public IReadOnlyList<ServerMonster> Monsters => _monsters;
    public IReadOnlyCollection<GroundLoot> Loot => _loot.Values;

    // Players we are simulating, by id.
    private readonly Dictionary<int, ServerPlayer> _players = new();
    /// <summary>
    /// Holds both zone-spawned monsters and comet-summoned ones; the Summoned flag is what lets
    /// RemoveSummoned tell them apart.
    /// </summary>
    private readonly List<ServerMonster> _monsters = new();

    /// <summary>Scratch list of monsters with their distance.</summary>
    private readonly List<(float D, ServerMonster M)> _nearby = new();
    private readonly Dictionary<int, GroundLoot> _loot = new();
    /// <summary>
    /// Zone monsters, comet wave monsters and joining players all draw ids from this one counter,
    /// so within this world their ids never collide with each other.
    /// </summary>
    private int _nextId = 1;

    /// <summary>
    /// Starts at 1 because pack id 0 marks a lone monster in SpawnMonsters.
    /// </summary>
    private int _nextPack = 1;
    /// <summary>
    /// Only groups of more than one monster get an entry, and members[0] is always the one placed
    /// at the pack's anchor point.
    /// </summary>
    private readonly Dictionary<int, List<ServerMonster>> _packs = new(); // pack id -> members

    /// <summary>
    /// Wall clock in Unix seconds for the doctor, injectable so tests need not wait.
    /// </summary>
    public Func<long> DoctorNow { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private readonly List<ServerDuel> _duels = new();
    private readonly List<(int Victim, int Source)> _dots = new();

    /// <summary>Friends and their presence.</summary>
    public FriendDirectory Friends { get; set; } = new();

    public GuildDirectory Guilds { get; set; } = new();

    /// <summary>
    /// The last leadership bonus each player was told, by player id.
    /// </summary>
    private readonly Dictionary<int, LeadershipBonus> _leadSent = new();
    public Func<long> LeadNow { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private readonly List<(float X, float Z)> _veinAnchors = new();
    private readonly Dictionary<int, string> _guildNames = new(); // id -> name

    private readonly Dictionary<int, ServerPartyInvite> _invites = new();
    private readonly List<ServerPioneer> _pioneers = new();

    private readonly List<ServerTrade> _trades = new();

    /// <summary>
    /// Wall clock in Unix seconds for rebirth cooldowns, injectable so tests need not wait.
    /// </summary>
    public Func<long> RebirthNow { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private readonly List<Roamer> _roamers = new();

    /// <summary>
    /// This world's channel number.
    /// </summary>
    public int Channel { get; set; } = 1;

    /// <summary>
    /// Wall clock in Unix seconds for skill cooldowns, injectable so tests need not wait.
    /// </summary>
    public Func<long> SkillNow { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Placed campfires, by id.</summary>
    private readonly Dictionary<int, PlacedCampfire> _campfires = new();

    private readonly Dictionary<string, double> _cometCallReady = new();

    private readonly Dictionary<(int, int, string), double> _pvpEventStamp = new();

    // Chat; the host hands all its worlds one hub, and map chat stays with the players nearby.
    public ChatHub Chat { get; set; } = new();

    private MailDirectory _mail = new();

    /// <summary>The channel's level; it picks the spawn zones.</summary>
    public int Level { get; set; } = 1;

    public event Action<ServerPlayer, MoveRejectReason, float, float> MoveRejected;

    /// <summary>
    /// The constructor only stores the map and random source. SpawnMonsters reads Level, so Level
    /// must be set before monsters are spawned.
    /// </summary>
    public GameWorld(ServerMap map, IRandom rng)
    {
        _map = map;
        _rng = rng;
    }

    public ServerMap Map => _map;

    public double Time => _time;

    public IReadOnlyCollection<ServerPlayer> Players => _players.Values;

    /// <summary>
    /// For each zone slot this either spawns a roamer or tries random spots around the zone centre
    /// until one passes every check. It then places the whole group around that spot and registers
    /// it as a pack when it has more than one member.
    /// </summary>
    public void SpawnMonsters()
    {
        // The GM island gets no monsters at all.
        if (Level == MapLevels.GmIsland) return;
        // One spacing tracker is shared by all zones in this call, so anchors from different zones
        // also keep apart.
        var spacing = new PackSpacing();
        foreach (SpawnZone zone in MonsterData.ZonesFor(Level))
        {
            for (int n = 0; n < zone.Count; n++)
            {
                if (zone.RoamAnywhere)
                {
                    SpawnRoamer(zone, n);
                    continue;
                }
                // If all 300 tries fail, the slot is skipped without error, so a zone can end up
                // with fewer monsters than its Count.
                for (int attempt = 0; attempt < 300; attempt++)
                {
                    float angle = _rng.Next() * MathF.PI * 2f;
                    // Tries 0 to 119 use the full rolled distance, and after that the radius
                    // shrinks by 0.25% per try. At try 200 the factor is 1 - 80*0.0025 = 0.8, and
                    // at the last try, 299, it is 0.5525.
                    float shrink = attempt < 120 ? 1f : MathF.Max(0.55f, 1f - (attempt - 120) * 0.0025f);
                    float dist = zone.RollDistance(_rng.Next()) * shrink;
                    float x = zone.CenterX + MathF.Cos(angle) * dist;
                    float z = zone.CenterZ + MathF.Sin(angle) * dist;
                    // Checks are ordered from cheapest to the walkability test. A spot must lie on
                    // the map, in the zone area, outside safe zones, away from other anchors and
                    // on walkable ground.
                    if (!_map.Inside(x, z) || !zone.InArea(x, z) || _map.InSafeZone(x, z)
                        || !spacing.IsFree(x, z) || !_map.CanWalk(x, z))
                        continue;

                    // Only the anchor is claimed, so followers placed below do not reserve space.
                    spacing.Claim(x, z);
                    int size = zone.GroupSize(_rng);
                    // A lone monster gets pack 0 and no member list, and it does not use up a pack
                    // id.
                    int pack = size <= 1 ? 0 : _nextPack++;
                    List<ServerMonster> members = size > 1 ? new List<ServerMonster>() : null;
                    for (int i = 0; i < size; i++)
                    {
                        float mx = x;
                        float mz = z;
                        // The first member stands on the anchor. Followers get 12 tries on a ring
                        // around it and stay on the anchor spot if every try fails. Follower spots
                        // are checked only for map bounds, safe zone and walkability.
                        if (i > 0)
                        {
                            for (int t = 0; t < 12; t++)
                            {
                                float a = _rng.Next() * MathF.PI * 2f;
                                // If Next yields values from 0 to 1, the ring radius spans 2.5 to
                                // 3.8 units.
                                float r = 2.5f + _rng.Next() * 1.3f;
                                float px = x + MathF.Cos(a) * r;
                                float pz = z + MathF.Sin(a) * r;
                                if (_map.Inside(px, pz) && !_map.InSafeZone(px, pz) && _map.CanWalk(px, pz))
                                {
                                    mx = px;
                                    mz = pz;
                                    break;
                                }
                            }
                        }
                        // The pack id is stored on both the monster and its brain.
                        var monster = new ServerMonster
                        {
                            Id = _nextId++,
                            Brain = new MonsterBrain(zone.MemberInfo(i), zone.WanderRadius, mx, mz, _rng) { PackId = pack },
                            PackId = pack
                        };
                        _monsters.Add(monster);
                        // members is null for lone spawns, so the null-conditional skips them.
                        members?.Add(monster);
                    }
                    if (members != null)
                    {
                        _packs[pack] = members;
                        // When the zone's first team entry is a boss, every other member escorts
                        // members[0], the monster on the anchor.
                        if (zone.HasTeam && zone.Team[0].IsBoss)
                        {
                            for (int e = 1; e < members.Count; e++)
                                members[e].EscortOf = members[0];
                        }
                    }
                    // Stops retrying once the group has been placed.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Places the player at the given spot, or at a map spawn point if that spot is off the map or
    /// not standable. It assigns a fresh id and starting stealth, then registers the player with
    /// each directory.
    /// </summary>
    public ServerPlayer Join(int accountId, CharacterSheet sheet, float x, float z)
    {
        // Inside is checked before CanStand, so CanStand only runs for points on the map.
        if (!_map.Inside(x, z) || !_map.CanStand(x, z))
            (x, z) = _map.FindSpawn();
        var player = new ServerPlayer
        {
            Id = _nextId++,
            AccountId = accountId,
            Sheet = sheet,
            X = x,
            Z = z,
            LastMoveTime = _time,
            Channel = Channel,
            Stealth = StealthSeconds
        };
        // The player goes into _players before the chat, guild, mail and friend hooks run, so
        // those hooks run with the player already listed.
        _players[player.Id] = player;
        Chat.Join(player);
        OnGuildJoin(player);
        OnMailJoin(player);
        OnFriendJoin(player);
        return player;
    }

    /// <summary>
    /// The feature hooks run first, while the player is still in _players and chat, and removal
    /// comes last. Monsters still targeting the player's id are then reset to 0 so none keep
    /// chasing a departed player.
    /// </summary>
    public void Leave(ServerPlayer player)
    {
        OnPlayerLeaving(player);
        OnGuildLeaving(player);
        OnFriendLeaving(player);
        Wars.OnLeaving(player);
        Chat.Leave(player);
        _players.Remove(player.Id);
        foreach (var monster in _monsters)
            if (monster.TargetPlayer == player.Id) monster.TargetPlayer = 0;
    }

    /// <summary>
    /// An open trade takes precedence over a duel: a trade-locked message gets the "locked" notice
    /// even if a duel would also block it. Message types with no case fall through and are ignored.
    /// </summary>
    public void Handle(ServerPlayer player, ClientMsg message)
    {
        var trade = player.Trade;
        if (trade != null && trade.Open && IsTradeLocked(message))
        {
            Notice(player, "locked", "");
            return;
        }
        if (InActiveDuel(player) && IsDuelLocked(message))
        {
            Fail(player, "duel_locked");
            return;
        }
        switch (message)
        {
            case DuelMsg duel: HandleDuel(player, duel); break;
            case FriendMsg friend: HandleFriend(player, friend); break;
            case MoveMsg move: HandleMove(player, move); break;
            // An attack cancels any pending leave and interrupts mining before it is resolved.
            case AttackMsg attack:
                CancelLeave(player);
                CancelMining(player, true);
                HandleAttack(player, attack);
                break;
            case SkillMsg skill:
                // The mount check comes first, so a skill refused while riding does not cancel
                // leaving or mining.
                if (RidingBlocks(player, "mount_no_skill")) break;
                CancelLeave(player);
                CancelMining(player, true);
                HandleSkill(player, skill);
                break;
            case LeaveRequestMsg leave: HandleLeaveRequest(player, leave); break;
            case LeaveCancelMsg: CancelLeave(player); break;
            case ChannelSwitchMsg channelSwitch: HandleChannelSwitch(player, channelSwitch); break;
            case UseItemMsg use: HandleUse(player, use); break;
            case UnequipMsg unequip: HandleUnequip(player, unequip); break;
            case MoveItemMsg moveItem: HandleMoveItem(player, moveItem); break;
            case PickupMsg pickup: HandlePickup(player, pickup); break;
            case DropItemMsg drop: HandleDropItem(player, drop); break;
            case ChatSendMsg chat: HandleChat(player, chat); break;
            case ReviveMsg revive: HandleRevive(player, revive); break;
            case RescueMsg: HandleRescue(player); break;
            case PartyInviteMsg invite: HandlePartyInvite(player, invite); break;
            case PartyAnswerMsg answer: HandlePartyAnswer(player, answer); break;
            case PartyLeaveMsg: RemoveFromParty(player, null); break;
            case PartyKickMsg kick: HandlePartyKick(player, kick); break;
            case PartyPingMsg partyPing: HandlePartyPing(player, partyPing); break;
            case DmSendMsg dmSend: HandleDmSend(player, dmSend); break;
            case DmQueryMsg dmQuery: HandleDmQuery(player, dmQuery); break;
            case BlockListMsg blockList: HandleBlockList(player, blockList); break;
            case ShopBuyMsg buy: HandleShopBuy(player, buy); break;
            case ShopSellMsg sell: HandleShopSell(player, sell); break;
            case UpgradeMsg upgrade: HandleUpgrade(player, upgrade); break;
            case PortalMsg portal: HandlePortal(player, portal); break;
            case TeleporterTravelMsg travel: HandleTeleporter(player, travel); break;
            case QuestAcceptMsg questAccept: HandleQuestAccept(player, questAccept); break;
            case QuestTurnInMsg questTurnIn: HandleQuestTurnIn(player, questTurnIn); break;
            case QuestTalkMsg questTalk: HandleQuestTalk(player, questTalk); break;
            case QuestReachedMsg questReached: HandleQuestReached(player, questReached); break;
            case ClassChooseMsg classChoose: HandleClassChoose(player, classChoose); break;
            case StorageMsg storage: HandleStorage(player, storage); break;
            case DoctorMsg doctor: HandleDoctor(player, doctor); break;
            case RebirthDoMsg rebirth: HandleRebirth(player, rebirth); break;
            case StatSpendMsg statSpend: HandleStatSpend(player, statSpend); break;
            case PrestigeShowMsg prestigeShow: HandlePrestigeShow(player, prestigeShow); break;
            case BestiaryTeleportMsg bestiaryTeleport: HandleBestiaryTeleport(player, bestiaryTeleport); break;
            case PrestigeClaimMsg prestigeClaim: HandlePrestigeClaim(player, prestigeClaim); break;
            case MailMsg mail: HandleMail(player, mail); break;
            case MountSelectMsg mountSelect: HandleMountSelect(player, mountSelect); break;
            case MountRideMsg mountRide: HandleMountRide(player, mountRide); break;
            case MountCageMsg mountCage: HandleMountCage(player, mountCage); break;
            case MountCallMsg: HandleMountCall(player); break;
            case TransformEndMsg: HandleTransformEnd(player); break;
            case ItemShopMsg itemShop: HandleItemShop(player, itemShop); break;
            case ApplyItemMsg applyItem: HandleApplyItem(player, applyItem); break;
            case KingdomChangeMsg or RenameMsg: HandleEffectMessage(player, message); break;
            case ShowItemMsg showItem: HandleShowItem(player, showItem); break;
            case SkillLearnMsg or SkillItemMsg or SkillTeacherResetMsg: HandleSkillLevels(player, message); break;
            case FishCastMsg or FishHoldMsg or FishReelMsg or FishCancelMsg or FishKillMsg or FishGrillMsg
                or CampfirePlaceMsg or RodUpgradeMsg:
                HandleFishing(player, message);
                break;
            case MineStartMsg or MineCancelMsg or PickUpgradeMsg: HandleMining(player, message); break;
            case TradeMsg tradeMsg: HandleTrade(player, tradeMsg); break;
            case LeadRoleMsg leadRole: HandleLeadRole(player, leadRole); break;
            case GuildMsg guild: HandleGuild(player, guild); break;
            case GuildBankMsg guildBank: HandleGuildBank(player, guildBank); break;
            // Closing the guild bank only clears the watching flag and sends nothing.
            case GuildBankCloseMsg: player.BankWatching = false; break;
            case GuildSkillMsg guildSkill: HandleGuildSkills(player, guildSkill); break;
            case GuildWarMsg war: HandleWar(player, war); break;
            // The pong echoes the client's stamp and adds the real server clock in milliseconds,
            // not any of the injectable clocks.
            case PingMsg ping:
                player.Send(new PongMsg { T = ping.T, ServerTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                break;
        }
    }

    // Comets: ticked alongside monsters, struck through the attack and skill
    // paths, and a kill pays every party member in reach.

    private void TickComets(float dt)
    {
        // The comet field is created lazily on the first tick with at least one player. After
        // that, if _cometsChecked is set and the field is still null, every tick returns early
        // without calling EnsureComets again.
        if (_comets == null)
        {
            if (_cometsChecked || _players.Count == 0) return;
            EnsureComets();
            if (_comets == null) return;
        }
        // PlayerNear is passed so the field can ask whether a living player is within a range of a
        // point.
        _comets.Tick(dt, PlayerNear);
        // Summoned wave monsters age only while a comet field exists.
        RemoveSummoned(dt);
    }

    /// <summary>
    /// Every summoned monster ages by dt, and dead ones also count time since death. One is removed
    /// once it has been dead for WaveDeadSeconds or has existed for WaveLifetimeSeconds, whichever
    /// comes first.
    /// </summary>
    private void RemoveSummoned(float dt)
    {
        bool any = false;
        foreach (var monster in _monsters)
        {
            if (!monster.Summoned) continue;
            any = true;
            monster.SummonedAge += dt;
            if (!monster.Brain.IsAlive) monster.DeadFor += dt;
        }
        // The RemoveAll pass is skipped when no summoned monster exists.
        if (any)
        {
            CometSettingsDto settings = CometData.Settings;
            _monsters.RemoveAll(m => m.Summoned
                && (m.DeadFor >= settings.WaveDeadSeconds || m.SummonedAge >= settings.WaveLifetimeSeconds));
        }
    }

    /// <summary>
    /// Runs after each non-lethal comet hit. For every wave the comet reports as due, it rolls
    /// monster groups and spawns each monster at a WaveSpot with a wander radius of 4. Aggressive
    /// waves target and alert on the player who struck.
    /// </summary>
    private void SummonWaves(ServerPlayer player, CometInstance comet)
    {
        if (!CometWaves.MapHasMonsters(Level)) return;
        CometDto dto = comet.Info.Dto;
        foreach (int wave in CometWaves.Due(comet))
        {
            foreach (CometWaveDto group in CometWaves.RollGroups(comet.Info, wave, _rng))
            {
                MonsterInfo info = MonsterData.Get(group.Monster);
                for (int i = 0; i < group.Count; i++)
                {
                    var (x, z) = WaveSpot(comet, dto);
                    var monster = new ServerMonster
                    {
                        Id = _nextId++,
                        Brain = new MonsterBrain(info, 4f, x, z, _rng),
                        Summoned = true
                    };
                    _monsters.Add(monster);
                    if (dto.WaveAggressive)
                    {
                        monster.TargetPlayer = player.Id;
                        monster.Brain.Alert();
                    }
                }
            }
        }
    }

    private (float X, float Z) WaveSpot(CometInstance comet, CometDto dto)
    {
        // The band is clamped so min is never negative and max is at least half a unit beyond min.
        // For example, a min of 3 and a max of 2 become 3 and 3.5.
        float min = Math.Max(0f, dto.WaveMinDistance);
        float max = Math.Max(min + 0.5f, dto.WaveMaxDistance);
        for (int attempt = 0; attempt < 12; attempt++)
        {
            float angle = _rng.Next() * MathF.PI * 2f;
            float dist = min + _rng.Next() * (max - min);
            float x = comet.X + MathF.Cos(angle) * dist;
            float z = comet.Z + MathF.Sin(angle) * dist;
            if (_map.Inside(x, z) && _map.CanWalk(x, z) && !_map.InSafeZone(x, z))
                return (x, z);
        }
        // After 12 failed tries the monster appears on the comet's own position, which is not
        // checked for walkability.
        return (comet.X, comet.Z);
    }

    private bool PlayerNear(float x, float z, float range)
    {
        // Dead players never count, and the range test is strict, so a player exactly at range is
        // not near.
        foreach (var player in _players.Values)
            if (!player.Dead && Distance(player.X, player.Z, x, z) < range) return true;
        return false;
    }

    /// <summary>
    /// Returns null when there is no field yet or the id is not in the comet id range, so callers
    /// can test one value.
    /// </summary>
    private CometInstance FindComet(int id) => CometField.IsId(id) ? _comets?.Find(id) : null;

    private float ReachForComet(ServerPlayer player, CometInstance comet)
    {
        bool ranged = CombatRules.IsRanged(player.Sheet.Class, CombatRules.WeaponKindOf(player.Sheet.Equipment));
        // Melee reach is 4 plus the comet's hit radius; for example, a radius of 1.5 gives 5.5.
        return (ranged ? RangedReach : 4f) + comet.Info.HitRadius;
    }

    /// <summary>
    /// Comet attacks are checked in order: alive, cooldown, then range. Each refusal adds a 0.5
    /// strike and an error code, and nothing is spent on a refused attack.
    /// </summary>
    private void HandleCometAttack(ServerPlayer player, AttackMsg attack)
    {
        var comet = FindComet(attack.Target);
        if (player.Dead || comet == null || !comet.Alive) return;
        if (player.AttackReadyIn > AttackTolerance)
        {
            Strike(player, 0.5f);
            player.Send(new ErrorMsg { Code = "cooldown" });
            return;
        }
        if (Distance(player.X, player.Z, comet.X, comet.Z) > ReachForComet(player, comet))
        {
            Strike(player, 0.5f);
            player.Send(new ErrorMsg { Code = "range" });
            return;
        }
        var sheet = player.Sheet;
        float interval = CombatRules.AttackInterval(sheet.Class,
            sheet.Equipment.BonusTotal("attack_speed") + sheet.Stats.ExtraAttackSpeed,
            CombatRules.IsTwoHanded(sheet.Equipment), CombatRules.WeaponKindOf(sheet.Equipment));
        // A negative ready time is clamped to 0 before adding the interval, so idle time does not
        // bank extra swings. For example, -0.3 plus an interval of 1.2 gives 1.2, while 0.1,
        // inside the tolerance, gives 1.3.
        player.AttackReadyIn = Math.Max(player.AttackReadyIn, 0f) + interval;
        player.SinceCombat = 0f;
        player.BreakProtection();
        // The comet takes the direct hit, and SwingAround then handles the swing around the
        // comet's position with the same factor.
        ResolveCometHit(player, comet, AttackFactor(player));
        SwingAround(player, comet.X, comet.Z, AttackFactor(player), comet.Id);
    }

    /// <summary>
    /// Adds comet damage to whatever SkillOnObjectives already dealt. Projectile skills hit only
    /// their chosen comet within range, plus hit radius and melee slack. Other skills test every
    /// live comet against the skill shape.
    /// </summary>
    private int SkillOnComets(ServerPlayer player, SkillMsg message, SkillInfo skill, float factor)
    {
        int total = SkillOnObjectives(player, message, skill, factor);
        CometField field = _comets;
        if (field == null) return total;
        if (SkillDatabase.ProjectileOf(skill.Id).HasValue)
        {
            var target = FindComet(message.Target);
            if (target != null && target.Alive
                && Distance(player.X, player.Z, target.X, target.Z) <= skill.Range + target.Info.HitRadius + MeleeSlack)
                total += ResolveCometHit(player, target, factor, true);
            return total;
        }
        // Rotates each comet's offset by the player's yaw into the skill shape's local frame; at
        // yaw 0, sin is 0 and cos is 1, so the offset is unchanged.
        float sin = MathF.Sin(player.Yaw);
        float cos = MathF.Cos(player.Yaw);
        foreach (var comet in field.All)
        {
            if (!comet.Alive) continue;
            float dx = comet.X - player.X;
            float dz = comet.Z - player.Z;
            if (HitShapes.InSkillShape(skill, dx * cos - dz * sin, dx * sin + dz * cos, comet.Info.HitRadius))
                total += ResolveCometHit(player, comet, factor, true);
        }
        return total;
    }

    private int ResolveCometHit(ServerPlayer player, CometInstance comet, float multiplier, bool isSkill = false)
    {
        CharacterSheet sheet = player.Sheet;
        Equipment equipment = sheet.Equipment;
        CharacterStats stats = sheet.Stats;
        int attack = CombatRules.EffectiveAttack(stats, sheet.Class, CombatRules.WeaponKindOf(equipment), isSkill);
        // The crit roll and the transform damage factor apply before defense, and AfterDefense
        // then reduces the raw value.
        var (raw, crit) = CombatRules.HeroHit(attack, multiplier * TransformRules.DamageFactor(sheet.Transform),
            0f, stats.CritChance, _rng);
        int damage = MonsterRank.AfterDefense(raw, comet.Info.Defense);
        // The damage call reports whether the comet died. The last attacker and the per-player
        // damage tally are recorded even on the killing blow.
        bool killed = _comets.Damage(comet, damage);
        comet.LastAttacker = player.Id;
        comet.Damage.Add(player.Id, damage);
        Broadcast(new HitMsg { Target = comet.Id, Attacker = player.Id, Damage = damage, Crit = crit, Killed = killed },
            comet.X, comet.Z);
        // Healing adds life drain from gear and rebirth to a leadership heal roll, and it only
        // applies if the attacker is still alive.
        int heal = CombatRules.LifeDrain(damage, equipment.BonusTotal("dmg_to_hp") + stats.RebirthLifesteal)
            + LeadershipRules.HealOnHit(damage, stats.LeadHealChance, _rng);
        if (heal > 0 && !player.Dead) stats.Heal(heal);
        if (CombatRules.Chance(equipment.BonusTotal("mana_steal"), _rng))
            stats.RestoreSp(CombatRules.ManaSteal(damage));
        // A hit either kills and pays out or summons waves, never both, so the killing blow spawns
        // no wave.
        if (killed) RewardComet(player, comet);
        else SummonWaves(player, comet);
        player.SheetDirty = true;
        return damage;
    }

    /// <summary>
    /// If the killer is in a war fight, nobody is rewarded. Otherwise the killer and living party
    /// members within ShareRange share the kill, and anyone in a war fight is then dropped before
    /// experience is split.
    /// </summary>
    private void RewardComet(ServerPlayer player, CometInstance comet)
    {
        if (Wars.IsFighting(player)) return;
        CometInfo info = comet.Info;
        var sharers = new List<ServerPlayer> { player };
        if (player.Party != null)
        {
            foreach (var member in player.Party.Members)
            {
                if (!ReferenceEquals(member, player) && !member.Dead
                    && Distance(member.X, member.Z, comet.X, comet.Z) <= ShareRange)
                    sharers.Add(member);
            }
        }
        sharers.RemoveAll(Wars.IsFighting);
        foreach (var sharer in sharers)
        {
            bool bonus = CombatRules.Chance(sharer.Sheet.Equipment.BonusTotal("exp_chance"), _rng);
            // sharers.Count is taken after the war filter, so only the players actually paid
            // divide the kill.
            long exp = CombatRules.KillExp(info.Loot.Exp, info.Level, sharer.Sheet.Stats.Level, sharers.Count, bonus);
            sharer.Sheet.Stats.AddExp(BoostRules.KillExpGain(exp, sharer.Sheet.Boosts, sharer.Sheet.Inventory));
            sharer.Sheet.Quests.OnKill(info.NameKey);
            PrestigeRules.CountEvent(sharer.Sheet, "comet");
            sharer.SheetDirty = true;
        }
        // Loot goes through the killing player, regardless of how many sharers were paid.
        DistributeCometLoot(player, comet);
    }

    private void AddCometsTo(SnapMsg snapshot, ServerPlayer player)
    {
        if (_comets == null) return;
        foreach (var comet in _comets.All)
        {
            // The negated comparison also skips a NaN distance. Only live comets within view
            // radius are sent.
            if (!comet.Alive || !(Distance(player.X, player.Z, comet.X, comet.Z) <= Net.ViewRadius)) continue;
            // Age is sent only while the comet is rising, plus half a second, and is null
            // afterwards.
            bool rising = comet.Age < CometData.Settings.RiseSeconds + 0.5f;
            snapshot.Comets.Add(new CometState
            {
                Id = comet.Id,
                Kind = comet.Info.Id,
                X = comet.X,
                Z = comet.Z,
                Hp = comet.Hp,
                Age = rising ? comet.Age : null
            });
        }
    }

    // DMs.
    private ServerPlayer FindAnywhere(string name)
    {
        // Names are trimmed, and empty names or names over 32 characters are rejected. The
        // case-insensitive search runs over the chat hub's full player list, so players on other
        // worlds sharing that hub are found too.
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 32) return null;
        return Chat.Everyone.FirstOrDefault(other => string.Equals(other.Sheet.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private void HandleDmSend(ServerPlayer player, DmSendMsg message)
    {
        // The text is stripped before trimming, so a message that is empty after stripping is
        // dropped without using a chat token.
        string to = (message.To ?? "").Trim();
        string text = TextSafety.Strip(message.Text).Trim();
        if (to.Length == 0 || text.Length == 0) return;
        // Truncation happens after the rate check inputs are settled, and long text is cut to
        // MaxChatLength, not refused.
        if (text.Length > MaxChatLength) text = text[..MaxChatLength];
        // Same bucket as local chat — a DM costs the same to send.
        if (player.ChatTokens < 1f) { Strike(player, 0.5f); Fail(player, "chat_rate"); return; }
        // The token is spent before the lookup, so a DM to an unknown name or to oneself still
        // costs one.
        player.ChatTokens -= 1f;
        var target = FindAnywhere(to);
        // Unknown names and DMs to oneself are echoed back as undelivered, using the name as the
        // sender typed it.
        if (target is null || ReferenceEquals(target, player))
        {
            player.Send(new DmSentMsg { To = to, Text = text, Delivered = false });
            return;
        }
        // The sender gets Delivered = true before the block check, so a block by the target is not
        // visible to them.
        player.Send(new DmSentMsg { To = target.Sheet.Name, Text = text, Delivered = true });
        bool blocked;
        // The target's Blocked set is locked while read and is matched against the lowercased
        // sender name.
        lock (target.Blocked) blocked = target.Blocked.Contains(player.Sheet.Name.ToLowerInvariant());
        if (!blocked)
            target.Send(new DmMsg { From = player.Sheet.Name, Text = text,
                Kingdom = player.Sheet.Kingdom, HasKingdom = true });
    }
}
