/*
 * Lays out five pedestal slots and keeps them in step with a list of class items. _Ready builds
 * every slot from the Positions table through BuildPosition, which adds the slot's pedestal,
 * figure, sign and pressable area as children. The centre figure shows the texture of an own-world
 * SubViewport, and the other figures show flat images. Refresh maps a selected index onto the
 * slots and hands the centre item to ShowHero, which rebuilds the 3D model only when the class
 * changes. Refresh and ShowHero use nodes that only _Ready and BuildPosition create, so they must
 * not run before the control is ready.
 */
using System;
using System.Linq;
using Godot;

// Five pedestals in a row. The centre one shows the selected class as a live 3D model over an
// orange glow, and the others show flat pictures. A sign marks an empty pedestal. The arrows, the
// pedestals and a double-click on the centre raise events; the caller decides what they mean.
public partial class ClassCarousel : Control
{
    /// <summary>
    /// Shrinks the centre model relative to the size the side figures get.
    /// </summary>
    private const float HeroScale = 0.95f;
    /// <summary>
    /// Width-to-height ratio of both the centre figure rect and its render texture.
    /// </summary>
    private const float HeroAspect = 0.75f;
    /// <summary>
    /// Share of the view height the model fills; the remaining 8% is split evenly above and below
    /// it.
    /// </summary>
    private const float ModelFill = 0.92f;
    /// <summary>
    /// Model height in 3D units, used both to build the model and to place the camera.
    /// </summary>
    private const float HeroModelHeight = 1.8f;

    private readonly TemplateScale _t;
    /// <summary>
    /// Indexed by slot, 0 to 4; slot 2 holds the rect that displays the viewport texture.
    /// </summary>
    private readonly TextureRect[] _figures = new TextureRect[Positions.Length];
    private readonly Label[] _signs = new Label[Positions.Length];
    private TextureRect _glow;
    private Button _arrowLeft;
    private Button _arrowRight;
    private SubViewport _heroView;
    private Node3D _heroHolder;
    /// <summary>
    /// Together with _heroHolder, lets ShowHero skip rebuilding when the same class is shown again.
    /// </summary>
    private ClassId? _heroClass;
    /// <summary>
    /// Kept so a new fade can stop the previous one before it starts.
    /// </summary>
    private Tween _heroFade;

    /// <summary>
    /// Arrows and keys send -1 or +1; a pedestal click sends that pedestal's offset from the
    /// centre, from -2 to 2, so the centre sends 0.
    /// </summary>
    public event Action<int> MoveRequested;
    public event Action CenterActivated;

    public ClassCarousel(TemplateScale t)
    {
        _t = t;
    }

    public static Texture2D Tex(string name, string extension = "png") =>
        GD.Load<Texture2D>($"res://assets/ui/login/{name}.{extension}");

    public static TextureRect MakeTexture(Texture2D texture, Rect2 rect) =>
        new()
        {
            Texture = texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale, Position = rect.Position, Size = rect.Size,
            MouseFilter = MouseFilterEnum.Ignore,
        };

    // A transparent pressable area.
    public static Button MakeHit(Rect2 rect)
    {
        Button button = new() { Flat = true, Position = rect.Position, Size = rect.Size, FocusMode = FocusModeEnum.None };
        StyleBoxEmpty empty = new();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
        {
            button.AddThemeStyleboxOverride(state, empty);
        }
        return button;
    }

    public static Texture2D ClassImage(ClassId id, string kind) =>
        GD.Load<Texture2D>($"res://assets/ui/chars/{id.ToString().ToLowerInvariant()}_{kind}.png");

    public static Texture2D Portrait(ClassId id) =>
        new AtlasTexture { Atlas = ClassImage(id, "head"), Region = new Rect2(10, 96, 176, 160) };

    public override void _Ready()
    {
        // Ignoring the mouse lets clicks on empty space pass through this full-screen control,
        // while the child buttons still take them.
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        // Children are drawn in creation order, so pedestals further back/higher are built first.
        foreach (int position in Enumerable.Range(0, Positions.Length)
            .OrderBy(i => Positions[i].Y).ThenBy(i => Math.Abs(i - 2)))
        {
            // With the table below, Y then distance from the centre give the order 1, 3, 0, 4, 2,
            // so the centre pedestal and its figure are drawn over the others. The arrows are
            // added afterwards and sit above everything.
            BuildPosition(position);
        }

        _arrowLeft = MakeArrow(_t.R(790, 850, 86, 78), false);
        _arrowRight = MakeArrow(_t.R(1334, 850, 86, 78), true);
        _arrowLeft.Pressed += () => MoveRequested?.Invoke(-1);
        // Refresh disables these at either end of the list.
        _arrowRight.Pressed += () => MoveRequested?.Invoke(1);
    }

