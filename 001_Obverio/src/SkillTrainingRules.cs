using System;
using System.Collections.Generic;
using System.Linq;

// Skill training, table form: read a book, check the requirement, spend exp, and the chance
// depends on rank and on level. What stays in SkillLevels is the data it reads and the math
// it is made of.

public static class SkillTrainingRules
{
    // The starter skills a character starts with: exempt from forgetting and from the
    // paid-points refund.
    public static ISet<string> FreeSkills(ClassId classId, bool legacyStarters)
        => legacyStarters
            ? new HashSet<string>(SkillBook.StarterSkills(classId))
            : new HashSet<string>();

    // Whether an item wants a target skill. A training item with a built-in skill does not.
    public static bool NeedsTarget(ItemInfo info)
    {
        // A null info falls to the default arm, so a missing item never asks for a target.
        return info?.Use switch
        {
            ItemUse.SkillBook or ItemUse.SkillStone or ItemUse.SkillForget
                => string.IsNullOrEmpty(SkillLevels.ItemFor(info.Id)?.Skill),
            ItemUse.SkillReset or ItemUse.SkillResetOne => true,
            _ => false,
        };
    }

    /// <summary>
    /// Dispatches one inventory slot to its handler. Every refusal returns before the item is
    /// removed, so a refused use keeps the item; only a missing branch on a read still costs the
    /// book.
    /// </summary>
    public static SkillItemOutcome Use(SkillBook book, CharacterStats stats, Inventory inventory,
        int index, ClassId classId, string branch, ISet<string> free, long now, IRandom rng,
        string target = null)
    {
        // Indexes outside 0..179 are refused before the inventory is read.
        if (index < 0 || index >= Inventory.Size) return new(SkillItemResult.NotSkillItem, "", 0, 0, 0);
        var info = ItemDatabase.Get(inventory[index]?.ItemId);
        switch (info?.Use)
        {
            case ItemUse.SkillBook:
            case ItemUse.SkillStone:
                return Read(book, stats, inventory, index, info, classId, branch, now, rng, target);
            case ItemUse.SkillReset:
                return ResetSkill(book, stats, inventory, index, target, classId, free);
            case ItemUse.SkillForget:
            case ItemUse.SkillResetOne:
                return Forget(book, stats, inventory, index, classId, free, target);
            case ItemUse.SkillResetAll:
            case ItemUse.SkillChange:
                return ResetEverything(book, stats, inventory, index, classId, free,
                    info.Use == ItemUse.SkillChange, branch);
            case ItemUse.SkillFocus:
                // A second focus item is refused while one is pending, so it is not consumed for
                // nothing.
                if (book.FocusReady) return new(SkillItemResult.FocusAlready, "", 0, 0, 0);
                inventory.RemoveOne(index);
                book.SetFocus(true);
                return new(SkillItemResult.Focused, "", 0, 0, 0);
            case ItemUse.SkillWaitClear:
                // Only consumed when it has something to clear: a player with no wait timers is
                // told there is nothing for it rather than losing the item for nothing.
                if (SkillDatabase.ForClass(classId).All(skill => book.NextRead(skill.Id) <= now))
                    return new(SkillItemResult.NothingToClear, "", 0, 0, 0);
                inventory.RemoveOne(index);
                book.ClearWaits();
                return new(SkillItemResult.WaitCleared, "", 0, 0, 0);
            default:
                return new(SkillItemResult.NotSkillItem, "", 0, 0, 0);
        }
    }

    // The skill a training item applies to, and whether it belongs to this class. The built-in
    // Skill of a special item wins over the chosen target.
    private static SkillInfo SkillOf(string itemId, ClassId classId, string target, out bool wrongClass)
    {
        string built = SkillLevels.ItemFor(itemId)?.Skill;
        var skill = SkillDatabase.Get(string.IsNullOrEmpty(built) ? target : built);
        // An unknown skill is not a wrong class: the caller reports NotSkillItem for it instead.
        wrongClass = skill != null && skill.Class != classId;
        return wrongClass ? null : skill;
    }

