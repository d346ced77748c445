/*
 * Runs the update check that sits between the login form and the game, as a full-screen overlay
 * that blocks clicks. _Ready builds the layout, shows the first tip and starts RunAsync. RunAsync
 * reads the installed packs, fetches the manifest and then ends in one of four ways: continue,
 * offer a retry, offer only the app download link, or download the pending packs while the tip
 * carousel runs. A background download adds to _doneBytes, and _Process reads that counter on each
 * frame to update the bar. FinishAsync syncs data and frees the screen, and _ExitTree cancels any
 * running network work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// Vollbild-Screen hinter dem Login: prüft die Inhaltspakete auf neue Version. Steht die App selbst nicht auf Stand,
/// gibt es nur den Download-Link; Internetfehler lassen bereits vorhandene Pakete weiter nutzen.
/// </summary>
public partial class UpdateScreen : ColorRect
{
    /// <summary>
    /// Seconds before the carousel moves on by itself; ShowTip resets the timer on every change, so
    /// a manual step restarts the count.
    /// </summary>
    const double TipSeconds = 7;

    /// <summary>Titel-Tipps und Klassenvorstellungen im Wechsel.</summary>
    internal static readonly Tip[] Tips =
    [
        new("res://assets/ui/login/background.jpg", "TIP_PARTY_T", "TIP_PARTY_B"),
        new("res://assets/ui/chars/warrior_body.png", "CLASS_WARRIOR_NAME", "CLASS_WARRIOR_DESC"),
        new("res://assets/ui/login/background.jpg", "TIP_PING_T", "TIP_PING_B"),
        new("res://assets/ui/chars/ninja_body.png", "CLASS_NINJA_NAME", "CLASS_NINJA_DESC"),
        new("res://assets/ui/login/background.jpg", "TIP_SMITH_T", "TIP_SMITH_B"),
        new("res://assets/ui/chars/mage_body.png", "CLASS_MAGE_NAME", "CLASS_MAGE_DESC"),
        new("res://assets/ui/chars/necromancer_body.png", "CLASS_NECROMANCER_NAME", "CLASS_NECROMANCER_DESC"),
    ];
    /// <summary>
    /// Image is a resource path loaded with GD.Load each time the tip is shown; both keys are
    /// translated through TKeys.Tr.
    /// </summary>
    internal sealed record Tip(string Image, string TitleKey, string BodyKey);

    /// <summary>
    /// Shared by the bar fill, the tip title and the active dot.
    /// </summary>
    static readonly Color Gold = new(0.86f, 0.68f, 0.3f);

    Control _tipsRoot;
    PanelContainer _card;
    TextureRect _tipImage;
    Label _tipTitle, _tipBody;
    /// <summary>
    /// One label per entry in Tips, in the same order, so a dot's index matches the tip index.
    /// </summary>
    readonly List<Label> _dots = [];
    /// <summary>
    /// Stays within 0 to Tips.Length - 1 because Step wraps around.
    /// </summary>
    int _tip;
    double _tipTimer;
    Label _status;
    ProgressBar _bar;
    Button _retry, _download;
    /// <summary>
    /// The download thread increments _doneBytes with Interlocked.Add and _Process reads it with
    /// Interlocked.Read; _totalBytes is set on the main thread before the download starts.
    /// </summary>
    long _doneBytes, _totalBytes;
    /// <summary>
    /// Cancelled in _ExitTree; its token reaches the manifest fetch and every pack download.
    /// </summary>
    readonly CancellationTokenSource _cancel = new();

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Color = new Color(0.02f, 0.02f, 0.04f, 0.8f);
        // Klicks dürfen nicht durch zur Login-Formularebene dahinter fallen.
        MouseFilter = MouseFilterEnum.Stop;
        // Draws above the login controls; the MuteButton uses 300 so it stays above this screen.
        ZIndex = 100;
        var margin = new MarginContainer();
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", 32);
        margin.AddThemeConstantOverride("margin_right", 32);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_bottom", 24);
        margin.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(margin);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        box.MouseFilter = MouseFilterEnum.Ignore;
        margin.AddChild(box);
        // Top spacer with stretch ratio 1 against the tips area's 2.2; while the tips are hidden
        // this spacer takes all the free height and pushes the status block to the bottom.
        box.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1f, MouseFilter = MouseFilterEnum.Ignore });

        // Starts hidden and is shown only when packs must be downloaded (or by the fake hook), so
        // the carousel appears only during a download.
        _tipsRoot = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 2.2f, Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _tipsRoot.AddThemeConstantOverride("separation", 10);
        box.AddChild(_tipsRoot);

        // Must run before ShowTip(0), which writes into _card, _tipImage, the labels and _dots.
        BuildTips((VBoxContainer)_tipsRoot);

        _status = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(0, 30),
        };
        _status.AddThemeFontSizeOverride("font_size", 22);
        box.AddChild(_status);

        // MaxValue 1 because _Process writes a fraction between 0 and 1.
        _bar = new ProgressBar { ShowPercentage = false, MaxValue = 1, CustomMinimumSize = new Vector2(0, 30), Visible = false };
        var barBg = new StyleBoxFlat { BgColor = new Color(0.08f, 0.07f, 0.06f, 0.95f), BorderColor = new Color(0.45f, 0.34f, 0.15f) };
        barBg.SetBorderWidthAll(2); barBg.SetCornerRadiusAll(8);
        var barFill = new StyleBoxFlat { BgColor = Gold };
        barFill.SetCornerRadiusAll(6);
        _bar.AddThemeStyleboxOverride("background", barBg);
        _bar.AddThemeStyleboxOverride("fill", barFill);
        box.AddChild(_bar);

        _retry = new Button { Text = TKeys.Tr("UPDATE_RETRY"), CustomMinimumSize = new Vector2(0, 56), Visible = false, FocusMode = FocusModeEnum.None };
        UiStyle.Slot(_retry);
        // Retry runs the whole check again from the start; RunAsync resets the buttons and bar
        // itself.
        _retry.Pressed += () => _ = RunAsync();
        box.AddChild(_retry);

        _download = new Button { Text = TKeys.Tr("UPDATE_APP_DOWNLOAD"), CustomMinimumSize = new Vector2(0, 56), Visible = false, FocusMode = FocusModeEnum.None };
        UiStyle.Slot(_download);
        _download.Pressed += () => OS.ShellOpen(ServerClient.BaseUrl + "/");
        box.AddChild(_download);

        // Mute muss auch auf dem Lade-/Update-Bildschirm erreichbar sein (siehe MuteButton.cs).
        AddChild(new MuteButton { ZIndex = 300 });

        // The tips area is still hidden here, so ShowTip sets the first tip without the fade.
        ShowTip(0);
        _ = RunAsync();
    }

    /// <summary>Tipp-Bild links, Titel+Text rechts auf braunem Rahmen. Klick = vor/zurück,
    /// sonst wechselt der Tipp alle 7 s von selbst.</summary>
    void BuildTips(VBoxContainer root)
    {
        // This spacer and the one after the dots split the free height, which centres the card and
        // dots vertically.
        root.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        root.AddChild(center);
        // Stop, unlike the Ignore used on the containers, so the card receives the GuiInput clicks
        // that step the tips.
        _card = new PanelContainer { CustomMinimumSize = new Vector2(780, 270), MouseFilter = MouseFilterEnum.Stop };
        var cardBg = new StyleBoxFlat { BgColor = new Color(0.07f, 0.06f, 0.05f, 0.92f), BorderColor = new Color(0.62f, 0.47f, 0.2f) };
        cardBg.SetBorderWidthAll(2); cardBg.SetCornerRadiusAll(12); cardBg.SetContentMarginAll(18);
        _card.AddThemeStyleboxOverride("panel", cardBg);
        _card.GuiInput += OnCardInput;
        center.AddChild(_card);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 22);
        hbox.MouseFilter = MouseFilterEnum.Ignore;
        _card.AddChild(hbox);
        _tipImage = new TextureRect { CustomMinimumSize = new Vector2(240, 240), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        hbox.AddChild(_tipImage);

        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", 10);
        hbox.AddChild(text);
        _tipTitle = new Label();
        _tipTitle.AddThemeFontSizeOverride("font_size", 30);
        _tipTitle.AddThemeColorOverride("font_color", Gold);
        text.AddChild(_tipTitle);
        _tipBody = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(430, 0), SizeFlagsVertical = SizeFlags.ExpandFill };
        _tipBody.AddThemeFontSizeOverride("font_size", 22);
        text.AddChild(_tipBody);

        var dots = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        dots.AddThemeConstantOverride("separation", 8);
        root.AddChild(dots);
        foreach (var _ in Tips)
        {
            var dot = new Label { Text = "●" };
            dot.AddThemeFontSizeOverride("font_size", 18);
            dots.AddChild(dot);
            _dots.Add(dot);
        }
        root.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
    }

    void OnCardInput(InputEvent @event)
    {
        // A left click on the left half steps back and on the right half steps forward; on the
        // 780-wide card, x = 300 is below 390, so it steps -1.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
            Step(mb.Position.X < _card.Size.X * 0.5f ? -1 : 1);
    }

    /// <summary>
    /// Adding Tips.Length keeps the left operand non-negative, because C# % keeps the sign; from
    /// tip 0, stepping -1 gives (0 - 1 + 7) % 7 = 6, the last tip.
    /// </summary>
    void Step(int direction) => ShowTip((_tip + direction + Tips.Length) % Tips.Length);

    void ShowTip(int index)
    {
        _tip = index;
        _tipTimer = 0;
        var tip = Tips[index];
        _tipImage.Texture = GD.Load<Texture2D>(tip.Image);
        _tipTitle.Text = TKeys.Tr(tip.TitleKey);
        _tipBody.Text = TKeys.Tr(tip.BodyKey);
        for (int i = 0; i < _dots.Count; i++)
            _dots[i].Modulate = i == index ? Gold : new Color(0.5f, 0.5f, 0.5f, 0.6f);
        // Bildwechsel weich überblenden; erste Anzeige (Karte noch nicht im Baum) unverändert.
        if (_card.IsInsideTree() && _tipsRoot.Visible)
        {
            _card.Modulate = new Color(1, 1, 1, 0);
            CreateTween().TweenProperty(_card, "modulate:a", 1.0, 0.3f);
        }
    }

    public override void _ExitTree() => _cancel.Cancel();

    public override void _Process(double delta)
    {
        // The timer and the ui_left/ui_right keys act only while the tips are shown; a key press
        // takes precedence over the timed step in the same frame.
        if (_tipsRoot.Visible)
        {
            _tipTimer += delta;
            if (Input.IsActionJustPressed("ui_right")) Step(1);
            else if (Input.IsActionJustPressed("ui_left")) Step(-1);
            else if (_tipTimer >= TipSeconds) Step(1);
        }

        // The _totalBytes > 0 check prevents a division by zero before the total is known.
        if (_bar.Visible && _totalBytes > 0)
        {
            long done = Interlocked.Read(ref _doneBytes);
            // Clamped to 1 in case the reported bytes exceed the manifest sizes.
            double pct = System.Math.Min(1, (double)done / _totalBytes);
            _bar.Value = pct;
            // The MB figures use integer division; 5,242,880 of 10,485,760 bytes shows "5 / 10 MB
            // (50 %)".
            _status.Text = $"{TKeys.Tr("UPDATE_DOWNLOADING")}  {done / (1024 * 1024)} / {_totalBytes / (1024 * 1024)} MB  ({(int)(pct * 100)} %)";
        }
    }

    async Task RunAsync()
    {
        // Resets the visible controls so that a retry starts from a clean state.
        _retry.Visible = false;
        _download.Visible = false;
        _bar.Visible = false;
        _status.Text = TKeys.Tr("UPDATE_CHECKING");

        // Test-Hook: erzwingt die Pfade ohne Server und ohne eigene Dateien.
        // "old" = App veraltet; "1" = Download mit Titel-Tipps und Fortschritt bei 43 MB (Pause für Screenshots).
        string fake = DebugEnv.Get("OBVERIO_FAKEUPDATE");
        // Both hooks return without calling FinishAsync, so the screen stays up in that state.
        if (fake == "old") { _status.Text = TKeys.Tr("UPDATE_APP_OLD"); _download.Visible = true; return; }
        if (fake == "1") { _totalBytes = 110100480; Interlocked.Exchange(ref _doneBytes, 43L * 1024 * 1024); _bar.Visible = true; _tipsRoot.Visible = true; return; }

        // Read before the manifest fetch so the offline branch can decide whether the game can
        // start with what is already installed.
        var installed = UpdateService.ReadInstalled();

        UpdateManifest manifest;
        try { manifest = await UpdateService.FetchManifestAsync(_cancel.Token); }
        catch (System.Exception ex)
        {
            // Mit vorhandenen Paketen startet das Spiel trotzdem; ohne wird nur "nochmal" angeboten.
            GD.PushWarning("Paketliste nicht erreichbar (" + UpdateService.ManifestUrl + "): " + ex.Message);
            // Any installed version is enough to continue without a manifest.
            if (installed.Versions.Count > 0) await FinishAsync();
            else
            {
                // Die technische Ursache steht mit drin, damit Host/Proxy-Probleme direkt sichtbar sind.
                _status.Text = $"{TKeys.Tr("UPDATE_NEED_INTERNET")}\n({ex.GetType().Name}: {ex.Message})";
                _retry.Visible = true;
            }
            return;
        }

        // A required build above 1 means this app is treated as outdated, so no packs are fetched
        // and only the download link is shown.
        if (manifest.MinBuild > 1)
        {
            _status.Text = TKeys.Tr("UPDATE_APP_OLD");
            _download.Visible = true;
            return;
        }

        var pending = UpdateService.Pending(manifest, installed);
        if (pending.Count == 0)
        {
            await FinishAsync();
            return;
        }

        // The bar's total is the sum of the pending packs' Size values.
        _totalBytes = pending.Sum(p => p.Size);
        // Reset because a retry after a failed download reuses the counter.
        Interlocked.Exchange(ref _doneBytes, 0);
        _bar.Visible = true;
        _tipsRoot.Visible = true;
        try
        {
            // Paired with Stop in the inner finally, so it is stopped after success, failure or
            // cancellation alike.
            BackgroundDownload.Start(TKeys.Tr("UPDATE_DOWNLOADING"), "Obverio");
            var token = _cancel.Token;
            // The downloads run on a thread-pool thread so the frame loop keeps animating; each
            // progress callback adds its byte count to the shared counter.
            await Task.Run(async () =>
            {
                try
                {
                    // The packs download one after another; an exception stops the loop and skips
                    // the mounting below.
                    foreach (var pack in pending)
                        await UpdateService.DownloadAsync(pack, bytes => Interlocked.Add(ref _doneBytes, bytes), token);
                }
                finally { BackgroundDownload.Stop(); }
            });
            // Erst nach dem vollständigen Download einhängen, zurück auf dem Hauptthread.
            foreach (var pack in pending)
                UpdateService.Mount(pack);
        }
        catch (System.OperationCanceledException) { return; }
        catch (System.Exception ex)
        {
            GD.PushWarning("Update fehlgeschlagen: " + ex.Message);
            _bar.Visible = false;
            _status.Text = TKeys.Tr("UPDATE_NEED_INTERNET") + "\n(" + ex.Message + ")";
            _retry.Visible = true;
            return;
        }

        await FinishAsync();
    }

    /// <summary>
    /// Shows the checking text while ServerClient.SyncDataAsync runs, then frees this overlay so
    /// the screen behind it becomes usable.
    /// </summary>
    async Task FinishAsync()
    {
        _status.Text = TKeys.Tr("UPDATE_CHECKING");
        await ServerClient.SyncDataAsync();
        QueueFree();
    }
}
