/*
 * Extension methods give the integer behind a Terrain3DMaterial.UpdateFlags value, with a nullable
 * overload that substitutes a default for null.
 */
using System;
using Godot;

namespace GalbeTec;
internal static class UpdateFlagsConversionExtensions
{
    public static int SafeAsInt32(this Terrain3DMaterial.UpdateFlags enumValue)
    {
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DMaterial.UpdateFlags enumValue, int defaultValue)
    {
        return Convert.ToInt32(enumValue);
    }

    /// <summary>
    /// This overload applies to UpdateFlags? receivers, because a non-nullable receiver binds to
    /// the exact-match overloads above first.
    /// </summary>
    public static int SafeAsInt32(this Terrain3DMaterial.UpdateFlags? enumValue, int defaultValue = default)
    {
        if (!enumValue.HasValue)
        {
            return defaultValue;
        }
        return Convert.ToInt32(enumValue.Value);
    }
}
