namespace Obverio.Shared;

/// <summary>The server-side brain of a monster: decides where it stands and walks
/// there, but knows no units - coordinates are world units, the caller
/// multiplies by the block size for the wire. Time and the world come in.
/// It wanders its zone, an aggressive one notices a player who comes near,
/// chases her up to Reach, hits her, returns home when the player leaves or
/// it leashes; defeated, it lies down and comes alive again after a while.</summary>
public sealed class MonsterBrain
{
    public enum Mode { Wander, Chase, Return, Dead }

    public Mode State { get; private set; } = Mode.Wander;

    public float X { get; private set; }
    public float Z { get; private set; }
    public int Hp { get; private set; }

    /// <summary>The center of the zone the monster wanders, and where it
    /// returns after a chase and comes back after a respawn.</summary>
    public float HomeX { get; private set; }
    public float HomeZ { get; private set; }
    public bool IsAlive => State != Mode.Dead;

    /// <summary>Where to come back when the lie-down ends. Chosen from outside;
    /// null keeps the old home.</summary>
    public Func<(float X, float Z)?>? RespawnSite { get; set; }

    /// <summary>The monster's pack, set from outside.</summary>
    public int PackId { get; set; }

    /// <summary>Walking or running this tick, as the brain decides it, instead
    /// of the world guessing it from two frames apart.
    /// Running means chasing, returning, or the occasional run while
    /// wandering - see WanderRunChance.</summary>
    public bool Moving { get; private set; }
    public bool Running { get; private set; }

    /// <summary>Where the monster is facing this tick: the chased player, or
    /// the point it walks to. null - nothing to face.</summary>
    public (float X, float Z)? FacePoint { get; private set; }

    /// <summary>The lie-down after being struck down has run - the monster
    /// is off the map until it respawns.</summary>
    public bool Hidden => State == Mode.Dead && _timer <= Info.RespawnSeconds;

    private readonly IRandom _rng;
    private readonly float _wanderRadius;

    private const float ReturnArriveDistance = 0.5f;
    public const float DeathLinger = 3f;
    /// <summary>Chance on picking a new wander target to run to it instead of
    /// walking, and how much faster that run is.</summary>
    public const float WanderRunChance = 0.08f, WanderRunFactor = 1.4f;
    /// <summary>Chase speed against the monster's own speed, reach of a hit
    /// and seconds between hits.</summary>
    public const float ChaseSpeedFactor = 1.5f, AttackRange = 1.9f, AttackInterval = 1.5f;
    public const float ArriveDistance = 0.3f;
    /// <summary>How far from home the monster runs before coming back.</summary>
    public const float LeashDistance = 40f;

    private float _wait;
    private float _timer;
    private float _attackCooldown;
    private float _stun, _slow;       // remaining seconds, zero outside a proc
    private float _poisonTime, _poisonDamage; // remaining seconds and damage per second
    private float _bleedTime, _bleedDamage;   // the bleed beside the poison - up to two rounds on one target
    private float _dotTick;           // status damage lands about once per second
    private (float X, float Z)? _target;
    private bool _wanderRun;
    private float? _slotAngle;

    /// <summary>Each chaser picks a random slot around the player, up to ~65
    /// degrees each side of the direct line, so they do not stack.</summary>
    private const float SpreadAngle = 1.15f;

    public MonsterBrain(MonsterInfo info, float wanderRadius, float homeX, float homeZ, IRandom rng)
    {
        Info = info;
        HomeX = homeX; HomeZ = homeZ;
        X = homeX; Z = homeZ;
        _wanderRadius = wanderRadius;
        _rng = rng;
        _wait = Range(0, 3);
        Hp = info.MaxHp;
    }

    public MonsterInfo Info { get; }

    public bool IsStunned => _stun > 0;
    private float SpeedFactor => _slow > 0 ? 0.5f : 1f;

    /// <summary>A status from the hand of the fight against this monster: stun
    /// freezes it for the time, slow halves it, poison and bleed lie beside
    /// each other - each with its own damage and its own clock, a new one of
    /// a kind replacing the old. A killing round is left to the next tick -
    /// ticked damage goes through the common death path.</summary>
    public void ApplyStatus(MonsterStatus status, float seconds, float damagePerSecond = 0f)
    {
        if (!IsAlive) return;
        switch (status)
        {
            // Stun and slow keep the longer of the old and new time; poison and bleed are
            // overwritten even by a shorter one.
            case MonsterStatus.Stun: _stun = Math.Max(_stun, seconds); break;
            case MonsterStatus.Slow: _slow = Math.Max(_slow, seconds); break;
            case MonsterStatus.Poison: _poisonTime = seconds; _poisonDamage = damagePerSecond; break;
            default: _bleedTime = seconds; _bleedDamage = damagePerSecond; break;
        }
    }

