/*
 * Runs the party, whisper, block-list, pioneer and trade-opening logic of one world instance.
 * Party invites live in _invites, keyed by the invitee's id. TickParties counts them down and
 * resends party state at a fixed interval. Pioneer teams and static posts are built once by
 * SpawnPioneers and then driven each tick by TickPioneers, which runs a per-pioneer state machine:
 * horn cast, horn hold, fighting, then walking. Monsters pulled by a horn point at the team
 * through TargetPioneer, and TickMonsterOnBait and ReleaseBait clear that link. Trades begin as an
 * invite that binds both players to one ServerTrade and become open only when the invitee accepts.
 */
using Obverio.Shared;
using Obverio.Shared.Activities;

namespace Obverio.Server;

/// <summary>Authoritative world simulation: one per instance.</summary>
public sealed partial class GameWorld
{
    private void HandlePartyAnswer(ServerPlayer player, PartyAnswerMsg message)
    {
        // The invite is consumed before anything else is checked, so a stale or failed answer
        // cannot be replayed.
        if (!_invites.Remove(player.Id, out var invite)) return;
        var inviter = invite.From;
        if (!message.Accept)
        {
            inviter.Send(new PartyNoticeMsg { Code = "declined", Name = player.Sheet.Name });
            return;
        }
        // Joining fails without a message when the inviter has disconnected or the invitee joined
        // another party meanwhile.
        if (!_players.ContainsKey(inviter.Id) || player.Party != null) return; // inviter left
        if (inviter.Party != null && inviter.Party.Leader != inviter)
        {
            Fail(player, "party_leader_only"); // leadership changed while the invite was out
            return;
        }
        var party = inviter.Party;
        // A party is created only when the first invite is accepted, with the inviter as leader
        // and first member.
        if (party == null)
        {
            party = new ServerParty { Leader = inviter };
            party.Members.Add(inviter);
            inviter.Party = party;
        }
        // The cap counts the leader: a party of 8 rejects a ninth player.
        if (party.Members.Count >= 8)
        {
            Fail(player, "party_full");
            return;
        }
        party.Members.Add(player);
        player.Party = party;
        foreach (var m in party.Members)
            m.Send(new PartyNoticeMsg { Code = "joined", Name = player.Sheet.Name });
        SendPartyState(party);
    }

    /// <summary>
    /// Only the leader may kick. The name is trimmed and matched case-insensitively, and the leader
    /// can never match themself. An unknown name is ignored without a reply.
    /// </summary>
    private void HandlePartyKick(ServerPlayer player, PartyKickMsg message)
    {
        if (player.Party == null || player.Party.Leader != player)
        {
            Fail(player, "party_leader_only");
            return;
        }
        var target = player.Party.Members.FirstOrDefault(member => member != player
            && string.Equals(member.Sheet.Name, message.Name?.Trim(),
                StringComparison.OrdinalIgnoreCase));
        if (target != null) RemoveFromParty(target, "kicked");
    }

    /// <summary>
    /// Detaches a player and repairs the party. A null notice leaves quietly, as on disconnect;
    /// otherwise the leaver and the remaining members all get the notice. Roles are keyed by the
    /// member id as a string.
    /// </summary>
    private void RemoveFromParty(ServerPlayer player, string? notice)
    {
        var party = player.Party;
        if (party == null) return;
        party.Members.Remove(player);
        player.Party = null;
        party.Roles.Remove(player.Id.ToString());
        ClearLeadership(player);
        // An empty PartyStateMsg tells the leaver's client it no longer has a party.
        player.Send(new PartyStateMsg());
        if (notice != null)
        {
            var msg = new PartyNoticeMsg { Code = notice, Name = player.Sheet.Name };
            player.Send(msg);
            foreach (var m in party.Members) m.Send(msg);
        }
        // For example, if one of two members leaves, the other is also released and sent an empty
        // state, and the party object is emptied.
        if (party.Members.Count <= 1)
        {
            // A party of one doesn't stay a party.
            foreach (var member in party.Members)
            {
                member.Party = null;
                ClearLeadership(member);
                member.Send(new PartyStateMsg());
            }
            party.Members.Clear();
        }
        else
        {
            // The first remaining member becomes leader. All roles are cleared because they were
            // assigned under the old leader.
            if (party.Leader == player)
            {
                party.Leader = party.Members[0];
                party.Roles.Clear();
            }
            RefreshLeadership(party);
            SendPartyState(party);
        }
    }

    private void HandlePartyPing(ServerPlayer player, PartyPingMsg message)
    {
        // Party only: pings are a coordination aid inside my team, not a global map pin.
        if (player.Party == null || !float.IsFinite(message.X) || !float.IsFinite(message.Z)
            || !_map.Inside(message.X, message.Z)) return;
        // The cooldown set below is counted down elsewhere. Pinging before it expires costs a
        // strike and relays nothing.
        if (player.PartyPingReadyIn > 0f)
        {
            Strike(player, 0.3f); // spam pins don't relight themselves
            return;
        }
        player.PartyPingReadyIn = PartyPingCooldown;
        var relayed = new PartyPingRecvMsg
        {
            From = player.Sheet.Name,
            X = message.X,
            Z = message.Z,
        };
        // The sender already knows where they pinged, so only the other members receive it.
        foreach (var member in player.Party.Members)
            if (member != player) member.Send(relayed);
    }

