using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Helpers ve erişim for `Professions.json` — mesleklerin rütbe kademeleri,
/// sihirli kitapları ve her rütbe için okuma şartları — data-driven:
/// meslek eklemek / bir kitabın şartını ya da rütbe sayısını değiştirmek kod
/// değiştirmeden dosya düzenlemeyle yapılır (spec: Data/Professions.json).
/// </summary>
public static class Professions
{
    /// <summary>
    /// Profession ids are matched against the Id field of entries in the data file; these constants
    /// must match those strings exactly.
    /// </summary>
    public const string Mining = "mining";
    public const string Fishing = "fishing";
    public const string Riding = "riding";
    public const string Pet = "pet";
    public const string Alchemy = "alchemy";

    static ProfessionFile _file;
    /// <summary>
    /// Lazily read once and cached; Reset replaces the cache, and passing null forces a fresh read
    /// on next access.
    /// </summary>
    public static ProfessionFile File => _file ?? (_file = DataFiles.Read<ProfessionFile>("professions.json"));
    public static void Reset(ProfessionFile file = null) => _file = file;

    /// <summary>
    /// Builds a new list on every call, so callers should not rely on identity between calls.
    /// </summary>
    public static IReadOnlyList<string> Ids => File.Professions.Select(p => p.Id).ToList();

    /// <summary>Toplam rütbe sayısı: kademelerin rütbe sayılarının toplamı, en az 1.</summary>
    public static int MaxRank => System.Math.Max(1, File.Tiers.Sum(t => t.Count));

    /// <summary>Verilen mutlak rütbenin kademesini ve kademe içindeki 1 başlangıçlı
    /// numarasını döndürür. Rütbe son kademeyi aşıyorsa son kademe ve onun son numarası;
    /// hiç kademe yoksa null.</summary>
    public static (SkillTierDto Tier, int Number)? Locate(int rank)
    {
        // Ranks are absolute across tiers: with tier counts 3 and 5, rank 4 is the second tier,
        // number 1.
        int offset = 0;
        foreach (var tier in File.Tiers)
        {
            // Max keeps the number at least 1 for rank 0 or negative ranks, which land in the
            // first tier.
            if (rank <= offset + tier.Count)
                return (tier, System.Math.Max(1, rank - offset));
            offset += tier.Count;
        }
        // Ranks past the last tier are pinned to the last tier's final number rather than failing.
        return File.Tiers.Count > 0 ? (File.Tiers[^1], File.Tiers[^1].Count) : null;
    }

    public static string Label(int rank)
    {
        // Clamping first means out-of-range ranks still get a label from the first or last tier.
        rank = System.Math.Clamp(rank, 1, MaxRank);
        if (Locate(rank) is not (var tier, var number)) return rank.ToString();
        return tier.Numbered ? $"{tier.Label}{number}" : tier.Label;
    }

    /// <summary>Bu rütbenin kademesine ait okuma şartı
    /// (<see cref="ProfessionTrainingDto"/>); bulunamazsa null.</summary>
    public static ProfessionTrainingDto TrainingFor(int rank)
    {
        var located = Locate(rank);
        // With no tiers, tier is null and only a training entry whose Tier is null would match.
        string tier = located?.Tier.Id;
        return File.Training.FirstOrDefault(t => t.Tier == tier);
    }

    /// <summary>Bu rütbeden (bir üstüne geçmek için) okunan kitap sayısı (eski BOOKS_*);
    /// rütbe en üstteyse ya da şart yoksa 0.</summary>
    public static int BooksNeeded(int rank)
    {
        // The top rank has nothing to read toward, so it always needs 0 books.
        if (rank >= MaxRank || TrainingFor(rank) is not { } t || Locate(rank) is not (_, var number))
            return 0;
        int index = number - 1;
        // The per-number list is reused at its last value when the number runs past it; an empty
        // list or a zero entry still means one book.
        return t.Books.Count == 0 ? 1 : System.Math.Max(1, t.Books[System.Math.Min(index, t.Books.Count - 1)]);
    }

    /// <summary>Eşya bir meslek kitabıysa meslek kimliği ile kitabın 1 başlangıçlı sıra
    /// numarasını döndürür; değilse null.</summary>
    public static (string Profession, int Number)? OfItem(string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return null;
        foreach (var p in File.Professions)
        {
            // The 1-based book number is the item's position in the profession's Books list, so
            // reordering that list changes which book counts as which.
            int index = p.Books.IndexOf(itemId);
            if (index >= 0) return (p.Id, index + 1);
        }
        return null;
    }

    /// <summary>Bir mesleğin kitabını (1 başlangıçlı) verir; yoksa null.</summary>
    public static string BookItem(string profession, int number)
    {
        var books = File.Professions.FirstOrDefault(p => p.Id == profession)?.Books;
        return books != null && number >= 1 && number <= books.Count ? books[number - 1] : null;
    }

    /// <summary>Eşya bir meslek kitabı mı?</summary>
    public static bool IsBook(string itemId) => OfItem(itemId).HasValue;
}
