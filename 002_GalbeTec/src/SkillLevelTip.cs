/*
 * Appends extra tooltip lines for skills: a placeholder note, and an other-branch note once a
 * branch is chosen. Book progress and the remaining read wait are added only for mastered levels
 * that need books. ItemHint returns the hint text for skill items and null for any other item.
 */
using System.Text;
using Godot;

/// <summary>
/// Tipp-Zusatzzeilen für die Fertigkeitsstufen: Platzhalter, Fertigkeit einer anderen Lehre,
/// gelesene Bücher und Schriftrollenwartezeit.
/// </summary>
public static class SkillLevelTip
{
	public static void Append (StringBuilder text, SkillInfo skill, int level)
	{
		if (skill.Placeholder)
		{
			text.Append('\n').Append(TKeys.Tr("SKILL_LV_PLACEHOLDER"));
		}
		string branch = GameSession.ClassBranch ?? string.Empty;
		if (branch.Length > 0 && !skill.InBranch(branch))
		{
			text.Append('\n').Append(TKeys.Tr("SKILL_LV_OTHER_BRANCH"));
		}
		if (!SkillLevels.IsMastered(level) || SkillLevels.BooksNeeded(level) <= 0)
		{
			return;
		}
		text.Append('\n').Append(string.Format(TKeys.Tr("SKILL_LV_TIP_BOOKS"), GameSession.Skills.TrainingDone(skill.Id), SkillLevels.BooksNeeded(level)));
		// Seconds left until the next read: if NextRead lies 90 s ahead, wait is 90 and the line
		// is shown; zero or a past time adds nothing.
		long wait = GameSession.Skills.NextRead(skill.Id) - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		if (wait > 0)
		{
			text.Append('\n').Append(string.Format(TKeys.Tr("SKILL_LV_TIP_NEXT"), SkillLevelUi.Duration(wait)));
		}
	}

	public static string ItemHint (ItemInfo info)
	{
		return SkillLevelActions.IsSkillItem(info) ? TKeys.Tr("SKILL_LV_TIP_HINT") : null;
	}
}
