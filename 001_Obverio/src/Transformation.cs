/// <summary>
/// Being a monster for a while. An orb names the form, training books raise the
/// rank, and the rank sets two things: how long a round of the form lasts and
/// how much harder the form hits. Every number is data; behaviour reads it
/// through this facade so the tables cache once. When the round runs out the
/// form simply ends.
/// </summary>

public sealed class TransformLevelDto
{
    /// <summary>The rank.</summary>
    public int Rank { get; set; }
    /// <summary>Minutes a round of the form lasts at this rank (fractional, so a
    /// trial round short enough to test is representable).</summary>
    public float Minutes { get; set; }
    /// <summary>Damage added over the monster's own hit, in percent.</summary>
    public float Damage { get; set; }
}

public sealed class TransformOrbDto
{
    /// <summary>The monster the orb names, by id.</summary>
    public string Monster { get; set; } = "";
    /// <summary>The orb item, by id.</summary>
    public string Item { get; set; } = "";
}

/// <summary>One rung of rank training by book.</summary>
public sealed class TransformTrainingDto
{
    /// <summary>The ranks the rung covers, inclusive.</summary>
    public int FromRank { get; set; }
    public int ToRank { get; set; }
    /// <summary>The book item for this rung, by id.</summary>
    public string Item { get; set; } = "";
    /// <summary>Books needed per rank along the rung, starting at FromRank; ranks
    /// past the end of the list take its last entry.</summary>
    public List<int> Books { get; set; } = new();
    /// <summary>Chance in percent that a book's training succeeds.</summary>
    public float Chance { get; set; } = 50f;
    /// <summary>Experience one reading costs, paid on success AND failure.</summary>
    public long ExpCost { get; set; } = 20000;
    /// <summary>Hours uniformly between one reading and the next.</summary>
    public float WaitMinHours { get; set; } = 18f;
    public float WaitMaxHours { get; set; } = 30f;
}

public sealed class TransformFile
{
    /// <summary>Levels a monster must stand below the hero for its form to be
    /// taken. Zero allows forms up to the hero's own level.</summary>
    public int LevelMargin { get; set; } = 1;
    /// <summary>The rank ladder: round length and damage per rank.</summary>
    public List<TransformLevelDto> Levels { get; set; } = new();
    public List<TransformOrbDto> Orbs { get; set; } = new();
    public List<TransformTrainingDto> Training { get; set; } = new();
}

public static class Transformations
{
    private static TransformFile? _data;
    /// <summary>
    /// The file is read once and cached until Reload.
    /// </summary>
    private static TransformFile Data => _data ??= DataFiles.Read<TransformFile>("transformations.json");

    /// <summary>Drops the data cache; a test that changed the file reads it again.</summary>
    public static void Reload() => _data = null;

    public static IReadOnlyList<TransformOrbDto> Orbs => Data.Orbs;
    public static IReadOnlyList<TransformTrainingDto> Training => Data.Training;
    /// <summary>
    /// A negative margin in the data is treated as 0, so a form can never be above the hero's
    /// level.
    /// </summary>
    public static int LevelMargin => Math.Max(0, Data.LevelMargin);

    /// <summary>The top rank, as the skill levels define it.</summary>
    public static int MaxRank => SkillLevels.MaxRank;

    /// <summary>A rank's printed name.</summary>
    public static string Label(int rank) => SkillLevels.Label(rank);
    public static TransformOrbDto? OrbFor(string? itemId) =>
        itemId is null ? null : Data.Orbs.FirstOrDefault(o => o.Item == itemId);

    /// <summary>True when an item is the orb of this monster or of its hungry
    /// variant.</summary>
    public static bool DropsFrom(string? monsterId, string? itemId)
    {
        var orb = OrbFor(itemId);
        return orb is not null && monsterId is not null
            && (monsterId == orb.Monster || monsterId == orb.Monster + "_hungry");
    }

    /// <summary>True when a character of this level may wear the form.</summary>
    public static bool LevelAllows(int heroLevel, int monsterLevel) => monsterLevel <= heroLevel - LevelMargin;

