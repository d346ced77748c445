using Godot;

/// <summary>
/// The one place Sky3D is driven, so time of day, weather and depth all land
/// on the sky here instead of racing a second caller.
/// </summary>
public static class DayNight
{
    /// <summary>Hour of day, in Sky3D's 0..24 scale.</summary>
    public const float DayHour = 10f;
    /// <summary>
    /// In Sky3D's 0..24 scale.
    /// </summary>
    public const float NightHour = 23f;

    /// <summary>Ambient energy at night.</summary>
    const float NightAmbient = 2.2f;

    /// <summary>Sky contribution by day; storms also scale ambient by
    /// it.</summary>
    const float SkyContribution = 0.7f;

    /// <summary>Sky contribution at night, kept low so the day's sky tint
    /// doesn't light the night.</summary>
    const float NightSkyContribution = 0.15f;

    public static bool IsNight { get; private set; }

    /// <summary>Current weather.</summary>
    public static WeatherKind Weather { get; private set; }

    /// <summary>Flash pulse added on top of the ambient energy.</summary>
    public static float Flash { get; set; }

    /// <summary>Depth dim: how far below the surface, 0..1. Scales sun and
    /// ambient energy down.</summary>
    public static float DepthDim { get; set; }
    const float DepthSunDim = 0.82f;
    const float DepthAmbientDim = 0.62f;

    /// <summary>Switch between day and night and reapply the sky.</summary>
    public static void SetNight(bool night)
    {
        IsNight = night;
        Apply();
    }

    public static void SetWeather(WeatherKind weather)
    {
        Weather = weather;
        Apply();
        WeatherEffects.Refresh();
    }

    public static void Apply()
    {
        // Does nothing until a WorldMap with a Sky3D child exists. Callers can set state early,
        // and a later Apply picks it up.
        var sky = WorldMap.Current?.GetNodeOrNull("Sky3D");
        if (sky == null) return;
        // Game time is switched off so the sky stays at the fixed hour set below instead of moving
        // on by itself.
        sky.Set("game_time_enabled", false);
        sky.Set("current_time", IsNight ? NightHour : DayHour);
        sky.Set("night_ambient_boost", true);
        sky.Set("sky_contribution", SkyContribution);
        // At night this uses the low value, so the day's sky tint does not light up the night.
        sky.Set("night_sky_contribution", IsNight ? NightSkyContribution : SkyContribution);
        float sun;
        switch (Weather)
        {
            case WeatherKind.Rain:  sun = 0.45f; break;
            case WeatherKind.Storm: sun = 0.25f; break;
            case WeatherKind.Snow:  sun = 0.6f; break;
            default:                sun = 1f; break;
        }
        // Storms also dim the ambient light.
        float ambient = Weather == WeatherKind.Storm ? SkyContribution : 1f;
        // Depth dims the sun more than the ambient. At DepthDim 1, a storm sun is 0.25 × 0.18 =
        // 0.045 and ambient is 0.7 × 0.38 ≈ 0.27.
        sun *= 1f - DepthSunDim * DepthDim;
        ambient *= 1f - DepthAmbientDim * DepthDim;
        sky.Set("sun_energy", sun * WorldMood.SunEnergy);
        sky.Set("sun_shadow_opacity", WorldMood.ShadowOpacity);
        // Flash is added after all the scaling, so a lightning pulse stays at full strength at
        // night and underground.
        sky.Set("ambient_energy", (IsNight ? NightAmbient : WorldMood.DayAmbient) * ambient + Flash);
    }
}
