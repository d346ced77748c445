using Godot;
using GalbeTec;

/// <summary>Der Reisende am Portalplatz: eine Figur nahe dem Platz, die man ansprechen kann.</summary>
public static class TeleporterSpot
{
    public static void Place(Node3D root, Terrain3D terrain, Vector3 center)
    {
        // vor den Platz: der Reisende blickt Richtung Stadt.
        var spot = center + new Vector3(0f, 0f, 11f);
        // Aims at a fixed Z of 22 rather than the town's Y coordinate.
        var toTown = new Vector3(MapShape.Town.X, 0f, 22f) - spot;
        // Both components are negated because the model faces +Z. Atan2(-x, -z) turns +Z toward
        // the town.
        float angle = Mathf.Atan2(-toTown.X, -toTown.Z); // im Modell: +Z ist vorn
        Npc.Create(root, terrain, spot, angle, NpcKind.Teleporter, DialogWindow.NpcNameKey(NpcKind.Teleporter),
            new Color("7fb6e8"));
    }
}
