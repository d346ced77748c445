namespace Obverio.Shared;

/// <summary>
/// A comet-call request, sampled by the caller so the decision below stays pure.
/// <see cref="ItemId"/> is the consumed item; <see cref="Caller"/> names who the call is
/// counted against; <see cref="WaitLeft"/> is the caller's own remaining cooldown.
/// </summary>
public sealed class CometCallRequest
{
    /// <summary>
    /// The empty default matches no call row, so Decide answers NotCall.
    /// </summary>
    public string ItemId { get; init; } = "";
    public int Level { get; init; }
    public KingdomId Kingdom { get; init; }
    public bool InWar { get; init; }
    public string Caller { get; init; } = "";
    public float X { get; init; }
    public float Z { get; init; }
    public float Yaw { get; init; }
    /// <summary>
    /// Any remaining cooldown refuses the call before the comet counts are consulted.
    /// </summary>
    public float WaitLeft { get; init; }
}

/// <summary>
/// Calling a comet with a call item: a comet appears a few metres ahead of the caller.
/// Only the decision lives here, so the whole judgment is unit-testable without a hub.
/// </summary>
public static class CometCallRules
{
    /// <summary>Localization key for a call reply.</summary>
    public static string Code(CometCallResult result) => result switch
    {
        CometCallResult.NoKind => "comet_call_none",
        CometCallResult.Map => "comet_call_map",
        CometCallResult.SafeZone => "comet_call_safe",
        CometCallResult.Wait => "comet_call_wait",
        CometCallResult.PlayerLimit => "comet_call_own",
        CometCallResult.MapFull => "comet_call_full",
        CometCallResult.NoRoom => "comet_call_room",
        _ => "",
    };

    /// <summary>Every localization key <see cref="Code"/> can return.</summary>
    public static readonly string[] Codes = ["comet_call_none", "comet_call_map", "comet_call_safe", "comet_call_wait", "comet_call_own", "comet_call_full", "comet_call_room"];

    /// <summary>The call table row an item answers to, null when it isn't a comet call.</summary>
    public static CometCallDto? For(string itemId) =>
        itemId == null ? null : CometData.File.Calls.FirstOrDefault(c => c.Item == itemId);

    /// <summary>True when an item is a comet-call item with a row in the call table.</summary>
    public static bool IsCallItem(ItemInfo? info) => info != null && info.Use == ItemUse.CometCall && For(info.Id) != null;

