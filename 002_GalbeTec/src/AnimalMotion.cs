/*
 * Layers procedural motion onto a rigged animal skeleton during Godot's skeleton modification
 * pass. TryAttach picks a suitable skeleton, adds the modifier as its child and calls Bind, which
 * caches bone indices and rest-pose measurements. Each pass, _ProcessModification advances an
 * action state machine (UpdateAct, Start), derives up/forward/across axes in skeleton space, and
 * poses the hips, legs, tail and head through MoveHips, TurnHipsAbout and Turn. Gait adds walking
 * leg lift and idle breathing, and binds its extra leg bones on its first call. When the model has
 * its own Idle/Walking clips, gait and tail are skipped and random idle actions are limited to
 * lying down.
 */
using System;
using Godot;

/// <summary>
/// Prozedurale Bewegung für ein fertig geriggtes Tier-Modell: Atmen,
/// Schwanzpendeln, Kopfnicken und Beinheben im Gang, dazu zufällige, weich
/// eingeblendete Aktionen wie Umschauen, Schnuppern, Hinlegen, Kratzen,
/// Hopser, Stupsen und Sprung. Hat das Modell eigene Ruhe-/Laufclips, bleiben
/// Gang und Schwanz dem AnimationPlayer überlassen.
/// </summary>
public partial class AnimalMotion : SkeletonModifier3D
{
    // Leerlaufpausen zwischen zufälligen Aktionen.
    private const float PauseMin = 3.0f;
    /// <summary>
    /// PauseMax caps the random idle pause both when binding and after each finished action.
    /// </summary>
    private const float PauseMax = 11.0f;

    // Schwanzpendeln
    private const float TailSway = 5f;

    // Kopfbewegung
    // Blick zur Seite.
    private const float HeadLook  = 24f;
    // Schnuppern am Boden.
    private const float HeadSniff = 36f;
    // Kopfnicken im Lauf.
    private const float WalkNod   = 2.5f;

    // Liegen: Becken sinkt um diesen Anteil der Beinlänge, Beine klappen ein.
    private const float LieDrop  = 0.35f;
    /// <summary>
    /// Degrees each leg folds around the across axis at full weight while lying.
    /// </summary>
    private const float LieLegs  = 78f;

    /// <summary>
    /// Degrees the hips tip around the chest during Scratch, with the front legs turned by the same
    /// amount the other way, giving a sitting pose.
    /// </summary>
    private const float SitAngle = 24f;

    // Hopser und Sprung
    private const float HopHeight    = 0.2f;
    /// <summary>
    /// Heights and reach are fractions of the hips-to-head body length; a body length of 1.0 lifts
    /// the hips 0.2 at the peak of a hop.
    /// </summary>
    private const float PounceHeight = 0.26f; // Sprung hoch
    private const float PounceReach  = 0.3f;  // und nach vorn

    /// <summary>
    /// Ordered base to tip: the loop index lags each bone's sway phase by 0.7 rad, so the wave runs
    /// along the tail. TryAttach requires only the first name.
    /// </summary>
    private static readonly string[] TailBones = { "tailstart", "tail1", "tail2", "tail3" };

    /// <summary>
    /// Set by Bind; while null, _ProcessModification does nothing.
    /// </summary>
    private Skeleton3D _skeleton;
    /// <summary>
    /// Indices parallel to TailBones; a missing bone stays -1 and Turn skips it.
    /// </summary>
    private readonly int[] _tail = new int[TailBones.Length];
    /// <summary>
    /// TryAttach guarantees only head, Hips and frontleg, so chest and the other legs may be -1.
    /// </summary>
    private int _head = -1, _hips = -1, _chest = -1;
    private int _frontLeft = -1, _frontRight = -1, _backLeft = -1, _backRight = -1;

    private Vector3 _restForward;     // Ruhevektor Becken → Kopf
    /// <summary>
    /// Below 1e-4 the whole modification is skipped.
    /// </summary>
    private float _bodyLength;        // Länge Becken → Kopf
    private float _legLength;          // Vorderbeinlänge

    /// <summary>
    /// Seeded in TryAttach, so one seed always yields the same start time, pauses, sides and action
    /// picks.
    /// </summary>
    private RandomNumberGenerator _rng;
    private float _time;

