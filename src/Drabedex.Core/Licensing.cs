using Mint.Client;

namespace Drabedex.Core;

/// <summary>The licence as the program sees it: a trial, then read-only until a key is activated. The client keeps its
/// files in the data folder and counts the trial on the program's clock.</summary>
public static class Licensing
{
    public const int TrialDays = 30;
    public const string StoreUrl = "https://www.drabedex.com/buy";
    public const string ManageUrl = "https://www.drabedex.com/account";

    static MintClient? _client;

    /// <summary>The licence server's client, for the data folder in use.</summary>
    public static MintClient Client =>
        _client is { } c && c.Folder == Paths.DataDir ? c : _client = new MintClient(Paths.DataDir, TrialDays, () => Clock.Now);

    /// <summary>What the client says now, so that a trial running out while the program is open is seen.</summary>
    public static LicenceStatus Status => Client.Status;

    /// <summary>The trial is over and there is no licence.</summary>
    public static bool ReadOnly => Status.State is LicenceState.ReadOnly or LicenceState.NotActivated;

    /// <summary>Everything works: in the trial, or licensed.</summary>
    public static bool Full => Status.State is LicenceState.Trial or LicenceState.Licensed;

    public static UpdateInfo? PendingUpdate { get; set; }

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public static event Action? Changed;

    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => "Trial",
        LicenceState.ReadOnly => "Read-only: trial ended",
        _ => "Not activated",
    };

    /// <summary>Takes a status the client returned, and tells the screens.</summary>
    public static void Set(LicenceStatus status) => Changed?.Invoke();

    /// <summary>The client reads its files again.</summary>
    public static void Reload() => Client.Reload();
}
