namespace Obverio.Shared;

/// <summary>
/// One character's progress in each language; the lowest <see cref="Rank"/> is 1.
/// Understanding is derived from the imported curve.
/// </summary>
public sealed class LanguageBook
{
    /// <summary>
    /// Keys are normalized language ids. Only ids that Languages.Get accepts are ever stored,
    /// because Set rejects the rest.
    /// </summary>
    private readonly Dictionary<string, LanguageProgressSave> _entries = new();
    public event Action? Changed;

    /// <summary>
    /// A language with no entry reads as rank 1, never 0, because the default of 0 is raised to the
    /// minimum.
    /// </summary>
    public int Rank(string language) => Math.Max(Languages.MinRank, Read(language, entry => entry.Rank));
    public int Done(string language) => Read(language, entry => entry.Done);
    public long NextRead(string language) => Read(language, entry => entry.NextRead);
    public int Percent(KingdomId own, string language) =>
        language == Languages.OfKingdom(own) ? 100 : Languages.Understand(Rank(language));

    /// <summary>
    /// A missing or unnormalizable language yields the type's default: 0 for Done and NextRead.
    /// </summary>
    private T Read<T>(string language, Func<LanguageProgressSave, T> get)
    {
        lock (_entries)
            return _entries.TryGetValue(KingdomNames.Normalize(language) ?? "", out var entry)
                ? get(entry) : default!;
    }

    public void Set(string language, int rank, int done = 0, long nextRead = -1)
    {
        language = KingdomNames.Normalize(language);
        if (Languages.Get(language) is null) return;
        lock (_entries)
        {
            // Creates the entry on first write, so Set works both for a new language and for an
            // update.
            var entry = _entries.TryGetValue(language, out var old) ? old : _entries[language] = new();
            entry.Rank = Math.Clamp(rank, Languages.MinRank, Languages.MaxRank);
            entry.Done = Math.Max(0, done);
            // Every entry written here is stamped with the current scale, so a later Export and
            // Import does not convert it again.
            entry.Scale = LanguageMigration.CurrentScale;
            // A negative nextRead keeps the existing wait time, which lets a rank change leave the
            // cooldown alone.
            if (nextRead >= 0) entry.NextRead = nextRead;
        }
        // Raised outside the lock so that handlers may read this book again without holding it.
        Changed?.Invoke();
    }

    /// <summary>
    /// Rewrites the rank with its current value so that Set's clamping and validation still apply.
    /// </summary>
    public void SetDone(string language, int done) => Set(language, Rank(language), done);
    public void SetNextRead(string language, long when) => Set(language, Rank(language), Done(language), when);

    public void Import(Dictionary<string, LanguageProgressSave>? saved)
    {
        // Import replaces the whole book rather than merging. Each Set below fires Changed, and a
        // final Changed follows once all entries are in.
        lock (_entries) _entries.Clear();
        foreach (var (language, entry) in saved ?? new())
        {
            if (entry is null) continue;
            // A save from an older scale is converted to the nearest rank whose understanding is
            // not above the old percent. Its partial book count is dropped because book needs
            // differ between curves.
            if (entry.Scale < LanguageMigration.CurrentScale)
            {
                Set(language, LanguageMigration.FromOldRank(entry.Rank), 0, entry.NextRead);
                continue;
            }
            Set(language, entry.Rank, entry.Done, entry.NextRead);
        }
        Changed?.Invoke();
    }

    public Dictionary<string, LanguageProgressSave> Export()
    {
        lock (_entries)
            return _entries.Where(pair => pair.Value.Rank > 1 || pair.Value.Done > 0 || pair.Value.NextRead > 0)
                .ToDictionary(pair => pair.Key, pair => new LanguageProgressSave { Rank = pair.Value.Rank, Done = pair.Value.Done, NextRead = pair.Value.NextRead, Scale = LanguageMigration.CurrentScale });
    }
}

