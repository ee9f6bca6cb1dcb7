/*
 * Exercises CoolerControl's CPU fan path with a simulated header and a clock the test moves by
 * hand through t. Each tick rereads config.json, so tests change modes between ticks by rewriting
 * it. The journal cooler-control.json in the state folder records ownership, which a later
 * instance reads to recover or to refuse. The tests cover the modes, recovery after an undisposed
 * run, an outside change, a channel that is not ready yet and a journal for another target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The CPU fan job: CoolerControl reads config.json each tick and drives CpuFanBoost.
public class CpuFanTests {
    readonly string app = Kit.Folder();
    string State { get { return Path.Combine(app, "state"); } }
    string Journal { get { return Path.Combine(State, "cooler-control.json"); } }
    /// <summary>
    /// The test clock in seconds, advanced by hand between ticks.
    /// </summary>
    double t = 1000;
    void Config(string mode, bool confirmed = true) {
        Kit.Write(Path.Combine(app, "config.json"), new Dictionary<string, object> { { "cpu_fan_mode", mode }, { "cpu_fan_confirmed", confirmed }, { "fan_smooth_down_percent_second", 5 } });
    }
    /// <summary>
    /// clockShift lowers what the clock delegate returns; a shift of 60 makes a new instance treat
    /// the journal as coming from another boot, as the OTHER_BOOT case shows.
    /// </summary>
    CoolerControl Open(Func<ICpuFanChannel> opener, double clockShift = 0) { return new CoolerControl(opener, State, Kit.Write, () => t - clockShift); }
    /// <summary>
    /// Passes t as both timestamps and 72.5 as the temperature.
    /// </summary>
    object Tick(CoolerControl c) { return c.Tick(app, t, 72.5, t, null); }

    [Theory]
    [InlineData("BOOSTER", true, "ACTIVE", 255)]
    // 72.5 °C between 60 and 85 gives 85 %: ceil(85 * 2.55) = 217, reached once the hold ends.
    [InlineData("SMOOTHED", true, "SMOOTHED", 217)]
    [InlineData("STANDARD", true, "AVAILABLE", 100)]
    [InlineData("BOOSTER", false, "AVAILABLE", 100)]
    public void ConfigModeDrivesTheFanAndDisposeRestoresIt(string mode, bool confirmed, string expected, int command) {
        var fan = new CpuFan(); Config(mode, confirmed);
        var control = Open(() => fan);
        // The second tick, five seconds after the first, is the one asserted.
        Tick(control); t += 5;
        var status = Tick(control);
        Assert.Equal(expected, Kit.P(status, "mode"));
        // An unconfirmed mode is requested as STANDARD, which leaves the command at 100.
        Assert.Equal(confirmed ? mode : "STANDARD", Kit.P(status, "requested"));
        Assert.Equal(command, (int)fan.Command);
        control.Dispose();
        Assert.Equal(new[] { 1, 100 }, new[] { (int)fan.Mode, (int)fan.Command });
        // After Dispose, SystemFanControl must read the CPU journal as inactive.
        Assert.True(SystemFanControl.CpuJournalInactive(State));
    }

    [Theory]
    [InlineData(0, 100, "RESTORED")]
    // A journal from another boot is retired without touching the registers.
    [InlineData(60, 255, "OTHER_BOOT")]
    public void ActiveJournalIsRecoveredOnTheNextStart(double bootShift, int command, string reason) {
        var fan = new CpuFan(); Config("BOOSTER");
        Tick(Open(() => fan));
        Assert.Equal(true, Kit.Read(Journal)["active"]);
        // The process died without Dispose; the next start finds the active journal.
        Open(() => fan, bootShift);
        // With shift 0 the new instance writes 100 back; with 60 it leaves 255 on the header and
        // only marks the journal inactive.
        Assert.Equal(command, (int)fan.Command);
        Assert.Equal(reason, Kit.Read(Journal)["reason"]);
        Assert.Equal(false, Kit.Read(Journal)["active"]);
    }

    [Fact]
    public void ExternalChangeIsLeftAloneUntilStandard() {
        var fan = new CpuFan(); Config("BOOSTER");
        var control = Open(() => fan);
        Tick(control);
        // Another writer changes mode and command behind the control's back.
        fan.Mode = 1; fan.Command = 50;
        t += 1; Assert.Equal("EXTERNAL_CHANGE", Kit.P(Tick(control), "mode"));
        // The following tick must not overwrite the change, so the command stays at 50.
        t += 1; Tick(control);
        Assert.Equal(50, (int)fan.Command);
        Assert.Equal("EXTERNAL_CHANGE", Kit.Read(Journal)["reason"]);
        // Passing through STANDARD clears the external-change state, so BOOSTER afterwards takes
        // the fan again.
        Config("STANDARD"); t += 1; Tick(control);
        Config("BOOSTER"); t += 1;
        Assert.Equal("ACTIVE", Kit.P(Tick(control), "mode"));
        control.Dispose();
        // Dispose restores the values sampled at the new takeover, so the command returns to 50,
        // not 100.
        Assert.Equal(50, (int)fan.Command);
    }

    [Fact]
    public void MissingChannelIsRetriedAfterBackoff() {
        var fan = new CpuFan(); bool ready = false; Config("BOOSTER");
        var control = Open(() => ready ? fan : null);
        // The opener returns null at first, which yields the not-yet-available error.
        Assert.Equal("Controle do CPU_FAN ainda indisponível.", Kit.P(Tick(control), "error"));
        ready = true; t += 1;
        // One second later the status is still UNAVAILABLE even though the channel is ready; only
        // the tick after that reaches ACTIVE.
        Assert.Equal("UNAVAILABLE", Kit.P(Tick(control), "mode"));
        t += 1;
        Assert.Equal("ACTIVE", Kit.P(Tick(control), "mode"));
    }

    [Fact]
    public void JournalOfAnotherTargetIsRefusedAndNotRetried() {
        var fan = new CpuFan(); int opened = 0; Config("BOOSTER");
        // An active journal naming another control path and this library pin must block any
        // takeover.
        Kit.Write(Journal, new { active = true, target = "/lpc/nct6798d/0/control/1", library = CpuFanBridge.Pin, boot_at = 0 });
        var control = Open(() => { opened++; return fan; });
        t += 100;
        var status = Tick(control);
        Assert.Equal("UNAVAILABLE", Kit.P(status, "mode"));
        Assert.Equal("Identidade do cooler divergente.", Kit.P(status, "error"));
        // A single open and no writes, even with the clock moved 100 seconds ahead, show the
        // refusal is not retried like the missing-channel case.
        Assert.Equal(1, opened);
        Assert.Equal(0, fan.Writes);
    }
}
