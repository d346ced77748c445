/*
 * Keeps one monster on the terrain and animates it, driven either by a local MonsterBrain (Setup)
 * or by state the server pushes in (SetupRemote plus ApplyServerState). Both setups go through
 * BuildVisuals, which builds the model, shadow, collision body and name tag and adds the instance
 * to a static registry that pack alerts and strike lookups search. For a local monster, _Process
 * ticks the brain each frame and turns its results into effects, damage to the player, respawns
 * and loot. For a remote copy, it eases toward the last server position. On death the model either
 * tips over through a tween or swells and bursts, and _Process does nothing until _terrain has
 * been set by a setup call.
 */
using System.Collections.Generic;
using Godot;
using GalbeTec;

/// <summary>
/// A single monster instance: either run locally by its own brain, or a
/// server-driven copy in multiplayer. Its height follows the terrain samples.
/// </summary>
public partial class Monster : Node3D
{
    public const string Group = "monsters";

    /// <summary>
    /// Holds every monster whose visuals were built, both local and remote; BuildVisuals adds it
    /// and _ExitTree removes it.
    /// </summary>
    private static readonly List<Monster> Registry = new();
    public static IReadOnlyList<Monster> All => Registry;
    /// <summary>
    /// While true, _Process returns at once for every monster, freezing both brains and remote
    /// easing.
    /// </summary>
    public static bool Paused { get; set; }

    private static readonly Color FireColor = new("ff7a1e");
    private static readonly Color EmberColor = new("ffd24a");

    private const float ModelRange = 160f; // draw range for the heavy mesh
    private const float NameRange = 30f;   // overhead name tag range
    /// <summary>
    /// Used as a per-second LerpAngle weight in Face; at 60 fps a step of about 0.0167 turns the
    /// monster roughly a tenth of the remaining angle per frame.
    /// </summary>
    private const float TurnSpeed = 6f;

    // "Takes land" — same rule as pets/npcs: never walk onto sand/ocean.
    private const float MinWanderHeight = 2.5f;

    // How close a remote monster must be to the struck point to play its swing.
    private const float StrikeReach = 4.0f;
    /// <summary>
    /// Picks the nearest living remote copy strictly within StrikeReach of the point, because best
    /// shrinks to each accepted distance. For example, copies at 1.5 and 3.0 units choose the 1.5
    /// one. If no copy is in reach, nothing plays.
    /// </summary>
    public static void ShowStrikeNear(Vector3 point)
    {
        Monster hit = null;
        float best = StrikeReach;
        foreach (var monster in All)
        {
            float d = monster.GlobalPosition.DistanceTo(point);
            // Local monsters are skipped, since their own _Process already plays their swings.
            if (!monster._remote || !monster.IsAlive || d >= best) continue;
            hit = monster;
            best = d;
        }
        hit?.ShowStrike();
    }

    private GalbeTec.Terrain3D _terrain;
    private MonsterInfo _info;
    private MonsterBrain _brain;
    private RandomNumberGenerator _rng;
    private IRandom _random;
    private System.Func<float, float, bool> _canWalk;
    private CharacterAnimator _animator;
    private Node3D _model;
    private Vector3 _modelScale;
    private Vector3 _modelRotation;
    /// <summary>
    /// Slope tilt smoothed in UpdateGrounding; it is reset to identity whenever the monster comes
    /// back to life so it does not start leaning.
    /// </summary>
    private Quaternion _tilt = Quaternion.Identity;
    private StaticBody3D _body;
    private Node3D _overhead;
    /// <summary>
    /// Spawn point; a local respawn teleports back here.
    /// </summary>
    private Vector3 _home;
    private float _height;

