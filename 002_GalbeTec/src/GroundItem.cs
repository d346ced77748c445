using System;
using System.Collections.Generic;
using Obverio.Shared;
using Godot;

/// <summary>
/// An item lying on the ground, pickable by walking over it.
///
/// Weapons show the same picture the bag grid shows, and the same grade tint, so
/// a dropped weapon is recognised the moment it hits the ground. Everything
/// else keeps its own ground.png, or the house marker while it waits for one.
/// </summary>
public partial class GroundItem : Node3D
{
    public const string Group = "ground_items";
    private const float Lifetime = 180f;
    private const float GroundLift = 0.035f;   // above the floor, against z-fighting
    private const float LabelHeight = 0.55f;
    private const float ProbeUp = 1.2f;   // large enough to look above a hilt
    private const float ProbeDown = 3.0f;
    private const int NameFont = 36;
    private const int OwnerFont = 30;
    private const float StandSink = 0.08f;   // fraction of height sunk, so it stands on
    // the floor line

    // 1.5m; at five metres a clicked monster lit up with a nearby item's name.
    private const float NearRange = 1.5f;
    private const float HoverPixels = 28f;   // close enough that the name is the item under the pointer
    private const float RevealSeconds = 3f;  // a pickup attempt names the labels for a short while

    private static readonly Color Grade = new Color(0.9f, 0.9f, 0.88f, 1f);

    public string ItemId { get; private set; }     // null for gold
    public int Count { get; private set; }
    public int Plus { get; private set; }
    public IReadOnlyList<ItemBonus> Bonuses { get; private set; } = Array.Empty<ItemBonus>();
    public string LootOwner { get; private set; } = "";
    public float OwnerLeft { get; private set; }
    public bool IsGold => ItemId == null;
    /// <summary>
    /// Only a single item with a plus or a bonus counts; any stack is never unique.
    /// </summary>
    public bool IsUnique => Count == 1 && (Plus > 0 || Bonuses.Count > 0);
    public int RemoteId { get; private set; }      // drops that belong to another hero
    public bool IsRemote => RemoteId != 0;
    /// <summary>
    /// Counts up from zero only when protection started at 45 seconds; a drop created with less
    /// left starts part way in.
    /// </summary>
    public float OwnerAge => LootOwnership.OwnerSeconds - OwnerLeft;      // seconds into the loot protection

    public void MakeRemote(int id) => RemoteId = id;

    // Gold drops carry no item id; their node is named "Gold".
    public static GroundItem Create(Node parent, Vector3 position, string itemId, int count,
                                    IReadOnlyList<ItemBonus> bonuses = null, int plus = 0,
                                    string owner = null, float ownerLeft = LootOwnership.OwnerSeconds)
    {
        // The node name falls back to "Gold" when there is no item id.
        var it = new GroundItem { ItemId = itemId, Count = count, Name = itemId ?? "Gold",
                                  Bonuses = bonuses ?? Array.Empty<ItemBonus>(), Plus = plus };
        parent.AddChild(it);
        it.GlobalPosition = position;
        // Build must run before SetLootOwner, which writes to the owner label that Build creates.
        it.Build();
        it.SetLootOwner(owner, ownerLeft);
        return it;
    }

    public void SetLootOwner(string owner, float secondsLeft)
    {
        // An empty owner or no time left clears protection, so OwnerLeft is never positive without
        // an owner.
        LootOwner = string.IsNullOrEmpty(owner) || secondsLeft <= 0f ? "" : owner;
        OwnerLeft = LootOwner.Length > 0 ? secondsLeft : 0f;
        _ownerLabel.Text = LootOwner;
        _ownerLabel.Visible = LootOwner.Length > 0;
    }

