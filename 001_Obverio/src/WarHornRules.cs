/// <summary>War horns: the reach of the call.</summary>
public static class WarHornRules
{
    /// <summary>
    /// Used when UseAmount is zero or negative.
    /// </summary>
    public const float DefaultRadius = 30f;

    /// <summary>The item's UseAmount when set, otherwise <see cref="DefaultRadius"/>.</summary>
    public static float Radius(ItemInfo info) =>
        info is { UseAmount: > 0 } ? info.UseAmount : DefaultRadius;
}
