/*
 * A round button control that draws itself and raises Down, Up and Tapped from touch or left-mouse
 * input. The _down and _finger fields hold one press at a time. A press inside the circle starts
 * it. A release over the control ends it through _GuiInput, a release elsewhere through _Input,
 * and hiding the control also ends it. Setters store a value and queue a redraw, and _Draw paints
 * the disc, icon or menu lines, cooldown shade, ring, caption and count. Dropped dictionaries go
 * through DropFilter and then DropHandler.
 */
using Godot;

// Круглая кнопка интерфейса на экранном слое: фон-круг, значок, подпись, число и затенение перезарядки.
public partial class TouchRoundButton : Control
{
    static readonly Color Disc = new Color(0.06f, 0.055f, 0.05f, 0.62f);
    static readonly Color DiscPressed = new Color(0.32f, 0.24f, 0.1f, 0.8f);
    static readonly Color Ring = new Color("b98a46");
    static readonly Color RingPressed = new Color("ffd77a");
    static readonly Color Shade = new Color(0, 0, 0, 0.62f);

    /// <summary>
    /// -2 marks "no press"; touch indices start at 0 and MouseFinger yields only 0 or -1, so no
    /// real pointer ever matches it.
    /// </summary>
    int _finger = -2;
    bool _down;
    float _cooldown;
    Texture2D _icon;
    Color _tint = Colors.White;
    string _count = "";
    string _caption = "";
    Color _ring = Ring;

    public event System.Action Down;
    public event System.Action Up;
    public event System.Action Tapped;

    public System.Func<Godot.Collections.Dictionary, bool> DropFilter { get; set; }
    public System.Action<Godot.Collections.Dictionary> DropHandler { get; set; }
    public bool MenuLines { get; set; }
    public float IconShare { get; set; } = 0.58f;

    public TouchRoundButton(float diameter)
    {
        // Stop makes the control take GUI input itself, and FocusMode None keeps it from taking
        // keyboard focus.
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        SetDiameter(diameter);
    }

    public float Diameter => Size.X;

    public void SetDiameter(float diameter)
    {
        CustomMinimumSize = new Vector2(diameter, diameter);
        Size = CustomMinimumSize;
        // Centering the pivot makes the 0.93 press scale in Press shrink the button around its
        // middle.
        PivotOffset = Size / 2;
        QueueRedraw();
    }

    public void CenterAt(Vector2 center) => Position = center - Size / 2;

    public void SetIcon(Texture2D icon, Color tint)
    {
        _icon = icon; _tint = tint; QueueRedraw();
    }

    public void SetCount(string count)
    {
        if (_count == count) return;
        _count = count; QueueRedraw();
    }

    public void SetCaption(string caption)
    {
        if (_caption == caption) return;
        _caption = caption; QueueRedraw();
    }

    public void SetRingColor(Color color)
    {
        _ring = color; QueueRedraw();
    }