    // Slots 0..4 left→right: the pedestal picture, the character, the sign, the ±2 hit area.
    private void BuildPosition(int position)
    {
        (float x, float y, float width, string picture) = Positions[position];

        Texture2D pedestal = Tex(picture);
        // Keeps the picture's aspect ratio; a 380-wide pedestal from a 2:1 image would be 190
        // high. Y in the table is the pedestal's vertical centre.
        float pedestalHeight = width * pedestal.GetHeight() / pedestal.GetWidth();
        float top = y - pedestalHeight / 2;
        AddChild(MakeTexture(pedestal, _t.R(x - width / 2, top, width, pedestalHeight)));

        if (position == 2)
        {
            float glowSize = width * 1.25f;
            const int glowPng = 128; // an orange radial glow fading out towards the edge
            GradientTexture2D ring = new()
            {
                Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f),
                FillTo = new Vector2(1, 0.5f), Width = glowPng, Height = glowPng,
            };
            ring.Gradient = new Gradient
            {
                Colors = [new Color(1, 0.75f, 0.45f, 0.5f), new Color(1, 0.5f, 0.2f, 0)], Offsets = [0, 1],
            };
            // The glow is 1.25 times the pedestal width and 0.55 of that high, and is centred near
            // the feet line. Additive blending makes it only brighten what lies under it.
            _glow = MakeTexture(ring, _t.R(x - glowSize / 2, top + pedestalHeight * 0.26f - glowSize * 0.28f, glowSize, glowSize * 0.55f));
            _glow.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            AddChild(_glow);
        }

        float size = width * 1.3f;
        // Figures stand 28% of the way down the pedestal picture.
        float feetY = top + pedestalHeight * 0.28f;
        TextureRect figure;
        if (position == 2)
        {
            float modelSize = size * HeroScale;
            float viewSize = modelSize / ModelFill;
            // For the centre slot (width 380), size is 494, so modelSize is 469.3 and viewSize is
            // about 510.1. The margin below is 0.04 × 510.1 ≈ 20.4, which puts the model's feet on
            // feetY.
            float viewY = feetY + viewSize * (1 - ModelFill) / 2; // drop the view by its empty margin below the feet
            figure = MakeTexture(null, _t.R(x - viewSize * HeroAspect / 2, viewY - viewSize, viewSize * HeroAspect, viewSize));
            size = modelSize; // the hit area fits the model
            BuildHeroViewport(figure);
        }
        else
        {
            // Side figures get a rect 0.4 × size wide centred on x, and the image is fitted inside
            // it without distortion.
            figure = MakeTexture(null, _t.R(x - size * 0.2f, feetY - size, size * 0.4f, size));
            figure.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        }
        _figures[position] = figure;
        AddChild(figure);

        // Hidden until Refresh finds an empty pedestal that matches signItem.
        Label sign = new()
        {
            Text = TKeys.Tr("CHAR_SIGN"), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, ClipText = true,
            Position = _t.P(x - 130, feetY - 90), Size = _t.Z(260, 60), MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        sign.AddThemeFontSizeOverride("font_size", position == 2 ? 20 : 15);
        sign.AddThemeColorOverride("font_color", new Color("ffd89a"));
        sign.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        sign.AddThemeConstantOverride("outline_size", 3);
        _signs[position] = sign;
        AddChild(sign);

        // Covers the figure from its top down to 70% of the way into the pedestal.
        Button hit = MakeHit(_t.R(x - width / 2, feetY - size, width, size + pedestalHeight * 0.7f));
        AddChild(hit);
        int offset = position - 2;
        hit.Pressed += () => MoveRequested?.Invoke(offset);
        hit.GuiInput += (InputEvent @event) =>
        {
            // Only the centre pedestal turns a left double-click into CenterActivated.
            if (@event is InputEventMouseButton { DoubleClick: true, ButtonIndex: MouseButton.Left } && offset == 0)
            {
                CenterActivated?.Invoke();
            }
        };
    }

    private Button MakeArrow(Rect2 rect, bool right)
    {
        ArrowButton button = new(right) { Position = rect.Position, Size = rect.Size };
        AddChild(button);
        return button;
    }

