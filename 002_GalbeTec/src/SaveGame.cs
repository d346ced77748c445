using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Obverio.Shared;
using Godot;

/// <summary>
/// Local single-character save. Stored as user://savegame.json. The SaveData
/// type doubles as the network payload of the server's copy.
/// </summary>
public static class SaveGame
{
    private const string Path = "user://savegame.json";

    public static bool Exists => FileAccess.FileExists(Path);

    /// <summary>
    /// Reconciles the server's copy with the local one after a login. Whoever
    /// saved later in real time wins, whichever device it was: a character
    /// logged in on a second device must not be rewound to that device's
    /// earlier logout.
    /// </summary>
    public static async Task SyncAfterLoginAsync()
    {
        // The account id is read before the await, so the comparison uses the account that started
        // the login.
        var accountId = GameSession.Account.Id;
        var remote = await ServerClient.DownloadSaveAsync();
        var local = Read();
        // savegame.json is shared on this device; a save of another account
        // (or of the old offline mode, recognisable by its zero account id)
        // must not be kept as the character logging in now - move it
        // away, whichever copy turns out newer.
        var localIsMine = local != null && (local.AccountId == accountId || local.AccountId == 0);
        SaveData remoteData = null;
        if (remote != null)
        {
            // A damaged server copy is ignored with a warning, and the local file is then handled
            // as if no server copy existed.
            try { remoteData = JsonSerializer.Deserialize<SaveData>(remote); }
            catch (JsonException) { GD.PushWarning("Spielstand vom Server ist beschädigt, der lokale bleibt."); }
        }
        // The server copy wins when the local save belongs to someone else, is an offline save, or
        // is not newer; a tie in SavedAt also goes to the server.
        if (remoteData != null && (!localIsMine || local.AccountId == 0 || remoteData.SavedAt >= local.SavedAt))
        {
            // The server is at least as new: it wins. Its text is written
            // byte for byte, so the save's schema is never respelled.
            if (local != null) MoveAside(local.AccountId == 0 ? "offline" : local.AccountId.ToString());
            using var writer = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
            // Writing the server copy is skipped without an error if the file cannot be opened.
            writer?.StoreString(remote);
        }
        else if (local != null && !localIsMine)
        {
            MoveAside(local.AccountId.ToString());
        }
    }

    /// <summary>
    /// Moves savegame.json aside under the given suffix. Only one level of
    /// backup, replacing any earlier one.
    /// </summary>
    private static void MoveAside(string suffix)
    {
        var aside = "user://savegame_" + suffix + ".json";
        var to = ProjectSettings.GlobalizePath(aside);
        // Only one backup per suffix is kept; an older one with the same suffix is deleted first.
        if (FileAccess.FileExists(aside)) DirAccess.RemoveAbsolute(to); // the rename does not overwrite
        DirAccess.RenameAbsolute(ProjectSettings.GlobalizePath(Path), to);
    }

    /// <summary>A short line for the login screen: "Name - Level n", or null without a save.</summary>
    public static string Describe()
    {
        var data = Read();
        // Describe reads and parses the whole file each time; a damaged save shows nothing.
        return data == null ? null : $"{data.CharacterName} - {TKeys.Tr("HUD_LEVEL")} {data.Stats.Level}";
    }

