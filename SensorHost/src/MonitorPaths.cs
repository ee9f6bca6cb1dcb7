/*
 * Checks that a privileged helper runs from an administrator-owned cache bound to one user SID. It
 * also checks that the calling collector runs the bound Python runtime under that SID and that the
 * data folder sits in that user's local profile. ValidateOwner must run first: it fills CodeRoot,
 * OwnerSid and DataRoot, which AdoptOwner reuses when it validates a successor. Standby polls a
 * state folder until a matching activation record appears. AdoptOwner swaps the watched parent
 * process for a successor named in a handover record. The enums and interfaces declare fan backend
 * scopes, Acer intent phases and channel contracts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

/// Trusts only the installer-created ACL boundary, runtime binding and live owner SID.
internal static class MonitorPaths {
  internal static string DataRoot;
  /// <summary>
  /// SID string read from the collector process by ValidateOwner, assigned before that process's
  /// remaining identity checks run.
  /// </summary>
  internal static string OwnerSid;
  /// <summary>
  /// Taken from binding.json before the supplied code path is compared with it, then reused by
  /// AdoptOwner.
  /// </summary>
  internal static string CodeRoot;
  /// <summary>
  /// Trailing backslash is trimmed so the value compares equal to the Path.Combine result in
  /// ValidateOwner.
  /// </summary>
  internal static string Cache { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); } }
  internal static Dictionary<string, object> Read(string p) {
    // Missing files, or files over 32768 bytes, raise IOException, which Standby and AdoptOwner
    // treat as not ready.
    if (!File.Exists(p) || new FileInfo(p).Length > 32768) throw new IOException("Missing bounded identity.");
    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(p));
  }
  /// <summary>
  /// Produces uppercase hex with dashes removed; the ordinal comparison at the runtime check
  /// therefore needs python_sha256 stored in uppercase.
  /// </summary>
  internal static string Hash(string p) { using (SHA256 s = SHA256.Create()) using (FileStream f = File.OpenRead(p)) { return BitConverter.ToString(s.ComputeHash(f)).Replace("-",""); } }
  internal static void AssertNoReparse(string path) {
    // Walks from the full path up to the root and rejects any existing ancestor that is a reparse
    // point; levels that do not exist are skipped.
    for (DirectoryInfo d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Directory link rejected.");
  }
  internal static void ValidateOwner(string code, string pidText, string data) {
    AssertNoReparse(Cache);
    Dictionary<string,object> b=Read(Path.Combine(Cache,"binding.json"));
    // Expected cache location is CommonApplicationData\MonitorPC\Privileged\<sid>.
    string sid=Convert.ToString(b["sid"]), expected=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"MonitorPC","Privileged",sid);
    SecurityIdentifier owner=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
    if(!string.Equals(Cache,expected,StringComparison.OrdinalIgnoreCase)||!Directory.GetAccessControl(Cache).GetOwner(typeof(SecurityIdentifier)).Equals(owner)) throw new InvalidOperationException("Privileged cache is not administrator owned.");
    CodeRoot=Convert.ToString(b["code_root"]); if(!string.Equals(Path.GetFullPath(code),CodeRoot,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unregistered editable source.");
    // int.Parse throws FormatException for a non-numeric pid before any process lookup.
    AssertNoReparse(code); int pid=int.Parse(pidText); string py=Path.Combine(code,"runtime","python","pythonw.exe"); if(Hash(py)!=Convert.ToString(b["python_sha256"])) throw new InvalidOperationException("Runtime differs from trusted binding.");
    // GetProcessById throws when no process has this pid. The pid is an int, so the WMI object
    // path holds only digits.
    using(Process parent=Process.GetProcessById(pid)) using(ManagementObject o=new ManagementObject("Win32_Process.Handle='"+pid+"'")){
      o.Get(); string path=Convert.ToString(o["ExecutablePath"]),line=Convert.ToString(o["CommandLine"]); ManagementBaseObject sidOut=o.InvokeMethod("GetOwnerSid",null,null); OwnerSid=Convert.ToString(sidOut["Sid"]);
      // A nonzero ReturnValue means GetOwnerSid failed. The command line only has to contain the
      // monitor.py path as a substring.
      if(Convert.ToUInt32(sidOut["ReturnValue"])!=0u||OwnerSid!=Convert.ToString(b["sid"])||!string.Equals(path,py,StringComparison.OrdinalIgnoreCase)||!line.Contains(Path.Combine(code,"monitor.py"))) throw new InvalidOperationException("Collector identity differs.");
    }
    // Data must resolve to the profile's LocalPath\AppData\Local\MonitorPC\Data.
    using(ManagementObject user=new ManagementObject("Win32_UserProfile.SID='"+OwnerSid+"'")){ user.Get(); string local=Path.Combine(Convert.ToString(user["LocalPath"]),"AppData","Local","MonitorPC","Data"); if(!string.Equals(Path.GetFullPath(data),local,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Data does not belong to collector user."); }
    DataRoot=data; AssertNoReparse(data);
  }
  /// <summary>
  /// A lookup that throws ArgumentException counts as exited.
  /// </summary>
  internal static bool Exited(int pid){ try{ using(Process p=Process.GetProcessById(pid)) return p.HasExited; }catch(ArgumentException){ return true; } }
  /// Waits until activated after the previous owner and reader have exited.
  internal static void Standby(string nonce, int owner, string state, Action<string, object> atomic) {
    // Throws FormatException for a non-GUID nonce before the standby record is written.
    Guid.Parse(nonce);
    atomic(Path.Combine(state, "reader-standby.json"), new { pid = Process.GetCurrentProcess().Id, owner, nonce, reader_held_open = true });
    DateTime deadline = DateTime.UtcNow.AddMinutes(10);
    while (DateTime.UtcNow < deadline) {
      // Polling stops at once if the collector being waited on is gone.
      if (Exited(owner)) throw new InvalidOperationException("Standby collector exited.");
      try {
        var a = Read(Path.Combine(state, "activate.json"));
        // Age in seconds. For example, at=1000.0 and now=1012.5 give 12.5, which passes; a future
        // timestamp gives a negative age and is refused.
        double age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0-Convert.ToDouble(a["at"]);
        if (Convert.ToString(a["nonce"]) == nonce && Convert.ToInt32(a["pid"]) == owner && age >= 0 && age < 30 && Exited(Convert.ToInt32(a["previous_owner_pid"])) && Exited(Convert.ToInt32(a["previous_reader_pid"]))) return;
      } catch (IOException) { } catch (KeyNotFoundException) { }
      // Missing, oversized or incomplete activation files are retried every 100 ms until the
      // ten-minute deadline.
      System.Threading.Thread.Sleep(100);
    }
    throw new TimeoutException("Sensor standby expired; hardware never opened.");
  }
  /// <summary>
  /// Returns false on any mismatch or exception, and changes the ref arguments only after the
  /// successor is checked and recorded.
  /// </summary>
  internal static bool AdoptOwner(ref Process parent, ref int parentId, ref DateTime started, string state, Action<string, object> atomic) {
    Process next=null;
    try {
      Dictionary<string,object> h=Read(Path.Combine(state,"reader-handover.json")); double age=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0-Convert.ToDouble(h["at"]); int nextId=Convert.ToInt32(h["next_pid"]);
      // The handover must name the current parent as previous, name a different next pid, and be
      // at most 30 seconds old.
      if(Convert.ToInt32(h["previous_pid"])!=parentId||nextId==parentId||age<0||age>30) return false;
      // Revalidation reuses the stored roots but overwrites OwnerSid, CodeRoot and DataRoot with
      // the successor's values.
      ValidateOwner(CodeRoot,nextId.ToString(),DataRoot); next=Process.GetProcessById(nextId); DateTime born=next.StartTime.ToUniversalTime();
      // Matching the FILETIME start time ties the pid to the recorded process, so a different
      // process reusing the pid is refused.
      if(born.ToFileTimeUtc()!=Convert.ToInt64(h["next_born"])) { next.Dispose(); return false; }
      atomic(Path.Combine(state,"reader-owner.json"),new { pid=Process.GetCurrentProcess().Id,owner=nextId,born=born.ToFileTimeUtc(),reader_held_open=true,at=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0 });
      // The old parent is disposed only after the successor passes every check and is recorded.
      parent.Dispose(); parent=next; parentId=nextId; started=next.StartTime;
      return true;
    } catch { if(next!=null) next.Dispose(); return false; }
  }
}
internal enum FanBackendScope {
  Cpu,
  Lenovo,
  Hp,
  Acer,
  Desktop
}
/// <summary>
/// Values start at 1, so a default zero is none of the phases.
/// </summary>
internal enum AcerIntentPhase {
  TakeoverPending = 1,
  Applied = 2,
  RestorePending = 3
}
internal interface ICpuFanChannel {
/// <summary>
/// Maximum, SetDuty and Restore each receive the register snapshot returned earlier by Read.
/// </summary>
FanRegisters Read ( ) ; void Maximum ( FanRegisters original ) ; void SetDuty ( FanRegisters original , byte command ) ; void Restore ( FanRegisters original ) ; void Forget ( ) ;
}
internal interface IFirmwareFanSwitch : IDisposable {string TargetId { get; }string ProtocolKind { get; }bool ReadFullSpeed ( );void SetFullSpeedChecked ( bool expected , bool desired , Action beginWrite );}
internal interface IFanWmiEndpoint : IDisposable { FanWmiMetadata Metadata { get; } object ReadStatus ( ); void WriteStatus ( int desired , Action beginWrite ); }
internal interface IHpFanEndpoint : IDisposable { HpFanMetadata Metadata { get; }HpFanReply Invoke (HpMaxFanRequest request , Action beginWrite );}
internal interface IAcerFanEndpoint : IDisposable { AcerWmiMetadata Metadata { get; }object Read (byte domain );object Write (ulong packet , Action beginWrite );}
/// <summary>
/// SetModesChecked takes an expected state plus separate callbacks for persisting intent and
/// admitting the write.
/// </summary>
internal interface IAcerFanModeChannel : IDisposable {string TargetId { get; }string ProtocolKind { get; }AcerModeState ReadModes ( );void SetModesChecked (AcerModeState expected ,byte mask ,byte? cpu ,byte? gpu ,Action persistIntent ,Action admitWrite );}
internal interface IDesktopFanBus { byte Read (byte address ) ; void Write (byte address , byte value ) ; }
internal interface IAcerFanJournal { Dictionary<string,object>Load ( ) ; void Save (object document ) ; }
internal interface IFanChannelIdentity { string TargetId { get; } }
internal interface IFanNativeState {byte Canonical (byte command );object SerializeOriginal (FanRegisters original );FanRegisters DeserializeOriginal (FanRegisters original ,object data );bool Owns (FanRegisters original ,FanRegisters current ,byte applied ,byte previous ,string phase );}
internal interface ILenovoFeatureFanEndpoint : IDisposable {LenovoFeatureFanMetadata Metadata { get; }LenovoFeatureFanReply Read ( ) ;void Write (bool desired , Action beginWrite );}
