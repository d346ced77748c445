using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Beugt die Finger einer Hand zur Faust, damit gehaltene Ausrüstung im Griff liegt.
/// Hängt an einem Skelett mit Mixamo-Handknochen. Je Hand wird eine Faust gesetzt
/// (<see cref="Set"/>) oder gelöst. Ohne gesetzte Hand ist der Modifikator inaktiv.
/// </summary>
public partial class HandGrip : SkeletonModifier3D
{
    private static readonly string[] Fingers = { "Index", "Middle", "Ring", "Pinky" };
    private readonly Dictionary<string, Grip> _hands = new();
    private Skeleton3D _skeleton;

    /// <summary>Faust-Beugung der einzelnen Bereiche, in Grad: Base am Grundgelenk,
    /// Middle am Mittelgelenk, Tip am Endglied, Thumb am Daumen, ThumbSide als Abspreizung
    /// des Daumens.</summary>
    public sealed record Grip(
        float Base, float Middle, float Tip, float Thumb, float ThumbSide = 0f)
    {
        public static readonly Grip Fist = new(62f, 78f, 52f, 30f, 12f);
    }

    /// <summary>Setzt die Faust einer Hand oder löst sie mit null. side ist "Right"
    /// oder "Left".</summary>
    public void Set(string side, Grip grip)
    {
        // Passing a null grip releases the hand. Removing a side that was never set does nothing.
        if (grip == null) _hands.Remove(side);
        else _hands[side] = grip;
        // The modifier stays active only while at least one hand holds a grip. Releasing the last
        // hand switches it off.
        Active = _hands.Count > 0;
    }

    public override void _ProcessModification()
    {
        // The skeleton is looked up only once and then kept. If the lookup returns null, it is
        // retried on the next frame.
        _skeleton ??= GetSkeleton();
        if (_skeleton == null || DebugEnv.Get("OBVERIO_NOFIST") == "1") return;
        foreach (var (side, grip) in _hands)
        {
            // Only "Right" flips the direction. Any other side string curls like the left hand.
            float sign = side == "Right" ? -1f : 1f; // Spiegel-Beugung je Hand
            foreach (var f in Fingers)
            {
                // Bones are found by their Mixamo names. A finger bone that is missing is skipped
                // rather than failing.
                Curl($"mixamorig_{side}Hand{f}1", grip.Base * sign);
                Curl($"mixamorig_{side}Hand{f}2", grip.Middle * sign);
                Curl($"mixamorig_{side}Hand{f}3", grip.Tip * sign);
            }
            Curl($"mixamorig_{side}HandThumb1", grip.Thumb * sign, Vector3.Right,
                 grip.ThumbSide * sign);
            // The second thumb joint bends to 60% of the first one, so 30 degrees at Thumb1 gives
            // 18 degrees here.
            Curl($"mixamorig_{side}HandThumb2", grip.Thumb * 0.6f * sign);
        }
    }

    /// <summary>Beugt einen Fingerbereich um die Z-Achse des Knochens. Optional zusätzlich
    /// um eine zweite Achse drehen — der Daumen muss auch abgespreizt werden, sonst liegt er
    /// auf den anderen vier.</summary>
    private void Curl(string bone, float degrees, Vector3? sideAxis = null, float sideDegrees = 0f)
    {
        int i = _skeleton.FindBone(bone);
        // If the bone is missing from this skeleton, the pose is left untouched.
        if (i < 0) return;
        // The bend is multiplied onto the current pose rotation, so the fist is added on top of
        // whatever animation pose the bone already has.
        var q = _skeleton.GetBonePoseRotation(i)
                * new Quaternion(Vector3.Back, Mathf.DegToRad(degrees));
        // The side rotation is applied after the bend, so it turns about the axis that has already
        // been bent.
        if (sideAxis is Vector3 axis)
            q *= new Quaternion(axis, Mathf.DegToRad(sideDegrees));
        _skeleton.SetBonePoseRotation(i, q);
    }
}
