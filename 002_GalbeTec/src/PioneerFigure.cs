/*
 * Shows one remote pioneer from authoritative states. Create adds the figure under a parent and
 * builds its model, looping clips and name label. Apply stores the latest position and yaw goal,
 * and only on a mode change does it switch clip, start a lunge or start the horn ring. Each frame
 * _Process eases position and yaw toward those goals with frame-rate independent smoothing. It
 * also decays the lunge and lean timers that tilt and shift the pivot, and grows and fades the
 * horn ring until it removes itself after one second.
 */
using System;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// A remote pioneer seen in the world — visual only. It follows the
/// authoritative state it is given and shows walk, run, strike and horn
/// visuals, so this figure never decides a hit.
/// </summary>
public partial class PioneerFigure : Node3D
{
    private const float Height = 1.26f;
    private const float SmoothRate = 14f;
    private const float TurnRate = 12f;

    public int PioneerId { get; private set; }
    private Terrain3D _terrain;
    private Node3D _pivot;
    private Godot.AnimationPlayer _animation;
    private string _idleClip = "";
    private string _walkClip = "";
    private string _runClip = "";
    private string _playing = "";
    private Vector2 _target;
    private float _yawTarget;
    /// <summary>
    /// Starts at -1 so the Apply call made from Build counts as a mode change and picks a clip,
    /// unless a state carries mode -1.
    /// </summary>
    private int _mode = -1;
    private float _lunge;
    private float _lean;
    private MeshInstance3D _ring;
    private float _ringTime = -1f;

    public static PioneerFigure Create(Node parent, Terrain3D terrain, PioneerState state)
    {
        // _terrain is set here, before Build runs, because Place in Build samples the terrain
        // height.
        var fig = new PioneerFigure { Name = $"Pioneer{state.Id}", PioneerId = state.Id, _terrain = terrain };
        parent.AddChild(fig);
        fig.Build(state);
        return fig;
    }

    private void Build(PioneerState state)
    {
        _pivot = new Node3D { Name = "Pivot" };
        AddChild(_pivot);
        // Falls back to the bundled model path when the database has no entry or an empty model
        // string.
        var instance = CharacterModel.Create(_pivot, NpcDatabase.For(NpcKind.Pioneer)?.Model is { Length: > 0 } mdl ? mdl : "res://assets/npcs/pionier.glb", Height);
        FigureStyle.Apply(instance.Root, GroundContact.FigureGrade);
        // Pick idle, walk and run clips by name and loop each of them.
        if (instance.Root.FindChild("AnimationPlayer", true, false) is Godot.AnimationPlayer anim)
        {
            _animation = anim;
            string[] names = anim.GetAnimationList();
            // Idle is the first clip containing "fold", else the first not named "reset", else
            // empty. Walk falls back to idle and run falls back to walk, so with clips RESET and
            // Walk_Cycle all three resolve to Walk_Cycle.
            _idleClip = names.FirstOrDefault(n => n.ToLowerInvariant().Contains("fold")) ?? names.FirstOrDefault(n => n.ToLowerInvariant() != "reset") ?? "";
            _walkClip = names.FirstOrDefault(n => n.ToLowerInvariant().Contains("walk")) ?? _idleClip;
            _runClip = names.FirstOrDefault(n => n.ToLowerInvariant().Contains("run")) ?? _walkClip;
            // Distinct keeps a shared clip from being configured twice, and empty names are
            // skipped because GetAnimation needs a real clip.
            foreach (string name in new[] { _idleClip, _walkClip, _runClip }.Where(n => n.Length > 0).Distinct())
                anim.GetAnimation(name).LoopMode = Godot.Animation.LoopModeEnum.Linear;
        }

        Color color = state.Post ? new Color("ff6b5a") : new Color("7ed957");
        var label = new Label3D
        {
            Text = TKeys.Tr(NpcDatabase.For(NpcKind.Pioneer)?.NameKey is { Length: > 0 } nk ? nk : "NPC_PIONEER"),
            Position = new Vector3(0f, Height + 0.40f, 0f),
            PixelSize = 0.0035f,
            FontSize = 48,
            OutlineSize = 10,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            Modulate = color.Lightened(0.3f),
        };
        AddChild(label);

        _target = new Vector2(state.X, state.Z);
        _yawTarget = state.Yaw;
        // Rotation and position are set directly so the first frame does not swing or slide in
        // from the origin.
        Rotation = new Vector3(0f, state.Yaw, 0f);
        Place(_target, snap: true, rate: 1.0f);
        Apply(state);
    }

