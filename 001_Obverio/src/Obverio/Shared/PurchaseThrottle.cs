/*
 * Limits purchases per account with a sliding one-hour window and a minimum gap between
 * consecutive purchases. All state is one dictionary of timestamp lists guarded by a single lock.
 */
namespace Obverio.Shared;

/// Limit zakupów na konto: najwyżej `perHour` w ciągu godziny i co najmniej `gap`
/// między kolejnymi.
public sealed class PurchaseThrottle
{
    private readonly int perHour;
    private readonly TimeSpan gap;
    private readonly Dictionary<int, List<DateTime>> history;
    private readonly object gate;

    public PurchaseThrottle(int perHour = 30, TimeSpan? gap = null)
    {
        this.perHour = perHour;
        this.gap = gap ?? TimeSpan.FromSeconds(2);
        history = new Dictionary<int, List<DateTime>>();
        gate = new object();
    }

    public bool TryAcquire(int accountId, DateTime now)
    {
        List<DateTime> list;
        lock (gate)
        {
            if (!history.TryGetValue(accountId, out list!)) { list = new List<DateTime>(); history[accountId] = list; }
            // Drops timestamps older than one hour before counting, so the window slides with now.
            list.RemoveAll(t => t < now.AddHours(-1));
            // With defaults, a 31st purchase within an hour, or one 1.5 s after the last, is
            // refused; refusals are not recorded.
            if (list.Count >= perHour || (list.Count > 0 && now - list[^1] < gap)) return false;
            list.Add(now);
            // Empty lists are pruned only once more than 20,000 accounts are tracked.
            if (history.Count > 20_000)
                foreach (var key in history.Where(p => p.Value.Count == 0).Select(p => p.Key).ToList()) history.Remove(key);
            return true;
        }
    }
}