    /// <summary>
    /// Replaces the whole block list instead of merging. At most MaxBlocked names are taken. Each
    /// is trimmed and lower-cased, and only keys of 1 to 32 characters are kept, so lookups
    /// elsewhere must lower-case names the same way.
    /// </summary>
    private void HandleBlockList(ServerPlayer player, BlockListMsg message)
    {
        // The set is cleared and refilled under a lock on the set itself.
        lock (player.Blocked)
        {
            player.Blocked.Clear();
            foreach (var name in (message.Names ?? new List<string>()).Take(MaxBlocked))
            {
                var key = (name ?? "").Trim().ToLowerInvariant();
                if (key.Length > 0 && key.Length <= 32) player.Blocked.Add(key);
            }
        }
        // The block also updates friendships immediately.
        Friends.BlocksChanged(player);
        // The unread count is compared with and without blocks to learn whether blocking hides any
        // mail.
        var after = Mail.Unread(player.Sheet.Name, player.Blocked);
        var hides = after != Mail.Unread(player.Sheet.Name, null);
        // A notice is also sent when mail was hidden before, so that an unblock restores the
        // visible count.
        if (hides || player.MailHidesSome) player.Send(new MailNoticeMsg { Unread = after });
        player.MailHidesSome = hides;
    }

    /// <summary>
    /// The argument has the form "name text". No space, or a leading space, ends the whisper
    /// without a reply.
    /// </summary>
    private void HandleWhisper(ServerPlayer player, string argument)
    {
        var space = argument.IndexOf(' ');
        if (space <= 0) return;
        // Token bucket rate limit on out-of-party chat.
        if (player.ChatTokens < 1f) { Strike(player, 0.5f); Fail(player, "chat_rate"); return; }
        // A token is spent only once a real target other than the sender is found. The text check
        // happens after the spend, so an empty message still costs a token.
        var target = FindPlayer(argument[..space]);
        if (target == null || target == player) { Fail(player, "party_not_found"); return; }
        player.ChatTokens -= 1f;
        var text = TextSafety.Strip(argument[(space + 1)..].Trim());
        if (text.Length > MaxChatLength) text = text[..MaxChatLength];
        if (text.Length == 0) return;
        var whisper = new WhisperMsg
        {
            From = player.Sheet.Name,
            To = target.Sheet.Name,
            Text = text,
        };
        // The sender always gets the echo. A target who blocked the sender gets nothing, and the
        // sender's view is the same either way.
        player.Send(whisper);
        if (!target.Blocked.Contains(player.Sheet.Name.ToLowerInvariant()))
            target.Send(whisper);
    }

    /// <summary>
    /// Tears down everything the player holds in this order: trade, duel, party (silently),
    /// leadership, the invite addressed to them, and each invite they sent.
    /// </summary>
    private void OnPlayerLeaving(ServerPlayer player)
    {
        CancelTradeOf(player, "left");
        CancelDuelOf(player, "left");
        RemoveFromParty(player, null);
        ForgetLeadership(player);
        _invites.Remove(player.Id);
        // The query is copied into a list because _invites is modified inside the loop.
        foreach (var invite in _invites.Values.Where(invite => invite.From == player).ToList())
        {
            _invites.Remove(invite.To.Id);
            invite.To.Send(new PartyInviteEndMsg());
        }
    }

    private void TickParties(float dt)
    {
        // The copy allows expired invites to be removed while iterating. Expiry tells the invitee
        // the prompt is gone and tells the inviter it expired.
        foreach (var invite in _invites.Values.ToList())
        {
            invite.Left -= dt;
            if (invite.Left <= 0f)
            {
                _invites.Remove(invite.To.Id);
                invite.To.Send(new PartyInviteEndMsg());
                invite.From.Send(new PartyNoticeMsg { Code = "expired", Name = invite.To.Sheet.Name });
            }
        }
        // Full party state is resent only every PartyStateInterval, not every tick, so HP and
        // level changes reach members with that delay.
        _partyStateIn -= dt;
        if (_partyStateIn > 0f) return;
        _partyStateIn = PartyStateInterval;
        // Parties are found through their members, and Distinct sends each party once even though
        // every member references it.
        foreach (var party in _players.Values.Select(player => player.Party)
                     .Where(party => party != null).Distinct())
        {
            RefreshLeadership(party!);
            SendPartyState(party!);
        }
    }

