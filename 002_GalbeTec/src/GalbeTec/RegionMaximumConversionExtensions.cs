/*
 * Extension methods turn a Terrain3DMaterial.RegionMaximum value, plain or nullable, into its
 * underlying integer through Convert.ToInt32.
 */
using System;
using Godot;

namespace GalbeTec;
internal static class RegionMaximumConversionExtensions
{
    public static int SafeAsInt32(this Terrain3DMaterial.RegionMaximum enumValue)
    {
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DMaterial.RegionMaximum enumValue, int defaultValue)
    {
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DMaterial.RegionMaximum? enumValue, int defaultValue = default)
    {
        // A null input returns defaultValue, which is 0 when the caller leaves it out; a present
        // value converts like the plain overload.
        if (!enumValue.HasValue)
        {
            return defaultValue;
        }
        return Convert.ToInt32(enumValue.Value);
    }
}
