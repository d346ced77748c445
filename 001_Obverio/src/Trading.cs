/// <summary>
/// A player trade: items and gold with no dealer in between. Two nearby players
/// put up what they will give and confirm; the trade lands only when both agree,
/// and then the exchange applies to both inventories at once or to neither - a
/// trade that half-happens would mint or burn items, and this game will not do
/// either, not even once.
///
/// Pure over two Inventories and two offers. The world owns the invitation
/// timer, the invitations and the rooms; this owns the guarantee.
/// </summary>

public sealed class TradeOffer
{
    /// <summary>Offered item inventory indexes (0-179) with the stacks that left them, which
    /// may be partial. Checked at confirm: a stack that shifted since the offer
    /// was locked makes the trade void rather than swap a different item.</summary>
    public List<(int Index, ItemStack Stack)> Items { get; } = new();

    /// <summary>Gold offered into the trade.</summary>
    public long Gold { get; set; }

    /// <summary>Confirmed. Reset by any change to what is offered: the other
    /// player must agree to what they will actually receive.</summary>
    public bool Ready { get; set; }

    /// <summary>Clears confirmation.</summary>
    public void ResetReady() => Ready = false;
}

/// <summary>The pure trade guarantees.</summary>
public static class TradeRules
{
    /// <summary>Seconds an invitation stands before it lapses.</summary>
    public const float InviteSeconds = 30f;

    /// <summary>Farthest distance at which an invitation can be raised.</summary>
    public const float RequestRange = 10f;

    /// <summary>Farthest apart the players may drift before the trade closes.
    /// Wider than the request range, so a short step back does not end it.</summary>
    public const float KeepRange = 14f;

    /// <summary>Most stacks one side may put up, so a trade screen stays legible.</summary>
    public const int MaxItems = 10;

    /// <summary>Most gold either side may hold once the trade lands.</summary>
    public const long MaxGold = 1000000000000L;

    /// <summary>Null when an item may be traded, else why not. A locked
    /// Exp jar carries a character's feast - the active timer with its eating
    /// bonus, and any unspent charge - so passing one over would hand that
    /// feast to another account. A filling jar is plain progress on its own
    /// and changes hands freely.</summary>
    public static string? CheckItem(Inventory inventory, int index, out int owner)
    {
        // The owner is -1 on every refusal, so a caller can never take a refused index as a valid
        // stack.
        owner = -1;
        if (index < 0 || index >= Inventory.Size)
            return "trade_no_item";
        // An index may sit inside a stack that starts at another index. The stack is read at its
        // owner, not at the index given.
        owner = inventory.OwnerOf(index);
        var stack = owner >= 0 ? inventory[owner] : null;
        var info = stack is not null ? ItemDatabase.Get(stack.ItemId) : null;
        if (info is null)
            return "trade_no_item";
        if (info.NoTrade)
            return "trade_no_trade";
        // Only an Exp jar with charge left or a running timer is refused. An empty, idle jar
        // passes.
        if (info.Use == ItemUse.ExpJar && (stack!.Charge > 0 || stack.Active))
            return "trade_charged";
        return null;
    }

    /// <summary>True when two stacks are the same item exactly as seen when the
    /// offer was locked.</summary>
    public static bool Same(ItemStack? a, ItemStack? b)
    {
        if (a is null || b is null)
            return false;
        // Count, plus, charge, activity and every bonus must all agree. A stack that changed in
        // any of these since the lock voids the trade.
        if (a.ItemId != b.ItemId || a.Count != b.Count || a.Plus != b.Plus
            || a.Charge != b.Charge || a.Active != b.Active || a.Bonuses.Count != b.Bonuses.Count)
            return false;
        // Bonuses are compared in order, so the same bonuses in a different order count as a
        // change.
        for (int i = 0; i < a.Bonuses.Count; i++)
        {
            if (a.Bonuses[i] != b.Bonuses[i])
                return false;
        }
        return true;
    }

    /// <summary>True when an inventory still holds exactly what a side offered.</summary>
    public static bool Matches(Inventory inventory, TradeOffer offer)
    {
        // A negative offer is refused here. Otherwise it would add gold to the offering side when
        // spent.
        if (offer.Gold < 0 || offer.Gold > inventory.Gold)
            return false;
        foreach (var (slot, stack) in offer.Items)
        {
            if (slot < 0 || slot >= Inventory.Size || !Same(inventory[slot], stack))
                return false;
            // The slot must be the stack's own index and still tradable now, not only when it was
            // offered.
            if (CheckItem(inventory, slot, out int owner) is not null || owner != slot)
                return false;
        }
        return true;
    }

