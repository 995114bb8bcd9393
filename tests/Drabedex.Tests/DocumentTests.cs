/*
 * Tests drive the document store end to end through the Book base class: drafts are built,
 * reviewed and finalised into numbered invoices, then credited, paid, cancelled, aged, repeated
 * and reported on. Most steps read state back through Data, so the assertions check what was
 * stored rather than the object held in the test. Time is moved by assigning Now, and Clock.Today
 * follows it, which is how due dates, ageing and recurring schedules are exercised. Business
 * setup, series prefixes and dated tax tables are checked mainly for the inputs they refuse.
 */
using Drabedex.Core;

namespace Drabedex.Tests;

public sealed class DocumentTests : Book
{
    [Fact]
    public void InvoiceIsReviewedNumberedAndThenSealed()
    {
        var c = Buyer();
        var lamp = Lamp();
        var d = Data.NewDoc(B, DocTypes.Invoice, Data.Customers(B.Id).Single());
        d.Lines.Add(new DocLine { ItemId = lamp.Id, Name = lamp.Name, Hsn = lamp.Hsn, Unit = lamp.Unit, Qty = 2, Price = lamp.Price, Rate = lamp.Rate });
        Data.SaveDraft(d);

        Assert.DoesNotContain(Data.Review(Data.GetDoc(d.Id), B), f => f.Blocks);
        // Finalising takes the next number of the invoice series, so the second invoice issued
        // gets 0002.
        Assert.Equal("INV/26-27/0001", Data.Finalise(d.Id));
        Assert.Equal("INV/26-27/0002", Data.Finalise(Draft(c).Id));

        var issued = Data.GetDoc(d.Id);
        // Two lamps make 2000 taxable. At 18% the tax splits into 180 CGST and 180 SGST, giving
        // 2360 payable.
        Assert.Equal(("Tax Invoice", 2000m, 180m, 180m, 2360m), (issued.Title, issued.Taxable, issued.Cgst, issued.Sgst, issued.Payable));
        // The due date comes out thirty days after the document date.
        Assert.Equal(d.Date.AddDays(30), issued.DueDate);
        Assert.Equal("Asha Traders", issued.X.Supplier.Name);

        // Once a document is issued it is sealed: saving a change, deleting and finalising again
        // are all refused, and the stored taxable stays at 2000.
        issued.Lines[0].Price = 1;
        Assert.Throws<RuleException>(() => Data.SaveDraft(issued));
        Assert.Throws<RuleException>(() => Data.DeleteDraft(d.Id));
        Assert.Throws<RuleException>(() => Data.Finalise(d.Id));
        Assert.Equal(2000m, Data.GetDoc(d.Id).Taxable);
    }

    [Fact]
    public void ReviewBlocksWhatWouldMakeTheDocumentWrong()
    {
        var d = Data.NewDoc(B, DocTypes.Invoice);
        Assert.Contains(Data.Review(d, B), f => f.Blocks && f.Text == "Add at least one line.");

        // A single 60000 line with no buyer is a sale to an unregistered buyer above the amount
        // that needs buyer details. That finding blocks finalising as well as review.
        d = Draft(null, DocTypes.Invoice, (1, 60000, 18));
        Assert.Contains(Data.Review(d, B), f => f.Blocks && f.Text.StartsWith("For an unregistered buyer"));
        Assert.Throws<RuleException>(() => Data.Finalise(d.Id));

        // A buyer in state 29 makes the sale inter-state, so the 2000 taxable carries 360 IGST
        // instead of CGST and SGST.
        var far = Draft(Buyer("29"));
        Assert.True(far.InterState);
        Assert.Equal(360m, far.Igst);
        // Moving the place of supply to 24, away from the buyer's state, is blocked until a reason
        // is written. Once the reason is set, no blocking finding is left.
        Db.SetPlaceOfSupply(far, B, "24");
        Assert.Contains(Data.Review(far, B), f => f.Blocks && f.Text.Contains("Say why"));
        far.X.PosReason = "Delivered to the buyer's branch in Gujarat";
        Assert.DoesNotContain(Data.Review(far, B), f => f.Blocks);
    }

