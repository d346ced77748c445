/*
 * Turns screen touches into player input. A finger that lands in the lower-left zone becomes the
 * stick, and its offset from the touch-down point sets the move_* action strengths. A finger
 * further right becomes the camera finger and turns the camera while it is the only tracked
 * finger. Any two tracked fingers zoom by the change in their distance. _Input sends touch-downs
 * and releases to OnTouch, which assigns these roles and records the pinch baseline, and sends
 * drags to OnDrag, which applies them; _Draw shows the stick ring only while a stick finger
 * exists.
 */
using Godot;

/// <summary>
/// Touch.md: Fingersteuerung für den Handybildschirm. Ein Stick unten links legt
/// die Bewegung als move_*-Aktionen in Godots Aktionssystem, ein Finger daneben
/// dreht die Kamera, zwei Finger zoomen ran oder weiter weg.
/// </summary>
public partial class TouchControls : Control
{
    public static bool IsAvailable => TouchUi.Active;

    /// <summary>Radius des Sticks, in Millimetern angegeben.</summary>
    float StickRadius => TouchUi.Mm(9f);
    float KnobRadius => TouchUi.Mm(3.6f);

    // Die linke Ecke gehört dem Stick, der obere Rand den Knöpfen.
    const float LeftZoneWidth = 0.4f;
    const float TopMargin = 0.25f;
    /// <summary>
    /// Zoom units per pixel of distance change. For example, fingers spreading from 200 to 260 px
    /// pass (200 - 260) * 0.03 = -1.8 to ZoomCamera.
    /// </summary>
    const float PinchScale = 0.03f;

    /// <summary>
    /// A value of -1 means no finger holds the role; the same applies to _cameraFinger.
    /// </summary>
    int _stickFinger = -1;
    Vector2 _stickCenter;
    Vector2 _stickPosition;
    int _cameraFinger = -1;
    /// <summary>
    /// Tracks every finger that is down apart from the stick finger, including the camera finger,
    /// so the pinch sees all of them.
    /// </summary>
    readonly Godot.Collections.Dictionary<int, Vector2> _fingers = new();
    /// <summary>
    /// A value of 0 means there is no pinch baseline, and OnDrag skips zooming until
    /// UpdatePinchStart sets one. Every release resets it, so the pinch pauses until another finger
    /// touches down.
    /// </summary>
    float _pinchDistance;

    /// <summary>Ecke unten links, dort liegt der Stick.</summary>
    public static bool InStickZone(Vector2 position, Vector2 viewport)
        => position.X < viewport.X * LeftZoneWidth && position.Y > viewport.Y * TopMargin;

