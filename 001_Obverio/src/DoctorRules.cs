using System;

/// <summary>Pure rules for curing the doctor.</summary>
public static class DoctorRules
{
    /// <summary>The first-aid kit, used when the configured reset item is missing.</summary>
    public const string FirstAidId = "first_aid";

    /// <summary>
    /// Codes returned by Code. Failed, Given and Reset have no code of their own and map to an
    /// empty string.
    /// </summary>
    public const string ErrorFar = "doctor_far";
    public const string ErrorWaiting = "doctor_waiting";
    public const string ErrorNoItem = "doctor_no_item";
    public const string ErrorNoRecipe = "doctor_no_recipe";
    public const string ErrorDone = "doctor_done";
    public const string ErrorNotWaiting = "doctor_not_waiting";
    public const string ErrorConfig = "doctor_config";

    /// <summary>How close the player must be to hand something over.</summary>
    public const float Range = 8f;

    /// <summary>
    /// Hands one item over. Success is rolled against DoctorConfig.SuccessPercent, and
    /// both outcomes start the configured wait.
    /// </summary>
    public static DoctorOutcome Give(DoctorBook book, Inventory inventory, IRandom rng,
        long now)
    {
        // Checks run in this order, so a missing item definition is reported before a finished
        // cure, a running wait or an empty bag.
        string offered = DoctorConfig.Item;
        if (ItemDatabase.Get(offered) == null) return new DoctorOutcome(DoctorResult.NotConfigured, false);
        if (book.Done) return new DoctorOutcome(DoctorResult.AlreadyDone, false);
        if (book.SecondsLeft(now) > 0) return new DoctorOutcome(DoctorResult.Waiting, false);
        if (inventory.CountOf(offered) < 1) return new DoctorOutcome(DoctorResult.NoItem, false);

        bool ok = rng.Range(1, 100) <= DoctorConfig.SuccessPercent;
        // A WaitSeconds of zero or less stores 0 instead of a deadline. Example: now 1000 and
        // WaitSeconds 600 give 1600.
        long cooldown = DoctorConfig.WaitSeconds > 0 ? now + DoctorConfig.WaitSeconds : 0;

        if (!ok)
        {
            // The item is kept on a failed roll unless ConsumeOnFail is set.
            if (DoctorConfig.ConsumeOnFail) inventory.RemoveItems(offered, 1);
            // A failure restarts the cooldown but keeps the count.
            book.Set(book.Count, cooldown, false);
            return new DoctorOutcome(DoctorResult.Failed, false);
        }

        inventory.RemoveItems(offered, 1);

        int count = book.Count + 1;
        // Example: Count 2 and ItemCount 3 give a count of 3, which marks the cure done.
        bool solved = count >= DoctorConfig.ItemCount;
        book.Set(count, cooldown, solved);
        return new DoctorOutcome(DoctorResult.Given, solved);
    }

    /// <summary>
    /// Ends the wait by consuming DoctorConfig.ResetItem, or the first-aid kit when the
    /// reset item is not configured or not carried.
    /// </summary>
    public static DoctorOutcome UseRecipe(DoctorBook book, Inventory inventory, long now)
    {
        string consumed = DoctorConfig.ResetItem;
        // The kit is swapped in only when it exists and is carried. Otherwise the reset item stays
        // and fails one of the checks below.
        if (ItemDatabase.Get(consumed) == null || inventory.CountOf(consumed) < 1)
        {
            // Fall back to the first-aid kit when the player carries one.
            if (ItemDatabase.Get(FirstAidId) != null && inventory.CountOf(FirstAidId) > 0)
                consumed = FirstAidId;
        }
        // Checked after the fallback, so a carried kit covers a missing reset item.
        if (ItemDatabase.Get(consumed) == null) return new DoctorOutcome(DoctorResult.NotConfigured, false);
        if (book.Done) return new DoctorOutcome(DoctorResult.AlreadyDone, false);
        if (book.SecondsLeft(now) <= 0) return new DoctorOutcome(DoctorResult.NotWaiting, false);
        if (inventory.CountOf(consumed) < 1) return new DoctorOutcome(DoctorResult.NoRecipe, false);

        inventory.RemoveItems(consumed, 1);
        // Only the deadline is cleared. The number of items given is kept.
        book.Set(book.Count, 0, false);
        return new DoctorOutcome(DoctorResult.Reset, false);
    }

    /// <summary>Maps a result to its stable message code (empty = success).</summary>
    public static string Code(DoctorResult result) => result switch
    {
        DoctorResult.AlreadyDone => ErrorDone,
        DoctorResult.Waiting => ErrorWaiting,
        DoctorResult.NoItem => ErrorNoItem,
        DoctorResult.NoRecipe => ErrorNoRecipe,
        DoctorResult.NotWaiting => ErrorNotWaiting,
        DoctorResult.NotConfigured => ErrorConfig,
        _ => ""
    };

    /// <summary>
    /// The permanent boost from a cure, in percent. Zero until he is cured.
    /// </summary>
    public static int Percent(DoctorBook book, BoostKind kind) =>
        book != null && book.Done && DoctorConfig.BuffKind == kind ? DoctorConfig.BuffPercent : 0;

    /// <summary>
    /// All three boosts are passed on every call, and at most the configured kind is nonzero.
    /// </summary>
    public static void ApplyToStats(DoctorBook book, CharacterStats stats)
    {
        stats.SetPermanentBoosts(
            Percent(book, BoostKind.Attack),
            Percent(book, BoostKind.Defense),
            Percent(book, BoostKind.Intelligence));
    }

    /// <summary>True in site 2 when close enough to hand something over.</summary>
    public static bool Near(int mapLevel, float x, float z) =>
        mapLevel == 2 && NpcDatabase.IsReleased(NpcKind.Doctor)
        && Math.Sqrt((x - 4f) * (x - 4f)
           + (z + 4f) * (z + 4f)) <= Range;
}
