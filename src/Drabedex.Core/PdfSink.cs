using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Drabedex.Core;

/// <summary>The page sink for PDFs: each new page is added to the document, at the size asked for, in points.</summary>
public sealed class PdfSink(PdfDocument pdf) : IPageSink
{
    /// <summary>
    /// The font settings are process-wide, so they are set once, before any page is drawn.
    /// </summary>
    static PdfSink()
    {
        // On Windows PDFsharp reads the Windows fonts; elsewhere the family is served from the machine's own fonts.
        if (OperatingSystem.IsWindows()) GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        else GlobalFontSettings.FontResolver = new MachineFonts();
    }

    public XGraphics NewPage(double width, double height)
    {
        var page = pdf.AddPage();
        page.Width = XUnit.FromPoint(width);
        page.Height = XUnit.FromPoint(height);
        return XGraphics.FromPdfPage(page);
    }

    /// <summary>Every family asked for ("Segoe UI") drawn in DejaVu Sans, which Linux machines carry.</summary>
    sealed class MachineFonts : IFontResolver
    {
        static readonly string[] Folders = ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts")];

        /// <summary>
        /// The family name is ignored: bold has its own face file, while italic is only simulated.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "DejaVuSans-Bold" : "DejaVuSans", false, italic);

        /// <summary>
        /// Missing folders are skipped because EnumerateFiles throws on them; the first matching
        /// file, in folder order, wins.
        /// </summary>
        public byte[] GetFont(string faceName) =>
            Folders.Where(Directory.Exists)
                .SelectMany(f => Directory.EnumerateFiles(f, faceName + ".ttf", SearchOption.AllDirectories))
                .Select(File.ReadAllBytes).FirstOrDefault()
            ?? throw new FileNotFoundException($"The font {faceName}.ttf was not found. Install fonts-dejavu-core.");
    }
}
