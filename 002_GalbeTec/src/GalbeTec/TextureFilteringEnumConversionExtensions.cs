/*
 * Extension methods convert a Terrain3DMaterial.TextureFilteringEnum value, plain or nullable, to
 * an int holding its underlying number.
 */
using System;
using Godot;

namespace GalbeTec;
internal static class TextureFilteringEnumConversionExtensions
{
    public static int SafeAsInt32(this Terrain3DMaterial.TextureFilteringEnum enumValue)
    {
        // Convert.ToInt32 boxes the enum and reads its underlying number, and throws
        // OverflowException if that number lies outside the Int32 range.
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DMaterial.TextureFilteringEnum enumValue, int defaultValue)
    {
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DMaterial.TextureFilteringEnum? enumValue, int defaultValue = default)
    {
        if (!enumValue.HasValue)
        {
            return defaultValue;
        }
        return Convert.ToInt32(enumValue.Value);
    }
}
