/*
 * Gives a new drawing surface of the requested width and height for each page.
 */
using PdfSharp.Drawing;

namespace Drabedex.Core;

public interface IPageSink
{
    XGraphics NewPage(double width, double height);
}
