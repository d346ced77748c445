using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

/// <summary>
/// The hero's mount: a model fitted from a measured table. It is either carried under
/// its rider, or stands on the ground and follows him while loose.
/// </summary>
public partial class HeroMount : Node3D
{
    public string ModelPath { get; private set; }

    public string Key => ModelPath.GetFile().GetBaseName();

    // Where the saddle is: the measured seat height at the mount's scale.
    public float SaddleHeight => _fit.SeatZ * _fit.Scale;

    // How far the hero rises above where he stands: the saddle's height less the
    // height of his hips.
    public float RiderLift(float heroHeight, Node3D model = null)
    {
        return SaddleHeight - MeasureHipHeight(heroHeight, model);
    }

    // Where the rider's hips stand above his feet, read from the skeleton's rest pose.
    // Outside the tree, or when no plausible hips bone is found, a share of his height.
    private static float MeasureHipHeight(float heroHeight, Node3D model)
    {
        // The child check skips a model whose children have not been loaded yet; without it the
        // skeleton search finds nothing and the share of height is used anyway.
        if (model != null && model.IsInsideTree() && model.FindChild("*", true, false) != null)
            foreach (Skeleton3D skeleton in model.FindChildren("*", nameof(Skeleton3D), true, false))
            {
                int hips = skeleton.FindBone("mixamorig_Hips");
                if (hips < 0) continue;
                float up = (skeleton.GlobalTransform * skeleton.GetBoneGlobalRest(hips)).Origin.Y
                    - model.GlobalPosition.Y;
                // Only a hips height between a fifth and four fifths of the hero's height is
                // taken; a bone outside that range, say from a scaled or stray skeleton, falls
                // through to the next skeleton or the fallback.
                if (up > 0.2f * heroHeight && up < 0.8f * heroHeight)
                    return up;
            }
        // For a hero of 1.8 this gives 0.954 above his feet.
        return heroHeight * HipFactor;
    }

    // How each mount sits, measured per model: the way it faces, its scale, the height
    // of its saddle and how far back it lies, its length, and its lowest bone.
    // A key with no row falls back to DefaultFit, the horse's.
    private readonly record struct Fit(float Yaw, float Scale, float SeatZ, float SeatBack,
        float Span, float MinBone);

    /// <summary>
    /// With this row the saddle stands at 0.745 * 1.53, about 1.14, and the model is fitted to a
    /// length of 0.75 * 1.53, about 1.15.
    /// </summary>
    private static readonly Fit DefaultFit = new(-90f, 1.53f, 0.745f, 0.03f, 0.75f, 0.08f);

    private static readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>
    {
        ["pferd"] = DefaultFit,
        ["baer_gepanzert"] = new(-90f, 1.49f, 0.767f, -0.04f, 0.613f, 0.023f),
        ["echse"] = new(-90f, 1.57f, 0.634f, 0.03f, 0.684f, 0.064f),
        ["kampfpferd"] = new(180f, 1.545f, 0.714f, 0.065f, 0.646f, 0.213f),
        ["militaerpferd"] = new(180f, 1.545f, 0.715f, 0.065f, 0.55f, 0.168f),
        ["pfau"] = new(-90f, 1.56f, 0.671f, 0.05f, 0.757f, 0.029f),
        ["tiger"] = new(180f, 1.64f, 0.606f, -0.065f, 0.459f, 0.076f),
        ["widder"] = new(-90f, 1.43f, 0.779f, 0.04f, 0.742f, 0.032f),
        ["wolf_reittier"] = new(-90f, 1.62f, 0.606f, -0.04f, 0.474f, 0.056f),
    };

    // A debug override for fitting a mount by hand in place of the measured table.
    private static Fit DebugFit(Fit fit)
    {
        string overrideFit = DebugEnv.Get("OBVERIO_MOUNTFIT");
        if (string.IsNullOrWhiteSpace(overrideFit)) return fit;
        string[] parts = overrideFit.Split(',');
        // A missing or unparsable field keeps the table's value, so "0,,0.8" changes yaw and seat
        // height and leaves the scale alone. Span and MinBone are never overridden.
        float Pick(int index, float fallback) => index >= parts.Length ? fallback
            : (float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback);
        return fit with { Yaw = Pick(0, fit.Yaw), Scale = Pick(1, fit.Scale), SeatZ = Pick(2, fit.SeatZ),
            SeatBack = Pick(3, fit.SeatBack) };
    }

    // What comes to hand when no other is named: the horse.
    public const string DefaultModel = "res://assets/mounts/pferd.glb";

    // The share of the rider's height at which his hips stand when they cannot be measured.
    private const float HipFactor = 0.53f;
    private const float RiderLead = 0f;      // the rider is seated as an element of the mount

    private const float StartDistance = 2.6f;
    private const float StopDistance = 0.5f;
    private const float TeleportDistance = 28f;
    private const float SideOffset = 1.7f;
    private const float BackOffset = 2f;
    private const float MinSpeed = 3f;
    private const float MaxSpeed = 10f;
    private const float TurnRate = 8f;

    private CharacterAnimator _animator;

    // The measured fit of this mount, set when it is made.
    private Fit _fit;

