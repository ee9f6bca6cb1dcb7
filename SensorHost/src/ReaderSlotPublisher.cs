/*
 * Times the phases of a reader cycle with a monotonic clock, writes byte payloads to a slot file
 * through a uniquely named staging file swapped in with native replace or move calls, and keeps
 * health counters for those publications. It also guards system fan firmware control. A
 * machine-wide mutex permits one owner per host identity. JSON journals and a config file decide
 * whether control may start and which mode is posted. ReaderCycleTrace needs Begin, then any
 * number of Mark calls, then Complete. Publication failures surface as ReaderSlotIOException, the
 * type the health record counts.
 */
using System;using System.Diagnostics;using System.Management;using System.Globalization;using System.Collections;using System.Collections.Concurrent;using System.Collections.Generic;using System.Collections.ObjectModel;using System.IO;using System.IO.Pipes;using System.Linq;using System.Security;using System.Security.AccessControl;using System.Security.Principal;using System.Runtime.InteropServices;using System.Reflection;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Web.Script.Serialization;using System.Xml.XPath;using LibreHardwareMonitor.Hardware;
/// <summary>
/// Keeps at most 32 phase stages per cycle and the last 8 cycle summaries. Mark or Complete without
/// Begin throws, and so does Begin while a cycle is still active.
/// </summary>
sealed class ReaderCycleTrace{
/// <summary>
/// Clock returns monotonic seconds used for all durations. Epoch returns Unix wall-clock seconds,
/// used only as the cycle's g timestamp.
/// </summary>
readonly Func<double> Clock;readonly Func<double> Epoch;
readonly Queue<object>Tail=new Queue<object>();
readonly List<Stage>Stages=new List<Stage>();
/// <summary>
/// Start and Last are clock readings at Begin and at the latest Mark. Previous is the prior
/// completed cycle's Start. Total counts every Mark, including stages that were dropped.
/// </summary>
double Start,Last,At,Previous,MaximumCycleMs,MaximumPublicationMs;object LongestCycle;bool Active;int Total;

sealed class Stage{
/// <summary>
/// Rank is the 0 to 3 importance given to Mark, and Sequence is the call order used to restore
/// original ordering.
/// </summary>
internal readonly string Phase;internal readonly double Ms;internal readonly int Rank;internal readonly int Sequence;
internal Stage(string phase,double ms,int rank,int sequence){Phase=phase;Ms=ms;Rank=rank;Sequence=sequence;}
internal object Snapshot(){return new{p=Phase,ms=Math.Round(Ms,3)};}
}

/// <summary>
/// Stopwatch ticks divided by Frequency give seconds, and Unix milliseconds divided by 1000 give
/// fractional seconds, so both delegates share one unit.
/// </summary>
internal ReaderCycleTrace():this(()=>(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency,()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0){}
internal ReaderCycleTrace(Func<double>clock,Func<double>epoch){Clock=clock;Epoch=epoch;}
static bool Finite(double value){return!double.IsNaN(value)&&!double.IsInfinity(value);}

internal void Begin(){
double now=Clock();
if(Active)throw new InvalidOperationException("Unfinished reader cycle.");
if(!Finite(now))throw new InvalidOperationException("Invalid monotonic clock.");
// Previous is deliberately left untouched here so Complete can report the start-to-start gap.
Active=true;Start=Last=now;At=Epoch();Stages.Clear();Total=0;
}

internal void Mark(string phase,int importance=0){
if(!Active)throw new InvalidOperationException("No active reader cycle.");
if(string.IsNullOrEmpty(phase)||phase.Length>180||importance<0||importance>3)throw new ArgumentException("Bounded phase name and importance required.");
double now=Clock();
if(!Finite(now)||now<Last)throw new InvalidOperationException("Monotonic clock moved backwards.");
// Duration is measured from the previous Mark or from Begin. For example, Last 10.000 s and now
// 10.0125 s give 12.5 ms.
var stage=new Stage(phase,(now-Last)*1000,importance,Total++);
if(Stages.Count<32)Stages.Add(stage);
else{
// Once 32 stages are held, the weakest is found: lowest rank, then shortest duration, then the
// newest sequence among exact ties.
int weakest=0;
for(int k=1;k<Stages.Count;k++){
var candidate=Stages[k];var current=Stages[weakest];
if(candidate.Rank<current.Rank||candidate.Rank==current.Rank&&(candidate.Ms<current.Ms||candidate.Ms==current.Ms&&candidate.Sequence>current.Sequence))weakest=k;
}
var retained=Stages[weakest];
// The new stage displaces the weakest only with a higher rank, or an equal rank and a strictly
// longer time. With a full list whose weakest stage is rank 0 at 2.0 ms, a rank 0 stage of 3.1 ms
// replaces it, while another 2.0 ms stage is dropped.
if(stage.Rank>retained.Rank||stage.Rank==retained.Rank&&stage.Ms>retained.Ms)Stages[weakest]=stage;
}
// Last advances even when the stage was dropped, so the next duration never includes this
// interval.
Last=now;
}

internal object Complete(double publicationMsPrevious){
if(!Active)throw new InvalidOperationException("No active reader cycle.");
double now=Clock();
if(!Finite(now)||now<Last||!Finite(publicationMsPrevious)||publicationMsPrevious<0)throw new InvalidOperationException("Invalid elapsed time.");
// For example, 40 marks with 32 retained give 8 omitted, and truncated becomes true.
int omitted=Total-Stages.Count;
// The gap is null on the first cycle because Previous is still 0. Retained phases are re-sorted by
// Sequence, since eviction replaces stages in place.
var summary=new{g=At,ms=Math.Round((now-Start)*1000,3),gap=Previous>0?(double?)Math.Round((Start-Previous)*1000,3):null,publication_ms_previous=publicationMsPrevious,phases=Stages.OrderBy(s=>s.Sequence).Select(s=>s.Snapshot()).ToArray(),max=32,omitted=omitted,truncated=omitted>0};
// The longest summary is replaced only by a strictly longer cycle.
if(LongestCycle==null||(now-Start)*1000>MaximumCycleMs){MaximumCycleMs=(now-Start)*1000;LongestCycle=summary;}
MaximumPublicationMs=Math.Max(MaximumPublicationMs,publicationMsPrevious);
Tail.Enqueue(summary);while(Tail.Count>8)Tail.Dequeue();
// If any check above throws, Active stays true, and the next Begin fails with the unfinished-cycle
// error.
Previous=Start;Active=false;
return new{v=1,clock="Stopwatch monotonic elapsed time; diagnostic only; bounded critical/slowest phases in original order",cycle=summary,tail=Tail.ToArray(),longest=LongestCycle,maximum_cycle_ms=MaximumCycleMs,maximum_publication_ms=MaximumPublicationMs,tail_max=8,historical_sources_complete=false,physical_sources_complete=false};
}
}

internal sealed class ReaderSlotIOException:IOException{
/// <summary>
/// Win32Code carries the native error number that publication failures report.
/// </summary>
internal readonly int Win32Code;internal ReaderSlotIOException(int code,string message,Exception inner=null):base(message,inner){Win32Code=code;}
}

/// <summary>
/// Counters stop at their type maximum instead of wrapping.
/// </summary>
internal sealed class ReaderPublicationHealth{
long Failures;int Consecutive;double? LastSuccessSample;double? LastSuccessAt;double? LastFailureAt;int? LastCode;string LastError;
/// <summary>
/// A success resets only the consecutive count; the running failure total is kept.
/// </summary>
internal void Succeeded(double? physicalAt,double at){Consecutive=0;LastSuccessSample=physicalAt;LastSuccessAt=at;}
internal void Failed(ReaderSlotIOException failure,double at){
if(Failures<long.MaxValue)Failures++;
if(Consecutive<int.MaxValue)Consecutive++;
LastFailureAt=at;LastCode=failure.Win32Code;
// Messages are cut to 240 characters so the snapshot stays bounded.
LastError=failure.Message.Length>240?failure.Message.Substring(0,240):failure.Message;
}
internal object Snapshot(){return new{v=1,reporting_scope="Previous completed publication attempts; diagnostic only",failures=Failures,consecutive_failures=Consecutive,last_success_sample_g=LastSuccessSample,last_success_published_g=LastSuccessAt,last_failure_published_g=LastFailureAt,last_win32_code=LastCode,last_error=LastError,historical_sources_complete=true,physical_sources_complete=false,fan_control_coupled=false};}
}

// One atomic publication operation per exact slot. Failure is redacted, typed
// and confined to that publication; callers must not couple it to owned fans.
internal sealed class ReaderSlotPublisher{
/// <summary>
/// Gate serializes Publish on one instance. PendingOwnCleanup holds this instance's staging file
/// name until that file is published or deleted.
/// </summary>
readonly object Gate=new object();
string PendingOwnCleanup;
static readonly ReaderSlotPublisher Default=new ReaderSlotPublisher();
[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool ReplaceFileW(string target,string replacement,string backup,uint flags,IntPtr exclude,IntPtr reserved);
[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool MoveFileExW(string source,string destination,uint flags);
// Each caller binds to a distinct publisher queue; every queue has exclusive
// private authority over its exact path and never manipulates a sibling.
internal static Action<string,byte[]>CreateIndependent(){return new ReaderSlotPublisher().Publish;}

// Reject any link/junction on the target so Replace/Move cannot follow it.
static void NoFileLink(string path){
// A missing file or directory counts as having no link, so first publications pass.
try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Native slot file link rejected.");}
catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
}
/// <summary>
/// Keeps the low 16 bits of HResult, which hold the Win32 code when the HRESULT was built from one.
/// </summary>
static int Code(IOException error){return error.HResult&0xffff;}
/// <summary>
/// Deletes a staging file left by an earlier failed attempt. If the file survives deletion, the
/// name stays pending and the next Publish tries again.
/// </summary>
void Cleanup(){
if(PendingOwnCleanup==null)return;

// this process owns only this exact attempt name. Fail closed on impossible
// names; no enumeration of the sibling directory and no sibling deletion.
NoFileLink(PendingOwnCleanup);
string target=Path.GetFullPath(PendingOwnCleanup);
// The suffix pattern matches exactly the dot, 32 lowercase hex digits and ".new" that Publish
// creates with Guid format "N".
if(target.IndexOfAny(new[]{'"','%','!','&','|','<','>','^','\r','\n','*','?'})>=0||!Regex.IsMatch(target,"\\.[0-9a-f]{32}\\.new$"))throw new InvalidDataException("Unsafe native staging cleanup path rejected.");
if(File.Exists(target)){
File.Delete(target);
// Deletion can be deferred while another handle is open, so existence is checked again.
if(File.Exists(target))throw new IOException("Own native staging cleanup remains pending.");
}
PendingOwnCleanup=null;
}

// The single shared publisher remains for existing compatibility; every
// provider/session must use CreateIndependent().
internal static void Write(string path,byte[]bytes){Default.Publish(path,bytes);}
/// <summary>
/// Cleans up any earlier leftover, writes and flushes a new staging file, then swaps it into place.
/// Each failure leaves at most one pending name for the next call.
/// </summary>
void Publish(string path,byte[]bytes){
lock(Gate){
string temporary=null;bool created=false;IOException failure=null;
// InvalidDataException derives from IOException, so the first catch lets link and path rejections
// escape unwrapped and skip cleanup. A ReaderSlotIOException thrown inside is caught as
// IOException and rethrown after cleanup.
try{
// A leftover that cannot be removed fails this publication before any new staging file is created.
Cleanup();
NoFileLink(path);
temporary=path+"."+System.Guid.NewGuid().ToString("N")+".new";
// CreateNew fails when the name already exists, so an existing file is never opened or
// overwritten.
using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
// The name is recorded right after creation so that a failed write still gets its staging file
// deleted.
created=true;PendingOwnCleanup=temporary;
// Flush(true) pushes the data to disk before the swap exposes it.
output.Write(bytes,0,bytes.Length);output.Flush(true);
}
// ReplaceFile requires an existing target. The rare first publication has
// no authority to replace another file. A null backup avoids all names
// another same-account process could pre-create; if the target disappears
// before our narrow retry, relative MoveFileEx WRITE_THROUGH publishes it.
int lastError=0;
// Five attempts with a 20 ms sleep after each of the first four bound the waiting at about 80 ms.
for(int attempt=0;attempt<5;attempt++){
NoFileLink(path);
// On success the staging file has become the target, so nothing is left to clean up.
if(ReplaceFileW(path,temporary,null,0,IntPtr.Zero,IntPtr.Zero)){PendingOwnCleanup=null;return;}
lastError=Marshal.GetLastWin32Error();
// Codes 2 and 3 (file or path not found) mean there is no target yet, so the move publishes the
// first copy.
if(lastError==2||lastError==3){
if(MoveFileExW(temporary,path,8)){PendingOwnCleanup=null;return;}
lastError=Marshal.GetLastWin32Error();
}
// Sharing violations (32), access denial (5), existing names (183, 80) and lock violations (33)
// are retried. Every other code ends the loop.
if(lastError==32||lastError==5||lastError==183||lastError==33||lastError==80){
// Bound one physical read cycle: four short retries at most.
if(attempt<4)Thread.Sleep(20);continue;
}
break;
}
throw new ReaderSlotIOException(lastError,"Native JSON slot publication failed (Win32 "+lastError+"); physical collection continues.");
}catch(InvalidDataException){throw;}catch(IOException oldFailure){failure=oldFailure;}catch(UnauthorizedAccessException access){failure=new ReaderSlotIOException(5,"Native JSON slot access failed (Win32 5); physical collection continues.",access);}
// Best-effort cleanup cannot replace a completed or original typed failure.
try{if(created||PendingOwnCleanup!=null)Cleanup();}catch(InvalidDataException){throw;}catch(IOException cleanupFailure){if(failure==null)failure=cleanupFailure;}catch(UnauthorizedAccessException access){if(failure==null)failure=new ReaderSlotIOException(5,"Native own staging cleanup access failed (Win32 5).",access);}
// Typed failures pass through unchanged, whether they came from the swap loop or from cleanup.
if(failure is ReaderSlotIOException)throw failure;
// Other IO errors are wrapped, using the low HResult bits as the code.
if(failure!=null)throw new ReaderSlotIOException(Code(failure),"Native JSON slot I/O failed (Win32 "+Code(failure)+"); physical collection continues.",failure);
}}
}
/// <summary>
/// Owns the named mutex for the wrapper's lifetime and forwards calls to the inner switch. Reads
/// and writes throw once it is disposed.
/// </summary>
internal sealed class ExclusiveFirmwareSwitch:IFirmwareFanSwitch{
private readonly IFirmwareFanSwitch inner;
private readonly Mutex exclusive;
private bool disposed;
private ExclusiveFirmwareSwitch(IFirmwareFanSwitch inner,Mutex exclusive){this.inner=inner;this.exclusive=exclusive;}
public static IFirmwareFanSwitch Acquire(string host,Func<IFirmwareFanSwitch> open){
// Machine-scoped mutex in the Global\\ namespace prevents independent
// owners of the same system fans.
if(host==null||host.Length!=64||host.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidOperationException("Identidade das ventoinhas não confirmada.");
// Upper-casing the 64-hex-digit host maps hosts differing only in letter case to one mutex.
var mutex=new Mutex(false,"Global\\ThermoSafeguard_SystemFans_v1_"+host.ToUpperInvariant());bool owns=false;
try{
// WaitOne(0) never blocks, and a mutex abandoned by a dead owner counts as acquired.
try{owns=mutex.WaitOne(0);}catch(AbandonedMutexException){owns=true;}
if(!owns)throw new InvalidOperationException("Outro leitor já controla as ventoinhas do sistema.");
// open runs only after ownership is held. If it throws, the catch releases and disposes the mutex.
return new ExclusiveFirmwareSwitch(open(),mutex);
}catch{
if(owns)mutex.ReleaseMutex();mutex.Dispose();throw;
}
}
public string TargetId{get{return inner.TargetId;}}
public string ProtocolKind{get{return inner.ProtocolKind;}}
public bool ReadFullSpeed(){if(disposed)throw new ObjectDisposedException("ExclusiveFirmwareSwitch");return inner.ReadFullSpeed();}
public void SetFullSpeedChecked(bool expected,bool desired,Action gate){if(disposed)throw new ObjectDisposedException("ExclusiveFirmwareSwitch");inner.SetFullSpeedChecked(expected,desired,gate);}
public void Dispose(){
 // Setting disposed first makes repeated Dispose calls no-ops. A Mutex can only be released by the
 // thread that acquired it, so Dispose must run on the thread that called Acquire.
 if(disposed)return;disposed=true;
 try{inner.Dispose();}
 finally{
  exclusive.ReleaseMutex();exclusive.Dispose();
 }
}
}

internal sealed class SystemFanControl:IDisposable{
static Dictionary<string,object> ReadJson(string path){
if(!File.Exists(path))return null;
// Files over 16384 bytes are rejected before reading. A missing file yields null, and JSON that
// parses to null throws.
if(new FileInfo(path).Length>16384)throw new IOException("Registro das ventoinhas excessivo.");
var parsed=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));if(parsed==null)throw new IOException("Registro das ventoinhas inválido.");
return parsed;
}
public static bool CpuJournalInactive(string state){
// A missing CPU journal counts as inactive; otherwise only an explicit boolean false does.
var journal=ReadJson(Path.Combine(state,"cooler-control.json"));if(journal==null)return true;
object active;return journal.TryGetValue("active",out active)&&active is bool&&!(bool)active;
}
/// <summary>
/// A missing journal needs no recovery, while any read or parse exception does.
/// </summary>
public static bool RequiresRecovery(string state){
try{
var journal=ReadJson(Path.Combine(state,"system-fans-control.json"));
if(journal==null)return false;
// A missing or malformed marker and unreadable state all require recovery.
object active;return !journal.TryGetValue("active",out active)||!(active is bool)||(bool)active;
}catch{return true;}
}
readonly FirmwareFanSession session;
private string requested="STANDARD";
private bool disposed;
/// <summary>
/// The opener refuses to start while the CPU journal is not inactive. Journal writes go through
/// atomic at the system-fans journal path.
/// </summary>
public SystemFanControl(string state,Action<string,object> atomic,double boot,Func<IFirmwareFanSwitch> factory){
 string journal=Path.Combine(state,"system-fans-control.json");
 session=new FirmwareFanSession(()=>{
  if(!CpuJournalInactive(state))throw new InvalidOperationException("Restauração do CPU_FAN pendente; controle do sistema não iniciado.");
  return factory();},o=>atomic(journal,o),()=>ReadJson(journal),boot,true);
}
internal static IFirmwareFanSwitch OpenLocal(string state){
return FanProviderReadiness.Discover(()=>OpenLocalCore(state));
}
static IFirmwareFanSwitch OpenLocalCore(string state){
#pragma warning disable CA1416
// MachineGuid is read from the 64-bit registry view and digested with a fixed prefix into the host
// key.
string host;using(var key=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64))
using(var crypto=key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){
if(crypto==null)throw new InvalidOperationException("Identidade local das ventoinhas indisponível.");
Guid machineId;if(!Guid.TryParse(Convert.ToString(crypto.GetValue("MachineGuid")),out machineId))throw new InvalidOperationException("Identidade local das ventoinhas indisponível.");
// Canonical lower-case GUID text. Host is a qualification key, never an
// operational endpoint or exposed in telemetry.
host=FanDeviceDiscovery.Digest("ThermoSafeguard system fans v1:"+machineId.ToString("D"));
}
// Validate the exact Windows fabricant before opening any manufacturer
// firmware. Missing/ambiguous identity is conservative quarantine.
string manufacturer=null;int count=0;
// The WMI scope and enumeration each time out after two seconds.
var scope=new ManagementScope("\\\\.\\root\\cimv2"){Options={Timeout=TimeSpan.FromSeconds(2),EnablePrivileges=false}};
using(var searcher=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT Manufacturer FROM Win32_ComputerSystem"),new EnumerationOptions{Timeout=TimeSpan.FromSeconds(2),ReturnImmediately=true,Rewindable=false})){
 using(var rows=searcher.Get()){
  // Enumeration stops at a second row, because exactly one manufacturer row is required.
  foreach(ManagementObject item in rows){using(item){manufacturer=Convert.ToString(item["Manufacturer"]);count++;}if(count>1)break;}
 }
}
if(count!=1)throw new InvalidOperationException("Fabricante local não confirmado.");
return OpenQualified(manufacturer,host,()=>LenovoFanProtocolSelector.Open(manufacturer,host,state),()=>HpFirmwareFanTransport.Open(manufacturer,host),state);
#pragma warning restore CA1416
}
public static IFirmwareFanSwitch OpenQualified(string manufacturer,string host,Func<IFirmwareFanSwitch> lenovo,Func<IFirmwareFanSwitch> hp,string state=null){
// Only "LENOVO", trimmed and compared case-insensitively, selects the Lenovo path. Any other
// value, including null, is validated as HP.
bool isLenovo=string.Equals((manufacturer??"").Trim(),"LENOVO",StringComparison.OrdinalIgnoreCase);
if(isLenovo)LenovoFirmwareFanTransport.ValidateIdentity(manufacturer,host);else HpFirmwareFanTransport.ValidateIdentity(manufacturer,host);
string kind=isLenovo?"LENOVO_NAMED_FAN_FULLSPEED_V1":"HP_BIOS_NAMED_MAX_FAN_V1";
string prefix=isLenovo?"lenovo-named-fan-v1:":"hp-bios-max-fan-v1:";
// The inventory check and factory call run only while the host mutex is held.
return ExclusiveFirmwareSwitch.Acquire(host,()=>{
 if(state!=null)FanRecoveryInventory.Check(state,host,isLenovo?FanBackendScope.Lenovo:FanBackendScope.Hp);
 var target=(isLenovo?lenovo:hp)();
 if(target==null)throw new InvalidOperationException("OEM fan endpoint missing.");
 try{
  // A target is accepted with the expected kind and prefix, or on Lenovo with the capability
  // protocol and its own prefix. Otherwise it is disposed before the error propagates.
  if(target.ProtocolKind!=kind||!target.TargetId.StartsWith(prefix,StringComparison.Ordinal)){
   if(!isLenovo||target.ProtocolKind!="LENOVO_CAPABILITY_FAN_FULLSPEED_V1"||!target.TargetId.StartsWith("lenovo-feature-fan-v1:",StringComparison.Ordinal))throw new InvalidOperationException("OEM fan factory protocol mismatch.");
  }
  return target;
 }catch{target.Dispose();throw;}
});
}
/// <summary>
/// Each tick restarts from STANDARD and unconfirmed, so a missing or unreadable config falls back
/// to those values. Post still runs after disposal, with confirmation forced false.
/// </summary>
public object Tick(string app,double at){
var confirmed=false;requested="STANDARD";
if(!disposed)try{var settings=ReadJson(Path.Combine(app,"config.json"));object marker,target;var status=session.FlatSnapshot("STANDARD");
// Confirmation needs the marker to be exactly true and the configured target to equal the session
// snapshot's target.
confirmed=settings!=null&&settings.TryGetValue("system_fans_confirmed",out marker)&&Equals(marker,true)&&settings.TryGetValue("system_fans_target",out target)&&target is string&&status.ContainsKey("target")&&Equals(target,status["target"]);
// Only BOOSTER, SMOOTHED or STANDARD is taken as the requested mode.
object cpuMode;if(settings!=null&&settings.TryGetValue("cpu_fan_mode",out cpuMode)&&cpuMode is string&&((string)cpuMode=="BOOSTER"||(string)cpuMode=="SMOOTHED"||(string)cpuMode=="STANDARD"))requested=(string)cpuMode;}catch{}
session.Post(requested,confirmed&&!disposed);
return session.FlatSnapshot(requested);
}
public void Dispose(){
if(disposed)return;disposed=true;
session.Close(1000);
}
}
