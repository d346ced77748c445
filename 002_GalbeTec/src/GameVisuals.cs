using Godot;
using GalbeTec;

/// <summary>
/// Low-cost ground contact for every character: a soft shadow quad under the
/// feet, a foot lift on slopes and a tilt of the body toward the terrain.
/// </summary>
public static class GroundContact
{
    // Colour grades for monsters and figures.
    public static readonly Color MonsterGrade = new Color(0.8f, 0.78f, 0.74f);
    public static readonly Color FigureGrade = new Color(0.86f, 0.85f, 0.82f);

    public const float FigureDetail = 1.0f;
    public const float MountDetail = 0.85f;

    private const float TiltProbe = 0.8f;
    private const float MaxTiltDegrees = 26.0f;

    // Shadow material shared by all ground contact shadows.
    private static StandardMaterial3D _shadowMaterial;

    /// <summary>A soft shadow quad lying flat just above the ground under a body.</summary>
    public static MeshInstance3D CreateShadow(float size)
    {
        // Created lazily once; every shadow shares this single material instance.
        _shadowMaterial ??= SpriteScatter.CreateShadowMaterial();
        return new MeshInstance3D
        {
            Name = "ContactShadow",
            Mesh = new QuadMesh { Size = new Vector2(size, size) },
            MaterialOverride = _shadowMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Transparency = 0.5f,
            Position = new Vector3(0, 0.06f, 0),
            RotationDegrees = new Vector3(-90, 0, 0),
        };
    }

    /// <summary>Normal of the terrain at the entity spot (probed 0.8 m to each side).</summary>
    public static Vector3 Normal(Terrain3D terrain, Vector3 position)
    {
        float H(float dx, float dz) => TerrainBuilder.HeightAt(terrain,
            new Vector3(position.X + dx, 0, position.Z + dz));
        // Central differences over 1.6 m. A rise of 0.4 m toward +X gives x = -0.4 against Y =
        // 1.6, tilting the normal away from the rise.
        var x = H(-TiltProbe, 0) - H(TiltProbe, 0);
        var z = H(0, -TiltProbe) - H(0, TiltProbe);
        return new Vector3(x, 2.0f * TiltProbe, z).Normalized();
    }

    /// <summary>
    /// Lift (metres, never negative) for a terrain probe: four points at foot
    /// radius ahead, behind and to the sides along the facing, measured against
    /// the plane of the normal, so a step onto a rise no longer dips the sole
    /// below the surface. Capped at a third of the height.
    /// </summary>
    public static float FootLift(Terrain3D terrain, Vector3 position, Vector3 normal, float yaw, float height)
    {
        // Foot radius is half the height, kept between 0.25 m and 1.6 m; a 2 m figure probes 1 m
        // ahead and behind and 0.5 m to the sides.
        var footRadius = Mathf.Clamp(height * 0.5f, 0.25f, 1.6f);
        var forward = new Vector3(-Mathf.Sin(yaw), 0, -Mathf.Cos(yaw));
        // Perpendicular to the facing on the horizontal plane.
        var side = new Vector3(forward.Z, 0, -forward.X);
        var offsets = new[]
        {
            forward * footRadius, forward * -footRadius,
            side * footRadius * 0.5f, side * -footRadius * 0.5f,
        };
        // Keeping normal.Y at 0.3 or more stops the plane height from blowing up on near-vertical
        // normals.
        var floor = Mathf.Max(normal.Y, 0.3f);
        var lift = 0.0f;
        foreach (var offset in offsets)
        {
            var probe = new Vector3(position.X + offset.X, 0, position.Z + offset.Z);
            var ground = TerrainBuilder.HeightAt(terrain, probe);
            // Height of the tilted plane through the entity at this probe offset, from the plane
            // equation n·(p - p0) = 0.
            var planeAt = position.Y - (normal.X * offset.X + normal.Z * offset.Z) / floor;
            // Only ground poking above the plane adds lift; lift starts at 0, so it is never
            // negative.
            lift = Mathf.Max(lift, ground - planeAt);
        }
        return Mathf.Min(lift, height / 3.0f);
    }

