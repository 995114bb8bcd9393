/*
 * Moves a business's data between the database and outside files: it writes spreadsheets and PDFs,
 * hands a PDF to the desktop mail program, and reads customers and items back in from a
 * spreadsheet or CSV. ExportEverything builds one Report per table and passes them all to
 * WriteXlsx, which lays each Report out as a worksheet. Import runs in two steps: ReadTable turns
 * a file into rows of trimmed strings, then ImportCustomers or ImportItems takes the first row as
 * headings and matches it through Column and Simplify. Each later row is checked and then saved.
 * WriteTemplate writes the headings that the importers accept, so a filled-in template reads
 * straight back.
 */
using System.Runtime.InteropServices;
using System.Text;
using ClosedXML.Excel;

namespace Drabedex.Core;

/// <summary>Data in and out: spreadsheets of everything, a PDF of every document, and customers and items read in from a spreadsheet or CSV.</summary>
public static class Exchange
{
    /// <summary>
    /// Simple MAPI's send call. A return of 0 means the mail program accepted the message, and any
    /// other value is an error or a cancel. MapiMessage is a class, so it is passed as a pointer to
    /// its marshalled copy.
    /// </summary>
    [DllImport("MAPI32.DLL", EntryPoint = "MAPISendMail", CharSet = CharSet.Ansi)]
    private static extern int MAPISendMail(nint session, nint hwnd, MapiMessage message, int flags, int reserved);

    /* ----------------------------------------------------------------- Excel out */