    /// <summary>Deletes the local save (new game); no-op without one.</summary>
    public static void Delete()
    {
        if (Exists) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(Path));
    }

    /// <summary>Saves the current session, or - when playing online - skips writing the local file.</summary>
    public static bool Save(Vector3? position)
    {
        // The server is authoritative online: the local file must not be
        // written, or the character's state is reverted on the next sync.
        if (Online.Active) return true;
        // Bare harness runs pass this so the real account's save stays intact.
        if (DebugEnv.Get("OBVERIO_NOSAVE") == "1") return true;
        var data = Collect(position);
        // Write mode truncates any existing save before the new text is stored.
        using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PushWarning($"Spielstand konnte nicht gespeichert werden: {FileAccess.GetOpenError()}");
            return false;
        }
        // Serializing happens after the open succeeded, so a failed open leaves the old file
        // untouched.
        var json = JsonSerializer.Serialize(data);
        file.StoreString(json);
        file.Close();
        return true;
    }

    /// <summary>Restores the saved session, if any.</summary>
    public static bool Load()
    {
        var data = Read();
        if (data == null) return false;
        Apply(data);
        return true;
    }

    /// <summary>Reads the local save file; null when absent or unreadable.</summary>
    public static SaveData Read()
    {
        if (!Exists) return null;
        try
        {
            using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
            // A file that cannot be opened shows up as a NullReferenceException and, like bad
            // JSON, is treated as no save.
            return JsonSerializer.Deserialize<SaveData>(file.GetAsText());
        }
        catch (System.Exception e) when (e is JsonException or System.NullReferenceException)
        {
            GD.PushWarning("Spielstand ist beschädigt: " + e.Message);
            return null;
        }
    }

    public static SaveData Collect(Vector3? position)
    {
        var data = new SaveData
        {
            CharacterName = GameSession.CharacterName,
            AccountId = GameSession.Account.Id,
            SavedAt = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Class = GameSession.Class,
            Kingdom = GameSession.Kingdom,
            MapLevel = GameSession.MapLevel,
            ClassBranch = GameSession.ClassBranch,
            LegacyStarterSkills = GameSession.LegacyStarterSkills,
            Stats = GameSession.Stats.Export(),
            Gold = GameSession.Inventory.Gold,
            InventoryPages = GameSession.Inventory.UnlockedPages,
            Skills = GameSession.Skills.Export(),
            SkillTraining = GameSession.Skills.ExportTraining(),
            SkillFocus = GameSession.Skills.FocusReady,
            Mounts = GameSession.Mounts.Export(),
            MountSelected = GameSession.Mounts.Selected,
            Boosts = GameSession.Boosts.Export(),
            Doctor = GameSession.Doctor.Export(),
            Regen = GameSession.Regen.Export(),
            Leadership = GameSession.Leadership.Export(),
            Transform = GameSession.Transform.Export(),
            Mining = ((ProfessionBook)GameSession.Mining).Export(),
            Fishing = GameSession.Fishing.Export(),
            Riding = GameSession.Riding.Export(),
            Pet = GameSession.Pet.Export(),
            Alchemy = GameSession.Alchemy.Export(),
            Bestiary = GameSession.Bestiary.Export(),
            Prestige = GameSession.Prestige.Export(),
            Languages = GameSession.Languages.Export(),
            Position = position is { } pos ? [pos.X, pos.Y, pos.Z] : null,
        };
        // Only occupied slots are written, each with its slot index, so the list is sparse.
        for (var slot = 0; slot < Inventory.Size; slot++)
        {
            var stack = GameSession.Inventory[slot];
            if (stack != null) data.Inventory.Add(StackSave.From(slot, stack));
        }
        foreach (var (slot, item) in GameSession.Equipment.All)
            data.Equipment[slot.ToString()] = EquippedSave.From(item);
        for (var i = 0; i < 16; i++)
        {
            var entry = GameSession.QuickSlots[i];
            // Quick slots are stored as "kind:id" strings, e.g. "skill:abc"; an empty slot is "",
            // which keeps the positions 0 to 15 intact.
            data.QuickSlots.Add(entry == null ? "" : (entry.Kind == QuickKind.Item ? "item" : "skill") + ":" + entry.Id);
        }
        foreach (var quest in GameSession.Quests.Items)
            data.Quests.Add(new QuestSave { Id = quest.Id, Progress = quest.Progress });
        data.DoneQuests.AddRange(GameSession.Quests.DoneIds);
        data.Guild = LocalGuildService.ToSave();
        return data;
    }

    public static void Apply(SaveData data)
    {
        GameSession.Class = data.Class;
        GameSession.Kingdom = data.Kingdom;
        // Map levels run from 1 to 22.
        GameSession.MapLevel = System.Math.Clamp(data.MapLevel, 1, 22);
        GameSession.CharacterName = data.CharacterName;
        // An older save simply has no branch - it keeps its character as it is.
        GameSession.ClassBranch = data.ClassBranch;
        GameSession.LegacyStarterSkills = data.LegacyStarterSkills;
        // Stats are imported with the class first, and the class is set just above.
        GameSession.Stats.Import(data.Class, data.Stats);

        // The inventory is cleared before the pages and gold are set, so leftovers from the
        // earlier session cannot mix in.
        GameSession.Inventory.Clear();
        // The pages bought so far - old saves have none, only the base size.
        GameSession.Inventory.UnlockedPages = InventoryExpansion.Clamp(data.InventoryPages);
        GameSession.Inventory.AddGold(data.Gold);
        foreach (var saved in data.Inventory)
        {
            // Stacks with an out-of-range slot, an unknown item or a count of zero or less are
            // dropped.
            if (saved.Slot >= 0 && saved.Slot < Inventory.Size
                && ItemDatabase.Get(saved.ItemId) != null && saved.Count > 0)
                GameSession.Inventory.Set(saved.Slot, saved.ToStack());
        }
        // Repack runs after all the slots are placed, to fill the gaps left by dropped stacks.
        GameSession.Inventory.Repack();

        GameSession.Equipment.Clear();
        // Equipment keys are enum names; unknown names or items are skipped, and the plus value is
        // clamped to 0 to 9.
        foreach (var (name, saved) in data.Equipment)
            if (System.Enum.TryParse(name, out ItemSlot slot) && ItemDatabase.Get(saved.Id) != null)
                GameSession.Equipment.Set(slot, saved.Id, System.Math.Clamp(saved.Plus, 0, 9),
                    BonusSave.FromText(saved.Bonuses), saved.Charge);

        GameSession.Skills.Import(data.Skills);
        GameSession.Skills.ImportTraining(data.SkillTraining, data.SkillFocus);
        GameSession.Boosts.Import(data.Boosts);
        GameSession.Doctor.Import(data.Doctor);
        GameSession.Regen.Import(data.Regen);
        GameSession.Leadership.Import(data.Leadership);
        GameSession.Transform.Import(data.Transform);
        ((ProfessionBook)GameSession.Mining).Import(data.Mining);
        GameSession.Fishing.Import(data.Fishing);
        GameSession.Riding.Import(data.Riding);
        GameSession.Pet.Import(data.Pet);
        GameSession.Alchemy.Import(data.Alchemy);
        GameSession.Bestiary.Import(data.Bestiary);
        GameSession.Prestige.Import(data.Prestige);
        GameSession.Languages.Import(data.Languages);
        // A save without an "owned" list predates the catalogue: keep it all.
        if (data.Mounts == null) GameSession.UnlockAllMounts();
        else GameSession.Mounts.Import(data.Mounts, data.MountSelected);

        GameSession.QuickSlots.Clear();
        // At most 16 quick slots are read; entries without a colon, or naming unknown items or
        // skills, leave the slot empty.
        for (var i = 0; i < System.Math.Min(16, data.QuickSlots.Count); i++)
        {
            // Splitting into two parts keeps any further colons inside the id.
            var parts = data.QuickSlots[i].Split(':', 2);
            if (parts.Length != 2) continue;
            if (parts[0] == "item" && ItemDatabase.Get(parts[1]) != null)
                GameSession.QuickSlots.Set(i, new QuickEntry(QuickKind.Item, parts[1]));
            else if (parts[0] == "skill" && SkillDatabase.Get(parts[1]) != null)
                GameSession.QuickSlots.Set(i, new QuickEntry(QuickKind.Skill, parts[1]));
        }

        GameSession.Quests.Clear();
        foreach (var saved in data.Quests)
        {
            var quest = QuestDatabase.Get(saved.Id);
            if (quest != null) GameSession.Quests.Restore(quest, saved.Progress);
        }
        LocalGuildService.Restore(data.Guild);
        // Finished quests are restored after the active ones and the guild, then collect quests
        // are checked against the restored inventory.
        GameSession.Quests.RestoreDone(data.DoneQuests);
        GameSession.Quests.SyncCollect(GameSession.Inventory);

        // Temporary bonuses and cooldowns are not carried over.
        GameSession.Bonuses.Clear();
        // The displays are synced after the bonuses are cleared, so they stop showing effects that
        // were not carried over.
        BoostDisplay.Sync();
        DoctorActions.SyncBonus();
        GameSession.Cooldowns.Clear();

        // Stored for the world scene; the login flow decides whether to use it.
        GameSession.SavedPosition = data.Position is { Length: 3 } pos
            ? new Vector3(pos[0], pos[1], pos[2]) : null;
    }
}
