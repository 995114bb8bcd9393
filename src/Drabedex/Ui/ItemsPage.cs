/*
 * Shows a business's items in a searchable list and opens one form both for adding an item and for
 * changing one. Fill builds the header and list on its first call, then on every call re-queries
 * Data.Items with the current search text and archived flag and replaces the rows, which are
 * tagged with item ids. Activating a row reloads that item and hands it to Edit. Edit offers
 * today's tax rates, units and pill choices, checks the typed numbers, and only then copies the
 * form into the item and calls Data.SaveItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>The item list, and the one form for adding and changing an item.</summary>
public sealed class ItemsPage : BookPage
{
    public override string Title => "Items";
    public override bool Fills => true;

    /// <summary>
    /// When true, archived items are included in the list; the Show archived box sets it.
    /// </summary>
    private bool _archived;
    /// <summary>
    /// Seven columns, in the same order as the seven strings built for each row in Fill.
    /// </summary>
    private readonly DataList _list = new(("Name", 2.4, false), ("Type", 0.7, false), ("HSN/SAC", 0.9, false),
        ("Unit", 0.6, false), ("Price", 1, true), ("Tax", 0.8, true), ("Cess", 0.9, true));
    private string _search = "";
    /// <summary>
    /// Built on the first Fill and reused afterwards, so the search, archived and row handlers are
    /// attached only once.
    /// </summary>
    private DockPanel? _frame;

    protected override void Fill()
    {
        var b = B;
        if (_frame == null)
        {
            var search = Kit.Input(260, "Search by name or HSN");
            search.TextChanged += (_, _) => { _search = search.Text.Trim(); Fill(); };
            var archived = Kit.Check("Show archived");
            archived.Click += (_, _) => { _archived = archived.IsChecked == true; Fill(); };
            var add = Writers.Mark(new Button { Content = "Add an item" });
            // New items start at a rate of 18, which the rate choice then shows as selected if
            // today's rates include it.
            add.Click += (_, _) => Edit(new Item { BusinessId = B.Id, Rate = 18 });
            var import = Writers.Mark(Kit.Ghost("Import from Excel or CSV"));
            import.Click += (_, _) => ListImport.Import(this, B.Id, false);
            var template = Kit.Ghost("Get the import template");
            template.Click += (_, _) => ListImport.Template(this, false);

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var leading = Kit.Inline(10, template, import, add);
            DockPanel.SetDock(leading, Dock.Right);
            head.Children.Add(leading);
            head.Children.Add(Kit.Inline(14, search, archived));
            // The row tag is the boxed item id, so it is cast back to long to reload the item.
            _list.Activated += (tag) => Edit(Data.GetItem((long)tag));
            _frame = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            _frame.Children.Add(head);
            _frame.Children.Add(Kit.Card(_list, 10));
        }
        Content = _frame;
        // Every Fill re-queries, so each search keystroke or archived toggle redraws the list from
        // Data.Items.
        var items = Data.Items(b.Id, _search, _archived);
        _list.SetRows(items.Select(i => (
            (object)i.Id,
            new[]
            {
                i.Name + (i.Archived ? "  (archived)" : ""),
                i.Service ? "Service" : "Goods",
                i.Hsn,
                i.Unit,
                Money.Format(i.Price),
                i.Kind == TaxKind.Taxable ? Money.Plain(i.Rate) + "%" : Db.KindName(i.Kind),
                i.CessPct != 0 || i.CessPerUnit != 0 ? Money.Plain(i.CessPct) + "%" + (i.CessPerUnit != 0 ? " + " + Money.Plain(i.CessPerUnit) : "") : "",
            })), null, "No items yet. Add one, or import a list from Excel.");
    }

    private void Edit(Item i)
    {
        if (i.Id == 0 && Licensing.ReadOnly)
        {
            Dialog.Inform(Ux.Owner(this), "Read-only mode", "Drabedex is in read-only mode: the trial has ended and there is no licence on this PC. Everything already here can be viewed, printed, exported and backed up. Enter a licence key to add or change anything.");
            return;
        }
        var units = Data.Units();
        // Rates come from the rates in force today, which may not include the item's saved rate.
        var rates = Data.RatesOn(Clock.Today);
        // A saved rate missing from today's list is put first, so IndexOf below always finds it,
        // at choice 0.
        if (!rates.Contains(i.Rate)) rates.Insert(0, i.Rate);
        var kinds = new[] { "Taxable", "Nil-rated", "Exempt", "Non-GST" };
        var name = Kit.Input(0, "");
        var description = Kit.Input(0, "");
        var hsn = Kit.Input(140, "");
        var price = Kit.Input(140, "");
        var cessPct = Kit.Input(90, "");
        var cessUnit = Kit.Input(110, "");
        name.Text = i.Name;
        description.Text = i.Description;
        hsn.Text = i.Hsn;
        price.Text = Money.Plain(i.Price);
        cessPct.Text = Money.Plain(i.CessPct);
        cessUnit.Text = Money.Plain(i.CessPerUnit);

        // The pill selections live in these locals; the pill callbacks update them and the save
        // callback reads them.
        var service = i.Service ? 1 : 0;
        // The pill index is cast straight back to TaxKind on save, so the kinds array order must
        // match TaxKind's numeric values.
        var kind = (int)i.Kind;
        // A unit that is unknown or empty falls back to the first unit in the list.
        var unit = Kit.Choice(units.Select(u => u.Symbol + "  " + u.Name).ToArray(), Math.Max(0, units.FindIndex(u => u.Symbol == i.Unit)), _ => { }, 200);
        var rate = Kit.Choice(rates.Select(r => Money.Plain(r) + "%").ToArray(), rates.IndexOf(i.Rate), _ => { }, 110);
        var archived = Kit.Check("Archived (hidden from lists; old documents keep it)", i.Archived);

        var panel = Kit.Stack(12,
            Kit.Field("Name, as it prints on the invoice", name),
            Kit.Field("More detail (optional, printed under the name)", description),
            Kit.Row(14, new double[] { 1, 1, 1.4 },
                Kit.Field("Goods or a service", Kit.Pills(new[] { ("Goods", 0), ("Service", 1) }, service, v => service = v)),
                Kit.Field("HSN code (goods) or SAC (services)", hsn, "2, 4, 6 or 8 digits. Drabedex has no built-in list: take the code from your accountant or the GST portal."),
                Kit.Field("Unit", unit)),
            Kit.Row(14, new double[] { 1, 1.6, 0.8 },
                Kit.Field("Default price", price),
                Kit.Field("Tax", Kit.Pills(kinds.Select((k, n) => (k, n)).ToArray(), kind, v => kind = v)),
                Kit.Field("Rate", rate)),
            Kit.Row(14, new double[] { 1, 1, 2 }, Kit.Field("Cess %", cessPct), Kit.Field("Cess per unit (₹)", cessUnit),
                Kit.T("Leave cess at 0 unless your goods carry one. Compensation cess was set to nil in 2025-26; check before using.", 11.5, Kit.Faint)),
            archived);
        FormDialog.Show(Ux.Owner(this), i.Id == 0 ? "Add an item" : "Item", panel, "Save", () =>
        {
            // The price and both cess values are parsed before anything is copied into i, so a bad
            // number returns a message and leaves the item unchanged.
            if (Money.Parse(price.Text) is not { } p) return "The price is not a number.";
            if (Money.Parse(cessPct.Text) is not { } cp || Money.Parse(cessUnit.Text) is not { } cu)
                return "The cess is not a number.";

            i.Name = name.Text;
            i.Description = description.Text.Trim();
            i.Hsn = hsn.Text;
            i.Service = service == 1;
            // If no unit is selected, the first unit is used, as on load.
            i.Unit = units[Math.Max(0, unit.SelectedIndex)].Symbol;
            i.Price = p;
            i.Kind = (TaxKind)kind;
            // Only a taxable item keeps a rate; every other kind is stored with 0, whatever the
            // rate choice shows.
            i.Rate = i.Kind == TaxKind.Taxable && rate.SelectedIndex >= 0 ? rates[rate.SelectedIndex] : 0;
            i.CessPct = cp;
            i.CessPerUnit = cu;
            i.Archived = archived.IsChecked == true;
            Data.SaveItem(i);
            return "";
        }, 800);
    }
}
