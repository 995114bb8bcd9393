/*
 * Holds a report as columns, rows of untyped cells, notes and an optional totals row, and Cell
 * turns each value into text by its column kind.
 */
namespace Drabedex.Core;

public sealed class Report
{
    public string Title = "", Subtitle = "";
    public List<Col> Cols = [];
    public List<object?[]> Rows = [];
    public List<string> Notes = [];
    public object?[]? Totals;

    public static string Cell(object? value, ColKind kind) => value switch
    {
        null => "",
        decimal d => kind == ColKind.Money ? Money.Format(d) : Money.Number(d),
        DateOnly dt => dt.ToString("dd-MM-yyyy"),
        _ => value.ToString() ?? "",
    };

    public Report WithTotals(string label = "Total", params int[] skip)
    {
        Totals = new object?[Cols.Count];
        // Only Money and Number columns not listed in skip get a sum, and only decimal cells add
        // to it.
        for (int c = 0; c < Cols.Count; ++c)
            if (Cols[c].Kind is ColKind.Money or ColKind.Number && !skip.Contains(c))
                Totals[c] = Rows.Sum(r => r[c] is decimal v ? v : 0m);

        // With no Text column this yields 0, so the label then overwrites column 0.
        int first = Enumerable.Range(0, Cols.Count).FirstOrDefault(c => Cols[c].Kind == ColKind.Text);
        Totals[first] = label;
        return this;
    }
}
