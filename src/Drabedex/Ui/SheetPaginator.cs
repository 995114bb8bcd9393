using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>Lays a <see cref="VisualSink"/> out onto printed pages.</summary>
/// <remarks>
///     The page is drawn from a command list rather than by rendering it to an image
///     first. An image costs a round trip through a bitmap and it cannot be sampled
///     again for a higher-resolution page — the drawing can, so a page printed on a
///     printer looks the same as one saved to PDF.
/// </remarks>
public sealed class SheetPaginator : DocumentPaginator
{
    private readonly VisualSink _sink;

    public SheetPaginator(VisualSink sink, Size pageSize)
    {
        _sink = sink;
        PageSize = pageSize;
    }

    /// <summary>
    /// The sink already holds every page, so the count is final from the start.
    /// </summary>
    public override bool IsPageCountValid => true;

    public override int PageCount => _sink.Pages.Count;

    public override Size PageSize { get; set; }

    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        var (drawing, width, height) = _sink.Pages[pageNumber];
        // The factor is capped at 1, so pages only shrink, never grow. An 800-wide page on 600 of
        // printable width gives 0.75.
        var scale = Math.Min(1d, Math.Min(PageSize.Width / width, PageSize.Height / height));

        var slot = new ContainerVisual
        {
            Transform = new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(scale, scale),
                    new TranslateTransform(
                        (PageSize.Width - width * scale) / 2,
                        (PageSize.Height - height * scale) / 2)
                }
            }
        };

        var host = new DrawingVisual();
        using (var dc = host.RenderOpen())
            dc.DrawDrawing(drawing.Drawing);
        slot.Children.Add(host);

        // The bleed and content boxes are both the whole page, so nothing is clipped inside it.
        return new DocumentPage(slot, PageSize, new Rect(PageSize), new Rect(PageSize));
    }

    /// <summary>Shows the print dialog and prints every page, centred on its paper.</summary>
    public static bool Print(VisualSink sink, string jobName)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return false;
        dialog.PrintDocument(
            new SheetPaginator(sink, new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)),
            jobName);
        return true;
    }
}
