/*
 * Shows one timed, fading text label above a 3D node: Show replaces any earlier bubble on the
 * owner and places the new one, then _Process counts down and frees it.
 */
using Godot;

/// <summary>
/// Textkasten über einem NSC bei frei eingegebener Rede: ein Flächenlabel
/// knapp über seinem Namensschild, und blendet nach Lesezeit sanft aus.
/// Länger als das Limit sagt keiner mehr.
/// </summary>
public partial class SpeechBubble : Label3D
{
    private const string NodeName = "SpeechBubble";
    private const int MaxChars = 160;
    private const float BaseSeconds = 3.5f;
    private const float PerChar = 0.04f;
    private const float MaxSeconds = 8f;
    private const float FadeSeconds = 0.6f;
    private const float AboveName = 0.65f;

    /// <summary>
    /// Remaining lifetime in seconds, read-out time plus fade; reaching zero frees the node.
    /// </summary>
    private float _left;

    public static SpeechBubble Show(Node3D owner, float headHeight, string text)
    {
        if (owner == null || !GodotObject.IsInstanceValid(owner) || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var old = owner.GetNodeOrNull(NodeName);
        if (old != null)
        {
            // Detaching first releases the name at once, so the new bubble gets exactly NodeName
            // instead of a renamed one while the old node waits for deletion.
            owner.RemoveChild(old);
            old.QueueFree();
        }
        text = text.Length > MaxChars ? text[..MaxChars] : text;
        // Lifetime example: 50 characters give 3.5 + 2.0 = 5.5 s plus 0.6 s fade = 6.1 s; 160
        // characters hit the 8 s cap, giving 8.6 s.
        var bubble = new SpeechBubble
        {
            Name = NodeName,
            Text = text,
            Position = new Vector3(0f, headHeight + AboveName, 0f),
            Width = 380f, // mehr Zeichen je Zeile, längerer Text bricht um
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color("ffffff"),
            OutlineModulate = new Color(0.05f, 0.07f, 0.12f),
            _left = Mathf.Min(BaseSeconds + text.Length * PerChar, MaxSeconds) + FadeSeconds,
        };
        NameTag.Style(bubble);
        bubble.FontSize = 44;
        bubble.OutlineSize = 14;
        bubble.RenderPriority = 2;
        bubble.OutlineRenderPriority = 1;
        owner.AddChild(bubble);
        return bubble;
    }

    public override void _Process(double delta)
    {
        _left -= (float)delta;
        if (_left <= 0f)
        {
            QueueFree();
            return;
        }
        // Alpha stays 1 until the last 0.6 s, then falls linearly: 0.3 s left gives 0.5.
        float alpha = Mathf.Clamp(_left / FadeSeconds, 0f, 1f);
        Modulate = new Color(1f, 1f, 1f, alpha);
        OutlineModulate = new Color(0.05f, 0.07f, 0.12f, alpha);
    }
}