    /// <summary>Round length at a rank, in seconds, blended between the rungs.</summary>
    public static double Seconds(int rank)
    {
        float minutes = Blend(rank, l => l.Minutes);
        // A round always lasts at least one second, even with an empty ladder, which blends to 0.
        return Math.Max(1, minutes * 60d);
    }

    /// <summary>Damage added at a rank, a percentage blended like the round length.</summary>
    public static float DamagePercent(int rank) => Math.Max(0f, Blend(rank, l => l.Damage));

    private static float Blend(int rank, Func<TransformLevelDto, float> pick)
    {
        // The ladder is sorted by rank, so the data file may list rungs in any order.
        var ladder = Data.Levels.OrderBy(l => l.Rank).ToList();
        if (ladder.Count == 0)
            return 0f;
        // Ranks below the first rung take its values, and ranks past the last rung take the last
        // rung's.
        if (rank <= ladder[0].Rank)
            return pick(ladder[0]);
        for (int i = 1; i < ladder.Count; i++)
        {
            if (rank <= ladder[i].Rank)
            {
                var lo = ladder[i - 1];
                var hi = ladder[i];
                // This is linear blending. Example: rank 1 at 10 minutes and rank 5 at 30 minutes
                // give rank 3 t=0.5, so 20 minutes. Dividing by Math.Max(1, ...) avoids division
                // by zero when two rungs share a rank.
                float t = (float)(rank - lo.Rank) / Math.Max(1, hi.Rank - lo.Rank);
                return pick(lo) + (pick(hi) - pick(lo)) * t;
            }
        }
        return pick(ladder[^1]);
    }

    /// <summary>The rung covering a rank; null at the cap or when no rung covers it.</summary>
    public static TransformTrainingDto? TrainingFor(int rank) =>
        rank >= MaxRank ? null : Data.Training.FirstOrDefault(t => rank >= t.FromRank && rank <= t.ToRank);

    /// <summary>The rung a book is the reading of; null when the item is none.</summary>
    public static TransformTrainingDto? BookFor(string? itemId) =>
        itemId is null ? null : Data.Training.FirstOrDefault(t => t.Item == itemId);

    /// <summary>Books a rank's rung asks for at that rank: zero when no rung
    /// covers it, one for a rung configured without any.</summary>
    public static int BooksNeeded(int rank)
    {
        var rung = TrainingFor(rank);
        if (rung is null)
            return 0;
        if (rung.Books.Count == 0)
            return 1;
        // The index runs from FromRank and stops at the list's end, and at least 1 book is needed.
        // Example: FromRank 3 and Books [2,4] at rank 6 read index 1, so 4 books.
        return Math.Max(1, rung.Books[Math.Min(rank - rung.FromRank, rung.Books.Count - 1)]);
    }
}

/// <summary>Saved state: the ranks and the round in flight.</summary>
public sealed class TransformSave
{
    public int Rank { get; set; } = 1;
    public int Done { get; set; }
    public long NextRead { get; set; }
    /// <summary>The form and what is left of its round; both empty when no form
    /// is active.</summary>
    public string Monster { get; set; } = "";
    public double Seconds { get; set; }
}

/// <summary>
/// What the training books have taught and what a round of a form has
/// left. The world ticks it and owns the messages and the fallen-back shape;
/// this object owns the ranks.
/// </summary>
public sealed class TransformBook
{
    /// <summary>The taught rank.</summary>
    public int Rank { get; private set; } = 1;

    /// <summary>Readings finished on this rung, of those it takes.</summary>
    public int Done { get; private set; }

    /// <summary>Unix seconds before the next reading may be read; zero is now.</summary>
    public long NextRead { get; private set; }

    public event Action? Changed;

    /// <summary>Sets the ranks. A negative NextRead keeps the current reading
    /// timer.</summary>
    public void Set(int rank, int done = 0, long nextRead = -1)
    {
        // A rank is always kept between 1 and MaxRank.
        Rank = Math.Clamp(rank, 1, Transformations.MaxRank);
        Done = Math.Max(0, done);
        if (nextRead >= 0)
            NextRead = nextRead;
        Changed?.Invoke();
    }

