using System;
using Godot;

/// <summary>
/// Spielstart-Video (assets/ui/intro/intro.ogv), danach wird ein Logo
/// ein- und wieder ausgeblendet. Ein Klick, eine Taste, ein Tippen oder eine
/// Joystick-Taste springt vom Video direkt zum Logo; eine weitere Eingabe
/// während des Logos beendet das Intro. Fehlt das Video, kommt sofort das
/// Logo. Automatisch genau einmal pro Programmstart; OBVERIO_NOINTRO=1
/// überspringt es.
/// </summary>
public partial class IntroVideo : Control
{
    const string VideoPath = "res://assets/ui/intro/intro.ogv";
    const string LogoPath = "res://assets/ui/login/logo.jpg";
    const float LogoFade = 0.7f;
    const float LogoHold = 1.8f;
    const float SkipDelay = 0.3f;

    VideoStreamPlayer _video;
    TextureRect _logo;
    bool _logoPhase;
    bool _finished;
    float _age;
    Tween _tween;

    /// <summary>Ob das Video in diesem Programmstart schon lief.</summary>
    public static bool Played { get; private set; }

    /// <summary>Ob das Intro überhaupt gespielt werden soll.</summary>
    public static bool ShouldPlay
    {
        get { return !Played && DebugEnv.Get("OBVERIO_NOINTRO") != "1"; }
    }

    public event Action Done;

    public override void _Ready()
    {
        // This is set before the video loads, so ShouldPlay turns false for the rest of the run
        // even if the intro is skipped or the video is missing.
        Played = true;
        // Vollflächig und ganz vorn.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stopping the mouse here keeps clicks from reaching the interface below while the intro
        // plays.
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 300;

        ColorRect black = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(black);

        VideoStream stream = GD.Load<VideoStream>(VideoPath);
        if (stream == null)
        {
            GD.PushWarning("Intro-Video nicht gefunden oder noch nicht importiert, es kommt gleich das Logo.");
            ShowLogo();
            return;
        }

        // Das 16:9-Bild sitzt mittig und wird eingepasst.
        AspectRatioContainer frame = new AspectRatioContainer
        {
            Ratio = 16f / 9f,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
            MouseFilter = MouseFilterEnum.Ignore
        };
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(frame);

        _video = new VideoStreamPlayer { Stream = stream, Expand = true, Bus = new StringName("SFX"), MouseFilter = MouseFilterEnum.Ignore };
        frame.AddChild(_video);
        _video.Finished += ShowLogo;
        _video.Play();
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;
    }

    public override void _Input(InputEvent @event)
    {
        // Kurz nach dem Start und nach dem Wechsel zum Logo werden Eingaben ignoriert.
        if (_finished || _age < SkipDelay)
            return;

        // Key repeats are left out, so holding a key counts as one press.
        bool press = (@event is InputEventMouseButton mouse && mouse.Pressed)
            || (@event is InputEventKey key && key.Pressed && !key.Echo)
            || (@event is InputEventScreenTouch touch && touch.Pressed)
            || (@event is InputEventJoypadButton joypad && joypad.Pressed);
        if (!press)
            return;

        // The press is marked handled so it does not also reach other nodes.
        GetViewport().SetInputAsHandled();
        if (_logoPhase)
            Finish();
        else
            ShowLogo();
    }

    /// <summary>Ersetzt das Video durch das additiv geblendete Logo, blendet
    /// es ein, hält es kurz, blendet es aus und beendet dann das Intro.</summary>
    void ShowLogo()
    {
        // The Finished signal and a skip press can both arrive, and this guard makes sure only the
        // first builds the logo.
        if (_logoPhase || _finished)
            return;
        _logoPhase = true;
        // Resetting the age starts a new skip delay for the logo phase.
        _age = 0f;
        if (_video != null)
        {
            _video.Stop();
            // The aspect frame that holds the video is freed together with it.
            _video.GetParent()?.QueueFree();
            _video = null;
        }

        _logo = new TextureRect
        {
            Texture = GD.Load<Texture2D>(LogoPath),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = new Color(1f, 1f, 1f, 0f)
        };
        _logo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, margin: 48);
        AddChild(_logo);

        _tween = CreateTween();
        _tween.TweenProperty(_logo, "modulate:a", 1f, LogoFade);
        _tween.TweenInterval(LogoHold);
        _tween.TweenProperty(_logo, "modulate:a", 0f, LogoFade);
        // Fade in, hold and fade out take 0.7 + 1.8 + 0.7 = 3.2 seconds before Finish runs on its
        // own.
        _tween.TweenCallback(Callable.From(Finish));
    }

    void Finish()
    {
        // A skip press and the tween callback may both call Finish, so Done fires only once.
        if (_finished)
            return;
        _finished = true;
        // The tween is stopped so its queued callback does not run after a skip.
        _tween?.Kill();
        Done?.Invoke();
        QueueFree();
    }
}
