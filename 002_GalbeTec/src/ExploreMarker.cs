using Godot;

/// <summary>
/// A visible, non-blocking location pin. An explore quest shows a light beacon
/// on the world while the quest is open; it can also be forced on.
/// </summary>
public partial class ExploreMarker : Node3D
{
    /// <summary>The group every pin belongs to.</summary>
    public const string Group = "explore_markers";
    private const float CheckInterval = 0.4f;
    private const float BeamHeight = 14f;

    private string _questId;
    private float _radius = 5f;
    private bool _forceVisible;
    private float _timer;

    /// <summary>Creates a marker at a point in a level and adds it to the parent.</summary>
    public static ExploreMarker Create(Node parent, Vector3 position,
        string questId, float radius = 5f)
    {
        var marker = new ExploreMarker { _questId = questId, _radius = radius,
            Name = "Marker_" + questId };
        // Added to the tree before Position is set and Build runs, so Refresh sees a node inside
        // the scene.
        parent.AddChild(marker);
        marker.Position = position;
        marker.Build();
        return marker;
    }

    /// <summary>
    /// Unsubscribes the handler Build added; without this the quest list keeps calling a freed
    /// node.
    /// </summary>
    public override void _ExitTree() => GameSession.Quests.Changed -= Refresh;

    public override void _Process(double delta)
    {
        _timer += (float)delta;
        // Checks run at most every 0.4 seconds, and only while visible, so hidden pins never
        // report a reach.
        if (_timer < CheckInterval || !Visible) return;
        // The timer resets only after a check runs, so time spent hidden keeps piling up and the
        // first visible frame checks at once.
        _timer = 0f;
        Player player = Player.Current;
        if (player == null || player.IsDead) return;
        // Distance ignores height, so standing above or below the pin within the radius still
        // counts.
        if (FlatDistance(player.GlobalPosition) > _radius) return;
        // Online the server is told; offline the quest log is updated directly.
        if (Online.Active) Online.Send(new QuestReachedMsg { Id = _questId });
        else GameSession.Quests.OnReached(_questId);
    }

    private float FlatDistance(Vector3 point)
    {
        Vector3 delta = point - GlobalPosition;
        delta.Y = 0f;
        return delta.Length();
    }

    private void Build()
    {
        AddToGroup(Group);
        // A wide bright beam so the place is findable from a distance.
        var glow = new Color(1f, 0.85f, 0.25f, 0.35f);
        var beamMaterial = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = glow };
        // Beam radius is 80% of the trigger radius, e.g. 4 for the default 5, and it is lifted by
        // half its height so its base sits on the ground.
        AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = _radius * 0.8f, BottomRadius = _radius * 0.8f,
                Height = BeamHeight, RadialSegments = 20, Rings = 1 },
            Position = new Vector3(0f, BeamHeight / 2f, 0f),
            MaterialOverride = beamMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        // The flattened torus draws a ring on the ground exactly at the trigger radius, 0.25
        // thick.
        AddChild(new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = _radius - 0.25f, OuterRadius = _radius,
                Rings = 48, RingSegments = 6 },
            Scale = new Vector3(1f, 0.05f, 1f),
            Position = new Vector3(0f, 0.15f, 0f),
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1f, 0.85f, 0.25f) },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        GameSession.Quests.Changed += Refresh;
        Refresh();
    }

    /// <summary>True when the pin is forced on, whatever the quest state.</summary>
    public bool ForceVisible
    {
        get => _forceVisible;
        set { _forceVisible = value; Refresh(); }
    }

    private void Refresh()
    {
        Quest quest = GameSession.Quests.Find(_questId);
        // A missing quest hides the pin unless it is forced on.
        Visible = _forceVisible || (quest != null && !quest.IsComplete);
    }
}