    // Aktionszustand
    private enum Act { None, Look, Sniff, Lie, Scratch, Hop, Paw, Pounce }
    /// <summary>
    /// _forced holds an action taken from the environment and restarted whenever no action is
    /// running.
    /// </summary>
    private Act _act = Act.None, _forced = Act.None;
    /// <summary>
    /// _actTime counts from 0 to _actLength seconds; _actFade is the ramp length Weight uses at
    /// both ends.
    /// </summary>
    private float _actTime, _actLength, _actFade;
    /// <summary>
    /// _side is +1 or -1 and mirrors look direction, scratching leg, pawing leg and head tilt.
    /// </summary>
    private float _pause, _side = 1f;
    private float _lieDrop = LieDrop;
    private bool _clips;

    // Mit eigenen Clips legt sich das Tier nur gelegentlich hin.
    private const float ClipLieChance = 0.16f;

    /// Vom Steuercode gesetzt: das Tier bewegt sich bzw. rennt.
    public bool Moving { get; set; }
    public bool Running { get; set; }

    /// <summary>
    /// Hängt die Bewegung an das erste Skelett mit Schwanz-, Kopf-, Becken- und
    /// Vorderbeinknochen.
    /// </summary>
    public static AnimalMotion TryAttach(Node3D model, ulong seed, string modelPath = null)
    {
        // An environment value of "1" disables the procedural motion entirely.
        if (DebugEnv.Get("OBVERIO_NOANIMALMOTION") == "1") return null;
        foreach (Node node in model.FindChildren("*", "Skeleton3D", true, false))
        {
            // Skeletons lacking tailstart, head, Hips or frontleg are skipped; the first one that
            // has all four is used.
            if (node is not Skeleton3D skeleton
                || skeleton.FindBone(TailBones[0]) < 0
                || skeleton.FindBone("head") < 0
                || skeleton.FindBone("Hips") < 0
                || skeleton.FindBone("frontleg") < 0)
                continue;

            // The first AnimationPlayer anywhere under the model is used, whichever skeleton it
            // drives.
            var player = model.FindChild(
                "AnimationPlayer", true, false) as AnimationPlayer;
            // Eigene Clips zählen nur, wenn der AnimationPlayer "Idle" und
            // "Walking" kennt; per Umgebungsvariable abschaltbar.
            bool clips = player != null
                && player.HasAnimation("Idle") && player.HasAnimation("Walking")
                && DebugEnv.Get("OBVERIO_ANIMALCODEMOTION") != "1";
            var motion = new AnimalMotion
            {
                Name = "AnimalMotion",
                _rng = new RandomNumberGenerator { Seed = seed },
                _lieDrop = LieDropFor(modelPath),
                _clips = clips
            };
            // The modifier has to be a child of the skeleton to receive
            // _ProcessModification.
            skeleton.AddChild(motion);
            // Bind runs after the modifier is parented; it reads rest poses and draws the start
            // time and first pause.
            motion.Bind(skeleton);
            return motion;
        }
        // No qualifying skeleton means no procedural motion.
        return null;
    }

    // Artbezogene Korrektur, wie tief das Becken beim Liegen sinkt.
    private static float LieDropFor(string modelPath)
    {
        // A null path becomes empty, so every check fails and the default applies. The checks are
        // case-sensitive and tried in order, so a path containing both "keiler" and "wolf" gets
        // 0.23.
        string file = modelPath ?? string.Empty;
        if (file.Contains("keiler")) return 0.23f;
        if (file.Contains("wolf")) return 0.33f;
        if (file.Contains("hund")) return 0.43f;
        return LieDrop;
    }

    // Kurze Angriffsgeste; false, wenn das Tier eigene Clips hat.
    public bool PlayAttack()
    {
        if (_clips) return false;
        // Ein laufender Stupser oder Sprung wird erst kurz vor seinem Ende ersetzt.
        if ((_act == Act.Paw || _act == Act.Pounce) && _actTime < _actLength * 0.8f)
            return true;
        // The side is drawn before the action, so each attack picks its leg at random; the split
        // is 60% Paw, 40% Pounce. A Paw lasts 0.6 s, so a call before 0.48 s returns true without
        // restarting it.
        _side = _rng.Randf() < 0.5f ? 1f : -1f;
        Start(_rng.Randf() < 0.6f ? Act.Paw : Act.Pounce);
        return true;
    }

