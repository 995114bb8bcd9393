/*
 * Builds the backup page from scratch on each Refresh, reading the current settings, backup folder
 * and last backup time from Session.Data. Button handlers either write a setting through
 * Data.Change or call into Backup, Exchange or Lock, and most of them finish with Invalidate and
 * Catch. Both restore buttons funnel into Restore, which inspects the chosen file before asking
 * for confirmation. Work sets the wait cursor around the long synchronous export and
 * integrity-check calls.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Drabedex.Core;

namespace Drabedex.Ui;

public sealed class BackupPage : PageBase
{
    public override string Title => "Backup";

    /// <summary>
    /// Expression-bodied, so each use reads Session.Data afresh; handlers created in an earlier
    /// Refresh still reach the current database.
    /// </summary>
    static Db Data => Session.Data;

    public override void Shown() => Invalidate();

    public override void Refresh()
    {
        // Taken once per build and captured by every handler below, so each dialog is parented to
        // the same owner.
        var owner = Ux.Owner(this);
        Settings s = Data.LoadSettings();
        // The folder is captured here; the Open handler keeps using this value until the page is
        // built again.
        string dir = Backup.Dir(Data);
        long last = Backup.LastAt(Data);
        // A stored time of 0 means no backup has been made yet; the colour comes from Overdue, not
        // from whether a time exists.
        TextBlock status = Kit.T(last == 0 ? "No backup has been made yet." : $"Last backup: {Fmt.Local(last):d MMM yyyy, HH:mm}", 15, Backup.Overdue(Data) ? Kit.Watch : Kit.Good, true);
        var run = new Button { Content = "Back up now" };
        run.Click += (_, _) =>
        {
            string? made = null;
            // made is only set inside the lambda, so it is read only when Try reports success.
            if (Ux.Try(owner, () => made = Backup.Run(Data, null, true)))
            {
                Kit.Say("Backup written: " + made, false);
                Invalidate();
                Catch();
            }
        };
        var change = Kit.Ghost("Change the folder");
        change.Click += (_, _) =>
        {
            var chosen = Kit.AskFolders("Where backups are kept", false);
            // Matches only a non-null array with at least one entry; a cancelled or empty pick
            // changes nothing.
            if (chosen is { Length: >= 1 })
            {
                string path = chosen[0];
                Data.Change(x => x.BackupDir = path);
                Invalidate();
                Catch();
            }
        };
        var open = Kit.Ghost("Open the folder");
        // Creating the folder first lets a configured but not yet created folder still be opened;
        // if it already exists, the call leaves it as it is.
        open.Click += (_, _) => { Directory.CreateDirectory(dir); Kit.OpenPath(dir); };
        var auto = Kit.Check("Back up automatically once a day, when Drabedex is open", s.AutoBackup);
        // IsChecked is a nullable bool; comparing with true stores false for both unchecked and
        // null.
        auto.Click += (_, _) => Data.Change(x => x.AutoBackup = auto.IsChecked == true);
        // IndexOf gives -1 for a stored count outside the five options, and Math.Max turns that
        // into index 0, so "7" is shown. Nothing is saved until the user picks. Example:
        // BackupKeep 30 gives index 2, and picking index 4 stores 120.
        var keep = Kit.Choice(["7", "14", "30", "60", "120"], Math.Max(0, Array.IndexOf(new[] { 7, 14, 30, 60, 120 }, s.BackupKeep)), i => Data.Change(x => x.BackupKeep = new[] { 7, 14, 30, 60, 120 }[i]), 80);
        var list = new DataList(("Made", 1.2, false), ("Holds", 1.6, false), ("Size", 0.6, true), ("File", 2.4, false));
        List<FileInfo> found = Backup.List(dir);
        // Only the first 60 files become rows. Each row's key is the file's full path, which the
        // Restore button reads back through list.Selected.
        list.SetRows(found.Take(60).Select(f =>
        {
            // Each listed file is opened to count what it holds; a null result is shown as "Not
            // readable" instead of failing the list.
            var inside = Db.Inspect(f.FullName);
            // Integer division rounds down, so a 1,500-byte file shows as 1 KB and anything under
            // 1,024 bytes as 0 KB.
            return ((object)f.FullName, new[] { f.LastWriteTime.ToString("d MMM yyyy, HH:mm"), inside is { } i ? Fmt.Count(i.Businesses, "business", "businesses") + ", " + Fmt.Count(i.Docs, "document", "documents") : "Not readable", $"{f.Length / 1024:N0} KB", f.Name });
        }), null, "No backups in this folder yet.");
        list.MaxHeight = 280;
        var restore = Kit.Ghost("Restore the selected backup");
        restore.Click += (_, _) => { if (list.Selected is string picked) Restore(picked); else Kit.Say("Pick a backup in the list first.", true); };
        var fromFile = Kit.Ghost("Restore from another file");
        fromFile.Click += (_, _) => { if (Ux.AskOpen("Drabedex backup (*.db)|*.db") is { } chosen) Restore(chosen); };
        var export = new Button { Content = "Export everything to Excel" };
        export.Click += (_, _) =>
        {
            Business? b = Session.Business;
            if (b == null) { Kit.Say("There is no business to export yet.", true); return; }
            // The suggested file name combines the open business's name with today's date.
            var file = Ux.AskSave($"{b.Name} - everything {Clock.Today:yyyy-MM-dd}.xlsx", Ux.XlsxFilter, ".xlsx");
            if (file == null) return;
            if (Ux.Try(owner, () => Exchange.ExportEverything(Data, b.Id, file))) { Kit.Say("Saved " + file); Kit.Reveal(file); }
        };
        var pdfs = Kit.Ghost("All documents as PDFs");
        pdfs.Click += (_, _) =>
        {
            Business? b = Session.Business;
            if (b == null) { Kit.Say("There is no business to export yet.", true); return; }
            var folders = Kit.AskFolders("Folder for the PDFs", false);
            if (folders is not { Length: >= 1 }) return;
            string target = folders[0];
            int count = 0;
            Work(true);
            // The PDFs go into a subfolder named after the business inside the chosen folder; the
            // same path is built again below to open it.
            bool done = Ux.Try(owner, () => count = Exchange.ExportAllPdfs(Data, b.Id, Path.Combine(target, Exchange.SafeName(b.Name) + " documents")));
            // The cursor is reset straight after the call, whatever done turns out to be.
            Work(false);
            if (done) { Kit.Say(Fmt.Count(count, "PDF", "PDFs") + " written."); Kit.OpenPath(Path.Combine(target, Exchange.SafeName(b.Name) + " documents")); }
        };
        var pass = Kit.Ghost(Lock.IsSet(Data) ? "Change or remove the password" : "Set a password to open Drabedex");
        pass.Click += (_, _) =>
        {
            // When a password is set, it must be entered correctly before it can be changed or
            // removed; cancelling returns null and stops.
            if (Lock.IsSet(Data))
            {
                string? existing = PasswordDialog.Ask(owner, "Current password", "Type the current password first.", "", "Continue");
                if (existing == null) return;
                if (!Lock.Matches(Data, existing)) { Dialog.Inform(owner, "Not the password", "That is not the current password. Nothing was changed."); return; }
            }
            PasswordBox first = Kit.Secret(), second = Kit.Secret();
            var box = Kit.Stack(12, Kit.T("Drabedex will ask for this password each time it opens. Leave both boxes empty to remove the password. It keeps a passer-by out of the app; it does not encrypt the data file, and a forgotten password cannot be recovered, so write it down somewhere safe.", 13, Kit.Dim), Kit.Field("New password", first), Kit.Field("The same again", second));
            FormDialog.Show(owner, "Password to open Drabedex", box, "Save", () =>
            {
                // Returning a non-empty string rejects the input with that message; returning ""
                // accepts it.
                if (first.Password != second.Password) return "The two do not match.";
                // Lengths 1 to 5 are refused. Length 0 is allowed and means remove the password.
                if (first.Password.Length is > 0 and < 6) return "Use at least 6 characters.";
                if (first.Password.Length == 0) Lock.Clear(Data);
                else Lock.Set(Data, first.Password);
                return "";
            }, 560);
            // The button caption is chosen when the page is built, so it needs a rebuild to
            // reflect a password that was just set or removed.
            Invalidate();
            Catch();
        };
        var check = Kit.Ghost("Check the data file now");
        check.Click += (_, _) =>
        {
            Work(true);
            // An answer of exactly "ok" means sound; any other text is shown to the user as the
            // problem.
            string answer = Data.Check(true);
            Work(false);
            Dialog.Inform(owner, answer == "ok" ? "The data file is sound" : "A problem was found", answer == "ok" ? "SQLite's full integrity check found nothing wrong." : answer + "\n\nMake a copy of the data folder, then restore your latest backup.");
        };
        var folder = Kit.Ghost("Open the data folder");
        folder.Click += (_, _) => Kit.OpenPath(Paths.DataDir);
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(10, status, Kit.T("Backups are kept in " + dir, 12.5, Kit.Dim), Kit.Inline(10, run, change, open),
                Kit.Inline(10, auto, Kit.T("Keep the newest", 12.5, Kit.Dim), keep),
                Kit.T("A backup is one file with every business in it. Keep the folder on another drive or a synced folder if you can: a backup on the same disk does not survive the disk. Backup, restore and export always work, with or without a licence.", 12, Kit.Faint)), 16),
            Kit.Titled("Restore", Kit.Stack(10, list, Kit.Inline(10, restore, fromFile))),
            Kit.Titled("Take your records with you", Kit.Stack(10,
                Kit.Inline(10, export, pdfs),
                Kit.T("\"Everything\" is one workbook for the business that is open: customers, items, every document and every line, payments and the log. Both work at any time, in read-only mode too.", 12, Kit.Faint))),
            Kit.Titled("Safety", Kit.Stack(10, Kit.Inline(10, pass, check, folder), Kit.T("Drabedex checks its data file every time it starts, and every save is written so that a power cut cannot leave it half done.", 12, Kit.Faint))));
    }

    /// <summary>
    /// Refuses a file that Inspect cannot read before any confirmation. After the user agrees,
    /// Backup.Restore returns the path of the copy saved from the current data, and that path is
    /// shown.
    /// </summary>
    void Restore(string file)
    {
        var owner = Ux.Owner(this);
        var inside = Db.Inspect(file);
        if (inside == null) { Dialog.Inform(owner, "Not a Drabedex backup", "That file is not a Drabedex backup, or it is damaged. Nothing has been changed."); return; }
        if (!Dialog.Confirm(owner, "Restore this backup?", $"Everything in Drabedex now will be replaced by what is in this backup ({Fmt.Count(inside.Value.Businesses, "business", "businesses")}, {Fmt.Count(inside.Value.Docs, "document", "documents")}). The data as it is now is first saved beside the data file, so this can itself be undone.", "Restore")) return;
        string? safety = null;
        if (!Ux.Try(owner, () => safety = Backup.Restore(Data, file))) return;
        Dialog.Inform(owner, "Restored", "The backup has been restored. What was there before was kept as:\n" + safety);
        Invalidate();
        Catch();
    }

    /// <summary>
    /// A null override returns the cursor to whatever each control normally shows.
    /// </summary>
    internal static void Work(bool busy) => Mouse.OverrideCursor = busy ? Cursors.Wait : null;
}
