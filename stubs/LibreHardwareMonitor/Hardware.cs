// Stand-in for the LibreHardwareMonitor hardware library (no registry serves it). It holds only the
// types and members that SensorHost calls, written from those callers. It reaches no device: its
// Computer lists no hardware, so every caller takes its "no sensor" path.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Control }

    public sealed class Identifier
    {
        private readonly string path;
        public Identifier(params string[] parts) { path = "/" + string.Join("/", parts); }
        public override string ToString() { return path; }
    }

    public interface IControl { }

    public interface ISensor
    {
        string Name { get; }
        int Index { get; }
        SensorType SensorType { get; }
        Identifier Identifier { get; }
        IHardware Hardware { get; }
        IControl Control { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        Identifier Identifier { get; }
        IHardware Parent { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    // What the motherboard and the CPU have in common as hardware.
    public abstract class HardwareItem : IHardware
    {
        public string Name { get; protected set; }
        public Identifier Identifier { get; protected set; }
        public IHardware Parent { get { return null; } }
        public IHardware[] SubHardware { get; protected set; }
        public ISensor[] Sensors { get; protected set; }
        public abstract void Update();
    }

    public class Computer
    {
        private readonly List<IHardware> hardware = new List<IHardware>();
        public bool IsCpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public IList<IHardware> Hardware { get { return hardware.AsReadOnly(); } }
        // This machine has no supported device, so opening finds no hardware.
        public void Open() { hardware.Clear(); }
        public void Close() { hardware.Clear(); }
    }
}

namespace LibreHardwareMonitor.Hardware.Motherboard
{
    public abstract class Motherboard : HardwareItem
    {
        public string Manufacturer { get; protected set; }
        public string Model { get; protected set; }
    }
}

namespace LibreHardwareMonitor.Hardware.Cpu
{
    public struct GroupAffinity { public ushort Group; public ulong Mask; }

    public sealed class CpuId
    {
        public uint Family { get; set; }
        public uint Model { get; set; }
        public GroupAffinity Affinity { get; set; }
    }

    public abstract class GenericCpu : HardwareItem
    {
        public CpuId[][] CpuId { get; protected set; }
    }
}

namespace LibreHardwareMonitor.PawnIo
{
    public abstract class IntelMsr
    {
        public abstract bool ReadMsr(uint index, out uint eax, out uint edx, LibreHardwareMonitor.Hardware.Cpu.GroupAffinity affinity);
    }
}

namespace LibreHardwareMonitor.Interop
{
    // SensorHost imports this namespace; it calls nothing in it.
    public static class NativeLibraries { }
}