    // Multiplayer: monsters run on the server; clients render what it says.
    private bool _remote;
    private int _remoteId;
    private int _remoteHp;
    private int _remoteMode; // MonsterMode-compatible int: 0 = Wander, 1 = Combat, 2 = Return, 3 = Dead
    private Vector3 _remoteTarget;
    private bool _remoteMoving;
    private bool _remoteRunning;
    /// <summary>
    /// Set by ShowDeath so the repeated Dead broadcasts play the death only once; cleared when a
    /// non-Dead mode arrives.
    /// </summary>
    private bool _deathShown;

    /// <summary>
    /// Remote copies have no brain, so these read the server-fed fields instead, and InCombat is
    /// false for every remote copy.
    /// </summary>
    public int Hp => _remote ? _remoteHp : _brain.Hp;
    public bool IsAlive => _remote ? _remoteMode != 3 : _brain.IsAlive;         // Mode.Dead
    public bool InCombat => !_remote && _brain.State == MonsterBrain.Mode.Chase;
    public int RemoteId => _remoteId;
    public bool IsRemote => _remote;
    public int PackId { get; set; }
    /// <summary>
    /// Latch that makes entering Chase call the pack once per chase rather than every frame.
    /// </summary>
    private bool _packCalled;
    private MeshInstance3D _shadow;
    /// <summary>
    /// Smoothed vertical offset of the model above the node, eased toward GroundContact.FootLift.
    /// </summary>
    private float _footLift;
    // Wakes every local packmate; remote copies are left to the server.
    private void AlertPack()
    {
        // A PackId of 0 means the monster belongs to no pack.
        if (PackId == 0) return;
        foreach (var other in All)
            if (other != this && other.PackId == PackId && !other._remote)
                other._brain?.Alert();
    }
    private AnimalMotion _motion; // cosmetic gait for non-humanoid bodies; null for humanoids

    private const float SwellFactor = 1.45f;
    private const float ThrowDelay = 0.3f;

    public MonsterInfo Info => _info;
    /// <summary>
    /// Same formula as the collision capsule radius in BuildBody: height 1 gives 0.5, height 3
    /// gives 0.9.
    /// </summary>
    public float HitRadius => Mathf.Max(0.5f, _height * 0.3f);

    /// <summary>
    /// Local path: the seeded RNG feeds both the brain's decisions and the loot scatter, and the
    /// brain works only in X/Z, with height added later from the terrain.
    /// </summary>
    public void Setup(GalbeTec.Terrain3D terrain, MonsterInfo info, float wanderRadius, Vector3 home, ulong seed)
    {
        _terrain = terrain;
        _info = info;
        _home = home;
        _height = info.Height;

        _rng = new RandomNumberGenerator { Seed = seed };
        _random = GameBootstrap.AsRandom(_rng);
        // The closure reads _terrain each time it runs; a point counts as walkable only if the
        // ground there is at least MinWanderHeight.
        _canWalk = (x, z) => TerrainBuilder.HeightAt(_terrain, new Vector3(x, 0f, z)) >= MinWanderHeight;
        _brain = new MonsterBrain(info, wanderRadius, home.X, home.Z, _random);

        BuildVisuals(home);

        // Test hook: spawn angry at the player, for debugging the combat loop.
        if (DebugEnv.Get("OBVERIO_AGGRO") == info.Id)
            _brain.Alert();
    }

    /// <summary>Makes the monster hostile right away.</summary>
    public void Provoke() => _brain?.Alert();

    /// <summary>Multiplayer: a server-driven copy — no brain, just rendered state.</summary>
    public void SetupRemote(GalbeTec.Terrain3D terrain, MonsterInfo info, int id, Vector3 position)
    {
        // Remote copies get no brain or RNG, and HP starts full until the first server state
        // arrives; _remoteMode starts at 0 (Wander).
        _remote = true;
        _remoteId = id;
        _remoteHp = info.MaxHp;
        _terrain = terrain;
        _info = info;
        _home = position;
        _height = info.Height;
        _remoteTarget = position;
        BuildVisuals(position);
    }

