/*
 * Drives the player character: an orbit camera on a detached pivot, melee and ranged swings,
 * damage against monsters and comets, experience and loot rewards, a burn damage-over-time and
 * out-of-combat regeneration. UpdateCombat is the per-step hub: it ticks timers, handles death,
 * reads the attack key and quick slots, advances the PvP, objective and comet targets, and calls
 * LandSwing when the animator reports a hit moment. Swing either starts an animator attack clip,
 * with the hit landing later through TickAttack, or lands the hit at once. LandSwing online sends
 * one AttackMsg for a single chosen target; offline it fires a projectile or hits everything
 * inside the melee hit shape. Setup must run after the node is in the tree, because it builds the
 * model, subscribes RefreshGear to Equipment.Changed and sets the spawn point; _ExitTree undoes
 * the subscription.
 */
using Obverio.Shared;
using Godot;
using System;
using System.Globalization;
using System.Linq;

/// <summary>
/// Third-person player: camera, auto-combat with attack cooldown while close,
/// regenerates at rest.
/// </summary>
public partial class Player : CharacterBody3D
{
    /// <summary>
    /// Burn state: _burnTime is the remaining burn in seconds, _burnTick gathers step time toward
    /// the next one-second damage tick, and _burnDamage is what each tick deals.
    /// </summary>
    float _burnTime;
    float _burnTick;
    int _burnDamage;

    const float HeroHeight = 1.26f;
    const float Gravity = 20f;
    const float TurnSpeed = 12f;
    const float DefaultDistance = 7f;
    const float MinDistance = 4f;
    const float MaxDistance = 16f;
    const float DefaultPitchDegrees = -11f;
    const float CameraFov = 46f;
    const float CameraHeight = 1.15f;
    const float ZoomSmoothing = 12f;
    const float MouseSensitivity = 0.005f;
    const float CameraTurnSpeed = 1.6f;
    public const uint MonsterLayer = 2u;
    const uint ClickMask = 479u;
    const float TapDistance = 14f;
    const float AttackRange = 2.4f;
    const float RangedAttackRange = 8f;
    const float RangedAssistReach = 9f;
    const float RangedShotRange = 11f;
    const float RangedShotSpeed = 22f;
    const float QuickAttackReach = 3.5f;
    const float RegenDelay = 6f;
    const float ReviveShield = 3f;
    const float Speed = GameWorld.PlayerSpeed;
    /// <summary>
    /// RotateCamera clamps _pitch between these two radian bounds, while yaw stays unbounded.
    /// </summary>
    static readonly float MinPitch = Mathf.DegToRad(-70f);
    static readonly float MaxPitch = Mathf.DegToRad(10f);
    static readonly Color BurnColor = new("ff7a30");

    Node3D _cameraPivot;
    Camera3D _camera;
    CharacterAnimator _animator;
    /// <summary>
    /// Ground point to walk toward; UpdateCometTarget sets it to an out-of-reach comet and clears
    /// it once in reach, and BeginCometAttack clears it.
    /// </summary>
    Vector3? _target;
    Node3D _model;
    Vector3 _modelScale;
    Vector3 _modelRotation;
    Vector3 _spawn;
    /// <summary>
    /// Monster held for repeated attacks; pressing the attack key, RewardKill and ClearTarget reset
    /// it to null.
    /// </summary>
    Monster _attackTarget;
    Vector2 _pressPosition;
    /// <summary>
    /// Counts down every step and may go negative; a swing is allowed once it is zero or below.
    /// </summary>
    float _attackCooldown;
    /// <summary>
    /// Fractional heal carry-over: regen per step is usually below 1 point, so the fraction is kept
    /// here until a whole point can be applied.
    /// </summary>
    float _regenCarry;
    float _spRegenCarry;
    /// <summary>
    /// Seconds spent dead; offline, ReviveRules uses it to decide when to revive at the city.
    /// </summary>
    float _deadTime;
    /// <summary>
    /// Counts down each step; while it is positive Ignite is refused, and any Swing past the mount
    /// check zeroes it.
    /// </summary>
    float _shield;
    /// <summary>
    /// Seconds since the last swing or landed hit; regeneration starts once this reaches
    /// RegenDelay.
    /// </summary>
    float _sinceCombat;
    float _yaw;
    float _pitch = Mathf.DegToRad(DefaultPitchDegrees);
    /// <summary>
    /// _distance is the applied camera distance and _distanceTarget is what ZoomCamera moves;
    /// _Ready can set both from an environment override.
    /// </summary>
    float _distance = DefaultDistance;
    float _distanceTarget = DefaultDistance;
    string _heroName;
    string _transformMonster = string.Empty;
    TargetRing _targetRing;
    Node3D _selected;
    Node3D _ringShown;
    Node3D _gearWeapon;
    Node3D _gearOffhand;
    Node3D _gearArmor;
    Node3D _heroAura;
    bool _auraOn;
    WeaponTrail _trail;
    bool _whirling;
    bool _onlineDeathShown;
    string _modelPath;

