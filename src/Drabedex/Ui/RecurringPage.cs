/*
 * Lists the recurring invoice schedules from Data.Recurrings and acts on the selected one. Pause
 * flips Active and saves it, Stop deletes the schedule after confirmation, and Prepare calls
 * Data.PrepareRecurring and reports how many drafts it made. Rows are keyed by schedule Id, which
 * the handlers read back through list.Selected.
 */
using System.Windows.Controls;
using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>
/// Invoices that are the same every month. Drabedex prepares each one as a draft when it is
/// next opened.
/// </summary>
public sealed class RecurringPage : BookPage
{
    public override string Title => "Recurring";

    protected override void Fill()
    {
        var b = B!;
        var list = new DataList([("For", 2.4, false), ("How often", 1, false), ("Next draft on", 1, false), ("", .8, false)]);
        var all = Data.Recurrings(b.Id);
        // Every is shown with its first letter capitalised; this indexes Every[0], so an empty
        // Every would throw.
        list.SetRows(all.Select(x => ((object)x.Id, new[]
        {
            x.Label, char.ToUpper(x.Every[0]) + x.Every[1..], Ux.Show(x.NextDate), x.Active ? "" : "Paused",
        })), (c, _) => c == 3 ? Kit.Watch : null, "Nothing repeats yet. Open a finalised invoice and choose \"Repeat on a schedule\".");
        list.MaxHeight = 420;

        var pause = Writers.Mark(Kit.Ghost("Pause or resume"));
        pause.Click += (_, _) =>
        {
            // The lookup uses the snapshot taken when the page was filled, and Equals compares the
            // boxed Selected key with the Id.
            if (all.FirstOrDefault(d => Equals(d.Id, list.Selected)) is not { } x)
            { Kit.Say("Pick one in the list first.", true); return; }
            x.Active = !x.Active;
            Ux.Try(Ux.Owner(this), () => Data.SaveRecurring(x));
        };
        var stop = Writers.Mark(Kit.Ghost("Stop repeating"));
        stop.Click += (_, _) =>
        {
            // Only a long key counts as a selection here, unlike the Equals lookup used by Pause.
            if (list.Selected is not long id) { Kit.Say("Pick one in the list first.", true); return; }
            if (Dialog.Confirm(Ux.Owner(this), "Stop repeating?",
                "No more drafts will be prepared. Drafts and invoices already made stay as they are.", "Stop"))
                Ux.Try(Ux.Owner(this), () => Data.DeleteRecurring(id));
        };
        var run = Writers.Mark(new Button { Content = "Prepare the drafts that are due" });
        run.Click += (_, _) =>
        {
            int made = 0;
            // made is assigned inside the lambda, and the message appears only when Ux.Try reports
            // that the call succeeded; Fmt.Count picks "draft" or "drafts".
            if (Ux.Try(Ux.Owner(this), () => made = Data.PrepareRecurring(b.Id)))
                Kit.Say(made == 0 ? "No draft is due yet." : Fmt.Count(made, "draft", "drafts") + " prepared. Find them under Documents, Drafts.", false);
        };

        Content = Kit.Stack(14,
            Kit.Titled("Invoices that repeat", Kit.Stack(12, list, Kit.Inline(10, run, pause, stop))),
            Kit.T("On each date Drabedex prepares a draft copy of the invoice when it is next opened. A draft has no number and is not issued until you have looked it over and finalised it. While Drabedex is read-only no drafts are prepared.", 12, Kit.Faint, wrap: true));
    }
}
