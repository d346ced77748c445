using System.Collections.Generic;
using Godot;

/// <summary>One model instance: the visible root for placement and its animation player.</summary>
public sealed record ModelInstance(Node3D Root, CharacterAnimator? Animator);

/// <summary>Loads a character or NPC model, scales it to a target height and prepares a
/// shared idle animation. Static models (enemies) come without an animation player.</summary>
public static class CharacterModel
{
    const float MinPlausibleHeight = 0.2f;
    /// <summary>Feet stand on the floor; the soles hover above the lowest joint (the toe
    /// bone) by about this fraction of the model height: laser sample 5 cm at scale 1.</summary>
    internal const float BoneFootLift = 0.055f;
    /// <summary>Fraction of the mesh height by which the lowest bone may sit above the
    /// lowest mesh point before the bones decide where the feet are.</summary>
    const float BoneMismatch = 0.2f;

    /// <param name="sharedIdle">Add the clips of the human character, among them Idle_10.</param>
    /// <param name="tint">Optional color for props (altar shrine states).</param>
    /// <param name="measureBones">Measure height from skeleton bones, not vertices (loose
    /// crate meshes span the whole crate, crouching bones do not span the fox).</param>
    public static ModelInstance Create(Node parent, string scenePath, float targetHeight,
        bool sharedIdle = false, Color? tint = null, bool measureBones = false)
    {
        // The extra root carries scale and facing so the instance keeps its own offset for lifting
        // the feet onto the floor.
        var root = new Node3D { Name = "Model" };
        var instance = GD.Load<PackedScene>(scenePath).Instantiate<Node3D>();
        root.AddChild(instance);
        parent.AddChild(root);

        (float height, float lowest, bool fromBones) = Measure(root, instance, measureBones);
        // Uniform scale to the target: a measured height of 1.8 with target 0.9 gives scale 0.5.
        // Measure never returns zero height, so this never divides by zero.
        root.Scale = Vector3.One * (targetHeight / height);
        if (DebugEnv.Get("OBVERIO_MODELDEBUG") == "1")
        {
            GD.Print($"[MODEL] {scenePath}: Höhe {height:0.000}, unten {lowest:0.000}, "
                + $"aus Knochen {fromBones}, Maßstab {targetHeight / height:0.000}");
            ReportFeet(root, scenePath);
        }
        // bone sets stop at the soles: animations move them, so the lift is a constant
        // fraction of the height, not a measured distance to the end of the toes
        instance.Position = Vector3.Up * (-lowest + (fromBones ? height * BoneFootLift : 0f));
        // Turned half a turn about Y so the model faces the other way along Z.
        root.Rotation = new Vector3(0f, Mathf.Pi, 0f);

        // Paint runs before the armor is shown and before animations are added; it only swaps
        // materials.
        if (tint is Color t) Paint(instance, t);
        // armor stays visible in every city; chest and legs follow what the player wears
        ArmorFit.Show(instance);

        // Models without a player still get a CharacterAnimator, built with null.
        var animator = instance.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
        if (sharedIdle && animator != null) AddSharedIdle(animator, scenePath);
        return new ModelInstance(root, new CharacterAnimator(animator));
    }

    /// Foot position under the feet bone; trim BoneFootLift if shoes float or clip.
    static void ReportFeet(Node3D root, string scenePath)
    {
        // One-second repeating timer, so the feet are reported in the animated pose, not only at
        // load.
        var timer = new Godot.Timer { WaitTime = 1.0, Autostart = true };
        root.AddChild(timer);
        timer.Timeout += () =>
        {
            foreach (Node child in root.FindChildren("*", "Skeleton3D", true, false))
            {
                var skeleton = (Skeleton3D)child;
                int toe = skeleton.FindBone("mixamorig_LeftToeBase");
                // Breaks after the first skeleton either way; only one skeleton is ever reported.
                if (toe < 0) break;
                var ground = root.GetParent() as Node3D;
                if (ground == null) break;
                float foot = (skeleton.GlobalTransform
                    * skeleton.GetBoneGlobalPose(toe)).Origin.Y - ground.GlobalPosition.Y;
                float hips = (skeleton.GlobalTransform
                    * skeleton.GetBoneGlobalPose(skeleton.FindBone("mixamorig_Hips"))).Origin.Y
                    - ground.GlobalPosition.Y;
                GD.Print($"[FEET] {scenePath}: Zehe {foot:0.00} m, Hüfte {hips:0.00} m über dem Fußpunkt");
                break;
            }
        };
    }