    public void ApplyServerState(float x, float z, int hp, int mode, bool moving, bool running)
    {
        // Only X/Z come from the server; ProcessRemote takes the height from the terrain.
        _remoteTarget = new Vector3(x, 0f, z);
        _remoteHp = hp;
        _remoteMoving = moving;
        _remoteRunning = running;
        _remoteMode = mode;
        // The server keeps broadcasting a corpse until the counter runs out — show
        // the death exactly once, and put a respawned monster back on its feet.
        if (mode == 3 && !_deathShown)
            ShowDeath();
        else if (mode != 3 && _deathShown)
        {
            // Undoes everything ShowDeath or Burst changed: rotation, hidden model, shadow,
            // collision layer and name tag.
            _deathShown = false;
            _model.Rotation = _modelRotation;
            _model.Visible = true;
            _tilt = Quaternion.Identity;
            ShowGrounding(true);
            _body.CollisionLayer = 2;
            _overhead.Visible = true;
        }
    }

    public void ShowHit(int damage, bool crit, bool status)
    {
        // Status damage takes precedence over crit, and crit over a normal hit.
        Color tint = status ? new Color("7be05a") : crit ? new Color("ff8a2a") : new Color("ffd24a");
        CombatFx.FloatingText(this, crit ? $"{damage}!" : damage.ToString(), tint, _height + 0.9f, crit ? 0.009f : 0.006f);
        CombatFx.Hurt(_model, _modelScale);
    }

    // Attack clip first, then an animal strike, else a plain lunge.
    private void ShowStrike()
    {
        // Falls through in order: the humanoid attack clip, then the animal gait strike, then a
        // generic lunge only if both report nothing played.
        if (!_animator.PlayMonsterAttack(MonsterBrain.AttackInterval) && !PlayAnimalAttack())
            CombatFx.Lunge(_model);
    }

    /// <summary>The server's cue for a full swing landing — playback only, damage is server-side.</summary>
    public void ShowRemoteStrike()
    {
        // Dead copies play no swing.
        if (!IsAlive) return;
        var player = Player.Current;
        if (player != null)
        {
            var toward = player.GlobalPosition - GlobalPosition;
            toward.Y = 0f;
            // Snaps to face the player so the model's -Z axis points at them; an offset under 0.01
            // units is skipped because its angle is undefined.
            if (toward.LengthSquared() > 1e-4f)
                Rotation = new Vector3(0f, Mathf.Atan2(-toward.X, -toward.Z), 0f);
        }
        ShowStrike();
    }

    /// <summary>Remote copy of an AreaSkill windup (timed clip, range ring) sent by the server.</summary>
    public void ShowSlam(float seconds, float range)
    {
        if (!IsAlive) return;
        var player = Player.Current;
        if (player != null)
        {
            var toward = player.GlobalPosition - GlobalPosition;
            toward.Y = 0f;
            if (toward.LengthSquared() > 1e-4f)
                Rotation = new Vector3(0f, Mathf.Atan2(-toward.X, -toward.Z), 0f);
        }
        _animator.PlaySkill("Skill_Slam", false);
        // A negative duration is clamped to 0 before the ring's timing.
        SkillFx.Ring(this, new Color("e8b64a"), range, Mathf.Max(0f, seconds), 0.7f);
        Sfx.Play("boost", 0.6f, 0.06f);
    }

    /// <summary>
    /// Visual-only death for server deaths: unlike Die it drops no loot, and the burst is told not
    /// to hurt the player.
    /// </summary>
    public void ShowDeath()
    {
        _deathShown = true; // remote corpses idle until the next state says otherwise
        _animator.SetMoving(false, false);
        _body.CollisionLayer = 0;
        _overhead.Visible = false;
        ShowGrounding(false);
        if (ShowDeathBurst(hurtsHero: false)) return;
        // Tips the model 90 degrees about X from its base rotation over 0.5 s.
        _model.CreateTween()
            .TweenProperty(_model, "rotation", _modelRotation + new Vector3(Mathf.Pi * 0.5f, 0f, 0f), 0.5);
    }