    /// <summary>
    /// Builds one snapshot and sends the same instance to every member. A member without an
    /// assigned role gets "".
    /// </summary>
    private static void SendPartyState(ServerParty party)
    {
        var state = new PartyStateMsg
        {
            LeaderId = party.Leader.Id,
            LeaderRank = party.Leader.Sheet.Leadership.Rank,
            Members = party.Members.Select(member => new PartyMemberState
            {
                Id = member.Id,
                Name = member.Sheet.Name,
                Level = member.Sheet.Stats.Level,
                Hp = member.Sheet.Stats.Hp,
                MaxHp = member.Sheet.Stats.MaxHp,
                Class = member.Sheet.Class,
                Role = party.Roles.GetValueOrDefault(member.Id.ToString()) ?? "",
                HasBranch = !string.IsNullOrEmpty(member.Sheet.ClassBranch),
            }).ToList(),
        };
        foreach (var member in party.Members) member.Send(state);
    }

    public IReadOnlyList<ServerPioneer> Pioneers => _pioneers;

    /// <summary>Spawns this instance's party and every static post.</summary>
    public void SpawnPioneers()
    {
        // Pioneer ids are handed out sequentially from PioneerRules.IdBase: route teams first,
        // then posts. PioneerById depends on this id range.
        _pioneers.Clear();
        var id = PioneerRules.IdBase;
        var settings = PioneerRules.Settings;
        foreach (var route in PioneerRules.RoutesFor(Kingdom, Level))
        {
            // Only points that are inside the map and walkable are kept. A route left with fewer
            // than two points is skipped, so every runner's path has at least two entries.
            var path = new List<(float x, float z)>();
            foreach (var point in route.Points)
                if (_map.Inside(point.X, point.Z) && _map.CanWalk(point.X, point.Z))
                    path.Add((point.X, point.Z));
            if (path.Count < 2) continue;
            ServerPioneer? first = null;
            // The team size is clamped to 1 through 6. Slot 0 gets a null Leader and each later
            // slot points at slot 0. All members share one path list and start at its first point.
            var members = Math.Clamp(route.Team, 1, 6);
            for (var slot = 0; slot < members; slot++)
            {
                var pioneer = new ServerPioneer
                {
                    Id = id++,
                    RouteId = route.Id,
                    Path = path,
                    Loop = route.Loop,
                    Slot = slot,
                    Leader = first,
                    X = path[0].x,
                    Z = path[0].z,
                };
                // Each member rolls a horn delay, but only slot 0 ever counts it down.
                pioneer.HornIn = RollHornDelay(settings);
                first ??= pioneer;
                _pioneers.Add(pioneer);
            }
        }
        // Posts carry no path. TickPioneers routes them to TickPost before any path is touched.
        foreach (var post in PioneerRules.PostsFor(Kingdom, Level))
            _pioneers.Add(new ServerPioneer
            {
                Id = id++,
                Post = true,
                RouteId = post.Id,
                X = post.X,
                Z = post.Z,
                // Facing is given in degrees.
                Yaw = post.Facing * MathF.PI / 180f,
            });
    }

    /// <summary>
    /// The delay is HornMinSeconds plus _rng.Next() times the span. If the maximum is below the
    /// minimum, the span is zero and the delay is exactly the minimum.
    /// </summary>
    private float RollHornDelay(PioneerSettingsDto settings) =>
        settings.HornMinSeconds + _rng.Next() * Math.Max(
            0f, settings.HornMaxSeconds - settings.HornMinSeconds);

    /// <summary>
    /// Followers resolve to their leader's id. The horn tags monsters with the blower's id, so the
    /// whole team treats those monsters as its bait.
    /// </summary>
    private static int BaitId(ServerPioneer pioneer) => (pioneer.Leader ?? pioneer).Id;

    private ServerPioneer? PioneerById(int id)
    {
        // Ids outside the pioneer range are rejected without scanning the list.
        if (!PioneerRules.IsId(id)) return null;
        foreach (var candidate in _pioneers) if (candidate.Id == id) return candidate;
        return null;
    }

    private void TickPioneers(float dt)
    {
        // With no players present the whole simulation pauses, including cooldowns and horn
        // timers.
        if (_pioneers.Count == 0 || _players.Count == 0) return;
        var settings = PioneerRules.Settings;
        foreach (var pioneer in _pioneers)
        {
            // ActLeft floors at zero because snapshots test it against zero. AttackReadyIn may go
            // negative, which simply means the attack is ready.
            pioneer.ActLeft = Math.Max(0f, pioneer.ActLeft - dt);
            pioneer.AttackReadyIn -= dt;
            if (pioneer.Post) { TickPost(pioneer, settings); continue; }
            TickRunner(pioneer, settings, dt);
        }
    }

