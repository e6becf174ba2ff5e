// A stand-in for the maker's licence client library (Mint.Client), which no package registry
// serves. It keeps a real local 14-day trial, and its licence server always refuses.
using System.Globalization;

namespace Mint.Client;

/// <summary>The licence client for one folder, where the trial's start is recorded.</summary>
public sealed class LicenceClient
{
    readonly string _folder;

    public LicenceClient(string folder) => _folder = folder;

    /// <summary>The status at this moment. The first read starts the trial and records when it
    /// started, so later reads (and other processes) count from the same moment.</summary>
    public LicenceStatus Status
    {
        get
        {
            var record = Path.Combine(_folder, "trial.txt");
            try
            {
                if (!File.Exists(record))
                {
                    Directory.CreateDirectory(_folder);
                    File.WriteAllText(record, DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                }
                return new LicenceStatus(DateTimeOffset.Parse(File.ReadAllText(record), CultureInfo.InvariantCulture));
            }
            // An unreadable record does not start the trial again: the state is unknown and Binder
            // may not run.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
                return new LicenceStatus("The trial record could not be read: " + e.Message);
            }
        }
    }

    /// <summary>The server never accepts a key; the status stays as it stands.</summary>
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult("refused", "The licence key was not accepted.", Status));

    /// <summary>There is never a licence to give back, so the server answers no.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    /// <summary>The server cannot be reached, so the status is the one recorded here.</summary>
    public Task<CheckResult> RefreshAsync(bool force) => Task.FromResult(new CheckResult(CheckOutcome.Unreachable, Status));
}

public enum LicenceState
{
    /// <summary>No licence: the trial is running.</summary>
    None,
    Licensed,
    Expired,
    /// <summary>The state could not be determined.</summary>
    Unknown,
}

public enum CheckOutcome { Unreachable }

/// <summary>The licence as read from the client. State, CanRun and Message answer for the moment
/// they are read, so a status that is kept turns to Expired when the trial runs out.</summary>
public sealed class LicenceStatus
{
    const int TrialDays = 14;
    readonly DateTimeOffset _started;
    readonly string? _problem;

    internal LicenceStatus(DateTimeOffset started) => (_started, Ends) = (started, started.AddDays(TrialDays));

    internal LicenceStatus(string problem) => _problem = problem;

    /// <summary>When the trial ends.</summary>
    public DateTimeOffset Ends { get; }

    // A start later than now means the clock was set back, which does not lengthen the trial.
    public LicenceState State =>
        _problem is not null ? LicenceState.Unknown
        : DateTimeOffset.UtcNow >= _started && DateTimeOffset.UtcNow < Ends ? LicenceState.None
        : LicenceState.Expired;

    public bool CanRun => State == LicenceState.None;

    public string Message => State switch
    {
        LicenceState.None => $"Binder is on its free {TrialDays}-day trial, until {Ends.ToLocalTime():d MMM yyyy, HH:mm}.",
        LicenceState.Expired => $"The free {TrialDays}-day trial has ended.",
        _ => _problem!,
    };

    /// <summary>The licence held on this PC; the stand-in's server never grants one.</summary>
    public object? Licence => null;
}

public sealed class ActivationResult
{
    internal ActivationResult(string error, string message, LicenceStatus status) =>
        (Error, Message, Status) = (error, message, status);

    /// <summary>The stand-in's server never accepts a key.</summary>
    public bool Success => false;
    public string Error { get; }
    public string Message { get; }
    public LicenceStatus Status { get; }
}

public sealed class CheckResult
{
    internal CheckResult(CheckOutcome outcome, LicenceStatus status) => (Outcome, Status) = (outcome, status);

    public CheckOutcome Outcome { get; }
    public LicenceStatus Status { get; }
}
