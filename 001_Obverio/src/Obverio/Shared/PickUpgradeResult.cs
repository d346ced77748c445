namespace Obverio.Shared;

/// Wynik ulepszania kilofa.
public enum PickUpgradeResult
{
    /// <summary>
    /// Results for pickaxe upgrade attempts.
    /// </summary>
    Success, Failed, NoPickaxe, NotFull,
    MaxLevel,
}
