/*
 * Debug-only, single-player test harness for skill ranks, driven by environment variables.
 * RunIfRequested returns early unless at least one of OBVERIO_SKILLRANK, OBVERIO_SKILLITEMS or
 * OBVERIO_SKILLDEMO is set. Otherwise a one-shot timer later sets ranks (and quick slots if
 * OBVERIO_SKILLQUICK is also set), hands out items, or runs the demo. RunDemo resets two skills of
 * the current branch and then queues its checks on timers half a second apart, so each step acts
 * on the state the previous step left. Every step is logged through Log with the "[SKILL]" prefix.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>
/// Testlauf Fertigkeitsstufen, nur Debug, nur Einzelspiel: per Umgebungsvariable einschalten
/// (OBVERIO_SKILLRANK gibt Stufen vor, OBVERIO_SKILLITEMS die Schriftrollen, OBVERIO_SKILLQUICK belegt
/// den Schnellzugriff). OBVERIO_SKILLDEMO=1 prüft die Regeln der Reihe nach auf der gewählten Klasse
/// und schreibt jeden Schritt mit „[SKILL]“ ins Protokoll.
/// </summary>
public static class SkillLevelDemo
{
	public static void RunIfRequested (Hud hud)
	{
		// Release builds and online sessions never reach the environment checks.
		if (!OS.IsDebugBuild() || Online.Active)
		{
			return;
		}
		// Expected format is comma-separated "id:rank" pairs, where the rank is a number or a rank
		// label such as "M10".
		string ranks = DebugEnv.Get("OBVERIO_SKILLRANK");
		bool items = DebugEnv.Get("OBVERIO_SKILLITEMS") == "1";
		bool demo = DebugEnv.Get("OBVERIO_SKILLDEMO") == "1";
		if (ranks.Length == 0 && !items && !demo)
		{
			return;
		}
		// Godot's CreateTimer with processAlways true fires after 0.7 seconds even while the scene
		// tree is paused.
		hud.GetTree().CreateTimer(0.7, true, false, false).Timeout += () =>
		{
			if (ranks.Length > 0)
			{
				SetRanks(ranks);
				if (DebugEnv.Get("OBVERIO_SKILLQUICK") == "1")
				{
					// The slot only advances for ids found in the database, so unknown ids leave
					// no gaps: with "x:3,y:5" and x unknown, y goes to slot 0.
					int slot = 0;
					foreach (string part in ranks.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
					{
						string skillId = part.Split(':')[0].Trim();
						if (SkillDatabase.Get(skillId) != null)
						{
							GameSession.QuickSlots.Set(slot++, new QuickEntry(QuickKind.Skill, skillId));
						}
					}
				}
			}
			if (items)
			{
				GiveItems();
			}
			if (demo)
			{
				RunDemo(hud);
			}
		};
	}

	/// <summary>
	/// A number is returned as given, with no range check. Otherwise the text is compared
	/// case-insensitively with each label from 1 to MaxRank. Text that matches nothing yields 0, so
	/// SetRanks then sets that skill to level 0.
	/// </summary>
	private static int ParseRank (string text)
	{
		if (int.TryParse(text, out int number))
		{
			return number;
		}
		// Bezeichnung wie „M10“ entspricht der Stufe mit dieser Anzeige
		for (int rank = 1; rank <= SkillLevels.MaxRank; rank++)
		{
			if (string.Equals(SkillLevels.Label(rank), text, System.StringComparison.OrdinalIgnoreCase))
			{
				return rank;
			}
		}
		return 0;
	}

	private static void SetRanks (string text)
	{
		foreach (string part in text.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
		{
			// Entries without exactly one colon, or with an unknown id, are skipped silently, but
			// the log line below still echoes the full input.
			string[] pair = part.Split(':');
			if (pair.Length == 2 && SkillDatabase.Get(pair[0].Trim()) != null)
			{
				GameSession.Skills.SetLevel(pair[0].Trim(), ParseRank(pair[1].Trim()));
			}
		}
		GD.Print("[SKILL] Stufen gesetzt: " + text);
	}

	private static void GiveItems ()
	{
		foreach (SkillItemDto item in SkillLevels.Items)
		{
			SkillInfo skill = SkillDatabase.Get(item.Skill);
			// Skill items of the current class, or whose skill is not in the database, are given 3
			// each.
			if (skill == null || skill.Class == GameSession.Class)
			{
				GameSession.Inventory.Add(item.Item, 3);
			}
		}
		foreach (string item in new[] { "skill_reset_scroll", "skill_focus_potion", "skill_wait_scroll" })
		{
			GameSession.Inventory.Add(item, 2);
		}
	}

	private static void Log (string step)
	{
		GD.Print("[SKILL] " + step);
	}

	private static string Rank (string id)
	{
		return SkillLevels.Label(GameSession.Skills.Level(id));
	}

	/// <summary>
	/// Prüft auf der gestarteten Spielfigur der Reihe nach: Lernen mit Punkten, Bücher, Wartezeit,
	/// Bannrolle, Vergessen, Sammlung, Seelenstein und die Anzeige der Höchststufe.
	/// </summary>
	private static void RunDemo (Hud hud)
	{
		if (string.IsNullOrEmpty(GameSession.ClassBranch))
		{
			// Takes the first branch from ClassBranches.For, so that list must not be empty.
			string branch = ClassBranches.For(GameSession.Class)[0].Id;
			GameSession.ClassBranch = branch;
			Log("Klasse gesetzt: " + branch);
		}
		// The first two skills of the branch, in database order, are used for every step.
		IEnumerator<SkillInfo> skills = SkillDatabase.ForClass(GameSession.Class).Where(s => s.InBranch(GameSession.ClassBranch)).GetEnumerator();
		SkillInfo first = skills.MoveNext() ? skills.Current : null;
		SkillInfo second = skills.MoveNext() ? skills.Current : null;
		if (first == null || second == null)
		{
			Log("Demo braucht zwei Fertigkeiten der Lehre");
			return;
		}
		hud.ShowCharacterTab(2);
		GameSession.Skills.SetLevel(first.Id, 0);
		GameSession.Skills.SetLevel(second.Id, 0);
		GameSession.Skills.ClearWaits();
		GameSession.Stats.GrantPoints(0, 30);
		Log($"Erfahrung {GameSession.Stats.Exp:N0}, Punkte {GameSession.Stats.SkillPoints}");

		var tree = hud.GetTree();
		double t = 0.0;
		// Each call adds 0.5 to the shared t, so the timers all start now but fire at 0.5, 1.0,
		// 1.5 s and so on, in the order the steps are queued.
		void Then (System.Action action)
		{
			t += 0.5;
			tree.CreateTimer(t, true, false, false).Timeout += action;
		}

		Then(() =>
		{
			// Grundausbildung: bis zum letzten Punkt ohne Buch
			for (int i = 0; i < 16; i++)
			{
				SkillLevelActions.Learn(first);
			}
			Log($"16 Punkte: {first.Id} = {Rank(first.Id)}, + sichtbar: {GameSession.Skills.CanLevelUp(first, GameSession.Stats)}");
		});
		Then(() =>
		{
			SkillLevelActions.Learn(first);
			Log($"17. Punkt: {first.Id} = {Rank(first.Id)}, weiter mit Punkten möglich: {GameSession.Skills.CanLevelUp(first, GameSession.Stats)}");
		});
		Then(() =>
		{
			GameSession.Inventory.Add("skillbook_" + first.Id, 6);
			ReadBook(first, "Buch 1");
		});
		// Reads again with no ClearWaits in between, to show the read wait.
		Then(() => ReadBook(first, "Buch sofort danach (Wartezeit)"));
		Then(() =>
		{
			GameSession.Inventory.Add("skill_wait_scroll", 1);
			SkillLevelActions.Use(GameSession.Inventory.Find("skill_wait_scroll"));
			ReadBook(first, "nach Bannrolle");
		});
		Then(() =>
		{
			GameSession.Skills.ClearWaits();
			ReadBook(first, "nächstes Buch");
		});
		Then(() =>
		{
			// Five points go into the second skill first, so the forget item has something to undo
			// and the point count can be compared in the log.
			for (int i = 0; i < 5; i++)
			{
				SkillLevelActions.Learn(second);
			}
			GameSession.Inventory.Add("forget_" + second.Id, 1);
			SkillLevelActions.Use(GameSession.Inventory.Find("forget_" + second.Id));
			Log($"Buch des Vergessens: {second.Id} = {Rank(second.Id)}, Punkte {GameSession.Stats.SkillPoints}");
		});
		Then(() =>
		{
			// Sammlung als letztes Buch, ohne Bannrolle und Wartezeit
			GameSession.Skills.SetLevel(first.Id, ParseRank("M10"));
			// Training is set one short of BooksNeeded for M10, so the read in this step is the
			// last book needed at that rank.
			GameSession.Skills.SetTrainingDone(first.Id, SkillLevels.BooksNeeded(ParseRank("M10")) - 1);
			GameSession.Skills.ClearWaits();
			GameSession.Inventory.Add("skill_focus_potion", 1);
			SkillLevelActions.Use(GameSession.Inventory.Find("skill_focus_potion"));
			ReadBook(first, "M10 mit Sammlung");
		});
		Then(() =>
		{
			GameSession.Skills.ClearWaits();
			GameSession.Inventory.Add("soul_stone", 3);
			SkillLevelActions.Use(GameSession.Inventory.Find("soul_stone"));
			// This logs the pending field; the next step resolves it with Choose.
			Log($"Seelenstein wartet auf Wahl: Feld {SkillLevelActions.PendingIndex}");
		});
		Then(() =>
		{
			SkillLevelActions.Choose(first);
			Log("Seelenstein auf " + first.Id + ": " + Rank(first.Id));
		});
		Then(() =>
		{
			// Raises the second skill to MaxRank so both rank labels can be compared in the log.
			GameSession.Skills.SetLevel(second.Id, SkillLevels.MaxRank);
			Log($"Anzeige: {first.Id} = {Rank(first.Id)}, {second.Id} = {Rank(second.Id)}");
			Log("Demo fertig");
		});
	}

	private static void ReadBook (SkillInfo skill, string label)
	{
		// The slot found for the book is passed straight to Use, and the log then shows books read
		// against books needed for the skill's current level.
		int slot = GameSession.Inventory.Find("skillbook_" + skill.Id);
		Log($"{label}: lese Feld {slot}");
		SkillLevelActions.Use(slot);
		Log($"{label}: {skill.Id} = {Rank(skill.Id)}, Techstufe {GameSession.Skills.TrainingDone(skill.Id)}/{SkillLevels.BooksNeeded(GameSession.Skills.Level(skill.Id))}");
	}
}
