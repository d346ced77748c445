namespace Obverio.Shared;

/// <summary>
/// <see cref="Pages"/> Seiten zu je <see cref="PageSize"/> Slots (neun Reihen
/// à fünf Spalten). Freigeschaltet sind davon zuerst zwei; weitere kommen
/// über Erweiterungen dazu.
///
/// Ein Item kann mehrere Felder hoch oder breit liegen; die belegten
/// Felder zeigen dann auf den Slot, in dem das Item liegt.
/// </summary>
public sealed class Inventory
{
    /// <summary>
    /// 45 slots per page in 5 columns gives 9 rows; Size is 180 slots over 4 pages.
    /// </summary>
    public const int PageSize = 45;
    public const int Pages = 4;
    public const int Size = PageSize * Pages;
    public const int Columns = 5;
    public const int Rows = PageSize / Columns;
    /// <summary>
    /// OwnerOf only looks this far up and left, so no item may be taller than 3 cells or wider than
    /// 2, or its outer cells would read as free.
    /// </summary>
    private const int MaxCells = 3;
    private const int MaxWide = 2;

    /// <summary>Freigeschaltet sind zuerst zwei Seiten; jede Erhöhung
    /// legt eine dazu bis zum Maximum <see cref="Pages"/>.</summary>
    public int UnlockedPages { get; set; } = InventoryExpansion.BasePages;

    /// <summary>Plätze, die der Spieler freigespielt hat.</summary>
    public int Usable => PageSize * UnlockedPages;
    /// <summary>
    /// Holds all four pages even while fewer are unlocked; a multi-cell item sits only in its head
    /// slot, and its other cells stay null.
    /// </summary>
    private readonly ItemStack?[] _slots = new ItemStack?[Size];

    public event Action? Changed;
    public long Gold { get; private set; }
    public ItemStack? this[int index] => _slots[index];

    // Größe eines Items aus der Datenbank; unbekannte Items belegen ein Feld.
    private static int Height(ItemStack stack) =>
        ItemDatabase.Get(stack.ItemId)?.Cells ?? 1;

    private static int Width(ItemStack stack) =>
        ItemDatabase.Get(stack.ItemId)?.CellsWide ?? 1;

    /// <summary>Welches Fach gerade für <paramref name="index"/> einsteht:
    /// das Fach selbst oder der Kopf eines mehrfelderigen Stücks, das darüber
    /// oder links davon auf derselben Seite liegt. Ergibt -1, wenn keins.</summary>
    public int OwnerOf(int index)
    {
        // Out-of-range indexes count as unowned rather than throwing.
        if (index < 0 || index >= Size)
        {
            return -1;
        }
        if (_slots[index] is not null)
        {
            return index;
        }
        // Offset within the page, so the search never reaches back onto the previous page; for
        // example index 47 is home 2 on page 1, row 0, so up stays 0.
        var home = index % PageSize;
        // The bounds on up and left stop at the page's top row and left column, which keeps owner
        // from ever going negative or crossing a row.
        for (var up = 0; up < MaxCells && up <= home / Columns; up++)
        {
            for (var left = 0; left < MaxWide && left <= home % Columns; left++)
            {
                var owner = index - up * Columns - left;
                var item = _slots[owner];
                // The head owns this cell only if the item reaches that far down and right, e.g. a
                // 2-tall item at 10 owns 15 but not 20.
                if (item is not null && Height(item) > up && Width(item) > left)
                {
                    return owner;
                }
            }
        }
        return -1;
    }

    public bool Fits(int index, ItemInfo? info, int ignore = -1) =>
        Fits(index, info?.CellsWide ?? 1, info?.Cells ?? 1, ignore);

    private bool Fits(int index, ItemStack stack, int ignore = -1) =>
        Fits(index, Width(stack), Height(stack), ignore);

