// Stand-in for QuestPDF (not served by the package registry here): only the members the ISP report
// calls. It lays the document out with its own code (Elements.cs) and draws through PdfSharpCore.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
    /// <summary>PdfSharpCore always finds the system's fonts; kept for the callers.</summary>
    public static bool UseSystemFonts { get; set; } = true;
    /// <summary>When false, a text whose families are all missing falls back to DejaVu Sans.</summary>
    public static bool ThrowOnMissingFontFamilies { get; set; } = true;
}
