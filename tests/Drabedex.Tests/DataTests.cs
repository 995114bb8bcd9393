using ClosedXML.Excel;
using Drabedex.Core;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Drabedex.Tests;

public sealed class DataTests : Book
{
    /// <summary>
    /// Import mode is enough to count pages.
    /// </summary>
    static int Pages(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).PageCount;

    /// <summary>The lowest line of text or box drawn on any page, in pt above the page's foot, each page's footer (its first line) aside.</summary>
    static double Lowest(byte[] pdf)
    {
        double low = double.MaxValue;
        foreach (var page in PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages)
        {
            double y = 0;
            bool footer = true;
            foreach (var op in ContentReader.ReadContent(page).OfType<COperator>())
            {
                // An operand may be read as an integer or as a real, so both are taken.
                double N(int i) => op.Operands[i] is CInteger n ? n.Value : ((CReal)op.Operands[i]).Value;
                // BT starts a new text object, so y starts again from 0. The Td offsets after it
                // add up to the text's height above the foot.
                if (op.OpCode.OpCodeName == OpCodeName.BT) y = 0;
                else if (op.OpCode.OpCodeName == OpCodeName.Td) y += N(1);
                else if (op.OpCode.OpCodeName == OpCodeName.Tj) (low, footer) = (footer ? low : Math.Min(low, y), false);
                else if (op.OpCode.OpCodeName == OpCodeName.re) low = Math.Min(low, N(1));
            }
        }
        return low;
    }

    [Fact]
    public void BackupIsWrittenListedAndRestored()
    {
        var inv = Issue(Buyer());
        var dir = Path.Combine(Dir, "backups");
        var file = Backup.Run(Data, dir);
        Assert.Equal([file], Backup.List(dir).Select(f => f.FullName));
        Assert.Equal((1, 1, 1), Db.Inspect(file));
        // A backup was just taken, so none is due yet.
        Assert.False(Backup.Due(Data));

        Data.Cancel(inv, "Wrong customer");
        // Restoring brings back the invoice as it stood before it was cancelled. The call returns
        // a copy of the data taken before the restore.
        var safety = Backup.Restore(Data, file);
        Assert.True(Data.GetDoc(inv).IsFinal);
        Assert.True(Db.Inspect(safety) is (1, 1, 1));

        File.WriteAllText(Path.Combine(dir, "drabedex-backup-x.db"), "not a database");
        // A file named like a backup that is not a database is refused.
        Assert.Throws<RuleException>(() => Backup.Restore(Data, Path.Combine(dir, "drabedex-backup-x.db")));
        // Eight days on with no new backup, one is both due and overdue.
        Now = Now.AddDays(8);
        Assert.True(Backup.Due(Data) && Backup.Overdue(Data));
    }

    [Fact]
    public void PasswordLock()
    {
        // With no password set, any password matches.
        Assert.True(Lock.Matches(Data, "anything"));
        Lock.Set(Data, "secret1");
        Assert.True(Lock.IsSet(Data));
        Assert.False(Lock.Matches(Data, "secret2"));
        Assert.True(Lock.Matches(Data, "secret1"));
        Lock.Clear(Data);
        Assert.False(Lock.IsSet(Data));
    }

    [Fact]
    public void CustomersAndItemsAreImportedFromACsvAndTheTemplateReadsBack()
    {
        Buyer();
        var csv = Path.Combine(Dir, "people.csv");
        // The rows are separated by semicolons. Mehta Stores is already there, Atlantis is no
        // state, and the last row has no name, so 1 is added and 3 are skipped. New Buyer's state
        // is given by name and stored as "29". Row numbers count the heading as row 1.
        File.WriteAllText(csv, "Party name;State;Credit days\nMehta Stores;27;10\nNew Buyer;\"Karnataka\";15\nLost;Atlantis;0\n;27;5\n");
        var r = Exchange.ImportCustomers(Data, B.Id, Exchange.ReadTable(csv));
        Assert.Equal((1, 3), (r.Added, r.Skipped));
        Assert.Contains("Row 2 (Mehta Stores): a customer of this name is already there.", r.Problems);
        Assert.Equal(("29", 15), Data.Customers(B.Id, "New").Select(c => (c.StateCode, c.TermsDays)).Single());

        var template = Path.Combine(Dir, "items.xlsx");
        Exchange.WriteTemplate(template, customers: false);
        var rows = Exchange.ReadTable(template);
        Assert.Equal(Exchange.ItemHeadings, rows[0]);
        // "1,250" and "12%" read as 1250 and 12. The template holds a row after its headings that
        // imports too. That gives two added and makes Fan row 4, refused for its 5-digit HSN.
        rows.Add(["Bulb", "", "Goods", "8539", "PCS", "1,250", "12%", "", "0", "0"]);
        rows.Add(["Fan", "", "", "12345", "", "900", "18", "", "0", "0"]);
        var items = Exchange.ImportItems(Data, B.Id, rows);
        Assert.Equal((2, 1), (items.Added, items.Skipped));
        Assert.Equal((1250m, 12m), Data.Items(B.Id, "Bulb").Select(i => (i.Price, i.Rate)).Single());
        Assert.Equal("Row 4 (Fan): An HSN or SAC code is 2, 4, 6 or 8 digits.", items.Problems.Single());
    }

