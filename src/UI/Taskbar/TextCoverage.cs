namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Pixel arithmetic for <see cref="GdiText"/>: coverage gamma, premultiplied ink and the
/// source-over blend. Pixels are 0xAARRGGBB with premultiplied channels (Format32bppPArgb).
/// </summary>
public static class TextCoverage
{
    /// <summary>
    /// Maps a coverage byte through out = 255 · (in / 255)^(1 / gamma). Gamma above 1 thickens
    /// the antialiased edge; 1, or a value that is not a positive number, gives the identity.
    /// </summary>
    public static byte[] BuildLut(float gamma)
    {
        if (!(gamma > 0f) || float.IsInfinity(gamma)) gamma = 1f;
        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
            lut[i] = (byte)Math.Round(255d * Math.Pow(i / 255d, 1d / gamma));
        return lut;
    }

    /// <summary>
    /// Gamma for one ink colour: the full <paramref name="gamma"/> for black ink, easing to 1 for
    /// white ink, since light text on a dark taskbar already looks heavier than dark text on a
    /// light one.
    /// </summary>
    public static float GammaFor(Color ink, float gamma)
    {
        float luma = (0.2126f * ink.R + 0.7152f * ink.G + 0.0722f * ink.B) / 255f;
        return 1f + (gamma - 1f) * (1f - luma);
    }

    /// <summary>The ink colour at the given coverage, premultiplied (ink alpha counts too).</summary>
    public static uint Premultiplied(byte coverage, Color color)
    {
        uint a = (uint)(coverage * color.A + 127) / 255;
        uint r = (color.R * a + 127) / 255, g = (color.G * a + 127) / 255, b = (color.B * a + 127) / 255;
        return a << 24 | r << 16 | g << 8 | b;
    }

    /// <summary>Premultiplied source-over: each channel is src + dst · (255 − srcAlpha) / 255.</summary>
    public static uint Over(uint src, uint dst)
    {
        uint inv = 255 - (src >> 24);
        uint result = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            uint c = ((src >> shift) & 0xFF) + (((dst >> shift) & 0xFF) * inv + 127) / 255;
            result |= Math.Min(255u, c) << shift;
        }
        return result;
    }

    /// <summary>
    /// Coverage 0–1 of one channel from the same ink drawn on white and on black: on black the
    /// pixel is a · ink, on white a · ink + (1 − a) · 255, so a = 1 − (white − black) / 255.
    /// </summary>
    public static float DualAlpha(byte white, byte black) =>
        Math.Max(0f, Math.Min(1f, 1f - (white - black) / 255f));
}
