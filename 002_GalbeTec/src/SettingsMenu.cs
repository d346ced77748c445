/*
 * Builds a settings screen of labelled rows in a VBox. Each control sends user input to a static
 * settings setter, and SyncControls refreshes the controls from the stored values. _Ready wires
 * the back button and subscribes SyncControls to GraphicsSettings.Changed before the first
 * BuildRows, and _ExitTree drops that subscription. A rebuild discards the old rows and reassigns
 * every control field, so SyncControls guards against running on freed controls. Refreshes use
 * calls that emit no signals, so restoring a value never calls a setter again.
 */
using System;
using Godot;

/// <summary>
/// Settings dialog, reachable from the main menu and — as an overlay — from
/// the pause menu during a run (<see cref="Overlay"/> set). The controls are
/// built from code rather than the scene so every option and its label stay in
/// one place; the persistence lives in <see cref="GraphicsSettings"/>,
/// <see cref="GameplaySettings"/> and <see cref="AudioSettings"/>. The rows are
/// rebuilt (deferred) on NOTIFICATION_TRANSLATION_CHANGED so their labels
/// follow the current language.
/// </summary>
public partial class SettingsMenu : Control
{
    private const string MenuScenePath = "res://scenes/MainMenu.tscn";
    private const float ControlWidth = 220f;
    private const float RowHeight = 48f;

    public bool Overlay { get; set; }

    private VBoxContainer _rows;
    private OptionButton _preset;
    private HSlider _scale;
    private Label _scaleValue;
    private CheckButton _shadows;
    private CheckButton _effects;
    private OptionButton _view;
    private CheckButton _clouds;
    private OptionButton _msaa;
    private OptionButton _fps;
    private CheckButton _vsync;
    private OptionButton _display;
    private OptionButton _language;
    private HSlider _volumeMaster, _volumeMusic, _volumeEffects;

    public override void _Ready()
    {
        _rows = GetNode<VBoxContainer>("%Rows");
        GetNode<Button>("%BackButton").Pressed += () =>
        {
            // In overlay mode Back frees the parent node rather than switching scenes, so the menu
            // must sit under a node that may be discarded with it.
            if (Overlay)
                GetParent().QueueFree();
            else
                GetTree().ChangeSceneToFile(MenuScenePath);
        };
        // Subscribed before BuildRows, whose final SyncControls call sets the initial state; it is
        // removed in _ExitTree because the event outlives this node.
        GraphicsSettings.Changed += SyncControls;
        BuildRows();
    }

    public override void _ExitTree() => GraphicsSettings.Changed -= SyncControls;

    // ----- building -----

    public override void _Notification(int what)
    {
        // _rows is null until _Ready runs, so an earlier notification is ignored; the rebuild is
        // deferred so it runs outside the notification callback.
        if (what == Node.NotificationTranslationChanged && _rows != null)
            CallDeferred(MethodName.BuildRows);
    }

