using System;
using System.Security.Cryptography;
using System.Text;

namespace Obverio.Shared;

/// <summary>
/// What the storage rules hand back. The server sends the code to the client,
/// which shows the matching phrase.
/// </summary>
public enum StorageResult
{
    Ok,
    /// <summary>A character without storage wants to use it.</summary>
    NoStorage,
    /// <summary>A storage is already there to create.</summary>
    AlreadyExists,
    /// <summary>The PIN at creation is not four digits.</summary>
    BadPin,
    /// <summary>Not enough gold for the fee.</summary>
    NoGold,
    /// <summary>The PIN does not match; the attempt is counted.</summary>
    WrongPin,
    /// <summary>The storage is timed out after too many wrong PINs.</summary>
    Locked,
    /// <summary>The storage is not open; unlock it with the PIN first.</summary>
    NeedUnlock,
    /// <summary>No free place in the storage grid.</summary>
    StorageFull,
    /// <summary>No free place in the own inventory.</summary>
    InventoryFull,
    /// <summary>The named slot is empty.</summary>
    NoItem,
    /// <summary>All four storage grid pages are unlocked already.</summary>
    MaxPages,
    /// <summary>No storage expansion in the own inventory.</summary>
    NoExpansion,
}

/// <summary>
/// The rules of the storage: gold is walked off on creation,
/// the PIN is four digits and never stored as typed (salt and hash land in the
/// save file), five wrong tries lock it for five minutes, and locking
/// closes it again right away. All things are moved through
/// the inventory routes, so what does not fit fails instead of disappearing.
/// Decimal rounding: none, integer whole things and ticks.
/// </summary>
public static class StorageRules
{
    public const long CreateCost = 1000;
    public const int PinLength = 4;
    /// <summary>Wrong PINs in a row before the storage locks.</summary>
    public const int MaxFails = 5;
    /// <summary>Seconds the storage is locked after five wrong PINs.</summary>
    public const int LockSeconds = 300;
    /// <summary>Pages of the storage grid at creation; further pages cost
    /// an expansion (see <see cref="ExpansionItemId"/>).</summary>
    public const int BasePages = 2;
    public const int MaxPages = 4;
    /// <summary>The item taken for a storage expansion.</summary>
    public const string ExpansionItemId = "storage_expand";

    public static bool ValidPin(string? pin)
    {
        if (pin == null || pin.Length != PinLength) return false;
        foreach (var c in pin) if (c is < '0' or > '9') return false;
        return true;
    }