    /// <summary>
    /// Priority order: finish a horn cast, hold position while the horn lasts, fight or help, count
    /// down to the next horn (slot 0 only), then walk.
    /// </summary>
    private void TickRunner(ServerPioneer pioneer, PioneerSettingsDto settings, float dt)
    {
        pioneer.ScanIn -= dt;
        if (pioneer.CastLeft > 0f)
        {
            pioneer.CastLeft -= dt;
            pioneer.Mode = PioneerMode.Horn;
            // The horn takes effect only when the cast timer runs out.
            if (pioneer.CastLeft <= 0f) BlowHorn(pioneer, settings);
            return;
        }
        if (pioneer.HornLeft > 0f)
        {
            pioneer.HornLeft -= dt;
            FightStep(pioneer, settings, dt, standAndFight: true);
            // When the hold ends, the monsters are released and a fresh delay is rolled.
            if (pioneer.HornLeft <= 0f)
            {
                ReleaseBait(pioneer);
                pioneer.HornIn = RollHornDelay(settings);
            }
            return;
        }
        // A true result means the pioneer is engaged, so it neither walks nor counts down the
        // horn.
        if (FightStep(pioneer, settings, dt, standAndFight: false)) return;
        if (pioneer.Slot == 0)
        {
            pioneer.HornIn -= dt;
            if (pioneer.HornIn <= 0f)
            {
                // Don't waste the horn on nobody: wait for a real congregation.
                if (CanBlowHorn(pioneer, settings))
                {
                    pioneer.CastLeft = Math.Max(0.1f, settings.HornCastSeconds);
                    pioneer.Mode = PioneerMode.Horn;
                    return;
                }
                // Without enough players or monsters nearby, it checks again in 5 seconds instead
                // of rerolling.
                pioneer.HornIn = 5f;
            }
        }
        WalkStep(pioneer, settings, dt);
    }

    /// <summary>
    /// The first member walks the route; followers keep a formation behind it, run when they fall
    /// too far behind and snap back to it when leashed or stuck.
    /// </summary>
    private void WalkStep(ServerPioneer pioneer, PioneerSettingsDto settings, float dt)
    {
        float tx;
        float tz;
        var speed = settings.WalkSpeed;
        if (pioneer.Slot > 0 && pioneer.Leader != null)
        {
            var leader = pioneer.Leader;
            // Followers pair up behind the leader: odd slots on one side, even slots on the other.
            // (Slot-1)/2 uses integer division, so slots 1 and 2 stand one TeamSpacing back, slots
            // 3 and 4 two back, and slot 5 three back.
            var side = pioneer.Slot % 2 == 1 ? 1f : -1f;
            var columnDistance = settings.TeamSpacing * (1 + (pioneer.Slot - 1) / 2);
            var nominalLateral = settings.TeamSpacing * MoveSlack * side;
            // The ahead vector is the leader's facing (yaw 0 faces -Z), so subtracting it
            // times columnDistance places the target behind the leader.
            var aheadX = -MathF.Sin(leader.Yaw);
            var aheadZ = -MathF.Cos(leader.Yaw);
            // At yaw 0, ahead is (0,-1), so the target is leader.Z + columnDistance and leader.X +
            // nominalLateral: behind the leader and offset sideways.
            tx = leader.X - aheadX * columnDistance + MathF.Cos(leader.Yaw) * nominalLateral;
            tz = leader.Z - aheadZ * columnDistance - MathF.Sin(leader.Yaw) * nominalLateral;
            var gap = Distance(pioneer.X, pioneer.Z, tx, tz);
            // More than three spacings behind means running. Within 0.4 the follower stops and
            // mirrors whether the leader walks. Otherwise it moves 1.15 times faster than a
            // walking leader, which still shows as Walk because Run needs more than 1.2 times.
            if (gap > settings.TeamSpacing * 3f) speed = settings.RunSpeed;
            else if (gap < 0.4f)
            {
                pioneer.Mode = leader.Mode == PioneerMode.Walk
                    ? PioneerMode.Walk
                    : PioneerMode.Idle;
                return;
            }
            else if (leader.Mode == PioneerMode.Walk)
                speed = settings.WalkSpeed * 1.15f; // catch up with a walking leader
            // A follower past the leash is teleported onto the leader. The stop check above runs
            // first, so this applies only after the speed choice.
            if (gap > settings.LeashDistance)
            {
                pioneer.X = leader.X;
                pioneer.Z = leader.Z;
                pioneer.StuckFor = 0f;
                return;
            }
        }
        else
        {
            var (x, z) = pioneer.Path[pioneer.PointIndex];
            tx = x;
            tz = z;
            // Within 1 unit the point counts as reached. The step ends there and movement resumes
            // next tick toward the new point.
            if (Distance(pioneer.X, pioneer.Z, tx, tz) <= 1f) { NextPoint(pioneer); return; }
        }
        var moved = StepPioneer(pioneer, tx, tz, speed, dt);
        pioneer.Mode = moved
            ? speed > settings.WalkSpeed * 1.2f ? PioneerMode.Run : PioneerMode.Walk
            : PioneerMode.Idle;
        if (!moved)
        {
            pioneer.StuckFor += dt;
            // After more than 3 seconds without moving, the first member skips to the next point
            // and a follower teleports to its leader.
            if (pioneer.StuckFor > 3f)
            {
                pioneer.StuckFor = 0f;
                if (pioneer.Slot == 0) NextPoint(pioneer);
                else if (pioneer.Leader != null)
                {
                    pioneer.X = pioneer.Leader.X;
                    pioneer.Z = pioneer.Leader.Z;
                }
            }
            return;
        }
        pioneer.StuckFor = 0f;
    }

