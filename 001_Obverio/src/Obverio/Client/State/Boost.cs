/*
 * Keeps at most one boost per BoostKind, counts them down by elapsed seconds, and raises Changed
 * whenever the list may have changed. Export and Import turn the list into save records, storing
 * the kind as its enum name.
 */
using Obverio.Server.Sim;

namespace Obverio.Client.State;

/// <summary>One saved boost: its kind by name, source item, strength and time left.</summary>
public sealed class BoostSave
{
    public int Percent { get; set; }
    public double Seconds { get; set; }
    public string Kind { get; set; } = "";
    public string ItemId { get; set; } = "";
}

/// <summary>One downloaded boost, ticking down locally between snapshots.</summary>
public sealed class ActiveBoost
{
    public BoostKind Kind { get; init; }
    public int Percent { get; init; }
    public double Seconds { get; set; }
    public string ItemId { get; init; } = "";
}

/// <summary>The character's active boosts (one per kind), ticked down locally.</summary>
public sealed class BoostBook
{
    private readonly List<ActiveBoost> _items = new();

    public event Action? Changed;

    public IReadOnlyList<ActiveBoost> Items => _items;

    public ActiveBoost? Get(BoostKind kind) => _items.FirstOrDefault(b => b.Kind == kind);
    public bool Has(BoostKind kind) => Get(kind) is not null;
    /// <summary>
    /// An inactive kind reads as 0 percent, so callers can add it without checking Has first.
    /// </summary>
    public int Percent(BoostKind kind) => Get(kind)?.Percent ?? 0;

    public bool Start(BoostKind kind, string itemId, int percent, double seconds)
    {
        // A running kind is never replaced or extended; a second Start for it returns false.
        if (kind == BoostKind.None || seconds <= 0 || Has(kind)) return false;
        _items.Add(new ActiveBoost { Kind = kind, ItemId = itemId ?? "", Percent = Math.Max(0, percent), Seconds = seconds });
        Changed?.Invoke();
        return true;
    }

    /// <summary>True when something expired.</summary>
    public bool Tick(double seconds)
    {
        if (_items.Count == 0 || seconds <= 0) return false;
        foreach (var b in _items) b.Seconds -= seconds;
        // A boost with exactly zero left counts as expired: 3 seconds left ticked by 3 is removed.
        bool expired = _items.RemoveAll(b => b.Seconds <= 0) > 0;
        if (expired) Changed?.Invoke();
        return expired;
    }

    public ActiveBoost? Stop(BoostKind kind)
    {
        var b = Get(kind);
        if (b is null) return null;
        _items.Remove(b);
        Changed?.Invoke();
        return b;
    }

    public void Clear()
    {
        _items.Clear();
        // Changed fires even when the book was already empty.
        Changed?.Invoke();
    }

    public List<BoostSave> Export() => _items.Select(b => new BoostSave
    {
        Kind = b.Kind.ToString(), ItemId = b.ItemId, Percent = b.Percent, Seconds = b.Seconds,
    }).ToList();

    public void Import(IEnumerable<BoostSave> saved)
    {
        _items.Clear();
        // Entries with an unknown or None kind, or with no time left, are skipped, and the first
        // entry of a duplicate kind wins. Changed fires once at the end, even if nothing loaded.
        foreach (var b in saved ?? Enumerable.Empty<BoostSave>())
            if (Enum.TryParse(b?.Kind, out BoostKind kind) && kind != BoostKind.None
                && b!.Seconds > 0 && !Has(kind))
                _items.Add(new ActiveBoost { Kind = kind, ItemId = b.ItemId ?? "", Percent = Math.Max(0, b.Percent), Seconds = b.Seconds });
        Changed?.Invoke();
    }
}
