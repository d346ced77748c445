using System.Globalization;
using Godot;

/// <summary>
/// Ausrüstung auf dem Helden: am Knochen statt am Node-Ursprung.
/// Position und Drehung liefert die Werkzeughaltungs-Messung aus <see cref="GearFitData"/>.
/// </summary>
public static class HeroGear
{
    private static readonly Quaternion MannequinRightHand = new Quaternion(-0.0426f, -0.9018f, 0.0131f, -0.4299f).Normalized();
    private static readonly Quaternion MannequinLeftHand = new Quaternion(-0.046f, 0.9075f, -0.0183f, -0.4172f).Normalized();

    public sealed record GearPiece(
        string ModelPath, string Bone, Vector3 Palm, Vector3 Grip, float Tilt, float Scale,
        Vector3? OffHandGrip = null, Color? Mist = null, float Lift = 0f);

    /// <summary>
    /// Ein Waffenpaar kommt als je eine Einhandwaffe in beide Hände.
    /// </summary>
    public static bool IsPair(ItemInfo info) => info != null
        && info.Slot == ItemSlot.Weapon && info.Kind == WeaponKind.Pair;

    /// <summary>
    /// Wo und wie ein Stück am Körper ansetzt: Waffen nach der Werkzeughaltung ihrer Art,
    /// Rüstung am Rüstungsknochen. Zweihandwaffen bekommen zusätzlich den Griff der Zweithand.
    /// leftHand: dasselbe Stück an der linken Hand (Dualwield-Off-Hand).
    /// </summary>
    public static GearPiece For(ItemInfo info, bool leftHand = false)
    {
        if (info?.Model == null) return null;
        var fit = GearFitData.Fit(info.Model);
        if (info.Slot == ItemSlot.Weapon)
        {
            // A weapon with no kind is held like a one-handed weapon.
            var wieldKind = info.Kind == WeaponKind.None ? WeaponKind.OneHand : info.Kind;
            var pose = GearFitData.Pose(wieldKind);
            // Probierwert der Haltung ohne Neubau: Neigung und Anhebung in Grad
            // (OBVERIO_GRIPPOSE=0,20)
            var posePatch = DebugEnv.Get("OBVERIO_GRIPPOSE").Split(',');
            // The override applies only when exactly two values parse as invariant-culture floats.
            // Anything else keeps the measured pose.
            if (posePatch is { Length: 2 }
                && float.TryParse(posePatch[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float pitch)
                && float.TryParse(posePatch[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float lift))
                pose = new GearFitData.PoseInfo(pose.Bone, pitch, lift);
            // The off-hand copy always goes to the left hand, whatever bone the pose names.
            string bone = leftHand ? "mixamorig_LeftHand" : pose.Bone;
            // Der Handteller ist für die rechte Hand gemessen; an der linken wird er gespiegelt.
            var palm = GearFitData.HandPalm;
            // The mirror test checks the final bone, so a pose that already names the left hand
            // also gets a mirrored palm.
            var palmHere = bone == "mixamorig_LeftHand"
                ? new Vector3(-palm.X, palm.Y, palm.Z)
                : palm;
            return new GearPiece(info.Model, bone, palmHere, fit.Grip, pose.Tilt, fit.Scale,
                info.Kind == WeaponKind.TwoHand ? fit.OffHandGrip : null, fit.Mist,
                leftHand && pose.Bone != "mixamorig_LeftHand" ? -pose.Lift : pose.Lift);
        }
        if (info.Slot == ItemSlot.Armor)
            return new GearPiece(info.Model, GearFitData.ArmorBone, GearFitData.ArmorPalm, fit.Grip, 0,
                fit.Scale);
        return null;
    }

    /// <summary>Hängt das Stück an den Knochen; liefert die Node, null wenn es nicht ginge.</summary>
    public static Node3D Attach(Node modelRoot, GearPiece piece)
    {
        Skeleton3D skeleton = null;
        // Only the first skeleton found under the model is used.
        foreach (Node n in modelRoot.FindChildren("*", nameof(Skeleton3D), true, false))
        { skeleton = (Skeleton3D)n; break; }
        var scene = GD.Load<PackedScene>(piece.ModelPath);
        // An error is reported and nothing is attached if there is no skeleton, no scene, or no
        // bone with the given name.
        if (skeleton == null || scene == null || skeleton.FindBone(piece.Bone) < 0)
        {
            GD.PrintErr($"HeroGear: {piece.ModelPath} nicht anlegbar (Knochen {piece.Bone})");
            return null;
        }
        var knochen = new BoneAttachment3D
        {
            Name = $"Gear_{piece.Bone}",
            BoneName = piece.Bone,
        };
        skeleton.AddChild(knochen);
        // Tilt turns about X, then lift about Z, then uniform scale is applied.
        var m = new Basis(Vector3.Right, Mathf.DegToRad(piece.Tilt))
            * new Basis(Vector3.Back, Mathf.DegToRad(piece.Lift))
            * Basis.FromScale(Vector3.One * piece.Scale);
        var gear = scene.Instantiate<Node3D>();
        // The offset places the model's grip point exactly on the palm. Subtracting the rotated
        // and scaled grip means m*Grip + offset lands on Palm.
        var setze = new Transform3D(m, piece.Palm - m * piece.Grip);
        // Das Schaufiguren-Skelett bekommt die feste Handkorrektur, andere Skelette die
        // gemessene Kalibrierung (HeroGearCalibration).
        gear.Transform = GameData.UseMannequin
            ? new Transform3D(new Basis(HandFix(piece.Bone)), Vector3.Zero) * setze
            : HeroGearCalibration.For(modelRoot, skeleton, piece.Bone) * setze;
        knochen.AddChild(gear);
        if (piece.Mist is Color c)
            gear.AddChild(WeaponFx.Mist(c, new Vector3(0.1f, 0f, 0f),
                new Vector3(0.22f, 0.45f, 0.08f)));
        if (piece.OffHandGrip is Vector3 other)
        {
            var tg = skeleton.GetNodeOrNull<TwoHandGrip>("TwoHandGrip");
            // There is one shared TwoHandGrip per skeleton, created on first use and looked up by
            // name.
            if (tg == null) { tg = new TwoHandGrip { Name = "TwoHandGrip" }; skeleton.AddChild(tg); }
            tg.Hold(gear, other);
        }
        return gear;
    }

    /// <summary>Feste Drehkorrektur der Hände am Schaufiguren-Skelett.</summary>
    private static Quaternion HandFix(string bone) => bone switch
    {
        "mixamorig_RightHand" => MannequinRightHand,
        "mixamorig_LeftHand" => MannequinLeftHand,
        _ => Quaternion.Identity,
    };

    /// <summary>
    /// Der Hand-Modifikator des Helden am ersten Skelett des Modells; wird bei Bedarf angelegt.
    /// </summary>
    public static HandGrip Hands(Node modelRoot)
    {
        foreach (Node n in modelRoot.FindChildren("*", nameof(Skeleton3D), true, false))
        {
            var skeleton = (Skeleton3D)n;
            // The modifier is reused by name, so repeated calls never add a second HandGrip.
            var grip = skeleton.GetNodeOrNull<HandGrip>("HandGrip");
            if (grip == null) { grip = new HandGrip { Name = "HandGrip" }; skeleton.AddChild(grip); }
            return grip;
        }
        return null;
    }

    /// <summary>Nimmt das Stück vom Körper (Verkauf, Ausrüstungstausch).</summary>
    public static void Detach(Node3D gear)
    {
        if (gear == null || !GodotObject.IsInstanceValid(gear)) return;
        // The gear's parent is the BoneAttachment3D created in Attach. Freeing that parent also
        // frees the gear.
        var knochen = gear.GetParent();
        if (knochen?.GetParent() is Skeleton3D sk)
            sk.GetNodeOrNull<TwoHandGrip>("TwoHandGrip")?.Release(gear);
        knochen?.QueueFree();
    }
}
