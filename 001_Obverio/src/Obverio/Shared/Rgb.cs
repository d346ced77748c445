/*
 * Colour with float channels from 0 to 1, read from hex text and written back as hex.
 */
namespace Obverio.Shared;

/// <summary>RGB-Farbe (0-1 je Kanal) mit Alpha.</summary>
public readonly record struct Rgb(float R, float G, float B, float A = 1f)
{
    public static readonly Rgb White = new(1f, 1f, 1f);
    public static Rgb FromHex(string? hex)
    {
        if (string.IsNullOrEmpty(hex)) return White;
        // Accepts six or eight hex digits; any other length or bad digit returns White rather than
        // throwing.
        string value = hex.TrimStart('#');
        if ((value.Length != 6 && value.Length != 8)
            || !int.TryParse(value.AsSpan(0, 6), System.Globalization.NumberStyles.HexNumber, null, out int rgb)) return White;
        int alpha = 255;
        if (value.Length == 8 && !int.TryParse(value.AsSpan(6, 2), System.Globalization.NumberStyles.HexNumber, null, out alpha)) return White;
        // "#ff8000" gives R 1, G about 0.502, B 0 and alpha 1.
        return new Rgb(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, alpha / 255f);
    }

    /// <summary>#rrggbb (ohne Alpha).</summary>
    public string ToHex() => $"#{ToByte(R):x2}{ToByte(G):x2}{ToByte(B):x2}";

    /// <summary>
    /// Out-of-range channels are clamped before scaling; ToHex drops alpha.
    /// </summary>
    private static int ToByte(float value) => (int)Math.Round(Math.Clamp(value, 0f, 1f) * 255);
}
