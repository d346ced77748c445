using System.Text.Json;
using ER.Shared.Mail;
using Obverio.Shared;

namespace Obverio.Server.Host;

/// <summary>
/// Letters and friendships as JSON files in one folder: each letter as <c>ID.letter.json</c>, and
/// every friendship in <c>friends.json</c>.
/// </summary>
public sealed class SocialFiles(string folder)
{
    private readonly Dictionary<(string, string), FriendPair> _pairs = new();

    private string LetterPath(long id) => Path.Combine(folder, $"{id}.letter.json");
    private string FriendsPath => Path.Combine(folder, "friends.json");

    /// <summary>Puts the saved letters, the names they are sent to, and the friendships back.</summary>
    public void Load(MailDirectory mail, FriendDirectory friends, IEnumerable<(string Name, KingdomId Kingdom)> names)
    {
        Directory.CreateDirectory(folder);
        mail.Restore(Directory.GetFiles(folder, "*.letter.json")
            .Select(path => JsonSerializer.Deserialize<MailLetter>(File.ReadAllText(path))!), names);
        if (File.Exists(FriendsPath))
            foreach (var pair in JsonSerializer.Deserialize<List<FriendPair>>(File.ReadAllText(FriendsPath))!)
                _pairs[(pair.AKey, pair.BKey)] = pair;
        friends.Restore(_pairs.Values);
    }

    /// <summary>
    /// Writes what changed since the last save: the letters the directory marked and the ones players
    /// changed (<paramref name="letterIds"/>), and the friendships. What could not be written is tried
    /// again next time.
    /// </summary>
    public void Save(MailDirectory mail, FriendDirectory friends, IReadOnlyCollection<long> letterIds)
    {
        var letters = mail.TakeChanges();
        var (found, missing) = mail.Snapshot(letterIds);
        try
        {
            foreach (var letter in letters.Letters.Concat(found)) File.WriteAllText(LetterPath(letter.Id), JsonSerializer.Serialize(letter));
            foreach (var id in letters.Missing.Concat(missing)) File.Delete(LetterPath(id));
        }
        catch (IOException) { mail.Requeue(letters.Taken.Concat(letterIds)); }

        var pairs = friends.TakeChanges();
        if (pairs.Taken.Count == 0) return;
        foreach (var pair in pairs.Save) _pairs[(pair.AKey, pair.BKey)] = pair;
        foreach (var id in pairs.Remove) _pairs.Remove(id);
        try { File.WriteAllText(FriendsPath, JsonSerializer.Serialize(_pairs.Values)); }
        catch (IOException) { friends.Requeue(pairs.Taken); }
    }
}
