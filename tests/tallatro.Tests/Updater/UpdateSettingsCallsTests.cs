using tallatro.Services;
using Xunit;
using static tallatro.Controls.UpdateSettings;
using StandIn = UpdaterStandIn.Program;

namespace tallatro.Tests.Updater;

public class UpdateSettingsCallsTests
{
    [Fact]
    public async Task Saved_policy_newer_release_install_and_then_up_to_date()
    {
        File.Delete(StandIn.StateFile);
        var releases = Directory.CreateTempSubdirectory("tallatro-releases-");
        Directory.CreateDirectory(Path.Combine(releases.FullName, "1.4.2"));
        // 1.3.0 is a plain file beside the 1.4.2 folder, and the check must still report 1.4.2.
        File.WriteAllText(Path.Combine(releases.FullName, "1.3.0"), "");
        using var stop = new CancellationTokenSource();
        var server = StandIn.RunAsync([releases.FullName, "1.2.0"], stop.Token);
        using var client = new NamedPipesClient("tallatro-updater");
        try
        {
            // The same calls and parameters as UpdateSettings, with its own records.
            var policy = new Policy(true, 6, true, false, "time", "06:30");
            await client.CallAsync<Info>("save", new() { ["policy"] = policy });
            var info = await client.CallAsync<Info>("info");
            Assert.Equal(policy, info!.Policy);

            info = await client.CallAsync<Info>("check");
            Assert.True(info!.State.Ready);
            Assert.Equal("1.4.2", info.State.Release?.Version);

            info = await client.CallAsync<Info>("install");
            Assert.Equal(("1.4.2", false, false), (info!.InstalledVersion, info.IsBusy, info.State.Error));

            info = await client.CallAsync<Info>("check");
            // After the install, 1.4.2 is both installed and newest, so the check reports
            // "aktuell" and nothing is ready.
            Assert.Equal(("aktuell", false), (info!.State.Status, info.State.Ready));
        }
        finally
        {
            // The server task is awaited after cancelling, so it has finished before its release
            // folder and state file are deleted.
            stop.Cancel();
            await server;
            releases.Delete(true);
            File.Delete(StandIn.StateFile);
        }
    }
}
