using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

/// <summary>
/// Self-mail for offline single-player and the neutral test recipient.
/// A tiny in-process copy of the server's mail directory: requests are
/// answered the way the server would answer them, and the resulting
/// notifications go to the mail client. Letters are kept in a user file.
/// </summary>
public static class MailOffline
{
    public const string TestRecipient = "Postfreund";

    private const string Path = "user://mail_offline.json";

    /// <summary>
    /// Built lazily by Ensure and rebuilt whenever the character name changes, so each name gets
    /// its own directory.
    /// </summary>
    static MailDirectory _dir;
    static ServerPlayer _me;
    static string _name = "";

    /// <summary>One client request, answered like the server would.</summary>
    public static void Handle(MailMsg message)
    {
        Ensure();
        // The live bag is copied in before every request so the handler sees current items and
        // gold.
        CopyBag(GameSession.Inventory, _me.Sheet.Inventory);
        var outcome = MailHandler.Run(_dir, _me, message);
        // An urgent outcome hands the changed bag straight back.
        if (outcome.Urgent) CopyBag(_me.Sheet.Inventory, GameSession.Inventory);
        // Only a changed directory is written back; the notes are dispatched afterwards, whether
        // or not it changed.
        if (outcome.Changed) Save();
        while (_me.Outbox.TryDequeue(out var note))
            MailClient.Dispatch(note);
    }

    /// <summary>
    /// The system sender, offline: delivers a system letter the way the
    /// server would deliver it online.
    /// </summary>
    public static void DeliverSystem(string subject, string text,
        IEnumerable<StackSave> items = null, long gold = 0)
    {
        Ensure();
        _dir.SendSystem(_name, subject, text, items, gold);
        Save();
        while (_me.Outbox.TryDequeue(out var note))
            MailClient.Dispatch(note);
    }

    static void Ensure()
    {
        // An empty character name falls back to "Held", so a directory always has a name.
        string name = string.IsNullOrEmpty(GameSession.CharacterName)
            ? "Held" : GameSession.CharacterName;
        // The same name reuses the directory; a new name drops the old one and reloads from the
        // file.
        if (_dir != null && name == _name) return;
        _name = name;
        var sheet = CharacterSheet.CreateNew(name, GameSession.Class, GameSession.Kingdom);
        _me = new ServerPlayer { Id = 1, Sheet = sheet };
        // Only this one player ever counts as online, so every notification lands in its outbox.
        _dir = new MailDirectory { Online = () => new[] { _me } };
        var saved = Load(out bool existed);
        _dir.Restore(saved, new[]
        {
            (name, GameSession.Kingdom), (TestRecipient, KingdomId.Black),
        });
        // The welcome letter goes out only when no file existed and nothing was restored, so it is
        // not sent twice.
        if (!existed && saved.Count == 0)
        {
            _dir.SendSystem(name, "MAIL_WELCOME_SUBJECT", "MAIL_WELCOME_TEXT",
                new[] { new StackSave { ItemId = "potion_hp", Count = 2 } },
                100);
            Save();
        }
        while (_me.Outbox.TryDequeue(out var note))
            MailClient.Dispatch(note);
    }

    /// <summary>Copies pages, slots and gold from one bag into another.</summary>
    static void CopyBag(Inventory from, Inventory to)
    {
        // Clearing first means slots empty in the source end up empty in the target too.
        to.Clear();
        to.UnlockedPages = from.UnlockedPages;
        // Walks the fixed range of 180 slots; stacks are copied so the two bags never share one.
        for (int i = 0; i < Inventory.Size; i++)
        {
            var stack = from[i];
            if (stack != null) to.Set(i, stack.Copy(stack.Count));
        }
        to.AddGold(from.Gold);
    }

    static List<MailLetter> Load(out bool fileExists)
    {
        fileExists = FileAccess.FileExists(Path);
        if (!fileExists) return new List<MailLetter>();
        try
        {
            using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
            // A file holding JSON null yields an empty list, and broken JSON is treated the same
            // way.
            return JsonSerializer.Deserialize<List<MailLetter>>(file.GetAsText())
                ?? new List<MailLetter>();
        }
        catch (JsonException) { return new List<MailLetter>(); }
    }

    static void Save()
    {
        // OBVERIO_NOSAVE=1 keeps test runs from writing the file.
        if (DebugEnv.Get("OBVERIO_NOSAVE") == "1") return;
        using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        // If the file cannot be opened, the save is skipped and the letters stay only in memory.
        if (file == null) return;
        file.StoreString(JsonSerializer.Serialize(_dir.All()));
    }
}
