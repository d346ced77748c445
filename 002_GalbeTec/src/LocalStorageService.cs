/*
 * Connects the personal bank to the session. Open loads the save file into GameSession.Storage,
 * and each action passes the storage, the inventory and its arguments to StorageRules. Done then
 * writes the file after every action, whatever the result, and turns the result into an error
 * code. Close only locks the storage and writes nothing.
 */
using Godot;
using System;

/// <summary>
/// Die persönliche Bank. Die Regeln dafür liegen in StorageRules; hier bleibt die Datei.
/// </summary>
public sealed class LocalStorageService : IStorageService
{
    private static StorageData Storage => GameSession.Storage;
    private static Inventory Bag => GameSession.Inventory;

    public void Open() => StorageFile.LoadInto(Storage);
    public void Close() => StorageRules.Lock(Storage);

    public string Create(string pin) => Done(StorageRules.Create(Storage, Bag, pin));
    public string Unlock(string pin) =>
        Done(StorageRules.Unlock(Storage, pin, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    public string Deposit(int inventoryIndex, int to) =>
        Done(StorageRules.Deposit(Storage, Bag, inventoryIndex, to));
    public string Withdraw(int storageIndex, int to) =>
        Done(StorageRules.Withdraw(Storage, Bag, storageIndex, to));
    public string Move(int from, int to) => Done(StorageRules.MoveInside(Storage, from, to));
    public string Expand() => Done(StorageRules.Expand(Storage, Bag));

    private static string Done(StorageResult result)
    {
        // Saved even when the action failed; without the always flag, StorageFile.Save skips this
        // while the storage does not exist.
        StorageFile.Save(Storage);
        return StorageRules.ErrorCode(result);
    }
}
