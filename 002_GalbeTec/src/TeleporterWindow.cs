/*
 * Builds a painted, centred transit window with a hint, a scrolling list of destinations, a close
 * button and a footer message. Open shows the window and rebuilds the list, and the list is
 * rebuilt again whenever the inventory changes, so rows stay enabled or disabled according to the
 * current gold. Each row names a map level returned by TeleporterRules.Levels for the current map,
 * all at one shared price. Pressing a row calls TeleporterActions.Travel with that level and then
 * hides the window.
 */
using System.Collections.Generic;
using Godot;

/// The transit window: one row per neighbour map with its price, paying and
/// riding straight away.
public partial class TeleporterWindow : PaintedWindow
{
    private const float Zoom = 0.5f;
    private const float RowHeight = 104f;

    private Label _hint;
    private Label _footer;
    private VBoxContainer _list;

    public override void _Ready()
    {
        Build(
            "res://assets/ui/dialog/window.png",
            new Vector2(27, 48),
            new Vector2(1063, 1907),
            Zoom,
            Control.LayoutPreset.Center,
            false);

        // Makes the first child of Holder, if it is a TextureRect, ignore its texture's own size
        // so it can be stretched to exactly the scaled window region.
        if (Holder.GetChild(0, false) is TextureRect panel)
        {
            panel.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            panel.StretchMode = TextureRect.StretchModeEnum.Scale;
            panel.Size = Z(1063, 1907);
        }

        Title(TKeys.Tr("NPC_TELEPORTER"), 390f, 62, 380, 75);
        CloseButton(1018, 80, 56, 56);

        _hint = Text(Holder, string.Empty, 190, 190, 790, 190, 12, Cream);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.ClipText = false;

        var scroll = new ScrollContainer
        {
            Position = P(190, 400),
            Size = Z(790, 1090),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        Holder.AddChild(scroll);
        _list = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(Z(790, 0).X - 8f, 0),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_list);

        var close = Hot(Holder, 190, 1541, 790, 100, TKeys.Tr("DIALOG_CLOSE"), 14, false);
        close.Pressed += Hide;

        _footer = Text(
            Holder, string.Empty, 170, 1675, 850, 110, 12, new Color("ffd24a"), HorizontalAlignment.Center
        );
        _footer.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _footer.ClipText = false;

        // The subscription is removed again in _ExitTree.
        GameSession.Inventory.Changed += Refresh;
    }

    public override void _ExitTree()
    {
        GameSession.Inventory.Changed -= Refresh;
    }

    public void Open()
    {
        Show();
        Refresh();
    }

    private void Refresh()
    {
        // Skips the rebuild when Open runs before _Ready has built the list, or when the node is
        // outside the tree.
        if (!IsInsideTree() || _list is null)
        {
            return;
        }
        long price = TeleporterRules.Price;
        // With 900 gold and a price of 1,000, every row is disabled and the footer shows the
        // no-gold message.
        bool canPay = GameSession.Inventory.Gold >= price;
        _hint.Text = string.Format(TKeys.Tr("TELEPORTER_HINT"), price.ToString("N0"));

        // RemoveChild detaches old rows at once, because QueueFree only frees them at the end of
        // the frame and they would otherwise sit beside the new rows until then.
        foreach (Node child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }
        List<int> levels = TeleporterRules.Levels(GameSession.MapLevel);
        foreach (int level in levels)
        {
            int captured = level;
            string name = MapNames.For(level, GameSession.Kingdom);
            var row = Hot(
                _list, 0, 0, 790, RowHeight,
                name + "   ·   " + string.Format(TKeys.Tr("TELEPORTER_GOLD"), price.ToString("N0")), 13, false
            );
            // The VBoxContainer lays rows out by their minimum size, so this minimum, not Hot's
            // position and size, sets each row's height.
            row.CustomMinimumSize = Z(0, RowHeight);
            row.Disabled = !canPay;
            var border = new StyleBoxFlat
            {
                BgColor = new Color(0f, 0f, 0f, 0.35f),
                BorderColor = new Color(0.9f, 0.78f, 0.45f, 0.55f),
            };
            border.SetBorderWidthAll(1);
            border.SetCornerRadiusAll(5);
            row.AddThemeStyleboxOverride("normal", border);
            row.Pressed += () =>
            {
                TeleporterActions.Travel(captured);
                Hide();
            };
        }
        // An empty level list shows the no-destination message, even when the player has enough
        // gold.
        _footer.Text = levels.Count == 0
            ? TKeys.Tr("TELEPORTER_NONE")
            : canPay
                ? string.Empty
                : TKeys.Tr("SHOP_NO_GOLD");
    }
}
