namespace Obverio.Shared;

/// <summary>
/// Counts failures under a key and locks the key out after too many in a window. One
/// shape serves every brute-force-prone entry point, so "how is this bounded" has one
/// answer instead of a different invention per feature.
///
/// Every access to the table is taken under one lock, so connections working on
/// different keys cannot corrupt it.
/// </summary>
public sealed class AttemptLimiter
{
    public AttemptLimiter(int maxFailures = 5, TimeSpan? window = null, TimeSpan? lockFor = null)
    { this.maxFailures = maxFailures; this.window = window ?? TimeSpan.FromMinutes(10); this.lockFor = lockFor ?? TimeSpan.FromMinutes(15); }
    private int maxFailures;
    private readonly TimeSpan window, lockFor;
    private readonly Dictionary<string, (List<DateTime> fails, DateTime locked)> state = new();
    private readonly object gate = new();

    /// <summary>
    /// Only a lock end strictly after now counts, so a key is free again at the exact moment the
    /// lock ends.
    /// </summary>
    public bool IsLocked(string key, DateTime now)
    { lock (gate) return state.TryGetValue(key, out var s) && s.locked > now; }
    public void Fail(string key, DateTime now)
    {
        lock (gate)
        {
            // A source that never comes back would otherwise leave an entry forever.
            if (state.Count > 20000)
                foreach (string k in state.Where(p => p.Value.locked < now
                                                    && p.Value.fails.All(t => t < now - window)).Select(p => p.Key).ToList())
                    state.Remove(k);
            // The tuple is copied out, but the list inside is shared, so edits reach the stored
            // entry; writing back is still needed for the lock time.
            var s = state.TryGetValue(key, out var cur) ? cur : (new List<DateTime>(), DateTime.MinValue);
            s.Item1.RemoveAll(t => t < now - window);
            s.Item1.Add(now);
            // Reaching the limit sets the lock end and empties the history, so after the lock the
            // key starts from zero failures. Example with defaults: five failures within ten
            // minutes lock for fifteen.
            if (s.Item1.Count >= maxFailures) { s.Item2 = now + lockFor; s.Item1.Clear(); }
            state[key] = s;
        }
    }
    /// <summary>
    /// One success wipes both the failure history and any active lock for the key.
    /// </summary>
    public void Success(string key) { lock (gate) state.Remove(key); }
}
