using System.Security.Cryptography;
using System.Text.Json;

namespace Obverio.Shared;

// The save model. New fields get defaults so older files stay readable.
public static class SaveJson
{
    /// <summary>
    /// Default options: property names are written exactly as declared, and reading them back is
    /// case-sensitive.
    /// </summary>
    public static string Serialize(SaveData data) => JsonSerializer.Serialize(data);
    /// <summary>
    /// Returns null for the JSON literal null. Malformed text throws JsonException.
    /// </summary>
    public static SaveData? Deserialize(string json) =>
        JsonSerializer.Deserialize<SaveData>(json);
}

// An inventory item with its bag slot. Bonuses keep their tiers across the save.
public sealed class StackSave
{
    public int Slot { get; set; }
    public string ItemId { get; set; } = "";
    public int Count { get; set; }
    public int Plus { get; set; }
    public List<string> Bonuses { get; set; } = new();
    public long Charge { get; set; }
    public bool Active { get; set; }
    public static StackSave From(int slot, ItemStack stack)
        => new() { Slot = slot, ItemId = stack.ItemId, Count = stack.Count, Plus = stack.Plus,
                   Bonuses = BonusSave.ToText(stack.Bonuses), Charge = stack.Charge,
                   Active = stack.Active };
    public ItemStack ToStack()
        => new(ItemId, Count, Plus, BonusSave.FromText(Bonuses)) { Charge = System.Math.Max(0, Charge), Active = Active };
}

public sealed class EquippedSave
{
    public string Id { get; set; } = "";
    public int Plus { get; set; }
    public List<string> Bonuses { get; set; } = new();
    public long Charge { get; set; }
    public static EquippedSave From(EquippedItem item)
        => new() { Id = item.Id, Plus = item.Plus, Bonuses = BonusSave.ToText(item.Bonuses), Charge = item.Charge };
}

public static class BonusSave
{
    public static List<string> ToText(IReadOnlyList<ItemBonus> bonuses)
    {
        var saved = new List<string>();
        // Stored as "id:tier". FromText keeps only entries that split into exactly two parts.
        foreach (ItemBonus bonus in bonuses) saved.Add($"{bonus.Id}:{bonus.Tier}");
        return saved;
    }
    public static List<ItemBonus> FromText(List<string>? saved)
    {
        var bonuses = new List<ItemBonus>();
        if (saved == null) return bonuses;
        foreach (string text in saved)
        {
            string[] parts = text.Split(':');
            // Unparsable entries are dropped without notice. The tier is clamped to 0..2, so "x:7"
            // loads as tier 2.
            if (parts.Length == 2 && int.TryParse(parts[1], out int tier))
                bonuses.Add(new ItemBonus(parts[0], System.Math.Clamp(tier, 0, 2)));
        }
        return bonuses;
    }
}

public sealed class QuestSave
{
    public string Id { get; set; } = "";
    public int Progress { get; set; }
}

public sealed class SaveData
{
    public int Version { get; set; } = 1;
    public int AccountId { get; set; }
    public long SavedAt { get; set; }
    public ClassId Class { get; set; }
    public string CharacterName { get; set; } = "";
    public KingdomId Kingdom { get; set; }
    public long Gold { get; set; }
    public bool SkillFocus { get; set; }
    public StatsSnapshot Stats { get; set; } = new();
    public List<StackSave> Inventory { get; set; } = new();
    /// <summary>
    /// Files without the field load with 2 pages.
    /// </summary>
    public int InventoryPages { get; set; } = 2;
    public Dictionary<string, EquippedSave> Equipment { get; set; } = new();
    public Dictionary<string, int> Skills { get; set; } = new();
    public List<SkillTrainingSave> SkillTraining { get; set; } = new();
    public List<string> QuickSlots { get; set; } = new();
    public List<QuestSave> Quests { get; set; } = new();
    public List<string> DoneQuests { get; set; } = new();
    public int MapLevel { get; set; } = 1;
    public LeadershipSave? Leadership { get; set; }
    public GuildSave Guild { get; set; } = new();
    public string ClassBranch { get; set; } = "";
    public TransformSave? Transform { get; set; }
    public ProfessionSave? Mining { get; set; }
    public ProfessionSave? Fishing { get; set; }
    /// <summary>
    /// A file without this field reads as true, and so does a freshly built SaveData unless it is
    /// set.
    /// </summary>
    public bool LegacyStarterSkills { get; set; } = true;
    /// <summary>
    /// Nullable members stay null when an older file lacks them, so readers must handle null.
    /// </summary>
    public Dictionary<string, double>? Mounts { get; set; }
    public string MountSelected { get; set; } = "";
    public ProfessionSave? Riding { get; set; }
    public ProfessionSave? Pet { get; set; }
    public ProfessionSave? Alchemy { get; set; }
    public BestiarySave? Bestiary { get; set; }
    public PrestigeSave? Prestige { get; set; }
    public Dictionary<string, LanguageProgressSave>? Languages { get; set; }
    public List<BoostSave> Boosts { get; set; } = new();
    // The last standing point the character was saved at; null for a
    // brand-new character.
    public float[]? Position { get; set; }
    public DoctorSave? Doctor { get; set; }
    public RegenSave? Regen { get; set; }
    public List<WrenchCredit> PendingWrenches { get; set; } = new();
    public List<string> ShopDeliveries { get; set; } = new();
}