    const float CastMinDistance = 0.8f;
    const float CastMaxDistance = 5f;
    const float FishResultSeconds = 1.4f;
    const float FishWalkAwayDistance = 1.2f;
    const float CastAnswerTimeout = 5f;
    FishingWindow _fishUi;
    readonly FishingGame _fishing = new();
    float _castPending = -1f;
    float _fishDebugDelay = -1f;
    MeshInstance3D _bobber;
    Vector3 _castFrom;
    Vector3 _castSpot;
    float _fishResultTimer;
    double _fishClock;
    bool _fishBotPressed;
    FishCastOkMsg _cast;
    bool? _holdSent;
    Label3D _nameLabel;

    const float MineWalkRange = 2.4f;
    const float MineWalkAway = 0.8f;
    const float MineAnswerTimeout = 5f;
    const float MineHitInterval = 0.8f;
    OreVein _veinTarget;
    OreVein _mineVein;
    MiningBar _mineBar;
    Vector3 _mineFrom;
    float _mineElapsed;
    float _mineDuration;
    float _mineHitTimer;
    bool _mineActive;
    float _mineAnswerWait = -1f;

    const float MountSpeedFactor = 1.6f;
    const float MountReach = 5f;
    const float MountAttackFactor = 0.6f;
    const float MountSide = 1.8f;
    HeroMount _mount;
    float _seatLift;
    const string MountItemId = "mount_horse";

    const float AttackMoveFactor = 0.3f;
    bool _keyMoving;
    bool _rescueDeath;
    const float ShadowSize = 1.15f;

    public const uint ItemLayer = 4u;
    const float PickupWalkRange = 1.6f;
    const float PickupKeyRange = 3.2f;
    const float SkillAimReach = 6f;
    const float ProjectileHeight = 0.85f;
    const float NpcInteractRange = 3f;
    const float NpcKeyRange = 4f;
    GroundItem _pickupTarget;
    ulong _lastPickupSend;
    Npc _npcTarget;

    /// <summary>
    /// Frame is one twenty-fourth of a second; BowRelease equals 17 such frames and WhirlSeconds
    /// equals 16.
    /// </summary>
    const float Frame = 0.041666668f;
    const float WhirlDelay = 0.25f;
    const float WhirlSeconds = 0.6666667f;
    const int WhirlTurns = 0;
    const float SlamDelay = 2.25f;
    const float AmbushMeters = 1.4f;
    const float BowRelease = 0.7083334f;
    float _releaseDelay;
    float _travelSpeed;
    float _travelLeft;

    public bool Burning => _burnTime > 0f;

    /// <summary>Brennt den Held fuer X Sekunden.</summary>
    public void Ignite(float seconds, int damagePerSecond)
    {
        // Ignition is ignored while dead, online, for a non-positive duration, during the revive
        // shield or in god mode.
        if (IsDead || Online.Active || seconds <= 0f || _shield > 0f || GameSession.GodMode)
            return;
        // Only a fresh ignition resets the tick timer and shows the status text; igniting again
        // while burning just refreshes the values below.
        if (!Burning)
        {
            _burnTick = 0f;
            CombatFx.FloatingText(this, TKeys.Tr("STATUS_BURN"), BurnColor, HeroHeight + 0.9f, 0.007f);
        }
        // Burns do not stack: the longer duration and the higher damage win separately, e.g. 2 s
        // left at 4 per second, then Ignite(5, 3) gives 5 s at 4 per second.
        _burnTime = Mathf.Max(_burnTime, seconds);
        _burnDamage = Mathf.Max(_burnDamage, damagePerSecond);
    }

    /// <summary>
    /// Per-step burn: damage is dealt once per accumulated second, not spread over each step.
    /// </summary>
    void UpdateBurn(float step)
    {
        if (!Burning)
            return;
        // Death ends the burn at once so it does not carry over a revive.
        if (IsDead)
        {
            _burnTime = 0f;
            _burnDamage = 0;
            return;
        }
        _burnTime -= step;
        _burnTick += step;
        if (_burnTick >= 1f)
        {
            // Subtracting 1 rather than zeroing keeps the overshoot, e.g. steps of 0.3 reach 1.2,
            // tick, and carry 0.2 into the next second.
            _burnTick -= 1f;
            SkillFx.Sparks(this, BurnColor, 0f, 0.8f, 0.45f);
            ApplyDamage(_burnDamage, BurnColor);
        }
        // Resetting the damage lets the next Ignite's Max start from its own value rather than the
        // old burn's.
        if (_burnTime <= 0f)
            _burnDamage = 0;
    }

    /// <summary>
    /// Mouse delta in pixels becomes radians at 0.005 each: a 100-pixel sideways drag turns the yaw
    /// by 0.5 rad.
    /// </summary>
    public void RotateCamera(Vector2 relative)
    {
        _yaw -= relative.X * MouseSensitivity;
        _pitch = Mathf.Clamp(_pitch - relative.Y * MouseSensitivity, MinPitch, MaxPitch);
    }

    public void ZoomCamera(float amount)
    {
        // Only the target distance changes here; e.g. 15 plus 3 clamps to 16, and 5 minus 3 clamps
        // to 4.
        _distanceTarget = Mathf.Clamp(_distanceTarget + amount, MinDistance, MaxDistance);
    }

