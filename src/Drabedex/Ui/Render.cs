using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Drabedex.Core;
using PdfSharp.Drawing;
using PdfSharp.Events;

namespace Drabedex.Ui;

/// <summary>A page sink that draws into WPF DrawingVisuals through PdfSharp's own XGraphics-on-DrawingContext
/// route — the same drawing code the PDF path runs, so what is previewed is what is printed.</summary>
public sealed class VisualSink : IPageSink
{
    public readonly List<(DrawingVisual Visual, double W, double H)> Pages = new();
    private DrawingContext? _open;

    public PdfSharp.Drawing.XGraphics NewPage(double width, double height)
    {
        // Closes the previous page's context first; a visual shows nothing drawn until its context
        // is closed.
        Finish();
        var v = new DrawingVisual();
        _open = v.RenderOpen();
        // PdfSharp draws in points; the visual is laid out in 96 dpi device-independent pixels.
        const double scale = 96d / 72d;
        _open.PushTransform(new ScaleTransform(scale, scale));
        Pages.Add((v, width * 96d / 72d, height * 96d / 72d));
        // PdfSharp is given the size in points; the transform pushed above does the scaling.
        return XGraphics.FromDrawingContext(_open, new XSize(width, height), XGraphicsUnit.Presentation, null);
    }

    public void Finish()
    {
        // Closing a context that is already closed throws ObjectDisposedException; that is ignored
        // so Finish can run more than once.
        try { _open?.Close(); } catch (ObjectDisposedException) { }
        _open = null;
    }

    /// <summary>The whole document, every copy, drawn exactly as the PDF path draws it: each copy is
    /// measured once first, then drawn with the measured result.</summary>
    public static VisualSink Of(Doc d, Business b, PrintOptions options)
    {
        var sink = new VisualSink();
        // With no copies listed, the document is drawn once under an empty copy name.
        foreach (var copy in options.Copies.Count == 0 ? [""] : options.Copies)
        {
            var measure = new VisualSink();
            // The measuring pass draws into a sink that is thrown away; the number it returns is
            // passed to the real pass so both lay out the same way.
            int grid = Renderer.DrawDocument(measure, d, b, Session.Data, options, copy);
            measure.Finish();
            Renderer.DrawDocument(sink, d, b, Session.Data, options, copy, grid);
            // Each copy's last page is closed before the next copy starts.
            sink.Finish();
        }
        return sink;
    }
}

/// <summary>The WPF print preview: a continuous-scroll page column on a dark ground, with a drop shadow
/// under each sheet so the page reads as paper on a table. Every page is drawn from the DrawingVisual
/// list, never re-derived from the data.</summary>
public sealed class PagesView : ScrollViewer
{
    private readonly StackPanel _stack;

    public PagesView()
    {
        _stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        Background = Kit.Panel2;
        Content = _stack;
    }

    public void Show(VisualSink sink)
    {
        _stack.Children.Clear();
        foreach (var (visual, w, h) in sink.Pages)
        {
            // White is the paper, deliberately — and the dark ground, the shadow and the layout margin
            // are what keep the page from scrolling away into a white-on-white nothing.
            _stack.Children.Add(new Border
            {
                Background = Brushes.White, Margin = new Thickness(18, 18, 18, 0),
                Child = new Sheet(visual, w, h),
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 1, Opacity = 0.28 },
            });
        }
        // A spacer below the last sheet, since each sheet's border carries only a top margin.
        _stack.Children.Add(new Border { Height = 18 });
    }

    private sealed class Sheet : FrameworkElement
    {
        private readonly DrawingVisual _visual;
        /// <summary>
        /// AddVisualChild and the two overrides are what make WPF render the visual; the index is
        /// ignored because there is exactly one child.
        /// </summary>
        public Sheet(DrawingVisual visual, double w, double h) { _visual = visual; Width = w; Height = h; AddVisualChild(visual); }
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _visual;
    }
}
