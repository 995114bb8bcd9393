/*
 * Lays out GST invoices and related vouchers, payment receipts and tabular reports as PDF pages
 * with PdfSharp. A single vertical cursor (_y) moves down the page as each drawing step adds the
 * height it used. Every layout opens pages through Page(), which resets the cursor and runs a
 * per-layout hook that draws the footer and any watermark or repeated header. Need() and the
 * item-table check start a new page when a block would run into the footer band. Documents and
 * reports are laid out twice: a first pass into a throw-away PDF counts the pages, so the second
 * pass can print "Page n / total". Wrap measures text against the open page's graphics, so a page
 * must exist before any text is measured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using QRCoder;

namespace Drabedex.Core;

/// <summary>
/// Lays out invoices, receipts and reports on A4 or A5 pages in pt (1 pt = 1/72 inch, the unit PDF uses).
/// </summary>
public sealed class Renderer
{
    /// <summary>
    /// Family for every font, both the ones made through F and the watermark font.
    /// </summary>
    const string Family = "Segoe UI";

    /// <summary>
    /// Receives each new page, so the same layout can draw into a PDF document or into any other
    /// IPageSink given to DrawDocument.
    /// </summary>
    readonly IPageSink _sink;

    /// <summary>
    /// Page width and height in pt, the margin kept on all four sides, and a scale applied to font
    /// sizes and most spacing. The scale is 1 on A4 and 0.8 on A5, so an A5 page is a shrunken copy
    /// of the A4 layout.
    /// </summary>
    readonly double _w, _h, _m, _s;
    /// <summary>
    /// Colour for titles, rules and the classic template's filled bars; set once in the
    /// constructor.
    /// </summary>
    readonly XColor _accent;
    /// <summary>
    /// The code branches on "classic", "modern" and "plain". Any other value follows the modern
    /// branches, except that the item-table header is unfilled and the rows are not striped.
    /// </summary>
    readonly string _template;

    /// <summary>
    /// Graphics of the page being drawn. Page() disposes the old one and replaces it, and each
    /// layout method disposes the last one before it returns.
    /// </summary>
    XGraphics _g;
    /// <summary>
    /// Vertical cursor in pt from the top of the page, marking the next free y.
    /// </summary>
    double _y;
    /// <summary>
    /// Pages opened by this instance. A new Renderer starts at 0, which is why every copy and every
    /// pass builds its own instance.
    /// </summary>
    int _page;
    /// <summary>
    /// Page() runs this after it resets the cursor. Document and Table set it before their first
    /// Page() call so the first page gets it too. Receipts leave it null.
    /// </summary>
    Action? _onNewPage;

    readonly XColor _ink = XColor.FromArgb(28, 28, 34), _dim = XColor.FromArgb(96, 96, 108), _line = XColor.FromArgb(196, 198, 206),
        _soft = XColor.FromArgb(244, 245, 248);

    /// <summary>
    /// Invariant culture keeps dates and amounts in the layout and the UPI link independent of the
    /// machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    Renderer(IPageSink sink, string paper, bool landscape, string template, string accent)
    {
        _sink = sink;
        // Any paper value other than "A5" gets the A4 size, margin and scale. The sizes are
        // portrait, and landscape swaps them, so A5 landscape is 595.28 pt wide by 419.53 pt tall.
        bool a5 = paper == "A5";
        (_w, _h) = a5 ? (419.53, 595.28) : (595.28, 841.89);
        if (landscape) (_w, _h) = (_h, _w);
        _m = a5 ? 22 : 34;
        _s = a5 ? 0.8 : 1;
        _template = template;
        try
        {
            // Only the red, green and blue channels are kept, so any alpha in the parsed colour is
            // dropped. A string that FromHtml rejects with an exception gets the fixed fallback
            // colour.
            var c = System.Drawing.ColorTranslator.FromHtml(accent);
            _accent = XColor.FromArgb(c.R, c.G, c.B);
        }
        catch
        {
            _accent = XColor.FromArgb(31, 58, 95);
        }
        // The plain template ignores the requested accent, even a valid one.
        if (template == "plain") _accent = XColor.FromArgb(40, 40, 40);
    }

    /// <summary>
    /// Sizes are given at A4 scale and multiplied by _s, so F(14, true) is 14 pt on A4 and 11.2 pt
    /// on A5. Each call builds a new font.
    /// </summary>
    XFont F(double size, bool bold = false) => new(Family, size * _s, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
    XSolidBrush B(XColor c) => new(c);
    /// <summary>
    /// For A4 portrait the usable width is 595.28 − 2 × 34 = 527.28 pt.
    /// </summary>
    double Right => _w - _m;
    double Width => _w - 2 * _m;

    /// <summary>
    /// The previous page's graphics are disposed before the sink hands out the next page. _y then
    /// returns to the top margin, and the hook may move it further down.
    /// </summary>
    void Page()
    {
        _g?.Dispose();
        _g = _sink.NewPage(_w, _h);
        _page++;
        _y = _m;
        _onNewPage?.Invoke();
    }

    void Need(double height)
    {
        // The bottom 14 × _s pt above the margin is kept for the footer, so on A4 portrait a block
        // may end at 841.89 − 34 − 14 = 793.89 pt at most. A block taller than a whole page still
        // gets a fresh page and then runs past the footer band.
        if (_y + height > _h - _m - 14 * _s) Page();
    }

    /// <summary>
    /// Breaks text to the width it is given. PdfSharp does not wrap on its own, so we measure each word
    /// and carry it to the next line when the line is full.
    /// </summary>
    List<string> Wrap(string text, XFont font, double width)
    {
        var lines = new List<string>();
        // Null text is treated as empty. Each \n starts a paragraph, so an empty paragraph becomes
        // a blank line.
        foreach (var para in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = "";
            // Runs of spaces collapse because empty entries are dropped; tabs are not split on.
            foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                // The first word of a line is always taken, so a single word wider than the width
                // overflows instead of being cut. Any later word moves down once the joined line
                // measures too wide.
                if (line.Length > 0 && _g.MeasureString(next, font).Width > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = next;
            }
            lines.Add(line);
        }
        while (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>
    /// Pitch is 1.32 × the font size, which already includes _s. Body text F(8.5) on A4 gives 8.5 ×
    /// 1.32 = 11.22 pt per line.
    /// </summary>
    double LineHeight(XFont font) => font.Size * 1.32;

    /// <summary>Draws wrapped text and returns the height it took.</summary>
    double Text(string text, XFont font, XColor color, double x, double y, double width, bool right = false, bool draw = true)
    {
        // Each line gets its own box, one pitch tall, under the previous line. With draw false,
        // nothing is drawn but the same height is returned.
        var lines = Wrap(text, font, width);
        double lh = LineHeight(font);
        if (draw)
        {
            for (int i = 0; i < lines.Count; i++)
                _g.DrawString(lines[i], font, B(color), new XRect(x, y + i * lh, width, lh),
                    right ? XStringFormats.TopRight : XStringFormats.TopLeft);
        }
        // y is not moved here; each caller adds the returned height to its own cursor.
        return lines.Count * lh;
    }

    /// <summary>Measures without drawing.</summary>
    double Measure(string text, XFont font, double width) => Wrap(text, font, width).Count * LineHeight(font);

    /// <summary>
    /// Runs from margin to margin at y, as a grey hairline unless a colour is given.
    /// </summary>
    void Rule(double y, XColor? color = null, double weight = 0.6)
        => _g.DrawLine(new XPen(color ?? _line, weight), _m, y, Right, y);

    // ----------------------------------------------------------------------------------------------
    // Invoice, quotation, proforma, challan, credit, debit
    // ----------------------------------------------------------------------------------------------

    /// <summary>Builds the document once per requested copy and returns one PDF.</summary>
    public static byte[] DocumentPdf(Doc d, Business now, Db db, PrintOptions options)
    {
        // Trim drops the trailing space when the number is empty. Title and author go into the
        // PDF's document info.
        var title = $"{d.Title} {d.Number}".Trim();
        using var pdf = NewPdf(title, d.X.Supplier?.Name ?? now.Name);

        // Each copy is a separate document laid out from page one. The page total has to be known
        // before the first page is drawn so the footer can give it, so the copies
        // are counted into their own throw-away document first.
        var copies = options.Copies.Count > 0 ? options.Copies : new List<string> { "" };
        // An empty copy list still renders once with an empty label, and an empty label prints no
        // copy line. Each copy repeats both passes, so three copy labels mean six layouts.
        foreach (var copy in copies)
        {
            int pages;
            // The probe passes pages = 0, so its footer has no total. The page count it returns
            // becomes the total for the real pass, which only holds while both passes get
            // identical arguments.
            using (var probe = new PdfDocument())
                pages = new Renderer(new PdfSink(probe), options.Paper, false, options.Template, options.Accent)
                    .Document(d, now, db, options, copy, 0);

            new Renderer(new PdfSink(pdf), options.Paper, false, options.Template, options.Accent)
                .Document(d, now, db, options, copy, pages);
        }
        // Every copy lands in the same file, and page numbers restart at 1 for each copy because
        // each uses a fresh Renderer.
        return Save(pdf);
    }

    /// <summary>Lays the document out onto whatever sink it is given, so the same layout code prints and draws.</summary>
    public static int DrawDocument(IPageSink sink, Doc d, Business now, Db db, PrintOptions options, string copy, int pages = 0)
        => new Renderer(sink, options.Paper, false, options.Template, options.Accent).Document(d, now, db, options, copy, pages);

    /// <summary>
    /// Content streams are compressed. The creator field is fixed, while title and author come from
    /// the caller.
    /// </summary>
    static PdfDocument NewPdf(string title, string author) => new()
    {
        Info = { Title = title, Author = author, Creator = "Drabedex" },
        Options = { CompressContentStreams = true, NoCompression = false }
    };

    static byte[] Save(PdfDocument pdf)
    {
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns null instead of throwing for absent or unreadable image bytes. Callers test for null
    /// inside a using block, which accepts null.
    /// </summary>
    static XImage Picture(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null!;
        try { return XImage.FromStream(new MemoryStream(bytes)); }
        catch { return null!; }
    }

    /// <summary>
    /// Lays out one copy and returns its page count. pages is the total from a probe pass, or 0 to
    /// leave the total out of the footer.
    /// </summary>
    int Document(Doc d, Business now, Db db, PrintOptions options, string copy, int pages)
    {
        // A supplier on the document replaces the business for name, address, GSTIN, bank and UPI
        // details. The logo and signature below are still read from now.
        var seller = d.X.Supplier ?? now;
        // With tax off, the place of supply, reverse charge, GST column, tax total rows and tax
        // summaries are all left out. A state that db.State cannot find gets the SGST heading.
        bool gstOn = d.ChargeTax;

        // What the GST breakup column heads call the State portion.
        string taxName = db.State(seller.StateCode)?.UnionTerritory == true ? Words.Utgst : Words.Sgst;

        // The item table and sub total use d.Entered, while the tax summaries further down group
        // d.Lines.
        var lines = d.Entered.ToList();
        // The watermark is drawn first so the page content covers it. The footer then fills the
        // reserved band. On later pages _y moves down 4 pt (not scaled) before the repeated table
        // header.
        _onNewPage = () =>
        {
            // Cancels and drafts are flagged on every page, not only the first one.
            if (d.IsCancelled || d.IsDraft)
                Watermark(d.IsCancelled ? Words.Cancelled : Words.Draft);
            string foot = (d.Title + " " + d.Number).Trim() + (pages > 0 ? $"   {Words.Page} {_page} / {pages}" : "");
            _g.DrawString(foot, F(7), B(_dim), new XRect(_m, _h - _m - 4 * _s, Width, 10), XStringFormats.TopRight);
            if (_page > 1) _y += 4;
        };
        // The hook is already assigned, so page one gets its footer and watermark here.
        Page();
        // Marks where the header began so the header can be held to a minimum height.
        double top = _y;

        // Header block: seller on the left.
        // Composition sellers may not collect tax; label the document instead of inventing tax.
        if (seller.GstType == "composition" && d.Type is "invoice" or "bos")
        {
            // The banner spans the full width and moves top below itself, so the minimum header
            // height is counted from under it.
            _g.DrawString(Words.Composition, F(7.5, true), B(_ink),
                new XRect(_m, _y, Width, 10), XStringFormats.TopCenter);
            _y += 13 * _s;
            top = _y;
        }
        // Right column for the title and voucher details; the seller block gets the rest, less an
        // 8 pt gap.
        double headW = 190 * _s;

        double nameW = Width - headW - 8;
        double nameX = _m;
        // The logo is 46 × _s tall, with width from its pixel aspect ratio capped at 110 × _s.
        // Math.Max(1, …) avoids dividing by zero. A 200 × 100 px logo on A4 gets min(110, 92) = 92
        // pt, and the seller text starts 101 pt further right.
        using (var pic = Picture(now.Logo))
        {
            if (pic != null)
            {
                double lh = 46 * _s;
                double lw = Math.Min(110 * _s, lh * pic.PixelWidth / Math.Max(1, pic.PixelHeight));
                _g.DrawImage(pic, nameX, _y, lw, lh);
                nameX += lw + 9 * _s;
                nameW -= lw + 9 * _s;
            }
        }

        double nameY = _y;
        // Plain prints the seller name in ink; other templates use the accent.
        nameY += Text(seller.Name, F(14, true), _template == "plain" ? _ink : _accent, nameX, nameY, nameW);
        // The legal name appears only when a trade name exists and differs from it.
        if (seller.TradeName.Length > 0 && seller.LegalName != seller.TradeName)
            nameY += Text(seller.LegalName, F(8), _dim, nameX, nameY, nameW);

        // Newlines in the address become commas, and empty address, city or PIN parts are skipped.
        nameY += Text(string.Join(", ", new[] { seller.Address.Replace("\r", "").Replace("\n", ", "), seller.City, seller.Pin }.Where(p => p.Length > 0)),
            F(8), _ink, nameX, nameY, nameW);
        string stateName = db.StateName(seller.StateCode);
        nameY += Text($"{Words.State}: {stateName} ({seller.StateCode})", F(8), _ink, nameX, nameY, nameW);
        // PAN joins the GSTIN line only when both are present.
        if (seller.Gstin.Length > 0)
            nameY += Text($"{Words.Gstin}: " + seller.Gstin + (seller.Pan.Length > 0 ? "    PAN: " + seller.Pan : ""), F(8, true), _ink, nameX, nameY, nameW);
        string contact = string.Join("    ", new[] { seller.Phone, seller.Email }.Where(p => p.Length > 0));
        if (contact.Length > 0) nameY += Text(contact, F(8), _dim, nameX, nameY, nameW);

        // Voucher block, right column: Number, Date, reverse charge, PO.
        double headX = Right - headW;
        double blockY = _y;
        // Classic draws the title in white on a filled accent bar. Other templates draw it larger,
        // right aligned, in the accent colour.
        if (_template == "classic")
        {
            _g.DrawRectangle(B(_accent), headX, blockY, headW, 22 * _s);
            _g.DrawString(d.Title.ToUpperInvariant(), F(11, true), XBrushes.White,
                new XRect(headX, blockY + 4.5 * _s, headW, 14), XStringFormats.TopCenter);
            blockY += 26 * _s;
        }
        else
        {
            _g.DrawString(d.Title.ToUpperInvariant(), F(15, true), B(_accent),
                new XRect(headX, blockY, headW, 18), XStringFormats.TopRight);
            blockY += 22 * _s;
        }

        if (copy.Length > 0)
        {
            _g.DrawString(copy, F(7.5, true), B(_dim), new XRect(headX, blockY, headW, 10), XStringFormats.TopRight);
            blockY += 12 * _s;
        }

        // An empty number shows "-", and all dates print as dd-MM-yyyy in invariant culture.
        var box = new List<(string, string)>
        {
            (Words.Number, d.Number.Length > 0 ? d.Number : "-"),
            (Words.Date, d.Date.ToString("dd-MM-yyyy", Inv)),
        };
        if (d.DueDate is { } due) box.Add((Words.Due, due.ToString("dd-MM-yyyy", Inv)));
        if (gstOn) box.Add((Words.PlaceOfSupply, db.StateName(d.PosState) + " (" + d.PosState + ")"));
        if (gstOn) box.Add((Words.ReverseCharge, d.ReverseCharge ? "Yes" : "No"));
        if (d.X.PoRef.Length > 0) box.Add((Words.PoRef, d.X.PoRef + (d.X.PoDate.Length > 0 ? ", " + d.X.PoDate : "")));
        // The referenced date is reformatted only when it parses; otherwise only the reference
        // number is printed.
        if (d.Type is "credit" or "debit") box.Add((Words.Against, d.X.RefNumber + (DateOnly.TryParse(d.X.RefDate, out var rd) ? ", " + rd.ToString("dd-MM-yyyy", Inv) : "")));

        // Labels take the left 42% of the column unwrapped, and values wrap in the right 58%. On
        // A4 that is 79.8 pt and 110.2 pt. Each pair advances by the value's wrapped height.
        foreach (var (k, v) in box)
        {
            _g.DrawString(k, F(8), B(_dim), new XRect(headX, blockY, headW * 0.42, 10), XStringFormats.TopLeft);
            blockY += Text(v, F(8, true), _ink, headX + headW * 0.42, blockY, headW * 0.58, true);
        }

        // The header ends under the taller column, never less than 46 × _s below top, plus 7 × _s.
        // With nameY 120, blockY 110 and top 34 on A4: max(120, 110, 80) + 7 = 127.
        _y = Math.Max(Math.Max(nameY, blockY), top + 46 * _s) + 7 * _s;
        Rule(_y, _accent, 1);
        _y += 7 * _s;

        // Party block: two columns, Bill to / Ship to.
        double half = (Width - 12) / 2, partyY = _y;

        // Draws one party column from partyY, which both columns share, and returns where it
        // ended. half is each column's width after a 12 pt gutter.
        double Party(string heading, double px, string name, string address, string stateCode, string gstin, string more)
        {
            double py = partyY;
            _g.DrawString(heading.ToUpperInvariant(), F(7, true), B(_dim), new XRect(px, py, half, 10), XStringFormats.TopLeft);
            py += 10 * _s;
            // A missing name prints "-". Empty address, state, GSTIN and extra lines are skipped.
            py += Text(name.Length > 0 ? name : "-", F(9.5, true), _ink, px, py, half);
            if (address.Length > 0)
                py += Text(address.Replace("\r", "").Replace("\n", ", "), F(8), _ink, px, py, half);
            if (stateCode.Length > 0)
                py += Text($"{Words.State}: {db.StateName(stateCode)} ({stateCode})", F(8), _ink, px, py, half);
            if (gstin.Length > 0)
                py += Text($"{Words.Gstin}: " + gstin, F(8, true), _ink, px, py, half);
            if (more.Length > 0)
                py += Text(more, F(8), _dim, px, py, half);
            return py;
        }

        // A named buyer without a GSTIN on a taxed document is labelled unregistered. With tax off
        // or no name, the GSTIN line is simply left out.
        string buyerGstin = d.CustGstin.Length > 0 ? d.CustGstin : (gstOn && d.CustName.Length > 0 ? Words.Unregistered : "");
        double billY = Party(Words.BillTo, _m, d.CustName, d.X.BillAddress, d.CustState, buyerGstin,
            string.Join("    ", new[] { d.X.CustPhone, d.X.CustEmail }.Where(p => p.Length > 0)));

        // Defaults to the block's top, so a missing Ship-to column adds no height.
        var shipY = _y;
        var ship = new List<string>();
        if (d.X.Transporter.Length > 0) ship.Add($"{Words.Transport}: {d.X.Transporter}");
        if (d.X.Vehicle.Length > 0) ship.Add($"{Words.Vehicle}: {d.X.Vehicle}");
        if (d.X.LrNo.Length > 0) ship.Add($"{Words.LrNo}: {d.X.LrNo}");
        // Ship-to appears only for a separate ship address or transport details. Without its own
        // address it repeats the bill address and state, omits the name, and never shows a GSTIN.
        if (d.X.ShipAddress.Length > 0 || ship.Count > 0)
            shipY = Party(Words.ShipTo, _m + half + 12,
                d.X.ShipAddress.Length > 0 ? d.CustName : "",
                d.X.ShipAddress.Length > 0 ? d.X.ShipAddress : d.X.BillAddress,
                d.X.ShipState.Length > 0 ? d.X.ShipState : d.CustState,
                "", string.Join("    ", ship));
        _y = Math.Max(billY, shipY) + 8 * _s;

        // Item table. A single table carries every line, even if it runs to more than one page:
        // PDF has no native continuation, so paging is done by measuring each row first and
        // starting a new page (with the header repeated) when it does not fit in what is left.
        bool anyDisc = lines.Any(l => l.LineDisc != 0);
        // Checked across all lines, so an optional column appears on every row or on none.
        bool anyHsn = lines.Any(l => l.Hsn.Length > 0);

        // HSN, discount and GST columns exist only when needed, which shifts later indexes. The
        // Cell calls below advance c in the same order the columns are added here.
        var cols = new List<(string Head, double Weight, bool Right)>
        {
            ("#", 0.28, false), (Words.Item, 3.4, false)
        };
        if (anyHsn) cols.Add((Words.Hsn, 0.85, false));
        cols.Add((Words.Qty, 0.75, true));
        cols.Add((Words.Unit, 0.55, false));
        cols.Add((Words.Price, 1.1, true));
        if (anyDisc) cols.Add((Words.Discount, 0.95, true));
        if (gstOn) cols.Add((Words.Gst, 0.7, true));
        cols.Add((Words.Amount, 1.3, true));

        // Weights share the width proportionally. With every optional column present they sum to
        // 9.88, so on A4 portrait cw ≈ 53.37 pt, "#" is about 14.9 pt and Item about 181.5 pt.
        double cw = Width / cols.Sum(c => c.Weight);
        // xs[i] to xs[i + 1] bounds column i, and the last entry lands on Right.
        var xs = new double[cols.Count + 1];
        xs[0] = _m;
        for (int i = 0; i < cols.Count; i++) xs[i + 1] = xs[i] + cols[i].Weight * cw;

        double pad = 3 * _s;
        XFont head = F(7.5, true), body = F(8.5);
        var small = F(7.5);

        // Draws at _y and moves it below the header. It runs before the first row and again after
        // each page break inside the table.
        void TableHead()
        {
            double rh = 15 * _s;
            if (_template == "classic") _g.DrawRectangle(B(_accent), _m, _y, Width, rh);
            else if (_template == "modern") _g.DrawRectangle(B(_soft), _m, _y, Width, rh);

            var color = _template == "classic" ? XColors.White : _ink;
            for (int i = 0; i < cols.Count; i++)
                _g.DrawString(cols[i].Head, head, B(color), new XRect(xs[i] + pad, _y + 3.2 * _s, xs[i + 1] - xs[i] - 2 * pad, 10),
                    cols[i].Right ? XStringFormats.TopRight : XStringFormats.TopLeft);

            _y += rh;
            // Non-classic templates separate header and rows with a dark rule; classic relies on
            // its filled bar.
            if (_template != "classic") Rule(_y, _ink, 0.7);
        }

        // Every cell but the description is one unwrapped line in a 10 pt box, aligned per column.
        void Cell(int c, string text, bool bold = false)
        {
            _g.DrawString(text, bold ? F(8.5, true) : body, B(_ink),
                new XRect(xs[c] + pad, _y + pad, xs[c + 1] - xs[c] - 2 * pad, 10),
                cols[c].Right ? XStringFormats.TopRight : XStringFormats.TopLeft);
        }

        TableHead();

        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // Usable width of the description column, the only column that wraps.
            double descW = xs[2] - xs[1] - 2 * pad;

            // Wrapped height of every wrappable cell in the row, so a tall description can move the
            // whole row and every cell inside it stays level.
            double rowH = Measure(l.Name, body, descW)
                          + (l.Description.Length > 0 ? Measure(l.Description, small, descW) : 0) + 2 * pad;

            // Same limit as Need, kept inline so the table header is redrawn after the break. A
            // row taller than a page still goes on a single page.
            if (_y + rowH > _h - _m - 14 * _s)
            {
                Page();
                TableHead();
            }

            // Modern shades the second, fourth and later even-numbered rows, before the text so
            // the text sits on the fill.
            if (_template == "modern" && i % 2 == 1) _g.DrawRectangle(B(_soft), _m, _y, Width, rowH);

            double ry = _y + pad;
            int c = 0;
            Cell(c++, (i + 1).ToString(Inv));
            // The description follows in smaller dim type directly under the wrapped name.
            double nameH = Text(l.Name, body, _ink, xs[1] + pad, ry, descW);
            if (l.Description.Length > 0)
                Text(l.Description, small, _dim, xs[1] + pad, ry + nameH, descW);
            // Columns 0 and 1 are done, so the remaining cells start at index 2.
            c = 2;
            if (anyHsn) Cell(c++, l.Hsn);
            Cell(c++, Money.Number(l.Qty));
            Cell(c++, l.Unit);
            Cell(c++, Money.Format(l.Price));
            // Percent discounts show the entered percentage and fixed ones the discount amount;
            // undiscounted lines leave the cell empty.
            if (anyDisc) Cell(c++, l.LineDisc == 0 ? "" : (l.DiscKind == DiscKind.Percent ? Money.Plain(l.Disc) + "%" : Money.Format(l.LineDisc)));
            // Non-taxable kinds show their kind name instead of a rate.
            if (gstOn) Cell(c++, l.Kind == TaxKind.Taxable ? Money.Plain(l.Rate) + "%" : Db.KindName(l.Kind));
            // The invoice-level discount is not applied here; it appears only in the totals block.
            Cell(c, Money.Format(l.Gross - l.LineDisc));

            _y += rowH;
            Rule(_y, _line, 0.4);
        }

        _y += 6 * _s;

        // Totals block, right aligned: sub total, discount, GST breakup, round off, total.

        var totals = new List<(string, string, bool)>();
        // The sub total is recomputed from the lines, while the tax, round-off and payable figures
        // come from the document itself.
        decimal sub = lines.Sum(l => l.Gross - l.LineDisc);
        decimal invDisc = lines.Sum(l => l.InvDisc);

        totals.Add((Words.SubTotal, Money.Format(sub), false));
        if (invDisc != 0) totals.Add((Words.InvoiceDiscount, "-" + Money.Format(invDisc), false));
        if (d.X.Shipping != 0) totals.Add((Words.Shipping, Money.Format(d.X.Shipping), false));
        if (gstOn)
        {
            totals.Add((Words.Taxable, Money.Format(d.Taxable), false));
            // Inter-state supplies show one IGST row. Intra-state supplies split into CGST and the
            // state portion, labelled SGST or UTGST.
            if (d.InterState) totals.Add((Words.Igst, Money.Format(d.Igst), false));
            else { totals.Add((Words.Cgst, Money.Format(d.Cgst), false)); totals.Add((taxName, Money.Format(d.Sgst), false)); }
            if (d.Cess != 0) totals.Add((Words.Cess, Money.Format(d.Cess), false));
        }
        if (d.RoundOff != 0) totals.Add((Words.RoundOff, Money.Format(d.RoundOff), false));
        // Only the final total is flagged big, which the loop below draws as a highlighted row.
        totals.Add((Words.Total, "₹ " + Money.Format(d.Payable), true));

        // The totals box is 205 × _s wide against the right margin. block allows 13 × _s per row
        // plus 8 × _s for the taller total row, so six rows on A4 need 86 pt.
        double bw = 205 * _s, bx = Right - bw;
        double totalRowH = 13 * _s;
        double block = totals.Count * totalRowH + 8 * _s;

        // The amount in words, bank details and UPI QR stand beside the totals, and are often the taller of the two.
        double wordsW = Width - bw - 14 * _s;
        // The QR needs the option, a seller UPI ID and a positive payable amount.
        double qrSize = options.UpiQr && seller.UpiId.Length > 0 && d.Payable > 0 ? 62 * _s : 0;
        var bankLines = new[]
        {
            seller.BankName, seller.BankAccount.Length > 0 ? "A/c " + seller.BankAccount : "",
            seller.BankIfsc.Length > 0 ? "IFSC " + seller.BankIfsc : "", seller.BankBranch,
            seller.UpiId.Length > 0 ? "UPI " + seller.UpiId : ""
        }.Where(p => p.Length > 0).ToList();
        // Bank details, and with them the QR, print only for these types and only when an account
        // number or UPI ID exists.
        bool bank = d.Type is "invoice" or "bos" or "debit" or "proforma" && (seller.BankAccount.Length > 0 || seller.UpiId.Length > 0);
        // With a QR, the bank text narrows by its width plus an 8 × _s gap.
        double textW = wordsW - (qrSize > 0 ? qrSize + 8 * _s : 0);
        // Predicts the left column's height with the same pieces and spacing drawn below: a 10 ×
        // _s heading and 3 × _s after the amount, the optional notes, then the bank lines or the
        // QR, whichever is taller. The drawing and this estimate must change together, or the
        // block can overlap the footer.
        double words = 13 * _s + Measure(Money.InWords(d.Payable), F(8.5, true), wordsW)
                       + (d.Inclusive ? Measure(Words.Inclusive, F(7.5), wordsW) : 0)
                       + (d.ReverseCharge ? Measure(Words.RcmNote, F(7.5, true), wordsW) : 0)
                       + (d.Type is "credit" or "debit" && d.X.Reason.Length > 0 ? Measure($"{Words.Reason}: " + d.X.Reason, F(8), wordsW) : 0)
                       + (bank ? 4 * _s + Math.Max(10 * _s + bankLines.Sum(l => Measure(l, F(8), textW)),
                           qrSize > 0 ? qrSize + 10 * _s : 0) : 0);
        // Both columns start at one y, so the page break follows the taller one, with at least 70
        // × _s kept.
        Need(Math.Max(Math.Max(block, words), 70 * _s));

        double totalsY = _y;
        foreach (var (k, v, big) in totals)
        {
            // The total row gets 2 × _s above it and a band 4 × _s taller than a normal row. Plain
            // draws only a rule, classic an accent fill with white text, and the others a light
            // fill.
            if (big)
            {
                totalsY += 2 * _s;
                if (_template == "plain") _g.DrawLine(new XPen(_ink, 0.8), bx, totalsY, Right, totalsY);
                else _g.DrawRectangle(B(_template == "classic" ? _accent : _soft), bx, totalsY, bw, totalRowH + 4 * _s);
                var fg = _template == "classic" ? XColors.White : _ink;
                _g.DrawString(k, F(10, true), B(fg), new XRect(bx + pad, totalsY + 3 * _s, bw * 0.5, 12), XStringFormats.TopLeft);
                _g.DrawString(v, F(10, true), B(fg), new XRect(bx + bw * 0.4, totalsY + 3 * _s, bw * 0.6 - pad, 12), XStringFormats.TopRight);
                totalsY += totalRowH + 4 * _s;
            }
            else
            {
                // The label box is the left 55% and the value box the right 55%, so the two
                // overlap in the middle.
                _g.DrawString(k, F(8.5), B(_dim), new XRect(bx + pad, totalsY, bw * 0.55, 10), XStringFormats.TopLeft);
                _g.DrawString(v, F(8.5), B(_ink), new XRect(bx + bw * 0.45, totalsY, bw * 0.55 - pad, 10), XStringFormats.TopRight);
                totalsY += totalRowH;
            }
        }

        // Left column cursor, starting at the same _y as the totals.
        double wy = _y;

        // Amount in words as well as figures, beside the totals.
        _g.DrawString(Words.InWords.ToUpperInvariant(), F(7, true), B(_dim), new XRect(_m, wy, wordsW, 10), XStringFormats.TopLeft);
        wy += 10 * _s;
        wy += Text(Money.InWords(d.Payable), F(8.5, true), _ink, _m, wy, wordsW) + 3 * _s;
        if (d.Inclusive) wy += Text(Words.Inclusive, F(7.5), _dim, _m, wy, wordsW);
        if (d.ReverseCharge) wy += Text(Words.RcmNote, F(7.5, true), _ink, _m, wy, wordsW);
        if (d.Type is "credit" or "debit" && d.X.Reason.Length > 0) wy += Text($"{Words.Reason}: " + d.X.Reason, F(8), _ink, _m, wy, wordsW);

        // Bank details, with a UPI QR beside them when asked for.
        if (bank)
        {
            wy += 4 * _s;
            double bankY = wy;
            _g.DrawString(Words.Bank.ToUpperInvariant(), F(7, true), B(_dim), new XRect(_m, bankY, textW, 10), XStringFormats.TopLeft);
            bankY += 10 * _s;
            foreach (var bankLine in bankLines)
                bankY += Text(bankLine, F(8), _ink, _m, bankY, textW);
            if (qrSize > 0)
            {
                // The QR sits at the right edge of the words column, level with the bank heading.
                // Its caption box is 20 pt wider on each side of the code.
                double qrX = _m + wordsW - qrSize;
                DrawQr(UpiLink(seller.UpiId, seller.Name, d.Payable, d.Number), qrX, wy, qrSize);
                _g.DrawString(Words.ScanToPay, F(6.5), B(_dim),
                    new XRect(qrX - 20, wy + qrSize + 1, qrSize + 40, 9), XStringFormats.TopCenter);
                // The bank column ends under the longer of its text and the QR with its caption.
                bankY = Math.Max(bankY, wy + qrSize + 10 * _s);
            }
            wy = bankY;
        }

        _y = Math.Max(totalsY, wy) + 8 * _s;

        if (gstOn && d.Lines.Any(l => l.Kind == TaxKind.Taxable))
        {
            var taxed = d.Lines.Where(l => l.Kind == TaxKind.Taxable).ToList();
            // Groups are keyed by formatted rate but ordered by the numeric rate of their first
            // line, so 5% sorts before 12%.
            Breakup(Words.TaxByRate, Words.Rate,
                taxed.GroupBy(l => Money.Plain(l.Rate) + "%").OrderBy(g => g.First().Rate),
                d.InterState, taxName, d.Cess != 0);
            // Keys join HSN and rate, with "-" for a blank HSN, and sort ordinally.
            if (anyHsn)
                Breakup(Words.TaxByHsn, Words.Hsn,
                    taxed.GroupBy(l => (l.Hsn.Length > 0 ? l.Hsn : "-") + " @ " + Money.Plain(l.Rate) + "%")
                         .OrderBy(g => g.Key, StringComparer.Ordinal),
                    d.InterState, taxName, d.Cess != 0);
        }

        // Terms and notes on the left, signature on the right.
        double signW = 170 * _s;
        double termsW = Width - signW - 14 * _s;
        // Blocks blank after trimming are skipped both in the estimate and in the drawing.
        var termBlocks = new[] { (Words.Terms, d.X.Terms), (Words.Notes, d.X.Notes) };
        // Keeps terms and signature on one page, reserving at least 58 × _s so the signature fits
        // even with no terms.
        Need(Math.Max(58 * _s, termBlocks.Where(t => t.Item2.Trim().Length > 0).Sum(t => 14 * _s + Measure(t.Item2.Trim(), F(8), termsW))));
        double ty = _y;
        foreach (var (k, v) in termBlocks)
        {
            if (v.Trim().Length == 0) continue;
            _g.DrawString(k.ToUpperInvariant(), F(7, true), B(_dim), new XRect(_m, ty, termsW, 10), XStringFormats.TopLeft);
            ty += 10 * _s;
            ty += Text(v.Trim(), F(8), _ink, _m, ty, termsW) + 4 * _s;
        }

        double signX = Right - signW;
        // The signature column starts level with the terms.
        double sy = _y;
        _g.DrawString($"{Words.For} " + seller.Name, F(8, true), B(_ink), new XRect(signX, sy, signW, 10), XStringFormats.TopRight);
        sy += 12 * _s;
        using (var sig = Picture(now.Signature))
        {
            // Printed only on final documents, 30 × _s tall, with width from the aspect ratio
            // capped at signW, right aligned.
            if (sig != null && d.IsFinal)
            {
                double sh = 30 * _s, sw = Math.Min(signW, sh * sig.PixelWidth / Math.Max(1, sig.PixelHeight));
                _g.DrawImage(sig, Right - sw, sy, sw, sh);
            }
        }
        // Space is reserved whether or not an image is drawn, so the signing line stays in place.
        sy += 32 * _s;
        _g.DrawLine(new XPen(_line, 0.6), signX + 30 * _s, sy, Right, sy);
        _g.DrawString(Words.Signatory, F(7.5), B(_dim), new XRect(signX, sy + 2, signW, 10), XStringFormats.TopRight);
        _y = Math.Max(ty, sy + 14 * _s);
        // Disposing ends the last page. The returned count is what the probe pass hands to the
        // real pass.
        _g.Dispose();
        return _page;
    }

    /// <summary>
    /// Draws one tax summary: heading, shaded column header, a row per group, a rule and a bold
    /// total row.
    /// </summary>
    void Breakup(string title, string keyHead, IEnumerable<IGrouping<string, DocLine>> groups,
        bool inter, string sgstName, bool cess)
    {
        var rows = groups.Select(g => (g.Key, Taxable: g.Sum(l => l.Taxable), Cgst: g.Sum(l => l.Cgst),
            Sgst: g.Sum(l => l.Sgst), Igst: g.Sum(l => l.Igst), Cess: g.Sum(l => l.Cess))).ToList();
        // Columns mirror the totals: IGST alone for inter-state supplies, CGST plus the state name
        // otherwise, cess only when the document has any, then total tax.
        var heads = new List<(string Head, double W)> { (keyHead, 1.6), (Words.Taxable, 1.2) };
        if (inter) heads.Add((Words.Igst, 1));
        else { heads.Add((Words.Cgst, 1)); heads.Add((sgstName, 1)); }
        if (cess) heads.Add((Words.Cess, 1));
        heads.Add((Words.TotalTax, 1.1));

        // Without IGST or cess the weights sum to 5.9, so on A4 portrait cw = 527.28 / 5.9 ≈ 89.37
        // pt.
        double rowH = 11.5 * _s, cw = Width / heads.Sum(h => h.W);

        // The first cell is left aligned and the rest right aligned with a 2 pt inset; _y advances
        // by rowH. Cells builds one entry per head because it branches on the same inter and cess
        // flags.
        void Row(IReadOnlyList<string> cells, bool bold)
        {
            double x = _m;
            for (int i = 0; i < heads.Count; i++)
            {
                double w = heads[i].W * cw;
                _g.DrawString(cells[i], F(7.5, bold), B(_ink), new XRect(x + 2, _y + 1.5 * _s, w - 4, 10),
                    i == 0 ? XStringFormats.TopLeft : XStringFormats.TopRight);
                x += w;
            }
            _y += rowH;
        }

        List<string> Cells(string key, decimal taxable, decimal cgst, decimal sgst, decimal igst, decimal cessAmount)
        {
            var cells = new List<string> { key, Money.Format(taxable) };
            if (inter) cells.Add(Money.Format(igst));
            else { cells.Add(Money.Format(cgst)); cells.Add(Money.Format(sgst)); }
            if (cess) cells.Add(Money.Format(cessAmount));
            // Total tax adds all four amounts whichever columns are shown.
            cells.Add(Money.Format(cgst + sgst + igst + cessAmount));
            return cells;
        }

        // Reserves the title, header and total rows plus every group row and 6 × _s, so a summary
        // is never split. Three rates on A4 need 11.5 × 6 + 6 = 75 pt.
        Need(rowH * (rows.Count + 3) + 6 * _s);

        _g.DrawString(title.ToUpperInvariant(), F(7, true), B(_dim), new XRect(_m, _y, Width, 10), XStringFormats.TopLeft);
        _y += 10 * _s;
        // The shading goes down first so the header text is drawn over it.
        _g.DrawRectangle(B(_soft), _m, _y, Width, rowH);
        Row(heads.Select(h => h.Head).ToList(), true);

        foreach (var r in rows)
            Row(Cells(r.Key, r.Taxable, r.Cgst, r.Sgst, r.Igst, r.Cess), false);

        Rule(_y, _line, 0.5);
        Row(Cells(Words.Total, rows.Sum(t => t.Taxable), rows.Sum(t => t.Cgst), rows.Sum(t => t.Sgst),
            rows.Sum(t => t.Igst), rows.Sum(t => t.Cess)), true);
        _y += 6 * _s;
    }

    /// <summary>
    /// Saving and restoring the graphics state keeps the translation and rotation off later
    /// drawing. The text is centred on the page centre and tilted by -35 degrees in a low-alpha
    /// colour.
    /// </summary>
    void Watermark(string text)
    {
        var state = _g.Save();
        _g.TranslateTransform(_w / 2, _h / 2);
        _g.RotateTransform(-35);
        var font = new XFont(Family, 84 * _s, XFontStyleEx.Bold);
        // The box spans twice the page width around the centre, so long words keep their centring.
        _g.DrawString(text, font, new XSolidBrush(XColor.FromArgb(34, 200, 40, 40)),
            new XRect(-_w, -60 * _s, 2 * _w, 120 * _s), XStringFormats.Center);
        _g.Restore(state);
    }

    /// <summary>upi://pay link that UPI apps turn into a payment screen.</summary>
    public static string UpiLink(string upiId, string payee, decimal amount, string note)
        => $"upi://pay?pa={Uri.EscapeDataString(upiId)}&pn={Uri.EscapeDataString(payee)}" +
           $"&am={Money.R2(amount).ToString("0.00", Inv)}&cu=INR&tn={Uri.EscapeDataString(note)}";

    /// <summary>Draws the QR modules as filled rectangles; size is square points.</summary>
    void DrawQr(string payload, double x, double y, double size)
    {
        // A white square goes under the code. Module size is size / n, so a 33 × 33 matrix in 62
        // pt gives about 1.88 pt modules.
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        int n = matrix.Count;
        double module = size / n;
        _g.DrawRectangle(XBrushes.White, x, y, size, size);
        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
                if (matrix[r][c])
                {
                    // Consecutive dark modules in a row become one rectangle, and c jumps to the
                    // run's end so they are not drawn twice.
                    int run = c;
                    while (run + 1 < n && matrix[r][run + 1]) run++;  // merge the row run into one rect
                    // Each rectangle is 0.05 pt larger than its modules, so neighbours overlap
                    // slightly.
                    _g.DrawRectangle(XBrushes.Black, x + c * module, y + r * module,
                        (run - c + 1) * module + 0.05, module + 0.05);
                    c = run;
                }
    }

    // ----------------------------------------------------------------------------------------------
    // Receipt
    // ----------------------------------------------------------------------------------------------

    /// <summary>A receipt is a compact A5 landscape voucher.</summary>
    public static byte[] ReceiptPdf(Payment p, Doc against, Business b, Db db, PrintOptions options)
    {
        // A receipt is one page with no page breaks and no footer hook. Spacing after the header
        // uses fixed pt values, while fonts still scale by 0.8 on A5.
        using var pdf = NewPdf($"Payment Receipt {p.ReceiptNo}", b.Name);
        var r = new Renderer(new PdfSink(pdf), "A5", true, options.Template, options.Accent);
        r.Page();
        // A voided receipt gets its watermark before any content, so the text covers it.
        if (p.VoidedAt != 0) r.Watermark(Words.Void);
        r._y += r.Text(b.Name, r.F(15, true), r._accent, r._m, r._y, r.Width);
        r._y += r.Text(string.Join(", ", new[] { b.Address.Replace("\n", ", "), b.City, b.Pin }.Where(x => x.Length > 0)),
            r.F(9), r._ink, r._m, r._y, r.Width);
        if (b.Gstin.Length > 0) r._y += r.Text($"{Words.Gstin}: {b.Gstin}", r.F(9, true), r._ink, r._m, r._y, r.Width);
        r._y += 8;
        r.Rule(r._y, r._accent, 1);
        r._y += 10;
        r._g.DrawString(Words.Receipt.ToUpperInvariant(), r.F(14, true), r.B(r._accent),
            new XRect(r._m, r._y, r.Width, 18), XStringFormats.TopCenter);
        r._y += 28;

        // Labels use a 150 pt column. Values wrap in the rest, and each row advances by its height
        // plus 5 pt.
        foreach (var (k, v) in new[]
                 {
                     (Words.Number, p.ReceiptNo), (Words.Date, p.Date.ToString("dd-MM-yyyy", Inv)),
                     (Words.ReceivedFrom, against.CustName.Length > 0 ? against.CustName : "-"),
                     (Words.Against, $"{against.Title} {against.Number}, {against.Date:dd-MM-yyyy}"),
                     (Words.Mode, p.Mode), (Words.Reference, p.Reference.Length > 0 ? p.Reference : "-"),
                     (Words.AmountReceived, "₹ " + Money.Format(p.Amount)), (Words.InWords, Money.InWords(p.Amount))
                 })
        {
            r._g.DrawString(k, r.F(10), r.B(r._dim), new XRect(r._m, r._y, 150, 12), XStringFormats.TopLeft);
            // Only the row whose label equals Words.AmountReceived is bold, so that label must
            // stay distinct from the others.
            r._y += r.Text(v, r.F(10.5, k == Words.AmountReceived), r._ink, r._m + 150, r._y, r.Width - 150) + 5;
        }

        r._y += 22;
        r._g.DrawString($"{Words.For} {b.Name}", r.F(10, true), r.B(r._ink), new XRect(r._m, r._y, r.Width, 12), XStringFormats.TopRight);
        r._y += 44;
        r._g.DrawString(Words.Signatory, r.F(9), r.B(r._dim), new XRect(r._m, r._y, r.Width, 12), XStringFormats.TopRight);
        r._g.Dispose();
        return Save(pdf);
    }

    // ----------------------------------------------------------------------------------------------
    // Report (reuses the invoice look so every number printed in the app carries one design)
    // ----------------------------------------------------------------------------------------------

    public static byte[] ReportPdf(Report report)
    {
        // Same two-pass page counting as DocumentPdf. Reports always use A4 landscape with the
        // plain template.
        int pages;
        using (var probe = new PdfDocument())
            pages = new Renderer(new PdfSink(probe), "A4", true, "plain", "#202020").Table(report, 0);
        using var pdf = NewPdf(report.Title, "Drabedex");
        new Renderer(new PdfSink(pdf), "A4", true, "plain", "#202020").Table(report, pages);
        return Save(pdf);
    }

    /// <summary>
    /// Draws a report as one paged table and returns its page count.
    /// </summary>
    int Table(Report rep, int pages)
    {
        // More than 14 columns gives 5.6 pt, 11 to 14 gives 6.6 pt, and fewer gives 8 pt.
        double size = rep.Cols.Count > 14 ? 5.6 : rep.Cols.Count > 10 ? 6.6 : 8;
        var f = F(size);
        var bold = F(size, true);
        // Column widths are relative; unit converts one width unit to pt.
        double total = rep.Cols.Sum(c => c.Width), unit = Width / total;
        double pad = 2.5;
        var xs = new double[rep.Cols.Count + 1];
        xs[0] = _m;
        for (int i = 0; i < rep.Cols.Count; i++) xs[i + 1] = xs[i] + rep.Cols[i].Width * unit;

        bool IsNum(int i) => rep.Cols[i].Kind is ColKind.Number or ColKind.Money;
        // Header height is the tallest wrapped column name plus padding, so long names wrap
        // instead of overlapping.
        void Header()
        {
            double h = 0;
            for (int i = 0; i < rep.Cols.Count; i++)
                h = Math.Max(h, Measure(rep.Cols[i].Name, bold, xs[i + 1] - xs[i] - 2 * pad));
            h += 2 * pad;
            _g.DrawRectangle(B(_soft), _m, _y, Width, h);
            for (int i = 0; i < rep.Cols.Count; i++)
                Text(rep.Cols[i].Name, bold, _ink, xs[i] + pad, _y + pad,
                    xs[i + 1] - xs[i] - 2 * pad, IsNum(i), true);
            _y += h;
            Rule(_y, _ink, 0.6);
        }

        // Every page gets the footer. Later pages repeat the header; the first page draws it after
        // the title.
        _onNewPage = () =>
        {
            _g.DrawString(rep.Title + (pages > 0 ? $"   {Words.Page} {_page} / {pages}" : ""), F(7),
                B(_dim), new XRect(_m, _h - _m - 4, Width, 10), XStringFormats.TopRight);
            if (_page > 1) Header();
        };
        Page();
        _y += Text(rep.Title, F(14, true), _ink, _m, _y, Width);
        _y += Text(rep.Subtitle, F(9), _dim, _m, _y, Width) + 8;
        Header();

        // Values are formatted by Report.Cell for their column kind, and numeric columns are right
        // aligned. Row height is the tallest wrapped cell.
        void Row(object[] row, XFont f)
        {
            var cells = row.Select((v, i) => Report.Cell(v, rep.Cols[i].Kind)).ToArray();
            double h = 0;
            for (int i = 0; i < cells.Length; i++)
                h = Math.Max(h, Measure(cells[i], f, xs[i + 1] - xs[i] - 2 * pad));
            h += 2 * pad;
            // A page break here runs the hook, so the header is drawn first and the row lands
            // under it.
            Need(h);
            for (int i = 0; i < cells.Length; i++)
                Text(cells[i], f, _ink, xs[i] + pad, _y + pad,
                    xs[i + 1] - xs[i] - 2 * pad, IsNum(i), true);
            _y += h;
            Rule(_y, _line, 0.3);
        }

        foreach (var row in rep.Rows) Row(row, f);
        // The totals row is bold under a darker rule and is skipped when null.
        if (rep.Totals != null) { Rule(_y, _ink, 0.6); Row(rep.Totals, bold); }
        _y += 8;
        // Each note is measured and moved whole to the next page when it does not fit.
        foreach (var n in rep.Notes)
        {
            double nh = Measure(n, F(7.5), Width);
            Need(nh);
            _y += Text(n, F(7.5), _dim, _m, _y, Width) + 2;
        }
        _g.Dispose();
        return _page;
    }

    /// <summary>
    /// Labels printed across the layouts; the receipt also uses one of them as a key to pick its
    /// bold row.
    /// </summary>
    public static class Words
    {
        public const string BillTo = "Bill to";
        public const string ShipTo = "Ship to";
        public const string Number = "No.";
        public const string Date = "Date";
        public const string Due = "Due date";
        public const string PlaceOfSupply = "Place of supply";
        public const string ReverseCharge = "Reverse charge";
        public const string PoRef = "PO reference";
        public const string Transport = "Transport";
        public const string Vehicle = "Vehicle";
        public const string LrNo = "LR / docket no.";
        public const string Item = "Description";
        public const string Hsn = "HSN/SAC";
        public const string Qty = "Qty";
        public const string Unit = "Unit";
        public const string Price = "Rate";
        public const string Discount = "Discount";
        public const string Amount = "Amount";
        public const string Gst = "GST %";
        public const string SubTotal = "Sub total";
        public const string InvoiceDiscount = "Discount";
        public const string Shipping = "Shipping and handling";
        public const string Taxable = "Taxable value";
        public const string Cgst = "CGST";
        public const string Sgst = "SGST";
        public const string Utgst = "UTGST";
        public const string Igst = "IGST";
        public const string Cess = "Cess";
        public const string RoundOff = "Round off";
        public const string Total = "Total";
        public const string InWords = "Amount in words";
        public const string Bank = "Bank details";
        public const string Terms = "Terms";
        public const string Notes = "Notes";
        public const string For = "For";
        public const string Signatory = "Authorised signatory";
        public const string Composition = "Composition taxable person, not eligible to collect tax on supplies";
        public const string RcmNote = "Tax on this supply is payable by the recipient under reverse charge and is not included in the total.";
        public const string Inclusive = "Prices include tax.";
        public const string TaxByRate = "Tax summary by rate";
        public const string TaxByHsn = "Tax summary by HSN/SAC";
        public const string Rate = "Rate";
        public const string TotalTax = "Total tax";
        public const string Against = "Against invoice";
        public const string Reason = "Reason";
        public const string Cancelled = "CANCELLED";
        public const string Draft = "DRAFT";
        public const string Page = "Page";
        public const string ScanToPay = "Scan to pay by UPI";
        public const string Gstin = "GSTIN";
        public const string State = "State";
        public const string Unregistered = "Unregistered";
        public const string Receipt = "Payment Receipt";
        public const string ReceivedFrom = "Received from";
        public const string Mode = "Mode";
        public const string Reference = "Reference";
        public const string AmountReceived = "Amount received";
        public const string Void = "VOID";
    }
}
