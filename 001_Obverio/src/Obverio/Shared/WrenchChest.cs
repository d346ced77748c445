using System.Text.RegularExpressions;

namespace Obverio.Shared;

/// <summary>
/// Kwota z otwartej skrzynki, czekająca na odbiór.
/// </summary>
public sealed class WrenchCredit
{
    public int Amount { get; set; }

    public string Ref { get; set; } = "";
    public string ItemId { get; set; } = "";
}

public enum ChestResult { Ok, NotChest, TooMany }

public static class WrenchChestRules
{
    /// Górna granica kwoty jednej skrzynki.
    public const int MaxAmount = 1000;

    /// Najwięcej skrzynek czekających na odbiór.
    public const int MaxPending = 20;

    /// <summary>
    /// Culture-invariant so the character ranges match the same way under any locale.
    /// </summary>
    static readonly Regex RefPattern = new(@"^obverio3d:chest:[0-9]+:[A-Za-z0-9-]{8,40}$",
        RegexOptions.CultureInvariant);

    /// Ref składa się z konta i identyfikatora otwarcia.
    public static string RefFor(int accountId, string openId) => $"obverio3d:chest:{accountId}:{openId}";

    /// <summary>
    /// The 112 length cap is checked before the regex runs.
    /// </summary>
    public static bool ValidRef(string reference)
        => reference != null && reference.Length <= 112 && RefPattern.IsMatch(reference);

    /// <summary>
    /// Non-chest or missing items give 0, and the amount is clamped to 0..MaxAmount, so a chest
    /// configured with 0 or less counts as NotChest.
    /// </summary>
    public static int AmountOf(ItemInfo? info)
        => info != null && info.Use == ItemUse.WrenchChest ? Math.Clamp(info.UseAmount, 0, MaxAmount) : 0;

    /// Otwiera skrzynkę ze slotu: zdejmuje jedną sztukę i dopisuje kwotę do kolejki odbioru.
    /// Slot bez skrzynki lub zły ref nie zmienia niczego.
    public static ChestResult Open(Inventory inventory, int index, List<WrenchCredit> pending, string reference, out WrenchCredit? credit)
    {
        credit = null;
        // Indexes outside 0..179 are treated as an empty slot, not passed to the inventory.
        var slot = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var info = ItemDatabase.Get(slot?.ItemId);
        var amount = AmountOf(info);
        // Every check happens before any change, so a rejected call leaves inventory and pending
        // untouched.
        if (amount <= 0 || !ValidRef(reference)) return ChestResult.NotChest;
        if (pending.Count >= MaxPending) return ChestResult.TooMany;

        // Kwota trafia do kolejki; doliczana jest dopiero przy odbiorze.
        credit = new WrenchCredit { Ref = reference, Amount = amount, ItemId = info!.Id };
        // Item is removed and credit queued only after both limits pass; info is non-null here
        // because amount > 0.
        inventory.RemoveOne(index);
        pending.Add(credit);
        return ChestResult.Ok;
    }

    /// <summary>
    /// Only TooMany has a code; Ok and NotChest map to an empty string.
    /// </summary>
    public static string Code(ChestResult result) => result == ChestResult.TooMany ? "chest_pending" : "";
}