    private void Bind(Skeleton3D skeleton)
    {
        _skeleton = skeleton;
        for (int i = 0; i < TailBones.Length; i++)
            _tail[i] = skeleton.FindBone(TailBones[i]);
        _head = skeleton.FindBone("head");
        _hips = skeleton.FindBone("Hips");
        _chest = skeleton.FindBone("chest");
        _frontLeft = skeleton.FindBone("frontleg");
        _frontRight = skeleton.FindBone("R_frontleg");
        _backLeft = skeleton.FindBone("backleg");
        _backRight = skeleton.FindBone("R_backleg");

        // Rest-pose hips-to-head vector; with head at (0, 0.5, 0.8) and hips at (0, 0.5, 0) it is
        // 0.8 long.
        _restForward = skeleton.GetBoneGlobalRest(_head).Origin
                     - skeleton.GetBoneGlobalRest(_hips).Origin;
        _bodyLength = _restForward.Length();
        // Without frontleg2, the leg length falls back to 60% of body length.
        int frontLeg2 = skeleton.FindBone("frontleg2");
        // Beinlänge aus dem Abstand der Vorderbeingelenke, sonst aus der Körperlänge.
        _legLength = frontLeg2 >= 0
            ? 1.15f * (skeleton.GetBoneGlobalRest(_frontLeft).Origin
                     - skeleton.GetBoneGlobalRest(frontLeg2).Origin).Length()
            : _bodyLength * 0.6f;
        // A random start time shifts every sine-driven sway, so animals with different seeds move
        // out of step.
        _time = _rng.RandfRange(0f, 20f);
        _pause = _rng.RandfRange(0.5f, PauseMax);

        // Zum Testen: erzwingt eine Aktion per Umgebungsvariable.
        Enum.TryParse(DebugEnv.Get("OBVERIO_ANIMALACT"), out _forced);
    }

