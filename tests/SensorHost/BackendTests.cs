/*
 * Builds CoolerControl with a FanBackendSelector fixed to one scope and checks that the matching
 * backend factory is used. It also checks that the backend's simulated hardware reaches the
 * expected state while ticking and that Dispose restores it. Each test writes config.json into its
 * own temporary data root. Until keeps ticking until a status field reaches a value, so changes
 * that take several ticks are awaited. Factories for backends a test does not expect throw, so a
 * wrong selection surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The backend the selector picks, joined through CoolerControl's full constructor as Main does.
public class BackendTests {
    /// <summary>
    /// A fresh folder per test instance; xUnit creates one instance per test, so tests never share
    /// config or state.
    /// </summary>
    readonly string app = Kit.Folder();
    string State { get { return Path.Combine(app, "state"); } }
    /// <summary>
    /// Takes alternating keys and values, e.g. ("cpu_fan_mode", "BOOSTER", "cpu_fan_confirmed",
    /// true) becomes a two-entry config.json; an odd count throws IndexOutOfRangeException on the
    /// last key.
    /// </summary>
    void Config(params object[] pairs) {
        var c = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) c[(string)pairs[i]] = pairs[i + 1];
        Kit.Write(Path.Combine(app, "config.json"), c);
    }
    /// <summary>
    /// Uses CoolerControl's full constructor, with the CPU opener defaulting to no channel, a clock
    /// fixed at 100 and the plan's host set to Kit.Host.
    /// </summary>
    CoolerControl Open(FanBackendScope scope, Func<ICpuFanChannel> cpu = null, Func<FanBackendPlan, AcerFanControl> acer = null,
        Func<FanBackendPlan, SystemFanControl> system = null, Func<FanBackendPlan, DesktopFanGroupControl> desktop = null) {
        var selector = new FanBackendSelector(() => new FanBackendPlan(scope, Kit.Host, null));
        // These throwing factories make a test fail if the selector picks a backend the test did
        // not supply.
        Func<FanBackendPlan, AcerFanControl> noAcer = p => { throw new InvalidOperationException("acer"); };
        Func<FanBackendPlan, SystemFanControl> noSystem = p => { throw new InvalidOperationException("system"); };
        return new CoolerControl(cpu ?? (() => null), State, Kit.Write, () => 100, selector, acer ?? noAcer, system ?? noSystem, desktop);
    }
    /// <summary>
    /// Ticks until the status value at key equals value, giving up after ten seconds, and returns
    /// the status that matched.
    /// </summary>
    object Until(CoolerControl control, string key, object value) {
        object status = null;
        Kit.Until(() => Equals(Kit.P(status = control.Tick(app, 1, null, 1, null), key), value));
        return status;
    }

    [Fact]
    public void CpuPlanDrivesTheCpuFan() {
        // BOOSTER with cpu_fan_confirmed drives the CPU header, and Dispose must write its
        // original command of 100 back.
        var fan = new CpuFan(); Config("cpu_fan_mode", "BOOSTER", "cpu_fan_confirmed", true);
        var control = Open(FanBackendScope.Cpu, () => fan);
        Until(control, "mode", "ACTIVE");
        control.Dispose();
        Assert.Equal(100, (int)fan.Command);
    }

    [Fact]
    public void SystemFansFollowConfirmedTargetAndRestoreOnDispose() {
        var fan = new FanSwitch();
        // The switch is turned on only when system_fans_confirmed is set and system_fans_target
        // equals the switch's TargetId.
        Config("cpu_fan_mode", "BOOSTER", "system_fans_confirmed", true, "system_fans_target", fan.TargetId);
        var control = Open(FanBackendScope.Lenovo, system: p => new SystemFanControl(State, Kit.Write, 500, () => fan));
        var status = Until(control, "mode", "ACTIVE");
        Assert.True(fan.On);
        Assert.Equal(true, Kit.P(status, "enabled"));
        control.Dispose();
        Assert.False(fan.On);
        // On Dispose, the reason for releasing is recorded in system-fans-control.json under the
        // state folder.
        Assert.Equal("RESTORED", Kit.Read(Path.Combine(State, "system-fans-control.json"))["reason"]);
    }

    [Fact]
    public void SystemFansStayClosedWhileCpuJournalIsActive() {
        var fan = new FanSwitch(); Config("cpu_fan_mode", "BOOSTER");
        // An active CPU journal left in cooler-control.json keeps the system switch closed: the
        // status is UNAVAILABLE with an error naming the pending CPU fan, and the switch is never
        // written.
        Kit.Write(Path.Combine(State, "cooler-control.json"), new { active = true });
        var control = Open(FanBackendScope.Hp, system: p => new SystemFanControl(State, Kit.Write, 500, () => fan));
        var status = Until(control, "mode", "UNAVAILABLE");
        Assert.Contains("CPU_FAN pendente", (string)Kit.P(status, "error"));
        Assert.Equal(0, fan.Writes);
        control.Dispose();
    }

    [Fact]
    public void AcerModesFollowConsentMaskAndRestoreOnDispose() {
        var fan = new AcerFan(); var journal = new MemoryJournal();
        // acer_fan_mask 9 consents to both domains (bits 1 and 8), so both modes go from 1 to 2;
        // Dispose returns both to 1 and marks the in-memory journal inactive.
        Config("cpu_fan_mode", "BOOSTER", "acer_fan_mask", 9, "acer_fan_target", fan.TargetId);
        var control = Open(FanBackendScope.Acer, acer: p => new AcerFanControl(p.Host, () => "boot-1", () => fan, () => journal, a => Kit.Read(Path.Combine(a, "config.json"))));
        var status = Until(control, "mode", "ACTIVE");
        Assert.Equal(new[] { 2, 2 }, new[] { (int)fan.Cpu, (int)fan.Gpu });
        Assert.Equal(true, Kit.P(status, "enabled"));
        control.Dispose();
        Assert.Equal(new[] { 1, 1 }, new[] { (int)fan.Cpu, (int)fan.Gpu });
        Assert.Equal(false, journal.Load()["active"]);
    }

    [Fact]
    public void DesktopGroupBoostsSelectedHeadersAndReleasesHardware() {
        // Host and boot strings of their own keep this group apart from Kit.Host; the envelope
        // lives in memory through the save and load delegates.
        string host = Kit.Hex('C'), boot = "wmi-boot-v1:" + Kit.Hex('D');
        var fans = new[] { new HeaderFan('E', 1), new HeaderFan('E', 2) };
        var members = new[] { new NativeFanMember("cpu:1", fans[0]), new NativeFanMember("system:1", fans[1]) };
        Dictionary<string, object> envelope = null;
        // The target comes from NativeFanGroupPolicy.TargetFor over the same host and members, and
        // desktop_fans_channels names both headers, so both reach 255.
        Config("cpu_fan_mode", "BOOSTER", "desktop_fans_confirmed", true, "desktop_fans_target", NativeFanGroupPolicy.TargetFor(host, members),
            "desktop_fans_channels", new[] { fans[0].TargetId, fans[1].TargetId });
        var selector = new FanBackendSelector(() => new FanBackendPlan(FanBackendScope.Desktop, host, null));
        var control = new CoolerControl(() => null, State, Kit.Write, () => 100, selector, p => null, p => null,
            p => new DesktopFanGroupControl(p.Host, grant => members, o => envelope = Kit.Copy(o), () => envelope, () => {}, 500, () => boot));
        var status = Until(control, "mode", "ACTIVE");
        Assert.Equal(new[] { 255, 255 }, new[] { (int)fans[0].Command, (int)fans[1].Command });
        Assert.Equal(new object[] { true, true }, new[] { Kit.P(status, "available"), Kit.P(status, "enabled") });
        Assert.Equal(2, ((System.Collections.ICollection)Kit.P(status, "eligible_targets")).Count);
        // A selection naming an empty channel falls back to the defaults, which release the group.
        Config("cpu_fan_mode", "BOOSTER", "desktop_fans_confirmed", true, "desktop_fans_target", NativeFanGroupPolicy.TargetFor(host, members), "desktop_fans_channels", new[] { "" });
        // requested_mode STANDARD shows the rewritten config was read. After Dispose both headers
        // are back at 100, the hardware owner is released and the saved envelope is inactive.
        try { Until(control, "requested_mode", "STANDARD"); } finally { control.Dispose(); }
        Assert.Equal(new[] { 100, 100 }, new[] { (int)fans[0].Command, (int)fans[1].Command });
        Assert.True(control.HardwareOwnerReleased);
        Assert.Equal(false, envelope["active"]);
    }

    [Fact]
    public void FailedSelectionReportsUnavailable() {
        // A selector that throws does not stop CoolerControl; instead the status is UNAVAILABLE
        // and carries the exception message as error.
        var selector = new FanBackendSelector(() => { throw new InvalidOperationException("Sem protocolo."); });
        var control = new CoolerControl(() => null, State, Kit.Write, () => 100, selector, p => null, p => null, null);
        Assert.Equal("Sem protocolo.", Kit.P(Until(control, "mode", "UNAVAILABLE"), "error"));
    }
}
