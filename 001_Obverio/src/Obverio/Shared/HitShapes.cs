namespace Obverio.Shared;

// One answer to "is this point inside the blow": the basic swing box in
// front and the skill areas.
public static class HitShapes
{
    // The swing box: 3.2 metres ahead, 1.6 either side, 0.5 behind.
    public const float SwingReach = 3.2f;
    public const float SwingHalfWidth = 1.6f;
    public const float SwingBack = 0.5f;
    public const float ConeHalfAngleDegrees = 60f;

    /// <summary>
    /// Local z is negative ahead, so the box runs from 3.2 metres ahead to 0.5 behind. The target's
    /// radius widens every bound: a target of radius 0.5 counts up to 3.7 metres ahead and 2.1 to
    /// either side.
    /// </summary>
    public static bool InSwing(float localX, float localZ, float radius)
        => Math.Abs(localX) <= SwingHalfWidth + radius
            && localZ <= SwingBack + radius
            && localZ >= -(SwingReach + radius);

    // A point inside a skill area, x sideways and z ahead along the caster's
    // yaw: a circle around the caster, a line box of the skill's width ahead
    // (0.5 metre behind), or a cone of ConeHalfAngleDegrees either side.
    public static bool InSkillShape(SkillInfo skill, float localX, float localZ, float radius)
    {
        float far = MathF.Sqrt(localX * localX + localZ * localZ);
        switch (skill.Shape)
        {
            case SkillShape.Circle:
                return far <= skill.Range + radius;
            case SkillShape.Line:
                return Math.Abs(localX) <= skill.Width + radius
                    && localZ <= 0.5f + radius
                    && localZ >= -(skill.Range + radius);
            case SkillShape.Cone:
                if (far > skill.Range + radius) return false;
                // A target overlapping the caster counts whatever its angle, so one standing on
                // top of the caster is never missed.
                if (far <= radius + 0.5f) return true;
                // The angle off the forward (-z) axis, 0 straight ahead. Only the target's centre
                // is tested against the 60 degrees, not its radius.
                float off = Math.Abs(MathF.Atan2(localX, -localZ)) * 180f / MathF.PI;
                return off <= ConeHalfAngleDegrees;
        }
        return false;
    }
}

// The server's swing box around a yaw: the same half width as the client's swing.
public static class MeleeHitbox
{
    public const float HalfWidth = HitShapes.SwingHalfWidth;

    // An offset from the swinger into its frame: forward along (-sin, -cos), right across it.
    public static void WorldToLocal(float dx, float dz, float sin, float cos, out float forward, out float right)
    {
        // Forward is the offset projected on (-sin, -cos), positive ahead.
        forward = -(dx * sin + dz * cos);
        right = dx * cos - dz * sin;
    }
}
