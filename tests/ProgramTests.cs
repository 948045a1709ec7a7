/*
 * Checks two early refusals of Install: with no payload resource, and while another setup process
 * is still running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ProgramTests {
    private static async Task<string> Refusal(bool automatic) {
        return (await Assert.ThrowsAsync<SetupFailure>(() => Program.Install(automatic, line => { }))).Message;
    }

    [Fact]
    public async Task InstallRefusesWithoutPayloadAndWhileAnEarlierSetupRuns() {
        // With no payload resource present, the missing stream reports PACKAGE_HASH.
        Assert.Equal("PACKAGE_HASH", await Refusal(false));
        Task<int> earlier = Task.Run(() => BootstrapCore.Run("sleep", "3", ".", 20, true));
        // Polls up to 100 times, 20 ms apart (about two seconds), until the started process is
        // seen as running.
        for (int i = 0; i < 100 && !BootstrapCore.SetupProcessStillRunning(); i++) Thread.Sleep(20);
        Assert.Equal("SETUP_ALREADY_RUNNING", await Refusal(true));
        Assert.Equal(0, await earlier);
        // Once the earlier run exits with 0, no setup process is reported.
        Assert.False(BootstrapCore.SetupProcessStillRunning());
    }
}
