using System.Text.Json;
using Obverio.Shared;

namespace Obverio.Server.Host;

/// <summary>Characters as SaveJson files: one folder per account, one file per slot.</summary>
public sealed class CharacterStore
{
    private readonly string _folder;
    private readonly object _gate = new();
    // Every saved character's name key, so a new name can be checked against all accounts.
    private readonly Dictionary<string, (int Account, int Slot)> _names = new();

    public CharacterStore(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        foreach (var path in Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories))
            if (int.TryParse(Path.GetFileName(Path.GetDirectoryName(path)), out int account)
                && int.TryParse(Path.GetFileNameWithoutExtension(path), out int slot)
                && SaveJson.Deserialize(File.ReadAllText(path)) is { } save)
                _names[NameRules.Key(save.CharacterName)] = (account, slot);
    }

    private string PathOf(int account, int slot) => Path.Combine(_folder, account.ToString(), slot + ".json");

    public bool NameTaken(string name)
    {
        lock (_gate) return _names.ContainsKey(NameRules.Key(name));
    }

    public SaveData? Load(int account, int slot)
    {
        var path = PathOf(account, slot);
        return File.Exists(path) ? SaveJson.Deserialize(File.ReadAllText(path)) : null;
    }

    /// <summary>Every saved character's name and kingdom.</summary>
    public List<(string Name, KingdomId Kingdom)> Characters()
    {
        lock (_gate)
            return _names.Values.Select(c => Load(c.Account, c.Slot)).OfType<SaveData>()
                .Select(save => (save.CharacterName, save.Kingdom)).ToList();
    }

    /// <summary>A part kept beside the character's save, such as its storage; null when none.</summary>
    public T? LoadPart<T>(int account, int slot, string part) where T : class
    {
        var path = Path.ChangeExtension(PathOf(account, slot), part + ".json");
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
    }

    public void SavePart<T>(int account, int slot, string part, T value)
        => File.WriteAllText(Path.ChangeExtension(PathOf(account, slot), part + ".json"), JsonSerializer.Serialize(value));

    public IEnumerable<(int Slot, SaveData Save)> All(int account)
    {
        for (int slot = 0; slot < Net.MaxCharacters; slot++)
            if (Load(account, slot) is { } save) yield return (slot, save);
    }

    public void Save(int account, int slot, SaveData save)
    {
        save.AccountId = account;
        save.SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var path = PathOf(account, slot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        lock (_gate)
        {
            // A rename frees the old name.
            foreach (var old in _names.Where(n => n.Value == (account, slot)).Select(n => n.Key).ToList())
                _names.Remove(old);
            _names[NameRules.Key(save.CharacterName)] = (account, slot);
            File.WriteAllText(path, SaveJson.Serialize(save));
        }
    }

    private string AskPath(int account, int slot) => Path.ChangeExtension(PathOf(account, slot), ".delete");

    /// <summary>When the character's deletion was asked for; null when it was not.</summary>
    public DateTime? DeleteAsked(int account, int slot)
        => File.Exists(AskPath(account, slot)) ? DateTime.Parse(File.ReadAllText(AskPath(account, slot))).ToUniversalTime() : null;

    /// <summary>Asks for the deletion at the given time, or withdraws it with null.</summary>
    public void AskDelete(int account, int slot, DateTime? when)
    {
        if (when is { } at) File.WriteAllText(AskPath(account, slot), at.ToString("O"));
        else File.Delete(AskPath(account, slot));
    }

    public void Delete(int account, int slot)
    {
        lock (_gate)
        {
            foreach (var old in _names.Where(n => n.Value == (account, slot)).Select(n => n.Key).ToList())
                _names.Remove(old);
            foreach (var path in Directory.GetFiles(Path.GetDirectoryName(PathOf(account, slot))!, slot + ".*"))
                File.Delete(path);
        }
    }
}
