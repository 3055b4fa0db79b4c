namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// How the readout's text is rasterized: the antialias mode, the font family, its size in points,
/// the GDI weight (400 is regular) and the coverage gamma used by the GDI modes.
/// </summary>
public sealed record TextRenderOptions(TextAntialias Mode, string Family, float SizePt, int Weight, float Gamma)
{
    /// <summary>
    /// GDI+ text (the enum's zero value), 9 pt regular in <see cref="GdiText.DefaultFamily"/>.
    /// Gamma only matters for the GDI modes; 1.2 thickens dark ink a little (see
    /// <see cref="TextCoverage.GammaFor"/>).
    /// </summary>
    public static TextRenderOptions Default { get; } = new(TextAntialias.GdiPlus, GdiText.DefaultFamily, 9f, 400, 1.2f);
}
