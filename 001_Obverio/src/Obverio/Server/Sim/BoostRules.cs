using Obverio.Client.State;

namespace Obverio.Server.Sim;

public static class BoostRules
{
    public static BoostResult Use(BoostBook book, Inventory inventory, int index)
    {
        ItemStack? stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var info = ItemDatabase.Get(stack?.ItemId);
        // Language rings go through the same drink path as boost items.
        if (info is not { Use: ItemUse.Boost or ItemUse.LanguageRing }
            || info.Boost == BoostKind.None || info.BoostSeconds <= 0)
            return BoostResult.NotBoost;
        // The item is spent only when the boost actually starts, so a refused use keeps it in the
        // bag.
        if (!book.Start(info.Boost, info.Id, info.UseAmount, info.BoostSeconds))
            return BoostResult.AlreadyActive;
        inventory.RemoveOne(index);
        return BoostResult.Ok;
    }

    public static string Code(BoostResult result) =>
        result == BoostResult.AlreadyActive ? "boost_active" : "";

    /// <summary>A cast-and-carry charm: on, the bag keeps it; off, it keeps the charge it burned.</summary>
    public static bool IsToggle(ItemInfo? info) =>
        info is not null && info.Use == ItemUse.ToggleBoost
        && info.Boost != BoostKind.None && info.BoostSeconds > 0;

    /// <summary>Flip a toggle charm and remember it on the stack.</summary>
    public static BoostResult Toggle(BoostBook book, Inventory inventory, int index)
    {
        ItemStack? stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var info = ItemDatabase.Get(stack?.ItemId);
        if (!IsToggle(info))
            return BoostResult.NotBoost;

        // Turning a charm off saves what it has burned into Charge. Example: a 600 s charm with
        // 250.4 s left keeps ceil(349.6)=350.
        if (stack!.Active)
        {
            stack.Active = false;
            var live = book.Get(info!.Boost);
            // Only the charm's own running boost is stopped; a boost of the same kind from another
            // item is left alone.
            if (live is not null && live.ItemId == info.Id)
            {
                // The charge it burned stays for the next cast.
                stack.Charge = Math.Max(0, (long)Math.Ceiling(info.BoostSeconds - live.Seconds));
                book.Stop(info.Boost);
            }
            inventory.Set(index, stack);
            return BoostResult.Ok;
        }

        // Recasting resumes from the saved charge and does not start a full timer again.
        long remaining = info!.BoostSeconds - stack.Charge;
        if (remaining <= 0)
        {
            // A burned-out charm: the cast does nothing, the item is spent.
            inventory.Take(index);
            return BoostResult.Ok;
        }
        if (!book.Start(info.Boost, info.Id, info.UseAmount, remaining))
            return BoostResult.AlreadyActive;
        stack.Active = true;
        inventory.Set(index, stack);
        return BoostResult.Ok;
    }

    /// <summary>
    /// Bring the toggle charms the bag names as cast up to date: burn the time
    /// that passed, start any that are not running, and close any toggle boost
    /// no cast charm holds anymore.
    /// </summary>
    public static bool SyncToggles(BoostBook book, Inventory inventory, long elapsedSeconds)
    {
        bool changed = false;
        var cast = new HashSet<string>();
        for (int i = 0; i < Inventory.Size; i++)
        {
            var stack = inventory[i];
            var info = stack is { Active: true } ? ItemDatabase.Get(stack.ItemId) : null;
            if (!IsToggle(info))
                continue;

            // A negative elapsed value is ignored, so time never adds charge back.
            stack!.Charge += Math.Max(0, elapsedSeconds);
            long remaining = info!.BoostSeconds - stack.Charge;
            if (remaining <= 0)
            {
                var live = book.Get(info.Boost);
                // The spent charm is removed even when another source holds its kind.
                if (live is not null && live.ItemId == info.Id)
                    book.Stop(info.Boost);
                inventory.Take(i);
                changed = true;
                continue;
            }

            var toggle = book.Get(info.Boost);
            if (toggle is null)
                changed |= book.Start(info.Boost, info.Id, info.UseAmount, remaining);
            else if (toggle.ItemId == info.Id)
                toggle.Seconds = remaining;
            else
            {
                // Another source holds the kind: this charm is no longer cast.
                stack.Active = false;
                changed = true;
                continue;
            }
            cast.Add(info.Id);
        }

        // A toggle boost no cast charm names is closed.
        foreach (var boost in book.Items.ToList())
        {
            // Only toggle boosts are closed here; drunk boosts are left to expire on their own.
            if (IsToggle(ItemDatabase.Get(boost.ItemId)) && !cast.Contains(boost.ItemId))
            {
                book.Stop(boost.Kind);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Kill experience with the boost added on top (never on level-downs).</summary>
    public static long Exp(long exp, BoostBook book) =>
        exp <= 0 ? exp : exp + exp * book.Percent(BoostKind.Exp) / 100;

    /// <summary>Chance multiplier the awarder folds into its rolls.</summary>
    public static float DropFactor(BoostBook book) => 1f + book.Percent(BoostKind.Drop) / 100f;

    /// <summary>Movement multiplier from the speed boost.</summary>
    public static float SpeedFactor(BoostBook book) => 1f + book.Percent(BoostKind.Speed) / 100f;

    /// <summary>
    /// Party experience boost: the strongest charm anyone in the group carries
    /// (0 with no books). The same charm rides every member's kills.
    /// </summary>
    public static int PartyExpPercent(IEnumerable<BoostBook> books) =>
        books.Select(b => b.Percent(BoostKind.PartyExp)).DefaultIfEmpty(0).Max();

    /// <summary>Whether the gold pickup boost is active.</summary>
    public static bool GoldToBag(BoostBook book) => book.Has(BoostKind.GoldPickup);

    /// <summary>Pass the attack, defense and intelligence boosts to the stat block.</summary>
    public static void ApplyToStats(BoostBook book, CharacterStats stats) =>
        stats.SetBoosts(
            book.Percent(BoostKind.Attack),
            book.Percent(BoostKind.Defense),
            book.Percent(BoostKind.Intelligence));

    /// <summary>
    /// One kill amount as the sheet records it: scaled by the experience
    /// boost, then passed through <see cref="ExpJarRules.Divert"/>.
    /// </summary>
    public static long KillExpGain(long killExp, BoostBook book, Inventory inventory) =>
        ExpJarRules.Divert(inventory, Exp(killExp, book));
}
