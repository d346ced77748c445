// Stand-in for the sign-in service, which is not available here: it keeps accounts (name and a
// salted password hash) in one JSON file, registers a new name at its first login, and issues the
// login tokens that HelloMsg carries. A new account gets its character delete code once, in the
// answer to its first login (a real service would mail it). Tokens come from SecurityTokenRules and only their hashes are
// kept; repeated wrong passwords are slowed down by AttemptLimiter.
using System.Security.Cryptography;
using System.Text.Json;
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
    }

    private readonly object _gate = new();
    private readonly List<Account> _accounts = File.Exists(file)
        ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(file)) ?? new() : new();
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly AttemptLimiter _limiter = new();

    /// <summary>The account, its new token and, for a new account, its delete code; or null with
    /// "locked" or "wrong" as the reason.</summary>
    public (Account Account, string Token, string? DeleteCode)? Login(string name, string password, out string reason)
    {
        reason = "wrong";
        var now = DateTime.UtcNow;
        var key = NameRules.Key(name);
        lock (_gate)
        {
            if (_limiter.IsLocked(key, now)) { reason = "locked"; return null; }
            if (!NameRules.ValidCharacterName(name) || password.Length == 0) return null;
            var account = _accounts.Find(a => NameRules.Key(a.Name) == key);
            string? deleteCode = null;
            if (account == null)
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                deleteCode = DeleteCodeRules.Generate();
                account = new Account
                {
                    Id = _accounts.Count + 1, Name = name, Salt = Convert.ToHexString(salt), Hash = Hash(password, salt),
                    DeleteCodeHash = DeleteCodeRules.Hash(deleteCode),
                };
                _accounts.Add(account);
                File.WriteAllText(file, JsonSerializer.Serialize(_accounts));
            }
            else if (Hash(password, Convert.FromHexString(account.Salt)) != account.Hash)
            {
                _limiter.Fail(key, now);
                return null;
            }
            var token = SecurityTokenRules.NewToken();
            _tokens[SecurityTokenRules.HashToken(token)] = account;
            return (account, token, deleteCode);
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