    public override void _Ready()
    {
        // Keeps the full-screen overlay from catching GUI input meant for controls beneath it;
        // touches still arrive through _Input.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public override void _Input(InputEvent @event)
    {
        Vector2 vp = GetViewportRect().Size;
        if (@event is InputEventScreenTouch touch)
        {
            OnTouch(touch, vp);
        }
        else if (@event is InputEventScreenDrag drag)
        {
            OnDrag(drag);
        }
    }

    void OnTouch(InputEventScreenTouch touch, Vector2 viewport)
    {
        if (touch.Pressed)
        {
            // Every new finger is recorded first and removed again if it takes the stick, so
            // _fingers only ever holds non-stick fingers.
            _fingers[touch.Index] = touch.Position;
            // Only one stick finger at a time. A second finger in the zone also fails the camera
            // test, so it only counts toward the pinch.
            if (_stickFinger < 0 && InStickZone(touch.Position, viewport) && !IsOverControl(touch.Position))
            {
                _stickFinger = touch.Index;
                _fingers.Remove(touch.Index);
                _stickCenter = touch.Position;
                _stickPosition = touch.Position;
                QueueRedraw();
            }
            else if (_cameraFinger < 0
                && touch.Position.X > viewport.X * LeftZoneWidth
                && touch.Position.Y > viewport.Y * TopMargin
                && !IsOverControl(touch.Position))
            {
                _cameraFinger = touch.Index;
            }
            // Runs after every press so the baseline exists as soon as a second finger arrives.
            UpdatePinchStart();
        }
        else
        {
            _fingers.Remove(touch.Index);
            if (touch.Index == _stickFinger)
            {
                _stickFinger = -1;
                ReleaseStick();
                QueueRedraw();
            }
            if (touch.Index == _cameraFinger)
            {
                _cameraFinger = -1;
            }
            _pinchDistance = 0f;
        }
    }

    void OnDrag(InputEventScreenDrag drag)
    {
        if (drag.Index == _stickFinger)
        {
            _stickPosition = drag.Position;
            ApplyStick();
            QueueRedraw();
            return;
        }
        // A finger whose press was never seen is added here and counts toward the pinch from then
        // on.
        _fingers[drag.Index] = drag.Position;
        if (drag.Index == _cameraFinger && _fingers.Count < 2)
        {
            // Kamera-Finger dreht nur allein; sonst gehört die Bewegung dem Zoomen.
            Player.Current?.RotateCamera(drag.Relative);
        }
        if (_fingers.Count >= 2 && _pinchDistance > 0f)
        {
            // The pair is picked by enumerating _fingers exactly as UpdatePinchStart does, so the
            // baseline and the current distance come from the same pair.
            Vector2 first = Vector2.Zero, second = Vector2.Zero;
            int count = 0;
            foreach (Vector2 finger in _fingers.Values)
            {
                if (count == 0) first = finger; else if (count == 1) second = finger;
                count++;
            }
            float distance = first.DistanceTo(second);
            // Spreizen rückt ran, also weniger Abstand.
            Player.Current?.ZoomCamera((_pinchDistance - distance) * PinchScale);
            // Storing the new distance makes each drag zoom only by its own increment.
            _pinchDistance = distance;
        }
    }

    void UpdatePinchStart()
    {
        if (_fingers.Count < 2)
        {
            return;
        }
        Vector2 first = Vector2.Zero, second = Vector2.Zero;
        int count = 0;
        foreach (Vector2 finger in _fingers.Values)
        {
            if (count == 0) first = finger; else if (count == 1) second = finger;
            count++;
        }
        _pinchDistance = first.DistanceTo(second);
    }

    void ApplyStick()
    {
        // Maps the offset onto -1..1 per axis. With a 9 mm radius, an 18 mm upward drag is clamped
        // to (0, -1), giving move_forward 1, and 4.5 mm to the right gives move_right 0.5.
        Vector2 offset = (_stickPosition - _stickCenter).LimitLength(StickRadius) / StickRadius;
        Press("move_right", Mathf.Max(offset.X, 0f));
        Press("move_left", Mathf.Max(-offset.X, 0f));
        Press("move_back", Mathf.Max(offset.Y, 0f));
        Press("move_forward", Mathf.Max(-offset.Y, 0f));
    }

    void ReleaseStick()
    {
        foreach (string action in new[] { "move_right", "move_left", "move_back", "move_forward" })
        {
            Input.ActionRelease(action);
        }
    }

    static void Press(string action, float strength)
    {
        // Dead zone: at a 9 mm radius, a 1 mm drift gives about 0.11, so the action is released
        // rather than pressed weakly.
        if (strength > 0.15f)
        {
            Input.ActionPress(action, strength);
        }
        else
        {
            Input.ActionRelease(action);
        }
    }

    // Oben liegen die Menüs; angetippt wird dort, nicht gedreht.
    bool IsOverControl(Vector2 position)
    {
        // A control counts if it is a TouchUi zone, or if it is a hovered GUI control other than
        // this overlay that does not ignore the mouse.
        if (TouchUi.IsOnZone(position))
        {
            return true;
        }
        Control hovered = GetViewport().GuiGetHoveredControl();
        return hovered != null && hovered != this && hovered.MouseFilter != MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        if (_stickFinger < 0)
        {
            return;
        }
        // The knob is clamped to the ring the same way ApplyStick clamps the offset.
        Vector2 knob = _stickCenter + (_stickPosition - _stickCenter).LimitLength(StickRadius);
        DrawArc(_stickCenter, StickRadius, 0f, Mathf.Tau, 48, new Color(1f, 1f, 1f, 0.35f), 3f);
        DrawCircle(knob, KnobRadius, new Color(1f, 1f, 1f, 0.4f));
    }
}
