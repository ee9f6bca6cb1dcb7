/*
 * Qualifies fan headers reported by LibreHardwareMonitor's Super I/O hardware and wraps each one
 * in a native fan channel that opens lazily, and also builds requests for, and decodes replies
 * from, two firmware fan interfaces. FanHeaderRecognition checks each header's evidence metadata,
 * an optional live RPM reading and the register layout of the native object behind it. Select
 * filters the headers, sorts them by ControlId and rejects sets that are ambiguous.
 * NativeFanHeaderDiscovery turns that selection into NativeFanMember entries, each holding a
 * DeferredNativeFanChannel. Each channel re-verifies its identity on every call, is bound to the
 * thread that created it, and runs the opener only once a live reading or a recovery grant
 * qualifies it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;

static class FanHeaderRecognition
{
	/// <summary>
	/// Passes only when the chip is supported, BoardKey is exactly 64 uppercase hex digits, and the
	/// board is known or is a source-default Winbond-family board. The indices must fit the family,
	/// the IDs must derive from one hardware ID, and the control and fan names must give the
	/// device's role key.
	/// </summary>
	public static bool Metadata(FanDevice device)
	{
		if (device == null || device.Evidence == null) return false;
		FanChannelEvidence e = device.Evidence;
		if (!FanRecognition.Supported(e.Chip) || e.BoardKey == null || !Regex.IsMatch(e.BoardKey, @"\A[0-9A-F]{64}\z") || (!e.KnownBoard && (!e.SourceDefault || !FanRecognition.WinbondFamilies.Contains(e.Chip)))) return false;
		// Per-family ceilings: IteFamilies allow control index 0–5, NCT610XD 0–2, F71882 0–3,
		// other Winbond or Fintek chips 0–2, and all remaining chips 0–6. The fan index is always
		// 0–15.
		if (e.ControlIndex < 0 || e.ControlIndex > 6 || e.FanIndex < 0 || e.FanIndex > 15 || (FanRecognition.IteFamilies.Contains(e.Chip) && e.ControlIndex >= 6) || (e.Chip == "NCT610XD" && e.ControlIndex >= 3) || ((FanRecognition.WinbondFamilies.Contains(e.Chip) || FanRecognition.FintekFamilies.Contains(e.Chip)) && e.ControlIndex >= (e.Chip == "F71882" ? 4 : 3))) return false;
		// Example: HardwareId "/lpc/nct610xd/0" with ControlIndex 2 and FanIndex 1 requires
		// ControlId "/lpc/nct610xd/0/control/2" and FanId "/lpc/nct610xd/0/fan/1". A leading zero
		// such as "/lpc/nct610xd/01" fails the pattern.
		if (e.HardwareId == null || !Regex.IsMatch(e.HardwareId, @"\A/lpc/" + Regex.Escape(e.Chip.ToLowerInvariant()) + @"/(?:0|[1-9][0-9]*)\z") || e.ControlId != e.HardwareId + "/control/" + e.ControlIndex || e.FanId != e.HardwareId + "/fan/" + e.FanIndex) return false;
		string key = FanHeaderRoles.Key(e.ControlName, true); if (key == null || key != device.RoleKey || FanHeaderRoles.Key(e.FanName, false) != key || device.Native == null || device.Fan == null) return false;
		return true;
	}
	/// <summary>
	/// Without a grant the header needs a live RPM reading. With a grant, metadata plus the grant's
	/// approval is enough, so a stopped fan can still be reopened during recovery.
	/// </summary>
	internal static bool CanOpen(FanDevice device, NativeFanRecoveryGrant grant) { return grant == null ? Live(device) : Metadata(device) && grant.Allows(device); }
	/// <summary>
	/// The RPM must be finite and lie within 100 to 1,000,000. A stopped fan reading 0 is not live.
	/// </summary>
	public static bool Live(FanDevice device) { return Metadata(device) && device.Evidence.Rpm.HasValue && !double.IsNaN(device.Evidence.Rpm.Value) && !double.IsInfinity(device.Evidence.Rpm.Value) && device.Evidence.Rpm >= 100d && device.Evidence.Rpm <= 1000000d; }
	/// <summary>
	/// Throws InvalidOperationException when the metadata does not qualify and IOException when the
	/// layout does not match. Layout relies on exactly these two exception types.
	/// </summary>
	public static void ValidateLayout(FanDevice d)
	{
		if (!Metadata(d)) throw new InvalidOperationException("Conector de ventoinha não qualificado.");
		FanChannelEvidence e = d.Evidence; if (FanRecognition.IteFamilies.Contains(e.Chip)) { IteFanSupport.Validate(d.Native, e.Chip, e.ControlIndex); return; }
		if (FanRecognition.WinbondFamilies.Contains(e.Chip) || FanRecognition.FintekFamilies.Contains(e.Chip)) { DesktopFanSupport.Validate(d.Native, e.Chip, e.ControlIndex); return; }
		// Chips outside the ITE, Winbond and Fintek families must be backed by the Nct677X class
		// with its private vendor flag set to true.
		if (d.Native.GetType().FullName != "LibreHardwareMonitor.Hardware.Motherboard.Lpc.Nct677X" || !object.Equals(IteFanSupport.Value(d.Native, "_isNuvotonVendor"), true)) throw new IOException("Controlador Nuvoton divergente.");
		// The expected register tables hold three entries for NCT610XD and seven for the other
		// chips. The ControlIndex check on the next line therefore also enforces the table length.
		ushort[] mode = e.Chip == "NCT610XD" ? new ushort[] { 0x113, 0x123, 0x133 } : new ushort[] { 0x102, 0x202, 0x302, 0x802, 0x902, 0xA02, 0xB02 };
		ushort[] command = e.Chip == "NCT610XD" ? new ushort[] { 0x119, 0x129, 0x139 } : new ushort[] { 0x109, 0x209, 0x309, 0x809, 0x909, 0xA09, 0xB09 };
		if (!IteFanSupport.Array(d.Native, "FAN_CONTROL_MODE_REG").Cast<ushort>().SequenceEqual(mode) || !IteFanSupport.Array(d.Native, "FAN_PWM_COMMAND_REG").Cast<ushort>().SequenceEqual(command) || e.ControlIndex >= mode.Length) throw new IOException("Layout de conector Nuvoton não qualificado.");
		// Each saved-initial-state array must reach ControlIndex, so the header's original mode
		// and command can be read back later.
		foreach (string name in new string[] { "_initialFanControlMode", "_initialFanPwmCommand", "_restoreDefaultFanControlRequired" }) if (IteFanSupport.Array(d.Native, name).Length <= e.ControlIndex) throw new IOException("Original do conector Nuvoton não disponível.");
	}
	/// <summary>
	/// Any exception type other than these two passes straight out of Select.
	/// </summary>
	static bool Layout(FanDevice device) { try { ValidateLayout(device); return true; } catch (InvalidOperationException) { return false; } catch (IOException) { return false; } }
	public static List<FanDevice> Select(IEnumerable<FanDevice> devices, bool live)
	{
		// Sorting ordinally by ControlId keeps the member order the same on every run. An empty
		// input yields an empty list.
		List<FanDevice> selected = devices.Where(delegate(FanDevice d) { return (live ? Live(d) : Metadata(d)) && Layout(d); }).OrderBy(delegate(FanDevice d) { return d.Evidence.ControlId; }, StringComparer.Ordinal).ToList();
		// The whole selection is rejected if it has more than 16 headers, repeats a control or fan
		// ID, or spans more than one BoardKey.
		if (selected.Count > 16 || selected.Select(delegate(FanDevice x) { return x.Evidence.ControlId; }).Distinct().Count() != selected.Count || selected.Select(delegate(FanDevice x) { return x.Evidence.FanId; }).Distinct().Count() != selected.Count || selected.Select(delegate(FanDevice x) { return x.Evidence.BoardKey; }).Distinct().Count() > 1) throw new InvalidOperationException("Conectores de ventoinhas ambíguos ou excessivos.");
		return selected;
	}
}
static class NativeFanHeaderDiscovery
{
	/// <summary>
	/// Checks metadata only, with no RPM requirement. Returns true when some qualified header has a
	/// role other than "cpu:1".
	/// </summary>
	public static bool HasAdditionalMetadata(Computer computer) { return FanDeviceDiscovery.HasSuperIO(computer) && FanHeaderRecognition.Select(FanDeviceDiscovery.CollectHeaders(computer, false).Values, false).Any(delegate(FanDevice x) { return x.RoleKey != "cpu:1"; }); }
	public static NativeFanMember[] OpenMembers(Computer computer) { return OpenMembers(computer, null); }
	public static NativeFanMember[] OpenMembers(Computer computer, NativeFanRecoveryGrant recovery) { return OpenDevices(FanDeviceDiscovery.CollectHeaders(computer, false).Values, recovery); }
	internal static NativeFanMember[] OpenDevices(IEnumerable<FanDevice> source, NativeFanRecoveryGrant recovery) { return OpenDevices(source, recovery, OpenQualifiedBridge); }
	internal static ICpuFanChannel OpenQualifiedBridge(FanDevice d, NativeFanRecoveryGrant recovery)
	{
		// Chips outside the Winbond and Fintek families get IteFanBridge when they are ITE chips,
		// and otherwise CpuFanBridge, which covers the Nct677X path validated in ValidateLayout.
		if (!FanRecognition.WinbondFamilies.Contains(d.Evidence.Chip) && !FanRecognition.FintekFamilies.Contains(d.Evidence.Chip)) return FanRecognition.IteFamilies.Contains(d.Evidence.Chip) ? (ICpuFanChannel)new IteFanBridge(d, true, recovery) : new CpuFanBridge(d, true, recovery);
		return new DesktopFanBridge(d, true, recovery);
	}
	internal static NativeFanMember[] OpenDevices(IEnumerable<FanDevice> source, NativeFanRecoveryGrant recovery, Func<FanDevice, NativeFanRecoveryGrant, ICpuFanChannel> opener)
	{
		if (opener == null) throw new ArgumentNullException("opener");
		// Selection ignores RPM here because each channel checks liveness later. With a grant, the
		// allowed headers must match the grant's count exactly, so any header that changed or
		// vanished aborts recovery.
		List<FanDevice> selected = FanHeaderRecognition.Select(source, false); if (recovery != null) { selected = selected.Where(recovery.Allows).ToList(); if (selected.Count != recovery.Count) throw new IOException("Recovery member metadata changed or disappeared."); }
		// An empty selection is reported by throwing NativeFanDiscoveryPending, never as an empty
		// array.
		if (selected.Count == 0) throw new NativeFanDiscoveryPending();
		List<NativeFanMember> members = new List<NativeFanMember>();
		try
		{
			foreach (FanDevice device in selected)
			{
				// The constructor validates the layout and, when a grant is given, opens the
				// channel at once, so it can throw here.
				DeferredNativeFanChannel channel = new DeferredNativeFanChannel(device, recovery, opener);
				// The inner catch disposes a channel that never reached the list. The outer catch
				// disposes the ones already added.
				try { members.Add(new NativeFanMember(device.RoleKey, channel)); }
				catch { channel.Dispose(); throw; }
			}
			return members.ToArray();
		}
		catch (Exception original)
		{
			// The original exception stays first. An AggregateException is thrown only if some
			// cleanup also failed; otherwise the original is rethrown with its stack intact.
			List<Exception> failures = new List<Exception> { original };
			foreach (NativeFanMember member in members)
				try { IDisposable disposable = member.Channel as IDisposable; if (disposable != null) disposable.Dispose(); }
				catch (Exception cleanup) { failures.Add(cleanup); }
			if (failures.Count > 1) throw new AggregateException("Native fan opener and cleanup failed.", failures);
			throw;
		}
	}
}
/// <summary>
/// Defers building the real channel until the header proves live or a grant qualifies it. The fan,
/// native and channel calls all go through Bound, which enforces the owner thread, disposal state,
/// an unchanged identity and no earlier opener failure; Dispose checks only the owner thread and
/// disposal state.
/// </summary>
sealed class DeferredNativeFanChannel : ICpuFanChannel, IFanNativeState, IFanChannelIdentity, IDisposable
{
	readonly FanDevice device; readonly object native; readonly ISensor fan; readonly string binding; readonly NativeFanRecoveryGrant recovery; readonly Func<FanDevice, NativeFanRecoveryGrant, ICpuFanChannel> opener;
	/// <summary>
	/// The inner channel stays null until TryOpen succeeds. Once set, failure is never cleared.
	/// </summary>
	readonly int owner; ICpuFanChannel inner; Exception failure; bool disposed;
	public string TargetId { get; private set; }
	/// <summary>
	/// Joins the identity fields with newlines and leaves out Rpm, so a changing fan speed never
	/// breaks the binding.
	/// </summary>
	static string Signature(FanDevice d) { FanChannelEvidence e = d.Evidence; return string.Join("\n", new string[] { e.BoardKey, e.Chip, e.HardwareId, e.ControlId, e.FanId, e.ControlIndex.ToString(CultureInfo.InvariantCulture), e.FanIndex.ToString(CultureInfo.InvariantCulture), e.ControlName, e.FanName, d.RoleKey, e.KnownBoard.ToString(), e.SourceDefault.ToString(), e.LegacyPhysicalBoard.ToString() }); }
	internal DeferredNativeFanChannel(FanDevice d, NativeFanRecoveryGrant grant, Func<FanDevice, NativeFanRecoveryGrant, ICpuFanChannel> make)
	{
		if (make == null) throw new ArgumentNullException("make");
		// The layout is validated before any field is captured. TargetId takes the form
		// "v3:<BoardKey>:<ControlId>", and an opened channel must report the same value.
		FanHeaderRecognition.ValidateLayout(d); device = d; native = d.Native; fan = d.Fan; binding = Signature(d); recovery = grant; opener = make; owner = System.Threading.Thread.CurrentThread.ManagedThreadId; TargetId = "v3:" + d.Evidence.BoardKey + ":" + d.Evidence.ControlId; Bound(); if (grant != null && !TryOpen()) throw new IOException("Qualified recovery channel could not be opened.");
	}
	void Bound()
	{
		if (System.Threading.Thread.CurrentThread.ManagedThreadId != owner) throw new InvalidOperationException("Native fan channel outside owner thread.");
		if (disposed) throw new ObjectDisposedException("DeferredNativeFanChannel");
		// Detects a header whose sensor objects, evidence or Super I/O backing changed after
		// construction. The sensor's hardware must still hold this same native object in its
		// private _superIO field.
		if (!object.ReferenceEquals(device.Native, native) || !object.ReferenceEquals(device.Fan, fan) || Signature(device) != binding || !FanHeaderRecognition.Metadata(device) || fan.SensorType != SensorType.Fan || fan.Index != device.Evidence.FanIndex || fan.Identifier.ToString() != device.Evidence.FanId || fan.Hardware == null || fan.Hardware.Identifier.ToString() != device.Evidence.HardwareId || !object.ReferenceEquals(IteFanSupport.Value(fan.Hardware, "_superIO"), native)) throw new IOException("Native fan declaration identity changed.");
		// Once the opener has failed, every later call on this channel throws.
		if (failure != null) throw new IOException("Native fan opener failed; owner restart and recovery required.", failure);
	}
	/// <summary>
	/// Returns null, meaning not yet live, when the sensor list cannot be read, the fan sensor or
	/// its matching control sensor with a non-null Control is gone, or the current RPM is outside
	/// 100 to 1,000,000.
	/// </summary>
	FanDevice Sampled()
	{
		FanChannelEvidence e = device.Evidence; ISensor[] values;
		try { values = fan.Hardware.Sensors; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
		if (!values.Any(delegate(ISensor x) { return object.ReferenceEquals(x, fan); }) || !values.Any(delegate(ISensor x) { return x.SensorType == SensorType.Control && object.ReferenceEquals(x.Hardware, fan.Hardware) && x.Index == e.ControlIndex && x.Identifier.ToString() == e.ControlId && x.Control != null; })) return null;
		float? value = fan.Value; if (!value.HasValue || float.IsNaN(value.Value) || float.IsInfinity(value.Value) || value.Value < 100f || value.Value > 1000000f) return null;
		// Builds a new evidence copy that carries the sampled RPM, so the stored evidence is never
		// modified.
		return new FanDevice { Native = native, Fan = fan, RoleKey = device.RoleKey, Evidence = new FanChannelEvidence { BoardKey = e.BoardKey, Chip = e.Chip, HardwareId = e.HardwareId, ControlId = e.ControlId, FanId = e.FanId, ControlIndex = e.ControlIndex, FanIndex = e.FanIndex, ControlName = e.ControlName, FanName = e.FanName, KnownBoard = e.KnownBoard, SourceDefault = e.SourceDefault, LegacyPhysicalBoard = e.LegacyPhysicalBoard, Rpm = value.Value } };
	}
	bool TryOpen()
	{
		// With a grant the stored device is passed as is. Otherwise a fresh live sample is
		// required, and the method returns false while there is none.
		Bound(); if (inner != null) return true; FanDevice qualified = recovery != null ? device : Sampled(); if (qualified == null) return false;
		try
		{
			// Any exception from the opener or the identity check is stored in failure before it
			// is rethrown.
			ICpuFanChannel opened = opener(qualified, recovery);
			if (opened == null) throw new IOException("Native fan opener returned no channel.");
			IFanChannelIdentity identity = opened as IFanChannelIdentity;
			// A channel reporting a different TargetId is disposed. Throwing from finally means
			// this IOException replaces any error from Dispose.
			if (identity == null || identity.TargetId != TargetId)
			{
				try { IDisposable disposable = opened as IDisposable; if (disposable != null) disposable.Dispose(); }
				finally { throw new IOException("Native fan opener returned another connector."); }
			}
			inner = opened;
			return true;
		}
		catch (Exception error) { failure = error; throw; }
	}
	ICpuFanChannel Required() { Bound(); if (inner == null) throw new IOException("Native fan has no live or recovery-qualified state."); return inner; }
	/// <summary>
	/// Before the channel opens, Read returns zeroed registers with a null Rpm instead of throwing.
	/// </summary>
	public FanRegisters Read() { Bound(); return TryOpen() ? inner.Read() : new FanRegisters { Mode = 0, Command = 0, Rpm = null }; }
	/// <summary>
	/// Maximum, SetDuty and Restore require an opened channel and throw IOException otherwise.
	/// </summary>
	public void Maximum(FanRegisters original) { Required().Maximum(original); }
	public void SetDuty(FanRegisters original, byte command) { Required().SetDuty(original, command); }
	public void Restore(FanRegisters original) { Required().Restore(original); }
	public void Forget() { Bound(); if (inner != null) inner.Forget(); }
	/// <summary>
	/// Before the channel opens, or when the inner channel lacks IFanNativeState, the command comes
	/// back unchanged.
	/// </summary>
	public byte Canonical(byte command) { Bound(); IFanNativeState s = inner as IFanNativeState; return s == null ? command : s.Canonical(command); }
	public object SerializeOriginal(FanRegisters original) { IFanNativeState s = Required() as IFanNativeState; return s == null ? null : s.SerializeOriginal(original); }
	/// <summary>
	/// Without native state support, only a null payload is accepted and the original registers
	/// come back as they are.
	/// </summary>
	public FanRegisters DeserializeOriginal(FanRegisters original, object data) { IFanNativeState s = Required() as IFanNativeState; if (s != null) return s.DeserializeOriginal(original, data); if (data != null) throw new IOException("Unexpected native fan original payload."); return original; }
	/// <summary>
	/// Fallback ownership test. Example: with applied 200 and previous 150, a current Mode of 0 and
	/// Command of 150 counts as owned.
	/// </summary>
	public bool Owns(FanRegisters original, FanRegisters current, byte applied, byte previous, string phase) { IFanNativeState s = Required() as IFanNativeState; return s == null ? current.Mode == 0 && (current.Command == applied || current.Command == previous) : s.Owns(original, current, applied, previous, phase); }
	public void Dispose()
	{
		// Repeated calls do nothing. The flag is set before the inner channel is disposed, so
		// Bound rejects every later call.
		if (disposed) return; if (System.Threading.Thread.CurrentThread.ManagedThreadId != owner) throw new InvalidOperationException("Native fan disposal outside owner thread."); disposed = true; IDisposable d = inner as IDisposable; if (d != null) d.Dispose();
	}
}
/// <summary>
/// Immutable description of one firmware call for the maximum-fan setting. Reads use command type
/// 38 and expect four output bytes; writes use 39 and expect none.
/// </summary>
sealed class HpMaxFanRequest
{
	public readonly uint Command = 131080; public readonly uint CommandType; public readonly int OutputBytes; readonly byte[] payload;
	/// <summary>
	/// The method name ends in the output size, giving "hpqBIOSInt4" for reads and "hpqBIOSInt0"
	/// for writes.
	/// </summary>
	public string Method { get { return "hpqBIOSInt" + OutputBytes; } }
	public byte[] Signature { get { return new byte[] { (byte)'S', (byte)'E', (byte)'C', (byte)'U' }; } }
	/// <summary>
	/// Returns a copy, so a caller that edits the array cannot change the request.
	/// </summary>
	public byte[] Payload { get { return (byte[])payload.Clone(); } }
	public uint Size { get { return 4u; } }
	/// <summary>
	/// Only a write carries the enabled flag, in the first payload byte. A read sends four zero
	/// bytes.
	/// </summary>
	internal HpMaxFanRequest(bool read, bool enabled) { CommandType = (uint)(read ? 38 : 39); OutputBytes = read ? 4 : 0; payload = new byte[] { (byte)(read ? 0 : (enabled ? 1 : 0)), 0, 0, 0 }; }
}
static class HpMaxFanProtocol
{
	public static HpMaxFanRequest Read() { return new HpMaxFanRequest(true, false); }
	public static HpMaxFanRequest Write(bool enabled) { return new HpMaxFanRequest(false, enabled); }
	/// <summary>
	/// Accepts a boxed uint 0 or int 0. Any other value, including null or another numeric type,
	/// throws.
	/// </summary>
	public static void Success(object code) { if (!(code is uint) || (uint)code != 0u) if (!(code is int) || (int)code != 0) throw new InvalidOperationException("HP firmware fan status missing, untyped or failed."); }
	/// <summary>
	/// The reply must be exactly four bytes with a first byte of 0 or 1, and 1 means maximum fan is
	/// on.
	/// </summary>
	public static bool Decode(object code, object data) { Success(code); byte[] bytes = data as byte[]; if (bytes == null || bytes.Length != 4 || bytes[0] > 1) throw new InvalidOperationException("HP maximum-fan state is not a qualified boolean response."); return bytes[0] == 1; }
}
struct AcerFanModes
{
	public readonly byte Cpu, Gpu;
	public AcerFanModes(byte cpu, byte gpu) { Cpu = cpu; Gpu = gpu; }
	/// <summary>
	/// True only when both modes are 1 or 2, the cases that EncodeModeOnlyRestore can write back.
	/// </summary>
	public bool ModeOnlyRestorable { get { return Cpu >= 1 && Cpu <= 2 && Gpu >= 1 && Gpu <= 2; } }
}
static class AcerFanModeProtocol
{
	public const uint QueryBitmap = 0x9u; const ulong Fields = 0xC300UL;
	/// <summary>
	/// The low byte must be zero and no bits may fall outside Fields. The CPU mode comes from bits
	/// 8–9 and the GPU mode from bits 14–15. Example: 0x4100 decodes to CPU mode 1 and GPU mode 1,
	/// while any zero mode throws.
	/// </summary>
	public static AcerFanModes Decode(ulong raw) { if ((raw & 0xFFUL) != 0UL || (raw & ~Fields) != 0UL) throw new InvalidOperationException("Acer fan status failed or contains unknown fields."); byte cpu = (byte)((raw >> 8) & 3), gpu = (byte)((raw >> 14) & 3); if (cpu == 0 || gpu == 0) throw new InvalidOperationException("Acer fan original mode is unknown."); return new AcerFanModes(cpu, gpu); }
	/// <summary>
	/// Combines QueryBitmap with both original modes, placed at the shifts AcerModeProtocol
	/// defines.
	/// </summary>
	public static ulong EncodeModeOnlyRestore(AcerFanModes original) { if (!original.ModeOnlyRestorable) throw new InvalidOperationException("Custom fan state needs more than mode-only restoration."); return QueryBitmap | ((ulong)original.Cpu << AcerModeProtocol.EC_CPU_MODE_SHIFT) | ((ulong)original.Gpu << AcerModeProtocol.EC_GPU_MODE_SHIFT); }
	public static ulong Turbo() { return 8519689UL; }
}
