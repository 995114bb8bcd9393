/*
 * Draws a grid of horizontal bars with one row per label and value, up to `max` rows (14 by
 * default). Each row has three parts: the label in an auto column, a bar track in the stretching
 * middle column, and the formatted amount in an auto column. Each bar's length is the row's
 * absolute value divided by the largest absolute value among the rows shown, and negative values
 * are drawn in the bad colour.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>Horizontal bars of one figure per row, each bar scaled against the largest of them.</summary>
public sealed class BarChart : Grid
{
	public BarChart(IReadOnlyList<(string Label, decimal Value)> rows, int max = 14)
	{
		ColumnDefinitions.Add(new() { Width = GridLength.Auto, MaxWidth = 240 });
		ColumnDefinitions.Add(new ColumnDefinition());
		ColumnDefinitions.Add(new() { Width = GridLength.Auto });

		// Rows past `max` are dropped before the largest value is found, so hidden rows never
		// affect the scale.
		var shown = rows.Take(max).ToList();
		var biggest = shown.Count == 0 ? 0 : shown.Max(r => Math.Abs(r.Value));
		for (var i = 0; i < shown.Count; i++)
		{
			RowDefinitions.Add(new() { Height = new GridLength(26) });
			var label = Kit.T(shown[i].Label, 12.5, Kit.Dim);
			label.VerticalAlignment = VerticalAlignment.Center;
			label.Margin = new(0, 0, 12, 0);
			// The fraction is taken against the largest magnitude, so with values 50 and -200 the
			// bars get 0.25 and 1.0.
			var fraction = biggest == 0 ? 0 : (double)(Math.Abs(shown[i].Value) / biggest);
			var track = new Grid { VerticalAlignment = VerticalAlignment.Center };
			// The border below takes the first star column, so these two weights set the bar's
			// length; the 0.002 floor keeps both weights positive, so a zero value still draws a
			// sliver.
			track.ColumnDefinitions.Add(new() { Width = new GridLength(Math.Max(0.002, fraction), GridUnitType.Star) });
			track.ColumnDefinitions.Add(new() { Width = new GridLength(Math.Max(0.002, 1 - fraction), GridUnitType.Star) });
			track.Children.Add(new Border { Height = 14, CornerRadius = new(3),
				Background = shown[i].Value < 0 ? Kit.Bad : Kit.Accent });
			var amount = Kit.T(Money.Format(shown[i].Value), 12.5, bold: true);
			amount.VerticalAlignment = VerticalAlignment.Center;
			amount.Margin = new(12, 0, 0, 0);
			amount.HorizontalAlignment = HorizontalAlignment.Right;
			Grid.SetRow(label, i); Grid.SetRow(track, i); Grid.SetRow(amount, i);
			Grid.SetColumn(track, 1); Grid.SetColumn(amount, 2);
			Children.Add(label); Children.Add(track); Children.Add(amount);
		}
	}
}
