using System;
using System.Globalization;

namespace NetworkSpeedMonitor.UI.Taskbar
{
    /// <summary>
    /// How the taskbar-only speed readout scales its numbers. Two modes auto-scale with decimal (1000) steps:
    /// "AutoBits" is the default and "AutoBytes" shows bytes. The four fixed modes ("Kbps", "Mbps", "KBps",
    /// "MBps") always show one unit (<see cref="UnitsFor"/> / <see cref="IsFixed"/>).
    /// </summary>
    public static class SpeedFormatter
    {
        /// <summary>
        /// Index 0 is the kilo unit. The auto ladder starts there because Format divides by 1000
        /// before choosing a unit, and the top entry takes anything larger.
        /// </summary>
        public static readonly string[] BitUnits = { "Kbps", "Mbps", "Gbps" };
        public static readonly string[] ByteUnits = { "KB/s", "MB/s", "GB/s" };
        private static readonly string[] FixedKbps = { "Kbps" };
        private static readonly string[] FixedMbps = { "Mbps" };
        private static readonly string[] FixedKBs = { "KB/s" };
        private static readonly string[] FixedMBs = { "MB/s" };
        /// <summary>
        /// These are mode names, not display labels: "KBps" and "MBps" here render as "KB/s" and
        /// "MB/s".
        /// </summary>
        public static readonly string[] Modes = { "AutoBits", "AutoBytes",
            "Kbps", "Mbps",
            "KBps", "MBps" };

        /// <summary>The template whose rendered size stands in for "the widest number" in the auto modes.</summary>
        public const string WidestValueTemplate = "000.0";

        /// <summary>
        /// This is an exact, case-sensitive match; padded input must go through Normalize, which
        /// trims first.
        /// </summary>
        public static bool IsValid(string? mode) => mode != null && Array.IndexOf(Modes, mode) >= 0;

        /// <summary>A stored value that is not a known mode falls back to the Auto bits mode.</summary>
        public static string Normalize(string? mode) => IsValid(mode?.Trim()) ? mode!.Trim() : "AutoBits";

        public static bool UsesBytes(string speedUnit) =>
            Normalize(speedUnit) is "AutoBytes" or "KBps" or "MBps";

        /// <summary>True for the four fixed modes.</summary>
        public static bool IsFixed(string speedUnit) => Normalize(speedUnit) switch
        {
            "Kbps" or "Mbps"
                or "KBps" or "MBps" => true,
            _ => false,
        };

        /// <summary>The cycling set for a mode (fixed modes carry one unit).</summary>
        public static string[] UnitsFor(string speedUnit) => Normalize(speedUnit) switch
        {
            "AutoBytes" => ByteUnits,
            "Kbps" => FixedKbps,
            "Mbps" => FixedMbps,
            "KBps" => FixedKBs,
            "MBps" => FixedMBs,
            _ => BitUnits,
        };

        /// <summary>
        /// Template for the readout's cached "widest value" width: a single-unit set gets "000.000" for the kilo
        /// units and "00000" otherwise; auto sets use <see cref="WidestValueTemplate"/>.
        /// </summary>
        public static string WidestTemplateFor(string[] units) => units.Length == 1
            ? (units[0] is "Kbps" or "KB/s" ? "000.000" : "00000")
            : WidestValueTemplate;

        /// <param name="bytesPerSec">Throughput in bytes per second (the app's native unit).</param>
        /// <param name="speedUnit">One of <see cref="Modes"/>; unknown values fall back to <see cref="Normalize"/>.</param>
        /// <param name="culture">Number formatting culture; defaults to the current culture.</param>
        public static FormattedSpeed Format(double bytesPerSec, string speedUnit, CultureInfo? culture = null)
        {
            culture ??= CultureInfo.CurrentCulture;
            // NaN, infinite or negative readings show as zero instead of failing or printing a
            // sign.
            if (double.IsNaN(bytesPerSec) || double.IsInfinity(bytesPerSec) || bytesPerSec < 0d) bytesPerSec = 0d;

            var mode = Normalize(speedUnit);
            var usesBytes = UsesBytes(mode);
            // The reading is bytes/s; bits modes convert once here, then both modes share one scaling ladder.
            var value = usesBytes ? bytesPerSec : bytesPerSec * 8d;

            if (IsFixed(mode))
            {
                var megaFixed = mode is "Mbps" or "MBps";
                // Fixed modes skip the unit ladder, so a large rate stays in the chosen unit, e.g.
                // 2,000,000 bytes/s in "Mbps" is 16,000,000 / 1,000,000 = "16.0".
                var scaledFixed = value / (megaFixed ? 1_000_000d : 1_000d);
                // Kilo fixed modes show whole numbers only; "N0" adds the culture's group
                // separator, e.g. "12,345" in en-US.
                string fixedNumber;
                if (megaFixed)
                {
                    // The bands end where ToString would round up into the next band (halves round
                    // away from zero), so that 9.995 lands in the one-decimal band as "10.0" instead
                    // of printing "10.00"; the auto modes use the same 99.95 edge.
                    if (scaledFixed < 9.995d)
                        fixedNumber = scaledFixed.ToString("0.00", culture);  // "0.00".."9.99"
                    else if (scaledFixed < 99.95d)
                        fixedNumber = scaledFixed.ToString("0.0", culture);   // "10.0".."99.9"
                    else
                        fixedNumber = Math.Round(scaledFixed).ToString("N0", culture); // "100" and up
                }
                else
                    fixedNumber = Math.Round(scaledFixed).ToString("N0", culture);
                return new FormattedSpeed(fixedNumber, UnitsFor(mode)[0]);
            }

            var units = usesBytes ? ByteUnits : BitUnits;
            // Auto modes start in kilo units: 125,000 bytes/s in bits is 1,000,000 / 1000 = 1000
            // Kbps, which the loop carries to "1.0" Mbps.
            var scaled = value / 1000d;
            var unitIndex = 0;
            // A number whose rounding reads 1000 (e.g. 999.7) carries into the next unit here, not in the
            // formatting below — the top unit's integer part is allowed to run past three digits (Gbps/GB/s).
            while (unitIndex < units.Length - 1 && Math.Round(scaled, scaled < 99.95 ? 1 : 0) >= 1_000d)
            {
                scaled /= 1_000d;
                unitIndex++;
            }

            // One decimal under 99.95, none above.
            var number = scaled == 0d ? "0"
                : scaled < 99.95d ? scaled.ToString("0.0", culture)
                : scaled.ToString("0", culture);
            return new FormattedSpeed(number, units[unitIndex]);
        }
    }
}
