namespace Obverio.Shared;

/// The persisted form of a hero's prestige progress: counters by key and the
/// claimed task ids.
public sealed class PrestigeSave
{
    public Dictionary<string, long> Counters { get; set; } = [];
    public List<string> Claimed { get; set; } = [];
}

/// A hero's prestige progress - the counters the zone systems
/// feed (kill per monster id, damage per weapon kind, event cycles per event
/// id) and the claimed task ids.  Persisted whole as
/// CharacterData.Prestige (the data DB's own prestige table is
/// the other half).  Counters are long, capped so a tampered save cannot
/// overflow later additions.
public sealed class PrestigeBook
{
    /// <summary>
    /// Keys are stored as metric or metric:target strings, built by PrestigeRules.CounterKey.
    /// </summary>
    readonly Dictionary<string, long> _counters = [];
    readonly HashSet<string> _claimed = new(StringComparer.Ordinal);

    public event Action? Changed;

    public long Counter(string key)
    {
        return _counters.TryGetValue(key, out var value) ? value : 0;
    }

    public void Add(string key, long amount)
    {
        if (amount <= 0)
        {
            return;
        }

        var current = _counters.TryGetValue(key, out var value) ? value : 0;
        // The cap also stops long overflow here: any sum that would pass 10^18 is stored as 10^18.
        _counters[key] = Math.Min(PrestigeRules.MaxCounter, current + amount);
        Changed?.Invoke();
    }

    public bool IsClaimed(string taskId)
    {
        return _claimed.Contains(taskId);
    }

    public bool Claim(string taskId)
    {
        // Adding the same id twice returns false and does not raise Changed, so a repeat claim
        // cannot pay twice.
        var added = _claimed.Add(taskId);
        if (added)
        {
            Changed?.Invoke();
        }

        return added;
    }

    public PrestigeSave Export()
    {
        // Both the counters and the claimed ids are copied, so changes to the save never reach the
        // live book.
        return new PrestigeSave
        {
            Counters = new Dictionary<string, long>(_counters),
            Claimed = _claimed.ToList(),
        };
    }

    /// Restore a save (a missing one - old account - keeps everything at 0);
    /// values are clamped like Add so a tampered save cannot overflow later
    /// additions.
    public void Import(PrestigeSave? save)
    {
        // Import replaces the whole state rather than merging, and it raises Changed exactly once.
        _counters.Clear();
        _claimed.Clear();
        foreach (var (key, amount) in save?.Counters ?? [])
        {
            // Empty keys, keys longer than 80 characters and amounts of zero or less are dropped.
            // Such counters read as 0.
            if (!string.IsNullOrEmpty(key) && key.Length <= 80 && amount > 0)
            {
                _counters[key] = Math.Min(amount, PrestigeRules.MaxCounter);
            }
        }

        foreach (var id in save?.Claimed ?? [])
        {
            if (!string.IsNullOrEmpty(id) && id.Length <= 80)
            {
                _claimed.Add(id);
            }
        }

        Changed?.Invoke();
    }
}
