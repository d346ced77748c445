using Godot;

/// <summary>
/// Ein Vorlagenkoordinaten-Feld: Fenster sind in einer festen Vorlagengröße
/// gezeichnet. Ein einziger Faktor (das Einpassen) speist Positionen, Größen
/// und Rechtecke – sie stehen also nie in anderem Maßstab als die Bilder.
/// </summary>
public readonly struct TemplateScale
{
    private readonly float _scale;
    private readonly Vector2 _origin;

    public TemplateScale(Vector2 screen, Vector2 template)
    {
        // The smaller ratio fits the whole template; e.g. 1920x1080 on a 1280x720 template gives
        // 1.5.
        _scale = Mathf.Min(screen.X / template.X, screen.Y / template.Y);
        // Leftover space is split evenly; a 2560x1080 screen on that template gives 1.5 and x
        // origin 320.
        _origin = (screen - template * _scale) / 2f; // Letterbox: Vorlage bleibt mittig
    }

    public float Factor => _scale;

    public Vector2 P(float x, float y) => _origin + new Vector2(x, y) * _scale;
    /// <summary>
    /// Sizes are scaled only, never offset, unlike points.
    /// </summary>
    public Vector2 Z(float w, float h) => new Vector2(w, h) * _scale;
    public Rect2 R(float x, float y, float w, float h) => new Rect2(P(x, y), Z(w, h));
}
