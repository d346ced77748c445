using System;
using System.Collections.Generic;

namespace Obverio.Shared;

/// <summary>
/// What a character's storage holds while they are playing: the PIN, the own
/// storage grid, and which barter products are stocked on the storage.
/// Stored like the inventory, into the save file of the character.
/// Decimal rounding: none, integer slots and counters.
/// </summary>
public sealed class StorageData
{
    /// <summary>The own storage grid; the slots of further pages do not exist
    /// before they are bought.</summary>
    public Inventory Grid { get; } = new() { UnlockedPages = StorageRules.BasePages };

    /// <summary>The barter products stocked on this storage (reference ids).</summary>
    public List<string> Refs { get; } = new();

    /// <summary>
    /// PinHash holds "salt:hash" as written by StorageRules, or empty; LockedUntil is in Unix
    /// seconds, 0 when not locked.
    /// </summary>
    public bool Exists { get; set; }
    public string PinHash { get; set; } = "";
    public int FailedAttempts { get; set; }
    public long LockedUntil { get; set; }

    /// <summary>True while the storage is open for the character this session;
    /// locking drops it again.</summary>
    public bool Unlocked { get; set; }

    /// <summary>The storage has changes not yet written into the save file.</summary>
    public bool Dirty { get; set; }

    public event Action? Changed;

    public StorageData()
    {
        // Every grid change marks the storage for saving and passes the change on, so callers need
        // not set Dirty for item moves.
        Grid.Changed += () => { Dirty = true; Changed?.Invoke(); };
    }

    /// <summary>Fires the changed event when something outside the grid
    /// changed and should be in the next status push.</summary>
    public void Notify() => Changed?.Invoke();

    // ---------- what a character sees ----------

    /// <summary>The storage as the client shows it. The items only while it is open;
    /// nobody else gets past the PIN to see them.</summary>
    public StorageView ToView(long now)
    {
        // LockSeconds is the rest of the lock, never negative; with LockedUntil 1300 and now 1000
        // it is 300, and 0 once the lock ran out.
        var view = new StorageView
        {
            Exists = Exists,
            Unlocked = Exists && Unlocked,
            Pages = Grid.UnlockedPages,
            AttemptsLeft = Math.Max(0, StorageRules.MaxFails - FailedAttempts),
            LockSeconds = (int)Math.Max(0, LockedUntil - now),
        };
        // Items are only filled for an open, existing storage, so a locked view never carries
        // contents.
        if (view.Unlocked)
            for (var i = 0; i < Inventory.Size; i++)
            {
                var stack = Grid[i];
                if (stack != null) view.Items.Add(StackSave.From(i, stack));
            }
        return view;
    }

    /// <summary>Takes over the state of a view. Items of a kind that is not
    /// known are skipped (a changed item set); the rest is packed.</summary>
    public void ApplyView(StorageView view)
    {
        Exists = view.Exists;
        Unlocked = view.Exists && view.Unlocked;
        // Turns the remaining tries back into a fail count: 5 minus AttemptsLeft, AttemptsLeft
        // clamped to 0..5 first, so 2 left gives 3 fails.
        FailedAttempts = StorageRules.MaxFails - Math.Clamp(view.AttemptsLeft, 0, StorageRules.MaxFails);
        // The view carries a relative duration, so the deadline is rebuilt from the current clock;
        // a small drift against the sender's clock follows.
        LockedUntil = view.LockSeconds > 0 ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + view.LockSeconds : 0;
        Grid.UnlockedPages = Math.Clamp(view.Pages, StorageRules.BasePages, StorageRules.MaxPages);
        FillGrid(view.Items);
        // Applying a view matches the other side, so nothing is left to save.
        Dirty = false; Changed?.Invoke();
    }

    // ---------- saving ----------

    public StorageSave ToSave()
    {
        var save = new StorageSave
        {
            Exists = Exists,
            Pin = PinHash,
            Pages = Grid.UnlockedPages,
            Fails = FailedAttempts,
            LockedUntil = LockedUntil,
            Refs = new List<string>(Refs),
        };
        // Walks all 180 slots, not just the unlocked pages, so stacks beyond Usable are written
        // too.
        for (var i = 0; i < Inventory.Size; i++)
        {
            var stack = Grid[i];
            if (stack != null) save.Items.Add(StackSave.From(i, stack));
        }
        return save;
    }

    public static StorageData FromSave(StorageSave save)
    {
        var storage = new StorageData();
        storage.Import(save);
        return storage;
    }

    /// <summary>Replaces this storage with a saved one. Like restoring a save: the
    /// storage comes back locked, unknown kinds are dropped.</summary>
    public void Import(StorageSave save)
    {
        // A null save is taken as an empty one, so the storage comes back as not created.
        save ??= new StorageSave();
        Exists = save.Exists;
        PinHash = save.Pin ?? "";
        FailedAttempts = Math.Max(0, save.Fails);
        LockedUntil = save.LockedUntil;
        // A restored storage always starts locked; the PIN must be given again each session.
        Unlocked = false;
        // Page counts out of range in the save are pulled into 2..4 rather than rejected.
        Grid.UnlockedPages = Math.Clamp(save.Pages, StorageRules.BasePages, StorageRules.MaxPages);
        Refs.Clear();
        if (save.Refs != null) Refs.AddRange(save.Refs);
        FillGrid(save.Items);
        Dirty = false;
        Changed?.Invoke();
    }

    /// <summary>Puts saved stacks into the grid, packed: an item set change moves an
    /// unknown kind's entry along instead of leaving a hole.</summary>
    private void FillGrid(List<StackSave>? items)
    {
        Grid.Clear();
        foreach (var entry in items ?? new List<StackSave>())
        {
            // Entries with a bad slot, no count or an item kind no longer in the database are
            // dropped.
            if (entry.Slot >= 0 && entry.Slot < Inventory.Size
                && entry.Count > 0 && ItemDatabase.Get(entry.ItemId) != null)
                Grid.Set(entry.Slot, entry.ToStack());
        }
        // Repacking closes the holes left by dropped entries.
        Grid.Repack();
    }
}

/// <summary>
/// What is written into the save file: the PIN as salt and hash, the grid's
/// stacks, and the referenced barter product ids.
/// </summary>
public sealed class StorageSave
{
    public bool Exists { get; set; }
    public string Pin { get; set; } = "";
    /// <summary>
    /// Defaults mirror BasePages and MaxFails; change them together with StorageRules.
    /// </summary>
    public int Pages { get; set; } = 2;
    public List<StackSave> Items { get; set; } = new();
    public List<string> Refs { get; set; } = new();
    public int Fails { get; set; }
    public long LockedUntil { get; set; }
}

/// <summary>The storage as the client shows it while it is open.</summary>
public sealed class StorageView
{
    public bool Exists { get; set; }
    public bool Unlocked { get; set; }
    public int Pages { get; set; } = 2;
    public List<StackSave> Items { get; set; } = new();
    public int AttemptsLeft { get; set; } = 5;
    public int LockSeconds { get; set; }
}