    /// <summary>Apply an authoritative state — goal plus, on a mode change,
    /// the matching visual.</summary>
    public void Apply(PioneerState state)
    {
        _target = new Vector2(state.X, state.Z);
        _yawTarget = state.Yaw;
        // Plain position updates return here, so a repeated mode never restarts its clip or
        // effect.
        if (state.Mode == _mode) return;
        int prev = _mode;
        _mode = state.Mode;

        switch ((PioneerMode)state.Mode)
        {
            case PioneerMode.Walk: PlayClip(_walkClip); break;
            case PioneerMode.Run: PlayClip(_runClip); break;
            case PioneerMode.Attack:
                PlayClip(_idleClip);
                _lunge = 1f;                 // forward thrust
                break;
            case PioneerMode.Horn:
                PlayClip(_idleClip);
                StartHornFx();
                break;
            default: PlayClip(_idleClip); break;
        }

        if (prev == (int)PioneerMode.Attack && _mode == (int)PioneerMode.Attack)
            _lunge = 1f;
    }

    /// <summary>Starts a strike lunge without waiting for a state change.</summary>
    public void ShowStrike() { _lunge = 1f; }

    private void PlayClip(string name)
    {
        // Skips a clip that is already playing, so going from Attack to Horn keeps the idle clip
        // running instead of blending it into itself.
        if (_animation is null || name.Length == 0 || name == _playing) return;
        _playing = name;
        _animation.Play(name, 0.2);
    }

    private void StartHornFx()
    {
        _lean = 1f;
        _ringTime = 0f;
        // A second horn before the first ring ends replaces the old ring and restarts the effect.
        _ring?.QueueFree();
        _ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.9f, OuterRadius = 1.0f, Rings = 40, RingSegments = 6 },
            Scale = new Vector3(1f, 0.04f, 1f),
            Position = new Vector3(0f, 0.15f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _ring.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(1f, 0.9f, 0.4f, 0.8f),
        };
        AddChild(_ring);
    }

    /// <summary>Drift <paramref name="rate"/> toward an xz goal; snap teleports.
    /// Jumps farther than 6 m also snap instead of easing across.</summary>
    private void Place(Vector2 xz, bool snap, float rate)
    {
        var cur = new Vector2(Position.X, Position.Z);
        // A goal 8 m away jumps there at once, while a goal 2 m away moves by rate times the gap.
        var goal = snap || cur.DistanceTo(xz) > 6.0f ? xz : cur.Lerp(xz, rate);
        Position = new Vector3(goal.X, TerrainBuilder.HeightAt(_terrain, new Vector3(goal.X, 0f, goal.Y)), goal.Y);
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // With SmoothRate 14 at 60 fps the rate is about 0.21, so about 21% of the remaining gap
        // closes each frame at any frame rate.
        Place(_target, snap: false, rate: 1f - Mathf.Exp(-SmoothRate * dt));
        Rotation = new Vector3(0f, Mathf.LerpAngle(Rotation.Y, _yawTarget, 1f - Mathf.Exp(-TurnRate * dt)), 0f);

        // A lunge runs from 1 to 0 in one third of a second. sin(lunge·π) peaks halfway through,
        // giving -0.35 rad pitch and a 0.5 m shift along -Z.
        _lunge = Mathf.Max(0f, _lunge - dt * 3f);
        _lean = Mathf.Max(0f, _lean - dt * 0.7f);
        float thrust = -0.35f * Mathf.Sin(_lunge * Mathf.Pi);                 // forward lunge
        // _lean fades over about 1.43 s. The Min holds the full 0.45 rad tilt while _lean is at
        // least 0.625, about the first 0.54 s, and then it eases back to zero.
        float lean = 0.45f * Mathf.Sin(Mathf.Min(1f, _lean * 1.6f) * Mathf.Pi * 0.5f) * (_lean > 0f ? 1f : 0f); // horn lean-back
        _pivot.Rotation = new Vector3(thrust + lean, 0f, 0f);
        _pivot.Position = new Vector3(0f, 0f, -0.5f * Mathf.Sin(_lunge * Mathf.Pi)); // shifted forward

        if (_ring is not null)
        {
            _ringTime += dt;
            // Radius scale grows from 1 to 17 over the ring's one-second life while alpha falls
            // from 0.8 to 0.
            float grow = 1f + _ringTime * 16f;
            _ring.Scale = new Vector3(grow, 0.04f, grow);
            if (_ring.MaterialOverride is StandardMaterial3D m)
                m.AlbedoColor = new Color(1f, 0.9f, 0.4f, Mathf.Max(0f, 0.8f - _ringTime * 0.8f));
            if (_ringTime >= 1f) { _ring.QueueFree(); _ring = null; _ringTime = -1f; }
        }
    }
}
