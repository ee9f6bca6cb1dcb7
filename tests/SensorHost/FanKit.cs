using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

// Shared helpers and test-owned fan channels for the sensor-host tests.
static class Kit {
    public static string Hex(char c) { return new string(c, 64); }
    public static readonly string Host = Hex('A');
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly string Root = Path.Combine(Path.GetTempPath(), "ts-" + Guid.NewGuid().ToString("N"));
    static Kit() { EventHandler clean = (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) {} }; AppDomain.CurrentDomain.DomainUnload += clean; AppDomain.CurrentDomain.ProcessExit += clean; }
    // A temp folder standing for the data root, with its state folder.
    public static string Folder() { var d = Path.Combine(Root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(d, "state")); return d; }
    // The atomic JSON writer the program hands to its parts.
    public static void Write(string path, object value) { File.WriteAllText(path, Json.Serialize(value)); }
    public static Dictionary<string, object> Read(string path) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
    public static Dictionary<string, object> Copy(object value) { return value == null ? null : Json.Deserialize<Dictionary<string, object>>(Json.Serialize(value)); }
    // Reads a dotted path from dictionaries or (anonymous) objects.
    public static object P(object o, string path) {
        foreach (var name in path.Split('.')) { var d = o as IDictionary<string, object>; object v; o = d == null ? o.GetType().GetProperty(name).GetValue(o, null) : d.TryGetValue(name, out v) ? v : null; }
        return o;
    }
    public static void Until(Func<bool> done) {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done()) { if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached."); Thread.Sleep(10); }
    }
}

// A CPU fan header: Maximum/SetDuty switch to manual mode 0, Restore writes the original back.
class CpuFan : ICpuFanChannel {
    public byte Mode = 1, Command = 100; public double? Rpm = 1500; public int Writes;
    public FanRegisters Read() { return new FanRegisters { Mode = Mode, Command = Command, Rpm = Rpm }; }
    public void Maximum(FanRegisters original) { SetDuty(original, 255); }
    public void SetDuty(FanRegisters original, byte command) { Mode = 0; Command = command; Writes++; }
    public void Restore(FanRegisters original) { Mode = original.Mode; Command = original.Command; Writes++; }
    public void Forget() {}
}

// A desktop header with its own identity, as the native group members are.
sealed class HeaderFan : CpuFan, IFanChannelIdentity {
    public string TargetId { get; private set; }
    public HeaderFan(char board, int control) { TargetId = "v3:" + Kit.Hex(board) + ":/lpc/nct6791d/0/control/" + control; }
}

// A firmware full-speed switch that compares before writing, like the Lenovo/HP transports.
sealed class FanSwitch : IFirmwareFanSwitch {
    public volatile bool On; public volatile int Writes;
    public string TargetId { get { return "lenovo-named-fan-v1:" + Kit.Host; } }
    public string ProtocolKind { get { return FirmwareFanSwitchPolicy.LenovoKind; } }
    public bool ReadFullSpeed() { return On; }
    public void SetFullSpeedChecked(bool expected, bool desired, Action beginWrite) {
        if (On != expected) throw new FanSwitchExternalChange();
        beginWrite(); On = desired; Writes++;
    }
    public void Dispose() {}
}

// An Acer CPU/GPU mode pair: reads report modes in bits 8-9 / 14-15, writes take the encoded packet.
sealed class AcerFan : IAcerFanModeChannel {
    public volatile byte Cpu = 1, Gpu = 1;
    public string TargetId { get { return "acer-gaming-fan-modes-v1:" + Kit.Host; } }
    public string ProtocolKind { get { return AcerModeProtocol.Kind; } }
    public AcerModeState ReadModes() { var now = DateTime.UtcNow; return new AcerModeState((ulong)Cpu << 8, now, (ulong)Gpu << 14, now); }
    public void SetModesChecked(AcerModeState expected, byte mask, byte? cpu, byte? gpu, Action persistIntent, Action admitWrite) {
        ulong packet = AcerModeProtocol.Encode(mask, cpu, gpu);
        admitWrite();
        if ((mask & 1) != 0 && Cpu != expected.Cpu || (mask & 8) != 0 && Gpu != expected.Gpu) throw new AcerFanExternalChange(mask);
        persistIntent(); admitWrite();
        if ((mask & 1) != 0) Cpu = (byte)((packet >> 16) & 3);
        if ((mask & 8) != 0) Gpu = (byte)((packet >> 22) & 3);
    }
    public void Dispose() {}
}

sealed class MemoryJournal : IAcerFanJournal {
    Dictionary<string, object> last;
    public Dictionary<string, object> Load() { return Kit.Copy(last); }
    public void Save(object document) { last = Kit.Copy(document); }
}
