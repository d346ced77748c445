using System;

/// <summary>
/// Bir meslek kitabı okuma denemesinin sonucu; Waiting ise WaitSeconds hâlâ ne
/// kadar beklenmesi gerektiğini verir.
/// </summary>
public readonly record struct ProfessionReadOutcome(ProfessionReadResult Result, long WaitSeconds = 0L);

public static class ProfessionRules
{
  /// <summary>Envanterdeki kitabı okumaya çalışır: kitap, rütbe, bekleme ve EXP şartlarını
  /// denetler; geçerse kitabı tüketir, EXP harcar, sonraki okuma zamanını ayarlar ve şansa
  /// göre ilerleme kaydeder.</summary>
  public static ProfessionReadOutcome Read(
    ProfessionBook book, CharacterStats stats, Inventory inventory, int index, long now, IRandom rng)
  {
    // Slots outside 0..179 are treated as empty, giving NotBook instead of an index error.
    var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
    if (Professions.OfItem(stack?.ItemId) is not (var profession, var number) || profession != book.Profession)
      return new ProfessionReadOutcome { Result = ProfessionReadResult.NotBook };
    // MaxRank is checked before the book number so a maxed profession reports MaxRank even for a
    // wrong book.
    if (book.Rank >= Professions.MaxRank || Professions.TrainingFor(book.Rank) is not { } t)
      return new ProfessionReadOutcome { Result = ProfessionReadResult.MaxRank };
    if (number != t.Item)
      return new ProfessionReadOutcome { Result = ProfessionReadResult.WrongBook };
    // The wait check comes after the book and rank checks but before EXP, so nothing is consumed
    // while waiting.
    if (now < book.NextRead)
      return new ProfessionReadOutcome { Result = ProfessionReadResult.Waiting, WaitSeconds = book.NextRead - now };
    if (stats.Exp < t.ExpCost)
      return new ProfessionReadOutcome { Result = ProfessionReadResult.NoExp };

    // From here the book and EXP are spent and the wait is set even if the roll below fails.
    inventory.RemoveOne(index);
    stats.SpendExp(t.ExpCost);
    // Assuming rng.Next() returns 0..1, with min 2 and max 6 hours and a roll of 0.5 the wait is 4
    // hours; a max below min gives exactly min.
    float hours = t.WaitMinHours + rng.Next() * Math.Max(0f, t.WaitMaxHours - t.WaitMinHours);
    book.SetNextRead(now + (long)(hours * 3600f));
    // Chance is a percentage: 70 succeeds on rolls below 0.7.
    if (rng.Next() * 100f >= t.Chance) // şans yüzdesi.
      return new ProfessionReadOutcome { Result = ProfessionReadResult.Failed };

    int done = book.Done + 1;
    if (done >= Professions.BooksNeeded(book.Rank)) // kitap sayısı dolunca sonraki rütbe.
    {
      // Advancing resets the done count to 0.
      book.Set(book.Rank + 1, -1, 0);
      return new ProfessionReadOutcome { Result = ProfessionReadResult.Advanced };
    }
    book.SetDone(done);
    return new ProfessionReadOutcome { Result = ProfessionReadResult.Progress };
  }

  /// <summary>Sonucun istemci koduna çevrilmiş hali.</summary>
  public static string Code(string profession, ProfessionReadResult result) =>
    (profession == Professions.Mining ? "mine_" : "prof_") + result switch
    {
      ProfessionReadResult.Advanced => "advanced",
      ProfessionReadResult.Progress => "progress",
      ProfessionReadResult.Failed => "read_failed",
      ProfessionReadResult.MaxRank => "max_rank",
      ProfessionReadResult.Waiting => "waiting",
      ProfessionReadResult.NoExp => "no_exp",
      ProfessionReadResult.WrongBook => "wrong_book",
      _ => "not_book",
    };
}
