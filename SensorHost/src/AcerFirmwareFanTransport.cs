/*
 * Reads and sets two kinds of fan state, and decides how to put it back. AcerFirmwareFanTransport
 * checks the local WMI AcerGamingFunction endpoint's metadata, turns it into a canonical identity
 * string and a SHA-256 TargetId, and checks it again before every read or write. Writes go through
 * SystemAcerFanEndpoint, which runs a caller gate after gmInput is set and before the setter is
 * invoked; the transport then reads each fan back to confirm. AcerRestorationPlan sorts each owned
 * fan into masks from its original mode, current mode, journal phase and read age. CpuFanBridge
 * drives one Super I/O control by reflection on the hardware library's chip object, holds a named
 * mutex for exclusive use, and arms the library's restore fields before each write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>Manufacturer firmware channel for the paired CPU/GPU gaming fan modes.</summary>
internal sealed class AcerFirmwareFanTransport : IAcerFanModeChannel, IDisposable
{
    /// <summary>
    /// Owned by this transport: Dispose disposes it, and Open disposes it if construction fails.
    /// </summary>
    private readonly IAcerFanEndpoint endpoint;
    /// <summary>
    /// Canonical metadata string taken at construction; Check requires each later validation to
    /// produce exactly this string.
    /// </summary>
    private readonly string identity;
    private bool disposed;
    public string TargetId { get; private set; }
    public string ProtocolKind { get { return "ACER_GAMING_FAN_MODE_PAIR_V1"; } }
    private static bool Eq(string left, string right) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Throws for a null dictionary, a missing name or a null entry. Lookups ignore case when the
    /// dictionary comes from SystemAcerFanEndpoint.Fields.
    /// </summary>
    internal static AcerWmiField Field(Dictionary<string, AcerWmiField> fields, string name) {
        AcerWmiField field;
        if (fields == null || !fields.TryGetValue(name, out field) || field == null) throw new InvalidOperationException("Acer fan schema field missing.");
        return field;
    }
    /// <summary>
    /// Canonical form for comparing schemas by string equality: names sorted case-insensitively,
    /// uppercased, each paired with its field Key (or NULL). For example a single gmInput field
    /// with Key K gives "GMINPUT=K". More than 8 fields is refused.
    /// </summary>
    internal static string Shape(Dictionary<string, AcerWmiField> fields) {
        if (fields == null || fields.Count > 8) throw new InvalidOperationException("Acer fan schema missing or excessive.");
        return string.Join(";", fields.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.Key.ToUpperInvariant() + "=" + (p.Value == null ? "NULL" : p.Value.Key)).ToArray());
    }
    /// <summary>
    /// The manufacturer is trimmed and uppercased, so " acer " passes. The host must be exactly 64
    /// hex digits in either case, the length of a SHA-256 hex string.
    /// </summary>
    public static void ValidateIdentity(string manufacturer, string host) {
        string vendor = (manufacturer ?? "").Trim().ToUpperInvariant();
        if ((vendor != "ACER" && vendor != "ACER INC." && vendor != "ACER INCORPORATED") || host == null || host.Length != 64 || host.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidOperationException("Acer manufacturer/local host identity not qualified.");
    }
    /// <summary>
    /// The method must take exactly one scalar gmInput of inputType. Its output must hold a scalar
    /// gmOutput of UInt32 or UInt64 and may add only a ReturnValue, so at most two output fields.
    /// </summary>
    private static void Method(Dictionary<string, AcerWmiField> input, Dictionary<string, AcerWmiField> output, CimType inputType) {
        AcerWmiField argument = Field(input, "gmInput");
        AcerWmiField result = Field(output, "gmOutput");
        if (input.Count != 1 || argument.Array || argument.Type != inputType || result.Array ||
            (result.Type != CimType.UInt32 && result.Type != CimType.UInt64) || output.Count > 2 ||
            output.Keys.Any(k => !Eq(k, "gmOutput") && !Eq(k, "ReturnValue")))
            throw new InvalidOperationException("Acer named fan method signature not qualified.");
        // ReturnValue is optional. When present it must be a scalar UInt32, because Invoke unboxes
        // it as uint.
        if (output.ContainsKey("ReturnValue")) {
            AcerWmiField returnValue = Field(output, "ReturnValue");
            if (returnValue.Type != CimType.UInt32 || returnValue.Array) throw new InvalidOperationException("Invalid Acer WMI method return type.");
        }
    }
    /// <summary>
    /// Requires exactly one local instance of root\WMI AcerGamingFunction. The getter takes a
    /// UInt32 fan domain and the setter a UInt64 packet. It returns the uppercased, pipe-joined
    /// identity that Check compares on every call.
    /// </summary>
    public static string ValidateMetadata(AcerWmiMetadata m) {
        if (m == null || m.Instances != 1 || (!Eq(m.Server, ".") && !Eq(m.Server, Environment.MachineName)) || !Eq(m.Namespace, "root\\WMI") || !Eq(m.ClassName, "AcerGamingFunction"))
            throw new InvalidOperationException("A unique local AcerGamingFunction is required.");
        LocalFanInstancePath.Validate("AcerGamingFunction", m.RelativePath);
        Method(m.GetIn, m.GetOut, CimType.UInt32);
        Method(m.SetIn, m.SetOut, CimType.UInt64);
        return string.Join("|", new string[] { m.Server.ToUpperInvariant(), m.Namespace.ToUpperInvariant(), m.ClassName.ToUpperInvariant(), m.RelativePath.ToUpperInvariant(), Shape(m.GetIn), Shape(m.GetOut), Shape(m.SetIn), Shape(m.SetOut) });
    }
    /// <summary>
    /// The hash covers the uppercased host plus the identity, so the same host and endpoint give
    /// the same TargetId whatever their case. It is uppercase hex with the dashes removed.
    /// </summary>
    public AcerFirmwareFanTransport(string manufacturer, string host, IAcerFanEndpoint endpoint) {
        ValidateIdentity(manufacturer, host);
        if (endpoint == null) throw new ArgumentNullException("endpoint");
        this.endpoint = endpoint;
        identity = ValidateMetadata(endpoint.Metadata);
        using (SHA256 sha = SHA256.Create()) {
            TargetId = "acer-gaming-fan-modes-v1:" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(host.ToUpperInvariant() + "|" + identity))).Replace("-", "");
        }
    }
    /// <summary>
    /// The disposed test comes first, so a disposed transport never touches the endpoint.
    /// Validating the metadata again makes any change in it stop every read and write.
    /// </summary>
    private void Check() {
        if (disposed) throw new ObjectDisposedException("AcerFirmwareFanTransport");
        if (ValidateMetadata(endpoint.Metadata) != identity) throw new InvalidOperationException("Acer fan endpoint identity changed.");
    }
    /// <summary>
    /// The boxed CLR type must match the advertised CIM type exactly. A uint returned where UInt64
    /// is advertised is rejected rather than widened.
    /// </summary>
    private ulong Unsigned(object value, bool read) {
        CimType type = Field(read ? endpoint.Metadata.GetOut : endpoint.Metadata.SetOut, "gmOutput").Type;
        if (type == CimType.UInt64 && value is ulong) return (ulong)value;
        if (type == CimType.UInt32 && value is uint) return (uint)value;
        throw new InvalidOperationException("Acer fan response is not the actual unsigned CLR type advertised by CIM.");
    }
    /// <summary>
    /// The domain is validated before Check, so a bad domain fails without querying the endpoint.
    /// </summary>
    private ulong Read(byte domain) {
        AcerModeProtocol.Domain(domain);
        Check();
        return Unsigned(endpoint.Read(domain), true);
    }
    /// <summary>
    /// Each timestamp is taken right after its own read. AcerRestorationPlan uses these times to
    /// reject readings older than 4 seconds.
    /// </summary>
    public AcerModeState ReadModes() {
        ulong cpu = Read(AcerModeProtocol.EC_CPU_FAN);
        DateTime cpuAt = DateTime.UtcNow;
        ulong gpu = Read(AcerModeProtocol.EC_GPU_FAN);
        DateTime gpuAt = DateTime.UtcNow;
        return new AcerModeState(cpu, cpuAt, gpu, gpuAt);
    }
    /// <summary>
    /// Re-reads only the fans selected in mask. A mode that cannot be decoded raises
    /// AcerFanStateUnavailable, and one that differs from expected raises AcerFanExternalChange, so
    /// callers can tell the two apart.
    /// </summary>
    private void Expected(AcerModeState expected, byte mask) {
        foreach (byte domain in new byte[] { AcerModeProtocol.EC_CPU_FAN, AcerModeProtocol.EC_GPU_FAN }) {
            if ((mask & domain) == 0) continue;
            byte? mode = AcerModeProtocol.Decode(domain, Read(domain));
            if (!mode.HasValue) throw new AcerFanStateUnavailable(domain);
            if (mode != expected.Mode(domain)) throw new AcerFanExternalChange(domain);
        }
    }
    /// <summary>
    /// Order: Check, argument checks, encoding the packet, requiring a known original for each
    /// selected fan, the first admitWrite, then the gated firmware call, the status byte check and
    /// a read-back of each selected fan.
    /// </summary>
    public void SetModesChecked(AcerModeState expected, byte mask, byte? cpu, byte? gpu, Action persistIntent, Action admitWrite) {
        Check();
        // These null checks run after Check, so a disposed or changed endpoint is reported first.
        if (expected == null || persistIntent == null || admitWrite == null) throw new ArgumentNullException("expected/persistIntent/admitWrite");
        // The packet is encoded before any firmware call, so invalid mask or mode arguments fail
        // without a write.
        ulong packet = AcerModeProtocol.Encode(mask, cpu, gpu);
        foreach (byte domain in new byte[] { AcerModeProtocol.EC_CPU_FAN, AcerModeProtocol.EC_GPU_FAN }) {
            if ((mask & domain) == 0) continue;
            byte? original = expected.Mode(domain);
            if (original != AcerModeProtocol.EC_MODE_NORMAL && original != AcerModeProtocol.EC_MODE_TURBO) throw new InvalidOperationException("A mode-only write requires a known AUTO/TURBO original for each selected fan.");
        }
        // A refusal here stops the write before the endpoint even builds method parameters.
        admitWrite();
        // The callback runs after gmInput is set and just before the firmware call. It verifies
        // the selected fans' modes, persists the intent, then verifies again. A change made by another party
        // while the intent was being saved therefore still stops the write. If any step throws,
        // the firmware is never called.
        ulong response = Unsigned(endpoint.Write(packet, () => {
            admitWrite();
            Expected(expected, mask);
            admitWrite();
            persistIntent();
            Expected(expected, mask);
            admitWrite();
        }), false);
        // Only the low 8 bits are tested: a response of 0x100 passes, while 0x01 fails.
        if ((response & 0xFFul) != 0ul) throw new InvalidOperationException("Acer firmware fan write returned failure.");
        // A selected fan must read back its requested mode. A null request can never equal a
        // decoded mode, so each selected fan needs a non-null requested mode to pass.
        foreach (byte domain in new byte[] { AcerModeProtocol.EC_CPU_FAN, AcerModeProtocol.EC_GPU_FAN }) {
            if ((mask & domain) == 0) continue;
            byte? mode = AcerModeProtocol.Decode(domain, Read(domain));
            if (!mode.HasValue) throw new AcerFanStateUnavailable(domain);
            if (mode != (domain == AcerModeProtocol.EC_CPU_FAN ? cpu : gpu)) throw new InvalidOperationException("Acer manufacturer fan mode not confirmed by getter.");
        }
    }
    /// <summary>
    /// Safe to call more than once; the endpoint is disposed only the first time.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        endpoint.Dispose();
    }
    /// <summary>
    /// Identity is checked before any WMI work. If the constructor throws, the endpoint just opened
    /// is disposed before the exception continues.
    /// </summary>
    public static AcerFirmwareFanTransport Open(string manufacturer, string host) {
        ValidateIdentity(manufacturer, host);
        SystemAcerFanEndpoint opened = SystemAcerFanEndpoint.Open();
        try { return new AcerFirmwareFanTransport(manufacturer, host, opened); }
        catch { opened.Dispose(); throw; }
    }
}

/// <summary>Local WMI endpoint for the named gaming fan behavior methods.</summary>
internal sealed class SystemAcerFanEndpoint : IAcerFanEndpoint, IDisposable
{
    /// <summary>
    /// Name of the WMI method that reads a fan's behavior.
    /// </summary>
    private const string GetName = "GetGamingFanBehavior";
    /// <summary>
    /// Name of the WMI method that writes a fan's behavior.
    /// </summary>
    private const string SetName = "SetGamingFanBehavior";
    /// <summary>
    /// The single 2-second timeout used for the scope, the enumeration, the class and instance
    /// gets, and each method invocation.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(2d);
    private readonly ManagementObject instance;
    private readonly AcerWmiMetadata metadata;
    private bool disposed;
    private SystemAcerFanEndpoint(ManagementObject instance, AcerWmiMetadata metadata) { this.instance = instance; this.metadata = metadata; }
    public AcerWmiMetadata Metadata { get { return metadata; } }
    /// <summary>
    /// Keys ignore case to match the lookups in Field. Null parameters give an empty dictionary,
    /// which Method then rejects. Add throws if two names differ only by case.
    /// </summary>
    private static Dictionary<string, AcerWmiField> Fields(ManagementBaseObject parameters) {
        Dictionary<string, AcerWmiField> result = new Dictionary<string, AcerWmiField>(StringComparer.OrdinalIgnoreCase);
        if (parameters != null) {
            foreach (PropertyData property in parameters.Properties) result.Add(property.Name, new AcerWmiField(property.Type, property.IsArray));
        }
        return result;
    }
    /// <summary>
    /// Finds exactly one local instance and reads the class's method signatures into metadata. It
    /// validates them and binds a ManagementObject to the instance path.
    /// </summary>
    public static SystemAcerFanEndpoint Open() {
        ManagementScope scope = new ManagementScope("\\\\.\\root\\WMI");
        scope.Options.Timeout = Wait;
        scope.Options.EnablePrivileges = false;
        List<string> paths = new List<string>();
        // Forward-only, non-rewindable enumeration, because each result is needed only once for
        // its path.
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM AcerGamingFunction"), new EnumerationOptions { Timeout = Wait, ReturnImmediately = true, Rewindable = false })) {
            using (ManagementObjectCollection found = searcher.Get()) {
                foreach (ManagementObject item in found) {
                    // Only the path string is kept; each enumerated object is disposed at once.
                    using (item) paths.Add(item.Path.Path);
                    // Stopping at two is enough to prove the instance is not unique.
                    if (paths.Count > 1) break;
                }
            }
        }
        if (paths.Count != 1) throw new InvalidOperationException("A unique Acer fan instance is required.");
        ManagementPath path = new ManagementPath(paths[0]);
        if ((!string.Equals(path.Server, ".", StringComparison.OrdinalIgnoreCase) && !string.Equals(path.Server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ||
            !string.Equals(path.NamespacePath, "root\\WMI", StringComparison.OrdinalIgnoreCase) || !string.Equals(path.ClassName, "AcerGamingFunction", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unexpected Acer provider path.");
        // Instances is set to 1 only because the count check above passed.
        AcerWmiMetadata meta = new AcerWmiMetadata { Server = path.Server, Namespace = path.NamespacePath, ClassName = path.ClassName, RelativePath = path.RelativePath, Instances = 1 };
        using (ManagementClass type = new ManagementClass(scope, new ManagementPath("AcerGamingFunction"), new ObjectGetOptions { Timeout = Wait })) {
            // Get loads the class definition, so Methods can be looked up by name.
            type.Get();
            MethodData getter = type.Methods[GetName];
            MethodData setter = type.Methods[SetName];
            if (getter == null || setter == null) throw new InvalidOperationException("Acer named fan behavior methods missing.");
            meta.GetIn = Fields(getter.InParameters);
            meta.GetOut = Fields(getter.OutParameters);
            meta.SetIn = Fields(setter.InParameters);
            meta.SetOut = Fields(setter.OutParameters);
        }
        // Invalid metadata throws here, before any endpoint object exists. The transport
        // constructor validates it again.
        AcerFirmwareFanTransport.ValidateMetadata(meta);
        return new SystemAcerFanEndpoint(new ManagementObject(scope, path, new ObjectGetOptions { Timeout = Wait }), meta);
    }
    /// <summary>
    /// Fresh parameters are fetched on each call and their shape compared with the cached schema.
    /// For writes the gate runs after gmInput is assigned and before InvokeMethod. The raw gmOutput
    /// is returned so the transport can check its CLR type.
    /// </summary>
    private object Invoke(bool read, object value, Action gate) {
        if (disposed) throw new ObjectDisposedException("SystemAcerFanEndpoint");
        string name = read ? GetName : SetName;
        using (ManagementBaseObject parameters = instance.GetMethodParameters(name)) {
            if (parameters == null || AcerFirmwareFanTransport.Shape(Fields(parameters)) != AcerFirmwareFanTransport.Shape(read ? metadata.GetIn : metadata.SetIn))
                throw new InvalidOperationException("Acer fan invoke input schema changed.");
            parameters["gmInput"] = value;
            // Reads skip the gate. A write without a gate throws before invoking anything.
            if (!read) {
                if (gate == null) throw new ArgumentNullException("gate");
                gate();
            }
            using (ManagementBaseObject output = instance.InvokeMethod(name, parameters, new InvokeMethodOptions { Timeout = Wait })) {
                if (output == null || AcerFirmwareFanTransport.Shape(Fields(output)) != AcerFirmwareFanTransport.Shape(read ? metadata.GetOut : metadata.SetOut))
                    throw new InvalidOperationException("Acer fan invoke output schema changed.");
                // When ReturnValue is advertised, it must be a boxed uint equal to 0. Any other
                // value or type fails the call.
                if (Fields(output).ContainsKey("ReturnValue")) {
                    object returnValue = output["ReturnValue"];
                    if (!(returnValue is uint) || (uint)returnValue != 0u) throw new InvalidOperationException("Acer WMI method failed.");
                }
                return output["gmOutput"];
            }
        }
    }
    /// <summary>
    /// The domain is passed as uint to match the getter's UInt32 gmInput.
    /// </summary>
    public object Read(byte domain) {
        AcerModeProtocol.Domain(domain);
        return Invoke(true, (uint)domain, null);
    }
    /// <summary>
    /// The packet is validated before any WMI call is made.
    /// </summary>
    public object Write(ulong packet, Action beginWrite) {
        AcerModeProtocol.ValidatePacket(packet);
        return Invoke(false, packet, beginWrite);
    }
    /// <summary>
    /// Safe to call more than once; the instance is disposed only the first time.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        instance.Dispose();
    }
}

/// <summary>Decides, per owned fan, whether the original mode is confirmed, needs restoring, changed externally or is unresolved.</summary>
internal sealed class AcerRestorationPlan
{
    /// <summary>
    /// Owned fans that read TURBO, differ from their original, and should be set back.
    /// </summary>
    public byte RestoreMask { get; private set; }
    public byte OriginalConfirmedMask { get; private set; }
    /// <summary>
    /// Owned fans changed by something other than this process; none of these is restored.
    /// </summary>
    public byte ExternalMask { get; private set; }
    /// <summary>
    /// Owned fans whose current reading is missing, not UTC, in the future or more than 4 seconds
    /// old.
    /// </summary>
    public byte UnresolvedMask { get; private set; }
    /// <summary>
    /// Any invalid owned fan (an original other than NORMAL/TURBO, or a phase outside the three
    /// allowed) makes the whole plan throw. Example: original NORMAL, current TURBO, phase Applied,
    /// read 1 second ago gives RestoreMask. Original NORMAL, current NORMAL, phase Applied gives
    /// both OriginalConfirmedMask and ExternalMask.
    /// </summary>
    public static AcerRestorationPlan Compute(AcerModeState original, AcerModeState current, byte ownedMask, AcerIntentPhase cpuPhase, AcerIntentPhase gpuPhase, DateTime nowUtc) {
        if ((ownedMask & ~(AcerModeProtocol.EC_CPU_FAN | AcerModeProtocol.EC_GPU_FAN)) != 0 || original == null || current == null || nowUtc.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("Invalid Acer restoration identity/state/clock.");
        AcerRestorationPlan plan = new AcerRestorationPlan();
        foreach (byte domain in new byte[] { AcerModeProtocol.EC_CPU_FAN, AcerModeProtocol.EC_GPU_FAN }) {
            if ((ownedMask & domain) == 0) continue;
            byte? originalMode = original.Mode(domain);
            byte? currentMode = current.Mode(domain);
            AcerIntentPhase phase = domain == AcerModeProtocol.EC_CPU_FAN ? cpuPhase : gpuPhase;
            if ((originalMode != AcerModeProtocol.EC_MODE_NORMAL && originalMode != AcerModeProtocol.EC_MODE_TURBO) ||
                (phase != AcerIntentPhase.TakeoverPending && phase != AcerIntentPhase.Applied && phase != AcerIntentPhase.RestorePending))
                throw new InvalidOperationException("Original or journal intent is not mode-only restorable.");
            DateTime readAt = domain == AcerModeProtocol.EC_CPU_FAN ? current.CpuAt : current.GpuAt;
            // A reading taken 5 seconds before nowUtc gives 5 > 4, so the fan is unresolved rather
            // than judged.
            if (!currentMode.HasValue || readAt.Kind != DateTimeKind.Utc || readAt > nowUtc || (nowUtc - readAt).TotalSeconds > 4d) {
                plan.UnresolvedMask |= domain;
                continue;
            }
            if (currentMode == originalMode) {
                plan.OriginalConfirmedMask |= domain;
                // In the Applied phase, an original of NORMAL that has come back means another
                // party undid the write, so the fan is also marked external. An original of TURBO
                // is confirmed only.
                if (phase == AcerIntentPhase.Applied && currentMode != AcerModeProtocol.EC_MODE_TURBO) plan.ExternalMask |= domain;
            }
            else if (currentMode == AcerModeProtocol.EC_MODE_TURBO) plan.RestoreMask |= domain;
            else plan.ExternalMask |= domain;
        }
        return plan;
    }
}

/// <summary>
/// Snapshot of one control's mode byte and PWM command byte, with the fan speed when it can be
/// read.
/// </summary>
internal class FanRegisters
{
    public byte Mode;
    public byte Command;
    public object Native;
    /// <summary>
    /// Null when the sensor has no value or the value is NaN, infinite, negative or above 1e6.
    /// </summary>
    public double? Rpm;
    /// <summary>
    /// Matches the state that SetDuty checks after Maximum writes 255.
    /// </summary>
    public bool IsMaximum { get { return Mode == 0 && Command == 255; } }
}

/// <summary>Direct CPU fan control on a Nuvoton Super I/O through the hardware library, with armed restoration.</summary>
internal class CpuFanBridge : ICpuFanChannel, IFanChannelIdentity, IDisposable
{
    public const string Pin = "6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0";
    /// <summary>
    /// Legacy TargetId, used only for a non-header device on a LegacyPhysicalBoard. The mutex name
    /// follows the same rule.
    /// </summary>
    public const string Target = "/lpc/nct6791d/0/control/1";
    /// <summary>
    /// Includes non-public and static members, so the library's private register tables, restore
    /// arrays and bus methods can be reached.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private object chip;
    private Type chipType;
    private Type mutexType;
    private LibreHardwareMonitor.Hardware.ISensor fan;
    /// <summary>
    /// Held from construction until Dispose, so only one holder of this name can control the fan at
    /// a time.
    /// </summary>
    private Mutex exclusive;
    private bool locked;
    private bool disposed;
    /// <summary>
    /// Slot in the register and restore arrays. It is checked to be below the expected table
    /// length.
    /// </summary>
    private int index;
    public string TargetId { get; private set; }
    public CpuFanBridge(LibreHardwareMonitor.Hardware.Computer computer) : this(FanDeviceDiscovery.Find(computer)) { }
    public CpuFanBridge(FanDevice device) : this(device, false) { }
    internal CpuFanBridge(FanDevice device, bool header) : this(device, header, null) { }
    /// <summary>
    /// Fails unless a header device passes FanHeaderRecognition.CanOpen, the chip family is
    /// allowed, the register tables match exactly and the restore arrays have a slot for index. It
    /// then takes the mutex without waiting.
    /// </summary>
    internal CpuFanBridge(FanDevice device, bool header, NativeFanRecoveryGrant recovery) {
        if (header && !FanHeaderRecognition.CanOpen(device, recovery)) throw new InvalidOperationException("Papel do conector de ventoinha não qualificado.");
        FanChannelEvidence evidence = device.Evidence;
        if (!FanRecognition.NuvotonFamilies.Contains(evidence.Chip)) throw new InvalidOperationException("Backend Nuvoton divergente.");
        string boardKey = evidence.BoardKey;
        index = evidence.ControlIndex;
        fan = device.Fan;
        chip = device.Native;
        chipType = chip.GetType();
        Array modeRegisters = ArrayField("FAN_CONTROL_MODE_REG");
        Array commandRegisters = ArrayField("FAN_PWM_COMMAND_REG");
        // NCT610XD expects 3-entry tables and other chips 7-entry tables, so index must be below 3
        // or 7.
        ushort[] expectedModes = evidence.Chip == "NCT610XD" ? new ushort[] { 0x113, 0x123, 0x133 } : new ushort[] { 0x102, 0x202, 0x302, 0x802, 0x902, 0xA02, 0xB02 };
        ushort[] expectedCommands = evidence.Chip == "NCT610XD" ? new ushort[] { 0x119, 0x129, 0x139 } : new ushort[] { 0x109, 0x209, 0x309, 0x809, 0x909, 0xA09, 0xB09 };
        if (!modeRegisters.Cast<ushort>().SequenceEqual(expectedModes) || !commandRegisters.Cast<ushort>().SequenceEqual(expectedCommands) || index >= expectedModes.Length)
            throw new InvalidOperationException("Layout de restauração do cooler não qualificado.");
        // Arm and Forget write into these arrays at index, so each one must be long enough first.
        foreach (string name in new string[] { "_initialFanControlMode", "_initialFanPwmCommand", "_restoreDefaultFanControlRequired" }) {
            if (ArrayField(name).Length <= index) throw new InvalidOperationException("Restauração do cooler não disponível.");
        }
        TargetId = !header && evidence.LegacyPhysicalBoard ? Target : "v3:" + boardKey + ":" + evidence.ControlId;
        // Looked up by name with throwOnError true, so a library without this type fails
        // construction.
        mutexType = typeof(LibreHardwareMonitor.Hardware.Computer).Assembly.GetType("LibreHardwareMonitor.Hardware.Mutexes", true);
        exclusive = new Mutex(false, !header && evidence.LegacyPhysicalBoard ? "Local\\PC_Home_CPU_FAN_NCT6791D_1" : "Local\\ThermoSafeguard_CPU_FAN_" + FanDeviceDiscovery.Digest(TargetId));
        // WaitOne(0) returns at once. AbandonedMutexException means the previous owner exited
        // without releasing, and ownership then passes to this thread.
        try { locked = exclusive.WaitOne(0); }
        catch (AbandonedMutexException) { locked = true; }
        // The mutex is disposed before throwing, so a failed constructor leaves no handle open.
        if (!locked) {
            exclusive.Dispose();
            throw new InvalidOperationException("Outro leitor do monitor já controla este cooler.");
        }
    }
    /// <summary>
    /// Arrays are reference types, so SetValue on the returned array changes the chip's own
    /// storage.
    /// </summary>
    private Array ArrayField(string name) {
        FieldInfo field = chipType.GetField(name, Flags);
        if (field == null) throw new InvalidOperationException("Layout do controlador indisponível.");
        return (Array)field.GetValue(chip);
    }
    /// <summary>
    /// Takes the library's ISA bus lock, passing 100 to WaitIsaBus, and throws IOException if it is
    /// not granted. The lock is released in finally even when the action throws.
    /// </summary>
    private T WithBus<T>(Func<T> action) {
        if (disposed) throw new ObjectDisposedException("CpuFanBridge");
        if (!(bool)mutexType.GetMethod("WaitIsaBus", Flags).Invoke(null, new object[] { 100 })) throw new IOException("Controlador do cooler ocupado.");
        try { return action(); }
        finally { mutexType.GetMethod("ReleaseIsaBus", Flags).Invoke(null, null); }
    }
    /// <summary>
    /// Reads the mode and command registers at index through the chip's ReadByte while holding the
    /// bus.
    /// </summary>
    public FanRegisters Read() {
        return WithBus(() => {
            MethodInfo readByte = chipType.GetMethod("ReadByte", Flags);
            byte mode = (byte)readByte.Invoke(chip, new object[] { ArrayField("FAN_CONTROL_MODE_REG").GetValue(index) });
            byte command = (byte)readByte.Invoke(chip, new object[] { ArrayField("FAN_PWM_COMMAND_REG").GetValue(index) });
            float? value = fan.Value;
            double? rpm = value.HasValue ? (double?)value.Value : null;
            if (rpm.HasValue && (double.IsNaN(rpm.Value) || double.IsInfinity(rpm.Value) || rpm.Value < 0d || rpm.Value > 1e6)) rpm = null;
            return new FanRegisters { Mode = mode, Command = command, Rpm = rpm };
        });
    }
    /// <summary>
    /// Saves the original values into the library's restore arrays and sets the restore flag, so
    /// the library's own restore path uses them.
    /// </summary>
    private void Arm(FanRegisters original) {
        ArrayField("_initialFanControlMode").SetValue(original.Mode, index);
        ArrayField("_initialFanPwmCommand").SetValue(original.Command, index);
        ArrayField("_restoreDefaultFanControlRequired").SetValue(true, index);
    }
    public void Maximum(FanRegisters original) { SetDuty(original, 255); }
    /// <summary>
    /// Arms restoration before writing. It then requires a read-back with Mode 0 and the exact
    /// command byte.
    /// </summary>
    public void SetDuty(FanRegisters original, byte command) {
        // 0.7 × 255 = 178.5, so 179 is the smallest command at or above the 70% floor.
        if (command < 179) throw new IOException("Comando abaixo do piso conservador de 70% recusado.");
        Arm(original);
        chipType.GetMethod("SetControl").Invoke(chip, new object[] { index, command });
        FanRegisters after = Read();
        if (after.Mode != 0 || after.Command != command) throw new IOException("Comando do CPU_FAN não confirmado pelo controlador.");
    }
    /// <summary>
    /// Arms the original values again, then passes a null command to SetControl and checks the
    /// result with RestoreMatches.
    /// </summary>
    public void Restore(FanRegisters original) {
        Arm(original);
        chipType.GetMethod("SetControl").Invoke(chip, new object[] { index, null });
        if (!RestoreMatches(original, Read())) throw new IOException("Restauração do modo do cooler ainda não confirmada.");
    }
    /// <summary>
    /// The mode must match. The command is compared only when the original mode is 0: original (5,
    /// 100) matches after (5, 40), but original (0, 200) does not match after (0, 180).
    /// </summary>
    public static bool RestoreMatches(FanRegisters original, FanRegisters after) {
        return after.Mode == original.Mode && (original.Mode != 0 || after.Command == original.Command);
    }
    /// <summary>
    /// Clears the restore flag, so the library no longer restores this slot.
    /// </summary>
    public void Forget() { ArrayField("_restoreDefaultFanControlRequired").SetValue(false, index); }
    /// <summary>
    /// Releasing and disposing the mutex in finally frees it even if Forget throws.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        try { Forget(); }
        finally {
            disposed = true;
            if (locked) { exclusive.ReleaseMutex(); locked = false; }
            if (exclusive != null) exclusive.Dispose();
        }
    }
}
