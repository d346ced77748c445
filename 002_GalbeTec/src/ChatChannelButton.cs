/*
 * Button that holds the chat channel for normal typing and moves it one step through a fixed cycle
 * on each press. Apply must run after every change, so the label and colour always match the value
 * that ChannelChanged hands to listeners.
 */
using System;
using Godot;

/// <summary>Chat-Knopf: zeigt den Ort, mit dem normales Schreiben redet. Klicken wechselt ihn.</summary>
public partial class ChatChannelButton : Button
{
    public ChatChannel Channel { get; private set; } = ChatChannel.Normal;
    public event Action<ChatChannel> ChannelChanged;

    private static readonly ChatChannel[] Cycle =
    {
        ChatChannel.Normal, ChatChannel.Party, ChatChannel.Guild, ChatChannel.Kingdom, ChatChannel.Gm,
    };

    public ChatChannelButton(float height, int fontSize)
    {
        FocusMode = FocusModeEnum.None;
        ClipText = true;
        TooltipText = TKeys.Tr("CHAT_CHANNEL_HINT");
        // Width is the larger of two scales. For example, height 30 and fontSize 14 give max(57,
        // 86.8) = 86.8.
        CustomMinimumSize = new Vector2(Mathf.Max(height * 1.9f, fontSize * 6.2f), height);
        DarkStyle.Button(this, fontSize);
        Pressed += Next;
        Apply();
    }

    private void Next()
    {
        // A channel outside Cycle gives -1, so the next step lands on Normal. Gm is skipped unless
        // the player is an admin: from Kingdom, index 4 is Gm, so a non-admin wraps on to index 0,
        // Normal.
        int index = Array.IndexOf(Cycle, Channel);
        do
        {
            index = (index + 1) % Cycle.Length;
        } while (Cycle[index] == ChatChannel.Gm && !GameSession.IsAdmin); // GM nur für zugelassene IDs

        Channel = Cycle[index];
        Apply();
        ChannelChanged?.Invoke(Channel);
    }

    private void Apply()
    {
        Text = Channel switch
        {
            ChatChannel.Party => TKeys.Tr("CHAT_CH_PARTY"),
            ChatChannel.Guild => TKeys.Tr("CHAT_CH_GUILD"),
            ChatChannel.Kingdom => TKeys.Tr("CHAT_CH_KINGDOM"),
            ChatChannel.Gm => TKeys.Tr("CHAT_CH_GM"),
            _ => TKeys.Tr("CHAT_CH_NORMAL"),
        };
        // Jeder Ort in seiner Farbe, sichtbar auch ohne Umschalter — so ist klar, wo der Satz hingeht.
        Color color = Channel == ChatChannel.Normal ? DarkStyle.Text : ChatStyle.ColorOf(Channel);
        // All four states get the colour; otherwise hover or press would fall back to the theme's
        // own font colour.
        foreach (string slot in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color" })
        {
            AddThemeColorOverride(slot, color);
        }
    }
}
