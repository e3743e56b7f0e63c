/*
 * LicenseService runs here with a trial kept in one file in a temporary folder and with an
 * injected clock. A new service is built for each simulated program start, so state carries over
 * only through that file. The tests expect one trial per machine that unlocks only its chosen
 * module for 14 days, ending at an excluded instant. A clock moved back by more than the allowed
 * slack ends the trial, both in a running service and after a restart.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Pellenex.Application.Abstractions;
using Pellenex.Infrastructure.Licensing;
using Xunit;

namespace Pellenex.Tests.Infrastructure;

/// <summary>The 14-day trial as LicenseService and TrialStore keep it, in a file slot in a temp folder; each service is one program start.</summary>
public sealed class TrialTests : IDisposable
{
    private static readonly DateTime T0 = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and starts with
    /// no trial recorded.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pellenex-trial").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private LicenseService StartAt(DateTime now) => Start(() => now);

    private LicenseService Start(Func<DateTime> clock)
    {
        var logger = NullLogger<LicenseService>.Instance;
        // Every start uses the same runtime.dat path, so a later start reads the trial an earlier
        // one wrote.
        var trial = new TrialStore([new FileTrialSlot(Path.Combine(_dir, "runtime.dat"))], TrialStore.DefaultDuration, logger);
        // No license file is written to the folder, so only the trial can grant modules. The clock
        // delegate is read on each check, which lets a test move time under a running service.
        return new LicenseService(new LicenseOptions { FilePath = Path.Combine(_dir, "license.lic") },
            new WindowsMachineFingerprintProvider(), logger, null, 1, trial: trial, utcNow: clock);
    }

    [Fact]
    public void A_trial_starts_once_and_grants_its_module_for_14_days()
    {
        var first = StartAt(T0);
        Assert.True(first.CanStartTrial);
        Assert.False(first.HasModule(LicenseModule.Restoran));
        Assert.True(first.StartTrial(LicenseModule.Restoran).Success);
        Assert.True(first.HasModule(LicenseModule.Restoran));
        Assert.False(first.HasModule(LicenseModule.Bakkal));
        Assert.Equal(T0.AddDays(14), first.TrialEndsUtc);

        // A day later, a fresh start refuses a second trial for another module.
        var restarted = StartAt(T0.AddDays(1));
        var again = restarted.StartTrial(LicenseModule.Bakkal);
        Assert.False(again.Success);
        Assert.False(restarted.HasModule(LicenseModule.Bakkal));

        // One minute before 14 days the module still works. At exactly 14 days the trial is over
        // and cannot be started again.
        Assert.True(StartAt(T0.AddDays(14).AddMinutes(-1)).HasModule(LicenseModule.Restoran));
        var expired = StartAt(T0.AddDays(14));
        Assert.False(expired.IsValid);
        Assert.False(expired.CanStartTrial);
        Assert.Contains("deneme süresi doldu", expired.InvalidReason);
        Assert.False(expired.StartTrial(LicenseModule.Restoran).Success);
    }

    [Fact]
    public void A_clock_set_back_beyond_the_tolerance_reads_as_expired()
    {
        var now = T0;
        var running = Start(() => now);
        Assert.True(running.StartTrial(LicenseModule.Bakkal).Success);
        now = T0.AddDays(3);
        Assert.True(running.HasModule(LicenseModule.Bakkal));
        // Going back one hour stays within the tolerance and going back three hours does not, so
        // the allowed slack lies between one and three hours.
        now = T0.AddDays(3).AddHours(-1);
        Assert.True(running.HasModule(LicenseModule.Bakkal));
        now = T0.AddDays(3).AddHours(-3);
        Assert.False(running.HasModule(LicenseModule.Bakkal));

        // A new start at the earlier time also reads the trial as ended, so the clock check works
        // from what the file recorded and not only from the running instance.
        var rolledBack = StartAt(now);
        Assert.False(rolledBack.HasModule(LicenseModule.Bakkal));
        Assert.Contains("saati geri alınmış", rolledBack.InvalidReason);
        Assert.False(rolledBack.StartTrial(LicenseModule.Bakkal).Success);
    }
}
