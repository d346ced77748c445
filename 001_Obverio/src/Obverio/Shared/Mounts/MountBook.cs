using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared.Items;

namespace Obverio.Shared.Mounts;

/// <summary>
/// Die Reittiere des Helden — jedes ein eigener Eintrag mit
/// eigenem, ablaufendem Timer. Geritten wird das Tier, das als
/// <see cref="Selected"/> gesetzt ist.
/// </summary>
public sealed class MountBook
{
    /// <summary>Volle Reitzeit: 7 Tage.</summary>
    public const double MaxSeconds = 7 * 24 * 3600d;

    /// <summary>Ab welchem Restprozent ein Tier in den Käfig wandert.</summary>
    public const int CagePercent = 95;

    /// <summary>Wie viel schneller der Held mit Reittier läuft.</summary>
    public const float SpeedFactor = 1.6f;

    /// <summary>
    /// Remaining riding seconds per mount id. Being a key here is what counts as unlocked, even
    /// when the value has reached 0.
    /// </summary>
    private readonly Dictionary<string, double> _left = new();

    /// <summary>Das ausgewählte Reittier; leer, wenn keines geritten wird.</summary>
    public string Selected { get; private set; } = string.Empty;

    /// <summary>Schaltet alle Reittiere mit voller Reitzeit frei; die Auswahl wird zurückgesetzt.</summary>
    public void UnlockAll()
    {
        // Clear first so mounts no longer in the item data lose their entry. Every current mount
        // then starts over at the full 604800 seconds.
        _left.Clear();
        Selected = string.Empty;
        foreach (var info in AllMounts())
            _left[info.Id] = MaxSeconds;
        // Raised once after the whole batch, not once per mount.
        Changed?.Invoke();
    }

    /// <summary>Verändert sich etwas? — Auskunft und UI hängen sich hier an.</summary>
    public event Action? Changed;

    /// <summary>Die ids aller freigeschalteten Reittiere.</summary>
    public IReadOnlyCollection<string> Unlocked => _left.Keys;

    /// <summary>Ist das Reittier mit dieser id freigeschaltet?</summary>
    public bool IsUnlocked(string id) => id is not null && _left.ContainsKey(id);

    /// <summary>Verbleibende Sekunden des Reittiers. 0, wenn es nicht freigeschaltet ist.</summary>
    public double SecondsLeft(string id)
        => id is not null && _left.TryGetValue(id, out var seconds) ? seconds : 0d;

    /// <summary>Verbleibende Zeit in Prozent, abgerundet — die Zahl der Liste.</summary>
    public int Percent(string id) => (int)Math.Floor(Math.Clamp(SecondsLeft(id) * 100d / MaxSeconds, 0d, 100d));

    /// <summary>Das Reittier trägt noch — es ist freigeschaltet, und der Timer hat Zeit übrig.</summary>
    public bool CanRide(string id) => SecondsLeft(id) > 0d;

    /// <summary>Darf das Tier in den Käfig? 95 % oder mehr.</summary>
    public bool CanCage(string id) => IsUnlocked(id) && Percent(id) >= CagePercent;

