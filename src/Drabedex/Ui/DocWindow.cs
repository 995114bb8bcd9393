/*
 * A WPF window for editing one draft document (customer, dates, lines, discounts, shipping and
 * notes), with totals, a tax split by rate and a list of findings that refresh as the person
 * types. Text boxes and choice lists feed Changed, which marks the window dirty and runs Recalc.
 * Recalc copies every field back into the Doc, asks it to recompute, then redraws the side panel.
 * The _loading flag keeps programmatic edits from counting as changes. Save and Finalise both run
 * Recalc first, then hand the Doc to Db.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>The one screen where the person works out a document before it is finalised.
/// Nothing is given a number until Finalise is pressed, and everything
/// can be changed until then.</summary>
public sealed class DocWindow : Window
{
    /// <summary>
    /// Stays 0 unless Finalise succeeds; it is then set to the document's id so the caller can tell
    /// that a number was given after the dialog closes.
    /// </summary>
    public long FinalisedId { get; private set; }

    readonly Db _db = Session.Data;
    readonly Business _b;
    readonly Doc _d;
    readonly List<StateCode> _states;
    readonly List<LineRow> _rows = new();
    readonly StackPanel _lines = new();
    readonly List<string> _rateChoices = new();
    /// <summary>
    /// _loading is true until the end of the constructor and while fields are filled in code, so
    /// handlers that call Changed do nothing then. _dirty is set only by Changed and cleared by a
    /// successful save, finalise or delete, and it decides whether closing asks to save.
    /// </summary>
    bool _loading = true, _dirty;

    readonly SuggestBox _customer;
    readonly TextBox _gstin = Kit.Input(0, ""), _bill = Kit.Input(0, ""), _ship = Kit.Input(0, ""),
        _date = Kit.Input(110, ""), _due = Kit.Input(110, ""), _posReason = Kit.Input(0, "");
    readonly TextBox _invDisc = Kit.Input(110, "A percentage such as 5%, or an amount such as 250"),
        _shipping = Kit.Input(110, ""), _shipRate = Kit.Input(60, "");
    readonly TextBox _po = Kit.Input(0, ""), _poDate = Kit.Input(0, ""), _transporter = Kit.Input(0, ""),
        _vehicle = Kit.Input(0, ""), _lr = Kit.Input(0, ""), _notes = Area(), _terms = Area();
    readonly TextBox _refNumber = Kit.Input(0, ""), _refDate = Kit.Input(0, ""), _reason = Kit.Input(0, "");
    readonly ComboBox _custState, _pos, _shipMode;
    readonly CheckBox _inclusive = Kit.Check("Prices include tax", false),
        _reverse = Kit.Check("Reverse charge (recipient pays the tax)", false),
        _round = Kit.Check("Round the total to the rupee", false);
    readonly FrameworkElement _posReasonField;
    readonly Table _totals = new([("", 1.3, false), ("", 1, true)]),
        _split = new([("Rate", 0.8, false), ("Taxable", 1, true), ("Tax", 1, true)]);
    readonly StackPanel _findings;
    readonly TextBlock _total = Kit.T("", 26, null, true, false),
        _words = Kit.T("", 11.5, Kit.Dim, false, true),
        _taxKind = Kit.T("", 12, Kit.Accent, true, true);
    readonly Button _finalise, _save;

    /// <summary>
    /// _hasBlocks counts both unreadable input and blocking review findings, while _hasInputErrors
    /// counts only unreadable input. This is why a draft can be saved while it still cannot be
    /// finalised.
    /// </summary>
    bool _hasBlocks, _hasInputErrors;
    /// The rows the totals table last showed.
    List<string[]> _totalsShown = [];

    static TextBox Area() => new TextBox
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 52,
        VerticalContentAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// Builds every control and the layout, loads the document's values into them, and only then
    /// attaches the change handlers and clears _loading. Values set while loading therefore do not
    /// mark the draft as changed.
    /// </summary>
    public DocWindow(Window owner, Doc doc)
    {
        _d = doc;
        // The business is taken to exist; the null-forgiving operator means a missing business
        // fails later, on first use.
        _b = _db.GetBusiness(doc.BusinessId)!;
        _states = _db.States(all: false);

        Owner = owner;
        Title = $"Drabedex - {DocTypes.Name(doc.Type)}";
        Width = Math.Min(1280, SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(880, SystemParameters.WorkArea.Height - 30);
        MinWidth = 1020;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
            new Uri("pack://application:,,,/Assets/drabedex.ico")); } catch { }

        // Controls that other methods reach for, created before anything runs them.
        bool tax = _d.ChargeTax;
        var states = _states.Select(s => $"{s.Name} ({s.Code})").ToArray();

        // Suggestions list the business's unarchived customers matching the typed text, each with
        // its GSTIN under the name, or its state name when the GSTIN is blank.
        _customer = new SuggestBox(q => _db.Customers(_b.Id, q, showArchived: false)
            .Select(c => (Tag: (object)c, Text: c.Name, Sub: c.Gstin.Length > 0 ? c.Gstin : _db.StateName(c.StateCode))));
        _customer.Chosen += tag =>
        {
            // Picking a suggestion lets Db copy that customer's details into the document, and
            // ShowCustomer then shows them in the boxes below.
            _db.SetCustomer(_d, _b, (Customer)tag);
            ShowCustomer();
            Changed();
        };
        _customer.Typed += () =>
        {
            // Once the name is edited away from the chosen customer's name, the link to that
            // customer is dropped, so the document no longer points at a record it no longer
            // matches.
            if (_d.CustomerId is not null && _customer.Text.Trim() != _d.CustName) _d.CustomerId = null;
            Changed();
        };

        // Choosing the customer's state also resets the place of supply to that state and clears
        // the reason for a difference. ShowCustomer then moves the place-of-supply choice to
        // match.
        _custState = Kit.Choice(states, -1, i => { if (!_loading) { _d.CustState = _states[i].Code; Db.SetPlaceOfSupply(_d, _b, _d.CustState); _d.X.PosReason = ""; ShowCustomer(); Changed(); } }, 0);
        _pos = Kit.Choice(states, -1, i => { if (!_loading) { Db.SetPlaceOfSupply(_d, _b, _states[i].Code); Changed(); } }, 0);
        // The index of each entry is cast to ShippingMode in Recalc, so the order of these two
        // entries must match that enum.
        _shipMode = Kit.Choice(["Spread over the lines (each share at its line's rate)", "Taxed at one rate"],
            (int)_d.X.ShippingMode, i => Changed());
        _posReasonField = Kit.Field("Why the place of supply differs from the customer's state", _posReason,
            "Shown here so it is not changed by accident; kept with the document.");

        var party = Kit.Titled(_d.Type is "challan" ? "Consignee" : "Customer",
            Kit.Stack(10,
                Kit.Row(14, [2, 1.2, 1.4],
                    Kit.Field("Name: type a few letters, or a new name", _customer),
                    Kit.Field("GSTIN (blank if unregistered)", _gstin),
                    Kit.Field("State", _custState)),
                Kit.Row(Kit.Field("Billing address", _bill), Kit.Field("Shipping address, if different", _ship))));

        var dates = new List<UIElement> { Kit.Field("Date", _date), Kit.Field("Due date", _due) };
        if (tax) dates.Add(Kit.Field("Place of supply", _pos));
        var basics = Kit.Titled(DocTypes.Name(_d.Type), Kit.Stack(10,
            Kit.Row(14, tax ? [0.7, 0.7, 1.6] : [1, 1], [.. dates]),
            _posReasonField, _taxKind,
            tax ? Kit.Inline(18, _inclusive, _reverse, _round) : Kit.Inline(18, _round)));

        // The rates in force on the document's date, then the kinds that carry no tax.
        _rateChoices.AddRange(_db.RatesOn(_d.Date).Select(r => Money.Plain(r) + "%"));
        // The rate list is built once, from the document date when the window opened. A date typed
        // later does not refresh the choices.
        _rateChoices.AddRange(["Exempt", "Nil-rated", "Non-GST"]);

        var line = LineGrid();
        string[] head = tax
            ? ["Item: type a few letters", "HSN/SAC", "Qty", "Unit", "Price", "Discount", "GST", "Amount", ""]
            : ["Item: type a few letters", "HSN/SAC", "Qty", "Unit", "Price", "Discount", "", "Amount", ""];
        for (int i = 0; i < head.Length; i++)
        {
            var cap = Kit.T(head[i], 11.5, Kit.Dim, true, false);
            // Columns 2, 4, 5 and 7 are Qty, Price, Discount and Amount, which are right-aligned
            // to match the numbers in the rows below.
            cap.HorizontalAlignment = i is 2 or 4 or 5 or 7 ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            cap.Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 6);
            Grid.SetColumn(cap, i);
            line.Children.Add(cap);
        }
        var add = Kit.Ghost("Add a line (Ctrl+Enter)");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Click += (_, _) => AddRow(new DocLine(), focus: true);
        var lines = Kit.Titled("Lines", Kit.Stack(4, line, _lines, add));

        var more = new List<UIElement> { Kit.Row(14, [1, 1, 2.2, 0.6],
            Kit.Field("Document discount", _invDisc, "5% or 250, on the whole document. Taken before tax."),
            Kit.Field("Shipping and handling", _shipping), Kit.Field("How shipping is taxed", _shipMode), Kit.Field("Rate %", _shipRate)) };
        more.Add(Kit.Row(14, [1, 1, 1.2, 1, 1], Kit.Field("PO reference", _po), Kit.Field("PO date", _poDate),
            Kit.Field("Transporter", _transporter), Kit.Field("Vehicle no.", _vehicle), Kit.Field("LR / docket no.", _lr)));
        if (_d.Type is "credit" or "debit") more.Insert(0, Kit.Row(14, [1, 1, 2],
            Kit.Field("Original invoice number", _refNumber), Kit.Field("Its date", _refDate), Kit.Field("Reason for this note", _reason)));
        more.Add(Kit.Row(Kit.Field("Notes (printed)", _notes), Kit.Field("Terms (printed)", _terms)));
        var extra = Kit.Titled("More", Kit.Stack(10, [.. more]));

        _total.Foreground = Kit.Accent;
        _findings = new StackPanel();
        var side = Kit.Stack(14,
            Kit.Card(Kit.Stack(6, Kit.T("Amount due", 12, Kit.Dim), _total, _words), 16),
            Kit.Titled("Totals", _totals),
            Kit.Titled("Tax by rate", _split),
            Kit.Titled("Before you finalise", _findings));

        var main = Kit.Stack(14, party, basics, lines, extra);
        var cols = new Grid { Margin = new Thickness(22, 18, 10, 0) };
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        var left = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Child = main, Padding = new Thickness(0, 0, 14, 20) } };
        var right = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Child = side, Padding = new Thickness(0, 0, 12, 20) } };
        Grid.SetColumn(right, 1);
        cols.Children.Add(left);
        cols.Children.Add(right);

        var del = Kit.Ghost("Delete draft");
        var close = Kit.Ghost("Close");
        _save = Kit.Ghost("Save draft (Ctrl+S)");
        _finalise = new Button { Content = "Finalise (F9)" };
        _save.Click += (_, _) => Save();
        _finalise.Click += (_, _) => Finalise();
        var preview = Kit.Ghost("Preview");
        // Preview opens only after a successful save, because the view window loads the document
        // by its id.
        preview.Click += (_, _) => { if (Save()) new DocViewWindow(this, _d.Id).ShowDialog(); };
        del.Click += (_, _) =>
        {
            if (_d.Id != 0 && !Dialog.Confirm(this, "Delete this draft?",
                "A draft has no number, so nothing is lost from the sequence.", "Delete")) return;
            // An id of 0 means the draft was never saved, so the window just closes with no
            // confirmation and no database call. Clearing _dirty first stops the Closing handler
            // from offering to save what is being deleted.
            if (_d.Id == 0 || Ux.Try(this, () => _db.DeleteDraft(_d.Id))) { _dirty = false; Close(); }
        };
        close.Click += (_, _) => Close();
        Writers.Mark(_save);
        Writers.Mark(_finalise);
        Writers.Mark(del);

        var actions = Kit.Inline(10, del, close, preview, _save, _finalise);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var bar = new Border
        {
            Padding = new Thickness(22, 12, 22, 14),
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = actions,
        };
        DockPanel.SetDock(bar, Dock.Bottom);

        var root = new DockPanel();
        root.Children.Add(bar);
        root.Children.Add(cols);
        Content = root;

        // Take the document over, then build its lines.
        _customer.Text = _d.CustName;
        ShowCustomer();
        _date.Text = Ux.Show(_d.Date);
        _due.Text = Ux.Show(_d.DueDate);
        _posReason.Text = _d.X.PosReason;
        _inclusive.IsChecked = _d.Inclusive;
        _reverse.IsChecked = _d.ReverseCharge;
        _round.IsChecked = _d.X.RoundOffOn;
        _invDisc.Text = _d.X.InvDiscKind == DiscKind.Percent ? Money.Plain(_d.X.InvDisc) + "%"
            : _d.X.InvDisc != 0 ? Money.Plain(_d.X.InvDisc) : "";
        _shipping.Text = _d.X.Shipping != 0 ? Money.Plain(_d.X.Shipping) : "";
        _shipRate.Text = Money.Plain(_d.X.ShippingRate);
        _po.Text = _d.X.PoRef;
        _poDate.Text = _d.X.PoDate;
        _transporter.Text = _d.X.Transporter;
        _vehicle.Text = _d.X.Vehicle;
        _lr.Text = _d.X.LrNo;
        _notes.Text = _d.X.Notes;
        _terms.Text = _d.X.Terms;
        _refNumber.Text = _d.X.RefNumber;
        // The reference date is stored as yyyy-MM-dd when it parses. Otherwise the raw text is
        // kept and shown as typed, which mirrors Recalc.
        _refDate.Text = Ux.Date(_d.X.RefDate) is { } refDate ? Ux.Show(refDate) : _d.X.RefDate;
        _reason.Text = _d.X.Reason;
        // The document's lines are read once here to build one row each. A document with no lines
        // still gets one empty row so there is somewhere to type.
        foreach (var l in _d.Entered.ToList()) AddRow(l, focus: false);
        if (_rows.Count == 0) AddRow(new DocLine(), focus: false);
        foreach (var box in new[] { _gstin, _bill, _ship, _date, _due, _posReason, _invDisc, _shipping, _shipRate,
            _po, _poDate, _transporter, _vehicle, _lr, _notes, _terms, _refNumber, _refDate, _reason })
            box.TextChanged += (_, _) => Changed();
        foreach (var box in new[] { _inclusive, _reverse, _round })
        {
            box.Checked += (_, _) => Changed();
            box.Unchecked += (_, _) => Changed();
        }

        PreviewKeyDown += (_, e) =>
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (ctrl && e.Key == Key.S) { Save(); e.Handled = true; }
            else if (ctrl && e.Key == Key.Enter) { AddRow(new DocLine(), focus: true); e.Handled = true; }
            else if (e.Key == Key.F9) { Finalise(); e.Handled = true; }
        };
        Closing += (_, e) =>
        {
            // Nothing is offered when there are no changes or the licence is read-only. Declining
            // the prompt closes without saving, and a failed save cancels the close.
            if (!_dirty || Licensing.ReadOnly) return;
            if (Dialog.Confirm(this, "Save this draft?", "It has changes that have not been saved.", "Save"))
                e.Cancel = !Save();
        };
        // Recalc runs once with _loading off to fill the totals and findings. _dirty is then
        // cleared so opening the window never counts as a change.
        _loading = false;
        Recalc();
        _dirty = false;
        // Focus starts in the customer box for a document with no name yet, otherwise in the first
        // line's item box.
        Loaded += (_, _) => (_d.CustName.Length == 0 ? _customer.Box : _rows[0].Item.Box).Focus();
    }

    // Layout

    Grid LineGrid()
    {
        var g = new Grid();
        // There are eight star columns followed by a fixed 30-pixel column for the remove button,
        // matching the nine captions. Column 6 is the GST column, squeezed to 0.01 when no tax is
        // charged so that every column keeps its index.
        double[] width = [3, 0.9, 0.7, 0.6, 1, 0.85, 0, 1.1];
        width[6] = _d.ChargeTax ? 1.15 : 0.01;
        foreach (double w in width)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        return g;
    }

    /// <summary>What is known about the customer, shown in the fields below the box.</summary>
    void ShowCustomer()
    {
        // The previous flag is restored rather than set to false, so a call made during
        // construction leaves _loading on. Setting the choice lists here would otherwise fire
        // their handlers and change the place of supply again.
        bool was = _loading;
        _loading = true;
        _customer.Text = _d.CustName;
        _gstin.Text = _d.CustGstin;
        _bill.Text = _d.X.BillAddress;
        _ship.Text = _d.X.ShipAddress;
        // FindIndex gives -1 for a state code not in the list, which leaves the choice empty.
        _custState.SelectedIndex = _states.FindIndex(s => s.Code == _d.CustState);
        _pos.SelectedIndex = _states.FindIndex(s => s.Code == _d.PosState);
        _posReason.Text = _d.X.PosReason;
        if (_d.DueDate is DateOnly due) _due.Text = Ux.Show(due);
        _loading = was;
    }

    /// <summary>
    /// Builds one editable line bound to the given DocLine and adds it to both _rows and the panel.
    /// Only a row added with focus counts as a change, so rows built while loading leave the draft
    /// clean.
    /// </summary>
    void AddRow(DocLine line, bool focus)
    {
        var r = new LineRow { Line = line, Row = LineGrid() };
        r.Row.Margin = new Thickness(0, 0, 0, 6);

        r.Item = new SuggestBox(q => _db.Items(_b.Id, q, showArchived: false)
            .Select(i => (Tag: (object)i, Text: i.Name,
                Sub: Money.Format(i.Price) + "   " + (i.Kind == TaxKind.Taxable ? Money.Plain(i.Rate) + "%" : Db.KindName(i.Kind))))) { Text = line.Name };
        r.Details = new TextBox { Text = line.Description, FontSize = 11.5, Margin = new Thickness(0, 3, 0, 0),
            IsTabStop = false, ToolTip = "More detail, printed under the description (optional)" };
        r.Hsn = new TextBox { Text = line.Hsn };
        r.Qty = new TextBox { Text = Money.Plain(line.Qty), TextAlignment = TextAlignment.Right };
        r.Unit = new TextBox { Text = line.Unit, CharacterCasing = CharacterCasing.Upper };
        r.Price = new TextBox { Text = line.Price != 0 ? Money.Plain(line.Price) : "", TextAlignment = TextAlignment.Right };
        r.Disc = new TextBox { Text = line.DiscKind == DiscKind.Percent ? Money.Plain(line.Disc) + "%"
            : line.Disc != 0 ? Money.Plain(line.Disc) : "", TextAlignment = TextAlignment.Right, ToolTip = "A percentage such as 10%, or an amount such as 50" };
        string rate = line.Kind switch { TaxKind.Exempt => "Exempt", TaxKind.Nil => "Nil-rated", TaxKind.NonGst => "Non-GST",
            _ => Money.Plain(line.Rate) + "%" };
        // A saved rate that is no longer on the list is kept as the line's first choice.
        var choices = _rateChoices.Contains(rate) ? _rateChoices : _rateChoices.Prepend(rate).ToList();
        r.Rate = Kit.Choice([.. choices], choices.IndexOf(rate), _ => Changed());
        r.Rate.Visibility = _d.ChargeTax ? Visibility.Visible : Visibility.Collapsed;
        r.Amount = Kit.T("", 13, null, true, false);
        r.Amount.HorizontalAlignment = HorizontalAlignment.Right;
        r.Amount.VerticalAlignment = VerticalAlignment.Top;
        r.Amount.Margin = new Thickness(6, 7, 0, 0);

        var remove = Kit.Icon("\uE711", "Remove this line");
        remove.IsTabStop = false;
        remove.VerticalAlignment = VerticalAlignment.Top;
        remove.Click += (_, _) =>
        {
            // Removing the last row adds an empty one at once, so the grid never has zero rows.
            _rows.Remove(r); _lines.Children.Remove(r.Row);
            if (_rows.Count == 0) AddRow(new DocLine(), focus: true);
            Changed();
        };

        r.Item.Chosen += tag =>
        {
            var item = (Item)tag;
            bool was = _loading;
            // Filling the row's boxes from the item would fire Changed once per box. _loading
            // holds those off, and a single Changed follows at the end.
            _loading = true;
            r.Line.ItemId = item.Id;
            r.Item.Text = item.Name;
            r.Details.Text = item.Description;
            r.Hsn.Text = item.Hsn;
            r.Unit.Text = item.Unit;
            r.Price.Text = Money.Plain(item.Price);
            // Cess values come only from the chosen item; the row has no boxes for them.
            r.Line.CessPct = item.CessPct;
            r.Line.CessPerUnit = item.CessPerUnit;
            string itemRate = item.Kind switch { TaxKind.Exempt => "Exempt", TaxKind.Nil => "Nil-rated", TaxKind.NonGst => "Non-GST",
                _ => Money.Plain(item.Rate) + "%" };
            // An item whose rate is not offered in this row gets that rate inserted at the top, so
            // SelectedItem can take it.
            if (!r.Rate.Items.Contains(itemRate)) r.Rate.Items.Insert(0, itemRate);
            r.Rate.SelectedItem = itemRate;
            _loading = was;
            Changed();
            r.Qty.Focus();
            r.Qty.SelectAll();
        };
        // Any typing in the item box unlinks the line from the catalogue item, even if the text
        // ends up matching it again.
        r.Item.Typed += () => { r.Line.ItemId = null; Changed(); };

        var text = Kit.Stack(0, r.Item, r.Details);
        UIElement[] cells = [text, r.Hsn, r.Qty, r.Unit, r.Price, r.Disc, r.Rate, r.Amount, remove];
        for (int i = 0; i < cells.Length; i++)
        {
            // Every cell except the first, the Amount (7) and the remove button (8) gets a left
            // gap and top alignment. The Amount sets its own margin above.
            if (cells[i] is FrameworkElement f && i > 0 && i is not 7 and not 8)
            { f.Margin = new Thickness(6, 0, 0, 0); f.VerticalAlignment = VerticalAlignment.Top; }
            Grid.SetColumn(cells[i], i);
            r.Row.Children.Add(cells[i]);
        }

        foreach (var box in new[] { r.Details, r.Hsn, r.Qty, r.Unit, r.Price, r.Disc })
        {
            box.TextChanged += (_, _) => Changed();
            box.GotKeyboardFocus += (_, _) => box.SelectAll();
        }
        // Tab out of the last field of the last line starts another.
        r.Disc.PreviewKeyDown += (_, e) =>
        {
            // The last line's Disc box starts a new line only when no tax is charged, because the
            // GST choice then is hidden and Disc is the last field. When tax is charged, the Rate
            // handler below does this instead.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                && (ReferenceEquals(_rows[^1], r) && r.Item.Text.Trim().Length > 0) && !_d.ChargeTax)
            { AddRow(new DocLine(), focus: true); e.Handled = true; }
        };
        r.Rate.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                && ReferenceEquals(_rows[^1], r) && r.Item.Text.Trim().Length > 0)
            { AddRow(new DocLine(), focus: true); e.Handled = true; }
        };

        _rows.Add(r);
        _lines.Children.Add(r.Row);
        // Focus is posted at Input priority so it runs after the new row has been added to the
        // visual tree.
        if (focus) { Changed(); Dispatcher.BeginInvoke(() => r.Item.Box.Focus(), DispatcherPriority.Input); }
    }

    /// <summary>A line's discount may be a percentage of its amount or a plain amount.
    /// An empty box is none; anything else that is not a number is reported by the review.</summary>
    static (DiscKind Kind, decimal Amount, bool Ok) Discount(string text)
    {
        // Examples: "10%" gives Percent 10, "50" gives Amount 50, and "" gives None and is
        // accepted. "150%", a negative number, or text Money.Parse cannot read give None with Ok
        // false.
        text = text.Trim();
        if (text.Length == 0) return (DiscKind.None, 0, true);
        bool pct = text.EndsWith('%');
        decimal? n = Money.Parse(text.TrimEnd('%'));
        if (n is null or < 0 || (pct && n > 100)) return (DiscKind.None, 0, false);
        return (pct ? DiscKind.Percent : DiscKind.Amount, n.Value, true);
    }

    // Taking the screen apart

    void Changed()
    {
        // Edits made by code while _loading is set neither mark the draft dirty nor recalculate.
        if (_loading) return;
        _dirty = true;
        Recalc();
    }

    /// The money boxes along the top, taken apart. A box that does not hold a number is named
    /// in the caution list and marked in red; its amount counts as nothing until it is put right.
    static decimal Number(TextBox box, List<string> bad, string what)
    {
        // A negative value is treated like unreadable text: the box turns red, a message is added
        // and 0 is used. For example, "-5" in Shipping gives 0 and "Shipping is not a number.".
        decimal? n = Money.Parse(box.Text);
        box.Foreground = n is null or < 0 ? Kit.Bad : Kit.Fg;
        if (n is null or < 0) { bad.Add($"{what} is not a number."); return 0; }
        return n.Value;
    }

    /// Work out the document and say where it is. Runs on every change, so the person sees
    /// the effect of what they just typed rather than after pressing anything.
    void Recalc()
    {
        // Each run starts a new list of unreadable inputs. These become blocking findings below
        // and also decide whether Save may proceed.
        var bad = new List<string>();
        _d.CustName = _customer.Text.Trim();
        _d.CustGstin = Gstin.Clean(_gstin.Text);
        _d.X.BillAddress = _bill.Text.Trim();
        _d.X.ShipAddress = _ship.Text.Trim();
        // An unreadable date leaves the document's previous date in place and only adds a message.
        // A blank due date is allowed and clears it.
        if (Ux.Date(_date.Text) is { } date) { _d.Date = date; _date.Foreground = Kit.Fg; }
        else { bad.Add("The date is not a date. Type it as 12-10-2026."); _date.Foreground = Kit.Bad; }
        if (_due.Text.Trim().Length == 0) { _d.DueDate = null; _due.Foreground = Kit.Fg; }
        else if (Ux.Date(_due.Text) is { } due) { _d.DueDate = due; _due.Foreground = Kit.Fg; }
        else { bad.Add("The due date is not a date."); _due.Foreground = Kit.Bad; }
        _d.X.PosReason = _posReason.Text.Trim();
        // Tax-inclusive pricing and reverse charge are stored only when the document charges tax,
        // whatever the check boxes say.
        _d.Inclusive = _d.ChargeTax && _inclusive.IsChecked == true;
        _d.ReverseCharge = _d.ChargeTax && _reverse.IsChecked == true;
        _d.X.RoundOffOn = _round.IsChecked == true;
        var idisc = Discount(_invDisc.Text);
        _invDisc.Foreground = idisc.Ok ? Kit.Fg : Kit.Bad;
        if (!idisc.Ok) bad.Add("The discount is not a percentage or an amount.");
        _d.X.InvDiscKind = idisc.Kind;
        _d.X.InvDisc = idisc.Amount;
        _d.X.Shipping = Number(_shipping, bad, "Shipping");
        // With no entry selected, SelectedIndex is -1, and this falls back to mode 0.
        _d.X.ShippingMode = (ShippingMode)Math.Max(0, _shipMode.SelectedIndex);
        _d.X.ShippingRate = Number(_shipRate, bad, "The shipping rate");
        _shipRate.IsEnabled = _d.X.ShippingMode == ShippingMode.FixedRate && _d.ChargeTax;
        _d.X.PoRef = _po.Text.Trim();
        _d.X.PoDate = _poDate.Text.Trim();
        _d.X.Transporter = _transporter.Text.Trim();
        _d.X.Vehicle = _vehicle.Text.Trim();
        _d.X.LrNo = _lr.Text.Trim();
        _d.X.Notes = _notes.Text.Trim();
        _d.X.Terms = _terms.Text.Trim();
        _d.X.RefNumber = _refNumber.Text.Trim();
        _d.X.Reason = _reason.Text.Trim();
        // A readable reference date is stored as yyyy-MM-dd; anything else is kept as the trimmed
        // text.
        _d.X.RefDate = Ux.Date(_refDate.Text) is { } rd ? rd.ToString("yyyy-MM-dd") : _refDate.Text.Trim();

        // The line list is rebuilt from the rows on each run. The same DocLine objects are reused,
        // so an item id set on a row carries through.
        _d.Lines.Clear();
        var shown = new List<LineRow>();
        foreach (var r in _rows)
        {
            if (r.Item.Text.Trim().Length == 0 && r.Price.Text.Trim().Length == 0) { r.Amount.Text = ""; continue; }
            int no = _d.Lines.Count + 1;
            var l = r.Line;
            l.Name = r.Item.Text.Trim();
            l.Description = r.Details.Text.Trim();
            // Spaces are removed from HSN/SAC codes, so "9983 11" is stored as "998311".
            l.Hsn = r.Hsn.Text.Trim().Replace(" ", "");
            l.Unit = r.Unit.Text.Trim();
            l.Qty = Number(r.Qty, bad, $"Line {no}: the quantity");
            l.Price = Number(r.Price, bad, $"Line {no}: the price");
            var disc = Discount(r.Disc.Text);
            r.Disc.Foreground = disc.Ok ? Kit.Fg : Kit.Bad;
            if (!disc.Ok) bad.Add($"Line {no}: the discount is not a percentage or an amount.");
            l.DiscKind = disc.Kind;
            l.Disc = disc.Amount;
            // A row with no rate selected counts as taxable at 0%. Labels like "Exempt" map to
            // their kinds with rate 0, and "18%" parses to 18.
            string rate = r.Rate.SelectedItem as string ?? "0%";
            l.Kind = rate switch { "Exempt" => TaxKind.Exempt, "Nil-rated" => TaxKind.Nil,
                "Non-GST" => TaxKind.NonGst, _ => TaxKind.Taxable };
            l.Rate = l.Kind == TaxKind.Taxable ? Money.Parse(rate.TrimEnd('%')) ?? 0 : 0;
            _d.Lines.Add(l);
            shown.Add(r);
        }
        _d.Recompute();
        _d.Title = Db.TitleOf(_d, _b);
        var lines = _d.Entered.ToList();

        // Amounts are matched to rows by position: the i-th kept row shows the i-th entry of
        // Entered, as gross less line discount.
        for (int i = 0; i < shown.Count; i++)
        {
            var l = lines[i];
            shown[i].Amount.Text = Money.Format(l.Gross - l.LineDisc);
        }

        // The reason box appears only when tax is charged, the customer's state is known and the
        // place of supply is a different state.
        bool pos = _d.ChargeTax && _d.CustState.Length > 0 && _d.PosState != _d.CustState;
        _posReasonField.Visibility = pos ? Visibility.Visible : Visibility.Collapsed;
        // A business in a union territory labels the second half of intra-state tax UTGST instead
        // of SGST, both here and in the totals table.
        bool unionTerritory = _db.State(_b.StateCode)?.UnionTerritory == true;
        _taxKind.Text = !_d.ChargeTax
            ? _b.GstType == "composition" ? "Composition scheme: no tax is charged or shown."
            : _b.GstType == "unregistered" ? "Unregistered business: no GST is charged or shown."
            : "This kind of document shows no tax."
            : _d.InterState
            ? $"Place of supply {_db.StateName(_d.PosState)} is outside {_db.StateName(_b.StateCode)}: IGST."
            : $"Place of supply {_db.StateName(_d.PosState)} is your own state: CGST + {(unionTerritory ? "UTGST" : "SGST")}.";

        var rows = new List<string[]>();
        rows.Add(["Sub total", Money.Format(lines.Sum(l => l.Gross - l.LineDisc))]);
        // The document discount is shown as the sum of the per-line shares Recompute spread it
        // into, not the figure typed in the box.
        if (lines.Sum(l => l.InvDisc) != 0) rows.Add(["Discount", "-" + Money.Format(lines.Sum(l => l.InvDisc))]);
        if (_d.X.Shipping != 0) rows.Add(["Shipping", Money.Format(_d.X.Shipping)]);
        if (_d.ChargeTax)
        {
            rows.Add(["Taxable value", Money.Format(_d.Taxable)]);
            if (_d.InterState) rows.Add(["IGST", Money.Format(_d.Igst)]);
            else { rows.Add(["CGST", Money.Format(_d.Cgst)]); rows.Add([unionTerritory ? "UTGST" : "SGST", Money.Format(_d.Sgst)]); }
            if (_d.Cess != 0) rows.Add(["Cess", Money.Format(_d.Cess)]);
            if (_d.ReverseCharge) rows.Add(["Less: tax payable by recipient", "-" + Money.Format(_d.Tax)]);
        }
        if (_d.RoundOff != 0) rows.Add(["Round off", Money.Format(_d.RoundOff)]);
        rows.Add(["Total", Money.Format(_d.Payable)]);
        // The last row and the amounts column are drawn in the normal colour, and the other labels
        // are dimmed.
        _totals.SetRows(rows, (r, c) => r == rows.Count - 1 ? Kit.Fg : c == 1 ? Kit.Fg : Kit.Dim, "Nothing to show yet.");
        _totalsShown = rows;
        _total.Text = Money.Rupees(_d.Payable);
        _words.Text = Money.InWords(_d.Payable);

        // Only taxable lines count, and only when tax is charged. They are grouped by rate in
        // ascending order, so two 18% lines give a single 18% row.
        _split.SetRows([.. _d.Lines.Where(l => _d.ChargeTax && l.Kind == TaxKind.Taxable)
            .GroupBy(l => l.Rate).OrderBy(g => g.Key)
            .Select(g => new[] { Money.Plain(g.Key) + "%", Money.Format(g.Sum(l => l.Taxable)), Money.Format(g.Sum(l => l.Tax)) })],
            null, "No taxable lines.");

        _findings.Children.Clear();
        // Unreadable inputs come first as blocking findings, followed by Db's review of the
        // document.
        var all = bad.Select(t => new Finding(true, t)).Concat(_db.Review(_d, _b)).ToList();
        foreach (var f in all)
        {
            var t = Kit.T((f.Blocks ? "Must fix: " : "Check: ") + f.Text, 12, f.Blocks ? Kit.Bad : Kit.Watch, false, true);
            t.Margin = new Thickness(0, 0, 0, 7);
            _findings.Children.Add(t);
        }
        // The "nothing to fix" note appears only when neither list has anything, including
        // warnings.
        if (all.Count == 0) _findings.Children.Add(Kit.T("Nothing to fix. Finalising gives this document its number and locks it.", 12, Kit.Good, false, true));
        _hasBlocks = all.Any(f => f.Blocks);
        _hasInputErrors = bad.Count > 0;
    }

    bool Save()
    {
        // Recalc runs first so the Doc matches the screen. Review blocks do not stop a save; only
        // unreadable numbers or dates do.
        Recalc();
        if (_hasInputErrors)
        {
            Dialog.Inform(this, "Something is not a number or a date",
                "The boxes shown in red need to be put right before the draft can be saved.");
            return false;
        }
        // The id returned by SaveDraft is stored, so a new draft (id 0) gets its id here and later
        // saves use it.
        if (!Ux.Try(this, () => _d.Id = _db.SaveDraft(_d))) return false;
        _dirty = false;
        Kit.Say("Draft saved.");
        return true;
    }

    void Finalise()
    {
        Recalc();
        // Blocking findings, unreadable input included, stop finalising before any question is
        // asked.
        if (_hasBlocks) { Dialog.Inform(this, "Not ready to finalise",
            "Put right the points marked \"Must fix\" on the right, then finalise."); return; }

        // Warnings are listed in the confirmation so the person reads them before the document is
        // numbered and locked.
        var notes = _db.Review(_d, _b).Where(f => !f.Blocks).Select(f => "- " + f.Text).ToList();
        string body = $"This gives the {_d.Title.ToLowerInvariant()} its number and locks it. Afterwards it can be cancelled, or "
            + "corrected with a credit or debit note, but not changed."
            + (notes.Count > 0 ? "\n\nPlease read first:\n" + string.Join("\n", notes) : "");
        if (!Dialog.Confirm(this, "Finalise for " + Money.Rupees(_d.Payable) + "?", body, "Finalise")) return;

        // The draft is saved first because Db.Finalise works from the stored id. If either step
        // fails, the window stays open and FinalisedId stays 0.
        if (!Save()) return;
        string number = "";
        if (!Ux.Try(this, () => number = _db.Finalise(_d.Id))) return;
        Kit.Say($"{_d.Title} {number} finalised.");
        FinalisedId = _d.Id;
        // Clearing _dirty keeps the Closing handler from asking to save a document that is now
        // locked.
        _dirty = false;
        Close();
    }

    /// <summary>
    /// Holds the controls of one line row together with the DocLine they edit. AddRow fills every
    /// control before the row is used, so the null-forgiving defaults are never read.
    /// </summary>
    sealed class LineRow
    {
        public DocLine Line = new();
        public SuggestBox Item = null!;
        public TextBox Details = null!, Hsn = null!, Qty = null!, Unit = null!, Price = null!, Disc = null!;
        public ComboBox Rate = null!;
        public TextBlock Amount = null!;
        public Grid Row = null!;
    }
}