    /// <summary>Advances to the next route point; loops wrap around, open routes bounce at the ends.</summary>
    private static void NextPoint(ServerPioneer pioneer)
    {
        var count = pioneer.Path.Count;
        if (pioneer.Loop)
        {
            pioneer.PointIndex = (pioneer.PointIndex + 1) % count;
            return;
        }
        // Example on an open 4-point route: at index 3 going +1, next would be 4, so the direction
        // flips and the index becomes 2. The clamp guards the index when the path is too short to
        // bounce.
        var next = pioneer.PointIndex + pioneer.Direction;
        if (next < 0 || next >= count)
        {
            pioneer.Direction = -pioneer.Direction;
            next = pioneer.PointIndex + pioneer.Direction;
        }
        pioneer.PointIndex = Math.Clamp(next, 0, count - 1);
    }

    /// <summary>One step toward a target; never moves into unwalkable ground or through a wall.</summary>
    private bool StepPioneer(
        ServerPioneer pioneer, float tx, float tz, float speed, float dt)
    {
        var dx = tx - pioneer.X;
        var dz = tz - pioneer.Z;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        // A target closer than 0.01 counts as not moved, so callers treat it like a blocked step.
        if (distance < 0.01f) return false;
        // The step never overshoots the target. Yaw turns toward the target only on a successful
        // move.
        var step = Math.Min(distance, speed * dt);
        var nx = pioneer.X + dx / distance * step;
        var nz = pioneer.Z + dz / distance * step;
        if (!_map.CanWalk(nx, nz) || !_map.CanPass(pioneer.X, pioneer.Z, nx, nz)) return false;
        pioneer.X = nx;
        pioneer.Z = nz;
        pioneer.Yaw = PioneerRules.YawOf(dx, dz);
        return true;
    }

    /// <summary>
    /// Pursues and strikes a target; at combat range it stops and faces it. While holding a horn
    /// position it never leaves its spot to chase.
    /// </summary>
    private bool FightStep(
        ServerPioneer pioneer, PioneerSettingsDto settings, float dt, bool standAndFight)
    {
        // A remembered target is dropped as soon as it stops being valid. A new scan happens at
        // most every 0.25 seconds, except while holding a horn, when it scans every tick.
        ServerMonster? monster = pioneer.TargetMonster != 0 ? FindMonster(pioneer.TargetMonster) : null;
        if (monster != null && !IsValidPioneerTarget(pioneer, monster, settings, standAndFight))
        { monster = null; pioneer.TargetMonster = 0; }
        if (monster == null && (pioneer.ScanIn <= 0f || standAndFight))
        {
            pioneer.ScanIn = 0.25f;
            monster = FindPioneerTarget(pioneer, settings, standAndFight);
            pioneer.TargetMonster = monster?.Id ?? 0;
        }
        if (monster == null)
        {
            if (standAndFight)
                pioneer.Mode = pioneer.ActLeft > 0f ? PioneerMode.Attack : PioneerMode.Idle;
            return false;
        }
        var brain = monster.Brain;
        // For example, an AttackRange of 2 against a monster with HitRadius 1 allows a hit from 3
        // units center to center.
        var range = settings.AttackRange + monster.HitRadius; // reach is shell-to-shell
        var offsetX = brain.X - pioneer.X;
        var offsetZ = brain.Z - pioneer.Z;
        var distance = Distance(pioneer.X, pioneer.Z, brain.X, brain.Z);
        if (distance > range)
        {
            if (standAndFight)
            {
                // The trap is set: never abandon the posted point to chase after the contact.
                pioneer.Mode = PioneerMode.Idle;
                return true;
            }
            // A chase that makes no progress for more than 2 seconds drops the target, letting the
            // runner return to walking.
            var moved = StepPioneer(pioneer, brain.X, brain.Z, settings.RunSpeed, dt);
            pioneer.Mode = moved ? PioneerMode.Run : PioneerMode.Idle;
            pioneer.StuckFor = moved ? 0f : pioneer.StuckFor + dt;
            if (pioneer.StuckFor > 2f) { pioneer.TargetMonster = 0; pioneer.StuckFor = 0f; }
            return true;
        }
        // In range: face the target and strike whenever the attack is ready.
        if (offsetX * offsetX + offsetZ * offsetZ > 0.0001f)
            pioneer.Yaw = PioneerRules.YawOf(offsetX, offsetZ);
        pioneer.Mode = PioneerMode.Attack;
        if (pioneer.AttackReadyIn <= 0f)
        {
            // The interval has a floor of BlockedCorrectionInterval, so a tiny or zero
            // AttackInterval cannot make it hit every tick.
            pioneer.AttackReadyIn = Math.Max(BlockedCorrectionInterval, settings.AttackInterval);
            pioneer.ActLeft = 0.45f; // a committed swing, played as one clip by every client
            PioneerHit(pioneer, monster, settings);
        }
        return true;
    }

