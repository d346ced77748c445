/*
 * Turns a storage result code into translated text for either storage. ErrorText covers storage
 * codes plus some shop and inventory codes and returns null for all others. Report picks shop or
 * bank data by ShopMode and raises Reported only when there is text, so null and unknown codes
 * stay silent. The wrong-PIN and locked texts read live counts from the storage's view at the
 * current time.
 */
using System;

/// <summary>
/// Übersetzt einen Fehler-Code aus <see cref="StorageRules"/> in einen Text und
/// meldet ihn — Bank und Shop-Truhe melden damit gleich.
/// </summary>
public static class StorageUi
{
    public static string ErrorText(string code, StorageData storage)
    {
        return code switch
        {
            "storage_wrong_pin" => string.Format(TKeys.Tr("STORAGE_ERR_WRONG"), storage.ToView(Now()).AttemptsLeft),
            "storage_locked" => LockedText(storage),
            "storage_bad_pin" => TKeys.Tr("STORAGE_ERR_BADPIN"),
            "storage_full" => TKeys.Tr("STORAGE_ERR_FULL"),
            "storage_need_expansion" => TKeys.Tr("STORAGE_ERR_NOEXPAND"),
            "storage_max_pages" => TKeys.Tr("STORAGE_ERR_MAXPAGES"),
            "storage_withdraw_only" => TKeys.Tr("SHOPSTORAGE_ERR_WITHDRAW_ONLY"),
            "storage_exists" or "storage_no_item" or "storage_none" or "storage_need_unlock" or "storage_error" => TKeys.Tr("STORAGE_ERR_OTHER"),
            "no_gold" => TKeys.Tr("SHOP_NO_GOLD"),
            "inventory_full" => TKeys.Tr("INVENTORY_FULL"),
            "too_far" => TKeys.Tr("SHOP_TOO_FAR"),
            _ => null,
        };
    }

    /// <summary>Gehört der Code zum Lager?</summary>
    public static bool IsStorageCode(string code) => code != null && code.StartsWith("storage_");

    /// <summary>
    /// Receives the finished text; with no subscriber nothing is shown.
    /// </summary>
    public static event Action<string> Reported;

    /// <summary>Ist Bank oder Shop-Truhe an der Reihe?</summary>
    public static bool ShopMode { get; set; }

    public static void Report(string code)
    {
        if (code == null)
            return;
        // ShopMode must be set before this call, or the attempts and lock seconds come from the
        // other storage.
        string text = ErrorText(code, ShopMode ? GameSession.ShopStorage : GameSession.Storage);
        if (text != null)
            Reported?.Invoke(text);
    }

    public static string LockedText(StorageData storage) =>
        string.Format(TKeys.Tr("STORAGE_ERR_LOCKED"), storage.ToView(Now()).LockSeconds);

    /// <summary>
    /// UTC Unix seconds, the same clock the services pass to StorageRules.Unlock.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
