using Obverio.Shared;
using Godot;
using System.Threading.Tasks;

/// <summary>
/// Ladebildschirm über allem anderen: bleibt stehen, bis die neue Welt gebaut und der Spieler da ist
/// (bzw. bis <see cref="Hide"/> oder die Frist abläuft), und blendet dann aus.
/// </summary>
public partial class LoadingOverlay : CanvasLayer
{
    private const float MinSeconds = 0.8f;
    private const float FadeSeconds = 0.25f;
    private const float DefaultFailsafe = 45f;

    private static LoadingOverlay _current;

    /// <summary>
    /// Holds the instance id of the map present when the overlay opened, or 0 if none; WorldReady
    /// only accepts a different map, so a reload never closes on the old world.
    /// </summary>
    private ulong _startMap;
    private float _failsafe;
    private bool _hold;
    /// <summary>
    /// Wartet noch auf eine Server-Antwort: solange gilt die Welt nicht als bereit. Läuft die Frist dabei ab,
    /// erklärt eine Systemzeile im Chat das Scheitern.
    /// </summary>
    private bool _waiting;
    private bool _closing;
    private float _age;
    private int _stableFrames;
    private int _targetLevel = -1;
    private KingdomId _targetKingdom;

    private LoadingScreenView _view;
    private Control _root;

    /// <summary>Frist bis zur Server-Antwort nach <see cref="ShowWaiting"/>.</summary>
    private const float AnswerSeconds = 10f;

    /// <summary>Sobald das Ausblenden läuft, nicht erneut starten.</summary>
    private bool _fading;

    public static bool IsShown => _current != null && GodotObject.IsInstanceValid(_current);

    /// <summary>
    /// Bildschirm zur normalen Ladezeit. <paramref name="holdForever"/>: bleibt stehen, bis <see cref="Hide"/>.
    /// </summary>
    public static void Show(bool holdForever = false, float failsafeSeconds = DefaultFailsafe, bool showMapName = false)
    {
        if (IsShown || Engine.GetMainLoop() is not SceneTree tree)
            return;
        _current = new LoadingOverlay
        {
            Layer = 128,
            ProcessMode = ProcessModeEnum.Always,
            _startMap = WorldMap.Current != null ? WorldMap.Current.GetInstanceId() : 0,
            _failsafe = failsafeSeconds,
            _hold = holdForever,
        };
        // Offline: Ziel (Stufe + Königreich) gleich mitgeben, damit die Anzeige es ab dem ersten Bild zeigt.
        if (!Online.Active && !Online.Wanted)
        {
            // Stored before _Ready so that _Ready can hand the target to the view on creation; -1
            // means no target is known yet.
            _current._targetLevel = GameSession.MapLevel;
            _current._targetKingdom = GameSession.Kingdom;
        }
        // Added deferred because Show may run while the tree is busy; _Ready, and with it _view,
        // only exists a frame later, which is why SetTarget and Progress tolerate a null view.
        tree.Root.CallDeferred(Node.MethodName.AddChild, _current);
    }

    /// <summary>Stufe und Königreich des Ziels, die der Bildschirm anzeigt
    /// (s. <see cref="LoadingScreenView.SetTarget"/>).</summary>
    public static void SetTarget(int level, KingdomId kingdom)
    {
        // A repeated call with the same target returns early, leaving the view untouched.
        if (!IsShown || (_current._targetLevel == level && _current._targetKingdom == kingdom))
            return;
        _current._targetLevel = level;
        _current._targetKingdom = kingdom;
        _current._view?.SetTarget(level, kingdom);
    }

    /// <summary>Wie <see cref="Show"/>, aber mit kurzer Frist und im Wartezustand: der Bildschirm schließt erst,
    /// wenn <see cref="Extend"/> die Antwort meldet und die Welt bereit ist, sonst nach Fristablauf mit Meldung.</summary>
    public static void ShowWaiting()
    {
        if (IsShown)
            return;
        Show(failsafeSeconds: AnswerSeconds);
        // Set after Show returns; if the overlay was already shown, the early return above leaves
        // an existing overlay without the waiting flag.
        _current._waiting = true;
    }

    /// <summary>Die Antwort ist da: Warten beenden und die Frist neu ab jetzt setzen.</summary>
    public static void Extend()
    {
        if (!IsShown)
            return;
        _current._waiting = false;
        // The deadline is measured from the overlay's age. Example: an answer at age 3 s moves the
        // deadline from 10 s to 48 s.
        _current._failsafe = _current._age + DefaultFailsafe;
    }

