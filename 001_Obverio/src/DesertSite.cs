using System;

// Geometria do mundo do deserto, partilhada por quem desenha, constrói e testa o mundo, para
// todos calcularem os mesmos pontos.
public static class DesertSite
{
    /// <summary>
    /// Is() compares against this level number, so every desert-only rule depends on it.
    /// </summary>
    public const int Level = 8;

    /// <summary>
    /// Base sand level; Height falls back to it inside the portal flat zones and far from dunes.
    /// </summary>
    public const float SandHeight = 5f;
    public const float SummitHeight = 40f;
    public const float SummitRadius = 17f;
    /// <summary>
    /// The central mountain's slope runs from SummitRadius out to this radius, and the ramp profile
    /// uses the same pair.
    /// </summary>
    public const float MountainRadius = 62f;
    public const float PortalX = -140f;
    public const float PortalZ = 140f;
    /// <summary>
    /// Within this distance of a corner portal the ground is held at exactly SandHeight; it blends
    /// back to terrain by 33.
    /// </summary>
    public const float PortalFlatRadius = 13f;

    // Índice logo a seguir aos 4 portais dos cantos.
    public const int CavePortalIndex = 4;

    // Rampa em espiral do pé da montanha até perto do cume.
    public const float RampStartRadius = MountainRadius - 2f;
    /// <summary>
    /// The ramp ends 4 units outside the summit plateau, 21 from the centre.
    /// </summary>
    public const float RampEndRadius = SummitRadius + 4f;
    public const float RampRadiusPerRadian = 4.8f;
    public const float RampHalfWidth = 4.5f;
    public const float RampFade = 3.5f;

    // Distância da boca da gruta ao centro.
    public const float CaveRadius = 11.5f;

    /// <summary>
    /// Radius is the pool size; dunes start to fade at Radius + 6, and the ground dips below sand
    /// level inside Radius + 14.
    /// </summary>
    public readonly record struct Oasis(float X, float Z, float Radius);

    /// <summary>
    /// The order here must match CornerOf and CornerKingdom: index 0 is Yellow, 1 Red, 2 Blue, 3
    /// Black.
    /// </summary>
    public static readonly (float X, float Z)[] Corners =
    {
        (PortalX, PortalZ), (PortalX, -PortalZ), (-PortalX, -PortalZ), (-PortalX, PortalZ),
    };

    public static readonly Oasis[] Oases =
    {
        new(-105f, -10f, 15f), new(85f, -115f, 13f), new(95f, 90f, 16f), new(-55f, 105f, 12f),
    };

    // Picos: posição, altura e escala por montanha.
    private static readonly (float X, float Z, float Height, float Scale)[] Mesas =
    {
        (-120f, -100f, 20f, 30f), (135f, 5f, 24f, 28f), (30f, 140f, 16f, 26f),
    };

    /// <summary>
    /// Level 8 is the desert; other levels must not use this geometry.
    /// </summary>
    public static bool Is(int level) => level == Level;

    // Ordem dos portais dos cantos: Yellow, Red, Blue, Black.
    public static int CornerOf(KingdomId kingdom) => kingdom switch
    {
        KingdomId.Yellow => 0,
        KingdomId.Red => 1,
        KingdomId.Blue => 2,
        _ => 3,
    };

    /// <summary>
    /// Inverse of CornerOf; any index other than 0 to 2 maps to Black.
    /// </summary>
    public static KingdomId CornerKingdom(int corner) => corner switch
    {
        0 => KingdomId.Yellow,
        1 => KingdomId.Red,
        2 => KingdomId.Blue,
        _ => KingdomId.Black,
    };

    /// <summary>
    /// The ramp starts on the line toward the (-140, 140) corner portal.
    /// </summary>
    public static readonly float RampStartAngle = MathF.Atan2(PortalZ, PortalX);
    /// <summary>
    /// 8.125 radians is about 1.29 turns around the mountain.
    /// </summary>
    public static readonly float RampTurnAngle = 8.125f;

    // Caminho da rampa, centrado na origem, a mesma geometria para desenhar e para caminhar.
    public static readonly SpiralRamp Ramp = new SpiralRamp(
        0f, 0f, RampStartRadius, RampEndRadius,
        RampStartAngle,
        RampTurnAngle);

    // Teleportador do cume, a 8 do centro na direção do fim da rampa, arredondado às décimas.
    public static (float X, float Z) TeleporterSpot
    {
        get
        {
            // The teleporter is rounded to tenths so every caller gets an identical spot.
            float x = MathF.Round(MathF.Cos(RampEndAngle) * 8f, 1);
            float z = MathF.Round(MathF.Sin(RampEndAngle) * 8f, 1);
            return (x, z);
        }
    }