    /// <summary>Every row in the data written out as spreadsheet sheets — the business, customers, items, documents and the
    /// lines on them, payments, and the log — so the books can be opened, sorted and totalled somewhere else.</summary>
    public static void ExportEverything(Db db, long business, string file)
    {
        // Turns a state code into "code-name" for the sheets, and keeps an empty code empty
        // instead of writing a lone dash.
        string State(string code) => code.Length == 0 ? "" : code + "-" + db.StateName(code);
        // Shorthand for a money column of width 1 and a number column of width 0.8. The width is
        // later multiplied by 13 to get the Excel column width.
        Col M(string name) => new(name, ColKind.Money, 1);
        Col N(string name) => new(name, ColKind.Number, 0.8);

        // Without the business row there is nothing to head the export with, so the call stops
        // here before any file is written.
        var b = db.GetBusiness(business) ?? throw new RuleException("Choose a business first.");

        // The Business sheet is a two-column list of field and value rather than one wide row, so
        // every field can be read down the page.
        var info = new Report { Title = "Business", Cols = [ TextCol("Field", 1.6), TextCol("Value", 3.4) ] };
        (string, string)[] fields =
            [ ("Legal name", b.LegalName), ("Trade name", b.TradeName), ("Address", b.Address), ("City", b.City),
              ("PIN", b.Pin), ("State", State(b.StateCode)), ("GST registration", b.GstType), ("GSTIN", b.Gstin), ("PAN", b.Pan),
              ("Phone", b.Phone), ("Email", b.Email), ("Bank", b.BankName), ("Account", b.BankAccount), ("IFSC", b.BankIfsc),
              ("Branch", b.BankBranch), ("UPI ID", b.UpiId), ("Terms", b.Terms), ("Notes", b.Notes),
              ("Required to issue e-invoices", b.EinvoiceRequired ? "Yes" : "No"), ("Exported", Clock.Now.ToString("dd-MM-yyyy HH:mm")) ];
        // Each pair becomes a two-cell row. The last pair stamps when the export was made.
        foreach (var (field, value) in fields) info.Rows.Add([field, value]);

        var customers = new Report { Title = "Customers", Cols = [ TextCol("Name", 2), TextCol("GSTIN", 1.5), TextCol("State", 1.5),
            TextCol("Billing address", 2.6), TextCol("Shipping address", 2.6), TextCol("Shipping state", 1.5),
            TextCol("Contact", 1.2), TextCol("Phone", 1.2), TextCol("Email", 1.6), N("Payment terms (days)"), TextCol("Archived", 0.7) ] };
        // Archived customers are included, marked "Yes" in the last column. Terms are cast to
        // decimal because WriteRow formats only decimal as a number; an int would fall to its
        // default case and land as text.
        foreach (var u in db.Customers(business, null, showArchived: true))
            customers.Rows.Add([ u.Name, u.Gstin, State(u.StateCode), u.BillAddress, u.ShipAddress, State(u.ShipStateCode), u.Contact, u.Phone, u.Email, (decimal)u.TermsDays, u.Archived ? "Yes" : "" ]);

        var items = new Report { Title = "Items", Cols = [ TextCol("Name", 2), TextCol("Description", 2.4), TextCol("Type", 0.8),
            TextCol("HSN/SAC", 1.2), TextCol("Unit", 0.6), M("Price"), N("Tax rate %"), TextCol("Tax kind", 1.2),
            N("Cess %"), M("Cess per unit"), TextCol("Archived", 0.7) ] };
        // Archived items are included as well. Price, rate and cess values are written as numbers,
        // with the format set by each column's kind.
        foreach (var i in db.Items(business, null, showArchived: true))
            items.Rows.Add([ i.Name, i.Description, i.Service ? "Service" : "Goods", i.Hsn, i.Unit, i.Price, i.Rate, Db.KindName(i.Kind), i.CessPct, i.CessPerUnit, i.Archived ? "Yes" : "" ]);

        // One row per document. The monetary columns take the document's totals, and the X fields
        // fill the reference, address, transport and notes columns.
        var documents = new Report { Title = "Documents", Cols = [ TextCol("Kind", 1.2), TextCol("Title", 1.4), TextCol("Number", 1.3), TextCol("Status", 0.8),
            new("Date", ColKind.Date, 1), new("Due date", ColKind.Date, 1), TextCol("Customer", 2), TextCol("GSTIN", 1.5), TextCol("Customer state", 1.4), TextCol("Place of supply", 1.4), TextCol("Supply", 0.9),
            TextCol("Prices include tax", 0.8), TextCol("Reverse charge", 0.8), M("Taxable value"), M("CGST"), M("SGST/UTGST"), M("IGST"), M("Cess"), M("Round off"), M("Total"), TextCol("Against", 1.3), TextCol("Reason", 1.6),
            TextCol("Billing address", 2.4), TextCol("Shipping address", 2.4), TextCol("PO reference", 1.2), TextCol("Transporter", 1.2), TextCol("Vehicle", 1.2), TextCol("LR no.", 1.2), TextCol("Notes", 2), TextCol("Terms", 2), TextCol("Cancel reason", 1.6) ] };
        // And the paper behind the columns above: every line, of every document.
        var lines = new Report { Title = "Document lines", Cols = [ TextCol("Kind", 1.2), TextCol("Number", 1.3), N("Line"), TextCol("Description", 2.2), TextCol("Details", 2), TextCol("HSN/SAC", 1.2),
            N("Quantity"), TextCol("Unit", 0.6), M("Price"), M("Gross"), M("Line discount"), M("Invoice discount share"), M("Shipping share"),
            M("Taxable value"), N("Rate %"), TextCol("Tax kind", 1.2), M("CGST"), M("SGST/UTGST"), M("IGST"), M("Cess") ] };
        // A document that has no number yet is shown as "(draft)" on both sheets, so its lines can
        // still be matched to it.
        foreach (var d in db.AllDocs(business))
        {
            documents.Rows.Add([ DocTypes.Name(d.Type), d.Title, d.Number.Length > 0 ? d.Number : "(draft)", d.Status, d.Date, d.DueDate, d.CustName, d.CustGstin, State(d.CustState), State(d.PosState), d.InterState ? "Inter-state" : "Intra-state",
                d.Inclusive ? "Yes" : "", d.ReverseCharge ? "Yes" : "", d.Taxable, d.Cgst, d.Sgst, d.Igst, d.Cess, d.RoundOff, d.Payable, d.X.RefNumber, d.X.Reason,
                d.X.BillAddress, d.X.ShipAddress, d.X.PoRef, d.X.Transporter, d.X.Vehicle, d.X.LrNo, d.X.Notes, d.X.Terms, d.CancelReason ]);
            // Line numbers are 1-based and cast to decimal so they come out as numbers, not text.
            // For example, the third line writes 3.
            for (int n = 0; n < d.Lines.Count; n++)
            {
                var l = d.Lines[n];
                lines.Rows.Add([ DocTypes.Name(d.Type), d.Number.Length > 0 ? d.Number : "(draft)", (decimal)(n + 1), l.Name, l.Description, l.Hsn, l.Qty, l.Unit, l.Price, l.Gross, l.LineDisc, l.InvDisc, l.ShipShare,
                    l.Taxable, l.Rate, Db.KindName(l.Kind), l.Cgst, l.Sgst, l.Igst, l.Cess ]);
            }
        }

        var payments = new Report { Title = "Payments", Cols = [ new("Date", ColKind.Date, 1), TextCol("Receipt", 1.3), TextCol("Customer", 2), TextCol("Against", 1.3),
            TextCol("Mode", 1.2), TextCol("Reference", 1.4), M("Amount"), TextCol("Note", 2), TextCol("Void", 0.6), TextCol("Void reason", 1.6) ] };
        // Payments are sorted by date and then by Id, so payments on the same day keep a stable
        // order. A payment counts as void whenever VoidedAt is not zero.
        foreach (var pay in db.Payments(business).OrderBy(p => p.Date).ThenBy(p => p.Id))
            payments.Rows.Add([ pay.Date, pay.ReceiptNo, pay.CustName, pay.DocNumber, pay.Mode, pay.Reference, pay.Amount, pay.Note, pay.VoidedAt != 0 ? "Yes" : "", pay.VoidReason ]);

        var log = new Report { Title = "Log", Cols = [ TextCol("When", 1.4), TextCol("Who", 1.2), TextCol("Document", 1.3), TextCol("Action", 1.4), TextCol("Detail", 4) ] };
        // The log is written in the reverse of the order AuditFor returns it. Times go through
        // Fmt.Local before formatting, down to the second.
        foreach (var a in db.AuditFor(null, business, int.MaxValue).AsEnumerable().Reverse())
            log.Rows.Add([ Fmt.Local(a.At).ToString("dd-MM-yyyy HH:mm:ss"), a.Who, a.DocNumber, a.Action, a.Detail ]);

        WriteXlsx(file, info, customers, items, documents, lines, payments, log);
    }

