/*
 * Lists every document on the current book and lets the user narrow it by type, status and a
 * search string. It also starts new documents and opens existing ones. The toolbar, list and hint
 * are built once on the first Fill and kept in _frame. Every later Fill, triggered by a filter
 * change, only reloads rows and the count. Open and New run modal windows in a loop, so finalising
 * a draft moves straight to viewing the finalised document. Both are static so the dashboard can
 * call them too.
 */
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>Everything issued on the book, filtered by type, status and search.</summary>
public sealed class DocumentsPage : BookPage
{
    /// <summary>
    /// A null type or status, and an empty search, each mean that filter is not applied.
    /// </summary>
    string? _type;
    string? _status;
    string _search = "";
    readonly DataList _list = new(("Date", 0.8, false), ("Number", 1.2, false), ("Document", 1.2, false),
        ("Customer", 2, false), ("Taxable", 1, true), ("Tax", 0.9, true), ("Total", 1, true), ("Balance", 1, true), ("Status", 0.8, false));
    readonly TextBlock _count = Kit.T("", 12, Kit.Faint);
    DockPanel? _frame;

    public override string Title => "Documents";
    public override bool Fills => true;

    /// <summary>Green where it is settled, amber while something is owed, red where it has stopped counting.</summary>
    public static System.Windows.Media.Brush? StateColor(string state) => state switch
    {
        "Paid" => Kit.Good,
        "Overdue" or "Cancelled" => Kit.Bad,
        "Part-paid" or "Unpaid" => Kit.Watch,
        "Draft" => Kit.Faint,
        _ => null
    };

    /// <summary>Opens a document: a draft for editing, a finalised one for reading. Finalising a draft carries on with the result, so the next document is on screen as soon as this one is written.</summary>
    public static void Open(Window owner, long id)
    {
        var doc = Session.Data.GetDoc(id);
        // The loop ends when a window yields no next document, or when GetDoc finds none. A closed
        // draft editor without finalising also ends it. A finalised draft is reloaded and comes
        // round again as a read-only view.
        while (doc != null)
        {
            if (doc.IsDraft)
            {
                var edit = new DocWindow(owner, doc);
                edit.ShowDialog();
                doc = edit.FinalisedId != 0 ? Session.Data.GetDoc(edit.FinalisedId) : null;
            }
            else
            {
                var view = new DocViewWindow(owner, doc.Id);
                view.ShowDialog();
                doc = view.OpenNext;
            }
        }
    }

    /// <summary>Starts an unsaved draft of the given type, unless the book is read-only.</summary>
    public static void New(Window owner, string type)
    {
        // With no open business there is nothing to attach a document to, so New silently does
        // nothing.
        if (Session.Business is not { } b) return;
        if (Licensing.ReadOnly)
        {
            Dialog.Inform(owner, "Read-only mode",
                "Drabedex is in read-only mode: the trial has ended and there is no licence on this PC. " +
                "Everything already here can be viewed, printed, exported and backed up. Enter a licence key to add or change anything.");
            return;
        }
        // NewDoc's draft is passed straight to the editor. If the user finalises it, Open
        // continues with the saved result in the viewer.
        var edit = new DocWindow(owner, Session.Data.NewDoc(b, type));
        edit.ShowDialog();
        if (edit.FinalisedId != 0) Open(owner, edit.FinalisedId);
    }

    protected override void Fill()
    {
        var b = B;
        if (_frame == null)
        {
            var kinds = new List<(string Label, string? Type)> { ("All documents", null) };
            // Bill-of-supply entries ("bos") are offered only to businesses that charge tax.
            // Labels are pluralised by appending "s" to the type name.
            kinds.AddRange(DocTypes.All.Where(t => t != "bos" || b.ChargesTax).Select(t => (DocTypes.Name(t) + "s", (string?)t)));
            var kind = Kit.Choice(kinds.Select(k => k.Label).ToArray(), 0, i => { _type = kinds[i].Type; Fill(); }, 190);

            string?[] statuses = [null, "draft", "final", "cancelled"];
            var state = Kit.Choice(["Any status", "Drafts", "Finalised", "Cancelled"], 0, i => { _status = statuses[i]; Fill(); }, 130);
            var search = Kit.Input(240, "Search by customer, number or GSTIN");
            // The filter is reapplied on every keystroke, using the trimmed text.
            search.TextChanged += (_, _) => { _search = search.Text.Trim(); Fill(); };

            var newInvoice = new Button { Content = "New invoice" };
            Writers.Mark(newInvoice);
            newInvoice.Click += (_, _) => New(Ux.Owner(this), "invoice");
            // Invoices have their own button, and credit and debit notes start from an invoice, so
            // none of these three appears in this menu.
            var others = DocTypes.All.Where(t => t is not ("invoice" or "credit" or "debit") && (t != "bos" || b.ChargesTax)).ToArray();
            var other = Writers.Mark(Kit.Choice(others.Select(t => "New " + DocTypes.Name(t).ToLowerInvariant()).Prepend("New other document…").ToArray(), 0, _ => { }, 210));
            other.SelectionChanged += (_, _) =>
            {
                var picked = other.SelectedIndex;
                // Index 0 is the placeholder prompt, so picked − 1 indexes into others. Resetting
                // to 0 lets the same type be chosen again. That reset raises this handler once
                // more, where the check returns early.
                if (picked <= 0) return;
                other.SelectedIndex = 0;
                // Opening the modal editor is deferred until the combo box has finished handling
                // the selection change.
                Dispatcher.BeginInvoke(() => New(Ux.Owner(this), others[picked - 1]));
            };

            _frame = new DockPanel();
            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var byType = Kit.Inline(10, other, newInvoice);
            DockPanel.SetDock(byType, Dock.Right);
            bar.Children.Add(byType);
            bar.Children.Add(Kit.Inline(10, kind, state, search, _count));
            // This handler is attached inside the one-time build, so repeated Fill calls do not
            // stack handlers.
            _list.Activated += id => Open(Ux.Owner(this), (long)id);
            DockPanel.SetDock(bar, Dock.Top);
            var hint = Kit.T("Double-click a document to open it. Credit and debit notes are started from the invoice they correct.", 12, Kit.Faint);
            hint.Margin = new Thickness(0, 8, 0, 0); DockPanel.SetDock(hint, Dock.Bottom);
            // DockPanel lays out children in order: the bar at the top, the hint at the bottom,
            // and the list card, added last, filling the rest.
            _frame.Children.Add(bar);
            _frame.Children.Add(hint);
            _frame.Children.Add(Kit.Card(_list, 10));
        }
        Content = _frame;

        var today = Clock.Today;
        var rows = Data.ListDocs(b.Id, new DocFilter { Type = _type, Status = _status, Search = _search });
        _list.SetRows(rows.Select(d => ((object)d.Id, new[] { Ux.Show(d.Date), d.Number.Length > 0 ? d.Number : "(draft)", d.Title,
            d.CustName, Money.Format(d.Taxable), Money.Format(d.Tax), Money.Format(d.Payable),
            d.Receivable ? Money.Format(d.Balance) : "", d.PayState(today) })),
            (c, text) => c == 8 ? StateColor(text) : null, "No documents match. \"New invoice\" starts one.");
        _count.Text = Fmt.Count(rows.Count, "document", "documents");
    }
}
