/*
 * Picks a fan-control backend and drives it once per Tick, falling back to direct CPU_FAN control
 * through CpuFanBoost when no other backend is chosen. With a selector, the first Tick that sees a
 * plan builds the Desktop, Acer or system backend, and later Ticks hand over to it. Otherwise the
 * CPU channel is opened lazily through FanAvailabilityRetry, and each Tick reloads config.json,
 * derives a temperature guard and passes the settings to CpuFanBoost. Dispose stops discovery,
 * releases every backend and restores the fan before the channel is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

internal class CoolerControl : IDisposable {
    [DllImport("kernel32.dll")] internal static extern ulong GetTickCount64();
    /// <summary>
    /// Reads a numeric setting through its invariant-culture string form and falls back on a
    /// missing key, a parse failure, NaN, infinity or a value outside [min,max]; for example,
    /// fan_smooth_min_percent 65 gives 70, not a clamped value.
    /// </summary>
    private static double Number(Dictionary<string,object> c,string key,double fallback,double min,double max){
        object raw; double v;
        if(c.TryGetValue(key,out raw)&&double.TryParse(Convert.ToString(raw,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v)&&!double.IsNaN(v)&&!double.IsInfinity(v)&&v>=min&&v<=max)return v;
        return fallback;
    }
    private ICpuFanChannel bridge;
    private CpuFanBoost boost;
    private SystemFanControl systemFans;
    private AcerFanControl acerFans;
    private DesktopFanGroupControl desktopFans;
    private readonly Func<FanBackendPlan,DesktopFanGroupControl> desktopFactory;
    private string error="";
    private readonly FanBackendSelector selector;
    private readonly Func<FanBackendPlan,AcerFanControl> acerFactory;
    private readonly Func<FanBackendPlan,SystemFanControl> systemFactory;
    /// <summary>
    /// Set on the first Tick that gets a plan, so backend selection happens once even if the
    /// factory call fails.
    /// </summary>
    private bool backendSelected;
    private readonly Func<ICpuFanChannel> opener;
    private readonly Func<double> clock;
    private readonly string state;
    private readonly Action<string,object> atomic;
    /// <summary>
    /// Defaults match the fallbacks in Number and stay in force until a config read succeeds.
    /// </summary>
    private string requested="STANDARD"; private double low=60,high=85,floor=70,dwell=5,down=2,critical=100; private bool disposed;
    /// <summary>
    /// Retries TryInitialize through Probe until it succeeds or Stop is called; every non-CPU
    /// backend path calls Stop so the CPU channel is never opened beside it.
    /// </summary>
    private readonly FanAvailabilityRetry discovery=new FanAvailabilityRetry();
    public CoolerControl(Func<ICpuFanChannel> opener,string state,Action<string,object> atomic,Func<double> clock):this(opener,state,atomic,clock,false,false){}
    public CoolerControl(Func<ICpuFanChannel> opener,string state,Action<string,object> atomic,Func<double> clock,FanBackendSelector selector,Func<FanBackendPlan,AcerFanControl> acerFactory,Func<FanBackendPlan,SystemFanControl> systemFactory):this(opener,state,atomic,clock,selector,acerFactory,systemFactory,null){}
    /// <summary>
    /// Defers all hardware opening to Tick; desktopFactory may be null and only fails once a
    /// Desktop plan is chosen.
    /// </summary>
    public CoolerControl(Func<ICpuFanChannel> opener,string state,Action<string,object> atomic,Func<double> clock,FanBackendSelector selector,Func<FanBackendPlan,AcerFanControl> acerFactory,Func<FanBackendPlan,SystemFanControl> systemFactory,Func<FanBackendPlan,DesktopFanGroupControl> desktopFactory):this(opener,state,atomic,clock,false,true){
        this.desktopFactory=desktopFactory;
        if(selector==null||acerFactory==null||systemFactory==null)throw new ArgumentNullException();
        this.selector=selector;this.acerFactory=acerFactory;this.systemFactory=systemFactory;
    }
    /// <summary>
    /// With deferred set, only the fields are stored; otherwise the CPU channel is probed right
    /// away.
    /// </summary>
    private CoolerControl(Func<ICpuFanChannel> opener,string state,Action<string,object> atomic,Func<double> clock,bool firmware,bool deferred=false){
        this.opener=opener;
        this.clock=clock;
        this.state=state;
        this.atomic=atomic;
        if(deferred)return;
        if(firmware){ discovery.Stop(); systemFans=new SystemFanControl(state,atomic,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0-clock(),()=>SystemFanControl.OpenLocal(state)); }
        else discovery.Probe(clock(),TryInitialize);
    }
    private static void DisposeChannel(ICpuFanChannel channel){ IDisposable d=channel as IDisposable; if(d!=null)d.Dispose(); }
    /// <summary>
    /// Opens the channel, loads any journal left from an earlier run and builds CpuFanBoost, which
    /// may restore a fan this process left taken over. It returns false to the retry loop on
    /// failure.
    /// </summary>
    private bool TryInitialize(){
        ICpuFanChannel attempt=null;
        try {
            attempt=opener();
            // A null channel leaves discovery running, so a later Probe tries again.
            if(attempt==null) throw new InvalidOperationException("Controle do CPU_FAN ainda indisponível.");
            string path=Path.Combine(state,"cooler-control.json");
            Dictionary<string,object> journal=null;
            if(File.Exists(path)){
                // A journal over 16384 bytes is refused; the resulting failure disposes the
                // channel and stops discovery for good.
                if(new FileInfo(path).Length>16384)throw new IOException("Diário excessivo.");
                journal=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
            }
            double now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0;
            // Wall-clock seconds minus clock() gives a boot reference that CpuFanBoost compares
            // with the journaled one, within 10 seconds.
            var candidate=new CpuFanBoost(attempt,document=>atomic(path,document),journal,now-clock());
            bridge=attempt;
            boost=candidate;
            error="";
            return true;
        } catch(Exception e){
            error=e.GetBaseException().Message;
            if(attempt!=null) {
                // Once a channel was opened but setup failed, retries end so a half-set-up channel
                // is not reopened on each Tick.
                try { DisposeChannel(attempt); } finally { discovery.Stop(); }
            }
            return false;
        }
    }
    /// <summary>
    /// Returns an anonymous status object. The selected backend owns the whole Tick; only the CPU
    /// path reads config and temperatures.
    /// </summary>
    public object Tick(string app,double at,double? temperature,double sampledAt,double? reference){
        if(disposed) return new{supported=false,active=false,owned=false,mode="STOPPED",at=at,critical_action="NONE"};
        if(selector!=null&&!backendSelected){
            FanBackendPlan plan=selector.Current;
            if(plan==null) return new{supported=false,active=false,owned=false,engaged=false,mode=selector.Ended?"UNAVAILABLE":"DISCOVERING",error=selector.Error,at=at,critical_action="NONE"};
            // Marked before the factory runs so a throwing factory leaves no backend and is not
            // retried; a Cpu plan keeps discovery running for the CPU path.
            backendSelected=true;
            selector.Dispose();
            try {
                if(plan.Scope==FanBackendScope.Acer){ discovery.Stop(); acerFans=acerFactory(plan); }
                else if(plan.Scope==FanBackendScope.Desktop){ discovery.Stop(); if(desktopFactory==null)throw new InvalidOperationException("Native group factory missing."); desktopFans=desktopFactory(plan); }
                else if(plan.Scope!=FanBackendScope.Cpu){ discovery.Stop(); systemFans=systemFactory(plan); }
            } catch(Exception e) { discovery.Stop(); error=e.GetBaseException().Message; }
        }
        if(desktopFans!=null) return desktopFans.Tick(app,at);
        if(acerFans!=null) return acerFans.Tick(app,at);
        if(systemFans!=null)return systemFans.Tick(app,at);
        try {
            string path=Path.Combine(app,"config.json");
            // A missing file throws from Length and a file of 16384 bytes or more is skipped;
            // either way the previous settings stay.
            if(new FileInfo(path).Length < 16384){
                var c=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
                bool confirmed=c.ContainsKey("cpu_fan_confirmed")&&Equals(c["cpu_fan_confirmed"],true);
                // cpu_fan_mode wins over the older cooler_boost flag. An invalid mode throws
                // before any field changes, so the whole config is ignored for that Tick.
                string requested=c.ContainsKey("cpu_fan_mode")?Convert.ToString(c["cpu_fan_mode"]):c.ContainsKey("cooler_boost")&&Equals(c["cooler_boost"],true)?"BOOSTER":"STANDARD";
                if(requested!="BOOSTER"&&requested!="SMOOTHED"&&requested!="STANDARD")throw new IOException("Modo inválido.");
                // Without cpu_fan_confirmed set to true, the mode is forced to STANDARD, yet the
                // smoothing limits are still loaded.
                this.requested=confirmed?requested:"STANDARD";
                low=Number(c,"fan_smooth_low_c",60,40,100);high=Number(c,"fan_smooth_high_c",85,45,110);floor=Number(c,"fan_smooth_min_percent",70,70,100);dwell=Number(c,"fan_smooth_hold_seconds",5,3,30);down=Number(c,"fan_smooth_down_percent_second",2,0.5,5);critical=Number(c,"temperature_critical_c",100,55,120);
            }
        } catch {}
        if(boost==null) discovery.Probe(clock(),TryInitialize);
        if(boost==null) return new{supported=false,active=requested!="STANDARD",owned=false,engaged=false,mode="UNAVAILABLE",error=error,at=at,critical_action="NONE"};
        // A reference in [50,125] can only lower the guard: critical 100 and reference 90 give 90,
        // while reference 130 is ignored and 100 is used.
        double guard=reference.HasValue&&reference.Value>=50.0&&reference.Value<=125.0?Math.Min(critical,reference.Value):critical;
        boost.Tick(requested,clock(),temperature,at-sampledAt,guard,low,high,floor,dwell,down);
        return boost.Status(at,requested);
    }
    /// <summary>
    /// True when no desktop group exists or the group reports its hardware safe to close.
    /// </summary>
    public bool HardwareOwnerReleased { get { return desktopFans == null || desktopFans.SafeToCloseHardware; } }
    /// <summary>
    /// Idempotent. The boost is closed before the channel is disposed because restoring the
    /// original registers needs the channel still open.
    /// </summary>
    public void Dispose(){ if(disposed)return; disposed=true; discovery.Stop(); if(desktopFans!=null)desktopFans.Dispose(); if(selector!=null)selector.Dispose(); if(acerFans!=null)acerFans.Dispose(); if(systemFans!=null)systemFans.Dispose(); if(boost!=null)boost.Close(); if(bridge!=null)DisposeChannel(bridge); }
}
