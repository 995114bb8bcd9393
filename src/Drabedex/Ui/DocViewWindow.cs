/*
 * Shows one stored document as it will print, with a side panel of print choices, status, actions,
 * payments and an audit log, plus a one-line text prompt and a payment form used by those actions.
 * The constructor loads the document and its business from the session database, and Build fills
 * the side panel and calls Draw, which renders pages through a VisualSink built from the copy
 * count and one shared PrintOptions object. Pill clicks change that object and redraw. Actions
 * that change data go through the database and then call Reload, while actions that create a
 * follow-on document set OpenNext and close the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drabedex.Core;

namespace Drabedex.Ui
{
    /// <summary>Asks for one line of text.</summary>
    public sealed class TextDialog : Dialog
    {
        /// <summary>
        /// Created with the instance, so Ask can fill it and Accept can check it.
        /// </summary>
        private readonly TextBox _text = Kit.Input();

        /// <summary>
        /// Private, so dialogs are only built through Ask.
        /// </summary>
        private TextDialog(Window owner, string title, UIElement body, string confirm)
            : base(owner, title, body, confirm, width: 560) { }

        /// <summary>
        /// Returns the trimmed text when the dialog ends with a true result, and null when it is
        /// dismissed any other way.
        /// </summary>
        public static string? Ask(Window owner, string title, string lead, string confirm, string initial = "")
        {
            var c = new StackPanel();
            // The dialog is made before the children are added because the text box belongs to
            // this instance.
            var d = new TextDialog(owner, title, c, confirm);
            d._text.Text = initial;
            c.Children.Add(Kit.T(lead, 13, Kit.Dim, wrap: true));
            c.Children.Add(new Border { Height = 10 });
            c.Children.Add(d._text);
            // Focusing and selecting once the window has loaded lets the initial text be typed
            // over straight away.
            d.Loaded += (_, _) => { d._text.Focus(); d._text.SelectAll(); };
            // ShowDialog returns a nullable bool, so false and null both give null here.
            return d.ShowDialog() == true ? d._text.Text.Trim() : null;
        }

        /// <summary>
        /// Whitespace-only input such as "   " trims to length 0, so it is refused.
        /// </summary>
        protected override bool Accept() => _text.Text.Trim().Length > 0;
    }

    /// <summary>One document as it prints, and the things you can do with it.</summary>
    public sealed class DocViewWindow : Window
    {
        private readonly Db _db = Session.Data;
        private readonly long _id;
        private readonly PagesView _pages = new();
        private readonly StackPanel _side = new();

        /// <summary>
        /// Readonly only as a reference: Draw and the pill handlers change its fields. Reload does
        /// not replace it, so the chosen paper and template outlast a reload.
        /// </summary>
        private readonly PrintOptions _options;
        private Doc _d;
        private Business _b;
        /// <summary>
        /// Holds the chosen number of copies, 1 to 3.
        /// </summary>
        private int _copies = 1;
        /// <summary>
        /// Null until the first Draw, and Print does nothing while it is null.
        /// </summary>
        private VisualSink? _sink;

        /// <summary>
        /// Starts as null despite its type, and is set only by Next just before the window closes.
        /// </summary>
        public Doc OpenNext { get; private set; } = null!;

        public DocViewWindow(Window owner, long docId)
        {
            _id = docId;
            // Order matters: the business is found from the document, and the print options come
            // from the business.
            _d = _db.GetDoc(docId);
            _b = _db.GetBusiness(_d.BusinessId);
            _options = PrintOptions.For(_b);

            Owner = owner;
            // Caps the size at the work area less 30. For example, a 1366-wide work area gives
            // 1240, and a 1024-wide one gives 994.
            Width = Math.Min(1240, SystemParameters.WorkArea.Width - 30);
            Height = Math.Min(900, SystemParameters.WorkArea.Height - 30);
            MinWidth = 900; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Kit.Bg;
            FontFamily = new FontFamily("Segoe UI");
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            SourceInitialized += (_, _) => MainWindow.TitleBar(this);
            // If the icon fails to load, the window opens without one.
            try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/drabedex.ico")); } catch { }

            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition());
            // The pages take whatever width is left after the fixed 330-pixel side column.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            scroll.Content = new Border { Child = _side, Padding = new Thickness(16, 16, 12, 16) };
            scroll.Background = Kit.Side;
            Grid.SetColumn(scroll, 1);
            content.Children.Add(_pages); content.Children.Add(scroll);
            Content = content;
            Build();
        }

        /// <summary>
        /// Payments, voids and cancels change both the document and its row, so both are read again
        /// before the panel is rebuilt.
        /// </summary>
        private void Reload() { _d = _db.GetDoc(_id); _b = _db.GetBusiness(_d.BusinessId); Build(); }

        private void Draw()
        {
            // Any() is needed because All() is true for an empty list, which would mark a document
            // with no lines as all-service.
            bool service = _d.Entered.Any() && _d.Entered.All(l => l.Hsn.StartsWith("99", StringComparison.Ordinal));
            // One copy gets a single empty label. More copies get one label per copy from
            // CopyLabels.
            _options.Copies = _copies == 1 ? [""] : PrintOptions.CopyLabels(_d.Type, service, _copies);
            // A new sink is made on every draw and kept so that Print uses what is on screen.
            _sink = VisualSink.Of(_d, _b, _options);
            _pages.Show(_sink);
        }

        private Button Action(string text, Action run, bool writes = false, bool primary = false)
        {
            var b = primary ? new Button { Content = text } : Kit.Ghost(text);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 0, 0, 8);
            b.Click += (_, _) => run();
            return writes ? Writers.Mark(b) : b;
        }

        /// <summary>
        /// Clears and refills the whole side panel each time. It is called from the constructor,
        /// from Reload, and after a logged save or print so the log shows the new entry.
        /// </summary>
        private void Build()
        {
            // TrimEnd removes the trailing space left when a draft has no number.
            Title = ("Drabedex - " + _d.Title + " " + _d.Number).TrimEnd();
            Draw();
            _side.Children.Clear();

            var row = _db.RowOf(_id);
            var state = row.PayState(Clock.Today);
            // Any state not listed, such as a partly settled one, gets the Watch colour.
            var tone = state switch { "Paid" => Kit.Good, "Overdue" or "Cancelled" => Kit.Bad, "Draft" => Kit.Dim, _ => Kit.Watch };

            _side.Children.Add(Kit.T(_d.Number.Length > 0 ? _d.Number : "Draft", 20, null, true));
            _side.Children.Add(Kit.T($"{_d.Title}, {_d.Date:d MMM yyyy}", 12.5, Kit.Dim));
            _side.Children.Add(Kit.T(_d.CustName.Length > 0 ? _d.CustName : "(no name)", 13, null, wrap: true));
            var total = Kit.T(Money.Rupees(_d.Payable), 24, Kit.Accent, true);
            total.Margin = new Thickness(0, 8, 0, 0); _side.Children.Add(total);
            // The amount still due is shown only for part payment. For example, payable 1000 with
            // balance 400 reads as the state plus 400 still due, while balance 1000 shows the
            // state alone.
            var status = Kit.T(row.Receivable && row.Balance > 0 && row.Balance != row.Payable ? state + ": " + Money.Rupees(row.Balance) + " still due" : state, 13, tone, true, true);
            status.Margin = new Thickness(0, 2, 0, 14); _side.Children.Add(status);

            if (_d.IsCancelled) _side.Children.Add(Note($"Cancelled on {Fmt.Local(_d.CancelledAt):d MMM yyyy}: {_d.CancelReason}", Kit.Bad));
            if (_d.IsDraft) _side.Children.Add(Note("This is a draft. It has no number and prints with DRAFT across it until it is finalised.", Kit.Watch));
            // The type test is a single is-pattern, so the three types are tested together and the
            // test combines with the two conditions before it.
            if (_b.EinvoiceRequired && _d.CustGstin.Length > 0 && _d.Type is "invoice" or "credit" or "debit")
                _side.Children.Add(Note("Your business is required to issue e-invoices. This PDF has no IRN and does not meet that requirement by itself.", Kit.Watch));

            _side.Children.Add(Kit.Caption("How it prints"));
            // Each pill's value is the copy count itself. Choosing one only redraws the pages and
            // leaves the panel as it is.
            _side.Children.Add(Kit.Pills([("1 copy", 1), ("2 copies", 2), ("3 copies", 3)], _copies, v => { _copies = v; Draw(); }));
            var paper = Kit.Pills([("A4", 0), ("A5", 1)], _options.Paper == "A5" ? 1 : 0, v => { _options.Paper = v == 1 ? "A5" : "A4"; Draw(); });
            paper.Margin = new Thickness(0, 6, 0, 0); _side.Children.Add(paper);

            string[] templates = ["classic", "modern", "plain"];
            // IndexOf gives -1 for a template not in the list, and Max turns that into the Classic
            // pill.
            var look = Kit.Pills([("Classic", 0), ("Modern", 1), ("Plain", 2)], Math.Max(0, Array.IndexOf(templates, _options.Template)), v => { _options.Template = templates[v]; Draw(); });
            look.Margin = new Thickness(0, 6, 0, 14); _side.Children.Add(look);

            var hint = Kit.T("\"2 copies\" and \"3 copies\" mark each one for the recipient, the transporter and the supplier, as the rules ask.", 11.5, Kit.Faint, wrap: true);
            hint.Margin = new Thickness(0, -8, 0, 14); _side.Children.Add(hint);

            _side.Children.Add(Action("Save as PDF", SavePdf, primary: true));
            _side.Children.Add(Action("Print", Print));
            _side.Children.Add(Action("Open in email", Email));

            // Drafts get no follow-up actions at all.
            if (!_d.IsDraft)
            {
                var next = Kit.Caption("Next");
                next.Margin = new Thickness(0, 10, 0, 10); _side.Children.Add(next);
                // Offered only while something is still owed.
                if (row.Receivable && row.Balance > 0) _side.Children.Add(Action("Record a payment", Pay, writes: true));
                if (_d.IsFinal && _d.Type == "invoice")
                {
                    _side.Children.Add(Action("Credit note against this", () => Next("credit"), writes: true));
                    _side.Children.Add(Action("Debit note against this", () => Next("debit"), writes: true));
                }
                if (_d.IsFinal && _d.Type is "quote" or "proforma") _side.Children.Add(Action("Make an invoice from this", () => Next("invoice"), writes: true));
                _side.Children.Add(Action("Duplicate as a new draft", () => Next(_d.Type), writes: true));
                if (_d.IsFinal && _d.Type is "invoice" or "bos") _side.Children.Add(Action("Repeat on a schedule", Repeat, writes: true));
                if (_d.IsFinal) _side.Children.Add(Action("Cancel this document", Cancel, writes: true));
            }

            var payments = _db.Payments(_d.BusinessId, _id);
            if (payments.Count > 0)
            {
                var head = Kit.Caption("Payments"); head.Margin = new Thickness(0, 10, 0, 8); _side.Children.Add(head);
                foreach (var p in payments)
                {
                    var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                    var end = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    var printIt = Kit.Icon("\uE8A5", tip: "Save the receipt as a PDF");
                    printIt.Click += (_, _) => SaveReceipt(p);
                    end.Children.Add(printIt);
                    // A VoidedAt of 0 marks a live payment. Only live payments get a void button.
                    if (p.VoidedAt == 0)
                    {
                        var undo = Writers.Mark(Kit.Icon("\uE711", tip: "Void this payment"));
                        undo.Click += (_, _) =>
                        {
                            var why = TextDialog.Ask(this, "Void this payment?",
                                $"{Money.Rupees(p.Amount)} on {p.Date:d MMM yyyy}, receipt {p.ReceiptNo}. A voided payment stays on record and its receipt number is not reused. Why is it being voided?",
                                "Void");
                            // A null reason means the prompt was dismissed. The view reloads only
                            // when Ux.Try reports success.
                            if (why != null && Ux.Try(this, () => _db.VoidPayment(p.Id, why))) Reload();
                        };
                        end.Children.Add(undo);
                    }
                    // The docked-right icons are added first, so the text added last fills the
                    // remaining width of the DockPanel.
                    DockPanel.SetDock(end, Dock.Right);
                    line.Children.Add(end);
                    line.Children.Add(Kit.T($"{p.Date:d MMM yyyy}  {Money.Rupees(p.Amount)}  {p.Mode}{(p.VoidedAt != 0 ? "  (void)" : "")}",
                        12.5, p.VoidedAt != 0 ? Kit.Faint : Kit.Fg));
                    _side.Children.Add(line);
                }
            }

            var log = _db.AuditFor(_id, _d.BusinessId);
            if (log.Count > 0)
            {
                var head = Kit.Caption("Log"); head.Margin = new Thickness(0, 10, 0, 8); _side.Children.Add(head);
                // Only the first 40 entries returned by AuditFor are shown.
                foreach (var a in log.Take(40)) _side.Children.Add(Note($"{Fmt.Local(a.At):d MMM yyyy, HH:mm}  {a.Who}\n{a.Action}{(a.Detail.Length > 0 ? ": " + a.Detail : "")}", Kit.Dim));
            }
        }

        private static TextBlock Note(string text, Brush color)
        {
            var t = Kit.T(text, 12, color, wrap: true);
            t.Margin = new Thickness(0, 0, 0, 10);
            return t;
        }

        /// <summary>
        /// Renders fresh bytes on each call, using the current print options.
        /// </summary>
        private byte[] Pdf() => Renderer.DocumentPdf(_d, _b, _db, _options);

        /// <summary>
        /// Drafts are never written to the log.
        /// </summary>
        private void Logged(string action) { if (!_d.IsDraft) _db.Note(_d.BusinessId, _id, action); }

        private void SavePdf()
        {
            string? file = Ux.AskSave(Exchange.PdfName(_d), Ux.PdfFilter, ".pdf");
            if (file == null) return;
            // A failed write stops here, before anything is logged or announced.
            if (!Ux.Try(this, () => File.WriteAllBytes(file, Pdf()))) return;
            Logged("Saved as PDF");
            Kit.Say("Saved " + file);
            Kit.Reveal(file);
            if (!_d.IsDraft) Build();
        }

        private void Print()
        {
            // Nothing is logged when there is no sink yet or when Print reports false.
            if (_sink == null || !SheetPaginator.Print(_sink, (_d.Title + " " + _d.Number).Trim())) return;
            Logged("Printed");
            if (!_d.IsDraft) Build();
        }

        private void Email()
        {
            // A fixed folder under the temp path. A later export with the same PDF name overwrites
            // the earlier file.
            string folder = Path.Combine(Path.GetTempPath(), "Drabedex");
            string file = Path.Combine(folder, Exchange.PdfName(_d));
            if (!Ux.Try(this, () => { Directory.CreateDirectory(folder); File.WriteAllBytes(file, Pdf()); })) return;

            // Collapses the double space left when the number is empty.
            string subject = $"{_d.Title} {_d.Number} from {_b.Name}".Replace("  ", " ");
            string body = $"Dear {(_d.CustName.Length > 0 ? _d.CustName : "Customer")},\r\n\r\nPlease find attached {_d.Title.ToLowerInvariant()} {_d.Number} dated {_d.Date:d MMM yyyy} for {Money.Rupees(_d.Payable)}.\r\n\r\nRegards,\r\n{_b.Name}";

            // The window handle is passed along with the attachment path. On success there is no
            // fallback.
            if (Exchange.OpenInEmail(new WindowInteropHelper(this).Handle, file, _d.X.CustEmail, subject, body))
            {
                Logged("Opened in email");
                return;
            }

            // Fallback when no mail program takes the message: the file stays in the temp folder,
            // which is opened.
            Kit.Reveal(file);
            Dialog.Inform(this, "Attach it yourself",
                "No mail program on this PC accepted the message, so the PDF has been put in a folder that is now open. Drag it into a new message in your mail program or webmail. Drabedex itself never sends anything.");
        }

        private void SaveReceipt(Payment p)
        {
            string? file = Ux.AskSave("Receipt " + p.ReceiptNo + ".pdf", Ux.PdfFilter, ".pdf");
            if (file == null) return;
            if (Ux.Try(this, () => File.WriteAllBytes(file, Renderer.ReceiptPdf(p, _d, _b, _db, _options)))) Kit.Reveal(file);
        }

        private void Pay() { if (PaymentDialog.Record(this, _id)) Reload(); }

        private void Next(string type)
        {
            // OpenNext is assigned inside Ux.Try, so the window closes only when CopyAs succeeds.
            if (!Ux.Try(this, () => OpenNext = _db.CopyAs(_id, type))) return;
            Close();
        }

        private void Repeat()
        {
            // Pill index 0 to 3, captured by the pill handler and the save lambda. It starts at 1,
            // which is monthly.
            int every = 1;
            var first = Kit.Input(130);
            // Suggests a date one monthly step after the document's date.
            first.Text = Ux.Show(Db.Step(_d.Date, "monthly"));
            var body = Kit.Stack(12,
                Kit.T("Drabedex will prepare a draft copy of this document on each date, for you to look over and finalise. Nothing is numbered or issued by itself.", 13, Kit.Dim, wrap: true),
                Kit.Field("How often", Kit.Pills([("Weekly", 0), ("Monthly", 1), ("Quarterly", 2), ("Yearly", 3)], every, v => every = v)),
                Kit.Field("First draft on", first));
            FormDialog.Show(this, "Repeat on a schedule", body, "Set up", () =>
            {
                // An error string is returned for an unreadable date, and an empty string on
                // success.
                if (Ux.Date(first.Text) is not { } day) return "Type the date as 12-10-2026.";
                // The captured index picks the interval name from a list in the same order as the
                // pills.
                _db.SaveRecurring(new Recurring
                {
                    BusinessId = _d.BusinessId, SourceDocId = _id,
                    Every = new[] { "weekly", "monthly", "quarterly", "yearly" }[every], NextDate = day,
                    Label = _d.CustName + " (" + _d.Number + ")",
                });
                Kit.Say("Recurring draft set up.");
                return "";
            }, 560);
        }

        private void Cancel()
        {
            string message = _d.Title + " " + _d.Number + " will stay in the registers, marked cancelled, and its number will not be used again. This cannot be undone. Why is it being cancelled?";
            string? reason = TextDialog.Ask(this, "Cancel this document?", message, "Cancel the document");
            // The document is cancelled only with a reason, and the view reloads only on success.
            if (reason != null && Ux.Try(this, () => _db.Cancel(_id, reason))) Reload();
        }
    }

    /// <summary>Records what came in against a document. The amount defaults to what is still owed.</summary>
    public static class PaymentDialog
    {
        /// <summary>
        /// Order matches the mode pills, whose values are indexes into this array.
        /// </summary>
        public static readonly string[] Modes = ["Bank transfer", "UPI", "Cash", "Cheque", "Card", "Other"];

        public static bool Record(Window owner, long docId)
        {
            var db = Session.Data;
            // The row supplies the balance, number and customer name shown in the form.
            var doc = db.RowOf(docId);
            int mode = 0;

            var amount = Kit.Input(150);
            // Pre-filled with the balance, so paying it in full needs no typing.
            amount.Text = Money.Plain(doc.Balance);
            var date = Kit.Input(130);
            date.Text = Ux.Show(Clock.Today);
            var reference = Kit.Input(); var note = Kit.Input();

            var body = Kit.Stack(12,
                Kit.T($"{doc.Number}, {doc.CustName}. {Money.Rupees(doc.Balance)} is due.", 13, Kit.Dim, wrap: true),
                Kit.Row(Kit.Field("Amount received", amount), Kit.Field("Date", date)),
                Kit.Field("Mode", Kit.Pills(Modes.Select((m, i) => (m, i)).ToArray(), 0, v => mode = v)),
                Kit.Row(Kit.Field("Reference (UTR, cheque no.)", reference), Kit.Field("Note", note)));

            return FormDialog.Show(owner, "Record a payment", body, "Record", () =>
            {
                // Checks run in order, and the first failure's message is returned.
                if (Money.Parse(amount.Text) is not { } what) return "The amount is not a number.";
                if (Ux.Date(date.Text) is not { } when) return "Type the date as 12-10-2026.";
                long id = db.AddPayment(new Payment
                {
                    DocId = docId, Amount = what, Date = when,
                    Mode = Modes[mode], Reference = reference.Text, Note = note.Text,
                });
                // The receipt number is read back by the new payment's id.
                Kit.Say("Payment recorded, receipt " + db.GetPayment(id).ReceiptNo + ".");
                return "";
            }, 620);
        }
    }
}
