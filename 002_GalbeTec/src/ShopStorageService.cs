/*
 * Routes shop-storage actions either to the server or to a local file. While Online.Active, each
 * action sends a message marked Shop and returns null. Offline, it applies ShopStorageRules or
 * StorageRules to GameSession.ShopStorage and saves to its own offline path, separate from the
 * bank's file. DeliverOffline does load, normalize, deliver and save in one call, so it works even
 * if Open never ran.
 */
using Godot;
using System;

public static class ShopStorageService
{
    private const string OfflinePath = "user://shop_storage_offline.json";

    private static StorageData Storage => GameSession.ShopStorage;

    public static void Open()
    {
        if (Online.Active)
        {
            // The claim message is sent first, then the open request.
            Online.Send(new ItemShopClaimMsg());
            Online.Send(new StorageOpenMsg { Shop = true });
            return;
        }
        StorageFile.LoadInto(Storage, OfflinePath);
        // Every offline load is followed by Normalize, here and in DeliverOffline.
        ShopStorageRules.Normalize(Storage);
    }

    public static void Close()
    {
        if (Online.Active)
        {
            Online.Send(new StorageCloseMsg { Shop = true });
            return;
        }
        StorageRules.Lock(Storage);
    }

    public static string Create(string pin)
    {
        if (!Online.Active)
            return Done(ShopStorageRules.Create(Storage, pin));
        return Send(new StorageCreateMsg { Shop = true, Pin = pin });
    }

    public static string Unlock(string pin)
    {
        if (!Online.Active)
            return Done(StorageRules.Unlock(Storage, pin, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        return Send(new StorageUnlockMsg { Shop = true, Pin = pin });
    }

    public static string Withdraw(int index, int to)
    {
        if (!Online.Active)
            return Done(ShopStorageRules.Withdraw(Storage, GameSession.Inventory, index, to));
        return Send(new StorageWithdrawMsg { Shop = true, From = index, To = to });
    }

    public static string Move(int from, int to)
    {
        if (!Online.Active)
            return Done(StorageRules.MoveInside(Storage, from, to));
        return Send(new StorageMoveMsg { Shop = true, From = from, To = to });
    }

    /// <summary>
    /// Zahlung auch ohne gestartete Online-Sitzung auffangen und in die Offline-Datei legen.
    /// </summary>
    public static bool DeliverOffline(ItemShopEntry entry)
    {
        StorageFile.LoadInto(Storage, OfflinePath);
        ShopStorageRules.Normalize(Storage);
        bool ok = ShopStorageRules.Deliver(Storage, entry.ItemId, entry.Count, string.Empty);
        // The always flag bypasses the Exists check in StorageFile.Save, so the file is written
        // even while the storage does not exist. It is also written whether or not the delivery
        // succeeded.
        StorageFile.Save(Storage, OfflinePath, always: true);
        return ok;
    }

    private static string Send(StorageMsg message)
    {
        Online.Send(message);
        // Null means there is no local error code, and StorageUi.Report returns at once on null.
        return null;
    }

    private static string Done(StorageResult result)
    {
        // Unlike the bank, the shop file is written with the always flag after every offline
        // action.
        StorageFile.Save(Storage, OfflinePath, always: true);
        return StorageRules.ErrorCode(result);
    }
}