    /// <summary>Returns true once the hit put the monster down: it lies dead for
    /// DeathLinger plus its respawn time, then comes back.</summary>
    public bool TakeDamage(int amount)
    {
        if (!IsAlive) return false;
        Hp = Math.Max(0, Hp - amount);
        if (Hp > 0)
        {
            // A hit that does not kill sets the monster on the chase.
            if (State != Mode.Chase) { State = Mode.Chase; _target = null; }
            return false;
        }
        State = Mode.Dead;
        _poisonTime = _bleedTime = _dotTick = 0;
        _timer = DeathLinger + Info.RespawnSeconds;
        Moving = false;
        return true;
    }

    /// <summary>A pack member was struck: a wandering monster of the pack starts
    /// the chase instead of standing by. No effect on a chaser.</summary>
    public void Alert()
    {
        if (IsAlive && State == Mode.Wander) { State = Mode.Chase; _target = null; }
    }

    /// <summary>One tick of the brain. The caller says where the player is
    /// - alive and within the aggro radius or not - and whether a spot is free
    /// to walk into; the answer is what was done about it.</summary>
    public BrainTick Tick(float step, PlayerTarget? player, Func<float, float, bool> canWalk)
    {
        var result = new BrainTick();
        FacePoint = null;
        // The cooldown keeps falling while out of reach, so the first hit after closing in can
        // land at once.
        _attackCooldown -= step;
        TickStatus(step, ref result);
        // A stunned monster neither moves nor attacks, but its status clocks and attack cooldown
        // still run. A dead one is never held here, so its respawn timer keeps going.
        if (_stun > 0 && IsAlive)
        {
            Moving = false;
            return result;
        }

        switch (State)
        {
            case Mode.Wander:
                Wander(step, player, canWalk);
                break;
            case Mode.Chase:
                Chase(step, player, ref result);
                break;
            case Mode.Return:
                Return(step);
                break;
            case Mode.Dead:
                WaitForRespawn(step, ref result);
                break;
        }
        return result;
    }

    /// <summary>Two statuses put on at a time - either or both may be there;
    /// per second each lands its own damage, and the two together are the
    /// status damage of the round (reported already rounded: single poison or
    /// single bleed is the number it always was).</summary>
    private void TickStatus(float step, ref BrainTick result)
    {
        _stun = Math.Max(0, _stun - step);
        _slow = Math.Max(0, _slow - step);
        if (_poisonTime <= 0 && _bleedTime <= 0) return;
        // Both clocks run down together once either is on; a spent one goes negative and simply
        // stops counting.
        _poisonTime -= step;
        _bleedTime -= step;
        _dotTick += step;
        // Damage lands on whole seconds of accumulated time; the remainder is kept, so a step of
        // 0.6 lands on the second and fourth tick.
        if (_dotTick < 1) return;
        _dotTick -= 1;
        // The round counts as bleed only when the bleed outweighs the poison.
        var poison = _poisonTime > 0 ? _poisonDamage : 0f;
        var bleed = _bleedTime > 0 ? _bleedDamage : 0f;
        // Both damages are summed before rounding: poison 1.4 and bleed 1.3 land as 3, not 1 + 1.
        var damage = (int)MathF.Round(poison + bleed);
        if (damage > 0)
        {
            result.StatusDamage = damage;
            // A tie counts as poison.
            result.StatusIsBleed = bleed > poison;
            // The status damage goes through TakeDamage, so a living, non-chasing monster hurt by
            // it starts the chase too.
            result.StatusKilled = TakeDamage(damage);
        }
    }

    private void Wander(float step, PlayerTarget? player, Func<float, float, bool> canWalk)
    {
        // Only an aggressive monster notices a player on its own; others chase only when hit or
        // alerted.
        if (Info.Aggressive && player is { Dead: false, InSafeZone: false }
            && DistanceTo(player.Value.X, player.Value.Z) <= Info.AggroRange)
        {
            State = Mode.Chase;
            _target = null;
            return;
        }
        if (_target is { } t)
        {
            // The occasional target comes up at the run instead of walking.
            if (!MoveToward(t.X, t.Z, Info.Speed * SpeedFactor * (_wanderRun ? WanderRunFactor : 1f), step, ArriveDistance, _wanderRun))
            {
                _target = null;
                // Having arrived, the monster stands for 5 to 14 seconds before its next wander
                // target.
                _wait = Range(5, 14);
                Moving = false;
            }
            return;
        }
        _wait -= step;
        if (_wait <= 0) PickTarget(canWalk);
    }