    /// <summary>Released comets whose level lies in the call row's level window, ordered by level
    /// then id. An inverted window is read with its bounds swapped.</summary>
    public static List<CometInfo> Candidates(CometCallDto? call)
    {
        // A missing row yields no candidates rather than failing.
        if (call == null)
        {
            return [];
        }

        // A row of 30..10 is read as 10..30.
        int low = Math.Min(call.MinLevel, call.MaxLevel);
        int high = Math.Max(call.MinLevel, call.MaxLevel);
        // Ordinal ordering by level, then id, gives the same list order everywhere, so the drawn
        // index picks the same comet.
        return CometData.All.Where(c => c.Dto.Released && c.Level >= low && c.Level <= high)
            .OrderBy(c => c.Level).ThenBy(c => c.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>True when a map takes comet calls: not maps 10..14, not a guild arena, and one
    /// that has comets for the kingdom.</summary>
    public static bool MapAllowed(int level, KingdomId kingdom) =>
        level is < 10 or > 14 && !GuildArenaSite.Is(level) && CometData.HasAny(level, kingdom);

    /// <summary>
    /// Validates a call and spends its slot. <paramref name="valid"/> is the hub's terrain
    /// check; <paramref name="inSafeZone"/> refuses calls from safe ground; either may be null
    /// to skip that check.
    /// </summary>
    public static (CometCallResult Result, CometInfo? Comet, float X, float Z) Decide(CometCallRequest request,
        Func<float, float, bool>? valid, Func<float, float, bool>? inSafeZone, CometField? field, IRandom rng)
    {
        // The checks run in this order, and the first failure decides which reply code the caller
        // sees.
        CometCallDto? call = For(request.ItemId);
        if (call == null)
        {
            return (CometCallResult.NotCall, null, 0, 0);
        }

        // No candidates means NoKind, even when the map would also refuse the call.
        List<CometInfo> kinds = Candidates(call);
        if (kinds.Count == 0)
        {
            return (CometCallResult.NoKind, null, 0, 0);
        }

        // No calls during a war, without a field, or on a map that refuses them.
        if (request.InWar || field == null || !MapAllowed(request.Level, request.Kingdom))
        {
            // A war, a missing field or a refused map all report the same Map code.
            return (CometCallResult.Map, null, 0, 0);
        }

        // Safe ground keeps comets out.
        if (inSafeZone != null && inSafeZone(request.X, request.Z))
        {
            return (CometCallResult.SafeZone, null, 0, 0);
        }

        // The settings are read once so both limits below use the same snapshot.
        CometSettingsDto settings = CometData.Settings;
        if (request.WaitLeft > 0f)
        {
            return (CometCallResult.Wait, null, 0, 0);
        }

        // A negative limit clamps to 0, which refuses every call.
        if (field.CalledCount(request.Caller) >= Math.Max(0, settings.CallMaxPerPlayer))
        {
            return (CometCallResult.PlayerLimit, null, 0, 0);
        }

        // A null caller counts called comets of every player in the field.
        if (field.CalledCount(null) >= Math.Max(0, settings.CallMaxPerMap))
        {
            return (CometCallResult.MapFull, null, 0, 0);
        }

        (float X, float Z)? spot = FindSpot(request, valid, field);
        if (spot == null)
        {
            return (CometCallResult.NoRoom, null, 0, 0);
        }

        // The comet is drawn only after a spot is found, with a single draw. Min keeps the index
        // in range should the draw reach 1.
        CometInfo comet = kinds[Math.Min(kinds.Count - 1, (int)(rng.Next() * kinds.Count))];
        return (CometCallResult.Ok, comet, spot.Value.X, spot.Value.Z);
    }

    /// <summary>
    /// A free spot straight ahead of the caller: at the configured distance, fanning out side
    /// to side so repeated calls don't stack on one point. Ground that passes the terrain check
    /// and keeps the minimum spacing from what the field already holds.
    /// </summary>
    public static (float X, float Z)? FindSpot(CometCallRequest request, Func<float, float, bool>? valid, CometField? field)
    {
        CometSettingsDto settings = CometData.Settings;
        // The distance is at least 1, so a zero or negative setting still places the comet ahead
        // of the caller.
        float callDistance = Math.Max(1f, settings.CallDistance);
        // Three rings: the base distance, then 2 and 4 units beyond it.
        var offsets = new[] { 0f, 2f, 4f };
        foreach (float extra in offsets)
        {
            for (int step = 0; step <= 6; step++)
            {
                // Step 0 is straight ahead and step 6 (π) straight behind, so each needs one sign.
                // Steps 1 to 5 fan out to both sides in 30° increments.
                int[] signs = step is 0 or 6 ? new[] { 1 } : new[] { 1, -1 };
                foreach (int sign in signs)
                {
                    float angle = request.Yaw + sign * step * MathF.PI / 6f;
                    // With yaw 0, a caller at (X, Z) and distance 5, the first try is (X, Z - 5).
                    float x = request.X - MathF.Sin(angle) * (callDistance + extra);
                    float z = request.Z - MathF.Cos(angle) * (callDistance + extra);
                    if (valid != null && !valid(x, z))
                    {
                        continue;
                    }

                    // Spacing is 14 units by default, so a spot near an existing comet is skipped.
                    if (field != null && field.AnyNear(x, z, settings.MinSpacing))
                    {
                        continue;
                    }

                    return (x, z);
                }
            }
        }

        // Null comes after 36 tries: 12 angles on each of 3 rings.
        return null;
    }
}
