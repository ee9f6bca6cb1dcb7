/*
 * Checks the firmware full-speed switch policy and the backend selection that depends on its
 * recovery journals. FirmwareFanSwitchPolicy is driven by Tick calls with a mode string and a
 * flag, writes the FanSwitch stub, and hands each journal record to a save delegate. The tests
 * capture copies of these records, replay them into a new policy, or write them under a state
 * folder where FanRecoveryInventory and ExclusiveCpuFanChannel read them. FanBackendSelector is
 * checked for how a pending recovery, probe results and a maker string choose a scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The Lenovo/HP full-speed switch policy and its journal.
public class FirmwareFanTests {
    /// <summary>
    /// Holds every record passed to the save delegate, in order; Last is the newest.
    /// </summary>
    readonly List<Dictionary<string, object>> saved = new List<Dictionary<string, object>>();
    Dictionary<string, object> Last { get { return saved[saved.Count - 1]; } }
    FirmwareFanSwitchPolicy Open(FanSwitch fan, Dictionary<string, object> journal = null, double boot = 500) {
        // A copy of each record is stored rather than the object the policy passed in, and boot
        // defaults to 500 as the current boot.
        return new FirmwareFanSwitchPolicy(fan, o => saved.Add(Kit.Copy(o)), journal, boot);
    }

    [Fact]
    public void TakeoverIsJournaledAndWithdrawingBoosterRestores() {
        var fan = new FanSwitch(); var policy = Open(fan);
        // With the flag false, BOOSTER leaves the fan untouched.
        policy.Tick("BOOSTER", false);
        Assert.False(fan.On);
        policy.Tick("BOOSTER", true);
        Assert.True(fan.On);
        Assert.Equal("ACTIVE", policy.Mode);
        // A takeover journals three steps in order: prepared without a write, just before the
        // write, and after the command is applied.
        Assert.Equal(new[] { "PREPARED_NO_WRITE", "TAKEOVER_BEFORE_WRITE", "COMMAND_APPLIED" }, saved.Select(j => (string)j["reason"]));
        policy.Tick("SMOOTHED", true);
        Assert.False(fan.On);
        // Any mode other than BOOSTER, here SMOOTHED, switches the fan back off and records
        // RESTORED with active false.
        Assert.Equal("SMOOTHING_UNSUPPORTED", policy.Mode);
        Assert.Equal("RESTORED", Last["reason"]);
        Assert.Equal(false, Last["active"]);
    }

    [Fact]
    public void ExternalChangeDisownsWithoutWritingUntilBoosterIsWithdrawn() {
        var fan = new FanSwitch(); var policy = Open(fan);
        policy.Tick("BOOSTER", true);
        // Switching the fan off outside the policy sets up the external-change path; writes
        // records the fan's write count at this point.
        fan.On = false; int writes = fan.Writes;
        policy.Tick("BOOSTER", true);
        policy.Tick("BOOSTER", true);
        Assert.Equal("EXTERNAL_CHANGE", policy.Mode);
        Assert.Equal("EXTERNAL_CHANGE", Last["reason"]);
        // Once the change is seen, the policy gives up ownership and makes no further writes while
        // BOOSTER stays requested.
        Assert.Equal(writes, fan.Writes);
        policy.Tick("STANDARD", true);
        // Leaving BOOSTER and requesting it again lets the policy take over anew.
        policy.Tick("BOOSTER", true);
        Assert.True(fan.On);
        // Dispose switches the owned fan back off.
        policy.Dispose();
        Assert.False(fan.On);
    }

    [Theory]
    [InlineData(500, false, "RESTORED")]
    [InlineData(900, true, "OTHER_BOOT")]
    public void ActiveJournalIsRestoredOnlyInTheSameBoot(double boot, bool on, string reason) {
        var fan = new FanSwitch();
        Open(fan).Tick("BOOSTER", true);
        var journal = Last;
        // Replaying the active journal restores the fan only when the boot value matches; from
        // another boot it leaves the fan on and records OTHER_BOOT.
        Open(fan, journal, boot);
        Assert.Equal(on, fan.On);
        Assert.Equal(reason, Last["reason"]);
        journal["kind"] = FirmwareFanSwitchPolicy.HpKind;
        // A journal whose kind has been changed is refused instead of being replayed.
        Assert.Throws<InvalidOperationException>(() => Open(fan, journal, boot));
    }
}

// Which backend may open, from the recovery journals and the machine.
public class SelectionTests {
    [Fact]
    public void PendingJournalDecidesTheSystemProtocol() {
        string app = Kit.Folder(), root = Path.Combine(app, "state");
        Assert.Null(FanRecoveryInventory.SystemProtocol(root, Kit.Host));
        Kit.Write(Path.Combine(app, "config.json"), new { cpu_fan_mode = "BOOSTER", cpu_fan_confirmed = true });
        // A CoolerControl tick under a confirmed BOOSTER config leaves cooler-control.json, which
        // counts as a pending CPU recovery but not as a system protocol.
        new CoolerControl(() => new CpuFan(), root, Kit.Write, () => 10).Tick(app, 1, null, 1, null);
        Assert.Null(FanRecoveryInventory.SystemProtocol(root, Kit.Host));
        Assert.Equal(FanBackendScope.Cpu, FanRecoveryInventory.Pending(root, Kit.Host));
        // Checking for a different scope while the CPU journal is pending throws.
        Assert.Throws<InvalidDataException>(() => FanRecoveryInventory.Check(root, Kit.Host, FanBackendScope.Lenovo));
        new FirmwareFanSwitchPolicy(new FanSwitch(), o => Kit.Write(Path.Combine(root, "system-fans-control.json"), o), null, 500).Tick("BOOSTER", true);
        // With both journals present, Pending throws instead of choosing between them.
        Assert.Throws<InvalidDataException>(() => FanRecoveryInventory.Pending(root, Kit.Host));
        File.Delete(Path.Combine(root, "cooler-control.json"));
        // Once only system-fans-control.json remains, the kind it records becomes the system
        // protocol.
        Assert.Equal(FirmwareFanSwitchPolicy.LenovoKind, FanRecoveryInventory.SystemProtocol(root, Kit.Host));
    }

    [Fact]
    public void CpuChannelOpensOnlyWithoutOtherPendingRecovery() {
        string root = Path.Combine(Kit.Folder(), "state"), host = Kit.Hex('D'); int opened = 0;
        Func<ICpuFanChannel> opener = () => { opened++; return new HeaderFan('D', 1); };
        using ((IDisposable)ExclusiveCpuFanChannel.Acquire(host, root, opener)) {}
        new FirmwareFanSwitchPolicy(new FanSwitch(), o => Kit.Write(Path.Combine(root, "system-fans-control.json"), o), null, 500).Tick("BOOSTER", true);
        // With a system-fans journal pending, Acquire refuses before calling the opener, so opened
        // stays at 1.
        Assert.Throws<InvalidDataException>(() => ExclusiveCpuFanChannel.Acquire(host, root, opener));
        Assert.Equal(1, opened);
        // A CpuFan opener on a fresh state folder for this host is refused.
        Assert.Throws<InvalidOperationException>(() => ExclusiveCpuFanChannel.Acquire(host, Path.Combine(Kit.Folder(), "state"), () => new CpuFan()));
    }

    // Scopes: 0 Cpu, 1 Lenovo, 2 Hp, 3 Acer, 4 Desktop; -1 nothing pending.
    [Theory]
    [InlineData(0, false, "HP", 0)]
    [InlineData(4, false, null, 4)]
    [InlineData(-1, true, "LENOVO", 0)]
    [InlineData(-1, false, " Acer Inc. ", 3)]
    [InlineData(-1, false, "Hewlett-Packard", 2)]
    [InlineData(1, true, "lenovo", 1)]
    public void ChooseKeepsRecoveryThenSuperIoThenMaker(int pending, bool superIo, string maker, int expected) {
        // A negative pending value is passed as null. The rows show that a pending scope wins over
        // Super I/O and maker; with nothing pending, Super I/O picks the CPU scope; otherwise the
        // maker string is matched ignoring case and surrounding spaces.
        Assert.Equal((FanBackendScope)expected, FanBackendSelector.Choose(pending < 0 ? (FanBackendScope?)null : (FanBackendScope)pending, superIo, maker));
    }

    [Fact]
    public void ChooseRefusesForeignRecoveryAndUnknownMakers() {
        // A pending firmware recovery that does not match the maker throws InvalidDataException,
        // while an unlisted maker with nothing pending throws InvalidOperationException.
        Assert.Throws<InvalidDataException>(() => FanBackendSelector.Choose(FanBackendScope.Hp, false, "LENOVO"));
        Assert.Throws<InvalidOperationException>(() => FanBackendSelector.Choose(null, false, "Dell Inc."));
    }

    [Fact]
    public void PlanProbesCpuThenDesktopThenMaker() {
        // This maker delegate throws if called, so every row using it proves that Plan decided
        // without asking for the maker.
        Func<string> unasked = () => { throw new InvalidOperationException("maker asked"); };
        // With both of the first two probes true the CPU scope is chosen; with only the first
        // true, the desktop scope is chosen.
        Assert.Equal(FanBackendScope.Cpu, FanBackendSelector.Plan(Kit.Host, null, () => true, () => true, unasked, () => false).Scope);
        Assert.Equal(FanBackendScope.Desktop, FanBackendSelector.Plan(Kit.Host, null, () => true, () => false, unasked, () => false).Scope);
        // The maker is read only when both probes are false.
        Assert.Equal(FanBackendScope.Lenovo, FanBackendSelector.Plan(Kit.Host, null, () => false, () => false, () => "LENOVO", () => false).Scope);
        // A pending CPU recovery keeps the CPU scope even when the second probe is false.
        Assert.Equal(FanBackendScope.Cpu, FanBackendSelector.Plan(Kit.Host, FanBackendScope.Cpu, () => true, () => false, unasked, () => true).Scope);
        // The second probe true without the first, with nothing pending, is refused.
        Assert.Throws<InvalidOperationException>(() => FanBackendSelector.Plan(Kit.Host, null, () => false, () => true, unasked, () => true));
        string app = Kit.Folder();
        // ExplicitDesktop reads config.json one folder above the state path and returns true only
        // once desktop_fans_confirmed is set there.
        Assert.False(FanBackendSelector.ExplicitDesktop(Path.Combine(app, "state")));
        Kit.Write(Path.Combine(app, "config.json"), new { desktop_fans_confirmed = true });
        Assert.True(FanBackendSelector.ExplicitDesktop(Path.Combine(app, "state")));
    }
}
