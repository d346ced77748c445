/// <summary>
/// Upgrade attempt results; Nothing, the zero value, is the default.
/// </summary>
public enum UpgradeResult
{
    Nothing,
    MaxLevel,
    NoGold,
    NoMaterial,
    Success,
    Failed
}