    public override void _ProcessModification()
    {
        if (_skeleton == null || _bodyLength < 1e-4f) return;
        float step = (float)GetProcessDeltaTime();
        _time += step;
        UpdateAct(step);

        // World up is mapped into skeleton space through the inverse basis, so lifts stay vertical
        // on a rotated skeleton. Forward is the rest body vector with its up part removed, and
        // across is perpendicular to both; across is the pitch axis for legs and nod.
        Transform3D parentPose = _skeleton.GlobalTransform;
        Vector3 up = (parentPose.Basis.Inverse() * Vector3.Up).Normalized();
        Vector3 forward = (_restForward - up * _restForward.Dot(up)).Normalized();
        Vector3 across = up.Cross(forward).Normalized();

        // w ramps through the fades. blend is a half sine over normalized action time: 0 at both
        // ends and 1 in the middle. For example, t = 0.25 gives about 0.71. It shapes the fadeless
        // Hop, Paw and Pounce.
        float w = Weight();
        float t = _actLength > 0f ? Mathf.Clamp(_actTime / _actLength, 0f, 1f) : 0f;
        float blend = Mathf.Sin(t * Mathf.Pi);

        float look = 0f;
        float nod = Moving && !_clips ? WalkNod * Mathf.Sin(_time * 6f) : 0f;
        float tilt = 0f;

        switch (_act)
        {
            // A full sine over t turns the head to one side, then the other, once per action.
            case Act.Look: look = HeadLook * w * Mathf.Sin(t * Mathf.Tau) * _side; break;
            case Act.Sniff:
                nod += HeadSniff * w; look = 7f * w * Mathf.Sin(_time * 2.6f); break;

            case Act.Lie:
                // With leg length 0.5 and drop 0.35, the hips sink 0.175 at full weight.
                MoveHips(-up * _legLength * _lieDrop * w);
                foreach (int leg in new[] { _frontLeft, _frontRight, _backLeft, _backRight })
                    Turn(leg, across, -LieLegs * w);
                nod += 12f * w;
                look = 10f * w * Mathf.Sin(_time * 0.5f);
                break;

            case Act.Scratch:
                // Pivoting the hips around the chest lowers the rear while the chest stays in
                // place. The scratching hind leg oscillates 9° around -82° at 24 rad/s.
                TurnHipsAbout(_skeleton.GetBoneGlobalPose(_chest).Origin, across,
                              -SitAngle * w);
                Turn(_frontLeft, across, SitAngle * w);
                Turn(_frontRight, across, SitAngle * w);
                Turn(_side > 0f ? _backRight : _backLeft, across, -58f * w);
                Turn(_side > 0f ? _backLeft : _backRight, across,
                     (-82f + 9f * Mathf.Sin(_time * 24f)) * w);
                tilt = 20f * w * _side;
                nod += (8f + WalkNod * Mathf.Sin(_time * 24f)) * w;
                break;

            case Act.Hop:
                MoveHips(up * _bodyLength * HopHeight * blend);
                TurnHipsAbout(_skeleton.GetBoneGlobalPose(_hips).Origin, across,
                              -7f * blend);
                break;

            case Act.Paw:
                TurnHipsAbout(_skeleton.GetBoneGlobalPose(_hips).Origin, across,
                              -13f * blend);
                // Keyframed paw swing: raise to -78° by t = 0.4, strike through to +14° by 0.62,
                // settle to 0 at the end. At t = 0.2 the smoothstep is 0.5, giving -39°.
                float paw = t < 0.4f
                    ? Mathf.Lerp(0f, -78f, Mathf.SmoothStep(0f, 0.4f, t))
                    : t < 0.62f
                        ? Mathf.Lerp(-78f, 14f, Mathf.SmoothStep(0.4f, 0.62f, t))
                        : Mathf.Lerp(14f, 0f, Mathf.SmoothStep(0.62f, 1f, t));
                Turn(_side > 0f ? _frontLeft : _frontRight, across, paw);
                Turn(_side > 0f ? _frontRight : _frontLeft, across, 13f * blend);
                // The head dips with the strike and comes back up after t = 0.7.
                nod += 12f * Mathf.SmoothStep(0.4f, 0.62f, t)
                         * (1f - Mathf.SmoothStep(0.7f, 1f, t));
                break;

            case Act.Pounce:
                // The hips rise and move forward together. The full-period sine pitches them one
                // way in the first half and the other way in the second.
                MoveHips(up * _bodyLength * PounceHeight * blend
                         + forward * _bodyLength * PounceReach * blend);
                TurnHipsAbout(_skeleton.GetBoneGlobalPose(_hips).Origin, across,
                              -16f * Mathf.Sin(t * Mathf.Tau));
                Turn(_frontLeft, across, -42f * blend);
                Turn(_frontRight, across, -42f * blend);
                Turn(_backLeft, across, 26f * blend);
                Turn(_backRight, across, 26f * blend);
                break;
        }
        if (!_clips)
        {
            // Gait can add a breathing nod through the ref, so it must run before the head turns
            // below.
            Gait(step, up, forward, across, ref nod);

            bool reposed = _act == Act.Lie || _act == Act.Scratch;
            // While lying or scratching, the tail sway is scaled by LieDrop, which is 35% of its
            // normal amplitude.
            float tail = TailSway * (reposed ? LieDrop : 1f);
            for (int i = 0; i < _tail.Length; i++)
                Turn(_tail[i], up, tail * Mathf.Sin(_time * (Moving ? 4.5f : 2.2f) - i * 0.7f));
        }
        // Head turns come last so they include the look, nod and tilt from the action, walking and
        // breathing; each turn uses its own axis.
        Turn(_head, up, look);
        Turn(_head, across, nod);
        Turn(_head, forward, tilt);
    }

    private void UpdateAct(float step)
    {
        if (_act != Act.None)
        {
            _actTime += step;
            bool jump = _act == Act.Paw || _act == Act.Pounce;
            // While moving, non-jump actions skip to the start of their fade-out. A 10 s Lie with
            // a 0.9 s fade jumps from 2 s to 9.1 s. Paw and Pounce play to the end.
            if (Moving && !jump && _actTime < _actLength - _actFade)
                _actTime = _actLength - _actFade; // im Lauf nur noch ausblenden
            if (_actTime >= _actLength)
            {
                _act = Act.None;
                // Later pauses last 3 to 11 seconds.
                _pause = _rng.RandfRange(3f, PauseMax);
            }
            return;
        }
        // A forced action restarts as soon as it ends, ignoring the pause and Moving, so it loops.
        if (_forced != Act.None) { Start(_forced); return; }
        if (Moving) return; // im Lauf keine neuen Aktionen
        _pause -= step;
        if (_pause > 0f) return;

        // Without clips the odds are Look 30%, Sniff 25%, Lie 20%, Scratch 17%, Hop 8%.
        _side = _rng.Randf() < 0.5f ? 1f : -1f;
        float pick = _rng.Randf();
        // Mit eigenen Clips nur gelegentlich hinlegen.
        if (_clips)
        {
            // 16% chance to lie down; otherwise a new pause is drawn.
            if (pick < ClipLieChance) Start(Act.Lie);
            else _pause = _rng.RandfRange(3f, PauseMax);
            return;
        }
        Start(pick < 0.30f ? Act.Look
            : pick < 0.55f ? Act.Sniff
            : pick < 0.75f ? Act.Lie
            : pick < 0.92f ? Act.Scratch
            : Act.Hop);
    }

