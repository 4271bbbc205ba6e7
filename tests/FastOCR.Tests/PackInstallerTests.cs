/*
 * Tests the language pack installer against a Machine class that implements every interface the
 * installer depends on, plus the progress sink. Start records the argument line. When an exit code
 * is set, Start adds the configured packs to the present list and completes at once; otherwise it
 * returns a run that never ends. Each test then checks the overall outcome, the installed tags,
 * the recorded runs and the progress reports for each pack.
 */
using System.ComponentModel;
using FastOCR.Languages;

namespace FastOCR.Tests;

public sealed class PackInstallerTests
{
    [Fact]
    public async Task OneElevatedRunInstallsEveryMissingPack()
    {
        var machine = new Machine { Present = { "en-US" }, ExitCode = 0, InstallsOnRun = ["de-DE", "fr-FR"] };

        // en-US is already present, so only de-DE and fr-FR go into the single elevated run, each
        // as its own CapabilityName argument.
        var result = await machine.InstallAsync("en-US", "de-DE", "fr-FR");

        Assert.Equal(PackInstallOutcome.Success, result.Outcome);
        // The installed list keeps the request order and includes the pack that was already there.
        Assert.Equal(new[] { "en-US", "de-DE", "fr-FR" }, result.InstalledTags);
        var run = Assert.Single(machine.Runs);
        Assert.Contains("/CapabilityName:Language.OCR~~~de-DE~0.0.1.0 /CapabilityName:Language.OCR~~~fr-FR~0.0.1.0", run);
        Assert.DoesNotContain("en-US", run);
        Assert.Equal(
            new[] { PackState.Pending, PackState.Installing, PackState.Installed },
            machine.Reports.Where(r => r.ApiTag == "de-DE").Select(r => r.State));
    }

    [Theory]
    [InlineData(false, PackInstallOutcome.Declined)]
    [InlineData(true, PackInstallOutcome.NoAdminAvailable)]
    public async Task DecliningThePromptFailsEveryPack(bool standardUser, PackInstallOutcome expected)
    {
        // Starting the run throws, and the outcome then depends only on the user. It is Declined
        // when the user is not a standard user and NoAdminAvailable when they are.
        var machine = new Machine { IsStandardUser = standardUser, StartFails = new Win32Exception(1223) };

        var result = await machine.InstallAsync("de-DE");

        Assert.Equal(expected, result.Outcome);
        Assert.Empty(result.InstalledTags);
        // The last progress report marks the pack as failed.
        Assert.Equal(PackState.Failed, machine.Reports[^1].State);
    }

    [Fact]
    public async Task WithoutInternetNothingIsStarted()
    {
        var machine = new Machine { HasInternet = false, ExitCode = 0, InstallsOnRun = ["de-DE"] };

        var result = await machine.InstallAsync("de-DE");

        Assert.Equal(PackInstallOutcome.NoInternet, result.Outcome);
        // The network check happens before any launch, so no run is recorded.
        Assert.Empty(machine.Runs);
    }

    [Theory]
    [InlineData(0x800F0954u, true, PackInstallOutcome.BlockedByOrganisation)]
    [InlineData(0x800F0954u, false, PackInstallOutcome.Failed)]
    [InlineData(0x8024500Cu, false, PackInstallOutcome.BlockedByOrganisation)]
    [InlineData(0x80072EE7u, false, PackInstallOutcome.NoInternet)]
    public async Task TheExitCodeOfAFailedRunNamesTheCause(uint exitCode, bool organisationServer,
        PackInstallOutcome expected)
    {
        // The codes are above int.MaxValue, hence the unchecked cast. Per the cases, the same code
        // gives BlockedByOrganisation or Failed depending on whether an organisation update server
        // is in use.
        var machine = new Machine { UsesOrganisationUpdateServer = organisationServer, ExitCode = unchecked((int)exitCode) };

        var result = await machine.InstallAsync("de-DE");

        Assert.Equal(expected, result.Outcome);
    }