    /// <summary>
    /// The fixed prefix and the "|" separators keep salt and PIN apart in the hashed text.
    /// </summary>
    private static string Hash(string salt, string pin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("obverio-storage|" + salt + "|" + pin)));

    /// <summary>
    /// Sets a new PIN for an existing storage: fresh salt,
    /// fresh hash, failed attempts and any running lock off. Only valid while
    /// the storage is unlocked, checked by the caller.
    /// </summary>
    public static bool ResetPin(StorageSave save, string? newPin)
    {
        if (save == null || !save.Exists || !ValidPin(newPin)) return false;
        // Eight random bytes give a 16-character hex salt, so the stored form is "salt:hash" with
        // one colon.
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        save.Pin = salt + ":" + Hash(salt, newPin!);
        save.Fails = 0;
        save.LockedUntil = 0;
        return true;
    }

    private static bool PinMatches(string? stored, string? pin)
    {
        // Anything not split into exactly salt and hash, including an empty PinHash, never
        // matches.
        var parts = (stored ?? "").Split(':');
        if (parts.Length != 2 || !ValidPin(pin)) return false;
        var a = Encoding.UTF8.GetBytes(parts[1]);
        var b = Encoding.UTF8.GetBytes(Hash(parts[0], pin!));
        // Compares in fixed time over the hex text, so the time taken does not hint at how much of
        // the hash matched.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>Creates the storage: walks off the gold, stores the PIN.</summary>
    public static StorageResult Create(StorageData storage, Inventory inventory, string? pin)
    {
        if (storage.Exists) return StorageResult.AlreadyExists;
        if (!ValidPin(pin)) return StorageResult.BadPin;
        // Gold is spent only after the PIN is checked, so a bad PIN costs nothing; nothing after
        // this point can fail.
        if (!inventory.TrySpendGold(CreateCost)) return StorageResult.NoGold;
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        storage.PinHash = salt + ":" + Hash(salt, pin!);
        storage.Exists = true;
        storage.FailedAttempts = 0;
        storage.LockedUntil = 0;
        // The new storage is open straight away, since its owner just chose the PIN.
        storage.Unlocked = true;
        storage.Dirty = true;
        storage.Notify();
        return StorageResult.Ok;
    }

    /// <summary>
    /// Unlocks the storage with the PIN. 5 wrong tries within a row cost 5
    /// minutes of time out; a right one resets the counter.
    /// </summary>
    public static StorageResult Unlock(StorageData storage, string? pin, long now)
    {
        if (!storage.Exists) return StorageResult.NoStorage;
        // While the lock runs no PIN is checked and no try counted.
        if (now < storage.LockedUntil) return StorageResult.Locked;
        if (PinMatches(storage.PinHash, pin))
        {
            storage.FailedAttempts = 0;
            storage.LockedUntil = 0;
            storage.Unlocked = true;
            storage.Dirty = true;
            storage.Notify();
            return StorageResult.Ok;
        }
        storage.FailedAttempts++;
        if (storage.FailedAttempts >= MaxFails)
        {
            // The counter is reset when the lock starts, so after the 300 seconds the character
            // has five fresh tries.
            storage.FailedAttempts = 0;
            storage.LockedUntil = now + LockSeconds;
        }
        // Failed tries are marked for saving so the count and lock survive a restore.
        storage.Dirty = true;
        storage.Notify();
        return StorageResult.WrongPin;
    }

    /// <summary>Locks the storage again.</summary>
    public static void Lock(StorageData storage)
    {
        // Locking an already locked storage fires no event.
        if (!storage.Unlocked) return;
        storage.Unlocked = false;
        storage.Notify();
    }

    private static StorageResult RequireOpen(StorageData storage) =>
        !storage.Exists ? StorageResult.NoStorage
        : !storage.Unlocked ? StorageResult.NeedUnlock
        : StorageResult.Ok;

    // ---------- moving things ----------

    /// <summary>
    /// Moves a whole stack into another inventory: onto a given, empty and
    /// fitting slot first, else stackable things onto stacks with room and
    /// the rest (and everything else) onto free slots. Returns what did not
    /// fit, counting down as it goes; the caller decides what to do with the
    /// rest (in doubt: leave in place, never lose).
    /// </summary>
    public static int Transfer(ItemStack stack, Inventory target, int preferred)
    {
        var info = ItemDatabase.Get(stack.ItemId);
        if (info == null) return stack.Count;
        // The preferred slot is taken only when it is inside the unlocked pages, not covered by
        // another item, and the item fits there.
        if (preferred >= 0 && preferred < target.Usable && target.OwnerOf(preferred) < 0
            && target.Fits(preferred, info, -1))
        {
            target.Set(preferred, stack.Copy(stack.Count));
            return 0;
        }
        // Stackable things join the stacks already there first; only the rest
        // needs new slots. Upgraded or bonused things always take a new slot.
        if (info.MaxStack > 1 && stack.Plus == 0 && stack.Bonuses.Count == 0)
            return target.Add(stack.ItemId, stack.Count);
        // Non-stackable or unique stacks go one copy per free slot until none is left.
        var left = stack.Count;
        while (left > 0 && target.AddCopy(stack)) left--;
        return left;
    }

    /// <summary>After a move: what did not fit goes back where it was taken from.</summary>
    public static void Settle(Inventory source, int index, ItemStack stack, int left)
    {
        // Zero left empties the source slot; otherwise the source keeps the same stack with only
        // the leftover count.
        if (left <= 0) source.Take(index);
        else { stack.Count = left; source.Set(index, stack); }
    }

    /// <summary>Puts an inventory slot's stack into the storage grid.</summary>
    public static StorageResult Deposit(StorageData storage, Inventory inventory, int inventoryIndex, int to)
    {
        var open = RequireOpen(storage);
        if (open != StorageResult.Ok) return open;
        // The inventory index is checked against 180 slots, while the storage grid is checked
        // against its Usable slots.
        if (inventoryIndex < 0 || inventoryIndex >= Inventory.Size
            || inventory[inventoryIndex] is not { } stack)
            return StorageResult.NoItem;
        var left = Transfer(stack, storage.Grid, to);
        // Nothing moved counts as full; a partial move is still Ok with the rest kept in place.
        if (left >= stack.Count) return StorageResult.StorageFull;
        Settle(inventory, inventoryIndex, stack, left);
        return StorageResult.Ok;
    }

    /// <summary>Puts a storage grid slot's stack into the own inventory.</summary>
    public static StorageResult Withdraw(StorageData storage, Inventory inventory, int from, int to)
    {
        var open = RequireOpen(storage);
        if (open != StorageResult.Ok) return open;
        if (from < 0 || from >= storage.Grid.Usable || storage.Grid[from] is not { } stack)
            return StorageResult.NoItem;
        var left = Transfer(stack, inventory, to);
        // Same rule as Deposit: only a move of nothing fails.
        if (left >= stack.Count) return StorageResult.InventoryFull;
        Settle(storage.Grid, from, stack, left);
        return StorageResult.Ok;
    }

    /// <summary>Moves a whole stack inside the storage grid to a given slot.</summary>
    public static StorageResult MoveInside(StorageData storage, int from, int to)
    {
        var open = RequireOpen(storage);
        if (open != StorageResult.Ok) return open;
        var usable = storage.Grid.Usable;
        if (from < 0 || from >= usable || to < 0 || to >= usable || storage.Grid[from] == null)
            return StorageResult.NoItem;
        storage.Grid.Move(from, to);
        return StorageResult.Ok;
    }

    /// <summary>Unlocks all remaining storage grid pages: one storage expansion is
    /// taken from the own inventory.</summary>
    public static StorageResult Expand(StorageData storage, Inventory inventory)
    {
        var open = RequireOpen(storage);
        if (open != StorageResult.Ok) return open;
        // Checked before the item is taken, so a full storage never uses up an expansion.
        if (storage.Grid.UnlockedPages >= MaxPages) return StorageResult.MaxPages;
        if (inventory.RemoveItems(ExpansionItemId, 1) < 1)
            return StorageResult.NoExpansion;
        // One expansion unlocks all pages at once, 2 straight to 4.
        storage.Grid.UnlockedPages = MaxPages;
        storage.Dirty = true;
        storage.Notify();
        return StorageResult.Ok;
    }

    /// <summary>The phrase key for a result the player should see; null when it needs
    /// none.</summary>
    public static string? ErrorCode(StorageResult result) => result switch
    {
        StorageResult.Ok => null,
        StorageResult.NoStorage => "storage_none",
        StorageResult.AlreadyExists => "storage_exists",
        StorageResult.BadPin => "storage_bad_pin",
        StorageResult.NoGold => "no_gold",
        StorageResult.WrongPin => "storage_wrong_pin",
        StorageResult.Locked => "storage_locked",
        StorageResult.NeedUnlock => "storage_need_unlock",
        StorageResult.StorageFull => "storage_full",
        StorageResult.InventoryFull => "inventory_full",
        StorageResult.NoItem => "storage_no_item",
        StorageResult.MaxPages => "storage_max_pages",
        StorageResult.NoExpansion => "storage_need_expansion",
        _ => "storage_error",
    };
}
