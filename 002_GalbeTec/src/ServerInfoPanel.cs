using Godot;

/// <summary>
/// Server and clock readout.
///
/// Offline it shows the offline label and the machine clock. While connected,
/// the name is the session's server name and the clock is UTC shifted by the
/// session's server clock offset.
/// </summary>
public partial class ServerInfoPanel : PanelContainer
{
    private const float UpdateInterval = 0.5f;
    /// <summary>
    /// Starts at the interval so the first _Process refreshes at once.
    /// </summary>
    private float _elapsed = UpdateInterval;
    private Label _name;
    private Label _time;

    public override void _Ready()
    {
        // Ignore the mouse so the readout never takes clicks from the game view beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 2);
        AddChild(column);
        _name = AddLine(column);
        _time = AddLine(column);
        Refresh();
    }

    public override void _Process(double delta)
    {
        _elapsed += (float)delta;
        if (_elapsed >= UpdateInterval)
        {
            // Resetting to zero drops any overshoot, so updates drift slightly past 0.5 s rather
            // than catching up.
            _elapsed = 0f;
            Refresh();
        }
    }

    private static Label AddLine(Container parent)
    {
        var line = new Label { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeFontSizeOverride("font_size", 13);
        line.AddThemeColorOverride("font_outline_color", Colors.Black);
        line.AddThemeConstantOverride("outline_size", 5);
        parent.AddChild(line);
        return line;
    }

    private void Refresh()
    {
        bool online = GameSession.IsOnline;
        string serverLabel = online ? GameSession.ServerName : TKeys.Tr("SERVER_OFFLINE");
        _name.Text = TKeys.Tr("SERVER_NAME") + ": " + serverLabel;
        _name.AddThemeColorOverride("font_color",
            online ? new Color("8fe388") : new Color("ffb3a8"));
        _time.Text = online
            ? $"{TKeys.Tr("SERVER_TIME")}: {System.DateTime.UtcNow + GameSession.ServerClockOffset:HH:mm:ss} UTC"
            : TKeys.Tr("SERVER_TIME") + ": " + Time.GetTimeStringFromSystem();
    }
}
