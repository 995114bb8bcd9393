/*
 * Writes a blank import template and imports a list into a business, with the customers flag
 * choosing customers or items in both. Import asks for a file, reads it into rows of strings,
 * passes them to the matching Exchange import inside Ux.Try, and ends with one dialog reporting
 * the counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>Filling a business's book from an Excel or CSV list, and writing the template
/// that the list should follow.</summary>
public static class ListImport
{
    public static void Template(DependencyObject from, bool customers)
    {
        var file = Ux.AskSave(customers ? "Drabedex customers template.xlsx" : "Drabedex items template.xlsx",
            Ux.XlsxFilter, ".xlsx");
        // A cancelled save dialog returns null and nothing is written.
        if (file == null) return;
        // The file is revealed only when Ux.Try reports that the template was written.
        if (Ux.Try(Ux.Owner(from), () => Exchange.WriteTemplate(file, customers))) Kit.Reveal(file);
    }

    public static void Import(DependencyObject from, long business, bool customers)
    {
        var owner = Ux.Owner(from);
        var file = Ux.AskOpen(Ux.TableFilter);
        if (file == null) return;
        List<string[]> rows;
        Exchange.ImportResult? result = null;
        try
        {
            rows = Exchange.ReadTable(file);
            // If Ux.Try reports failure, no summary is shown.
            if (!Ux.Try(owner, () => result = customers ? Exchange.ImportCustomers(Session.Data, business, rows)
                : Exchange.ImportItems(Session.Data, business, rows))) return;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or FormatException)
        {
            // Read errors of these kinds get a plain message with the exception text.
            Dialog.Inform(owner, "That file could not be read", e.Message + "\n\nIf it is open in Excel, close it and try again.");
            return;
        }
        var noun = customers ? "customer" : "item";
        // This is reached only after Ux.Try returned true; with zero added and zero skipped, the
        // problems are still listed after a blank line.
        var lines = Fmt.Count(result!.Added, noun, noun + "s") + " added."
            + (result.Skipped > 0 ? " " + Fmt.Count(result.Skipped, "row was", "rows were") + " left out:\n\n" + string.Join("\n", result.Problems) : "")
            + (result.Added == 0 && result.Skipped == 0 ? "\n\n" + string.Join("\n", result.Problems) : "");
        Dialog.Inform(owner, "Import finished", lines);
    }
}