    private float _age;
    private bool _settled;   // probe once, at the first physics frame -- after _Ready,
                             // when the drop's spawn position has been assigned
    private Node3D _visual;
    private Label3D _ownerLabel;
    private Node3D _names;
    private float _revealLeft;
    private bool _standing;

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        _age += dt;
        // Only local drops time out here.
        if (_age >= Lifetime && !IsRemote)
        {
            QueueFree();
            return;
        }
        // When the countdown crosses zero the owner is cleared at once, hiding the owner label.
        if (OwnerLeft > 0f)
        {
            OwnerLeft -= dt;
            if (OwnerLeft <= 0f)
                SetLootOwner(null, 0f);
        }
        // Clamped at zero so the reveal check stays a plain positive test.
        _revealLeft = Mathf.Max(0f, _revealLeft - dt);
        UpdateNameVisibility();
    }

    /// <summary>
    /// Called when a pickup of this drop was attempted. Naming the drop for a
    /// few seconds answers without the player having to hover it.
    /// </summary>
    public void RevealName() => _revealLeft = RevealSeconds;

    /// <summary>
    /// Names show while the setting asks for them, while a pickup is pending,
    /// while the hero is close enough to pick from, or while the pointer is on
    /// the item. Hovering is distance in screen space -- close enough to be the
    /// same decision the eye makes, and it costs nothing.
    /// </summary>
    private void UpdateNameVisibility()
        => _names.Visible = GameplaySettings.ShowItemNames || _revealLeft > 0f || HeroNear() || MouseOver();

    private bool HeroNear()
    {
        var hero = Player.Current;
        if (hero == null || !GodotObject.IsInstanceValid(hero)) return false;
        var gap = hero.GlobalPosition - GlobalPosition;
        // Height is ignored, so a hero on a ledge above or below still counts as near within 1.5 m
        // horizontally.
        gap.Y = 0f;
        return gap.LengthSquared() <= NearRange * NearRange;
    }

    private bool MouseOver()
    {
        var camera = GetViewport().GetCamera3D();
        // A point behind the camera still unprojects to a screen position, so it has to be ruled
        // out first.
        if (camera == null || camera.IsPositionBehind(GlobalPosition)) return false;
        return camera.UnprojectPosition(GlobalPosition).DistanceSquaredTo(GetViewport().GetMousePosition())
            <= HoverPixels * HoverPixels;
    }

    public override void _PhysicsProcess(double delta)
    {
        // Settling happens once; later physics frames do nothing.
        if (_settled) return;
        _settled = true;
        SettleOnGround();
    }

    /// <summary>
    /// Drops arrive at their source's world Y. A ray from just above the item
    /// finds the floor under it, and the item is moved there; lying things
    /// tilt to the floor, standing things keep their yaw.
    /// </summary>
    private void SettleOnGround()
    {
        var query = PhysicsRayQueryParameters3D.Create(
            GlobalPosition + Vector3.Up * ProbeUp,
            GlobalPosition + Vector3.Down * ProbeDown, 1u);
        var seen = new Godot.Collections.Array<Rid>();
        Godot.Collections.Dictionary hit = null;
        // At most four bodies are stepped past; a fifth leaves the last hit a body, and the drop
        // keeps its height.
        for (var pass = 0; pass < 4; pass++)
        {
            hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
            // No hit within 1.2 m above and 3 m below leaves the drop where it spawned.
            if (hit.Count == 0) break;
            // Mobs and NPCs share the same mask; standing on a body is
            // not standing on the level, so the ray steps past it.
            if (hit["collider"].AsGodotObject() is not CharacterBody3D) break;
            seen.Add((Rid)hit["rid"]);
            query.Exclude = seen;
        }
        if (hit == null || hit.Count == 0 || hit["collider"].AsGodotObject() is CharacterBody3D)
            return;    // standing on a body hangs

        var point = (Vector3)hit["position"];
        var normal = ((Vector3)hit["normal"]).Normalized();
        // A wall is not a floor: geometry too steep to stand a drop on keeps
        // the height the drop arrived with.
        if (normal.Y < 0.5f)
            return;
        // The ray hit position is already on the floor; GroundLift on the plane mesh keeps it off
        // the surface.
        GlobalPosition = point;
        if (_standing) return;       // an upright thing keeps its spread yaw
        var spin = _visual.Rotation.Y;
        // Tilts up onto the floor normal after applying the seeded spin, so the yaw is kept
        // relative to the slope.
        _visual.Quaternion = new Quaternion(Vector3.Up, normal)
                           * new Quaternion(Vector3.Up, spin);
    }

    private void Build()
    {
        AddToGroup(Group);
        GameplaySettings.Load();
        var info = IsGold ? null : ItemDatabase.Get(ItemId);
        var texture = GroundIcon.Load(info);

        // The longer side of the picture gets the icon's size; the other keeps
        // the picture's aspect ratio.
        var side = GroundIcon.Size(info);
        // Height is clamped to at least one so a zero-height texture cannot divide by zero.
        var ratio = (float)texture.GetWidth() / Mathf.Max(1, texture.GetHeight());
        // For a 200×100 picture with side 0.34: ratio 2, size 0.34 × 0.17.
        var size = ratio >= 1f ? new Vector2(side, side / ratio)
                               : new Vector2(side * ratio, side);

        // Lit by nothing but its own picture.
        _standing = GroundIcon.Stands(info);
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoTexture = texture,
            AlbedoColor = GroundIcon.Tint(info) * new Color(Grade, GroundIcon.Opacity(info)),
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Linear,
        };
        // Translucent pictures draw with a depth pre-pass; opaque ones are cut
        // out at half alpha.
        if (material.AlbedoColor.A < 1f)
            material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
        else
        {
            material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
            material.AlphaScissorThreshold = 0.5f;
        }

        // Lying items turn per item; the spin is seeded once and rotates about
        // world up. PlaneMesh faces +Y, the way a drop rests on the floor.
        _visual = new Node3D { Rotation = new Vector3(0f, GD.Randf() * Mathf.Tau, 0f) };
        if (_standing)
        {
            // A dropped ring should be identifiable from behind the monster,
            // not as an empty disc seen edge-on. The yaw spin belongs to the
            // visual node; billboarding the inner mesh about the vertical axis
            // keeps both readable.
            material.BillboardMode = BaseMaterial3D.BillboardModeEnum.FixedY;
            material.BillboardKeepScale = true;
            _visual.AddChild(new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = size },
                Position = new Vector3(0f, size.Y * 0.5f - StandSink * size.Y, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = material,
            });
            // The contact shadow is slightly wider than the picture.
            _visual.AddChild(GroundContact.CreateShadow(size.X * 1.05f));
        }
        else
        {
            _visual.AddChild(new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = size },
                Position = new Vector3(0f, GroundLift, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = material,
            });
        }
        AddChild(_visual);

        // Gold has no item info, so its colour and label are fixed here and info is only read for
        // items.
        var nameColor = IsGold ? new Color("ffd24a")
                      : GameBootstrap.ToGodot(info.Color);
        // A stack shows its count and hides any plus; the plus only shows on a single item.
        var label = IsGold ? TKeys.Tr("ITEM_GOLD")
                  : Count > 1 ? $"{TKeys.Tr(info.NameKey)} x{Count}"
                  : Plus > 0 ? $"{TKeys.Tr(info.NameKey)} +{Plus}"
                  : TKeys.Tr(info.NameKey);
        // The names live under their own node so _Process can hide exactly what
        // the setting and the hover rule say to hide, and nothing else.
        _names = new Node3D { Position = new Vector3(0f, LabelHeight, 0f), Visible = false };
        AddChild(_names);
        var nameLabel = new Label3D
        {
            Text = label,
            Modulate = Bonuses.Count > 2 ? new Color("ffd24a")
                     : Bonuses.Count > 0 ? new Color("8fc8ff")
                     : nameColor.Lightened(0.35f),
        };
        NameTag.Style(nameLabel);
        nameLabel.FontSize = NameFont;
        nameLabel.OutlineSize = 6;
        _names.AddChild(nameLabel);

        // The loot owner's name, shown under the item's name while protection lasts.
        _ownerLabel = new Label3D { Modulate = new Color("d8d0c0"), Visible = false, Offset = new Vector2(0f, -36f) };
        NameTag.Style(_ownerLabel);
        _ownerLabel.FontSize = OwnerFont;
        _ownerLabel.OutlineSize = 5;
        _names.AddChild(_ownerLabel);

        // A body on its own layer that detects nothing itself.
        var body = new StaticBody3D { CollisionLayer = 4, CollisionMask = 0 };   // layer 3
        body.AddChild(new CollisionShape3D
        {
            Shape = new SphereShape3D { Radius = 0.6f },
            Position = new Vector3(0f, 0.25f, 0f),
        });
        AddChild(body);
    }
}
