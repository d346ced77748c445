using Godot;

/// <summary>
/// The ravine village: a safe zone, its buildings and its NPCs, all turned to
/// face the village square at (-176, 0, -184).
/// </summary>
public static class RavineVillage
{
    static readonly Vector3 Center = new(-176f, 0f, -184f);

    /// <summary>
    /// The hidden square is inside no station's safe zone, so its own circle is
    /// added next to the other stations' ones.
    /// </summary>
    public static void AddSafeZone()
    {
        // Every other map level gets no circle.
        if (!RavineVillageSite.Is(GameSession.MapLevel)) return;
        SafeZone.AddCircle(Center, 32f);
    }

    /// <summary>Builds the village: its buildings and its NPCs.</summary>
    public static void Create(Node parent, GalbeTec.Terrain3D terrain)
    {
        if (!RavineVillageSite.Is(GameSession.MapLevel)) return;

        var root = new Node3D { Name = "RavineVillage" };
        parent.AddChild(root);

        // The offsets are used directly as world positions, not relative to Center.
        foreach (var (model, offX, offZ, halfBase) in RavineVillageSite.Buildings)
        {
            var at = new Vector3(offX, 0f, offZ);
            // Atan2 of the vector to Center gives the yaw about Y that turns the model toward the
            // square.
            var away = Center - at;
            TownLandmarks.PlaceModelWide(root, terrain, model, at,
                Mathf.Atan2(away.X, away.Z), halfBase, true);
        }

        foreach (var (kind, offX, offZ) in RavineVillageSite.Npcs)
        {
            var at = new Vector3(offX, 0f, offZ);
            var away = Center - at;
            // The NPC heading uses the negated vector, which is the building heading turned by
            // half a turn.
            Npc.Create(root, terrain, at, Mathf.Atan2(-away.X, -away.Z), kind,
                       DialogWindow.NpcNameKey(kind), ColorOf(kind));
        }
    }

    /// <summary>Each villager wears the colour of his station.</summary>
    static Color ColorOf(NpcKind kind) => kind switch
    {
        NpcKind.Blacksmith    => new Color("c8372d"),
        NpcKind.Merchant     => new Color("d6a935"),
        NpcKind.Teleporter => new Color("4fa3d9"),
        _                => new Color("7fb6e8"),
    };
}
