/*
 * modal prompts for effect items. Each public method calls Begin, which closes any earlier prompt
 * and builds a layer with a dimming backdrop, a centred panel and a title, then adds its own
 * buttons to the returned box. Every choice closes the prompt before sending its result with the
 * item index through EffectItemActions, and Cancel only closes. Just one layer is tracked: Begin
 * replaces it and Close frees it.
 */
using Godot;

public static class EffectItemPrompt
{
    private static CanvasLayer _layer;

    public static void ChooseKingdom(int index)
    {
        var box = Begin(TKeys.Tr("EFFECT_KINGDOM_PROMPT"));
        foreach (var k in new[] { KingdomId.Yellow, KingdomId.Red, KingdomId.Blue })
        {
            // the player's own kingdom is left out of the choices.
            if (k == GameSession.Kingdom) continue;
            var choice = k;
            box.AddChild(PopupMenuKit.Button(TKeys.Tr(GameData.GetKingdom(k).NameKey), () => { Close(); EffectItemActions.SendKingdom(index, choice); }));
        }
        box.AddChild(PopupMenuKit.Button(TKeys.Tr("BUTTON_CANCEL"), Close));
    }

    public static void Confirm(string text, System.Action onYes)
    {
        var box = Begin(text);
        box.AddChild(PopupMenuKit.Button(TKeys.Tr("EFFECT_CONFIRM"), () => { Close(); onYes(); }));
        box.AddChild(PopupMenuKit.Button(TKeys.Tr("BUTTON_CANCEL"), Close));
    }

    public static void AskName(int index)
    {
        var box = Begin(TKeys.Tr("EFFECT_NAME_PROMPT"));
        // prefilled with the current name, or empty if there is none, and capped at
        // NameRules.CharacterMax characters.
        var edit = new LineEdit { MaxLength = NameRules.CharacterMax, CustomMinimumSize = new Vector2(280, 46), Text = GameSession.CharacterName ?? string.Empty };
        box.AddChild(edit);
        // Enter and the confirm button share Submit, so both behave the same.
        edit.TextSubmitted += _ => Submit();
        box.AddChild(PopupMenuKit.Button(TKeys.Tr("EFFECT_CONFIRM"), Submit));
        box.AddChild(PopupMenuKit.Button(TKeys.Tr("BUTTON_CANCEL"), Close));
        // Begin has already added the layer to the root, so the field is in the tree and can take
        // focus.
        edit.GrabFocus();
        edit.SelectAll();

        void Submit()
        {
            // text is read before Close queues the layer for freeing; a blank entry is sent as an
            // empty string.
            var name = edit.Text.Trim();
            Close();
            EffectItemActions.SendName(index, name);
        }
    }

    private static VBoxContainer Begin(string title)
    {
        Close();
        _layer = new CanvasLayer { Layer = 120 };
        // the backdrop stops clicks from reaching anything below, while the centre container
        // ignores them so they fall through to the backdrop.
        var shade = new ColorRect { Color = new Color(0f, 0f, 0f, 0.55f), MouseFilter = Control.MouseFilterEnum.Stop };
        shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(shade);
        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(center);
        var panel = new PanelContainer();
        PopupMenuKit.StylePanel(panel);
        center.AddChild(panel);
        var box = new VBoxContainer(); box.AddThemeConstantOverride("separation", 8);
        panel.AddChild(box);
        var label = new Label { Text = title, HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(280, 0) };
        label.AddThemeColorOverride("font_color", new Color("f3e3c0"));
        box.AddChild(label);
        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(_layer);
        return box;
    }

    private static void Close()
    {
        if (_layer != null && GodotObject.IsInstanceValid(_layer)) _layer.QueueFree();
        _layer = null;
    }
}