    void UpdateCamera()
    {
        // The pivot is TopLevel (set in _Ready), so it does not follow the body's rotation and
        // must be repositioned on every call at 1.15 above the player.
        _cameraPivot.GlobalPosition = GlobalPosition + Vector3.Up * CameraHeight;
        _cameraPivot.Rotation = new Vector3(_pitch, _yaw, 0f);
        // The camera sits on the pivot's local +Z axis at the current distance, so pivot pitch and
        // yaw alone orbit it around the player.
        _camera.Position = new Vector3(0f, 0f, _distance);
    }

    void UpdateCombat(float step)
    {
        // These timers decrement unconditionally, also while dead, and are read as expired once at
        // or below zero.
        _attackCooldown -= step;
        _sinceCombat += step;
        _shield -= step;
        GameSession.Cooldowns.Update(step);
        // Drop a Target that was freed or has died so no later code reads a dead monster.
        if (Target != null && (!GodotObject.IsInstanceValid(Target) || !Target.IsAlive))
            Target = null;
        if (Online.Active)
            UpdateOnlineDeath();
        // While dead only the death timer advances; input, quick slots, pickup and regeneration
        // are all skipped.
        if (IsDead)
        {
            _deadTime += step;
            if (!Online.Active && ReviveRules.AutoCityDue(_deadTime))
                ReviveAtCity();
            return;
        }

        // Holding the attack key drops the remembered target and, unless moving by keys, snaps to
        // the nearest live monster within 9 m (ranged) or 3.5 m (melee).
        if (Input.IsActionPressed("attack") && _attackCooldown <= 0f && !GameInput.Blocked && !HoldsRod)
        {
            _attackTarget = null;
            if (!_keyMoving)
            {
                Monster nearest = NearestMonster(IsRanged ? RangedAssistReach : QuickAttackReach);
                if (nearest != null)
                {
                    FaceFlat(nearest.GlobalPosition);
                    Target = nearest;
                }
            }
            Swing();
        }
        UpdatePvpTarget();
        UpdateObjectiveTarget();
        UpdateCometTarget();

        // Keeps the animator's attack loop running while the key is held or any target is still
        // valid; TickAttack returning true marks the hit moment of the clip.
        bool attacking = (Input.IsActionPressed("attack") && !GameInput.Blocked && !HoldsRod)
            || (GodotObject.IsInstanceValid(_attackTarget) && _attackTarget.IsAlive)
            || PvpTargetValid || ObjectiveTargetValid || CometTargetValid;
        if (_animator != null && _animator.TickAttack(attacking))
            LandSwing();

        if (!GameInput.Blocked)
        {
            // Eight quick-slot keys per page; IndexOf maps the current page and key slot to the
            // stored slot index.
            int page = QuickPage.Current;
            for (int slot = 0; slot < 8; slot++)
            {
                if (Input.IsActionJustPressed(GameInput.QuickSlot(slot)))
                    UseQuickSlot(QuickSlotData.IndexOf(page, slot));
            }
        }
        UpdatePickup();

        CharacterStats stats = GameSession.Stats;
        // Offline regeneration only, starting 6 s after the last combat action and only while HP
        // or SP is below its maximum.
        if (!Online.Active && _sinceCombat >= RegenDelay && (stats.Hp < stats.MaxHp || stats.Sp < stats.MaxSp))
        {
            // Two percent of the maximum per second, raised by the gear bonus percentage: MaxHp
            // 500 with hp_regen 50 gives 500 × 0.02 × 1.5 = 15 HP per second, about 0.25 per step
            // at 60 steps per second.
            _regenCarry += stats.MaxHp * 0.02f * step * (1f + GearBonus.Total("hp_regen") / 100f);
            _spRegenCarry += stats.MaxSp * 0.02f * step * (1f + GearBonus.Total("sp_regen") / 100f);
            if (_regenCarry >= 1f)
            {
                // The integer part is healed and the fraction stays in the carry, so four such
                // steps heal 1 point.
                int heal = (int)_regenCarry;
                _regenCarry -= heal;
                stats.Heal(heal);
            }
            if (_spRegenCarry >= 1f)
            {
                int restore = (int)_spRegenCarry;
                _spRegenCarry -= restore;
                stats.RestoreSp(restore);
            }
        }
    }

