/*
 * Result codes for storage operations, covering PINs, gold, space and pages.
 */
namespace Obverio.Shared;

/// Wynik operacji na magazynie.
public enum StorageResult
{
    Ok, NoStorage, AlreadyExists, BadPin,
    NoGold, WrongPin, Locked, NeedUnlock,
    StorageFull, InventoryFull, NoItem,
    MaxPages, NoExpansion,
}
