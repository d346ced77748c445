using System;
using System.Numerics;
using Godot;
using FileAccess = Godot.FileAccess;

namespace GalbeTec
{
	// Extension methods for Terrain3D.DebugLevelEnum
	internal static class Terrain3D_DebugLevelEnum_Extensions
	{
		/// <summary>
		/// Converts the enum's underlying value to an int; every overload here rests on
		/// Convert.ToInt32, which throws OverflowException if the value lies outside the int range.
		/// </summary>
		public static int SafeAsInt32( this Terrain3D.DebugLevelEnum enumValue)
		{
			return Convert.ToInt32(enumValue);
		}
		/// <summary>
		/// The default is ignored because a non-nullable enum always holds a value; it exists so
		/// callers can pass a default regardless of nullability.
		/// </summary>
		public static int SafeAsInt32(this Terrain3D.DebugLevelEnum enumValue, int defaultValue)
		{
			// Don't care about the default, it can't be null, we're already given something.
			return Convert.ToInt32(enumValue);
        }
		/// <summary>
		/// Only this overload reads the default, returning it when the value is null; with no
		/// argument that is 0.
		/// </summary>
		public static int SafeAsInt32(this Terrain3D.DebugLevelEnum? enumValue, int defaultValue = default)
		{
			if (enumValue == null)
			{
				return defaultValue;
			}
			return Convert.ToInt32(enumValue.Value);
		}
	}

	// Extension methods for Terrain3D.RegionSizeEnum
	internal static class Terrain3D_RegionSizeEnum_Extensions
	{
		public static int SafeAsInt32(this Terrain3D.RegionSizeEnum enumValue)
		{
			return Convert.ToInt32(enumValue);
		}
		public static int SafeAsInt32(this Terrain3D.RegionSizeEnum enumValue, int defaultValue)
		{
			// Don't care about the default, it can't be null, we're already given something.
			return Convert.ToInt32(enumValue);
		}
		/// <summary>
		/// Null yields the given default, 0 if omitted; otherwise the underlying value of the
		/// region size.
		/// </summary>
		public static int SafeAsInt32(this Terrain3D.RegionSizeEnum? enumValue, int defaultValue = default)
		{
			if (enumValue == null)
			{
				return defaultValue;
			}
			return Convert.ToInt32(enumValue.Value);
		}
	}

	// Extension methods for Terrain3D.CompressMode
	internal static class Terrain3D_CompressMode_Extensions
	{
		public static int SafeAsInt32(this Terrain3D.CompressMode enumValue)
		{
			return Convert.ToInt32(enumValue);
		}
		public static int SafeAsInt32(this Terrain3D.CompressMode enumValue, int defaultValue)
		{
			// Don't care about the default, it can't be null, we're already given something.
			return Convert.ToInt32(enumValue);
		}
		/// <summary>
		/// Null yields the given default, 0 if omitted; otherwise the compression mode's underlying
		/// value.
		/// </summary>
		public static int SafeAsInt32(this Terrain3D.CompressMode? enumValue, int defaultValue = default)
		{
			if (enumValue == null)
			{
				return defaultValue;
			}
			return Convert.ToInt32(enumValue.Value);
		}
	}
}
