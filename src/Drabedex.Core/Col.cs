namespace Drabedex.Core;

/// <summary>
/// Report.WithTotals sums only the Money and Number columns.
/// </summary>
public enum ColKind { Text, Money, Number, Date }

/// <summary>One column of a report.</summary>
public sealed record Col(string Name, ColKind Kind = ColKind.Text, double Width = 1);
