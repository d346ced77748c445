/*
 * Builds item tiles as plain Control trees: a panel whose plate style depends on the bonus count,
 * an icon inset by one pixel, a hidden hover ring named "Hover" and an optional corner label.
 * Every part ignores the mouse, so input reaches whatever holds the tile. SetHover later finds the
 * ring by that name and shows or hides it.
 */
using Godot;

public static class ItemTile
{
    /// <summary>Ein Tile mit Icon, Rahmen je nach Bonus und Beschriftung.</summary>
    public static Control Build(Rect2 area, Texture2D icon, Color tint, string label, int bonuses,
        bool stretch = false, bool dark = false)
    {
        Panel tile = new Panel
        {
            Position = area.Position, Size = area.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // dark picks the DarkStyle plate, otherwise the UiStyle plate; both are chosen by the
        // bonus count.
        tile.AddThemeStyleboxOverride("panel", dark ? DarkStyle.ItemPlate(bonuses) : UiStyle.ItemPlate(bonuses));
        // With stretch, the icon fills the inset area and ignores aspect; otherwise it keeps its
        // aspect, centered. A 48x48 area gives a 46x46 icon at (1,1).
        TextureRect iconRect = new TextureRect
        {
            Texture = icon, Modulate = tint,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = stretch ? TextureRect.StretchModeEnum.Scale
                : TextureRect.StretchModeEnum.KeepAspectCentered,
            Position = new Vector2(1f, 1f), Size = area.Size - new Vector2(2f, 2f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        tile.AddChild(iconRect);

        // Mauszeigerring, nur im Hover sichtbar: macht das Anklicken kenntlich.
        Panel ring = new Panel
        {
            Name = "Hover", Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore, Size = area.Size,
        };
        StyleBoxFlat ringStyle = new StyleBoxFlat
        {
            BgColor = new Color(1f, 0.86f, 0.5f, 0.10f),
            BorderColor = new Color(1f, 0.82f, 0.42f, 0.85f),
        };
        ringStyle.SetBorderWidthAll(1);
        ringStyle.SetCornerRadiusAll(3);
        ring.AddThemeStyleboxOverride("panel", ringStyle);
        tile.AddChild(ring);

        if (label.Length > 0)
        {
            // The label sits clipped in the bottom-right corner, with a black outline to stay
            // readable over the icon.
            Label tag = new Label
            {
                Text = label, ClipText = true, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Position = new Vector2(2f, 0f), Size = area.Size - new Vector2(5f, 1f),
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            tag.AddThemeFontSizeOverride("font_size", dark ? 11 : 12);
            tag.AddThemeColorOverride("font_outline_color", Godot.Colors.Black);
            tag.AddThemeConstantOverride("outline_size", 4);
            tile.AddChild(tag);
        }

        return tile;
    }

    /// <summary>Zeigt oder versteckt den Zeigerring eines Tiles.</summary>
    public static void SetHover(Control tile, bool on)
    {
        // Null or freed tiles are ignored, and a tile without a ring is left unchanged.
        if (tile == null || !GodotObject.IsInstanceValid(tile))
        {
            return;
        }
        Control ring = tile.GetNodeOrNull<Control>("Hover");
        if (ring != null)
        {
            ring.Visible = on;
        }
    }
}
