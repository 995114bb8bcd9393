namespace Drabedex.Core;

/// <summary>Where backups live, how often they are taken, and putting one back.</summary>
public static class Backup
{
    /// <summary>A backup every day; anything older triggers one on launch.</summary>
    private const long DueSeconds = 86_400;

    /// <summary>Past a week the dashboard starts saying so out loud.</summary>
    private const long OverdueSeconds = 7 * 86_400;

    /// <summary>The folder used until the owner chooses one — inside their Documents.</summary>
    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Drabedex Backups");

    /// <summary>The folder backups go to — the one chosen in Settings, or the default.</summary>
    public static string Dir(Db db)
    {
        var chosen = db.LoadSettings().BackupDir;
        // An empty setting means no folder has been chosen, so backups go to the default.
        return string.IsNullOrEmpty(chosen) ? DefaultDir : chosen;
    }

    /// <summary>
    ///     Copies the whole database to a new file in <paramref name="dir" />, keeps the
    ///     newest backups and deletes the rest.
    /// </summary>
    /// <remarks>
    ///     Goes through SQLite, so the copy is consistent — the app can be working in the
    ///     file while this runs.
    /// </remarks>
    public static string Run(Db db, string? dir = null, bool rotate = true)
    {
        dir ??= Dir(db);
        Directory.CreateDirectory(dir);

        // Names are stamped to the second, so two runs in the same second collide. The loop adds
        // -2, -3… until the name is free.
        var file = Path.Combine(dir, $"drabedex-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        var tries = 2;
        while (File.Exists(file))
            file = Path.Combine(dir, $"drabedex-backup-{DateTime.Now:yyyyMMdd-HHmmss}-{tries++}.db");

        // The copy is written under a ".part" name. That name does not match
        // "drabedex-backup-*.db", so List and Rotate never see a half-written or unchecked file.
        var part = file + ".part";
        db.BackupTo(part);
        // A backup the software cannot open back is no backup at all. Finding that out
        // the day a business needs it is too late.
        if (Db.Inspect(part) is null)
        {
            // Remove the unreadable copy so it is not mistaken for a backup later.
            File.Delete(part);
            throw new IOException(
                "The backup that was written could not be read back, so it was discarded. " +
                "Check the disk or choose another folder.");
        }

        // The real name appears only after the copy has been read back.
        File.Move(part, file);
        // Recorded before rotating, so a failed delete cannot leave the backup time unrecorded.
        db.SetState("backup_at", Fmt.Now.ToString());
        db.SetState("backup_last", file);
        // At least one is kept, so a BackupKeep of 0 or less cannot empty the folder.
        if (rotate) Rotate(dir, Math.Max(1, db.LoadSettings().BackupKeep));
        Log.Write("Backup written.");
        return file;
    }

    /// <summary>Deletes every backup in the folder past the newest <paramref name="keep" />.</summary>
    private static void Rotate(string dir, int keep)
    {
        // The list is newest first, so skipping keep leaves the newest. With keep 14 and 16 files,
        // the two oldest go.
        foreach (var old in List(dir).Skip(keep))
        {
            try { File.Delete(old.FullName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still in use by whatever copies it somewhere — the next run gets it.
            }
        }
    }

    /// <summary>Every backup in the folder, newest first.</summary>
    public static List<FileInfo> List(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        return new DirectoryInfo(dir)
            .GetFiles("drabedex-backup-*.db")
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Unix time of the newest backup, or 0 if there has never been one.</summary>
    /// <remarks>Recorded in the state table rather than read from the folder, so a backup moved or renamed by the owner still counts.</remarks>
    public static long LastAt(Db db) =>
        long.TryParse(db.GetState("backup_at"), out var at) ? at : 0;

    /// <summary>True when the newest backup is more than a day old and the owner wants them taken automatically.</summary>
    public static bool Due(Db db) =>
        db.LoadSettings().AutoBackup && Fmt.Now - LastAt(db) >= DueSeconds && db.Businesses().Count > 0;

    /// <summary>True when no backup has been taken for over a week — worth saying out loud.</summary>
    public static bool Overdue(Db db) =>
        db.Businesses().Count > 0 && Fmt.Now - LastAt(db) >= OverdueSeconds;

    /// <summary>
    ///     Puts <paramref name="file" /> back in place of the database, keeping a copy
    ///     of what was there first. Returns that copy's path.
    /// </summary>
    public static string Restore(Db db, string file)
    {
        // Inspect returning null covers both a file that is not a database and one that cannot be
        // read.
        var check = Db.Inspect(file);
        if (check is null)
            throw new RuleException("That file is not a Drabedex backup, or it is damaged.");
        // An older schema is allowed through; only a newer one is refused.
        if (check.Value.Schema > Db.SchemaVersion)
            throw new RuleException(
                "That backup was made by a newer version of Drabedex. Install the latest Drabedex, then restore it.");

        // The safety copy sits beside the live database file, not in the backup folder.
        var keep = Path.Combine(
            Path.GetDirectoryName(db.File)!,
            $"drabedex-before-restore-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        // Taken before RestoreFrom, so the current data survives if the restore fails part-way.
        db.BackupTo(keep);
        db.RestoreFrom(file);
        Log.Write("A backup was restored; the data before it was kept as a safety copy.");
        return keep;
    }
}
