using Godot;

// Icone d'une langue. Allumee quand le personnage la connait, avec son
// niveau en bas ; le niveau passe en or des que la langue s'ecrit.
public partial class LanguageSlot : IconSlot
{
    /// <summary>
    /// Cream marks the level of a known language, Gold one that can also be written.
    /// </summary>
    private static readonly Color Cream = new Color("f2e2c0");
    private static readonly Color Gold = new Color("e8c25a");
    private static readonly Color Dimmed = new Color(0.62f, 0.62f, 0.62f, 1f);

    private readonly string _language;
    private readonly string _iconPath;
    private Label _level;

    public LanguageSlot(float size, string language, string iconPath) : base(size)
    {
        _language = language;
        _iconPath = iconPath;
    }

    public override void _Ready()
    {
        base._Ready();

        UsePlainStyle(false);

        _level = new Label
        {
            Position = new Vector2(2f, Size.Y - 18f),
            Size = new Vector2(Size.X - 4f, 16f),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _level.AddThemeFontSizeOverride("font_size", 10);
        _level.AddThemeColorOverride("font_outline_color", Colors.Black);
        _level.AddThemeConstantOverride("outline_size", 4);
        AddChild(_level);

        // La memoire s'allume ou s'eteint a chaud, comme l'equipement.
        GameSession.Languages.Changed += Refresh;
        // Runs once now so the slot is right before any Changed event fires. It must come after
        // _level is created, since Refresh writes to it.
        Refresh();
    }

    public override void _ExitTree()
    {
        // Unsubscribing matters: otherwise the session's Changed event keeps this slot alive and
        // calls Refresh after it has left the tree.
        GameSession.Languages.Changed -= Refresh;
        base._ExitTree();
    }

    private void Refresh()
    {
        // La langue du royaume se parle d'office, au niveau maximal.
        bool native = _language == Languages.OfKingdom(GameSession.Kingdom);
        int rank = native ? Languages.MaxRank : GameSession.Languages.Rank(_language);

        // Une langue inconnue reste visible mais engourdie.
        Color bright = native || Languages.Understand(rank) > 0 ? Colors.White : Dimmed;

        SetContent(LeadershipRoleMenu.LoadIcon(_iconPath), bright, 0, LanguageUi.Tip(_language));
        _level.Text = Languages.Label(rank);
        // The single '|' is a plain boolean OR here. A native language is always gold, whatever
        // its rank.
        _level.AddThemeColorOverride("font_color", rank >= Languages.WriteFromRank | native ? Gold : Cream);
    }
}