    [Fact]
    public void EverythingIsExportedToOneWorkbook()
    {
        var inv = Issue(Buyer());
        Data.AddPayment(new Payment { DocId = inv, Amount = 100 });
        var file = Path.Combine(Dir, "all.xlsx");
        Exchange.ExportEverything(Data, B.Id, file);

        using var wb = new XLWorkbook(file);
        Assert.Equal(["Business", "Customers", "Items", "Documents", "Document lines", "Payments", "Log"], wb.Worksheets.Select(w => w.Name));
        Assert.Equal("INV/26-27/0001", wb.Worksheet("Documents").Cell(4, 3).GetString());
        // 2360 is 2000 taxable plus 18% tax.
        Assert.Equal(2360.0, wb.Worksheet("Documents").Cell(4, 20).GetDouble());
        Assert.Equal("INV/26-27/0001", wb.Worksheet("Log").Cell(5, 3).GetString());
    }

    [Fact]
    public void InvoiceReceiptAndReportArePdfs()
    {
        // Forty lines do not fit on one page, so each copy takes two pages. Three copies take six.
        var many = Enumerable.Repeat((1m, 10m, 18m), 40).ToArray();
        var buyer = Buyer();
        var inv = Data.GetDoc(Issue(buyer, many));
        var options = PrintOptions.For(B);
        Assert.Equal(2, Pages(Renderer.DocumentPdf(inv, B, Data, options)));
        options.Copies = PrintOptions.CopyLabels(inv.Type, service: false, 3);
        Assert.Equal(6, Pages(Renderer.DocumentPdf(inv, B, Data, options)));
        // For a service invoice only two labels come back, though three were asked for.
        Assert.Equal(["ORIGINAL FOR RECIPIENT", "DUPLICATE FOR SUPPLIER"], PrintOptions.CopyLabels("invoice", true, 3));

        var pay = Data.GetPayment(Data.AddPayment(new Payment { DocId = inv.Id, Amount = 100 }));
        Assert.Equal(1, Pages(Renderer.ReceiptPdf(pay, inv, B, Data, options)));
        Assert.Equal(1, Pages(Renderer.ReportPdf(Data.RunReport("hsn", B.Id, Fy.Start(2026), Fy.End(2026)))));

        var folder = Path.Combine(Dir, "pdfs");
        // The one issued invoice gives one file. It goes under its financial year and type, and
        // the slashes in its number become hyphens in the name.
        Assert.Equal(1, Exchange.ExportAllPdfs(Data, B.Id, folder));
        Assert.True(File.Exists(Path.Combine(folder, "2026-27", "Invoice", "Tax Invoice INV-26-27-0001 - Mehta Stores.pdf")));

        // No mail program takes it on a machine without MAPI, and the caller then shows the file instead.
        Assert.False(Exchange.OpenInEmail(0, Path.Combine(folder, "2026-27", "Invoice", "Tax Invoice INV-26-27-0001 - Mehta Stores.pdf"), "buyer@example.com", "Invoice", "Attached"));

        // Totals beside the UPI QR, then long terms, coming near the foot of a page go to the next one, not over the footer
        // (whose top stands 38 pt above the foot of an A4 page).
        var rows = Enumerable.Repeat((1m, 100m, 18m), 29).ToArray();
        // 29 lines bring the totals and the UPI QR near the foot of the first page. With the long
        // terms, 18 lines do the same.
        Assert.True(Lowest(Renderer.DocumentPdf(Data.GetDoc(Issue(buyer, rows)), B, Data, PrintOptions.For(B))) >= 38);
        B.Terms = string.Join("\n", Enumerable.Repeat("Goods once sold are not taken back. Interest at 18% a year is charged on bills unpaid after the due date.", 6));
        Assert.True(Lowest(Renderer.DocumentPdf(Data.GetDoc(Issue(buyer, rows[..18])), B, Data, PrintOptions.For(B))) >= 38);
    }
}
