namespace Obverio;

/// <summary>Wie viel Schaden jeder Spieler gemacht hat, und wer davon am meisten.</summary>
public sealed class DamageLedger
{
    private readonly Dictionary<int, int> _damage = new();

    /// <summary>Schreibt seinem Schaden etwas gut. Was nicht trifft, bleibt ohne Eintrag.</summary>
    public void Add(int playerId, int amount)
    {
        // Zero or negative amounts are ignored, so every stored value is positive.
        if (amount > 0) _damage[playerId] = _damage.GetValueOrDefault(playerId) + amount;
    }

    public int Of(int playerId) => _damage.GetValueOrDefault(playerId);

    /// <summary>Der Spieler mit dem meisten Schaden unter denen, die <paramref name="valid"/>
    /// gelten lässt — 0, wenn keiner.</summary>
    public int Top(Func<int, bool> valid)
    {
        int topId = 0;
        int topDamage = 0;
        foreach (var (playerId, amount) in _damage)
            if (amount > topDamage && valid(playerId)) { topId = playerId; topDamage = amount; }

        return topId;
    }

    public void Clear() => _damage.Clear();
}