    private void BuildVisuals(Vector3 home)
    {
        var info = _info;
        // Only X/Z of home are used; Y comes from the terrain height there.
        Position = new Vector3(home.X, TerrainBuilder.HeightAt(_terrain, home), home.Z);

        var model = CharacterModel.Create(this, info.ModelPath, info.Height);
        _animator = model.Animator;
        _model = model.Root;
        var tint = info.Tint.HasValue ? GameBootstrap.ToGodot(info.Tint.Value) : Colors.White;
        FigureStyle.Apply(_model, tint * GroundContact.MonsterGrade, detail: info.Detail);
        // The base scale and rotation are captured after styling; hurt effects, death tweens,
        // grounding and revival all restore to these.
        _modelScale = _model.Scale;
        _modelRotation = _model.Rotation;
        BuildGrounding();
        // The instance id seeds the cosmetic gait, so each monster gets its own variation.
        BuildMotion(GetInstanceId());
        _animator.SetMoving(false, false);

        if (DebugEnv.Get("OBVERIO_DEBUGMONSTERS") == "1")
            GD.Print($"[MONSTER] {info.Id} {home.X:0.0},{home.Z:0.0}");

        AddToGroup(Group);
        Registry.Add(this);
        BuildBody();
        BuildOverhead();

        VisibilityRanges.Apply(_model, ModelRange);
        VisibilityRanges.Apply(_overhead, NameRange);
    }

    /// <summary>
    /// Keeps All from listing monsters that have left the scene tree.
    /// </summary>
    public override void _ExitTree() => Registry.Remove(this);
    /// <summary>
    /// Forwards the status to the brain; a stun also shows a floating label above the head.
    /// </summary>
    public void ApplyStatus(MonsterStatus status, float seconds, float damagePerSecond = 0)
    {
        if (!IsAlive) return;
        _brain.ApplyStatus(status, seconds, damagePerSecond);
        if (status == MonsterStatus.Stun)
            CombatFx.FloatingText(this, TKeys.Tr("STATUS_STUN"), new Color("ffe066"), _height + 1.3f, 0.007f);
    }

    /// <summary>
    /// Returns true only for the hit that kills; a dead target ignores the hit, and a surviving
    /// target wakes its pack.
    /// </summary>
    public bool TakeDamage(int amount, bool crit = false, Color? tint = null)
    {
        if (!IsAlive) return false;
        bool killed = _brain.TakeDamage(amount);
        if (!killed) AlertPack();
        CombatFx.FloatingText(this, crit ? $"{amount}!" : amount.ToString(), tint ?? (crit ? new Color("ff8a2a") : new Color("ffd24a")), _height + 0.9f, crit ? 0.009f : 0.006f);
        CombatFx.Hurt(_model, _modelScale);
        if (killed) Die();
        return killed;
    }

