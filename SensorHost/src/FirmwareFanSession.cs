/*
 * Switches system fans into firmware full-speed mode and publishes CPU thermal readings through
 * shared memory. FirmwareFanSession runs one owner thread that opens a fan switch through a
 * retried factory, wraps it in a Gate that checks each write against the session's generation
 * counter, and ticks a FirmwareFanSwitchPolicy whenever Post changes the request or a second
 * passes. The policy journals each phase through the save callback before and after every write,
 * so a later start in the same boot can restore the recorded original. FastThermalChannel writes
 * sequence-guarded frames into a named memory map. FanRoleMap pairs CPU fan controls with fans by
 * reflecting into the hardware library, and HpField keys a CIM field's shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using LibreHardwareMonitor.Interop;

/// <summary>
/// Reaches non-public members of the hardware library by reflection, so member names here must
/// match that library exactly.
/// </summary>
static class FanRoleMap {
  const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
  /// <summary>
  /// Tries a property first and falls back to a field of the same name, searching instance, static,
  /// public and non-public members.
  /// </summary>
  static object Get(object o, string name) {
    var p = o.GetType().GetProperty(name, Flags);
    if (p != null) return p.GetValue(o, null);
    return o.GetType().GetField(name, Flags).GetValue(o);
  }
  /// <summary>
  /// Returns (control, fan) index pairs whose names both pass the primary CPU checks in
  /// FanRecognition; the list may be empty.
  /// </summary>
  public static System.Collections.Generic.List<FanRolePair> PrimaryPairs(object native, object manufacturer, object model, int hardwareIndex) {
    var result = new System.Collections.Generic.List<FanRolePair>();
    string chip = Convert.ToString(Get(native, "Chip"));
    // One chip family on one specific manufacturer and model returns no pairs without consulting
    // the board configuration.
    if (new[] { "IT8705F", "IT8712F", "IT8716F", "IT8718F", "IT8720F", "IT8726F" }.Contains(chip) && Convert.ToString(manufacturer) == "ASRock" && Convert.ToString(model) == "P55_Deluxe") return result;
    var board = typeof(LibreHardwareMonitor.Hardware.Computer).Assembly.GetType("LibreHardwareMonitor.Hardware.Motherboard.SuperIOHardware", true);
    var method = board.GetMethod("GetBoardSpecificConfiguration", Flags);
    // The invoked method fills its trailing by-reference slots; only slot 6 (enumerated as fans)
    // and slot 7 (enumerated as controls) are read afterwards.
    object[] args = new object[] { native, manufacturer, model, hardwareIndex, null, null, null, null, null, null, null, null, null, null };
    method.Invoke(null, args);
    // Every control is tested against every fan, so two matching controls and two matching fans
    // yield four pairs.
    foreach (object control in (System.Collections.IEnumerable)args[7])
      foreach (object fan in (System.Collections.IEnumerable)args[6]) {
        string c = (string)Get(control, "Name"), f = (string)Get(fan, "Name");
        if (!FanRecognition.PrimaryCpuControlName(c) || !FanRecognition.PrimaryCpuName(f)) continue;
        int ci = (int)Get(control, "Index"), fi = (int)Get(fan, "Index");
        var controls = (System.Array)Get(native, "Controls");
        var fans = (System.Array)Get(native, "Fans");
        // A pair is kept only when both indices fall inside the native Controls and Fans arrays.
        if (ci >= 0 && fi >= 0 && ci < controls.Length && fi < fans.Length) result.Add(new FanRolePair { ControlIndex = ci, FanIndex = fi, ControlName = c, FanName = f });
      }
    return result;
  }
}

/// <summary>
/// Owns a fixed-size named memory map holding one frame: a 64-byte header (tag at 0, version at 4,
/// length at 8, sequence at 16, SHA-256 of the payload at 32) followed by the JSON payload.
/// </summary>
sealed class FastThermalChannel : IDisposable {
  internal const int Capacity = 65536;
  /// <summary>
  /// The 32-byte hash at offset 32 ends exactly at this offset.
  /// </summary>
  internal const int PayloadOffset = 64;
  internal const int MaximumPayload = 32768;
  readonly MemoryMappedFile map;
  readonly MemoryMappedViewAccessor view;
  readonly int reader;
  readonly long readerBorn;
  readonly string name;
  long sequence;
  string error;
  long published;
  /// <summary>
  /// The creating process's start time is part of the name, so a later process that reuses the same
  /// pid gets a different map name.
  /// </summary>
  internal static string Name(int pid, long born) { return "Local\\MonitorPCFastDTS_" + pid + "_" + born.ToString("X16"); }
  /// <summary>
  /// Only a GenericCpu whose first CPUID entry reports family 6 and model 60 qualifies.
  /// </summary>
  internal static bool Supported(IHardware h) {
    var cpu = h as LibreHardwareMonitor.Hardware.Cpu.GenericCpu;
    return cpu != null && cpu.CpuId.Length > 0 && cpu.CpuId[0].Length > 0 && cpu.CpuId[0][0].Family == 6 && cpu.CpuId[0][0].Model == 60;
  }
  /// <summary>
  /// Returns true only when config.json exists, is at most 16384 bytes, carries numeric low and
  /// critical limits, and has both the automatic-control and authorization flags set to true; any
  /// exception yields false.
  /// </summary>
  internal static bool Requested(string data) {
    try {
      string path = Path.Combine(data, "config.json");
      MonitorPaths.AssertNoReparse(path);
      if (!File.Exists(path) || new FileInfo(path).Length > 16384) return false;
      var config = MonitorPaths.Read(path); object lowLimit, critical, autoCpu, authorized;
      if (!config.TryGetValue("cpu_control_low_c", out lowLimit) ||
          !config.TryGetValue("temperature_critical_c", out critical) ||
          lowLimit is bool || critical is bool ||
          !config.TryGetValue("automatic_cpu_control", out autoCpu) || !Equals(autoCpu, true) ||
          !config.TryGetValue("processor_performance_control_authorized", out authorized) ||
          !Equals(authorized, true)) return false;
      double limit = Convert.ToDouble(lowLimit), max = Convert.ToDouble(critical);
      // Example: critical 100 gives Math.Round(75.0, 2) + 0.011 = 75.011, so a low limit of 75.01
      // fails while 76 passes, and the low limit may not exceed the critical one.
      return !double.IsNaN(limit) && !double.IsInfinity(limit) && !double.IsNaN(max) && !double.IsInfinity(max) && max >= 50 && max <= 125 && limit > Math.Round(max * 0.75, 2) + 0.011 && limit <= max;
    } catch { return false; }
  }
  /// <summary>
  /// MaxJsonLength limits serialized characters, while WriteFrame separately bounds the UTF-8 byte
  /// count.
  /// </summary>
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumPayload };
  internal FastThermalChannel() {
    using (var self = Process.GetCurrentProcess()) { reader = self.Id; readerBorn = self.StartTime.ToUniversalTime().ToFileTimeUtc(); }
    name = Name(reader, readerBorn);
    var security = new MemoryMappedFileSecurity();
    // Inherited rules are dropped, leaving full control for Administrators and LocalSystem and
    // read-only access for MonitorPaths.OwnerSid.
    security.SetAccessRuleProtection(true, false);
    security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
      security.AddAccessRule(new System.Security.AccessControl.AccessRule<MemoryMappedFileRights>(sid, MemoryMappedFileRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
    security.AddAccessRule(new System.Security.AccessControl.AccessRule<MemoryMappedFileRights>(new SecurityIdentifier(MonitorPaths.OwnerSid), MemoryMappedFileRights.Read, System.Security.AccessControl.AccessControlType.Allow));
    // CreateNew throws if a map with this name already exists.
    map = MemoryMappedFile.CreateNew(name, Capacity, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, security, HandleInheritability.None);
    view = map.CreateViewAccessor(0, Capacity, MemoryMappedFileAccess.ReadWrite);
  }
  /// <summary>
  /// Follows a sequence-lock protocol: an odd sequence marks a frame being written and the final
  /// even value marks it complete. From 0 it writes 1 and then 2; from an odd 5, 6 is bumped to 7
  /// and the final value is 8.
  /// </summary>
  internal static void WriteFrame(MemoryMappedViewAccessor v, byte[] bytes, ref long sequence) {
    // Rejects the frame before the sequence is touched, so the previous frame stays marked
    // complete.
    if (bytes.Length == 0 || bytes.Length > MaximumPayload) throw new InvalidDataException("Fast thermal payload exceeds bounded slot.");
    long odd = sequence + 1; if ((odd & 1) == 0) odd++;
    // The barrier keeps the odd marker ahead of the header and payload writes; the second barrier
    // keeps them ahead of the closing even value.
    v.Write(16, odd); Thread.MemoryBarrier();
    byte[] hash; using (var sha = SHA256.Create()) hash = sha.ComputeHash(bytes);
    v.WriteArray(0, Encoding.ASCII.GetBytes("TSDT"), 0, 4); v.Write(4, 1); v.Write(8, bytes.Length); v.WriteArray(32, hash, 0, 32); v.WriteArray(PayloadOffset, bytes, 0, bytes.Length);
    Thread.MemoryBarrier(); sequence = odd + 1; v.Write(16, sequence);
  }
  /// <summary>
  /// Failures are stored rather than thrown, and each successful frame clears the last error and
  /// increments the count.
  /// </summary>
  internal void Publish(object dts, int owner, long ownerBorn) { try { var bytes = Encoding.UTF8.GetBytes(json.Serialize(new { protocol = 1, reader = reader, reader_born = readerBorn, owner = owner, owner_born = ownerBorn, fresh = true, poll_ms = 100, cpu = dts })); WriteFrame(view, bytes, ref sequence); published++; error = null; } catch (Exception e) { error = e.GetType().Name + ": " + e.Message; } }
  /// <summary>
  /// Reports enabled only when publishing was requested, the most recent Publish succeeded, and at
  /// least one frame was written.
  /// </summary>
  internal object Metadata(bool requested) { return new { protocol = 1, enabled = requested && error == null && published > 0, mode = "NAMED_MEMORY_READ_ONLY", name = name, capacity = Capacity, reader = reader, reader_born = readerBorn, poll_ms = 100, published = published, error = error }; }
  /// <summary>
  /// Publishes roughly every 100 ms until the duration elapses or the parent exits, sleeping 1–100
  /// ms between checks. Example: after a publish at t=0 with 250 ms total, next is 100 and at t=30
  /// it sleeps 70 ms.
  /// </summary>
  internal void Idle(IHardware h, Process parent, int owner, long ownerBorn, int milliseconds) {
    var timer = Stopwatch.StartNew(); double next = 0;
    while (timer.Elapsed.TotalMilliseconds < milliseconds && !parent.HasExited) {
      if (timer.Elapsed.TotalMilliseconds >= next) { Publish(IntelThermal.Read(h), owner, ownerBorn); next = timer.Elapsed.TotalMilliseconds + 100; }
      double wait = Math.Min(next - timer.Elapsed.TotalMilliseconds, milliseconds - timer.Elapsed.TotalMilliseconds); if (wait > 0) Thread.Sleep(Math.Max(1, (int)Math.Min(100, wait)));
    }
  }
  public void Dispose() { view.Dispose(); map.Dispose(); }
}

/// <summary>
/// Session state is guarded by sync; only the owner thread touches the switch, while other threads
/// post requests and read snapshots.
/// </summary>
sealed class FirmwareFanSession : IDisposable {
  readonly Thread owner;
  readonly Func<IFirmwareFanSwitch> factory;
  readonly Action<object> save;
  readonly Func<Dictionary<string,object>> journalLoader;
  readonly double boot;
  bool stop, ended;
  bool healthy;
  /// <summary>
  /// Raised on every real request change and on Close; Gate compares its copy against this value to
  /// cancel superseded writes.
  /// </summary>
  long generation;
  bool consent;
  readonly object sync = new object();
  string requested = "STANDARD", fault = "";
  /// <summary>
  /// Time of the last successful full-speed read; stays MinValue until the first read.
  /// </summary>
  DateTime observed = DateTime.MinValue;
  object cached;

  public FirmwareFanSession(Func<IFirmwareFanSwitch> factory, Action<object> save, Func<Dictionary<string,object>> journalLoader, double boot, bool loadOnOwner) {
    this.factory = factory; this.save = save; this.journalLoader = journalLoader; this.boot = boot;
    // Starts as a background thread so the process can exit while the channel is still being
    // opened; Run makes it foreground once the journal is loaded.
    owner = new Thread(Run); owner.IsBackground = true; owner.Name = "ThermoSafeguard private firmware fan owner"; owner.Start();
  }

  public void Post(string mode, bool systemFanConsent) {
    if (mode != "STANDARD" && mode != "BOOSTER" && mode != "SMOOTHED") throw new ArgumentException("Invalid fan mode.");
    lock (sync) {
      // After Close or once the owner thread ends, posts are ignored.
      if (stop || ended) return;
      // Reposting the current BOOSTER consent is an idempotent heartbeat,
      // not cancellation of an in-flight firmware write.
      if (requested != mode || consent != systemFanConsent) { generation++; requested = mode; consent = systemFanConsent; }
      // Pulses even when nothing changed, which wakes the owner for an early tick.
      Monitor.PulseAll(sync);
    }
  }
  /// <summary>
  /// Available requires health, no stop or end, and a read within the last four seconds.
  /// </summary>
  public object Snapshot() {
    lock (sync) {
      return new {
        scope = "SYSTEM_FANS", smoothing_supported = false,
        owner_ended = ended, stopping = stop,
        error = fault,
        available = healthy && !stop && !ended && observed != DateTime.MinValue && (DateTime.UtcNow - observed).TotalSeconds <= 4,
        sampled_at = observed == DateTime.MinValue ? (DateTime?)null : observed,
        status = cached
      };
    }
  }
  // Copy primitives under the sole mutex so no tick/dispose caller can mutate
  // the status document being read.
  public System.Collections.Generic.Dictionary<string, object> FlatSnapshot(string mode) {
    lock (this.sync) {
      // Defaults describe an inactive session and sampled_at becomes Unix seconds, or 0.0 before
      // any read; requested is true for any mode other than STANDARD.
      var flat = new System.Collections.Generic.Dictionary<string, object> {
        { "scope", "SYSTEM_FANS" },
        { "smoothing_supported", false },
        { "owner_ended", this.ended },
        { "stopping", this.stop },
        { "error", this.fault },
        { "available", this.healthy && !this.stop && !this.ended && this.observed != DateTime.MinValue && (DateTime.UtcNow - this.observed).TotalSeconds <= 4 },
        { "sampled_at", this.observed == DateTime.MinValue ? 0.0 : (this.observed.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds },
        { "requested", mode != "STANDARD" },
        { "requested_mode", mode },
        { "enabled", false },
        { "mode", this.ended ? "UNAVAILABLE" : "DISCOVERING" },
        { "gpu_control", "FAN_ONLY_NO_POWER_OR_CLOCK_CONTROL" }
      };
      if (this.cached != null) {
        // Only this fixed public vocabulary is mapped from the status document.
        foreach (var property in this.cached.GetType().GetProperties())
          if (new[] { "enabled", "mode", "target", "firmware_fullspeed", "original_fullspeed" }.Contains(property.Name))
            flat[property.Name] = property.GetValue(this.cached, null);
      }
      return flat;
    }
  }
  /// <summary>
  /// Accepts only 0–1000 ms. Raising generation makes a non-restoring Gate reject further writes,
  /// and the result tells whether the owner thread finished in time.
  /// </summary>
  public bool Close(int milliseconds) {
    if (milliseconds < 0 || milliseconds > 1000) throw new ArgumentOutOfRangeException("milliseconds");
    lock (sync) { stop = true; generation++; Monitor.PulseAll(sync); }
    return owner.Join(milliseconds);
  }
  /// <summary>
  /// Waits zero ms, so restoration continues on the owner thread, which is foreground once the
  /// journal is loaded.
  /// </summary>
  public void Dispose() { Close(0); }
  public bool Ended { get { lock (sync) return ended; } }

  /// <summary>
  /// Retries only FanProviderNotReady, with a delay from FanProviderReadiness for an attempt count
  /// capped at 4; other exceptions reach Run. Returns null once stop is set.
  /// </summary>
  IFirmwareFanSwitch OpenInitial() {
    int attempts = 0;
    var elapsed = Stopwatch.StartNew();
    while (true) {
      lock (sync) if (stop) return null;
      try {
        var created = factory();
        if (created == null) throw new InvalidOperationException("OEM fan factory returned no channel.");
        return created;
      } catch (FanProviderNotReady e) {
        attempts = Math.Min(attempts + 1, 4);
        long retryAt = elapsed.ElapsedMilliseconds + FanProviderReadiness.DelayMilliseconds(attempts);
        lock (sync) {
          healthy = false;
          fault = e.Message;
          while (!stop) {
            long waitFor = retryAt - elapsed.ElapsedMilliseconds;
            if (waitFor <= 0) break;
            // Waits are capped at 60000 ms each and wake early on the pulse from Close.
            Monitor.Wait(sync, (int)Math.Min(waitFor, 60000));
          }
          if (stop) return null;
        }
      }
    }
  }

  void Run() {
    Gate gate = null; FirmwareFanSwitchPolicy policy = null;
    try {
      lock (sync) if (stop) return;
      var channel = OpenInitial();
      if (channel == null) return;
      gate = new Gate(this, channel);
      // Set before the policy is built so journal recovery writes in its constructor pass
      // admission.
      gate.Restoring = true;
      var journal = journalLoader();
      // From here an exit must wait for the finally block to restore the firmware state.
      Thread.CurrentThread.IsBackground = false;
      policy = new FirmwareFanSwitchPolicy(gate, save, journal, boot);
      while (true) {
        string current; bool agreed; lock (sync) { if (stop) break; current = requested; agreed = consent; gate.Generation = generation; }
        // Any state other than BOOSTER with consent counts as restoration, so Release writes
        // bypass admission.
        gate.Restoring = current != "BOOSTER" || !agreed;
        // Refreshes observed before each tick; an exception here ends the loop, unlike the
        // failures Tick catches itself.
        gate.ReadFullSpeed();
        policy.Tick(current, agreed);
        lock (sync) {
          cached = policy.Status();
          healthy = policy.Mode != "ERROR" && policy.Mode != "RESTORE_FAILED";
          fault = policy.Error;
        }
        // If generation moved during the tick, the loop repeats at once instead of waiting up to a
        // second.
        lock (sync) if (!stop && generation == gate.Generation) Monitor.Wait(sync, 1000);
      }
    } catch (Exception e) {
      lock (sync) fault = e.GetBaseException().Message;
    } finally {
      try {
        // Forces restoration mode so the final release is not cancelled by the stop flag.
        if (gate != null) gate.Restoring = true;
        // The policy disposes the channel itself; the gate is disposed directly only when the
        // policy was never built.
        if (policy != null) policy.Dispose(); else if (gate != null) gate.Dispose();
      } catch (Exception e) { lock (sync) fault = e.GetBaseException().Message; }
      lock (sync) { if (policy != null) cached = policy.Status(); ended = true; }
    }
  }

  /// <summary>
  /// Wraps the raw switch, timestamping reads and re-checking admission around the write callback.
  /// </summary>
  sealed class Gate : IFirmwareFanSwitch {
    readonly FirmwareFanSession session; readonly IFirmwareFanSwitch inner;
    public long Generation;
    // Restoration must never consult the control worker's replaceable desired
    // mode. Otherwise cancellation can pair the new mode with the old target.
    public bool Restoring;
    public Gate(FirmwareFanSession session, IFirmwareFanSwitch inner) { this.session = session; this.inner = inner; }
    public string TargetId { get { return inner.TargetId; } }
    public string ProtocolKind { get { return inner.ProtocolKind; } }
    public bool ReadFullSpeed() {
      bool value = inner.ReadFullSpeed();
      lock (session.sync) session.observed = DateTime.UtcNow;
      return value;
    }
    public void SetFullSpeedChecked(bool expected, bool desired, Action beginWrite) {
      // Admission must still be true at the native write/verify boundary, not
      // merely before the session hands its callback to the private channel.
      inner.SetFullSpeedChecked(expected, desired, delegate() {
        CheckAdmission();
        beginWrite();
        CheckAdmission();
      });
    }
    /// <summary>
    /// When not restoring, cancels if stopping, if generation differs from the tick's copy, or if
    /// the request is no longer BOOSTER with consent. Tick handles this exception in its general
    /// catch.
    /// </summary>
    void CheckAdmission() {
      lock (session.sync) if (!Restoring && (session.stop || session.generation != Generation || session.requested != "BOOSTER" || !session.consent)) throw new OperationCanceledException("Superseded firmware fan request.");
    }
    public void Dispose() { inner.Dispose(); }
  }
}

/// <summary>
/// The policy catches this type separately and disowns the channel instead of entering ERROR.
/// </summary>
class FanSwitchExternalChange : Exception {
  public FanSwitchExternalChange() : base("Firmware fan state changed externally.") {}
}
/// <summary>
/// Testable authority core for the raw OEM fan channel.  A persisted original
/// is written only before the separate takeover phase, cleared only after all
/// readbacks prove the bytes ThermoSafeguard owns, and never requeried after a
/// later external change.
/// </summary>
class FirmwareFanSwitchPolicy : IDisposable {
  public const string LenovoKind = "LENOVO_NAMED_FAN_FULLSPEED_V1";
  public const string HpKind = "HP_BIOS_NAMED_MAX_FAN_V1";
  readonly IFirmwareFanSwitch channel;
  readonly Action<object> save;
  readonly double boot;
  readonly string Kind;
  /// <summary>
  /// original is the full-speed value read before takeover; blocked stops further takeovers until a
  /// non-BOOSTER tick; current holds the last read, null before any.
  /// </summary>
  bool original, owned, blocked, disposed;
  bool? current;
  public bool Owned { get { return owned; } }
  /// <summary>
  /// Requires a real boolean; a missing key or any other type throws.
  /// </summary>
  static bool Bool(Dictionary<string, object> j, string name) {
    object v; if (!j.TryGetValue(name, out v) || !(v is bool)) throw new InvalidOperationException("Invalid firmware fan journal bool.");
    return (bool)v;
  }
  /// <summary>
  /// Accepts only int, long, double or decimal values and rejects NaN or infinity.
  /// </summary>
  static double Number(Dictionary<string, object> j, string name) {
    object v; if (!j.TryGetValue(name, out v) || !(v is int || v is long || v is double || v is decimal))
      throw new InvalidOperationException("Invalid firmware fan journal number.");
    double n = Convert.ToDouble(v); if (double.IsNaN(n) || double.IsInfinity(n)) throw new InvalidOperationException("Invalid firmware fan journal clock.");
    return n;
  }

  /// <summary>
  /// Moves through IDLE, PREPARED, TAKEOVER_PENDING, APPLIED, RESTORE_PENDING and RESTORED.
  /// </summary>
  string phase = "IDLE";

  public string Mode = "AVAILABLE", Error = "";
  /// <summary>
  /// A null or inactive journal starts idle. An active journal from the same boot is restored at
  /// once, and any mismatch throws out of construction.
  /// </summary>
  public FirmwareFanSwitchPolicy(IFirmwareFanSwitch channel, Action<object> save, Dictionary<string, object> journal, double boot) {
    // Restoring a journal requires the exact protocol, scope, boot and target
    // to match.
    if (channel == null || string.IsNullOrEmpty(channel.TargetId) || channel.TargetId.Length > 512 ||
        double.IsNaN(boot) || double.IsInfinity(boot)) throw new InvalidOperationException("Invalid firmware fan target/boot.");
    Kind = channel.ProtocolKind;
    if (Kind != LenovoKind && Kind != HpKind && Kind != "LENOVO_CAPABILITY_FAN_FULLSPEED_V1")
      throw new InvalidOperationException("Unqualified firmware fan protocol identity.");
    this.channel = channel; this.save = save; this.boot = boot;
    if (journal == null) return; if (!Bool(journal, "active")) return;
    object v;
    if (!journal.TryGetValue("version", out v) || !Equals(v, 1) ||
        !journal.TryGetValue("kind", out v) || !Equals(v, Kind) ||
        !journal.TryGetValue("scope", out v) || !Equals(v, "SYSTEM_FANS") ||
        !journal.TryGetValue("target", out v) || !Equals(v, channel.TargetId))
      throw new InvalidOperationException("Firmware fan journal target/protocol mismatch.");
    // Example: boot 1000 with boot_at 1012 differs by more than 10, so the journal is marked
    // inactive as OTHER_BOOT and nothing is written.
    if (Math.Abs(Number(journal, "boot_at") - boot) > 10) { save(new { active = false, reason = "OTHER_BOOT", target = channel.TargetId, protocol = Kind, scope = "SYSTEM_FANS" }); return; }
    original = Bool(journal, "original_fullspeed");
    if (!Bool(journal, "applied_fullspeed")) throw new InvalidOperationException("Unsupported firmware fan applied state.");
    if (!journal.TryGetValue("phase", out v) || !(v is string)) throw new InvalidOperationException("Firmware fan journal phase missing.");
    phase = (string)v;
    // Each pending phase must carry the exact reason persisted when it was entered.
    string requiredReason = phase == "TAKEOVER_PENDING" ? "TAKEOVER_BEFORE_WRITE" :
                            phase == "APPLIED" ? "COMMAND_APPLIED" :
                            phase == "RESTORE_PENDING" ? "RESTORE_BEFORE_WRITE" : null;
    if (requiredReason == null || !journal.TryGetValue("reason", out v) || !Equals(v, requiredReason))
      throw new InvalidOperationException("Firmware fan journal intent mismatch.");
    // Crash before an acknowledged Set may still have reached the OEM backend.
    // Never rely on "false" to reverse an unknown/TAKEOVER_PENDING write.
    owned = true; Release();
  }
  bool Read() { current = channel.ReadFullSpeed(); return current.Value; }
  /// <summary>
  /// Always records applied_fullspeed true together with the current phase.
  /// </summary>
  void Persist(bool active, string reason) { save(new { version = 1, kind = Kind, scope = "SYSTEM_FANS", target = channel.TargetId, active = active, phase = phase, boot_at = boot, original_fullspeed = original, applied_fullspeed = true, reason = reason }); }
  /// <summary>
  /// In APPLIED only true counts as ours. In either pending phase, false also counts when the
  /// original was false; with an original of true only true counts. Other phases never count.
  /// </summary>
  bool Ours(bool value) {
    if (phase == "APPLIED") return value;
    // A timeout after the backend accepted our takeover/restore may hide the
    // vendor ACPI name's self-clear.  Use the durable untouched baseline only
    // to distinguish a bounded refresh from an actual owner substitution.
    if (phase == "TAKEOVER_PENDING" || phase == "RESTORE_PENDING") return value || value == original;
    return false;
  }
  /// <summary>
  /// Persisting inactive keeps later starts from restoring a state the session no longer owns.
  /// </summary>
  void Disown() { owned = false; blocked = true; Mode = "EXTERNAL_CHANGE"; Persist(false, "EXTERNAL_CHANGE"); }
  /// <summary>
  /// Journals RESTORE_PENDING right at the write boundary, verifies the readback, and only then
  /// records RESTORED. A failed readback throws with owned still set and the journal still active.
  /// </summary>
  void Release() {
    if (!owned) return;
    bool value = Read();
    if (!Ours(value)) { Disown(); return; }
    if (value != original) channel.SetFullSpeedChecked(value, original, delegate() { phase = "RESTORE_PENDING"; Persist(true, "RESTORE_BEFORE_WRITE"); });
    else { phase = "RESTORE_PENDING"; Persist(true, "RESTORE_BEFORE_WRITE"); }
    if (Read() != original) throw new InvalidOperationException("Firmware fan original not confirmed.");
    owned = false; phase = "RESTORED"; Mode = "RESTORED"; Persist(false, "RESTORED");
  }
  /// <summary>
  /// Non-BOOSTER or unconsented requests release ownership and clear blocked. A BOOSTER request
  /// takes over once, recording the original before any write and marking ownership at the write
  /// boundary.
  /// </summary>
  public void Tick(string requested, bool systemFanConsent) {
    if (disposed) return;
    try {
      if (requested != "BOOSTER" || !systemFanConsent) {
        Release(); blocked = false;
        if (requested == "SMOOTHED") Mode = "SMOOTHING_UNSUPPORTED"; else if (!owned && Mode != "EXTERNAL_CHANGE") Mode = "AVAILABLE";
        return;
      }
      // A blocked policy neither reads nor writes until a non-BOOSTER tick clears it.
      if (blocked) return;
      bool value = Read();
      if (owned && !Ours(value)) { Disown(); return; }
      if (!owned) {
        // Persisted inactive, because no write has happened yet.
        original = value; phase = "PREPARED"; Persist(false, "PREPARED_NO_WRITE");
        if (!value) channel.SetFullSpeedChecked(value, true, delegate() { phase = "TAKEOVER_PENDING"; Persist(true, "TAKEOVER_BEFORE_WRITE"); owned = true; });
        else { phase = "TAKEOVER_PENDING"; Persist(true, "TAKEOVER_BEFORE_WRITE"); owned = true; }
        if (!Read()) throw new InvalidOperationException("Firmware full-speed mode not confirmed.");
        phase = "APPLIED"; Persist(true, "COMMAND_APPLIED");
      }
      Mode = "ACTIVE"; Error = "";
    } catch (FanSwitchExternalChange) { try { Disown(); } catch (Exception e) { blocked = true; Mode = "EXTERNAL_CHANGE"; Error = e.GetBaseException().Message; } }
    catch (Exception e) { blocked = true; Mode = "ERROR"; Error = e.GetBaseException().Message; }
  }
  /// <summary>
  /// requested is always false here; original is exposed only while owned.
  /// </summary>
  public object Status() {
    return new { scope = "SYSTEM_FANS", requested = false, owned = owned, enabled = owned, mode = Mode, error = Error, target = channel.TargetId,
      firmware_fullspeed = current, original_fullspeed = owned ? (bool?)original : null, gpu_control = "FAN_ONLY_NO_POWER_OR_CLOCK_CONTROL" };
  }
  /// <summary>
  /// Runs at most once; the channel is disposed even when restoration fails.
  /// </summary>
  public void Dispose() {
    if (disposed) return;
    try { Release(); }
    catch (FanSwitchExternalChange) { try { Disown(); } catch (Exception e) { Error = e.Message; } }
    catch (Exception e) { Mode = "RESTORE_FAILED"; Error = e.GetBaseException().Message; }
    finally { disposed = true; channel.Dispose(); }
  }
}

sealed class HpField {
  public CimType Type;
  public bool Array;
  public string Embedded;
  public HpField(CimType type, bool array = false, string embedded = null) {
    Type = type; Array = array; Embedded = embedded;
  }
  /// <summary>
  /// Combines type, array flag and upper-cased embedded name; a null embedded name equals an empty
  /// one. Example: String, false, null gives "String:False:".
  /// </summary>
  public string Key { get { return Type + ":" + Array + ":" + (Embedded ?? "").ToUpperInvariant(); } }
}
