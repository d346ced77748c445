/*
 * Opens a dark equipment window anchored center right, holding an EquipmentPanel, and docks it in
 * the right row.
 */
using Godot;

public partial class EquipmentWindow : DarkWindow
{
    private const float RightMargin = 262f;

    public override void _Ready()
    {
        var box = BuildDarkLayout(TKeys.Tr("EQUIPMENT_TITLE"), Control.LayoutPreset.CenterRight, true, RightMargin);
        box.AddChild(new EquipmentPanel());
        DockInRightRow(1);
    }
}