    public static HeroMount Create(Node world, string modelPath)
    {
        string path = string.IsNullOrEmpty(modelPath) ? DefaultModel : modelPath;
        // The key is the file's base name, so any folder holding a file named like a row gets that
        // row's fit.
        var fit = Fits.TryGetValue(path.GetFile().GetBaseName(), out var known) ? known : DefaultFit;
        fit = DebugFit(fit);
        var mount = new HeroMount { Name = nameof(HeroMount), ModelPath = path, _fit = fit };
        world.AddChild(mount);

        // A mount is carried as an article rather than dressed: it stands at its own
        // measure and keeps its whole body.
        ModelInstance instance = CharacterModel.Create(mount, path,
            fit.Span * fit.Scale, false, null, true);
        FigureStyle.Apply(instance.Root, GroundContact.MonsterGrade, false, 0.85f);
        instance.Root.Rotation = new Vector3(0f, Mathf.DegToRad(fit.Yaw), 0f);
        // set the feet on the ground by removing its own lowest point
        instance.Root.Position += Vector3.Up
            * ((0.055f * fit.Span * fit.Scale) - fit.MinBone * fit.Scale) * -1f;

        mount._animator = instance.Animator;
        mount._animator.SetMoving(false, false);

        return mount;
    }

    // --------------------------------------------------------------------------- Placing

    // Sets the mount on the ground at a place, facing a way.
    public void StandAt(Node world, Vector3 position, float yaw)
    {
        // Reparenting before the ray keeps the world position and leaves the mount in a tree with
        // a physics world to cast in.
        if (GetParent() != world) Reparent(world);
        Vector3 start = position + Vector3.Up * 6f;
        // Casts from 6 above to 20 below on collision layer 1 only; with no hit the given height
        // is kept.
        Godot.Collections.Dictionary hit = GetWorld3D().DirectSpaceState.IntersectRay(PhysicsRayQueryParameters3D.Create(
            start, position + Vector3.Down * 20f, 1u));
        GlobalPosition = hit.Count > 0 ? (Vector3)hit["position"] : position;
        GlobalRotation = new Vector3(0f, yaw, 0f);
        _animator.SetMoving(false, false);
    }

    // Sits the mount under its rider: it stops following and moves with him, set back
    // by its saddle.
    public void Carry(Node3D rider)
    {
        // Clearing the leader before reparenting stops the follow step from running against the
        // rider it now hangs under.
        _leader = null;
        Reparent(rider);
        // Negative Z sets the mount back along the rider's local axis by its scaled seat offset; a
        // negative SeatBack in the table moves it forward instead.
        Position = new Vector3(0, 0, -_fit.SeatBack * _fit.Scale - RiderLead);
        Rotation = Vector3.Zero;
    }

    public void SetMoving(bool moving) => _animator.SetMoving(moving, true);

    // Holds the mounted attack clip while the head is down.
    public void SetHeadDown(bool down) =>
        _animator.HoldClip = down ? "Attack_Mounted" : null;

    // ------------------------------------------------------------------- Free-roaming

    // The figure followed while the mount is loose.
    private Node3D _leader;
    // Whether it is closing or standing off, for the hysteresis below
    private bool _trailing;

    public void Follow(Node3D leader) { _leader = leader; _trailing = false; }

    public override void _PhysicsProcess(double delta)
    {
        // While carried, the parent is the leader and following is skipped; a freed leader is also
        // skipped.
        if (_leader == null || !GodotObject.IsInstanceValid(_leader) || GetParent() == _leader) return;

        float dt = (float)delta;

        // The place beside and behind the hero where the loose mount belongs.
        Vector3 ahead = _leader.GlobalPosition + _leader.GlobalBasis.X * SideOffset + _leader.GlobalBasis.Z * BackOffset;
        Vector3 toAhead = ahead - GlobalPosition; toAhead.Y = 0f;
        float gap = toAhead.Length();

        // The distance is measured flat, so a leader high above or below counts only by his
        // horizontal reach.
        if (gap > TeleportDistance)
        {
            // Too far to follow — she is put there, facing the way he rides
            StandAt(GetParent(), ahead, _leader.GlobalRotation.Y);
            _trailing = false;
            return;
        }
        else
        {
            // Two ranges rather than one: she follows until close, then stands where she
            // stopped, until he has moved off. A single threshold is what makes a mount
            // that is always a little behind
            if (!_trailing && gap > StartDistance) _trailing = true;
            else if (_trailing && gap < StopDistance) _trailing = false;

            if (_trailing)
            {
                // Trailing only begins past 2.6, so gap is never zero here.
                Vector3 direction = toAhead / gap;
                // Speed grows with the gap, 2.5 per unit, held between 3 and 10; at a gap of 2 she
                // moves at 5.
                float speed = Mathf.Clamp(gap * 2.5f, MinSpeed, MaxSpeed);
                // The step never exceeds the gap, so she does not overshoot the place within one
                // frame.
                Vector3 next = GlobalPosition + direction * Mathf.Min(speed * dt, gap);

                // Her gait looks where she is going
                float wanted = Mathf.Atan2(-direction.X, -direction.Z);
                GlobalRotation = new Vector3(0f, Mathf.LerpAngle(GlobalRotation.Y, wanted, TurnRate * dt), 0f);
                GlobalPosition = new Vector3(next.X, GlobalPosition.Y, next.Z);
            }
        }

        // Eased onto the ground beneath her
        Vector3 from = GlobalPosition + Vector3.Up * 6f;
        Godot.Collections.Dictionary hit = GetWorld3D().DirectSpaceState.IntersectRay(PhysicsRayQueryParameters3D.Create(
            from, GlobalPosition + Vector3.Down * 20f, 1u));
        if (hit.Count > 0)
        {
            float y = ((Vector3)hit["position"]).Y;
            // Height eases toward the ground at a rate of 14 per second, clamped to a full step on
            // long frames, so slopes and drops are smoothed rather than snapped.
            GlobalPosition = new Vector3(GlobalPosition.X, Mathf.Lerp(GlobalPosition.Y, y, Mathf.Min(1f, 14f * dt)), GlobalPosition.Z);
        }

        _animator?.SetMoving(_trailing, true);
    }
}