    /// <summary>
    /// Linear scan over all monsters using full 3D distance; the strict comparison excludes a
    /// monster exactly at reach, and null comes back when no live monster is closer.
    /// </summary>
    Monster NearestMonster(float reach = QuickAttackReach)
    {
        Monster best = null;
        float bestDistance = reach;
        foreach (Monster monster in Monster.All)
        {
            if (!monster.IsAlive)
                continue;
            float distance = (monster.GlobalPosition - GlobalPosition).Length();
            if (distance < bestDistance)
            {
                best = monster;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Dereferences _attackTarget without a check, so callers must have set it.
    /// </summary>
    void TryAttack()
    {
        if (HoldsRod)
            return;
        if (_attackCooldown > 0f)
            return;
        FaceFlat(_attackTarget.GlobalPosition);
        Swing();
    }

    /// <summary>
    /// Turns only around Y; Atan2 of the negated offset points the body's -Z toward the point, e.g.
    /// a target on +X gives -π/2. Offsets under 1 cm are skipped because their angle is undefined.
    /// </summary>
    void FaceFlat(Vector3 point)
    {
        Vector3 direction = point - GlobalPosition;
        direction.Y = 0f;
        if (direction.LengthSquared() > 0.0001f)
            Rotation = new Vector3(0f, Mathf.Atan2(-direction.X, -direction.Z), 0f);
    }

    /// <summary>
    /// Ranged depends on both the hero class and the kind of equipped weapon.
    /// </summary>
    bool IsRanged => CombatRules.IsRanged(GameSession.Class, CombatRules.WeaponKindOf(GameSession.Equipment));

    float AttackReach => IsRanged ? RangedAttackRange : AttackRange;

    /// <summary>
    /// Seconds between attacks, from class, summed attack-speed bonuses, two-handed grip and weapon
    /// kind.
    /// </summary>
    float AttackInterval => CombatRules.AttackInterval(
        GameSession.Class,
        GearBonus.Total("attack_speed") + GameSession.Stats.LeadAttackSpeed,
        _animator != null && _animator.TwoHanded,
        CombatRules.WeaponKindOf(GameSession.Equipment));

    /// <summary>
    /// Three paths: a transformed hero lands at once with a cooldown; a model with an attack clip
    /// only starts the clip and lands later via TickAttack; otherwise a lunge lands at once.
    /// </summary>
    void Swing()
    {
        // Weapons that cannot be used mounted make the swing do nothing while riding.
        if (Riding && !CombatRules.CanAttackMounted(CombatRules.WeaponKindOf(GameSession.Equipment)))
            return;
        _shield = 0f;
        if (Transformed)
        {
            _attackCooldown = AttackInterval;
            _sinceCombat = 0f;
            if (_animator == null || !_animator.PlayMonsterAttack(AttackInterval))
                CombatFx.Lunge(_model);
            LandSwing();
            return;
        }
        CharacterAnimator animator = _animator;
        if (animator != null && animator.HasAttackClip)
        {
            if (animator.CanStartAttack)
            {
                _sinceCombat = 0f;
                // Riding shortens the clip interval by the mount factor, e.g. 1.0 s becomes 0.6 s;
                // the cooldown is not set on this path, CanStartAttack gates repeats instead.
                animator.PlayAttack(Riding ? AttackInterval * MountAttackFactor : AttackInterval);
            }
            return;
        }
        _attackCooldown = AttackInterval;
        CombatFx.Lunge(_model);
        LandSwing();
    }

    void LandSwing()
    {
        _sinceCombat = 0f;
        if (!IsRanged)
            Sfx.Play("swing", 1f, 0.06f);
        // Online the server resolves damage: only one AttackMsg is sent, with priority objective,
        // then PvP player, then comet, then monster.
        if (Online.Active)
        {
            if (IsRanged)
                Sfx.Play("shot", 1f, 0.06f);
            if (ObjectiveTargetValid)
            {
                Online.Send(new AttackMsg { Target = ObjectiveTarget.ObjectiveId });
                _animator?.HitStop();
                return;
            }
            if (PvpTargetValid)
            {
                Online.Send(new AttackMsg { Target = PvpTarget.PlayerId });
                _animator?.HitStop();
                return;
            }
            float reach = IsRanged ? RangedAssistReach : QuickAttackReach;
            // A comet is attacked when no monster is remembered and either a comet target is
            // active or no monster is targeted or within reach.
            if (_attackTarget == null && (CometTargetValid || (Target == null && NearestMonster(reach) == null)))
            {
                Comet comet = CometForSwing(reach);
                if (comet != null)
                {
                    Online.Send(new AttackMsg { Target = comet.CometId });
                    _animator?.HitStop();
                    return;
                }
            }
            // Falls back from the remembered monster to Target to the nearest monster; only
            // remote, live monsters are reported.
            Monster victim = _attackTarget ?? Target ?? NearestMonster(reach);
            if (victim != null && victim.IsRemote && victim.IsAlive)
            {
                Online.Send(new AttackMsg { Target = victim.RemoteId });
                _animator?.HitStop();
            }
            return;
        }

        if (IsRanged)
        {
            Sfx.Play("shot", 1f, 0.06f);
            Color shotColor = GameSession.Class == ClassId.Mage ? new Color("b58cff") : new Color("4fe0b8");
            // Offline ranged attacks fire one projectile at 22 m/s with 11 m range and the session
            // attack multiplier.
            Launch(new ProjectileSpec(RangedShotSpeed, RangedShotRange, GameSession.AttackMultiplier, 0, 0f, shotColor, 0.22f, false));
            return;
        }

        // Monster positions are moved into the player's local space so the hit shape is tested
        // relative to where the hero faces; every monster inside it is hit, not just one.
        Transform3D toLocal = GlobalTransform.AffineInverse();
        foreach (Monster monster in Monster.All)
        {
            if (monster.IsAlive && InHitBox(toLocal * monster.GlobalPosition, monster.HitRadius))
            {
                HitMonster(monster, GameSession.AttackMultiplier, false);
                _animator?.HitStop();
            }
        }
        CometLayer layer = CometLayer.Current;
        if (layer != null && layer.Field != null)
        {
            // Iterates a snapshot array, so changes to Nodes during the hits don't break
            // enumeration.
            foreach (Comet comet in layer.Nodes.Values.ToArray())
            {
                // Hit-stop plays only when damage was actually dealt; HitComet returns 0 for a
                // missing or dead instance.
                if (GodotObject.IsInstanceValid(comet) && !comet.Dying
                    && InHitBox(toLocal * comet.GlobalPosition, comet.HitRadius)
                    && HitComet(comet, GameSession.AttackMultiplier, false) > 0)
                    _animator?.HitStop();
            }
        }
    }

    /// <summary>
    /// Damage pipeline: effective attack times multiplier and transform factor, plus race bonus and
    /// crit roll, then defense reduction; afterwards life drain and heal-on-hit, a mana-steal roll,
    /// and either status effects or the kill reward. Returns the damage after defense.
    /// </summary>
    internal int HitMonster(Monster monster, float multiplier, bool isSkill = false)
    {
        CharacterStats stats = GameSession.Stats;
        var (raw, crit) = CombatRules.HeroHit(
            CombatRules.EffectiveAttack(stats, GameSession.Class, CombatRules.WeaponKindOf(GameSession.Equipment), isSkill),
            multiplier * TransformRules.DamageFactor(GameSession.Transform),
            GearBonus.VsRace(monster.Info.Race),
            stats.CritChance,
            GameBootstrap.Random);
        int damage = MonsterRank.AfterDefense(raw, monster.Info.Defense);
        Sfx.Play("hit", 0.9f, 0.06f);
        bool killed = monster.TakeDamage(damage, crit, null);
        int drain = CombatRules.LifeDrain(damage, GearBonus.Total("dmg_to_hp"))
            + LeadershipRules.HealOnHit(damage, GameSession.Stats.LeadHealChance, GameBootstrap.Random);
        // Drain heals only a living hero.
        if (drain > 0 && !IsDead)
            stats.Heal(drain);
        if (GearBonus.Roll("mana_steal"))
            stats.RestoreSp(CombatRules.ManaSteal(damage));
        if (!killed)
        {
            // Status effects are rolled only on monsters that survive the hit.
            ApplyHitStatus(monster);
            return damage;
        }
        RewardKill(monster);
        return damage;
    }

    /// <summary>
    /// Rolls each on-hit status from attack and the gear chances and applies every effect that came
    /// up.
    /// </summary>
    static void ApplyHitStatus(Monster monster)
    {
        foreach (StatusEffect effect in CombatRules.RollHitStatuses(
            GameSession.Stats.Attack,
            GearBonus.Total("stun_chance"),
            GearBonus.Total("slow_chance"),
            GearBonus.Total("poison_chance"),
            GearBonus.Total("bleed_attack"),
            GameBootstrap.Random))
            monster.ApplyStatus(effect.Status, effect.Seconds, effect.DamagePerSecond);
    }

    /// <summary>
    /// Kill credit: the remembered target is released, quests count the kill, and experience is
    /// scaled by party size (1 when solo) and a bonus roll.
    /// </summary>
    internal void RewardKill(Monster monster)
    {
        if (_attackTarget == monster)
            _attackTarget = null;
        GameSession.Quests.OnKill(monster.Info.NameKey);
        bool bonus = GearBonus.Roll("exp_chance");
        long exp = CombatRules.KillExp(
            monster.Info.Exp,
            monster.Info.Level,
            GameSession.Stats.Level,
            GameSession.Party.InParty ? GameSession.Party.Members.Count : 1,
            bonus);
        if (bonus)
            CombatFx.FloatingText(this, TKeys.Tr("COMBAT_EXP_BONUS"), new Color("ffe066"), HeroHeight + 1f, 0.01f);
        GainExp(BoostRules.KillExpGain(exp, GameSession.Boosts, GameSession.Inventory));
    }

    /// <summary>
    /// AddExp reports what happened; with no flag there is no feedback, a level-up adds a chat
    /// line, and every non-None gain adds a 60 s boost bonus.
    /// </summary>
    public void GainExp(long amount)
    {
        CharacterStats stats = GameSession.Stats;
        ExpGain gain = stats.AddExp(amount);
        if (gain == ExpGain.None)
            return;
        bool levelUp = gain.HasFlag(ExpGain.LevelUp);
        Sfx.Play(levelUp ? "levelup" : "boost", 1f, 0f);
        string key = levelUp ? "COMBAT_LEVEL_UP" : "COMBAT_BOOST";
        CombatFx.FloatingText(this, TKeys.Tr(key), new Color("ffe066"), HeroHeight + 1.2f, 0.01f);
        if (levelUp)
            GameSession.Chat.AddSystem($"{TKeys.Tr("COMBAT_LEVEL_UP")} {TKeys.Tr("HUD_LEVEL")} {stats.Level}");
        GameSession.Bonuses.Add(new BonusEffect("level_boost", "BONUS_BOOST", "res://assets/icons/bonus_attack.svg", new Color("ffe066"), 60f, 0f));
    }

    /// <summary>
    /// Only local X and Z are tested, so height differences never block a hit.
    /// </summary>
    static bool InHitBox(Vector3 local, float radius) => HitShapes.InSwing(local.X, local.Z, radius);

    public Comet CometTarget { get; private set; }

    bool CometTargetValid => CometTarget != null && GodotObject.IsInstanceValid(CometTarget) && !CometTarget.Dying;

    public void ClearCometTarget()
    {
        CometTarget = null;
    }

    /// <summary>
    /// A comet attack is exclusive: every other target, the walk point included, is cleared.
    /// </summary>
    void BeginCometAttack(Comet comet)
    {
        if (IsDead || comet == null)
            return;
        CometTarget = comet;
        ObjectiveTarget = null;
        PvpTarget = null;
        _attackTarget = null;
        _pickupTarget = null;
        _npcTarget = null;
        _veinTarget = null;
        _target = null;
    }

    /// <summary>
    /// Per step: invalid comets are dropped and key movement cancels the attack. Outside the reach
    /// the hero walks to the comet, inside it stops and swings when ready.
    /// </summary>
    void UpdateCometTarget()
    {
        if (CometTarget != null && !CometTargetValid)
            CometTarget = null;
        if (CometTarget == null || IsDead || HoldsRod)
            return;
        if (_keyMoving)
        {
            CometTarget = null;
            return;
        }
        Vector3 offset = CometTarget.GlobalPosition - GlobalPosition;
        offset.Y = 0f;
        // Reach grows with half the comet radius, e.g. melee 2.4 + 0.5 × 2 = 3.4 m for radius 2.
        if (offset.Length() > AttackReach + CometTarget.HitRadius * 0.5f)
        {
            _target = CometTarget.GlobalPosition;
            return;
        }
        _target = null;
        if (_attackCooldown <= 0f)
        {
            FaceFlat(CometTarget.GlobalPosition);
            Swing();
        }
    }

    Comet CometForSwing(float reach)
    {
        if (CometTargetValid)
            return CometTarget;
        return CometLayer.Current?.Nearest(GlobalPosition, reach);
    }

    /// <summary>
    /// Damage goes to the comet field's instance first, then the node mirrors its HP and hit
    /// display; comets get no race bonus.
    /// </summary>
    internal int HitComet(Comet comet, float multiplier, bool isSkill = false)
    {
        CometField field = CometLayer.Current?.Field;
        CometInstance instance = field?.Find(comet.CometId);
        if (instance == null || !instance.Alive)
            return 0;
        CharacterStats stats = GameSession.Stats;
        var (raw, crit) = CombatRules.HeroHit(
            CombatRules.EffectiveAttack(stats, GameSession.Class, CombatRules.WeaponKindOf(GameSession.Equipment), isSkill),
            multiplier * TransformRules.DamageFactor(GameSession.Transform),
            0f,
            stats.CritChance,
            GameBootstrap.Random);
        int damage = MonsterRank.AfterDefense(raw, comet.Info.Defense);
        Sfx.Play("hit", 0.9f, 0.06f);
        bool destroyed = field.Damage(instance, damage);
        comet.SetHp(instance.Hp);
        comet.ShowHit(damage, crit);
        int drain = CombatRules.LifeDrain(damage, GearBonus.Total("dmg_to_hp"))
            + LeadershipRules.HealOnHit(damage, stats.LeadHealChance, GameBootstrap.Random);
        if (drain > 0 && !IsDead)
            stats.Heal(drain);
        if (destroyed)
        {
            comet.ShowDeath();
            Sfx.Play("death", 0.5f, 0.15f);
            RewardCometKill(comet);
        }
        else
        {
            // A comet that survives a hit may release monster waves.
            SummonWavesOffline(comet, instance);
        }
        return damage;
    }

    /// <summary>
    /// Runs only on maps that have monsters and when terrain exists; each due wave rolls monster
    /// groups that spawn around the comet.
    /// </summary>
    void SummonWavesOffline(Comet comet, CometInstance instance)
    {
        if (!CometWaves.MapHasMonsters(GameSession.MapLevel))
            return;
        var terrain = CometLayer.Current?.Terrain;
        if (terrain == null)
            return;
        CometDto dto = instance.Info.Dto;
        var rng = new RandomNumberGenerator();
        rng.Randomize();
        foreach (int wave in CometWaves.Due(instance))
        {
            foreach (CometWaveDto group in CometWaves.RollGroups(instance.Info, wave, GameBootstrap.Random))
            {
                MonsterInfo info = MonsterData.Get(group.Monster);
                for (int i = 0; i < group.Count; i++)
                {
                    float angle = rng.RandfRange(0f, Mathf.Tau);
                    // The upper bound is at least half a metre above the minimum, e.g. min 3 and
                    // max 2 give a ring from 3 to 3.5 m.
                    float distance = rng.RandfRange(dto.WaveMinDistance, Mathf.Max(dto.WaveMinDistance + 0.5f, dto.WaveMaxDistance));
                    Vector3 position = comet.GlobalPosition + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    // A random suffix keeps node names distinct between repeated waves.
                    var monster = new Monster { Name = $"{info.Id}Wave{wave}_{i}_{rng.Randi()}" };
                    comet.GetParent().AddChild(monster);
                    monster.Setup(terrain, info, 4f, position, rng.Randi());
                    if (dto.WaveAggressive)
                        monster.Provoke();
                    // Each wave monster is freed after the configured lifetime if it still exists.
                    GetTree().CreateTimer(CometData.Settings.WaveLifetimeSeconds).Timeout += () =>
                    {
                        if (GodotObject.IsInstanceValid(monster))
                            monster.QueueFree();
                    };
                }
            }
        }
    }

    /// <summary>
    /// Comet reward: quest credit and experience as for monsters, then loot scaled by the level gap
    /// between hero and comet.
    /// </summary>
    void RewardCometKill(Comet comet)
    {
        CometInfo info = comet.Info;
        GameSession.Quests.OnKill(info.NameKey);
        bool bonus = GearBonus.Roll("exp_chance");
        long exp = CombatRules.KillExp(
            info.Loot.Exp,
            info.Level,
            GameSession.Stats.Level,
            GameSession.Party.InParty ? GameSession.Party.Members.Count : 1,
            bonus);
        GainExp(BoostRules.KillExpGain(exp, GameSession.Boosts, GameSession.Inventory));
        BoostBook boosts = GameSession.Boosts;
        var rng = new RandomNumberGenerator();
        int dropped = 0;
        float lootFactor = CometRules.LootFactor(GameSession.Stats.Level, info.Level);
        foreach (LootDrop drop in LootRules.Roll(
            info.Loot,
            GearBonus.Total("double_gold"),
            GearBonus.Total("double_drop"),
            GameBootstrap.Random,
            BoostRules.DropFactor(boosts),
            lootFactor,
            0,
            null,
            false,
            false))
        {
            // Gold drops with no amount are skipped.
            if (drop.IsGold && drop.Count <= 0)
                continue;
            if (drop.IsGold && BoostRules.GoldToBag(boosts))
            {
                GameSession.Inventory.AddGold(drop.Count);
            }
            else
            {
                // Non-bag drops scatter within ±1.6 m of the comet; items are owned by the
                // character, gold has no owner, and 45 is passed to Create.
                Vector3 spot = comet.GlobalPosition + new Vector3(rng.RandfRange(-1.6f, 1.6f), 0f, rng.RandfRange(-1.6f, 1.6f));
                GroundItem.Create(comet.GetParent(), spot, drop.ItemId, drop.Count, drop.Bonuses, drop.Plus,
                    drop.IsGold ? null : GameSession.CharacterName, 45f);
                dropped++;
            }
        }
        if (DebugEnv.Get("OBVERIO_COMETS").Length > 0)
            GD.Print($"[COMETS] {info.Id} zerfallen, Beute am Boden: {dropped}");
    }

    /// <summary>
    /// Set in _EnterTree; _ExitTree clears it only if it still points here, so a newer player is
    /// not wiped.
    /// </summary>
    public static Player Current { get; private set; }

    public bool IsDead => GameSession.Stats.IsDead;
    public Monster Target { get; private set; }

    /// <summary>Verschiebt den Respawn-Punkt.</summary>
    public void SetSpawnPoint(Vector3 position)
    {
        _spawn = position;
    }

    public void ClearTarget()
    {
        Target = null;
        _attackTarget = null;
    }

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        if (Current == this)
            Current = null;
        // Removes the handler added in Setup so Equipment.Changed no longer calls RefreshGear on
        // this node.
        GameSession.Equipment.Changed -= RefreshGear;
        StopTransform();
        StopGuildTag();
    }

    public override void _Ready()
    {
        GameInput.Register();
        // Environment overrides parse with the invariant culture so "1.5" works on any locale;
        // empty or invalid values keep the defaults.
        if (float.TryParse(DebugEnv.Get("OBVERIO_CAMYAW"), NumberStyles.Float, CultureInfo.InvariantCulture, out float yawDeg))
            _yaw = Mathf.DegToRad(yawDeg);
        if (float.TryParse(DebugEnv.Get("OBVERIO_CAMDIST"), NumberStyles.Float, CultureInfo.InvariantCulture, out float dist))
        {
            _distanceTarget = dist;
            _distance = dist;
        }
        if (float.TryParse(DebugEnv.Get("OBVERIO_CAMPITCH"), NumberStyles.Float, CultureInfo.InvariantCulture, out float pitchDeg))
            _pitch = Mathf.DegToRad(pitchDeg);
        _cameraPivot = GetNode<Node3D>("CameraPivot");
        _camera = GetNode<Camera3D>("CameraPivot/Camera3D");
        // TopLevel detaches the pivot from the body's transform; UpdateCamera positions it by
        // hand.
        _cameraPivot.TopLevel = true;
        _camera.Fov = CameraFov;
        UpdateCamera();
    }

    /// <summary>
    /// Order matters: the model is built before gear refresh, and _animator is used unguarded near
    /// the end, so it must exist by then.
    /// </summary>
    public void Setup(string characterName, Color color)
    {
        var label = GetNode<Label3D>("NameLabel");
        label.Text = characterName;
        label.Modulate = color.Lightened(0.5f);
        NameTag.Style(label);
        label.Position = new Vector3(0, 1.56f, 0);
        StartGuildTag(label, characterName);

        GetNode<MeshInstance3D>("Body").Visible = false;
        BuildModel(GameData.HeroModelPath(GameSession.Class));
        AddContactShadow();
        // Frisches Spiel: Pferd freischalten.
        GrantMountItem();
        // Demos (Beute, Premium, Angeln, Chat, Stiefel, Schild) VOR der Ausruestung starten.
        LootDemo.RunIfRequested(this);
        PremiumDemo.RunIfRequested(this);
        FishingDemo.RunIfRequested(this);
        ChatDemo.RunIfRequested(this);
        BootsDemo.RunIfRequested(this);
        ShieldDemo.RunIfRequested(this);

        // Screenshot-Tool: Ausruestung anlegen bevor der erste Schwung kommt.
        foreach (string id in DebugEnv.Get("OBVERIO_GEAR").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Ids are trimmed and unknown ids are skipped silently.
            ItemInfo item = ItemDatabase.Get(id.Trim());
            if (item != null)
                GameSession.Equipment.Set(item.Slot, item.Id);
        }

        // Subscribe first, then refresh once, so gear already set above is shown immediately.
        GameSession.Equipment.Changed += RefreshGear;
        RefreshGear();
        GrantStarterSkills();
        // Debug: Items fuer den Test ins Rucksackfach (sonst nur Drop/Shop).
        foreach (string id in DebugEnv.Get("OBVERIO_GIVE").Split(',', StringSplitOptions.RemoveEmptyEntries))
            GameSession.Inventory.Add(id.Trim(), 1);
        // Debug: Skills nacheinander ausloesen (Screenshot-Prueflauf).
        float skillAt = 1f;
        // Skills fire at 1, 3, 5 s and so on; each closure captures its own testSkill because it
        // is declared inside the loop.
        foreach (string skillId in DebugEnv.Get("OBVERIO_AUTOSKILL").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            SkillInfo testSkill = SkillDatabase.Get(skillId.Trim());
            if (testSkill == null)
                continue;
            // An unlearned skill is raised to level 1 by exporting, editing and importing the
            // skill levels.
            if (GameSession.Skills.Level(testSkill.Id) == 0)
            {
                var imported = GameSession.Skills.Export();
                imported[testSkill.Id] = 1;
                GameSession.Skills.Import(imported);
            }
            GetTree().CreateTimer(skillAt).Timeout += () => UseSkill(testSkill);
            skillAt += 2.0f;
        }
        string autoAttack = DebugEnv.Get("OBVERIO_AUTOATTACK");
        if (autoAttack == "1" || autoAttack == "once")
        {
            Input.ActionPress("attack");
            // "once": Angriff nach einer Sekunde wieder loslassen statt Dauerattacke.
            if (autoAttack == "once")
                GetTree().CreateTimer(1f).Timeout += () => Input.ActionRelease("attack");
        }
        if (DebugEnv.Get("OBVERIO_AUTOWALK") == "1")
            Input.ActionPress("move_forward");

        // The spawn point becomes wherever the player stands at setup until SetSpawnPoint moves
        // it.
        _spawn = GlobalPosition;
        _animator.SetMoving(false, false);
        _targetRing = TargetRing.Create(this, new Color("ffd46a"));
        InitTransform();
    }

    /// <summary>
    /// Target outranks the selection; a freed node is cleared, and the ring is only retargeted when
    /// the shown node changes.
    /// </summary>
    void UpdateTargetRing()
    {
        Node3D shown = Target ?? _selected;
        if (shown != null && !GodotObject.IsInstanceValid(shown))
        {
            shown = null;
            _selected = null;
        }
        if (shown != _ringShown)
        {
            _ringShown = shown;
            // Monster rings scale with hit radius but never below 0.45, e.g. radius 0.3 gives 0.45
            // and radius 1 gives 1.2; other nodes get 0.55.
            _targetRing.Follow(shown, shown is Monster m ? Mathf.Max(0.45f, m.HitRadius * 1.2f) : 0.55f);
        }
    }

    /// <summary>Setzt die sichtbaren Teile (Waffe/Schild) passend zur Ausruestung neu auf.</summary>
    void RefreshGear()
    {
        // Im verwandelten Modell sitzt keine Ausruestung.
        if (_model == null || Transformed)
            return;
        // Old parts are detached before the model may be swapped, so nothing stays attached to a
        // replaced model.
        HeroGear.Detach(_gearWeapon);
        HeroGear.Detach(_gearOffhand);
        HeroGear.Detach(_gearArmor);
        SwapModelIfNeeded();
        EquippedItem weaponItem = GameSession.Equipment.GetItem(ItemSlot.Weapon);
        ItemInfo weapon = weaponItem != null ? ItemDatabase.Get(weaponItem.Id) : null;
        var weapons = HeroLook.AttachWeapons(_model, _animator, weapon);
        _gearWeapon = weapons.Main;
        _gearOffhand = weapons.Off;
        EquippedItem shieldItem = GameSession.Equipment.GetItem(ItemSlot.Shield);
        ItemInfo offhand = shieldItem != null ? ItemDatabase.Get(shieldItem.Id) : null;
        _gearArmor = null;
        ArmorFit.Show(_model, ArmorFit.Enabled ? offhand : null);
        _auraOn = false;
        // Waffenglanz: Schweif an der Mainhand
        _trail = _gearWeapon == null
            ? null
            : WeaponTrail.Attach(_gearWeapon, new Color("ffb52e"));
    }
}
