namespace Obverio;

/// <summary>Cooldowns nach Schlüssel: Restzeit und Anteil, Start und Vergessen.</summary>
public sealed class CooldownTracker
{
    private readonly Dictionary<string, (float Remaining, float Total)> _active = new();

    /// <summary>Einen neuen Cooldown anfangen — `id` ist der Schlüssel; ein laufender wird
    /// ersetzt.</summary>
    public void Start(string id, float seconds)
    {
        // A duration of zero or less starts nothing. This also keeps Total above 0, which Fraction
        // divides by.
        if (seconds > 0f) _active[id] = (seconds, seconds);
    }

    /// <summary>Wie viel Zeit noch auf der Uhr steht — 0 für einen unbekannten Schlüssel,
    /// oder sobald die Uhr ausgelaufen ist.</summary>
    public float Remaining(string id) => _active.TryGetValue(id, out var c) ? c.Remaining : 0f;

    /// <summary>Der noch nicht verbrauchte Anteil der Uhr — 1 direkt nach dem Start, 0
    /// knapp bevor sie ausläuft.</summary>
    public float Fraction(string id) => _active.TryGetValue(id, out var c) ? c.Remaining / c.Total : 0f;

    /// <summary>Alle offenen Cooldowns fallen lassen.</summary>
    public void Clear() => _active.Clear();

    /// <summary>Alle Uhren um die vergangene Zeitspanne weiterzählen; abgelaufene fallen weg.</summary>
    public void Update(float delta)
    {
        if (_active.Count == 0) return;

        // The keys are copied because entries are removed or replaced while looping.
        var keys = new List<string>(_active.Keys);
        foreach (var key in keys)
        {
            var c = _active[key];
            c.Remaining -= delta;
            // An entry that reaches zero is removed, so Remaining and Fraction then report 0.
            if (c.Remaining <= 0f) _active.Remove(key);
            else _active[key] = c;
        }
    }
}
