namespace Drabedex.Core;

/// <summary>Preferences that are about this machine and this person, kept as JSON in the store's state table.</summary>
public sealed class Settings
{
    /// <summary>The colour theme; "system" by default.</summary>
    public string Theme { get; set; } = "system";

    /// <summary>Whether a backup is taken once a day while Drabedex is open.</summary>
    public bool AutoBackup { get; set; } = true;

    /// <summary>
    ///     Where backups are written. Empty means the default folder —
    ///     <c>~/Documents/Drabedex Backups</c> — so the data never relies on a copy sitting
    ///     in the same folder it would be lost with.
    /// </summary>
    public string BackupDir { get; set; } = "";

    /// <summary>How many backups to keep; older ones are deleted.</summary>
    public int BackupKeep { get; set; } = 14;

    /// <summary>Set once the first-run walk-through has been finished or skipped.</summary>
    public bool Welcomed { get; set; }

    /// <summary>
    /// Base64 of the 16 random bytes written by Lock.Set. Empty when no password is set, and always
    /// replaced together with PasswordHash.
    /// </summary>
    public string PasswordSalt { get; set; } = "";

    /// <summary>Empty string means no password is set — Drabedex opens without one.</summary>
    public string PasswordHash { get; set; } = "";
}
