using System.Drawing;

namespace NetworkSpeedMonitor.UI.Taskbar
{
    /// <summary>
    /// Colors for the taskbar readout: text, muted text, download, upload, hover fill and the three health levels.
    /// <see cref="ForTaskbar"/> gives fixed light and dark sets; <see cref="ForAppTheme"/> takes them from the app theme.
    /// </summary>
    public sealed record SpeedPalette(Color Text, Color Muted, Color Down, Color Up, Color HoverFill, Color Good, Color Warn, Color Bad)
    {
        /// <param name="lightTaskbar">True for a light taskbar; otherwise the dark set is used.</param>
        public static SpeedPalette ForTaskbar(bool lightTaskbar) => lightTaskbar
            ? new SpeedPalette(
                Text: Color.FromArgb(0x1A, 0x1A, 0x1A),
                Muted: Color.FromArgb(0x5F, 0x5F, 0x5F),
                Down: Color.FromArgb(0x00, 0x67, 0xC0),
                Up: Color.FromArgb(0x88, 0x3F, 0xC9),       // distinct purple, not reused for error
                HoverFill: Color.FromArgb(28, 0x00, 0x00, 0x00),
                Good: Color.FromArgb(0x0F, 0x7B, 0x0F),
                Warn: Color.FromArgb(0x9D, 0x5D, 0x00),
                Bad: Color.FromArgb(196, 43, 28))
            : new SpeedPalette(
                Text: Color.FromArgb(0xF7, 0xF7, 0xF7),
                Muted: Color.FromArgb(0xBE, 0xBE, 0xBE),
                Down: Color.FromArgb(0x4C, 0xC2, 0xFF),
                Up: Color.FromArgb(0xC3, 0x9B, 0xFF),      // distinct lilac, not reused for error
                HoverFill: Color.FromArgb(26, 0xFF, 0xFF, 0xFF),
                Good: Color.FromArgb(0x6C, 0xCB, 0x5F),
                Warn: Color.FromArgb(0xFC, 0xE1, 0x00),
                Bad: Color.FromArgb(255, 153, 164));

        // The flyout's rail uses the matching Theme.* roles, including the theme's hover color.
        public static SpeedPalette ForAppTheme() => new(
            Theme.Text, Theme.TextMuted, Theme.Download, Theme.Upload, Theme.Hover, Theme.Success, Theme.Warning, Theme.Danger);

        /// <summary>
        /// Any level other than Good, Warn or Bad, including a value cast from an undefined number,
        /// draws in the muted text colour, so the dot reads as neutral. The colour comes from
        /// whichever set built this palette: the fixed light or dark taskbar set, or the app
        /// theme's roles.
        /// </summary>
        public Color DotColor(HealthLevel l) => l switch
        {
            HealthLevel.Good => Good,
            HealthLevel.Warn => Warn,
            HealthLevel.Bad => Bad,
            _ => Muted,
        };
    }
}