    // Posição do portal da gruta, a mesma que a boca da gruta.
    public static (float X, float Z) CavePortal => (Cave.X, Cave.Z);

    /// <summary>
    /// Derived rather than stored, so it always follows the start angle and the turn.
    /// </summary>
    public static float RampEndAngle => RampStartAngle + RampTurnAngle;

    public static (float X, float Z, float Yaw) Cave
    {
        get
        {
            // Meia volta depois do fim da rampa, a 11,5 do centro; o yaw aponta para o centro.
            float entryAngle = RampEndAngle + (float)Math.PI;
            // The cave mouth sits half a turn away from the ramp end, on the opposite side of the
            // summit.
            float cx = MathF.Cos(entryAngle) * CaveRadius;
            float cz = MathF.Sin(entryAngle) * CaveRadius;
            // Atan2(-x, -z) gives a yaw that faces the origin from the mouth.
            return (cx, cz, MathF.Atan2(-cx, -cz));
        }
    }

    // Mapa de altura, mesma função para manutenção e testes.
    public static float Height(float x, float z)
    {
        float r = MathF.Sqrt(x * x + z * z);

        // 1) As dunas recuam perto de cada oásis.
        float basin = 1f;
        foreach (Oasis oasis in Oases)
        {
            float distance = Distance(x, z, oasis.X, oasis.Z);
            // Smooth returns 0 near the oasis and 1 far from it; taking the minimum keeps the
            // strongest flattening from any oasis.
            basin = MathF.Min(basin, Smooth(oasis.Radius + 6f, oasis.Radius + 34f, distance));
        }

        // 2) E também perto da montanha central.
        basin = MathF.Min(basin, Smooth(57f, 87f, r));

        // 3) Zona plana à volta de cada portal dos cantos.
        float zone = 1f;
        foreach ((float cornerX, float cornerZ) in Corners)
        {
            // Portal flattening is stored separately in zone so that the final Lerp can also
            // override mesas, the border wall and the summit.
            zone = MathF.Min(zone, Smooth(PortalFlatRadius, 33f, Distance(x, z, cornerX, cornerZ)));
        }
        basin = MathF.Min(basin, zone);

        float height = SandHeight + Dunes(x, z) * basin;

        // 4) Picos, fora do anel da montanha.
        foreach ((float mountainX, float mountainZ, float crestHeight, float scale) in Mesas)
        {
            float distance = Distance(x, z, mountainX, mountainZ) / scale;
            float swell = 0.8f + 0.4f * (1f - MathF.Abs(Value(x * 0.08f, z * 0.08f, 21)));
            // Smooth(62, 82, r) keeps mesas out of the central mountain ring.
            height += crestHeight * MathF.Exp(-2f * distance * distance) * swell * Smooth(MountainRadius, 82f, r);
        }

        // The Chebyshev distance makes the border wall square; noise of up to about ±18 bends its
        // line.
        float shell = MathF.Max(MathF.Abs(x), MathF.Abs(z)) + Value(x * 0.02f, z * 0.02f, 31) * 18f;
        float border = Smooth(170f, 230f, shell);
        float barrierSwell = 0.7f + 0.6f * (1f - MathF.Abs(Value(x * 0.04f + 5f, z * 0.04f, 33)));
        // Squaring the border term makes the wall rise slowly at first and then steeply, up to
        // about 62 × 1.3.
        height += 62f * border * border * barrierSwell;
        float summit = Smooth(SummitRadius, MountainRadius, r);
        // At r ≤ 17 the full +35 lifts the summit to 40 (SummitHeight); the lift fades out by r =
        // 62.
        height += 35f * (1f - summit);

        // Rugosidade na encosta da montanha central.
        height += Value(x * 0.07f, z * 0.07f, 41) * RampFade * summit * (1f - summit) * 4f;
        // The ramp surface overrides the slope, blending from full at half-width 4.5 to none at 8.
        if (TryRamp(x, z, out float rampOffset, out float rampRadius))
        {
            float rampBlend = 1f - Smooth(RampHalfWidth, RampHalfWidth + 3.5f, rampOffset);
            if (rampBlend > 0f)
            {
                // The ramp's top uses the same 35 falloff as the summit, so it climbs steadily
                // with the radius.
                float rampTop = SandHeight + 35f * (1f - Smooth(SummitRadius, MountainRadius, rampRadius));
                height = Lerp(height, rampTop, rampBlend);
            }
        }

        foreach (Oasis oasis in Oases)
        {
            float distance = Distance(x, z, oasis.X, oasis.Z);
            if (distance < oasis.Radius + 14f)
            {
                // Pools sink to -0.6, below the 0.5 walkable limit, so water is never walkable.
                height = Lerp(-0.6f, height, Smooth(oasis.Radius * 0.6f, oasis.Radius + 12f, distance));
            }
        }

        // Applied last, so portal zones stay flat at sand level regardless of everything above.
        return Lerp(SandHeight, height, zone);
    }

