/*
 * Extension methods convert a Terrain3DMaterial.WorldBackgroundEnum value, plain or nullable, to
 * its underlying integer through Convert.ToInt32.
 */
using System;
using Godot;

namespace GalbeTec;
internal static class WorldBackgroundEnumConversionExtensions
{
    public static int SafeAsInt32(this Terrain3DMaterial.WorldBackgroundEnum enumValue)
    {
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DMaterial.WorldBackgroundEnum enumValue, int defaultValue)
    {
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DMaterial.WorldBackgroundEnum? enumValue, int defaultValue = default)
    {
        // When the input is null, this returns defaultValue, which is 0 if the caller omits it, so
        // a null input and a member whose value is 0 give the same result.
        if (!enumValue.HasValue)
        {
            return defaultValue;
        }
        return Convert.ToInt32(enumValue.Value);
    }
}
