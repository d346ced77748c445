using System.Collections.Generic;
using Obverio.Shared.Items;

namespace Obverio.Shared.Mounts;

/// <summary>
/// Was am Reittier des Helden geschieht: aus der Dose wird ein <b>Eintrag im Reittier-Buch</b>
/// mit eigenem Timer, und in den Käfig muss es mit <see cref="MountBook.CagePercent"/> % auf dem Zähler.
/// </summary>
public enum MountResult
{
    /// <summary>Es ist geschehen.</summary>
    Ok,

    /// <summary>Kein Reittier in dem Platz.</summary>
    NotAMount,

    /// <summary>Dieses Reittier ist schon freigeschaltet.</summary>
    AlreadyUnlocked,

    /// <summary>Nicht freigeschaltet.</summary>
    NotUnlocked,

    /// <summary>Es trägt nicht mehr.</summary>
    Tired,

    /// <summary>Unter der verlangten Füllung — noch nicht in den Käfig.</summary>
    NotFull,

    /// <summary>Rucksack voll — das Tier wird nicht eingepackt.</summary>
    NoRoom
}

/// <summary>
/// Regeln für Dose, Käfig und Reiten — die UI fragt <see cref="CanRide"/>, ob der Held
/// mit dem Tier reiten darf.
/// </summary>
public static class MountRules
{
    /// <summary>Die Dose öffnen und den Eintrag freischalten. Die Dose wird verbraucht.</summary>
    public static MountResult Unlock(MountBook book, Inventory inventory, int index)
    {
        // A null slot or unknown item falls through as NotAMount.
        var info = ItemDatabase.Get(inventory[index]?.ItemId);
        if (info is null || info.Use != ItemUse.CallMount) return MountResult.NotAMount;
        // The already-unlocked check runs before removal, so a duplicate can is not consumed.
        if (book.IsUnlocked(info.Id)) return MountResult.AlreadyUnlocked;
        // The can is consumed before the entry is created. Book.Unlock cannot fail here because of
        // the check above.
        inventory.RemoveOne(index);
        book.Unlock(info.Id); // mit voller Zeit
        return MountResult.Ok;
    }

    /// <summary>Reittier in den Käfig — ab <see cref="MountBook.CagePercent"/> % Füllung.</summary>
    public static MountResult Cage(MountBook book, Inventory inventory, string id)
    {
        if (!book.IsUnlocked(id)) return MountResult.NotUnlocked;
        // Needs at least 95 % left, meaning at least 574560 of 604800 seconds.
        if (!book.CanCage(id)) return MountResult.NotFull;
        // Add reports leftovers. If anything did not fit, the mount stays in the book and nothing
        // is lost.
        if (inventory.Add(id, 1) > 0) return MountResult.NoRoom; // Rucksack voll — das Tier bleibt
        // The book entry is removed only after the item is safely in the backpack.
        book.Remove(id);
        return MountResult.Ok;
    }

    /// <summary>Kann der Held mit dem geklickten Tier reiten?</summary>
    public static MountResult CanRide(MountBook book, string id)
        => !book.IsUnlocked(id) ? MountResult.NotUnlocked
            : book.CanRide(id) ? MountResult.Ok
            : MountResult.Tired;
}