    // Rampa: distância ao eixo da rampa e raio do centro no ponto mais próximo.
    public static bool TryRamp(float x, float z, out float offset, out float centerRadius) =>
        Ramp.TryNearest(x, z, out offset, out _, out centerRadius);

    // Distância ao oásis mais próximo e o próprio.
    public static float DistanceToOasis(float x, float z, out Oasis nearest)
    {
        // Oases is never empty, so the seed from Oases[0] is always replaced or confirmed.
        float best = float.MaxValue;
        nearest = Oases[0];
        foreach (Oasis oasis in Oases)
        {
            float distance = Distance(x, z, oasis.X, oasis.Z);
            if (distance < best)
            {
                best = distance;
                nearest = oasis;
            }
        }
        return best;
    }

    public static float Slope(float x, float z)
    {
        // Central differences over ±1, halved, so the result is a rise per unit of distance.
        float dx = (Height(x + 1f, z) - Height(x - 1f, z)) * 0.5f;
        float dz = (Height(x, z + 1f) - Height(x, z - 1f)) * 0.5f;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// 0.93 is roughly a 43° slope; anything steeper, or below 0.5 height (oasis water), blocks
    /// walking.
    /// </summary>
    public static bool IsWalkable(float x, float z) => Height(x, z) >= 0.5f && Slope(x, z) <= 0.93f;

    private static float Dunes(float x, float z)
    {
        // Duas famílias de dunas, viradas a 0,35 e a 1,35 radianos.
        float alongValley = x * MathF.Cos(0.35f) + z * MathF.Sin(0.35f);
        float valley = alongValley / 34f + Value(x * 0.01f, z * 0.01f, 5) * 1.2f;
        float valleyAmp = 3.4f * (0.45f + 0.55f * (Value(x * 0.006f + 9f, z * 0.006f, 7) * 0.5f + 0.5f));

        // A segunda família só aparece onde o ruído de mistura o permite.
        float along = x * MathF.Cos(1.35f) + z * MathF.Sin(1.35f);
        float ridge = along / 58f + Value(x * 0.008f, z * 0.008f + 4f, 9);
        float mix = Smooth(-0.1f, 0.5f, Value(x * 0.007f, z * 0.007f, 13));

        // Dunas pequenas para dar rugosidade.
        float grain = (Value(x * 0.015f, z * 0.015f, 11) + 0.5f * Value(x * 0.04f, z * 0.04f, 12)) * 1.4f;

        // The first family reaches about 3.4, the second 2.2 where the mix allows it, and grain
        // adds about ±2.
        return Profile(valley) * valleyAmp + Profile(ridge) * 2.2f * mix + grain;
    }

    private const float DuneCrest = 0.72f;

    // Perfil de duna: subida suave até à crista e descida mais curta depois dela.
    private static float Profile(float p)
    {
        // Only the fractional part matters, so the dune profile repeats every unit of p.
        float r = p - MathF.Floor(p);
        return r < DuneCrest ? Smooth(0f, DuneCrest, r) : 1f - Smooth(DuneCrest, 1f, r);
    }

    private static float Distance(float x, float z, float ox, float oz)
    {
        float dx = x - ox;
        float dz = z - oz;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static float Smooth(float from, float to, float value)
    {
        // Assumes from ≠ to; the result is clamped to the 0..1 range.
        float t = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float Hash(int x, int z, int seed)
    {
        unchecked
        {
            // Unchecked so that integer overflow wraps instead of throwing.
            int hash = x * 374761393 + z * 668265263 + seed * 1442695041;
            hash = (hash ^ (hash >> 13)) * 1274126177;
            hash ^= hash >> 16;
            // The 24 bits, scaled by 2/0x1000000, map to roughly -1..1.
            return (hash & 0xFFFFFF) / (float)0x7FFFFF - 1f;
        }
    }

    private static float Value(float x, float z, int seed)
    {
        int ix = (int)MathF.Floor(x);
        int iz = (int)MathF.Floor(z);
        float tx = x - ix;
        float tz = z - iz;
        // The smoothstep weights remove the creases at cell borders.
        tx = tx * tx * (3f - 2f * tx);
        tz = tz * tz * (3f - 2f * tz);
        float top = Lerp(Hash(ix, iz, seed), Hash(ix + 1, iz, seed), tx);
        float bottom = Lerp(Hash(ix, iz + 1, seed), Hash(ix + 1, iz + 1, seed), tx);
        return Lerp(top, bottom, tz);
    }
}
