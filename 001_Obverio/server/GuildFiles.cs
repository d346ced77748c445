using System.Text.Json;
using Obverio.Shared;
using ObverioServer.Shared;

namespace Obverio.Server.Host;

/// <summary>
/// The guilds as JSON files in one folder: per guild its record, bank, bank log and skills
/// (<c>ID.guild.json</c>, <c>ID.bank.json</c>, <c>ID.log.json</c>, <c>ID.skills.json</c>), and the
/// leave times of former members (<c>leaves.json</c>) and the finished wars (<c>wars.json</c>).
/// </summary>
public sealed class GuildFiles(string folder)
{
    private readonly Dictionary<string, long> _leaves = new();
    private readonly HashSet<int> _ids = new();
    // What was last written to each bank and skills file, so unchanged ones are not written again.
    private readonly Dictionary<string, string> _written = new();

    private string PathOf(int id, string part) => Path.Combine(folder, $"{id}.{part}.json");
    private string LeavesPath => Path.Combine(folder, "leaves.json");
    private string WarsPath => Path.Combine(folder, "wars.json");

    private static T? Read<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;

    /// <summary>Puts the saved guilds, their banks and skills back into the directory.</summary>
    public void Load(GuildDirectory guilds)
    {
        Directory.CreateDirectory(folder);
        var stores = Directory.GetFiles(folder, "*.guild.json").Select(path => Read<GuildStore>(path)!).ToList();
        foreach (var (key, at) in Read<Dictionary<string, long>>(LeavesPath) ?? new()) _leaves[key] = at;
        guilds.Restore(stores, _leaves);
        _ids.UnionWith(stores.Select(store => store.Id).Where(guilds.Exists));
        guilds.RestoreBanks(_ids.Where(id => File.Exists(PathOf(id, "bank"))).Select(id =>
            (id, Read<GuildBankSave>(PathOf(id, "bank"))!, Read<List<GuildBankLogEntry>>(PathOf(id, "log")) ?? new())));
        guilds.RestoreSkills(_ids.Where(id => File.Exists(PathOf(id, "skills")))
            .Select(id => (id, Read<GuildSkillsView>(PathOf(id, "skills"))!)));
        guilds.Wars.Restore(Read<List<GuildWarResult>>(WarsPath) ?? new());
    }

    /// <summary>Writes what changed since the last save; what could not be written is tried again next time.</summary>
    public void Save(GuildDirectory guilds)
    {
        var changes = guilds.TakeChanges();
        try
        {
            foreach (var store in changes.Guilds)
            {
                File.WriteAllText(PathOf(store.Id, "guild"), JsonSerializer.Serialize(store));
                _ids.Add(store.Id);
            }
            foreach (var id in changes.Removed)
            {
                foreach (var part in new[] { "guild", "bank", "log", "skills" }) File.Delete(PathOf(id, part));
                _ids.Remove(id);
            }
            if (changes.Leaves.Count > 0)
            {
                foreach (var (key, at) in changes.Leaves) _leaves[key] = at;
                File.WriteAllText(LeavesPath, JsonSerializer.Serialize(_leaves));
            }
        }
        catch (IOException)
        {
            guilds.Requeue(changes);
            return;
        }
        try
        {
            foreach (var id in _ids)
            {
                if (guilds.SkillsSnapshot(id) is { } skills) WriteChanged(PathOf(id, "skills"), skills);
                if (guilds.BankSnapshot(id) is not { } bank) continue;
                WriteChanged(PathOf(id, "bank"), bank.Json);
                if (bank.NewLog.Count == 0) continue;
                // The log file keeps the newest LogFloor entries.
                var log = Read<List<GuildBankLogEntry>>(PathOf(id, "log")) ?? new();
                log.AddRange(bank.NewLog);
                File.WriteAllText(PathOf(id, "log"), JsonSerializer.Serialize(log.Skip(Math.Max(0, log.Count - bank.LogFloor))));
                guilds.BankSaved(id, bank.NewLog.Count);
            }
        }
        catch (IOException) { }
        // Finished wars are added to the war history.
        if (!guilds.Wars.HasFinished) return;
        var wars = guilds.Wars.TakeFinished();
        try { File.WriteAllText(WarsPath, JsonSerializer.Serialize((Read<List<GuildWarResult>>(WarsPath) ?? new()).Concat(wars))); }
        catch (IOException) { guilds.Wars.Requeue(wars); }
    }

    private void WriteChanged(string path, string json)
    {
        if (_written.GetValueOrDefault(path) == json) return;
        File.WriteAllText(path, json);
        _written[path] = json;
    }
}