    /// <summary>Replaces the material colors of a loaded model instance, for example
    /// for the shrine states of the bonfire.</summary>
    static void Paint(Node3D instance, Color color)
    {
        foreach (Node node in instance.FindChildren("*", "MeshInstance3D", true, false))
        {
            var mesh = (MeshInstance3D)node;
            for (int i = 0; i < mesh.GetSurfaceOverrideMaterialCount(); i++)
            {
                // Only surfaces whose mesh material is a BaseMaterial3D are painted; the duplicate
                // keeps the shared mesh resource untouched.
                if (mesh.Mesh.SurfaceGetMaterial(i) is not BaseMaterial3D source) continue;
                var material = (BaseMaterial3D)source.Duplicate();
                // the texture carries its own colors; drop it or it ignores the paint
                material.AlbedoTexture = null;
                material.AlbedoColor = color;
                mesh.SetSurfaceOverrideMaterial(i, material);
            }
        }
    }

    /// The shared idle comes from the human character that carries the full movement set.
    const string IdleSourcePath = "res://assets/characters/krieger.glb";
    const string IdleName = "Idle_10";
    /// <summary>
    /// Loaded on first use and kept for the process; every model with sharedIdle gets the same
    /// Animation objects.
    /// </summary>
    static Dictionary<string, Animation>? _sharedClips;

    static void AddSharedIdle(AnimationPlayer player, string scenePath)
    {
        if (_sharedClips == null)
        {
            _sharedClips = new Dictionary<string, Animation>();
            var source = GD.Load<PackedScene>(IdleSourcePath).Instantiate<Node3D>();
            if (source.FindChild("AnimationPlayer", true, false) is AnimationPlayer sourcePlayer)
                foreach (string name in sourcePlayer.GetAnimationList())
                    // RESET is a mixer-owned clip and cannot be added by name
                    if (name != "RESET")
                        _sharedClips[name] = sourcePlayer.GetAnimation(name);
            // The source scene is only read for its clips and freed right away; the clips stay
            // referenced in the dictionary.
            source.Free();
        }
        // Clips go into the default library, named by the empty string, which is created if the
        // model has none.
        var library = player.GetAnimationLibrary("");
        if (library == null)
        {
            library = new AnimationLibrary();
            player.AddAnimationLibrary("", library);
        }
        foreach ((string name, Animation clip) in _sharedClips)
            if (!library.HasAnimation(name)) library.AddAnimation(name, clip);
        // Riding clips are added after the shared ones and do replace same-named clips.
        AddRidingClips(library, scenePath);
    }

    /// <summary>Names the clip set that belongs to this model's character sheet: the
    /// rider loads the model's own sheet, so a horse never handles a foreign body.</summary>
    static string RidingRig(string scenePath)
    {
        string name = scenePath.GetFile().GetBaseName();
        // kaempfer.obj / kaempfer_skeleton.glb share the body of kaempfer_new.glb;
        // plate_armor.glb and plate_skeleton.obj are krieger_armored.obj's parts,
        // krieger_*.glb the same skeleton with one variant texture each
        if (name.StartsWith("kaempfer")) return "kaempfer";
        // Checked after the "kaempfer" prefix; "krieger" alone, without underscore, falls through
        // to the default.
        if (name.StartsWith("krieger_")) return "plate";
        if (name.StartsWith("ninja")) return "ninja";
        if (name.StartsWith("magier")) return "magier";
        if (name.StartsWith("totenbeschwoerer")) return "totenbeschwoerer";
        return "krieger";
    }

    static readonly Dictionary<string, Dictionary<string, Animation>> _ridingClips = new();

    /// <summary>Adds the model's own set of riding movements. Each set is loaded once and
    /// shared; the Mixamo names repeat between armors, so they are removed first.</summary>
    static void AddRidingClips(AnimationLibrary library, string scenePath)
    {
        string rig = RidingRig(scenePath);
        // A missing clip file still stores an empty set, so the lookup is not repeated for that
        // rig.
        if (!_ridingClips.TryGetValue(rig, out var loaded))
        {
            loaded = new Dictionary<string, Animation>();
            _ridingClips[rig] = loaded;
            string clipsPath = $"res://assets/characters/reiter_clips_{rig}.glb";
            if (ResourceLoader.Exists(clipsPath))
            {
                var source = GD.Load<PackedScene>(clipsPath).Instantiate<Node3D>();
                if (source.FindChild("AnimationPlayer", true, false) is AnimationPlayer sourcePlayer)
                    foreach (string name in sourcePlayer.GetAnimationList())
                        if (name != "RESET") loaded[name] = sourcePlayer.GetAnimation(name);
                source.Free();
            }
        }
        foreach ((string name, Animation clip) in loaded)
        {
            // Removed and re-added, so the rig's own clip wins over any same-named shared clip.
            if (library.HasAnimation(name)) library.RemoveAnimation(name);
            library.AddAnimation(name, clip);
        }
    }

