/*
 * Keeps a vertical column of quest buttons pinned to the left edge of the screen, rebuilt from
 * GameSession.Quests whenever that list changes. Each entry is a scroll icon with a border colored
 * by completion and a progress count beneath it. Pressing an entry passes the quest's Id to the
 * Opened callback. Opened is a settable delegate rather than an event, so assigning it replaces
 * any earlier handler.
 */
using Godot;

/// <summary>
/// 화면 가장자리에 붙어 있는 수주 퀘스트 두루마리. 퀘스트마다 버튼 하나가
/// 생깁니다.
/// </summary>
public partial class QuestScrollBar : VBoxContainer
{
    private const float ButtonSize = 52f;
    private const float Margin = 12f;
    private const string IconPath = "res://assets/icons/quest_scroll.png";

    private static readonly Color DoneColor = new("3fae4a");
    private static readonly Color OpenColor = new("8a7448");

    // 누르면 해당 퀘스트 창을 엽니다.
    public System.Action<string> Opened { get; set; }

    public override void _Ready()
    {
        // Ignoring the mouse on the column lets clicks through its empty space, while the buttons
        // inside still receive them.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 8);
        // Centre-left anchors with both offsets at Margin start the column 12 pixels from the left
        // edge. It grows rightward, and equally up and down, to fit its entries.
        SetAnchorsPreset(LayoutPreset.CenterLeft);
        GrowHorizontal = GrowDirection.End;
        GrowVertical = GrowDirection.Both;
        OffsetLeft = Margin;
        OffsetRight = Margin;
        OffsetTop = 0;
        OffsetBottom = 0;
        GameSession.Quests.Changed += Rebuild;
        Rebuild();
    }

    public override void _ExitTree()
    {
        GameSession.Quests.Changed -= Rebuild;
    }

    private void Rebuild()
    {
        foreach (var child in GetChildren()) child.QueueFree();
        foreach (var quest in GameSession.Quests.Items)
            AddChild(BuildEntry(quest));
    }

    private Control BuildEntry(Quest quest)
    {
        // Progress 3 of Goal 10 gives "3 / 10", which appears both in the tooltip and in the label
        // under the button.
        var count = $"{quest.Progress} / {quest.Goal}";
        var entry = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        entry.AddThemeConstantOverride("separation", 1);

        var button = new Button
        {
            Icon = GD.Load<Texture2D>(IconPath),
            ExpandIcon = true,
            IconAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(ButtonSize, ButtonSize),
            FocusMode = FocusModeEnum.None,
            TooltipText = TKeys.Tr(quest.TitleKey) + "  (" + count + ")",
        };
        UiStyle.Slot(button);
        button.Pressed += () => Opened?.Invoke(quest.Id);
        // Only the normal state gets the colored border, and other states are left as they were.
        if (quest.IsComplete)
            button.AddThemeStyleboxOverride("normal", Border(DoneColor));
        else
            button.AddThemeStyleboxOverride("normal", Border(OpenColor));
        entry.AddChild(button);

        // 수행률 숫자.
        var countLabel = new Label
        {
            Text = count,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        countLabel.AddThemeFontSizeOverride("font_size", 11);
        countLabel.AddThemeColorOverride("font_outline_color", Godot.Colors.Black);
        countLabel.AddThemeConstantOverride("outline_size", 4);
        entry.AddChild(countLabel);

        return entry;
    }

    private static StyleBoxFlat Border(Color color)
    {
        // Each call makes a fresh box, so every button owns its stylebox, and the 0.82 alpha lets
        // the scene show faintly through.
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.08f, 0.11f, 0.82f),
            BorderColor = color,
        };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(6);
        return box;
    }
}
