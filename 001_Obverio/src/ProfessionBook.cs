/// <summary>Alles, was ein Gewerbe an einem Charakter speichert: die aktuelle Stufe, ab wann wieder gelesen
/// werden kann und wie viel schon erledigt ist.</summary>
public sealed class ProfessionSave
{
    /// <summary>
    /// Starts at rank 1, matching the lowest rank a book will accept.
    /// </summary>
    public int Rank { get; set; } = 1;
    public long NextRead { get; set; }
    public int Done { get; set; }
}

/// <summary>Ein Buch eines beliebigen Gewerbes: der Rang, ab wann wieder gelesen werden kann und wie viel
/// schon erledigt ist.</summary>
public class ProfessionBook(string profession)
{
    public string Profession { get; } = profession;
    public int Rank { get; private set; } = 1;
    public long NextRead { get; private set; }
    public int Done { get; private set; }

    public string Label => Professions.Label(Rank);

    /// <summary>done &lt; 0 hält den bisherigen Stand, sofern der Rang gleich bleibt.</summary>
    public void Set(int rank, long nextRead = -1, int done = -1)
    {
        var r = Math.Clamp(rank, 1, Professions.MaxRank);
        // An explicit done always wins; otherwise progress resets only when the clamped rank
        // differs from the current one.
        if (done >= 0) Done = done;
        else if (r != Rank) Done = 0;
        Rank = r;
        if (nextRead >= 0) NextRead = nextRead;
        Changed?.Invoke();
    }

    public void SetNextRead(long when) { NextRead = when; Changed?.Invoke(); }
    /// <summary>
    /// Negative progress is stored as 0.
    /// </summary>
    public void SetDone(int done) { Done = Math.Max(0, done); Changed?.Invoke(); }

    /// <summary>
    /// A null save loads as rank 1, nothing done and no wait; Changed fires here too.
    /// </summary>
    public void Import(ProfessionSave? save) => Set(save?.Rank ?? 1, save?.NextRead ?? 0, save?.Done ?? 0);
    public ProfessionSave Export() => new() { Rank = Rank, NextRead = NextRead, Done = Done };

    public event Action? Changed;
}

public sealed class MiningBook() : ProfessionBook("mining");
