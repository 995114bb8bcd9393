/*
 * Shows the licence state and runs the licence and update actions the person starts. `Render`
 * rebuilds the status text, the detail facts and which button panel is visible from
 * `Licensing.Status`. It runs at construction, whenever `Licensing.Changed` fires, and each time
 * the page is shown. Every button action goes through `Busy`, so only one runs at a time and its
 * failures end up in the log and the note line. An update check stores its result in
 * `Licensing.PendingUpdate`, and install only acts on that stored value.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Drabedex.Core;

using Mint.Client;

namespace Drabedex.Ui;

/// <summary>
/// The licence: the trial, an activated key, read-only once the trial is over, the key for a new
/// PC and the updates period. The same <see cref="Licensing.Client"/> also installs new versions, so
/// this page is also where a download gets done: nothing updates itself and nothing runs unless the
/// person asks here.
/// </summary>
public sealed class LicencePage : PageBase
{
	/// <summary>
	/// `_note` holds the outcome of the last action, and `_detail` holds the facts about a held
	/// licence.
	/// </summary>
	private readonly TextBlock _state, _message, _detail, _note;
	private readonly TextBox _key;
	private readonly Button _activate, _buy, _check, _deactivate, _manage;
	private readonly StackPanel _keyPanel, _ownerPanel;
	private readonly TextBlock _updateText;
	private readonly Button _updateCheck, _install;
	/// <summary>
	/// Set while a `Busy` action is awaited; clicks that arrive meanwhile are dropped rather than
	/// queued.
	/// </summary>
	private bool _busy;

	public override string Title => "Licence";

	private static Button Btn(string text) => new() { Content = text, Margin = new(0, 0, 10, 0) };

	/// <summary>One row: fields and buttons side by side, properly aligned.</summary>
	private static StackPanel Line(params UIElement[] kids)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal };
		foreach (var kid in kids)
		{
			// Only framework elements carry a vertical alignment, so other elements are added
			// unchanged.
			if (kid is FrameworkElement f)
				f.VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(kid);
		}
		return row;
	}

	public LicencePage()
	{
		_state = Kit.T("", 24, bold: true);
		_message = Kit.T("", 13.5, log: true);
		_detail = Kit.T("", 12.5, Kit.Dim, log: true);
		_note = Kit.T("", 12.5, Kit.Dim, log: true);

		_key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
		_activate = Btn("Activate");
		_buy = Btn("Buy a licence");
		_check = Btn("Check licence now");
		_deactivate = Btn("Deactivate this PC");
		_manage = Btn("Manage licence online");

		_updateText = Kit.T("", 13, log: true);
		_updateCheck = Btn("Check for updates");
		_install = Btn("Download and install");

		_key.Margin = new(0, 0, 10, 0);
		_keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to unlock everything " +
			"on this PC.", 13, Kit.Dim, log: true), Line(_key, _activate, _buy));
		_ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

		_activate.Click += async (_, _) => await Activate();
		// Enter in the key box does the same as the Activate button, and `Busy` ignores it if an
		// activation is already running.
		_key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
		_buy.Click += (_, _) => Open(Licensing.StoreUrl);
		_manage.Click += (_, _) => Open(Licensing.ManageUrl);
		_check.Click += async (_, _) => await Check();
		_deactivate.Click += async (_, _) => await Deactivate();
		_updateCheck.Click += async (_, _) => await CheckUpdate();
		_install.Click += async (_, _) => await Install();

		var compare = new Table(("", 2.2, false), ("After the trial", 0.8, false), ("Licensed", 0.8, false));
		// The colour callback makes column 2 always good, column 0 the normal foreground, and
		// column 1 dim from row index 3 on (the "No" rows), otherwise good; for example, row 3,
		// column 1 comes out dim.
		compare.SetRows([["Opening, searching, printing and exporting every existing document", "Yes", "Yes"],
				["Running and exporting every report", "Yes", "Yes"],
				["Backup, restore and \"export everything\"", "Yes", "Yes"],
				["Creating and finalising documents", "No", "Yes"],
				["Recording payments", "No", "Yes"],
				["Adding and editing customers and items", "No", "Yes"],
				["Recurring drafts", "No", "Yes"]],
			(r, c) => c switch { 2 => Kit.Good, 0 => Kit.Fg, _ when r >= 3 => Kit.Dim, _ => Kit.Good },
			"Nothing to show yet.");

		Content = Kit.Stack(14,
			Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
			Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
			Kit.Titled("What a licence includes", Kit.Stack(12, compare,
				Kit.T("A licence is a one-time purchase for one PC and covers every version released in the " +
					"following 12 months. The version you have keeps working after that. During the trial " +
					"everything works and nothing you make carries a watermark. After the trial Drabedex is " +
					"read-only: your records are never locked away, and this holds with no internet connection.",
					12, Kit.Faint, log: true))),
			Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install)))
		);
		_updateText.Text = $"You have version {Licensing.Version}.";
		// The install button stays hidden until `ShowPendingUpdate` finds a pending update.
		_install.Visibility = Visibility.Collapsed;

		// Any licence change raised elsewhere redraws this page straight away.
		Licensing.Changed += Render;
		Render();
	}

	/// <summary>Re-read the status every time the page comes forward, so a change made elsewhere shows.</summary>
	public override void Shown()
	{
		// The last action's note is cleared before `Render`, which collapses the note when its
		// text is empty, so an old message does not come back on a later visit.
		_note.Text = "";
		Render();
		ShowPendingUpdate();
	}

	private void Render()
	{
		var s = Licensing.Status;
		_state.Text = Licensing.ShortLabel(s);
		// Licensed shows the good colour; otherwise the accent colour when `Licensing.Full` is
		// true, and the watch colour when it is not.
		_state.Foreground = s.State == LicenceState.Licensed ? Kit.Good :
							Licensing.Full ? Kit.Accent : Kit.Watch;
		// Trial and ReadOnly use fixed wording, and every other state shows the status's own
		// message.
		_message.Text = s.State switch
		{
			LicenceState.Trial => "Everything works during the trial, and nothing you make carries a watermark. " +
				"After it ends Drabedex becomes read-only until a licence key is entered: you can still " +
				"open, print and export everything, run every report and back up.",
			LicenceState.ReadOnly => "Drabedex is in read-only mode: the trial has ended and there is no licence on " +
				"this PC. Everything already here can be viewed, printed, exported and backed up. " +
				"Enter a licence key to add or change anything.",
			_ => s.Message
		};

		// The durable facts about a held licence, said without repeating the sentence above.
		var facts = new List<string>();
		if (s.Licence is { } l)
		{
			facts.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
			// A missing offline limit is reported as working offline indefinitely.
			facts.Add(l.OfflineUntil is { } off
				? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; " +
				  "it re-checks by itself when it can."
				: "Works without reaching the licence server indefinitely.");
		}
		if (s.LicenceFileRejected)
			facts.Add("A licence file on this PC was not genuine and was ignored.");
		_detail.Text = string.Join(" ", facts);
		// With no facts the detail line is collapsed, so no empty gap shows.
		_detail.Visibility = facts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

		// Exactly one panel is visible: the key entry when no licence is held, and the owner
		// buttons when one is.
		var owner = s.Licence != null;
		_keyPanel.Visibility = owner ? Visibility.Collapsed : Visibility.Visible;
		_ownerPanel.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
		_note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private void Say(string text, bool problem = false)
	{
		_note.Text = text;
		_note.Foreground = problem ? Kit.Bad : Kit.Good;
		_note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private static void Open(string url)
	{
		// Shell execution hands the link to the system's default handler; the returned process
		// handle is disposed at once, and failures are only logged.
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
		catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
	}

	private async Task Busy(Func<Task> action)
	{
		// This re-entrancy guard is why a double click starts one action, not two.
		if (_busy) return;
		_busy = true;
		// Any exception is logged in full and shown as a problem note; `finally` resets the flag
		// so later clicks still work.
		try { await action(); }
		catch (Exception ex) { Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message, true); }
		finally { _busy = false; }
	}

	private Task Activate() => Busy(async () =>
	{
		var key = _key.Text.Trim();
		// An empty key after trimming gives an error note and never reaches the server.
		if (key == "") { Say("Enter your licence key first.", true); return; }
		Say("");
		var r = await Licensing.Client.ActivateAsync(key);
		// The key is cleared only on success, so a mistyped key stays in the box to be corrected.
		if (r.Success) _key.Clear();
		// The returned status is applied whether activation succeeded or failed.
		Licensing.Set(r.Status);
		Say(r.Success ? "Activated. Thank you." : r.Message, problem: !r.Success);
	});

	private Task Check() => Busy(async () =>
	{
		// Other outcomes leave the note as it was.
		var r = await Licensing.Client.RefreshAsync(force: true);
		Licensing.Set(r.Status);
		switch (r.Outcome)
		{
			case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
			case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
			case CheckOutcome.Rejected: Say(r.Status.Message, true); break;
		}
	});

	private Task Deactivate() => Busy(async () =>
	{
		// Cancelling the confirmation returns before any server call.
		if (MessageBox.Show(Window.GetWindow(this),
			"Deactivate this PC so the licence can be used on another one?", "Drabedex", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
		var ok = await Licensing.Client.DeactivateAsync();
		// The status is reloaded from this PC before it is applied, so the page reflects what
		// stayed stored even when the server was unreachable.
		Licensing.Reload();
		Licensing.Set(Licensing.Status);
		Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
			   : "The licence server could not be reached, so this PC is still activated.", !ok);
	});

	// ---- updates ----

	private void ShowPendingUpdate()
	{
		// With nothing pending, the version text is left as it stands.
		var u = Licensing.PendingUpdate;
		if (u == null) return;
		// The size is in bytes, so 15,728,640 shows as 15.0 MB; `TrimEnd` drops the trailing
		// newline when the notes are empty.
		_updateText.Text = $"Version {u.Version} is available ({u.Size / (1024.0 * 1024):0.0} MB). " +
			$"You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
		_install.Visibility = Visibility.Visible;
	}

	private Task CheckUpdate() => Busy(async () =>
	{
		// The pending update and install button are cleared first, so a failed check leaves
		// nothing stale to install.
		_install.Visibility = Visibility.Collapsed;
		Licensing.PendingUpdate = null;
		// Verification and unreachable failures are reported on the update line; any other
		// exception falls through to `Busy`.
		try
		{
			var r = await Licensing.Client.CheckForUpdateAsync();
			Licensing.PendingUpdate = r.Update;
			// A non-null update is offered; otherwise a version the licence no longer covers
			// points to renewal, and the last case reports up to date.
			if (r.Update != null) ShowPendingUpdate();
			else if (!r.Entitled)
				_updateText.Text = $"Version {r.LatestVersion} is out, but your licence's update period has ended. " +
					$"Renew at {r.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
			else _updateText.Text = $"You have the latest version ({Licensing.Version}).";
		}
		catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
		catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
	});

	private Task Install() => Busy(async () =>
	{
		// Install acts only on the update found by the last check, never on a fresh lookup.
		if (Licensing.PendingUpdate is not { } update) return;
		try
		{
			// Progress on the same line; nothing here starts until the whole file has arrived and checked out.
			var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
			var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
			_updateText.Text = "Verified. Installing…";
			// The installer is launched with silent switches and the app then quits; each caught
			// failure says nothing was installed.
			Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
			App.QuitForUpdate();
		}
		catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
		catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
		catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
	});
}