    /// <summary>
    /// Keeping a target allows SightRadius plus 15, while finding one allows plus 10. A monster
    /// drifting between the two limits is not dropped and picked again each scan.
    /// </summary>
    private bool IsValidPioneerTarget(
        ServerPioneer pioneer, ServerMonster monster, PioneerSettingsDto settings, bool standAndFight)
    {
        if (!monster.Brain.IsAlive || monster.Brain.Hidden) return false;
        if (Distance(pioneer.X, pioneer.Z, monster.Brain.X, monster.Brain.Z)
            > settings.SightRadius + 15f) return false;
        if (pioneer.Leader != null && Distance(pioneer.X, pioneer.Z, pioneer.Leader.X, pioneer.Leader.Z)
            > settings.LeashDistance) return false;
        // Monsters baited by this team always qualify. Monsters fighting a player qualify only
        // while the pioneer is free to chase.
        return monster.TargetPioneer == BaitId(pioneer)
            || (!standAndFight && IsHelpableFight(monster, pioneer, settings));
    }

    private ServerMonster? FindPioneerTarget(
        ServerPioneer pioneer, PioneerSettingsDto settings, bool standAndFight)
    {
        ServerMonster? best = null;
        var bestDistance = float.MaxValue;
        foreach (var monster in _monsters)
        {
            var brain = monster.Brain;
            if (!brain.IsAlive || brain.Hidden) continue;
            var distance = Distance(pioneer.X, pioneer.Z, brain.X, brain.Z);
            // A strict comparison keeps the first of two equally distant monsters.
            if (distance >= bestDistance
                || distance > settings.SightRadius + 10f) continue;
            if (monster.TargetPioneer == BaitId(pioneer)
                || (!standAndFight && IsHelpableFight(monster, pioneer, settings)))
            { best = monster; bestDistance = distance; }
        }
        return best;
    }

    private bool IsHelpableFight(
        ServerMonster monster, ServerPioneer pioneer, PioneerSettingsDto settings)
    {
        // Help is given only to a living player the monster is targeting who fought recently, is
        // not in a war fight or an active duel, and is within sight. The pioneer itself must be
        // outside a safe zone.
        if (monster.TargetPlayer == 0 || !_players.TryGetValue(monster.TargetPlayer, out var victim)
            || victim.Dead) return false;
        return victim.SinceCombat <= settings.CombatSeconds
            && !Wars.IsFighting(victim) && !InActiveDuel(victim)
            && !_map.InSafeZone(pioneer.X, pioneer.Z)
            && Distance(victim.X, victim.Z, pioneer.X, pioneer.Z) <= settings.SightRadius;
    }

    private void PioneerHit(
        ServerPioneer pioneer, ServerMonster monster, PioneerSettingsDto settings)
    {
        // Damage is rolled around the base value, reduced by the monster's defense, and broadcast
        // near the monster whether or not it dies.
        var raw = PioneerRules.Roll(settings.Damage, settings.DamageSpreadPercent, _rng.Next());
        var damage = MonsterRank.AfterDefense(raw, monster.Brain.Info.Defense);
        var killed = monster.Brain.TakeDamage(damage);
        Broadcast(new HitMsg { Target = monster.Id, Attacker = pioneer.Id, Damage = damage, Killed = killed },
            monster.Brain.X, monster.Brain.Z);
        if (!killed) return;
        pioneer.TargetMonster = 0;
        // The top living player contributor gets the reward.
        var topId = monster.Damage.Top(id => _players.TryGetValue(id, out var candidate) && !candidate.Dead);
        if (topId != 0 && _players.TryGetValue(topId, out var killer))
        { Reward(killer, monster); killer.SheetDirty = true; }
    }

    private bool CanBlowHorn(ServerPioneer pioneer, PioneerSettingsDto settings)
    {
        // A horn needs a setting outside a safe zone, a living player within view range, and at
        // least HornMinMonsters eligible monsters.
        if (_map.InSafeZone(pioneer.X, pioneer.Z)) return false;
        if (NearestPlayerAnywhere(pioneer.X, pioneer.Z, Net.ViewRadius) == null)
            return false;
        return MonstersInHornRange(pioneer, settings).Count >= settings.HornMinMonsters;
    }

    /// <summary>The nearest living player within range, or null.</summary>
    private ServerPlayer? NearestPlayerAnywhere(float x, float z, float range)
    {
        ServerPlayer? best = null;
        var limit = range;
        foreach (var player in _players.Values)
        {
            var distance = Distance(x, z, player.X, player.Z);
            if (player.Dead || distance > limit) continue;
            best = player;
            limit = distance;
        }
        return best;
    }

    private List<ServerMonster> MonstersInHornRange(
        ServerPioneer pioneer, PioneerSettingsDto settings)
    {
        var result = new List<ServerMonster>();
        foreach (var monster in _monsters)
        {
            var brain = monster.Brain;
            // Bosses are excluded unless the settings allow the horn to affect them.
            if (!brain.IsAlive || brain.Hidden
                || (brain.Info.IsBoss && !settings.HornAffectsBosses)) continue;
            if (Distance(pioneer.X, pioneer.Z, brain.X, brain.Z) <= settings.HornRadius)
                result.Add(monster);
        }
        return result;
    }

