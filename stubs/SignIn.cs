// Stand-in for the sign-in service, which is not available here: it keeps accounts (name, a salted
// password hash and a role) in one JSON file, registers a new name at its first login as a "player",
// and issues the login tokens that HelloMsg carries. A new account's character delete code is
// written to the console, where a real service would mail it. An operator makes an account staff by
// setting its Role to "gm" or "admin" in the file while the server is stopped. Tokens come from
// SecurityTokenRules and only their hashes are kept; repeated wrong passwords are slowed down by
// AttemptLimiter.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obverio.Shared;

namespace Obverio.Server.Host;

public sealed class SignIn(string file)
{
    public sealed class Account
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public string DeleteCodeHash { get; set; } = "";
        public string Role { get; set; } = "player";
        [JsonIgnore] public bool IsStaff => Role is "gm" or "admin";
    }

    private readonly object _gate = new();
    private readonly List<Account> _accounts = File.Exists(file)
        ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(file)) ?? new() : new();
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly AttemptLimiter _limiter = new();

    /// <summary>The account and its new token; or null with "locked" or "wrong" as the reason.</summary>
    public (Account Account, string Token)? Login(string name, string password, out string reason)
    {
        reason = "wrong";
        var now = DateTime.UtcNow;
        var key = NameRules.Key(name);
        lock (_gate)
        {
            if (_limiter.IsLocked(key, now)) { reason = "locked"; return null; }
            if (!NameRules.ValidCharacterName(name) || password.Length == 0) return null;
            var account = _accounts.Find(a => NameRules.Key(a.Name) == key);
            if (account == null)
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                var deleteCode = DeleteCodeRules.Generate();
                account = new Account
                {
                    Id = _accounts.Count + 1, Name = name, Salt = Convert.ToHexString(salt), Hash = Hash(password, salt),
                    DeleteCodeHash = DeleteCodeRules.Hash(deleteCode),
                };
                _accounts.Add(account);
                File.WriteAllText(file, JsonSerializer.Serialize(_accounts));
                Console.WriteLine($"mail to {name}: your character delete code is {deleteCode}");
            }
            else if (Hash(password, Convert.FromHexString(account.Salt)) != account.Hash)
            {
                _limiter.Fail(key, now);
                return null;
            }
            var token = SecurityTokenRules.NewToken();
            _tokens[SecurityTokenRules.HashToken(token)] = account;
            return (account, token);
        }
    }

    public Account? Find(string? token)
    {
        if (!SecurityTokenRules.ValidTokenForm(token)) return null;
        lock (_gate) return _tokens.GetValueOrDefault(SecurityTokenRules.HashToken(token!));
    }

    public void Logout(string? token)
    {
        if (!SecurityTokenRules.ValidTokenForm(token)) return;
        lock (_gate) _tokens.Remove(SecurityTokenRules.HashToken(token!));
    }

    private static string Hash(string password, byte[] salt)
        => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32));
}
