/*
 * Builds the "My business" page from the business on display. It shows a summary card, logo and
 * signature pickers, the invoice style, this financial year's number series and every business in
 * the data file. Every button that saves first loads a fresh copy of the business by its Id,
 * changes only its own fields and saves that copy, so the details kept from when the page was
 * filled are never written back. Edit and EditSeries open a FormDialog whose save callback returns
 * an empty string after saving; in EditSeries it returns a sentence instead when the numbers do
 * not parse.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>My business: its details, logo and signature, the invoice style, the number series, and the other
/// businesses kept in this data file.</summary>
public sealed class BusinessPage : BookPage
{
    public override string Title => "My business";

    /// <summary>
    /// The order matches the pills in Edit (0 Regular, 1 Composition, 2 Not registered), so a pill
    /// value indexes this array directly.
    /// </summary>
    static readonly string[] GstTypeList = [GstTypes.Regular, GstTypes.Composition, GstTypes.Unregistered];
    /// <summary>
    /// The order matches the Classic, Modern and Plain pills, whose values 0 to 2 index this array
    /// when the style is saved.
    /// </summary>
    static readonly string[] Templates = ["classic", "modern", "plain"];

    protected override void Fill()
    {
        var b = B!;
        var owner = Ux.Owner(this);

        /* details */
        var edit = Writers.Mark(new Button { Content = "Change the details", HorizontalAlignment = HorizontalAlignment.Left });
        // Edit gets a copy loaded now rather than b, so fields the form does not show, such as the
        // logo or template, keep their saved values.
        edit.Click += (_, _) => Edit(Data.GetBusiness(b.Id));
        // Parts that are blank are filtered out before joining, so no stray separators appear. For
        // example, Address "12 Road\nFloor 2", City "" and Pin "560001" give "12 Road, Floor 2,
        // 560001" followed by the state name. The legal name line is empty when it is the name
        // already shown.
        var details = Kit.Stack(6,
            Kit.T(b.Name, 17, null, true),
            Kit.T(b.LegalName != b.Name ? b.LegalName : "", 12.5, Kit.Dim),
            Kit.T(string.Join(", ", new[] { b.Address.Replace("\n", ", "), b.City, b.Pin, Data.StateName(b.StateCode) }.Where(p => p.Length > 0)), 13, Kit.Dim, wrap: true),
            Kit.T(b.GstType switch { GstTypes.Composition => "Composition scheme", GstTypes.Unregistered => "Not registered for GST", _ => "Regular GST registration" }
                  + (b.Gstin.Length > 0 ? "   GSTIN " + b.Gstin : "") + (b.Pan.Length > 0 ? "   PAN " + b.Pan : ""), 13),
            Kit.T(string.Join("   ", new[] { b.Phone, b.Email, b.BankName, b.BankAccount, b.UpiId }.Where(p => p.Length > 0)), 12.5, Kit.Dim, wrap: true),
            edit);

        /* logo and signature */
        UIElement Picture(string what, byte[]? now, Action<Business, byte[]?> set)
        {
            // Serves both pictures: the set delegate decides whether the copy's Logo or Signature
            // field is changed.
            var choose = Writers.Mark(Kit.Ghost("Choose a picture"));
            choose.Click += (_, _) =>
            {
                // Closing the file dialog without a choice leaves the business untouched.
                if (Ux.AskOpen(Ux.ImageFilter) is not { } file) return;
                var fresh = Data.GetBusiness(b.Id);
                // The file is read inside the Ux.Try call, together with the save, and the
                // confirmation appears only when Ux.Try returns true.
                if (Ux.Try(owner, () => { set(fresh, File.ReadAllBytes(file)); Data.SaveBusiness(fresh); })) Kit.Say(what + " saved.");
            };
            var remove = Writers.Mark(Kit.Ghost("Remove"));
            remove.Click += (_, _) =>
            {
                var fresh = Data.GetBusiness(b.Id);
                // Setting null clears the picture; the line above it then reads "none".
                if (Ux.Try(owner, () => { set(fresh, null); Data.SaveBusiness(fresh); })) Kit.Say(what + " removed.");
            };
            // The size is whole kilobytes: 102,400 bytes shows as "a picture of 100 KB". A null or
            // empty array shows "none".
            return Kit.Inline(10, Kit.T(what + ": " + (now is { Length: > 0 } ? $"a picture of {now.Length / 1024.0:0} KB" : "none"), 13), choose, remove);
        }

        /* invoice style */
        int template = Math.Max(0, Array.IndexOf(Templates, b.Template)), paper = b.Paper == "A5" ? 1 : 0;
        var accent = Kit.Input(110, "A colour such as #1F3A5F");
        accent.Text = b.Accent;
        var qr = Kit.Check("Print a UPI QR code on invoices (when a UPI ID is given)", b.UpiQr);
        var saveStyle = Writers.Mark(new Button { Content = "Save the invoice style" });
        saveStyle.Click += (_, _) =>
        {
            var fresh = Data.GetBusiness(b.Id);
            fresh.Template = Templates[template];
            fresh.Paper = paper == 1 ? "A5" : "A4";
            // The accent text is only trimmed here; whatever the box holds is saved.
            fresh.Accent = accent.Text.Trim();
            fresh.UpiQr = qr.IsChecked == true;
            if (Ux.Try(owner, () => Data.SaveBusiness(fresh))) Kit.Say("Invoice style saved.");
        };
        var style = Kit.Stack(12,
            Kit.Row(14, [1.4, 0.8, 1],
                Kit.Field("Template", Kit.Pills([("Classic", 0), ("Modern", 1), ("Plain", 2)], template, v => template = v)),
                Kit.Field("Paper", Kit.Pills([("A4", 0), ("A5", 1)], paper, v => paper = v)),
                Kit.Field("Accent colour", accent)),
            qr, saveStyle);

        /* number series */
        int fy = Fy.Of(Clock.Today);
        // A document type equal to DocTypes.Bos is listed only for a regular registration
        // (ChargesTax); Receipt is added after all the others.
        var types = DocTypes.All.Where(t => t != DocTypes.Bos || b.ChargesTax).Append(DocTypes.Receipt).ToList();
        // One series per listed type for the financial year that Clock.Today falls in, in the same
        // order as types.
        var series = types.Select(t => Data.GetSeries(b.Id, t, fy)).ToList();
        var seriesList = new DataList(("Document", 1.4, false), ("Prefix", 1.2, false), ("Digits", 0.5, true), ("Next", 0.6, true),
            ("Next number", 1.4, false), ("Issued", 0.6, true));
        // Each row is keyed by its type string, which Activated hands back. The "Next number"
        // column shows the number the series would issue next.
        seriesList.SetRows(series.Select(s => ((object)s.Type, new[] { DocTypes.Name(s.Type), s.Prefix, s.Width.ToString(), s.Next.ToString(),
            Numbering.Format(s.Prefix, s.Width, fy, s.Next), s.Used.ToString() })));
        // The key is matched back to the series loaded above, so the dialog edits that object.
        seriesList.Activated += type => EditSeries(series.First(s => s.Type == (string)type));

        /* businesses in this data file */
        var all = Data.Businesses();
        var books = new DataList(("Business", 2, false), ("GSTIN", 1.4, false), ("State", 1.2, false), ("", 0.8, false));
        // Column 3 marks the business on screen, and the cell callback gives that column the
        // accent colour.
        books.SetRows(all.Select(x => ((object)x.Id, new[] { x.Name, x.Gstin, Data.StateName(x.StateCode), x.Id == b.Id ? "On screen" : "" })),
            (c, _) => c == 3 ? Kit.Accent : null);
        books.MaxHeight = 240;
        books.Activated += id => Data.SelectBusiness((long)id);
        var open = Kit.Ghost("Switch to the selected business");
        // The button does what activating a row does, but it needs a row to be selected; with none
        // selected, the message is flagged by the second argument.
        open.Click += (_, _) => { if (books.Selected is long id) Data.SelectBusiness(id); else Kit.Say("Pick a business in the list first.", true); };
        var add = Writers.Mark(Kit.Ghost("Add a business"));
        add.Click += (_, _) => SetupDialog.Run(owner);

        Content = Kit.Stack(14,
            Kit.Card(details, 16),
            Kit.Titled("Logo and signature", Kit.Stack(10,
                Picture("Logo", b.Logo, (x, p) => x.Logo = p),
                Picture("Signature", b.Signature, (x, p) => x.Signature = p),
                Kit.T("The logo prints at the top of every document; the signature over \"Authorised signatory\" on finalised ones.", 12, Kit.Faint))),
            Kit.Titled("Invoice style", style),
            Kit.Titled("Number series for " + Fy.Label(fy), Kit.Stack(10, seriesList,
                Kit.T("Double-click a series to change it. A series can no longer be changed once a number of it has been issued in the year; a new format can start with the next financial year.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Businesses in this data file", Kit.Stack(10, books, Kit.Inline(10, open, add))));
    }

    void Edit(Business b)
    {
        var states = Data.States();
        var legal = Kit.Input(); var trade = Kit.Input(); var gstin = Kit.Input(); var pan = Kit.Input();
        var address = Kit.Input(); var city = Kit.Input(); var pin = Kit.Input(110); var phone = Kit.Input(); var email = Kit.Input();
        var bank = Kit.Input(); var account = Kit.Input(); var ifsc = Kit.Input(); var branch = Kit.Input(); var upi = Kit.Input();
        var terms = Kit.Input(); var notes = Kit.Input();
        legal.Text = b.LegalName; trade.Text = b.TradeName; gstin.Text = b.Gstin; pan.Text = b.Pan; address.Text = b.Address; city.Text = b.City;
        pin.Text = b.Pin; phone.Text = b.Phone; email.Text = b.Email; bank.Text = b.BankName; account.Text = b.BankAccount; ifsc.Text = b.BankIfsc;
        branch.Text = b.BankBranch; upi.Text = b.UpiId; terms.Text = b.Terms; notes.Text = b.Notes;
        gstin.CharacterCasing = pan.CharacterCasing = ifsc.CharacterCasing = CharacterCasing.Upper;
        // A GST type missing from GstTypeList gives IndexOf -1, which is clamped to 0, so the form
        // opens on Regular.
        int type = Math.Max(0, Array.IndexOf(GstTypeList, b.GstType));
        // FindIndex gives -1 when the saved state code is not in the list; if nothing is then
        // picked, the save stores an empty state code.
        var state = Kit.Choice(states.Select(s => s.Name + " (" + s.Code + ")").ToArray(), states.FindIndex(s => s.Code == b.StateCode), _ => { });
        var inclusive = Kit.Check("Prices include tax on new documents", b.Inclusive);
        var round = Kit.Check("Round totals to the rupee on new documents", b.RoundOff);
        var einvoice = Kit.Check("This business is required to issue e-invoices", b.EinvoiceRequired);
        var large = Kit.Check("Turnover is above the HSN threshold (six-digit HSN codes)", b.LargeTurnover);

        var form = Kit.Stack(12,
            Kit.Row(Kit.Field("Legal name of the business", legal), Kit.Field("Trade name, if different", trade)),
            Kit.Field("GST registration", Kit.Pills([("Regular", 0), ("Composition scheme", 1), ("Not registered", 2)], type, v => type = v)),
            Kit.Row(14, [1.3, 1, 1], Kit.Field("GSTIN", gstin), Kit.Field("PAN", pan), Kit.Field("State", state)),
            Kit.Field("Address", address),
            Kit.Row(14, [2, 1], Kit.Field("City", city), Kit.Field("PIN code", pin)),
            Kit.Row(Kit.Field("Phone", phone), Kit.Field("Email", email)),
            Kit.Row(Kit.Field("Bank", bank), Kit.Field("Account number", account), Kit.Field("IFSC", ifsc), Kit.Field("Branch", branch)),
            Kit.Field("UPI ID", upi, "Printed with the bank details, and as a QR code if the invoice style asks for one."),
            Kit.Row(Kit.Field("Terms on new documents", terms), Kit.Field("Notes on new documents", notes)),
            inclusive, round, einvoice, large);
        FormDialog.Show(Ux.Owner(this), "My business", form, "Save", () =>
        {
            // b is the fresh copy passed in from Fill, so only the fields the form shows are
            // overwritten before saving.
            b.LegalName = legal.Text.Trim(); b.TradeName = trade.Text.Trim(); b.GstType = GstTypeList[type];
            b.Gstin = gstin.Text; b.Pan = pan.Text; b.StateCode = state.SelectedIndex >= 0 ? states[state.SelectedIndex].Code : "";
            b.Address = address.Text.Trim(); b.City = city.Text.Trim(); b.Pin = pin.Text.Trim(); b.Phone = phone.Text.Trim(); b.Email = email.Text.Trim();
            b.BankName = bank.Text.Trim(); b.BankAccount = account.Text.Trim(); b.BankIfsc = ifsc.Text.Trim(); b.BankBranch = branch.Text.Trim();
            b.UpiId = upi.Text.Trim(); b.Terms = terms.Text.Trim(); b.Notes = notes.Text.Trim();
            b.Inclusive = inclusive.IsChecked == true; b.RoundOff = round.IsChecked == true;
            // EinvoiceAsked becomes true on every save, whether or not the box is ticked.
            b.EinvoiceRequired = einvoice.IsChecked == true; b.EinvoiceAsked = true; b.LargeTurnover = large.IsChecked == true;
            Data.SaveBusiness(b);
            return "";
        }, 820);
    }

    void EditSeries(Series s)
    {
        // The placeholder shows the {FY} token; Numbering.Format expands the tokens for the
        // series' own year, s.Fy.
        var prefix = Kit.Input(220, "{FY} is the financial year, as 26-27");
        var digits = Kit.Input(70);
        var next = Kit.Input(110);
        var sample = Kit.T("", 13, Kit.Dim);
        prefix.Text = s.Prefix; digits.Text = s.Width.ToString(); next.Text = s.Next.ToString();
        // The preview is blank while either box fails to parse as a whole number, and it uses the
        // trimmed prefix.
        void Show() => sample.Text = int.TryParse(digits.Text, out var w) && long.TryParse(next.Text, out var n)
            ? "The next number will be " + Numbering.Format(prefix.Text.Trim(), w, s.Fy, n) : "";
        // The preview is rebuilt on every keystroke in any of the three boxes, and once now for
        // the opening values.
        foreach (var box in new[] { prefix, digits, next }) box.TextChanged += (_, _) => Show();
        Show();
        var body = Kit.Stack(12,
            Kit.Row(14, [2, 0.7, 1], Kit.Field("Prefix", prefix), Kit.Field("Digits", digits), Kit.Field("Next number", next)),
            sample,
            Kit.T("Letters, digits, hyphen (-) and slash (/). {FY} becomes the financial year, {YYYY} the year it starts.", 12, Kit.Faint, wrap: true));
        FormDialog.Show(Ux.Owner(this), DocTypes.Name(s.Type) + " numbers, " + Fy.Label(s.Fy), body, "Save", () =>
        {
            // The callback returns this sentence without saving; the empty string below follows a
            // save.
            if (!int.TryParse(digits.Text, out var w) || !long.TryParse(next.Text, out var n)) return "The digits and the next number are whole numbers.";
            s.Prefix = prefix.Text; s.Width = w; s.Next = n;
            Data.SaveSeries(s);
            return "";
        }, 620);
    }
}
