/*
 * Runs guild-versus-guild wars from a leader's challenge through acceptance, an announcement
 * countdown, a join window and a timed running phase, and finishes with a result. Wars are stored
 * in three maps behind one lock: by war id, by guild id, and by lowercase character name to war
 * and side. Public entry points take the lock and then call private helpers, which take no lock
 * and assume it is already held. Kinds that use a map get a WarArena when running begins.
 * Participants are moved into the arena with their origin remembered, and End sends them back. End
 * then applies rank changes, records non-cancelled results in history and in an unsaved queue that
 * TakeFinished drains, and notifies both guilds.
 */
using System.Linq;
using Obverio.Shared.Protocol;

namespace Obverio.Shared.Directory;

/// <summary>
/// 길드끼리의 전쟁. 신청 → 수락 → 예고 → 참가 모집 → 진행 → 결과 의 흐름을 맡는다.
///
/// 한 길드는 한 번에 한 전쟁에만 들 수 있다 — 어느 쪽이든 전쟁 중이면 신청이 거절된다.
/// 전쟁 중에 상대를 죽이거나 지형전 목표를 부수면 점수가 오르고, 시간이 다 되면 점수로 승패를 가른다.
/// 한쪽 참가자가 모두 빠진 채 정해진 시간이 지나면 그쪽의 기권패다.
///
/// 지도를 쓰는 종류(깃발·방패·섬멸·타임어택)는 참가자를 전투 지형으로 옮겼다가, 끝나면 원래 자리로 돌려보낸다.
/// </summary>
public sealed class GuildWarDirectory
{
    /// <summary>
    /// Supplies the clock, membership, leadership, fighter counts and message delivery; war state
    /// itself lives only in this class.
    /// </summary>
    readonly GuildDirectory _guilds;
    /// <summary>
    /// One lock covers every collection here; the private helpers below rely on a public caller
    /// already holding it.
    /// </summary>
    readonly object _gate = new();

    // 순간이동 전에 어디 있었는지 — 전투가 끝나면 거기로 돌려보낸다.
    readonly Dictionary<string, (int MapLevel, float X, float Z)> _origins = new();

    // 지형전 참가자가 들어간 방 채널.
    readonly Dictionary<string, int> _roomChannels = new();
    /// <summary>
    /// Returns a room only while the name is still a participant and has a room entry; otherwise 0.
    /// Both lookups lower-case the name to match KeyOf.
    /// </summary>
    public int RoomChannelOf(string nameKey) { lock (_gate) return _byKey.ContainsKey(nameKey.ToLowerInvariant()) && _roomChannels.TryGetValue(nameKey.ToLowerInvariant(), out var c) ? c : 0; }

    /// 진행 중인 지형전이 하나라도 있는가.
    public bool HasArenaWars { get { lock (_gate) return _wars.Values.Any(w => w.Arena != null && w.Phase is WarPhase.Running); } }
    /// 그 방 채널을 쓰는 지형전이 있는가.
    public bool IsRoomActive(int channel) { lock (_gate) return _wars.Values.Any(w => w.Arena != null && w.Arena.RoomChannel == channel); }

    /// 지형전 목표의 id 인가.
    public static bool IsObjectiveId(int id) => WarArena.IsObjectiveId(id);

    /// 이 사람이 지형전에서 관전자가 되었는가.
    public bool IsSpectator(ServerPlayer player)
    {
        // The null-conditional plus == true makes wars without an arena report false rather than
        // throw.
        lock (_gate) return _byKey.TryGetValue(KeyOf(player), out var hit) && hit.War.Arena?.Spectators.Contains(KeyOf(player)) == true;
    }

    /// 지형전에서 어느 쪽인지 (0/1). 지형전 밖이면 -1.
    public int ArenaSideOf(ServerPlayer player)
    {
        // SideIndex compares the side by reference with war.A, so A gives 0 and B gives 1.
        lock (_gate) return _byKey.TryGetValue(KeyOf(player), out var hit) && hit.War.Arena != null ? SideIndex(hit.War, hit.Side) : -1;
    }

    /// 이동속도 계수 — 깃발을 든 사람은 60% 로 간다.
    public float MoveFactor(ServerPlayer player)
    {
        lock (_gate)
        {
            // Anyone outside an arena war moves at full speed; the empty-count test skips the name
            // lookup when nobody is fighting.
            if (_byKey.Count == 0 || !_byKey.TryGetValue(KeyOf(player), out var hit) || hit.War.Arena is not { } arena) return 1f;
            var key = KeyOf(player);
            // Only carrying a Flag objective slows the player; other objective types never set a
            // carrier here.
            return arena.Objectives.Any(o => o.Type == WarObjectiveType.Flag && o.Carrier == key) ? 0.6f : 1f;
        }
    }