    public override void _Process(double delta)
    {
        // Nothing runs before a setup call has given the monster its terrain.
        if (_terrain == null || Paused) return;
        if (_remote)
        {
            ProcessRemote((float)delta);
            return;
        }

        float step = (float)delta;

        var player = Player.Current;
        // The player is passed as a flat target with its dead and safe-zone flags, or null when
        // there is no player.
        var brain = _brain.Tick(step, player == null ? null
            : new PlayerTarget(player.GlobalPosition.X, player.GlobalPosition.Z, player.IsDead,
                SafeZone.Contains(player.GlobalPosition)), _canWalk);
        // Combat call: anyone who sees me fighting wakes up with me.
        if (_brain.State == MonsterBrain.Mode.Chase)
        {
            if (!_packCalled) { _packCalled = true; AlertPack(); }
        }
        else _packCalled = false;
        // Damage-over-time ticks come from the brain, so a kill here is rewarded directly, since
        // no player hit triggered it.
        if (brain.StatusDamage > 0)
        {
            CombatFx.FloatingText(this, brain.StatusDamage.ToString(), brain.StatusIsBleed ? new Color("e04040") : new Color("7be05a"), _height + 0.9f, 0.006f);
            CombatFx.Hurt(_model, _modelScale);
            if (brain.StatusKilled) { Die(); Player.Current?.RewardKill(this); }
        }

        // Mirrors the revival in ApplyServerState, and also moves the monster back to its home
        // spot.
        if (brain.Respawned)
        {
            Position = new Vector3(_home.X, TerrainBuilder.HeightAt(_terrain, _home), _home.Z);
            _model.Rotation = _modelRotation;
            _model.Visible = true;
            _tilt = Quaternion.Identity;
            ShowGrounding(true);
            _body.CollisionLayer = 2;
            _overhead.Visible = true;
        }
        // Runs after the respawn block, so a respawned but still hidden monster stays invisible.
        if (_brain.Hidden) _model.Visible = false;
        // A dead monster stops here, so it no longer moves, turns or re-grounds.
        if (!IsAlive) return;

        // The swing and any ranged bolt play before the damage is applied to the player.
        if (brain.Attacked && player != null)
        {
            ShowStrike();
            ShowRangedShot(player.GlobalPosition);
            player.ReceiveDamage(brain.AttackDamage, _info.AttackType, this);
        }
        // Running counts only while moving.
        _animator.SetMoving(_brain.Moving, _brain.Moving && _brain.Running);
        UpdateMotion(_brain.Moving, _brain.Running);
        if (_brain.FacePoint is (var fx, var fz))
            Face(new Vector3(fx, 0f, fz), step);
        // A stunned monster holds its place (the brain froze, so ITS position froze).
        if (!_brain.IsStunned)
        {
            // The brain works only in X/Z; height is resampled from the terrain each frame.
            Vector3 groundPos = new Vector3(_brain.X, 0f, _brain.Z);
            Position = new Vector3(_brain.X, TerrainBuilder.HeightAt(_terrain, groundPos), _brain.Z);
        }
        UpdateGrounding(step);
    }

    private void ProcessRemote(float step)
    {
        // A remote corpse stays frozen where it fell.
        if (_remoteMode == 3) return;
        // Ease toward the server position, and cap the catch-up: a copy far behind
        // (a stall, or the mode flipping to Combat with a distant player) teleports
        // instead of sprinting in a straight line out of the world.
        Vector3 flat = new(Position.X, 0f, Position.Z);
        // The ease factor 1 - exp(-12 * step) is frame-rate independent: at a step of 1/60 it
        // closes about 18% of the gap per frame. A gap over 12 units snaps straight to the target.
        float gap = flat.DistanceTo(_remoteTarget);
        var eased = gap > 12f ? _remoteTarget
            : flat.Lerp(_remoteTarget, 1f - Mathf.Exp(-12f * step));
        // A copy settling within 0.05 units keeps its heading instead of turning toward tiny
        // leftover offsets.
        if (gap > 0.05f)
            Face(_remoteTarget, step);

        // The copy animates while the server says it moves or while it is still more than 0.15
        // units from the target.
        _animator.SetMoving(_remoteMoving || gap > 0.15f, _remoteRunning);
        UpdateMotion(_remoteMoving || gap > 0.15f, _remoteRunning);
        Position = new Vector3(eased.X, TerrainBuilder.HeightAt(_terrain, eased), eased.Z);
        UpdateGrounding(step);
    }

    /// <summary>Exp-eased turn toward a point (shared by walking and facing a fight).</summary>
    private void Face(Vector3 point, float step)
    {
        var to = point - GlobalPosition;
        to.Y = 0;
        if (to.LengthSquared() < 0.0001f) return;
        // The yaw is chosen so the node's -Z axis points at the target.
        float target = Mathf.Atan2(-to.X, -to.Z);
        float yaw = Mathf.LerpAngle(Rotation.Y, target, TurnSpeed * step);
        Rotation = new Vector3(0f, yaw, 0f);
    }