    /// <summary>
    /// Writes each Report to its own worksheet in one new workbook. Each sheet has a title row, any
    /// subtitle lines, a blank row, a bold shaded heading row, the data rows, an optional bold
    /// totals row, a blank row and italic notes.
    /// </summary>
    public static void WriteXlsx(string file, params Report[] sheets)
    {
        using var wb = new XLWorkbook();
        // Sheet names are compared without case, so "Items" and "items" count as the same name.
        var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rep in sheets)
        {
            // Excel's sheet names are 31 characters and may not hold these
            string name = new string(rep.Title.Where(ch => !"[]:*?/\\".Contains(ch)).ToArray()).Trim();
            // Cutting at 28 leaves room for the copy suffix below. A title made only of forbidden
            // characters ends up as "Sheet".
            name = name.Length > 28 ? name[..28] : name.Length == 0 ? "Sheet" : name;
            // A second sheet titled "Items" becomes "Items 2". If that name is also taken, the
            // loop appends the next number and tries again until the name is new.
            int copy = 2;
            while (!made.Add(name)) name = (name.Length > 25 ? name[..25] : name) + " " + copy++;

            var ws = wb.AddWorksheet(name);
            int row = 1;
            // The title is written at the size and weight used for headings. Subtitle lines
            // follow, one per line of the Subtitle text, with empty lines dropped.
            ws.Cell(row++, 1).SetValue(rep.Title).Style.Font.SetBold().Font.SetFontSize(14);
            foreach (var line in rep.Subtitle.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                ws.Cell(row++, 1).SetValue(line);
            row++;

            // Remembers the heading row so that everything above and including it can be frozen
            // once the sheet is filled.
            int head = row;
            for (int c = 0; c < rep.Cols.Count; c++) ws.Cell(row, c + 1).SetValue(rep.Cols[c].Name);
            // The heading style is applied across at least one cell, so a Report with no columns
            // still gets a styled range.
            ws.Range(row, 1, row, Math.Max(1, rep.Cols.Count)).Style.Font.SetBold()
              .Fill.SetBackgroundColor(XLColor.FromArgb(232, 234, 240)).Border.SetBottomBorder(XLBorderStyleValues.Thin);
            row++;

            foreach (var values in rep.Rows) WriteRow(values, false);
            // The thin top border is drawn on the row that the totals are about to fill, which
            // marks them off from the data above.
            if (rep.Totals is not null) { ws.Range(row, 1, row, Math.Max(1, rep.Cols.Count)).Style.Border.SetTopBorder(XLBorderStyleValues.Thin); WriteRow(rep.Totals, true); }

            row++;
            foreach (var note in rep.Notes) ws.Cell(row++, 1).SetValue(note).Style.Font.SetItalic();

            // FreezeRows(head) keeps the title, subtitle and heading rows on screen while the data
            // scrolls.
            ws.SheetView.FreezeRows(head);
            // Widths are the Report's relative width times 13, held between 8 and 46. For example,
            // 2 gives 26, 0.6 gives 8 and 4 gives 46.
            for (int c = 0; c < rep.Cols.Count; c++) ws.Column(c + 1).Width = Math.Clamp(rep.Cols[c].Width * 13, 8, 46);

            // Writes one row at the shared row counter and then advances it. Values beyond the
            // number of columns are dropped.
            void WriteRow(object?[] values, bool bold)
            {
                for (int c = 0; c < values.Length && c < rep.Cols.Count; c++)
                {
                    var cell = ws.Cell(row, c + 1);
                    switch (values[c])
                    {
                        case null: break;
                        // Money columns show two decimals with grouping. Other decimals show up to
                        // three decimals with no trailing zeros, so 1.5 shows as 1.5 and 2 as 2.
                        case decimal d: cell.SetValue(d); cell.Style.NumberFormat.Format = rep.Cols[c].Kind == ColKind.Money ? "#,##0.00" : "0.###"; break;
                        // A DateOnly is stored as a real date at midnight, so Excel can sort and
                        // filter it as a date and not as text.
                        case DateOnly d: cell.SetValue(d.ToDateTime(TimeOnly.MinValue)); cell.Style.DateFormat.Format = "dd-mm-yyyy"; break;
                        default: cell.SetValue(values[c]?.ToString() ?? ""); break;
                    }
                    if (bold) cell.Style.Font.SetBold();
                }
                row++;
            }
        }
        // Gives a call with no Reports a single empty "Sheet", so the saved file still has one
        // worksheet.
        if (sheets.Length == 0) wb.AddWorksheet("Sheet");
        wb.SaveAs(file);
    }