    /// <summary>Sets only the counted readings, keeping the reading timer.</summary>
    public void SetDone(int done)
    {
        Done = Math.Max(0, done);
        Changed?.Invoke();
    }

    public void SetNextRead(long when)
    {
        NextRead = when;
        Changed?.Invoke();
    }

    /// <summary>The form in flight and the seconds its round has left; empty when none.</summary>
    public string Monster { get; private set; } = "";
    public double Seconds { get; private set; }

    /// <summary>True while a round of a form lasts.</summary>
    public bool Active => Monster.Length > 0 && Seconds > 0;

    /// <summary>The rank's printed name.</summary>
    public string Label => Transformations.Label(Rank);

    /// <summary>Starts a round. The caller has checked level and rank.</summary>
    public void Begin(string? monster, double seconds)
    {
        // A round of zero or negative length starts nothing and clears any form.
        Monster = seconds > 0 ? monster ?? "" : "";
        // A null or empty monster leaves Seconds at 0, so Active stays false.
        Seconds = Monster.Length > 0 ? seconds : 0;
        Changed?.Invoke();
    }

    /// <summary>Dissolves; the caller announces and restores the shape.</summary>
    public void End()
    {
        // Ending with nothing active raises no Changed event.
        if (Monster.Length == 0 && Seconds == 0)
            return;
        Monster = "";
        Seconds = 0;
        Changed?.Invoke();
    }

    /// <summary>Counts a round down; true on the tick the round ends, the rest of
    /// the tick then meaning nothing (the caller restores the shape and stops).</summary>
    public bool Tick(double seconds)
    {
        // A zero or negative tick never extends a round.
        if (!Active || seconds <= 0)
            return false;
        Seconds -= seconds;
        if (Seconds <= 0)
        {
            // The time left may go below zero before End resets it to 0.
            End();
            return true;
        }
        return false;
    }

    /// <summary>The damage a form swings for, as a percentage over the monster's own hit.</summary>
    public float DamagePercent => Active ? Transformations.DamagePercent(Rank) : 0f;

    /// <summary>Loading: the ranks and, when one was taken and has not run out,
    /// the round in flight. A form the data no longer knows ends cleanly.</summary>
    public void Import(TransformSave? save)
    {
        Rank = Math.Clamp(save?.Rank ?? 1, 1, Transformations.MaxRank);
        Done = Math.Max(0, save?.Done ?? 0);
        NextRead = save?.NextRead ?? 0;
        string monster = save?.Monster ?? "";
        double seconds = save?.Seconds ?? 0;
        // A saved form runs on only when time is left and the monster still exists in the data;
        // otherwise the save loads as no form.
        Monster = seconds > 0 && MonsterData.Get(monster) is not null ? monster : "";
        Seconds = Monster.Length > 0 ? seconds : 0;
        Changed?.Invoke();
    }

    /// <summary>Saving.</summary>
    public TransformSave Export() => new()
        {
            Rank = Rank,
            Done = Done,
            NextRead = NextRead,
            Monster = Active ? Monster : "",
            Seconds = Active ? Seconds : 0,
        };
}

public readonly record struct TransformReadOutcome(TransformReadResult Result, int Left = 0, long WaitSeconds = 0);

public static class TransformRules
{
    /// <summary>Takes a form: consumes the orb and starts a round. The caller
    /// has checked everything else.</summary>
    public static TransformResult Start(TransformBook book, Inventory inventory, int index, int heroLevel)
    {
        // An index outside 0-179 reads as no item and gives NotOrb.
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var item = ItemDatabase.Get(stack?.ItemId);
        var orb = item is not null && item.Use == ItemUse.Transform ? Transformations.OrbFor(item.Id) : null;
        if (orb is null)
            return TransformResult.NotOrb;
        var monster = MonsterData.Get(orb.Monster);
        if (monster is null)
            return TransformResult.UnknownMonster;
        // The orb is checked before the active round, so a non-orb reports NotOrb even mid-form.
        if (book.Active)
            return TransformResult.AlreadyActive;
        if (!Transformations.LevelAllows(heroLevel, monster.Level))
            return TransformResult.LevelTooHigh;
        // The orb is taken only after every check passes.
        inventory.RemoveOne(index);
        // The round length comes from the rank at the start; later rank gains do not lengthen it.
        book.Begin(monster.Id, Transformations.Seconds(book.Rank));
        return TransformResult.Ok;
    }

