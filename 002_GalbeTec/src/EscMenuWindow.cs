/*
 * Builds a painted escape menu whose rows raise events and leave the actual handling to the owner.
 * The four rows 0–3 are always shown. Logout and channel rows sit at 4 and 5 only when online or
 * when the debug variable is set. The rescue row moves between 6 and 4 to fit. Hiding the window
 * also closes the channel dropdown, and showing it refreshes the channel label.
 */
using System;
using Godot;

public partial class EscMenuWindow : PaintedWindow
{
    // Evenly spaced rows down the window (158 px pitch).
    private static readonly float[] BarY = { 450f, 608f, 767f, 925f, 1083f, 1241f, 1399f };
    private Button _channelButton;
    private ChannelDropdown _dropdown;

    public event Action SettingsRequested;
    public event Action MainMenuRequested;
    public event Action QuitRequested;
    public event Action LogoutRequested;
    public event Action<int> ChannelChosen;
    public event Action RescueRequested;

    /// <summary>
    /// This is re-evaluated on each read; any non-empty value of the variable counts as on.
    /// </summary>
    private static bool ShowOnlineRows =>
        Online.Active || DebugEnv.Get("OBVERIO_SHOWCHANNELS").Length > 0;

	#region Godot lifecycle

	public override void _Ready()
    {
        Build("res://assets/ui/menu/window.png",
            new Vector2(27, 48), new Vector2(1063, 1907), 0.33f,
            Control.LayoutPreset.Center, false, 0f);

        Title(TKeys.Tr("MENU_TITLE"), 390, 62, 380, 75, 15);
        CloseButton(1018, 80, 56, 56);

        // Resume only hides the window, and Settings hides it before raising its event. Main menu
        // and Quit leave visibility to whoever handles the event.
        AddBar(0, "MENU_RESUME", Hide);
        AddBar(1, "MENU_SETTINGS", () => { Hide(); SettingsRequested?.Invoke(); });
        AddBar(2, "MENU_TO_MAIN", () => MainMenuRequested?.Invoke());
        AddBar(3, "MENU_QUIT", () => QuitRequested?.Invoke());

        if (ShowOnlineRows)
            BuildOnlineRows();

        // The rescue row goes below the online rows when those are shown.
        AddExtraBar(ShowOnlineRows ? 6 : 4, TKeys.Tr("MENU_RESCUE"), () => { Hide(); RescueRequested?.Invoke(); });

        VisibilityChanged += () =>
        {
            // _dropdown stays null when the online rows were never built.
            if (!Visible && _dropdown != null) _dropdown.Visible = false;
        };
    }

	#endregion

    private void AddBar(int index, string key, Action action)
    {
        Button bar = Hot(Holder, 190, BarY[index], 790, 100, TKeys.Tr(key));
        bar.Pressed += action;
    }

    // A row with its own dark plate behind the button.
    private Button AddExtraBar(int index, string text, Action action)
    {
        // The plate is added before the button so the button draws above it. Ignore lets clicks
        // pass through to the button.
        var plate = new Panel { Position = P(190, BarY[index]), Size = Z(790, 100), MouseFilter = MouseFilterEnum.Ignore };
        var plateStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.20f, 0.18f, 0.16f, 1.0f),
            BorderColor = new Color("8a7550")
        };
        plateStyle.SetBorderWidthAll(2);
        plateStyle.SetCornerRadiusAll(3);
        plate.AddThemeStyleboxOverride("panel", plateStyle);
        Holder.AddChild(plate);

        Button bar = Hot(Holder, 190, BarY[index], 790, 100, text);
        bar.Pressed += action;

        return bar;
    }

    private void BuildOnlineRows()
    {
        AddExtraBar(4, TKeys.Tr("LOGIN_LOGOUT"), () => { Hide(); LogoutRequested?.Invoke(); });

        // Shows the channel you're on; clicking opens the channel list.
        _channelButton = AddExtraBar(5, ChannelText(), () => _dropdown.Toggle());

        // The dropdown sits just right of the window's row area, level with the first row.
        _dropdown = new ChannelDropdown { Position = P(1066, BarY[0]) };
        Holder.AddChild(_dropdown);

        _dropdown.Chosen += channel => { Hide(); ChannelChosen?.Invoke(channel); };

        // The current channel can change between openings - refresh the
        // label whenever the window is shown.
        VisibilityChanged += () =>
        {
			if (Visible)
				_channelButton.Text = ChannelText();
		};
    }

	#region Methods

    private static string ChannelText() =>
        $"{TKeys.Tr("SESSION_CHANNEL_SWITCH")}  ({TKeys.Tr("CHANNEL_TITLE")} {GameSession.Channel})";

    /// <summary>
    /// Without online rows _dropdown is null, so this only shows the window.
    /// </summary>
    public void ShowWithChannelList()
    {
        Show();
        _dropdown?.Toggle();
    }

    #endregion
}
