/*
 * Converts Terrain3DRegion.MapType values, plain or nullable, to their integer value by boxing
 * them and passing them to System.Convert.ToInt32.
 */
using Godot;

namespace GalbeTec
{
   internal static class MapTypeExtensions
   {
       public static int SafeAsInt32(this Terrain3DRegion.MapType enumValue)
       {
           return System.Convert.ToInt32((object)enumValue);
       }
       
       public static int SafeAsInt32(this Terrain3DRegion.MapType enumValue, int defaultValue)
       {
           return System.Convert.ToInt32((object)enumValue);
       }
       
       public static int SafeAsInt32(this Terrain3DRegion.MapType? enumValue, int defaultValue = 0)
       {
           // A null value yields defaultValue, which is 0 when the caller omits it.
           if (!enumValue.HasValue)
           {
               return defaultValue;
           }
           return System.Convert.ToInt32((object)enumValue.Value);
       }
   }
}