    /// <summary>The factor a form's swings stand in: 1 + Damage/100.</summary>
    public static float DamageFactor(TransformBook book) => 1f + book.DamagePercent / 100f;

    /// <summary>
    /// Reads one of the training books. A win adds a reading on the rung
    /// and may carry the rank onward; success and failure both spend the
    /// experience and set the next reading's wait. The caller speaks to the
    /// reader and, on Advanced, does the re-derivation gear does on every change.
    /// </summary>
    public static TransformReadOutcome Read(TransformBook book, CharacterStats stats, Inventory inventory, int index, long now, IRandom rng)
    {
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var rung = Transformations.BookFor(stack?.ItemId);
        if (rung is null)
            return new TransformReadOutcome(TransformReadResult.NotBook);
        if (book.Rank >= Transformations.MaxRank)
            return new TransformReadOutcome(TransformReadResult.MaxRank);
        var current = Transformations.TrainingFor(book.Rank);
        // Only the book of the rung covering the current rank may be read.
        if (current is null || current.Item != rung.Item)
            return new TransformReadOutcome(TransformReadResult.WrongBook);
        if (now < book.NextRead)
            return new TransformReadOutcome(TransformReadResult.Waiting, WaitSeconds: book.NextRead - now);
        if (stats.Exp < current.ExpCost)
            return new TransformReadOutcome(TransformReadResult.NoExp);
        // The book and the experience are spent before the success roll, so a failed reading still
        // costs both.
        inventory.RemoveOne(index);
        stats.SpendExp(current.ExpCost);
        // The wait is drawn evenly between min and max hours. Example: 18 and 30 with a draw of
        // 0.5 give 24 hours, which is 86,400 seconds. A max below min gives exactly the min.
        float wait = current.WaitMinHours + rng.Next() * Math.Max(0f, current.WaitMaxHours - current.WaitMinHours);
        book.SetNextRead(now + (long)(wait * 3600));
        // A reading succeeds when draw times 100 is below Chance. A Chance of 50 wins on draws
        // below 0.5.
        if (rng.Next() * 100f >= current.Chance)
            return new TransformReadOutcome(TransformReadResult.Failed);
        int needed = Transformations.BooksNeeded(book.Rank);
        int done = book.Done + 1;
        if (done < needed)
        {
            book.SetDone(done);
            return new TransformReadOutcome(TransformReadResult.Progress, needed - done);
        }
        // Advancing resets the readings done to 0 and keeps the wait just set.
        book.Set(book.Rank + 1, 0);
        return new TransformReadOutcome(TransformReadResult.Advanced);
    }

    /// <summary>A taking's reason as an inline notice key. Every result surfaces
    /// through one of these: a refusal the player cannot see is a gesture that
    /// silently did nothing.</summary>
    public static string Code(TransformResult result) => result switch
    {
        TransformResult.Ok => "transform_started",
        TransformResult.UnknownMonster => "transform_unknown",
        TransformResult.LevelTooHigh => "transform_level",
        TransformResult.AlreadyActive => "transform_active",
        _ => "transform_not_orb",
    };

    /// <summary>A reading's reason as an inline notice key.</summary>
    public static string Code(TransformReadResult result) => result switch
    {
        TransformReadResult.Advanced => "transform_advanced",
        TransformReadResult.Progress => "transform_progress",
        TransformReadResult.Failed => "transform_failed",
        TransformReadResult.WrongBook => "transform_wrong_book",
        TransformReadResult.MaxRank => "transform_max_rank",
        TransformReadResult.Waiting => "transform_waiting",
        TransformReadResult.NoExp => "transform_no_exp",
        _ => "transform_not_book",
    };
}
