/*
 * Finds CPU fan channels on Super I/O controllers exposed through LibreHardwareMonitor and wraps
 * the chosen one in a chip-specific bridge. Open calls Find, which goes through Collect. Collect
 * checks the loaded library file's SHA-256, reads the machine GUID and the single baseboard record
 * to build a board key, then hands the flattened hardware tree to CollectHardware. CollectHardware
 * reflects into private library fields to identify the chip, resolves control/fan role pairs,
 * validates each control for its chip family, and records every matching pair under a
 * "controlId|fanId" key. FanHeaderRoles turns header names into role keys and keeps only
 * unambiguous one-to-one pairings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Management;
using LibreHardwareMonitor.Hardware;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
internal static class FanDeviceDiscovery {
    /// <summary>
    /// Covers static and instance members, public and non-public, so reflection can reach private
    /// library fields such as _superIO and _controls.
    /// </summary>
    const BindingFlags Flags = BindingFlags.Instance| BindingFlags.Static| BindingFlags.Public|BindingFlags.NonPublic;
    /// <summary>
    /// Yields depth-first in pre-order: each node comes before its sub-hardware, recursively, so
    /// nested controllers are also seen.
    /// </summary>
    static IEnumerable<IHardware> Flatten(IHardware h)
    {
        yield return h;
        foreach (var s in h.SubHardware)
            foreach (var child in Flatten(s)) yield return child;
    }
    /// <summary>
    /// Matches by full type-name string, not by a type reference.
    /// </summary>
    public static bool HasSuperIO(Computer computer)
    {
        return computer.Hardware.SelectMany(Flatten).Any(h=>
            h.GetType().FullName=="LibreHardwareMonitor.Hardware.Motherboard.SuperIOHardware");
    }
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters; BitConverter gives
    /// "AB-CD-…" and the dashes are stripped.
    /// </summary>
    public static string Digest(string value)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(
                Encoding.UTF8.GetBytes(value))).Replace("-","");
    }
    /// <summary>
    /// Picks the bridge from the chosen device's chip. Chips in WinbondFamilies or FintekFamilies
    /// get DesktopFanBridge, chips outside IteFamilies get CpuFanBridge, and the rest get
    /// IteFanBridge.
    /// </summary>
    public static ICpuFanChannel Open(Computer computer)
    {
        var device=Find(computer);
        if (FanRecognition.WinbondFamilies.Contains(
                device.Evidence.Chip)||
            FanRecognition.FintekFamilies.Contains(
                device.Evidence.Chip))
            return new DesktopFanBridge(device);
        if (!FanRecognition.IteFamilies.Contains(device.Evidence.Chip))
            return new CpuFanBridge(device);
        return new IteFanBridge(device);
    }
    /// <summary>
    /// True only when exactly one declared (unsampled) channel passes QualifiedMetadata; zero or
    /// several both give false.
    /// </summary>
    public static bool HasQualifiedCpuMetadata(Computer computer)
    {
        if (!HasSuperIO(computer)) return false;
        return Collect(computer,false).Values.Count(d=>
            FanRecognition.QualifiedMetadata(d.Evidence))==1;
    }
    /// <summary>
    /// Samples live sensors and lets FanRecognition.Select choose one evidence. The lookup key is
    /// built the same way as in CollectHardware, so the two must stay in step.
    /// </summary>
    public static FanDevice Find(Computer computer)
    {
        var channels=Collect(computer,true);
        var evidence=FanRecognition.Select(
            channels.Values.Select(d=>d.Evidence));
        return channels[evidence.ControlId+"|"+evidence.FanId];
    }
    static Dictionary<string,FanDevice> Collect(Computer computer, bool sample)
    {
        return Collect(computer,sample,false);
    }
    internal static Dictionary<string,FanDevice>
    CollectHeaders(Computer computer, bool sample)
    {
        return Collect(computer,sample,true);
    }
    /// <summary>
    /// Does the identity checks before any hardware is walked; each failed check throws
    /// InvalidOperationException instead of returning an empty result.
    /// </summary>
    static Dictionary<string,FanDevice> Collect(
        Computer computer, bool sample, bool headers)
    {
        // Hashes the assembly file that contains Computer; any difference from the fixed digest
        // stops collection.
        using (var sha=SHA256.Create())
        using (var library=File.OpenRead(typeof(Computer).Assembly.Location))
            if (BitConverter.ToString(sha.ComputeHash(library)).Replace("-","")!=
                "6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0")
                throw new InvalidOperationException(
                    "Biblioteca de controle não validada.");
        Guid machine;
        // A missing Cryptography key or a MachineGuid that is not a GUID aborts.
        using (var key=Registry.LocalMachine.OpenSubKey(
            "SOFTWARE\\Microsoft\\Cryptography"))
            if (key==null||!Guid.TryParse(Convert.ToString(
                key.GetValue("MachineGuid")),out machine))
                throw new InvalidOperationException(
                    "Identidade local do controlador não disponível.");
        // Local cimv2 query with a two-second timeout and no extra privileges.
        var scope=new ManagementScope("\\\\.\\root\\cimv2");
        scope.Options.Timeout=TimeSpan.FromSeconds(2);
        scope.Options.EnablePrivileges=false;
        int count=0;
        string manufacturer=null,product=null,version=null,serial=null;
        using (var boards=new ManagementObjectSearcher(scope,
            new ObjectQuery("SELECT Manufacturer,Product,Version,SerialNumber FROM Win32_BaseBoard"),
            new EnumerationOptions{Timeout=TimeSpan.FromSeconds(2),
                ReturnImmediately=true,Rewindable=false,
                EnsureLocatable=true}))
        using (var found=boards.Get())
            foreach (ManagementObject board in found)
                using (board)
                {
                    // Stops on the second record without reading it, so count ends at 2 when there
                    // are several boards. The check below therefore rejects both zero boards and
                    // more than one.
                    if (++count>1) break;
                    // Convert.ToString turns a null property into an empty string, which the
                    // emptiness check then catches. Only manufacturer and product are trimmed;
                    // version and serial are used raw.
                    manufacturer=Convert.ToString(board["Manufacturer"]).Trim();
                    product=Convert.ToString(board["Product"]).Trim();
                    version=Convert.ToString(board["Version"]);
                    serial=Convert.ToString(board["SerialNumber"]);
                }
        if (count!=1) throw new InvalidOperationException(
            "Identidade da placa não confirmada.");
        if (string.IsNullOrEmpty(manufacturer)||
            string.IsNullOrEmpty(product))
            throw new InvalidOperationException(
                "Identidade da placa incompleta.");
        // Exact match on one manufacturer/product pair; it enables the pinned channel below.
        var legacy=manufacturer=="ASUSTeK COMPUTER INC."&&product=="B85M-G";
        // Machine GUID and board fields joined with newlines, then hashed, so the key holds only
        // the digest.
        var boardKey=Digest(machine.ToString("D")+"\n"+manufacturer+"\n"+
            product+"\n"+version+"\n"+serial);
        return CollectHardware(computer.Hardware.SelectMany(Flatten),boardKey,
            legacy,sample,headers);
    }
    /// <summary>
    /// Reads a private sensor list by reflection. The field must be exactly List&lt;Sensor&gt; with
    /// at most 256 entries. Each entry must be exactly Sensor, of the requested kind, owned by this
    /// hardware, with a non-negative unique index and a unique identifier. Any violation throws
    /// rather than skipping the entry.
    /// </summary>
    static ISensor[] DeclaredSensors(IHardware hardware,string fieldName,
        SensorType kind)
    {
        var sensorType=typeof(Computer).Assembly.GetType(
            "LibreHardwareMonitor.Hardware.Sensor",true);
        var field=hardware.GetType().GetField(fieldName,Flags);
        if (field==null||!field.FieldType.IsGenericType||
            field.FieldType.GetGenericTypeDefinition()!=
            typeof(List<>)||field.FieldType.GetGenericArguments()[0]!=
            sensorType)
            throw new InvalidOperationException(
                "Declaração de sensores não validada.");
        var value=field.GetValue(hardware);
        var declared=value as IList;
        // The exact-type comparison rejects subclasses of the declared list type.
        if (value==null||
            value.GetType()!=field.FieldType||
            declared==null||declared.Count>256)
            throw new InvalidOperationException(
                "Declaração de sensores incompleta.");
        var sensors=new List<ISensor>();
        var ids=new HashSet<string>();
        var indices=new HashSet<int>();
        foreach (var item in declared)
        {
            var sensor=item as ISensor;
            if (item==null||item.GetType()!=sensorType||sensor==null||
                sensor.SensorType!=kind||
                !ReferenceEquals(sensor.Hardware,hardware)||
                sensor.Index<0||!indices.Add(sensor.Index)||
                !ids.Add(sensor.Identifier.ToString()))
                throw new InvalidOperationException(
                    "Identidade de sensor não validada.");
            sensors.Add(sensor);
        }
        return sensors.ToArray();
    }
    internal static Dictionary<string,FanDevice> CollectHardware(
        IEnumerable<IHardware> hardware,string boardKey,bool legacy,bool sample)
    {
        return CollectHardware(hardware,boardKey,legacy,sample,false);
    }
    internal static Dictionary<string,FanDevice> CollectHardware(
        IEnumerable<IHardware> hardware,string boardKey,bool legacy,
        bool sample,bool headers)
    {
        var channels=new Dictionary<string, FanDevice>();
        foreach (var controller in hardware)
        {
            // Skips controllers that are not SuperIOHardware, missing the private chip object, or
            // backed by a chip class outside the three handled kinds.
            if (controller.GetType().FullName!=
                "LibreHardwareMonitor.Hardware.Motherboard.SuperIOHardware")
                continue;
            var field=controller.GetType().GetField("_superIO",Flags);
            if (field==null) continue;
            var native=field.GetValue(controller);
            if (native==null) continue;
            // ite marks the IT87XX chip class, desktop marks the W836XX or F718XX classes, and
            // anything else must be Nct677X.
            var ite=native.GetType().FullName==
                "LibreHardwareMonitor.Hardware.Motherboard.Lpc.IT87XX";
            var desktop=native.GetType().FullName==
                "LibreHardwareMonitor.Hardware.Motherboard.Lpc.W836XX"||
                native.GetType().FullName==
                "LibreHardwareMonitor.Hardware.Motherboard.Lpc.F718XX";
            if (!ite&&!desktop&&native.GetType().FullName!=
                "LibreHardwareMonitor.Hardware.Motherboard.Lpc.Nct677X")
                continue;
            var chip=Convert.ToString(native.GetType().GetProperty("Chip")
                .GetValue(native,null));
            if (!FanRecognition.Supported(chip)) continue;
            // Nct677X chips also need the private vendor flag set.
            if (!ite&&!desktop)
            {
                var vendor=(bool)native.GetType().GetField("_isNuvotonVendor",
                    Flags).GetValue(native);
                if (!vendor) continue;
            }
            var board=controller.Parent as
                LibreHardwareMonitor.Hardware.Motherboard.Motherboard;
            // known is true only when the parent is a Motherboard whose model and manufacturer are
            // both not "Unknown".
            var known=board!=null&&
                Convert.ToString(board.Model)!="Unknown"&&
                Convert.ToString(board.Manufacturer)!="Unknown";
            var hardwareId=controller.Identifier.ToString();
            // Applies only to the legacy board and its first NCT6791D controller.
            var pinnedSelection=legacy&&chip=="NCT6791D"&&
                hardwareId=="/lpc/nct6791d/0";
            int hardwareIndex;
            // Index is the last path segment, e.g. "/lpc/nct6791d/0" gives 0; a non-numeric tail
            // skips the controller.
            if (!int.TryParse(hardwareId.Substring(
                hardwareId.LastIndexOf('/')+1),out hardwareIndex))
                continue;
            // Role source in order: header mode starts empty and is filled below; the pinned case
            // uses a single control 1/fan 1 pair; a known parent board uses FanRoleMap; otherwise
            // the list is empty.
            var roles=headers?new List<FanRolePair>():pinnedSelection?
                new List<FanRolePair>{new FanRolePair{ControlIndex=1,
                    FanIndex=1,ControlName="Legacy CPU Fan",
                    FanName="Legacy CPU Fan"}}:board!=null?
                FanRoleMap.PrimaryPairs(native,board.Manufacturer,
                    board.Model,hardwareIndex):new List<FanRolePair>();
            // When sampling, all live sensors are used and filtered by type below; otherwise the
            // validated declared lists are used.
            var controls=sample?controller.Sensors:DeclaredSensors(controller,
                "_controls",SensorType.Control);
            var fans=sample?controller.Sensors:DeclaredSensors(controller,
                "_fans",SensorType.Fan);
            // Header mode replaces roles with pairs derived from the library's board
            // configuration, or with nothing when there is no parent board.
            if (headers)
                roles=board==null?new List<FanRolePair>():
                    FanHeaderRoles.FromPinnedSource(native,board.Manufacturer,
                        board.Model,hardwareIndex)
                    .Select(x=>new FanRolePair{ControlIndex=x.ControlIndex,
                        FanIndex=x.FanIndex,ControlName=x.ControlName,
                        FanName=x.FanName}).ToList();
            foreach (var role in roles)
            {
                // A control counts only when it has a Control object and its index equals the
                // role's control index.
                foreach (var c in controls.Where(x=>
                    x.SensorType==SensorType.Control&&x.Control!=null&&
                    x.Index==role.ControlIndex))
                {
                    var legacyControl=headers?false:pinnedSelection;
                    // A control that fails chip-family validation with InvalidOperationException
                    // or IOException is skipped quietly; other exceptions propagate.
                    try
                    {
                        if (ite) IteFanSupport.Validate(native,chip,
                            c.Index);
                        if (desktop) DesktopFanSupport.Validate(
                            native,chip,c.Index);
                    }
                    catch (InvalidOperationException) { continue; }
                    catch (IOException) { continue; }
                    foreach (var f in fans.Where(x=>
                        x.SensorType==SensorType.Fan&&
                        x.Index==role.FanIndex))
                    {
                        // SourceDefault is true only for an unknown board with a chip in
                        // WinbondFamilies. Rpm is filled only when sampling and the fan reports a
                        // value.
                        var evidence=new FanChannelEvidence{
                            BoardKey=boardKey,Chip=chip,
                            HardwareId=hardwareId,
                            ControlId=c.Identifier.ToString(),
                            FanId=f.Identifier.ToString(),
                            ControlIndex=c.Index,FanIndex=f.Index,
                            ControlName=role.ControlName,
                            FanName=role.FanName,KnownBoard=known,
                            SourceDefault=!known&&
                                FanRecognition.WinbondFamilies.Contains(chip),
                            LegacyPhysicalBoard=legacyControl,
                            Rpm=sample&&f.Value!=null?
                                (double?)f.Value.Value:null};
                        // Dictionary.Add throws on a repeated key, so a control/fan pair reached
                        // twice aborts the whole collection. RoleKey is set only in header mode.
                        channels.Add(evidence.ControlId+"|"+evidence.FanId,new FanDevice{
                                Evidence=evidence,Native=native,
                                Fan=f,
                                RoleKey=headers?
                                    FanHeaderRoles.Key(role.ControlName,
                                        true):null});
                    }
                }
            }
        }
        return channels;
    }
}
/// <summary>
/// Carries either the control half or the fan half of a header; Pair fills both halves plus
/// RoleKey.
/// </summary>
internal sealed class FanHeaderPair {
    public int ControlIndex,FanIndex;
    public string ControlName,FanName,RoleKey;
}
internal static class FanHeaderRoles {
    /// <summary>
    /// Normalizes a header name to a "role:number" key, or null. Example with control=true:
    /// "CPU_Fan-2 PWM Control" becomes "cpu fan 2 pwm control", then "cpu fan 2", then "cpu:2".
    /// With no number the key is ":1", and "high amp fan" gives "high_amp:1". Names that are blank,
    /// longer than 100 characters, or contain pump, water or "/" give null. Numbers outside 1–16,
    /// such as 17, fail the match.
    /// </summary>
    public static string Key(string name,bool control)
    {
        if (string.IsNullOrWhiteSpace(name)||name.Length>100) return null;
        var value=Regex.Replace(
            name.Trim().ToLowerInvariant(),@"[\s_-]+"," ");
        if (control) value=Regex.Replace(
            value,"(?: (?:pwm|dc))? control$","");
        if (value.Contains("pump")||value.Contains("/")||
            value.Contains("water")) return null;
        // Handled separately because "optional" is not in the main pattern.
        if (value=="cpu optional fan") return "cpu_optional:1";
        var match=Regex.Match(value,
    @"^(cpu|system|chassis|auxiliary|mos|vrm|chipset|northbridge|southbridge|pch|high amp|power|extra flow|ez connect)(?: fan)?(?:\s*#?\s*([1-9]|1[0-6]))?$");
        if (!match.Success) return null;
        return match.Groups[1].Value.Replace(' ','_')+":"+
            (match.Groups[2].Success?match.Groups[2].Value:"1");
    }
    /// <summary>
    /// Tries every control/fan combination and keeps those whose role keys are equal and whose
    /// indices fall within the counts. The final filter keeps a candidate only if its role key,
    /// control index and fan index are each unique among candidates; ambiguous ones are all
    /// dropped. For example, two fans both named "CPU Fan" against one "CPU Fan Control" give two
    /// cpu:1 candidates, and neither survives. The result is ordered by control index.
    /// </summary>
    public static List<FanHeaderPair> Pair(
        IEnumerable<FanHeaderPair> controls,
        IEnumerable<FanHeaderPair> fans,
        int controlCount,int fanCount)
    {
        if (controls==null||fans==null||controlCount<0||
            controlCount>16||fanCount<0||fanCount>32)
            throw new InvalidOperationException(
                "Header declarations outside qualified bounds.");
        var declaredControls=controls.ToArray();
        var declaredFans=fans.ToArray();
        if (declaredControls.Any(x=>x==null)||
            declaredFans.Any(x=>x==null)||
            declaredControls.Length>64||declaredFans.Length>64)
            throw new InvalidOperationException(
                "Excessive header declarations.");
        var candidates=new List<FanHeaderPair>();
        foreach (var control in declaredControls)
            foreach (var fan in declaredFans)
            {
                if (control==null||fan==null)
                    throw new InvalidOperationException(
                        "Missing header declaration.");
                var controlRole=Key(control.ControlName,true);
                var fanRole=Key(fan.FanName,false);
                if (controlRole!=null&&controlRole==fanRole&&
                    control.ControlIndex>=0&&
                    control.ControlIndex<controlCount&&
                    fan.FanIndex>=0&&fan.FanIndex<fanCount)
                    candidates.Add(new FanHeaderPair{ControlIndex=
                        control.ControlIndex,FanIndex=fan.FanIndex,
                        ControlName=control.ControlName,
                        FanName=fan.FanName,RoleKey=controlRole});
            }
        return candidates.Where(x=>candidates.Count(y=>y.RoleKey==x.RoleKey)==1&&
            candidates.Count(y=>y.ControlIndex==x.ControlIndex)==1&&
            candidates.Count(y=>y.FanIndex==x.FanIndex)==1)
            .OrderBy(x=>x.ControlIndex).ToList();
    }
    /// <summary>
    /// Returns no pairs for the listed older chip models on one specific manufacturer/model pair.
    /// </summary>
    public static List<FanHeaderPair> FromPinnedSource(
        object native,
        object manufacturer,object model,int hardwareIndex)
    {
        var chip=Convert.ToString(IteFanSupport.Value(native,"Chip"));
        if (new[]{"IT8705F","IT8712F","IT8716F","IT8718F","IT8720F",
            "IT8726F"}.Contains(chip)&&
            Convert.ToString(manufacturer)=="ASRock"&&
            Convert.ToString(model)=="P55_Deluxe")
            return new List<FanHeaderPair>();
        // Calls the library's static board-configuration method through reflection. The first four
        // array slots are the inputs, and the out parameters are written back into the same array;
        // slots 6 and 7 are then read as the fan and control lists.
        var method=typeof(Computer).Assembly.GetType(
            "LibreHardwareMonitor.Hardware.Motherboard.SuperIOHardware",
            true).GetMethod("GetBoardSpecificConfiguration",
                BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|
                BindingFlags.NonPublic);
        var result=new object[14];
        result[0]=native;
        result[1]=manufacturer;
        result[2]=model;
        result[3]=hardwareIndex;
        method.Invoke(null,result);
        Func<object,string,object> get=IteFanSupport.Value;
        Func<object,int> index=x=>(int)get(x,"Index");
        var controls=((IEnumerable)result[7]).Cast<object>().Select(
            x=>new FanHeaderPair{
                ControlName=(string)get(x,"Name"),ControlIndex=index(x)});
        var fanItems=((IEnumerable)result[6]).Cast<object>().Select(
            x=>new FanHeaderPair{
                FanName=(string)get(x,"Name"),FanIndex=index(x)});
        // The chip's own Controls and Fans array lengths bound the indices that Pair accepts.
        return Pair(controls,fanItems,
            IteFanSupport.Array(native,"Controls").Length,
            IteFanSupport.Array(native,"Fans").Length);
    }
}
