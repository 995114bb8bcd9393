/*
 * Runs the chosen register for a date range and shows it as a table, with a bar chart for some
 * reports. The fields keep the report index, period and range across Fill calls, and the controls
 * are built once. Each change of report, period or typed dates calls Run, which stores the result
 * in _current for export and rebuilds _out. Export is static and is also used by the dues page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>
/// The registers an accountant does returns from, for a chosen period.
/// Excel and PDF of the same table, and one workbook of everything.
/// </summary>
public sealed class ReportsPage : BookPage
{
    public override string Title => "Reports";

    /// <summary>
    /// 3 matches the "This financial year" pill, which is also preselected.
    /// </summary>
    private int _period = 3;
    private int _report;
    private DateOnly _from;
    private DateOnly _to;
    private readonly TextBox _fromBox = Kit.Input(120), _toBox = Kit.Input(120);
    private readonly StackPanel _out = new();
    private StackPanel? _frame;
    private Report? _current;

    protected override void Fill()
    {
        // The frame is built only on the first Fill, so the chosen report, period and typed dates
        // survive later refills.
        if (_frame is null)
        {
            SetPeriod(3);
            var pick = Kit.Choice(Db.ReportList.Select(r => r.Title).ToArray(), 0, i => { _report = i; Run(); }, 280);
            var periods = Kit.Pills([("This month", 0), ("Last month", 1), ("This quarter", 2),
                ("This financial year", 3), ("Last financial year", 4)], 3, v => { SetPeriod(v); Run(); });
            var show = new Button { Content = "Show" };
            show.Click += (_, _) =>
            {
                // Rejects dates that do not parse and ranges that end before they start; a one-day
                // range with both dates equal is allowed.
                if (Ux.Date(_fromBox.Text) is not { } f || Ux.Date(_toBox.Text) is not { } t || t < f)
                { Kit.Say("Type the dates as 12-10-2026, the first no later than the second.", true); return; }
                _from = f; _to = t;
                Run();
            };
            var xlsx = Kit.Ghost("Export to Excel"); xlsx.Click += (_, _) => { if (_current != null) Export(this, _current, true); };
            var pdf = Kit.Ghost("Export to PDF"); pdf.Click += (_, _) => { if (_current != null) Export(this, _current, false); };
            var all = Kit.Ghost("All registers in one Excel workbook");
            all.ToolTip = "Every report for this period, each on its own sheet, for your accountant";
            all.Click += (_, _) =>
            {
                var to = Ux.AskSave($"Drabedex registers {_from:yyyy-MM-dd} to {_to:yyyy-MM-dd}.xlsx",
                    Ux.XlsxFilter, ".xlsx");
                if (to is null) return;
                // Runs every report in Db.ReportList for the current range and writes them into
                // one workbook. The folder is revealed only if writing succeeded.
                if (Ux.Try(Ux.Owner(this), () => Exchange.WriteXlsx(to,
                    Db.ReportList.Select(r => Data.RunReport(r.Query, B!.Id, _from, _to)).ToArray()))) Kit.Reveal(to);
            };

            _frame = Kit.Stack(14,
                Kit.Card(Kit.Stack(12,
                    Kit.Inline(14, pick, periods),
                    Kit.Inline(10, Kit.T("From", 12.5, Kit.Dim), _fromBox, Kit.T("to", 12.5, Kit.Dim), _toBox,
                        show, xlsx, pdf, all))),
                _out,
                Kit.T("These registers are laid out for an accountant to prepare returns from. Drabedex does not produce a file that can be uploaded to the GST portal, and does not file returns.", 12, Kit.Faint, wrap: true));
        }
        Content = _frame;
        // Re-running on every Fill refreshes the figures for the same report and range.
        Run();
    }

    private void SetPeriod(int which)
    {
        _period = which;
        var today = Clock.Today;
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var fy = Fy.Of(today);
        // Calendar quarters: in month 8, (8 - 1) / 3 * 3 + 1 gives 7, so the quarter starts on the
        // 1st of July. Month ends come from the next month's first day minus one, which gives the
        // 29th for February in a leap year. An unknown choice keeps the current range.
        var qStart = new DateOnly(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        (_from, _to) = which switch
        {
            0 => (monthStart, monthStart.AddMonths(1).AddDays(-1)),
            1 => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            2 => (qStart, qStart.AddMonths(3).AddDays(-1)),
            3 => (Fy.Start(fy), Fy.End(fy)),
            4 => (Fy.Start(fy - 1), Fy.End(fy - 1)),
            _ => (_from, _to),
        };
        _fromBox.Text = Ux.Show(_from);
        _toBox.Text = Ux.Show(_to);
    }

    private void Run()
    {
        // Without a book there is nothing to run, and the previous output is left in place.
        if (B is null) return;
        var reg = Db.ReportList[_report];
        var rep = _current = Data.RunReport(reg.Query, B.Id, _from, _to);
        _out.Children.Clear();

        // Only the reports by month, customer or item get a graph, and none when there is
        // nothing in the period.
        var q = reg.Query;
        if (q is ("month" or "customer" or "item") && rep.Rows.Count > 0)
        {
            // Each of these is taxable value by the thing down the left.
            int valueCol = q == "item" ? 4 : 2;
            _out.Children.Add(Kit.Titled(rep.Title + ": taxable value",
                new BarChart(rep.Rows.Select(r => ((string)r[0]!, (decimal)r[valueCol]!)).ToList(), 14)));
            _out.Children.Add(new Border { Height = 14 });
        }

        var list = new DataList(rep.Cols.Select(c => (c.Name, c.Width,
            right: c.Kind is ColKind.Money or ColKind.Number)).ToArray());
        // Only the first 500 rows are shown, keyed by position. The totals row is keyed -1 and
        // still covers every row, since it comes from the report rather than from the slice.
        var data = rep.Rows.Take(500).Select((r, n) =>
            ((object)n, r.Select((v, i) => Report.Cell(v, rep.Cols[i].Kind)).ToArray())).ToList();
        if (rep.Totals != null) data.Add((-1, rep.Totals.Select((v, i) => Report.Cell(v, rep.Cols[i].Kind)).ToArray()));
        list.SetRows(data, empty: "Nothing in this period.");
        list.MaxHeight = 520;
        // A width unit is 92 pixels: columns of widths 2, 1 and 1 give a minimum width of 368, and
        // anything wider than the window scrolls sideways.
        list.MinWidth = rep.Cols.Sum(c => c.Width) * 92;   // each column keeps its width, with a sideways scroll
        var scroll = new ScrollViewer
        {
            Content = list, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var children = new List<UIElement> { scroll };
        if (rep.Rows.Count > 500)
            children.Add(Kit.T($"Showing the first 500 of {rep.Rows.Count:N0} rows, with the totals of all of them last. The exports have every row.", 12, Kit.Watch, wrap: true));
        children.AddRange(rep.Notes.Select(n => (UIElement)Kit.T(n, 12, Kit.Faint, wrap: true)));
        // Only the last line of a multi-line subtitle goes into the heading.
        _out.Children.Add(Kit.Titled(rep.Title + "  (" + rep.Subtitle.Split('\n').Last() + ")", Kit.Stack(8, children.ToArray())));
    }

    /// <summary>File the report as a PDF the same look as everything else, or as a workbook.</summary>
    public static void Export(DependencyObject from, Report report, bool excel)
    {
        // The suggested file name is the report title followed by today's date.
        var name = $"{report.Title} {Clock.Today:yyyy-MM-dd}";
        var file = Ux.AskSave(name + (excel ? ".xlsx" : ".pdf"),
            excel ? Ux.XlsxFilter : Ux.PdfFilter, excel ? ".xlsx" : ".pdf");
        if (file is null) return;
        // When Ux.Try reports a failure, the saved message and the reveal are skipped.
        if (!Ux.Try(Ux.Owner(from), () =>
        {
            if (excel) Exchange.WriteXlsx(file, report);
            else File.WriteAllBytes(file, Renderer.ReportPdf(report));
        })) return;
        Kit.Say("Saved " + file, false);
        Kit.Reveal(file);
    }
}
