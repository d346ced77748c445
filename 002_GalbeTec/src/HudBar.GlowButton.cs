/*
 * A menu button whose only visual feedback is a scale and glow animation, since all four of its
 * style boxes are empty. On ready it centres its pivot and adds an additively blended radial glow
 * child twice its own size. It then hooks the mouse and press signals to Animate. Each Animate
 * call cancels the running tween and starts 0.12-second tweens on scale and glow alpha in
 * parallel. The glow texture is built once and shared by every instance.
 */
using Godot;

public partial class HudBar
{
	/// <summary>Menü düğmesi: üzerine gelince büyür ve parlar, basılınca küçülür.</summary>
	private sealed partial class GlowButton : Button
	{
		private static GradientTexture2D _glowTexture;
		private TextureRect _glow;
		private Tween _tween;

		public override void _Ready()
		{
			// Size must already be set when the node enters the tree, as AddMenuButton does in its
			// initializer; otherwise the pivot, glow size and glow offset are all computed from a
			// zero size.
			PivotOffset = Size / 2;
			AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
			AddThemeStyleboxOverride("hover", new StyleBoxEmpty());
			AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
			AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
			_glow = new TextureRect
			{
				Texture = GlowTexture(),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				MouseFilter = MouseFilterEnum.Ignore,
				Modulate = new Color(1f, 1f, 1f, 0f),
				Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
				Size = Size * 2f,
				Position = -Size * 0.5f
			};
			AddChild(_glow);
			MouseEntered += () => Animate(1.12f, 0.75f);
			MouseExited += () => Animate(1f, 0f);
			ButtonDown += () => Animate(0.9f, 1f);
			// On release the hover state is checked again, so a button released outside returns to
			// rest instead of staying enlarged.
			ButtonUp += () => Animate(IsHovered() ? 1.12f : 1f, IsHovered() ? 0.75f : 0f);
		}

		private void Animate(float scale, float glow)
		{
			_tween?.Kill();
			// Only enlarged buttons (scale 1.12) are drawn above their neighbours, so the bigger
			// button and glow are not covered; pressed (0.9) and resting buttons go back to 0.
			ZIndex = scale > 1f ? 2 : 0;
			_tween = CreateTween().SetParallel()
				.SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
			_tween.TweenProperty(this, "scale", Vector2.One * scale, 0.12f);
			_tween.TweenProperty(_glow, "modulate:a", (Variant)glow, 0.12f);
		}

		private static GradientTexture2D GlowTexture()
		{
			// The texture is built on the first call only and cached in the static field.
			if (_glowTexture != null) return _glowTexture;
			var gradient = new Gradient();
			gradient.SetColor(0, new Color(1f, 0.82f, 0.42f, 0.7f));
			gradient.SetColor(1, new Color(1f, 0.62f, 0.18f, 0f));
			_glowTexture = new GradientTexture2D
			{
				Gradient = gradient,
				Fill = GradientTexture2D.FillEnum.Radial,
				FillFrom = new Vector2(0.5f, 0.5f),
				FillTo = new Vector2(1f, 0.5f),
				Width = 64,
				Height = 64
			};
			return _glowTexture;
		}
	}
}
