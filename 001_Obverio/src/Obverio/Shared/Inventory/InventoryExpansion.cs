
namespace Obverio.Shared;

/// <summary>Schaltet mit einem Erweiterungs-Item weitere Seiten des
/// Gepäcks frei.</summary>
public static class InventoryExpansion
{
    /// <summary>
    /// Id of the expansion item; Use itself checks the item's Use kind, not this id.
    /// </summary>
    public const string ItemId = "inventory_expand";

    /// <summary>Ohne Erweiterung sind nur zwei Seiten zugänglich.</summary>
    public const int BasePages = 2;

    /// <summary>Maximum: alle Seiten des Gepäcks.</summary>
    public static int MaxPages => Inventory.Pages;

    /// <summary>Bringt eine gespeicherte Seitenzahl in den gültigen Bereich;
    /// 0 oder weniger zählt als Grundmenge.</summary>
    public static int Clamp(int pages) =>
        Math.Clamp(pages <= 0 ? BasePages : pages, BasePages, MaxPages);

    /// <summary>Verbraucht eine Erweiterung aus dem Gepäck und schaltet
    /// eine Seite frei.</summary>
    public static InventoryExpandResult Use(Inventory inventory, int index)
    {
        // A bad index or empty slot yields null info and so NotExpansion.
        var info = index >= 0 && index < Inventory.Size
            ? ItemDatabase.Get(inventory[index]?.ItemId)
            : null;
        if (info?.Use != ItemUse.ExpandInventory)
        {
            return InventoryExpandResult.NotExpansion;
        }
        // At the maximum the item is kept, not used up.
        if (inventory.UnlockedPages >= MaxPages)
        {
            return InventoryExpandResult.MaxPages;
        }
        // The page is unlocked before the item is removed; RemoveOne raises Changed, which then
        // already shows the new page count.
        inventory.UnlockedPages++;
        inventory.RemoveOne(index);
        return InventoryExpandResult.Ok;
    }

    /// <summary>
    /// NotExpansion maps to an empty code.
    /// </summary>
    public static string Code(InventoryExpandResult result) => result switch
    {
        InventoryExpandResult.Ok => "inventory_expanded",
        InventoryExpandResult.MaxPages => "inventory_max_pages",
        _ => "",
    };
}