    private void Chase(float step, PlayerTarget? player, ref BrainTick result)
    {
        // The leash is measured from home to the monster, not to the player: past 40 units it
        // turns back even with the player still in reach.
        if (player is not { Dead: false, InSafeZone: false } p || DistanceTo(HomeX, HomeZ) > LeashDistance)
        {
            StartReturn();
            return;
        }

        if (DistanceTo(p.X, p.Z) > Info.Reach)
        {
            if (_slotAngle is not { } slot)
            {
                // The slot is chosen once per chase, on the side the monster comes from, and kept
                // until it returns or respawns, so the chasers keep their places around the
                // player.
                slot = MathF.Atan2(Z - p.Z, X - p.X) + Range(-SpreadAngle, SpreadAngle);
                _slotAngle = slot;
            }
            // The goal sits at 0.7 of Reach from the player, inside the hit range, so arriving
            // there puts the monster within reach.
            var goalX = p.X + MathF.Cos(slot) * Info.Reach * 0.7f;
            var goalZ = p.Z + MathF.Sin(slot) * Info.Reach * 0.7f;
            // The chase is run the whole way.
            MoveToward(goalX, goalZ, Info.Speed * ChaseSpeedFactor * SpeedFactor, step, ArriveDistance, running: true);
            FacePoint = (p.X, p.Z);
            return;
        }
        Moving = false;
        FacePoint = (p.X, p.Z);
        if (_attackCooldown <= 0)
        {
            _attackCooldown = AttackInterval;
            result.Attacked = true;
            result.AttackDamage = CombatRules.MonsterHit(Info.Attack, _rng);
        }
    }

    private void Return(float step)
    {
        if (!MoveToward(HomeX, HomeZ, Info.Speed * ChaseSpeedFactor * SpeedFactor, step, ReturnArriveDistance, running: true))
        {
            State = Mode.Wander;
            // After a return the monster waits only a second before picking a new wander spot.
            _wait = 1;
            Moving = false;
        }
    }

    private void StartReturn()
    {
        _slotAngle = null;
        State = Mode.Return;
        // Leaving the chase heals the monster fully, so a player cannot wear it down across
        // leashes.
        Hp = Info.MaxHp;
    }

    /// <summary>Held back by the world's decision: while it is set, a defeated
    /// monster stays down instead of respawning.</summary>
    public bool HoldRespawn { get; set; }

    private void WaitForRespawn(float step, ref BrainTick result)
    {
        // While held, the timer is frozen, not just the respawn.
        if (HoldRespawn) return;
        _timer -= step;
        if (_timer > 0) return;
        Hp = Info.MaxHp;
        // A site chosen from outside becomes the new home, so the wander zone and leash move with
        // it.
        if (RespawnSite?.Invoke() is { } site)
        {
            HomeX = site.X;
            HomeZ = site.Z;
        }
        X = HomeX;
        Z = HomeZ;
        State = Mode.Wander;
        _wait = 1;
        _target = null;
        _slotAngle = null;
        result.Respawned = true;
    }

    private void PickTarget(Func<float, float, bool> canWalk)
    {
        // Up to eight tries at a walkable spot in the zone; failing that, the
        // monster waits a second and tries again.
        for (var i = 0; i < 8; i++)
        {
            // Targets are drawn from the square around home of side twice the radius, not a
            // circle.
            var targetX = HomeX + Range(-1, 1) * _wanderRadius;
            var targetZ = HomeZ + Range(-1, 1) * _wanderRadius;
            if (canWalk(targetX, targetZ))
            {
                _target = (targetX, targetZ);
                _wanderRun = _rng.Next() < WanderRunChance;
                Moving = true;
                Running = _wanderRun;
                return;
            }
        }
        // After eight refused spots the next try comes a second later instead of looping on.
        _wait = 1;
    }

    /// <summary>Steps along the line to the target; returns false when arrived close.</summary>
    private bool MoveToward(float targetX, float targetZ, float speed, float step, float arriveDistance, bool running)
    {
        var dx = targetX - X;
        var dz = targetZ - Z;
        var distance = MathF.Sqrt(dx * dx + dz * dz);
        // Arrival is checked before moving, so a step is never taken at zero distance; a long step
        // can overshoot the target and be corrected on the next tick.
        if (distance < arriveDistance) return false;

        X += dx / distance * speed * step;
        Z += dz / distance * speed * step;
        FacePoint = (targetX, targetZ);
        Moving = true;
        Running = running;
        return true;
    }

    private float DistanceTo(float x, float z)
    {
        var dx = x - X;
        var dz = z - Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    private float Range(float min, float max) => min + (max - min) * _rng.Next();
}

/// <summary>What the monster's brain is told about the player it could aggro:
/// where the player is, whether she is down, whether she has stepped into a
/// safe zone.</summary>
public readonly record struct PlayerTarget(float X, float Z, bool Dead, bool InSafeZone);
