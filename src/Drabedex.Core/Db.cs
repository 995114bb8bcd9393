/*
 * Keeps all of Drabedex's data in one SQLite file and handles opening and upgrading it, backups
 * and restores, documents and their lines, payments, recurring schedules, reference tables,
 * businesses, customers, items, number series, the audit log and the reports. Nearly every query
 * passes through a few private primitives that share one connection, one lock and at most one open
 * transaction, so nested calls join the outer transaction and commit or roll back with it. Changes
 * go through Write, which consults the static CanWrite hook, runs the work in a transaction and
 * raises Changed afterwards, while reads only take the lock. A document moves from draft to final
 * through SaveDraft, Review and Finalise, which takes its number from the series inside the same
 * transaction. Triggers created with the tables refuse changes to finalised documents, recorded
 * payments and the audit log, whatever the C# code above them does.
 */
namespace Drabedex.Core;

using System.Reflection;
using Microsoft.Data.Sqlite;

/// <summary>
/// Drabedex's whole store, in one SQLite file in the user's own data folder.
///
/// The rules the rest of the program relies on, and they are enforced here and in the tables, not left
/// to the screens:
///
///   * A finalised document is sealed. Its number, date, place of supply, customer's GSTIN, lines,
///     amounts and the business's own details as they were when it was issued are all fixed. Correcting
///     an invoice means writing a credit or debit note against it, or cancelling it, never editing it,
///     because the law and the buyer's books are built on the invoice as it was.
///   * A finalised document cannot be deleted. A cancelled one still exists, still occupies its place in
///     the series, and still appears in the returns, with its value reported as nil.
///   * Numbers belong to a kind of document, to a series within a financial year, and never go back.
///   * Payments are recorded and, once saved, void rather than edited or deleted, so the record of what
///     was paid and when cannot quietly be rewritten.
///   * Nothing is ever deleted from the audit log.
///
/// Draft documents, unnumbered, may be edited and deleted freely.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// The layout number kept under the "schema" key in the state table. Migrate compares the
    /// stored number with this one: a higher stored number stops the program, a lower one gets a
    /// backup and the upgrade steps, and an equal one changes nothing.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Invariant culture for every date and number written as text or read back from text, so a
    /// file written on a PC with one regional setting reads the same on another.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The one lock that every public read and write takes. Monitor locks are re-entrant, so a
    /// locked method may call another locked method on the same thread, as Finalise does when it
    /// calls GetDoc and Review.
    /// </summary>
    readonly object _gate = new();
    readonly string _file;
    /// <summary>
    /// The single open connection. RestoreFrom closes it and opens a new one, so nothing outside
    /// this class should keep a reference to it.
    /// </summary>
    SqliteConnection _c;
    /// <summary>
    /// The transaction in progress, or null. Cmd attaches it to every command, and that is how
    /// nested helpers join whatever transaction Tx opened first.
    /// </summary>
    SqliteTransaction _tx;
    /// <summary>
    /// How many Tx calls are nested right now. Only the outermost call, at depth zero, begins and
    /// ends the real transaction.
    /// </summary>
    int _depth;

    public string File => _file;

    /// <summary>Something in this store has changed. The screens watch this, rather than the other way round.</summary>
    public event Action Changed;

    /// <summary>The file failed its integrity check when it was opened, or could not be checked at all.</summary>
    public string Integrity { get; private set; } = "ok";
    /// <summary>
    /// Path of the copy taken before an upgrade, or empty when no upgrade ran while opening.
    /// </summary>
    public string UpgradeBackup { get; private set; } = "";

    /// <summary>
    /// The order matters here. Whether the file exists is recorded before Open, because opening
    /// creates an empty file and Migrate must know whether earlier data is worth backing up. If
    /// checking or migration fails, the connection is closed, the pools are cleared so the file is
    /// not left held, and the exception is passed on. A failed integrity check does not stop
    /// opening by itself: it is logged and kept in Integrity.
    /// </summary>
    public Db(string file = null)
    {
        Paths.EnsureDataDir();
        _file = file ?? Paths.DbFile;
        var existed = System.IO.File.Exists(_file);

        Open();
        try
        {
            Integrity = Check(full: false);
            if (Integrity != "ok") Log.Write("Database check: " + Integrity);
            Migrate(existed);
        }
        catch
        {
            _c.Dispose();
            SqliteConnection.ClearAllPools();
            throw;
        }

        // The business chosen last time, kept in the state table. The value is 0 when no business
        // was chosen or when the stored text does not parse.
        Session.BusinessId = long.TryParse(GetState("business"), out var b) ? b : 0;
    }

    /// <summary>
    /// Pooling is off, so disposing the connection really releases the file; restore and backup
    /// depend on that. WAL lets readers and the writer overlap, synchronous FULL waits for the disk
    /// on every commit, and busy_timeout waits up to 5000 ms for another holder of the file instead
    /// of failing at once. Foreign keys are off by default on each new SQLite connection, so they
    /// must be switched on after every open.
    /// </summary>
    void Open()
    {
        _c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _file,
            Pooling = false,
        }.ToString());
        _c.Open();
        Run("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;");
    }

    /// <summary>"ok" if the file is sound, otherwise the first problem reported.</summary>
    public string Check(bool full)
    {
        lock (_gate)
        {
            // A file too damaged to query returns SQLite's own message instead of throwing, so the
            // caller always gets a string it can show.
            try
            {
                // quick_check is the cheaper test, used when opening and restoring;
                // integrity_check is the thorough one. A sound file answers with exactly one row
                // reading "ok". Otherwise up to five problem rows are joined with semicolons.
                var problems = Query(full ? "PRAGMA integrity_check" : "PRAGMA quick_check", r => r.GetString(0));
                if (problems.Count != 1 || problems[0] != "ok") return string.Join("; ", problems.Take(5));
                // foreign_key_check returns one row for each broken reference, and its first
                // column names the table holding that reference. An empty result means every
                // reference resolves.
                var broken = Query("PRAGMA foreign_key_check", r => r.GetString(0));
                return broken.Count == 0 ? "ok" : $"{broken.Count} record(s) point at something that is missing ({broken[0]}).";
            }
            catch (SqliteException e) { return e.Message; }
        }
    }

    // --------------------------------------------------------------------- primitives

    SqliteCommand Cmd(string sql, (string, object)[] args)
    {
        // Every command is built here and picks up the current transaction, so it runs inside
        // whatever Tx has open. Values are turned into what the tables store: null becomes DBNull,
        // a bool becomes 1 or 0, a DateOnly becomes yyyy-MM-dd text, and an enum becomes its
        // integer, so TaxKind and DiscKind values land in INTEGER columns. Any other value is
        // handed to the provider as it is.
        var c = _c.CreateCommand();
        c.Transaction = _tx;
        c.CommandText = sql;
        foreach (var (n, v) in args)
            c.Parameters.AddWithValue(n, v is null ? DBNull.Value
                : v is bool b ? (b ? 1 : 0)
                : v is DateOnly d ? d.ToString("yyyy-MM-dd", Inv)
                : v is Enum e ? Convert.ToInt32(e)
                : v);
        return c;
    }

    void Run(string sql, params (string, object)[] args)
    {
        using var c = Cmd(sql, args);
        c.ExecuteNonQuery();
    }

    long Insert(string sql, params (string, object)[] args)
    {
        // The row id is read back in the same command. The INSERT yields no result set, so the
        // scalar comes from the SELECT. last_insert_rowid is per connection, and callers run under
        // the lock on the one connection, so no other insert can come in between.
        using var c = Cmd(sql + "; SELECT last_insert_rowid();", args);
        return (long)c.ExecuteScalar()!;
    }

    object Scalar(string sql, params (string, object)[] args)
    {
        using var c = Cmd(sql, args);
        var v = c.ExecuteScalar();
        // SQL NULL comes back as null rather than DBNull, so callers can use as-casts and null
        // checks.
        return v is DBNull ? null : v;
    }

    long Long(string sql, params (string, object)[] args)
    {
        var v = Scalar(sql, args);
        // A missing row or a NULL reads as 0. MAX over no rows is NULL, so a business with no
        // finalised documents gets 0 from MAX(finalised_at).
        return v is null ? 0 : Convert.ToInt64(v, Inv);
    }

    /// <summary>
    /// The whole result is read into a list before returning, so no reader stays open once the
    /// caller releases the lock.
    /// </summary>
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object)[] args)
    {
        using var c = Cmd(sql, args);
        using var r = c.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    /// <summary>
    /// Nested calls share one SQLite transaction. Only the call that finds the depth at zero begins
    /// it, and only the call that brings the depth back to zero commits or rolls back. An exception
    /// in an inner call is rethrown without a rollback. It then reaches the outer call, whose catch
    /// brings the depth to zero and rolls back all the work, the inner work included.
    /// </summary>
    void Tx(Action action)
    {
        lock (_gate)
        {
            // This is a post-increment, so the test sees the depth as it was before this call
            // counted itself.
            if (_depth++ == 0) _tx = _c.BeginTransaction();
            try
            {
                action();
                // Commit and dispose happen only at the outermost level. _tx is cleared so the
                // next Tx starts a fresh transaction.
                if (--_depth == 0) { _tx.Commit(); _tx.Dispose(); _tx = null; }
            }
            catch
            {
                if (--_depth == 0)
                {
                    // A failure of the rollback itself is swallowed, so the exception reported is
                    // the one that caused the rollback.
                    try { _tx.Rollback(); } catch (SqliteException) { }
                    _tx.Dispose(); _tx = null;
                }
                throw;
            }
        }
    }

    T Tx<T>(Func<T> action)
    {
        var result = default(T);
        // The result is caught in a closure so that a value can come out of the Action-based Tx.
        Tx(() => { result = action(); });
        return result;
    }

    /// <summary>Writes, and tells the screens, but only when a change is actually allowed. Reads never go through this.</summary>
    public static Func<bool> CanWrite = () => true;

    /// <summary>
    /// The path for changes that must respect read-only mode. CanWrite is checked before the
    /// transaction starts, and Changed fires only after Tx returns without an exception. A Write
    /// nested inside another Write raises Changed when it returns, before the outer one commits.
    /// SetState, Audit, Note and SelectBusiness do not come through here.
    /// </summary>
    void Write(Action action)
    {
        if (!CanWrite()) throw new ReadOnlyException();
        Tx(action);
        Changed?.Invoke();
    }

    T Write<T>(Func<T> action)
    {
        var result = default(T);
        Write(() => { result = action(); });
        return result;
    }

    /// <summary>
    /// Reader helpers that turn NULL into a neutral value. S gives an empty string, N gives 0 and
    /// Nn keeps null. M reads an INTEGER amount column written through Money.ToPaise, and D reads a
    /// decimal stored as text.
    /// </summary>
    static string S(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);
    static long N(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt64(i);
    static long? Nn(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);
    static decimal M(SqliteDataReader r, int i) => Money.FromPaise(N(r, i));
    static decimal D(SqliteDataReader r, int i) => Money.FromPlain(S(r, i));
    /// <summary>
    /// Dates are stored as yyyy-MM-dd text. Day throws on NULL or on any other format, so it is
    /// used only on NOT NULL date columns. DayOrNull treats both NULL and an empty string as no
    /// date.
    /// </summary>
    static DateOnly Day(SqliteDataReader r, int i) => DateOnly.ParseExact(r.GetString(i), "yyyy-MM-dd", Inv);
    static DateOnly? DayOrNull(SqliteDataReader r, int i) => r.IsDBNull(i) || r.GetString(i).Length == 0 ? null : Day(r, i);
    /// <summary>
    /// The same text form that Cmd writes. It is used wherever a date is compared or bound as a
    /// string, such as the MAX(date) comparison in Review.
    /// </summary>
    static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);

    // --------------------------------------------------------------------- global settings

    public string GetState(string key)
    {
        // Returns null when the key has never been set, so callers parse with TryParse and fall
        // back to a default.
        lock (_gate) return Scalar("SELECT value FROM state WHERE key=$k", ("$k", key)) as string;
    }

    /// <summary>
    /// An upsert: the first value inserts the row and later values replace it. It does not go
    /// through Write, so it works in read-only mode and raises no Changed event.
    /// </summary>
    public void SetState(string key, string value)
    {
        lock (_gate)
            Run("INSERT INTO state (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                ("$k", key), ("$v", value));
    }

    /// <summary>
    /// All settings are kept as one JSON value under the "settings" key.
    /// </summary>
    public Settings LoadSettings() => Json.From<Settings>(GetState("settings"));

    /// <summary>Read, change and write back, under one lock, so two changes in a row cannot overwrite each other.</summary>
    public void Change(Action<Settings> change)
    {
        // The lock makes load, change and save one step for every caller of this store. Without
        // it, two threads could both load the old value, and the second save would drop the first
        // change.
        lock (_gate)
        {
            var s = LoadSettings();
            change(s);
            SetState("settings", Json.To(s));
        }
    }

    // --------------------------------------------------------------------- schema

    /// <summary>Belt and braces: even code that forgot the rule cannot change a sealed document.</summary>
    static string Unchanged(IEnumerable<string> columns) =>
        string.Join(" AND ", columns.Select(c => "NEW." + c + " IS OLD." + c));

    /// <summary>
    /// The doc table's columns in the order ReadDoc reads them by position; DocSelect is built from
    /// this list. Reordering the list without changing ReadDoc shifts every field. The same list,
    /// minus the columns a cancellation may set, feeds the doc_locked trigger. A column added to
    /// doc but not to this list is therefore left out of that trigger's check.
    /// </summary>
    static readonly string[] DocColumns =
    {
        "id", "business_id", "type", "status", "number", "fy", "seq", "date", "due_date",
        "customer_id", "cust_name", "cust_gstin", "cust_state", "pos_state", "inter_state",
        "inclusive", "reverse_charge", "charge_tax", "title",
        "taxable", "cgst", "sgst", "igst", "cess", "total", "round_off", "payable",
        "ref_doc_id", "recurring_id", "data", "created_at",
        "finalised_at", "cancelled_at", "cancel_reason",
    };

    /// <summary>
    /// Used only to build the payment_locked trigger: every column here except the two that a void
    /// sets must stay as it was.
    /// </summary>
    static readonly string[] PaymentColumns =
    {
        "id", "business_id", "doc_id", "date", "amount", "mode", "reference", "note", "receipt_no", "created_at",
        "voided_at", "void_reason",
    };

    void CreateV1()
    {
        // The state table uses IF NOT EXISTS because Migrate has already created it; every other
        // table is new. Amounts are INTEGER columns, while quantities, prices and rates are TEXT,
        // matching how they are bound through Money.ToPaise and Money.Plain. The doc CHECK ties
        // the number to the status: a draft has no number, and a final or cancelled document must
        // have one, so Finalise writes both in one update.
        Run(@"CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL) WITHOUT ROWID;

CREATE TABLE business (id INTEGER PRIMARY KEY, name TEXT NOT NULL, data TEXT NOT NULL, logo BLOB, signature BLOB, created_at INTEGER NOT NULL);

-- Tax rates, cess, state codes and thresholds are data, each with the date it applies from, so that a
-- change in the law is an edit here and not a new version of Drabedex.
CREATE TABLE tax_rate (id INTEGER PRIMARY KEY, rate TEXT NOT NULL, effective_from TEXT NOT NULL, effective_to TEXT, note TEXT NOT NULL DEFAULT '');
CREATE TABLE cess_rate (id INTEGER PRIMARY KEY, name TEXT NOT NULL, pct TEXT NOT NULL DEFAULT '0', per_unit TEXT NOT NULL DEFAULT '0', effective_from TEXT NOT NULL, effective_to TEXT);
CREATE TABLE state_code (code TEXT PRIMARY KEY, name TEXT NOT NULL, ut INTEGER NOT NULL DEFAULT 0, selectable INTEGER NOT NULL DEFAULT 1, effective_from TEXT NOT NULL) WITHOUT ROWID;
CREATE TABLE threshold (id INTEGER PRIMARY KEY, key TEXT NOT NULL, value TEXT NOT NULL, effective_from TEXT NOT NULL, note TEXT NOT NULL DEFAULT '');
CREATE TABLE unit (code TEXT PRIMARY KEY, name TEXT NOT NULL) WITHOUT ROWID;

CREATE TABLE customer (id INTEGER PRIMARY KEY, business_id INTEGER NOT NULL REFERENCES business(id), name TEXT NOT NULL, gstin TEXT NOT NULL DEFAULT '',
    state_code TEXT NOT NULL DEFAULT '', archived INTEGER NOT NULL DEFAULT 0, data TEXT NOT NULL);
CREATE INDEX customer_name ON customer (business_id, name COLLATE NOCASE);

CREATE TABLE item (id INTEGER PRIMARY KEY, business_id INTEGER NOT NULL REFERENCES business(id), name TEXT NOT NULL, hsn TEXT NOT NULL DEFAULT '',
    archived INTEGER NOT NULL DEFAULT 0, data TEXT NOT NULL);
CREATE INDEX item_name ON item (business_id, name COLLATE NOCASE);

CREATE TABLE series (business_id INTEGER NOT NULL REFERENCES business(id), type TEXT NOT NULL, fy INTEGER NOT NULL, prefix TEXT NOT NULL, width INTEGER NOT NULL,
    next INTEGER NOT NULL DEFAULT 1, PRIMARY KEY (business_id, type, fy)) WITHOUT ROWID;

CREATE TABLE doc (
    id INTEGER PRIMARY KEY, business_id INTEGER NOT NULL REFERENCES business(id), type TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'draft',
    number TEXT, fy INTEGER NOT NULL, seq INTEGER, date TEXT NOT NULL, due_date TEXT, customer_id INTEGER REFERENCES customer(id),
    cust_name TEXT NOT NULL DEFAULT '', cust_gstin TEXT NOT NULL DEFAULT '', cust_state TEXT NOT NULL DEFAULT '', pos_state TEXT NOT NULL DEFAULT '',
    inter_state INTEGER NOT NULL DEFAULT 0, inclusive INTEGER NOT NULL DEFAULT 0, reverse_charge INTEGER NOT NULL DEFAULT 0, charge_tax INTEGER NOT NULL DEFAULT 1,
    title TEXT NOT NULL DEFAULT '', taxable INTEGER NOT NULL DEFAULT 0, cgst INTEGER NOT NULL DEFAULT 0, sgst INTEGER NOT NULL DEFAULT 0, igst INTEGER NOT NULL DEFAULT 0,
    cess INTEGER NOT NULL DEFAULT 0, total INTEGER NOT NULL DEFAULT 0, round_off INTEGER NOT NULL DEFAULT 0, payable INTEGER NOT NULL DEFAULT 0,
    ref_doc_id INTEGER REFERENCES doc(id), recurring_id INTEGER, data TEXT NOT NULL DEFAULT '{}', created_at INTEGER NOT NULL,
    finalised_at INTEGER NOT NULL DEFAULT 0, cancelled_at INTEGER NOT NULL DEFAULT 0, cancel_reason TEXT NOT NULL DEFAULT '',
    CHECK (status IN ('draft', 'final', 'cancelled')),
    CHECK ((status = 'draft') = (number IS NULL)));
-- A number is used once per kind of document per financial year, and so is its place in the sequence.
CREATE UNIQUE INDEX doc_number ON doc (business_id, type, fy, number) WHERE number IS NOT NULL;
CREATE UNIQUE INDEX doc_seq ON doc (business_id, type, fy, seq) WHERE seq IS NOT NULL;
CREATE INDEX doc_date ON doc (business_id, date);
CREATE INDEX doc_customer ON doc (customer_id);

CREATE TABLE doc_line (
    id INTEGER PRIMARY KEY, doc_id INTEGER NOT NULL REFERENCES doc(id) ON DELETE CASCADE, pos INTEGER NOT NULL, item_id INTEGER,
    name TEXT NOT NULL DEFAULT '', description TEXT NOT NULL DEFAULT '', hsn TEXT NOT NULL DEFAULT '', unit TEXT NOT NULL DEFAULT '',
    qty TEXT NOT NULL, price TEXT NOT NULL, disc_kind INTEGER NOT NULL DEFAULT 0, disc TEXT NOT NULL DEFAULT '0', rate TEXT NOT NULL DEFAULT '0',
    kind INTEGER NOT NULL DEFAULT 0, cess_pct TEXT NOT NULL DEFAULT '0', cess_unit TEXT NOT NULL DEFAULT '0', is_shipping INTEGER NOT NULL DEFAULT 0,
    gross INTEGER NOT NULL DEFAULT 0, line_disc INTEGER NOT NULL DEFAULT 0, inv_disc INTEGER NOT NULL DEFAULT 0, ship_share INTEGER NOT NULL DEFAULT 0,
    taxable INTEGER NOT NULL DEFAULT 0, cgst INTEGER NOT NULL DEFAULT 0, sgst INTEGER NOT NULL DEFAULT 0, igst INTEGER NOT NULL DEFAULT 0, cess INTEGER NOT NULL DEFAULT 0);
CREATE INDEX doc_line_doc ON doc_line (doc_id, pos);

CREATE TABLE payment (id INTEGER PRIMARY KEY, business_id INTEGER NOT NULL REFERENCES business(id), doc_id INTEGER NOT NULL REFERENCES doc(id), date TEXT NOT NULL,
    amount INTEGER NOT NULL, mode TEXT NOT NULL DEFAULT '', reference TEXT NOT NULL DEFAULT '', note TEXT NOT NULL DEFAULT '', receipt_no TEXT NOT NULL DEFAULT '',
    created_at INTEGER NOT NULL, voided_at INTEGER NOT NULL DEFAULT 0, void_reason TEXT NOT NULL DEFAULT '');
CREATE INDEX payment_doc ON payment (doc_id);

-- Who did what, when, to every finalised document. Only ever added to.
CREATE TABLE audit (id INTEGER PRIMARY KEY, business_id INTEGER NOT NULL, doc_id INTEGER, at INTEGER NOT NULL, who TEXT NOT NULL, action TEXT NOT NULL, detail TEXT NOT NULL DEFAULT '');
CREATE INDEX audit_doc ON audit (doc_id);

CREATE TABLE recurring (id INTEGER PRIMARY KEY, business_id INTEGER NOT NULL REFERENCES business(id), source_doc_id INTEGER NOT NULL REFERENCES doc(id),
    every TEXT NOT NULL, next_date TEXT NOT NULL, active INTEGER NOT NULL DEFAULT 1, label TEXT NOT NULL DEFAULT '');");

        // Builds the condition "NEW.id IS OLD.id AND NEW.business_id IS OLD.business_id AND …" for
        // every doc column except status, cancelled_at and cancel_reason. IS is used instead of =
        // so that two NULLs count as equal, and an unchanged NULL due_date does not count as a
        // change.
        var docUnchanged = Unchanged(DocColumns.Except(new[] { "status", "cancelled_at", "cancel_reason" }));
        // For payments, every column except voided_at and void_reason must stay the same.
        var payUnchanged = Unchanged(PaymentColumns.Except(new[] { "voided_at", "void_reason" }));

        // doc_locked fires only for rows that are already final or cancelled. Drafts therefore
        // stay freely editable, and Finalise's own status update, made while the row is still a
        // draft, goes through. The one update allowed afterwards is final to cancelled with
        // nothing else changed, so a cancelled document cannot change at all. The line triggers
        // look up the parent's status, which is why StoreDoc must rewrite the lines before a
        // document leaves draft. A payment may go from unvoided to voided once, and no payment or
        // audit row can be deleted.
        Run($@"CREATE TRIGGER doc_locked BEFORE UPDATE ON doc WHEN OLD.status <> 'draft'
BEGIN
    SELECT RAISE(ABORT, 'A finalised document cannot be changed. Cancel it, or correct it with a credit or debit note.')
    WHERE NOT (OLD.status = 'final' AND NEW.status = 'cancelled' AND {docUnchanged});
END;
CREATE TRIGGER doc_kept BEFORE DELETE ON doc WHEN OLD.status <> 'draft'
BEGIN SELECT RAISE(ABORT, 'A finalised document cannot be deleted.'); END;
CREATE TRIGGER line_locked_insert BEFORE INSERT ON doc_line WHEN (SELECT status FROM doc WHERE id = NEW.doc_id) <> 'draft'
BEGIN SELECT RAISE(ABORT, 'A finalised document cannot be changed.'); END;
CREATE TRIGGER line_locked_update BEFORE UPDATE ON doc_line WHEN (SELECT status FROM doc WHERE id = OLD.doc_id) <> 'draft'
BEGIN SELECT RAISE(ABORT, 'A finalised document cannot be changed.'); END;
CREATE TRIGGER line_locked_delete BEFORE DELETE ON doc_line WHEN (SELECT status FROM doc WHERE id = OLD.doc_id) <> 'draft'
BEGIN SELECT RAISE(ABORT, 'A finalised document cannot be changed.'); END;
CREATE TRIGGER audit_kept_update BEFORE UPDATE ON audit BEGIN SELECT RAISE(ABORT, 'The log cannot be changed.'); END;
CREATE TRIGGER audit_kept_delete BEFORE DELETE ON audit BEGIN SELECT RAISE(ABORT, 'The log cannot be changed.'); END;
CREATE TRIGGER payment_kept BEFORE DELETE ON payment BEGIN SELECT RAISE(ABORT, 'A recorded payment cannot be deleted. Void it instead.'); END;
CREATE TRIGGER payment_locked BEFORE UPDATE ON payment
BEGIN
    SELECT RAISE(ABORT, 'A recorded payment cannot be changed. Void it and record it again.')
    WHERE NOT (OLD.voided_at = 0 AND NEW.voided_at <> 0 AND {payUnchanged});
END;");

        // Reference data is filled in inside the same transaction as the tables, so a failure
        // leaves neither in place.
        Seed.Fill(this);
    }

    /// <summary>
    /// The state table is created first because the stored layout number lives in it. A brand-new
    /// file reads as layout 0.
    /// </summary>
    void Migrate(bool existed)
    {
        Run(@"CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL) WITHOUT ROWID;");
        var have = int.TryParse(GetState("schema"), out var n) ? n : 0;
        // A file from a newer program is refused before anything is written, so an older copy of
        // Drabedex cannot alter a layout it does not understand.
        if (have > SchemaVersion)
            throw new RuleException(
                $"This data was last opened by a newer version of Drabedex (layout {have}; this version understands {SchemaVersion}). Install the latest Drabedex. Nothing has been changed.");
        if (have == SchemaVersion) return;

        // A copy is taken only when there was real data at an earlier layout; a new file, or one
        // that never recorded a layout, has nothing to lose. The file name carries the old layout
        // and the local time, so copies from separate upgrades do not overwrite each other.
        if (existed && have > 0)
        {
            UpgradeBackup = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_file),
                $"drabedex-before-upgrade-v{have}-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            BackupTo(UpgradeBackup);
            Log.Write($"Upgrading the database from layout {have} to {SchemaVersion}; a copy was made first.");
        }

        // The upgrade steps and the new layout number are written in one transaction, so a failure
        // leaves the file at its old layout. With SchemaVersion at 1, the only step creates
        // everything for a file at layout 0.
        Tx(() =>
        {
            if (have < 1) CreateV1();
            SetState("schema", SchemaVersion.ToString(Inv));
        });
    }

    /// <summary>A copy of the whole database, safe to take while the store is open: nothing of the call is in flight on it.</summary>
    public void BackupTo(string file)
    {
        // Runs under the lock, so no transaction of this store is part-way through during the
        // copy.
        lock (_gate)
        {
            // An existing file with that name is replaced, not merged into.
            if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            target.Open();
            // SQLite's online backup copies pages through the open connection, so changes still
            // held in the WAL are included in the copy.
            _c.BackupDatabase(target);
            // The copy would otherwise keep the WAL journal setting, which is stored in the file.
            // Switching it to DELETE keeps the copy a single self-contained file.
            using (var c = target.CreateCommand()) { c.CommandText = "PRAGMA journal_mode=DELETE;"; c.ExecuteNonQuery(); }
            // Pooling is already off; clearing the pools as well makes sure no handle keeps the
            // new file open.
            SqliteConnection.ClearAllPools();
        }
    }

    /// <summary>What a backup file holds, without opening it properly: its layout, and how much is in it. Null when the file cannot be read as one of Drabedex's.</summary>
    public static (int Schema, int Businesses, int Docs)? Inspect(string file)
    {
        // A file without Drabedex's tables fails inside the queries with a SqliteException, and a
        // file that is not a database fails when opened or checked. All of these, and format, cast
        // and I/O errors too, give null.
        try
        {
            // Opened read-only, so inspecting never changes a file and never creates a missing
            // one.
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            c.Open();
            // Convert.ToInt64 of a null scalar is 0, so a file with a state table but no schema
            // row reads as layout 0 instead of failing.
            long One(string sql) { using var x = c.CreateCommand(); x.CommandText = sql; return Convert.ToInt64(x.ExecuteScalar(), Inv); }
            using var check = c.CreateCommand();
            check.CommandText = "PRAGMA quick_check";
            // A damaged file is reported as unreadable rather than half-described.
            if (check.ExecuteScalar() as string != "ok") return null;
            return ((int)One("SELECT CAST(value AS INTEGER) FROM state WHERE key='schema'"),
                    (int)One("SELECT COUNT(*) FROM business"),
                    (int)One("SELECT COUNT(*) FROM doc"));
        }
        catch (Exception e) when (e is SqliteException or InvalidCastException or FormatException or IOException) { return null; }
    }

    /// <summary>
    /// Replaces the store with a copy. Whatever was in the store before is lost, which is why the screen that
    /// calls this takes one first; this exists for the day the file goes wrong, and for moving between machines.
    /// </summary>
    public void RestoreFrom(string backup)
    {
        // The whole swap happens under the lock, so no other call can use the connection while it
        // is closed.
        lock (_gate)
        {
            // Moves everything in the WAL into the main file first. The -wal and -shm files are
            // then deleted once the connection is closed, so no journal from the old store is
            // replayed onto the restored copy.
            Run("PRAGMA wal_checkpoint(TRUNCATE);");
            _c.Dispose();
            SqliteConnection.ClearAllPools();

            try
            {
                foreach (var sidecar in new[] { _file + "-wal", _file + "-shm" })
                    if (System.IO.File.Exists(sidecar)) System.IO.File.Delete(sidecar);

                // The backup is copied to a temporary name and then moved over the store. The
                // store is therefore replaced in one step, and only after the whole copy has
                // succeeded; a failed copy leaves the original in place.
                var tmp = _file + ".restoring";
                System.IO.File.Copy(backup, tmp, overwrite: true);
                System.IO.File.Move(tmp, _file, overwrite: true);
            }
            finally
            {
                // Opened again even when the copy could not be put in place: the store is then as it was.
                Open();
            }
            // The restored file is checked and brought to this layout exactly as at startup. An
            // older backup is upgraded, with its own copy taken first, and a newer one throws.
            Integrity = Check(full: false);
            Migrate(existed: true);
            // The chosen business is read from the restored file, because the old choice may not
            // exist in it.
            Session.BusinessId = long.TryParse(GetState("business"), out var b) ? b : 0;
        }
        // Both events are raised after the lock is released, once the new connection is open and
        // migrated.
        Changed?.Invoke();
        Session.RaiseBusinessChanged();
    }

    /// <summary>
    /// Checkpoints the WAL into the main file before closing, so the file can be copied on its own
    /// afterwards. A failed checkpoint does not stop the close.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            try { Run("PRAGMA wal_checkpoint(TRUNCATE);"); } catch (SqliteException) { }
            _c.Dispose();
            SqliteConnection.ClearAllPools();
        }
    }

    // ---------------------------------------------------------------- documents

    /// <summary>
    /// Whether a document of this kind charges tax at all. Under the composition scheme a supplier may not
    /// charge tax on a tax invoice; Drabedex then issues bills of supply and delivery challans, and tells the
    /// customer the tax is not charged and need not be entered on the return.
    /// </summary>
    public static bool ChargesTax(Business b, string type) => b.ChargesTax && type != "bos" && type != "challan";

    /// <summary>What the document is called, given who issues it.</summary>
    public static string TitleOf(Doc d, Business b)
    {
        // For an invoice, the title depends on who issues it. Composition suppliers get "Bill of
        // Supply" and unregistered ones a plain "Invoice". For any other supplier, a document that
        // mixes taxable lines with lines of another kind is titled "Invoice-cum-Bill of Supply"
        // only when the buyer has no GSTIN; otherwise it is a "Tax Invoice". Other types map to
        // fixed titles, and any type not listed takes DocTypes.Name.
        if (d.Type == "invoice")
        {
            if (b.GstType == "composition") return "Bill of Supply";
            if (b.GstType == "unregistered") return "Invoice";
            var mixed = d.Entered.Any(l => l.Kind == TaxKind.Taxable) && d.Entered.Any(l => l.Kind != TaxKind.Taxable);
            return mixed && d.CustGstin.Length == 0 ? "Invoice-cum-Bill of Supply" : "Tax Invoice";
        }
        return d.Type switch
        {
            "bos" => "Bill of Supply",
            "quote" => "Quotation",
            "proforma" => "Proforma Invoice",
            "challan" => "Delivery Challan",
            "credit" => "Credit Note",
            "debit" => "Debit Note",
            _ => DocTypes.Name(d.Type),
        };
    }

    /// <summary>
    /// What stands between this document as it is and being issued. Problems that would make the document
    /// wrong are blocking; things that need a decision or an answer are warnings, shown but not enforced.
    /// </summary>
    public List<Finding> Review(Doc d, Business b)
    {
        // Every finding is collected instead of stopping at the first, so the screen can show them
        // all. Finalise refuses only when at least one of them blocks.
        var found = new List<Finding>();
        void Block(string text) => found.Add(new Finding(true, text));
        void Warn(string text) => found.Add(new Finding(false, text));

        var lines = d.Entered.ToList();
        var statutory = DocTypes.Statutory(d.Type);

        // An empty document gets one blocking finding. Line messages count from 1, as the user
        // sees the lines.
        if (lines.Count == 0) Block("Add at least one line.");
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (l.Name.Trim().Length == 0) Block($"Line {i + 1} has no description.");
            if (l.Qty <= 0) Block($"Line {i + 1}: the quantity must be more than zero.");
            if (l.Price < 0) Block($"Line {i + 1}: the price cannot be negative.");
            if (l.Rate < 0 || l.Rate > 100) Block($"Line {i + 1}: the tax rate is not between 0 and 100.");
        }

        if (d.ReverseCharge && d.Inclusive)
            Block("Reverse charge and tax-inclusive prices cannot be used together: under reverse charge the supplier collects no tax.");

        // Checked only when a due date is set. A due date on the same day as the document passes.
        if (d.DueDate is { } due && due < d.Date)
            Block("The due date is before the document's date.");

        // Unregistered businesses are not asked for a GSTIN. Any other business is blocked when
        // Gstin.Problem returns a non-empty message for its own GSTIN.
        if (b.GstType != "unregistered" && Gstin.Problem(b.Gstin, StateExists).Length > 0)
            Block("Your business's GSTIN is missing or wrong. Put it right under My business.");

        if (d.CustGstin.Length > 0)
        {
            var p = Gstin.Problem(d.CustGstin, StateExists);
            if (p is { Length: > 0 }) Block("The customer's GSTIN: " + p);
            if (d.CustName.Trim().Length == 0) Block("A registered customer must be named.");
        }

        // The place-of-supply checks apply only when the document charges tax. InterState must
        // equal the comparison of the place of supply with the business's state; SetPlaceOfSupply
        // sets both together, so saving again brings them back into step, as the message asks. A
        // place of supply that differs from the customer's state needs a written reason.
        if (d.ChargeTax)
        {
            if (!StateExists(d.PosState)) Block("Choose the place of supply.");
            else
            {
                if (d.InterState != (d.PosState != b.StateCode))
                    Block("The place of supply and the kind of tax do not agree. Open the document and save it again.");
                if (d.CustState.Length > 0 && d.PosState != d.CustState && d.X.PosReason.Trim().Length == 0)
                    Block($"The place of supply ({StateName(d.PosState)}) is not the customer's state ({StateName(d.CustState)}). Say why, in the reason box.");
            }
        }

        // Applies to an unregistered buyer on a statutory document other than a challan. Once the
        // taxable value reaches the threshold for the date (50,000 rupees when none is recorded),
        // the buyer's name, billing address and a known state are required. The test is
        // greater-or-equal, so a value exactly at the threshold already needs them.
        if (statutory && d.Type != "challan" && d.CustGstin.Length == 0)
        {
            var limit = ThresholdOn(Seed.B2cDetailsValue, d.Date, 50000);
            if (d.Taxable >= limit && (d.CustName.Trim().Length == 0 || d.X.BillAddress.Trim().Length == 0 || !StateExists(d.CustState)))
                Block($"For an unregistered buyer and a value of {Money.Rupees(limit)} or more, the buyer's name, address and state must be on the document.");
        }

        // A note must name the invoice it corrects. For a credit note, the deadline is 30 November
        // of the year after Fy.Of of the original invoice's date. A later note only gets a
        // warning, because whether its tax can still be adjusted is for an accountant to decide.
        if (d.Type is "credit" or "debit")
        {
            if (d.X.RefNumber.Trim().Length == 0 || d.X.RefDate.Trim().Length == 0)
                Block("A credit or debit note must give the number and date of the invoice it corrects.");
            if (d.X.Reason.Trim().Length == 0) Warn("No reason is given for this note.");
            if (d.Type == "credit" && DateOnly.TryParse(d.X.RefDate, out var orig))
            {
                var deadline = new DateOnly(Fy.Of(orig) + 1, 11, 30);
                if (d.Date > deadline)
                    Warn($"A credit note for a supply of {Fy.Label(Fy.Of(orig))} had to be declared by {deadline:d MMM yyyy}. The tax on this one may not be adjustable; ask your accountant.");
            }
        }

        // anyExempt covers every kind other than Taxable, so nil-rated, exempt and non-GST lines
        // all count towards it.
        var anyTax = lines.Any(l => l.Kind == TaxKind.Taxable);
        var anyExempt = lines.Any(l => l.Kind != TaxKind.Taxable);

        // Mixing kinds is only warned about for registered buyers. For unregistered buyers,
        // TitleOf already names the document Invoice-cum-Bill of Supply.
        if (b.ChargesTax && d.Type == "invoice")
        {
            if (anyTax && anyExempt && d.CustGstin.Length > 0)
                Warn("This invoice mixes taxable and exempt or nil-rated lines for a registered customer. The rules allow one combined document only for unregistered buyers; consider a separate bill of supply for the exempt lines.");
            if (!anyTax && lines.Count > 0)
                Warn("Every line is exempt or nil-rated. A bill of supply is the usual document for that.");
        }
        if (d.Type == "bos" && b.ChargesTax && anyTax)
            Warn("A bill of supply shows no tax, but some lines are marked taxable. Use an invoice for taxable supplies.");

        // The HSN length required comes from the threshold table, keyed by turnover size, with 6
        // or 4 digits when nothing is recorded. A smaller business selling to an unregistered
        // buyer is not warned about lines with no code, but any code it does give is still checked
        // for length.
        if (statutory && b.GstType != "unregistered")
        {
            var digits = (int)ThresholdOn(b.LargeTurnover ? Seed.HsnDigitsLarge : Seed.HsnDigitsSmall, d.Date, b.LargeTurnover ? 6 : 4);
            var exempt = !b.LargeTurnover && d.CustGstin.Length == 0;
            var bad = lines.Count(l => l.Hsn.Length == 0);
            if (bad > 0 && !exempt) Warn($"{Fmt.Count(bad, "line has", "lines have")} no HSN or SAC code. Your business is set to show at least {digits} digits.");
            var shorter = lines.Count(l => l.Hsn.Length > 0 && l.Hsn.Length < digits);
            if (shorter > 0) Warn($"{Fmt.Count(shorter, "line has", "lines have")} an HSN or SAC code shorter than {digits} digits.");
        }

        // Rates are compared with the table in force on the document's date, so a line at a rate
        // not in force on that day is flagged. Each such rate is named once.
        if (d.ChargeTax)
        {
            var allowed = RatesOn(d.Date);
            var used = lines.Where(l => l.Kind == TaxKind.Taxable && !allowed.Contains(l.Rate)).Select(l => Money.Plain(l.Rate) + "%").Distinct().ToList();
            if (used.Count > 0)
                Warn($"{string.Join(", ", used)} is not in the table of rates in force on {d.Date:d MMM yyyy}. Check the rate, or the tax tables under Settings.");
        }

        if (b.EinvoiceRequired && d.Type is "invoice" or "credit" or "debit" && d.CustGstin.Length > 0)
            Warn("Your business is required to issue e-invoices. Drabedex does not obtain an Invoice Reference Number, and under Rule 48(5) a document issued without one is not treated as an invoice. This PDF alone does not meet the requirement.");

        // Clock.Today is the PC's date. Both a date in the future and a date more than 30 days
        // back only produce warnings.
        var today = Clock.Today;
        if (d.Date > today) Warn($"The document is dated {d.Date:d MMM yyyy}, which is after today ({today:d MMM yyyy} on this PC).");
        if (d.Date < today.AddDays(-30)) Warn($"The document is dated {d.Date:d MMM yyyy}, more than 30 days before today ({today:d MMM yyyy} on this PC).");

        // Dates and times go with the numbers: the law ties a document to its date and to the time of supply,
        // and Drabedex has nowhere else to record the time at which the sale is attributable.
        if (d.BusinessId != 0 && d.IsDraft)
        {
            // These checks read the store, so they run only for a draft tied to a business.
            lock (_gate)
            {
                // Finds the latest date among numbered documents of the same kind in the same
                // year. Dates are yyyy-MM-dd text, so ordinal string order is date order: the 9th
                // of a month sorts before the 10th.
                var lastDated = Scalar("SELECT MAX(date) FROM doc WHERE business_id=$b AND type=$t AND fy=$f AND number IS NOT NULL",
                    ("$b", d.BusinessId), ("$t", d.Type), ("$f", Fy.Of(d.Date))) as string ?? "";
                if (lastDated.Length > 0 && string.CompareOrdinal(Iso(d.Date), lastDated) < 0)
                    Warn($"This document is dated before one already numbered in the same series ({DateOnly.Parse(lastDated):d MMM yyyy}). Numbers will then not follow the dates.");

                // Warns when the PC's clock is more than a day (86,400 seconds) behind the latest
                // finalisation in the business, since both the document date and the finalised
                // time come from that clock.
                var lastIssue = Long("SELECT MAX(finalised_at) FROM doc WHERE business_id=$b", ("$b", d.BusinessId));
                if (lastIssue > 0 && Clock.Unix < lastIssue - 86400)
                    Warn($"This PC's clock says {Clock.Now:d MMM yyyy, HH:mm}, which is before the last document was finalised ({Fmt.Local(lastIssue):d MMM yyyy, HH:mm}). Check the PC's date before issuing: invoice dates matter.");
            }

            // The series is checked as it would be used, including the unsaved default for a year
            // not yet started. A problem with it blocks only on statutory kinds.
            var series = GetSeries(d.BusinessId, d.Type, Fy.Of(d.Date));
            if (statutory)
            {
                var problem = Numbering.Problem(series.Prefix, series.Width, series.Fy, NumberMaxLength(d.Date), series.Next);
                if (problem is { Length: > 0 }) Block("The number series for this kind of document needs attention: " + problem);
            }
        }

        return found;
    }

    // --------------------------------------------------------------- documents

    static Doc ReadDoc(SqliteDataReader r) => new()
    {
        Id = N(r, 0), BusinessId = N(r, 1), Type = S(r, 2), Status = S(r, 3), Number = S(r, 4), Fy = (int)N(r, 5), Seq = N(r, 6),
        Date = Day(r, 7), DueDate = DayOrNull(r, 8), CustomerId = Nn(r, 9), CustName = S(r, 10), CustGstin = S(r, 11), CustState = S(r, 12),
        PosState = S(r, 13), InterState = N(r, 14) != 0, Inclusive = N(r, 15) != 0, ReverseCharge = N(r, 16) != 0, ChargeTax = N(r, 17) != 0,
        Title = S(r, 18), Taxable = M(r, 19), Cgst = M(r, 20), Sgst = M(r, 21), Igst = M(r, 22), Cess = M(r, 23), Total = M(r, 24),
        RoundOff = M(r, 25), Payable = M(r, 26), RefDocId = Nn(r, 27), RecurringId = Nn(r, 28), X = Json.From<DocExtra>(S(r, 29)),
        CreatedAt = N(r, 30), FinalisedAt = N(r, 31), CancelledAt = N(r, 32), CancelReason = S(r, 33),
    };

    /// <summary>
    /// Positions follow LineSelect's column list. qty, price, disc, rate and the cess figures are
    /// decimals stored as text, and the amount columns are integers. Changing one list means
    /// changing the other.
    /// </summary>
    static DocLine ReadLine(SqliteDataReader r) => new()
    {
        Id = N(r, 0), ItemId = Nn(r, 1), Name = S(r, 2), Description = S(r, 3), Hsn = S(r, 4), Unit = S(r, 5), Qty = D(r, 6),
        Price = D(r, 7), DiscKind = (DiscKind)N(r, 8), Disc = D(r, 9), Rate = D(r, 10), Kind = (TaxKind)N(r, 11), CessPct = D(r, 12),
        CessPerUnit = D(r, 13), IsShipping = N(r, 14) != 0, Gross = M(r, 15), LineDisc = M(r, 16), InvDisc = M(r, 17), ShipShare = M(r, 18),
        Taxable = M(r, 19), Cgst = M(r, 20), Sgst = M(r, 21), Igst = M(r, 22), Cess = M(r, 23),
    };

    /// <summary>
    /// Built from DocColumns, so it always matches ReadDoc's positions.
    /// </summary>
    static readonly string DocSelect = "SELECT " + string.Join(", ", DocColumns) + " FROM doc";

    const string LineSelect = "SELECT id, item_id, name, description, hsn, unit, qty, price, disc_kind, disc, rate, kind, cess_pct, cess_unit, is_shipping, gross, line_disc, inv_disc, ship_share, taxable, cgst, sgst, igst, cess FROM doc_line";

    public Doc GetDoc(long id)
    {
        lock (_gate)
        {
            // Null when no row has that id. Lines are loaded only for a document that was found,
            // in the order they were saved.
            var d = Query(DocSelect + " WHERE id=$i", ReadDoc, ("$i", id)).FirstOrDefault();
            if (d != null) d.Lines = Query(LineSelect + " WHERE doc_id=$i ORDER BY pos", ReadLine, ("$i", id));
            return d;
        }
    }

    public IEnumerable<Doc> AllDocs(long business)
    {
        List<long> ids;
        // Only the ids are read under the lock. Each document is then loaded by its own GetDoc
        // call as the caller iterates, so a large business is never held in memory all at once,
        // and a document deleted in the meantime is skipped.
        lock (_gate) ids = Query("SELECT id FROM doc WHERE business_id=$b ORDER BY date, id", r => N(r, 0), ("$b", business));
        foreach (var id in ids) { var d = GetDoc(id); if (d != null) yield return d; }
    }

    public List<DocRow> ListDocs(long business, DocFilter f)
    {
        // Each row carries two figures computed in SQL: the total of unvoided payments against the
        // document, and the payable total of final credit notes that refer to it. Every filter has
        // the form "parameter IS NULL OR condition", so a null field in DocFilter means no filter
        // on that field, and an empty search matches everything. The search has its percent signs
        // removed and is wrapped in new ones, so "27AB" finds any name, number or GSTIN containing
        // it. Newest first, up to Limit rows.
        lock (_gate) return Query(@"SELECT d.id, d.type, d.status, COALESCE(d.number, ''), d.cust_name, d.cust_gstin, d.title, d.date, d.due_date, d.taxable, d.cgst + d.sgst + d.igst + d.cess, d.payable,
    (SELECT COALESCE(SUM(p.amount), 0) FROM payment p WHERE p.doc_id = d.id AND p.voided_at = 0),
    (SELECT COALESCE(SUM(c.payable), 0) FROM doc c WHERE c.ref_doc_id = d.id AND c.type = 'credit' AND c.status = 'final')
FROM doc d
WHERE d.business_id = $b AND ($id IS NULL OR d.id = $id) AND ($t IS NULL OR d.type = $t) AND ($s IS NULL OR d.status = $s) AND ($c IS NULL OR d.customer_id = $c)
    AND ($from IS NULL OR d.date >= $from) AND ($to IS NULL OR d.date <= $to)
    AND ($q = '' OR d.cust_name LIKE $like OR d.number LIKE $like OR d.cust_gstin LIKE $like)
ORDER BY d.date DESC, d.id DESC LIMIT $l", r => new DocRow
        {
            Id = N(r, 0), Type = S(r, 1), Status = S(r, 2), Number = S(r, 3), CustName = S(r, 4), CustGstin = S(r, 5), Title = S(r, 6),
            Date = Day(r, 7), DueDate = DayOrNull(r, 8), Taxable = M(r, 9), Tax = M(r, 10), Payable = M(r, 11), Paid = M(r, 12), Credited = M(r, 13),
        },
            ("$b", business), ("$id", f.Id), ("$t", f.Type), ("$s", f.Status), ("$c", f.CustomerId), ("$from", f.From is { } df ? Iso(df) : null),
            ("$to", f.To is { } dt ? Iso(dt) : null), ("$q", f.Search), ("$like", $"%{f.Search.Replace("%", "")}%"), ("$l", f.Limit));
    }

    /// <summary>
    /// Loads the full document only to learn its business, then uses ListDocs so the row has the
    /// same Paid and Credited figures as the list screen. Null when the id does not exist.
    /// </summary>
    public DocRow RowOf(long docId)
    {
        var d = GetDoc(docId);
        return d == null ? null : ListDocs(d.BusinessId, new DocFilter { Id = docId }).FirstOrDefault();
    }

    /// <summary>A new, unsaved document for the business, defaulted from its settings.</summary>
    public Doc NewDoc(Business b, string type, Customer customer = null)
    {
        // Tax-inclusive pricing is taken from the business settings only when this kind of
        // document charges tax.
        var d = new Doc { BusinessId = b.Id, Type = type, Date = Clock.Today, ChargeTax = ChargesTax(b, type), Inclusive = b.Inclusive && ChargesTax(b, type) };
        d.X.RoundOffOn = b.RoundOff;
        d.X.Terms = b.Terms;
        d.X.Notes = b.Notes;
        SetCustomer(d, b, customer);
        return d;
    }

    /// <summary>
    /// Points the document at a customer and uses the customer's own place of supply to set the tax kind,
    /// because that is what the law requires before a tax can be charged. Choosing a customer is never
    /// silent: the screen shows what it set and lets the user alter it.
    /// </summary>
    public void SetCustomer(Doc d, Business b, Customer c)
    {
        // A null customer clears every customer field, leaving a document for an unnamed buyer.
        // The reason for a differing place of supply is cleared too, since it belonged to the
        // earlier choice.
        d.CustomerId = c?.Id;
        d.CustName = c?.Name ?? "";
        d.CustGstin = c?.Gstin ?? "";
        d.CustState = c?.StateCode ?? "";
        d.X.BillAddress = c?.BillAddress ?? "";
        d.X.ShipAddress = c?.ShipAddress ?? "";
        d.X.ShipState = c?.ShipStateCode ?? "";
        d.X.CustPhone = c?.Phone ?? "";
        d.X.CustEmail = c?.Email ?? "";
        d.X.PosReason = "";
        // The due date follows the customer's payment terms only on invoices and bills of supply.
        // For example, terms of 30 days on a document dated the 1st of a 30-day month give the 1st
        // of the next month.
        if (c is { TermsDays: > 0 } && d.Type is "invoice" or "bos") d.DueDate = d.Date.AddDays(c.TermsDays);
        // A customer with no state gets the business's own state as the place of supply, which
        // makes the supply intra-state.
        SetPlaceOfSupply(d, b, d.CustState.Length > 0 ? d.CustState : b.StateCode);
    }

    /// <summary>
    /// Example: for a business in state 27, a place of supply of 29 is inter-state, while 27 or an
    /// empty code is intra-state. Review then blocks the empty code when tax is charged.
    /// </summary>
    public static void SetPlaceOfSupply(Doc d, Business b, string stateCode)
    {
        d.PosState = stateCode;
        d.InterState = stateCode.Length > 0 && stateCode != b.StateCode;
    }

    void StoreDoc(Doc d)
    {
        // The Fy value is recalculated from the date on every save, so changing a draft's date can
        // move it into another series year.
        d.Fy = Fy.Of(d.Date);
        // One argument list serves both statements. The insert drops $id and the update drops
        // $business and $now, so a document never changes business and keeps its first created_at.
        // Amounts are stored as integers through Money.ToPaise, and the customer's GSTIN is passed
        // through Gstin.Clean before it is stored.
        var args = new[]
        {
            ("$business", (object)d.BusinessId), ("$type", d.Type), ("$fy", d.Fy), ("$date", d.Date), ("$due", d.DueDate is { } due ? Iso(due) : null),
            ("$customer", d.CustomerId), ("$cname", d.CustName.Trim()), ("$cgstin", Gstin.Clean(d.CustGstin)), ("$cstate", d.CustState),
            ("$pos", d.PosState), ("$inter", d.InterState), ("$incl", d.Inclusive), ("$rc", d.ReverseCharge), ("$charge", d.ChargeTax),
            ("$title", d.Title), ("$taxable", Money.ToPaise(d.Taxable)), ("$cgst", Money.ToPaise(d.Cgst)), ("$sgst", Money.ToPaise(d.Sgst)),
            ("$igst", Money.ToPaise(d.Igst)), ("$cess", Money.ToPaise(d.Cess)), ("$total", Money.ToPaise(d.Total)), ("$round", Money.ToPaise(d.RoundOff)),
            ("$payable", Money.ToPaise(d.Payable)), ("$ref", d.RefDocId), ("$rec", d.RecurringId), ("$data", Json.To(d.X)), ("$id", d.Id), ("$now", Clock.Unix),
        };

        if (d.Id == 0)
        {
            d.Id = Insert(@"INSERT INTO doc (business_id, type, fy, date, due_date, customer_id, cust_name, cust_gstin, cust_state, pos_state, inter_state, inclusive, reverse_charge, charge_tax, title,
    taxable, cgst, sgst, igst, cess, total, round_off, payable, ref_doc_id, recurring_id, data, created_at)
VALUES ($business, $type, $fy, $date, $due, $customer, $cname, $cgstin, $cstate, $pos, $inter, $incl, $rc, $charge, $title,
    $taxable, $cgst, $sgst, $igst, $cess, $total, $round, $payable, $ref, $rec, $data, $now)", args.Where(a => a.Item1 != "$id").ToArray());
        }
        else
        {
            Run(@"UPDATE doc SET type=$type, fy=$fy, date=$date, due_date=$due, customer_id=$customer, cust_name=$cname, cust_gstin=$cgstin, cust_state=$cstate, pos_state=$pos,
    inter_state=$inter, inclusive=$incl, reverse_charge=$rc, charge_tax=$charge, title=$title, taxable=$taxable, cgst=$cgst, sgst=$sgst, igst=$igst, cess=$cess,
    total=$total, round_off=$round, payable=$payable, ref_doc_id=$ref, recurring_id=$rec, data=$data
WHERE id=$id", args.Where(a => a.Item1 is not "$business" and not "$now").ToArray());
        }

        // Lines are replaced as a whole: all are deleted and re-inserted with pos set to their
        // index. Each save therefore gives the lines new ids, which are written back to the
        // objects. The line triggers allow this only while the document is a draft.
        Run("DELETE FROM doc_line WHERE doc_id=$i", ("$i", d.Id));
        for (var i = 0; i < d.Lines.Count; i++)
        {
            var l = d.Lines[i];
            // Here $id binds inv_disc. This is a separate command from the document's, so it does
            // not clash with the document's id parameter.
            l.Id = Insert(@"INSERT INTO doc_line (doc_id, pos, item_id, name, description, hsn, unit, qty, price, disc_kind, disc, rate, kind, cess_pct, cess_unit, is_shipping,
    gross, line_disc, inv_disc, ship_share, taxable, cgst, sgst, igst, cess)
VALUES ($doc, $pos, $item, $name, $desc, $hsn, $unit, $qty, $price, $dk, $disc, $rate, $kind, $cp, $cu, $ship, $gross, $ld, $id, $ss, $taxable, $cgst, $sgst, $igst, $cess)",
                ("$doc", d.Id), ("$pos", i), ("$item", l.ItemId), ("$name", l.Name.Trim()), ("$desc", l.Description.Trim()), ("$hsn", l.Hsn.Trim()),
                ("$unit", l.Unit.Trim()), ("$qty", Money.Plain(l.Qty)), ("$price", Money.Plain(l.Price)), ("$dk", l.DiscKind), ("$disc", Money.Plain(l.Disc)),
                ("$rate", Money.Plain(l.Rate)), ("$kind", l.Kind), ("$cp", Money.Plain(l.CessPct)), ("$cu", Money.Plain(l.CessPerUnit)), ("$ship", l.IsShipping),
                ("$gross", Money.ToPaise(l.Gross)), ("$ld", Money.ToPaise(l.LineDisc)), ("$id", Money.ToPaise(l.InvDisc)), ("$ss", Money.ToPaise(l.ShipShare)),
                ("$taxable", Money.ToPaise(l.Taxable)), ("$cgst", Money.ToPaise(l.Cgst)), ("$sgst", Money.ToPaise(l.Sgst)), ("$igst", Money.ToPaise(l.Igst)), ("$cess", Money.ToPaise(l.Cess)));
        }
    }

    public long SaveDraft(Doc d) => Write(() =>
    {
        // Checked here to give a clear message; the trigger would stop the update anyway, but with
        // a less helpful one. A new document, with id 0, skips the check.
        if (d.Id != 0 && Scalar("SELECT status FROM doc WHERE id=$i", ("$i", d.Id)) as string != "draft")
            throw new RuleException("This document has been finalised and can no longer be changed. Cancel it, or correct it with a credit or debit note.");
        var b = GetBusiness(d.BusinessId) ?? throw new RuleException("The business of this document no longer exists.");
        // The tax flags are made to follow the business's current settings before the totals are
        // worked out, so the stored totals and flags agree.
        d.ChargeTax = ChargesTax(b, d.Type);
        if (!d.ChargeTax) { d.Inclusive = false; d.ReverseCharge = false; }
        // An empty place of supply falls back to the business's state, and InterState is
        // recomputed from it.
        SetPlaceOfSupply(d, b, d.PosState.Length > 0 ? d.PosState : b.StateCode);
        d.Recompute();
        d.Title = TitleOf(d, b);
        StoreDoc(d);
        return d.Id;
    });

    /// <summary>
    /// Gives the document its number and fixes it. The supplier's details, the customer's place of supply
    /// and the tax rates are copied into the document as they stand, so an invoice issued in March 2026
    /// still shows what was true then even after the business moves, the customer's address changes, or a
    /// rate is revised. That snapshot, and the number, date and amounts, are the invoice.
    /// </summary>
    public string Finalise(long id) => Write(() =>
    {
        // Everything below runs in one transaction. If the review blocks, numbering fails or any
        // write fails, the document stays a draft and the series' next number is not used up.
        var d = GetDoc(id) ?? throw new RuleException("The document no longer exists.");
        if (!d.IsDraft) throw new RuleException("This document has already been finalised.");
        var b = GetBusiness(d.BusinessId);
        d.ChargeTax = ChargesTax(b, d.Type);
        // Totals and title are recomputed from the stored lines, so the review and the number
        // apply to the same figures.
        d.Recompute();
        d.Title = TitleOf(d, b);

        var blocking = Review(d, b).Where(x => x.Blocks).ToList();
        if (blocking.Count > 0) throw new RuleException(string.Join("\n", blocking.Select(x => x.Text)));

        // The supplier snapshot is a separate Business object built from b through Json, and it
        // keeps the business's id.
        d.X.Supplier = Json.From<Business>(Json.To(b));
        d.X.Supplier.Id = b.Id;
        // The snapshot and the recomputed totals are written while the document is still a draft.
        // After the status update below, the triggers would refuse this write.
        StoreDoc(d);

        // The number comes from the series for the document's type and for the year StoreDoc has
        // just set.
        var (number, seq) = TakeNumber(d.BusinessId, d.Type, d.Fy);
        // Status, number and sequence change together, as the CHECK constraint requires. The
        // status='draft' condition stops a document from being numbered twice.
        Run("UPDATE doc SET status='final', number=$n, seq=$s, finalised_at=$t WHERE id=$i AND status='draft'",
            ("$n", number), ("$s", seq), ("$t", Clock.Unix), ("$i", id));
        Audit(d.BusinessId, id, "Finalised", $"{d.Title} {number}, {Money.Rupees(d.Payable)}");
        return number;
    });

    /// <summary>
    /// Cancels a finalised document. The record stays, its number stays used and its place in the series is
    /// not reissued, because a gap is something a buyer or an officer can ask about. It also stops counting
    /// towards the returns.
    /// </summary>
    public void Cancel(long id, string reason) => Write(() =>
    {
        // The checks run in order: the document must be final, the reason must not be empty, no
        // unvoided payment may stand against it, and no final note may refer to it. The update
        // touches only the three columns that the doc_locked trigger allows a cancellation to set.
        var d = GetDoc(id) ?? throw new RuleException("The document no longer exists.");
        if (!d.IsFinal) throw new RuleException(d.IsDraft ? "A draft is deleted, not cancelled." : "This document is already cancelled.");
        if (reason.Trim().Length == 0) throw new RuleException("Say why the document is being cancelled.");
        if (Long("SELECT COUNT(*) FROM payment WHERE doc_id=$i AND voided_at=0", ("$i", id)) > 0)
            throw new RuleException("Payments are recorded against this document. Void them first.");
        if (Long("SELECT COUNT(*) FROM doc WHERE ref_doc_id=$i AND type IN ('credit', 'debit') AND status='final'", ("$i", id)) > 0)
            throw new RuleException("A credit or debit note has been issued against this document. Cancel that first.");
        Run("UPDATE doc SET status='cancelled', cancelled_at=$t, cancel_reason=$r WHERE id=$i", ("$t", Clock.Unix), ("$r", reason.Trim()), ("$i", id));
        Audit(d.BusinessId, id, "Cancelled", reason.Trim());
    });

    /// <summary>Permanently removes a draft. Finalised documents are never deleted.</summary>
    public void DeleteDraft(long id) => Write(() =>
    {
        // A missing id reads as null and fails this test, so an unknown document gets the same
        // message.
        if (Scalar("SELECT status FROM doc WHERE id=$i", ("$i", id)) as string != "draft")
            throw new RuleException("Only a draft can be deleted.");
        // Drafts that point at this one, such as a draft invoice made from a draft quotation, lose
        // the link. Foreign keys are on, and a remaining reference would stop the delete.
        Run("UPDATE doc SET ref_doc_id=NULL WHERE ref_doc_id=$i AND status='draft'", ("$i", id));
        Run("DELETE FROM doc WHERE id=$i", ("$i", id)); // lines cascade
    });

    /// <summary>
    /// A new draft that copies a document: its customer, lines and defaults. Used for copies, for
    /// converting a quotation into an invoice, and for issuing a credit or debit note against an invoice.
    /// </summary>
    public Doc CopyAs(long sourceId, string type)
    {
        // The copy is not saved here. It is returned for the screen, or for PrepareRecurring, to
        // save as a draft.
        var source = GetDoc(sourceId) ?? throw new RuleException("The document no longer exists.");
        var b = GetBusiness(source.BusinessId);
        // d is a separate object made from source through Json. The fields below are reset so it
        // starts as a fresh draft dated today.
        var d = Json.From<Doc>(Json.To(source));
        d.Id = 0;
        d.Status = "draft";
        d.Number = "";
        d.Seq = 0;
        d.Type = type;
        d.Date = Clock.Today;
        d.DueDate = null;
        d.Title = "";
        d.CancelledAt = d.CreatedAt = d.FinalisedAt = 0;
        d.CancelReason = "";
        d.RecurringId = null;
        d.RefDocId = null;
        d.X.Supplier = null;
        d.Lines.RemoveAll(l => l.IsShipping); // Freight is rebuilt by the totals.
        // Line ids are cleared so no line still carries the id of one of the source's rows;
        // StoreDoc assigns new ids on save.
        foreach (var l in d.Lines) l.Id = 0;

        // The tax flags follow the new type, so copying an invoice as a bill of supply or challan
        // drops inclusive pricing and reverse charge.
        d.ChargeTax = ChargesTax(b, type);
        if (!d.ChargeTax) { d.Inclusive = false; d.ReverseCharge = false; }

        if (type is "credit" or "debit")
        {
            // A correction refers to the document it corrects, and the reasons a buyer must be given
            // (Rule 53) are carried on every note.
            d.RefDocId = source.Id;
            d.X.RefNumber = source.Number;
            d.X.RefDate = Iso(source.Date);
            // A note made from another note points at that note's original invoice, not at the
            // note itself, so a chain of corrections all names one invoice. The reason is left
            // blank and shipping starts at 0.
            if (source.Type is "credit" or "debit") (d.RefDocId, d.X.RefNumber, d.X.RefDate) = (source.RefDocId, source.X.RefNumber, source.X.RefDate);
            d.X.Reason = "";
            d.X.Shipping = 0;
        }
        else if (source.Type is "quote" or "proforma" && type == "invoice")
        {
            // An invoice made from a quotation or proforma keeps a link to it; other copies have
            // none.
            d.RefDocId = source.Id;
        }

        // Keeps the source's payment term, not its due date: a source dated the 1st and due on the
        // 16th gives a copy due 15 days after today. A due date before the source's own date
        // counts as 0 days.
        if (source.DueDate is { } due && type is "invoice" or "bos") d.DueDate = d.Date.AddDays(Math.Max(0, due.DayNumber - source.Date.DayNumber));
        // Totals are worked out afresh, since shipping lines were removed and the type may have
        // changed.
        d.Recompute();
        return d;
    }

    // ----------------------------------------------------------------- payments

    static Payment ReadPayment(SqliteDataReader r) => new()
    {
        Id = N(r, 0), BusinessId = N(r, 1), DocId = N(r, 2), Date = Day(r, 3), Amount = M(r, 4), Mode = S(r, 5),
        Reference = S(r, 6), Note = S(r, 7), ReceiptNo = S(r, 8), CreatedAt = N(r, 9), VoidedAt = N(r, 10), VoidReason = S(r, 11),
        DocNumber = S(r, 12), CustName = S(r, 13),
    };

    /// <summary>
    /// Joined to doc for the document number and the customer name, which ReadPayment reads at
    /// positions 12 and 13. COALESCE turns a missing number into an empty string.
    /// </summary>
    const string PaymentSelect = "SELECT p.id, p.business_id, p.doc_id, p.date, p.amount, p.mode, p.reference, p.note, p.receipt_no, p.created_at, p.voided_at, p.void_reason, COALESCE(d.number, ''), d.cust_name FROM payment p JOIN doc d ON d.id = p.doc_id";

    public List<Payment> Payments(long business, long? doc = null, DateOnly? from = null, DateOnly? to = null, long? customer = null)
    {
        // A null filter means no filter, as in ListDocs. The customer filter goes through the
        // document's customer, because a payment has no customer of its own.
        lock (_gate) return Query(PaymentSelect + " WHERE p.business_id=$b AND ($d IS NULL OR p.doc_id=$d) AND ($c IS NULL OR d.customer_id=$c) AND ($from IS NULL OR p.date >= $from) AND ($to IS NULL OR p.date <= $to) ORDER BY p.date DESC, p.id DESC",
            ReadPayment, ("$b", business), ("$d", doc), ("$c", customer), ("$from", from is { } f ? Iso(f) : null), ("$to", to is { } t ? Iso(t) : null));
    }

    public Payment GetPayment(long id)
    {
        lock (_gate) return Query(PaymentSelect + " WHERE p.id=$i", ReadPayment, ("$i", id)).FirstOrDefault();
    }

    public long AddPayment(Payment p) => Write(() =>
    {
        // The row from ListDocs supplies Receivable and Balance, which the checks below use.
        var doc = RowOf(p.DocId) ?? throw new RuleException("The document no longer exists.");
        if (!doc.Receivable) throw new RuleException("Payments are recorded against finalised invoices, bills of supply and debit notes.");
        p.Amount = Money.R2(p.Amount);
        if (p.Amount <= 0) throw new RuleException("Enter the amount received.");
        // An amount may equal the balance but not go over it: with 1,000 due, 1,000 is accepted
        // and 1,000.01 refused.
        if (p.Amount > doc.Balance) throw new RuleException($"That is more than the {Money.Rupees(doc.Balance)} still due on {doc.Number}.");
        var d = GetDoc(p.DocId);
        p.BusinessId = d.BusinessId;
        // Receipt numbers come from their own "receipt" series, by the year of the payment's date
        // rather than the document's. This is inside the transaction, so a refused insert does not
        // use up a number.
        var (number, _) = TakeNumber(d.BusinessId, "receipt", Fy.Of(p.Date));
        p.ReceiptNo = number;
        p.CreatedAt = Clock.Unix;
        p.Id = Insert(@"INSERT INTO payment (business_id, doc_id, date, amount, mode, reference, note, receipt_no, created_at) VALUES ($b, $d, $dt, $a, $m, $r, $n, $no, $t)",
            ("$b", p.BusinessId), ("$d", p.DocId), ("$dt", p.Date), ("$a", Money.ToPaise(p.Amount)),
            ("$m", p.Mode.Trim()), ("$r", p.Reference.Trim()), ("$n", p.Note.Trim()), ("$no", number), ("$t", p.CreatedAt));
        // The audit row is filed against the document, so it appears in that document's history.
        Audit(d.BusinessId, d.Id, "Payment recorded", $"{Money.Rupees(p.Amount)} by {p.Mode}, receipt {number}");
        return p.Id;
    });

    public void VoidPayment(long id, string reason) => Write(() =>
    {
        // Voiding sets only voided_at and void_reason, the one change payment_locked allows, and
        // only once. A voided payment stays listed but no longer counts in ListDocs' paid total.
        var p = GetPayment(id) ?? throw new RuleException("The payment no longer exists.");
        if (p.VoidedAt != 0) throw new RuleException("This payment is already void.");
        if (reason.Trim().Length == 0) throw new RuleException("Say why the payment is being voided.");
        Run("UPDATE payment SET voided_at=$t, void_reason=$r WHERE id=$i", ("$t", Clock.Unix), ("$r", reason.Trim()), ("$i", id));
        Audit(p.BusinessId, p.DocId, "Payment voided", $"{Money.Rupees(p.Amount)}, receipt {p.ReceiptNo}: {reason.Trim()}");
    });

    // ---------------------------------------------------------------- recurring

    public List<Recurring> Recurrings(long business)
    {
        // Ordered by next date, so the soonest schedule comes first.
        lock (_gate) return Query("SELECT id, business_id, source_doc_id, every, next_date, active, label FROM recurring WHERE business_id=$b ORDER BY next_date",
            r => new Recurring { Id = N(r, 0), BusinessId = N(r, 1), SourceDocId = N(r, 2), Every = S(r, 3), NextDate = Day(r, 4), Active = N(r, 5) != 0, Label = S(r, 6) },
            ("$b", business));
    }

    /// <summary>
    /// An update changes only the schedule; the business and the source document stay as first
    /// saved. Active goes through Cmd as 1 or 0.
    /// </summary>
    public long SaveRecurring(Recurring x) => Write(() =>
    {
        if (x.Id == 0)
            x.Id = Insert("INSERT INTO recurring (business_id, source_doc_id, every, next_date, active, label) VALUES ($b, $s, $e, $n, $a, $l)",
                ("$b", x.BusinessId), ("$s", x.SourceDocId), ("$e", x.Every), ("$n", x.NextDate), ("$a", x.Active), ("$l", x.Label));
        else
            Run("UPDATE recurring SET every=$e, next_date=$n, active=$a, label=$l WHERE id=$i", ("$e", x.Every), ("$n", x.NextDate), ("$a", x.Active), ("$l", x.Label), ("$i", x.Id));
        return x.Id;
    });

    /// <summary>
    /// Deleting a schedule leaves the drafts it made. Their recurring_id column has no foreign key,
    /// so the delete is not blocked.
    /// </summary>
    public void DeleteRecurring(long id) => Write(() => Run("DELETE FROM recurring WHERE id=$i", ("$i", id)));

    /// <summary>
    /// Any value other than weekly, quarterly or yearly steps one month. AddMonths and AddYears
    /// clamp to the month's last day, so the 31st of January plus a month falls on the 28th or 29th
    /// of February.
    /// </summary>
    public static DateOnly Step(DateOnly date, string every) => every switch
    {
        "weekly" => date.AddDays(7),
        "quarterly" => date.AddMonths(3),
        "yearly" => date.AddYears(1),
        _ => date.AddMonths(1),
    };

    /// <summary>
    /// Issues every recurring document whose date has come, as a draft for the user to look at and
    /// finalise. Nothing is issued by itself: a draft's number is taken at the moment it is finalised,
    /// which is when it becomes part of the books.
    /// </summary>
    public int PrepareRecurring(long business)
    {
        // In read-only mode nothing is prepared and 0 is returned, instead of each write throwing.
        if (!CanWrite()) return 0;
        var made = 0;
        // The schedules are read once. Each one then moves its next date forward, both in memory
        // and in the table, as its drafts are made.
        foreach (var x in Recurrings(business).Where(x => x.Active))
        {
            var guard = 0;
            // Catches up on every missed date up to today, one draft per date, but at most 60 for
            // each schedule in one call. Any dates still due are handled on later calls.
            while (x.NextDate <= Clock.Today && guard++ < 60)
            {
                var source = GetDoc(x.SourceDocId);
                if (source == null) break;
                // Copied as the source's own type, then dated on the schedule's date instead of
                // today.
                var draft = CopyAs(source.Id, source.Type);
                draft.Date = x.NextDate;
                draft.RecurringId = x.Id;
                // The due date keeps the source's payment term, counted from the new date.
                if (source.DueDate is { } due) draft.DueDate = draft.Date.AddDays(Math.Max(0, due.DayNumber - source.Date.DayNumber));
                // A month-end cut short of the source's day (the 31st in February) goes back to that day where the month has it.
                bool cut = x.Every != "weekly" && x.NextDate.Day < source.Date.Day && x.NextDate.AddDays(1).Day == 1;
                x.NextDate = Step(x.NextDate, x.Every);
                // Example: a monthly schedule whose source is dated the 31st. The run on the 28th
                // of February sees 28 below 31 and the next day as the 1st, so the date was cut
                // short; stepping gives the 28th of March, which is put back to the 31st. Without
                // this, every later month would stay on the 28th.
                if (cut) x.NextDate = new DateOnly(x.NextDate.Year, x.NextDate.Month, Math.Min(source.Date.Day, DateTime.DaysInMonth(x.NextDate.Year, x.NextDate.Month)));
                // The draft and the new next date are saved in one transaction, so the same date
                // can be neither drafted twice nor skipped.
                Write(() => { SaveDraft(draft); Run("UPDATE recurring SET next_date=$n WHERE id=$i", ("$n", x.NextDate), ("$i", x.Id)); });
                made++;
            }
        }
        return made;
    }

    // ----------------------------------------------------------------- reports

    /// <summary>The reports in the order the sidebar lists them.</summary>
    public static readonly (string Query, string Title)[] ReportList =
    {
        ("sales", "Sales register"), ("salesrate", "Sales register by rate"), ("hsn", "HSN / SAC summary"),
        ("rate", "Tax rate summary"), ("notes", "Credit and debit note register"), ("numbers", "Document number summary"), ("month", "Sales by month"),
        ("customer", "Sales by customer"), ("item", "Sales by item"), ("outstanding", "Outstanding and ageing"), ("payments", "Payments received"),
    };

    /// <summary>
    /// Keys match ReportList. An unknown key gives an empty report titled with the key. The
    /// outstanding report ignores the period and is always as on today.
    /// </summary>
    public Report RunReport(string key, long business, DateOnly from, DateOnly to) => key switch
    {
        "sales" => SalesRegister(business, from, to),
        "salesrate" => SalesByRate(business, from, to),
        "hsn" => HsnSummary(business, from, to),
        "rate" => RateSummary(business, from, to),
        "notes" => NoteRegister(business, from, to),
        "numbers" => NumberSummary(business, from, to),
        "month" => SalesBy(business, from, to, "month"),
        "customer" => SalesBy(business, from, to, "customer"),
        "item" => SalesByItem(business, from, to),
        "outstanding" => Outstanding(business, Clock.Today),
        "payments" => PaymentRegister(business, from, to),
        _ => new Report { Title = key },
    };

    static string Period(DateOnly from, DateOnly to) => $"{from:d MMM yyyy} to {to:d MMM yyyy}";
    /// <summary>
    /// Empty when the business is not found. The GSTIN part is left off for a business without one.
    /// </summary>
    string BusinessLine(long business) => GetBusiness(business) is { } b ? b.Name + (b.Gstin.Length > 0 ? "  |  GSTIN " + b.Gstin : "") : "";
    /// <summary>
    /// A state code followed by a hyphen and its name; empty when there is no code.
    /// </summary>
    string Place(string code) => code.Length == 0 ? "" : code + "-" + StateName(code);

    (string, object)[] Range(long business, DateOnly from, DateOnly to) => new[] { ("$b", (object)business), ("$from", Iso(from)), ("$to", Iso(to)) };

    /// <summary>Every document that counts towards the returns, with the tax on it per rate.</summary>
    public Report SalesRegister(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "Sales register", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("Date", ColKind.Date, 0.9), new("Number", ColKind.Text, 1.3), new("Document", ColKind.Text, 1.1), new("Customer", ColKind.Text, 2), new("GSTIN", ColKind.Text, 1.5),
            new("Place of supply", ColKind.Text, 1.4), new("To", ColKind.Text, 0.5), new("Supply", ColKind.Text, 0.9), new("RCM", ColKind.Text, 0.4),
            new("Taxable value", ColKind.Money, 1), new("CGST", ColKind.Money, 1), new("SGST/UTGST", ColKind.Money, 1), new("IGST", ColKind.Money, 1), new("Cess", ColKind.Money, 1),
            new("Round off", ColKind.Money, 0.7), new("Invoice value", ColKind.Money, 1), new("Status", ColKind.Text, 0.8),
        }};
        // Invoices and bills of supply, final or cancelled, in number order within year and type.
        // A cancelled document keeps its row and number but shows zero amounts and "Cancelled", so
        // the series reads without gaps while the amounts count only final documents. The To
        // column is B2B when the buyer has a GSTIN and B2C otherwise.
        lock (_gate) r.Rows = Query(@"SELECT date, number, title, cust_name, cust_gstin, pos_state, inter_state, reverse_charge, status, taxable, cgst, sgst, igst, cess, round_off, payable
FROM doc WHERE business_id=$b AND type IN ('invoice', 'bos') AND status <> 'draft' AND date BETWEEN $from AND $to ORDER BY fy, type, seq",
            r => { var f = S(r, 8) == "final";
                return (object[])[Day(r, 0), S(r, 1), S(r, 2), S(r, 3), S(r, 4), Place(S(r, 5)), S(r, 4).Length > 0 ? "B2B" : "B2C", N(r, 6) != 0 ? "Inter-state" : "Intra-state", N(r, 7) != 0 ? "Y" : "", f ? M(r, 9) : 0m, f ? M(r, 10) : 0m, f ? M(r, 11) : 0m, f ? M(r, 12) : 0m, f ? M(r, 13) : 0m, f ? M(r, 14) : 0m, f ? M(r, 15) : 0m, f ? "" : "Cancelled"]; },
            Range(business, from, to));
        // Totals are added before the notes are built. The notes read the rows by position: 6 is
        // To, 7 is Supply, 9 to 15 are the amounts and 16 is the status.
        r.WithTotals("Total");
        // Adds one note for each combination of To and Supply among final rows, such as "B2B
        // inter-state", sorted by that key.
        foreach (var g in r.Rows.Where(r => (string)r[16] == "").GroupBy(r => $"{r[6]} {((string)r[7]).ToLowerInvariant()}").OrderBy(g => g.Key))
            r.Notes.Add($"{g.Key}: {Fmt.Count(g.Count(), "document", "documents")}, taxable {Money.Format(g.Sum(r => (decimal)r[9]))}, CGST {Money.Format(g.Sum(r => (decimal)r[10]))}, SGST/UTGST {Money.Format(g.Sum(r => (decimal)r[11]))}, IGST {Money.Format(g.Sum(r => (decimal)r[12]))}, cess {Money.Format(g.Sum(r => (decimal)r[13]))}, value {Money.Format(g.Sum(r => (decimal)r[15]))}");
        r.Notes.Add("Under reverse charge (RCM = Y) the tax shown is payable by the recipient and is not part of the invoice value.");
        return r;
    }

    /// <summary>The register a filing system reads, with one row per rate on each line.</summary>
    public Report SalesByRate(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "Sales register by rate", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("Date", ColKind.Date, .9), new("Number", ColKind.Text, 1.3), new("Customer", ColKind.Text, 2), new("GSTIN", ColKind.Text, 1.5), new("Place of supply", ColKind.Text, 1.4),
            new("To", ColKind.Text, .5), new("Supply", ColKind.Text, .9), new("Kind", ColKind.Text, .8), new("Rate %", ColKind.Number, .6),
            new("Taxable value", ColKind.Money, 1), new("CGST", ColKind.Money, 1), new("SGST/UTGST", ColKind.Money, 1), new("IGST", ColKind.Money, 1), new("Cess", ColKind.Money, 1),
        }};
        // One row for each document, kind and rate. Lines that are not taxable, and all lines on
        // documents that charge no tax, show a rate of 0 and group together. Rates are text, so
        // they are ordered by numeric value; in text order "12" would sort before "5". Only final
        // documents count here.
        lock (_gate) r.Rows = Query(@"SELECT d.date, d.number, d.cust_name, d.cust_gstin, d.pos_state, d.inter_state, l.kind, CASE WHEN l.kind = 0 AND d.charge_tax = 1 THEN l.rate ELSE '0' END AS r,
    SUM(l.taxable), SUM(l.cgst), SUM(l.sgst), SUM(l.igst), SUM(l.cess), d.charge_tax
FROM doc d JOIN doc_line l ON l.doc_id = d.id
WHERE d.business_id=$b AND d.type IN ('invoice', 'bos') AND d.status = 'final' AND d.date BETWEEN $from AND $to
GROUP BY d.id, l.kind, r ORDER BY d.fy, d.type, d.seq, CAST(r AS REAL)", r => (object[])[Day(r, 0), S(r, 1), S(r, 2), S(r, 3), Place(S(r, 4)), S(r, 3).Length > 0 ? "B2B" : "B2C", N(r, 5) != 0 ? "Inter-state" : "Intra-state", N(r, 13) == 0 ? "No tax charged" : KindName((TaxKind)N(r, 6)), D(r, 7), M(r, 8), M(r, 9), M(r, 10), M(r, 11), M(r, 12)], Range(business, from, to));
        return r.WithTotals("Total", 8);
    }

    /// <summary>
    /// Any kind not listed here, TaxKind.Taxable included, reads as Taxable.
    /// </summary>
    public static string KindName(TaxKind kind) => kind switch
    {
        TaxKind.Nil => "Nil-rated",
        TaxKind.Exempt => "Exempt",
        TaxKind.NonGst => "Non-GST",
        _ => "Taxable",
    };

    /// <summary>HSN-wise summary, the same way GSTR-1 reports it: by HSN, unit and rate.</summary>
    public Report HsnSummary(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "HSN / SAC summary", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("To", ColKind.Text, 0.5), new("HSN / SAC", ColKind.Text, 1), new("Unit", ColKind.Text, 0.6), new("Rate %", ColKind.Number, 0.6), new("Quantity", ColKind.Number, 0.9),
            new("Taxable value", ColKind.Money, 1), new("IGST", ColKind.Money, 1), new("CGST", ColKind.Money, 1), new("SGST/UTGST", ColKind.Money, 1), new("Cess", ColKind.Money, 1), new("Total value", ColKind.Money, 1),
        }};
        r.Notes.Add("Net of notes: invoices, bills of supply and debit notes add; credit notes are taken away. Cancelled documents are left out.");
        r.Notes.Add("Shipping spread over the lines is part of each line's taxable value.");

        // Groups are keyed by To, HSN, unit and rate. Each group holds six running sums: quantity,
        // taxable value, IGST, CGST, SGST and cess.
        var groups = new Dictionary<(string, string, string, decimal), decimal[]>();
        // Rows are signed in memory: credit notes subtract, while invoices, bills of supply and
        // debit notes add. Shipping lines add their value but no quantity, so freight does not
        // inflate the quantities.
        lock (_gate) foreach (var l in Query(@"SELECT d.cust_gstin <> '', l.hsn, l.unit, CASE WHEN l.kind = 0 AND d.charge_tax = 1 THEN l.rate ELSE '0' END, l.qty, l.is_shipping,
    l.taxable, l.igst, l.cgst, l.sgst, l.cess, d.type, d.reverse_charge
FROM doc d JOIN doc_line l ON l.doc_id = d.id
WHERE d.business_id=$b AND d.type IN ('invoice', 'bos', 'credit', 'debit') AND d.status = 'final' AND d.date BETWEEN $from AND $to",
            r => (N(r, 0) != 0 ? "B2B" : "B2C", S(r, 1), S(r, 2), D(r, 3), N(r, 5) != 0 ? 0m : D(r, 4), M(r, 6), M(r, 7), M(r, 8), M(r, 9), M(r, 10), S(r, 11) == "credit" ? -1m : 1m, N(r, 12) != 0), Range(business, from, to)))
        {
            var (b2b, hsn, unit, rate, qty, taxable, igst, cgst, sgst, cess, sign, rc) = l;
            var key = (b2b, hsn, unit, rate);
            if (!groups.TryGetValue(key, out var t)) groups[key] = t = new decimal[6];
            t[0] += sign * qty; t[1] += sign * taxable; t[2] += sign * igst; t[3] += sign * cgst; t[4] += sign * sgst; t[5] += sign * cess;
        }
        // Sorted by To, then HSN, then rate, then unit. An empty HSN shows as "(none)". The total
        // value is the taxable value plus the four taxes.
        foreach (var ((b2b, hsn, unit, rate), t) in groups.OrderBy(g => g.Key.Item1).ThenBy(g => g.Key.Item2).ThenBy(g => g.Key.Item4).ThenBy(g => g.Key.Item3))
            r.Rows.Add((object[])[b2b, hsn.Length > 0 ? hsn : "(none)", unit, rate, t[0], t[1], t[2], t[3], t[4], t[5], t[1] + t[2] + t[3] + t[4] + t[5]]);

        return r.WithTotals("Total", 3, 4);
    }

    public Report RateSummary(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "Tax rate summary", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("Documents", ColKind.Text, 1.2), new("Supply", ColKind.Text, 0.9), new("Kind", ColKind.Text, 1), new("Rate %", ColKind.Number, 0.6),
            new("Taxable value", ColKind.Money, 1), new("CGST", ColKind.Money, 1), new("SGST/UTGST", ColKind.Money, 1), new("IGST", ColKind.Money, 1), new("Cess", ColKind.Money, 1), new("Total tax", ColKind.Money, 1),
        }};
        r.Notes.Add("Credit notes are shown as negative amounts, so the total row is the net for the period.");
        // grp is 1 for sales, 2 for credit notes and 3 for debit notes. k is 9 for a document that
        // charges no tax, whatever its lines say. Only credit notes are negated, so the Net row is
        // sales plus debit notes minus credit notes, for each tax.
        lock (_gate) r.Rows = Query(@"SELECT CASE d.type WHEN 'credit' THEN 2 WHEN 'debit' THEN 3 ELSE 1 END AS grp, d.inter_state, CASE WHEN d.charge_tax = 0 THEN 9 ELSE l.kind END AS k,
    CASE WHEN l.kind = 0 AND d.charge_tax = 1 THEN l.rate ELSE '0' END AS r, SUM(l.taxable), SUM(l.cgst), SUM(l.sgst), SUM(l.igst), SUM(l.cess)
FROM doc d JOIN doc_line l ON l.doc_id = d.id
WHERE d.business_id=$b AND d.type IN ('invoice', 'bos', 'credit', 'debit') AND d.status = 'final' AND d.date BETWEEN $from AND $to
GROUP BY grp, d.inter_state, k, r ORDER BY grp, d.inter_state, k, CAST(r AS REAL)", r =>
            {
                var sign = N(r, 0) == 2 ? -1m : 1m;
                var (cg, sg, ig, ce) = (sign * M(r, 5), sign * M(r, 6), sign * M(r, 7), sign * M(r, 8));
                return (object[])[N(r, 0) == 2 ? "Credit notes" : N(r, 0) == 3 ? "Debit notes" : "Sales", N(r, 1) != 0 ? "Inter-state" : "Intra-state", N(r, 2) == 9 ? "No tax charged" : KindName((TaxKind)N(r, 2)), D(r, 3), sign * M(r, 4), cg, sg, ig, ce, cg + sg + ig + ce];
            }, Range(business, from, to));
        return r.WithTotals("Net", 3);
    }

    public Report NoteRegister(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "Credit and debit note register", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("Date", ColKind.Date, 0.9), new("Number", ColKind.Text, 1.2), new("Note", ColKind.Text, 0.8), new("Customer", ColKind.Text, 1.8),
            new("GSTIN", ColKind.Text, 1.5), new("Original invoice", ColKind.Text, 1.3), new("Its date", ColKind.Text, 0.9), new("Place of supply", ColKind.Text, 1.3),
            new("Taxable value", ColKind.Money, 1), new("CGST", ColKind.Money, 1), new("SGST/UTGST", ColKind.Money, 1), new("IGST", ColKind.Money, 1), new("Cess", ColKind.Money, 1), new("Note value", ColKind.Money, 1),
            new("Reason", ColKind.Text, 1.6), new("Status", ColKind.Text, 0.8),
        }};
        r.Notes.Add("Amounts are shown as on the notes, without sign. A credit note reduces sales; a debit note adds to them.");
        // Reads the original invoice's number and date and the reason from the document's stored
        // data. A reference date that parses is shown as dd-MM-yyyy, and one that does not is
        // shown as entered. Cancelled notes stay in the list with zero amounts, as in the sales
        // register.
        lock (_gate) r.Rows = Query(@"SELECT date, number, type, cust_name, cust_gstin, data, pos_state, status, taxable, cgst, sgst, igst, cess, payable
FROM doc WHERE business_id=$b AND type IN ('credit', 'debit') AND status <> 'draft' AND date BETWEEN $from AND $to ORDER BY fy, type, seq", r =>
            {
                var x = Json.From<DocExtra>(S(r, 5));
                var f = S(r, 7) == "final";
                var orig = DateOnly.TryParse(x.RefDate, out var o) ? o.ToString("dd-MM-yyyy") : x.RefDate;
                return (object[])[Day(r, 0), S(r, 1), S(r, 2) == "credit" ? "Credit" : "Debit", S(r, 3), S(r, 4), x.RefNumber, orig, Place(S(r, 6)), f ? M(r, 8) : 0m, f ? M(r, 9) : 0m, f ? M(r, 10) : 0m, f ? M(r, 11) : 0m, f ? M(r, 12) : 0m, f ? M(r, 13) : 0m, x.Reason, f ? "" : "Cancelled"];
            }, Range(business, from, to));
        return r;
    }

    /// <summary>The sequence the numbers were issued in, shown so a break in it is visible.</summary>
    public Report NumberSummary(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "Document number summary", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("Document", ColKind.Text, 1.3), new("Financial year", ColKind.Text, 0.9), new("From", ColKind.Text, 1.3), new("To", ColKind.Text, 1.3),
            new("Issued", ColKind.Number, 0.6), new("Cancelled", ColKind.Number, 0.7), new("Net issued", ColKind.Number, 0.7), new("Missing", ColKind.Number, 0.6), new("Cancelled numbers", ColKind.Text, 3),
        }};
        r.Notes.Add("\"Missing\" counts numbers between the first and last of the period that no document carries. It should always be zero.");
        // Numbered documents dated in the period, grouped by kind and year and ordered by
        // sequence. Kinds follow the order of DocTypes.All, so a kind not in that list sorts
        // first.
        lock (_gate)
            foreach (var g in Query("SELECT type, fy, seq, number, status FROM doc WHERE business_id=$b AND number IS NOT NULL AND date BETWEEN $from AND $to ORDER BY type, fy, seq",
                r => (type: S(r, 0), fy: (int)N(r, 1), seq: N(r, 2), number: S(r, 3), cancelled: S(r, 4) == "cancelled"), Range(business, from, to))
                .GroupBy(r => (r.type, r.fy)).OrderBy(g => Array.IndexOf(DocTypes.All, g.Key.type)).ThenBy(g => g.Key.fy))
            {
                var docs = g.ToList();
                // Example: sequences 1, 2, 4 and 5 give a span of 5 − 1 + 1 = 5 with four
                // documents, so one number is missing. Cancelled documents still count as issued,
                // because they keep their numbers.
                var span = (decimal)(docs[^1].seq - docs[0].seq + 1);
                var cancelled = (decimal)docs.Count(x => x.cancelled);
                r.Rows.Add((object[])[DocTypes.Name(g.Key.type), Fy.Label(g.Key.fy), docs[0].number, docs[^1].number, (decimal)docs.Count, cancelled, docs.Count - cancelled, span - docs.Count, string.Join(", ", docs.Where(x => x.cancelled).Select(x => x.number))]);
            }
        return r;
    }

    /// <summary>Sales by month or by customer, with the tax split so each can be reconciled against the return.</summary>
    public Report SalesBy(long business, DateOnly from, DateOnly to, string by)
    {
        var month = by == "month";
        var r = new Report { Title = month ? "Sales by month" : "Sales by customer", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new(month ? "Month" : "Customer", ColKind.Text, 2), new("Documents", ColKind.Number, 0.7), new("Taxable value", ColKind.Money, 1), new("Tax", ColKind.Money, 1), new("Total", ColKind.Money, 1),
        }};
        r.Notes.Add("Net of notes: credit notes are taken away, debit notes added. Tax is the tax charged on the documents (none under reverse charge).");

        // substr(date, 1, 7) keeps the yyyy-MM part of a stored date, which groups rows by month.
        // The Documents column counts only invoices and bills of supply, because SUM over a
        // true-or-false test counts the trues; notes change the amounts but not the count. Tax
        // under reverse charge counts as 0.
        var key = month ? "substr(date, 1, 7)" : "cust_name";
        lock (_gate) r.Rows = Query("SELECT " + key + @" AS k, SUM(type IN ('invoice', 'bos')), SUM(CASE type WHEN 'credit' THEN -taxable ELSE taxable END),
    SUM((CASE type WHEN 'credit' THEN -1 ELSE 1 END) * (CASE reverse_charge WHEN 1 THEN 0 ELSE cgst + sgst + igst + cess END)),
    SUM(CASE type WHEN 'credit' THEN -total ELSE total END)
FROM doc WHERE business_id=$b AND type IN ('invoice', 'bos', 'credit', 'debit') AND status = 'final' AND date BETWEEN $from AND $to
GROUP BY k ORDER BY " + (month ? "k" : "5 DESC"),
            r => (object[])[month ? DateOnly.ParseExact(S(r, 0) + "-01", "yyyy-MM-dd").ToString("MMM yyyy") : (S(r, 0).Length > 0 ? S(r, 0) : "(no name)"), (decimal)N(r, 1), M(r, 2), M(r, 3), M(r, 4)], Range(business, from, to));
        return r.WithTotals("Total");
    }

    public Report SalesByItem(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "Sales by item", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("Item", ColKind.Text, 2.4), new("HSN / SAC", ColKind.Text, .9), new("Unit", ColKind.Text, .6), new("Quantity", ColKind.Number, .9),
            new("Taxable value", ColKind.Money, 1), new("Tax", ColKind.Money, 1), new("Total", ColKind.Money, 1),
        }};
        r.Notes.Add("Net of notes. The taxable value of a line includes its share of any shipping spread over the lines.");
        // Grouped in memory by name, HSN and unit, so one item sold under two names or units shows
        // as two rows. Quantity, taxable value and tax are signed, with credit notes subtracting.
        // Rows are ordered by taxable value, largest first.
        lock (_gate) r.Rows = Query(@"SELECT l.name, l.hsn, l.unit, l.qty, l.taxable, l.cgst + l.sgst + l.igst + l.cess, d.type
FROM doc d JOIN doc_line l ON l.doc_id = d.id
WHERE d.business_id=$b AND d.type IN ('invoice', 'bos', 'credit', 'debit') AND d.status = 'final' AND d.date BETWEEN $from AND $to",
            r => (S(r, 0), S(r, 1), S(r, 2), D(r, 3), M(r, 4), M(r, 5), S(r, 6) == "credit" ? -1m : 1m), Range(business, from, to))
            .GroupBy(x => (x.Item1, x.Item2, x.Item3))
            .Select(g => (object[])[g.Key.Item1, g.Key.Item2, g.Key.Item3, g.Sum(x => x.Item7 * x.Item4), g.Sum(x => x.Item7 * x.Item5), g.Sum(x => x.Item7 * x.Item6), g.Sum(x => x.Item7 * (x.Item5 + x.Item6))])
            .OrderByDescending(r => (decimal)r[4]).ToList();
        return r.WithTotals("Total", 3);
    }

    /// <summary>Who owes what, ageed from the due date where one was set and from the date of the document where none was.</summary>
    public Report Outstanding(long business, DateOnly asOf)
    {
        var r = new Report { Title = "Outstanding and ageing", Subtitle = $"{BusinessLine(business)}\nAs on {asOf:d MMM yyyy}", Cols = new()
        {
            new("Customer", ColKind.Text, 2), new("Number", ColKind.Text, 1.3), new("Date", ColKind.Date, .9), new("Due", ColKind.Date, .9), new("Days", ColKind.Number, .5),
            new("Invoice value", ColKind.Money, 1), new("Received", ColKind.Money, 1), new("Credited", ColKind.Money, 1), new("0-30", ColKind.Money, 1), new("31-60", ColKind.Money, 1),
            new("61-90", ColKind.Money, 1), new("Over 90", ColKind.Money, 1), new("Balance", ColKind.Money, 1),
        }};
        r.Notes.Add("Days are counted from the due date, or from the document's date where no due date was given.");

        // Only final documents of a receivable kind with a balance are listed, sorted by customer
        // name ignoring case, then by date.
        var docs = ListDocs(business, new DocFilter { Status = "final", Limit = int.MaxValue });
        foreach (var d in docs.Where(d => d.Receivable && d.Balance > 0).OrderBy(d => d.CustName, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Date))
        {
            // Days never go below 0, so a document not yet due sits in 0-30. A document due 45
            // days before asOf puts its balance in 31-60, and one exactly 30 days past due stays
            // in 0-30.
            var days = Math.Max(0, asOf.DayNumber - (d.DueDate ?? d.Date).DayNumber);
            var bal = d.Balance;
            r.Rows.Add((object[])[
                d.CustName.Length > 0 ? d.CustName : "(no name)", d.Number, d.Date, d.DueDate, (decimal)days,
                d.Payable, d.Paid, d.Credited,
                days <= 30 ? bal : 0m, days > 30 && days <= 60 ? bal : 0m, days > 60 && days <= 90 ? bal : 0m, days > 90 ? bal : 0m, bal]);
        }
        return r.WithTotals("Total", 4);
    }

    public Report PaymentRegister(long business, DateOnly from, DateOnly to)
    {
        var r = new Report { Title = "Payments received", Subtitle = BusinessLine(business) + "\n" + Period(from, to), Cols = new()
        {
            new("Date", ColKind.Date, .9), new("Receipt", ColKind.Text, 1.3), new("Customer", ColKind.Text, 2), new("Against", ColKind.Text, 1.3), new("Mode", ColKind.Text, 1),
            new("Reference", ColKind.Text, 1.4), new("Amount", ColKind.Money, 1), new("Status", ColKind.Text, .7),
        }};
        // Voided payments keep their row with an amount of 0 and "Void", so the receipt numbers
        // read without gaps.
        foreach (var p in Payments(business, from: from, to: to).OrderBy(p => p.Date).ThenBy(p => p.Id))
            r.Rows.Add((object[])[p.Date, p.ReceiptNo, p.CustName, p.DocNumber, p.Mode, p.Reference, p.VoidedAt == 0 ? p.Amount : 0m, p.VoidedAt == 0 ? "" : "Void"]);
        return r.WithTotals("Total");
    }

    /// <summary>The statement of account for one customer over a period of time.</summary>
    public Report Statement(long business, long customerId, DateOnly from, DateOnly to)
    {
        var cust = GetCustomer(customerId);
        var r = new Report { Title = "Statement of account", Subtitle = $"{BusinessLine(business)}\n{cust?.Name}{(cust?.Gstin is { Length: > 0 } ? "  |  GSTIN " + cust.Gstin : "")}\n{Period(from, to)}", Cols = new()
        {
            new("Date", ColKind.Date, .9), new("Particulars", ColKind.Text, 2.4), new("Number", ColKind.Text, 1.3), new("Billed", ColKind.Money, 1), new("Received / credited", ColKind.Money, 1), new("Balance", ColKind.Money, 1),
        }};

        // Each event is a date, a same-day order (0 for documents, 1 for credit notes, 2 for
        // payments), particulars, number, billed and received. On any one day, bills come first,
        // then credit notes, then payments, and after that by number.
        var events = new List<(DateOnly, int, string, string, decimal, decimal)>();
        // All of the customer's final documents are read regardless of period, because the opening
        // balance needs everything before it. Other document types add nothing.
        foreach (var d in ListDocs(business, new DocFilter { CustomerId = customerId, Status = "final", Limit = int.MaxValue }))
        {
            if (d.Type is "invoice" or "bos" or "debit") events.Add((d.Date, 0, d.Title, d.Number, d.Payable, 0m));
            else if (d.Type == "credit") events.Add((d.Date, 1, "Credit note", d.Number, 0m, d.Payable));
        }
        foreach (var p in Payments(business, customer: customerId).Where(p => p.VoidedAt == 0))
            events.Add((p.Date, 2, $"Payment by {p.Mode}{(p.Reference.Length > 0 ? ", " + p.Reference : "")} against {p.DocNumber}", p.ReceiptNo, 0m, p.Amount));

        // The opening balance is everything billed minus everything received or credited before
        // the start. Example: 1,000 billed and 400 received before the period, then an invoice of
        // 500 and a payment of 300 within it, give an opening of 600 and a closing of 800.
        var opening = events.Where(e => e.Item1 < from).Sum(e => e.Item5 - e.Item6);
        var running = opening;
        r.Rows.Add((object[])[from, "Opening balance", "", null, null, opening]);
        foreach (var e in events.Where(e => e.Item1 >= from && e.Item1 <= to).OrderBy(e => e.Item1).ThenBy(e => e.Item2).ThenBy(e => e.Item4))
        {
            running += e.Item5 - e.Item6;
            r.Rows.Add((object[])[e.Item1, e.Item3, e.Item4, e.Item5 == 0 ? null : e.Item5, e.Item6 == 0 ? null : e.Item6, running]);
        }
        // The billed and received totals add up the rows. The opening row adds nothing to them,
        // because its amount columns are null. The closing balance is the running figure.
        r.Totals = (object[])["", "Closing balance", "", r.Rows.Sum(r => (r[3] as decimal?) ?? 0), r.Rows.Sum(r => (r[4] as decimal?) ?? 0), running];
        return r;
    }

    /// <summary>The figures the dashboard shows, for a period.</summary>
    public (decimal Taxable, decimal Tax, int Invoices, decimal Outstanding, int Overdue, int Drafts) Dashboard(long business, DateOnly from, DateOnly to)
    {
        decimal taxable, tax; int invoices, drafts;
        lock (_gate)
        {
            // Net taxable value and net tax for the period, worked out as in sales by month, and a
            // count of invoices and bills of supply. COALESCE makes an empty period give zeros, so
            // the single row always exists.
            var r = Query(@"SELECT COALESCE(SUM(CASE type WHEN 'credit' THEN -taxable ELSE taxable END), 0),
    COALESCE(SUM((CASE type WHEN 'credit' THEN -1 ELSE 1 END) * (CASE reverse_charge WHEN 1 THEN 0 ELSE cgst + sgst + igst + cess END)), 0),
    COALESCE(SUM(type IN ('invoice', 'bos')), 0)
FROM doc WHERE business_id=$b AND type IN ('invoice', 'bos', 'credit', 'debit') AND status = 'final' AND date BETWEEN $from AND $to",
                r => (M(r, 0), M(r, 1), (int)N(r, 2)), Range(business, from, to))[0];
            (taxable, tax, invoices) = r;
            drafts = (int)Long("SELECT COUNT(*) FROM doc WHERE business_id=$b AND status='draft'", ("$b", business));
        }
        // Outstanding and overdue are not limited to the period: every final receivable document
        // with a balance counts, and it is overdue when its due date is before today.
        var open = ListDocs(business, new DocFilter { Status = "final", Limit = int.MaxValue }).Where(d => d.Receivable && d.Balance > 0).ToList();
        return (taxable, tax, invoices, open.Sum(d => d.Balance), open.Count(d => d.DueDate is { } due && due < Clock.Today), drafts);
    }

    /// <summary>
    /// INSERT OR IGNORE keeps an existing state code or unit, including one the user has edited.
    /// Rates and thresholds have no such key and are always inserted. These helpers take neither
    /// the lock nor Write, and rely on the caller's transaction, as when CreateV1 calls Seed.Fill.
    /// </summary>
    internal void SeedState(string code, string name, bool ut, bool selectable, DateOnly from) =>
        Run("INSERT OR IGNORE INTO state_code (code, name, ut, selectable, effective_from) VALUES ($c, $n, $u, $s, $f)",
            ("$c", code), ("$n", name), ("$u", ut), ("$s", selectable), ("$f", from));

    internal void SeedUnit(string code, string name) =>
        Run("INSERT OR IGNORE INTO unit (code, name) VALUES ($c, $n)", ("$c", code), ("$n", name));

    internal void SeedRate(decimal rate, DateOnly from, string note) =>
        Run("INSERT INTO tax_rate (rate, effective_from, note) VALUES ($r, $f, $n)", ("$r", Money.Plain(rate)), ("$f", from), ("$n", note));

    internal void SeedThreshold(string key, string value, DateOnly from, string note) =>
        Run("INSERT INTO threshold (key, value, effective_from, note) VALUES ($k, $v, $f, $n)", ("$k", key), ("$v", value), ("$f", from), ("$n", note));

    // ----------------------------------------------------------------- reference data

    public List<StateCode> States(bool all = false)
    {
        // Without all, only codes marked selectable are returned. Results are sorted by name.
        lock (_gate) return Query("SELECT code, name, ut, selectable, effective_from FROM state_code" + (all ? "" : " WHERE selectable=1") + " ORDER BY name",
            r => new StateCode(S(r, 0), S(r, 1), N(r, 2) != 0, N(r, 3) != 0, Day(r, 4)));
    }

    /// <summary>
    /// Searches every code, selectable or not, so a document or GSTIN that uses a non-selectable
    /// code still resolves. Each call runs a query, and Review calls these several times.
    /// </summary>
    public StateCode State(string code) => States(all: true).FirstOrDefault(s => s.Code == code);
    public string StateName(string code) => State(code)?.Name ?? "";
    public bool StateExists(string code) => State(code) != null;

    public void SaveState(StateCode s) => Write(() =>
    {
        // A code must be exactly two digits. An existing code is updated in place, so saving never
        // makes a second row for it.
        if (s.Code.Length != 2 || !s.Code.All(char.IsDigit)) throw new RuleException("A state code is two digits.");
        if (s.Name.Trim().Length == 0) throw new RuleException("Give the state a name.");
        Run("INSERT INTO state_code (code, name, ut, selectable, effective_from) VALUES ($c, $n, $u, $s, $f)"
          + " ON CONFLICT(code) DO UPDATE SET name=excluded.name, ut=excluded.ut, selectable=excluded.selectable, effective_from=excluded.effective_from",
            ("$c", s.Code), ("$n", s.Name.Trim()), ("$u", s.UnionTerritory), ("$s", s.Selectable), ("$f", s.From));
    });

    // ------------------------------------------------------------- tax rates and cess

    /// <summary>Every rate on record, by rate and then by the date it applies from.</summary>
    public List<TaxRate> AllRates()
    {
        // Sorted in memory, because the rate is text in the table; in numeric order, 5 comes
        // before 12.
        lock (_gate) return Query("SELECT id, rate, effective_from, effective_to, note FROM tax_rate", r => new TaxRate(N(r, 0), D(r, 1), Day(r, 2), DayOrNull(r, 3), S(r, 4))).OrderBy(r => r.Rate).ThenBy(r => r.From).ToList();
    }

    /// <summary>The distinct rates a business may charge on a date: what its settings offer in the rate list.</summary>
    public List<decimal> RatesOn(DateOnly date) =>
        AllRates().Where(r => r.From <= date && (r.To == null || r.To >= date)).Select(r => r.Rate).Distinct().OrderBy(r => r).ToList();

    public void SaveRate(TaxRate rate) => Write(() =>
    {
        // Both ends of a rate's period count as in force in RatesOn, so a rate whose start and end
        // are the same day applies for that one day.
        if (rate.Rate < 0 || rate.Rate > 100) throw new RuleException("A rate is between 0 and 100 percent.");
        if (rate.To is { } to && to < rate.From) throw new RuleException("The last day of a rate cannot be before its first.");
        if (rate.Id == 0)
            Run("INSERT INTO tax_rate (rate, effective_from, effective_to, note) VALUES ($r, $f, $t, $n)", ("$r", Money.Plain(rate.Rate)), ("$f", rate.From), ("$t", rate.To), ("$n", rate.Note));
        else
            Run("UPDATE tax_rate SET rate=$r, effective_from=$f, effective_to=$t, note=$n WHERE id=$i", ("$r", Money.Plain(rate.Rate)), ("$f", rate.From), ("$t", rate.To), ("$n", rate.Note), ("$i", rate.Id));
    });

    /// <summary>
    /// Deleting a rate changes only what RatesOn offers and what Review warns about. Each document
    /// line keeps its own rate as text.
    /// </summary>
    public void DeleteRate(long id) => Write(() => Run("DELETE FROM tax_rate WHERE id=$i", ("$i", id)));

    public List<CessRate> AllCess()
    {
        // Ordered by name, then by the date each cess applies from.
        lock (_gate) return Query("SELECT id, name, pct, per_unit, effective_from, effective_to FROM cess_rate ORDER BY name, effective_from",
            r => new CessRate(N(r, 0), S(r, 1), D(r, 2), D(r, 3), Day(r, 4), DayOrNull(r, 5)));
    }

    public void SaveCess(CessRate c) => Write(() =>
    {
        if (c.Name.Trim().Length == 0) throw new RuleException("Give the cess a name.");
        if (c.Id == 0)
            Run("INSERT INTO cess_rate (name, pct, per_unit, effective_from, effective_to) VALUES ($n, $p, $u, $f, $t)",
                ("$n", c.Name.Trim()), ("$p", Money.Plain(c.Pct)), ("$u", Money.Plain(c.PerUnit)), ("$f", c.From), ("$t", c.To));
        else
            Run("UPDATE cess_rate SET name=$n, pct=$p, per_unit=$u, effective_from=$f, effective_to=$t WHERE id=$i",
                ("$n", c.Name.Trim()), ("$p", Money.Plain(c.Pct)), ("$u", Money.Plain(c.PerUnit)), ("$f", c.From), ("$t", c.To), ("$i", c.Id));
    });

    public void DeleteCess(long id) => Write(() => Run("DELETE FROM cess_rate WHERE id=$i", ("$i", id)));

    public List<Threshold> AllThresholds()
    {
        // ThresholdOn filters this list. For a key, the record with the latest start on or before
        // the date wins. When there is no such record, or its value does not parse through
        // Money.Parse, the caller's fallback is used.
        lock (_gate) return Query("SELECT id, key, value, effective_from, note FROM threshold ORDER BY key, effective_from",
            r => new Threshold(N(r, 0), S(r, 1), S(r, 2), Day(r, 3), S(r, 4)));
    }

    /// <summary>A figure in force on the date; the code's own default if none is on record.</summary>
    public decimal ThresholdOn(string key, DateOnly date, decimal fallback) =>
        AllThresholds().Where(t => t.Key == key && t.From <= date).OrderBy(t => t.From).LastOrDefault() is { } found && Money.Parse(found.Value) is { } p ? p : fallback;

    public void SaveThreshold(Threshold t) => Write(() =>
    {
        // The value is stored as trimmed text and read back through Money.Parse, so anything that
        // does not parse is refused here. An update keeps the original key.
        if (Money.Parse(t.Value) == null) throw new RuleException("The value must be a number.");
        if (t.Id == 0)
            Run("INSERT INTO threshold (key, value, effective_from, note) VALUES ($k, $v, $f, $n)", ("$k", t.Key), ("$v", t.Value.Trim()), ("$f", t.From), ("$n", t.Note));
        else
            Run("UPDATE threshold SET value=$v, effective_from=$f, note=$n WHERE id=$i", ("$v", t.Value.Trim()), ("$f", t.From), ("$n", t.Note), ("$i", t.Id));
    });

    public List<(string Symbol, string Name)> Units()
    {
        lock (_gate) return Query("SELECT code, name FROM unit ORDER BY code", r => (S(r, 0), S(r, 1)));
    }

    // ------------------------------------------------------------- businesses

    static Business ReadBusiness(SqliteDataReader r)
    {
        // Most of a business is held as one JSON value. The id, logo and signature come from their
        // own columns and replace whatever the JSON holds.
        var b = Json.From<Business>(S(r, 1));
        b.Id = N(r, 0);
        b.Logo = r.IsDBNull(2) ? null : (byte[])r.GetValue(2);
        b.Signature = r.IsDBNull(3) ? null : (byte[])r.GetValue(3);
        return b;
    }

    public List<Business> Businesses()
    {
        lock (_gate) return Query("SELECT id, data, logo, signature FROM business ORDER BY name COLLATE NOCASE", ReadBusiness);
    }

    public Business GetBusiness(long id)
    {
        lock (_gate) return Query("SELECT id, data, logo, signature FROM business WHERE id=$i", ReadBusiness, ("$i", id)).FirstOrDefault();
    }

    /// <summary>What is wrong with a business's details, or "" when they will stand up in front of a buyer or an officer.</summary>
    public string BusinessProblem(Business b)
    {
        // The checks run in order and the first failure is returned, so the user fixes one thing
        // at a time. A registered business needs a valid GSTIN that matches the chosen state, and
        // any PAN given must match the one Gstin.Pan takes from the GSTIN.
        if (b.LegalName.Trim().Length == 0) return "Enter the legal name of the business.";
        if (!StateExists(b.StateCode)) return "Choose the state the business is in.";
        if (b.GstType == "unregistered")
        {
            if (b.Gstin.Length > 0) return "An unregistered business has no GSTIN. Clear it, or choose Regular or Composition.";
        }
        else
        {
            var p = Gstin.Problem(b.Gstin, StateExists);
            if (p.Length > 0) return "GSTIN: " + p;
            if (Gstin.StateCode(b.Gstin) != b.StateCode)
                return $"The GSTIN begins with {Gstin.StateCode(b.Gstin)} ({StateName(Gstin.StateCode(b.Gstin))}), but the state chosen is {StateName(b.StateCode)}.";
            if (b.Pan.Length > 0 && Gstin.Pan(b.Gstin) != Gstin.Clean(b.Pan)) return "The PAN is not the one inside the GSTIN.";
        }
        if (Gstin.PanProblem(b.Pan) is { Length: > 0 } pan) return "PAN: " + pan;
        // A UPI ID only has to contain an @ and no spaces.
        if (b.UpiId.Length > 0 && (!b.UpiId.Contains('@') || b.UpiId.Contains(' '))) return "A UPI ID looks like name@bank.";
        return "";
    }

    public long SaveBusiness(Business b) => Write(() =>
    {
        // GSTIN and PAN are cleaned before the checks, and a missing PAN is taken from a
        // 15-character GSTIN, so the PAN comparison is made on cleaned values.
        b.Gstin = Gstin.Clean(b.Gstin);
        b.Pan = Gstin.Clean(b.Pan);
        if (b.Pan.Length == 0 && b.Gstin.Length == 15) b.Pan = Gstin.Pan(b.Gstin);
        if (BusinessProblem(b) is { Length: > 0 } problem) throw new RuleException(problem);
        // The name is kept in its own column beside the JSON, so the list can be sorted by it in
        // SQL.
        if (b.Id == 0)
            b.Id = Insert("INSERT INTO business (name, data, logo, signature, created_at) VALUES ($n, $d, $l, $s, $t)",
                ("$n", b.Name), ("$d", Json.To(b)), ("$l", b.Logo), ("$s", b.Signature), ("$t", Clock.Unix));
        else
            Run("UPDATE business SET name=$n, data=$d, logo=$l, signature=$s WHERE id=$i", ("$n", b.Name), ("$d", Json.To(b)), ("$l", b.Logo), ("$s", b.Signature), ("$i", b.Id));
        return b.Id;
    });

    /// <summary>
    /// Does not go through Write: choosing a business is allowed even when writing is not, and it
    /// raises the business-changed event instead of Changed.
    /// </summary>
    public void SelectBusiness(long id)
    {
        SetState("business", id.ToString());
        Session.BusinessId = id;
        Session.RaiseBusinessChanged();
    }

    // ---------------------------------------------------------------- catalogue

    static Customer ReadCustomer(SqliteDataReader r)
    {
        // As with businesses, the id and business id come from columns and replace whatever the
        // JSON holds.
        var c = Json.From<Customer>(S(r, 2));
        c.Id = N(r, 0);
        c.BusinessId = N(r, 1);
        return c;
    }

    public List<Customer> Customers(long business, string search = null, bool showArchived = false)
    {
        // $a is a bool bound as 1 or 0, so "$a OR archived=0" includes archived customers only
        // when asked. A null search counts as empty and matches everything; percent signs are
        // removed from it.
        lock (_gate) return Query("SELECT id, business_id, data FROM customer WHERE business_id=$b AND ($a OR archived=0) AND ($q='' OR name LIKE $like OR gstin LIKE $like) ORDER BY name COLLATE NOCASE",
            ReadCustomer, ("$b", business), ("$a", showArchived), ("$q", search ?? ""), ("$like", $"%{(search ?? "").Replace("%", "")}%"));
    }

    public Customer GetCustomer(long id)
    {
        lock (_gate) return Query("SELECT id, business_id, data FROM customer WHERE id=$i", ReadCustomer, ("$i", id)).FirstOrDefault();
    }

    /// <summary>What is wrong with a customer's details, or "" when they are fit to put on an invoice.</summary>
    public string CustomerProblem(Customer c)
    {
        if (c.Name.Trim().Length == 0) return "Enter the customer's name.";
        if (c.Gstin.Length > 0)
        {
            var p = Gstin.Problem(c.Gstin, StateExists);
            if (p.Length > 0) return "GSTIN: " + p;
            // A customer's state may be left empty, but when one is given it must equal the code
            // Gstin.StateCode reads from the GSTIN.
            if (c.StateCode.Length > 0 && Gstin.StateCode(c.Gstin) != c.StateCode)
                return $"The GSTIN begins with {Gstin.StateCode(c.Gstin)} ({StateName(Gstin.StateCode(c.Gstin))}), but the state chosen is {StateName(c.StateCode)}.";
        }
        if (c.StateCode.Length > 0 && !StateExists(c.StateCode)) return c.StateCode + " is not a state code.";
        // Payment terms must be between 0 and 3650 days.
        if (c.TermsDays is < 0 or > 3650) return "Payment terms are a number of days.";
        return "";
    }

    public long SaveCustomer(Customer c) => Write(() =>
    {
        c.Name = c.Name.Trim();
        c.Gstin = Gstin.Clean(c.Gstin);
        // A missing state is filled in from a 15-character GSTIN before the checks run.
        if (c.StateCode.Length == 0 && c.Gstin.Length == 15) c.StateCode = Gstin.StateCode(c.Gstin);
        if (CustomerProblem(c) is { Length: > 0 } problem) throw new RuleException(problem);
        if (c.Id == 0)
            c.Id = Insert("INSERT INTO customer (business_id, name, gstin, state_code, archived, data) VALUES ($b, $n, $g, $s, $a, $d)",
                ("$b", c.BusinessId), ("$n", c.Name), ("$g", c.Gstin), ("$s", c.StateCode), ("$a", c.Archived), ("$d", Json.To(c)));
        else
            Run("UPDATE customer SET name=$n, gstin=$g, state_code=$s, archived=$a, data=$d WHERE id=$i",
                ("$n", c.Name), ("$g", c.Gstin), ("$s", c.StateCode), ("$a", c.Archived), ("$d", Json.To(c)), ("$i", c.Id));
        return c.Id;
    });

    static Item ReadItem(SqliteDataReader r)
    {
        var i = Json.From<Item>(S(r, 2));
        i.Id = N(r, 0);
        i.BusinessId = N(r, 1);
        return i;
    }

    public List<Item> Items(long business, string search = null, bool showArchived = false)
    {
        lock (_gate) return Query("SELECT id, business_id, data FROM item WHERE business_id=$b AND ($a OR archived=0) AND ($q='' OR name LIKE $like OR hsn LIKE $like) ORDER BY name COLLATE NOCASE",
            ReadItem, ("$b", business), ("$a", showArchived), ("$q", search ?? ""), ("$like", $"%{(search ?? "").Replace("%", "")}%"));
    }

    public Item GetItem(long id)
    {
        lock (_gate) return Query("SELECT id, business_id, data FROM item WHERE id=$i", ReadItem, ("$i", id)).FirstOrDefault();
    }

    public static string ItemProblem(Item i)
    {
        if (i.Name.Trim().Length == 0) return "Enter the item's name.";
        // An HSN or SAC code, when given, must be all digits and 2, 4, 6 or 8 long: "99831" fails
        // and "998314" passes.
        if (i.Hsn.Length > 0 && (!i.Hsn.All(char.IsDigit) || i.Hsn.Length is not (2 or 4 or 6 or 8))) return "An HSN or SAC code is 2, 4, 6 or 8 digits.";
        if (i.Price < 0) return "A price cannot be negative.";
        if (i.Rate < 0 || i.Rate > 100) return "A tax rate is between 0 and 100 percent.";
        if (i.CessPct < 0 || i.CessPerUnit < 0) return "Cess cannot be negative.";
        return "";
    }

    public long SaveItem(Item i) => Write(() =>
    {
        i.Name = i.Name.Trim();
        // Spaces inside the code are removed, so "9983 14" becomes "998314". Units are stored in
        // upper case.
        i.Hsn = i.Hsn.Trim().Replace(" ", "");
        i.Unit = i.Unit.Trim().ToUpperInvariant();
        if (ItemProblem(i) is { Length: > 0 } problem) throw new RuleException(problem);
        if (i.Id == 0)
            i.Id = Insert("INSERT INTO item (business_id, name, hsn, archived, data) VALUES ($b, $n, $h, $a, $d)",
                ("$b", i.BusinessId), ("$n", i.Name), ("$h", i.Hsn), ("$a", i.Archived), ("$d", Json.To(i)));
        else
            Run("UPDATE item SET name=$n, hsn=$h, archived=$a, data=$d WHERE id=$i", ("$n", i.Name), ("$h", i.Hsn), ("$a", i.Archived), ("$d", Json.To(i)), ("$i", i.Id));
        return i.Id;
    });

    // ------------------------------------------------------------------ numbering

    /// <summary>
    /// The series for a kind of document in a financial year. If the year has not been used yet, it starts
    /// from the most recent format for that kind, with the count back at 1, which is what people expect at
    /// the start of April without having to set a series up each year.
    /// </summary>
    public Series GetSeries(long business, string type, int fy)
    {
        lock (_gate)
        {
            // A stored row for exactly this year takes precedence.
            var s = Query("SELECT fy, prefix, width, next FROM series WHERE business_id=$b AND type=$t AND fy=$f",
                r => new Series { BusinessId = business, Type = type, Fy = (int)N(r, 0), Prefix = S(r, 1), Width = (int)N(r, 2), Next = N(r, 3) },
                ("$b", business), ("$t", type), ("$f", fy)).FirstOrDefault();
            if (s == null)
            {
                // Otherwise the most recent earlier year's prefix and width are carried forward,
                // with counting restarted at 1. With no earlier year, the type's default prefix
                // and a width of 4 are used. Nothing is stored until SaveSeries or TakeNumber
                // writes it.
                var last = Query("SELECT fy, prefix, width, next FROM series WHERE business_id=$b AND type=$t AND fy<$f ORDER BY fy DESC LIMIT 1",
                    r => new Series { BusinessId = business, Type = type, Fy = (int)N(r, 0), Prefix = S(r, 1), Width = (int)N(r, 2), Next = N(r, 3) },
                    ("$b", business), ("$t", type), ("$f", fy)).FirstOrDefault();
                s = new Series { BusinessId = business, Type = type, Fy = fy, Prefix = last?.Prefix ?? DocTypes.DefaultPrefix(type), Width = last?.Width ?? 4, Next = 1 };
            }
            // Used counts the numbers already issued in the year. For receipts, it counts payments
            // whose number starts with the formatted prefix, since payments have no year column.
            // For documents, it counts numbered documents of the type and year, cancelled ones
            // included.
            s.Used = type == "receipt"
                ? Long("SELECT COUNT(*) FROM payment WHERE business_id=$b AND receipt_no LIKE $p", ("$b", business), ("$p", Numbering.Prefix(s.Prefix, fy) + "%"))
                : Long("SELECT COUNT(*) FROM doc WHERE business_id=$b AND type=$t AND fy=$f AND number IS NOT NULL", ("$b", business), ("$t", type), ("$f", fy));
            return s;
        }
    }

    /// <summary>The longest number permitted on a kind of document, in force on the date.</summary>
    public int NumberMaxLength(DateOnly on) => (int)ThresholdOn(Seed.NumberMaxLength, on, 16);

    public void SaveSeries(Series s)
    {
        Write(() =>
        {
            // Once any number has been issued in the year, the series is frozen, so every number
            // in that year follows one format.
            var cur = GetSeries(s.BusinessId, s.Type, s.Fy);
            if (cur.Used > 0) throw new RuleException($"{cur.Used} number(s) of this series have already been issued for {Fy.Label(s.Fy)}, so it can no longer be changed. A new format can start with the next financial year.");
            s.Prefix = s.Prefix.Trim().ToUpperInvariant();
            if (s.Next < 1) throw new RuleException("The first number must be 1 or more.");
            if (DocTypes.Statutory(s.Type))
            {
                // The format is checked against the larger of 9,999 and ten times the first
                // number, rather than the first number itself, and against the length limit on the
                // date Fy.Start gives for the year.
                var problem = Numbering.Problem(s.Prefix, s.Width, s.Fy, NumberMaxLength(Fy.Start(s.Fy)), Math.Max(9_999, s.Next * 10));
                if (problem is { Length: > 0 }) throw new RuleException(problem);
            }
            // An upsert: a year with no row gets one, and an existing row that has not been used
            // is overwritten.
            Run(@"INSERT INTO series (business_id, type, fy, prefix, width, next) VALUES ($b, $t, $f, $p, $w, $n)
ON CONFLICT(business_id, type, fy) DO UPDATE SET prefix=excluded.prefix, width=excluded.width, next=excluded.next",
                ("$b", s.BusinessId), ("$t", s.Type), ("$f", s.Fy), ("$p", s.Prefix), ("$w", s.Width), ("$n", s.Next));
        });
    }

    /// <summary>Issues the next number of a series. Called within a transaction so two saves cannot share one.</summary>
    (string Number, long Seq) TakeNumber(long business, string type, int fy)
    {
        // Takes no lock and opens no transaction of its own, so it must run inside Write. That
        // way, reading next and storing next + 1 cannot be split by another issue, and a rollback
        // gives the number back.
        var s = GetSeries(business, type, fy);
        var number = Numbering.Format(s.Prefix, s.Width, fy, s.Next);
        var max = NumberMaxLength(Fy.Start(fy));
        // Only statutory kinds are held to the length limit.
        if (DocTypes.Statutory(type) && number.Length > max)
            throw new RuleException($"The next number, {number}, would have {number.Length} characters; the limit is {max}. Shorten the prefix of this series for the next financial year, or ask for help.");
        // On conflict only next changes, so an existing row keeps its prefix and width, while a
        // year used for the first time gets the carried-forward format stored with it. Example: a
        // series whose next is 7 issues number 7 and leaves next at 8.
        Run(@"INSERT INTO series (business_id, type, fy, prefix, width, next) VALUES ($b, $t, $f, $p, $w, $n)
ON CONFLICT(business_id, type, fy) DO UPDATE SET next=excluded.next",
            ("$b", business), ("$t", type), ("$f", fy), ("$p", s.Prefix), ("$w", s.Width), ("$n", s.Next + 1));
        return (number, s.Next);
    }

    /// <summary>
    /// Runs inside the caller's transaction, so an audit row is kept only if the action it records
    /// commits. Who comes from the operating system's user name.
    /// </summary>
    void Audit(long business, long? doc, string action, string detail = "") =>
        Run("INSERT INTO audit (business_id, doc_id, at, who, action, detail) VALUES ($b, $d, $t, $w, $a, $x)",
            ("$b", business), ("$d", doc), ("$t", Clock.Unix), ("$w", Environment.UserName), ("$a", action), ("$x", detail));

    /// <summary>
    /// Adds a line to the log that cannot be edited afterwards. Only for things that matter once done,
    /// such as printing a finalised document; the log is shown to anyone who asks how something came
    /// about, and it is the only record of those.
    /// </summary>
    public void Note(long business, long doc, string action, string detail = "")
    {
        // Takes the lock but not Write, so a note is added even in read-only mode and raises no
        // Changed event.
        lock (_gate) Audit(business, doc, action, detail);
    }

    // ---------------------------------------------------------------- the audit trail

    /// <summary>Everything recorded about one document, or about the whole business when <paramref name="doc"/> is null.</summary>
    public List<AuditEntry> AuditFor(long? doc, long business, int limit = 500)
    {
        // Newest first, at most limit rows. A null doc gives the whole business's log. The LEFT
        // JOIN keeps entries whose document row is missing, and these, like drafts, show an empty
        // number.
        lock (_gate)
            return Query("SELECT a.at, a.who, a.action, a.detail, COALESCE(d.number, '') FROM audit a LEFT JOIN doc d ON d.id=a.doc_id WHERE a.business_id=$b AND ($d IS NULL OR a.doc_id=$d) ORDER BY a.id DESC LIMIT $l",
                r => new AuditEntry(N(r, 0), S(r, 1), S(r, 2), S(r, 3), S(r, 4)), ("$b", business), ("$d", doc), ("$l", limit));
    }
}

/// <summary>One line of the audit trail.</summary>
public record AuditEntry(long At, string Who, string Action, string Detail, string DocNumber);
