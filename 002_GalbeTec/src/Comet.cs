/*
 * Spawns a comet target under a parent node, places it on the terrain height, builds its model, a
 * glow overlay, a click collision body and an overhead name and HP label, and can animate it
 * rising out of the ground. Each frame, _Process fades the hit flash and punch values, advances
 * the rise progress and positions the model using sink, jolt and wobble offsets. ShowHit sets
 * flash and punch to full. ShowDeath removes the click layer, emits sparks and tweens the model
 * down to a tiny scale before the node frees itself. Create must run first, because _Process does
 * nothing until _model exists.
 */
using Godot;
using GalbeTec;

/// <summary>
/// Ein Komet als Ziel in der Welt: Modell mit Glow-Overlay, Klickkoerper, Namensschild und
/// HP-Leiste. ShowHit/ShowDeath zeigen Treffer und Tod an.
/// </summary>
public partial class Comet : Node3D
{
    /// <summary>
    /// Collision layer bit value 256 is used by the click body, and ShowDeath clears it so queries
    /// on this layer no longer find a dying comet.
    /// </summary>
    public const uint Layer = 1 << 8;
    const float ModelRange = 160f;
    const float NameRange = 30f;
    const float Hover = 0f;   // Kopf setzt auf dem Boden auf
    const float Sink = 0.12f; // Modell sinkt 12 cm in den Boden ein

    Node3D _model;
    StaticBody3D _body;
    Node3D _overhead;
    Label3D _bar;
    StandardMaterial3D _glow;
    Color _glowColor;
    int _hp;
    float _flash;
    float _punch;
    double _time;
    float _yaw;
    float _rise = 1f;
    float _riseSeconds;

    public override void _Process(double delta)
    {
        _time += delta;
        if (_model == null) return;
        float d = (float)delta;
        // At full value the flash fades to zero in about 1/6 s and the punch in 1/5 s.
        _flash = Mathf.Max(0f, _flash - d * 6f);
        _punch = Mathf.Max(0f, _punch - d * 5f);
        if (!Dying)
        {
            // Aufsteigen: das Modell kommt mit leichtem Ruckeln aus dem Boden.
            float jolt = 0f;
            if (_rise < 1f && _riseSeconds > 0f)
            {
                // Rise progress grows linearly; with RiseSeconds 2 and a delta of 0.1 it gains
                // 0.05 per frame.
                _rise = Mathf.Min(1f, _rise + d / _riseSeconds);
                // The jolt amplitude of 0.04 is scaled by the remaining rise, so the shake fades
                // out as the model surfaces.
                jolt = Mathf.Sin((float)_time * 55f) * 0.04f * (1f - _rise);
            }
            // Cubic ease-out: at _rise 0.5, eased is 0.875, so drop is (Height + Sink) * 0.125.
            float eased = 1f - Mathf.Pow(1f - _rise, 3f);            // schnell am Anfang, weich am Ende
            float drop = (Info.Height + Sink) * (1f - eased);

            _model.Rotation = new Vector3(0f, _yaw, 0f);
            _model.Position = new Vector3(jolt, -Sink - drop, 0f);
            float glow = 0.1f + 0.05f * Mathf.Sin((float)_time * 2.4f);
            // Alpha pulses between 0.05 and 0.15, a flash adds up to 0.65, and the sum is capped
            // at 0.9. The colour moves up to 70% toward white.
            _glow.AlbedoColor = new Color(_glowColor.Lerp(Colors.White, _flash * 0.7f), Mathf.Clamp(glow + _flash * 0.65f, 0f, 0.9f));
            float wobble = _punch > 0f ? Mathf.Sin((float)_time * 90f) * 0.05f * _punch : 0f;
            _model.Position += new Vector3(wobble, 0f, 0f);
            // Namensschild erst, wenn das Modell weitgehend aufgetaucht ist.
            _overhead.Visible = _rise > 0.6f;
        }
    }

    public static Comet Create(Node parent, Terrain3D terrain, CometInfo info, int id, float x, float z,
        int hp, float? age = null)
    {
        // The initializer sets the private _hp before Build reads it through SetHp.
        var comet = new Comet { Name = $"Comet{id}", CometId = id, Info = info, _hp = hp };
        // Starting time is offset by id, so pulse and jolt phases differ between comets.
        comet._time = id * 1.3;
        // Each id turns the yaw by about 2.4 rad, which spreads the headings of successive ids.
        // The result is offset by a half turn.
        comet._yaw = Mathf.Pi + Mathf.PosMod(id * 2.39996f, Mathf.Tau);
        parent.AddChild(comet);
        // The comet is added to the tree first, then its base is set to the terrain height at (x,
        // z).
        comet.Position = new Vector3(x, TerrainBuilder.HeightAt(terrain, new Vector3(x, 0f, z)), z);
        comet.Build();
        comet.StartRise(age);
        return comet;
    }

    /// <summary>Spawn-Welle → Aufsteigen aus dem Boden; ohne Alter oder spaet Angekommene stehen gleich.</summary>
    void StartRise(float? age)
    {
        float seconds = Mathf.Max(0f, CometData.Settings.RiseSeconds);
        // With no age, an age past the rise time, or a rise time of 0.05 s or less, the comet
        // stands at once. For example, with seconds 3 and age 1, _rise starts at 1/3 and 2 s
        // remain.
        if (!age.HasValue || age.Value >= seconds || seconds <= 0.05f) { _rise = 1f; return; }
        _riseSeconds = seconds;
        _rise = Mathf.Clamp(age.Value / seconds, 0f, 1f);
        // This uses the same radius formula as the click cylinder in Build.
        CometRise.Play(this, Mathf.Max(0.9f, Info.Height * 0.35f), seconds - age.Value);
        Sfx.Play("hit", 0.35f, 0.3f);
    }

