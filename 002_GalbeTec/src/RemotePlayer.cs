/*
 * Mirrors another player reported by the server as a scene node. Create builds the collision body,
 * model and name label, then Apply takes each server state: it stores the target position and yaw,
 * updates the title and name colour, changes equipment or transformation, and sets the death pose.
 * _Process moves the node toward the stored target every frame, follows the terrain height, and
 * drives the walk animation and the mount. Model, weapons and mount are rebuilt only when the
 * reported ids differ from the cached ones. Create must run before Apply, because Apply writes to
 * the label and model that Create builds.
 */
using Godot;
using GalbeTec;

/// <summary>
/// Ein anderer Held derselben Welt, so wie der Server ihn meldet: Name, Stufe und
/// Gilde über dem Kopf, Waffe, Wams, Reitvieh und Verwandlung am Körper.
/// </summary>
public partial class RemotePlayer : Node3D
{
    private Terrain3D _terrain = null!;
    private CharacterAnimator _animator = null!;
    private Node3D _model = null!;
    private Vector3 _modelRotation;
    private Vector3 _target;
    private float _targetYaw;
    private bool _dead;
    /// <summary>Im Duell: der Name leuchtet orange.</summary>
    private bool _duel;
    /// <summary>Kriegslage: 1 mein Team, 2 gegnerisch.</summary>
    private int _war;
    private Label3D _label = null!;
    private string _title = "";
    private string _modelPath = "";
    private HeroLook.Weapons? _weapons;
    /// <summary>
    /// Last applied ids. They become null after a transformation ends, and since ApplyLook always
    /// compares non-null strings, every comparison then fails and all parts are reapplied.
    /// </summary>
    private string? _weaponId = "", _armorId = "", _mountId = "";
    /// <summary>
    /// Empty means not transformed; otherwise this holds the monster id in use.
    /// </summary>
    private string _transformId = "";
    /// <summary>Reitvieh, auf dem er sitzt.</summary>
    private HeroMount? _mount;
    /// <summary>Um wie viel das Modell für den Sitz angehoben wurde.</summary>
    private float _seatLift;
    /// <summary>
    /// True while _seatLift is added to the model position, so the lift is never applied twice or
    /// removed twice.
    /// </summary>
    private bool _seated;
    private const float HeroHeight = 1.2f;
    private const float TurnSpeed = 10f;

    /// <summary>
    /// Collision layer bit 4 (value 16); the body's mask is 0, so it detects nothing itself.
    /// </summary>
    public const uint Layer = 1u << 4;

    public int PlayerId { get; private set; }
    public string PlayerName { get; private set; } = "";
    public int PlayerLevel { get; private set; }
    public ClassId PlayerClass { get; private set; }
    public string PlayerGuild { get; private set; } = "";
    public bool IsTest { get; set; }