    private void Start(Act act)
    {
        // Hop, Paw and Pounce get zero fade, so Weight returns 1 for them and blend alone shapes
        // their motion.
        _act = act;
        _actTime = 0f;
        (_actLength, _actFade) = act switch
        {
            Act.Look    => (_rng.RandfRange(3.0f, 4.5f), 0.5f),
            Act.Sniff   => (_rng.RandfRange(2.4f, BreathSeconds), 0.5f),
            Act.Lie     => (_rng.RandfRange(7f, 14f), 0.9f),
            Act.Scratch => (_rng.RandfRange(3.0f, 4.2f), 0.6f),
            Act.Hop => (0.55f, 0f),
            Act.Paw => (0.6f, 0f),
            _ => (0.6f, 0f), // Pounce
        };
    }

    /// 0..1 Mischung in die jeweilige Ruhepose, rampt an beiden Enden ein.
    private float Weight()
    {
        // The weight is a smoothstep of the distance to the nearer end, divided by the fade. For
        // Look with length 4 and fade 0.5: at 0.25 s this is 0.25/0.5 = 0.5, giving 0.5; at 2 s
        // the ratio is clamped to 1.
        if (_act == Act.None || _actFade <= 0f)
            return _act == Act.None ? 0f : 1f;
        return Mathf.SmoothStep(0f, 1f,
            Mathf.Min(_actTime, _actLength - _actTime) / _actFade);
    }

    private void MoveHips(Vector3 offset)
    {
        // Offsets are in skeleton space, matching the axes computed in _ProcessModification.
        Transform3D pose = _skeleton.GetBoneGlobalPose(_hips);
        pose.Origin += offset;
        _skeleton.SetBoneGlobalPose(_hips, pose);
    }

    private void TurnHipsAbout(Vector3 pivot, Vector3 axis, float degrees)
    {
        // Position and orientation rotate by the same turn, a rigid rotation around the pivot;
        // with the pivot at the hips origin, only the orientation changes.
        var turn = new Basis(axis, Mathf.DegToRad(degrees));
        Transform3D pose = _skeleton.GetBoneGlobalPose(_hips);
        pose.Origin = pivot + turn * (pose.Origin - pivot);
        pose.Basis = turn * pose.Basis;
        _skeleton.SetBoneGlobalPose(_hips, pose);
    }

    // Dreht einen Knochen samt Kinderknochen um seine eigene Position.
    private void Turn(int bone, Vector3 axis, float degrees)
    {
        // Missing bones (-1) and turns below 0.03° leave the pose untouched.
        if (bone < 0 || Mathf.Abs(degrees) < 0.03f) return;
        Transform3D pose = _skeleton.GetBoneGlobalPose(bone);
        // Pre-multiplying applies the turn about a skeleton-space axis, not a bone-local one.
        pose.Basis = new Basis(axis, Mathf.DegToRad(degrees)) * pose.Basis;
        _skeleton.SetBoneGlobalPose(bone, pose);
    }

    // Gang ohne eigene Clips: die Beine werden angehoben, während die Pfote nach vorn wandert.
    private enum Leg { FrontLeft, FrontRight, BackLeft, BackRight }

    /// <summary>
    /// Degrees a front or back bend bone turns at full lift.
    /// </summary>
    private const float FrontLift = 30f;
    private const float BackLift = 34f;
    /// <summary>
    /// Length of one breath cycle in seconds; also the upper bound of a Sniff's length.
    /// </summary>
    private const float BreathSeconds = 3.6f;
    private const float BreathChest = 0.025f;
    private const float BreathNod = 1.4f;

    /// <summary>
    /// Per-leg arrays in Leg order: FrontLeft, FrontRight, BackLeft, BackRight.
    /// </summary>
    private int[] _paw;
    private int[] _legRoot;
    private int[] _bend;
    private bool _gaitReady;
    private bool _gaitValid;
    /// <summary>
    /// -1 means not yet drawn; the first Gait call sets it once.
    /// </summary>
    private float _breathPhase = -1f;

