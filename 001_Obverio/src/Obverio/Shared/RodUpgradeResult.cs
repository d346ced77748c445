namespace Obverio.Shared;

/// Wynik ulepszania wędki.
public enum RodUpgradeResult
{
    /// <summary>
    /// Results for rod upgrade attempts.
    /// </summary>
    Success, Failed, NoRod, NotFull,
    MaxLevel,
}
