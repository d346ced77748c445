/*
 * Builds the character window's skill page: a background texture, two toggle buttons for the
 * class's two branch paths, a skill-point label, one icon slot per non-dormant class skill, and
 * fixed bottom rows of leadership, transform, mining, language, profession and mount slots. Each
 * class skill slot carries a rank label and a "+" button, and `Refresh` rewrites all of them
 * whenever skills, stats or the pending skill choice change. Both paths' slots share the same grid
 * positions, and `ShowPath` hides whichever path is not shown. `SkillRankTip` appends buff and
 * stun lines to a skill tooltip's text.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class SkillPanel : Control
{
    private const float SlotSize = 92f;
    private static readonly float[] ColumnX = { 192f, 306f, 420f, 538f, 654f, 768f };
    private static readonly float[] RowY = { 260f, 367f, 475f, 583f, 691f, 806f, 913f };
    private static readonly Color Cream = new("f2e2c0");
    /// <summary>
    /// One entry per class skill slot; `path` is 0 or 1, and `rank` is the label at the bottom of
    /// the slot that `Refresh` fills with the level text.
    /// </summary>
    private readonly List<(SkillInfo skill, int path, IconSlot slot, Label rank, Button plus)> _rows = new();
    private readonly Button[] _pathButtons = new Button[2];
    private Label _points;
    private int _path;

    /// <summary>
    /// Maps coordinates from a 726×885 design sheet, whose origin is at (112, 100), onto the
    /// 356×454 page drawn at (620, 52); for example (112, 100) maps to (620, 52) and (838, 985) to
    /// (976, 506).
    /// </summary>
    private static Vector2 At(float x, float y) =>
        CharacterWindow.P(620f + (x - 112f) / 726f * 356f, 52f + (y - 100f) / 885f * 454f);
    private static Vector2 Size2(float w, float h) => CharacterWindow.Z(w / 726f * 356f, h / 885f * 454f);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/char/skill_page.png"),
            StretchMode = TextureRect.StretchModeEnum.Keep,
            Position = CharacterWindow.P(620f, 52f), MouseFilter = MouseFilterEnum.Stop,
        });
        BuildPathButtons();
        _points = new Label
        {
            Position = At(430f, 137f), Size = Size2(392f, 50f),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _points.AddThemeFontSizeOverride("font_size", 13);
        _points.AddThemeColorOverride("font_color", Cream);
        _points.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
        _points.AddThemeConstantOverride("outline_size", 3);
        AddChild(_points);

        IReadOnlyList<ClassBranchDto> branches = ClassBranches.For(GameSession.Class);
        int[] counts = new int[2];
        foreach (var s in SkillDatabase.ForClass(GameSession.Class))
        {
            if (s.IsDormant) continue;
            // A skill goes to path 1 only when the class has a second branch and the skill's
            // branch matches it; any other skill, including one with no matching branch, goes to
            // path 0.
            int p = branches.Count > 1 && s.Branch == branches[1].Id ? 1 : 0;
            // Each path counts its own index from zero, so the two paths' slots land on the same
            // grid cells and only one set is visible at a time.
            BuildSlot(s, p, counts[p]++);
        }
        Vector2 size = Size2(SlotSize, SlotSize);
        // The three fixed slots take the last row, columns 5, 4 and 3; subtracting 46 (half of
        // `SlotSize`) turns a column/row centre into the slot's top-left corner.
        var lead = new LeadershipSlot(size.X)
            { Position = At(ColumnX[^1] - 46f, RowY[^1] - 46f), Size = size };
        AddChild(lead);
        var trans = new TransformSlot(size.X)
            { Position = At(ColumnX[^2] - 46f, RowY[^1] - 46f), Size = size };
        AddChild(trans);
        var mining = new MiningSlot(size.X)
            { Position = At(ColumnX[^3] - 46f, RowY[^1] - 46f), Size = size };
        AddChild(mining);
        BuildLockedSlots(size);

        GameSession.Skills.Changed += Refresh;
        GameSession.Stats.Changed += Refresh;
        GameSession.ClassBranchChanged += MarkChosen;
        SkillLevelActions.PendingChanged += Refresh;
        // Leaving a pending skill choice open while the page is hidden is avoided by cancelling it
        // as soon as the panel leaves the visible tree.
        VisibilityChanged += () => { if (!IsVisibleInTree()) SkillLevelActions.CancelChoose(); };
        MarkChosen();
        // Starts on the second path when the player's chosen branch is the class's second branch,
        // or in a debug build when that environment value is "1"; otherwise it starts on the first
        // path.
        ShowPath(branches.Count > 1 && (GameSession.ClassBranch == branches[1].Id
                || (OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_SKILLPATH") == "1")) ? 1 : 0);
        Refresh();
    }

    /// <summary>
    /// Checks rows on both paths, including hidden ones, so it reports true even when the only
    /// learnable skill is on the path that is not shown.
    /// </summary>
    public bool HasLearnable => _rows.Any(row => SkillLevelActions.CanLearn(row.skill));

    /// <summary>
    /// Detaches exactly the handlers attached in `_Ready`, so global events do not call `Refresh`
    /// on a freed panel.
    /// </summary>
    public override void _ExitTree()
    {
        GameSession.Skills.Changed -= Refresh;
        GameSession.Stats.Changed -= Refresh;
        GameSession.ClassBranchChanged -= MarkChosen;
        SkillLevelActions.PendingChanged -= Refresh;
    }

    private void BuildPathButtons()
    {
        string[] keys = { "SKILL_PATH_A", "SKILL_PATH_B" };
        IReadOnlyList<ClassBranchDto> branches = ClassBranches.For(GameSession.Class);
        float[] x = { 141f, 285f };
        for (int i = 0; i < 2; i++)
        {
            int path = i;
            var b = new Button
            {
                Text = i < branches.Count ? TKeys.Tr(branches[i].NameKey) : TKeys.Tr(keys[i]),
                TooltipText = i < branches.Count ? ClassChoiceUi.FullName(branches[i]) : string.Empty,
                ToggleMode = true, FocusMode = FocusModeEnum.None, ClipText = true,
                Position = At(x[i], 137f), Size = Size2(136f, 50f)
            };
            b.AddThemeFontSizeOverride("font_size", 13);
            b.AddThemeColorOverride("font_color", new Color(0.78f, 0.74f, 0.66f));
            b.AddThemeColorOverride("font_pressed_color", new Color(0.12f, 0.1f, 0.08f));
            b.AddThemeColorOverride("font_hover_pressed_color", new Color(0.12f, 0.1f, 0.08f));
            b.AddThemeColorOverride("font_hover_color", Colors.White);
            b.AddThemeStyleboxOverride("normal", PathStyle(false, false));
            b.AddThemeStyleboxOverride("hover", PathStyle(false, true));
            b.AddThemeStyleboxOverride("pressed", PathStyle(true, false));
            b.AddThemeStyleboxOverride("hover_pressed", PathStyle(true, true));
            b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            // `path` is a per-iteration copy, so each closure keeps its own index instead of the
            // loop's final value.
            b.Pressed += () => ShowPath(path);
            _pathButtons[i] = b;
            AddChild(b);
        }
    }

    /// <summary>
    /// Rebuilds the text colour and all four state styles so that the button of the player's
    /// current branch gets a gold text colour and a thick gold border; this replaces the styles set
    /// in `BuildPathButtons`.
    /// </summary>
    private void MarkChosen()
    {
        IReadOnlyList<ClassBranchDto> branches = ClassBranches.For(GameSession.Class);
        for (int i = 0; i < _pathButtons.Length; i++)
        {
            bool chosen = i < branches.Count && branches[i].Id == GameSession.ClassBranch;
            Control b = _pathButtons[i];
            b.AddThemeColorOverride("font_color",
                chosen ? new Color("ffd24a") : new Color(0.78f, 0.74f, 0.66f));
            b.AddThemeStyleboxOverride("normal", PathStyle(false, false, chosen));
            b.AddThemeStyleboxOverride("hover", PathStyle(false, true, chosen));
            b.AddThemeStyleboxOverride("pressed", PathStyle(true, false, chosen));
            b.AddThemeStyleboxOverride("hover_pressed", PathStyle(true, true, chosen));
        }
    }

    /// <summary>
    /// `selected` picks the light pressed background, `hover` lightens it by 12%, and `chosen`
    /// overrides the border with a 3-pixel gold one.
    /// </summary>
    private static StyleBoxFlat PathStyle(bool selected, bool hover, bool chosen = false)
    {
        var c = selected ? new Color(0.62f, 0.63f, 0.66f) : new Color(0.17f, 0.17f, 0.18f);
        if (hover) c = c.Lightened(0.12f);
        var s = new StyleBoxFlat
        {
            BgColor = c,
            BorderColor = selected ? new Color("e7c98a") : new Color(0.38f, 0.33f, 0.24f)
        };
        s.SetBorderWidthAll(chosen ? 3 : 1);
        if (chosen) s.BorderColor = new Color("ffd24a");
        s.SetCornerRadiusAll(2);
        return s;
    }

    private void ShowPath(int path)
    {
        _path = path;
        // Sets the toggle states without emitting signals, so the two buttons act as a radio pair
        // and the button for the shown path stays pressed.
        for (int i = 0; i < _pathButtons.Length; i++) _pathButtons[i].SetPressedNoSignal(i == path);
        foreach (var row in _rows)
        {
            bool inPath = row.path == path;
            // Hiding the slot also hides its rank label and "+" button, since both are its
            // children.
            row.slot.Visible = inPath;
        }
    }

    private void BuildSlot(SkillInfo skill, int path, int index)
    {
        // Six columns per row; for example index 7 becomes column 1, row 1. Rows 0–4 hold 30 skill
        // slots per path, and rows 5 and 6 hold the fixed slots.
        int col = index % ColumnX.Length;
        int row = index / ColumnX.Length;
        Vector2 size = Size2(SlotSize, SlotSize);
        Vector2 pos = At(ColumnX[col] - 46f, RowY[row] - 46f);
        IconSlot slot = new(size.X)
        {
            Position = pos,
            DragProvider = () => GameSession.Skills.Level(skill.Id) <= 0 ? null
                : IconSlot.Payload("skill", 0, skill.Id)
        };
        slot.Size = size;
        slot.UsePlainStyle(false);
        slot.Pressed += () =>
        {
            // While a skill choice is pending, a click picks this skill for it instead of casting;
            // with no current player a click does nothing.
            if (SkillLevelActions.PendingIndex >= 0) SkillLevelActions.Choose(skill);
            else Player.Current?.UseSkill(skill);
        };
        AddChild(slot);

        var name = new Label
        {
            Position = new Vector2(2f, size.Y - 18f), Size = new Vector2(size.X - 4f, 16f),
            HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore
        };
        name.AddThemeFontSizeOverride("font_size", 10);
        name.AddThemeColorOverride("font_color", Cream);
        name.AddThemeColorOverride("font_outline_color", Colors.Black);
        name.AddThemeConstantOverride("outline_size", 4);
        slot.AddChild(name);
        var plus = new Button
        {
            Text = "+", FocusMode = FocusModeEnum.None, Position = new Vector2(size.X - 20f, 0f),
            Size = new Vector2(20f, 20f)
        };
        plus.AddThemeFontSizeOverride("font_size", 14);
        var normal = new StyleBoxFlat { BgColor = new Color(0.42f, 0.30f, 0.20f), BorderColor = new Color("e7c98a") };
        normal.SetBorderWidthAll(1); normal.SetCornerRadiusAll(3);
        // The hover, pressed and disabled looks are copies of the normal box, so they keep its
        // one-pixel border and rounded corners and change only their colours.
        var pressed = (StyleBoxFlat)normal.Duplicate();
        pressed.BgColor = new Color(0.58f, 0.42f, 0.26f);
        var disabled = (StyleBoxFlat)normal.Duplicate();
        disabled.BgColor = new Color(0.16f, 0.14f, 0.12f, 0.8f);
        disabled.BorderColor = new Color(0.35f, 0.30f, 0.22f);
        plus.AddThemeStyleboxOverride("normal", normal);
        plus.AddThemeStyleboxOverride("hover", pressed);
        plus.AddThemeStyleboxOverride("pressed", pressed);
        plus.AddThemeStyleboxOverride("disabled", disabled);
        plus.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        plus.Pressed += () => LearnOrImprove(skill);
        slot.AddChild(plus);

        _rows.Add((skill, path, slot, name, plus));
    }

    private static void LearnOrImprove(SkillInfo skill)
    {
        // Read before `Learn`, which can change the level; a successful first learn also puts the
        // skill into the first free quick slot.
        bool firstTime = GameSession.Skills.Level(skill.Id) == 0;
        if (SkillLevelActions.Learn(skill) && firstTime)
            GameSession.QuickSlots.AssignFirstFree(new QuickEntry(QuickKind.Skill, skill.Id));
    }

    private void Refresh()
    {
        CharacterStats stats = GameSession.Stats;
        _points.Text = $"{TKeys.Tr("STAT_SKILL_POINTS")}: {stats.SkillPoints}";
        foreach (var (skill, path, slot, rank, plus) in _rows)
        {
            int lv = GameSession.Skills.Level(skill.Id);
            bool levelLocked = stats.Level < skill.RequiredLevel;
            slot.SetContent(SkillIcon.Load(skill), SkillIcon.Tint(skill, lv > 0), 1,
                TipText.Skill(skill, lv), 0);
            // Below the skill's required character level the label shows that level in red;
            // otherwise it shows the skill level name, in gold once mastered.
            rank.Text = levelLocked ? $"{TKeys.Tr("HUD_LEVEL")} {skill.RequiredLevel}"
                : SkillLevels.Label(lv);
            rank.Modulate = levelLocked ? new Color(1f, 0.6f, 0.55f)
                : SkillLevels.IsMastered(lv) ? new Color("ffd24a") : Colors.White;
            // A null class branch is treated as an empty branch id; the button is visible only
            // below `PointsMaxRank` and for skills in the player's branch, and it is disabled
            // while the skill cannot be learned.
            plus.Visible = lv < SkillLevels.PointsMaxRank && skill.InBranch(GameSession.ClassBranch ?? string.Empty);
            plus.Disabled = !SkillLevelActions.CanLearn(skill);
            // During a pending skill choice, learned skills are tinted brighter so they stand out
            // as valid picks.
            slot.Modulate = SkillLevelActions.PendingIndex >= 0 && lv > 0
                ? new Color(1.25f, 1.15f, 0.8f) : Colors.White;
        }
    }
    private void BuildLockedSlots(Vector2 size)
    {
        // Language slot positions 0–3 take row 5, columns 0–3; the profession and mount slots
        // continue at positions 4–8, which means row 5, columns 4–5, then row 6, columns 0–2.
        LanguageUi.ApplyDebugRanks();
        string[] langs = { "neutral", "red", "blue", "yellow" };
        for (int n = 0; n < langs.Length; n++)
        {
            var slot = new LanguageSlot(size.X, langs[n], $"res://assets/icons/skills/lang_{langs[n]}.png")
            { Position = SlotAt(n) };
            slot.Size = size;
            AddChild(slot);
        }
        var locked = new List<(string icon, string name, string mode)>
        {
            ("res://assets/icons/skills/horse_level.png", TKeys.Tr("MOUNT_TITLE"), "riding"),
            ("res://assets/icons/skills/pets.png", TKeys.Tr("MOUNT_CARD_PET"), "pet"),
            ("res://assets/icons/skills/mount_call.png", TKeys.Tr("MOUNT_TITLE"), null),
            ("res://assets/icons/skills/fishing.png", TKeys.Tr("FISH_TITLE"), "fishing"),
            ("res://assets/icons/skills/alchemy.png", TKeys.Tr("PROF_ALCHEMY"), "alchemy"),
        };
        for (int n = 0; n < locked.Count; n++)
        {
            // An entry with a mode becomes a profession slot; with no mode, the mount-call icon
            // picks `MountCallSlot` and any other icon picks `LockedSkillSlot`.
            IconSlot s = locked[n].mode is { } mode
                ? new ProfessionSlot(size.X, mode, locked[n].icon)
                : locked[n].icon.EndsWith("mount_call.png")
                    ? new MountCallSlot(size.X)
                    : new LockedSkillSlot(size.X, locked[n].icon, locked[n].name);
            s.Position = SlotAt(langs.Length + n);
            s.Size = size;
            AddChild(s);
        }
    }

    private Vector2 SlotAt(int n)
    {
        // Positions 0–5 go in the second-to-last row and later positions wrap into the last row,
        // so position 8 becomes row 6, column 2.
        int row = n < ColumnX.Length ? RowY.Length - 2 : RowY.Length - 1;
        int column = n < ColumnX.Length ? n : n - ColumnX.Length;
        return At(ColumnX[column] - 46f, RowY[row] - 46f);
    }
}

// Linhas de dica com os bônus (buffs) de uma perícia.
public static class SkillRankTip
{
    /// <summary>
    /// Adds one line per non-zero buff, in a fixed order: attack, defence, attack speed, move
    /// speed, vulnerability.
    /// </summary>
    public static void AppendBuff(System.Text.StringBuilder text, SkillBuffValues values)
    {
        Line(text, "STAT_ATTACK", values.AttackPoints, string.Empty);
        Line(text, "STAT_DEFENSE", values.DefensePoints, string.Empty);
        Line(text, "IB_ATTACK_SPEED", values.AttackSpeedPercent, " %");
        Line(text, "IB_MOVE_SPEED", values.MoveSpeedPercent, " %");
        Line(text, "SKILL_TIP_VULNERABILITY", values.VulnerabilityPercent, " %");
    }

    // Chance de atordoar de uma perícia de ataque no nível dado.
    public static void AppendAttack(System.Text.StringBuilder text, SkillInfo skill, int level)
    {
        float chance = skill.StunChanceAt(level);
        // The chance is rounded, without a sign, and the line is only added when it is positive.
        if (chance > 0f) text.Append($"\n{TKeys.Tr("IB_STUN_CHANCE")}: {Math.Round(chance)} %");
    }

    private static void Line(System.Text.StringBuilder text, string key, float value, string unit)
    {
        // Zero values add no line at all. For example, 12.4 with unit " %" becomes "\n<label>: +12
        // %", and a negative value keeps its own minus sign. `Math.Round` rounds halves to even,
        // so 2.5 shows as 2.
        if (value == 0f) return;
        text.Append($"\n{TKeys.Tr(key)}: {(value > 0 ? "+" : string.Empty)}{Math.Round(value)}{unit}");
    }
}
