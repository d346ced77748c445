namespace Obverio.Shared;

/// <summary>
/// Ein Stapel Items in einem Slot. Bei Waffen, Rüstung und Schmuck ist
/// <see cref="Plus"/> die Verstärkung und <see cref="Bonuses"/>
/// trägt die Würfelungen. Beide spielen beim Stapeln keine Rolle.
/// </summary>
public sealed class ItemStack
{
    /// <summary>
    /// Key for stacking and for the item database lookups; the getter-only property keeps it fixed
    /// for the stack's lifetime.
    /// </summary>
    public string ItemId { get; }
    public int Count { get; set; }
    public int Plus { get; set; }
    public IReadOnlyList<ItemBonus> Bonuses { get; }
    /// <summary>Zusätzlicher Zählerstand des Items. Beim Stapeln ohne
    /// Bedeutung.</summary>
    public long Charge { get; set; }

    /// <summary>Ob das Stück aktiv ist; Kopien übernehmen den Zustand.</summary>
    public bool Active { get; set; }

    /// <summary>Kopie mit eigener Anzahl. Verstärkung, Würfelungen, Ladung
    /// und Aktiv-Zustand bleiben.</summary>
    public ItemStack Copy(int count) =>
        new(ItemId, count, Plus, Bonuses) { Charge = Charge, Active = Active };

    /// <summary>
    /// Count is not checked here; callers such as Add pass at most MaxStack, and a null bonus list
    /// becomes an empty array so readers never see null.
    /// </summary>
    public ItemStack(
        string itemId,
        int count = 1,
        int plus = 0,
        IReadOnlyList<ItemBonus>? bonuses = null)
    {
        ItemId = itemId;
        Count = count;
        Plus = plus;
        Bonuses = bonuses ?? Array.Empty<ItemBonus>();
    }
}
