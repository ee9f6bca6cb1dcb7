/*
 * Runs a sensor and fan loop tied to an owner process. It checks its four arguments, the owner and
 * the state folder, then waits in standby before it opens the CPU and motherboard hardware. About
 * once a second it updates every hardware item, passes the CPU package temperature and any
 * junction limit to the cooler, and builds a snapshot of all sensors with fan, timing and
 * publication state. The output pump writes that snapshot to reader-snapshot.json. JSON state
 * writes and snapshot bytes go through separate publishers. On the way out the cooler is disposed
 * first, and any exception becomes a message on standard error and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;

/// <summary>
/// SensorHost.exe CODE_ROOT OWNER_PID DATA_ROOT STANDBY_NONCE: proves its owner, waits in standby, then
/// about once a second reads the sensors, drives the fans and publishes state\reader-snapshot.json while
/// the owner (or the successor it hands over to) lives. Fans are restored on the way out.
/// </summary>
static class SensorHost {
  static int Main(string[] args) {
    try {
      // Any other argument count throws here, and the outer catch turns that into exit code 1.
      if (args.Length != 4) throw new ArgumentException("Usage: SensorHost.exe <code root> <owner pid> <data root> <standby nonce>");
      string data = args[2], state = Path.Combine(data, "state"), file = Path.Combine(state, "reader-snapshot.json");
      MonitorPaths.ValidateOwner(args[0], args[1], data);
      FanBackendSelector.ValidateStateRoot(state);
      // Each consumer writes through a publisher of its own (ReaderSlotPublisher.CreateIndependent).
      Func<Action<string, object>> writer = () => { var publish = ReaderSlotPublisher.CreateIndependent(); return (path, value) => { MonitorPaths.AssertNoReparse(path); publish(path, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value))); }; };
      // The atomic writer serializes a value to UTF-8 JSON and refuses a reparse path before
      // publishing it. The output publisher takes raw bytes; its path is checked inside the pump
      // callback below.
      Action<string, object> atomic = writer(); Action<string, byte[]> output = ReaderSlotPublisher.CreateIndependent();
      // A pid that is not an integer throws FormatException and ends the run with code 1.
      int owner = int.Parse(args[1]);
      MonitorPaths.Standby(args[3], owner, state, atomic);
      // Hardware opens only from here on, after the previous owner and reader have gone.
      Process parent = Process.GetProcessById(owner); DateTime started = parent.StartTime;
      // The clock gives seconds since boot from a millisecond tick count, so 1500 ms reads as 1.5.
      // The epoch gives Unix seconds with millisecond precision.
      Func<double> clock = () => CoolerControl.GetTickCount64() / 1000.0, epoch = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
      // This estimates the wall time of boot. For example, an epoch of 1000.0 and a clock of 250.0
      // give a boot of 750.0.
      double boot = epoch() - clock();
      // The inventory is read once, before the hardware opens, and every snapshot carries it
      // unchanged.
      object inventory = ProtectedInventory.Read(owner);
      var computer = new Computer { IsCpuEnabled = true, IsMotherboardEnabled = true };
      computer.Open();
      // These start as null so the finally block can tell which of them were actually built.
      CoolerControl cooler = null; ReaderOutputPump pump = null; FastThermalChannel fast = null;
      try {
        // The CPU backend and the Acer, system and desktop controllers are each passed as a
        // factory that takes a plan. The selector and CoolerControl therefore decide which of them
        // is built.
        cooler = new CoolerControl(() => FanBackendOwnership.OpenCpu(state, () => FanDeviceDiscovery.Open(computer)), state, writer(), clock,
          new FanBackendSelector(() => FanBackendSelector.Discover(state, () => FanDeviceDiscovery.HasQualifiedCpuMetadata(computer), () => NativeFanHeaderDiscovery.HasAdditionalMetadata(computer))),
          plan => new AcerFanControl(AcerFanControl.VerifiedHost(state, plan.Host), () => FanProviderReadiness.Discover(() => FanPlatformIdentity.ReadBoot(plan.Host)),
            () => AcerFanControl.OpenQualified(state, plan.Manufacturer, plan.Host, () => AcerFirmwareFanTransport.Open(plan.Manufacturer, plan.Host)),
            () => new AcerFanJournalStore(state, ReaderSlotPublisher.CreateIndependent()), AcerFanControl.ReadConfig),
          plan => new SystemFanControl(state, writer(), boot, () => SystemFanControl.OpenLocal(state)),
          plan => new DesktopFanGroupControl(plan.Host, grant => NativeFanHeaderDiscovery.OpenMembers(computer, grant), DesktopFanGroupControl.IndependentJournal(state),
            () => FanRecoveryInventory.ReadGroup(state), () => FanRecoveryInventory.Check(state, plan.Host, FanBackendScope.Desktop), boot, () => FanPlatformIdentity.ReadBoot(plan.Host)));
        // The snapshot path is checked for a reparse point before every write.
        pump = new ReaderOutputPump(bytes => { MonitorPaths.AssertNoReparse(file); output(file, bytes); }, epoch);
        var trace = new ReaderCycleTrace(); var json = new JavaScriptSerializer();
        // The loop goes on while the owner lives. Once it exits, the loop continues only if
        // AdoptOwner returns true after taking over a successor.
        while (!parent.HasExited || MonitorPaths.AdoptOwner(ref parent, ref owner, ref started, state, atomic)) {
          pump.Check(); trace.Begin();
          // Each item is updated before its subhardware, and the trace records one mark per
          // hardware item.
          foreach (IHardware h in computer.Hardware) { h.Update(); foreach (IHardware s in h.SubHardware) s.Update(); trace.Mark("update " + h.Identifier, 1); }
          // The sample time is taken after all updates, so it dates the readings. Tick separately
          // receives the current time.
          double sampled = epoch();
          // With no GenericCpu the package sensor is null, and Tick gets a null temperature.
          IHardware cpu = computer.Hardware.FirstOrDefault(h => h is LibreHardwareMonitor.Hardware.Cpu.GenericCpu);
          // The first temperature sensor with either package name is used.
          ISensor package = cpu == null ? null : cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && (s.Name == "CPU Package" || s.Name == "Core (Tctl/Tdie)"));
          // A result that is not a dictionary becomes null. A limit that is not a boxed int is
          // passed to Tick as null.
          var junction = IntelJunctionReference.Read(cpu) as Dictionary<string, object>;
          object fans = cooler.Tick(data, epoch(), package == null ? null : (double?)package.Value, sampled, junction == null ? null : junction["limit_c"] as int?);
          trace.Mark("fans", 2);
          bool requested = FastThermalChannel.Requested(data);
          // The fast channel is created only once both requested and supported. It is never set
          // back to null, so a withdrawn request falls back to a plain sleep.
          if (fast == null && requested && FastThermalChannel.Supported(cpu)) fast = new FastThermalChannel();
          var snapshot = new { schema = 1, owner, sampled_at = sampled,
            sensors = computer.Hardware.SelectMany(h => new[] { h }.Concat(h.SubHardware)).SelectMany(h => h.Sensors.Select(s => new { hardware = h.Identifier.ToString(), id = s.Identifier.ToString(), name = s.Name, type = s.SensorType.ToString(), value = s.Value })).ToArray(),
            fans, junction_reference = junction, fast_thermal = fast == null ? null : fast.Metadata(requested), protected_inventory = inventory,
            publication = pump.Health(), output = pump.Snapshot(), trace = trace.Complete(pump.LastMilliseconds) };
          pump.Submit(Encoding.UTF8.GetBytes(json.Serialize(snapshot)), sampled);
          // While the fast channel is requested, its Idle call fills the 1000 ms wait and is given
          // the owner's pid and start time.
          if (fast != null && requested) fast.Idle(cpu, parent, owner, started.ToUniversalTime().ToFileTimeUtc(), 1000); else Thread.Sleep(1000);
        }
      } finally {
        // Same thread that opened them: fans restored first; the hardware stays open while a fan group still needs it.
        if (cooler != null) cooler.Dispose();
        if (fast != null) fast.Dispose();
        if (pump != null) pump.Dispose();
        // If the cooler was never built, the hardware is closed straight away.
        if (cooler == null || cooler.HardwareOwnerReleased) computer.Close();
      }
      // Zero is returned only after the owner loop ends normally.
      return 0;
    } catch (Exception e) { Console.Error.WriteLine("SensorHost: " + e.GetBaseException().Message); return 1; }
  }
}
