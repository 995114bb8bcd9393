/*
 * Base for bookkeeping pages. Every page subscribes to both business changes and data changes,
 * which mark it stale, and only a page with a parent also queues `Catch` on the dispatcher.
 * `Refresh` is sealed: with no business set up it shows a welcome card with a setup button, and
 * otherwise it stores the current business in `B` and hands off to the subclass's `Fill`.
 */
using System.Windows;
using System.Windows.Controls;

using Drabedex.Core;

namespace Drabedex.Ui;

/// <summary>Everything a bookkeeping page shares.</summary>
public abstract class BookPage : PageBase
{
	protected Business? B;
	protected static Db Data => Session.Data;

	protected abstract void Fill();

	protected BookPage()
	{
		Session.BusinessChanged += Stale;
		Data.Changed += Stale;
	}

	private void Stale()
	{
		Invalidate();
		// Only redraw the page actually on screen.
		if (Parent != null) Dispatcher.BeginInvoke(new Action(Catch));
	}

	public override void Shown() => Invalidate();

	public sealed override void Refresh()
	{
		// `B` is re-read on every refresh, so `Fill` always sees the business that is current at
		// that moment.
		B = Session.Business;
		if (B == null)
		{
			var setup = Writers.Mark(new Button { Content = "Set up my business", HorizontalAlignment = HorizontalAlignment.Left });
			setup.Click += (_, _) =>
			{
				// The page only navigates to the dashboard when the setup dialog returns true; a
				// cancelled setup leaves the welcome card in place.
				if (SetupDialog.Run(Ux.Owner(this)))
					Kit.Navigate?.Invoke("Dashboard");
			};
			Content = Kit.Card(Kit.Stack(12,
				Kit.T("Welcome to Drabedex", 20, bold: true),
				Kit.T("Enter your business once, keep a list of customers and items, and make GST invoices as " +
					"PDFs in under a minute. Everything stays on this PC.", 13, Kit.Dim, log: true),
				setup), 24);
			return;
		}
		Fill();
	}
}
