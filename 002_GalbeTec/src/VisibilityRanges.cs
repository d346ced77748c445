using Godot;

/// <summary>
/// Sichtweiten: weit weg wird nicht gerendert — der Abstand folgt der
/// Sichtweite aus den Grafik-Optionen. Was weiter weg ist als der Ferne-Fog
/// (ViewDistanceMeters x 1,1), kommt nie zu sehen und wird nicht gerendert.
/// </summary>
public static class VisibilityRanges
{
    /// <summary>Der Ferne-Fog reicht bis 1.1x Sichtweite, dahinter gibt es nichts mehr zu sehen.</summary>
    private const float FogFactor = 1.1f;
    /// <summary>Spielraum am Ende der Sichtweite je Instanz.</summary>
    private const float Margin = 6f;

    /// <summary>
    /// "Weit weg" je Instanz: die Grundsichtweite (der Abstand, in dem ein Objekt
    /// statisch gedacht war), gedeckelt auf den Sichtweiten-Regler mal Fog-Faktor —
    /// für den Knoten selbst und alle Geometrie-Instanzen darunter.
    /// </summary>
    public static void Apply(Node root, float baseMeters)
    {
        // Whichever is nearer wins. For example, a base of 300 with a view slider of 200 gives
        // min(300, 220) = 220.
        float end = Mathf.Min(baseMeters, GraphicsSettings.ViewDistanceMeters * FogFactor);
        if (root is GeometryInstance3D self)
            Set(self, end);
        // Searches recursively and includes nodes that are not owned, so instanced model children
        // are covered as well.
        foreach (var node in root.FindChildren("*", "GeometryInstance3D", true, false))
            Set((GeometryInstance3D)node, end);
    }

    private static void Set(GeometryInstance3D instance, float end)
    {
        instance.VisibilityRangeEnd = end;
        instance.VisibilityRangeEndMargin = Margin;
        // With fading disabled, objects pop out at end + margin and no fade shader pass is needed.
        instance.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
    }
}
