/*
 * Runs one owner thread that takes a per-host lease, waits for a valid OS boot identity,
 * reconciles the saved journal, opens the native fan members and then drives a
 * NativeFanGroupPolicy about once a second from the latest posted request. Other threads exchange
 * state with that thread only under the sync lock. Post records the wanted mode and consent and
 * bumps a generation counter, Snapshot returns a deep copy of the last published status, and Close
 * asks the thread to stop. Gate wrappers re-check the request before every fan write, so a
 * superseded or stale request cancels the write. DesktopFanGroupControl feeds the session from
 * config.json on each Tick, and NativeFanRecoveryGrant limits reopening to channels recorded in a
 * journal from the same boot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;
using LibreHardwareMonitor.Hardware;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;

internal sealed class NativeFanGroupSession : IDisposable {
  private readonly Thread owner; private readonly object sync = new object(); private readonly string host;
  private readonly Func<NativeFanRecoveryGrant, NativeFanMember[]> factory; private readonly Action<object> save;
  private readonly Func<Dictionary<string,object>> load; private readonly Action admit; private readonly Func<string> bootLoader;
  private readonly Func<DateTime> utc;
  /// <summary>
  /// failed stops Publish from overwriting an error recorded by Run's catch, and cleanupFailed
  /// marks any path where hardware may not have been restored. ended is set only as Run's last
  /// step.
  /// </summary>
  private readonly double boot; private bool stop, ended, cleanupFailed, failed;
  /// <summary>
  /// generation rises on every changed Post and on Close. Check compares it with the epoch the loop
  /// copied into each gate, so a write made for an older request throws.
  /// </summary>
  private long generation; private string requested = "STANDARD", scope = "", consentTarget = "", target = "", error = "";
  /// <summary>
  /// posted is the time of the last Post and observed the time of the last Publish; both stay
  /// MinValue until the first one happens.
  /// </summary>
  private bool consent; private string[] selected = new string[0]; private DateTime posted = DateTime.MinValue,
    observed = DateTime.MinValue; private Dictionary<string, object> cached = new Dictionary<string, object>();
  public NativeFanGroupSession(string host, Func<NativeFanRecoveryGrant, NativeFanMember[]> factory, Action<object> save, Func<Dictionary<string,object>> load, Action admit, double boot, Func<string> bootLoader, Func<DateTime> utc = null) {
    // The checks reject any null dependency and a boot that is NaN, infinite or negative; host is
    // passed to ExclusiveAcerFanChannel.MutexName before these checks.
    ExclusiveAcerFanChannel.MutexName(host); if (factory == null || save == null || load == null || admit == null || bootLoader == null || double.IsNaN(boot) ||
      double.IsInfinity(boot) || boot < 0) throw new ArgumentException("Invalid fan-group session dependencies.");
    this.host = host; this.factory = factory; this.save = save; this.load = load; this.admit = admit; this.boot = boot; this.bootLoader = bootLoader;
    // The owner starts as a background thread, so it does not keep the process alive during
    // discovery; Run switches it to foreground before the policy can touch hardware.
    this.utc = utc ?? (() => DateTime.UtcNow); owner = new Thread(Run) { IsBackground = true, Name="ThermoSafeguard native fan group owner" }; owner.Start();
  }
  /// <summary>
  /// Posts after stop or end are ignored. An identical request only refreshes posted, which keeps
  /// it fresh for four more seconds; any difference in mode, scope, target, consent or selection
  /// also bumps generation.
  /// </summary>
  public void Post(string mode, string confirmedScope, string confirmedTarget, bool confirmed, IEnumerable<string> selectedTargets) {
    string[] targets = (selectedTargets ?? Enumerable.Empty<string>()).ToArray();
    // Validation runs before the lock is taken, so an invalid call throws without changing any
    // state. A null selection means no channels.
    if (targets.Length > 16 || targets.Any(id => string.IsNullOrEmpty(id) || id.Length > 300))
      throw new ArgumentException("Invalid selected native fan targets.");
    // Sorting makes selection order irrelevant: [b, a] and [a, b] compare equal in SequenceEqual
    // and do not bump generation.
    Array.Sort(targets, StringComparer.Ordinal);
    if(mode != "STANDARD" && mode != "BOOSTER" && mode != "SMOOTHED") throw new ArgumentException("Invalid group mode.");
    lock(sync) { if(stop || ended) return; confirmedScope = confirmedScope ?? ""; confirmedTarget = confirmedTarget ?? "";
      if(mode != requested || confirmedScope != scope || confirmedTarget != consentTarget || confirmed != consent || !selected.SequenceEqual(targets)) { requested = mode; scope = confirmedScope; consentTarget = confirmedTarget; consent = confirmed; selected = targets; generation++; }
      // PulseAll wakes the owner from its one-second wait, so a new request is acted on at once.
      posted = utc(); Monitor.PulseAll(sync); }
  }
  /// <summary>
  /// A request is fresh only if it was posted 0 to 4 seconds ago, and a future time counts as
  /// stale. Example: posted 10:00:00 and now 10:00:03.5 gives age 3.5, which is fresh; at
  /// 10:00:04.1 it is stale.
  /// </summary>
  private bool Fresh(DateTime now) { double age = (now - posted).TotalSeconds; return posted != DateTime.MinValue && age >= 0 && age <= 4; }
  /// <summary>
  /// Every Maximum and SetDuty call through a Gate passes here. It throws unless it runs on the
  /// owner thread while not stopping, the gate epoch is current, the request is a fresh, consented
  /// BOOSTER for DESKTOP_FANS, the consented target equals the discovered target, and this member
  /// is selected.
  /// </summary>
  private void Check(long epoch, string memberTarget) { lock(sync) { if(!ReferenceEquals(Thread.CurrentThread, owner) || stop || generation != epoch || !Fresh(utc()) || requested != "BOOSTER" || !consent || scope != "DESKTOP_FANS" || consentTarget != target || !selected.Contains(memberTarget)) throw new OperationCanceledException("Superseded native fan-group request."); } }
  /// <summary>
  /// Retries the factory until it returns a non-empty array, and returns null once Close is
  /// requested. NativeFanDiscoveryPending is retried only when no recovery grant exists; with a
  /// grant it is rethrown.
  /// </summary>
  private NativeFanMember[] OpenInitial(NativeFanRecoveryGrant recovery) { int attempt = 0; Stopwatch clock = Stopwatch.StartNew(); while(true) { lock(sync) if(stop) return null;
      try { var members = factory(recovery); if(members == null || members.Length == 0) throw new InvalidOperationException("Native fan group factory empty."); return members; }
      catch(NativeFanDiscoveryPending pending) { if(recovery != null) throw; long due = clock.ElapsedMilliseconds + FanProviderReadiness.DelayMilliseconds(Math.Min(++attempt, 4)); lock(sync) { error = pending.Message; while(!stop) { long remains = due - clock.ElapsedMilliseconds; if(remains <= 0) break; Monitor.Wait(sync, (int)Math.Min(remains, 60000)); } if(stop) return null; } } } }
  private void Publish(NativeFanGroupPolicy policy) {
    // The status is deep-copied, so the cached dictionary shares nothing with the policy. Members
    // whose status is not a dictionary are skipped.
    var raw = Copy(policy.Status(Epoch(utc()))); List<string> eligible = new List<string>(); string diagnostic = "";
    if(raw.TryGetValue("members", out object arrayObject))
      foreach(object item in (System.Collections.IEnumerable)arrayObject) {
        if(!(item is Dictionary<string,object> member) || !member.TryGetValue("status", out object stateObject) || !(stateObject is Dictionary<string,object> state)) continue;
        // A channel is eligible only if supported is exactly true and rpm is a finite number from
        // 100 to 1,000,000.
        bool usable = state.TryGetValue("supported", out object available) && object.Equals(available,true) && state.TryGetValue("rpm", out object rpm) &&
          (rpm is int || rpm is double || rpm is decimal) && !double.IsNaN(Convert.ToDouble(rpm)) && !double.IsInfinity(Convert.ToDouble(rpm)) && Convert.ToDouble(rpm)>=100 && Convert.ToDouble(rpm)<=1000000;
        // A reading where raw_mode and raw_command are both 0 is not usable, even with a valid
        // rpm.
        if(state.TryGetValue("raw_mode", out object register) && state.TryGetValue("raw_command", out object registerCommand) && object.Equals(register,0) && object.Equals(registerCommand,0)) usable = false;
        // Only the last error text among unusable members is kept as the diagnostic.
        if(usable) eligible.Add((string)member["target"]); else if(state.TryGetValue("error", out object message) && message is string text) diagnostic = text;
      }
    raw["eligible_targets"] = eligible.ToArray(); if(eligible.Count == 0) raw["available"] = false;
    lock(sync) { cached = raw; observed = utc();
      // After a failure recorded by Run's catch, the error is left unchanged. Otherwise the policy
      // error wins, then the diagnostic, then a waiting message when nothing is eligible.
      if(!failed) error = policy.Error.Length > 0 ? policy.Error : eligible.Count == 0 ? (diagnostic.Length > 0 ? diagnostic : "Aguardando leitura das ventoinhas do sistema.") : ""; }
  }
  /// <summary>
  /// Uses the same retry loop as OpenInitial, for the boot identity. FanProviderNotReady is
  /// retried, a value failing ValidBootId throws and ends the run, and null means Close was
  /// requested.
  /// </summary>
  private string ReadInitialBoot() { int attempt = 0; Stopwatch clock = Stopwatch.StartNew(); while(true) { lock(sync) if(stop) return null;
      try { string value = FanProviderReadiness.Discover(bootLoader); if(!NativeFanGroupPolicy.ValidBootId(value)) throw new InvalidOperationException("Qualified OS boot identity missing."); return value; }
      catch(FanProviderNotReady pending) { long due = clock.ElapsedMilliseconds + FanProviderReadiness.DelayMilliseconds(Math.Min(++attempt, 4)); lock(sync) { error = pending.Message; while(!stop) { long remains = due - clock.ElapsedMilliseconds; if(remains <= 0) break; Monitor.Wait(sync, (int)Math.Min(remains, 60000)); } if(stop) return null; } } } }
  /// <summary>
  /// discoveryOpen is true only while the policy constructor runs, so an exception thrown there
  /// marks cleanup as failed.
  /// </summary>
  private void Run() { NativeFanGroupLease lease = null; NativeFanGroupPolicy policy = null; NativeFanMember[] members = null; Gate[] gates = null; bool discoveryOpen = false;
    try { lock(sync) if(stop) return;
      // The lease is taken before admit and before any discovery, and is released last in finally.
      lease = NativeFanGroupLease.Acquire(host); admit();
      string bootId = ReadInitialBoot(); if(bootId == null) return; var root = load(); NativeFanRecoveryGrant recovery = null;
      // A valid journal from another boot is retired and saved, and it gives no grant. One from
      // this boot becomes the grant passed to the factory. A missing or invalid journal leaves
      // recovery null.
      if(root != null && NativeFanGroupPolicy.ValidateEnvelope(root, host)) { if(!object.Equals(root["boot_id"], bootId)) { root = NativeFanGroupPolicy.RetireOtherBoot(root, host, bootId, boot); save(root); } else recovery = NativeFanRecoveryGrant.FromJournal(root, host, bootId); }
      members = OpenInitial(recovery); if(members == null) return;
      // Channels that implement IFanNativeState get a StateGate, so that interface stays visible
      // through the wrapper.
      gates = members.Select(m => (m.Channel is IFanNativeState) ? new StateGate(this, m.Channel) : new Gate(this, m.Channel)).ToArray();
      members = members.Select((m,i) => new NativeFanMember(m.Role, gates[i])).ToArray();
      // target is the value Check compares the consented target against.
      string targetId = NativeFanGroupPolicy.TargetFor(host, members); lock(sync) target = targetId;
      // From here the thread is foreground, so the process stays alive until the cleanup in
      // finally completes.
      Thread.CurrentThread.IsBackground = false; discoveryOpen = true; policy = new NativeFanGroupPolicy(lease, members, save, root, boot, bootId); discoveryOpen = false; Publish(policy);
      while(true) { string mode, confirmedScope, confirmedTarget; bool confirmed; string[] selectedTargets; bool current; long epoch;
        // The request is copied under the lock, and each gate gets the same epoch. A Post that
        // arrives during Tick therefore makes that tick's later writes throw.
        lock(sync) { if(stop) break; mode = requested; confirmedScope = scope; confirmedTarget = consentTarget; confirmed = consent; selectedTargets = (string[])selected.Clone(); current = Fresh(utc()); epoch = generation; foreach(Gate g in gates) g.Generation=epoch; }
        // A stale request skips Tick but still publishes. The wait is skipped when generation
        // moved during the tick, so a new request is handled without delay.
        if(current) policy.Tick(mode, confirmedScope, confirmedTarget, confirmed, Epoch(utc()), selectedTargets); Publish(policy); if(policy.Terminal) break; lock(sync) if(!stop && generation == epoch) Monitor.Wait(sync, 1000); }
    } catch (Exception exception) { lock(sync) { failed=true; error=exception.GetBaseException().Message; if(discoveryOpen) cleanupFailed = true; } }
    finally { try { if(policy != null) { policy.Close(); Publish(policy); } var envelope = load(); bool hasEnvelope = envelope != null && NativeFanGroupPolicy.ValidateEnvelope(envelope, host);
        if((policy != null && policy.Owned) || hasEnvelope) { lock(sync) { cleanupFailed = true; if(error.Length == 0) error = "A restauração das ventoinhas permanece pendente."; } } }
      catch(Exception exception) { lock(sync) { error = exception.GetBaseException().Message; cleanupFailed = true; } }
      // Each disposal is tried on its own, so one failure does not skip the rest. Members are
      // disposed directly only when gates were never built.
      if(gates != null) foreach(Gate g in gates) try { g.Dispose(); } catch(Exception exception) { lock(sync) { cleanupFailed = true; error = exception.GetBaseException().Message; } }
      else if(members != null) foreach(NativeFanMember member in members) try { IDisposable d = member.Channel as IDisposable; if(d != null) d.Dispose(); } catch(Exception exception) { lock(sync) { cleanupFailed = true; error = exception.GetBaseException().Message; } }
      if(lease != null) try { lease.Dispose(); } catch(Exception exception) { lock(sync) { cleanupFailed = true; error = exception.GetBaseException().Message; } }
      // ended is set last, and PulseAll wakes any waiter.
      lock(sync) { ended = true; Monitor.PulseAll(sync); } } }
  public Dictionary<string,object> Snapshot() { Dictionary<string,object> raw, copy; DateTime observedCopy; bool endedCopy, stopCopy, fresh; string errorCopy, requestedCopy, targetCopy;
    // Shared state is copied under the lock; the copy is built outside it.
    lock(sync) { raw = cached; observedCopy = observed; endedCopy = ended; stopCopy = stop; fresh = Fresh(utc()); errorCopy=error; requestedCopy=requested; targetCopy=target; }
    copy = Copy(raw); double age = observedCopy == DateTime.MinValue ? double.PositiveInfinity : (utc() - observedCopy).TotalSeconds;
    // available is true only while the owner runs and is not stopping, the request is fresh, the
    // last publish is 0 to 4 seconds old, and the published status itself said available.
    copy["available"] = !endedCopy && !stopCopy && fresh && age >= 0 && age <= 4 && copy.TryGetValue("available", out object value) && object.Equals(value,true);
    copy["scope"] = "DESKTOP_FANS"; copy["target"] = targetCopy; copy["owner_ended"] = endedCopy; copy["stopping"] = stopCopy; copy["request_current"] = fresh; copy["sampled_at"] = observedCopy == DateTime.MinValue ? 0.0 : Epoch(observedCopy); copy["error"] = errorCopy; copy["requested"] = requestedCopy != "STANDARD"; copy["requested_mode"] = requestedCopy; copy["smoothing_supported"] = false; copy["gpu_control"] = "NONE";
    // Before the first publish, mode is DISCOVERING while running and UNAVAILABLE once ended, and
    // enabled defaults to false.
    if(!copy.ContainsKey("mode")) copy["mode"] = endedCopy ? "UNAVAILABLE" : "DISCOVERING"; if(!copy.ContainsKey("enabled")) copy["enabled"] = false; return copy; }
  /// <summary>
  /// The JSON round trip gives a deep copy made of dictionaries, lists and primitives. A value over
  /// 65536 characters or 24 levels deep makes the serializer throw.
  /// </summary>
  private static Dictionary<string,object> Copy(object value) { JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength=65536, RecursionLimit=24 }; return serializer.Deserialize<Dictionary<string,object>>(serializer.Serialize(value)); }
  /// <summary>
  /// Returns seconds since 1970-01-01 UTC, converting a local time first. Example: 1970-01-01
  /// 00:01:30 UTC gives 90.
  /// </summary>
  private static double Epoch(DateTime value) { return (value.ToUniversalTime() - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; }
  /// <summary>
  /// Bumping generation makes any write in progress fail Check. The bound must be 0 to 1000 ms.
  /// </summary>
  public bool Close(int milliseconds) { if(milliseconds < 0 || milliseconds > 1000) throw new ArgumentOutOfRangeException("milliseconds"); lock(sync) { stop=true; generation++; Monitor.PulseAll(sync); }
    // On the owner thread this returns false without joining, since a thread cannot join itself.
    // Otherwise it returns true only if the thread exited within the bound.
    return !ReferenceEquals(Thread.CurrentThread,owner) && owner.Join(milliseconds); }
  public bool Ended { get { lock(sync) return ended; } }
  /// <summary>
  /// True only after the owner has finished and no cleanup step failed or left restoration pending.
  /// </summary>
  public bool SafeToCloseHardware { get { lock(sync) return ended && !cleanupFailed; } }
  public void Dispose() { Close(1000); }
  /// <summary>
  /// Read and Forget pass straight through. Restore only requires the owner thread, so restoration
  /// still works after stop or after a request is superseded.
  /// </summary>
  private class Gate : ICpuFanChannel, IFanChannelIdentity, IDisposable {
    protected readonly ICpuFanChannel inner; private readonly NativeFanGroupSession session; public long Generation;
    public Gate(NativeFanGroupSession session, ICpuFanChannel inner) { this.session = session; this.inner = inner; }
    public string TargetId { get { return ((IFanChannelIdentity)inner).TargetId; } }
    public FanRegisters Read() { return inner.Read(); }
    public void Maximum(FanRegisters original) { session.Check(Generation, TargetId); inner.Maximum(original); }
    public void SetDuty(FanRegisters original, byte command) { session.Check(Generation, TargetId); inner.SetDuty(original, command); }
    public void Restore(FanRegisters original) { if (!ReferenceEquals(Thread.CurrentThread, session.owner)) throw new InvalidOperationException("Restoration outside native fan owner."); inner.Restore(original); }
    public void Forget() { inner.Forget(); }
    public void Dispose() { IDisposable d = inner as IDisposable; if(d != null) d.Dispose(); }
  }
  /// <summary>
  /// The cast in the constructor succeeds because Run creates StateGate only for channels that
  /// implement IFanNativeState.
  /// </summary>
  private sealed class StateGate : Gate, IFanNativeState {
    private readonly IFanNativeState native;
    public StateGate(NativeFanGroupSession session, ICpuFanChannel inner) : base(session, inner) { native = (IFanNativeState)inner; }
    public byte Canonical(byte command) { return native.Canonical(command); }
    public object SerializeOriginal(FanRegisters original) { return native.SerializeOriginal(original); }
    public FanRegisters DeserializeOriginal(FanRegisters original, object data) { return native.DeserializeOriginal(original, data); }
    public bool Owns(FanRegisters original, FanRegisters current, byte applied, byte previous, string phase) { return native.Owns(original, current, applied, previous, phase); }
  }
}

internal sealed class DesktopFanGroupControl : IDisposable {
  private readonly NativeFanGroupSession session;
  /// <summary>
  /// The writer is created once. Each call checks the state directory for reparse points, then
  /// writes the value as UTF-8 JSON to desktop-fans-control.json.
  /// </summary>
  internal static Action<object> IndependentJournal(string state) { var writer = ReaderSlotPublisher.CreateIndependent();
    return value => { MonitorPaths.AssertNoReparse(state); writer(Path.Combine(state, "desktop-fans-control.json"), Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value))); }; }
  internal DesktopFanGroupControl(string host, Func<NativeFanRecoveryGrant, NativeFanMember[]> factory, Action<object> save, Func<Dictionary<string,object>> load, Action admit, double boot, Func<string> bootLoader) {
    session = new NativeFanGroupSession(host, factory, save, load, admit, boot, bootLoader);
  }
  /// <summary>
  /// Rereads config.json on every call and posts the result, so the request stays fresh only if
  /// Tick runs at least every four seconds. Any read or decode failure falls back to STANDARD with
  /// no consent, target or selection.
  /// </summary>
  public object Tick(string app, double at) {
    string mode = "STANDARD", target = "";
    bool confirmed = false; string[] selected = new string[0];
    try {
      string path = Path.Combine(app, "config.json");
      if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Group preference link refused.");
      using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
        if(stream.Length > 65536) throw new IOException("Group preference too large.");
        // Reading up to 65537 bytes catches a file that grew past 64 KiB after the length check; a
        // count of 65537 throws.
        byte[] input = new byte[65537]; int count = 0, read;
        while(count < input.Length && (read = stream.Read(input, count, input.Length - count)) > 0) count += read;
        if(count > 65536) throw new IOException("Group preference too large.");
        Array.Resize(ref input, count);
        // A UTF-8 byte order mark is dropped before decoding.
        if(input.Length >= 3 && input[0] == 0xEF && input[1] == 0xBB && input[2] == 0xBF) input = input.Skip(3).ToArray();
        var root = FanRecoveryInventory.DecodeBounded64(input);
        // A missing, unknown or non-string mode keeps STANDARD; consent requires a literal true.
        if(root.TryGetValue("cpu_fan_mode", out object modeObject) && modeObject is string && new[] { "STANDARD", "BOOSTER", "SMOOTHED" }.Contains((string)modeObject)) mode = (string)modeObject;
        confirmed = root.TryGetValue("desktop_fans_confirmed", out object consentObject) && object.Equals(consentObject,true);
        if(root.TryGetValue("desktop_fans_target", out object targetObject) && targetObject is string) target = (string)targetObject;
        if(root.TryGetValue("desktop_fans_channels", out object selectedObject) && selectedObject is System.Collections.IEnumerable &&
          !(selectedObject is string)) { object[] values = ((System.Collections.IEnumerable)selectedObject).Cast<object>().ToArray();
          // More than 16 entries, or any entry that is not a string of 1 to 300 characters, throws,
          // which falls back to the defaults below.
          if(values.Length > 16 || values.Any(x => !(x is string id) || id.Length == 0 || id.Length > 300)) throw new IOException("Invalid desktop fan selection."); selected = values.Cast<string>().ToArray(); }
      }
    } catch { mode = "STANDARD"; target = ""; confirmed = false; selected = new string[0]; }
    session.Post(mode, "DESKTOP_FANS", target, confirmed, selected);
    return session.Snapshot();
  }
  public bool Ended { get { return session.Ended; } }
  public bool SafeToCloseHardware { get { return session.SafeToCloseHardware; } }
  public void Dispose() { session.Dispose(); }
}

/// <summary>
/// OpenInitial retries on this exception while no recovery grant exists; with a grant, it ends the
/// run.
/// </summary>
internal sealed class NativeFanDiscoveryPending : Exception {
  public NativeFanDiscoveryPending() : base("Aguardando leitura válida dos conectores de ventoinhas.") {}
}

internal sealed class NativeFanRecoveryGrant {
  public readonly string Host, Target; private readonly Dictionary<string,string> members;
  public int Count { get { return members.Count; } }
  private NativeFanRecoveryGrant(string host, string target, Dictionary<string,string> members) { Host=host; Target=target; this.members=members; }
  public static NativeFanRecoveryGrant FromJournal(Dictionary<string,object> root, string host, string bootId) {
    // Throws unless the boot id is valid, matches the journal's boot_id, and the envelope
    // validates for this host.
    if(!NativeFanGroupPolicy.ValidBootId(bootId) || !object.Equals(root["boot_id"], bootId) || !NativeFanGroupPolicy.ValidateEnvelope(root, host))
      throw new InvalidOperationException("No active group recovery grant.");
    // Maps each recorded target to its role; a duplicate target makes Dictionary.Add throw.
    var granted = new Dictionary<string,string>(); foreach(object value in (System.Collections.IEnumerable)root["channels"]) { var member=(Dictionary<string,object>)value; granted.Add((string)member["target"], (string)member["role"]); }
    return new NativeFanRecoveryGrant(host.ToUpperInvariant(), (string)root["target"], granted);
  }
  /// <summary>
  /// Allows a device only if its metadata is recognized and its "v3:" + BoardKey + ":" + ControlId
  /// key was recorded with the same role. Example: board B1, control 7, role CPU matches only a
  /// granted v3:B1:7 entry with role CPU.
  /// </summary>
  public bool Allows(FanDevice device) { if(!FanHeaderRecognition.Metadata(device)) return false; string role;
    return members.TryGetValue("v3:" + device.Evidence.BoardKey + ":" + device.Evidence.ControlId, out role) && role == device.RoleKey; }
}
