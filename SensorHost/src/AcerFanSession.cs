/*
 * Runs Acer fan mode control on one dedicated owner thread, while other threads only post requests
 * and read snapshots. Post and Close change shared fields under sync, bump generation and pulse
 * the owner. Run opens the channel with retry and loads the journal. Then, each second or on a
 * pulse, it reads modes, lets AcerFanModePolicy act on the current request and consent, and
 * publishes a status dictionary that Snapshot copies. Gate rechecks every takeover write against
 * the latest request generation and allows restore writes only on the owner thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

/// <summary>
/// This and the next exception carry the affected fan bitmap in Mask.
/// </summary>
internal class AcerFanExternalChange : Exception
{
    public readonly byte Mask;
    public AcerFanExternalChange(byte mask) : base("Acer fan mode changed outside this operation.") { Mask = mask; }
}
internal class AcerFanStateUnavailable : Exception
{
    public readonly byte Mask;
    public AcerFanStateUnavailable(byte mask) : base("Acer fan mode could not be read; original ownership remains unresolved.") { Mask = mask; }
}
internal sealed class AcerFanSession : IDisposable
{
    private readonly Thread owner; private readonly Func<IAcerFanModeChannel> factory; private readonly Func<IAcerFanJournal> storeFactory;
    private readonly string host;
    private readonly Func<string> bootLoader;
    private string boot;
    private readonly object sync = new object();
    /// <summary>
    /// requested is the posted fan bitmap and consent the authorized one, which counts only for
    /// consentTarget; generation counts every change the owner must notice.
    /// </summary>
    private byte requested, consent;
    private string consentTarget = "";
    private long generation;
    /// <summary>
    /// rearm is set while the journal cannot be verified and is cleared only by posting mask 0;
    /// until then the owner treats the request as 0.
    /// </summary>
    private bool stop, ended, healthy, rearm;
    private string error = "", target = "";
    private Dictionary<string, object> cached = new Dictionary<string, object>();
    public AcerFanSession(string host, Func<string> bootLoader, Func<IAcerFanModeChannel> factory, Func<IAcerFanJournal> storeFactory)
    {
        if (factory == null || storeFactory == null || bootLoader == null) throw new ArgumentNullException();
        // Host goes through ExclusiveAcerFanChannel.MutexName before anything is stored, so an
        // exception there ends construction before the owner thread starts.
        ExclusiveAcerFanChannel.MutexName(host);
        this.host = host;
        this.bootLoader = bootLoader;
        this.factory = factory; this.storeFactory = storeFactory;
        owner = new Thread(Run) { IsBackground = true, Name = "ThermoSafeguard Acer fan owner" }; owner.Start();
    }
    public void Post(byte mask, byte authorizedMask, string authorizedTarget)
    {
        if ((mask & ~(AcerModeProtocol.EC_CPU_FAN | AcerModeProtocol.EC_GPU_FAN)) != 0 || (authorizedMask & ~(AcerModeProtocol.EC_CPU_FAN | AcerModeProtocol.EC_GPU_FAN)) != 0) throw new ArgumentException("Invalid Acer fan request/grant.");
        lock (sync)
        {
            if (stop || ended) return;
            authorizedTarget = authorizedTarget ?? "";
            // Mask 0 means release. Nothing happens unless a value differs, or mask 0 arrives
            // while rearm is set, which clears rearm; each change bumps generation, so a write
            // already in flight fails AdmitTakeover.
            if (mask != requested || authorizedMask != consent || authorizedTarget != consentTarget || (mask == 0 && rearm)) { generation++; requested = mask; consent = authorizedMask; consentTarget = authorizedTarget; if (mask == 0) rearm = false; Monitor.PulseAll(sync); }
        }
    }
    public Dictionary<string, object> Snapshot()
    {
        lock (sync)
        {
            var result = new Dictionary<string, object>(cached);
            result["scope"] = "ACER_FAN_MODES"; result["target"] = target; result["owner_ended"] = ended; result["stopping"] = stop; result["error"] = error; result["rearm_required"] = rearm; result["requested_mask"] = (int)requested; result["smoothing_supported"] = false; result["gpu_control"] = "FAN_ONLY_NO_POWER_OR_CLOCK_CONTROL";
            // sampled_at comes from the last Publish; available also requires it to be at most 4
            // seconds old, so a stalled owner shows as unavailable.
            object raw; double sampled = result.TryGetValue("sampled_at", out raw) && raw is double ? (double)raw : 0, age = Epoch(DateTime.UtcNow) - sampled;
            result["available"] = healthy && !stop && !ended && !rearm && sampled > 0 && age >= 0 && age <= 4;
            return result;
        }
    }
    private static double Epoch(DateTime at) { return (at - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    public bool Close(int milliseconds)
    {
        // Waits at most one second for the owner.
        if (milliseconds < 0 || milliseconds > 1000) throw new ArgumentOutOfRangeException("milliseconds");
        // Bumping generation ends both the loop wait and any pending takeover admission; called
        // from the owner thread itself, this never joins and returns false.
        lock (sync) { stop = true; generation++; Monitor.PulseAll(sync); }
        return Thread.CurrentThread != owner && owner.Join(milliseconds);
    }
    public bool Ended { get { lock (sync) return ended; } }
    /// <summary>
    /// Does not wait for the owner's restore to finish.
    /// </summary>
    public void Dispose() { Close(0); }
    private IAcerFanModeChannel OpenInitial()
    {
        int failures = 0; var clock = Stopwatch.StartNew();
        while (true)
        {
            lock (sync) if (stop) return null;
            try
            {
                string loadedBoot = bootLoader();
                if (string.IsNullOrWhiteSpace(loadedBoot) || loadedBoot.Length > 128) throw new InvalidOperationException("Acer boot identity unavailable.");
                var channel = factory();
                if (channel == null) throw new InvalidOperationException("Acer factory returned no channel.");
                boot = loadedBoot;
                return channel;
            }
            catch (FanProviderNotReady failure)
            {
                // failures is capped at 4, so the delay stops growing after the fourth consecutive
                // not-ready error; other exceptions leave this method and end Run.
                failures = Math.Min(failures + 1, 4); long at = clock.ElapsedMilliseconds + FanProviderReadiness.DelayMilliseconds(failures);
                // Waits on sync in slices of at most 60 s so Close can wake it; a Post pulse only
                // causes the deadline to be rechecked.
                lock (sync) { healthy = false; error = failure.Message; while (!stop) { long left = at - clock.ElapsedMilliseconds; if (left <= 0) break; Monitor.Wait(sync, (int)Math.Min(left, 60000)); } if (stop) return null; }
            }
        }
    }
    private void Publish(Gate gate, AcerFanModePolicy policy, string reloadError)
    {
        // Mode priority: journal or recovery trouble, then blocked fans, then owned fans, else
        // available.
        var state = gate.Latest; var result = new Dictionary<string, object>{ { "owned_mask", (int)policy.OwnedMask }, { "blocked_mask", (int)policy.BlockedMask }, { "recovery_pending", policy.RecoveryPending }, { "persistence_uncertain", policy.PersistenceUncertain }, { "mode", policy.PersistenceUncertain || policy.RecoveryPending ? "RECOVERY_PENDING" : policy.BlockedMask != 0 ? "PARTIAL_OR_BLOCKED" : policy.OwnedMask != 0 ? "ACTIVE" : "AVAILABLE" } };
        DateTime now = DateTime.UtcNow; byte eligible = 0;
        if (state != null) foreach (byte domain in new[] { AcerModeProtocol.EC_CPU_FAN, AcerModeProtocol.EC_GPU_FAN })
        {
            DateTime at = domain == AcerModeProtocol.EC_CPU_FAN ? state.CpuAt : state.GpuAt; byte? mode = state.Mode(domain);
            // A sample counts only if it is UTC, not in the future and at most 4 s old.
            bool fresh = at.Kind == DateTimeKind.Utc && at <= now && (now - at).TotalSeconds <= 4;
            result[domain == AcerModeProtocol.EC_CPU_FAN ? "cpu_mode" : "gpu_mode"] = mode.HasValue ? (object)(int)mode.Value : null;
            result[domain == AcerModeProtocol.EC_CPU_FAN ? "cpu_sampled_at" : "gpu_sampled_at"] = at.Kind == DateTimeKind.Utc ? Epoch(at) : 0;
            if (fresh && (mode == AcerModeProtocol.EC_MODE_NORMAL || mode == AcerModeProtocol.EC_MODE_TURBO)) eligible |= domain;
        }
        // Example: eligible 9 with blocked 8 gives available_mask 1, and sampled_at is the older
        // of the two sample times.
        result["eligible_mask"] = (int)eligible; result["sampled_at"] = eligible == 0 ? 0 : Epoch(state.OldestObservation(eligible)); result["available_mask"] = eligible & ~policy.BlockedMask;
        // healthy needs at least one usable unblocked fan and no pending recovery; a reload error
        // outranks the policy's error.
        lock (sync) { cached = result; healthy = (eligible & ~policy.BlockedMask) != 0 && !policy.PersistenceUncertain && !policy.RecoveryPending; error = string.IsNullOrEmpty(reloadError) ? policy.Error : reloadError; }
    }
    private void Run()
    {
        Gate gate = null; AcerFanModePolicy policy = null; IAcerFanJournal store = null;
        var clock = Stopwatch.StartNew(); long nextReload = 0; string journalError = "";
        try
        {
            IAcerFanModeChannel channel = OpenInitial();
            if (channel == null) return;
            gate = new Gate(this, channel); lock (sync) target = gate.TargetId;
            store = storeFactory(); if (store == null) throw new InvalidOperationException("Missing Acer journal store.");
            Dictionary<string, object> journal = store.Load();
            // From here the owner thread is foreground, so the runtime keeps the process alive
            // until the finally block has run.
            Thread.CurrentThread.IsBackground = false;
            policy = new AcerFanModePolicy(gate, store.Save, journal, host, boot, () => DateTime.UtcNow);
            while (true)
            {
                // Consent counts only if it was granted for this channel's target; gate.Generation
                // records which generation this pass acts on.
                byte request, authorized; lock (sync) { if (stop) break; request = rearm ? (byte)0 : requested; authorized = consentTarget == target ? consent : (byte)0; gate.Generation = generation; }
                if (policy.PersistenceUncertain)
                {
                    // While the journal is unverified, nothing is actuated: the request is forced
                    // to 0, rearm is set, and the journal is reloaded at most every 5 seconds
                    // until a new policy is no longer uncertain.
                    lock (sync) { healthy = false; rearm = true; error = "Acer journal verification pending."; }
                    if (clock.ElapsedMilliseconds >= nextReload)
                    {
                        nextReload = clock.ElapsedMilliseconds + 5000;
                        // A journal that vanished while an original is still owned is an error,
                        // not an empty state.
                        try { var reloaded = store.Load(); if (reloaded == null && policy.OwnedMask != 0) throw new InvalidOperationException("Acer recovery journal disappeared while an original is still owned."); policy = new AcerFanModePolicy(gate, store.Save, reloaded, host, boot, () => DateTime.UtcNow); journalError = ""; }
                        catch (Exception failure) { journalError = failure.GetBaseException().Message; }
                    }
                    request = 0; authorized = 0;
                }
                if (!policy.PersistenceUncertain) { gate.ReadModes(); policy.Tick(request, authorized, gate.AdmitTakeover, gate.AdmitRestore); }
                Publish(gate, policy, journalError);
                // Skips the wait when a Post or Close arrived during this pass.
                lock (sync) { if (!stop && generation == gate.Generation) Monitor.Wait(sync, 1000); }
            }
        }
        catch (Exception failure) { lock (sync) { healthy = false; error = journalError = failure.GetBaseException().Message; } }
        finally
        {
            // Shutdown restores through AdmitRestore on this thread; without a policy, only the
            // channel is closed.
            try { if (policy != null) policy.Shutdown(gate.AdmitRestore); else if (gate != null) gate.Dispose(); }
            catch (Exception failure) { journalError = failure.GetBaseException().Message; lock (sync) error = journalError; }
            if (policy != null && gate != null) Publish(gate, policy, journalError);
            lock (sync) { ended = true; healthy = false; }
        }
    }
    private sealed class Gate : IAcerFanModeChannel, IDisposable
    {
        /// <summary>
        /// Generation is written by Run under sync; writing holds the bitmap of the write in
        /// progress for the admit callbacks.
        /// </summary>
        private readonly AcerFanSession session; private readonly IAcerFanModeChannel inner; public long Generation; private byte writing; private bool inWrite;
        public AcerModeState Latest;
        public Gate(AcerFanSession session, IAcerFanModeChannel inner) { this.session = session; this.inner = inner; }
        public string TargetId { get { return inner.TargetId; } } public string ProtocolKind { get { return inner.ProtocolKind; } }
        public AcerModeState ReadModes() { Latest = inner.ReadModes(); return Latest; }
        public void SetModesChecked(AcerModeState expected, byte mask, byte? cpu, byte? gpu, Action persist, Action admit)
        { if (inWrite) throw new InvalidOperationException("Reentrant Acer actuation."); inWrite = true; writing = mask; try { inner.SetModesChecked(expected, mask, cpu, gpu, persist, admit); } finally { inWrite = false; writing = 0; } }
        /// <summary>
        /// Cancels if stopping, rearm is set, the generation moved since this pass began, consent
        /// names another target, or request or consent lacks a fan being written. Example: writing
        /// 9 with requested 1 gives 1&amp;9 = 1, not 9, so it cancels.
        /// </summary>
        public void AdmitTakeover() { if (!inWrite) throw new InvalidOperationException("Missing Acer write context."); lock (session.sync) { if (session.stop || session.rearm || Generation != session.generation || session.consentTarget != TargetId || (session.requested & writing) != writing || (session.consent & writing) != writing) throw new OperationCanceledException("Acer fan request was superseded."); } }
        public void AdmitRestore() { if (!inWrite || !ReferenceEquals(Thread.CurrentThread, session.owner)) throw new InvalidOperationException("Acer restoration outside exclusive owner."); }
        public void Dispose() { inner.Dispose(); }
    }
}
