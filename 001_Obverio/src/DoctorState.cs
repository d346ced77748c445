using System;

// Estado do doutor em memoria: Count e o total de inspecoes feitas, NextAt o instante da
// proxima e Done o resultado atual. Changed dispara a cada mudanca, incluindo import.

public sealed class DoctorSave
{
    public int Count { get; set; }

    public long NextAt { get; set; }

    public bool Done { get; set; }
}

public sealed class DoctorBook
{
    public int Count { get; private set; }

    public long NextAt { get; private set; }

    public bool Done { get; private set; }

    // Disparado ao mudar (novo estado, clear, import).
    public event Action Changed;

    public long SecondsLeft(long now) => Math.Max(0L, NextAt - now);

    public void Set(int count, long nextAt, bool done)
    {
        // Negative values are floored to 0.
        Count = Math.Max(0, count);
        NextAt = Math.Max(0L, nextAt);
        Done = done;
        // Fires on every Set, even when nothing changed.
        Changed?.Invoke();
    }

    public void Clear() => Set(0, 0L, false);

    public DoctorSave Export() => new() { Count = Count, NextAt = NextAt, Done = Done };

    public void Import(DoctorSave save)
    {
        if (save == null)
        {
            Clear();
        }
        else
        {
            // An imported Count is capped at 100000; a null save resets the state.
            Set(Math.Min(save.Count, 100000), save.NextAt, save.Done);
        }
    }
}
