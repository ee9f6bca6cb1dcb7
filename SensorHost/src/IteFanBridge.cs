/*
 * Drives one ITE Super I/O fan channel through LibreHardwareMonitor's IT87XX chip object by
 * reflection, reading and writing its PWM registers directly. IteFanSupport checks the chip's
 * private state against fixed per-family tables before an IteFanBridge is built, and IteFanLayout
 * holds the pure rules for decoding duty, building the manual target state and recognising partly
 * applied states. The bridge holds a per-target named mutex for its lifetime and runs every
 * register access inside the library's ISA bus lock. Read must come before SetDuty or Restore,
 * because both compare the live registers with the last snapshot and refuse if they differ. The
 * original register values travel in FanRegisters.Native and can be saved to and reloaded from a
 * six-key dictionary journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Management;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;

internal static class IteFanSupport
{
    /// <summary>
    /// Families whose chip object must report the extended PWM register flag; Validate requires the
    /// flag to equal membership in this list.
    /// </summary>
    private static readonly string[] Extended = new string[] {
        "IT8721F", "IT8728F", "IT8686E", "IT8688E", "IT87952E", "IT8628E",
        "IT8625E", "IT8620E", "IT8613E", "IT8792E", "IT8631E", "IT8638E",
        "IT8696E", "IT8655E", "IT8665E", "IT8689E"
    };
    /// <summary>
    /// DeclaredOnly limits each lookup to one type, so Field and Method walk BaseType themselves,
    /// which is how private members declared on a base class are found.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Returns the first match walking from the given type toward object, and throws instead of
    /// returning null so a missing member stops setup early.
    /// </summary>
    public static FieldInfo Field(Type type, string name) { for (Type item = type; item != null; item = item.BaseType) { var found = item.GetField(name, Flags); if (found != null) return found; } throw new InvalidOperationException("Campo ITE não qualificado: " + name); }
    public static MethodInfo Method(Type type, string name) { for (Type item = type; item != null; item = item.BaseType) { var found = item.GetMethod(name, Flags); if (found != null) return found; } throw new InvalidOperationException("Método ITE não qualificado: " + name); }
    /// <summary>
    /// Prefers a property of that name and falls back to a field found through the base-class walk,
    /// which throws if neither exists.
    /// </summary>
    public static object Value(object chip, string name) { var property = chip.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); return property == null ? Field(chip.GetType(), name).GetValue(chip) : property.GetValue(chip, null); }
    public static Array Array(object chip, string name) { var value = Value(chip, name) as Array; if (value == null) throw new InvalidOperationException("Array ITE inválido."); return value; }
    internal static bool ExtendedLayout(string family) { return Extended.Contains(family); }
    public static bool BankGuard(string family) { return new[] { "IT8655E", "IT8665E", "IT8689E" }.Contains(family); }
    /// <summary>
    /// Expected length of the chip's Controls array per family: for example IT8613E gives 4,
    /// IT8631E gives 2, and any family not listed gives 3.
    /// </summary>
    public static int ControlCount(string family) { return new[] { "IT8625E", "IT8628E", "IT8696E", "IT8665E", "IT8689E" }.Contains(family) ? 6 : new[] { "IT8620E", "IT8686E", "IT8688E" }.Contains(family) ? 5 : family == "IT8613E" ? 4 : new[] { "IT8631E", "IT8638E" }.Contains(family) ? 2 : 3; }
    /// <summary>
    /// Accepts only an IT87XX object whose reported family, bank count, bank-select flag,
    /// controller field and extended flag match this family, whose register tables equal the
    /// expected ones exactly, and whose per-channel arrays are long enough for index; any mismatch
    /// throws.
    /// </summary>
    public static IteFanLayout Validate(object chip, string family, int index)
    {
        if (chip == null || chip.GetType().FullName != "LibreHardwareMonitor.Hardware.Motherboard.Lpc.IT87XX" || !FanRecognition.IteFamilies.Contains(family) || Convert.ToString(Value(chip, "Chip")) != family) throw new InvalidOperationException("Família ITE não qualificada.");
        // Only IT8689E may report 4 banks, only IT8655E and IT8665E may require bank select, and a
        // non-null _gigabyteController rejects the chip.
        if (Convert.ToInt32(Value(chip, "_bankCount")) != (family == "IT8689E" ? 4 : 1) || (bool)Value(chip, "_requiresBankSelect") != (family == "IT8655E" || family == "IT8665E") || Value(chip, "_gigabyteController") != null) throw new InvalidOperationException("Estado global ou banco ITE não qualificado.");
        bool ext = (bool)Value(chip, "_hasExtReg");
        if (ext != Extended.Contains(family)) throw new InvalidOperationException("Layout PWM ITE divergente.");
        // The chip's FAN_PWM_CTRL_REG must equal this family's table element for element, and the
        // table's length also caps the usable index.
        byte[] control = family == "IT8625E" || family == "IT8665E" ? new byte[] { 21, 22, 23, 30, 31, 146 } : family == "IT8792E" ? new byte[] { 21, 22, 23 } : new byte[] { 21, 22, 23, 127, 167, 175 };
        if (!Array(chip, "FAN_PWM_CTRL_REG").Cast<byte>().SequenceEqual(control) || !Array(chip, "FAN_PWM_CTRL_EXT_REG").Cast<byte>().SequenceEqual(new byte[] { 99, 107, 115, 123, 163, 171 })) throw new InvalidOperationException("Registradores ITE não qualificados.");
        if (index < 0 || index >= 6 || index >= control.Length || Array(chip, "Controls").Length != ControlCount(family) || index >= Array(chip, "Controls").Length) throw new InvalidOperationException("Canal ITE inválido.");
        foreach (var name in new[] { "_initialFanPwmControl", "_initialFanPwmControlExt", "_restoreDefaultFanPwmControlRequired" }) if (Array(chip, name).Length <= index) throw new InvalidOperationException("Restauração ITE incompleta.");
        // The main-enable array is only needed for channels 0 to 2, the only channels IteFanLayout
        // gives a main bit.
        if (index < 3 && Array(chip, "_initialFanOutputModeEnabled").Length <= index) throw new InvalidOperationException("Main ITE incompleto.");
        // Resolving both methods here makes a missing ReadByte or WriteByte fail during
        // construction rather than at the first register access.
        Method(chip.GetType(), "ReadByte"); Method(chip.GetType(), "WriteByte");
        return new IteFanLayout(ext, index);
    }
}
internal sealed class LenovoFanCapabilityRow
{
    public uint Id;
    public int Minimum;
    public int Maximum;
    public int Step;
    public int Default;
}
internal sealed class LenovoFeatureFanMetadata
{
    public string Server, Namespace, ClassName, RelativePath;
    public int Instances;
    public Dictionary<string, HpField> GetIn, GetOut, SetIn, SetOut, CapabilityFields;
    public List<LenovoFanCapabilityRow> Capabilities;
}
internal sealed class LenovoFeatureFanReply
{
    public Dictionary<string, HpField> Fields;
    public object Value, ReturnValue;
}
/// <summary>
/// Owns one validated CPU fan channel for its lifetime; construction throws if the device is not
/// qualified, the layout check fails, or another holder already owns the named mutex for the same
/// target.
/// </summary>
internal class IteFanBridge : ICpuFanChannel, IFanChannelIdentity, IFanNativeState, IDisposable
{   private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    public string TargetId { get; private set; }
    private object chip; private Type mutexType; private ISensor fan; private IteFanLayout layout;
    /// <summary>
    /// lastRead is the snapshot from the latest Read or confirmed write, which CheckLast uses to
    /// detect outside changes.
    /// </summary>
    private int index; private Mutex exclusive; private bool locked, disposed; private IteFanState lastRead;
    public IteFanBridge(FanDevice device) : this(device, false) { }
    internal IteFanBridge(FanDevice device, bool header) : this(device, header, null) { }
    internal IteFanBridge(FanDevice device, bool header, NativeFanRecoveryGrant recovery)
    {
        var evidence = device.Evidence;
        if (!(header ? FanHeaderRecognition.CanOpen(device, recovery) : FanRecognition.Qualified(evidence))) throw new InvalidOperationException("Papel CPU_FAN ITE não qualificado.");
        chip = device.Native; fan = device.Fan; index = evidence.ControlIndex;
        layout = IteFanSupport.Validate(chip, evidence.Chip, index);
        TargetId = "v3:" + evidence.BoardKey + ":" + evidence.ControlId;
        // Passing true makes GetType throw if the library has no such type, rather than failing
        // later in WithBus.
        mutexType = typeof(Computer).Assembly.GetType("LibreHardwareMonitor.Hardware.Mutexes", true);
        // The Local\ prefix puts the mutex in the session namespace, and the name comes from a
        // digest of TargetId, so two bridges for the same target collide.
        exclusive = new Mutex(false, "Local\\ThermoSafeguard_CPU_FAN_" + FanDeviceDiscovery.Digest(TargetId));
        // WaitOne(0) does not wait; an abandoned mutex is still acquired by this thread, so it
        // counts as locked.
        try { locked = exclusive.WaitOne(0); }
        catch (AbandonedMutexException) { locked = true; }
        if (!locked) { exclusive.Dispose(); throw new InvalidOperationException("Outro leitor do monitor já controla este cooler."); }
    }
    /// <summary>
    /// Passes 100 as WaitIsaBus's wait argument and throws if the lock is not granted; the finally
    /// block releases the bus even when action throws.
    /// </summary>
    private T WithBus<T>(Func<T> action)
    {
        if (disposed) throw new ObjectDisposedException("IteFanBridge");
        if (!(bool)mutexType.GetMethod("WaitIsaBus", Flags).Invoke(null, new object[] { 100 })) throw new IOException("Controlador do cooler ocupado.");
        try { return action(); } finally { mutexType.GetMethod("ReleaseIsaBus", Flags).Invoke(null, null); }
    }
    private byte Address(string name) { return (byte)IteFanSupport.Array(chip, name).GetValue(index); }
    /// <summary>
    /// Reflection copies the out parameter back into arguments[1]; anything but true means the read
    /// was not confirmed.
    /// </summary>
    private byte ReadByte(byte address)
    { var arguments = new object[] { address, false }; byte value = (byte)IteFanSupport.Method(chip.GetType(), "ReadByte").Invoke(chip, arguments); if (!Equals(arguments[1], true)) throw new IOException("Leitura ITE não confirmada."); return value; }
    private void Write(byte address, byte value) { IteFanSupport.Method(chip.GetType(), "WriteByte").Invoke(chip, new object[] { address, value }); }
    /// <summary>
    /// Snapshot of the channel: the control register always, the extended register only on extended
    /// layouts, and register 19 only for channels with a main bit; unread parts stay 0.
    /// </summary>
    private IteFanState Raw()
    {
        // For these families register 6 is read first and the snapshot is refused if any bit of
        // mask 96 is set.
        if (IteFanSupport.BankGuard(Convert.ToString(IteFanSupport.Value(chip, "Chip")))) { byte bank = ReadByte(6); if ((bank & 96) != 0) throw new IOException("Banco ITE ativo não qualificado para controle."); }
        return new IteFanState { Control = ReadByte(Address("FAN_PWM_CTRL_REG")), Ext = layout.Extended ? ReadByte(Address("FAN_PWM_CTRL_EXT_REG")) : (byte)0, Main = layout.MainMask == 0 ? (byte)0 : ReadByte(19) };
    }
    /// <summary>
    /// Accepts the saved state only if recomputing Mode and Command from it reproduces the values
    /// stored beside it in FanRegisters.
    /// </summary>
    private IteFanState Original(FanRegisters original)
    {
        var data = original.Native as IteFanState; if (data == null || layout.Mode(data) != original.Mode || layout.Command(data) != original.Command) throw new IOException("Original ITE incompleto.");
        return data;
    }
    public FanRegisters Read()
    {
        return WithBus(delegate
        {
            var raw = Raw(); lastRead = raw.Copy();
            // The reading becomes null when missing, NaN, infinite, negative or above 1,000,000.
            var rpm = fan.Value == null ? null : (double?)fan.Value.Value; if (rpm.HasValue && (double.IsNaN(rpm.Value) || double.IsInfinity(rpm.Value) || rpm.Value < 0 || rpm.Value > 1000000)) rpm = null;
            return new FanRegisters { Mode = layout.Mode(raw), Command = layout.Command(raw), Rpm = rpm, Native = raw };
        });
    }
    /// <summary>
    /// Copies the original control, extended and main-bit values into the chip object's restore
    /// arrays for this channel and sets its restore-required flag; SetDuty and Restore call it
    /// before any register write.
    /// </summary>
    private void Arm(IteFanState original)
    {
        IteFanSupport.Array(chip, "_initialFanPwmControl").SetValue(original.Control, index);
        IteFanSupport.Array(chip, "_initialFanPwmControlExt").SetValue(original.Ext, index);
        if (index < 3) IteFanSupport.Array(chip, "_initialFanOutputModeEnabled").SetValue((original.Main & layout.MainMask) != 0, index);
        IteFanSupport.Array(chip, "_restoreDefaultFanPwmControlRequired").SetValue(true, index);
    }
    /// <summary>
    /// Also throws when no snapshot exists yet, which is why Read must precede SetDuty and Restore.
    /// </summary>
    private void CheckLast(IteFanState current) { if (lastRead == null || !layout.Same(lastRead, current)) throw new IOException("Controle ITE alterado entre leitura e comando."); }
    public byte Canonical(byte command) { return layout.Canonical(command); }
    public object SerializeOriginal(FanRegisters original) { return layout.Serialize(Original(original)); }
    public FanRegisters DeserializeOriginal(FanRegisters original, object data) { original.Native = layout.Deserialize(data as Dictionary<string, object>); Original(original); return original; }
    public bool Owns(FanRegisters original, FanRegisters current, byte applied, byte previous, string phase)
    {
        var now = current.Native as IteFanState; return now != null && layout.Owns(Original(original), now, applied, previous, phase);
    }
    public void Maximum(FanRegisters original) { SetDuty(original, 255); }
    /// <summary>
    /// Manual builds the target and rejects unsafe duties before the bus is taken. Writes go main
    /// bit, control, then extended register, the order Takeover models, so an interrupted call
    /// leaves a state Owns can recognise; the main bit is ORed into the live register 19 value,
    /// keeping its other bits.
    /// </summary>
    public void SetDuty(FanRegisters original, byte command)
    {
        var raw = Original(original); var expected = layout.Manual(raw, command);
        WithBus(delegate
        {
            var current = Raw(); CheckLast(current); Arm(raw);
            if (layout.MainMask != 0 && (raw.Main & layout.MainMask) == 0) Write(19, (byte)(current.Main | layout.MainMask));
            Write(Address("FAN_PWM_CTRL_REG"), expected.Control);
            if (layout.Extended) Write(Address("FAN_PWM_CTRL_EXT_REG"), expected.Ext);
            // A read-back must match under Same before the new state becomes lastRead.
            var now = Raw(); if (!layout.Same(expected, now)) throw new IOException("Comando ITE não confirmado."); lastRead = now.Copy(); return true;
        });
    }
    /// <summary>
    /// Writes go control, main bit, then extended register, the order RestorePrefixes models.
    /// Register 19 changes only in the channel's bit and only when it differs; the restore-required
    /// flag is cleared only after a confirmed read-back.
    /// </summary>
    public void Restore(FanRegisters original)
    {
        var raw = Original(original);
        WithBus(delegate
        {
            CheckLast(Raw()); Arm(raw); Write(Address("FAN_PWM_CTRL_REG"), raw.Control);
            if (layout.MainMask != 0) { byte value = ReadByte(19), restored = (byte)((value & ~layout.MainMask) | (raw.Main & layout.MainMask)); if (value != restored) Write(19, restored); }
            if (layout.Extended) Write(Address("FAN_PWM_CTRL_EXT_REG"), raw.Ext);
            var now = Raw(); if (!layout.Same(raw, now)) throw new IOException("Restauração ITE não confirmada.");
            IteFanSupport.Array(chip, "_restoreDefaultFanPwmControlRequired").SetValue(false, index); lastRead = now.Copy(); return true;
        });
    }
    /// <summary>
    /// Clears the restore-required flag without touching any register.
    /// </summary>
    public void Forget() { IteFanSupport.Array(chip, "_restoreDefaultFanPwmControlRequired").SetValue(false, index); }
    /// <summary>
    /// The finally block marks the bridge disposed and releases and disposes the mutex even if
    /// Forget throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; // explicit disposal is idempotent
        try { Forget(); }
        finally { disposed = true; if (locked) { exclusive.ReleaseMutex(); locked = false; } if (exclusive != null) exclusive.Dispose(); }
    }
}
/// <summary>
/// Copy is used wherever a snapshot is stored or yielded, so later edits never change a kept state.
/// </summary>
internal class IteFanState { public byte Control, Ext, Main; public IteFanState Copy() { return new IteFanState { Control = Control, Ext = Ext, Main = Main }; } }
internal class IteFanLayout
{   public readonly bool Extended; public readonly int Index; public readonly byte MainMask;
    /// <summary>
    /// Only channels 0 to 2 get a main bit: index 1 gives mask 2, index 4 gives 0.
    /// </summary>
    public IteFanLayout(bool extended, int index) { if (index < 0 || index > 5) throw new ArgumentOutOfRangeException("index"); Extended = extended; Index = index; MainMask = index < 3 ? (byte)(1 << index) : (byte)0; }
    /// <summary>
    /// Maps the 7-bit control value onto 0..255, e.g. 90 gives 90*255/127 = 180.7, rounded to 181.
    /// </summary>
    public byte Decode(byte control) { return (byte)Math.Round((control & 127) * 255d / 127d, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Extended layouts accept any byte; otherwise returns the smallest decodable duty at or above
    /// command, e.g. 180 starts at 90 and returns Decode(90) = 181, while 179 starts at 89 and
    /// returns 179.
    /// </summary>
    public byte Canonical(byte command) { if (Extended) return command; int control = command >> 1; while (Decode((byte)control) < command) control++; return Decode((byte)control); }
    public byte Command(IteFanState raw) { return Extended ? raw.Ext : Decode(raw.Control); }
    /// <summary>
    /// Bit 7 of control passes through, and bit 0 is set when the channel has a main bit that is
    /// clear.
    /// </summary>
    public byte Mode(IteFanState raw) { int automatic = raw.Control & 128; int manual = MainMask != 0 && (raw.Main & MainMask) == 0 ? 1 : 0; return (byte)(automatic | manual); }
    /// <summary>
    /// Compares only what this channel controls: Ext is ignored on non-extended layouts, and only
    /// the channel's bit of Main counts.
    /// </summary>
    public bool Same(IteFanState a, IteFanState b) { return a.Control == b.Control && (!Extended || a.Ext == b.Ext) && ((a.Main ^ b.Main) & MainMask) == 0; }
    /// <summary>
    /// Refuses duties below 179 or not canonical, then sets the main bit; non-extended control
    /// becomes canonical&gt;&gt;1 (181 gives 90), while extended keeps the original control with
    /// bit 7 cleared and puts the duty in Ext.
    /// </summary>
    public IteFanState Manual(IteFanState original, byte canonical)
    {
        if (canonical < 179 || Canonical(canonical) != canonical) throw new InvalidOperationException("Noncanonical/unsafe fan duty.");
        var next = original.Copy(); next.Main |= MainMask; next.Control = Extended ? (byte)(original.Control & 127) : (byte)(canonical >> 1);
        if (Extended) next.Ext = canonical; return next;
    }
    /// <summary>
    /// Yields the state before SetDuty and after each of its writes, in order.
    /// </summary>
    private IEnumerable<IteFanState> Takeover(IteFanState original, byte canonical) { var first = original.Copy(); yield return first.Copy(); first.Main |= MainMask; yield return first.Copy(); first.Control = Extended ? (byte)(original.Control & 127) : (byte)(canonical >> 1); yield return first.Copy(); if (Extended) { first.Ext = canonical; yield return first.Copy(); } }
    /// <summary>
    /// Yields the starting state and the state after each Restore write, in order.
    /// </summary>
    private IEnumerable<IteFanState> RestorePrefixes(IteFanState original, IteFanState from) { var next = from.Copy(); yield return next.Copy(); next.Control = original.Control; yield return next.Copy(); next.Main = (byte)((next.Main & ~MainMask) | (original.Main & MainMask)); yield return next.Copy(); if (Extended) { next.Ext = original.Ext; yield return next.Copy(); } }
    /// <summary>
    /// True when current equals some Restore prefix begun from some Takeover prefix, for either the
    /// applied or previous duty, covering a restore interrupted after a partial takeover.
    /// </summary>
    public bool Owns(IteFanState original, IteFanState current, byte applied, byte previous)
    {
        if (applied < 179 || Canonical(applied) != applied) return false;
        foreach (byte canonical in new[] { applied, previous }) foreach (var state in Takeover(original, canonical)) foreach (var restored in RestorePrefixes(original, state)) if (Same(current, restored)) return true;
        return false;
    }
    /// <summary>
    /// APPLIED needs the exact manual state, COMMAND_PENDING accepts that of applied or a valid
    /// previous duty, TAKEOVER_PENDING any takeover prefix, RESTORE_PENDING the combined check; any
    /// other phase returns false.
    /// </summary>
    public bool Owns(IteFanState original, IteFanState current, byte applied, byte previous, string phase)
    {
        if (applied < 179 || Canonical(applied) != applied) return false;
        if (phase == "APPLIED") return Same(current, Manual(original, applied));
        if (phase == "COMMAND_PENDING") return Same(current, Manual(original, applied)) || (previous >= 179 && Canonical(previous) == previous && Same(current, Manual(original, previous)));
        if (phase == "TAKEOVER_PENDING") { foreach (var state in Takeover(original, applied)) if (Same(current, state)) return true; return false; }
        return phase == "RESTORE_PENDING" && Owns(original, current, applied, previous);
    }
    /// <summary>
    /// The key must exist and hold a boxed int within 0..max; anything else throws.
    /// </summary>
    private static int Number(Dictionary<string, object> data, string name, int max) { object value; if (!data.TryGetValue(name, out value) || !(value is int) || (int)value < 0 || (int)value > max) throw new InvalidOperationException("Invalid ITE original journal."); return (int)value; }
    /// <summary>
    /// Stores only the channel's main bit as 0 or 1, and ext as 0 on non-extended layouts, matching
    /// what Deserialize checks.
    /// </summary>
    public Dictionary<string, object> Serialize(IteFanState original) { return new Dictionary<string, object> { { "schema", 1 }, { "extended", Extended ? 1 : 0 }, { "index", Index }, { "control", (int)original.Control }, { "ext", Extended ? (int)original.Ext : 0 }, { "main_bit", (original.Main & MainMask) == 0 ? 0 : 1 } }; }
    public IteFanState Deserialize(Dictionary<string, object> data)
    {
        // Requires exactly six keys, and schema, extended and index must match this layout.
        if (data == null || data.Count != 6 || Number(data, "schema", 1) != 1 || Number(data, "extended", 1) != (Extended ? 1 : 0) || Number(data, "index", 5) != Index) throw new InvalidOperationException("ITE journal/layout mismatch.");
        int control = Number(data, "control", byte.MaxValue), ext = Number(data, "ext", byte.MaxValue), main = Number(data, "main_bit", 1); if ((!Extended && ext != 0) || (MainMask == 0 && main != 0)) throw new InvalidOperationException("ITE journal contains unrelated state.");
        // Main is rebuilt as just the mask bit or 0; other bits of register 19 are not kept, and
        // Same ignores them.
        return new IteFanState { Control = (byte)control, Ext = (byte)ext, Main = main == 0 ? (byte)0 : MainMask };
    }
}