/// <summary>Conversion of saves from the older understanding curve.</summary>
public static class LanguageMigration
{
    public const int CurrentScale = 2;
    /// <summary>Percent understood per rank on the retired curve.</summary>
    public static readonly int[] OldUnderstand = { 0, 12, 24, 36, 48, 60, 72, 84, 92, 96, 100 };

    /// <summary>
    /// Maps a retired-curve rank to the highest current rank whose understanding is no more than
    /// the old percent. For example, old rank 3 (36%) maps to the last rank with Understand at or
    /// below 36.
    /// </summary>
    public static int FromOldRank(int oldRank)
    {
        if (oldRank <= 0) return 1;
        // Ranks past the end of the old table are treated as its last row, which is 100%.
        int old = OldUnderstand[Math.Min(oldRank, OldUnderstand.Length - 1)];
        int full = Languages.FullReadRank;
        // A fully understood old rank maps to the first rank reaching 100%, not to MaxRank, so
        // nothing beyond full reading is granted.
        if (old >= 100) return full;
        int best = 1;
        // The loop stops below the full rank, so a partial old percent can never convert to full
        // understanding.
        for (int rank = 1; rank < full; rank++)
            if (Languages.Understand(rank) <= old) best = rank;
        return best;
    }
}

public sealed class LanguageDto
{
    public string Id { get; set; } = "";
    public string NameKey { get; set; } = "";
    /// <summary>
    /// Any kind other than "perf" or "pro" falls back to the plain book.
    /// </summary>
    public string BookFor(string kind) => kind == Languages.ItemPerf ? PerfBook : kind == Languages.ItemPro ? ProBook : Book;
    public string Book { get; set; } = "";
    public string ProBook { get; set; } = "";
    public string PerfBook { get; set; } = "";
}

public sealed class LanguageTierDto
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public bool Numbered { get; set; }
    public string Item { get; set; } = "book";
}

public sealed class LanguageRankDto
{
    public int Rank { get; set; }
    /// <summary>Books needed to advance from this rank.</summary>
    public int Books { get; set; } = 1;
    /// <summary>Percent understood immediately after reaching this rank.</summary>
    public int Understand { get; set; }
}

public sealed class LanguagesFile
{
    public float Chance { get; set; } = 60;
    public float WaitMinHours { get; set; } = 1;
    public float WaitMaxHours { get; set; } = 2;
    public long ExpCost { get; set; }
    /// <summary>
    /// Listener rank from which the speaker's command of the language adds to what
    /// the listener understands.
    /// </summary>
    public int WriteListenerMinRank { get; set; } = 17;
    /// <summary>
    /// When false, the speaker adds nothing until reaching the highest rank.
    /// </summary>
    public bool WriteGradual { get; set; } = true;
    /// <summary>How the speaker's rank is taken: "listener", "own" or "both".</summary>
    public string WriteLanguage { get; set; } = "listener";
    /// <summary>
    /// Ordered rank tiers. Count is the number of ranks in a tier; its item is the
    /// book kind read at those ranks.
    /// </summary>
    public List<LanguageTierDto> Tiers { get; set; } = new();
    /// <summary>Per-rank curve rows.</summary>
    public List<LanguageRankDto> Ranks { get; set; } = new();
    public List<LanguageDto> Languages { get; set; } = new();
}

public static class Languages
{
    /// <summary>Black's unnamed neutral language has no kingdom origin.</summary>
    public const string Neutral = "neutral";

    /// <summary>Tier items.</summary>
    public const string ItemBook = "book";
    public const string ItemPro = "pro";
    public const string ItemPerf = "perf";
    // Harder grades sit later in a tier list's order, so "reaching" a tier compares orders.
    public static int KindOrder(string kind) => kind switch { ItemBook => 0, ItemPro => 1, ItemPerf => 2, _ => -1 };

