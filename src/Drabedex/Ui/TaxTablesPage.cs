using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>GST rates, cess, thresholds and the state-code table. Each row carries its own
/// from-date so a new rate on 22 September 2025 or 1 April 2026 is just a new row, not a new
/// release of the programme.</summary>
public sealed class TaxTablesPage : PageBase
{
    static Db Data => Session.Data;
    public override string Title => "Tax tables";

    /// <summary>
    /// On any data change the page is marked stale. If the page is on screen, Catch is queued on
    /// the dispatcher instead of running inside the change.
    /// </summary>
    public TaxTablesPage() => Data.Changed += () => { Invalidate(); if (Parent is not null) Dispatcher.BeginInvoke(Catch); };
    /// <summary>
    /// Each showing rebuilds the page from current data.
    /// </summary>
    public override void Shown() => Invalidate();

    /// <summary>
    /// The whole page is built from fresh lists each time. The double-click handlers look rows up
    /// in these lists, so they see the data as of this build.
    /// </summary>
    public override void Refresh()
    {
        var owner = Ux.Owner(this);

        var rates = Data.AllRates();
        var rateList = new DataList(("Rate", 0.6, true), ("In force from", 1.0, false), ("Until", 1.0, false), ("Note", 4.0, false));
        // A rate with no end date shows a blank "Until", meaning it is still in force.
        rateList.SetRows(rates.Select(r => ((object)r.Id, new[] { Money.Plain(r.Rate) + "%", Ux.Show(r.From), r.To == null ? "" : Ux.Show(r.To), r.Note })));
        rateList.Activated += id => EditRate(rates.First(r => r.Id == (long)id));
        // Id 0 means adding. A new rate starts today with no end.
        var addRate = Writers.Mark(Kit.Ghost("Add a rate")); addRate.Click += (_, _) => EditRate(new TaxRate(0, 0m, Clock.Today, null, ""));
        var removeRate = Writers.Mark(Kit.Ghost("Remove the selected rate"));
        // This needs a selected row whose tag is a rate Id, and nothing happens otherwise. A
        // failing delete is reported rather than thrown.
        removeRate.Click += (_, _) => { if (rateList.Selected is long id && Dialog.Confirm(owner, "Remove this rate?", "It will no longer be offered on new documents. Finalised documents keep the rate they were issued with.", "Remove")) Ux.Try(owner, () => Data.DeleteRate(id)); };

        var cess = Data.AllCess();
        var cessList = new DataList(("Cess", 2.0, false), ("% of value", 0.8, true), ("₹ per unit", 0.8, true), ("In force from", 1.0, false), ("Until", 1.0, false));
        // The empty text shows only when there are no cess rows.
        cessList.SetRows(cess.Select(c => ((object)c.Id, new[] { c.Name, Money.Plain(c.Pct), Money.Plain(c.PerUnit), Ux.Show(c.From), Ux.Show(c.To) })), null,
            "No cess is set up. Compensation cess was set to nil in September 2025 and February 2026.");
        cessList.Activated += id => EditCess(cess.First(c => c.Id == (long)id));
        var addCess = Writers.Mark(Kit.Ghost("Add a cess"));
        addCess.Click += (_, _) => EditCess(new CessRate(0, "", 0m, 0m, Clock.Today, null));

        /* thresholds */
        var thresholds = Data.AllThresholds();
        var thresholdList = new DataList(("Value", 1.0, true), ("In force from", 0.9, false), ("What it is", 5.0, false));
        // Numeric values are shown formatted; anything else shows as stored.
        thresholdList.SetRows(thresholds.Select(t => ((object)t.Id, new[] { Money.Parse(t.Value) is { } n ? Money.Number(n) : t.Value, Ux.Show(t.From), t.Note })));
        thresholdList.Activated += id => EditThreshold(thresholds.First(x => x.Id == (long)id));

        /* state codes */
        var states = Data.States(all: true);
        var stateList = new DataList(("Code", 0.4, false), ("State or union territory", 3.0, false), ("Its half of the tax", 1.0, false), ("", 1.4, false));
        // States are keyed and sorted by their code, and non-selectable ones stay listed.
        stateList.SetRows(states.OrderBy(s => s.Code).Select(s => ((object)s.Code, new[] { s.Code, s.Name, s.UnionTerritory ? "UTGST" : "SGST", s.Selectable ? "" : "Only for old GSTINs" })));
        stateList.MaxHeight = 320;
        stateList.Activated += code => EditState(states.First(s => s.Code == (string)code), false);
        var addState = Writers.Mark(Kit.Ghost("Add a state code"));
        // A new state has no code yet, is not a union territory, is selectable, and starts from
        // today.
        addState.Click += (_, _) => EditState(new StateCode("", "", false, true, Clock.Today), true);

        Content = Kit.Stack(14,
            Kit.Card(Kit.T("GST rates, cess, state codes and thresholds change from time to time. They are kept here, each with the date it applies from, " +
                "so that a change in the law is an edit on this page and not a new version of Drabedex. " +
                "The values Drabedex came with were checked in October 2026; you are responsible for keeping them right. Double-click a row to change it.", 13, Kit.Dim), 16),
            Kit.Titled("GST rates", Kit.Stack(10,
                rateList,
                Kit.Inline(10, addRate, removeRate))),
            Kit.Titled("Cess", Kit.Stack(10, cessList, addCess)),
            Kit.Titled("Thresholds", thresholdList),
            Kit.Titled("State and union territory codes", Kit.Stack(10, stateList, addState)));

        void EditRate(TaxRate r)
        {
            var rate = Kit.Input(90);
            var from = Kit.Input(120);
            var to = Kit.Input(120);
            var note = Kit.Input();
            rate.Text = Money.Plain(r.Rate);
            from.Text = Ux.Show(r.From);
            to.Text = Ux.Show(r.To);
            note.Text = r.Note;
            var body = Kit.Stack(12,
                Kit.Row(14, new[] { .7, 1.0, 1 }, Kit.Field("Rate %", rate), Kit.Field("In force from", from), Kit.Field("Until (blank if still in force)", to)),
                Kit.Field("Note", note),
                Kit.T("A rate can be chosen on documents dated within these dates. To end a rate, give it a last day; to bring in a new one, add it with its first day. Documents already finalised are never changed.", 12, Kit.Faint));
            FormDialog.Show(owner, r.Id == 0 ? "Add a tax rate" : "Tax rate", body, "Save", () =>
            {
                if (Money.Parse(rate.Text) is not { } percent) return "The rate is a number, such as 18.";
                if (Ux.Date(from.Text) is not { } d) return "Type the first day as 22-09-2025.";
                // A blank last day means open-ended. Text that is not a date is refused on the
                // next line.
                var t = to.Text.Trim().Length == 0 ? null : Ux.Date(to.Text);
                if (to.Text.Trim().Length > 0 && t is null) return "Type the last day as 31-03-2027, or leave it blank.";
                // An existing rate keeps its Id and is overwritten, while Id 0 adds a new one.
                Data.SaveRate(new TaxRate(r.Id, percent, d, t, note.Text.Trim()));
                return "";
            }, 620);
        }

        void EditCess(CessRate c)
        {
            var name = Kit.Input();
            var pct = Kit.Input(90);
            var unit = Kit.Input(90);
            var from = Kit.Input(120);
            var to = Kit.Input(120);
            name.Text = c.Name;
            pct.Text = Money.Plain(c.Pct);
            unit.Text = Money.Plain(c.PerUnit);
            from.Text = Ux.Show(c.From);
            to.Text = Ux.Show(c.To);
            var body = Kit.Stack(12,
                Kit.Field("What it is charged on", name),
                Kit.Row(new[] { Kit.Field("% of taxable value", pct), Kit.Field("₹ per unit", unit), Kit.Field("In force from", from), Kit.Field("Until", to) }),
                Kit.T("This table is your reference. The cess actually charged is the one set on each item.", 12, Kit.Faint));
            FormDialog.Show(owner, "Cess", body, "Save", () =>
            {
                // Both amounts must be numbers, and 0 is accepted for either.
                if (Money.Parse(pct.Text) is not { } p || Money.Parse(unit.Text) is not { } u) return "The cess is a number.";
                if (Ux.Date(from.Text) is not { } d) return "Type the first day as 22-09-2025.";
                if (to.Text.Trim().Length > 0 && Ux.Date(to.Text) is null) return "Type the last day as 31-03-2027, or leave it blank.";
                // A blank "Until" saves no end date.
                Data.SaveCess(new CessRate(c.Id, name.Text, p, u, d, to.Text.Trim().Length == 0 ? null : Ux.Date(to.Text)));
                return "";
            }, 680);
        }

        void EditThreshold(Threshold t)
        {
            var value = Kit.Input(160);
            var from = Kit.Input(120);
            var note = Kit.Input();
            value.Text = t.Value;
            // The date starts at today rather than the old row's date, since saving adds a new
            // row.
            from.Text = Ux.Show(Clock.Today);
            note.Text = t.Note;
            var body = Kit.Stack(12,
                Kit.T(t.Note, 13, Kit.Dim),
                Kit.Row(14, new[] { 1.0, 1 }, Kit.Field("New value", value), Kit.Field("In force from", from)),
                Kit.Field("Note (say where the new figure comes from)", note),
                Kit.T("The new value is added beside the old one and applies from its date; the old value still applies to earlier dates.", 12, Kit.Faint));
            FormDialog.Show(owner, "Change a threshold", body, "Save", () =>
            {
                // The value is not checked, so any text is stored; only numeric text shows
                // formatted in the list.
                if (Ux.Date(from.Text) is not { } d) return "Type the date as 01-04-2027.";
                // Id 0 always adds a row under the same key, so the old value still applies to
                // dates before the new one.
                Data.SaveThreshold(new Threshold(0, t.Key, value.Text, d, note.Text.Trim()));
                return "";
            }, 640);
        }

        void EditState(StateCode s, bool isNew)
        {
            var code = Kit.Input(70);
            var name = Kit.Input();
            code.Text = s.Code;
            name.Text = s.Name;
            // The code can be set only for a new state, because it is the key rows are found by.
            code.IsEnabled = isNew;
            var ut = Kit.Check("A union territory without its own legislature (its half of the tax is called UTGST)", s.UnionTerritory);
            var selectable = Kit.Check("Can be chosen on new documents", s.Selectable);
            var body = Kit.Stack(12,
                Kit.Row(14, new[] { 0.4, 3 }, Kit.Field("Code", code), Kit.Field("Name", name)),
                ut,
                selectable);
            FormDialog.Show(owner, isNew ? "Add a state code" : "State code", body, "Save", () =>
            {
                // An existing state keeps its own from-date, and a new one starts today. Code and
                // name are not checked.
                Data.SaveState(new StateCode(code.Text.Trim(), name.Text, ut.IsChecked == true, selectable.IsChecked == true, isNew ? Clock.Today : s.From));
                return "";
            }, 620);
        }
    }
}
