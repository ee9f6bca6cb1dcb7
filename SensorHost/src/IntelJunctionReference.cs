/*
 * Reads Intel CPU thermal model-specific registers through a PawnIO MSR module, which it takes by
 * reflection from a private field of LibreHardwareMonitor's CPU object, and decodes them into
 * dictionaries. IntelThermal handles only family 6 model 0x3C. It reads the target (0x1A2) and
 * core status (0x19C) registers on each of up to eight CPUID entries, then the package status
 * (0x1B1) on the first entry, which it pairs with the first target. IntelJunctionReference reads
 * only the target register, for models in a fixed set. Both stamp results with Unix epoch seconds
 * and fall back to results with no decoded values when reading fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.PawnIo;

internal static class IntelThermal {
    /// <summary>
    /// tjmax comes from bits 16–23 and distance from bits 16–22, and temperature is tjmax −
    /// distance. For example, target 0x00640000 gives tjmax 100, and status 0x88250000 has the top
    /// bit set with distance 0x25 (37), giving 63 °C. Flag bits 0–1 are reported whenever status
    /// was read, but bits 2–5 only for cores.
    /// </summary>
    public static Dictionary<string,object> Decode(uint target, uint status, bool targetRead, bool statusRead, string name, bool package, double at) {
        int tjmax=(int)(target>>16)&0xFF, distance=(int)(status>>16)&0x7F;
        // A target counts only from 50 to 125 °C. A core status counts only when its top bit
        // (reading valid) is set; the package status has no such bit, so it counts once read.
        bool validTarget=targetRead && tjmax>=50 && tjmax<=125, valid=statusRead&&(package||(status&0x80000000)!=0);
        return new Dictionary<string,object> {
            {"name",name},{"sampled_at",at},{"scope",package?"package":"core"},
            {"target_read_success",targetRead},{"status_read_success",statusRead},{"valid_temperature",valid},
            {"target_raw",targetRead?(object)("0x"+target.ToString("X8")):null},
            {"status_raw",statusRead?(object)("0x"+status.ToString("X8")):null},
            {"tjmax_c",validTarget?(object)tjmax:null},{"distance_c",valid?(object)distance:null},
            {"temperature_c",valid && validTarget?(object)(tjmax-distance):null},
            {"at_limit",valid && validTarget?(object)(distance==0):null},
            {"thermal_active",statusRead?(object)((status&0x00000001)!=0):null},
            {"thermal_event_latched",statusRead?(object)((status&0x00000002)!=0):null},
            {"external_prochot_active",statusRead && !package?(object)((status&0x00000004)!=0):null},
            {"external_prochot_latched",statusRead && !package?(object)((status&0x00000008)!=0):null},
            {"critical_temperature_active",statusRead && !package?(object)((status&0x00000010)!=0):null},
            {"critical_temperature_latched",statusRead && !package?(object)((status&0x00000020)!=0):null},
        };
    }
    public static object Read(IHardware hardware) {
        double at=Epoch(); GenericCpu cpu=hardware as GenericCpu;
        // Any other CPU returns NOT_SUPPORTED without touching the hardware.
        if (cpu==null || cpu.CpuId.Length==0 || cpu.CpuId[0].Length==0 || cpu.CpuId[0][0].Family!=6 || cpu.CpuId[0][0].Model!=0x3C)
            return new { schema=1, capability_status="NOT_SUPPORTED", sampled_at=at, raw_available=true, unit="°C", message_en="Raw DTS decoder verified only for Haswell desktop CPUID06_3C." };
        try {
            // Gets the MSR module from LibreHardwareMonitor's private field. A missing field or a
            // different type ends in the UNAVAILABLE result.
            FieldInfo f=hardware.GetType().GetField("_pawnModule", BindingFlags.Instance|BindingFlags.NonPublic); IntelMsr msr=f==null?null:f.GetValue(hardware) as IntelMsr;
            if(msr==null) throw new InvalidOperationException("LHM IntelMSR module unavailable.");
            var sensors=new List<Dictionary<string,object>>(); int count=Math.Min(8,cpu.CpuId.Length); uint pkgTarget=0; bool pkgTargetOk=false;
            // Each entry is read on the affinity of its first thread. The first entry's target is
            // kept for the package sensor, and each sensor gets its own timestamp.
            for(int i=0;i<count;i++){uint t=0,s=0,x;bool targetOk=msr.ReadMsr(0x1A2,out t,out x,cpu.CpuId[i][0].Affinity),statusOk=msr.ReadMsr(0x19C,out s,out x,cpu.CpuId[i][0].Affinity);if(i==0){pkgTarget=t;pkgTargetOk=targetOk;}sensors.Add(Decode(t,s,targetOk,statusOk,"CPU Core #"+(i+1),false,Epoch()));}
            uint pkgStatus=0,px; bool pkgStatusOk=msr.ReadMsr(0x1B1,out pkgStatus,out px,cpu.CpuId[0][0].Affinity); sensors.Add(Decode(pkgTarget,pkgStatus,pkgTargetOk,pkgStatusOk,"CPU Package",true,Epoch()));
            // READ needs a temperature from every sensor, PARTIAL needs at least one, and
            // UNAVAILABLE means none.
            bool supported=true,any=false; foreach(var s in sensors){bool ok=s["temperature_c"]!=null;supported&=ok;any|=ok;}
            // truncated reports that CPUID entries beyond the first eight were not read.
            return new { schema=1, capability_status=supported?"READ":(any?"PARTIAL":"UNAVAILABLE"), sampled_at=Epoch(), raw_available=true, unit="°C", provenance="Intel Haswell DTS / MSR0x1A2,0x19C,0x1B1 / existing LHM0.9.6 PawnIO reader", temperature_semantics="temperature_c = tjmax_c - distance_c; unsigned DTS cannot quantify above TjMax", current_state_semantics="Latched bits mean since CPU reset or an external software clear; this monitor never clears them. Not an event time or current state.", family=6, cpuid_model=0x3C, sensors=sensors, decoded_sensor_count=sensors.Count, truncated=cpu.CpuId.Length>8 };
        } catch(Exception ex) { return new { schema=1, capability_status="UNAVAILABLE", sampled_at=at, raw_available=true, unit="°C", message_en=ex.GetType().Name+": "+ex.Message }; }
    }
    private static double Epoch(){return (DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;}
}
internal static class IntelJunctionReference {
    /// <summary>
    /// CPUID model numbers accepted here, always together with family 6.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<int> Models = new System.Collections.Generic.HashSet<int>{0x1A,0x1E,0x1F,0x25,0x2C,0x2E,0x2F,0x2A,0x2D,0x3A,0x3E,0x3C,0x3F,0x45,0x46,0x3D,0x47,0x4F,0x56,0x36,0x37,0x4A,0x4D,0x5A,0x5D,0x4E,0x5E,0x55,0x4C,0x8E,0x9E,0x5C,0x5F,0x7A,0x66,0x7D,0x7E,0x6A,0x6C,0xA5,0xA6,0x86,0x8C,0x8D,0x97,0x9A,0xBE,0xB7,0xBA,0xBF,0xAC,0xAA,0x9C,0xA7,0xC5,0xC6,0xBD,0x8F,0x96};
    /// <summary>
    /// Unlike IntelThermal, target_read_success is true only when the family, model, read and
    /// 50–125 range checks all pass. target_raw appears whenever the read succeeded. For example,
    /// raw 0x00640000 gives limit 100.
    /// </summary>
    internal static object Decode(string model,int family,int cpuid,uint raw,bool success,double at){int value=(int)((raw>>16)&0xFF);bool ok=family==6 && Models.Contains(cpuid) && success && value>=50 && value<=125;return new System.Collections.Generic.Dictionary<string,object>{{"schema",1},{"model",model},{"family",family},{"cpuid_model",cpuid},{"read_only",true},{"source","MSR_TEMPERATURE_TARGET"},{"sampled_at",at},{"target_read_success",ok},{"target_raw",success?(object)("0x"+raw.ToString("X8")):null},{"limit_c",ok?(object)value:null}};}
    /// <summary>
    /// Returns null unless the exact runtime type is IntelCpu with a listed family 6 model. A
    /// missing module or failed read, and any exception, yield a result with no limit; after an
    /// exception the raw value is 0.
    /// </summary>
    internal static object Read(IHardware hardware){var c=hardware as LibreHardwareMonitor.Hardware.Cpu.GenericCpu;if(c==null||hardware.GetType().FullName!="LibreHardwareMonitor.Hardware.Cpu.IntelCpu"||c.CpuId.Length==0||c.CpuId[0].Length==0)return null;var id=c.CpuId[0][0];if(id.Family!=6||!Models.Contains((int)id.Model))return null;try{var f=hardware.GetType().GetField("_pawnModule",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);var module=f==null?null:f.GetValue(hardware) as IntelMsr;uint lo=0,hi=0;bool ok=module!=null&&module.ReadMsr(0x1A2,out lo,out hi,id.Affinity);return Decode(hardware.Name,(int)id.Family,(int)id.Model,lo,ok,Epoch());}catch{return Decode(hardware.Name,(int)id.Family,(int)id.Model,0,false,Epoch());}}
    /// <summary>
    /// Fractional seconds since 1970-01-01 UTC.
    /// </summary>
    private static double Epoch(){return (System.DateTime.UtcNow-new System.DateTime(1970,1,1,0,0,0,System.DateTimeKind.Utc)).TotalSeconds;}
}
