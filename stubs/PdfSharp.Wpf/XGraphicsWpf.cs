// A STAND-IN for the one member of PDFsharp's WPF build that Drabedex calls, XGraphics.FromDrawingContext. No registry
// here serves that build, and the core build Drabedex uses has no WPF drawing. With this stand-in the preview and the
// printout (VisualSink) run the whole layout but draw nothing on screen or paper: each page is laid out on a page of a
// PDF that is thrown away. The PDFs, which are the same layout, are what the core's tests check.
using System.Windows.Media;
using Drabedex.Core;
using PdfSharp.Pdf;

namespace PdfSharp.Drawing;

public static class XGraphicsWpf
{
    extension(XGraphics)
    {
        public static XGraphics FromDrawingContext(DrawingContext context, XSize size, XGraphicsUnit unit, XColor? background) =>
            new PdfSink(new PdfDocument()).NewPage(size.Width, size.Height);
    }
}
