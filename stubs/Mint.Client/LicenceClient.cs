// Placeholder until issue 3.
namespace Mint.Client;

public enum LicenceState { None, Trial, Licensed, Expired, Unknown }

public enum CheckOutcome { Ok, Unreachable }

public sealed class LicenceStatus
{
    public bool CanRun { get; set; }
    public string Message { get; set; } = "";
    public LicenceState State { get; set; }
    public object? Licence { get; set; }
}

public sealed class ActivationResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public string Message { get; set; } = "";
    public LicenceStatus Status { get; set; } = new();
}

public sealed class CheckResult
{
    public CheckOutcome Outcome { get; set; }
    public LicenceStatus Status { get; set; } = new();
}

public sealed class LicenceClient
{
    public Task<ActivationResult> ActivateAsync(string key) => throw new NotImplementedException("issue 3");
    public Task<bool> DeactivateAsync() => throw new NotImplementedException("issue 3");
    public Task<CheckResult> RefreshAsync(bool force) => throw new NotImplementedException("issue 3");
}
