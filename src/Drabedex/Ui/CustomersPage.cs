/*
 * Shows a business's customers in a searchable list and opens one form both for adding a customer
 * and for changing one. Fill builds the header and list on its first call, then on every call
 * re-queries Data.Customers with the current search text and archived flag and replaces the rows.
 * Each row is tagged with the customer's id, so activating a row reloads that customer and hands
 * it to Edit. Edit fills the form's inputs from the customer and, when Save is pressed, writes
 * them back into the same object before calling Data.SaveCustomer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>The customer list, and the one form for adding and changing a customer.</summary>
public sealed class CustomersPage : BookPage
{
    public override string Title => "Customers";
    public override bool Fills => true;

    /// <summary>
    /// When true, Data.Customers is asked to include archived customers; the Show archived box sets
    /// it.
    /// </summary>
    private bool _archived;
    /// <summary>
    /// Six columns, in the same order as the six strings built for each row in Fill.
    /// </summary>
    private readonly DataList _list = new(("Name", 2.2, false), ("GSTIN", 1.5, false), ("State", 1.5, false),
        ("Phone", 1, false), ("Email", 1.6, false), ("Terms", 0.6, true));
    /// <summary>
    /// Trimmed search text, applied again on each Fill.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// The page frame, built on the first Fill and reused afterwards, so its handlers are attached
    /// only once.
    /// </summary>
    private DockPanel? _frame;

    protected override void Fill()
    {
        var b = B;
        // This block runs once; later calls, from typing in the search box or clicking the
        // archived box, skip straight to the row refresh below.
        if (_frame == null)
        {
            var search = Kit.Input(260, "Search by name or GSTIN");
            // Each keystroke stores the text and calls Fill again, which re-queries and redraws
            // the rows.
            search.TextChanged += (_, _) => { _search = search.Text.Trim(); Fill(); };
            var archived = Kit.Check("Show archived");
            archived.Click += (_, _) => { _archived = archived.IsChecked == true; Fill(); };
            var add = Writers.Mark(new Button { Content = "Add a customer" });
            add.Click += (_, _) => Edit(new Customer { BusinessId = B.Id });
            var import = Writers.Mark(Kit.Ghost("Import from Excel or CSV"));
            import.Click += (_, _) => ListImport.Import(this, B.Id, true);
            var template = Kit.Ghost("Get the import template");
            template.Click += (_, _) => ListImport.Template(this, true);

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var leading = Kit.Inline(10, template, import, add);
            DockPanel.SetDock(leading, Dock.Right);
            head.Children.Add(leading);
            head.Children.Add(Kit.Inline(14, search, archived));
            // Rows are tagged with the boxed customer id, so the tag is cast back to long to
            // reload the customer.
            _list.Activated += (tag) => Edit(Data.GetCustomer((long)tag));
            _frame = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            _frame.Children.Add(head);
            _frame.Children.Add(Kit.Card(_list, 10));
        }
        Content = _frame;

        // The rows follow the column order of _list: an empty GSTIN shows as Unregistered, and
        // terms of zero or less show blank.
        var people = Data.Customers(b.Id, _search, _archived);
        _list.SetRows(people.Select(c => (
            (object)c.Id,
            new[]
            {
                c.Name + (c.Archived ? "  (archived)" : ""),
                c.Gstin.Length > 0 ? c.Gstin : "Unregistered",
                Data.StateName(c.StateCode),
                c.Phone,
                c.Email,
                c.TermsDays > 0 ? c.TermsDays + " d" : "",
            })), null, "No customers yet. Add one, or import a list from Excel.");
    }

    private void Edit(Customer c)
    {
        // Only adding a customer (id 0) is blocked in read-only mode; an existing customer still
        // opens the form.
        if (c.Id == 0 && Licensing.ReadOnly)
        {
            Dialog.Inform(Ux.Owner(this), "Read-only mode", "Drabedex is in read-only mode: the trial has ended and there is no licence on this PC. Everything already here can be viewed, printed, exported and backed up. Enter a licence key to add or change anything.");
            return;
        }
        var states = Data.States(false);
        var stateNames = states.Select(s => s.Name + " (" + s.Code + ")").ToArray();
        var name = Kit.Input(0, "");
        var gstin = Kit.Input(0, "");
        var bill = Kit.Input(0, "");
        var ship = Kit.Input(0, "");
        var contact = Kit.Input(0, "");
        var phone = Kit.Input(0, "");
        var email = Kit.Input(0, "");
        var terms = Kit.Input(90, "");
        name.Text = c.Name; gstin.Text = c.Gstin; bill.Text = c.BillAddress; ship.Text = c.ShipAddress;
        contact.Text = c.Contact; phone.Text = c.Phone; email.Text = c.Email;
        // Zero terms show as an empty box rather than 0.
        terms.Text = c.TermsDays > 0 ? c.TermsDays.ToString() : "";
        gstin.CharacterCasing = CharacterCasing.Upper;

        // The choice holds states[i] at index i, so the index found from the saved code maps
        // straight back to a state on save.
        var state = Kit.Choice(stateNames, states.FindIndex(s => s.Code == c.StateCode), _ => { }, 0);
        // Index 0 is Same as billing, which shifts every state up by one: a ship state at states
        // index 3 sits at choice 4, and a missing code gives FindIndex -1, plus 1, which is 0.
        var shipState = Kit.Choice(new[] { "Same as billing" }.Concat(stateNames).ToArray(),
            states.FindIndex(s => s.Code == c.ShipStateCode) + 1, _ => { }, 0);
        var check = Kit.T("", 12, Kit.Dim);
        gstin.TextChanged += (_, _) =>
        {
            var g = Gstin.Clean(gstin.Text);
            // A blank GSTIN is accepted and skips validation; otherwise an empty problem string
            // from Gstin.Problem means the number passed.
            var problem = g.Length == 0 ? "" : Gstin.Problem(g, Data.StateExists);
            check.Text = g.Length == 0 ? "No GSTIN: an unregistered customer (a consumer)."
                : problem.Length > 0 ? problem : "GSTIN looks right.";
            check.Foreground = g.Length == 0 ? Kit.Dim : problem.Length > 0 ? Kit.Bad : Kit.Good;
            // Only a GSTIN that is 15 characters long and passes the check moves the state choice,
            // to the state whose code equals its first two characters.
            if (problem.Length == 0 && g.Length == 15)
                state.SelectedIndex = states.FindIndex(s => s.Code == g[..2]);
        };
        var archived = Kit.Check("Archived (hidden from lists; old documents keep it)", c.Archived);

        var panel = Kit.Stack(12,
            Kit.Field("Name", name),
            Kit.Row(14, new[] { 1.2, 1 }, Kit.Field("GSTIN (leave blank if unregistered)", gstin), Kit.Field("State", state)),
            check,
            Kit.Field("Billing address", bill),
            Kit.Row(14, new[] { 1.6, 1 }, Kit.Field("Shipping address, if different", ship), Kit.Field("Shipping state", shipState)),
            Kit.Row(Kit.Field("Contact person", contact), Kit.Field("Phone", phone), Kit.Field("Email", email)),
            Kit.Field("Payment terms, in days", terms, "Sets the due date on new invoices for this customer."),
            archived);
        // The callback returns a message when the input is rejected, and an empty string once the
        // customer is saved.
        FormDialog.Show(Ux.Owner(this), c.Id == 0 ? "Add a customer" : "Customer", panel, "Save", () =>
        {
            c.Name = name.Text;
            c.Gstin = gstin.Text;
            // With no state chosen, the code is stored empty.
            c.StateCode = state.SelectedIndex >= 0 ? states[state.SelectedIndex].Code : "";
            c.BillAddress = bill.Text.Trim();
            c.ShipAddress = ship.Text.Trim();
            // This reverses the offset of one: choice 0, Same as billing, stores an empty code,
            // and choice 4 stores states[3].
            c.ShipStateCode = shipState.SelectedIndex > 0 ? states[shipState.SelectedIndex - 1].Code : "";
            c.Contact = contact.Text.Trim();
            c.Phone = phone.Text.Trim();
            c.Email = email.Text.Trim();
            c.Archived = archived.IsChecked == true;
            // The terms are parsed only here, after the other fields have been copied into c; on
            // failure the message is returned and SaveCustomer is not called.
            if (Money.Parse(terms.Text) is not { } days) return "Payment terms are a number of days.";
            // The cast truncates the parsed value to whole days.
            c.TermsDays = (int)days;
            Data.SaveCustomer(c);
            return "";
        }, 760);
    }
}
