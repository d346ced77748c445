/*
 * Holds sixteen quick-slot entries as two pages of eight, and maps page/slot pairs, keyboard
 * labels and four touch groups of four buttons onto array indices. Set, Swap and Clear each raise
 * Changed after altering the array; AssignFirstFree raises it only through Set when it actually
 * places an entry.
 */
namespace Obverio.Shared;

public sealed class QuickSlotData
{
    public const int PageSize = 8;
    public const int Pages = 2;
    public const int Count = 16, TouchGroupSize = 4, TouchGroups = 4;
    /// <summary>
    /// Slots 0 to 3 get digit labels "1" to "4"; slot 4 becomes "F1" and slot 7 becomes "F4".
    /// </summary>
    public static string KeyLabel(int slot) => slot < 4 ? (slot + 1).ToString() : $"F{slot - 3}";
    public static int IndexOf(int page, int slot)
    {
        int p = Math.Clamp(page, 0, Pages - 1);
        return p * PageSize + slot;
    }
    public static int TouchIndex(int group, int button)
    {
        // The double modulo wraps negative groups, so group -1 becomes 3, which is page 1, row 1,
        // and button 0 then maps to index 8 + 4 = 12.
        int g = ((group % TouchGroups) + TouchGroups) % TouchGroups;
        int p = g / 2, row = g % 2;
        return IndexOf(p, row * TouchGroupSize + Math.Clamp(button, 0, TouchGroupSize - 1));
    }
    private readonly QuickEntry[] _entries = new QuickEntry[Count];
    public event Action Changed;
    public QuickEntry this[int index] => _entries[index];
    public void Set(int index, QuickEntry entry) { _entries[index] = entry; Changed?.Invoke(); }
    public void Swap(int a, int b) { (_entries[a], _entries[b]) = (_entries[b], _entries[a]); Changed?.Invoke(); }
    public void Clear() { Array.Clear(_entries); Changed?.Invoke(); }
    public void AssignFirstFree(QuickEntry entry)
    {
        // Returns early if the entry is already in a slot, and does nothing at all when all
        // sixteen slots are filled.
        for (int i = 0; i < Count; i++) if (_entries[i] == entry) return;
        for (int i = 0; i < Count; i++) if (_entries[i] == null) { Set(i, entry); return; }
    }
}
