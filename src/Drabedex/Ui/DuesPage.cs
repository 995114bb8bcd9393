/*
 * Builds the dues page. It shows ageing totals from Data.Outstanding as five tiles, along with the
 * final receivable documents that still have a balance, a statement for one customer over a typed
 * date range, and the latest payments. The local customerId is shared by the suggest box handlers
 * and Stmt: choosing a customer sets it and any later typing clears it, so a statement always
 * needs a fresh choice from the list.
 */
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>Who owes the business and for how long, plus a statement for one customer at a time.</summary>
public sealed class DuesPage : BookPage
{
    public override string Title => "Payments and dues";

    protected override void Fill()
    {
        var b = B!;
        var today = Clock.Today;
        var ageing = Data.Outstanding(b.Id, today);
        // Reads one cell of the ageing totals row, giving 0 when there is no totals row or the
        // cell is not a decimal. The tiles take column 12 as the overall figure and columns 8 to
        // 11 as the age buckets.
        decimal Total(int col) => (ageing.Totals?[col] as decimal?).GetValueOrDefault();

        var tiles = Kit.Row(
            Kit.Card(Tile("Outstanding", Total(12)), 16),
            Kit.Card(Tile("0 to 30 days", Total(8)), 16),
            Kit.Card(Tile("31 to 60 days", Total(9), Kit.Watch), 16),
            Kit.Card(Tile("61 to 90 days", Total(10), Kit.Watch), 16),
            Kit.Card(Tile("Over 90 days", Total(11), Kit.Bad), 16));

        // Most overdue first, which is the order anyone wants them chased in.
        var docs = Data.ListDocs(b.Id, new DocFilter { Status = "final", Limit = int.MaxValue });
        // Documents without a due date sort and age by their own date, so they fall in line with
        // the rest instead of failing.
        var open = docs.Where(d => d.Receivable && d.Balance > 0)
                       .OrderBy(d => d.DueDate ?? d.Date).ToList();
        var list = new DataList([("Customer", 2, false), ("Number", 1.2, false), ("Date", .8, false), ("Due", .8, false),
            ("Days", .5, true), ("Value", 1.0, true), ("Received", 1.0, true),
            ("Balance", 1.0, true), ("Status", .8, false)]);
        // Rows are keyed by document id, which Activated and the payment button read back. Days is
        // today minus the due date, floored at 0: a bill due in 10 days shows 0, and one 15 days
        // past due shows 15. Only the Status column, index 8, gets a colour.
        list.SetRows(open.Select(d => ((object)d.Id, new[]
        {
            d.CustName.Length > 0 ? d.CustName : "(no name)", d.Number, Ux.Show(d.Date), Ux.Show(d.DueDate),
            Math.Max(0, today.DayNumber - (d.DueDate ?? d.Date).DayNumber).ToString(),
            Money.Format(d.Payable), Money.Format(d.Paid + d.Credited), Money.Format(d.Balance), d.PayState(today)
        })), (c, text) => c == 8 ? DocumentsPage.StateColor(text) : null, "Nothing is outstanding.");
        list.MaxHeight = 360;
        list.Activated += id => DocumentsPage.Open(Ux.Owner(this), (long)id);

        var pay = Writers.Mark(new Button { Content = "Record a payment" });
        pay.Click += (_, _) =>
        {
            // Anything other than a long id, including no selection, falls through to the prompt.
            if (list.Selected is long id) PaymentDialog.Record(Ux.Owner(this), id);
            else Kit.Say("Pick an invoice in the list first.", true);
        };
        // Both exports reuse the ageing report computed when the page was filled, not a fresh one
        // at click time.
        var xlsx = Kit.Ghost("Ageing to Excel"); xlsx.Click += (_, _) => ReportsPage.Export(this, ageing, true);
        var pdf = Kit.Ghost("Ageing to PDF"); pdf.Click += (_, _) => ReportsPage.Export(this, ageing, false);

        // The statement is for one named customer over a date range.
        long customerId = 0;
        var who = new SuggestBox(q => Data.Customers(b.Id, q, true).Select(c => ((object)c, c.Name, c.Gstin)));
        // Typing the chosen name into the box raises Typed as well, if that event follows text
        // changes, so the name is set last here.
        who.Chosen += tag => { customerId = ((Customer)tag).Id; who.Text = ((Customer)tag).Name; };
        // Editing the text drops the choice, so a statement is never made for a customer the box
        // no longer names.
        who.Typed += () => customerId = 0;
        var from = Kit.Input(120, ""); var to = Kit.Input(120, "");
        // From defaults to the start of the current financial year and To to today.
        from.Text = Ux.Show(Fy.Start(Fy.Of(today)));
        to.Text = Ux.Show(today);
        Report? Stmt()
        {
            if (customerId == 0)
            {
                Kit.Say("Choose a customer from the list that appears as you type.", true);
                return null;
            }
            // Both dates must parse before the statement is built; the customer check comes first,
            // so its message wins when both are missing.
            if (Ux.Date(from.Text) is not { } f || Ux.Date(to.Text) is not { } t)
            {
                Kit.Say("Type the dates as 12-10-2026.", true);
                return null;
            }
            return Data.Statement(b.Id, customerId, f, t);
        }
        var sp = new Button { Content = "Statement as PDF" };
        sp.Click += (_, _) => { if (Stmt() is { } r) ReportsPage.Export(this, r, false); };
        var sx = Kit.Ghost("Statement to Excel");
        sx.Click += (_, _) => { if (Stmt() is { } r) ReportsPage.Export(this, r, true); };

        // The register of money received, up to 200 of them.
        var pmts = new DataList([("Date", .8, false), ("Receipt", 1.2, false), ("Customer", 2, false), ("Against", 1.2, false),
            ("Mode", 1, false), ("Reference", 1.3, false), ("Amount", 1.0, true), ("", .5, false)]);
        // Rows are keyed by the document paid against, so activating a payment opens its invoice.
        // Column 7 shows "Void" in the warning colour when VoidedAt is set.
        pmts.SetRows(Data.Payments(b.Id).Take(200).Select(p => ((object)p.DocId, new[]
        {
            Ux.Show(p.Date), p.ReceiptNo, p.CustName, p.DocNumber, p.Mode, p.Reference,
            Money.Format(p.Amount), p.VoidedAt != 0 ? "Void" : ""
        })), (c, _) => c == 7 ? Kit.Bad : null, "No payments recorded yet.");
        pmts.MaxHeight = 300;
        pmts.Activated += id => DocumentsPage.Open(Ux.Owner(this), (long)id);

        Content = Kit.Stack(14,
            tiles,
            Kit.Titled("What customers owe", Kit.Stack(12, list, Kit.Inline(10, pay, xlsx, pdf))),
            Kit.Titled("Customer statement", Kit.Stack(12,
                Kit.Row(14, [2, .8, .8], Kit.Field("Customer: type a few letters", who), Kit.Field("From", from), Kit.Field("To", to)),
                Kit.Inline(10, sp, sx))),
            Kit.Titled("Payments received", pmts));
    }

    /// <summary>
    /// The colour applies only when the value is above 0, so an empty bucket stays plain instead of
    /// showing a warning.
    /// </summary>
    internal static Stat Tile(string label, decimal value, System.Windows.Media.Brush? color = null)
    { var s = new Stat(label, 20); s.Set(Money.Rupees(value), null, value > 0 ? color : null); return s; }
}