    private void BlowHorn(ServerPioneer pioneer, PioneerSettingsDto settings)
    {
        foreach (var monster in MonstersInHornRange(pioneer, settings))
        {
            // Drop any player aggro so the horn's pull takes over.
            monster.TargetPlayer = 0;
            monster.TargetPioneer = pioneer.Id;
            monster.Brain.Alert();
        }
        // The hold lasts at least 1 second. Clearing the pioneer's target makes the hold scan for
        // baited monsters afresh.
        pioneer.HornLeft = Math.Max(1f, settings.HornHoldSeconds);
        pioneer.TargetMonster = 0;
        pioneer.Mode = PioneerMode.Idle;
    }

    private void ReleaseBait(ServerPioneer pioneer)
    {
        foreach (var monster in _monsters)
            if (monster.TargetPioneer == pioneer.Id) monster.TargetPioneer = 0;
    }

    /// <summary>The post strikes the nearest foreign player within its range.</summary>
    private void TickPost(ServerPioneer post, PioneerSettingsDto settings)
    {
        ServerPlayer? invader = null;
        var nearest = settings.PostRange;
        foreach (var player in _players.Values)
        {
            // Posts ignore dead players, players in travel, players in safe zones and members of
            // this instance's kingdom.
            if (player.Dead || player.Travel != null || _map.InSafeZone(player.X, player.Z)
                || player.Sheet.Kingdom == Kingdom) continue; // own kingdom and safe zones pass
            var distance = Distance(post.X, post.Z, player.X, player.Z);
            if (distance > nearest) continue;
            invader = player;
            nearest = distance;
        }
        // With no invader, the post keeps showing Attack until its current swing ends.
        if (invader == null) { post.Mode = post.ActLeft > 0f ? PioneerMode.Attack : PioneerMode.Idle; return; }
        post.Yaw = PioneerRules.YawOf(invader.X - post.X, invader.Z - post.Z);
        post.Mode = PioneerMode.Attack;
        if (post.AttackReadyIn <= 0f)
        {
            post.AttackReadyIn = Math.Max(BlockedCorrectionInterval, settings.PostInterval);
            post.ActLeft = 0.45f;
            HurtByPioneer(invader, post, PioneerRules.Roll(
                settings.PostDamage, settings.PostSpreadPercent, _rng.Next()));
        }
    }

    /// <summary>Applies a post's strike to a player: dodge, defense and death handling.</summary>
    private void HurtByPioneer(ServerPlayer player, ServerPioneer post, int rawDamage)
    {
        // Dead or immune players take nothing. Otherwise the hit counts as combat even when
        // dodged.
        if (player.Dead || player.Immune) return;
        var stats = player.Sheet.Stats;
        player.SinceCombat = 0f;
        OnMonsterHit(player);
        if (CombatRules.Dodged(stats.DodgeChance, _rng))
        { player.Send(new HurtMsg { Dodged = true, From = post.Id }); return; }
        var damage = CombatRules.IncomingDamage(stats, rawDamage,
            BuffRules.DefenseBonus(player.Effects), 0f);
        stats.TakeDamage(damage);
        player.SheetDirty = true;
        player.Send(new HurtMsg { Damage = damage, From = post.Id });
        // On death, every monster targeting the player drops it, so none keeps attacking the
        // corpse.
        if (!player.Dead) return;
        player.DeadTime = 0f;
        OnPlayerDeathRank(player);
        foreach (var other in _monsters)
            if (other.TargetPlayer == player.Id) other.TargetPlayer = 0;
    }

    /// <summary>A horned monster chases the pioneer until the horn ends or it gives up.</summary>
    private bool TickMonsterOnBait(ServerMonster monster, float dt)
    {
        var brain = monster.Brain;
        var pioneer = PioneerById(monster.TargetPioneer);
        // Returns false and clears the link when the pioneer is missing, its horn is over, or the
        // monster is dead. A true result means this tick was spent chasing the pioneer.
        if (pioneer == null || pioneer.HornLeft <= 0f || !brain.IsAlive)
        { monster.TargetPioneer = 0; return false; }
        var bait = new PlayerTarget(pioneer.X, pioneer.Z, false, false);
        var tick = brain.Tick(dt, bait, _map.CanWalk);
        // When the brain gives up by wandering or returning, the link is cleared but this tick's
        // result still counts.
        if (brain.State == MonsterBrain.Mode.Wander || brain.State == MonsterBrain.Mode.Return)
            monster.TargetPioneer = 0;
        if (tick.StatusDamage > 0)
            Broadcast(new HitMsg
            {
                Target = monster.Id, Damage = tick.StatusDamage,
                Killed = tick.StatusKilled, Status = true,
            }, brain.X, brain.Z);
        return true;
    }

