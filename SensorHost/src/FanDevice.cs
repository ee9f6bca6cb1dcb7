/// <summary>
/// Holds one fan's channel evidence, native object, sensor and role key.
/// </summary>
internal class FanDevice
{
    public FanChannelEvidence        Evidence;
    public object                    Native;
    public LibreHardwareMonitor.Hardware.ISensor Fan;
    public string RoleKey;
}