    public static RemotePlayer Create(Node parent, Terrain3D terrain,
        PlayerState state)
    {
        var p = new RemotePlayer
        {
            _terrain = terrain,
            PlayerId = state.Id,
            Name = $"Spieler{state.Id}",
        };
        parent.AddChild(p);

        var body = new StaticBody3D { CollisionLayer = Layer, CollisionMask = 0 };
        // A capsule of height 1.2 centred 0.6 up spans from the node origin to head height.
        body.AddChild(new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = 0.55f, Height = HeroHeight },
            Position = new Vector3(0, 0.6f, 0),
        });
        p.AddChild(body);

        // The target is kept on the XZ plane because _Process measures distance there; height
        // always comes from the terrain.
        var pos = new Vector3(state.X, 0, state.Z);
        p.Position = new Vector3(state.X, TerrainBuilder.HeightAt(terrain, pos), state.Z);
        p._target = pos;
        p.BuildModel(state.Class,
            HeroLook.ModelPath(state.Class, ItemDatabase.Get(state.Armor ?? "")));

        // Sits 0.35 above the 1.2 head height, at 1.55. With depth testing off it shows through
        // geometry.
        p._label = new Label3D
        {
            PixelSize = 0.0035f, FontSize = 48, OutlineSize = 10,
            Position = new Vector3(0, HeroHeight + 0.35f, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            Modulate = new Color("cfe8ff"),
        };
        p.AddChild(p._label);

        p.Apply(state);
        return p;
    }

    public void Apply(PlayerState state)
    {
        _target = new Vector3(state.X, 0, state.Z);
        _targetYaw = state.Yaw;
        PlayerName = state.Name;
        PlayerLevel = state.Level;
        PlayerClass = state.Class;
        PlayerGuild = state.Guild ?? "";
        string shared = RankClient.PlaqueLines(PrestigeClient.PlaqueLine(state.Prestige),
            RankClient.NameOf(state.Rank));
        var title = shared
                        + $"{state.Name}  {TKeys.Tr("HUD_LEVEL")} {state.Level}"
                        + (PlayerGuild.Length > 0 ? "\n" + PlayerGuild : string.Empty);
        // The label text is written only when the title changes, not on every server update.
        if (title != _title)
        {
            _title = title;
            _label.Text = title;
        }

        SetDuel(state.Duel);
        SetWar(state.War);
        ApplyLook(state);

        bool nowDead = state.Dead;
        if (nowDead != _dead)
        {
            _dead = nowDead;
            // Dying tilts the model a quarter turn about X from the rest rotation stored when the
            // model was built. Reviving tweens it back to that rotation.
            var target = _dead ? _modelRotation + new Vector3(Mathf.Pi / 2, 0, 0) : _modelRotation;
            _model.CreateTween().TweenProperty(_model, "rotation", target, 0.4f);
        }
    }

    public void SetDuel(bool duel)
    {
        if (duel == _duel) return;
        _duel = duel;
        ApplyNameColor();
    }

    public void SetWar(int war)
    {
        if (war == _war) return;
        _war = war;
        ApplyNameColor();
    }

    /// <summary>
    /// A duel takes priority over war; war 2 shows foe colour, 1 own colour, and any other value
    /// the default.
    /// </summary>
    private void ApplyNameColor() =>
        _label.Modulate = _duel
            ? DuelHint.Orange
            : _war == 2 ? WarHud.Foe : _war == 1 ? WarHud.Own : new Color("cfe8ff");

    /// <summary>Zahl über dem Kopf, wenn er auf jemanden einschlägt.</summary>
    public void ShowHit(int damage, bool crit) =>
        CombatFx.FloatingText(this,
            crit ? $"{damage}!" : damage.ToString(),
            crit ? new Color("ff8a2a") : new Color("ffd24a"),
            1.7f, crit ? 0.009f : 0.006f);

    private void BuildModel(ClassId heroClass, string path)
    {
        var inst = CharacterModel.Create(this, path, HeroHeight, true,
            GameData.HeroTint(heroClass), false);
        _modelPath = path;
        _model = inst.Root;
        FigureStyle.Apply(_model, GroundContact.FigureGrade, false, 1f);
        _animator = inst.Animator;
        _modelRotation = _model.Rotation;
        _animator.SetMoving(false, false);
    }

    /// <summary>Welche Waffe, welches Wams und welches Reitvieh der Held trägt; ein
    /// neues Wams baut das Modell neu. Verwandelt trägt er nichts davon.</summary>
    private void ApplyLook(PlayerState state)
    {
        var tf = state.Transform ?? "";
        // The transformation is handled first. While transformed, the method returns early, and
        // the cached ids stay as they are.
        if (tf != _transformId) ApplyTransform(tf);
        if (_transformId.Length > 0) return;
        var weapon = state.Weapon ?? "";
        var mount = state.Mount ?? "";
        var armor = state.Armor ?? "";
        if (weapon == _weaponId && armor == _armorId && mount == _mountId) return;
        // Das Wams bestimmt das Modell; ein neues Wams baut es neu.
        var path = HeroLook.ModelPath(state.Class, ItemDatabase.Get(armor));
        if (path != _modelPath)
        {
            // Weapons hang on the old model, so they are detached before it is freed. The old
            // rotation is carried over, including any death tilt.
            HeroLook.Detach(_weapons);
            _weapons = null;
            var old = _model;
            var rot = old.Rotation;
            RemoveChild(old);
            old.QueueFree();
            BuildModel(state.Class, path);
            _model.Rotation = rot;
            // Das neue Modell ist noch nicht angehoben; ApplyMount hebt es in den Sitz.
            _seated = false;
        }
        // After a rebuild _modelPath already equals path, but _weapons is null, so weapons are
        // attached to the new model here too.
        if (path != _modelPath || weapon != _weaponId || _weapons is null)
        {
            HeroLook.Detach(_weapons);
            _weapons = HeroLook.AttachWeapons(_model, _animator,
                weapon.Length > 0 ? ItemDatabase.Get(weapon) : null);
        }
        // Must run before _mountId is updated, because ApplyMount compares the new id against the
        // old one.
        ApplyMount(mount);
        _weaponId = weapon;
        _armorId = armor;
        _mountId = mount;
    }

    /// <summary>Verwandlung in ein Monster; ohne gültiges Monster kehrt er zum
    /// Klassenmodell zurück.</summary>
    private void ApplyTransform(string monsterId)
    {
        HeroLook.Detach(_weapons);
        _weapons = null;
        // Runs while _mountId still holds the old id, so an existing mount is freed and the model
        // is lowered.
        ApplyMount("");
        var old = _model;
        var rot = old.Rotation;
        RemoveChild(old);
        old.QueueFree();
        _seated = false;
        // An unknown monster id counts as no transformation and leads back to the class model.
        _transformId = MonsterData.Get(monsterId) != null ? monsterId : "";
        if (_transformId.Length > 0)
        {
            var monster = MonsterData.Get(_transformId)!;
            var inst = CharacterModel.Create(this, monster.ModelPath, monster.Height, false, null, false);
            _model = inst.Root;
            _animator = inst.Animator;
            var tint = monster.Tint is { } rgb ? GameBootstrap.ToGodot(rgb) : Colors.White;
            FigureStyle.Apply(_model, tint * GroundContact.MonsterGrade, false, monster.Detail);
            // The rest rotation is read from the fresh model before the old rotation is copied, so
            // the death tilt stays relative to rest.
            _modelRotation = _model.Rotation;
            _model.Rotation = rot;
            _animator.SetMoving(false, false);
            _modelPath = "monster:" + _transformId;
            return;
        }
        // Clearing these makes the rest of ApplyLook in the same Apply call rebuild armor, weapon
        // and mount against the new class model.
        _modelPath = "";
        _weaponId = null;
        _armorId = null;
        _mountId = null;
        BuildModel(PlayerClass, HeroLook.ModelPath(PlayerClass, null));
        _model.Rotation = rot;
    }

    /// <summary>Das Vieh, auf dem der Held sitzt: hebt das Modell in den Sitz und lässt
    /// sich vom Tier tragen. Ohne Mount sinkt das Modell zurück und das Vieh
    /// verschwindet.</summary>
    private void ApplyMount(string mountId)
    {
        // On a change of id the old animal is freed; the validity check covers a mount already
        // freed elsewhere.
        if (mountId != _mountId && _mount is not null && GodotObject.IsInstanceValid(_mount))
        {
            _mount.QueueFree();
            _mount = null;
        }
        // Lowers the model by exactly the stored lift when the rider leaves or the animal is gone.
        if (_seated && (mountId.Length == 0 || _mount is null))
        {
            _model.Position -= Vector3.Up * _seatLift;
            _seated = false;
        }
        if (mountId.Length == 0)
        {
            _animator.Mounted = false;
            return;
        }
        if (_mount is null || !GodotObject.IsInstanceValid(_mount))
        {
            // The mount is a sibling under the same parent and carries this node.
            _mount = HeroMount.Create(GetParent(), HeroLook.MountModel(mountId));
            _mount.Carry(this);
        }
        if (!_seated)
        {
            // The lift is measured once per seating and stored so it can later be removed exactly.
            _seatLift = _mount.RiderLift(HeroHeight, _model);
            _model.Position += Vector3.Up * _seatLift;
            _seated = true;
        }
        _animator.MountKey = _mount.Key;
        _animator.Mounted = true;
    }

    /// <summary>Nimmt die Einladung nach kurzer Zeit an und tritt als Testmitglied der
    /// Gruppe bei.</summary>
    public void AcceptPartyLater()
    {
        // The values are read when the 1.5 s timer fires, so updates made in between are used.
        GetTree().CreateTimer(1.5).Timeout += () =>
            LocalPartyService.AddTestMember(PlayerName, PlayerLevel, PlayerClass, true);
    }

    public override void _Process(double delta)
    {
        var d = (float)delta;
        var pos = new Vector3(Position.X, 0, Position.Z);
        float dist = pos.DistanceTo(_target);

        // Ein großer Sprung (Teleport), sonst gleitet er quer über die Karte
        Vector3 next = dist > 15f ? _target : pos.Lerp(_target, 1f - Mathf.Exp(-10f * d));
        Position = new Vector3(next.X, TerrainBuilder.HeightAt(_terrain, next), next.Z);
        // LerpAngle turns the short way round with the same smoothing, at rate TurnSpeed.
        Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y, _targetYaw, 1f - Mathf.Exp(-TurnSpeed * d)), 0);

        var move = !_dead && dist > 0.15f;
        // Walks beyond 0.15 units while alive. Runs when the gap exceeds 6·d·1.2 + 0.5, which is
        // about 0.62 units at 60 fps.
        _animator.SetMoving(move, dist > 6f * d * HeroHeight + 0.5f);

        // The mount may already have been freed, so it is checked before being driven.
        if (_mount is not null && GodotObject.IsInstanceValid(_mount))
            _mount.SetMoving(move);
    }
}