    private void AddPioneersTo(SnapMsg snapshot, ServerPlayer player)
    {
        foreach (var pioneer in _pioneers)
        {
            if (Distance(player.X, player.Z, pioneer.X, pioneer.Z) > Net.ViewRadius) continue;
            // Attack is sent as Idle once the swing timer has run out, so clients play one swing
            // clip for each strike instead of looping.
            var mode = pioneer.Mode == PioneerMode.Attack && pioneer.ActLeft <= 0f
                ? PioneerMode.Idle
                : pioneer.Mode;
            snapshot.Pioneers.Add(new PioneerState
            {
                Id = pioneer.Id,
                X = pioneer.X,
                Z = pioneer.Z,
                Yaw = pioneer.Yaw,
                Mode = (int)mode,
                Post = pioneer.Post,
            });
        }
    }

    public ServerTrade? TradeOf(ServerPlayer player) => player.Trade;

    private static void Notice(ServerPlayer player, string code, string name = "")
        => player.Send(new TradeNoticeMsg { Code = code, Name = name });

    /// <summary>
    /// Classifies client messages. The final clause parses as StorageMsg and not StorageCloseMsg,
    /// because `and` binds tighter than `or`, so closing storage is never locked.
    /// </summary>
    public static bool IsTradeLocked(ClientMsg message) => message is UseItemMsg or UnequipMsg
        or MoveItemMsg or DropItemMsg or PickupMsg or ApplyItemMsg or KingdomChangeMsg
        or RenameMsg or ShopBuyMsg or ShopSellMsg or UpgradeMsg or SkillItemMsg
        or FishCastMsg or FishReelMsg or FishKillMsg
        or FishGrillMsg or CampfirePlaceMsg or RodUpgradeMsg
        or MineStartMsg or PickUpgradeMsg or SkillTeacherResetMsg or GuildCreateMsg
        or GuildSuccessorMsg or DoctorMsg or RebirthDoMsg or GuildBankMsg or GuildSkillMsg
        or MailMsg or StorageMsg and not StorageCloseMsg;

    private void HandleTrade(ServerPlayer player, TradeMsg message)
    {
        switch (message)
        {
            case TradeRequestMsg request:
                HandleTradeRequest(player, request);
                break;
            case TradeAnswerMsg answer:
                HandleTradeAnswer(player, answer);
                break;
            case TradeItemMsg item:
                HandleTradeItem(player, item);
                break;
            case TradeGoldMsg gold:
                HandleTradeGold(player, gold);
                break;
            case TradeReadyMsg ready:
                HandleTradeReady(player, ready);
                break;
            case TradeCancelMsg:
                // An open trade always ends as "cancelled". Before opening, the invitee cancelling
                // counts as a decline.
                if (player.Trade != null)
                    EndTrade(player.Trade, player.Trade.Open ? "cancelled"
                        : player.Trade.To == player ? "declined" : "cancelled", player);
                break;
        }
    }

    private void HandleTradeRequest(ServerPlayer player, TradeRequestMsg message)
    {
        // Checks run in a fixed order, and each failure tells the requester why.
        var target = FindPlayer(message.Name);
        if (target == null) { Notice(player, "not_found"); return; }
        if (target == player) return;
        if (player.Dead || target.Dead) { Notice(player, "dead"); return; }
        if (player.Trade != null || target.Trade != null || player.Duel != null || target.Duel != null)
        { Notice(player, "busy", target.Sheet.Name); return; }
        if (player.Blocked.Contains(target.Sheet.Name.ToLowerInvariant()))
        { Notice(player, "blocked", target.Sheet.Name); return; }
        if (Distance(player.X, player.Z, target.X, target.Z) > TradeRules.RequestRange)
        { Notice(player, "far", target.Sheet.Name); return; }
        // The strike lands even when the target has blocked the requester. In that case no trade
        // is created and the requester gets no reply.
        Strike(player, 0.5f);
        if (target.Blocked.Contains(player.Sheet.Name.ToLowerInvariant())) return; // silence
        // The trade attaches to both players at once, which marks both as busy for further
        // requests, trades and duels.
        var trade = new ServerTrade { From = player, To = target, Left = TradeRules.InviteSeconds };
        player.Trade = trade;
        target.Trade = trade;
        _trades.Add(trade);
        target.Send(new TradeInviteMsg { From = player.Sheet.Name, FromId = player.Id, Seconds = TradeRules.InviteSeconds });
    }

    private void HandleTradeAnswer(ServerPlayer player, TradeAnswerMsg message)
    {
        var trade = player.Trade;
        // Only the invitee of a still-pending trade can answer it. Any other answer is ignored.
        if (trade == null || trade.Open || trade.To != player) return;
        if (!message.Accept) { EndTrade(trade, "declined", player); return; }
        if (player.Dead || trade.From.Dead) { EndTrade(trade, "dead", null); return; }
        if (Distance(player.X, player.Z, trade.From.X, trade.From.Z) > 12f)
        { EndTrade(trade, "far", null); return; }
        // Opening closes the invite prompt and sends the first trade state.
        trade.Open = true;
        player.Send(new TradeInviteEndMsg());
        SendTradeState(trade);
    }
}
