using Godot;

/// <summary>
/// Lernen und Skillitems: offline lokal, online über den Server.
/// </summary>
public static class SkillLevelActions
{
    /// <summary>
    /// Ein Skillitem braucht eine Zielklasse; die Auswahl soll sich öffnen.
    /// </summary>
    public static event System.Action ChooseRequested;

    /// <summary>Die ausstehende Auswahl hat sich geändert.</summary>
    public static event System.Action PendingChanged;

    /// <summary>
    /// Whole seconds since the Unix epoch, taken fresh on each call; only the offline item path
    /// passes it on for wait times.
    /// </summary>
    private static long Now => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Freie Skills, jedes Mal aus dem aktuellen Charakterstand.</summary>
    private static System.Collections.Generic.ISet<string> Free =>
        SkillTrainingRules.FreeSkills(GameSession.Class, GameSession.LegacyStarterSkills);

    /// <summary>Ob der Gegenstand ein Skillitem ist.</summary>
    public static bool IsSkillItem(ItemInfo info) =>
        info?.Use is ItemUse.SkillBook or ItemUse.SkillStone or ItemUse.SkillForget
            or ItemUse.SkillReset or ItemUse.SkillResetOne or ItemUse.SkillResetAll
            or ItemUse.SkillFocus
            or ItemUse.SkillChange or ItemUse.SkillWaitClear;

    /// <summary>
    /// Lernt eine Stufe: online über den Server, offline direkt.
    /// </summary>
    public static bool Learn(SkillInfo skill)
    {
        // The local check runs online too, so a request the client already knows is invalid never
        // reaches the server.
        if (!CanLearn(skill)) return false;
        // Online the result comes back from the server, so true only means the request was sent,
        // not that the level was gained.
        if (Online.Active) { Online.Send(new SkillLearnMsg { Skill = skill.Id }); return true; }
        return GameSession.Skills.LevelUp(skill, GameSession.Stats, Branch);
    }

    /// <summary>
    /// A missing branch is passed as an empty string, so the skill rules never see null.
    /// </summary>
    private static string Branch => GameSession.ClassBranch ?? string.Empty;
    public static bool CanLearn(SkillInfo skill) =>
        GameSession.Skills.CanLevelUp(skill, GameSession.Stats, Branch);

    /// <summary>
    /// Nutzt ein Skillitem aus <paramref name="index"/>. Skillmittel lernen sofort,
    /// Zielklassenskills öffnen zuerst eine Auswahl. Wahr, wenn die Stelle ein
    /// solches Item war.
    /// </summary>
    public static bool Use(int index)
    {
        // An empty slot gives a null id; IsSkillItem then returns false for a null info, so empty
        // slots fall through as not handled.
        ItemInfo info = ItemDatabase.Get(GameSession.Inventory[index]?.ItemId);
        if (!IsSkillItem(info)) return false;
        if (SkillTrainingRules.NeedsTarget(info))
        {
            // The slot is stored before the events fire, so listeners already read the new
            // PendingIndex.
            PendingIndex = index;
            PendingChanged?.Invoke();
            GameSession.Chat.AddSystem(TKeys.Tr("SKILL_LV_CHOOSE"));
            ChooseRequested?.Invoke();
            return true;
        }
        Apply(index, null);
        return true;
    }

    /// <summary>Ausführung derselben gewählten Zielklasse im Offline- und Onlinepfad.</summary>
    public static void Choose(SkillInfo skill)
    {
        // The index is read before CancelChoose resets it to -1; swapping these two lines would
        // make Choose never apply anything.
        int index = PendingIndex;
        CancelChoose();
        // Without a pending choice Choose does nothing, so a late or doubled click cannot use an
        // item twice.
        if (index >= 0) Apply(index, skill.Id);
    }

    /// <summary>Abbrechen entfernt keinen Gegenstand und ändert keine Skillstufe.</summary>
    public static void CancelChoose()
    {
        if (PendingIndex < 0) return;
        PendingIndex = -1;
        PendingChanged?.Invoke();
    }

    /// <summary>Die ausstehende Inventarstelle, -1 ohne Auswahl.</summary>
    public static int PendingIndex { get; private set; } = -1;

    /// <summary>
    /// A null target means no target class was chosen; online it is sent as an empty string.
    /// </summary>
    private static void Apply(int index, string target)
    {
        if (Online.Active)
        {
            Online.Send(new SkillItemMsg { Index = index, Skill = target ?? string.Empty });
            return;
        }
        // The offline path works directly on the local skills, stats and inventory, so consuming
        // the item and the level change happen here and not on a server.
        SkillItemOutcome outcome = SkillTrainingRules.Use(
            GameSession.Skills, GameSession.Stats, GameSession.Inventory, index,
            GameSession.Class, GameSession.ClassBranch, Free, Now, GameBootstrap.Random, target);
        // Testschalter: überspringt die Wartezeiten.
        if (OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_SKILLNOWAIT") == "1")
            GameSession.Skills.ClearWaits();
        // A class change resets the branch, so the next learn call passes an empty branch.
        if (outcome.Result == SkillItemResult.ClassReset) GameSession.ClassBranch = string.Empty;
        SkillLevelUi.Report(outcome);
    }

    /// <summary>
    /// Online only the request goes out; the local state stays as it is until the server answers.
    /// </summary>
    public static void TeacherReset()
    {
        if (Online.Active) { Online.Send(new SkillTeacherResetMsg()); return; }
        SkillItemOutcome outcome = SkillTrainingRules.TeacherReset(GameSession.Skills,
            GameSession.Stats, GameSession.Inventory, GameSession.Class, Free);
        SkillLevelUi.Report(outcome);
    }
}
