/*
 * Turns language-textbook reading results into chat lines and tooltips. Online results arrive as
 * LangReadMsg through OnRead. Offline, UseOffline runs LanguageRules.Read itself and wraps the
 * outcome in the same message type, so both modes produce the same text. Tip and StageText
 * describe a language's current rank, book progress and read cooldown. ApplyDebugRanks sets ranks
 * from a debug setting once per run and prints every language's tooltip.
 */
using System;
using Obverio.Shared;
using Godot;

namespace Obverio.Client;

/// <summary>Client rules and messages for foreign-language textbooks.</summary>
public static class LanguageUi
{
    /// <summary>
    /// Set on the first call that passes the checks, so debug ranks are applied at most once.
    /// </summary>
    private static bool _debugApplied;

    public static void OnRead(LangReadMsg message)
    {
        // Codes outside this table yield no chat line at all.
        string key = message.Code switch
        {
            "lang_advanced" => "LANG_READ_ADVANCED",
            "lang_progress" => "LANG_READ_PROGRESS",
            "lang_failed" => "LANG_READ_FAILED",
            "lang_waiting" => "LANG_READ_WAITING",
            "lang_own" => "LANG_READ_OWN",
            "lang_max" => "LANG_READ_MAX",
            "lang_no_exp" => "LANG_READ_NO_EXP",
            "lang_need_pro" => "LANG_READ_NEED_PRO",
            "lang_need_rank" => "LANG_READ_NEED_RANK",
            _ => null,
        };
        if (key == null)
            return;
        string text = TKeys.Tr(key);
        var language = Languages.Get(message.Language);
        // Advanced and max results append the language name and new rank label; a waiting result
        // appends the remaining time only when it is positive.
        if (language != null && message.Code is "lang_advanced" or "lang_max")
            text += $" ({TKeys.Tr(language.NameKey)}: {Languages.Label(message.Rank)})";
        else if (message.Code == "lang_waiting" && message.WaitSeconds > 0)
            text += $" ({LeadershipActions.Duration(message.WaitSeconds)})";
        GameSession.Chat.AddSystem(text);
    }

    public static bool UseOffline(int index, ItemInfo info)
    {
        // False means the item is not a language book and nothing was done with it.
        if (info.Use != ItemUse.LanguageBook)
            return false;
        var book = GameSession.Languages;
        var outcome = LanguageRules.Read(
            book, GameSession.Kingdom, GameSession.Stats,
            GameSession.Inventory, index,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), GameBootstrap.Random);
        // The rank is read from the book after Read returns, so it includes any change Read made
        // to the book.
        OnRead(new LangReadMsg
        {
            Code = LanguageRules.Code(outcome.Result),
            Language = outcome.Language,
            Rank = book.Rank(outcome.Language),
            Left = outcome.Left,
            WaitSeconds = outcome.WaitSeconds,
        });
        return true;
    }

    public static string Tip(string languageId)
    {
        var language = Languages.Get(languageId);
        string name = language == null ? languageId : TKeys.Tr(language.NameKey);
        string head = TKeys.Tr("SETTINGS_LANGUAGE") + ": " + name;
        // The kingdom's own language shows only the native line, with no rank, book progress or
        // cooldown.
        if (languageId == Languages.OfKingdom(GameSession.Kingdom))
            return head + "\n" + TKeys.Tr("LANG_NATIVE");
        var book = GameSession.Languages;
        int rank = book.Rank(languageId);
        string text = $"{head} {Languages.Label(rank)}\n{StageText(rank)}";
        // Book progress and cooldown appear only below the top rank, for example 2 books done of 5
        // needed shows 2/5. The book name falls back to the item id when the item database has no
        // entry.
        if (rank < Languages.MaxRank)
        {
            string itemId = language?.BookFor(Languages.ItemFor(rank));
            var info = ItemDatabase.Get(itemId);
            string bookName = info != null ? TKeys.Tr(info.NameKey) : itemId;
            text += $"\n{TKeys.Tr("LANG_BOOKS_LINE")} {book.Done(languageId)}/{Languages.BooksNeeded(rank)} ({bookName})";
            // The cooldown is the next allowed read time minus now, in Unix seconds; a time
            // already past adds nothing.
            long wait = book.NextRead(languageId)
                - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (wait > 0)
                text += $"\n{TKeys.Tr("LANG_READ_WAITING")} ({LeadershipActions.Duration(wait)})";
        }
        return text;
    }

    /// <summary>Debug ranks for the offline scene verification.</summary>
    public static void ApplyDebugRanks()
    {
        string raw = DebugEnv.Get("OBVERIO_LANGRANK");
        // Runs only offline with OBVERIO_LANGRANK set. The flag is set before parsing, so a
        // malformed value is not retried.
        if (_debugApplied || raw.Length == 0 || Online.Active)
            return;
        _debugApplied = true;
        // Expects comma-separated "languageId:rankLabel" pairs. A pair without exactly one colon
        // is skipped, and a label matching no rank from 1 to MaxRank changes nothing.
        foreach (string pair in raw.Split(','))
        {
            var halves = pair.Split(':');
            if (halves.Length != 2)
                continue;
            for (int rank = 1; rank <= Languages.MaxRank; rank++)
                if (Languages.Label(rank) == halves[1].Trim())
                {
                    GameSession.Languages.Set(halves[0].Trim(), rank, 0, -1);
                    GD.Print("[LANG] " + halves[0].Trim() + " " + Languages.Label(rank));
                    break;
                }
        }
        // Newlines become "|" so each tooltip prints on one log line.
        foreach (var language in Languages.All)
            GD.Print("[LANG] Tooltip " + language.Id + ": " + Tip(language.Id).Replace('\n', '|'));
    }

    public static string StageText(int rank)
    {
        int understand = Languages.Understand(rank);
        // The top rank is tested first and wins over the WriteFromRank test. Below WriteFromRank,
        // the text shows Understand(rank) when it is positive, otherwise the no-knowledge text.
        if (rank >= Languages.MaxRank)
            return TKeys.Tr("LANG_STAGE_WRITE");
        if (rank >= Languages.WriteFromRank)
            return TKeys.Tr("LANG_STAGE_LEARN_WRITE");
        return understand > 0
            ? string.Format(TKeys.Tr("LANG_STAGE_READ"), understand)
            : TKeys.Tr("LANG_STAGE_NONE");
    }
}
