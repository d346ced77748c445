/*
 * Places quest-giver figures into the world and wires each one to the quest and stat state. Create
 * records the spot, skips kinds that are not released by returning null, snaps the node to the
 * terrain height and then builds the model, optional idle animator, name label, floor ring, quest
 * marker, collision capsule and speech. The marker listens to both Quests.Changed and
 * Stats.Changed from Build until _ExitTree removes the handlers. Interact sends the talk to the
 * server or to local quest logic, then raises the static Interacted event with the NPC.
 */
using System;
using Obverio.Shared;
using Godot;
using GalbeTec;

public partial class Npc : Node3D
{
    public const string Group = "npcs";
    /// <summary>
    /// Bit 3 (value 8) is layer 4 in Godot's one-based numbering.
    /// </summary>
    public const uint Layer = 1 << 3;

    /// <summary>
    /// Model height, which also sets the label offsets: the name at 1.66 and the marker at 2.36.
    /// </summary>
    const float Height = 1.26f;

    // Modell je Rolle; ein Katalogeintrag geht vor.
    static string ModelFor(NpcKind kind) => NpcDatabase.For(kind)?.Model is { Length: > 0 } m ? m : kind switch
    {
        NpcKind.Merchant => "res://assets/npcs/haendlerin.glb",
        NpcKind.Blacksmith => "res://assets/npcs/schmied.glb",
        NpcKind.Storekeeper => "res://assets/npcs/lagerverwalter.glb",
        NpcKind.Biologist => "res://assets/npcs/biologe.glb",
        NpcKind.Teacher => "res://assets/npcs/lehrer.glb",
        NpcKind.Angler => "res://assets/npcs/angler.glb",
        _ => "res://assets/npcs/general.glb",
    };

    public NpcKind Kind { get; protected set; }
    Label3D _marker;

    /// <summary>
    /// Static event: one subscription receives interactions from every NPC.
    /// </summary>
    public static event Action<Npc> Interacted;

    /// <summary>
    /// Without these removals, the session events would keep calling RefreshMarker on a node that
    /// has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        GameSession.Quests.Changed -= RefreshMarker;
        GameSession.Stats.Changed -= RefreshMarker;
    }

    public static Npc Create(Node parent, Terrain3D terrain, Vector3 position, float yaw,
                             NpcKind kind, string nameKey, Color color)
    {
        // The spot is noted before the release check, so unreleased kinds are recorded too.
        NpcSpotBaker.Note(kind, position);
        // Nicht freigegebene Gestalten werden nicht gesetzt.
        if (!NpcDatabase.IsReleased(kind)) return null;
        Npc npc = new() { Kind = kind, Name = kind.ToString() };
        parent.AddChild(npc);
        // The incoming Y is ignored; the height comes from the terrain at X/Z.
        npc.Position = new Vector3(position.X, TerrainBuilder.HeightAt(terrain, position), position.Z);
        npc.Rotation = new Vector3(0f, yaw, 0f);
        // A non-empty catalog name key wins over the nameKey argument.
        npc.Build(NpcDatabase.For(kind)?.NameKey is { Length: > 0 } key ? key : nameKey, color);
        return npc;
    }

    // Offline ist das in-process, online ein Auftrag an den Server.
    public virtual void Interact()
    {
        if (Online.Active) Online.Send(new QuestTalkMsg { Npc = Kind.ToString() });
        else GameSession.Quests.OnTalk(Kind);
        Interacted?.Invoke(this);
    }

    // Statusmarker ueber dem Namen: ! wenn ein Auftrag bereitliegt, ? wenn einer
    // zur Abgabe bereitsteht.
    void RefreshMarker()
    {
        int level = GameSession.Stats.Level;
        bool ready = false, available = false;
        // A quest ready for turn-in outranks an available one. One Ready and one Available quest
        // therefore show "?" in the lighter yellow.
        foreach (QuestInfo q in QuestDatabase.For(Kind))
        {
            QuestStatus status = GameSession.Quests.StatusOf(q, level);
            ready |= status == QuestStatus.Ready;
            available |= status == QuestStatus.Available;
        }
        _marker.Visible = ready || available;
        _marker.Text = ready ? "?" : "!";
        _marker.Modulate = ready ? new Color("ffe066") : new Color("ffd24a");
    }

    void Build(string nameKey, Color color)
    {
        AddToGroup(Group);

        string model = ModelFor(Kind);

        NpcKind k = Kind;
        // The fire flag is set only for these five kinds.
        bool fire = k == NpcKind.Teacher || k == NpcKind.Angler || k == NpcKind.Elder || k == NpcKind.Pioneer || k == NpcKind.Rebirth;
        ModelInstance visual = CharacterModel.Create(this, model, Height, false, null, fire);
        FigureStyle.Apply(visual.Root, GroundContact.FigureGrade);

        // Grundhaltung: die NPC stehen.
        visual.Animator?.SetMoving(false);

        // Zufaellige Standgesten, wenn das Modell einen AnimationPlayer mitbringt.
        if (visual.Root.FindChild("AnimationPlayer", recursive: true, owned: false) is AnimationPlayer ap)
        {
            // The animator is added only when the model contains an AnimationPlayer. owned: false
            // lets the search reach nodes inside the instanced model scene.
            NpcAnimator b = new() { Name = "NpcAnimator" };
            AddChild(b);
            b.Setup(ap);
        }

        Label3D names = new()
        {
            Text = TKeys.Tr(nameKey),
            Position = new Vector3(0f, Height + 0.4f, 0f),
            PixelSize = 0.0035f,
            FontSize = 48,
            OutlineSize = 10,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            Modulate = color.Lightened(0.4f),
        };
        AddChild(names);

        // Farbiger Ring am Boden um den Stand.
        MeshInstance3D disc = new()
        {
            Mesh = new TorusMesh { InnerRadius = 0.8f, OuterRadius = 0.98f, Rings = 40, RingSegments = 6 },
            Scale = new Vector3(1f, 0.05f, 1f), Position = new Vector3(0f, 0.08f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // Unshaded keeps the ring at exactly this color regardless of lighting.
        disc.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = color,
        };
        AddChild(disc);

        // The marker starts hidden; RefreshMarker alone decides whether it shows.
        _marker = new Label3D { Position = new Vector3(0f, Height + 1.1f, 0f),
            PixelSize = 0.012f, FontSize = 64, OutlineSize = 14,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, Visible = false };
        AddChild(_marker);
        // The subscriptions come after _marker exists because RefreshMarker writes to it. The
        // direct call sets the initial state.
        GameSession.Quests.Changed += RefreshMarker;
        GameSession.Stats.Changed += RefreshMarker;
        RefreshMarker();

        // Mask 0: the body detects nothing itself and is only found on its layer.
        StaticBody3D body = new() { CollisionLayer = Layer, CollisionMask = 0 };
        // Centered at 0.63 with height 1.76, the capsule spans from about -0.25 to 1.51.
        body.AddChild(new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = 0.85f, Height = 1.76f },
            Position = new Vector3(0f, 0.63f, 0f),
        });
        AddChild(body);

        NpcSpeech.Attach(this);
    }
}
