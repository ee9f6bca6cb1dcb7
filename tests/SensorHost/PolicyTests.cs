/*
 * Drives the mode-pair policy, the desktop header group policy and the register engine directly
 * with in-memory channels, without going through CoolerControl. Mode-pair masks use bit 1 for the
 * CPU and bit 8 for the GPU, so 9 means both. A domain is taken only when both masks passed to
 * Tick include it, e.g. Tick(9, 1) takes the CPU alone. Saved journals and envelopes are deep
 * copies, so assertions see what was stored at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The Acer mode-pair policy, driven directly with a test-owned channel.
public class AcerPolicyTests {
    /// <summary>
    /// Admission callbacks that always allow the write.
    /// </summary>
    static readonly Action Admit = () => {};
    readonly List<Dictionary<string, object>> saved = new List<Dictionary<string, object>>();
    Dictionary<string, object> Last { get { return saved[saved.Count - 1]; } }
    /// <summary>
    /// Every save is appended as a copy, so saved holds the whole sequence of journal reasons.
    /// </summary>
    AcerFanModePolicy Open(AcerFan fan, Dictionary<string, object> journal = null, string boot = "boot-1") {
        return new AcerFanModePolicy(fan, o => saved.Add(Kit.Copy(o)), journal, Kit.Host, boot, () => DateTime.UtcNow);
    }
    static int[] Modes(AcerFan fan) { return new[] { (int)fan.Cpu, (int)fan.Gpu }; }

    [Fact]
    public void OnlyConsentedDomainIsTakenAndItIsReleasedAlone() {
        // CPU goes from 1 to 2 while the GPU stays 1. The journal records the intent before the
        // confirmation, with the CPU original of 1.
        var fan = new AcerFan(); var policy = Open(fan);
        policy.Tick(9, 1, Admit, Admit);
        Assert.Equal(new[] { 2, 1 }, Modes(fan));
        Assert.Equal(1, policy.OwnedMask);
        Assert.Equal(new[] { "TAKEOVER_INTENT", "COMMAND_CONFIRMED" }, saved.Select(j => (string)j["reason"]));
        Assert.Equal(1, Last["cpu_original"]);
        Assert.Equal("Applied", Last["cpu_phase"]);
        // Dropping both masks to 0 releases the CPU alone, restores 1 and records DOMAIN_RELEASED.
        policy.Tick(0, 0, Admit, Admit);
        Assert.Equal(new[] { 1, 1 }, Modes(fan));
        Assert.Equal(0, policy.OwnedMask);
        Assert.Equal("DOMAIN_RELEASED", Last["reason"]);
    }

    [Fact]
    public void ForeignModesAreBlockedNeverOverwritten() {
        var fan = new AcerFan { Gpu = 2 }; var policy = Open(fan);
        policy.Tick(9, 9, Admit, Admit);
        // A GPU already in Turbo is left unowned.
        Assert.Equal(1, policy.OwnedMask);
        // An outside write sets the CPU to 3. Two ticks later the CPU is blocked and no longer
        // owned, and the policy never writes it back.
        fan.Cpu = 3;
        policy.Tick(9, 9, Admit, Admit);
        policy.Tick(9, 9, Admit, Admit);
        Assert.Equal(new[] { 0, 1 }, new[] { (int)policy.OwnedMask, (int)policy.BlockedMask });
        Assert.Equal(3, (int)fan.Cpu);
        // Withdrawing the request clears the block; asking again finds the CPU still at 3 and
        // blocks it once more.
        policy.Tick(0, 0, Admit, Admit);
        Assert.Equal(0, policy.BlockedMask);
        policy.Tick(1, 1, Admit, Admit);
        Assert.Equal(new[] { 0, 1 }, new[] { (int)policy.OwnedMask, (int)policy.BlockedMask });
    }

    /// <summary>
    /// The first policy takes the CPU (1 to 2), and its last journal feeds a second policy. In the
    /// same boot the pending recovery restores 1 before any takeover and nothing is blocked. In
    /// another boot the CPU is left at 2 and both domains are blocked (mask 9).
    /// </summary>
    [Theory]
    [InlineData("boot-1", 1, 0)]
    [InlineData("boot-2", 2, 9)]
    public void JournalOfThisBootIsRestoredBeforeAnyNewTakeover(string boot, int cpu, int blocked) {
        var fan = new AcerFan();
        Open(fan).Tick(1, 1, Admit, Admit);
        var policy = Open(fan, Last, boot);
        Assert.True(policy.RecoveryPending);
        policy.Tick(1, 1, Admit, Admit);
        Assert.Equal(cpu, (int)fan.Cpu);
        Assert.Equal(blocked, policy.BlockedMask);
    }

    /// <summary>
    /// The configured mask is returned only when the stored target equals the channel's target and
    /// the mask is accepted: 9 passes, 2 gives 0, and another host's target gives 0.
    /// </summary>
    [Theory]
    [InlineData(9, true, 9)]
    [InlineData(9, false, 0)]
    [InlineData(2, true, 0)]
    public void ConsentNeedsAKnownMaskForThisTarget(int mask, bool sameTarget, int expected) {
        string target = new AcerFan().TargetId;
        var config = new Dictionary<string, object> { { "acer_fan_mask", mask }, { "acer_fan_target", sameTarget ? target : "acer-gaming-fan-modes-v1:" + Kit.Hex('B') } };
        Assert.Equal(expected, AcerFanControl.ConsentMask(config, target));
    }
}

// The desktop header group policy, with test-owned headers under a real lease.
public class GroupPolicyTests {
    /// <summary>
    /// Both headers use board character '9', so they share one host identity; envelope holds the
    /// copy from the last save.
    /// </summary>
    readonly string host = Kit.Hex('B'), boot = "wmi-boot-v1:" + Kit.Hex('F');
    readonly HeaderFan[] fans = { new HeaderFan('9', 1), new HeaderFan('9', 2) };
    Dictionary<string, object> envelope;
    string[] All { get { return fans.Select(f => f.TargetId).ToArray(); } }
    int[] Commands { get { return fans.Select(f => (int)f.Command).ToArray(); } }
    /// <summary>
    /// Each policy sees the same two headers as cpu:1 and system:2 and saves by copying into
    /// envelope.
    /// </summary>
    NativeFanGroupPolicy Open(NativeFanGroupLease lease, Dictionary<string, object> journal = null) {
        var members = new[] { new NativeFanMember("cpu:1", fans[0]), new NativeFanMember("system:2", fans[1]) };
        return new NativeFanGroupPolicy(lease, members, o => envelope = Kit.Copy(o), journal, 500, boot);
    }

    [Fact]
    public void OnlyTheConfirmedGroupBoostsAndStoppedHeadersWait() {
        // The second header reports 0 rpm, so it is not boosted until it spins.
        fans[1].Rpm = 0;
        using (var lease = NativeFanGroupLease.Acquire(host)) {
            var policy = Open(lease);
            // A target other than the group's own leaves the policy AVAILABLE without any write.
            policy.Tick("BOOSTER", "DESKTOP_FANS", "desktop-native-fans-v1:" + Kit.Hex('0'), true, 10, All);
            Assert.Equal("AVAILABLE", policy.Mode);
            Assert.Equal(0, fans[0].Writes);
            // With the policy's own Target the spinning header goes to 255 while the stopped one
            // stays at 100, giving PARTIAL.
            policy.Tick("BOOSTER", "DESKTOP_FANS", policy.Target, true, 11, All);
            Assert.Equal("PARTIAL", policy.Mode);
            Assert.Equal(new[] { 255, 100 }, Commands);
            fans[1].Rpm = 900;
            policy.Tick("BOOSTER", "DESKTOP_FANS", policy.Target, true, 12, All);
            Assert.Equal("ACTIVE", policy.Mode);
            Assert.Equal(new[] { 255, 255 }, Commands);
            // A selection naming a header outside the group ends it and restores the others.
            policy.Tick("BOOSTER", "DESKTOP_FANS", policy.Target, true, 13, new[] { new HeaderFan('9', 3).TargetId });
            Assert.True(policy.Terminal);
            Assert.Equal(new[] { 100, 100 }, Commands);
        }
    }

    [Fact]
    public void CrashedGroupIsRetiredInAnotherBootAndRestoredInThisOne() {
        // Disposing the lease without ending the policy leaves an active envelope, as an unclean
        // exit would.
        using (var lease = NativeFanGroupLease.Acquire(host)) {
            var policy = Open(lease);
            policy.Tick("BOOSTER", "DESKTOP_FANS", policy.Target, true, 10, All);
        }
        var crashed = envelope;
        Assert.True(NativeFanGroupPolicy.ValidateEnvelope(crashed, host));
        // Retiring in another boot only changes the envelope: it stops validating, and the headers
        // stay at 255.
        var retired = NativeFanGroupPolicy.RetireOtherBoot(crashed, host, "wmi-boot-v1:" + Kit.Hex('0'), 900);
        Assert.False(NativeFanGroupPolicy.ValidateEnvelope(retired, host));
        Assert.Equal(new[] { 255, 255 }, Commands);
        // Opening with the crashed envelope in this boot restores both headers to 100, takes no
        // ownership and saves an inactive envelope.
        using (var lease = NativeFanGroupLease.Acquire(host)) Assert.False(Open(lease, crashed).Owned);
        Assert.Equal(new[] { 100, 100 }, Commands);
        Assert.Equal(false, envelope["active"]);
    }
}

// The register layer under the Winbond/Fintek CPU fan bridge, over a test-owned bus.
public class DesktopChannelTests {
    /// <summary>
    /// Indexing the dictionary throws for any address that was not seeded, so an engine touching
    /// other registers fails the test; Registers lists the four seeded values in a fixed order.
    /// </summary>
    sealed class Bus : IDesktopFanBus {
        public readonly Dictionary<byte, byte> R = new Dictionary<byte, byte> { { 1, 0x80 }, { 4, 0xFF }, { 0x7C, 0xFF }, { 0x62, 0xFF } };
        public byte Read(byte address) { return R[address]; }
        public void Write(byte address, byte value) { R[address] = value; }
        public byte[] Registers { get { return new[] { R[1], R[4], R[0x7C], R[0x62] }; } }
    }

    [Fact]
    public void ManualModeTouchesOnlyThisChannelsBitsAndRestores() {
        var layout = new DesktopFanLayout("W83667HG", 0); var bus = new Bus();
        var engine = new DesktopFanEngine(layout, bus);
        var original = engine.Sample();
        Assert.Equal(0x80, layout.Mode(original));
        // Setting 200 must change exactly the expected bits of the four registers, and Owns must
        // accept the read-back for that command.
        engine.Set(original, 200);
        Assert.Equal(new byte[] { 200, 0xF3, 0xEF, 0xEF }, bus.Registers);
        Assert.True(layout.Owns(original, engine.Read(), 200, 0xFF, "APPLIED"));
        // Restore must write all four registers back to their sampled values.
        engine.Restore(original);
        Assert.Equal(new byte[] { 0x80, 0xFF, 0xFF, 0xFF }, bus.Registers);
        var stored = (Dictionary<string, object>)layout.Serialize(original);
        // A stored original with an altered field must be rejected on load.
        stored["m0"] = 0xFF;
        Assert.Throws<InvalidDataException>(() => layout.Deserialize(stored));
        // Once the first register no longer matches the sample, Set throws IOException.
        bus.R[1] = 10;
        Assert.Throws<IOException>(() => engine.Set(original, 200));
    }
}
