namespace Obverio.Shared;

/// Walidacja zakupu ze strony www: kody wyniku i kolejność sprawdzeń.
public static class WebShopRules
{
    public const string Ok              = "ok";
    public const string ErrConsent      = "consent_missing";
    public const string ErrBadPurchase  = "bad_purchase_id";
    public const string ErrUnknown      = "itemshop_unknown";
    public const string ErrBusy         = "too_fast";
    public const string ErrTooManyWaiting = "too_many_waiting";

    /// Najwięcej zakupów czekających na odbiór.
    public const int MaxWaiting = 100;

    /// Sprawdza zgodę, identyfikator zakupu i kolejkę, a potem szuka oferty w katalogu.
    public static string Check(ItemShopCatalog catalog, int entryId, string purchaseId,
        bool consent, int waiting, out ItemShopEntry? entry)
    {
        // The order of checks fixes which code is reported when several fail; the catalogue is
        // consulted only after the cheap checks pass.
        entry = null;
        if (!consent) return ErrConsent;
        if (!ItemShopRules.ValidPurchaseId(purchaseId)) return ErrBadPurchase;
        // Rejects at exactly MaxWaiting, so at most 100 purchases can wait for pickup.
        if (waiting >= MaxWaiting) return ErrTooManyWaiting;
        entry = catalog.ForPlayers().Find(entryId);
        return entry == null ? ErrUnknown : Ok;
    }
}
