namespace Obverio.Server.Sim;

/// <summary>
/// A campfire on the ground: burns down on its own, and lets everyone stood
/// near it grill a fish. The server owns the charges and the clock.
/// </summary>
public sealed class PlacedCampfire
{
    public float X { get; set; }
    public float Z { get; set; }
    public int Charges { get; set; }

    /// <summary>World-clock time when it goes out.</summary>
    public double Until { get; set; }

    /// <summary>
    /// The fire goes out at whichever comes first: charges used up or the time reached.
    /// </summary>
    public bool Burning(double now) => Charges > 0 && now < Until;
}

public sealed class CampfireDto
{
    /// <summary>
    /// Distance of the fire in front of the character; Range is the radius within which players can
    /// grill.
    /// </summary>
    public float Distance { get; set; } = 1.5f;
    public float Range { get; set; } = 4f;
    public float Seconds { get; set; } = 300f;
    public string Model { get; set; } = "";
    public float Height { get; set; } = 0.8f;
}

public static class CampfireRules
{
    public static CampfireDto Settings => FishingData.File.Campfire ?? new CampfireDto();

    /// <summary>
    /// Build a fire in front of the character. One at a time: lighting a
    /// second while one burns is refused, and the fuel stays in the bag.
    /// </summary>
    public static CampfirePlaceResult Place(
        Inventory inventory, int index, PlacedCampfire? current,
        float x, float z, float yaw, double now, out PlacedCampfire? fire)
    {
        fire = null;
        ItemStack? stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        if (ItemDatabase.Get(stack?.ItemId)?.Use != ItemUse.Campfire)
            return CampfirePlaceResult.NotCampfire;
        if (current is not null && current.Burning(now))
            return CampfirePlaceResult.Already;

        // `amount` is the full charge count; `charge` is what the item
        // already burned.
        int charges = Math.Max(1, Math.Max(1, ItemDatabase.Get(stack!.ItemId)!.UseAmount) - (int)stack.Charge);
        inventory.RemoveOne(index);
        var settings = Settings;
        fire = new PlacedCampfire
        {
            X = x - MathF.Sin(yaw) * settings.Distance,
            Z = z - MathF.Cos(yaw) * settings.Distance,
            Charges = charges,
            Until = now + settings.Seconds,
        };
        return CampfirePlaceResult.Ok;
    }

    public static bool InRange(PlacedCampfire fire, float x, float z, double now)
    {
        // A fire that has gone out is never in range.
        if (fire is null || !fire.Burning(now)) return false;
        float dx = fire.X - x;
        float dz = fire.Z - z;
        float r = Settings.Range;
        return dx * dx + dz * dz <= r * r;
    }

    /// <summary>
    /// Grill a fish off a placed fire. Anyone in range may use it; each cast
    /// burns one charge, and the fire goes out when they run out.
    /// </summary>
    public static FishGrillResult Grill(
        Inventory inventory, int fishIndex, PlacedCampfire? fire,
        float x, float z, double now, out string grilledId)
    {
        grilledId = "";
        // Fire and range are checked before the fish, so a refused grill leaves the bag untouched.
        if (fire is null || !fire.Burning(now)) return FishGrillResult.NoFire;
        if (!InRange(fire, x, z, now)) return FishGrillResult.TooFar;

        var result = FishPrepRules.GrillFish(inventory, fishIndex, out grilledId);
        if (result != FishGrillResult.Ok) return result;

        // A charge is burned only after the fish has been grilled; FireOut tells the caller the
        // last charge was used.
        fire.Charges--;
        return fire.Charges <= 0 ? FishGrillResult.FireOut : FishGrillResult.Ok;
    }

    public static string Code(CampfirePlaceResult result) => result switch
    {
        CampfirePlaceResult.Ok => "fish_fire_placed",
        CampfirePlaceResult.Already => "fish_fire_already",
        _ => "",
    };
}