    [Fact]
    public void CreditNoteAgainstAnInvoiceReducesWhatIsOwed()
    {
        var inv = Issue(Buyer());
        // Copying an invoice as a credit note links the note back to the invoice by both number
        // and id.
        var note = Data.CopyAs(inv, DocTypes.Credit);
        Assert.Equal(("INV/26-27/0001", inv), (note.X.RefNumber, note.RefDocId));
        // Crediting one of the two lamps returns 1000 plus 180 tax, so 1180 is credited and 1180
        // remains owed.
        note.Lines[0].Qty = 1;
        note.X.Reason = "Return of one lamp";
        Data.SaveDraft(note);

        Assert.Equal("CN/26-27/0001", Data.Finalise(note.Id));
        var row = Data.RowOf(inv);
        Assert.Equal((1180m, 1180m), (row.Credited, row.Balance));

        // A credit note copied from another credit note still points at the original invoice, not
        // at the note it was copied from.
        var again = Data.CopyAs(note.Id, DocTypes.Credit);
        again.X.Reason = "Return of the other lamp";
        Data.SaveDraft(again);
        Data.Finalise(again.Id);
        Assert.Equal(("INV/26-27/0001", inv), (Data.GetDoc(again.Id)!.X.RefNumber, Data.GetDoc(again.Id)!.RefDocId));
        // The second credit clears the balance to 0. An invoice with credit notes against it can
        // then no longer be cancelled.
        Assert.Equal(0m, Data.RowOf(inv).Balance);
        Assert.Throws<RuleException>(() => Data.Cancel(inv, "Wrong customer"));
    }

    [Fact]
    public void PaymentTakesAReceiptNumberAndCannotExceedTheBalance()
    {
        var inv = Issue(Buyer());
        // Receipts are numbered in their own series. Paying 1000 of 2360 leaves 1360 owed and a
        // part-paid state.
        var id = Data.AddPayment(new Payment { DocId = inv, Amount = 1000, Mode = "UPI" });
        Assert.Equal("RCT/26-27/0001", Data.GetPayment(id).ReceiptNo);
        Assert.Equal(("Part-paid", 1360m), (Data.RowOf(inv).PayState(Clock.Today), Data.RowOf(inv).Balance));

        // Three payments are refused: one paisa over the balance, a zero amount, and any payment
        // against a draft that has not been issued.
        Assert.Throws<RuleException>(() => Data.AddPayment(new Payment { DocId = inv, Amount = 1360.01m }));
        Assert.Throws<RuleException>(() => Data.AddPayment(new Payment { DocId = inv, Amount = 0 }));
        Assert.Throws<RuleException>(() => Data.AddPayment(new Payment { DocId = Draft(null).Id, Amount = 10 }));

        // Voiding needs a non-blank reason and works only once. It restores the full 2360, and the
        // next receipt takes 0002 instead of reusing the voided number.
        Assert.Throws<RuleException>(() => Data.VoidPayment(id, " "));
        Data.VoidPayment(id, "Bounced");
        Assert.Throws<RuleException>(() => Data.VoidPayment(id, "Again"));
        Assert.Equal(2360m, Data.RowOf(inv).Balance);
        Assert.Equal("RCT/26-27/0002", Data.GetPayment(Data.AddPayment(new Payment { DocId = inv, Amount = 2360 })).ReceiptNo);
        Assert.Equal("Paid", Data.RowOf(inv).PayState(Clock.Today));
    }

