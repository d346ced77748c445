using Godot;
using GalbeTec;

/// <summary>
/// Debug aid (OBVERIO_MODELS, debug builds only): lines up the given character
/// models as a row next to the start point and plays the named clip on loop,
/// so scale, facing and animation can be checked quickly.
///   OBVERIO_MODELS=res://assets/characters/Wolf.glb,res://assets/characters/Deer.glb
///   OBVERIO_MODELANIM=Attack   (default Idle)
///   OBVERIO_MODELDEBUG=1       print some bone positions shortly after startup
///   OBVERIO_MODELDEBUG=2       print the model's node tree
///   OBVERIO_MODELH=2.2         target height
/// </summary>
public static class ModelPreview
{
    public static void RunIfRequested(Node parent, Terrain3D terrain, Vector3 center)
    {
        string models = DebugEnv.Get("OBVERIO_MODELS");
        if (!OS.IsDebugBuild() || models.Length == 0)
        {
            return;
        }
        float height = float.TryParse(DebugEnv.Get("OBVERIO_MODELH"),
            System.Globalization.CultureInfo.InvariantCulture, out float h) ? h : 2.2f;
        string wanted = DebugEnv.Get("OBVERIO_MODELANIM");
        string clip = wanted != null && wanted.Length > 0 ? wanted : "Idle";
        string[] paths = models.Split(',');
        for (int i = 0; i < paths.Length; i++)
        {
            Node3D holder = new Node3D { Name = "Preview_" + paths[i] };
            // The row is centred on center.X with a spacing of 1.5 times the height; three models
            // at 2.2 sit at -3.3, 0 and 3.3.
            float x = center.X + ((i - (paths.Length - 1) * 0.5f) * height * 1.5f);
            float z = center.Z - 4f;
            holder.Position = new Vector3(x, TerrainBuilder.HeightAt(terrain, new Vector3(x, 0f, z)), z);
            parent.AddChild(holder);
            // A bare name is turned into a .glb path under the characters folder.
            ModelInstance instance = CharacterModel.Create(holder,
                paths[i].StartsWith("res://") ? paths[i] : "res://assets/characters/" + paths[i] + ".glb",
                height, false);
            // Resets the facing so every model starts the same way, unless OBVERIO_MODELYAW
            // overrides it below.
            instance.Root.Rotation = new Vector3(0f, 0f, 0f);
            AnimationPlayer player = instance.Root.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
            if (player == null)
            {
                GD.Print($"[MODEL] {paths[i]}: keine Animation");
                continue;
            }
            if (DebugEnv.Get("OBVERIO_MODELDEBUG") == "1" && instance.Root.FindChildren("*", "Skeleton3D", true, false).Count > 0)
            {
                Skeleton3D skeleton = (Skeleton3D)instance.Root.FindChildren("*", "Skeleton3D", true, false)[0];
                string modelName = paths[i];
                // Bone poses are read after half a second, giving the first animation frames time
                // to apply.
                parent.GetTree().CreateTimer(0.5).Timeout += () =>
                {
                    foreach (string bone in new[] { "mixamorig_Hips", "mixamorig_Head", "mixamorig_LeftFoot", "mixamorig_LeftArm" })
                    {
                        int index = skeleton.FindBone(bone);
                        if (index >= 0)
                        {
                            // The bone origin is in skeleton space, so it is moved into world
                            // space before its height above the holder is measured.
                            Vector3 global = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index).Origin;
                            GD.Print($"[MODELBONE] {modelName} {bone} {skeleton.GetBoneGlobalPose(index).Origin} world-Höhe über Boden {global.Y - holder.GlobalPosition.Y:0.000}");
                        }
                    }
                };
            }
            // OBVERIO_MODELDEBUG=2: the whole subtree with rotation, scale and
            // position.
            if (DebugEnv.Get("OBVERIO_MODELDEBUG") == "2")
            {
                Dump(instance.Root, 0, paths[i]);
            }
            string[] clips = player.GetAnimationList();
            GD.Print($"[MODEL] {paths[i]}: " + string.Join(",", clips));
            // If the requested clip is missing, the first clip is used; with no clips nothing
            // plays.
            string chosen = player.HasAnimation(clip) ? clip
                : clips.Length == 0 ? null : clips[0];
            // Each model gets a distinct seed starting at 1.
            AnimalMotion.TryAttach(instance.Root, (ulong)i + 1, paths[i]);
            if (float.TryParse(DebugEnv.Get("OBVERIO_MODELYAW"),
                System.Globalization.CultureInfo.InvariantCulture, out float yawDeg))
            {
                instance.Root.Rotation = new Vector3(0f, Mathf.DegToRad(yawDeg), 0f);
            }
            // OBVERIO_ANIMALACT=1 lets AnimalMotion choose the clips instead of
            // holding one loop.
            if (DebugEnv.Get("OBVERIO_ANIMALACT").Length > 0)
            {
                // The loop below would override the clips AnimalMotion picks, so it is skipped.
                continue;
            }
            if (chosen != null)
            {
                player.GetAnimation(chosen).LoopMode = Animation.LoopModeEnum.Linear;
                player.Play(chosen);
            }
        }
    }

    private static void Dump(Node node, int depth, string label)
    {
        // Depth is capped at 6, and at 3 below a skeleton, so bone attachments do not flood the
        // log.
        if (depth > 6 || (node is Skeleton3D && depth > 3))
        {
            return;
        }
        if (node is Node3D spatial)
        {
            GD.Print($"[MODELTREE] {label} {new string(' ', depth * 2)}{node.Name} ({node.GetClass()}) rot={spatial.Rotation} scale={spatial.Scale} pos={spatial.Position}");
        }
        foreach (Node child in node.GetChildren())
        {
            Dump(child, depth + 1, label);
        }
    }
}
