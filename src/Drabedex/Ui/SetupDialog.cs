/*
 * Shows a first-run form that collects a business's names, GST registration type, GSTIN, state,
 * address and e-invoicing answer, then saves the business and makes it the current one. Run
 * refuses in read-only licence mode, builds the input controls, and wires the GSTIN box to check
 * itself as the user types and pick the matching state. The save callback rejects the form until
 * the e-invoicing question is answered. EinvoiceExplained is shown only after a successful save
 * with "Yes".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>
/// First-run setup of the business. A question about e-invoicing names the obligation in terms an owner recognises.
/// </summary>
public static class SetupDialog
{
    public const string EinvoiceExplained =
        "Drabedex's PDFs alone will not meet that requirement.\n\n" +
        "A business that must issue e-invoices has to register each invoice to a registered customer (and each credit and debit note) on the government's Invoice Registration Portal, which returns an Invoice Reference Number (IRN) and a signed QR code that must be on the invoice. Under Rule 48(5) of the CGST Rules, an invoice issued any other way by such a business is not treated as an invoice.\n\n" +
        "This version of Drabedex does not connect to that portal. You can still use Drabedex to prepare the figures, keep your registers and invoice consumers, but for invoices to registered customers you need e-invoicing software or the government's own tools as well. Speak to your accountant before relying on Drabedex for those.";

    /// <returns>True if a business was saved.</returns>
    public static bool Run(Window owner)
    {
        // Returns before any control is built, so nothing can be saved without a licence.
        if (Licensing.ReadOnly)
        {
            Dialog.Inform(owner, "Read-only mode", "Drabedex is in read-only mode: the trial has ended and there is no licence on this PC. Everything already here can be viewed, printed, exported and backed up. Enter a licence key to add or change anything.");
            return false;
        }
        var db = Session.Data;
        var states = db.States();
        var name = Kit.Input();
        var trade = Kit.Input();
        var gstin = Kit.Input();
        var address = Kit.Input();
        var city = Kit.Input();
        var pin = Kit.Input(110);
        gstin.CharacterCasing = CharacterCasing.Upper;
        // type holds the pill value 0 to 2 and indexes the GstType array at save. einvoice starts
        // at -1 for "unanswered", matching the pill group's -1 starting selection.
        var type = 0;
        var einvoice = -1;
        // Labels are built in the same order as states, so a selected index maps straight back to
        // states[index].Code. Nothing is selected at first.
        var statePick = Kit.Choice(states.Select(s => s.Name + " (" + s.Code + ")").ToArray(), -1, _ => { });
        var check = Kit.T("", 12, Kit.Dim, italic: true);
        gstin.TextChanged += (_, _) =>
        {
            // The check works on the cleaned text, and empty input clears the message instead of
            // reporting a problem.
            var g = Gstin.Clean(gstin.Text);
            var problem = g.Length == 0 ? "" : Gstin.Problem(g, db.StateExists);
            check.Text = g.Length == 0 ? "" : (problem.Length > 0 ? problem : "GSTIN looks right.");
            check.Foreground = problem.Length > 0 ? Kit.Bad : Kit.Good;
            // The state is set only for a full 15-character GSTIN with no problem. Its first two
            // characters are matched against state codes, so a GSTIN starting "27" selects the
            // state whose Code is "27". If no state matches, FindIndex gives -1 and clears the
            // pick.
            if (problem.Length == 0 && g.Length == 15)
            {
                statePick.SelectedIndex = states.FindIndex(s => s.Code == g[..2]);
            }
        };
        // The turnover threshold in force today feeds the hint text below, with 5_00_00_000 used
        // when none is found.
        var turnover = db.ThresholdOn(Seed.EinvoiceTurnover, Clock.Today, 5_00_00_000);
        var form = Kit.Stack(12, new UIElement[]
        {
            Kit.Row(Kit.Field("Legal name of the business", name), Kit.Field("Trade name, if different", trade)),
            Kit.Field("GST registration", Kit.Pills(new[] { ("Regular", 0), ("Composition scheme", 1), ("Not registered", 2) }, 0, v => type = v),
                "Regular: tax invoices with CGST and SGST or IGST. Composition: bills of supply with no tax shown. Not registered: plain invoices with no GST."),
            Kit.Row(14, new[] { 1.3, 1.0 }, Kit.Field("GSTIN", gstin), Kit.Field("State", statePick)),
            check,
            Kit.Field("Address", address),
            Kit.Row(14, new[] { 2.0, 1.0 }, Kit.Field("City", city), Kit.Field("PIN code", pin)),
            Kit.Field("Is this business required to issue e-invoices?",
                Kit.Pills(new[] { ("No", 0), ("Yes", 1), ("Not sure", 2) }, -1, v => einvoice = v),
                "E-invoicing is compulsory once turnover has been above " + Money.Rupees(turnover) + " in any financial year since 2017-18 (the figure is in Settings, Tax tables, and can change). If you are not sure, ask your accountant; Drabedex will treat it as \"No\" until you change it under My business."),
            Kit.T("More (logo, signature, bank details, UPI ID, invoice style, number series) is under My business once this is saved.", 12, Kit.Faint, italic: true)
        });
        var saved = FormDialog.Show(owner, "Set up your business", form, "Save", () =>
        {
            // A non-empty return is the message for the owner, and the empty string returned after
            // saving signals success.
            if (einvoice < 0)
            {
                return "Answer the question about e-invoices: No, Yes or Not sure.";
            }
            // Gstin is stored as typed, upper-cased, not in the cleaned form used by the check.
            // StateCode is empty when no state is picked. "No" and "Not sure" both give
            // EinvoiceRequired false, while EinvoiceAsked records that the question was answered.
            Business business = new()
            {
                LegalName = name.Text.Trim(),
                TradeName = trade.Text.Trim(),
                GstType = new[] { "regular", "composition", "unregistered" }[type],
                Gstin = gstin.Text,
                StateCode = statePick.SelectedIndex >= 0 ? states[statePick.SelectedIndex].Code : "",
                Address = address.Text.Trim(),
                City = city.Text.Trim(),
                Pin = pin.Text.Trim(),
                EinvoiceRequired = einvoice == 1,
                EinvoiceAsked = true
            };
            // The id or record returned by SaveBusiness goes straight to SelectBusiness, so the
            // new business becomes current.
            db.SelectBusiness(db.SaveBusiness(business));
            return "";
        }, 780);
        // Requires saved, so the explanation never follows a dialog that did not save.
        if (saved && einvoice == 1)
        {
            Dialog.Inform(owner, "About e-invoices", EinvoiceExplained);
        }
        return saved;
    }
}