    /* ----------------------------------------------------------------- Email */

    /// <summary>Hands a new message to the PC's mail program, with the PDF attached and the customer as its recipient, for
    /// the person to look over and send. True when the mail program took it; false when there is none.</summary>
    public static bool OpenInEmail(nint hwnd, string file, string to, string subject, string body)
    {
        // MapiLogonUi lets the mail program ask for a logon if it needs one. MapiDialog opens the
        // compose window, so the message is shown to the person instead of being sent at once.
        const int MapiLogonUi = 0x1, MapiDialog = 0x8, MapiTo = 1;
        // A position of -1 tells MAPI not to place the attachment inside the body text.
        var attach = new MapiFileDesc { position = -1, path = file, name = Path.GetFileName(file) };
        var recip = new MapiRecipDesc { recipClass = MapiTo, name = to, address = "SMTP:" + to };
        // The attachment and recipient must sit in unmanaged memory, because MapiMessage holds
        // only pointers to them.
        nint files = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>()), recips = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDesc>());
        try
        {
            // The blocks are freshly allocated, so there is no old structure to free first, and
            // false is passed.
            Marshal.StructureToPtr(attach, files, false);
            Marshal.StructureToPtr(recip, recips, false);
            // A blank address sends a count of zero, so the window opens with no recipient and the
            // unused recipient block is ignored.
            var message = new MapiMessage { subject = subject, noteText = body, fileCount = 1, files = files,
                recipCount = to.Trim().Length > 0 ? 1 : 0, recips = recips };
            // A nonzero return, including one from the person closing the window without sending,
            // gives false.
            return MAPISendMail(0, hwnd, message, MapiLogonUi | MapiDialog, 0) == 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only the errors from a missing or unusable MAPI library are turned into false; other
            // exceptions still propagate.
            return false;
        }
        finally
        {
            // DestroyStructure frees the ANSI string copies made by StructureToPtr, and
            // FreeHGlobal then frees the block itself. Both run even when sending fails.
            Marshal.DestroyStructure<MapiFileDesc>(files); Marshal.FreeHGlobal(files);
            Marshal.DestroyStructure<MapiRecipDesc>(recips); Marshal.FreeHGlobal(recips);
        }
    }

    /* ----------------------------------------------------------------- PDF out */

    /// <summary>A safe file name out of whatever the text happens to be.</summary>
    public static string SafeName(string text)
    {
        // Each character that the OS forbids in file names becomes a dash. For example, "INV/7"
        // becomes "INV-7".
        var sb = new StringBuilder();
        foreach (char c in text) sb.Append(Path.GetInvalidFileNameChars().Contains(c) ? '-' : c);
        // Trailing dots are cut after trimming, because Windows drops them from file names anyway.
        return sb.ToString().Trim().TrimEnd('.');
    }

    /// <summary>What a document file inside a folder is called — its title, its number (or "draft") and the customer's name.</summary>
    public static string PdfName(Doc d) => SafeName(d.Title + " " + (d.Number.Length > 0 ? d.Number : "draft")
                                                   + (d.CustName.Length > 0 ? " - " + d.CustName : "")) + ".pdf";

    /// <summary>Every finalised document, written out as its own PDF.
    /// Drafts are left out.</summary>
    public static int ExportAllPdfs(Db db, long business, string folder, Action<int, int>? progress = null)
    {
        var b = db.GetBusiness(business) ?? throw new RuleException("Choose a business first.");
        Directory.CreateDirectory(folder);
        // The print options are worked out once for the business and reused for every document.
        var opts = PrintOptions.For(b);
        // Only finished documents are written, and the list is built first so that progress can
        // report a fixed total.
        var docs = db.AllDocs(business).Where(d => !d.IsDraft).ToList();
        for (int i = 0; i < docs.Count; i++)
        {
            // One folder per year, and inside it one per kind.
            var dir = Path.Combine(folder, Fy.Label(docs[i].Fy), DocTypes.Name(docs[i].Type));
            Directory.CreateDirectory(dir);
            // The file name comes from PdfName, and an existing file of that name is overwritten.
            File.WriteAllBytes(Path.Combine(dir, PdfName(docs[i])), Renderer.DocumentPdf(docs[i], b, db, opts));
            // Progress is reported after each file as (done, total), so the last call is (total,
            // total).
            progress?.Invoke(i + 1, docs.Count);
        }
        return docs.Count;
    }

    /* ----------------------------------------------------------- Import from out there */

    /// <summary>What headings the templates carry.</summary>
    public static readonly string[] CustomerHeadings =
        ["Name", "GSTIN", "State", "Billing address", "Shipping address", "Shipping state", "Contact", "Phone", "Email", "Payment terms (days)"];

    /// <summary>
    /// These match the Items sheet that ExportEverything writes and the aliases ImportItems looks
    /// for.
    /// </summary>
    public static readonly string[] ItemHeadings =
        ["Name", "Description", "Type", "HSN/SAC", "Unit", "Price", "Tax rate %", "Tax kind", "Cess %", "Cess per unit"];

    /// <summary>Carries customers in from a spreadsheet or a CSV. The heading row is read by its words, not its places:
    /// "Party name", "Customer name" and "Name" all become the name. A state is its name or its one or two digit code; a row
    /// whose state is not known, whose name is already taken or that fails the customer checks is left out, and the first
    /// fifty such rows are kept in the outcome.</summary>
    public static ImportResult ImportCustomers(Db db, long business, List<string[]> rows)
    {
        // An empty file and a file with no name column both stop before anything is saved. The
        // message is returned as the only problem.
        if (rows.Count == 0) return new(0, 0, ["The file is empty."]);
        var header = rows[0];
        var name = Column(header, "Name", "Customer", "Customer name", "Party", "Party name");
        // Calling the accessor on the heading row itself returns that heading, or "" when no alias
        // matched.
        if (name(header).Length == 0) return new(0, 0, ["No \"Name\" column was found in the first row."]);
        var gstin = Column(header, "GSTIN", "GST number", "GST no", "GSTIN/UIN");
        var state = Column(header, "State", "State code", "Place of supply");
        var bill = Column(header, "Billing address", "Address", "Bill to");
        var ship = Column(header, "Shipping address", "Ship to", "Delivery address");
        var shipState = Column(header, "Shipping state");
        var contact = Column(header, "Contact", "Contact person");
        var phone = Column(header, "Phone", "Mobile", "Phone number");
        var email = Column(header, "Email", "E-mail");
        var terms = Column(header, "Payment terms (days)", "Payment terms", "Terms", "Credit days");
        // Existing names, archived ones included, are loaded without case so that imported names
        // cannot duplicate them.
        var taken = db.Customers(business, showArchived: true).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        int added = 0, skipped = 0;
        var problems = new List<string>();
        for (int i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            // Missing columns read as "". Terms are parsed as money with 0 as the fallback, and
            // the cast to int drops any fraction, so "15.9" becomes 15.
            var c = new Customer { BusinessId = business, Name = name(row), Gstin = Gstin.Clean(gstin(row)),
                StateCode = StateOf(db, state(row)), BillAddress = bill(row), ShipAddress = ship(row), ShipStateCode = StateOf(db, shipState(row)),
                Contact = contact(row), Phone = phone(row), Email = email(row), TermsDays = (int)(Money.Parse(terms(row)) ?? 0) };
            // The checks run in a fixed order: an unknown billing state, an unknown shipping
            // state, a taken name, then the database's own customer checks. Only the first problem
            // found is reported.
            string problem = c.StateCode == "?" ? $"\"{state(row)}\" is not a state name or code."
                : c.ShipStateCode == "?" ? $"\"{shipState(row)}\" is not a state name or code."
                : taken.Contains(c.Name.Trim()) ? "a customer of this name is already there."
                : db.CustomerProblem(c);
            // Every failing row is counted in Skipped, but only the first fifty are described. The
            // row number counts the heading row as row 1.
            if (problem.Length > 0) { skipped++; if (problems.Count < 50) problems.Add($"Row {i + 1} ({c.Name}): {problem}"); continue; }
            // The name is added to taken after saving, so a second row with the same name later in
            // the file is skipped.
            db.SaveCustomer(c); taken.Add(c.Name); added++;
        }
        return new(added, skipped, problems);
    }

    /// <summary>
    /// Works the same way as ImportCustomers, with the item headings and checks.
    /// </summary>
    public static ImportResult ImportItems(Db db, long business, List<string[]> rows)
    {
        if (rows.Count == 0) return new(0, 0, ["The file is empty."]);
        var header = rows[0];
        var name = Column(header, "Name", "Item", "Item name", "Product", "Service");
        if (name(header).Length == 0) return new(0, 0, ["No \"Name\" column was found in the first row."]);
        var description = Column(header, "Description", "Details");
        var type = Column(header, "Type", "Goods or service");
        var hsn = Column(header, "HSN/SAC", "HSN", "SAC", "HSN code", "HSN/SAC code");
        var unit = Column(header, "Unit", "UQC", "UOM");
        var price = Column(header, "Price", "Rate", "Selling price", "Unit price");
        var rate = Column(header, "Tax rate %", "Tax rate", "GST", "GST %", "GST rate");
        var kind = Column(header, "Tax kind", "Taxability");
        var cess = Column(header, "Cess %", "Cess");
        var cessPer = Column(header, "Cess per unit");
        var taken = db.Items(business, showArchived: true).Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        int added = 0, skipped = 0;
        var problems = new List<string>();
        for (int i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            // A percent sign is removed before parsing, so "18%" and "18" both give 18.
            var p = Money.Parse(price(row)); var r = Money.Parse(rate(row).Replace("%", ""));
            var cp = Money.Parse(cess(row).Replace("%", "")); var cpu = Money.Parse(cessPer(row));
            // The tax kind is read from the start of the text: "nil…", "ex…" or "non…". Anything
            // else, including an empty cell, counts as taxable.
            var k = kind(row).ToLowerInvariant();
            // A type starting with "s" makes a service and any other type makes goods. Spaces are
            // removed from the HSN/SAC, so "9405 10" becomes "940510". A blank unit becomes "NOS".
            var it = new Item { BusinessId = business, Name = name(row), Description = description(row),
                Service = type(row).StartsWith("s", StringComparison.OrdinalIgnoreCase), Hsn = hsn(row).Replace(" ", ""),
                Unit = unit(row).Length > 0 ? unit(row) : "NOS", Price = p ?? 0, Rate = r ?? 0, CessPct = cp ?? 0, CessPerUnit = cpu ?? 0,
                Kind = k.StartsWith("nil") ? TaxKind.Nil : k.StartsWith("ex") ? TaxKind.Exempt : k.StartsWith("non") ? TaxKind.NonGst : TaxKind.Taxable };
            // Values that will not parse are reported before the name and item checks, so a bad
            // price hides every later problem on that row.
            string problem = p is null ? $"\"{price(row)}\" is not a price."
                : r is null ? $"\"{rate(row)}\" is not a tax rate."
                : cp is null || cpu is null ? "the cess is not a number."
                : taken.Contains(it.Name.Trim()) ? "an item of this name is already there."
                : Db.ItemProblem(it);
            if (problem.Length > 0) { skipped++; if (problems.Count < 50) problems.Add($"Row {i + 1} ({it.Name}): {problem}"); continue; }
            db.SaveItem(it); taken.Add(it.Name); added++;
        }
        return new(added, skipped, problems);
    }

    /// <summary>
    /// The outcome of an import: the rows saved, the rows left out and up to fifty readable
    /// reasons.
    /// </summary>
    public sealed record ImportResult(int Added, int Skipped, List<string> Problems);

    /// <summary>A state may be given as its name ("Gujarat", "Maharashtra") or its code ("24", " 27-Maharashtra").</summary>
    private static string StateOf(Db db, string text)
    {
        // A blank state stays blank. "?" marks text that was given but not recognised, and the
        // importers check for that marker.
        text = text.Trim();
        if (text.Length == 0) return "";
        // Only the text before the first dash or space is tried as a code, so "27-…" and "27 …"
        // both try "27". A single digit is padded, so "7" tries "07".
        string code = text.Split('-', ' ')[0];
        if (code.Length is 1 or 2 && code.All(char.IsDigit) && db.StateExists(code.PadLeft(2, '0'))) return code.PadLeft(2, '0');
        // If the text is not a known code, the whole text is matched against the state names
        // without case. A name of several words, such as one with a space, is still matched in
        // full here.
        return db.States(true).FirstOrDefault(s => s.Name.Equals(text, StringComparison.OrdinalIgnoreCase))?.Code ?? "?";
    }

    /// <summary>
    /// Files ending in .csv or .txt are read as delimited text, and everything else is opened as a
    /// workbook.
    /// </summary>
    public static List<string[]> ReadTable(string file)
    {
        if (file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            return ReadDelimited(file);

        // ReadWrite sharing lets the file be read while a spreadsheet program still has it open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var wb = new XLWorkbook(stream);
        var ws = wb.Worksheets.First();
        // Only the first worksheet is read. RangeUsed gives null for an empty sheet, so an empty
        // list is returned.
        var range = ws.RangeUsed();
        if (range is null) return [];
        // Every row is padded out to the width of the used range, and each cell is its displayed
        // text, trimmed. Rows whose cells are all blank are dropped, so the heading row is the
        // first row with any text.
        return range.Rows().Select(r => r.Cells(1, range.ColumnCount()).Select(c => c.GetFormattedString().Trim()).ToArray())
                    .Where(r => r.Any(c => c.Length > 0)).ToList();
    }

    /// <summary>A CSV of the kind a spreadsheet writes: commas or semicolons between cells, cells in quotes where they hold one.</summary>
    private static List<string[]> ReadDelimited(string file)
    {
        var rows = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        // Both CRLF and a lone CR become LF, so the parser only has to look for one kind of line
        // end.
        string text = File.ReadAllText(file, Encoding.UTF8).Replace("\r\n", "\n").Replace('\r', '\n');
        // The first line decides the delimiter. For example, "Name;GSTIN;State" has two semicolons
        // and no commas, so ';' is used. A tie goes to ','.
        char delimiter = text.Split('\n')[0].Count(c => c == ';') > text.Split('\n')[0].Count(c => c == ',') ? ';' : ',';

        // Closes the current cell and row. A row whose cells are all blank is dropped, which also
        // skips blank lines.
        void EndRow()
        {
            cells.Add(cell.ToString().Trim()); cell.Clear();
            if (cells.Any(c => c.Length > 0)) rows.Add(cells.ToArray());
            cells.Clear();
        }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote stands for one quote character, and a delimiter
                // or newline is kept as part of the cell.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == delimiter) { cells.Add(cell.ToString().Trim()); cell.Clear(); }
            else if (c == '\n') EndRow();
            else cell.Append(c);
        }
        // Flushes a last row that has no newline after it. Text that ends in a newline has already
        // been flushed by EndRow.
        if (cell.Length > 0 || cells.Count > 0) EndRow();
        return rows;
    }

    /// <summary>A spreadsheet template, written where somebody's told: the heading row, and beneath it one
    /// example row, which they are asked to delete.</summary>
    public static void WriteTemplate(string file, bool customers)
    {
        // The example row is placed under the headings in the same order, so it imports cleanly
        // under them.
        var columns = customers ? CustomerHeadings : ItemHeadings;
        string[] example = customers
            ? ["Example Customer (delete this row)", "", "Maharashtra", "1 Example Street, Example Town", "", "", "A. Person", "00000 00000", "person@example.com", "15"]
            : ["Example item (delete this row)", "", "Goods", "9405", "NOS", "499.99", "18", "Taxable", "0", "0"];

        // The Report only carries the title and column names here. The sheet is written directly,
        // not through WriteXlsx, so the heading row is row 1 as the importers expect.
        var rep = new Report { Title = customers ? "Customers" : "Items", Cols = [.. columns.Select(n => new Col(n, ColKind.Text, 1.5))] };
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(rep.Title);
        for (int c = 0; c < rep.Cols.Count; c++) ws.Cell(1, c + 1).SetValue(rep.Cols[c].Name).Style.Font.SetBold();
        for (int c = 0; c < example.Length; c++) ws.Cell(2, c + 1).SetValue(example[c]);
        ws.Columns().Width = 22;
        wb.SaveAs(file);
    }

    /// <summary>
    /// The default width of 1.2 becomes 15.6 once WriteXlsx multiplies it by 13.
    /// </summary>
    internal static Col TextCol(string name, double w = 1.2) => new(name, ColKind.Text, w);

    /// <summary>Which column of the spreadsheet a heading may be: "Name", "Customer name", "Party" and "Name" are all one.</summary>
    private static Func<string[], string> Column(string[] header, params string[] names)
    {
        // Finds the first heading that matches any alias after both are simplified. For example,
        // "E-mail" and "Email" both become "email".
        int at = Array.FindIndex(header, h => names.Any(n => Simplify(h) == Simplify(n)));
        // The returned accessor gives "" when no heading matched or when a row is shorter than the
        // heading row.
        return row => at >= 0 && at < row.Length ? row[at] : "";
    }

    /// <summary>
    /// Lower-cases the text and keeps only letters and digits, so spacing, dashes, brackets and
    /// percent signs do not matter when matching headings.
    /// </summary>
    internal static string Simplify(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// The fields follow the Simple MAPI message layout in order. Strings marshal as ANSI, which is
    /// the StructLayout default, matching the ANSI MAPISendMail entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class MapiMessage
    {
        public int reserved;
        public string? subject;
        public string? noteText;
        public string? messageType;
        public string? dateReceived;
        public string? conversationID;
        public int flags;
        public nint originator;
        public int recipCount;
        public nint recips;
        public int fileCount;
        public nint files;
    }

    /// <summary>
    /// Describes one attachment, with its path and the file name shown to the reader.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class MapiFileDesc
    {
        public int reserved;
        public int flags;
        public int position;
        public string? path;
        public string? name;
        public nint type;
    }

    /// <summary>
    /// Describes one recipient. OpenInEmail fills in only the class, the display name and the SMTP
    /// address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class MapiRecipDesc
    {
        public int reserved;
        public int recipClass;
        public string? name;
        public string? address;
        public int eIDSize;
        public nint entryID;
    }
}