    private static LanguagesFile? _data;
    /// <summary>
    /// Loaded lazily on first use and cached. Reload only clears the cache, so the file is read
    /// again on the next access.
    /// </summary>
    private static LanguagesFile Data => _data ??= DataFiles.Read<LanguagesFile>("languages.json");
    public static void Reload() => _data = null;
    public static LanguagesFile File => Data;
    public static IReadOnlyList<LanguageDto> All => Data.Languages;
    public const int MinRank = 1;
    /// <summary>
    /// Always at least 2, so there is a rank above the minimum even when no tiers are configured.
    /// </summary>
    public static int MaxRank => Math.Max(MinRank + 1, Data.Tiers.Sum(t => t.Count));

    public static string OfKingdom(KingdomId kingdom)
        => kingdom == KingdomId.Black ? Neutral : kingdom.ToString().ToLowerInvariant();

    public static LanguageDto? Get(string? id)
    {
        id = KingdomNames.Normalize(id);
        return Data.Languages.FirstOrDefault(l => l.Id == id);
    }

    public static LanguageDto? OfBook(string? itemId) =>
        string.IsNullOrEmpty(itemId) ? null
            : Data.Languages.FirstOrDefault(l => l.Book == itemId || l.ProBook == itemId
                || l.PerfBook.Length > 0 && l.PerfBook == itemId);

    public static bool IsProBook(string? itemId) => KindOfBook(itemId) == ItemPro;

    public static string? KindOfBook(string? itemId)
    {
        var l = OfBook(itemId);
        return l is null ? null
            : l.Book == itemId ? ItemBook
            : l.ProBook == itemId ? ItemPro
            : ItemPerf;
    }

    /// <summary>
    /// The (tier, 1-based number within it) holding this rank. A rank outside the range
    /// clamps rather than failing: rank is plain saved data.
    /// </summary>
    public static (LanguageTierDto Tier, int Number)? Locate(int rank)
    {
        rank = Math.Clamp(rank, MinRank, MaxRank);
        int first = 0;
        foreach (var tier in Data.Tiers)
        {
            // Tiers are laid out back to back. For counts 10 and 7, rank 12 is tier two, number 2.
            if (rank <= first + tier.Count) return (tier, rank - first);
            first += tier.Count;
        }
        // Reached only when MaxRank, with its floor of 2, exceeds the tier total. The rank is then
        // shown as the last tier's final number.
        return Data.Tiers.Count == 0 ? null : (Data.Tiers[^1], Data.Tiers[^1].Count);
    }

    /// <summary>Displayed label, e.g. "Advanced17" or a bare "Authority"; without tiers, the number.</summary>
    public static string Label(int rank)
    {
        if (Locate(rank) is not (var tier, var number)) return Math.Max(MinRank, rank).ToString();
        return tier.Numbered ? $"{tier.Label}{number}" : tier.Label;
    }

    /// <summary>The item tier holding this rank.</summary>
    public static string ItemFor(int rank) => Locate(rank)?.Tier.Item ?? ItemBook;

    /// <summary>First rank holding a Pro Book: the level from which one is demanded.</summary>
    public static int ProFromRank => FirstRankWith(ItemPro);

    /// <summary>
    /// First rank of the Perfect tier when there is one, else where Pro Books begin.
    /// </summary>
    public static int WriteFromRank => Data.Tiers.Any(t => t.Item == ItemPerf) ? FirstRankWith(ItemPerf) : ProFromRank;

    private static int FirstRankWith(string kind)
    {
        int first = 1;
        foreach (var tier in Data.Tiers)
        {
            if (tier.Item == kind) return first;
            first += tier.Count;
        }
        // A kind that appears in no tier gives a rank above MaxRank, so no reachable rank
        // qualifies.
        return MaxRank + 1;
    }

    private static LanguageRankDto? Row(int rank) => Data.Ranks.FirstOrDefault(r => r.Rank == rank);

