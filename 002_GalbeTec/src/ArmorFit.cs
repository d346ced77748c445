using Godot;

/// <summary>
/// Fitting worn pieces onto a character model. Off by default: then the model shows only
/// the armour it was modelled with, and no off-hand piece is hung on it.
/// </summary>
public static class ArmorFit
{
    public static bool Enabled { get; set; }

    /// <summary>Hangs the off-hand piece, if any, on the model's left hand.</summary>
    public static void Show(Node3D model, ItemInfo offhand = null)
    {
        if (model == null || offhand == null) return;
        if (HeroGear.For(offhand, true) is { } piece) HeroGear.Attach(model, piece);
    }
}