    /// <summary>Einschalten und drei Bildzyklen warten, bevor der schwere Ladevorgang beginnt, der den Render-Thread anhält –
    /// der Ladebildschirm ist danach sichtbar (auch für den Balken: <see cref="Progress"/>).</summary>
    public static async Task ShowAndFlush(bool showMapName = false)
    {
        Show(failsafeSeconds: DefaultFailsafe, showMapName: showMapName);
        // Ohne SceneTree gibt es keinen Bildzyklus, auf den gewartet werden könnte: dann sofort weiter.
        if (Engine.GetMainLoop() is SceneTree tree)
        {
            // Waiting three process frames gives the deferred AddChild, _Ready and the first
            // render time to run before the blocking load starts.
            for (int i = 0; i < 3; i++)
                await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>Fortschritt des Ladevorgangs (0..1) auf den Balken des Bildschirms schreiben. Ein Fehler im Balken darf
    /// das Laden NIE stoppen – er wird protokolliert.</summary>
    public static void Progress(float fraction)
    {
        if (!IsShown || _current._closing || _current._view == null || _current._root == null)
            return;
        try
        {
            // Forces full opacity so the bar is visible even if the fade-in tween is stalled by
            // the blocking load.
            _current._root.Modulate = Colors.White;
            _current._view.ShowProgress(fraction);
        }
        catch (System.Exception ex)
        {
            GD.PushWarning("Ladebalken: " + ex.Message);
        }
    }

    public static void Hide()
    {
        if (!IsShown)
            return;
        _current._hold = false;
        _current._closing = true;
    }

    public override void _Ready()
    {
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        _view = new LoadingScreenView();
        if (_targetLevel >= 0)
            _view.SetTarget(_targetLevel, _targetKingdom);
        _root.AddChild(_view);

        _root.Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(_root, "modulate:a", 1f, 0.12f);
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;

        // _hold blocks both the deadline and readiness; only Hide clears it, so a held overlay
        // never closes on its own.
        if (!_closing && !_hold && (_age >= _failsafe || WorldReady()))
        {
            // Frist abgelaufen, während noch auf den Server gewartet wurde: Meldung im Chat.
            if (_waiting && _age >= _failsafe)
                GameSession.Chat.AddSystem(TKeys.Tr("ONLINE_FAILED"));
            _closing = true;
        }
        // Beim Schließen den Balken zu Ende führen.
        if (_closing)
            _view?.Finish();
        // The overlay stays at least MinSeconds even when ready at once, and _fading keeps the
        // fade from being created again on every later frame.
        if (_closing && _age >= MinSeconds && !_fading)
        {
            _fading = true;
            Tween ausblenden = CreateTween();
            ausblenden.TweenProperty(_root, "modulate:a", 0f, FadeSeconds);
            ausblenden.TweenCallback(Callable.From(Close));
        }
    }

    /// <summary>
    /// Welt bereit: eine neue Karte ist gebaut, der Spieler existiert, online liegt der erste Server-Snapshot vor,
    /// und das Ganze hält einige Bilder lang an.
    /// </summary>
    private bool WorldReady()
    {
        WorldMap world = WorldMap.Current;
        // Any failed condition resets the counter, so readiness needs consecutive good frames.
        if (_waiting || world == null || world.GetInstanceId() == _startMap || !world.Built || Player.Current == null)
        {
            _stableFrames = 0;
            return false;
        }
        // Mehrspieler: erst wenn der Server den ersten Snapshot geschickt hat.
        if (Online.Active && OnlineWorld.Instance is { HasSnapshot: false })
        {
            _stableFrames = 0;
            return false;
        }
        _stableFrames++;
        // Five stable frames in a row are required; at 60 fps that is roughly 83 ms.
        return _stableFrames >= 5;
    }

    private void Close()
    {
        // Only clears the static if it still points here, so a newer overlay shown meanwhile is
        // not lost.
        if (_current == this)
            _current = null;
        QueueFree();
    }

    public override void _ExitTree()
    {
        // Covers removal without Close, such as a scene change, so IsShown does not keep reporting
        // a freed overlay.
        if (_current == this)
            _current = null;
    }
}
