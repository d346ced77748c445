/// <summary>
/// Adds premium item information without replacing the base item description.
/// </summary>
public static class PremiumTip
{
    /// <summary>
    /// Returns extra tooltip text for the stack, each piece led by a newline so it can sit under
    /// the base description. The checks run in a fixed order, the first match wins, and an empty
    /// string comes back when none applies.
    /// </summary>
    public static string Extra(ItemStack stack)
    {
        var item = ItemDatabase.Get(stack?.ItemId);
        if (item != null && item.Id == DoctorConfig.ResetItem)
            return "\n" + TKeys.Tr("DOCTOR_RECIPE_DESC");
        var dynamic = EffectTip.Dynamic(stack);
        if (dynamic != null) return "\n" + dynamic;
        if (item != null && item.Kind == WeaponKind.Rod)
            return "\n" + FishingUi.RodLine(item.Id, stack.Charge);
        if (item != null && item.Kind == WeaponKind.Pickaxe)
            return "\n" + MiningUi.PickLine(stack.Charge);
        if (item?.Use == ItemUse.ProfessionBook || item?.Use == ItemUse.MiningBook)
        {
            var profession = Professions.OfItem(stack.ItemId);
            // If the item maps to no profession, or the session has no book for it, the item falls
            // through to the later checks instead of returning.
            if (profession != null)
            {
                var book = GameSession.Profession(profession.Value.Profession);
                if (book != null)
                {
                    var text = $"\n{TKeys.Tr("PROF_BOOK_TIP")}\n{ProfessionActions.Name(profession.Value.Profession)}: {ProfessionActions.RankLines(book)}";
                    return profession.Value.Profession == "mining"
                        ? text + "\n" + MiningUi.RankLine()
                        : text;
                }
            }
        }
        var cometLine = CometCallActions.TipLine(item);
        if (cometLine != null) return "\n" + cometLine;
        // The first figure is the amount still to be used, clamped at zero. UseAmount 10 with
        // Charge 3 shows "7 / 10", and Charge 12 shows "0 / 10".
        if (item != null && item.Use == ItemUse.Campfire)
            return $"\n{System.Math.Max(0L, item.UseAmount - stack.Charge)} / {item.UseAmount}\n{TKeys.Tr("FISH_GRILL_HOW")}\n{TKeys.Tr("FISH_FIRE_HINT")}";

        var kind = FishingData.FishOf(item?.Id).KindOf;
        if (kind == FishState.Live)
            return "\n" + TKeys.Tr("FISH_KILL_HINT") + "\n" + TKeys.Tr("FISH_GRILL_HOW");
        if (kind == FishState.Dead)
            return "\n" + TKeys.Tr("FISH_GRILL_HOW");

        var capacity = ExpJarRules.Capacity(item);
        // A capacity of zero or less marks an item that is not a vessel, so it gets no extra line.
        if (capacity <= 0) return string.Empty;
        var result = $"\n{TKeys.Tr("JAR_FILL")}: {stack.Charge:N0} / {capacity:N0}";
        return stack.Active ? result + "\n" + TKeys.Tr("JAR_ACTIVE") : result;
    }

    /// <summary>Percentage marker shown on filled vessels.</summary>
    public static string Label(ItemStack stack)
    {
        var capacity = ExpJarRules.Capacity(ItemDatabase.Get(stack?.ItemId));
        // Null, not an empty string, tells the caller that no marker applies.
        if (capacity <= 0) return null;
        // The percentage is truncated toward zero, so Charge 999 of capacity 1000 shows 99%, not
        // 100%.
        var percent = (int)(stack.Charge * 100 / capacity);
        return stack.Active ? $"● {percent}%" : $"{percent}%";
    }
}