    private void BuildRows()
    {
        // QueueFree removes the old rows only at the end of the frame, so the new rows are
        // appended after them in the meantime and the fields below are repointed to the new
        // controls.
        foreach (var child in _rows.GetChildren())
            child.QueueFree();

        // --- graphics ---
        _preset = AddOption("SETTINGS_PRESET",
            new[] { TKeys.Tr("SETTINGS_PRESET_LOW"), TKeys.Tr("SETTINGS_PRESET_MEDIUM"),
                    TKeys.Tr("SETTINGS_PRESET_HIGH"), TKeys.Tr("SETTINGS_PRESET_CUSTOM") });
        _preset.ItemSelected += index =>
        {
            // Items 0–2 are cast straight to QualityPreset, so their order must match that enum;
            // picking item 3 re-syncs, which selects the stored preset again.
            if (index < 3)
                GraphicsSettings.ApplyPreset((QualityPreset)index);
            else
                SyncControls();   // "Custom" is read-only; re-select the real one
        };

        _scale = new HSlider { MinValue = 50, MaxValue = 100, Step = 5,
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _scaleValue = new Label { CustomMinimumSize = new Vector2(56, 0), HorizontalAlignment = HorizontalAlignment.Right };
        // The slider works in whole percent, 50 to 100 in steps of 5, and the setter gets a
        // fraction, so 75 becomes 0.75; _scaleValue's text is written only in SyncControls, not
        // here.
        _scale.ValueChanged += v => GraphicsSettings.SetResolutionScale((float)v / 100f);
        var scaleRow = new HBoxContainer();
        scaleRow.AddChild(_scale);
        scaleRow.AddChild(_scaleValue);
        AddRow("SETTINGS_RESOLUTION", scaleRow);

        _shadows = AddToggle("SETTINGS_SHADOWS", GraphicsSettings.SetShadows);
        _effects = AddToggle("SETTINGS_EFFECTS", GraphicsSettings.SetEffects);
        _clouds = AddToggle("SETTINGS_CLOUDS", GraphicsSettings.SetClouds);

        _view = AddOption("SETTINGS_VIEW_DISTANCE",
            new[] { TKeys.Tr("SETTINGS_PRESET_LOW"), TKeys.Tr("SETTINGS_PRESET_MEDIUM"), TKeys.Tr("SETTINGS_PRESET_HIGH") });
        _view.ItemSelected += index => GraphicsSettings.SetViewDistance((int)index);

        _msaa = AddOption("SETTINGS_ANTIALIASING",
            new[] { TKeys.Tr("SETTINGS_OFF"), "2x", "4x" });
        _msaa.ItemSelected += index => GraphicsSettings.SetMsaa((int)index);

        // An FpsOptions value of 0 is shown as the unlimited label; item indices equal FpsOptions
        // indices, which the handler below and SyncControls both rely on.
        var fpsLabels = new string[GraphicsSettings.FpsOptions.Length];
        for (var i = 0; i < fpsLabels.Length; i++)
            fpsLabels[i] = GraphicsSettings.FpsOptions[i] == 0
                ? TKeys.Tr("SETTINGS_FPS_UNLIMITED") : GraphicsSettings.FpsOptions[i].ToString();
        _fps = AddOption("SETTINGS_FPS_LIMIT", fpsLabels);
        _fps.ItemSelected += index => GraphicsSettings.SetMaxFps(GraphicsSettings.FpsOptions[index]);

        _vsync = AddToggle("SETTINGS_VSYNC", GraphicsSettings.SetVSync);

        // Reset so that SyncControls skips this row when display modes are unsupported, instead of
        // touching a control from an earlier build.
        _display = null;
        if (DisplayModeController.IsSupported)
        {
            _display = AddOption("SETTINGS_DISPLAY",
                new[] { TKeys.Tr(TKeys.SettingsDisplayFullscreen), TKeys.Tr("SETTINGS_DISPLAY_WINDOW") });
            _display.ItemSelected += index => GraphicsSettings.SetDisplay((DisplayMode)index);
        }

        // LanguageNames and LanguageCodes are read as parallel arrays, the same index giving a
        // name and its code.
        _language = AddOption("SETTINGS_LANGUAGE", GraphicsSettings.LanguageNames);
        _language.ItemSelected += index => GraphicsSettings.SetLanguage(GraphicsSettings.LanguageCodes[index]);

        // --- gameplay ---
        GameplaySettings.Load();
        // Load runs first so ShowItemNames holds the stored value; the no-signal press keeps the
        // setter from firing, and since no field keeps this toggle, SyncControls never refreshes
        // it.
        var itemNames = AddToggle("SETTINGS_ITEM_NAMES", GameplaySettings.SetShowItemNames);
        itemNames.SetPressedNoSignal(GameplaySettings.ShowItemNames);

        // --- audio ---
        AudioSettings.Load();
        // AudioSettings.Load above must run first so that Master, Music and Effects give the
        // stored levels that the sliders start at.
        _volumeMaster = AddVolume("SETTINGS_VOLUME_MASTER", AudioSettings.SetMaster, AudioSettings.Master);
        _volumeMusic = AddVolume("SETTINGS_VOLUME_MUSIC", AudioSettings.SetMusic, AudioSettings.Music);
        _volumeEffects = AddVolume("SETTINGS_VOLUME_EFFECTS", AudioSettings.SetEffects, AudioSettings.Effects);
        // drag-test: play the coin pickup at the new effects level when the drag
        // ends, so a change is audible without leaving the menu.
        _volumeEffects.DragEnded += _ => Sfx.Play("coin", 1f, 0.06f);

        SyncControls();
    }

    // Called from GraphicsSettings.Changed: the controls may already be
    // queued for replacement.
    private void SyncControls()
    {
        // _preset is null before the first build and is the first control built, so a valid
        // _preset is taken to mean the rows exist.
        if (_preset == null || !GodotObject.IsInstanceValid(_preset))
            return;

        // Select does not emit item_selected, and the other calls are the no-signal forms, so
        // syncing never loops back into GraphicsSettings.
        _preset.Select((int)GraphicsSettings.Preset);
        _scale.SetValueNoSignal(Mathf.Round(GraphicsSettings.ResolutionScale * 100f));
        _scaleValue.Text = $"{Mathf.RoundToInt(GraphicsSettings.ResolutionScale * 100f)}%";
        _shadows.SetPressedNoSignal(GraphicsSettings.Shadows);
        _effects.SetPressedNoSignal(GraphicsSettings.Effects);
        _clouds.SetPressedNoSignal(GraphicsSettings.Clouds);
        _view.Select(GraphicsSettings.ViewDistance);
        _msaa.Select(GraphicsSettings.Msaa);
        // IndexOf gives -1 for a value not in the list, which is clamped to item 0; for example, a
        // MaxFps of 144 missing from FpsOptions shows the first entry.
        _fps.Select(Math.Max(0, Array.IndexOf(GraphicsSettings.FpsOptions, GraphicsSettings.MaxFps)));
        _vsync.SetPressedNoSignal(GraphicsSettings.VSync);
        _display?.Select((int)GraphicsSettings.Display);
        _language.Select(Math.Max(0, Array.IndexOf(GraphicsSettings.LanguageCodes, GraphicsSettings.Language)));
    }

    private void AddRow(string labelKey, Control control)
    {
        var row = new HBoxContainer();
        row.AddChild(new Label
        {
            Text = TKeys.Tr(labelKey),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(180, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Every control gets the same fixed minimum size, while the label expands from its
        // 180-pixel minimum to take the rest, so the controls line up in one column.
        control.CustomMinimumSize = new Vector2(ControlWidth, RowHeight);
        row.AddChild(control);
        _rows.AddChild(row);
    }

    private HSlider AddVolume(string labelKey, Action<float> setter, float current)
    {
        // Value is set in the initializer, before ValueChanged is wired, so building a slider
        // never calls its setter.
        var slider = new HSlider { MinValue = 0f, MaxValue = 100f, Step = 5f, Value = Mathf.Round(current * 100f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var value = new Label { CustomMinimumSize = new Vector2(56, 0), HorizontalAlignment = HorizontalAlignment.Right,
            Text = $"{Mathf.RoundToInt(current * 100f)}%" };
        slider.ValueChanged += v =>
        {
            setter((float)v / 100f);
            // v is already a percentage, so the label skips the times-100 that the initial text
            // needed; a stored 0.8 starts at 80, and a drag to 65 sends 0.65 to the setter.
            value.Text = $"{Mathf.RoundToInt((float)v)}%";
        };
        var row = new HBoxContainer();
        row.AddChild(slider);
        row.AddChild(value);
        AddRow(labelKey, row);
        return slider;
    }

    private OptionButton AddOption(string labelKey, string[] items)
    {
        var option = new OptionButton();
        foreach (var item in items)
            option.AddItem(item);
        AddRow(labelKey, option);
        return option;
    }

    private CheckButton AddToggle(string labelKey, Action<bool> setter)
    {
        var toggle = new CheckButton { Alignment = HorizontalAlignment.Right };
        // Only user toggles reach the setter; the initial state comes from SyncControls through
        // SetPressedNoSignal, or from the caller, as for the item-names row.
        toggle.Toggled += pressed => setter(pressed);
        AddRow(labelKey, toggle);
        return toggle;
    }
}
