/*
 * Drives one desktop Super I/O fan channel through LibreHardwareMonitor's chip object by
 * reflection, and guards fan backends with named mutexes. DesktopFanBridge checks the device,
 * builds a DesktopFanLayout and a DesktopFanEngine, takes a per-target local mutex, and runs every
 * register access under the library's ISA bus lock. The engine keeps the last sampled state and
 * refuses to write if the hardware changed since then. Set writes the command and then the mode
 * bits, Restore writes them in the reverse order, and each is confirmed by a re-read. The layout
 * can also tell whether the current registers match any state these steps could leave behind
 * during a journal phase. The exclusive channel wrappers hold a host-wide mutex and pin every call
 * to their creating thread, and FanAvailabilityRetry spaces out probe attempts with backoff.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;

/// <summary>
/// Acts as both the outward fan channel and the IDesktopFanBus the engine calls; the bus methods
/// take no lock themselves, so engine calls must be reached through WithBus.
/// </summary>
internal class DesktopFanBridge : ICpuFanChannel, IFanChannelIdentity, IFanNativeState, IDisposable, IDesktopFanBus {
    /// <summary>
    /// Lets GetMethod find WaitIsaBus and ReleaseIsaBus whatever their visibility, and whether they
    /// are static or instance.
    /// </summary>
    private const BindingFlags Flags=BindingFlags.Static|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
    private readonly object chip; private readonly ISensor fan; private readonly DesktopFanEngine engine;
    private readonly Type mutexType; private Mutex exclusive; private bool locked, disposed;
    public string TargetId { get; private set; }
    public DesktopFanBridge(FanDevice device):this(device,false){}
    internal DesktopFanBridge(FanDevice device,bool header):this(device,header,null){}
    /// <summary>
    /// With header set, the device must pass FanHeaderRecognition.CanOpen with the recovery grant;
    /// otherwise its evidence must pass FanRecognition.Qualified. A failure throws before any field
    /// is set.
    /// </summary>
    internal DesktopFanBridge(FanDevice device,bool header,NativeFanRecoveryGrant recovery) {
        var e=device.Evidence;
        if((header ? !FanHeaderRecognition.CanOpen(device,recovery) : !FanRecognition.Qualified(e))) throw new IOException("Papel CPU_FAN não qualificado.");
        chip=device.Native;fan=device.Fan;
        // Validate returns the layout for this chip and control index, and any exception it throws
        // aborts construction.
        var layout=DesktopFanSupport.Validate(chip,e.Chip,e.ControlIndex);
        engine=new DesktopFanEngine(layout,this);
        // The target id is built from the board key and control id, and the mutex name is a digest
        // of it, so two bridges for the same control in one session collide.
        TargetId="v3:"+e.BoardKey+":"+e.ControlId;
        // throwOnError is true, so a library without the Mutexes type makes the constructor throw.
        mutexType=typeof(Computer).Assembly.GetType("LibreHardwareMonitor.Hardware.Mutexes",true);
        exclusive=new Mutex(false,@"Local\ThermoSafeguard_CPU_FAN_"+FanDeviceDiscovery.Digest(TargetId));
        // WaitOne(0) never blocks. An abandoned mutex still passes ownership to this thread, so it
        // is counted as acquired.
        try{locked=exclusive.WaitOne(0);}catch(AbandonedMutexException){locked=true;}
        // The handle is disposed on failure, so a bridge only survives while it holds the mutex.
        if(!locked){exclusive.Dispose();throw new IOException("Outro leitor controla este cooler.");}
    }
    /// <summary>
    /// Passes 100 to WaitIsaBus, and f does not run if that returns false. The release in finally
    /// only follows a successful wait.
    /// </summary>
    private T WithBus<T>(Func<T> f){
        if(disposed)throw new ObjectDisposedException("DesktopFanBridge");
        if(!(bool)mutexType.GetMethod("WaitIsaBus",Flags).Invoke(null,new object[]{100}))throw new IOException("Controlador ocupado.");
        try{return f();}finally{mutexType.GetMethod("ReleaseIsaBus",Flags).Invoke(null,null);}
    }
    byte IDesktopFanBus.Read(byte address) {
        // Fintek chips take only the address, while the other families take a leading 0 bank byte;
        // Write below follows the same rule.
        return (byte)IteFanSupport.Method(chip.GetType(),"ReadByte").Invoke(chip,engine.Layout.Fintek?new object[]{address}:new object[]{(byte)0,address});
    }
    void IDesktopFanBus.Write(byte address,byte value) {
        IteFanSupport.Method(chip.GetType(),"WriteByte").Invoke(chip,engine.Layout.Fintek?new object[]{address,value}:new object[]{(byte)0,address,value});
    }
    /// <summary>
    /// Rejects FanRegisters whose native state is missing or whose Mode or Command disagree with
    /// that state, so every write works from an original that is consistent with itself.
    /// </summary>
    private DesktopFanState Original(FanRegisters r){var s=r.Native as DesktopFanState;if(s==null||r.Mode!=engine.Layout.Mode(s)||r.Command!=s.Command)throw new IOException("Original nativo incompleto.");return s;}
    public FanRegisters Read() {
        return WithBus(delegate {
            // Sample also refreshes the engine's last snapshot, which Set and Restore compare
            // against, so a Read must come before them. An RPM that is null, NaN, infinite,
            // negative or above 1,000,000 becomes null.
            var s=engine.Sample();double? rpm=fan.Value==null?(double?)null:fan.Value.Value;if(rpm==null||double.IsNaN(rpm.Value)||double.IsInfinity(rpm.Value)||rpm<0||rpm>1000000)rpm=null;
            return new FanRegisters{Mode=engine.Layout.Mode(s),Command=s.Command,Rpm=rpm,Native=s};
        });
    }
    public byte Canonical(byte command){return command;}
    public object SerializeOriginal(FanRegisters r){return engine.Layout.Serialize(Original(r));}
    /// <summary>
    /// Mutates and returns the same r. The Original call then throws if r.Mode or r.Command do not
    /// match the deserialized state.
    /// </summary>
    public FanRegisters DeserializeOriginal(FanRegisters r,object data){r.Native=engine.Layout.Deserialize(data);Original(r);return r;}
    /// <summary>
    /// Returns false when the current reading carries no native state, and throws if the original
    /// is inconsistent.
    /// </summary>
    public bool Owns(FanRegisters original,FanRegisters now,byte applied,byte previous,string phase) {
        var s=now.Native as DesktopFanState;
        return s!=null&&engine.Layout.Owns(Original(original),s,applied,previous,phase);
    }
    /// <summary>
    /// Goes through SetDuty with 255, so the same floor check and confirmation apply.
    /// </summary>
    public void Maximum(FanRegisters original){SetDuty(original,255);}
    public void SetDuty(FanRegisters original,byte command){WithBus(delegate{engine.Set(Original(original),command);return true;});}
    public void Restore(FanRegisters original){WithBus(delegate{engine.Restore(Original(original));return true;});}
    public void Forget(){}
    /// <summary>
    /// Can be called more than once. ReleaseMutex only runs if the mutex is held, and since Mutex
    /// ownership is per thread, this must run on the thread that built the bridge.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;if(locked){exclusive.ReleaseMutex();locked=false;}if(exclusive!=null)exclusive.Dispose();}
}

/// <summary>
/// Copy clones Modes, so the snapshots yielded by the prefix enumerators never share an array.
/// </summary>
internal class DesktopFanState { public byte Command; public byte[] Modes; public DesktopFanState Copy(){return new DesktopFanState{Command=Command,Modes=(byte[])Modes.Clone()};} }
/// <summary>
/// Maps a chip family and control index to the command register, the mode registers, this channel's
/// bits in each, and the bit values that mean manual.
/// </summary>
internal class DesktopFanLayout {
    public readonly string Family; public readonly int Index; public readonly byte CommandAddress;
    public readonly byte[] ModeAddresses, Masks, Manual; public readonly bool Fintek;
    public DesktopFanLayout(string family,int index) {
        Family=family;Index=index;Fintek=FanRecognition.FintekFamilies.Contains(family);
        // F71882 allows indexes 0 to 3 and the other families 0 to 2. Non-Fintek families must be
        // in WinbondFamilies.
        if(index<0||index>=(family=="F71882"?4:3)||!Fintek && !FanRecognition.WinbondFamilies.Contains(family)) throw new InvalidDataException("Layout de cooler não qualificado.");
        // For index 1 the command register is 0xA3+16 = 0xB3 and the mask is 2<<2 = 0x08. Manual
        // equals the mask, so manual means those bits are set.
        if(Fintek){CommandAddress=(byte)(0xA3+16*index);ModeAddresses=new[]{(byte)0x96};Masks=new[]{(byte)(2<<2*index)};Manual=(byte[])Masks.Clone();}
        else{
            // Winbond tables are indexed by channel; for index 0 the command is at 1 and the mode
            // register is 4 with mask 12. Manual is all zero, so manual means the masked bits are
            // clear.
            CommandAddress=(new byte[]{1,3,0x11})[index];
            var modes=new List<byte>{(new byte[]{4,4,0x12})[index]};
            var masks=new List<byte>{(new byte[]{12,48,6})[index]};
            // W83667HG/HGB add register 0x7C with mask 16<<index, and indexes 0 and 2 also add
            // 0x62, so index 1 ends up with two mode registers and the others with three.
            if(family=="W83667HG"||family=="W83667HGB"){modes.Add(0x7C);masks.Add((byte)(16<<index));if(index!=1){modes.Add(0x62);masks.Add(index==0?(byte)16:(byte)32);}}
            ModeAddresses=modes.ToArray();Masks=masks.ToArray();Manual=new byte[Masks.Length];
        }
    }
    /// <summary>
    /// Returns 0 only when every masked mode value equals Manual; any other value gives 0x80.
    /// </summary>
    public byte Mode(DesktopFanState s){return (byte)(s.Modes.SequenceEqual(Manual)?0:0x80);}
    public bool Same(DesktopFanState a,DesktopFanState b){return a.Command==b.Command&&a.Modes.SequenceEqual(b.Modes);}
    /// <summary>
    /// Commands below 179 are refused. The result pairs the command with the manual mode bits.
    /// </summary>
    public DesktopFanState ManualState(DesktopFanState s,byte command){if(command<179)throw new IOException("Comando abaixo do piso conservador.");return new DesktopFanState{Command=command,Modes=(byte[])Manual.Clone()};}
    /// <summary>
    /// Yields every intermediate state Engine.Set passes through, in its write order: the start
    /// state, then the state after the command write, then the state after each mode register. With
    /// one mode register that is three states.
    /// </summary>
    public IEnumerable<DesktopFanState> ApplyPrefixes(DesktopFanState from,byte command){
        var p=from.Copy();yield return p.Copy();p.Command=command;yield return p.Copy();
        for(int i=0;i<p.Modes.Length;i++){p.Modes[i]=Manual[i];yield return p.Copy();}
    }
    /// <summary>
    /// Mirrors Engine.Restore: the mode registers go back in order first, and the command goes back
    /// last.
    /// </summary>
    public IEnumerable<DesktopFanState> RestorePrefixes(DesktopFanState original,DesktopFanState from){
        var p=from.Copy();yield return p.Copy();
        for(int i=0;i<p.Modes.Length;i++){p.Modes[i]=original.Modes[i];yield return p.Copy();}
        p.Command=original.Command;yield return p.Copy();
    }
    public bool Owns(DesktopFanState original,DesktopFanState now,byte applied,byte previous,string phase){
        // An applied duty below the floor never counts as owned.
        if(applied<179)return false;
        if(phase=="APPLIED")return Same(now,ManualState(original,applied));
        // The state either already has the new command or still shows the previous manual command,
        // which counts only if it too is at least 179.
        if(phase=="COMMAND_PENDING")return Same(now,ManualState(original,applied))||(previous>=179&&Same(now,ManualState(original,previous)));
        // Matches any partial step of taking over from the original state.
        if(phase=="TAKEOVER_PENDING")return ApplyPrefixes(original,applied).Any(x=>Same(x,now));
        // Accepts any restore step that starts from any partial takeover. The second loop covers a
        // restore interrupted while moving from the previous manual duty to the applied one.
        if(phase=="RESTORE_PENDING"){foreach(var p in ApplyPrefixes(original,applied)) if(RestorePrefixes(original,p).Any(x=>Same(x,now)))return true;
            if(previous>=179)foreach(var p in ApplyPrefixes(ManualState(original,previous),applied)) if(RestorePrefixes(original,p).Any(x=>Same(x,now)))return true;}
        return false;
    }
    /// <summary>
    /// Produces four fixed keys plus one m key per mode register, the exact count that Deserialize
    /// checks.
    /// </summary>
    public object Serialize(DesktopFanState s){var r=new Dictionary<string,object>{{"schema",1},{"family",Family},{"index",Index},{"command",(int)s.Command}};for(int i=0;i<Masks.Length;i++)r.Add("m"+i,(int)s.Modes[i]);return r;}
    /// <summary>
    /// The value must be a boxed int between 0 and max; anything else throws InvalidDataException.
    /// </summary>
    private static int Int(Dictionary<string,object> d,string key,int max){object v;if(!d.TryGetValue(key,out v)||!(v is int)||(int)v<0||(int)v>max)throw new InvalidDataException("Diário nativo inválido.");return (int)v;}
    public DesktopFanState Deserialize(object data){
        // Rejects a journal with a different key count, schema, family or index, so a record from
        // another channel cannot be restored here.
        var d=data as Dictionary<string,object>;if(d==null||d.Count!=4+Masks.Length||Int(d,"schema",1)!=1||!object.Equals(d["family"],Family)||Int(d,"index",3)!=Index)throw new InvalidDataException("Diário de outro controlador/canal.");
        var s=new DesktopFanState{Command=(byte)Int(d,"command",255),Modes=new byte[Masks.Length]};
        // Mode bits outside this channel's mask are rejected, so a restore never touches another
        // channel's bits.
        for(int i=0;i<Masks.Length;i++){s.Modes[i]=(byte)Int(d,"m"+i,255);if((s.Modes[i]&~Masks[i])!=0)throw new InvalidDataException("Diário contém bits de outro canal.");}
        return s;
    }
}
/// <summary>
/// Holds the last confirmed state. Check compares a fresh read against it, so any outside change
/// between Sample and Set or Restore aborts the call before anything is written.
/// </summary>
internal class DesktopFanEngine {
    public readonly DesktopFanLayout Layout;
    private readonly IDesktopFanBus bus;
    private DesktopFanState last;
    public DesktopFanEngine(DesktopFanLayout layout,IDesktopFanBus bus){Layout=layout;this.bus=bus;}
    public DesktopFanState Read() {
        var l=Layout;var s=new DesktopFanState{Command=bus.Read(l.CommandAddress),Modes=new byte[l.Masks.Length]};
        // On Fintek chips, a set bit 1<<(2*index) (0x04 for index 1) is rejected. Otherwise only
        // the masked bits are kept.
        for(int i=0;i<s.Modes.Length;i++){var value=bus.Read(l.ModeAddresses[i]);if(l.Fintek&&(value&(1<<2*l.Index))!=0)throw new IOException("Controle Fintek por RPM não qualificado.");s.Modes[i]=(byte)(value&l.Masks[i]);}
        return s;
    }
    /// <summary>
    /// Returns a copy, so callers cannot alter the snapshot that Check relies on.
    /// </summary>
    public DesktopFanState Sample(){last=Read();return last.Copy();}
    private void Check(){if(last==null||!Layout.Same(last,Read()))throw new IOException("Controle alterado externamente.");}
    private void Modes(DesktopFanState target){
        // Read-modify-write keeps the bits outside the mask, writes only when the byte would
        // change, and rechecks the Fintek bit before each write.
        for(int i=0;i<target.Modes.Length;i++){byte r=bus.Read(Layout.ModeAddresses[i]);if(Layout.Fintek&&(r&(1<<2*Layout.Index))!=0)throw new IOException("Modo Fintek alterado externamente.");byte n=(byte)((r&~Layout.Masks[i])|target.Modes[i]);if(r!=n)bus.Write(Layout.ModeAddresses[i],n);}
    }
    public void Set(DesktopFanState original,byte command){
        // The order is check, command, then modes. last is updated only after confirmation, so
        // after a failed confirmation Check keeps throwing until the next Sample.
        var t=Layout.ManualState(original,command);Check();bus.Write(Layout.CommandAddress,command);Modes(t);
        var n=Read();if(!Layout.Same(n,t))throw new IOException("Comando do cooler não confirmado.");last=n;
    }
    public void Restore(DesktopFanState original){
        // The reverse of Set: modes first and then the command, matching RestorePrefixes.
        Check();Modes(original);bus.Write(Layout.CommandAddress,original.Command);
        var n=Read();if(!Layout.Same(n,original))throw new IOException("Restauração não confirmada.");last=n;
    }
}
/// <summary>
/// Holds the host-wide system-fan mutex for the inner Acer channel's lifetime and refuses calls
/// from any thread but the creator.
/// </summary>
internal sealed class ExclusiveAcerFanChannel : IAcerFanModeChannel, IDisposable {
    private readonly IAcerFanModeChannel inner;private readonly Mutex mutex;private readonly int owner;private bool disposed;
    private ExclusiveAcerFanChannel(IAcerFanModeChannel inner,Mutex mutex){this.inner=inner;this.mutex=mutex;owner=Thread.CurrentThread.ManagedThreadId;}
    internal static string MutexName(string host){
        // The host must be exactly 64 hex digits. Upper-casing maps case variants to one mutex
        // name.
        if(!System.Text.RegularExpressions.Regex.IsMatch(host??"",@"\A[0-9A-Fa-f]{64}\z"))throw new InvalidOperationException("Invalid Acer exclusive host.");
        return @"Global\ThermoSafeguard_SystemFans_v1_"+host.ToUpperInvariant();
    }
    public static IAcerFanModeChannel Acquire(string host,Func<IAcerFanModeChannel> factory){
        if(factory==null)throw new ArgumentNullException("factory");var mutex=new Mutex(false,MutexName(host));bool owned=false;IAcerFanModeChannel channel=null;
        try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new InvalidOperationException("Another system-fan owner is active.");
            // The factory runs only after the mutex is held, and its channel must report the
            // expected protocol kind and a target id of the expected shape.
            channel=factory();if(channel==null||channel.ProtocolKind!="ACER_GAMING_FAN_MODE_PAIR_V1"||!System.Text.RegularExpressions.Regex.IsMatch(channel.TargetId??"",@"\Aacer-gaming-fan-modes-v1:[0-9A-Fa-f]{64}\z"))throw new InvalidOperationException("Unqualified exclusive Acer endpoint.");
            return new ExclusiveAcerFanChannel(channel,mutex);
        }catch{try{if(channel!=null)channel.Dispose();}finally{if(owned)mutex.ReleaseMutex();mutex.Dispose();}throw;}
    }
    /// <summary>
    /// The thread is checked before disposal, so a foreign thread gets InvalidOperationException
    /// even after Dispose.
    /// </summary>
    private void Check(){if(owner!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("Acer endpoint accessed outside its owner thread.");if(disposed)throw new ObjectDisposedException("ExclusiveAcerFanChannel");}
    public string TargetId{get{Check();return inner.TargetId;}}
    public string ProtocolKind{get{Check();return inner.ProtocolKind;}}
    public AcerModeState ReadModes(){Check();return inner.ReadModes();}
    public void SetModesChecked(AcerModeState expected,byte mask,byte? cpu,byte? gpu,Action persist,Action admit){
        Check();inner.SetModesChecked(expected,mask,cpu,gpu,persist,admit);
    }
    /// <summary>
    /// Check runs first, so only the owner thread can dispose. The mutex is released even if the
    /// inner Dispose throws.
    /// </summary>
    public void Dispose(){if(disposed)return;Check();disposed=true;try{inner.Dispose();}finally{mutex.ReleaseMutex();mutex.Dispose();}}
}
/// <summary>
/// Uses the same mutex name as the Acer channel, so a CPU fan backend and an Acer system-fan
/// backend on one host exclude each other.
/// </summary>
internal class ExclusiveCpuFanChannel : ICpuFanChannel, IFanChannelIdentity, IDisposable {
    protected readonly ICpuFanChannel inner;private readonly Mutex mutex;private readonly int owner;private bool disposed;
    protected ExclusiveCpuFanChannel(ICpuFanChannel inner,Mutex mutex){this.inner=inner;this.mutex=mutex;owner=Thread.CurrentThread.ManagedThreadId;}
    public static ICpuFanChannel Acquire(string host,string state,Func<ICpuFanChannel> opener){
        if(opener==null)throw new ArgumentNullException("opener");var mutex=new Mutex(false,ExclusiveAcerFanChannel.MutexName(host));bool owned=false;ICpuFanChannel channel=null;
        try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
            if(!owned)throw new InvalidOperationException("Another fan backend is already active.");
            // The recovery inventory is checked only after the mutex is held and before the opener
            // runs.
            FanRecoveryInventory.Check(state,host,FanBackendScope.Cpu);
            // The opened channel must expose a non-empty identity of at most 512 characters.
            channel=opener();var id=channel as IFanChannelIdentity;if(id==null||String.IsNullOrEmpty(id.TargetId)||id.TargetId.Length>512)throw new InvalidOperationException("CPU fan channel identity unqualified.");
            // NativeChannel is chosen when the inner channel supports native state, so the wrapper
            // also exposes IFanNativeState.
            return (channel is IFanNativeState)?new NativeChannel(channel,mutex):new ExclusiveCpuFanChannel(channel,mutex);
        }catch{try{var d=channel as IDisposable;if(d!=null)d.Dispose();}finally{if(owned)mutex.ReleaseMutex();mutex.Dispose();}throw;}
    }
    protected void Check(){if(Thread.CurrentThread.ManagedThreadId!=owner)throw new InvalidOperationException("CPU fan channel accessed outside owner.");if(disposed)throw new ObjectDisposedException("ExclusiveCpuFanChannel");}
    public string TargetId{get{Check();return ((IFanChannelIdentity)inner).TargetId;}}
    public FanRegisters Read(){Check();return inner.Read();}
    public void Maximum(FanRegisters original){Check();inner.Maximum(original);}
    public void SetDuty(FanRegisters original,byte command){Check();inner.SetDuty(original,command);}
    public void Restore(FanRegisters original){Check();inner.Restore(original);}
    public void Forget(){Check();inner.Forget();}
    public void Dispose(){if(disposed)return;Check();disposed=true;try{var d=inner as IDisposable;if(d!=null)d.Dispose();}finally{mutex.ReleaseMutex();mutex.Dispose();}}
    private sealed class NativeChannel:ExclusiveCpuFanChannel,IFanNativeState{
        public NativeChannel(ICpuFanChannel inner,Mutex mutex):base(inner,mutex){}
        /// <summary>
        /// Every native call goes through Check, which keeps the same thread and disposal rules.
        /// </summary>
        private IFanNativeState Native{get{Check();return (IFanNativeState)inner;}}
        public byte Canonical(byte value){return Native.Canonical(value);}
        public object SerializeOriginal(FanRegisters original){return Native.SerializeOriginal(original);}
        public FanRegisters DeserializeOriginal(FanRegisters original,object data){return Native.DeserializeOriginal(original,data);}
        public bool Owns(FanRegisters original,FanRegisters current,byte applied,byte previous,string phase){return Native.Owns(original,current,applied,previous,phase);}
    }
}
internal static class FanBackendOwnership {
    public static ICpuFanChannel OpenCpu(string state,Func<ICpuFanChannel> opener){return ExclusiveCpuFanChannel.Acquire(FanPlatformIdentity.ReadHost(),state,opener);}
}
/// <summary>
/// Spaces out availability attempts. Once Ready it stays true, and once Stopped it stays false.
/// </summary>
internal class FanAvailabilityRetry {
    private double next,last=double.NaN;private int failures;
    public bool Ready{get;private set;}
    public bool Stopped{get;private set;}
    public int Attempts{get;private set;}
    public bool Probe(double now,Func<bool> attempt){
        if(Stopped)return false;if(Ready)return true;
        // A time that is NaN, infinite or negative never triggers an attempt.
        if(double.IsNaN(now)||double.IsInfinity(now)||now<0)return false;
        // If the clock goes backwards, the schedule restarts 2 units after the new time without an
        // attempt.
        if(!double.IsNaN(last)&&now<last){last=now;next=now+2;return false;}
        last=now;if(now<next)return false;
        // Delays after successive attempts are 2, 5, 15 and then 60 for good. Starting at 0: an
        // attempt at 0 sets next to 2, an attempt at 2 sets next to 7, and one at 7 sets next to
        // 22.
        failures=Math.Min(4,failures+1);next=now+(failures==1?2:failures==2?5:failures==3?15:60);
        // An exception from the attempt stops all further probing and is rethrown.
        Attempts+=1;try{Ready=attempt();return Ready;}catch{Stopped=true;throw;}
    }
    public void Stop(){Stopped=true;}
}
internal sealed class FanBackendPlan{
    public readonly FanBackendScope Scope;public readonly string Host;public readonly string Manufacturer;
    public FanBackendPlan(FanBackendScope scope,string host,string manufacturer){
        // Called only to validate the host, and throws for anything but 64 hex digits.
        ExclusiveAcerFanChannel.MutexName(host);
        if(!Enum.IsDefined(typeof(FanBackendScope),scope))throw new ArgumentException("Unknown fan backend.");
        Scope=scope;Host=host;Manufacturer=manufacturer;
    }
}