    /// <summary>
    /// Local death: loot is dropped first, then either the burst, which can hurt the player, or the
    /// tip-over tween.
    /// </summary>
    private void Die()
    {
        _animator.SetMoving(false, false);
        _body.CollisionLayer = 0; // corpses don't block
        _overhead.Visible = false;
        DropLoot();
        if (ShowDeathBurst(hurtsHero: true)) return;
        _model.CreateTween()
            .TweenProperty(_model, "rotation", _modelRotation + new Vector3(Mathf.Pi * 0.5f, 0f, 0f), 0.5);
    }

    private void DropLoot()
    {
        var parent = GetParent();
        var boosts = GameSession.Boosts;
        // Rolls loot from the monster's info, the player's gear bonuses, the seeded random and the
        // active boosts.
        foreach (var drop in LootRules.Roll(_info, GearBonus.Total("double_gold"), GearBonus.Total("double_drop"), _random, BoostRules.DropFactor(boosts)))
        {
            // With the gold-to-bag boost, gold goes straight into the inventory and is never
            // placed on the ground.
            if (drop.IsGold && BoostRules.GoldToBag(boosts)) { GameSession.Inventory.AddGold(drop.Count); continue; }
            // Scatter a little so a mob's drops don't stack in one pile.
            var at = Position + new Vector3(_rng.RandfRange(-1.3f, 1.3f), 0f, _rng.RandfRange(-1.3f, 1.3f));
            at.Y = TerrainBuilder.HeightAt(_terrain, at);
            GroundItem.Create(parent, at, drop.ItemId, drop.Count, drop.Bonuses, drop.Plus,
                drop.IsGold ? null : GameSession.CharacterName); // their roll — nobody else may loot it
        }
    }