    /// <summary>Schaltet ein Reittier frei — mit <paramref name="seconds"/> Reitzeit, im Regelfall voll.</summary>
    /// <returns><c>false</c>, wenn es schon freigeschaltet ist.</returns>
    public bool Unlock(string id, double seconds = MaxSeconds)
    {
        // Null, empty or already unlocked ids change nothing. An existing timer is never reset
        // here; use Refill for that.
        if (string.IsNullOrEmpty(id) || _left.ContainsKey(id)) return false;
        // Out-of-range time is clamped, so a negative value unlocks the mount at 0 seconds,
        // already unable to carry.
        _left[id] = Math.Clamp(seconds, 0d, MaxSeconds);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Reittier auswählen.
    /// Umschalten: ist es schon ausgewählt, wird es abgewählt.
    /// </summary>
    /// <returns><c>false</c>, wenn es nicht freigeschaltet ist.</returns>
    public bool Select(string id)
    {
        if (!IsUnlocked(id)) return false;
        // Selecting the ridden mount again toggles it off, so Changed fires in both directions. A
        // spent mount (0 seconds) can still be selected.
        Selected = Selected == id ? string.Empty : id;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Reittier auswählen, ohne umzuschalten — ist es schon ausgewählt,
    /// bleibt es ausgewählt.
    /// </summary>
    public bool Choose(string id)
    {
        if (!IsUnlocked(id)) return false;
        // Unlike Select, repeating the current choice is a no-op and raises no event.
        if (Selected != id)
        {
            Selected = id;
            Changed?.Invoke();
        }
        return true;
    }

    /// <summary>Zeit abziehen — pro Sekunde, solange geritten wird. Gibt <c>true</c>, wenn das Tier verbraucht ist.</summary>
    public bool Drain(string id, double seconds)
    {
        // Unknown ids, spent timers and non-positive amounts are ignored and report false, so a
        // spent mount reports its exhaustion only once.
        if (!_left.TryGetValue(id ?? string.Empty, out var left) || left <= 0d || seconds <= 0d) return false;
        // One whole percent is 6048 seconds. With a drain of 1 second per tick, the percent below
        // changes only about every 6048 ticks. Comparing before and after keeps the UI from being
        // notified every second.
        var before = Percent(id);
        left = Math.Max(0d, left - seconds);
        _left[id] = left;
        // Reaching 0 always notifies, even without a percent step, so the UI learns the mount is
        // spent.
        if (left <= 0d || Percent(id) != before) Changed?.Invoke();
        return left <= 0d;
    }

    /// <summary>Auffrischung: die Zeit ist wieder voll. <c>false</c>, wenn es nicht nötig ist.</summary>
    public bool Refill(string id)
    {
        // The unlock check must come first because the indexer would throw for an unknown id. A
        // full timer returns false.
        if (!IsUnlocked(id) || _left[id] >= MaxSeconds) return false;
        _left[id] = MaxSeconds;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Das Reittier aus der Auswahl nehmen — eingepackt.</summary>
    public bool Remove(string id)
    {
        // Removing the ridden mount also clears the selection, so Selected never names a missing
        // entry.
        if (!_left.Remove(id ?? string.Empty)) return false;
        if (Selected == id) Selected = string.Empty;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Alle Reittiere auf einmal entfernen und die Auswahl zurücknehmen.</summary>
    public void Clear()
    {
        // Clears the mounts and the selection in one step and raises a single event.
        _left.Clear();
        Selected = string.Empty;
        Changed?.Invoke();
    }

    /// <summary>Die Reittiere fürs Speicherstand-JSON: id → verbleibende Sekunden.</summary>
    public Dictionary<string, double> Export() => _left.ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>Übernimmt einen Speicherstand — unbekannte ids zählen nicht als freigeschaltet.</summary>
    public void Import(Dictionary<string, double>? saved, string? selected)
    {
        // The save replaces the whole book; nothing from the previous state survives.
        _left.Clear();
        foreach (var (id, seconds) in saved ?? new())
        {
            var info = ItemDatabase.Get(id);
            // Ids the item data no longer knows as CallMount are dropped, so an old save cannot
            // unlock arbitrary items.
            if (info?.Use != ItemUse.CallMount) continue; // nur Mounts gehören ins Buch
            // Save values are clamped like Unlock, to 0..604800.
            _left[id] = Math.Clamp(seconds, 0d, MaxSeconds);
        }
        // The saved selection is kept only if that mount survived the filter above.
        Selected = selected is not null && _left.ContainsKey(selected) ? selected : string.Empty;
        Changed?.Invoke();
    }

    /// <summary>Alle sammelbaren Reittiere, nach Nummer sortiert.</summary>
    public static IReadOnlyList<ItemInfo> AllMounts()
        => ItemDatabase.All.Where(info => info.Use == ItemUse.CallMount).OrderBy(info => info.No).ToList();
}