    [Fact]
    public void CancellationKeepsTheNumberAndHasItsRefusals()
    {
        var draft = Draft(null);
        // A draft cannot be cancelled.
        Assert.Throws<RuleException>(() => Data.Cancel(draft.Id, "Not needed"));

        var inv = Issue(Buyer());
        var paid = Data.AddPayment(new Payment { DocId = inv, Amount = 100 });
        // Cancelling needs a reason and is refused while a live payment stands against the
        // invoice. After the payment is voided, cancelling succeeds once.
        Assert.Throws<RuleException>(() => Data.Cancel(inv, ""));
        Assert.Throws<RuleException>(() => Data.Cancel(inv, "Wrong customer"));
        Data.VoidPayment(paid, "Returned");
        Data.Cancel(inv, "Wrong customer");
        Assert.Throws<RuleException>(() => Data.Cancel(inv, "Again"));

        // The next invoice takes 0002, so the cancelled invoice keeps 0001.
        Assert.Equal("INV/26-27/0002", Data.Finalise(Draft(Buyer("27", "Other")).Id));
        var year = (Fy.Start(2026), Fy.End(2026));
        var sales = Data.SalesRegister(B.Id, year.Item1, year.Item2);
        // The register still lists the cancelled invoice, marked in column 16, beside the live
        // one.
        Assert.Equal(["Cancelled", ""], sales.Rows.Select(r => (string)r[16]!));
        Assert.Equal(2360m, sales.Totals![15]);
        var numbers = Data.NumberSummary(B.Id, year.Item1, year.Item2).Rows.Single();
        Assert.Equal((2m, 1m, 0m, "INV/26-27/0001"), (numbers[4], numbers[5], numbers[7], numbers[8]));
    }

    [Fact]
    public void OutstandingIsAgedFromTheDueDate()
    {
        var c = Buyer();
        var inv = Issue(c);
        // Paying 360 leaves 2000 owed. Seventy-five days later, with the due date 30 days after
        // issue, the invoice is 45 days overdue.
        Data.AddPayment(new Payment { DocId = inv, Amount = 360 });
        Now = Now.AddDays(75);
        var ageing = Data.RunReport("outstanding", B.Id, Clock.Today, Clock.Today);
        var row = ageing.Rows.Single();
        Assert.Equal((45m, 2000m), (row[4], row[9]));
        Assert.Equal(2000m, ageing.Totals![12]);
        // The dashboard shows 360 tax on 2000 taxable, and counts the 2000 still owed as one
        // overdue invoice.
        var dash = Data.Dashboard(B.Id, Fy.Start(2026), Fy.End(2026));
        Assert.Equal((2000m, 360m, 1, 2000m, 1), (dash.Taxable, dash.Tax, dash.Invoices, dash.Outstanding, dash.Overdue));

        var statement = Data.Statement(B.Id, c.Id, Fy.Start(2026), Fy.End(2026));
        Assert.Equal(2000m, statement.Totals![5]);
    }

    [Fact]
    public void RecurringDraftsArePreparedWhenDue()
    {
        var inv = Issue(Buyer());
        Data.SaveRecurring(new Recurring { BusinessId = B.Id, SourceDocId = inv, Every = "weekly", NextDate = Clock.Today.AddDays(1), Label = "Rent" });
        // A weekly schedule first due tomorrow prepares nothing today.
        Assert.Equal(0, Data.PrepareRecurring(B.Id));

        // Nine days later the runs due on day 1 and day 8 are both prepared and listed newest
        // first. The schedule then moves on to day 15.
        Now = Now.AddDays(9);
        Assert.Equal(2, Data.PrepareRecurring(B.Id));
        var drafts = Data.ListDocs(B.Id, new DocFilter { Status = "draft" });
        Assert.Equal([new DateOnly(2026, 7, 23), new DateOnly(2026, 7, 16)], drafts.Select(d => d.Date));
        Assert.All(drafts, d => Assert.NotNull(Data.GetDoc(d.Id).RecurringId));
        Assert.Equal(new DateOnly(2026, 7, 30), Data.Recurrings(B.Id).Single().NextDate);
    }