public sealed class GuildSave
{
    public KingdomId Kingdom { get; set; }
    public string Name { get; set; } = "";
    public string Notice { get; set; } = "";
    public string NoticeBy { get; set; } = "";
    public List<GuildRankSave> Ranks { get; set; } = new();
    public List<GuildMemberSave> Members { get; set; } = new();
}
public sealed class GuildRankSave
{
    public string Name { get; set; } = "";
    public int Permissions { get; set; }
}
public sealed class GuildMemberSave
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ClassId Class { get; set; }
    public int Level { get; set; } = 1;
    /// <summary>
    /// A member loaded without these fields gets level 1 and rank index 2.
    /// </summary>
    public int Rank { get; set; } = 2;
    public int Permissions { get; set; }
    public bool IsLeader { get; set; }
    public bool IsSelf { get; set; }
}

// The per-character delete code.
// Never stored in plain text, only a salted PBKDF2-SHA256 hash. Normalization
// accepts any casing and drops surrounding spaces; only the legible letters and
// digits (no 0/O/1/I/L) are accepted so no invalid code ever gets hashed.
public static class DeleteCodeRules
{
    public const int Length = 8;
    /// <summary>
    /// 31 characters, so 8 of them give 31^8 = 852,891,037,441 possible codes.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    const int Iterations = 100_000;

    public static string Generate()
    {
        var chars = new char[Length];
        for (int i = 0; i < Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }

    // null for anything that isn't exactly 8 of the legible alphabet.
    public static string? Normalize(string? input)
    {
        // " abcd2345 " normalizes to "ABCD2345". The invariant upper-casing does not depend on the
        // culture.
        string value = (input ?? "").Trim().ToUpperInvariant();
        if (value.Length != Length) return null;
        foreach (char c in value)
            if (Alphabet.IndexOf(c) < 0) return null;
        return value;
    }

    // pbkdf2$<iterations>$<salt hex>$<hash hex>
    public static string Hash(string normalizedCode)
    {
        // A fresh 16-byte salt for each hash, so the same code never hashes alike twice. Compare
        // codes only through Verify.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(normalizedCode, salt, Iterations,
            HashAlgorithmName.SHA256, 32);
        // The iteration count is stored with the hash, so Verify uses whatever count a value was
        // made with.
        return $"pbkdf2${Iterations}${Convert.ToHexString(salt)}${Convert.ToHexString(hash)}";
    }

    // Accepts any casing, like Normalize. Malformed stored values fail
    // closed (no match) instead of throwing.
    public static bool Verify(string stored, string? input)
    {
        string? code = Normalize(input);
        var parts = (stored ?? "").Split('$');
        if (code == null || parts.Length != 4 || parts[0] != "pbkdf2"
            || !int.TryParse(parts[1], out int iterations) || iterations < 10_000)
            return false;
        try
        {
            byte[] salt = Convert.FromHexString(parts[2]);
            byte[] expected = Convert.FromHexString(parts[3]);
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(code, salt, iterations,
                HashAlgorithmName.SHA256, expected.Length);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException) { return false; }
    }

    // A pending reset request locks the code. Returns the protocol reason or
    // null when allowed.
    public static string? Gate(bool hasCode, DateTime? resetRequestedAt)
        => resetRequestedAt is not null ? "delete_code_locked"
            : hasCode ? null : "no_delete_code";

    public static readonly TimeSpan ResetDelay = TimeSpan.FromHours(24);

    public static bool ResetReady(DateTime? resetRequestedAt, DateTime nowUtc)
        => resetRequestedAt is not null && nowUtc >= resetRequestedAt.Value + ResetDelay;

    public static readonly TimeSpan CharacterDeleteDelay = TimeSpan.FromHours(24);

    public static bool CharacterDeleteDue(DateTime? requestedUtc, DateTime nowUtc)
        => requestedUtc is not null && nowUtc >= requestedUtc.Value + CharacterDeleteDelay;
}

// Security tokens for the storage PIN, the item shop PIN and the delete code.
// Tokens are 256-bit random and only their hash is stored. Timing: one hour
// wait, 24 hour valid window, 7 days for delete codes.
public static class SecurityTokenRules
{
    public const string KindStoragePin = "pin_storage";
    public const string KindItemshopPin = "pin_itemshop";
    public const string KindDeleteCode = "delete_code";

    public static bool KnownKind(string kind)
        => kind == KindStoragePin || kind == KindItemshopPin || kind == KindDeleteCode;

    public static readonly TimeSpan PinWait = TimeSpan.FromHours(1);
    public static readonly TimeSpan PinValid = TimeSpan.FromHours(24);
    public static readonly TimeSpan DeleteCodeValid = TimeSpan.FromDays(7);

    // 256 bits of CSPRNG, lowercase hex. Only the hash of this is ever stored.
    public static string NewToken()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("obverio-sec|" + token))).ToLowerInvariant();

    // Lookup guard before hashing a client string (hex only, no DoS by length).
    public static bool ValidTokenForm(string? token)
        => token is { Length: 64 } && token.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;

    // Why a provided token fails, or "ok" when it passes.
    public static string Check(DateTime readyAt, DateTime expires, bool used, DateTime nowUtc)
    {
        // The order decides the reason: used beats expired, which beats wait.
        if (used) return "used";
        if (nowUtc > expires) return "expired";
        if (nowUtc < readyAt) return "wait";
        return "ok";
    }

    // A random 4-digit pin the pin rules accept.
    public static string RandomPin()
    {
        while (true)
        {
            // "D4" keeps leading zeros: 7 becomes "0007". The draw repeats until ValidPin accepts,
            // so it never ends if ValidPin rejects every pin.
            string pin = RandomNumberGenerator.GetInt32(10000).ToString("D4");
            if (StorageRules.ValidPin(pin)) return pin;
        }
    }
}
