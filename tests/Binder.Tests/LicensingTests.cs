using Binder.Core;
using Mint.Client;

namespace Binder.Tests;

[Collection("state")]
public sealed class LicensingTests : Fresh
{
    public LicensingTests() => Licensing.Reload();

    /// <summary>Writes the trial record the way the client keeps it: its start, in the licence folder.</summary>
    static void Started(string text)
    {
        Directory.CreateDirectory(Paths.LicenceDir);
        File.WriteAllText(Path.Combine(Paths.LicenceDir, "trial.txt"), text);
    }

    [Fact]
    public void A_fresh_data_folder_starts_a_14_day_trial_that_a_new_client_keeps()
    {
        Assert.True(Licensing.Full);
        var status = Licensing.Status;
        Assert.Equal(LicenceState.None, status.State);
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(status));
        // The worker reloads in its own process; it counts from the same recorded start.
        Licensing.Reload();
        Assert.Equal(status.Ends, Licensing.Status.Ends);
    }

    [Theory]
    [InlineData(-15, LicenceState.Expired)]
    // A clock set back before the recorded start does not lengthen the trial.
    [InlineData(1, LicenceState.Expired)]
    // An unreadable record is not a new trial.
    [InlineData(null, LicenceState.Unknown)]
    public void Past_the_trial_Binder_may_not_run_so_the_worker_refuses(int? startedDaysAgo, LicenceState state)
    {
        Started(startedDaysAgo is int d ? DateTimeOffset.UtcNow.AddDays(d).ToString("o") : "not a date");
        Licensing.Reload();
        // What Program's --worker and --licence roles branch on.
        Assert.False(Licensing.Full);
        Assert.False(Licensing.Status.CanRun);
        Assert.Equal(state, Licensing.Status.State);
    }

    [Fact]
    public async Task The_server_refuses_a_key_and_cannot_be_reached_leaving_the_trial_as_it_was()
    {
        var activation = await Licensing.Client.ActivateAsync("ABCD-EFGH-IJKL");
        Assert.False(activation.Success);
        Assert.Contains("not accepted", activation.Message);
        Licensing.Set(activation.Status);
        Assert.True(Licensing.Full);
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(Licensing.Status));

        var check = await Licensing.Client.RefreshAsync(force: true);
        Assert.Equal(CheckOutcome.Unreachable, check.Outcome);
        Assert.Equal(LicenceState.None, check.Status.State);
        Assert.False(await Licensing.Client.DeactivateAsync());
    }
}
