/*
 * Builds the tower hall under a new TowerFloor node and hides the terrain. Create picks the theme
 * from the map level first, because the wall and light builders read the static _theme it sets. It
 * then adds the floor, wall, ceiling and hall lights, and last a light on the current player.
 * Every surface built here uses an unshaded material, so the lights only affect other objects in
 * the scene.
 */
using Godot;
/// the tower top: a flat arena floor, a textured circular wall with a glow layer,
/// a ceiling and lights, replacing the visible terrain
public static class TowerFloor {
    const string FloorTexture = "res://assets/dungeon/floor.jpg";
    const float WallHeight = 14f;
    /// <summary>
    /// Sets how many times the wall texture repeats around the circumference.
    /// </summary>
    const float WallRepeats = 12f;
    /// <summary>
    /// Sets the number of collider panels and of ceiling sides; the visible wall meshes use 96
    /// sides.
    /// </summary>
    const int WallSegments = 64;

    public static void Create(Node3D parent, GalbeTec.Terrain3D terrain) {
        _theme = GameSession.MapLevel == 6 ? Devils : Angels;
        var root = new Node3D { Name = "TowerFloor" };
        parent.AddChild(root);
        terrain.Visible = false;
        BuildFloor(root);
        BuildWall(root);
        BuildCeiling(root);
        BuildLights(root);
        AddHeroLight();
    }

    static Texture2D Load(string path) => GD.Load<Texture2D>(path);

    /// angel hall vs devil hall (level 6)
    sealed record Theme(string Wall, string Glow, Color Light, Color RingLight, Color HeroLight);
    static readonly Theme Angels = new("res://assets/dungeon/wall.jpg", "res://assets/dungeon/wall_glow.jpg", new Color(0.55f, 0.85f, 1.0f), new Color(0.5f, 0.8f, 1.0f), new Color(0.85f, 0.93f, 1.0f));
    static readonly Theme Devils = new("res://assets/dungeon/devil_wall.jpg", "res://assets/dungeon/devil_wall_glow.jpg", new Color(1.0f, 0.62f, 0.38f), new Color(1.0f, 0.5f, 0.25f), new Color(1.0f, 0.93f, 0.85f));
    /// <summary>
    /// Every builder reads this field, and each Create call overwrites it before building.
    /// </summary>
    static Theme _theme = Angels;

    /// floor at 3.98, 96 across
    static void BuildFloor(Node3D root) {
        // With the wall at radius 48, the square meets the wall at its edge midpoints, and its
        // corners reach out behind the wall.
        var size = new Vector2(96, 96);
        root.AddChild(new MeshInstance3D { Name = "Floor", Mesh = new PlaneMesh { Size = size },
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoTexture = Load(FloorTexture), AlbedoColor = new Color(1.0f, 1.0f, 1.05f) },
            Position = new Vector3(0, 3.98f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
    }

    /// wall cylinder seen from inside (front faces culled), an additive glow layer just inside
    /// it and a ring of box colliders behind it
    static void BuildWall(Node3D root) {
        var mesh = new CylinderMesh { TopRadius = 48, BottomRadius = 48, Height = WallHeight, RadialSegments = 96, Rings = 1, CapTop = false, CapBottom = false };
        var center = new Vector3(0, 11, 0); // top 18, under the ceiling
        // Front-face culling leaves only the inward faces drawn, and the negative U scale mirrors
        // the texture horizontally for the view from inside.
        root.AddChild(new MeshInstance3D { Name = "WallMural", Mesh = mesh, Position = center, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Front, AlbedoTexture = Load(_theme.Wall), AlbedoColor = new Color(1.1f, 1.1f, 1.15f), TextureRepeat = true, Uv1Scale = new Vector3(-WallRepeats, 1, 1) } });
        // At 0.03 inside the mural, this layer lies in front of it as seen from the hall and adds
        // its colour on top.
        root.AddChild(new MeshInstance3D { Name = "WallGlow", Mesh = new CylinderMesh { TopRadius = 47.97f, BottomRadius = 47.97f, Height = WallHeight, RadialSegments = 96, Rings = 1, CapTop = false, CapBottom = false }, Position = center, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BlendMode = BaseMaterial3D.BlendModeEnum.Add, CullMode = BaseMaterial3D.CullModeEnum.Front, AlbedoTexture = Load(_theme.Glow), AlbedoColor = new Color(1.3f, 1.3f, 1.3f), TextureRepeat = true, Uv1Scale = new Vector3(-WallRepeats, 1, 1) } });
        var radius = 47.5f;
        // Gives the chord width of one of the 64 panels, about 4.66; the box gets 0.3 more so that
        // neighbouring panels overlap.
        var panelArc = 2f * radius * Mathf.Sin(Mathf.Tau / WallSegments / 2f);
        for (var s = 0; s < WallSegments; s++) {
            var angle = (s + 0.5f) / WallSegments * Mathf.Tau;
            // Turns each box so its local Z axis points at the centre, which makes its 1-unit
            // depth radial and its width run along the wall.
            var basis = new Basis(Vector3.Up, Mathf.Atan2(-Mathf.Cos(angle), -Mathf.Sin(angle)));
            // The boxes are centred at radius 48, so their inner faces lie at 47.5, and at height
            // 10 they span 3 to 17. With a mask of 0 the body itself detects nothing.
            var body = new StaticBody3D { Name = "HallWall", CollisionLayer = 1, CollisionMask = 0, Transform = new Transform3D(basis, new Vector3(Mathf.Cos(angle) * (radius + 0.5f), 10, Mathf.Sin(angle) * (radius + 0.5f))) };
            body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(panelArc + 0.3f, WallHeight, 1f) } });
            root.AddChild(body);
        }
    }

    static void BuildCeiling(Node3D root) {
        // A capped disc of radius 50 is wider than the wall, and its 0.2 thickness at 18.1 puts
        // its underside at 18, the top of the wall.
        root.AddChild(new MeshInstance3D { Name = "Ceiling", Mesh = new CylinderMesh { TopRadius = 50, BottomRadius = 50, Height = 0.2f, RadialSegments = WallSegments, Rings = 1 }, Position = new Vector3(0, 18.1f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(0.03f, 0.04f, 0.06f) } });
    }

    /// a light that goes with the current player
    static void AddHeroLight() {
        var player = Player.Current;
        if (player == null) { return; }
        // As a child of the player, the light follows them, sitting 3 units up and 1 along the
        // player's local Z.
        player.AddChild(new OmniLight3D { Name = "HeroLight", LightColor = _theme.HeroLight, LightEnergy = 1.6f, OmniRange = 16, Position = new Vector3(0, 3, 1) });
    }

    static void BuildLights(Node3D root) {
        // one hall light under the ceiling center
        root.AddChild(new OmniLight3D { Name = "HallLight", LightColor = _theme.Light, LightEnergy = 1.2f, OmniRange = 80, Position = new Vector3(0, 13, 0) });
        // and four lights around the hall
        for (var i = 0; i < 4; i++) {
            var angle = Mathf.Tau * (i + 0.5f) / 4;
            // The ring lights sit at 45, 135, 225 and 315 degrees, 30 units from the centre, so i
            // = 0 gives about (21.2, 9, 21.2).
            root.AddChild(new OmniLight3D { Name = "RingLight" + i, LightColor = _theme.RingLight, LightEnergy = 0.9f, OmniRange = 40, Position = new Vector3(Mathf.Cos(angle) * 30, 9, Mathf.Sin(angle) * 30) });
        }
    }
}