    // The whole climb, one way. A level up takes a number of books; another stage's items
    // learn nothing and are not taken.
    // The exp is withdrawn only once the book is accepted, so a failure for a missing branch
    // costs the book but not the exp.
    private static SkillItemOutcome Read(
        SkillBook book, CharacterStats stats, Inventory inventory, int index, ItemInfo info,
        ClassId classId, string branch, long now, IRandom rng, string target)
    {
        var skill = SkillOf(info.Id, classId, target, out bool wrongClass);
        if (skill == null) return new(wrongClass
            ? SkillItemResult.WrongClass : SkillItemResult.NotSkillItem, "", 0, 0, 0);

        // Checks run from cheapest to most specific, so a skill not learned reports NotLearned
        // even if it is also out of stage.
        int level = book.Level(skill.Id);
        if (level <= 0) return new(SkillItemResult.NotLearned, skill.Id, 0, 0, 0);
        if (!SkillLevels.IsMastered(level)) return new(SkillItemResult.NotMastered, skill.Id, 0, 0, 0);
        // A book read at MaxRank would step past the table, so it is refused before TrainingFor is
        // asked.
        if (level >= SkillLevels.MaxRank) return new(SkillItemResult.MaxRank, skill.Id, 0, 0, 0);
        var step = SkillLevels.TrainingFor(level);
        string stage = info.Use == ItemUse.SkillStone ? "stone" : "book";
        if (step == null || step.Item != stage) return new(SkillItemResult.WrongStage, skill.Id, 0, 0, 0);

        long readyAt = book.NextRead(skill.Id);
        // The remaining seconds go into the outcome so the player can be shown how long to wait.
        if (now < readyAt) return new(SkillItemResult.Waiting, skill.Id, 0, readyAt - now, 0);
        // Exp is checked before the book is removed, so a player short of exp keeps the book.
        if (stats.Exp < step.ExpCost) return new(SkillItemResult.NoExp, skill.Id, 0, 0, 0);

        inventory.RemoveOne(index);

        // A missing branch fails with a message; the book is still spent.
        if (string.IsNullOrEmpty(branch)) return new(SkillItemResult.NoBranch, skill.Id, 0, 0, 0);

        // The wait and the spent exp both apply even if the roll below fails, so a failed read
        // still starts the timer.
        stats.SpendExp(step.ExpCost);
        // Wait hours are drawn between min and max; with min 2, max 6 and a roll of 0.5 the wait
        // is 4 hours, stored as 14400 seconds. A max below min collapses to the min.
        float wait = step.WaitMinHours + rng.Next() * Math.Max(0, step.WaitMaxHours - step.WaitMinHours);
        book.SetNextRead(skill.Id, now + (long)(wait * 3600));

        // Focus multiplies the chance and is used up on this read whether it succeeds or fails.
        float chance = step.Chance * (book.FocusReady ? SkillLevels.FocusFactor : 1);
        book.SetFocus(false);
        // The roll is scaled to 0..100 against a percent chance; a chance of 40 succeeds on rolls
        // below 0.4.
        if (rng.Next() * 100 >= chance) return new(SkillItemResult.Failed, skill.Id, 0, 0, 0);

        // Several successful reads are needed per rank; the count is kept per skill and returned
        // as books still missing.
        int need = SkillLevels.BooksNeeded(level);
        int done = book.TrainingDone(skill.Id) + 1;
        if (done < need)
        {
            book.SetTrainingDone(skill.Id, done);
            return new(SkillItemResult.Progress, skill.Id, need - done, 0, 0);
        }
        // The counter is cleared before the rank rises so the next rank starts its own count.
        book.SetTrainingDone(skill.Id, 0);
        book.SetLevel(skill.Id, level + 1);
        return new(SkillItemResult.Advanced, skill.Id, 0, 0, 0);
    }

