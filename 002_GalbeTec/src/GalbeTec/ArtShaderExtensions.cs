/*
 * Extension methods turn a Terrain3DMeshAsset.GenType value, plain or nullable, into its integer
 * value through Convert.ToInt32. Only the nullable overload checks for a missing value and returns
 * the caller's default, which is 0 if none is given.
 */
using System;

namespace GalbeTec
{
    internal static class ArtShaderExtensions
    {
        public static int SafeAsInt32(this Terrain3DMeshAsset.GenType enumValue)
        {
            return Convert.ToInt32(enumValue);
        }

        public static int SafeAsInt32(this Terrain3DMeshAsset.GenType enumValue, int defaultValue)
        {
            return Convert.ToInt32(enumValue);
        }

        public static int SafeAsInt32(this Terrain3DMeshAsset.GenType? enumValue, int defaultValue = 0)
        {
            // Does the nullable instance have a value?
            if (!enumValue.HasValue)
            {
                // No, return the default value
                return defaultValue;
            }
            // Reached only when HasValue is true, so reading Value cannot throw here.
            return Convert.ToInt32(enumValue.Value);
        }
    }
}
