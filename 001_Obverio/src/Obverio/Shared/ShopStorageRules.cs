namespace Obverio.Shared;

// The item shop's own storage behind its own PIN, separate from the regular
// storage. It always has a fixed number of pages.
public static class ShopStorageRules
{
    public const int Pages = 4;

    public static StorageData NewData()
    {
        var data = new StorageData();
        data.Grid.UnlockedPages = Pages;
        return data;
    }

    // A save may carry any page count: every account stays at Pages.
    public static StorageData Normalize(StorageData data)
    {
        // Any saved page count is overwritten.
        data.Grid.UnlockedPages = Pages;
        return data;
    }

    public static StorageResult Create(StorageData storage, string pin)
    {
        if (storage.Exists) return StorageResult.AlreadyExists;
        if (!StorageRules.ValidPin(pin)) return StorageResult.BadPin;
        var seed = new Inventory();
        // A new shop storage starts with 1000 gold.
        seed.AddGold(1000L);
        var result = StorageRules.Create(storage, seed, pin);
        // Set after StorageRules.Create, so it overwrites whatever Create leaves, success or not.
        storage.Grid.UnlockedPages = Pages;
        return result;
    }

    public static bool Fits(StorageData storage, string itemId, int count)
        => ItemShopRules.Fits(storage.Grid, itemId, count);

    // Lands one shop delivery, once per reference.
    public static bool Deliver(StorageData storage, string itemId, int count,
                               string reference)
    {
        // A repeated reference reports success without adding, so a retried delivery lands once.
        // An empty reference skips the check and adds every time.
        if (reference.Length > 0 && storage.Refs.Contains(reference)) return true;
        // The count must be 1..999, the item known and the space free. A refusal changes nothing.
        if (ItemDatabase.Get(itemId) == null || count < 1 || count > 999
            || !Fits(storage, itemId, count)) return false;
        storage.Grid.Add(itemId, count);
        // Recorded only after the items are added, so a refused delivery is never marked as done.
        ItemShopDeliveries.Remember(storage.Refs, reference);
        storage.Dirty = true;
        storage.Notify();
        return true;
    }

    public static bool Forget(StorageData storage, string reference)
    {
        // An unknown reference returns false and leaves the storage unmarked.
        if (!storage.Refs.Remove(reference)) return false;
        storage.Dirty = true;
        return true;
    }

    public static StorageResult Withdraw(StorageData storage, Inventory inventory, int from, int to)
        => StorageRules.Withdraw(storage, inventory, from, to);
}
