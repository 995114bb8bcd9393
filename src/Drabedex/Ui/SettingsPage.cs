/*
 * Builds the settings page once, in its constructor, from the settings loaded at that moment. The
 * theme pills translate between stored theme strings and pill values in both directions. The
 * buttons open the data folder, open a notices file shipped beside the program, or ask for
 * navigation to the tax tables. The rest is fixed explanatory text.
 */
using System.IO;
using System.Windows;
using Drabedex.Core;

namespace Drabedex.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    public SettingsPage()
    {
        // Read only when the page is constructed, unlike the backup page, which reads settings
        // again on each Refresh.
        Settings s = Session.Data.LoadSettings();
        // "light" maps to 1 and "dark" to 2; any other stored value, including "system" or an
        // unknown string, selects 0.
        var theme = Kit.Pills([("Follow Windows", 0), ("Light", 1), ("Dark", 2)],
            s.Theme switch { "light" => 1, "dark" => 2, _ => 0 },
            v =>
            {
                // Inverse mapping: pill 0 is stored as "system", so a stored value the switch
                // above did not recognise is replaced once the user picks.
                string t = v switch { 1 => "light", 2 => "dark", _ => "system" };
                Session.Data.Change(x => x.Theme = t);
                // The choice is saved even when App.ThemeForced is set; only applying it to the
                // running window is skipped.
                if (!App.ThemeForced) Kit.ApplyTheme(t);
            });
        var folder = Kit.Ghost("Open the data folder");
        folder.Click += (_, _) => Kit.OpenPath(Paths.DataDir);
        var notices = Kit.Ghost("Licences of the libraries used");
        // The file is looked up beside the running program; if it is missing, the click does
        // nothing.
        notices.Click += (_, _) => { string path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"); if (File.Exists(path)) Kit.OpenPath(path); };
        var tax = Kit.Ghost("Tax tables");
        // Navigate may be null, in which case the click does nothing.
        tax.Click += (_, _) => Kit.Navigate?.Invoke("Tax");
        Content = Kit.Stack(14,
            Kit.Titled("Your books stay on this PC", Kit.T(
                "Drabedex keeps every business, customer, item, document and payment in one file on this computer. There is no account, no cloud and no subscription, and nothing from your books is ever sent anywhere. The only time Drabedex uses the network is to check your licence and to look for a newer version of itself. \"Open in email\" hands a PDF to your own mail program; Drabedex sends nothing.", 13, Kit.Dim)),
            Kit.Titled("Look", theme),
            Kit.Titled("How Drabedex works out a document", Kit.T(
                "Every amount is exact decimal arithmetic, rounded to the paisa with half a paisa going up. Quantity times price is rounded for each line; a discount is taken before tax; each tax head is worked out and rounded on each line (CGST and SGST are each half the rate); the document's totals are the plain sums of its lines; and, if you choose, the amount due is rounded to the nearest rupee as a line of its own. With tax-inclusive prices the taxable value is worked back so that the line still totals exactly what the customer pays. The screen, the PDF and every report show these same stored figures.", 13, Kit.Dim)),
            Kit.Titled("About", Kit.Stack(10,
                Kit.T("Drabedex " + Licensing.Version, 13, null, true),
                Kit.T("Drabedex is a tool for preparing invoices and the registers that go with them. It is not tax advice and its makers are not chartered accountants. You are responsible for the correctness of the tax treatment of everything you issue with it: the rates, HSN and SAC codes, place of supply, document type and wording. Tax rates, cess, state codes and thresholds are kept in tables you can edit, each with the date it applies from, because the rules change; check them against the current notifications or with your accountant.", 12.5, Kit.Dim),
                Kit.T("Not part of this version: generating e-invoices (an IRN and signed QR code from the government's Invoice Registration Portal), e-way bills, and filing returns. If your business is required to issue e-invoices, a PDF from Drabedex alone does not meet that requirement. Also outside this version: exports and supplies to SEZs, advance receipts with tax, stock control and purchases.", 12.5, Kit.Watch),
                Kit.T("Built with PDFsharp (MIT), QRCoder (MIT), ClosedXML (MIT) and SQLite (public domain). No part of Drabedex is under the GPL or AGPL.", 12, Kit.Faint),
                Kit.Inline(8, tax, folder, notices))));
    }
}
