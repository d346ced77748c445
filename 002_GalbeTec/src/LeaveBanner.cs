/*
 * A top-centre panel that mirrors SessionExit's countdown. _Ready builds the style, the label and
 * the cancel button once and leaves the panel hidden. Each frame, _Process polls Counting, shows
 * or hides the panel, and picks the message from CountingKind.
 */
using Godot;

// Le compte a rebours d'un depart de session (personnage, deconnexion ou
// sortie), avec le bouton qui l'annule.
public partial class LeaveBanner : PanelContainer
{
    private Label _label;
    private Button _cancel;

    public override void _Ready()
    {
        // En haut au centre.
        SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        // The panel sits 104 px below the top edge. Growing in both directions keeps it centred as
        // the text width changes.
        OffsetTop = 104f;
        GrowHorizontal = GrowDirection.Both;
        MouseFilter = MouseFilterEnum.Stop;

        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.06f, 0.08f, 0.88f),
            BorderColor = new Color("c9a24e")
        };
        style.SetBorderWidthAll(2);
        style.SetCornerRadiusAll(6);
        style.ContentMarginLeft = 14f;
        style.ContentMarginRight = 10f;
        style.ContentMarginTop = 8f;
        style.ContentMarginBottom = 8f;
        AddThemeStyleboxOverride("panel", style);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        AddChild(row);

        _label = new Label { VerticalAlignment = VerticalAlignment.Center };
        _label.AddThemeFontSizeOverride("font_size", 20);
        row.AddChild(_label);

        _cancel = new Button
        {
            Text = TKeys.Tr("SESSION_CANCEL_BUTTON"),
            CustomMinimumSize = new Vector2(150f, 48f),
            FocusMode = FocusModeEnum.None
        };
        // The panel is not hidden here. Once Cancel stops the countdown, the next _Process sees
        // Counting false and hides it.
        _cancel.Pressed += () => SessionExit.Cancel();
        row.AddChild(_cancel);

        Visible = false;
    }

    public override void _Process(double delta)
    {
        bool counting = SessionExit.Counting;
        Visible = counting;
        if (!counting) return;

        // Any kind other than "character" or "quit" falls back to the logout message.
        string key = SessionExit.CountingKind switch
        {
            "character" => "SESSION_CHARACTER_IN",
            "quit" => "SESSION_QUIT_IN",
            _ => "SESSION_LOGOUT_IN"
        };
        _label.Text = $"{TKeys.Tr(key)} {SessionExit.CountingSeconds} ...";
        // Both texts are translated again every frame, so they follow any change in what TKeys.Tr
        // returns while the countdown runs.
        _cancel.Text = TKeys.Tr("SESSION_CANCEL_BUTTON");
    }
}
