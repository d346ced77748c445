using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class CharacterAnimator
{
    // Degrees the spine bones turn about Y when a walk or run is rebuilt for the two-hand hold; the neck turns back three times as far.
    private const float TorsoTwist = -10f;

    // Blend into an attack or a one-off move, and back out of an attack into standing.
    private const float AttackBlend = 0.12f;
    private const float AttackRecover = 0.4f;

    // Standing clips blend into each other; walking and running snap between clips.
    private const float IdleBlend = 0.4f;

    // The arm only carries the weapon for a few degrees after it stops, so the sword leaving the target gets a share of the swing and its sound.
    private const float MomentumSeconds = 0.3f;
    private const float MomentumLead = 0.1f;

    // The swing trail's window: the blade along its arc, slipping past the hit ring on the way.
    private const float TrailLead = 0.14f;
    private const float TrailFollow = 0.12f;

    private const ulong HitStopMs = 70;
    private const float HitStopSpeed = 0.12f;

    private readonly AnimationPlayer _player;
    private readonly HashSet<string> _names = new();
    private readonly string _walk;
    private readonly string _run;
    private readonly string _idle;
    private readonly string _idleTwoHand;
    private readonly string _walkTwoHand;
    private readonly string _runTwoHand;
    private readonly AttackClip _clipTwoHand;
    private readonly AttackClip _clipOneHand;
    private readonly string _idleDagger;
    private readonly string _runDagger;
    private readonly AttackClip _clipDagger;
    private readonly AttackClip _clipStaff;
    private readonly AttackClip _clipLongStaff;
    private readonly AttackClip _clipBow;
    private AttackClip _clipMounted;
    private string _skillPlaying;
    private readonly string _idleAlt;
    private readonly string _idleAlt2;
    private readonly string _monsterAttack;
    private readonly List<string> _monsterAttacks;
    private string _lastMonsterAttack;

    private ulong _hitStopEnd;
    private AttackClip _active;
    private float _attackTime;
    private bool _moving;
    private bool _initialized;
    public bool TwoHanded { get; set; }
    public bool Daggers { get; set; }

    // The weapon's stance class: a stance clip of its own (Idle_Bow, Running_Bow) wins, else the Idle_TwoHand share, else one-hand.
    public string Stance { get; set; }

    /// <summary>
    /// This returns null when there is no stance or the family has no clip for it, so callers fall
    /// through to their next choice.
    /// </summary>
    private string StanceClip(string prefix) =>
        Stance != null && _names.Contains(prefix + Stance) ? prefix + Stance : null;

    // The daggers have a whole pose of their own; everything else falls back to one-hand, and to the body hanging empty.
    private string CurrentIdle =>
        Mounted && _names.Contains("Idle_Mounted")
            ? "Idle_Mounted"
            : Daggers && _idleDagger != null
                ? _idleDagger
                : StanceClip("Idle_") ?? (TwoHanded && _idleTwoHand != null ? _idleTwoHand : _idle);

    public bool Mounted { get; set; }

    // The family's own riding clip when it has one, else the generic.
    public string MountKey { get; set; }

    private string MountedRun =>
        MountKey != null && _names.Contains("Running_Mounted_" + MountKey)
            ? "Running_Mounted_" + MountKey
            : _names.Contains("Running_Mounted")
                ? "Running_Mounted"
                : _names.Contains("Idle_Mounted")
                    ? "Idle_Mounted"
                    : null;

    // The staff swings differently held long than gripped in the middle.
    public bool LongStaff { get; set; }
    private float _attackSpeed = 1;
    private bool _keepGoing = true;

    public CharacterAnimator(AnimationPlayer player)
    {
        _player = player;
        // With no player, every clip stays null, so HasAttackClip is false and PlayMonsterAttack
        // returns false. SetMoving returns early because _walk is null.
        if (player == null) return;

        // RESET is left out so it can never be picked as the fallback walk.
        string[] names = player.GetAnimationList().Where(name => name != "RESET").ToArray();
        // First an exact name is tried, then any clip containing the keyword, then any clip at
        // all. With no clips, _walk stays null and SetMoving does nothing.
        _walk = Find(names, "Walking", "walk") ?? Find(names, "Running", "run") ?? names.FirstOrDefault();
        _run = Find(names, "Running", "run") ?? _walk;
        _idle = Find(names, "Idle", "idle");
        _idleTwoHand = names.FirstOrDefault(name => name.Equals("Idle_TwoHand", StringComparison.OrdinalIgnoreCase));
        _idleAlt = names.FirstOrDefault(name => name == "Idle_Alt");
        _idleAlt2 = names.FirstOrDefault(name => name == "Idle_Alt2");
        _monsterAttack = names.FirstOrDefault(name => name == "Attack");
        _monsterAttacks = names.Where(name => name == "Attack" || name == "Attack_2" || name == "Attack_3").ToList();

        if (names.Contains("Attack_TwoHand"))
            _clipTwoHand = new AttackClip("Attack_TwoHand", new[] { 0.625f, 1.4166666f, 2.25f }, 0.20833333f, 2.6666667f, 1.0416666f, 0.8125f, 0.2f);
        if (names.Contains("Attack_OneHand"))
            _clipOneHand = new AttackClip("Attack_OneHand", new[] { 0.7083333f, 1.4166666f, 2.1666667f }, 0.25f, 2.5833333f, 1.0833334f, 0.7291667f, 0.1f);

        _idleDagger = names.FirstOrDefault(name => name == "Idle_Dagger");
        _runDagger = names.FirstOrDefault(name => name == "Running_Dagger");
        if (names.Contains("Attack_Dagger"))
            _clipDagger = new AttackClip("Attack_Dagger", new[] { 0.33333334f, 0.9166667f, 1.5f, 2.0833333f }, 0.16666667f, 2.5f, 0.5f, 0.5833333f, 0.08f);

        // StanceClip, MountedRun and PlaySkill look names up here, case-sensitive.
        _names.UnionWith(names);

        // Riding swings don't stop at a first hold: only the end of the clip lets go.
        if (names.Contains("Attack_Mounted"))
            _clipMounted = new AttackClip("Attack_Mounted", new[] { 0.25f, 0.5833333f }, 0.125f, 0.7916667f, float.MaxValue, 0.33333334f, 0f);

        // With an alternate riding idle the two take turns, so neither loops on its own.
        bool mountedAlternates = names.Contains("Idle_Mounted") && names.Contains("Idle_Mounted_Alt");
        foreach (string name in names.Where(name => name.StartsWith("Running_Mounted") || name == "Idle_Mounted"))
            player.GetAnimation(name).LoopMode = name == "Idle_Mounted" && mountedAlternates
                ? Animation.LoopModeEnum.None
                : Animation.LoopModeEnum.Linear;
        if (mountedAlternates)
            player.GetAnimation("Idle_Mounted_Alt").LoopMode = Animation.LoopModeEnum.None;

        if (names.Contains("Attack_Staff1"))
            _clipStaff = new AttackClip("Attack_Staff1", new[] { 0.5f }, 0.25f, 1.25f, 0.75f, 1f, 0f);
        if (names.Contains("Attack_Bow"))
            _clipBow = new AttackClip("Attack_Bow", new[] { 0.41666666f }, 0.16666667f, 0.75f, 0.5833333f, 0.5833333f, 0f);
        if (names.Contains("Attack_Staff2"))
            _clipLongStaff = new AttackClip("Attack_Staff2", new[] { 0.5f }, 0.25f, 1.25f, 0.75f, 1f, 0f);

        if (_idleTwoHand != null && _walk != null)
        {
            _walkTwoHand = BuildTwoHandMove(player, _walk, _idleTwoHand);
            _runTwoHand = BuildTwoHandMove(player, _run, _idleTwoHand);
        }

        var stanceClips = names.Where(name => name == "Idle_Staff" || name == "Running_Staff"
            || name == "Idle_Sickle" || name == "Running_Sickle"
            || name == "Idle_Bow" || name == "Running_Bow");
        foreach (string name in new[] { _walk, _run, _idle, _idleTwoHand, _walkTwoHand, _runTwoHand, _idleDagger, _runDagger }
                     .Concat(stanceClips)
                     .Where(name => name != null)
                     .Distinct())
            player.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;

        // Standing clips that take turns play once each, so another can be picked when one ends.
        if (_idleAlt != null && _idle != null)
        {
            player.GetAnimation(_idle).LoopMode = Animation.LoopModeEnum.None;
            player.GetAnimation(_idleAlt).LoopMode = Animation.LoopModeEnum.None;
            if (_idleAlt2 != null)
                player.GetAnimation(_idleAlt2).LoopMode = Animation.LoopModeEnum.None;
        }
    }

    /// <summary>
    /// Priority order: mounted, daggers, staff (long or short), bow, then two-hand or one-hand. Any
    /// of these can be null when the family lacks the clip.
    /// </summary>
    private AttackClip Clip =>
        Mounted && _clipMounted != null ? _clipMounted
        : Daggers && _clipDagger != null ? _clipDagger
        : Stance == "Staff" && (LongStaff ? _clipLongStaff : _clipStaff) is { } staff ? staff
        : Stance == "Bow" && _clipBow != null ? _clipBow
        : TwoHanded ? _clipTwoHand : _clipOneHand;

    public bool HasAttackClip => Clip != null;
    public bool Attacking { get; private set; }
    public bool CanStartAttack => Clip != null && !Attacking;

    // Momentum the swing holds past the strike, like the sound: a present moment, this instant, not a launch event — so a pause between can't eat it, and every animation speed uses it.
    public float SwingMomentum =>
        Attacking && _active.Near((float)_player.CurrentAnimationPosition, MomentumLead, MomentumSeconds)
            ? _attackSpeed * _active.Momentum / MomentumSeconds
            : 0f;

    // Whether the arm is slicing the far frame of the swing, sword and fist alike — the swing trail's window, checked where the weapon's present position is known.
    public bool Swinging =>
        Attacking && _active.Near((float)_player.CurrentAnimationPosition, TrailLead, TrailFollow + TrailLead);

    // Caught at the impact: the swing slows to a crawl for a moment, then TickAttack restores its speed.
    public void HitStop()
    {
        if (!Attacking) return;
        // The swing crawls at 0.12 speed for 70 ms. PlayOnce, PlayDeath and TickAttack are the
        // places that set the speed back to 1.
        _hitStopEnd = Time.GetTicksMsec() + HitStopMs;
        _player.SpeedScale = HitStopSpeed;
    }

    // A clip's spacing between strikes sets its speed, so each strike lands on the attack interval.
    public void PlayAttack(float interval)
    {
        if (!CanStartAttack) return;
        _active = Clip;
        // For example, the two-hand clip has a spacing of 0.8125 and an interval of 0.5 s. That
        // gives a speed of 1.625, so strikes land every 0.5 s of real time.
        _attackSpeed = _active.Spacing / interval;
        _attackTime = 0;
        _keepGoing = true;
        Attacking = true;
        _player.Play(_active.Name, AttackBlend, _attackSpeed);
    }

    // Keep _attackTime at the clip's current frame; report whether a hit's frame crossed.
    public bool TickAttack(bool keepGoing)
    {
        // Hit-stop is lifted before the Attacking check, so the speed comes back even when the
        // attack ended during the pause. This only happens on TickAttack calls, so a pause
        // outlasts 70 ms if ticks stop.
        if (_hitStopEnd != 0 && Time.GetTicksMsec() >= _hitStopEnd)
        {
            _hitStopEnd = 0;
            _player.SpeedScale = 1;
        }
        _keepGoing = keepGoing;
        if (!Attacking) return false;
        // If the player stopped or another clip took over, the swing counts as run to its end. Any
        // strikes it skipped still report as crossed.
        bool ended = !_player.IsPlaying() || _player.CurrentAnimation != _active.Name;
        float now = ended ? _active.End : (float)_player.CurrentAnimationPosition;
        bool crossed = _active.Crossed(_attackTime, now);
        // A let-go only takes effect on the tick that steps over FirstStop. The mounted clip's
        // FirstStop is float.MaxValue, so it never fires there and only the clip's end lets go.
        bool released = !keepGoing && _attackTime < _active.FirstStop && now >= _active.FirstStop;
        _attackTime = now;

        // An early let-go stops at the first hold; one that waited out the whole strike stops here at its end.
        if (released) { StopAttack(); return crossed; }

        // The 0.02 s margin loops a held attack just before the clip runs out, so it never stops
        // or falls back between repeats.
        if (ended || now >= _active.End - 0.02f)
        {
            if (keepGoing)
            {
                // A blend of -1 uses the player's default blend. _attackTime is set to Loop so the
                // strikes after the loop point are crossed again on the next pass.
                _player.Play(_active.Name, -1, _attackSpeed);
                _player.Seek(_active.Loop, true);
                _attackTime = _active.Loop;
            }
            else StopAttack();
        }
        return crossed;
    }

    // A swing begins where the call comes, sped up when needed to fit the interval, never slowed down.
    public bool PlayMonsterAttack(float interval)
    {
        if (_monsterAttack == null) return false; // an attack-less family swings without a clip

        // A monster's swings: never the same one twice in a row when it has several.
        string name = _monsterAttack;
        if (_monsterAttacks.Count > 1)
        {
            // With more than one clip, excluding only the last one always leaves at least one
            // choice.
            var others = _monsterAttacks.Where(clip => clip != _lastMonsterAttack).ToList();
            // The modulo keeps the random index in range of the remaining clips.
            name = others[(int)(GD.Randi() % (uint)others.Count)];
        }
        _lastMonsterAttack = name;

        float length = _player.GetAnimation(name).Length;
        // For example, a 2 s clip with a 1 s interval plays at speed 2. With a 4 s interval it
        // stays at 1, because Max never lets it slow below normal.
        float speed = Mathf.Max(1f, length / interval);
        _player.Play(name, AttackBlend, speed);
        _player.Seek(0, true); // every swing starts from the top, not where the last one stopped

        return true;
    }

    // A one-off move: the stance's own version of the clip when the family has one, else the base clip. Returns whether the family has the animation.
    public bool PlaySkill(string name, bool exact = false)
    {
        string suffix = Daggers ? "_Dagger" : Stance == "Bow" ? "_Bow" : TwoHanded ? "_TwoHand" : null;
        string target = suffix != null && _names.Contains(name + suffix) ? name + suffix
            : exact && suffix != null ? null // the unit's stance has no version of it
            : _names.Contains(name) ? name : null;
        return PlayOnce(target);
    }

    private bool Busy => _skillPlaying != null && _player.IsPlaying() && _player.CurrentAnimation == _skillPlaying;

    private bool PlayOnce(string name)
    {
        if (name == null) return false;
        // Clearing Attacking keeps TickAttack from looping or stopping the attack over the skill.
        Attacking = false;
        _skillPlaying = name;
        // This clears any hit-stop slowdown left from an interrupted attack.
        _player.SpeedScale = 1;
        _player.Play(name, AttackBlend);
        return true;
    }

    // A premade's fall, where the unit is; holds the last frame, so the body stays down until it's taken away.
    public bool PlayDeath()
    {
        if (_player == null || !_names.Contains("Death")) return false;

        Attacking = false;
        _skillPlaying = null;
        _dead = true;
        _player.SpeedScale = 1;
        // A non-looping Death stops on its last frame instead of restarting upright.
        _player.GetAnimation("Death").LoopMode = Animation.LoopModeEnum.None; // it comes back standing
        _player.Play("Death", AttackBlend);
        return true;
    }

    private bool _dead;

    // What a felled body ticks back to.
    public void EndDeath()
    {
        if (!_dead) return;
        _dead = false;
        _player.Play(CurrentIdle, IdleBlend);
    }

    private void StopAttack()
    {
        Attacking = false;
        _player.Play(CurrentIdle, AttackRecover);
    }

    // A clip the body holds while standing: dodging's crouched pose, left as soon as it moves.
    public string HoldClip { get; set; }

    public void SetMoving(bool moving, bool running = false)
    {
        if (_walk == null) return;

        // Held in its clip, standing only.
        if (HoldClip != null && !moving && _names.Contains(HoldClip))
        {
            // The hold clip is forced to loop and only restarted when something else is playing,
            // so it isn't reset every call.
            if (!_player.IsPlaying() || _player.CurrentAnimation != HoldClip)
            {
                _player.GetAnimation(HoldClip).LoopMode = Animation.LoopModeEnum.Linear;
                _player.Play(HoldClip, 0.2f);
            }
            _moving = false;
            return;
        }
        // A skill or a death keeps its clip. Only the moving flag is recorded.
        if (Busy || _dead) { _moving = moving; return; }

        // A monster standing still lets its swing play out.
        if (_monsterAttack != null && !moving && _player.IsPlaying() && _monsterAttacks.Contains((string)_player.CurrentAnimation))
        {
            _moving = false;
            return;
        }

        // An attack holds; moving once the key is let go ends it.
        if (Attacking)
        {
            _moving = moving;
            // A held key, or riding, keeps the attack playing even while moving. Only a released
            // attack is cut short by a step.
            if (!moving || Mounted || _keepGoing) return;
            Attacking = false; // stepping off a finishing attack
        }
        if (moving)
        {
            string run = Mounted && MountedRun != null ? MountedRun
                : Daggers && _runDagger != null ? _runDagger
                : StanceClip("Running_") ?? (TwoHanded && _walkTwoHand != null ? (running ? _runTwoHand : _walkTwoHand) : (running ? _run : _walk));
            // Walking and running switch without a blend, and the clip isn't restarted if it is
            // already playing.
            if (!_player.IsPlaying() || _player.CurrentAnimation != run)
                _player.Play(run);
        }
        else if (_idle != null && _idleAlt != null && CurrentIdle == _idle)
        {
            if (!_player.IsPlaying() || (_player.CurrentAnimation != _idle && _player.CurrentAnimation != _idleAlt && _player.CurrentAnimation != _idleAlt2))
            {
                // There are roughly even thirds with three standing clips, halves with two. A new
                // pick happens only once the previous one has ended or something else was playing.
                float roll = GD.Randf();
                _player.Play(_idleAlt2 != null
                    ? (roll < 0.34f ? _idle : roll < 0.67f ? _idleAlt : _idleAlt2)
                    : (roll < 0.5f ? _idle : _idleAlt), IdleBlend);
            }
        }
        else if (Mounted && _names.Contains("Idle_Mounted") && _names.Contains("Idle_Mounted_Alt"))
        {
            if (!_player.IsPlaying() || _player.CurrentAnimation != "Idle_Mounted" && _player.CurrentAnimation != "Idle_Mounted_Alt")
                _player.Play(GD.Randf() < 0.6f ? "Idle_Mounted" : "Idle_Mounted_Alt", IdleBlend);
        }
        else if (_idle != null)
        {
            if (!_player.IsPlaying() || _player.CurrentAnimation != CurrentIdle)
                _player.Play(CurrentIdle);
        }
        else if (_moving || !_initialized)
        {
            // With no standing clip, the first frame of the walk is frozen as the pose. This
            // happens only on stopping from a move or on the very first call.
            _player.Play(_walk);
            _player.Seek(0, true);
            _player.Pause();
        }
        _moving = moving;
        _initialized = true;
    }

    // The same clip with the arms held in the Idle_TwoHand pose and the torso turned; built once into the player's default AnimationLibrary.
    private static string BuildTwoHandMove(AnimationPlayer player, string source, string hold)
    {
        string name = source + "_TwoHand";
        var library = player.GetAnimationLibrary("");
        // A second animator on the same player reuses the clip already built instead of adding it
        // again.
        if (library == null || library.HasAnimation(name)) return library != null ? name : null;

        Animation hands = player.GetAnimation(hold);
        // A deep duplicate leaves the source walk or run clip untouched for the one-hand stance.
        Animation move = (Animation)player.GetAnimation(source).Duplicate(true);
        for (int t = 0; t < move.GetTrackCount(); t++)
        {
            if (move.TrackGetType(t) != Animation.TrackType.Rotation3D) continue;
            NodePath path = move.TrackGetPath(t);
            string bone = path.GetSubNameCount() > 0 ? path.GetSubName(0).ToString() : "";
            if (bone.Contains("Arm") || bone.Contains("Hand") || bone.Contains("Shoulder"))
            {
                int track = hands.FindTrack(path, Animation.TrackType.Rotation3D);
                // An arm bone the hold clip doesn't animate keeps its walking motion.
                if (track < 0) continue;
                Quaternion hold0 = hands.RotationTrackInterpolate(track, 0);
                // Keys are removed from last to first so the indices stay valid. The single key
                // left at 0 holds the arm still for the whole clip.
                for (int k = move.TrackGetKeyCount(t) - 1; k >= 0; k--) move.TrackRemoveKey(t, k);
                move.RotationTrackInsertKey(t, 0, hold0);
            }
            else if (bone.EndsWith("Spine") || bone.EndsWith("Spine1") || bone.EndsWith("Spine2"))
            {
                Twist(move, t, TorsoTwist);
            }
            else if (bone.EndsWith("Neck"))
            {
                // -TorsoTwist * 3 is +30 degrees, turning the head back toward the front against
                // the spine's -10.
                Twist(move, t, -TorsoTwist * 3);
            }
        }
        library.AddAnimation(name, move);
        return name;
    }

    // Turns a bone's rotation about Y by the given degrees, every key of the clip.
    private static void Twist(Animation animation, int track, float degrees)
    {
        var more = new Quaternion(Vector3.Up, Mathf.DegToRad(degrees));
        for (int key = 0; key < animation.TrackGetKeyCount(track); key++)
            animation.TrackSetKeyValue(track, key, animation.TrackGetKeyValue(track, key).AsQuaternion() * more);
    }

    private static string Find(string[] names, string exact, string keyword) =>
        names.FirstOrDefault(name => name.Equals(exact, StringComparison.OrdinalIgnoreCase))
            ?? names.FirstOrDefault(name => name.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    // What one press of the key does: the clip, when each strike lands, where a held attack loops back to, where the clip ends, the first point a let-go stops at, the gap between strikes at normal speed, and the arm's momentum left over after a strike.
    private sealed record AttackClip(string Name, float[] Hits, float Loop, float End, float FirstStop, float Spacing, float Momentum)
    {
        // The swing is in this stretch — the strike and the tail after it — where the weapon's trail belongs.
        public bool Near(float time, float lead, float length) => Hits.Any(hit => time >= hit - lead && time < hit - lead + length);

        // A hit's frame was passed between the earlier frame and the later one (or falls on the later one).
        public bool Crossed(float before, float now) => Hits.Any(hit => before < hit && now >= hit);
    }
}
