/*
 * Switches a firmware fan between normal and full speed through a WMI feature getter/setter pair,
 * and picks between this feature-based transport and the older named-method one. The system
 * endpoint finds the single provider instance, snapshots its method schemas and fan capability
 * rows into metadata, and makes the raw get and set calls. The transport turns that metadata into
 * an identity string, hashes it with the host hash into TargetId, and re-checks the identity
 * before every operation. A write reads the state, compares it with the caller's expected value,
 * writes, then reads back to confirm. The selector follows a pending recovery protocol when one is
 * recorded; otherwise it probes for the legacy provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

/// <summary>The minimal permanently named Lenovo feature-capability fan fullspeed transport.</summary>
internal sealed class LenovoCapabilityFanTransport : IFirmwareFanSwitch
{
    public const uint FeatureId = 0x04020000;
    /// <summary>
    /// An advertised ID is the fan feature when its bits under this mask equal FeatureId; e.g.
    /// 0x04020300 &amp; 0xFFFF00FF = 0x04020000 matches, so bits 8 to 15 of an ID may vary.
    /// </summary>
    public const uint ProfileMask = 0xFFFF00FF;
    /// <summary>
    /// Returned as ProtocolKind; the selector compares ProtocolKind against this exact literal, so
    /// the two must stay identical.
    /// </summary>
    public const string Kind = "LENOVO_CAPABILITY_FAN_FULLSPEED_V1";
    /// <summary>
    /// The selector requires TargetId to start with this exact prefix.
    /// </summary>
    public const string Prefix = "lenovo-feature-fan-v1:";
    /// <summary>
    /// Set once in the constructor: Prefix followed by the 64 uppercase hex digits of a SHA-256
    /// digest.
    /// </summary>
    public string TargetId { get; private set; }
    public string ProtocolKind { get { return Kind; } }
    private readonly ILenovoFeatureFanEndpoint endpoint;
    /// <summary>
    /// Canonical metadata string captured at construction; Check compares a fresh computation
    /// against it before every operation.
    /// </summary>
    private readonly string identity;
    private bool disposed;

    private static bool Eq(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
    internal static bool Integer(HpField f)
    {
        return HpFirmwareFanTransport.Int32(f);
    }
    internal static string Shape(Dictionary<string,HpField> d)
    {
        return HpFirmwareFanTransport.Shape(d);
    }
    private static HpField Field(Dictionary<string,HpField> d,string key)
    {
        return HpFirmwareFanTransport.Field(d,key);
    }
    /// <summary>
    /// Requires the parameter count to equal the number of listed names and every listed name to
    /// pass the integer check, so no extra parameter can slip in; e.g. a setter with IDs, value and
    /// a third parameter fails on the count.
    /// </summary>
    private static void Inputs(Dictionary<string,HpField> d,params string[] keys)
    {
        if(d==null||d.Count!=keys.Length||keys.Any(k=>!Integer(Field(d,k))))throw new InvalidOperationException("Unqualified Lenovo fan method inputs.");
    }
    /// <summary>
    /// With read set, allows at most two outputs, named only ReturnValue or Value, and requires an
    /// integer Value; without it, allows at most ReturnValue. ReturnValue stays optional, but when
    /// present it must be integer-typed.
    /// </summary>
    private static void Output(Dictionary<string,HpField> d,bool read)
    {
        if(d==null||d.Count>(read?2:1)||d.Keys.Any(k=>!Eq(k,"ReturnValue")&&(!read||!Eq(k,"Value"))))throw new InvalidOperationException("Unqualified Lenovo fan method outputs.");
        if(read&&!Integer(Field(d,"Value")))throw new InvalidOperationException("Actual Lenovo fan getter value is required.");
        if(d.ContainsKey("ReturnValue")&&!Integer(Field(d,"ReturnValue")))throw new InvalidOperationException("Unqualified Lenovo return code.");
    }
    /// <summary>
    /// Throws on any mismatch and otherwise returns the identity string; it is used at
    /// construction, in Check, before each write and at the end of Describe.
    /// </summary>
    public static string ValidateMetadata(LenovoFeatureFanMetadata m)
    {
        if(m==null||m.Instances!=1||(!Eq(m.Server,".")&&!Eq(m.Server,Environment.MachineName))||!Eq(m.Namespace,"root\\WMI")||!Eq(m.ClassName,"LENOVO_OTHER_METHOD"))throw new InvalidOperationException("A unique local Lenovo feature provider is required.");
        // Reject malformed provider-local paths before they can enter either
        // the persistent key material or the generic WMI object/path parser.
        LocalFanInstancePath.Validate("LENOVO_OTHER_METHOD",m.RelativePath);
        Inputs(m.GetIn,"IDs");
        Inputs(m.SetIn,"IDs","value");
        Output(m.GetOut,true);
        Output(m.SetOut,false);
        // The capability class must expose all five range columns as integers before any row value
        // is trusted.
        foreach(string k in new[]{"IDs","MinValue","MaxValue","Step","DefaultValue"})if(!Integer(Field(m.CapabilityFields,k)))throw new InvalidOperationException("Lenovo fan capability range schema is unknown.");
        // Between 1 and 16 matching capability rows must be advertised.
        if(m.Capabilities==null||m.Capabilities.Count==0||m.Capabilities.Count>16)throw new InvalidOperationException("Fan capability is not advertised.");
        var ids=new HashSet<uint>();
        // Each row must describe a boolean switch (minimum 0, maximum 1, step 1, default 0 or 1),
        // and HashSet.Add returns false on a repeated ID, which also rejects the table.
        foreach(LenovoFanCapabilityRow row in m.Capabilities)if(row==null||(row.Id&ProfileMask)!=FeatureId||!ids.Add(row.Id)||row.Minimum!=0||row.Maximum!=1||row.Step!=1||(row.Default!=0&&row.Default!=1))throw new InvalidOperationException("Advertised fan capability is ambiguous or not boolean.");
        // Joins the uppercased location parts, the shapes of the five schemas and the IDs sorted
        // as 8-digit uppercase hex with "|"; e.g. IDs 0x04020100 and 0x04020000 give
        // "04020000,04020100", so row order does not change the identity.
        return string.Join("|",new[]{m.Server,m.Namespace,m.ClassName,m.RelativePath}.Select(x=>x.ToUpperInvariant())
            .Concat(new[]{Shape(m.GetIn),Shape(m.GetOut),Shape(m.SetIn),Shape(m.SetOut),Shape(m.CapabilityFields),string.Join(",",m.Capabilities.Select(x=>x.Id).OrderBy(x=>x).Select(x=>x.ToString("X8")).ToArray())}).ToArray());
    }
    /// <summary>
    /// Validates the host identity and endpoint metadata before keeping anything, so a constructed
    /// transport always holds a validated identity and TargetId.
    /// </summary>
    public LenovoCapabilityFanTransport(string manufacturer,string host,ILenovoFeatureFanEndpoint endpoint)
    {
        LenovoFirmwareFanTransport.ValidateIdentity(manufacturer,host);
        if(endpoint==null)throw new ArgumentNullException("endpoint");
        this.endpoint=endpoint;identity=ValidateMetadata(endpoint.Metadata);
        // The host hash is uppercased so either hex case gives the same TargetId; BitConverter
        // yields "AB-CD-…", and removing the dashes leaves 64 uppercase hex digits.
        using(SHA256 sha=SHA256.Create())TargetId=Prefix+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(host.ToUpperInvariant()+"|"+identity))).Replace("-","");
    }
    /// <summary>
    /// Recomputes the identity from the endpoint's metadata on each call, so any change in
    /// location, schema shape or capability IDs aborts the operation.
    /// </summary>
    private void Check(){if(disposed)throw new ObjectDisposedException("LenovoCapabilityFanTransport");if(ValidateMetadata(endpoint.Metadata)!=identity)throw new InvalidOperationException("Lenovo feature fan identity changed.");}
    /// <summary>
    /// Accepts a value only when its boxed type matches the declared CIM type; a uint above
    /// int.MaxValue such as 3000000000 is rejected, and a uint under an SInt32 schema also throws.
    /// </summary>
    internal static int Typed(object value,HpField field)
    {
        if(field.Type==CimType.UInt32&&value is uint&&(uint)value<=int.MaxValue)return(int)(uint)value;
        if(field.Type==CimType.SInt32&&value is int)return(int)value;throw new InvalidOperationException("Lenovo firmware integer type mismatch.");
    }
    /// <summary>
    /// Converts one capability row. An SInt32 ID is reinterpreted bit for bit (-1 becomes
    /// 0xFFFFFFFF). Rows whose masked ID is not FeatureId return null so Describe skips them, and
    /// only matching rows get their range values converted.
    /// </summary>
    internal static LenovoFanCapabilityRow Capability(Dictionary<string,HpField> fields,Dictionary<string,object> values)
    {
        HpField idField=Field(fields,"IDs");object rawId;
        if(!Integer(idField)||values==null||!values.TryGetValue("IDs",out rawId))throw new InvalidOperationException("Capability ID schema/value missing.");
        uint id;if(idField.Type==CimType.UInt32&&rawId is uint)id=(uint)rawId;else if(idField.Type==CimType.SInt32&&rawId is int)id=unchecked((uint)(int)rawId);else throw new InvalidOperationException("Capability ID type mismatch.");
        if((id&ProfileMask)!=FeatureId)return null;
        int min=Typed(values["MinValue"],Field(fields,"MinValue"));
        int max=Typed(values["MaxValue"],Field(fields,"MaxValue"));
        int step=Typed(values["Step"],Field(fields,"Step"));
        int def=Typed(values["DefaultValue"],Field(fields,"DefaultValue"));
        return new LenovoFanCapabilityRow{Id=id,Minimum=min,Maximum=max,Step=step,Default=def};
    }
    /// <summary>
    /// Enforced only when the schema declares ReturnValue; then the status must type-check and
    /// equal 0, and a null status fails in Typed.
    /// </summary>
    internal static void Status(Dictionary<string,HpField> fields,object status)
    {
        if(fields.ContainsKey("ReturnValue")&&Typed(status,fields["ReturnValue"])!=0)throw new InvalidOperationException("Lenovo firmware returned an error.");
    }
    /// <summary>
    /// The reply's field shape must equal the getter output schema snapshotted at open; 1 maps to
    /// true, 0 to false, and anything else throws.
    /// </summary>
    public bool ReadFullSpeed()
    {
        Check();LenovoFeatureFanReply reply=endpoint.Read();
        if(reply==null||Shape(reply.Fields)!=Shape(endpoint.Metadata.GetOut))throw new InvalidOperationException("Lenovo getter reply schema changed.");
        Status(reply.Fields,reply.ReturnValue);int value=Typed(reply.Value,Field(reply.Fields,"Value"));
        if(value!=0&&value!=1)throw new InvalidOperationException("Fan full-speed getter is not boolean.");
        return value==1;
    }
    /// <summary>
    /// A mismatch with expected raises FanSwitchExternalChange before anything is written. Check
    /// runs again just before the write, the endpoint calls beginWrite right before invoking the
    /// setter, and the read-back must equal desired or the call throws.
    /// </summary>
    public void SetFullSpeedChecked(bool expected,bool desired,Action beginWrite)
    {
        Check();if(beginWrite==null)throw new ArgumentNullException("beginWrite");if(ReadFullSpeed()!=expected)throw new FanSwitchExternalChange();
        Check();endpoint.Write(desired,beginWrite);if(ReadFullSpeed()!=desired)throw new InvalidOperationException("Lenovo fan-only command was not confirmed.");
    }
    /// <summary>
    /// Repeated calls do nothing; the endpoint is owned by this transport and disposed with it.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;endpoint.Dispose();}
    /// <summary>
    /// Checks the host identity before touching WMI; if the constructor throws, the freshly opened
    /// endpoint is disposed here, and otherwise the transport owns it.
    /// </summary>
    public static LenovoCapabilityFanTransport Open(string manufacturer,string host)
    {
        LenovoFirmwareFanTransport.ValidateIdentity(manufacturer,host);
        SystemLenovoFeatureFanEndpoint ep=SystemLenovoFeatureFanEndpoint.Open();
        try{return new LenovoCapabilityFanTransport(manufacturer,host,ep);}catch{ep.Dispose();throw;}
    }
}

internal sealed class SystemLenovoFeatureFanEndpoint : ILenovoFeatureFanEndpoint
{
    private const string ClassName="LENOVO_OTHER_METHOD";private const string CapabilityClass="LENOVO_CAPABILITY_DATA_01";
    /// <summary>
    /// Wait bounds every query, class fetch and method invocation to two seconds.
    /// </summary>
    private const string GetName="GetFeatureValue";private const string SetName="SetFeatureValue";private static readonly TimeSpan Wait=TimeSpan.FromSeconds(2);
    private readonly ManagementScope scope;private readonly ManagementObject instance;private readonly LenovoFeatureFanMetadata metadata;private bool disposed;
    /// <summary>
    /// Only Open creates instances, after Describe has validated the metadata.
    /// </summary>
    private SystemLenovoFeatureFanEndpoint(ManagementScope scope,ManagementObject instance,LenovoFeatureFanMetadata metadata){this.scope=scope;this.instance=instance;this.metadata=metadata;}
    public LenovoFeatureFanMetadata Metadata{get{return metadata;}}
    /// <summary>
    /// Maps parameter or property names to their CIM type and array flag, ignoring case; a null
    /// object yields an empty map, so a method without parameters has an empty shape.
    /// </summary>
    private static Dictionary<string,HpField> Fields(ManagementBaseObject o)
    {
        Dictionary<string,HpField> d=new Dictionary<string,HpField>(StringComparer.OrdinalIgnoreCase);
        if(o!=null)foreach(PropertyData p in o.Properties)d.Add(p.Name,new HpField(p.Type,p.IsArray,null));
        return d;
    }
    /// <summary>
    /// Forward-only, non-rewindable enumeration that returns at once and times out after Wait.
    /// </summary>
    private static EnumerationOptions Options(){return new EnumerationOptions{Timeout=Wait,ReturnImmediately=true,Rewindable=false};}
    /// <summary>
    /// Local root\WMI namespace with privilege elevation turned off.
    /// </summary>
    private static ManagementScope Scope(){return new ManagementScope("\\\\.\\root\\WMI"){Options={Timeout=Wait,EnablePrivileges=false}};}
    /// <summary>
    /// The class name is limited to the two known names because it is spliced into the WQL text.
    /// When missingIsEmpty is set, an invalid-class error yields an empty list.
    /// </summary>
    private static List<string> Paths(ManagementScope scope,string name,bool missingIsEmpty)
    {
        if(name!=ClassName&&name!="LENOVO_FAN_METHOD")throw new InvalidOperationException("Unknown fan class.");
        List<string> paths=new List<string>();
        try{
            using(ManagementObjectSearcher searcher=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT * FROM "+name),Options()))
            using(ManagementObjectCollection items=searcher.Get())
                foreach(ManagementObject item in items)
                {
                    using(item)paths.Add(item.Path.Path);
                    // Two paths are enough to tell none, one and more than one apart, so
                    // enumeration stops there.
                    if(paths.Count>1)break;
                }
        }
        catch(ManagementException e)
        {
            // Route the probe only when the legacy provider is affirmatively
            // absent. All other WMI/COM failures remain provider faults.
            if(!missingIsEmpty||e.ErrorCode!=ManagementStatus.InvalidClass)throw;
        }
        return paths;
    }
    /// <summary>
    /// True when at least one named-method instance exists; a missing class counts as none, while
    /// any other WMI error propagates.
    /// </summary>
    public static bool HasLegacyProvider(){return Paths(Scope(),"LENOVO_FAN_METHOD",true).Count>0;}
    /// <summary>
    /// Builds metadata from the live instance path, then reads method parameter schemas, the
    /// capability column schema and the matching capability rows, and validates the result before
    /// returning it.
    /// </summary>
    private static LenovoFeatureFanMetadata Describe(ManagementScope scope,ManagementPath path)
    {
        LenovoFeatureFanMetadata m=new LenovoFeatureFanMetadata{Server=path.Server,Namespace=path.NamespacePath,ClassName=path.ClassName,RelativePath=path.RelativePath,Instances=1};
        if((!string.Equals(m.Server,".",StringComparison.OrdinalIgnoreCase)&&!string.Equals(m.Server,Environment.MachineName,StringComparison.OrdinalIgnoreCase))||!string.Equals(m.Namespace,"root\\WMI",StringComparison.OrdinalIgnoreCase)||!string.Equals(m.ClassName,ClassName,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Unexpected feature provider path.");
        LocalFanInstancePath.Validate(ClassName,m.RelativePath);
        using(ManagementClass c=new ManagementClass(scope,new ManagementPath(ClassName),new ObjectGetOptions{Timeout=Wait}))
        {c.Get();MethodData get=c.Methods[GetName];MethodData set=c.Methods[SetName];if(get==null||set==null)throw new InvalidOperationException("Fan feature methods are missing.");m.GetIn=Fields(get.InParameters);m.GetOut=Fields(get.OutParameters);m.SetIn=Fields(set.InParameters);m.SetOut=Fields(set.OutParameters);}
        using(ManagementClass cap=new ManagementClass(scope,new ManagementPath(CapabilityClass),new ObjectGetOptions{Timeout=Wait})){cap.Get();m.CapabilityFields=Fields(cap);}
        m.Capabilities=new List<LenovoFanCapabilityRow>();int rows=0;
        using(ManagementObjectSearcher searcher=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT * FROM LENOVO_CAPABILITY_DATA_01"),Options()))
        using(ManagementObjectCollection items=searcher.Get())
            foreach(ManagementObject item in items)
            using(item)
            {
                // Caps enumeration at 2048 rows; only matching rows are kept, and ValidateMetadata
                // then limits those to 16.
                if(++rows>2048)throw new InvalidOperationException("Feature capability table is excessive.");
                Dictionary<string,HpField> f=Fields(item);
                // Each row's five columns must carry the same Key as the class schema, so a row
                // with a differing type description is rejected.
                foreach(string k in new[]{"IDs","MinValue","MaxValue","Step","DefaultValue"})
                    if(!f.ContainsKey(k)||f[k].Key!=m.CapabilityFields[k].Key)throw new InvalidOperationException("Capability row schema changed.");
                Dictionary<string,object> values=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
                // Raw values are copied out while the row object is still alive, before the using
                // block disposes it.
                foreach(string k in new[]{"IDs","MinValue","MaxValue","Step","DefaultValue"})values[k]=item[k];
                LenovoFanCapabilityRow row=LenovoCapabilityFanTransport.Capability(f,values);if(row!=null)m.Capabilities.Add(row);
            }
        LenovoCapabilityFanTransport.ValidateMetadata(m);return m;
    }
    public static SystemLenovoFeatureFanEndpoint Open()
    {
        // Requires exactly one feature-method instance; missingIsEmpty is false, so a missing
        // class surfaces as a WMI error rather than a zero count.
        ManagementScope scope=Scope();List<string> paths=Paths(scope,ClassName,false);if(paths.Count!=1)throw new InvalidOperationException("A unique Lenovo feature instance is required.");
        ManagementPath path=new ManagementPath(paths[0]);
        LenovoFeatureFanMetadata m=Describe(scope,path);
        return new SystemLenovoFeatureFanEndpoint(scope,new ManagementObject(scope,path,new ObjectGetOptions{Timeout=Wait}),m);
    }
    private void Check(){if(disposed)throw new ObjectDisposedException("SystemLenovoFeatureFanEndpoint");}
    /// <summary>
    /// Boxes the number as uint when the parameter is UInt32 and as int otherwise; FeatureId
    /// 0x04020000 fits in an int, so the (int) cast and this conversion return it unchanged.
    /// </summary>
    private static object Value(int value,HpField field)
    {
        if(field.Type!=CimType.UInt32)return value;return unchecked((uint)value);
    }
    private static HpField At(Dictionary<string,HpField> d,string key)
    {
        return HpFirmwareFanTransport.Field(d,key);
    }
    public LenovoFeatureFanReply Read()
    {
        // The live input parameter shape must match the snapshot before IDs is filled with the
        // feature ID.
        Check();using(ManagementBaseObject input=instance.GetMethodParameters(GetName)){if(LenovoCapabilityFanTransport.Shape(Fields(input))!=LenovoCapabilityFanTransport.Shape(metadata.GetIn))throw new InvalidOperationException("Fan getter input schema changed.");input["IDs"]=Value((int)LenovoCapabilityFanTransport.FeatureId,At(metadata.GetIn,"IDs"));
            using(ManagementBaseObject output=instance.InvokeMethod(GetName,input,new InvokeMethodOptions{Timeout=Wait})){if(output==null)throw new InvalidOperationException("No actual fan feature reply.");Dictionary<string,HpField> fields=Fields(output);if(LenovoCapabilityFanTransport.Shape(fields)!=LenovoCapabilityFanTransport.Shape(metadata.GetOut))throw new InvalidOperationException("Fan getter reply schema changed.");
                // ReturnValue is read only when the schema declares it, which lets Status skip the
                // check for providers without it.
                return new LenovoFeatureFanReply{Fields=fields,Value=output["Value"],ReturnValue=fields.ContainsKey("ReturnValue")?output["ReturnValue"]:null};}}
    }
    public void Write(bool desired,Action beginWrite)
    {
        Check();if(beginWrite==null)throw new ArgumentNullException("beginWrite");
        // Re-describes the provider from WMI before each write, so a changed capability table or
        // schema stops the command before any input is prepared.
        if(LenovoCapabilityFanTransport.ValidateMetadata(Describe(scope,instance.Path))!=LenovoCapabilityFanTransport.ValidateMetadata(metadata))throw new InvalidOperationException("Fan capability changed before command.");
        // beginWrite runs only after the inputs pass their checks and are filled, right before the
        // setter call; if it throws, the setter is not invoked.
        using(ManagementBaseObject input=instance.GetMethodParameters(SetName)){if(LenovoCapabilityFanTransport.Shape(Fields(input))!=LenovoCapabilityFanTransport.Shape(metadata.SetIn))throw new InvalidOperationException("Fan setter input schema changed.");input["IDs"]=Value((int)LenovoCapabilityFanTransport.FeatureId,At(metadata.SetIn,"IDs"));input["value"]=Value(desired?1:0,At(metadata.SetIn,"value"));beginWrite();
            // The reply shape must match the setter output schema, and the status is checked
            // against that schema's ReturnValue.
            using(ManagementBaseObject output=instance.InvokeMethod(SetName,input,new InvokeMethodOptions{Timeout=Wait})){if(LenovoCapabilityFanTransport.Shape(Fields(output))!=LenovoCapabilityFanTransport.Shape(metadata.SetOut))throw new InvalidOperationException("Fan setter reply schema changed.");LenovoCapabilityFanTransport.Status(metadata.SetOut,metadata.SetOut.ContainsKey("ReturnValue")?output["ReturnValue"]:null);}}
    }
    public void Dispose(){if(disposed)return;disposed=true;instance.Dispose();}
}

internal static class LenovoFanProtocolSelector
{
    /// <summary>
    /// A pending protocol string decides the transport; null means probe for the legacy provider,
    /// and any other string throws. The built transport must report the matching ProtocolKind and
    /// TargetId prefix; e.g. null with a legacy provider present needs the named kind and
    /// "lenovo-named-fan-v1:", otherwise it is disposed and the error rethrown.
    /// </summary>
    public static IFirmwareFanSwitch Select(string pending,Func<bool> hasLegacy,Func<IFirmwareFanSwitch> legacy,Func<IFirmwareFanSwitch> feature)
    {
        bool useLegacy;
        if(pending=="LENOVO_NAMED_FAN_FULLSPEED_V1")useLegacy=true;
        else if(pending=="LENOVO_CAPABILITY_FAN_FULLSPEED_V1")useLegacy=false;
        else if(pending==null)useLegacy=hasLegacy();
        else throw new InvalidOperationException("Unknown Lenovo recovery protocol.");
        IFirmwareFanSwitch transport=(useLegacy?legacy:feature)();
        // A null factory result is rejected before the try block, since there is nothing to
        // dispose.
        if(transport==null)throw new InvalidOperationException("Lenovo fan endpoint missing.");
        try
        {
            if(transport.ProtocolKind!=(useLegacy?"LENOVO_NAMED_FAN_FULLSPEED_V1":"LENOVO_CAPABILITY_FAN_FULLSPEED_V1")||
               !transport.TargetId.StartsWith(useLegacy?"lenovo-named-fan-v1:":"lenovo-feature-fan-v1:",StringComparison.Ordinal))
                throw new InvalidOperationException("Lenovo fan recovery transport mismatch.");
            return transport;
        }
        catch{transport.Dispose();throw;}
    }

    public static IFirmwareFanSwitch Open(string maker,string host,string state)
    {
        LenovoFirmwareFanTransport.ValidateIdentity(maker,host);
        // A null state means nothing is pending; otherwise the protocol comes from
        // FanRecoveryInventory.SystemProtocol for this state and host.
        string pending=state==null?null:FanRecoveryInventory.SystemProtocol(state,host);
        // Factories are passed as delegates, so only the chosen transport opens a WMI endpoint.
        return Select(pending,SystemLenovoFeatureFanEndpoint.HasLegacyProvider,
            delegate{return LenovoFirmwareFanTransport.Open(maker,host);},
            delegate{return LenovoCapabilityFanTransport.Open(maker,host);});
    }
}