    // Down one rank, never under the free starters, never a mastered skill. One point is
    // given back.
    private static SkillItemOutcome Forget(
        SkillBook book, CharacterStats stats, Inventory inventory, int index,
        ClassId classId, ISet<string> free, string target)
    {
        var skill = SkillOf(inventory[index].ItemId, classId, target, out bool wrongClass);
        if (skill == null) return new(wrongClass
            ? SkillItemResult.WrongClass : SkillItemResult.NotSkillItem, "", 0, 0, 0);

        int level = book.Level(skill.Id);
        // Free starters cannot be forgotten below rank 1; other skills can go down to 0.
        int floor = free.Contains(skill.Id) ? 1 : 0;
        if (level <= floor) return new(SkillItemResult.NotLearned, skill.Id, 0, 0, 0);
        // Mastered ranks are only climbed with books, never stepped back down by forgetting.
        if (SkillLevels.IsMastered(level)) return new(SkillItemResult.ForgetMastered, skill.Id, 0, 0, 0);

        inventory.RemoveOne(index);
        book.SetLevel(skill.Id, level - 1);
        stats.RefundSkillPoints(1);
        return new(SkillItemResult.Forgotten, skill.Id, 0, 0, 1);
    }

    // The points a skill at this rank was paid for: every rank but the starter one, capped so a
    // character above the paid ceiling never gets more back than was spent.
    private static int PaidPoints(string id, int rank, ISet<string> free)
        => Math.Max(0, Math.Min(rank, SkillLevels.PointsMaxRank) - (free.Contains(id) ? 1 : 0));

    private static SkillItemOutcome ResetSkill(
        SkillBook book, CharacterStats stats, Inventory inventory, int index, string skillId,
        ClassId classId, ISet<string> free)
    {
        // Checked again here because the target comes from the caller, not from the item.
        if (ItemDatabase.Get(inventory[index]?.ItemId)?.Use != ItemUse.SkillReset)
            return new(SkillItemResult.NotSkillItem, "", 0, 0, 0);
        var skill = SkillDatabase.Get(skillId);
        if (skill == null || skill.Class != classId) return new(SkillItemResult.WrongClass, "", 0, 0, 0);

        int floor = free.Contains(skill.Id) ? 1 : 0;
        int level = book.Level(skill.Id);
        // A skill already at its floor leaves the item in the inventory.
        if (level <= floor) return new(SkillItemResult.NothingToReset, skill.Id, 0, 0, 0);

        // The refund is capped twice: by the paid ceiling in PaidPoints and by ResetMaxPoints for
        // a single reset item.
        int refund = Math.Min(PaidPoints(skill.Id, level, free), SkillLevels.ResetMaxPoints);
        inventory.RemoveOne(index);
        // The training counter is cleared too, so a later climb does not inherit reads from the
        // old rank.
        book.SetLevel(skill.Id, floor);
        book.SetTrainingDone(skill.Id, 0);
        stats.RefundSkillPoints(refund);
        return new(SkillItemResult.ResetDone, skill.Id, 0, 0, refund);
    }

    private static SkillItemOutcome ResetEverything(
        SkillBook book, CharacterStats stats, Inventory inventory, int index,
        ClassId classId, ISet<string> free, bool changeClass, string branch)
    {
        // Only skills above their floor are reset; a free starter at rank 1 is left as it is and
        // refunds nothing.
        var learned = SkillDatabase.ForClass(classId)
            .Where(skill => book.Level(skill.Id) > (free.Contains(skill.Id) ? 1 : 0))
            .ToList();
        // With nothing learned, only a class change with a branch still uses the item.
        if (learned.Count == 0 && (!changeClass || string.IsNullOrEmpty(branch)))
            return new(SkillItemResult.NothingToReset, "", 0, 0, 0);

        inventory.RemoveOne(index);
        int refund = 0;
        foreach (var skill in learned)
        {
            // Each skill is capped separately, so the total may exceed ResetMaxPoints when several
            // skills are reset.
            refund += Math.Min(PaidPoints(skill.Id, book.Level(skill.Id), free), SkillLevels.ResetMaxPoints);
            book.SetLevel(skill.Id, free.Contains(skill.Id) ? 1 : 0);
            book.SetTrainingDone(skill.Id, 0);
        }
        stats.RefundSkillPoints(refund);
        // A class change takes the branch's skill points back after the refund has been paid in.
        if (changeClass && !string.IsNullOrEmpty(branch)) stats.TakeSkillPoints(ClassBranches.SkillPoints);
        return new(changeClass ? SkillItemResult.ClassReset : SkillItemResult.ResetAllDone,
            "", 0, 0, refund);
    }