    // Die Fläche muss ganz auf der Seite liegen und jedes ihrer Felder frei
    // sein; "ignore" ist zum Bewegen eines Items auf seinen eigenen Plätzen.
    private bool Fits(int index, int width, int height, int ignore)
    {
        // The area must stay inside one page: row plus height at most 9, column plus width at most
        // 5. A 2-wide item cannot start in column 4.
        if (index < 0 || index >= Size || index % PageSize / Columns + height > Rows
            || index % PageSize % Columns + width > Columns)
        {
            return false;
        }
        for (var up = 0; up < height; up++)
        {
            for (var left = 0; left < width; left++)
            {
                var owner = OwnerOf(index + up * Columns + left);
                // Cells owned by the ignored slot count as free, so an item can shift onto cells
                // it already covers.
                if (owner >= 0 && owner != ignore)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Erstes freies Fach, in das ein Stück dieser Art noch passt;
    /// <paramref name="limit"/> ist die Grenze der durchsuchten Slots.</summary>
    private int FirstFree(ItemInfo? info, int limit)
    {
        for (var i = 0; i < limit; i++)
        {
            if (Fits(i, info))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Legt jedes Item zurück auf seinen Platz, wenn es dort passt.
    /// Die übrigen kommen ins erste freie Fach, zuerst im freigeschalteten
    /// Bereich, sonst irgendwo im Gepäck.</summary>
    public void Repack()
    {
        // Repack works from a snapshot and an empty grid, so each item is tested only against
        // items already placed ahead of it in slot order.
        var old = (ItemStack?[])_slots.Clone();
        Array.Clear(_slots);
        var spill = new List<ItemStack>();
        for (var i = 0; i < Size; i++)
        {
            if (old[i] is not { } stack)
            {
            }
            else if (Fits(i, stack))
            {
                _slots[i] = stack;
            }
            else
            {
                spill.Add(stack);
            }
        }
        foreach (var stack in spill)
        {
            var info = ItemDatabase.Get(stack.ItemId);
            // Prefer unlocked pages; only if nothing fits there does an item go onto a locked
            // page, and if even that fails the item is dropped.
            var slot = FirstFree(info, Usable);
            slot = slot >= 0 ? slot : FirstFree(info, Size);
            if (slot >= 0)
            {
                _slots[slot] = stack;
            }
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        Array.Clear(_slots);
        Gold = 0;
        Changed?.Invoke();
    }

    /// <summary>Setzt das ganze Gepäck auf einmal, mit nur einer
    /// Änderungsmeldung am Ende.</summary>
    public void ReplaceAll(long gold, int pages, IEnumerable<(int Slot, ItemStack Stack)> stacks)
    {
        // Slots are written without any area check; pages are taken as given, so callers should
        // pass them through InventoryExpansion.Clamp.
        Array.Clear(_slots);
        Gold = gold;
        UnlockedPages = pages;
        foreach (var (slot, stack) in stacks)
        {
            if (slot >= 0 && slot < Size && stack is not null)
            {
                _slots[slot] = stack;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Bezahlt etwas in Gold; false, wenn es nicht reicht.</summary>
    public bool TrySpendGold(long amount)
    {
        // Only a too-small balance is rejected; the amount itself is not checked for sign.
        if (Gold < amount)
        {
            return false;
        }
        Gold -= amount;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Ein Stück als eigenen Stapel einlegen, Würfe samt Verstärkung
    /// bleiben erhalten. False, wenn kein Platz frei ist.</summary>
    public bool AddExact(string itemId, int plus, IReadOnlyList<ItemBonus>? bonuses = null)
    {
        // Only unlocked pages are searched; the item always gets its own stack of one and is never
        // merged.
        var slot = FirstFree(ItemDatabase.Get(itemId), Usable);
        if (slot < 0)
        {
            return false;
        }
        _slots[slot] = new ItemStack(itemId, 1, plus, bonuses);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Legt eine Kopie eines Stücks samt aller seiner Ziffern ins
    /// Gepäck, immer mit Anzahl eins. Der Stapel selbst bleibt unverändert.</summary>
    public bool AddCopy(ItemStack stack)
    {
        var slot = FirstFree(ItemDatabase.Get(stack.ItemId), Usable);
        if (slot < 0)
        {
            return false;
        }
        _slots[slot] = stack.Copy(1);
        Changed?.Invoke();
        return true;
    }

    public void AddGold(long amount)
    {
        Gold += amount;
        Changed?.Invoke();
    }

    /// <summary>Fügt Items hinzu (erst an Stacks, dann in freie Slots).
    /// Gibt die nicht untergebrachte Menge zurück.</summary>
    public int Add(string itemId, int count = 1)
    {
        var info = ItemDatabase.Get(itemId);
        // Unknown items and counts of zero or less add nothing; the whole count comes back as left
        // over.
        if (info is null || count <= 0)
        {
            return count;
        }

        // Filling existing stacks scans all pages, locked ones too, before any new slot is taken.
        for (var i = 0; i < Size && count > 0; i++)
        {
            var slot = _slots[i];
            // Stacks are matched only by ItemId, so Plus, Bonuses and Charge of the receiving
            // stack stay as they are.
            if (slot is not null && slot.ItemId == itemId && slot.Count < info.MaxStack)
            {
                var move = Math.Min(count, info.MaxStack - slot.Count);
                slot.Count += move;
                count -= move;
            }
        }
        while (count > 0)
        {
            var slot = FirstFree(info, Usable);
            if (slot < 0)
            {
                break;
            }
            var move = Math.Min(count, info.MaxStack);
            // New stacks get only id and count, with no Plus or Bonuses.
            _slots[slot] = new ItemStack(itemId, move);
            count -= move;
        }
        // Raised even when nothing could be placed.
        Changed?.Invoke();
        return count;
    }

    public ItemStack? Take(int index)
    {
        var item = _slots[index];
        _slots[index] = null;
        Changed?.Invoke();
        return item;
    }

    /// <summary>Legt einen Stapel direkt an einen Platz, ohne die Fläche
    /// zu prüfen.</summary>
    public void Set(int index, ItemStack? stack)
    {
        // No area check: the caller must ensure the item's cells are free.
        _slots[index] = stack;
        Changed?.Invoke();
    }

    public void SetPlus(int index, int plus)
    {
        if (_slots[index] is { } item)
        {
            item.Plus = plus;
            Changed?.Invoke();
        }
    }

    public void RemoveOne(int index)
    {
        if (_slots[index] is not { } item)
        {
            return;
        }
        item.Count--;
        if (item.Count <= 0)
        {
            _slots[index] = null;
        }
        Changed?.Invoke();
    }

    /// <summary>Verschiebt/stapelt ein Item von einem Slot zum anderen.</summary>
    public void Move(int from, int to)
    {
        var item = from >= 0 && from < Size ? _slots[from] : null;
        if (item is null || from == to || to < 0 || to >= Size)
        {
            return;
        }
        // Owner may be from itself when the target lies inside the moving item's own cells.
        var owner = OwnerOf(to);
        // Ziel liegt in der eigenen Fläche: innerhalb davon verschieben.
        if (owner == from && Fits(to, item, from))
        {
            _slots[from] = null;
            _slots[to] = item;
        }
        else if (owner >= 0 && owner != from && _slots[owner]!.ItemId == item.ItemId
            && (ItemDatabase.Get(item.ItemId)?.MaxStack ?? 1) > 1)
        {
            var target = _slots[owner]!;
            var free = ItemDatabase.Get(item.ItemId)!.MaxStack - target.Count;
            var move = Math.Min(item.Count, free);
            target.Count += move;
            item.Count -= move;
            if (item.Count <= 0)
            {
                _slots[from] = null;
            }
        }
        else if (owner < 0 && Fits(to, item, from))
        {
            _slots[from] = null;
            _slots[to] = item;
        }
        else if (owner >= 0 && owner != from)
        {
            // Tausch: passt einer der beiden Stapel nicht an den anderen
            // Platz, wird der Tausch zurückgenommen.
            var other = _slots[owner]!;
            // Both heads are cleared first so each Fits check sees only the other item's cells as
            // occupied.
            _slots[from] = null;
            _slots[owner] = null;
            if (Fits(owner, item))
            {
                _slots[owner] = item;
                if (Fits(from, other))
                {
                    _slots[from] = other;
                    Changed?.Invoke();
                    return;
                }
            }
            // Restores both heads; this path raises no Changed event.
            _slots[from] = item;
            _slots[owner] = other;
            return;
        }
        else
        {
            return;
        }
        Changed?.Invoke();
    }

    /// <summary>Nimmt bis zu <paramref name="count"/> Items einer Art heraus.
    /// Gibt die tatsächlich genommene Anzahl zurück.</summary>
    public int RemoveItems(string itemId, int count)
    {
        var removed = 0;
        // Takes from the lowest slots first, on locked pages too.
        for (var i = 0; i < Size && removed < count; i++)
        {
            var slot = _slots[i];
            if (slot?.ItemId != itemId)
            {
                continue;
            }
            var take = Math.Min(slot.Count, count - removed);
            slot.Count -= take;
            removed += take;
            if (slot.Count <= 0)
            {
                _slots[i] = null;
            }
        }
        if (removed > 0)
        {
            Changed?.Invoke();
        }
        return removed;
    }

    /// <summary>Erster Platz mit dieser Item-Id, sonst -1.</summary>
    public int Find(string itemId)
    {
        for (var i = 0; i < Size; i++)
        {
            if (_slots[i]?.ItemId == itemId)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Wie viele Items der Art der Spieler insgesamt bei sich trägt.</summary>
    public int CountOf(string itemId)
    {
        var count = 0;
        foreach (var slot in _slots)
        {
            if (slot?.ItemId == itemId)
            {
                count += slot.Count;
            }
        }
        return count;
    }
}
