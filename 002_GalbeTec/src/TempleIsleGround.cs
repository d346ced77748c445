using Godot;
using GalbeTec;

/// <summary>
/// The 512-metre mountain's ground: everything below the land is
/// painted plain dirt.
/// </summary>
public static class TempleIsleGround
{
    /// <summary>Half the land's width.</summary>
    private const int HalfSize = 256;

    /// <summary>Paints every cell below the land's level with the dirt
    /// texture, base and overlay alike, with auto-shading off.</summary>
    public static void Paint(Terrain3D terrain, int dirtId)
    {
        var data = terrain.Data;
        for (int z = -HalfSize; z < HalfSize; z++)
        {
            for (int x = -HalfSize; x < HalfSize; x++)
            {
                var point = new Vector3(x, 0.0f, z);
                // Cells at 0.8 or above count as land and keep their paint.
                if (TempleIsleSite.Height(x, z) >= 0.8f)
                    continue;
                // Auto-shading is turned off first, so the painted ids hold rather than being
                // recomputed from slope.
                data.SetControlAuto(point, false);
                data.SetControlBaseId(point, dirtId);
                data.SetControlOverlayId(point, dirtId);
                // A blend of zero shows only the base texture, which is the same dirt here as
                // well.
                data.SetControlBlend(point, 0.0);
            }
        }
    }
}