    /// <summary>Recolors a model through every material primary color: diffuse, emission
    /// and reflected light. Used to color-code the monsters of the highest dungeon level.</summary>
    public static void Tint(Node3D root, Color tint)
    {
        foreach (Node node in root.FindChildren("*", "MeshInstance3D", true, false))
        {
            var instance = (MeshInstance3D)node;
            for (int surface = 0; surface < instance.GetSurfaceOverrideMaterialCount(); surface++)
            {
                // GetActiveMaterial also returns an existing override, so repeated tints multiply:
                // two tints of 0.5 give 0.25.
                if (instance.GetActiveMaterial(surface) is not StandardMaterial3D source) continue;
                var material = (StandardMaterial3D)source.Duplicate();
                // Component-wise multiply; a white tint leaves the color unchanged.
                material.AlbedoColor *= tint;
                if (material.EmissionEnabled) material.Emission *= tint;
                instance.SetSurfaceOverrideMaterial(surface, material);
            }
        }
    }

    /// <summary>Lowest and highest height of every mesh point, in the model's own coordinates.</summary>
    static (float height, float lowest, bool fromBones) Measure(Node3D root, Node3D instance,
        bool bonesFirst)
    {
        // All bounds are taken in root space, so the scale and rotation of root cancel out.
        Transform3D inverse = root.GlobalTransform.AffineInverse();
        float low = float.MaxValue, high = float.MinValue;
        foreach (Node node in instance.FindChildren("*", "MeshInstance3D", true, false))
        {
            var mesh = (MeshInstance3D)node;
            Aabb box = inverse * mesh.GlobalTransform * mesh.GetAabb();
            low = Mathf.Min(low, box.Position.Y);
            high = Mathf.Max(high, box.End.Y);
        }
        // a zero mesh height would divide the whole model by zero and scale it to nothing;
        // models under 20 cm are not characters either, those are bone-measured below
        if (!bonesFirst && high - low >= MinPlausibleHeight)
        {
            float? soleBone = LowestBone(root);
            // If the lowest bone sits more than a fifth of the mesh height above the lowest point,
            // the feet come from the bone: mesh 0 to 2, bone at 0.5 gives floor 0.5 − 0.11 = 0.39.
            if (soleBone is float sole && sole - low > (high - low) * BoneMismatch)
                return (high - low, sole - (high - low) * BoneFootLift, false);
            return (high - low, low, false);
        }
        // Reached when bones were requested or the mesh is under 20 cm; bone rest poses decide
        // height and floor.
        low = float.MaxValue; high = float.MinValue;
        foreach (Node child in instance.FindChildren("*", "Skeleton3D", true, false))
        {
            var skeleton = (Skeleton3D)child;
            Transform3D toGround = inverse * skeleton.GlobalTransform;
            for (int i = 0; i < skeleton.GetBoneCount(); i++)
            {
                float y = (toGround * skeleton.GetBoneGlobalRest(i).Origin).Y;
                low = Mathf.Min(low, y);
                high = Mathf.Max(high, y);
            }
        }
        // No skeleton or a flat one falls back to height 1 at floor 0, keeping the scale finite.
        return high > low ? (high - low, low, true) : (1f, 0f, false);
    }

    /// <summary>Lowest rest-pose joint of the first skeleton, in model coordinates.</summary>
    static float? LowestBone(Node3D root)
    {
        Transform3D inverse = root.GlobalTransform.AffineInverse();
        float? low = null;
        foreach (Node child in root.FindChildren("*", "Skeleton3D", true, false))
        {
            var skeleton = (Skeleton3D)child;
            Transform3D toModel = inverse * skeleton.GlobalTransform;
            for (int i = 0; i < skeleton.GetBoneCount(); i++)
            {
                float y = (toModel * skeleton.GetBoneGlobalRest(i).Origin).Y;
                // Null until the first bone; a model without bones returns null and keeps its mesh
                // floor.
                low = low == null ? y : Mathf.Min(low.Value, y);
            }
        }
        return low;
    }
}
