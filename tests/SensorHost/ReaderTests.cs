/*
 * Drives the reader loop's helpers with fake clocks and delegates. ReaderCycleTrace turns ticks
 * into per-phase and per-cycle timings, ReaderOutputPump writes submitted snapshots off the
 * caller's thread, MonitorPaths.Standby checks an activation record before announcing standby, and
 * FastThermalChannel.Requested reads config.json. Results are nested objects read through Kit.P
 * paths, and the pump tests poll with Kit.Until because the writes finish asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The reader cycle: trace, output pump, start handshake and the fast-channel request.
public class ReaderTests {
    /// <summary>
    /// Pulls each phase's p name out of a cycle's phases array, keeping the trace's order.
    /// </summary>
    static string[] Phases(object cycle) { return ((object[])Kit.P(cycle, "phases")).Select(p => (string)Kit.P(p, "p")).ToArray(); }

    [Fact]
    public void CycleTraceTimesPhasesAndGaps() {
        // Each clock call dequeues one tick in seconds, so the sequence of Begin, Mark and
        // Complete calls must match this list exactly.
        var ticks = new Queue<double>(new[] { 10.0, 10.1, 10.25, 10.3, 10.5, 10.6 });
        var trace = new ReaderCycleTrace(() => ticks.Dequeue(), () => 1700000000.5);
        trace.Begin(); trace.Mark("hardware"); trace.Mark("fans", 2);
        // Worked numbers: hardware spans 10.0 to 10.1 (100 ms), fans 10.1 to 10.25 (150 ms), and
        // the cycle 10.0 to 10.3 (300 ms); the argument is recorded as the publication time.
        var first = trace.Complete(3.5);
        Assert.Equal(new[] { "hardware", "fans" }, Phases(Kit.P(first, "cycle")));
        Assert.Equal(new[] { 100.0, 150.0 }, ((object[])Kit.P(first, "cycle.phases")).Select(p => (double)Kit.P(p, "ms")));
        // The first cycle has no predecessor, so its gap is null, and cycle.g is the wall clock
        // unchanged.
        Assert.Equal(new object[] { 300.0, null, 1700000000.5 }, new[] { Kit.P(first, "cycle.ms"), Kit.P(first, "cycle.gap"), Kit.P(first, "cycle.g") });
        trace.Begin();
        var second = trace.Complete(0);
        // The gap runs from the previous Begin at 10.0 to this Begin at 10.5, which gives 500 ms.
        Assert.Equal(500.0, Kit.P(second, "cycle.gap"));
        // tail keeps both completed cycles, and the maxima span them: 300 ms from the first cycle
        // and 3.5 ms of publication.
        Assert.Equal(2, ((object[])Kit.P(second, "tail")).Length);
        Assert.Equal(300.0, (double)Kit.P(second, "maximum_cycle_ms"), 6);
        Assert.Equal(3.5, Kit.P(second, "maximum_publication_ms"));
    }

    [Fact]
    public void CycleTraceKeepsTheWeightiestThirtyTwoPhasesInOrder() {
        double now = 0; var trace = new ReaderCycleTrace(() => now, () => 0);
        // Calling Mark before any Begin is an ordering error.
        Assert.Throws<InvalidOperationException>(() => trace.Mark("early"));
        trace.Begin();
        // Forty phases, each 1 ms long except p5, which lasts one second; p39 also carries a
        // weight of 3. Those two outrank the rest when only 32 are kept.
        for (int i = 0; i < 40; i++) { now += i == 5 ? 1 : 0.001; trace.Mark("p" + i, i == 39 ? 3 : 0); }
        Assert.Throws<ArgumentException>(() => trace.Mark(""));
        var cycle = Kit.P(trace.Complete(0), "cycle");
        var names = Phases(cycle);
        // 40 marks minus 32 kept leaves 8 omitted, and truncated reports that trimming took place.
        Assert.Equal(new object[] { 8, true }, new[] { Kit.P(cycle, "omitted"), Kit.P(cycle, "truncated") });
        Assert.Equal(32, names.Length);
        // Kept phases stay in mark order, not weight order.
        Assert.Equal(names.OrderBy(n => int.Parse(n.Substring(1))), names);
        Assert.Contains("p5", names);
        Assert.Equal("p39", names.Last());
        // Moving the clock backwards after Begin makes the next Mark throw instead of recording a
        // negative span.
        trace.Begin(); now -= 1;
        Assert.Throws<InvalidOperationException>(() => trace.Mark("back"));
    }

    [Fact]
    public void PumpWritesOnlyTheLatestSnapshot() {
        var written = new List<string>(); var gate = new ManualResetEventSlim();
        // The writer blocks on the gate, so later submissions pile up while the first write is in
        // flight.
        var pump = new ReaderOutputPump(b => { gate.Wait(); lock (written) written.Add(Encoding.UTF8.GetString(b)); }, () => 42);
        var first = Encoding.UTF8.GetBytes("a");
        pump.Submit(first, 1);
        Kit.Until(() => (bool)Kit.P(pump.Snapshot(), "busy"));
        // Changing the caller's array after Submit does not alter what gets written, so Submit
        // keeps its own copy.
        first[0] = (byte)'x';
        pump.Submit(Encoding.UTF8.GetBytes("b"), 2);
        // While the pump is busy, c replaces the waiting b: two writes complete and one
        // replacement is counted.
        pump.Submit(Encoding.UTF8.GetBytes("c"), 3);
        gate.Set();
        Kit.Until(() => (long)Kit.P(pump.Snapshot(), "completed") == 2);
        lock (written) Assert.Equal(new[] { "a", "c" }, written);
        Assert.Equal(1L, Kit.P(pump.Snapshot(), "replaced"));
        // last_success_sample_g is the second Submit argument of the last written snapshot, 3, not
        // the clock's 42.
        Assert.Equal(3.0, Kit.P(pump.Health(), "last_success_sample_g"));
        pump.Dispose();
        Assert.Throws<ObjectDisposedException>(() => pump.Submit(first, 4));
    }

    [Fact]
    public void PumpCountsSlotFailuresButStopsOnAnyOther() {
        int calls = 0;
        // The first write fails with a slot IO error carrying code 32, and every later write fails
        // with a FormatException.
        var pump = new ReaderOutputPump(b => { if (++calls == 1) throw new ReaderSlotIOException(32, "Sharing violation."); throw new FormatException("bad"); }, () => 7);
        pump.Submit(new byte[1], 1);
        // Slot failures are counted in Health together with their code, and Check still passes
        // afterwards.
        Kit.Until(() => (long)Kit.P(pump.Health(), "failures") == 1);
        Assert.Equal(32, Kit.P(pump.Health(), "last_win32_code"));
        pump.Check();
        pump.Submit(new byte[1], 2);
        // Any other exception is recorded as fatal, after which both Check and Submit throw
        // InvalidOperationException.
        Kit.Until(() => Kit.P(pump.Snapshot(), "fatal") != null);
        Assert.Throws<InvalidOperationException>(() => pump.Check());
        Assert.Throws<InvalidOperationException>(() => pump.Submit(new byte[1], 3));
    }

    [Fact]
    public void StandbyWaitsForItsOwnActivation() {
        const int gone = 2147483600;
        string state = Path.Combine(Kit.Folder(), "state"), nonce = Guid.NewGuid().ToString();
        int self = Process.GetCurrentProcess().Id;
        // A nonce that is not a GUID is refused before anything is written, so no standby file
        // appears.
        Assert.Throws<FormatException>(() => MonitorPaths.Standby("not-a-nonce", self, state, Kit.Write));
        Assert.False(File.Exists(Path.Combine(state, "reader-standby.json")));
        // With the pid gone and no activate.json yet, Standby throws instead of announcing.
        Assert.Throws<InvalidOperationException>(() => MonitorPaths.Standby(nonce, gone, state, Kit.Write));
        Kit.Write(Path.Combine(state, "activate.json"), new { nonce, pid = self, at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, previous_owner_pid = gone, previous_reader_pid = gone });
        // Once an activation names this nonce and this process's pid, Standby writes
        // reader-standby.json carrying the nonce.
        MonitorPaths.Standby(nonce, self, state, Kit.Write);
        Assert.Equal(nonce, Kit.Read(Path.Combine(state, "reader-standby.json"))["nonce"]);
    }

    [Theory]
    [InlineData(76.0, 100.0, true, true)]
    // The low limit must lie above 75.011 (three quarters of critical) and at most at critical.
    [InlineData(75.0, 100.0, true, false)]
    [InlineData(101.0, 100.0, true, false)]
    [InlineData(76.0, 100.0, false, false)]
    public void FastChannelIsRequestedOnlyWithAuthorizedHighLimit(double low, double critical, bool authorized, bool expected) {
        string app = Kit.Folder();
        // Only the two limits and the authorization vary between rows; automatic CPU control is on
        // in every row.
        Kit.Write(Path.Combine(app, "config.json"), new { cpu_control_low_c = low, temperature_critical_c = critical, automatic_cpu_control = true, processor_performance_control_authorized = authorized });
        Assert.Equal(expected, FastThermalChannel.Requested(app));
    }
}