    /// <summary>Orientation putting the terrain normal up in the entity's frame.</summary>
    public static Quaternion TiltTarget(Vector3 worldNormal, float yaw)
    {
        // Into the entity's own frame, then up -> slope.
        var local = new Basis(Vector3.Up, yaw).Inverse() * worldNormal;
        // This is the shortest rotation from up to the local normal. Yaw is already removed, so
        // the tilt does not spin the facing.
        var target = new Quaternion(Vector3.Up, local.Normalized());
        // Clamping keeps Acos defined when rounding pushes Y slightly past ±1.
        var degrees = Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(local.Normalized().Y, -1, 1)));
        // Steep terrain tilts the figure no further than the limit.
        return degrees <= MaxTiltDegrees ? target : Quaternion.Identity.Slerp(target, MaxTiltDegrees / degrees);
    }
}

/// <summary>
/// Dropping an item from the inventory window onto the ground: the stack
/// leaves the inventory and appears in front of the character as a ground item.
/// </summary>
public static class GroundDrop
{
    /// <summary>Whether the payload is an inventory slot worth dropping.</summary>
    public static bool Accepts(Godot.Collections.Dictionary data) =>
        data.TryGetValue("kind", out var kind) && kind.AsString() == "inv" &&
        data.ContainsKey("index");

    /// <summary>
    /// Drop the slot's whole stack. <paramref name="confirm"/> asks first; the
    /// confirmation's OK button re-enters with confirm=false, after a recheck that
    /// the slot still holds the asked item.
    /// </summary>
    public static void Drop(Godot.Collections.Dictionary data, bool confirm = true)
    {
        // The player must exist and still be a live Godot object, because the confirmation
        // callback can run later.
        if (!Accepts(data) || Player.Current is not { } player ||
            !Godot.GodotObject.IsInstanceValid(player))
            return;
        var index = data["index"].AsInt32();
        var inventory = GameSession.Inventory;
        // Rule failures are reported in chat, and nothing is asked or dropped.
        if (ItemDropRules.Check(inventory, index) is { } problem)
        {
            GameSession.Chat.AddSystem(LootUi.Text(problem));
            return;
        }
        // Only an occupied slot with a known item asks for confirmation; otherwise the drop goes
        // ahead directly.
        if (confirm && inventory[index] is { } held
            && ItemDatabase.Get(held.ItemId) is { } info)
        {
            // The item id is captured now, because the callback compares it against the slot as it
            // is later.
            var itemId = held.ItemId;
            var label = TKeys.Tr(info.NameKey) + (held.Plus > 0 ? $" +{held.Plus}" : string.Empty)
                + (held.Count > 1 ? $" x{held.Count}" : string.Empty);
            DropConfirm.Ask(string.Format(TKeys.Tr("DROP_CONFIRM"), label), () =>
            {
                // Revalidate: the slot may have been sorted or moved meanwhile.
                if (GameSession.Inventory[index]?.ItemId == itemId)
                    Drop(data, false);
            });
            return;
        }
        // When online, nothing changes locally, which avoids a double drop once the host replies.
        if (Online.Active)
        {
            // The host updates the inventory and the ground item itself.
            Online.Send(new DropItemMsg { Index = index });
            return;
        }
        var stack = ItemDropRules.Take(inventory, index);

        // The spot is derived from the player's position and Y rotation, and the item stays at the
        // player's height.
        var (x, z) = ItemDropRules.Spot(player.GlobalPosition.X,
            player.GlobalPosition.Z, player.Rotation.Y);
        var drop = new Vector3(x, player.GlobalPosition.Y, z);

        GroundItem.Create(player.GetParent(), drop, stack.ItemId, stack.Count,
            stack.Bonuses, stack.Plus, GameSession.CharacterName, 45.0f);
        Sfx.Play("pickup");
    }
}