    /// <summary>
    /// Percent understood from the curve entry at or below this rank; 100 at the highest rank.
    /// </summary>
    public static int Understand(int rank)
    {
        rank = Math.Clamp(rank, MinRank, MaxRank);
        // The highest rank is always 100%, whatever the curve says.
        if (rank >= MaxRank) return 100;
        // The curve is a step function. A rank between rows uses the nearest row at or below it,
        // and ranks before the first row read 0%.
        var row = Data.Ranks.Where(r => r.Rank <= rank).OrderByDescending(r => r.Rank).FirstOrDefault();
        return row is null ? 0 : Math.Clamp(row.Understand, 0, 100);
    }

    /// <summary>First rank at which the language is fully understood.</summary>
    public static int FullReadRank
    {
        get
        {
            for (int rank = MinRank; rank <= MaxRank; rank++)
                if (Understand(rank) >= 100) return rank;
            return MaxRank;
        }
    }

    /// <summary>Books needed to reach the next rank from rank; 0 once it is the highest.</summary>
    public static int BooksNeeded(int rank)
    {
        if (rank >= MaxRank) return 0;
        // A missing or non-positive Books value still costs one book, so every rank takes at least
        // one read.
        return Math.Max(1, Row(rank)?.Books ?? 1);
    }

    public static int BooksBetween(int from, int to)
    {
        int total = 0;
        // The range is half-open. It counts the books for ranks from up to, but not including, to,
        // capped at MaxRank.
        for (int rank = Math.Max(MinRank, from); rank < Math.Min(to, MaxRank); rank++)
            total += BooksNeeded(rank);
        return total;
    }

    /// <summary>Only the highest rank writes.</summary>
    public static bool CanWrite(int rank) => rank >= MaxRank;
}

public readonly record struct LangReadOutcome(
    LangReadResult Result, string Language = "", int Left = 0, long WaitSeconds = 0);

/// <summary>
/// Reading a book of one's own kingdom's language, or of one already at the highest rank,
/// has no effect. ExpCost is still charged if the chance then misses: the book is what is
/// spent, not the outcome.
/// </summary>
public static class LanguageRules
{
    public static LangReadOutcome Read(LanguageBook book, KingdomId kingdom, CharacterStats stats,
        Inventory inventory, int index, long now, IRandom rng)
    {
        // Slots outside the range 0 to 179 are treated as empty rather than indexing the
        // inventory.
        var stack = index is >= 0 and < Inventory.Size ? inventory[index] : null;
        var lang = Languages.OfBook(stack?.ItemId);
        if (lang is null) return new LangReadOutcome(LangReadResult.NotBook);
        var id = lang.Id;
        if (id == Languages.OfKingdom(kingdom))
            return new LangReadOutcome(LangReadResult.Own, id);
        int rank = book.Rank(id);
        if (rank >= Languages.MaxRank)
            return new LangReadOutcome(LangReadResult.MaxRank, id);
        // The book's kind must match the kind of the current rank's tier.
        int bar = Languages.KindOrder(Languages.ItemFor(rank));
        // KindOfBook cannot be null here, since OfBook already matched this item.
        int held = Languages.KindOrder(Languages.KindOfBook(stack!.ItemId));
        // A lesser book than the tier demands is refused. A greater one is refused too, because it
        // is reserved for later ranks.
        if (held < bar) return new LangReadOutcome(LangReadResult.NeedPro, id);
        if (held > bar) return new LangReadOutcome(LangReadResult.NeedRank, id);
        // The wait is checked before the experience cost, so a waiting character is told the
        // remaining seconds and is charged nothing.
        if (now < book.NextRead(id)) return new LangReadOutcome(LangReadResult.Waiting, id, 0, book.NextRead(id) - now);
        var config = Languages.File;
        if (stats.Exp < config.ExpCost) return new LangReadOutcome(LangReadResult.NoExp, id);
        // The item is spent and the wait begins, whatever then happens to the chance.
        inventory.RemoveOne(index);
        if (config.ExpCost > 0) stats.SpendExp(config.ExpCost);
        // For example, with a 1 to 2 hour range and a roll of 0.5, the wait is 1.5 hours, which is
        // 5400 seconds. An inverted range collapses to WaitMinHours.
        float wait = config.WaitMinHours + rng.Next() * Math.Max(0, config.WaitMaxHours - config.WaitMinHours);
        book.SetNextRead(id, now + (long)(wait * 3600));
        // Chance is a percent. With 60, rolls below 0.6 succeed.
        if (rng.Next() * 100 >= config.Chance)
            return new LangReadOutcome(LangReadResult.Failed, id);
        int needed = Languages.BooksNeeded(rank);
        int done = book.Done(id) + 1;
        if (done < needed)
        {
            book.SetDone(id, done);
            return new LangReadOutcome(LangReadResult.Progress, id, needed - done);
        }
        // Advancing resets the book count, and the -1 keeps the wait that was just set.
        book.Set(id, rank + 1, 0, -1);
        return new LangReadOutcome(LangReadResult.Advanced, id);
    }