    private void BindGait()
    {
        _legRoot = new[] { _frontLeft, _frontRight, _backLeft, _backRight };
        _paw = new[] {
            _skeleton.FindBone("frontleg2"), _skeleton.FindBone("R_frontleg2"),
            _skeleton.FindBone("backleg2"),  _skeleton.FindBone("R_backleg2") };
        _bend = new[] {
            _skeleton.FindBone("frontleg0"),  _skeleton.FindBone("R_frontleg0"),
            _skeleton.FindBone("backleg1"),   _skeleton.FindBone("R_backleg1") };
        // All twelve leg bones must exist for walking lift. Breathing runs even if any are
        // missing.
        _gaitValid = true;
        for (int i = 0; i < 4; i++)
            _gaitValid &= _legRoot[i] >= 0 && _paw[i] >= 0 && _bend[i] >= 0;
    }

    /// <summary>
    /// _pawForward holds the last measured forward offset; NaN marks no sample yet, so the first
    /// velocity is 0.
    /// </summary>
    private readonly float[] _pawForward = new float[4];
    private readonly float[] _lift = new float[4];

    private void Gait(float step, Vector3 up, Vector3 forward, Vector3 across,
                      ref float headNod)
    {
        if (!_gaitReady) { BindGait(); _gaitReady = true; }

        if (_breathPhase < 0f)
            _breathPhase = (_time * 0.37f + (GetInstanceId() % 97) / 97f) % 1f;

        if (!Moving)
        {
            // Im Stand: Gangzustand zurücksetzen und ohne Aktion atmen.
            for (int i = 0; i < 4; i++) { _lift[i] = 0f; _pawForward[i] = float.NaN; }
            if (_act == Act.None)
            {
                // Inhale over the first 38% of the cycle, exhale over the next 50%, then rest
                // empty for 12%. A breath value of 0.19 gives inhale 0.5; 0.88 gives 0.
                float breath = (_time / BreathSeconds + _breathPhase) % 1f;
                float inhale = breath < 0.38f
                    ? Mathf.SmoothStep(0f, 1f, breath / 0.38f)
                    : 1f - Mathf.SmoothStep(0f, 1f, (breath - 0.38f) / 0.5f);
                if (_chest >= 0)
                    _skeleton.SetBonePoseScale(_chest, Vector3.One * (1f + BreathChest * inhale));
                // Der Kopf nickt leicht mit dem Atem.
                headNod += BreathNod * (inhale - 0.5f);

                // Langsames Schwanken des Beckens.
                const float
                SpineDrift = 0.7f,
                SpineRoll = 0.4f,
                SpinePeriod = 8.3f,
                SpineRollPeriod = 13.1f;

                // Sines with periods of 8.3 s and 13.1 s sum to at most 1.1°. The hips roll around
                // forward by that amount and yaw 0.8 times as much.
                float drift = Mathf.Sin(_time * Mathf.Tau / SpinePeriod + _breathPhase * 6f) * SpineDrift
                            + Mathf.Sin(_time * Mathf.Tau / SpineRollPeriod) * SpineRoll;
                TurnHipsAbout(_skeleton.GetBoneGlobalPose(_hips).Origin, forward, drift);
                TurnHipsAbout(_skeleton.GetBoneGlobalPose(_hips).Origin, up, drift * 0.8f);
            }
            return;
        }
        // Velocity divides by step, so a non-positive step skips the lift.
        if (!_gaitValid || step <= 0f) return;

        for (int i = 0; i < 4; i++)
        {
            // The paw's offset from the leg root along forward; its change per second is the paw's
            // forward speed relative to the leg root.
            float forwardTravel = (_skeleton.GetBoneGlobalPose(_paw[i]).Origin
                                   - _skeleton.GetBoneGlobalPose(_legRoot[i]).Origin).Dot(forward);
            float forwardVelocity = float.IsNaN(_pawForward[i])
                ? 0f : (forwardTravel - _pawForward[i]) / step;
            _pawForward[i] = forwardTravel;

            // With leg length 0.5 and velocity 0.3, the ratio is 0.3/0.6 = 0.5, so the target lift
            // is 0.5. Paws moving backward get no lift.
            float target = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp(forwardVelocity / (_legLength * 1.2f), 0f, 1f));
            // At 60 fps each frame closes 0.3 of the gap to the target.
            _lift[i] = Mathf.Lerp(_lift[i], target, Mathf.Min(1f, step * 18f));
            Turn(_bend[i], across, (i < 2 ? FrontLift : BackLift) * _lift[i]);
        }
    }
}