    public bool Rising => _rise < 1f;

    void Build()
    {
        _glowColor = GameBootstrap.ToGodot(Info.Glow);
        _model = CharacterModel.Create(this, Info.Model, Info.Height).Root;
        if (Info.Tint is { } tint) CharacterModel.Tint(_model, GameBootstrap.ToGodot(tint));
        // Glow-Overlay auf jedem Mesh.
        _glow = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            AlbedoColor = new Color(_glowColor, 0.1f), NoDepthTest = false
        };
        // The search is recursive, and every mesh shares the single _glow material, so setting
        // AlbedoColor once in _Process recolours all of them.
        foreach (MeshInstance3D mesh in _model.FindChildren("*", "MeshInstance3D", true))
        {
            mesh.MaterialOverlay = _glow;
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
        // The model is visible up to 160 units away, while the name tag and bar use the shorter 30
        // unit range.
        VisibilityRanges.Apply(_model, ModelRange);

        // The radius is at least 0.9; a Height of 4 gives 1.4.
        float radius = Mathf.Max(0.9f, Info.Height * 0.35f);
        // With a mask of 0 the body detects nothing itself; it is only found by queries on Layer.
        _body = new StaticBody3D { Name = "Click", CollisionLayer = Layer, CollisionMask = 0 };
        _body.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = radius, Height = Info.Height },
            Position = new Vector3(0, Info.Height / 2f + Hover, 0)
        });
        AddChild(_body);

        _overhead = new Node3D { Name = "Overhead", Position = new Vector3(0, Info.Height + Hover + 0.5f, 0) };
        AddChild(_overhead);
        _overhead.AddChild(NameTag.ForMonster(TKeys.Tr(Info.NameKey), $"{TKeys.Tr("HUD_LEVEL")} {Info.Level}", true));
        _bar = new Label3D { Position = new Vector3(0, -0.28f, 0), Modulate = new Color("ff6a4a") };
        NameTag.Style(_bar);
        _overhead.AddChild(_bar);
        VisibilityRanges.Apply(_overhead, NameRange);
        // SetHp writes to _bar, so it must run after the label is created.
        SetHp(_hp);
    }

    const int BarCells = 10;

    public void SetHp(int hp)
    {
        _hp = Mathf.Clamp(hp, 0, Info.MaxHp);
        // Cells are rounded up, with at least one shown while hp is above zero. With MaxHp 100, hp
        // 1 fills 1 cell, hp 95 fills 10, and hp 0 fills none.
        int filled = Mathf.Clamp(Mathf.CeilToInt(BarCells * ((float)_hp / Info.MaxHp)), _hp > 0 ? 1 : 0, BarCells);
        _bar.Text = new string('█', filled) + new string('░', BarCells - filled);
    }

    public void ShowHit(int damage, bool crit)
    {
        // Hits that arrive during the death animation are ignored.
        if (Dying) return;
        _flash = 1f;
        _punch = 1f;
        // Critical hits get a trailing "!", an orange colour and a larger text scale.
        CombatFx.FloatingText(this, crit ? $"{damage}!" : damage.ToString(),
            crit ? new Color("ff8a2a") : new Color("ffd24a"), Info.Height + Hover + 0.9f, crit ? 0.009f : 0.006f);
    }

    public int CometId { get; private set; }
    public CometInfo Info { get; private set; }
    /// <summary>
    /// The hit radius comes from Info and is separate from the click cylinder radius.
    /// </summary>
    public float HitRadius => Info.HitRadius;
    public bool Dying { get; private set; }

    /// <summary>Tod: Funkenregen, das Modell schrumpft weg, danach wird der Knoten entfernt.</summary>
    public void ShowDeath()
    {
        if (Dying) return;
        // Setting Dying also stops _Process from repositioning the model, so the tween scales it
        // in place.
        Dying = true;
        _body.CollisionLayer = 0;
        _overhead.Visible = false;
        _glow.AlbedoColor = new Color(_glowColor.Lightened(0.4f), 0.55f);

        var funkel = new CpuParticles3D
        {
            Emitting = true, OneShot = true, Amount = 48, Lifetime = 1.0,
            Explosiveness = 1f, Direction = Vector3.Up, Spread = 180f,
            InitialVelocityMin = 2f, InitialVelocityMax = 6f, Gravity = new Vector3(0, -6f, 0),
            Position = new Vector3(0, Info.Height / 2f + Hover, 0),
            Mesh = new BoxMesh { Size = new Vector3(Sink, Sink, Sink) }
        };
        var m = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = _glowColor.Lightened(0.35f) };
        funkel.MaterialOverride = m; funkel.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(funkel);

        Tween tw = CreateTween();
        // The tween steps run in sequence: a swell to 1.18 over 0.18 s, a shrink to 0.02 over 0.45
        // s, then a 0.5 s pause. That totals about 1.13 s, longer than the 1 s spark lifetime.
        tw.TweenProperty(_model, "scale", _model.Scale * 1.18f, 0.18);
        tw.TweenProperty(_model, "scale", Vector3.One * 0.02f, 0.45).SetEase(Tween.EaseType.In);
        tw.TweenInterval(0.5);
        // QueueFree also removes the spark emitter, because it is a child of this node.
        tw.TweenCallback(Callable.From(QueueFree));
    }
}
