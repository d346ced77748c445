/// <summary>
/// Konto-/Sitzungszustand: Token, Name und Rolle nach dem Login.
/// </summary>
public sealed class AccountState
{
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "player";

    /// <summary>Stabile Konto-ID; 0 = noch nicht gesetzt.</summary>
    public int Id { get; set; }

    /// <summary>
    /// An empty token means not logged in.
    /// </summary>
    public bool LoggedIn => Token.Length > 0;

    /// <summary>GM- oder Admin-Rolle.</summary>
    public bool IsStaff => Role == "gm" || Role == "admin";
}
