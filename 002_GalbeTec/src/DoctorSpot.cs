using Godot;
using GalbeTec;

/// <summary>
/// The gym doctor who stands in his spot near the door in every gym.
/// </summary>
public static class DoctorSpot
{
    /// <summary>Builds the doctor when the given level is a gym.</summary>
    public static void Create(Node parent, Terrain3D terrain)
    {
        // Only map level 2 gets a doctor; every other level returns before anything is built.
        if (GameSession.MapLevel != DoctorSite.Level) return;
        // Looking back across the room at the entrance, like the welcome speaker.
        Vector2 toGate = new Vector2(161f, -161f);
        // Atan2(-x, -z) turns the direction into a yaw that faces the gate, matching the negated
        // forward axis.
        float yaw = Mathf.Atan2(-toGate.X, -toGate.Y);
        Npc.Create(parent, terrain, new Vector3(DoctorSite.X, 0f, DoctorSite.Z), yaw, NpcKind.Doctor,
            DialogWindow.NpcNameKey(NpcKind.Doctor), new Color("6fb3a2"));
    }
}