    /// 지형전 안에서 나타날 자리.
    /// 지형전 밖이면 null — 일반 접속이다.
    public (float X, float Z)? ArenaSpawnOf(ServerPlayer player)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            if (!_byKey.TryGetValue(key, out var hit) || hit.War.Arena is not { } arena) return null;
            // The slot is 1 + |hash % 24|, so it stays within 1..24; for example a remainder of -5
            // gives slot 6. Because string hashes are randomized per process in .NET, the slot is
            // stable only while the process runs.
            return GuildArenaSite.SpawnFor(arena.Level, SideIndex(hit.War, hit.Side), 1 + Math.Abs(key.GetHashCode() % 24));
        }
    }

    /// 지형전으로 옮겨 오는 중이라는 표시를 한 번 꺼낸다.
    public bool TakeArrival(ServerPlayer player)
    {
        // HashSet.Remove returns true only once, so the arrival flag is consumed by the first call
        // until TeleportIn adds the key again.
        lock (_gate) return _byKey.TryGetValue(KeyOf(player), out var hit) && hit.War.Arena?.Arriving.Remove(KeyOf(player)) == true;
    }

    /// 지형전 목표 목록 — 새로 들어오는 사람도 어느 쪽이 자기 진영인지 알아야
    /// 자기 거점을 공격하지 않는다.
    public WarObjectivesMsg ObjectivesFor(ServerPlayer player)
    {
        // Returns null, which the null-forgiving operator hides, when the player is not in an
        // arena war, so callers must check the result.
        lock (_gate)
            return _byKey.TryGetValue(KeyOf(player), out var hit) && hit.War.Arena is { } arena
                ? ObjectivesOf(hit.War, arena, SideIndex(hit.War, hit.Side)) : null!;
    }

    /// <summary>
    /// The list is built per side, and OwnSide tells each client which side's objectives are its
    /// own.
    /// </summary>
    static WarObjectivesMsg ObjectivesOf(GuildWarLive war, WarArena arena, int ownSide) => new()
    {
        Id = war.Id,
        OwnSide = ownSide,
        Items = arena.Objectives.Select(o => o.ToView()).ToList(),
    };

    /// <summary>
    /// Called from StartRunning with the lock held; creates the arena, sets up the objectives for
    /// the war kind, then moves registered online participants in.
    /// </summary>
    void BeginArena(GuildWarLive war, long now)
    {
        var arena = new WarArena(war.Kind, war.Id);
        war.Arena = arena;
        switch (war.Kind)
        {
            case WarKind.Flags:
                // Flags: each side gets one flag, placed at that side's start point.
                for (var side = 0; side < 2; side++)
                {
                    var (x, z) = GuildArenaSite.StartPoint(arena.Level, side);
                    arena.Add(WarObjectiveType.Flag, side, -1, x, z);
                }
                break;
            case WarKind.Shield:
                // Shield is played in two rounds; a random attacker is chosen, and the first round
                // lasts 180 clock units.
                arena.Rounds = 2;
                arena.AttackerSide = arena.Rng.Next(2);
                arena.RoundEndsAt = now + 180;
                arena.Add(WarObjectiveType.Shield, 0, 0, 0, 0);
                PlaceShield(arena);
                break;
            case WarKind.Annihilation:
                for (var i = 0; i < 3; i++)
                {
                    var cannon = arena.Add(WarObjectiveType.Cannon, -1, -1, 0, 0);
                    // A NaN X never compares within 0.1 of any spot, so on first placement the
                    // "just destroyed here" exclusion in PlaceAnnihilation matches nothing.
                    cannon.X = float.NaN; // 배치가 위치를 정한다 — 같은 위치에 겹쳐 놓지 않는다
                    PlaceAnnihilation(arena, cannon);
                }
                break;
            case WarKind.TimeAttack:
                for (var side = 0; side < 2; side++)
                foreach (var (x, z) in GuildArenaSite.TimeAttackSpots(arena.Level, side))
                {
                    var tower = arena.Add(WarObjectiveType.Tower, side, side, x, z);
                    // Every TimeAttack tower starts at 5000 HP; Destroyed ends the war when a side
                    // reaches three destroyed towers.
                    tower.Hp = tower.MaxHp = 5000;
                }
                break;
            default:
                break;
        }

        // 참가 등록한 사람 가운데 접속해 있는 사람을 모두 전투 지형으로 옮긴다.
        foreach (var (side, idx) in new (GuildWarSide Side, int Index)[] { (war.A, 0), (war.B, 1) })
            foreach (var p in _guilds.OnlineMembers(side.GuildId))
                if (side.Participants.Contains(KeyOf(p))) TeleportIn(war, p, SideIndex(war, side));

        // Dirty forces the next TickArena to push objectives, and bySide -1 marks the round_start
        // notice as Own for both sides.
        arena.Dirty = true;
        SendNotice(war, "round_start", "", arena.Round, -1);
    }

    /// <summary>
    /// The defending side is 1 - AttackerSide. The shield sits 14 units from the defender's start
    /// point, toward +X for side 0 and -X for side 1. Example: attacker 1 gives zone 0 and a shield
    /// at start.x + 14. HP and Active are reset on every call, so each round starts with a fresh
    /// shield.
    /// </summary>
    static void PlaceShield(WarArena arena)
    {
        var shield = arena.Objectives.First(o => o.Type == WarObjectiveType.Shield);
        var zone = 1 - arena.AttackerSide;
        var (zx, zz) = GuildArenaSite.StartPoint(arena.Level, zone);
        shield.X = zx + (zone == 0 ? 14 : -14); shield.Z = zz; shield.Owner = zone;
        shield.Attackers = arena.AttackerSide;
        shield.Hp = shield.MaxHp = 6000;
        shield.Active = true;
    }

    /// <summary>
    /// Chooses a random spot that is not held by another active objective and is not the spot this
    /// objective just left. The site must offer enough spots for the filtered list to be non-empty
    /// when the index lookup runs.
    /// </summary>
    static void PlaceAnnihilation(WarArena arena, WarObjective objective)
    {
        // 지금 놓인 목표가 있는 자리와 방금 부서진 자리에는 새 목표를 놓지 않는다
        var free = GuildArenaSite.AnnihilationSpots(arena.Level)
            .Where(spot => !arena.Objectives.Any(o => o != objective && o.Active && Math.Abs(o.X - spot.X) < 0.1f && Math.Abs(o.Z - spot.Z) < 0.1f)
                        && !(Math.Abs(objective.X - spot.X) < 0.1f && Math.Abs(objective.Z - spot.Z) < 0.1f))
            .ToList();
        var spot = free[arena.Rng.Next(free.Count)];
        objective.X = spot.X; objective.Z = spot.Z;
        objective.Points = spot.Points;
        // Type and HP follow the chosen spot's points, so a respawned objective can come back as a
        // different type.
        objective.Type = WarArenaConfig.TypeForPoints(spot.Points);
        objective.Hp = objective.MaxHp = WarArenaConfig.HpFor(objective.Type);
        objective.Active = true;
    }

    /// <summary>
    /// Takes a spawn slot from SpawnCount[side]++, so each side's arrivals fan out across
    /// successive slots. The current map and position are recorded so ReturnAll or LeaveArena can
    /// send the player back.
    /// </summary>
    void TeleportIn(GuildWarLive war, ServerPlayer player, int side)
    {
        var arena = war.Arena!;
        var key = KeyOf(player);
        // 이미 전투 지형의 같은 방에 있으면 다시 옮기지 않는다.
        if (GuildArenaSite.Is(player.Sheet.MapLevel) && _roomChannels.TryGetValue(key, out var room) && room == arena.RoomChannel) return;
        var (x, z) = GuildArenaSite.SpawnFor(arena.Level, side, arena.SpawnCount[side]++);
        _origins[key] = (player.Sheet.MapLevel, player.X, player.Z);
        _roomChannels[key] = arena.RoomChannel;
        arena.Arriving.Add(key);
        // WarTransfer tells OnLeaving that the coming world exit is this move, so the player stays
        // a participant.
        player.WarTransfer = true;
        player.TravelStarted = false;
        player.Travel = new TravelRequest(arena.Level, x, z, true, 0L);
    }

    /// <summary>
    /// Must run before RemoveWar, which clears Participants. Only online participants still on an
    /// arena map are sent home, but origin and room entries are dropped for every participant,
    /// including those offline.
    /// </summary>
    void ReturnAll(GuildWarLive war)
    {
        // 양쪽 참가자를 모두 본다 — 아직 전투 지형에 있는 사람은 원래 자리로 돌려보낸다
        foreach (var side in new[] { war.A, war.B })
        {
            foreach (var p in _guilds.OnlineMembers(side.GuildId))
            {
                var key = KeyOf(p);
                if (side.Participants.Contains(key) && _origins.TryGetValue(key, out var origin) && GuildArenaSite.Is(p.Sheet.MapLevel))
                {
                    p.WarTransfer = true;
                    p.TravelStarted = false;
                    p.Travel = new TravelRequest(origin.MapLevel, origin.X, origin.Z, true, 0L);
                }
            }
            foreach (var key in side.Participants) { _origins.Remove(key); _roomChannels.Remove(key); }
        }
    }

    // ---- 지형전 진행 ------------------------------------------------------

    public string? HitObjective(ServerPlayer player, int objectiveId, int damage, float reach)
    {
        // Returns null on success or an error code. Checks run in order: in a running arena war,
        // not a spectator, target active and not a flag, target attackable by this side, and
        // within reach.
        lock (_gate)
        {
            var key = KeyOf(player);
            if (!_byKey.TryGetValue(key, out var hit) || hit.War.Phase != WarPhase.Running || hit.War.Arena is not { } arena) return "war_no_arena";
            if (arena.Spectators.Contains(key)) return "war_spectator";
            var objective = arena.Find(objectiveId);
            if (objective is not { Active: true } || objective.Type == WarObjectiveType.Flag) return "war_no_target";
            var war = hit.War;
            var side = SideIndex(war, hit.Side);
            if (objective.Attackers != -1 && objective.Attackers != side) return "war_not_yours";

            // Reach gets 1.6 units of slack; for example reach 2 accepts a target 3.5 away (3.5 ≤
            // 3.6).
            if (Dist(player.X, player.Z, objective.X, objective.Z) > reach + 1.6f) return "range";

            var now = Now;
            // Every hit removes at least 1 HP, even when damage is zero or negative.
            objective.Hp -= Math.Max(1, damage);
            arena.Dirty = true;
            if (objective.Hp <= 0)
            {
                // HP is clamped at 0 so the view never shows a negative value.
                objective.Hp = 0;
                Destroyed(war, arena, objective, hit.Side, side, now);
            }
            if (!_wars.ContainsKey(war.Id)) return null; // 제한·이김·비김 이 나면 전쟁은 사라진다
            // Pushes from hits are throttled to one per clock unit; any skipped change stays Dirty
            // and is picked up by TickArena.
            if (now - arena.LastPush >= 1) PushObjectives(war, arena, now);
            return null;
        }
    }

    /// <summary>
    /// Scores a destroyed objective according to the war kind. Annihilation adds the objective's
    /// points and schedules a respawn 8 units later. TimeAttack counts destroyed towers. Shield
    /// ends the round for the attackers. Other kinds fall through without effect.
    /// </summary>
    void Destroyed(GuildWarLive war, WarArena arena, WarObjective objective, GuildWarSide side, int sideIndex, long now)
    {
        switch (war.Kind)
        {
            case WarKind.Annihilation:
                side.Score += objective.Points;
                objective.Active = false;
                objective.RespawnAt = now + 8;
                war.Dirty = true;
                SendNotice(war, "target_destroyed", side.Name, objective.Points, sideIndex);
                CheckLimit(war, side, now);
                break;
            case WarKind.TimeAttack:
                side.Score += 1;
                objective.Active = false;
                war.Dirty = true;
                SendNotice(war, "target_destroyed", side.Name, side.Score, sideIndex);
                // Three destroyed towers win outright, whatever the time left.
                if (side.Score >= 3) End(war, sideIndex == 0 ? WarOutcome.A : WarOutcome.B, false, now);
                break;
            case WarKind.Shield:
                objective.Active = false;
                SendNotice(war, "target_destroyed", side.Name, 0, sideIndex);
                EndRound(war, arena, arena.AttackerSide, now);
                break;
        }
    }

    /// <summary>
    /// Shield and TimeAttack are excluded because they end through rounds or tower counts. The
    /// _wars check keeps a war that has already ended from being ended twice.
    /// </summary>
    void CheckLimit(GuildWarLive war, GuildWarSide side, long now)
    {
        var limit = LimitOf(war);
        // LimitOf falls back to the kind's default when PointLimit is 0. A limit of 0 after that
        // fallback means play runs to the timer.
        if (limit > 0 && war.Kind != WarKind.Shield && war.Kind != WarKind.TimeAttack && side.Score >= limit && _wars.ContainsKey(war.Id))
            End(war, side == war.A ? WarOutcome.A : WarOutcome.B, false, now);
    }

    /// 플레이어 위치가 올라올 때마다 부른다. 깃발전의 줍기/반납/점령을 처리한다.
    public void OnPlayerPosition(ServerPlayer player)
    {
        // Flags wars only; each position update can pick up the enemy flag, return one's own
        // dropped flag and capture, in that order.
        lock (_gate)
        {
            var key = KeyOf(player);
            if (!_byKey.TryGetValue(key, out var hit) || hit.War.Kind != WarKind.Flags || hit.War.Phase != WarPhase.Running || hit.War.Arena is not { } arena) return;
            var war = hit.War;
            var side = SideIndex(war, hit.Side);
            // First assumes both flags exist, which BeginArena guarantees for Flags wars.
            var mine = arena.Objectives.First(o => o.Type == WarObjectiveType.Flag && o.Owner == side);
            var theirs = arena.Objectives.First(o => o.Type == WarObjectiveType.Flag && o.Owner != side);

            if (theirs.Carrier == key) { theirs.X = player.X; theirs.Z = player.Z; } // 깃발이 따라다닌다
            // The carried flag is moved before this check, so a dead carrier's flag still sits
            // where they fell until DropFlag runs.
            if (player.Dead || arena.Spectators.Contains(key)) return;
            var now = Now;

            // An uncarried enemy flag, at home or dropped, is picked up within 2.5 units.
            if (theirs.Carrier.Length == 0 && Dist(player.X, player.Z, theirs.X, theirs.Z) <= 2.5f)
            { theirs.Carrier = key; theirs.AtHome = false; arena.Dirty = true; SendNotice(war, "flag_taken", player.Sheet.Name, 0, side); }

            // Touching one's own flag after it was dropped sends it straight home.
            if (mine.Carrier.Length == 0 && !mine.AtHome && Dist(player.X, player.Z, mine.X, mine.Z) <= 2.5f)
            { ReturnFlag(mine); arena.Dirty = true; SendNotice(war, "flag_returned", player.Sheet.Name, 0, side); }

            // Capturing needs one's own flag at home and the carrier in one's own start zone.
            // Example: a score of 2 becomes 3, and CheckLimit may then end the war.
            if (theirs.Carrier == key && mine.AtHome && GuildArenaSite.IsStartZone(arena.Level, side, player.X, player.Z))
            {
                hit.Side.Score += 1;
                ReturnFlag(theirs);
                war.Dirty = true;
                arena.Dirty = true;
                SendNotice(war, "flag_captured", hit.Side.Name, hit.Side.Score, side);
                CheckLimit(war, hit.Side, now);
            }
        }
    }

    static void ReturnFlag(WarObjective flag) { flag.Carrier = ""; flag.AtHome = true; flag.X = flag.HomeX; flag.Z = flag.HomeZ; }

    /// <summary>
    /// Leaves each flag this key carries at the given spot and schedules an automatic return 15
    /// units later in TickArena. The notice is marked Own for the side that was carrying the flag,
    /// which is the side opposite the flag's owner.
    /// </summary>
    void DropFlag(GuildWarLive war, string key, float x, float z, long now)
    {
        var arena = war.Arena;
        if (arena == null) return;
        foreach (var flag in arena.Objectives.Where(o => o.Type == WarObjectiveType.Flag && o.Carrier == key))
        {
            flag.Carrier = ""; flag.X = x; flag.Z = z; flag.ReturnAt = now + 15; arena.Dirty = true;
            SendNotice(war, "flag_dropped", "", 0, flag.Owner == 0 ? 1 : 0);
        }
    }

    /// <summary>
    /// Any arena death drops a carried flag. Only Shield wars count deaths: the third death in a
    /// round makes the victim a spectator, and HashSet.Add returning false keeps the notice from
    /// repeating.
    /// </summary>
    void OnArenaDeath(GuildWarLive war, GuildWarSide side, string victimKey, ServerPlayer victim, long now)
    {
        var arena = war.Arena;
        if (arena == null) return;
        DropFlag(war, victimKey, victim.X, victim.Z, now);
        if (war.Kind != WarKind.Shield) return;
        arena.Deaths[victimKey] = arena.Deaths.GetValueOrDefault(victimKey) + 1;
        if (arena.Deaths[victimKey] >= 3 && arena.Spectators.Add(victimKey))
        {
            victim.Send(new WarNoticeMsg { Id = war.Id, Code = "spectator", Own = true });
            war.Dirty = true;
        }
    }

    /// <summary>
    /// The round winner gains one point. After the last of the two rounds the war ends on score:
    /// example, attacker wins round 1 (1–0) and the other side wins round 2 (1–1), which gives a
    /// Draw. Otherwise roles swap and the timer, deaths and spectators reset.
    /// </summary>
    void EndRound(GuildWarLive war, WarArena arena, int winnerSide, long now)
    {
        var winner = SideAt(war, winnerSide);
        winner.Score += 1;
        war.Dirty = true;
        SendNotice(war, "round_end", winner.Name, arena.Round, winnerSide);
        if (arena.Round >= arena.Rounds)
        {
            End(war, war.A.Score > war.B.Score ? WarOutcome.A : war.B.Score > war.A.Score ? WarOutcome.B : WarOutcome.Draw, false, now);
            return;
        }
        arena.Round++;
        arena.AttackerSide = 1 - arena.AttackerSide;
        arena.RoundEndsAt = now + 180;
        arena.Deaths.Clear();
        arena.Spectators.Clear();
        PlaceShield(arena);

        // 라운드 교대 — 참가자를 양쪽 시작 자리로 되돌린다
        var used = new int[2];
        foreach (var (side, idx) in new[] { (war.A, 0), (war.B, 1) })
        foreach (var p in _guilds.OnlineMembers(side.GuildId))
            if (side.Participants.Contains(KeyOf(p)))
            {
                // Players are placed from slot 0 on each side through WarMoveTo and WarRestore
                // instead of a map transfer, since they are already on the arena map.
                p.WarMoveTo = GuildArenaSite.SpawnFor(arena.Level, idx, used[idx]++);
                p.WarRestore = true;
            }
        arena.Dirty = true;
        SendNotice(war, "round_start", "", arena.Round, -1);
        PushState(war, now);
    }

    /// <summary>
    /// Runs once per tick for arena wars: returns dropped flags whose timer has passed, ends a
    /// Shield round on timeout, or respawns destroyed Annihilation objectives; then pushes
    /// objectives if needed.
    /// </summary>
    void TickArena(GuildWarLive war, long now)
    {
        var arena = war.Arena!;
        switch (war.Kind)
        {
            case WarKind.Flags:
                foreach (var flag in arena.Objectives.Where(o => o.Type == WarObjectiveType.Flag && !o.AtHome && o.Carrier.Length == 0 && now >= o.ReturnAt).ToList())
                { ReturnFlag(flag); arena.Dirty = true; SendNotice(war, "flag_returned", "", 0, flag.Owner); }
                break;
            case WarKind.Shield:
                if (now >= arena.RoundEndsAt)
                {
                    // When time runs out the defenders (1 - AttackerSide) win the round. The early
                    // return skips the objective push, since EndRound has already pushed state or
                    // ended the war.
                    EndRound(war, arena, 1 - arena.AttackerSide, now);
                    return;
                }
                break;
            case WarKind.Annihilation:
                foreach (var cannon in arena.Objectives.Where(o => !o.Active && now >= o.RespawnAt).ToList())
                { PlaceAnnihilation(arena, cannon); arena.Dirty = true; }
                break;
            default:
                break;
        }
        if (!_wars.ContainsKey(war.Id)) return; // 전쟁이 이미 끝났을 수 있다
        // Objectives are pushed when changed, and at least every 2 units so late arrivals stay in
        // sync.
        if (arena.Dirty || now - arena.LastPush >= 2) PushObjectives(war, arena, now);
    }

    /// <summary>
    /// Sends each side its own copy, because OwnSide differs, and only to online participants.
    /// </summary>
    void PushObjectives(GuildWarLive war, WarArena arena, long now)
    {
        arena.Dirty = false;
        arena.LastPush = now;
        foreach (var side in new[] { war.A, war.B })
        {
            var msg = ObjectivesOf(war, arena, SideIndex(war, side));
            foreach (var p in _guilds.OnlineMembers(side.GuildId))
                if (side.Participants.Contains(KeyOf(p))) p.Send(msg);
        }
    }

    /// <summary>
    /// A negative bySide marks the notice Own for both sides; otherwise only the named side sees
    /// Own=true. Non-participants receive nothing.
    /// </summary>
    void SendNotice(GuildWarLive war, string code, string name, int value, int bySide)
    {
        foreach (var side in new[] { war.A, war.B })
        {
            var own = bySide < 0 || bySide == SideIndex(war, side);
            var msg = new WarNoticeMsg { Id = war.Id, Code = code, Name = name, Value = value, Own = own };
            foreach (var p in _guilds.OnlineMembers(side.GuildId))
                if (side.Participants.Contains(KeyOf(p))) p.Send(msg);
        }
    }
    /// <summary>
    /// Every live war by id, in any phase from Request to Running.
    /// </summary>
    readonly Dictionary<long, GuildWarLive> _wars = new();
    /// <summary>
    /// Both guilds of a war map to its id; this is how Challenge enforces one war per guild.
    /// </summary>
    readonly Dictionary<int, long> _byGuild = new();
    /// <summary>
    /// Lowercase name to war and side, for registered participants only; RemoveWar and the leave
    /// paths must clear it.
    /// </summary>
    readonly Dictionary<string, (GuildWarLive War, GuildWarSide Side)> _byKey = new();
    /// <summary>
    /// Oldest first, capped at HistoryKeep by dropping index 0.
    /// </summary>
    readonly List<GuildWarResult> _history = new();
    /// <summary>
    /// Results not yet persisted; TakeFinished drains this list and Requeue puts entries back.
    /// </summary>
    readonly List<GuildWarResult> _unsaved = new();
    long _nextId = 1;
    /// <summary>
    /// Tick does work at most once per clock value.
    /// </summary>
    long _lastTick;

    const int HistoryKeep = 200;

    public GuildWarDirectory(GuildDirectory guilds) => _guilds = guilds;

    /// <summary>
    /// Clock units act as seconds here, since run length is Minutes * 60.
    /// </summary>
    long Now => _guilds.Clock();
    /// <summary>
    /// Every map here uses this key, so names that differ only in case count as the same player.
    /// </summary>
    static string KeyOf(ServerPlayer player) => player.Sheet.Name.ToLowerInvariant();

    /// 진영은 번호(0/1)로도 다룬다 — A 가 0, B 가 1.
    static int SideIndex(GuildWarLive war, GuildWarSide side) => ReferenceEquals(side, war.A) ? 0 : 1;
    static GuildWarSide SideAt(GuildWarLive war, int index) => index == 0 ? war.A : war.B;

    static float Dist(float ax, float az, float bx, float bz) { var dx = ax - bx; var dz = az - bz; return MathF.Sqrt(dx * dx + dz * dz); }

    /// <summary>
    /// An explicit PointLimit overrides the kind's default.
    /// </summary>
    static int LimitOf(GuildWarLive war) => war.PointLimit > 0 ? war.PointLimit : GuildWarMaps.DefaultLimit(war.Kind);

    // ========================================================================
    // 조회 — Session 이 패킷을 막아야 할 때 묻는다
    // ========================================================================

    public bool IsParticipant(ServerPlayer player) { lock (_gate) return _byKey.ContainsKey(KeyOf(player)); }

    /// <summary>
    /// Counts only the Running phase; registered players in the Join phase are not yet fighting.
    /// </summary>
    public bool IsFighting(ServerPlayer player) { lock (_gate) return _byKey.TryGetValue(KeyOf(player), out var h) && h.War.Phase == WarPhase.Running; }

    /// 진행 중인 같은 전쟁에서 서로 다른 편으로 싸우는 중인가 (관전자는 빠진다).
    public bool AreOpponents(ServerPlayer a, ServerPlayer b)
    {
        // A player is never their own opponent; this is checked before taking the lock.
        if (ReferenceEquals(a, b)) return false;
        lock (_gate)
            return _byKey.TryGetValue(KeyOf(a), out var ha) && _byKey.TryGetValue(KeyOf(b), out var hb)
                && ReferenceEquals(ha.War, hb.War) && !ReferenceEquals(ha.Side, hb.Side) && ha.War.Phase == WarPhase.Running
                && ha.War.Arena?.Spectators.Contains(KeyOf(a)) != true && ha.War.Arena?.Spectators.Contains(KeyOf(b)) != true;
    }

    /// 0 없음 / 1 같은 편 / 2 상대.
    public int RelationFor(ServerPlayer viewer, ServerPlayer other)
    {
        lock (_gate)
        {
            // Returns early while nobody is registered, which saves two lookups on every pair
            // check.
            if (_byKey.Count == 0) return 0;
            if (!_byKey.TryGetValue(KeyOf(viewer), out var a) || !_byKey.TryGetValue(KeyOf(other), out var b)
                || !ReferenceEquals(a.War, b.War) || a.War.Phase != WarPhase.Running) return 0;
            return ReferenceEquals(a.Side, b.Side) ? 1 : 2;
        }
    }

    public int ParticipantCount { get { lock (_gate) return _byKey.Count; } }
    /// <summary>
    /// Also returns wars still in Request, because _byGuild is filled at challenge time.
    /// </summary>
    public GuildWarLive? WarOf(int guildId) { lock (_gate) return _byGuild.TryGetValue(guildId, out var id) ? _wars[id] : null; }

    public int WarCount { get { lock (_gate) return _wars.Count; } }

    // ========================================================================
    // 브로드캐스트
    // ========================================================================

    WarInviteMsg InviteFor(GuildWarLive war, long now) => new()
    {
        Id = war.Id,
        From = war.A.Name,
        Kind = war.Kind,
        Minutes = war.Minutes,
        PointLimit = war.PointLimit,
        Seconds = Math.Max(0, war.PhaseEndsAt - now),
    };

    /// <summary>
    /// Goes to every member of both guilds through the guild directory, not only to participants.
    /// </summary>
    void SendAnnounce(GuildWarLive war, long now)
    {
        var msg = new WarAnnounceMsg
        {
            Id = war.Id,
            GuildA = war.A.Name,
            GuildB = war.B.Name,
            Kind = war.Kind,
            SecondsLeft = (int)Math.Max(0, war.PhaseEndsAt - now),
        };
        _guilds.SendToGuild(war.A.GuildId, msg);
        _guilds.SendToGuild(war.B.GuildId, msg);
    }

    /// <summary>
    /// SecondsLeft counts to RunEndsAt while running and to PhaseEndsAt otherwise. Spectator is
    /// reported only when a key is passed, so OverviewFor's state always shows false.
    /// </summary>
    WarStateMsg StateOf(GuildWarLive war, GuildWarSide side, bool participating, long now, string key = "") => new()
    {
        Id = war.Id,
        Phase = war.Phase switch
        {
            WarPhase.Announce => "announce",
            WarPhase.Join => "join",
            WarPhase.Running => "running",
            _ => "request",
        },
        Kind = war.Kind,
        Opponent = war.Other(side).Name,
        ScoreOwn = side.Score,
        ScoreOpp = war.Other(side).Score,
        SecondsLeft = (int)Math.Max(0, (war.Phase == WarPhase.Running ? war.RunEndsAt : war.PhaseEndsAt) - now),
        PointLimit = war.PointLimit,
        Participating = participating,
        OwnCount = side.Participants.Count,
        OppCount = war.Other(side).Participants.Count,
        MapLevel = war.Arena?.Level ?? 0,
        Round = war.Kind == WarKind.Shield && war.Arena != null ? war.Arena.Round : 0,
        Rounds = war.Kind == WarKind.Shield && war.Arena != null ? war.Arena.Rounds : 0,
        Role = war.Kind == WarKind.Shield && war.Arena != null ? (war.Arena.AttackerSide == SideIndex(war, side) ? "attack" : "defend") : "",
        Spectator = key.Length > 0 && war.Arena?.Spectators.Contains(key) == true,
    };

    /// <summary>
    /// Goes to every online member of both guilds; each copy carries that member's own
    /// Participating flag.
    /// </summary>
    void PushState(GuildWarLive war, long now)
    {
        war.Dirty = false;
        war.LastPush = now;
        foreach (var side in new[] { war.A, war.B })
        {
            foreach (var p in _guilds.OnlineMembers(side.GuildId))
                p.Send(StateOf(war, side, side.Participants.Contains(KeyOf(p)), now, KeyOf(p)));
        }
    }

    /// <summary>
    /// Returns null for players with no guild or no war, and while the war is still a pending
    /// request.
    /// </summary>
    public WarStateMsg? StateFor(ServerPlayer player)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            var guildId = _guilds.GuildIdOfKey(key);
            if (guildId == 0 || !_byGuild.TryGetValue(guildId, out var warId)) return null;
            var war = _wars[warId];
            if (war == null || war.Phase == WarPhase.Request) return null;
            var side = war.SideOf(guildId)!;
            return StateOf(war, side, side.Participants.Contains(key), Now, key);
        }
    }

    /// <summary>
    /// Builds the war screen. Kinds come from config; an entry is skipped when its Id does not
    /// parse as a WarKind, ignoring case. Guildless players get only the kind list.
    /// </summary>
    public WarOverviewMsg OverviewFor(ServerPlayer player)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            var guildId = _guilds.GuildIdOfKey(key);
            var overview = new WarOverviewMsg { MinFighters = GuildWarConfig.MinFighters };
            foreach (var def in GuildWarConfig.Kinds)
                if (Enum.TryParse<WarKind>(def.Id, true, out var kind))
                    overview.Kinds.Add(new WarKindView
                    {
                        Kind = kind,
                        Enabled = def.Enabled,
                        DefaultMinutes = def.DefaultMinutes,
                        MinMinutes = def.MinMinutes,
                        MaxMinutes = def.MaxMinutes,
                        MaxPointLimit = def.MaxPointLimit,
                    });

            if (guildId == 0) return overview;

            overview.RankPoints = _guilds.RankPointsOf(guildId);
            overview.FighterCount = _guilds.FighterCount(guildId);

            var war = _byGuild.TryGetValue(guildId, out var warId) ? _wars[warId] : null;
            var now = Now;
            var participating = war?.SideOf(guildId)?.Participants;
            foreach (var f in _guilds.FightersOf(guildId))
                overview.Fighters.Add(new WarFighterView
                {
                    Name = f.Name,
                    Level = f.Level,
                    Class = f.Class,
                    Online = f.Online,
                    Leader = f.IsLeader,
                    Participating = participating != null && participating.Contains(f.Name.ToLowerInvariant()),
                });

            if (war != null)
            {
                if (war.Phase == WarPhase.Request)
                {
                    // Only the challenged guild's leader sees the incoming request, while any
                    // member of the challenging guild sees the outgoing one.
                    if (war.B.GuildId == guildId && _guilds.IsLeaderKey(key)) overview.Incoming = InviteFor(war, now);
                    else if (war.A.GuildId == guildId) { overview.Outgoing = InviteFor(war, now); overview.OutgoingTo = war.B.Name; }
                }
                else overview.State = StateOf(war, war.SideOf(guildId)!, war.SideOf(guildId)!.Participants.Contains(key), now);
            }

            foreach (var r in _history.Where(r => r.GuildAId == guildId || r.GuildBId == guildId)
                                       .OrderByDescending(r => r.At).ThenByDescending(r => r.Id)
                                       .Take(GuildWarConfig.HistoryShown))
            {
                var ours = r.GuildAId == guildId;
                // Example: this guild is B and the outcome is B, so the result is "won"; outcome A
                // gives "lost".
                var result = r.Outcome == WarOutcome.Draw ? "draw" : r.Outcome == (ours ? WarOutcome.A : WarOutcome.B) ? "won" : "lost";
                overview.History.Add(new WarHistoryView
                {
                    At = r.At,
                    Kind = r.Kind,
                    Opponent = ours ? r.GuildBName : r.GuildAName,
                    ScoreOwn = ours ? r.ScoreA : r.ScoreB,
                    ScoreOpp = ours ? r.ScoreB : r.ScoreA,
                    Result = result,
                    RankDelta = ours ? r.RankDeltaA : r.RankDeltaB,
                });
            }

            return overview;
        }
    }

    /// <summary>
    /// Newest first; results with the same At are ordered by higher Id first.
    /// </summary>
    public List<GuildWarResult> HistoryOf(int guildId)
    {
        lock (_gate)
            return _history.Where(r => r.GuildAId == guildId || r.GuildBId == guildId)
                .OrderByDescending(r => r.At).ThenByDescending(r => r.Id).ToList();
    }

    // ========================================================================
    // 로드 / 저장
    // ========================================================================

    public void Restore(IEnumerable<GuildWarResult> results)
    {
        // Replaces history with the 200 highest ids. Example: ids 1..250 keep 51..250, and _nextId
        // becomes at least 251; it is never lowered.
        lock (_gate)
        {
            _history.Clear();
            _unsaved.Clear();
            _history.AddRange(results.OrderBy(r => r.Id).TakeLast(HistoryKeep));
            _nextId = Math.Max(_nextId, (_history.Count == 0 ? 0 : _history.Max(r => r.Id)) + 1);
        }
    }

    public bool HasFinished { get { lock (_gate) return _unsaved.Count > 0; } }

    public List<GuildWarResult> TakeFinished()
    {
        // The copy and clear happen under the lock, so a result is handed out once.
        lock (_gate) { var done = _unsaved.ToList(); _unsaved.Clear(); return done; }
    }

    public void Requeue(IEnumerable<GuildWarResult> results)
    {
        // Inserting at the front keeps retried results ahead of newer ones, in their original
        // order.
        lock (_gate) _unsaved.InsertRange(0, results);
    }

    // ========================================================================
    // 요청 / 수락 / 참가
    // ========================================================================

    public string? Challenge(ServerPlayer leader, string guildName, WarKind kind, int minutes, int pointLimit)
    {
        // Validates caller, terms, target and fighter counts; minutes of 0 or less take the kind's
        // default. Both guilds are registered in _byGuild at once, so neither can start another
        // war while the request is pending.
        lock (_gate)
        {
            var key = KeyOf(leader);
            var own = _guilds.GuildIdOfKey(key);
            if (own == 0) return "war_not_in_guild";
            if (!_guilds.IsLeaderKey(key)) return "war_not_leader";
            if (minutes <= 0) minutes = GuildWarConfig.DefaultMinutes(kind);
            if (GuildWarConfig.CheckTerms(kind, minutes, pointLimit) is { } bad) return bad;
            if (!_guilds.TryFindByName(guildName, out var otherId, out var otherName, out _)) return "war_guild_not_found";
            if (otherId == own) return "war_self";
            if (_byGuild.ContainsKey(own) || _byGuild.ContainsKey(otherId)) return "war_busy";
            if (_guilds.FighterCount(own) < GuildWarConfig.MinFighters) return "war_no_fighters";
            if (_guilds.FighterCount(otherId) < GuildWarConfig.MinFighters) return "war_opp_no_fighters";

            var other = _guilds.LeaderOnline(otherId);
            // The invite goes only to the opposing leader, so the request needs that leader
            // online.
            if (other == null) return "war_leader_offline"; // 수락 없이 싸우게 둘 수는 없다

            var now = Now;
            var war = new GuildWarLive
            {
                Id = _nextId++,
                Kind = kind,
                Minutes = minutes,
                PointLimit = pointLimit,
                Phase = WarPhase.Request,
                A = new GuildWarSide { GuildId = own, Name = _guilds.NameById(own) },
                B = new GuildWarSide { GuildId = otherId, Name = otherName },
                PhaseEndsAt = now + GuildWarConfig.RequestSeconds,
            };
            _wars[war.Id] = war;
            _byGuild[own] = war.Id;
            _byGuild[otherId] = war.Id;

            other.Send(InviteFor(war, now));
            return null;
        }
    }

    /// <summary>
    /// Only the challenged guild's leader can answer. Declining removes the war and tells the
    /// challenger's leader. If the challenger is gone or short of fighters, the request is dropped.
    /// </summary>
    public string? Answer(ServerPlayer player, long id, bool accept)
    {
        lock (_gate)
        {
            if (!_wars.TryGetValue(id, out var war) || war.Phase != WarPhase.Request) return "war_no_request";
            if (_guilds.GuildIdOfKey(KeyOf(player)) != war.B.GuildId || !_guilds.IsLeaderKey(KeyOf(player))) return "war_no_request";

            if (!accept)
            {
                player.Send(new WarInviteEndMsg { Id = war.Id });
                RemoveWar(war);
                _guilds.LeaderOnline(war.A.GuildId)?.Send(new WarEndMsg { Id = war.Id, Opponent = war.B.Name, Result = "declined" });
                return null;
            }

            if (!_guilds.Exists(war.A.GuildId) || _guilds.FighterCount(war.A.GuildId) < GuildWarConfig.MinFighters)
            {
                RemoveWar(war);
                player.Send(new WarInviteEndMsg { Id = war.Id });
                return "war_opp_no_fighters";
            }
            // 수락하는 쪽도 싸울 사람이 모자라면 받을 수 없다 — 신청은 그대로 남는다.
            if (_guilds.FighterCount(war.B.GuildId) < GuildWarConfig.MinFighters) return "war_no_fighters";

            var now = Now;
            player.Send(new WarInviteEndMsg { Id = war.Id });
            // Accepting moves the war to Announce; an announce time of 0 or less goes straight to
            // the join call.
            war.Phase = WarPhase.Announce;
            war.PhaseEndsAt = now + GuildWarConfig.AnnounceSeconds;
            war.MinuteAnnounced = false;
            SendAnnounce(war, now);
            PushState(war, now);
            if (GuildWarConfig.AnnounceSeconds <= 0) StartJoin(war, now);
            return null;
        }
    }

    /// <summary>
    /// Leaving is allowed in any phase and is silent when the player was not registered. Joining
    /// needs the Join or Running phase and fighter status. Joining a running arena war moves the
    /// player in at once.
    /// </summary>
    public string? Join(ServerPlayer player, long id, bool join)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            if (!_wars.TryGetValue(id, out var war)) return "war_no_request";
            var side = war.SideOf(_guilds.GuildIdOfKey(key));
            if (side == null) return "war_not_in_guild";
            var now = Now;

            if (!join)
            {
                if (side.Participants.Remove(key))
                {
                    // _byKey must be cleared with Participants, or the lookups above would still
                    // treat the player as fighting.
                    _byKey.Remove(key);
                    war.Dirty = true;
                    LeaveArena(war, player, key, now, sendHome: true);
                    player.Send(new WarLeftMsg { Id = war.Id, Reason = "left" });
                    PushState(war, now);
                }
                return null;
            }

            if (war.Phase is not (WarPhase.Join or WarPhase.Running)) return "war_too_late";
            if (!_guilds.CanFightKey(key)) return "war_not_fighter";

            if (side.Participants.Add(key))
            {
                _byKey[key] = (war, side);
                // A returning participant stops the forfeit countdown in CheckEmpty.
                side.EmptySince = 0;
                war.Dirty = true;
                if (war.Phase == WarPhase.Running && war.Arena != null) TeleportIn(war, player, SideIndex(war, side));
                PushState(war, now);
            }
            return null;
        }
    }

    /// <summary>
    /// Either leader can cancel before running; a pending request can be withdrawn only by the
    /// challenger. Cancelled wars change no rank and leave no history, but both guilds still get a
    /// "cancelled" end.
    /// </summary>
    public string? Cancel(ServerPlayer player, long id)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            if (!_wars.TryGetValue(id, out var war)) return "war_no_request";
            var ownGuild = _guilds.GuildIdOfKey(key);
            if (war.SideOf(ownGuild) == null || !_guilds.IsLeaderKey(key)) return "war_not_leader";
            if (war.Phase == WarPhase.Running) return "war_running";
            if (war.Phase == WarPhase.Request && ownGuild != war.A.GuildId) return "war_not_leader";

            if (war.Phase == WarPhase.Request) _guilds.LeaderOnline(war.B.GuildId)?.Send(new WarInviteEndMsg { Id = war.Id });

            End(war, WarOutcome.Cancelled, false, Now);
            return null;
        }
    }

    /// Session 이 월드에서 나갈 때 부른다(끊김·전이 모두). 전쟁 중에 사라지면 참가자로 남겨
    /// 두지 않는다 — 영영 돌아오지 않는 사람이 한쪽을 비워 둔 채 시간을 갉아먹지 않도록.
    public void OnLeaving(ServerPlayer player)
    {
        // Removes the player from the war and the arena; sendHome is false because the session is
        // already leaving the world.
        lock (_gate)
        {
            var key = KeyOf(player);
            if (!_byKey.TryGetValue(key, out var hit)) return;
            if (player.WarTransfer) { player.WarTransfer = false; return; } // 지형전으로 옮겨지는 중
            hit.Side.Participants.Remove(key);
            _byKey.Remove(key);
            hit.War.Dirty = true;
            LeaveArena(hit.War, player, key, Now, sendHome: false);
            player.Send(new WarLeftMsg { Id = hit.War.Id, Reason = "world" });
        }
    }

    // ========================================================================
    // 시뮬레이션
    // ========================================================================

    /// 전쟁 중 살해. 받은 점수를 돌려준다(0 이면 전쟁과 무관).
    public int OnKill(ServerPlayer killer, ServerPlayer victim)
    {
        // A self-kill never scores, which is checked before taking the lock.
        if (ReferenceEquals(killer, victim)) return 0;
        lock (_gate)
        {
            if (!_byKey.TryGetValue(KeyOf(killer), out var a) || !_byKey.TryGetValue(KeyOf(victim), out var b)) return 0;
            if (!ReferenceEquals(a.War, b.War) || ReferenceEquals(a.Side, b.Side) || a.War.Phase != WarPhase.Running) return 0;

            var war = a.War;
            var now = Now;
            // Arena deaths are handled before scoring, so flag drops and Shield spectator counts
            // happen even in kinds that award no kill points.
            if (war.Arena != null) OnArenaDeath(war, b.Side, KeyOf(victim), victim, now);
            var points = war.Kind switch
            {
                WarKind.Field => GuildWarConfig.FieldKillPointsFromLevel ? Math.Max(1, victim.Sheet.Stats.Level) : 1,
                WarKind.Arena => 1,
                _ => 0, // 목표 파괴·깃발 점령이 점수를 주는 종류에는 적 살해 점수가 없다
            };
            if (points == 0) return 0;

            a.Side.Score += points;
            war.Dirty = true;
            // Example: limit 10 and a score moving from 9 to 10 ends the war as a win; otherwise
            // state is pushed at once.
            if (LimitOf(war) > 0 && a.Side.Score >= LimitOf(war))
                End(war, ReferenceEquals(a.Side, war.A) ? WarOutcome.A : WarOutcome.B, false, now);
            else PushState(war, now);
            return points;
        }
    }

    public void Tick()
    {
        lock (_gate)
        {
            var now = Now;
            // Skips work when no wars exist or the clock has not advanced since the last tick.
            if (_wars.Count == 0 || now == _lastTick) return;
            _lastTick = now;

            // A snapshot, because TickWar can remove wars from _wars while the loop runs.
            foreach (var war in _wars.Values.ToList())
                TickWar(war, now);
        }
    }

    void TickWar(GuildWarLive war, long now)
    {
        // If either guild no longer exists, the war is cancelled before any phase logic.
        if (!_guilds.Exists(war.A.GuildId) || !_guilds.Exists(war.B.GuildId)) { End(war, WarOutcome.Cancelled, false, now); return; }

        switch (war.Phase)
        {
            case WarPhase.Request:
                if (now >= war.PhaseEndsAt)
                {
                    // An unanswered request expires quietly: the invite is withdrawn and the
                    // challenger's leader gets an "expired" end.
                    _guilds.LeaderOnline(war.B.GuildId)?.Send(new WarInviteEndMsg { Id = war.Id });
                    _guilds.LeaderOnline(war.A.GuildId)?.Send(new WarEndMsg { Id = war.Id, Opponent = war.B.Name, Result = "expired" });
                    RemoveWar(war);
                }
                break;

            case WarPhase.Announce:
                if (now >= war.PhaseEndsAt) StartJoin(war, now);
                else if (!war.MinuteAnnounced && war.PhaseEndsAt - now <= 60 && GuildWarConfig.AnnounceSeconds > 60)
                {
                    war.MinuteAnnounced = true;
                    SendAnnounce(war, now);
                }
                break;

            case WarPhase.Join:
                // Members who left their guild during the join window are removed before the
                // running phase starts.
                Prune(war);
                if (now >= war.PhaseEndsAt) StartRunning(war, now);
                break;

            case WarPhase.Running:
                TickRunning(war, now);
                break;

            default: break;
        }
    }

    /// <summary>
    /// The join call goes only to online fighters, while PushState reaches every online member.
    /// </summary>
    void StartJoin(GuildWarLive war, long now)
    {
        war.Phase = WarPhase.Join;
        war.PhaseEndsAt = now + GuildWarConfig.JoinSeconds;
        foreach (var side in new[] { war.A, war.B })
        {
            var invite = new WarJoinCallMsg
            {
                Id = war.Id,
                Opponent = war.Other(side).Name,
                Kind = war.Kind,
                Minutes = war.Minutes,
                PointLimit = war.PointLimit,
                Seconds = GuildWarConfig.JoinSeconds,
            };
            foreach (var p in _guilds.OnlineFighters(side.GuildId)) p.Send(invite);
        }
        PushState(war, now);
    }

    void StartRunning(GuildWarLive war, long now)
    {
        // With nobody on either side the war is cancelled; with one side empty, EmptySince starts
        // the forfeit clock.
        if (war.A.Participants.Count == 0 && war.B.Participants.Count == 0)
        {
            End(war, WarOutcome.Cancelled, false, now);
            return;
        }
        war.Phase = WarPhase.Running;
        war.RunEndsAt = now + war.Minutes * 60L;
        war.A.EmptySince = war.A.Participants.Count == 0 ? now : 0;
        war.B.EmptySince = war.B.Participants.Count == 0 ? now : 0;
        if (GuildWarMaps.UsesMap(war.Kind)) BeginArena(war, now);
        PushState(war, now);
    }

    /// <summary>
    /// Order matters: prune, then forfeit checks, then the time limit, then the arena tick; each
    /// may end the war and return.
    /// </summary>
    void TickRunning(GuildWarLive war, long now)
    {
        Prune(war);

        var emptyA = CheckEmpty(war.A, now);
        var emptyB = CheckEmpty(war.B, now);
        if (emptyA && emptyB) { End(war, WarOutcome.Cancelled, false, now); return; }
        // Both sides empty cancels the war; one side empty past the forfeit time gives a forfeit
        // win to the other side.
        if (emptyA || emptyB) { End(war, emptyA ? WarOutcome.B : WarOutcome.A, true, now); return; }

        if (now >= war.RunEndsAt)
        {
            // Time up: the higher score wins and equal scores draw.
            var result = war.A.Score > war.B.Score ? WarOutcome.A : war.B.Score > war.A.Score ? WarOutcome.B : WarOutcome.Draw;
            End(war, result, false, now);
            return;
        }

        if (war.Arena != null)
        {
            TickArena(war, now);
            if (!_wars.ContainsKey(war.Id)) return; // 라운드가 모두 끝나 전쟁이 사라질 수 있다
        }

        // State is pushed on change and at least every 5 units.
        if (war.Dirty || now - war.LastPush >= 5) PushState(war, now);
    }

    /// <summary>
    /// Example: ForfeitSeconds 60 and a side empty since 100 forfeits at 160. Any participant
    /// resets EmptySince to 0.
    /// </summary>
    static bool CheckEmpty(GuildWarSide side, long now)
    {
        if (side.Participants.Count > 0) { side.EmptySince = 0; return false; }
        if (side.EmptySince == 0) side.EmptySince = now;
        return now - side.EmptySince >= GuildWarConfig.ForfeitSeconds;
    }

    /// 더 이상 그 길드에 속하지 않은 사람은 전쟁에서도 뺀다.
    void Prune(GuildWarLive war)
    {
        // Iterates over a copy because it removes from Participants. A removed player's carried
        // flag is dropped where it lies, and their arena bookkeeping is cleared.
        void Scan(GuildWarSide side)
        {
            foreach (var key in side.Participants.ToList())
            {
                if (_guilds.GuildIdOfKey(key) != side.GuildId) { if (war.Arena?.Objectives.FirstOrDefault(o => o.Type == WarObjectiveType.Flag && o.Carrier == key) is { } carried) DropFlag(war, key, carried.X, carried.Z, Now); side.Participants.Remove(key); _byKey.Remove(key); war.Dirty = true; _roomChannels.Remove(key); _origins.Remove(key); }
            }
        }
        Scan(war.A);
        Scan(war.B);
    }

    /// <summary>
    /// Drops any carried flag, optionally sends the player back to their origin, and clears origin,
    /// room and spectator entries.
    /// </summary>
    void LeaveArena(GuildWarLive war, ServerPlayer player, string key, long now, bool sendHome)
    {
        if (war.Arena == null) return;
        DropFlag(war, key, player.X, player.Z, now);
        if (sendHome && _origins.TryGetValue(key, out var origin) && GuildArenaSite.Is(player.Sheet.MapLevel))
        {
            player.WarTransfer = true;
            player.TravelStarted = false;
            player.Travel = new TravelRequest(origin.MapLevel, origin.X, origin.Z, true, 0L);
        }
        _origins.Remove(key);
        _roomChannels.Remove(key);
        war.Arena.Spectators.Remove(key);
    }

    /// <summary>
    /// Clears all three indexes for the war without messages, history or rank changes.
    /// </summary>
    void RemoveWar(GuildWarLive war)
    {
        _wars.Remove(war.Id);
        _byGuild.Remove(war.A.GuildId);
        _byGuild.Remove(war.B.GuildId);
        foreach (var side in new[] { war.A, war.B })
        {
            foreach (var key in side.Participants) _byKey.Remove(key);
            side.Participants.Clear();
        }
    }

    /// <summary>
    /// ReturnAll must run before RemoveWar, which empties Participants. Cancelled wars skip rank
    /// and history; other outcomes record the deltas ApplyRank returns.
    /// </summary>
    void End(GuildWarLive war, WarOutcome outcome, bool forfeit, long now)
    {
        if (war.Arena != null) ReturnAll(war);
        var (deltaA, deltaB) = GuildWarRank.For(outcome);
        var rankA = outcome == WarOutcome.Cancelled ? 0 : _guilds.ApplyRank(war.A.GuildId, deltaA);
        var rankB = outcome == WarOutcome.Cancelled ? 0 : _guilds.ApplyRank(war.B.GuildId, deltaB);

        RemoveWar(war);

        if (outcome != WarOutcome.Cancelled)
        {
            var result = new GuildWarResult
            {
                Id = war.Id,
                At = now,
                Kind = war.Kind,
                GuildAId = war.A.GuildId,
                GuildAName = war.A.Name,
                GuildBId = war.B.GuildId,
                GuildBName = war.B.Name,
                ScoreA = war.A.Score,
                ScoreB = war.B.Score,
                Outcome = outcome,
                Forfeit = forfeit,
                RankDeltaA = rankA,
                RankDeltaB = rankB,
            };
            _history.Add(result);
            // Trims from the front, so history keeps the newest HistoryKeep entries.
            if (_history.Count > HistoryKeep) _history.RemoveAt(0);
            _unsaved.Add(result);
        }

        foreach (var side in new[] { war.A, war.B })
        {
            var ownSide = side == war.A ? WarOutcome.A : WarOutcome.B;
            var result = outcome switch
            {
                WarOutcome.Cancelled => "cancelled",
                WarOutcome.Draw => "draw",
                _ => outcome == ownSide ? "won" : "lost",
            };
            var end = new WarEndMsg
            {
                Id = war.Id,
                Opponent = war.Other(side).Name,
                Result = result,
                Forfeit = forfeit,
                ScoreOwn = side.Score,
                ScoreOpp = war.Other(side).Score,
                RankDelta = side == war.A ? rankA : rankB,
                RankPoints = _guilds.RankPointsOf(side.GuildId),
            };
            // The end message goes to the whole guild, so non-participants learn the result too.
            _guilds.SendToGuild(side.GuildId, end);
        }
    }
}
