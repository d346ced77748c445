using System.Collections.Generic;
using Godot;

/// <summary>
/// Wo der Knochen eines Skeletts liegt und wie groß — beides am Skelett selbst gemessen.
/// Eine Werkzeughaltung (<see cref="GearFitData.PoseInfo"/>) legt Tilt und Lift einmal fest;
/// die Stellung am Knochen muss dann für jedes Knochengerüst stimmen. Kalibrierte Modelle
/// werden dazu auf den Schaufiguren-Bezug umgerechnet; wo ein Gerüst nicht gemessen werden
/// kann, gilt der Datensatz unverändert.
/// </summary>
public static class HeroGearCalibration
{
    /// <summary>Szene des Schaufiguren-Bezugs.</summary>
    private static string ReferencePath => GearFitData.CalibrationReference;
    /// <summary>
    /// Measurements are cached per bone name. A failed measurement is not stored, so it is tried
    /// again the next time.
    /// </summary>
    private static readonly Dictionary<string, (Basis Basis, float Size)> ReferenceCache = new();

    /// <summary>
    /// Die Stellung, die den Knochen des Skeletts auf Stellung und Größe des Schaufiguren-Bezugs
    /// bringt. Modelle ohne Kalibrierung (<see cref="GearFitData.IsCalibrated"/>) und nicht
    /// messbare Knochen bleiben unverändert.
    /// </summary>
    public static Transform3D For(Node modelRoot, Skeleton3D skeleton, string bone)
    {
        var instance = InstanceRoot(modelRoot, skeleton);
        if (instance == null || !GearFitData.IsCalibrated(instance.SceneFilePath))
            return Transform3D.Identity;
        var mine = Measure(skeleton, instance, bone);
        var yours = Reference(bone);
        if (mine == null || yours == null) return Transform3D.Identity;
        // This rotation maps this skeleton's bone frame onto the reference bone frame. Both frames
        // are orthonormalized, so the rotation holds no scale.
        var fix = mine.Value.Basis.Inverse() * yours.Value.Basis;
        // Sizes are relative to the hip-to-head distance. For example, a reference of 0.08 against
        // a measured 0.10 gives a factor of 0.8.
        float size = yours.Value.Size / mine.Value.Size;
        if (DebugEnv.Get("OBVERIO_GEARDEBUG") == "1")
            GD.Print($"[GEAR] {instance.SceneFilePath} {bone}: Drehung "
                     + $"{Mathf.RadToDeg(fix.GetRotationQuaternion().GetAngle()):0} Grad, "
                     + $"Größe x{size:0.000}");
        // Only rotation and scale are corrected. The origin stays at the bone.
        return new Transform3D(fix.Scaled(Vector3.One * size), Vector3.Zero);
    }

    /// <summary>Die Knotenwurzel des Modells, die am Skelett hängt.</summary>
    private static Node3D InstanceRoot(Node modelRoot, Node node)
    {
        while (node != null && node.GetParent() != modelRoot) node = node.GetParent();
        return node as Node3D;
    }

    /// <summary>
    /// Stellung und Länge eines Knochens am Schaufiguren-Skelett, einmal geladen und gemerkt.
    /// </summary>
    private static (Basis Basis, float Size)? Reference(string bone)
    {
        if (ReferenceCache.TryGetValue(bone, out var known)) return known;
        var scene = GD.Load<PackedScene>(ReferencePath);
        var trial = scene?.Instantiate<Node3D>();
        if (trial == null) return null;
        Skeleton3D skeleton = null;
        foreach (Node n in trial.FindChildren("*", nameof(Skeleton3D), true, false))
        { skeleton = (Skeleton3D)n; break; }
        var measured = skeleton == null ? null : Measure(skeleton, trial, bone);
        // The temporary instance is freed right away because it is used only for measuring.
        trial.Free();
        if (measured is { } m) ReferenceCache[bone] = m;
        return measured;
    }

    /// <summary>Stellung und Länge eines Knochens in Ruhelage, bis zur Modellwurzel gerechnet;
    /// die Länge ist auf den Abstand von Hüfte und Kopf bezogen.</summary>
    private static (Basis Basis, float Size)? Measure(Skeleton3D skeleton, Node3D instance, string bone)
    {
        int i = skeleton.FindBone(bone);
        int hips = skeleton.FindBone("mixamorig_Hips");
        int head = skeleton.FindBone("mixamorig_Head");
        if (i < 0 || hips < 0 || head < 0) return null;
        var local = Transform3D.Identity;
        Node node = skeleton;
        // Transforms from the skeleton up to and including the instance node are accumulated, so
        // the measurement is independent of where the model sits in the world.
        while (node != null)
        {
            if (node is Node3D n3) local = n3.Transform * local;
            if (node == instance) break;
            node = node.GetParent();
        }
        var global = local * skeleton.GetBoneGlobalRest(i);
        float size = (local * skeleton.GetBoneGlobalRest(head)).Origin
                     .DistanceTo((local * skeleton.GetBoneGlobalRest(hips)).Origin);
        // A hip-to-head distance of zero gives null, which avoids dividing by zero. The bone's X
        // scale divided by that distance normalizes for model size.
        return size > 0 ? (global.Basis.Orthonormalized(), global.Basis.Scale.X / size) : null;
    }
}
