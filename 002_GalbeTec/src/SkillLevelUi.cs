/*
 * Builds chat text for the results of skill training and shows it. Text maps a result code to a
 * translated string, filling in the skill's name, its rank label, the remaining count, a wait
 * duration or the experience cost of the next training. Any code not matched gets the not-an-item
 * text. Report turns an outcome into a code through SkillTrainingRules, and Show posts the text to
 * chat, plays a sound on advancement and logs in debug builds.
 */
using Godot;
using System;

public static class SkillLevelUi
{
    public static string Duration(long seconds)
    {
        // Clamps to at least one minute and truncates: 20 s shows "1 min", and 3725 s gives h=1,
        // m=2, "1 h 2 min". Leftover seconds are dropped.
        seconds = Math.Max(60L, seconds);
        long h = seconds / 3600, m = (seconds % 3600) / 60;
        if (h <= 0) return m + " min";
        return h + " h " + m + " min";
    }

    private static string SkillName(string id)
    {
        var info = SkillDatabase.Get(id);
        // An unknown id yields an empty name rather than null.
        return info == null ? string.Empty : TKeys.Tr(info.NameKey);
    }

    public static string Text(string code, string skill, int left, long waitSeconds, int points, int rankAfter = -1)
    {
        string name = SkillName(skill);
        // A rankAfter below zero (the default -1) means reading the current level from the
        // session. A null skill looks up the empty id.
        int rank = rankAfter >= 0 ? rankAfter : GameSession.Skills.Level(skill ?? string.Empty);
        // With no skill the label stays empty, even though a rank was read.
        string label = string.IsNullOrEmpty(skill) ? string.Empty : SkillLevels.Label(rank);
        // Cost is the ExpCost of the training for this rank, or 0 when TrainingFor returns null.
        // N0 formats it with group separators.
        long cost = SkillLevels.TrainingFor(rank)?.ExpCost ?? 0L;
        return code switch
        {
            "skill_advanced" => string.Format(TKeys.Tr("SKILL_LV_ADVANCED"), name, label),
            "skill_progress" => string.Format(TKeys.Tr("SKILL_LV_PROGRESS"), left),
            "skill_failed" => TKeys.Tr("SKILL_LV_FAILED"),
            "skill_no_branch" => TKeys.Tr("SKILL_LV_NO_BRANCH"),
            "skill_wrong_class" => TKeys.Tr("SKILL_LV_WRONG_CLASS"),
            "skill_not_learned" => TKeys.Tr("SKILL_LV_NOT_LEARNED"),
            "skill_not_mastered" => TKeys.Tr("SKILL_LV_NOT_MASTERED"),
            "skill_wrong_stage" => TKeys.Tr("SKILL_LV_WRONG_STAGE"),
            "skill_max_rank" => TKeys.Tr("SKILL_LV_MAX"),
            "skill_waiting" => string.Format(TKeys.Tr("SKILL_LV_WAITING"), Duration(waitSeconds)),
            "skill_no_exp" => string.Format(TKeys.Tr("SKILL_LV_NO_EXP"), cost.ToString("N0")),
            "skill_forgotten" => string.Format(TKeys.Tr("SKILL_LV_FORGOTTEN"), name),
            "skill_forget_mastered" => TKeys.Tr("SKILL_LV_FORGET_MASTERED"),
            "skill_reset_done" => string.Format(TKeys.Tr("SKILL_LV_RESET_DONE"), name, points),
            "skill_focused" => TKeys.Tr("SKILL_LV_FOCUSED"),
            "skill_focus_already" => TKeys.Tr("SKILL_LV_FOCUS_ALREADY"),
            "skill_wait_cleared" => TKeys.Tr("SKILL_LV_WAIT_CLEARED"),
            "skill_nothing_to_clear" => TKeys.Tr("SKILL_LV_NOTHING_TO_CLEAR"),
            "skill_reset_all" or "skill_teacher_done" => string.Format(TKeys.Tr("SKILL_LV_TEACHER_DONE"), points),
            "skill_class_reset" => string.Format(TKeys.Tr("SKILL_LV_CLASS_RESET"), points),
            "skill_teacher_too_high" => string.Format(TKeys.Tr("SKILL_LV_TEACHER_TOO_HIGH"), SkillLevels.TeacherResetMaxLevel),
            "skill_teacher_no_gold" => TKeys.Tr("SKILL_LV_TEACHER_NO_GOLD"),
            "skill_nothing_to_reset" => TKeys.Tr("SKILL_LV_NOTHING_TO_RESET"),
            _ => TKeys.Tr("SKILL_LV_NOT_ITEM"),
        };
    }

    public static void Report(SkillItemOutcome outcome)
    {
        Show(SkillTrainingRules.Code(outcome.Result), outcome.Skill, outcome.Left, outcome.WaitSeconds, outcome.Points);
    }

    public static void Show(string code, string skill, int left, long waitSeconds, int points, int rankAfter = -1)
    {
        GameSession.Chat.AddSystem(Text(code, skill, left, waitSeconds, points, rankAfter));
        if (code == "skill_advanced") Sfx.Play("cast", 1.0f, 0.06f);
        // The debug line reads the current level from the session, not rankAfter.
        if (OS.IsDebugBuild())
            GD.Print("[SKILL] " + code + " " + skill + " Stufe " + SkillLevels.Label(GameSession.Skills.Level(skill ?? string.Empty)) + " noch " + left + " Warten " + waitSeconds + " s Punkte " + points);
    }
}
