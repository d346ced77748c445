/*
 * Shows one shared item in a single reused dark window. Open cleans the link, stops when cleaning
 * gives null or the host has no parent, and creates the window under the host's parent only if
 * none exists yet. It then fills that window through ShowLink, which writes into the picture and
 * labels that _Ready builds.
 */
using Godot;

/// <summary>A shared item: picture, text and the name of who shared it. Only one such window is open at a time.</summary>
public partial class ItemInspectWindow : DarkWindow
{
    private TextureRect _picture;
    private Label _text;
    private Label _owner;

    private static ItemInspectWindow _instance;

    public static void Open(Node host, ItemLink link)
    {
        link = ItemLinkRules.Clean(link);
        if (link == null || host?.GetParent() == null)
        {
            return;
        }
        // A window freed elsewhere leaves a stale static reference, so validity is checked and a
        // new window is built in its place.
        if (_instance == null || !GodotObject.IsInstanceValid(_instance))
        {
            _instance = new ItemInspectWindow();
            host.GetParent().AddChild(_instance);
        }
        _instance.ShowLink(link);
    }

    public override void _Ready()
    {
        VBoxContainer layout = BuildDarkLayout(TKeys.Tr("INSPECT_TITLE"), Control.LayoutPreset.CenterLeft, false, 260f);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        layout.AddChild(row);
        _picture = new TextureRect
        {
            CustomMinimumSize = new Vector2(64, 128),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddChild(_picture);
        _text = DarkStyle.Label(string.Empty, 13);
        _text.CustomMinimumSize = new Vector2(220, 0);
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        row.AddChild(_text);

        _owner = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold, HorizontalAlignment.Right);
        layout.AddChild(_owner);
    }

    private void ShowLink(ItemLink link)
    {
        var info = ItemDatabase.Get(link.ItemId);
        var bonuses = BonusSave.FromText(link.Bonuses);
        _picture.Texture = ItemIcon.Load(info);
        _picture.Modulate = UiStyle.ItemTint(info);
        // The link carries no stack size, so the text is always built for a count of 1.
        _text.Text = TipText.Item(info, 1, link.Plus, bonuses);
        // An empty owner name leaves the owner line blank instead of showing a bare prefix.
        _owner.Text = link.Owner.Length > 0 ? TKeys.Tr("INSPECT_OWNER") + ": " + link.Owner : string.Empty;
        Visible = true;
    }
}
