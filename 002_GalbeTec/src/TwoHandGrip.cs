using Godot;

/// <summary>
/// Die linke Hand am Griff des Waffenarms. Der Knochen-Attachment hält
/// die Waffe, die Hand des Arms bleibt leer — dieser Block setzt die linke Hand
/// hinzu, jede Welle neu: der Griff des Waffenarms bekommt seine Lage im Raum,
/// die Kette Schulter–Ellbogen–Hand zeigt auf denselben Punkt (Zweigelenk-IK).
/// Der Körper bleibt, was die Animation daraus macht.
/// </summary>
public partial class TwoHandGrip : SkeletonModifier3D
{
    private const string ArmBone = "mixamorig_LeftArm";
    private const string ForeArmBone = "mixamorig_LeftForeArm";
    private const string HandBone = "mixamorig_LeftHand";
    private const string WeaponHandBone = "mixamorig_RightHand";
    /// <summary>Der Strich vom Handgelenk zu den Knöcheln, am Rechner vermessen —
    /// der Knochen schaut aus dem Gelenk, die Lage am Knauf ist die des Knöchelsattels.</summary>
    private static readonly Vector3 PalmOffset = new Vector3(0.04f, 0.085f, 0f);

    public Node3D Weapon { get; private set; }
    private Vector3 _gripOnWeapon;
    private Skeleton3D _skeleton;
    private int _arm = -1, _foreArm = -1, _hand = -1, _weaponHand = -1;

    /// <summary>Die Waffe, an der der Knochen sie hält, und der Griffpunkt an ihr — was
    /// die Waffe schon mitbringt, sitzt in der rechten Hand.</summary>
    public void Hold(Node3D weapon, Vector3 gripOnWeapon)
    {
        Weapon = weapon;
        _gripOnWeapon = gripOnWeapon;
        Active = true;
    }

    public void Release(Node3D weapon)
    {
        if (Weapon == weapon)
        {
            Weapon = null;
            Active = false;
        }
    }

    public override void _ProcessModification()
    {
        // The weapon node can be freed while it is still assigned; this check stops the pass
        // without clearing Weapon.
        if (Weapon == null || !GodotObject.IsInstanceValid(Weapon))
            return;
        _skeleton ??= GetSkeleton();
        if (_skeleton == null) return;
        // Bone indices are looked up once. If any bone is missing, the modifier turns itself off
        // and lookup never runs again.
        if (_arm < 0)
        {
            _arm = _skeleton.FindBone(ArmBone);
            _foreArm = _skeleton.FindBone(ForeArmBone);
            _hand = _skeleton.FindBone(HandBone);
            _weaponHand = _skeleton.FindBone(WeaponHandBone);
            if (_arm < 0 || _foreArm < 0 || _hand < 0 || _weaponHand < 0)
            {
                Active = false;
                return;
            }
        }
        // Der Knauf-Griff in der Welt: die Hand des Waffenarms, die Waffe, der Griff dran.
        var grip = (_skeleton.GetBoneGlobalPose(_weaponHand) * Weapon.Transform) * _gripOnWeapon;
        var pose = _skeleton.GetBoneGlobalPose(_hand);
        // The hand bone's origin is at the wrist, so it is moved back by the palm offset in the
        // hand's current orientation. That puts the knuckles, not the wrist, on the grip.
        var palm = grip - pose.Basis.Orthonormalized() * PalmOffset;
        var shoulder = _skeleton.GetBoneGlobalPose(_arm).Origin;
        var elbow = _skeleton.GetBoneGlobalPose(_foreArm).Origin;
        var wrist = _skeleton.GetBoneGlobalPose(_hand).Origin;
        float upper = shoulder.DistanceTo(elbow), lower = elbow.DistanceTo(wrist);
        var toPalm = palm - shoulder;
        // Keeps the reach strictly inside the range the two bones can form. With no clamp, a
        // length outside |u−l|..u+l would give a negative value under the root, and the arm would
        // either snap or fold flat.
        float reach = Mathf.Clamp(toPalm.Length(), Mathf.Abs(upper - lower) + 0.01f, upper + lower - 0.005f);
        var dir = toPalm.Normalized();
        // Der Ellbogen drängt die Kette: seine Beugung folgt der Haltung des Arms,
        // die Kammer liegt senkrecht zur Kette — so dreht sich der Unterarm im
        // Körper und verrenkt sich nicht.
        var hint = elbow - shoulder - dir * (elbow - shoulder).Dot(dir);
        hint = hint.LengthSquared() < 1e-6f ? Vector3.Down : hint.Normalized();
        // Two-circle intersection: a is the distance along dir to the foot of the elbow. For
        // example, u=0.3, l=0.25, reach=0.4 gives a=(0.09−0.0625+0.16)/0.8≈0.234 and bend≈0.188.
        float a = (upper * upper - lower * lower + reach * reach) / (2f * reach);
        float bend = Mathf.Sqrt(Mathf.Max(upper * upper - a * a, 0f));
        var elbowWanted = shoulder + dir * a + hint * bend;
        var wristWanted = shoulder + dir * reach;
        Aim(_arm, shoulder, elbow, elbowWanted);
        // The forearm is read again after rotating the upper arm, because that rotation moves the
        // elbow and the wrist.
        var elbowNow = _skeleton.GetBoneGlobalPose(_foreArm).Origin;
        Aim(_foreArm, elbowNow, _skeleton.GetBoneGlobalPose(_hand).Origin, wristWanted);
    }

    private void Aim(int bone, Vector3 origin, Vector3 childNow, Vector3 childWanted)
    {
        var a = (childNow - origin).Normalized();
        var b = (childWanted - origin).Normalized();
        // This has to be checked after normalizing: a zero vector stays zero, and a rotation
        // between it and another direction would be undefined.
        if (a.LengthSquared() < 1e-6f || b.LengthSquared() < 1e-6f) return;
        var turn = new Quaternion(a, b);
        var pose = _skeleton.GetBoneGlobalPose(bone);
        pose.Basis = new Basis(turn) * pose.Basis;
        _skeleton.SetBoneGlobalPose(bone, pose);
    }
}