    private void BuildBody()
    {
        float radius = Mathf.Max(0.5f, _height * 0.3f);
        // Layer 2 is the layer that death clears to 0 and revival restores.
        _body = new StaticBody3D { CollisionLayer = 2, CollisionMask = 0 };
        // The capsule height is kept at least its diameter plus 0.1: height 0.8 gives radius 0.5
        // and a capsule height of 1.1. It is centred at half the monster's height.
        _body.AddChild(new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = radius, Height = Mathf.Max(_height, radius * 2f + 0.1f) },
            Position = new Vector3(0f, _height * 0.5f, 0f),
        });
        AddChild(_body);
    }

    private void BuildOverhead()
    {
        // Places the name tag 0.25 units above the model's height.
        _overhead = new Node3D { Position = new Vector3(0f, _height + 0.25f, 0f) };
        AddChild(_overhead);
        _overhead.AddChild(NameTag.ForMonster(TKeys.Tr(_info.NameKey), $"{TKeys.Tr("HUD_LEVEL")} {_info.Level}", _info.Aggressive));
    }

    private void BuildGrounding()
    {
        // The shadow size is 1.15 times the height, clamped to 0.8 to 3: height 2 gives 2.3,
        // height 0.5 gives 0.8.
        _shadow = GroundContact.CreateShadow(Mathf.Clamp(_height * 1.15f, 0.8f, 3f));
        AddChild(_shadow);
        VisibilityRanges.Apply(_shadow, ModelRange);
    }

    private void ShowGrounding(bool visible)
    {
        if (_shadow != null) _shadow.Visible = visible;
    }

    private void UpdateGrounding(float step)
    {
        var normal = GroundContact.Normal(_terrain, GlobalPosition);
        var tilt = GroundContact.TiltTarget(normal, Rotation.Y);
        // Eases toward the slope tilt at rate 8 per second, independent of frame rate.
        _tilt = _tilt.Slerp(tilt, 1f - Mathf.Exp(-8f * step));
        // The tilt is applied on top of the model's base rotation, while the yaw from Face stays
        // on the node itself.
        _model.Quaternion = _tilt * Quaternion.FromEuler(_modelRotation);
        float footTarget = GroundContact.FootLift(_terrain, GlobalPosition, normal, Rotation.Y, _height);
        // The foot lift eases at rate 10 per second, slightly faster than the tilt.
        _footLift = Mathf.Lerp(_footLift, footTarget, 1f - Mathf.Exp(-10f * step));
        _model.Position = Vector3.Up * _footLift;
        // The shadow is laid flat by -90 degrees about X, then given the same slope tilt.
        if (_shadow != null) _shadow.Quaternion = _tilt * Quaternion.FromEuler(new Vector3(-Mathf.Pi * 0.5f, 0f, 0f));
    }
    private void BuildMotion(ulong seed)
    {
        // Returns null for bodies with no animal gait, which turns the UpdateMotion and
        // PlayAnimalAttack calls into no-ops.
        _motion = AnimalMotion.TryAttach(_model, seed, _info.ModelPath);
    }
    private bool PlayAnimalAttack() => _motion != null && _motion.PlayAttack();
    private void UpdateMotion(bool moving, bool running)
    {
        if (_motion == null) return;
        // Locomotion only: strike motions cross-fade from here and never touch this flag.
        _motion.Moving = moving;
        // Running is passed on only while moving.
        _motion.Running = moving && running;
    }

    private void ShowRangedShot(Vector3 target)
    {
        if (!_info.IsRanged) return;
        // Flat distance to the target, at least 1 unit, so a point-blank shot still draws a
        // visible bolt.
        float distance = Mathf.Max(1f, new Vector2(
            target.X - GlobalPosition.X,
            target.Z - GlobalPosition.Z).Length());

        // The bolt starts at three-quarters of the height, with a flight time of at least
        // ThrowDelay.
        SkillFx.Bolt(this, FireColor, distance, _height * 0.75f,
            Mathf.Max(ThrowDelay, _height * 0.35f), ThrowDelay, 0.35f);
    }
    /// <summary>
    /// Returns false for monsters that do not burst, so the caller falls back to the tip-over
    /// tween.
    /// </summary>
    private bool ShowDeathBurst(bool hurtsHero)
    {
        if (!_info.BurstsOnDeath) return false;
        var tween = _model.CreateTween();
        // Swells to 1.45 times the base scale over 0.7 s with an ease-in curve, then runs Burst.
        tween.TweenProperty(_model, "scale", _modelScale * SwellFactor, 0.7f)
            .SetEase(Tween.EaseType.In)
            .SetTrans(Tween.TransitionType.Quad);
        tween.TweenCallback(Callable.From(() => Burst(hurtsHero)));
        return true;
    }
    private void Burst(bool hurtsHero)
    {
        // The model is hidden and its scale is reset, so a later revival shows it at normal size.
        _model.Visible = false;
        _model.Scale = _modelScale;
        ShowGrounding(false);
        SkillFx.Orb(this, EmberColor, new Vector3(0f, _height * 0.5f, 0f), 3.15f, 0f, 0.4f);
        SkillFx.Ring(this, FireColor, 3.5f, 0f, 0.5f);
        SkillFx.Sparks(this, FireColor, 0f, 0.9f, 1.75f);
        var player = Player.Current;
        // The player is set on fire only for local deaths, and only when CombatRules puts them
        // inside the burst area.
        if (hurtsHero && player != null
            && CombatRules.InDeathBurst(GlobalPosition.X, GlobalPosition.Z, player.GlobalPosition.X, player.GlobalPosition.Z))
            player.Ignite(_info.BurnOnDeath, CombatRules.BurnDamagePerSecond(_info.Attack));
    }
}