    private void BuildHeroViewport(TextureRect target)
    {
        // The render size follows the figure's height, kept between 256 and 1024 pixels.
        int textureHeight = Mathf.Clamp(Mathf.RoundToInt(target.Size.Y * 1.25f), 256, 1024);
        // Rendering stays off until ShowHero has a model. For example, a figure 400 high gives a
        // 500 × 375 texture.
        _heroView = new SubViewport
        {
            Size = new Vector2I(Mathf.RoundToInt(textureHeight * HeroAspect), textureHeight),
            TransparentBg = true, OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        };
        AddChild(_heroView);
        _heroView.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = new Color(0, 0, 0, 0),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.78f, 0.8f, 0.9f), AmbientLightEnergy = 0.75f,
            },
        });
        _heroView.AddChild(new DirectionalLight3D { LightEnergy = 1.25f, RotationDegrees = new Vector3(-30, -20, 0) });
        _heroView.AddChild(new DirectionalLight3D { LightEnergy = 0.5f, LightColor = new Color(0.55f, 0.7f, 1), RotationDegrees = new Vector3(-15, 150, 0) });
        Camera3D camera = new() { Fov = 24, Current = true };
        _heroView.AddChild(camera);
        // Distance at which the view height fills the 24° vertical fov (12° each side).
        const float ViewHeight = HeroModelHeight / ModelFill;
        // (1.8 / 0.92) / 2 ≈ 0.978, and divided by tan 12° ≈ 0.2126 this gives a distance of about
        // 4.6 units. The camera sits at half the model's height and looks level.
        float distance = ViewHeight / 2 / Mathf.Tan(Mathf.DegToRad(12));
        camera.Position = new Vector3(0, HeroModelHeight / 2, distance);
        camera.LookAt(new Vector3(0, HeroModelHeight / 2, 0));
        // Assigned once; what the texture shows follows the viewport's update mode.
        target.Texture = _heroView.GetTexture();
    }

    private void ShowHero(ClassId? classId)
    {
        TextureRect figure = _figures[2];
        // An empty centre frees the model and stops rendering, so a hidden viewport does no work.
        if (classId == null)
        {
            _heroClass = null;
            _heroHolder?.QueueFree();
            _heroHolder = null;
            _heroView.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
            figure.Visible = false;
            return;
        }
        figure.Visible = true;
        // The same class stays as it is, with no rebuild and no new fade.
        if (_heroClass == classId && _heroHolder != null)
        {
            return;
        }
        _heroClass = classId;
        _heroHolder?.QueueFree();
        _heroHolder = new Node3D();
        _heroView.AddChild(_heroHolder);
        ModelInstance instance = CharacterModel.Create(_heroHolder, GameData.HeroModelPath(classId.Value),
            HeroModelHeight, true, GameData.HeroTint(classId.Value));
        instance.Animator.SetMoving(false);
        // Turned half a turn so the model faces the camera on +Z.
        instance.Root.Rotation += new Vector3(0, Mathf.Pi, 0); // face the camera
        _heroView.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;

        _heroFade?.Kill();
        // Starts fully transparent, waits 0.08 s so the new model has rendered, then fades in over
        // 0.2 s.
        figure.Modulate = new Color(1, 1, 1, 0);
        _heroFade = CreateTween();
        _heroFade.TweenInterval(0.08f);
        _heroFade.TweenProperty(figure, "modulate:a", 1f, 0.2f);
    }

    // Fills each pedestal, left to right, from the item at its offset from index; the sign shows
    // on an empty pedestal that holds signItem.
    public void Refresh(int index, int itemCount, Func<int, ClassId?> classAt, int signItem = -1)
    {
        for (int i = 0; i < Positions.Length; i++)
        {
            // Slot 2 shows item index. With index 0, slots 0 and 1 ask for items -2 and -1 and
            // stay empty.
            int item = index + i - 2;
            // classAt is called only for items in range, and it may itself return null.
            ClassId? classId = item >= 0 && item < itemCount ? classAt(item) : null;
            // item >= 0 means the default signItem of -1 never shows a sign.
            _signs[i].Visible = classId == null && item >= 0 && item == signItem;
            if (i == 2)
            {
                ShowHero(classId);
                continue;
            }
            _figures[i].Visible = classId != null;
            if (classId != null)
            {
                _figures[i].Texture = ClassImage(classId.Value, "body");
                // Side figures are tinted a dim blue-grey to set them behind the centre.
                _figures[i].Modulate = new Color(0.58f, 0.6f, 0.7f);
            }
        }
        _glow.Visible = index >= 0 && index < itemCount && classAt(index) != null;
        _arrowLeft.Disabled = index <= 0;
        // With itemCount 0 and index 0, both arrows end up disabled.
        _arrowRight.Disabled = index >= itemCount - 1;
    }

    /// <summary>
    /// Returns true only when the event was turned into a move request.
    /// </summary>
    public bool HandleInput(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_right"))
        {
            MoveRequested?.Invoke(1);
            return true;
        }
        if (@event.IsActionPressed("ui_left"))
        {
            MoveRequested?.Invoke(-1);
            return true;
        }
        return false;
    }

    /// <summary>
    /// X and Y are the pedestal's centre and Width its drawn width, all passed through _t. Picture
    /// names the image under the login asset folder. Slot 2 is the centre.
    /// </summary>
    private static readonly (float X, float Y, float Width, string Picture)[] Positions =
    [
        (590, 860, 300, "pedestal_small_blue"),
        (860, 775, 330, "pedestal_big_blue"),
        (1105, 880, 380, "pedestal_orange"),
        (1350, 775, 270, "pedestal_red"),
        (1620, 860, 290, "pedestal_small_orange"),
    ];
}
