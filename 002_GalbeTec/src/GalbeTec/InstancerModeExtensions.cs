using System;
using Godot;

namespace GalbeTec;

/// <summary>
/// Extension methods that turn an instancer mode into its underlying integer value with
/// Convert.ToInt32.
/// </summary>
internal static class InstancerModeExtensions
{
    public static int SafeAsInt32(this Terrain3DInstancer.InstancerMode enumValue)
    {
        return Convert.ToInt32(enumValue);
    }

    public static int SafeAsInt32(this Terrain3DInstancer.InstancerMode enumValue, int defaultValue)
    {
        return Convert.ToInt32(enumValue);
    }

    /// <summary>
    /// A null mode gives defaultValue, which is zero unless the caller passes one; a mode that has
    /// a value converts the same way as in the overloads above.
    /// </summary>
    public static int SafeAsInt32(this Terrain3DInstancer.InstancerMode? enumValue, int defaultValue = 0)
    {
        return enumValue == null ? defaultValue : Convert.ToInt32(enumValue.Value);
    }
}