    private static (ItemStack?[] items, long gold) Backup(Inventory inventory)
    {
        // Every one of the 180 indexes is copied, so a rollback restores the whole inventory and
        // not only the traded slots.
        var items = new ItemStack?[Inventory.Size];
        for (int i = 0; i < Inventory.Size; i++)
            items[i] = inventory[i]?.Copy(inventory[i]!.Count);
        return (items, inventory.Gold);
    }

    private static void Restore(Inventory inventory, (ItemStack?[] items, long gold) backup)
    {
        // Rollback rebuilds the inventory from the copies. Anything the commit placed in between
        // is discarded.
        inventory.Clear();
        for (int i = 0; i < backup.items.Length; i++)
        {
            if (backup.items[i] is not null)
                inventory.Set(i, backup.items[i]!);
        }
        inventory.AddGold(backup.gold);
    }

    private static bool Receive(Inventory target, ItemStack stack)
    {
        var info = ItemDatabase.Get(stack.ItemId);
        if (info is null)
            return false;
        // A plain stack - no plus, affix bonus, charge or activity - merges into
        // whatever the character already carries, which both sides being full
        // would otherwise decline outright: a trade of 200 cherries refusing
        // because neither inventory had 200 free spaces is not a trade anybody
        // asked to be allowed to fail.
        if (info.MaxStack > 1 && stack.Plus == 0 && stack.Bonuses.Count == 0 && stack.Charge == 0 && !stack.Active)
            return target.Add(stack.ItemId, stack.Count) == 0;
        for (int i = 0; i < stack.Count; i++)
        {
            if (!target.AddCopy(stack))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Swaps the offers between two inventories, once, or not at all. The
    /// quantities are rechecked against the inventories here, because the world
    /// may have spent an item between the locking and the confirming.
    /// </summary>
    public static TradeCommitResult Commit(Inventory a, TradeOffer offerA, Inventory b, TradeOffer offerB)
    {
        // NoGold is reported when either side no longer has the gold it offered. Any other
        // mismatch reports Changed.
        if (!Matches(a, offerA) || !Matches(b, offerB))
            return offerA.Gold > a.Gold || offerB.Gold > b.Gold ? TradeCommitResult.NoGold : TradeCommitResult.Changed;
        // The cap is checked against the balance after the swap. Example: 999,999,999,000 held,
        // 1,000 given and 2,000 received gives 1,000,000,000,000, which is allowed; one gold more
        // is not.
        if (a.Gold - offerA.Gold + offerB.Gold > MaxGold
            || b.Gold - offerB.Gold + offerA.Gold > MaxGold)
            return TradeCommitResult.GoldCap;

        // Both backups are taken before anything moves, so any failure below can restore both
        // sides exactly.
        var backupA = Backup(a);
        var backupB = Backup(b);
        var takenA = new List<ItemStack>();
        var takenB = new List<ItemStack>();
        // Items leave both inventories before either receives anything, so slots freed by an
        // outgoing stack can take incoming ones.
        foreach (var (slot, _) in offerA.Items)
            takenA.Add(a.Take(slot)!);
        foreach (var (slot, _) in offerB.Items)
            takenB.Add(b.Take(slot)!);
        var result = TradeCommitResult.Ok;
        foreach (var stack in takenB)
        {
            if (!Receive(a, stack))
            { result = TradeCommitResult.FullA; break; }
        }
        if (result == TradeCommitResult.Ok)
        {
            foreach (var stack in takenA)
            {
                if (!Receive(b, stack))
                { result = TradeCommitResult.FullB; break; }
            }
        }
        // Gold is spent only after all items have landed. Spending it first would leave gold to
        // refund on a full inventory.
        if (result == TradeCommitResult.Ok && (!a.TrySpendGold(offerA.Gold) || !b.TrySpendGold(offerB.Gold)))
            result = TradeCommitResult.NoGold;
        if (result != TradeCommitResult.Ok)
        {
            // Both sides are restored whichever side failed, because items were already taken from
            // both.
            Restore(a, backupA);
            Restore(b, backupB);
            return result;
        }
        // Gold is added only after the commit is certain, so a rollback never has to take gold
        // back.
        a.AddGold(offerB.Gold);
        b.AddGold(offerA.Gold);
        return TradeCommitResult.Ok;
    }
}