    public static string Code(LangReadResult result) => result switch
    {
        LangReadResult.Advanced => "lang_advanced",
        LangReadResult.Progress => "lang_progress",
        LangReadResult.Failed => "lang_failed",
        LangReadResult.Waiting => "lang_waiting",
        LangReadResult.Own => "lang_own",
        LangReadResult.MaxRank => "lang_max",
        LangReadResult.NoExp => "lang_no_exp",
        LangReadResult.NeedPro => "lang_need_pro",
        LangReadResult.NeedRank => "lang_need_rank",
        _ => "lang_not_book",
    };
}

/// <summary>What one character understands when another speaks in their own language (config/languages.json).</summary>
public static class LanguageWriting
{
    public const string Listener = "listener";
    public const string Own = "own";
    public const string Both = "both";

    /// <summary>
    /// Percent of the speaker's language the listener understands. Below WriteListenerMinRank
    /// it is the listener's own percent; from there, the speaker's Strength closes the gap
    /// toward 100%.
    /// </summary>
    public static int Percent(LanguageBook speaker, KingdomId speakerKingdom,
        LanguageBook listener, KingdomId listenerKingdom)
    {
        string language = Languages.OfKingdom(speakerKingdom);
        int known = listener.Percent(listenerKingdom, language);
        // Below the configured listener rank, or once the listener already understands everything,
        // the speaker has no effect.
        if (known >= 100 || listener.Rank(language) < Languages.File.WriteListenerMinRank) return known;
        float strength = Strength(WriteRank(speaker, speakerKingdom, listenerKingdom));
        // The speaker closes part of the remaining gap. For example, with known at 40 and strength
        // 0.5, the result is 40 + 60 × 0.5 = 70.
        return Math.Clamp((int)Math.Round(known + (100 - known) * strength), known, 100);
    }

    /// <summary>
    /// The speaker's rank in the listener's language; full within the same kingdom.
    /// </summary>
    public static int WriteRank(LanguageBook speaker, KingdomId speakerKingdom, KingdomId listenerKingdom)
    {
        // Within the same kingdom the speaker counts as fully fluent.
        int spoken = speakerKingdom == listenerKingdom ? Languages.MaxRank
            : speaker.Rank(Languages.OfKingdom(listenerKingdom));
        // "own" always takes full strength. "both" and any other value take the spoken rank.
        return Languages.File.WriteLanguage switch
        {
            Own => Languages.MaxRank,
            Both => Math.Min(spoken, Languages.MaxRank),
            _ => spoken,
        };
    }

    /// <summary>
    /// 0 below WriteFromRank and 1 at the highest rank. With WriteGradual, ranks between
    /// rise in equal, inclusive steps; otherwise they stay 0.
    /// </summary>
    public static float Strength(int writeRank)
    {
        int from = Languages.WriteFromRank, full = Languages.MaxRank;
        if (writeRank < from) return 0;
        if (writeRank >= full) return 1;
        return Languages.File.WriteGradual
            ? (writeRank - from + 1) / (float)(full - from + 1)
            : 0;
    }
}
