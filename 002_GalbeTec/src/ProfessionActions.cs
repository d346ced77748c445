using Obverio.Shared;
using Godot;

/// <summary>
/// The profession books being read: a book activated from the inventory runs
/// the shared ruleset, and the outcome becomes a line in the chat.
/// </summary>
public static class ProfessionActions
{
    /// <summary>The profession's name as shown in its panel's title.</summary>
    public static string Name(string profession) => TKeys.Tr(profession switch
    {
        "mining" => "MINING_NAME",
        "fishing" => "FISH_TITLE",
        "riding" => "PROF_RIDING",
        "alchemy" => "PROF_ALCHEMY",
        _ => "PROF_PET",
    });

    /// <summary>
    /// Reads a selected profession book on this offline character, answering
    /// like the server does. Returns false for anything else.
    /// </summary>
    public static bool UseOffline(int index, ItemInfo info)
    {
        // Only the two book uses are handled here; every other item use returns false, so the
        // caller can treat it another way.
        if (info.Use != ItemUse.MiningBook && info.Use != ItemUse.ProfessionBook) return false;
        // Indices outside the 180 inventory slots give no stack, so Professions.OfItem sees null
        // and the method returns false.
        var stack = index >= 0 && index < Inventory.Size ? GameSession.Inventory[index] : null;
        if (Professions.OfItem(stack?.ItemId) is not { } found) return false;
        var book = GameSession.Profession(found.Item1);
        if (book == null) return false;
        // Reading is given wall-clock Unix seconds, so the wait between readings follows real
        // time.
        var utc = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var outcome = ProfessionRules.Read(book, GameSession.Stats, GameSession.Inventory, index, utc, GameBootstrap.Random);
        // The offline result goes through the same handler as a server reply, so both paths print
        // the same lines.
        OnRead(new MineReadMsg
        {
            Code = ProfessionRules.Code(found.Item1, outcome.Result),
            WaitSeconds = outcome.WaitSeconds,
            Rank = book.Rank,
            Profession = found.Item1,
            Done = book.Done,
        });
        return true;
    }

    /// <summary>
    /// Mirrors a reading's outcome on this client: the line goes to the chat
    /// and the rank is updated on this device at once.
    /// </summary>
    public static void OnRead(MineReadMsg message)
    {
        // A reply without a profession is a mining reading.
        var prof = string.IsNullOrEmpty(message.Profession) ? "mining" : message.Profession;
        var book = GameSession.Profession(prof);
        if (book == null) return;
        // The -1 is passed through in the middle argument; rank and done count are taken from the
        // message.
        book.Set(message.Rank, -1, message.Done);

        var title = Name(prof);
        var code = message.Code;
        // Only the "mine_" and "prof_" prefixes are stripped at the first underscore, e.g.
        // "prof_read_failed" becomes "read_failed"; any other code gives "" and prints nothing.
        var text = code.StartsWith("mine_", System.StringComparison.Ordinal)
                   || code.StartsWith("prof_", System.StringComparison.Ordinal)
            ? code[(code.IndexOf('_') + 1)..] : "";
        var line = text switch
        {
            "advanced" => $"{title}: {TKeys.Tr("PROF_ADVANCED")} {book.Label}",
            "progress" => $"{title}: {TKeys.Tr("PROF_PROGRESS")} ({book.Done}/{Professions.BooksNeeded(book.Rank)})",
            "read_failed" => title + ": " + TKeys.Tr("PROF_READ_FAILED"),
            "max_rank" => title + ": " + TKeys.Tr("PROF_MAX_RANK"),
            "waiting" => $"{title}: {TKeys.Tr("PROF_WAITING")}: {MiningUi.Duration(message.WaitSeconds)}",
            "no_exp" => title + ": " + TKeys.Tr("PROF_NO_EXP"),
            // A book of a kind this profession does not read.
            "wrong_book" => $"{title}: {TKeys.Tr("PROF_WRONG_BOOK")} ({TKeys.Tr("PROF_NEXT_BOOK")}: {NextBookName(book)})",
            _ => null,
        };
        if (line != null) GameSession.Chat.AddSystem(line);
        // The sound plays only for an advance, after its chat line.
        if (text == "advanced") Sfx.Play("levelup", 1.0f, 0.06f);
    }

    /// <summary>The name of the book the profession reads next, or "".</summary>
    public static string NextBookName(ProfessionBook book)
    {
        // A null training means the top rank has been reached, so no next book exists.
        var training = Professions.TrainingFor(book.Rank);
        if (training == null) return "";
        var id = Professions.BookItem(book.Profession, training.Item);
        // When the book has no item in the database, a generic name is chosen by training.Item (2,
        // 3, otherwise book 1).
        return id != null && ItemDatabase.Get(id) is { } info ? TKeys.Tr(info.NameKey) : TKeys.Tr(training.Item switch
        {
            2 => "PROF_BOOK_2",
            3 => "PROF_BOOK_3",
            _ => "PROF_BOOK_1",
        });
    }

    /// <summary>The lines the panel shows about the book rank.</summary>
    public static string RankLines(ProfessionBook book)
    {
        var text = TKeys.Tr("PROF_RANK") + " " + book.Label;
        var training = Professions.TrainingFor(book.Rank);
        // At the top rank there is no training, so the readings count and next book give way to
        // the max-rank line.
        if (training != null)
        {
            text += $"\n{TKeys.Tr("PROF_READINGS")} {book.Done}/{Professions.BooksNeeded(book.Rank)}";
            // The format "0.#" prints at most one decimal, e.g. 12.5% or 40%.
            text += $"\n{TKeys.Tr("PROF_NEXT_BOOK")}: {NextBookName(book)} · {TKeys.Tr("PROF_CHANCE")} {training.Chance:0.#}%";
        }
        else text += "\n" + TKeys.Tr("PROF_MAX_RANK");
        return text;
    }
}