    [Fact]
    public void SeriesCanChangeUntilANumberIsIssued()
    {
        var s = Data.GetSeries(B.Id, DocTypes.Invoice, 2026);
        // The prefix is stored in capitals, and Next sets the first number, so the first invoice
        // is numbered 0041.
        s.Prefix = "asha/{fy}/";
        s.Next = 41;
        Data.SaveSeries(s);
        Assert.Equal("ASHA/26-27/0041", Data.Finalise(Draft(Buyer()).Id));

        // Once a number has been issued, the series can no longer be saved. The next year's series
        // starts with the same prefix, at 1, with none used.
        Assert.Throws<RuleException>(() => Data.SaveSeries(Data.GetSeries(B.Id, DocTypes.Invoice, 2026)));
        s = Data.GetSeries(B.Id, DocTypes.Invoice, 2027);
        Assert.Equal(("ASHA/{FY}/", 1L, 0L), (s.Prefix, s.Next, s.Used));

        s.Prefix = "ASHA TRADERS/{FY}/";
        // A space in the prefix is refused, and so is a prefix that is too long, with the
        // 16-character limit named in the message.
        Assert.Contains("not allowed", Assert.Throws<RuleException>(() => Data.SaveSeries(s)).Message);
        s.Prefix = "ASHATRADERS/{YYYY}/";
        Assert.Contains("the limit is 16", Assert.Throws<RuleException>(() => Data.SaveSeries(s)).Message);
    }

    [Fact]
    public void BusinessDetailsAreChecked()
    {
        var b = new Business { LegalName = "Second", StateCode = "29", Gstin = Gstin.Invent("27", "AAACA1234B") };
        // A GSTIN made for state 27 does not fit state 29. Changing its fifteenth character breaks
        // its check, and an unregistered business may not carry a GSTIN at all.
        Assert.Contains("but the state chosen", Assert.Throws<RuleException>(() => Data.SaveBusiness(b)).Message);
        b.Gstin = b.Gstin[..14] + (b.Gstin[14] == 'A' ? 'B' : 'A');
        Assert.Contains("does not match", Assert.Throws<RuleException>(() => Data.SaveBusiness(b)).Message);
        b.GstType = GstTypes.Unregistered;
        Assert.Throws<RuleException>(() => Data.SaveBusiness(b));
        b.Gstin = "";
        var id = Data.SaveBusiness(b);

        // A business saved as unregistered does not charge tax on its documents.
        Data.SelectBusiness(id);
        Assert.Equal("Second", Session.Business!.Name);
        var bos = Data.NewDoc(Session.Business, DocTypes.Invoice);
        Assert.False(bos.ChargeTax);
    }

    [Fact]
    public void TaxTablesAreDatedData()
    {
        // Thresholds are dated rows: the lowered value applies from its start date, and 50000
        // still applies the day before. A value that is not a number is refused.
        Data.SaveThreshold(new Threshold(0, Seed.B2cDetailsValue, "25000", new DateOnly(2026, 8, 1), "Lowered"));
        Assert.Equal((50000m, 25000m), (Data.ThresholdOn(Seed.B2cDetailsValue, new DateOnly(2026, 7, 31), 0), Data.ThresholdOn(Seed.B2cDetailsValue, new DateOnly(2026, 8, 1), 0)));
        Assert.Throws<RuleException>(() => Data.SaveThreshold(new Threshold(0, Seed.B2cDetailsValue, "a lot", Clock.Today, "")));

        // A new rate exists only from its start date. A rate over 100 is refused, and so is an end
        // date before the start date.
        Data.SaveRate(new TaxRate(0, 7m, new DateOnly(2026, 8, 1), null, "New slab"));
        Assert.Equal((false, true), (Data.RatesOn(new DateOnly(2026, 7, 31)).Contains(7m), Data.RatesOn(new DateOnly(2026, 8, 1)).Contains(7m)));
        Assert.Throws<RuleException>(() => Data.SaveRate(new TaxRate(0, 101m, Clock.Today, null, "")));
        Assert.Throws<RuleException>(() => Data.SaveRate(new TaxRate(0, 5m, Clock.Today, Clock.Today.AddDays(-1), "")));

        // A one-digit state code is refused. One state is left out of the current list but is
        // still named when looked up by its code.
        Assert.Throws<RuleException>(() => Data.SaveState(new StateCode("7", "Delhi", false, true, Clock.Today)));
        Assert.Equal(Data.States().Count + 1, Data.States(all: true).Count);
        Assert.Equal("Daman and Diu (before the 2020 merger)", Data.StateName("25"));
    }
}