    // The trainer's reset: everything above the free starters, for gold that grows with the
    // level; above the level ceiling it refuses. The gold is only taken once there is
    // something to give back.
    public static SkillItemOutcome TeacherReset(
        SkillBook book, CharacterStats stats, Inventory inventory, ClassId classId, ISet<string> free)
    {
        // Refused by level before anything else, so a character above the ceiling loses no gold.
        if (stats.Level > SkillLevels.TeacherResetMaxLevel)
            return new(SkillItemResult.TeacherTooHigh, "", 0, 0, 0);

        var learned = SkillDatabase.ForClass(classId)
            .Where(skill => book.Level(skill.Id) > (free.Contains(skill.Id) ? 1 : 0))
            .ToList();
        if (learned.Count == 0) return new(SkillItemResult.NothingToReset, "", 0, 0, 0);
        if (!inventory.TrySpendGold(SkillLevels.TeacherResetGold(stats.Level)))
            return new(SkillItemResult.TeacherNoGold, "", 0, 0, 0);

        int refund = 0;
        foreach (var skill in learned)
        {
            // Unlike the reset items, the trainer's refund has no ResetMaxPoints cap per skill.
            refund += PaidPoints(skill.Id, book.Level(skill.Id), free);
            book.SetLevel(skill.Id, free.Contains(skill.Id) ? 1 : 0);
            book.SetTrainingDone(skill.Id, 0);
        }
        stats.RefundSkillPoints(refund);
        return new(SkillItemResult.TeacherDone, "", 0, 0, refund);
    }

    public static string Code(SkillItemResult result) => result switch
    {
        SkillItemResult.Advanced => "skill_advanced",
        SkillItemResult.Progress => "skill_progress",
        SkillItemResult.Failed => "skill_failed",
        SkillItemResult.NoBranch => "skill_no_branch",
        SkillItemResult.NotSkillItem => "skill_not_item",
        SkillItemResult.WrongClass => "skill_wrong_class",
        SkillItemResult.NotLearned => "skill_not_learned",
        SkillItemResult.NotMastered => "skill_not_mastered",
        SkillItemResult.WrongStage => "skill_wrong_stage",
        SkillItemResult.MaxRank => "skill_max_rank",
        SkillItemResult.Waiting => "skill_waiting",
        SkillItemResult.NoExp => "skill_no_exp",
        SkillItemResult.Forgotten => "skill_forgotten",
        SkillItemResult.ForgetMastered => "skill_forget_mastered",
        SkillItemResult.ResetDone => "skill_reset_done",
        SkillItemResult.Focused => "skill_focused",
        SkillItemResult.FocusAlready => "skill_focus_already",
        SkillItemResult.WaitCleared => "skill_wait_cleared",
        SkillItemResult.NothingToClear => "skill_nothing_to_clear",
        SkillItemResult.TeacherDone => "skill_teacher_done",
        SkillItemResult.TeacherTooHigh => "skill_teacher_too_high",
        SkillItemResult.TeacherNoGold => "skill_teacher_no_gold",
        SkillItemResult.ResetAllDone => "skill_reset_all",
        SkillItemResult.ClassReset => "skill_class_reset",
        _ => "skill_nothing_to_reset",
    };
}
