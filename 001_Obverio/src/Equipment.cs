using System.Collections.Generic;

/// <summary>The character's worn items (runtime state). Every change raises Changed.</summary>
public sealed class Equipment
{
    /// <summary>
    /// Raised after every mutation, including Clear on an already empty set.
    /// </summary>
    public event System.Action Changed;

    private readonly Dictionary<ItemSlot, EquippedItem> _worn = new();

    public IEnumerable<KeyValuePair<ItemSlot, EquippedItem>> All => _worn;

    public string Get(ItemSlot slot) => _worn.GetValueOrDefault(slot)?.Id;

    /// <summary>Full state of the slot (null when empty).</summary>
    public EquippedItem GetItem(ItemSlot slot) => _worn.GetValueOrDefault(slot);

    /// <summary>Attack/defense/magic from all equipped slots, at each piece's plus.</summary>
    public int TotalAttack => Sum((info, plus) => info.AttackAt(plus));
    public int TotalDefense => Sum((info, plus) => info.DefenseAt(plus));
    /// <summary>
    /// Midpoint of the magic range with integer division: Min 10 and Max 15 give 12.
    /// </summary>
    public int TotalMagic => Sum((info, plus) => (info.MagicRangeAt(plus).Low + info.MagicRangeAt(plus).High) / 2);

    // SP and crit-chance bonuses, from the pieces' base columns (BonusSp/BonusCrit).
    public int TotalSp => Sum((info, plus) => info.BonusSp);
    /// <summary>
    /// These base columns ignore the plus.
    /// </summary>
    public int TotalCrit => Sum((info, plus) => info.BonusCrit);

    /// <summary>
    /// Combat bonus by id summed over the worn pieces — the item's base bonus + its gems
    /// (<see cref="SocketRules.GemBonus"/>) + the bonuses rolled on the piece.
    /// </summary>
    public float BonusTotal(string bonusId)
    {
        float total = 0f;
        foreach (var (slot, piece) in _worn)
        {
            var item = ItemDatabase.Get(piece.Id);
            // An unknown item id adds no base bonus, but its rolled bonuses still count, valued by
            // slot.
            total += item?.BaseBonus(piece.Plus, bonusId) ?? 0f;
            total += SocketRules.GemBonus(item, piece.Bonuses, bonusId);
            foreach (var bonus in piece.Bonuses)
                if (bonus.Id == bonusId) total += ItemBonusDatabase.ValueOf(slot, bonus);
        }
        return total;
    }

    public void Set(ItemSlot slot, string itemId, int plus = 0,
        IReadOnlyList<ItemBonus> bonuses = null, long charge = 0)
    {
        // A null id empties the slot.
        if (itemId == null) _worn.Remove(slot);
        else _worn[slot] = new EquippedItem(itemId, plus, bonuses, System.Math.Max(0, charge));
        Changed?.Invoke();
    }

    /// <summary>Sets the charge of the worn piece, never below zero.</summary>
    public void SetCharge(ItemSlot slot, long charge)
    {
        // On an empty slot nothing changes and Changed is not raised. SetPlus behaves the same
        // way.
        if (_worn.TryGetValue(slot, out var worn))
        {
            _worn[slot] = worn with { Charge = System.Math.Max(0, charge) };
            Changed?.Invoke();
        }
    }

    /// <summary>Sets the plus of the worn piece.</summary>
    public void SetPlus(ItemSlot slot, int plus)
    {
        if (_worn.TryGetValue(slot, out var worn))
        {
            _worn[slot] = worn with { Plus = plus };
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        _worn.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Entries with a null item or id are skipped. Changed fires once for the whole replacement.
    /// </summary>
    public void ReplaceAll(IEnumerable<(ItemSlot Slot, EquippedItem Item)> items)
    {
        _worn.Clear();
        foreach (var (slot, item) in items)
            if (item?.Id != null) _worn[slot] = item;
        Changed?.Invoke();
    }

    /// <summary>
    /// Pieces whose id is not in the item database add nothing.
    /// </summary>
    private int Sum(System.Func<ItemInfo, int, int> value)
    {
        int total = 0;
        foreach (var worn in _worn.Values)
        {
            var info = ItemDatabase.Get(worn.Id);
            if (info != null) total += value(info, worn.Plus);
        }
        return total;
    }
}
