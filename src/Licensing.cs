using Binder.Core;
using Mint.Client;

namespace Binder;

/// <summary>Whether Binder may work: the licence client for the data folder's licence folder, and
/// the status it last gave. Every job asks <see cref="Full"/> first.</summary>
public static class Licensing
{
    static LicenceClient? _client;
    static LicenceStatus? _status;

    /// <summary>Starts again from the licence folder of the data folder in use now, forgetting
    /// the status kept so far.</summary>
    public static void Reload()
    {
        _client = new LicenceClient(Paths.LicenceDir);
        _status = null;
    }

    /// <summary>True while Binder may do its work.</summary>
    public static bool Full => Status.CanRun;

    public static LicenceClient Client => _client ??= new LicenceClient(Paths.LicenceDir);

    /// <summary>The status kept by <see cref="Set"/>, or the client's on first use. A status
    /// answers for the moment it is read, so a trial that runs out while the window is open
    /// reads as ended at the next check.</summary>
    public static LicenceStatus Status => _status ??= Client.Status;

    /// <summary>The licence line of the sidebar and the lock screen.</summary>
    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        // Part of a day counts as a day, so a fresh trial reads 14 and the last day reads 1.
        LicenceState.None => $"Trial: {Fmt.Count((long)Math.Ceiling((status.Ends - DateTimeOffset.UtcNow).TotalDays), "day", "days")} left",
        LicenceState.Licensed => "Licensed",
        LicenceState.Expired => "Trial ended",
        _ => "Licence not known",
    };

    /// <summary>Raised when a licence action has given a new status.</summary>
    public static event Action? Changed;

    // The maker's store address is not known here; this reserved address stands in for it.
    public static string StoreUrl => "https://binder.example/buy";

    /// <summary>Keeps the status a licence action gave, and tells the window.</summary>
    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    public static string Version => typeof(Licensing).Assembly.GetName().Version!.ToString(3);
}