    [Fact]
    public async Task SomePacksInstalledIsPartial()
    {
        // The exit code signals failure, yet de-DE is present afterwards. The outcome therefore
        // follows what is installed after the run: one of two packs makes it Partial.
        var machine = new Machine { ExitCode = unchecked((int)0x800F0954u), InstallsOnRun = ["de-DE"] };

        var result = await machine.InstallAsync("de-DE", "fr-FR");

        Assert.Equal(PackInstallOutcome.Partial, result.Outcome);
        Assert.Equal(new[] { "de-DE" }, result.InstalledTags);
        Assert.Equal(PackState.Failed, machine.Reports.Last(r => r.ApiTag == "fr-FR").State);
    }

    [Theory]
    [InlineData(true, PackInstallOutcome.Cancelled)]
    [InlineData(false, PackInstallOutcome.TimedOut)]
    public async Task ARunThatDoesNotEndIsLeftCancelledOrTimedOut(bool cancel, PackInstallOutcome expected)
    {
        // ExitCode is unset, so the run never ends. With cancellation the 60-second timeout is
        // never reached; without it, the 50 ms timeout expires first.
        var machine = new Machine { Timeout = TimeSpan.FromMilliseconds(cancel ? 60_000 : 50) };
        using var cancellation = new CancellationTokenSource();

        // Cancellation comes only after InstallAsync has returned its task, and the single
        // recorded run shows the launch had already happened.
        var install = machine.InstallAsync(cancellation.Token, "de-DE");
        if (cancel)
        {
            cancellation.Cancel();
        }
        var result = await install;

        Assert.Equal(expected, result.Outcome);
        Assert.Single(machine.Runs);
    }

    private sealed class Machine : IUserContext, IElevatedLauncher, INetworkStatus, IUpdatePolicy, IInstalledPacks,
        IElevatedRun, IProgress<PackProgress>
    {
        public bool IsStandardUser { get; init; }
        public bool HasInternet { get; init; } = true;
        public bool UsesOrganisationUpdateServer { get; init; }
        public List<string> Present { get; } = new();
        public string[] InstallsOnRun { get; init; } = [];
        /// <summary>Null: the run never ends.</summary>
        public int? ExitCode { get; init; }
        public Exception? StartFails { get; init; }
        public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(1);
        public List<string> Runs { get; } = new();
        public List<PackProgress> Reports { get; } = new();
        /// <summary>
        /// Start replaces this with the task that completes with the run's exit code.
        /// </summary>
        public Task<int> Exited { get; private set; } = Task.FromResult(0);

        public Task<PackInstallResult> InstallAsync(params string[] tags) => InstallAsync(CancellationToken.None, tags);

        /// <summary>
        /// The machine passes itself for every dependency and as the progress sink.
        /// </summary>
        public Task<PackInstallResult> InstallAsync(CancellationToken cancellationToken, params string[] tags) =>
            new PackInstaller(this, this, this, this, this, Timeout)
                .InstallAsync(tags.Select(t => new PackRequest(t)).ToList(), this, cancellationToken);

        public IElevatedRun Start(string fileName, string arguments)
        {
            if (StartFails != null)
            {
                throw StartFails;
            }
            Runs.Add(arguments);
            if (ExitCode is { } code)
            {
                Present.AddRange(InstallsOnRun);
                Exited = Task.FromResult(code);
            }
            else
            {
                // A task that nothing completes, so only the timeout or cancellation can end the
                // wait.
                Exited = new TaskCompletionSource<int>().Task;
            }
            return this;
        }

        /// <summary>
        /// Returns a copy, so later changes to Present do not alter a list the installer already
        /// holds.
        /// </summary>
        public IReadOnlyCollection<string> InstalledTags() => Present.ToList();

        public void Report(PackProgress value) => Reports.Add(value);
    }
}
