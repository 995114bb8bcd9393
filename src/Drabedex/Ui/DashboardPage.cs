/*
 * Builds the dashboard from the current calendar month. Four stat cards show sales, tax, the
 * outstanding balance and the draft count. Below them, a notice row is added for each condition
 * that needs attention. The page also shows up to ten recent sales documents and a six-month sales
 * chart. Every figure comes from the shared Data store, and the whole layout is rebuilt each time
 * Fill runs. Notice buttons hand navigation to Kit.Navigate, so a button does nothing while that
 * hook is null.
 */
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>The landing page: this month's position and anything that needs doing.</summary>
public sealed class DashboardPage : BookPage
{
    public override string Title => "Dashboard";

    protected override void Fill()
    {
        var b = B;
        var today = Clock.Today;
        // The month runs from day 1 to the day before the next month's first day. In a 30-day
        // month this is day 1 through day 30, whatever today's date is.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var (sales, tax, invoices, outstanding, overdue, drafts) =
            Data.Dashboard(b.Id, monthStart, monthStart.AddMonths(1).AddDays(-1));

        // The Outstanding card turns the watch colour only when at least one invoice is overdue;
        // otherwise it uses the default colour.
        var stats = Kit.Row(
            Kit.Card(Tile($"Sales in {today:MMMM}", Money.Rupees(sales),
                Fmt.Count(invoices, "invoice", "invoices") + ", before tax, net of notes"), 16),
            Kit.Card(Tile("Tax collected", Money.Rupees(tax), "CGST, SGST, IGST and cess charged this month"), 16),
            Kit.Card(Tile("Outstanding", Money.Rupees(outstanding),
                overdue > 0 ? Fmt.Count(overdue, "invoice is", "invoices are") + " overdue" : "Nothing overdue",
                overdue > 0 ? Kit.Watch : null), 16),
            Kit.Card(Tile("Drafts", drafts.ToString(), drafts > 0 ? "Waiting to be finalised" : "None waiting"), 16));

        // Notices are collected here by the local Alert function below. They appear in the order
        // the checks run: data integrity, backup, e-invoicing, then recurring drafts.
        var notices = new List<UIElement>();
        if (Data.Integrity != "ok")
            Alert("Drabedex found a problem in its data file when it started. Make a copy of the data folder, " +
                "then restore your latest backup.", Kit.Bad, "Backup page", () => Kit.Navigate?.Invoke("Backup"));
        if (Backup.Overdue(Data))
            Alert(Backup.LastAt(Data) == 0
                    ? "No backup has been made yet. These are your business records."
                    : $"No backup for {(Fmt.Now - Backup.LastAt(Data)) / 86400} days. These are your business records.",
                Kit.Watch, "Back up now", () => Kit.Navigate?.Invoke("Backup"));
        if (b.EinvoiceRequired)
            Alert("Your business is required to issue e-invoices. Drabedex's PDFs alone do not meet that requirement: " +
                  "an invoice to a registered customer needs an IRN from the government portal.",
                Kit.Watch, "My business", () => Kit.Navigate?.Invoke("Business"));
        // The list entries do not carry RecurringId, so each draft is loaded in full to check it.
        // That is one GetDoc call per draft.
        var recurring = Data.ListDocs(b.Id, new DocFilter { Status = "draft" })
                            .Count(d => Data.GetDoc(d.Id)?.RecurringId != null);
        if (recurring > 0)
            Alert(Fmt.Count(recurring, "recurring draft is", "recurring drafts are") + " ready for you to look over and finalise.",
                Kit.Accent, "Show drafts", () => Kit.Navigate?.Invoke("Documents"));

        var newInvoice = new Button { Content = "New invoice", HorizontalAlignment = HorizontalAlignment.Left };
        Writers.Mark(newInvoice);
        newInvoice.Click += (_, _) => DocumentsPage.New(Ux.Owner(this), "invoice");

        var list = new DataList(("Date", 0.8, false), ("Number", 1.2, false), ("Customer", 2, false),
                                ("Total", 1, true), ("Status", 0.8, false));
        // The limit of 10 applies before the sale-type filter. If non-sale documents are among the
        // latest ten, fewer than ten rows appear.
        list.SetRows(Data.ListDocs(b.Id, new DocFilter { Limit = 10 }).Where(d => DocTypes.IsSale(d.Type))
            .Select(d => ((object)d.Id, new[] { Ux.Show(d.Date), d.Number.Length > 0 ? d.Number : "(draft)",
                                              d.CustName, Money.Format(d.Payable), d.PayState(today) })),
            (c, text) => c == 4 ? DocumentsPage.StateColor(text) : null, "No invoices yet. Make the first one.");
        list.Activated += id => DocumentsPage.Open(Ux.Owner(this), (long)id);
        list.MaxHeight = 330;

        // The chart covers six months: five before the current month plus the current month
        // through its last day. Column 0 is used as the bar label and column 2 as the amount.
        var chart = Data.SalesBy(b.Id, monthStart.AddMonths(-5), monthStart.AddMonths(1).AddDays(-1), "month").Rows
                        .Select(r => ((string)r[0], (decimal)r[2])).ToList();

        Content = Kit.Stack(14,
        [
            stats, .. notices,
            Kit.Row(14, [1.5, 1],
                Kit.Titled("Recent invoices", Kit.Stack(12, list, newInvoice)),
                Kit.Titled("Sales, last six months", chart.Count > 0 ? new BarChart(chart) : Kit.T("Nothing yet.", 12.5, Kit.Faint)))
        ]);

        // Each notice is a card holding a docked row. The action button is docked right, and the
        // wrapped message fills the remaining width. The button must be added first so the text
        // takes what is left.
        void Alert(string text, System.Windows.Media.Brush color, string action, Action run)
        {
            var go = Kit.Ghost(action); go.Click += (_, _) => run();
            var line = Kit.T(text, 13, color, wrap: true); line.VerticalAlignment = VerticalAlignment.Center;
            var row = new DockPanel();
            DockPanel.SetDock(go, Dock.Right); row.Children.Add(go); row.Children.Add(line);
            notices.Add(Kit.Card(row, 12));
        }
    }

    /// <summary>
    /// Builds one large stat tile with its value, subtitle and an optional accent colour.
    /// </summary>
    internal static Stat Tile(string label, string value, string sub, System.Windows.Media.Brush? color = null)
    { var s = new Stat(label, 24, true); s.Set(value, sub, color); return s; }
}