    // Затенение перезарядки поверх кнопки: 0 — заряжена, 1 — затенена целиком.
    public void SetCooldown(float fraction)
    {
        // The approximate compare skips redraws when the same fraction is set again every frame.
        if (Mathf.IsEqualApprox(fraction, _cooldown)) return;
        _cooldown = fraction; QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventScreenTouch touch)
        {
            // While one pointer holds the button, presses by other fingers are ignored, and only
            // the holding finger can release it.
            if (touch.Pressed && !_down && Inside(touch.Position)) Press(touch.Index);
            else if (!touch.Pressed && _down && touch.Index == _finger) Release(Inside(touch.Position));
        }
        else if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            int finger = MouseFinger(mouse);
            if (mouse.Pressed && !_down && Inside(mouse.Position)) Press(finger);
            else if (!mouse.Pressed && _down && _finger == finger) Release(Inside(mouse.Position));
        }
        else return;
        // Only touch and left-button events are accepted; any other event returns early and keeps
        // propagating.
        AcceptEvent();
    }

    public override void _Input(InputEvent @event)
    {
        if (!_down) return;
        // _Input sees the event even when it is not over the button, so its screen position is
        // first mapped to local space; a lift outside the circle ends the press without a tap.
        if (@event is InputEventScreenTouch touch && !touch.Pressed && touch.Index == _finger && !Inside(ToLocal(touch.Position)))
            Release(false);
        else if (@event is InputEventMouseButton mouse && !mouse.Pressed && mouse.ButtonIndex == MouseButton.Left
            && MouseFinger(mouse) == _finger && !Inside(ToLocal(mouse.Position))) Release(false);
    }

    public override void _Notification(int what)
    {
        // Hiding the button mid-press releases it, so Up listeners are not left waiting.
        if ((long)what == NotificationVisibilityChanged && !IsVisibleInTree() && _down)
            Release(false);
    }

    /// <summary>
    /// The hit radius is 0.56 of the diameter, slightly beyond the drawn edge: a 100 px button
    /// accepts points up to 56 px from its centre.
    /// </summary>
    bool Inside(Vector2 local) => local.DistanceTo(Size / 2) <= Size.X * 0.56f;

    /// <summary>
    /// Mouse events from device -1 map to pseudo-finger 0 and all others to -1.
    /// </summary>
    static int MouseFinger(InputEventMouseButton mouse) => mouse.Device != -1 ? -1 : 0;

    Vector2 ToLocal(Vector2 screen) => GetGlobalTransformWithCanvas().AffineInverse() * screen;

    void Press(int finger)
    {
        _down = true; _finger = finger;
        Scale = Vector2.One * 0.93f; QueueRedraw();
        Down?.Invoke();
    }

    void Release(bool onButton)
    {
        _down = false; _finger = -2;
        Scale = Vector2.One; QueueRedraw();
        Up?.Invoke();
        if (onButton) Tapped?.Invoke();
    }

    // Приём перетаскиваемых данных: фильтр решает, принять ли словарь, обработчик получает его при отпускании.
    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => DropFilter != null && data.VariantType == Variant.Type.Dictionary && DropFilter(data.AsGodotDictionary());

    public override void _DropData(Vector2 atPosition, Variant data)
        => DropHandler?.Invoke(data.AsGodotDictionary());

    public override void _Draw()
    {
        var c = Size / 2;
        float r = Size.X / 2;
        // The ring is 7% of the radius but at least 2 px; for r = 50 it is 3.5, and disc and arc
        // share radius 48.25.
        float ring = Mathf.Max(2f, r * 0.07f);
        DrawCircle(c, r - ring * 0.5f, _down ? DiscPressed : Disc);
        if (_icon != null)
        {
            float side = Size.X * IconShare;
            // With a caption, the icon moves up by 12% of the radius to leave room below it.
            float captionLift = string.IsNullOrEmpty(_caption) ? 0f : r * 0.12f;
            DrawTextureRect(_icon, new Rect2(c - new Vector2(side, side) / 2 - new Vector2(0, captionLift), new Vector2(side, side)), false, _tint);
        }
        else if (MenuLines)
        {
            float half = r * 0.9f;
            float gap = r * 0.3f;
            // Three bars at offsets -gap, 0 and +gap, each 0.9·r long.
            for (int i = -1; i <= 1; i++)
            {
                float y = c.Y + i * gap;
                DrawLine(new Vector2(c.X - half / 2, y), new Vector2(c.X + half / 2, y),
                    RingPressed, Mathf.Max(3f, r * 0.12f), true);
            }
        }
        // The shade uses radius r - ring and is drawn before the arc, so the ring stays on top.
        if (_cooldown > 0) DrawPie(c, r - ring, _cooldown);
        DrawArc(c, r - ring * 0.5f, 0f, Mathf.Tau, 64, _down ? RingPressed : _ring, ring, true);
        var font = ThemeDB.FallbackFont;
        if (!string.IsNullOrEmpty(_caption))
        {
            int captionSize = Mathf.Max(11, (int)(r * 0.36f));
            DrawOutlined(font, _caption, new Vector2(0, c.Y + r * 0.62f), captionSize, HorizontalAlignment.Center, Size.X);
        }
        if (!string.IsNullOrEmpty(_count))
        {
            int fontSize = Mathf.Max(11, (int)(r * 0.38f));
            // The count is right-aligned inside a width shortened by 0.32·r, which keeps it clear
            // of the ring.
            DrawOutlined(font, _count, new Vector2(0, c.Y + r * 0.78f), fontSize, HorizontalAlignment.Right, Size.X - r * 0.32f);
        }
    }

    // Чёрная обводка — поверх игрового мира текст читается на любом фоне.
    void DrawOutlined(Font font, string text, Vector2 position, int size, HorizontalAlignment align, float width)
    {
        DrawStringOutline(font, position, text, align, width, size, Mathf.Max(3, size / 4), Colors.Black);
        DrawString(font, position, text, align, width, size, new Color("f2e2c0"));
    }

    void DrawPie(Vector2 center, float radius, float fraction)
    {
        // Point count grows with the fraction: 0.5 gives 21 arc points plus the centre.
        int steps = Mathf.Max(2, (int)(40 * fraction) + 1);
        var points = new Vector2[steps + 1];
        points[0] = center;
        for (int i = 0; i < steps; i++)
        {
            // The arc runs from -π/2 + τ(1 - f) up to -π/2 + τ, so the wedge always ends at the
            // top. For f = 0.25 it spans π to 3π/2, the quarter between the left side and the top.
            float angle = -Mathf.Pi / 2 + Mathf.Tau * (1f - fraction) + Mathf.Tau * fraction * i / (steps - 1);
            points[i + 1] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
        DrawColoredPolygon(points, Shade);
    }
}
