// A STAND-IN for Mint.Client, the client library of the licence and update server, which no package registry
// here serves. It is not the real client and talks to no server: it keeps the trial for real (started the first
// time the status is asked for in a data folder, recorded there, counted on the clock it is given), and every
// call that would need the server answers as the server would when it refuses. No key, file, setting or date
// makes it answer Licensed.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { NotActivated, Trial, Licensed, ReadOnly }

public enum CheckOutcome { Confirmed, Unreachable, Rejected }

public sealed class Licence
{
    public DateTime UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus
{
    public LicenceState State { get; init; }
    public string Message { get; init; } = "";
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed record ActivationResult(bool Success, string Error, string Message, LicenceStatus Status);

public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException() : Exception("The licence server could not be reached.");

public sealed class MintClient(string folder, int trialDays, Func<DateTime> now)
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string Folder => folder;

    string TrialFile => Path.Combine(folder, "mint-trial.txt");

    // When the trial started, and the latest time seen since, so that turning the PC's clock back does not extend it.
    // Seen is written down at most once an hour: the status is asked for by every control that writes.
    DateTime? _started, _seen;
    DateTime _written;

    /// <summary>Forgets what was read from the folder, so the next status reads it again.</summary>
    public void Reload() => _started = _seen = null;

    /// <summary>The status now: the trial, recorded the first time it is asked for, and then read-only.</summary>
    public LicenceStatus Status
    {
        get
        {
            if (_started is null) Read();
            var today = now();
            if (today > _seen)
            {
                _seen = today;
                if (today - _written >= TimeSpan.FromHours(1)) Write();
            }
            var ends = _started!.Value.AddDays(trialDays);
            return _seen < ends
                ? new LicenceStatus { State = LicenceState.Trial, Message = $"The trial ends on {ends:d MMM yyyy}." }
                : new LicenceStatus { State = LicenceState.ReadOnly, Message = $"The trial ended on {ends:d MMM yyyy} and there is no licence." };
        }
    }

    void Read()
    {
        var lines = File.Exists(TrialFile) ? File.ReadAllLines(TrialFile) : [];
        if (lines.Length == 2 && DateTime.TryParse(lines[0], Inv, DateTimeStyles.RoundtripKind, out var started)
            && DateTime.TryParse(lines[1], Inv, DateTimeStyles.RoundtripKind, out var seen))
            (_started, _seen, _written) = (started, seen, seen);
        else
        {
            // A record that cannot be read counts as a trial long over, not as a new one.
            _started = _seen = File.Exists(TrialFile) ? DateTime.MinValue : now();
            Write();
        }
    }

    void Write()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllLines(TrialFile, [_started!.Value.ToString("o", Inv), _seen!.Value.ToString("o", Inv)]);
        _written = _seen.Value;
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "unreachable",
            "The licence server could not be reached, so the key was not activated. Nothing has changed.", Status));

    public Task<CheckResult> RefreshAsync(bool force) => Task.FromResult(new CheckResult(CheckOutcome.Unreachable, Status));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException());

    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool elevate) =>
        throw new UpdateVerificationException("There is no verified update to install.");
}
