/*
 * Switches the firmware fan's full-speed flag through a WMI class whose getter takes no inputs and
 * returns a boolean Status and whose setter takes one integer Status. The endpoint supplies
 * metadata that ValidateMetadata turns into an identity string; the constructor hashes it with the
 * host hash into TargetId, and Check recomputes it before each read or write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Snapshot of the named-method provider: its location, instance count, parameter name to CIM type
/// maps and whether each Status is an array.
/// </summary>
internal class FanWmiMetadata
{
    public string Server;
    public string Namespace;
    public string ClassName;
    public string RelativePath;
    public int Instances;
    public bool GetStatusArray;
    public bool SetStatusArray;
    public Dictionary<string,CimType> GetInput=new Dictionary<string,CimType>();
    public Dictionary<string,CimType> GetOutput=new Dictionary<string,CimType>();
    public Dictionary<string,CimType> SetInput=new Dictionary<string,CimType>();
}

/// <summary>
/// A deliberately small fan-only transport for the permanent Lenovo WMI
/// GetFanFullSpeedVal/SetFanFullSpeed methods.
/// </summary>
internal class LenovoFirmwareFanTransport:IFirmwareFanSwitch
{
    private readonly IFanWmiEndpoint endpoint;
    private readonly string identity;
    private bool disposed;
    public string TargetId{get;private set;}
    public string ProtocolKind{get{return "LENOVO_NAMED_FAN_FULLSPEED_V1";}}
    /// <summary>
    /// The manufacturer is compared after trimming and uppercasing; the host hash must be exactly
    /// 64 hex digits in either case.
    /// </summary>
    public static void ValidateIdentity(string manufacturer,string hostHash)
    {
        if((manufacturer??"").Trim().ToUpperInvariant()!="LENOVO" ||
           hostHash==null || hostHash.Length!=64 || hostHash.Any(c=>!Uri.IsHexDigit(c)))
            throw new InvalidOperationException("Unqualified Lenovo host identity.");
    }
    public static string ValidateMetadata(FanWmiMetadata m)
    {
        // The provider's actual WMI path contains escaped backslashes
        // (ROOT\\WMI). Validate the server/namespace/class pair independently
        // rather than comparing them to the raw path's lexical form.
        if(m==null||m.Instances!=1||
           !(string.Equals(m.Server,".",StringComparison.OrdinalIgnoreCase)||
             string.Equals(m.Server,Environment.MachineName,StringComparison.OrdinalIgnoreCase))||
           !string.Equals(m.Namespace,"root\\WMI",StringComparison.OrdinalIgnoreCase)||
           !string.Equals(m.ClassName,"LENOVO_FAN_METHOD",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unqualified local Lenovo WMI instance.");
        LocalFanInstancePath.Validate("LENOVO_FAN_METHOD",m.RelativePath);
        CimType t;
        // The getter must take no inputs and return a scalar boolean Status; the setter must take
        // exactly one scalar Status typed SInt32 or UInt32.
        if(m.GetInput.Count!=0 || !m.GetOutput.TryGetValue("Status",out t) ||
           t!=CimType.Boolean || m.GetStatusArray ||
           m.SetInput.Count!=1 || !m.SetInput.TryGetValue("Status",out t) ||
           (t!=CimType.SInt32 && t!=CimType.UInt32 ||
             m.SetStatusArray))
            throw new InvalidOperationException("Unqualified named fan getter/setter schema.");
        // Ends with the setter Status CIM type name, e.g. "…|UInt32", so a type change alters both
        // the identity and TargetId.
        return m.Server.ToUpperInvariant()+"|"+m.Namespace.ToUpperInvariant()+"|"+m.ClassName.ToUpperInvariant()+"|"+m.RelativePath.ToUpperInvariant()+"|"+m.SetInput["Status"];
    }
    public LenovoFirmwareFanTransport(string manufacturer,string hostHash,IFanWmiEndpoint endpoint)
    {
        ValidateIdentity(manufacturer,hostHash);
        if(endpoint==null)throw new ArgumentNullException("endpoint");
        this.endpoint=endpoint;
        identity=ValidateMetadata(endpoint.Metadata);
        // Same scheme as the feature transport: SHA-256 of the uppercased host hash, "|" and the
        // identity, as 64 uppercase hex digits.
        using(SHA256 sha=SHA256.Create())TargetId="lenovo-named-fan-v1:"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(hostHash.ToUpperInvariant()+"|"+identity))).Replace("-","");
    }
    private void Check()
    {
        if(disposed)throw new ObjectDisposedException("LenovoFirmwareFanTransport");
        if(ValidateMetadata(endpoint.Metadata)!=identity)throw new InvalidOperationException("Lenovo fan endpoint changed during session.");
    }
    public bool ReadFullSpeed(){
        Check();
        object v=endpoint.ReadStatus();
        // Only a boxed bool counts; an integer 0 or 1 from the endpoint is rejected.
        if(!(v is bool))throw new InvalidOperationException("Firmware did not return an actual boolean full-speed state.");
        return (bool)v;
    }
    public void SetFullSpeedChecked(bool expected,bool desired,Action beginWrite)
    {
        Check();
        if(beginWrite==null)throw new ArgumentNullException("beginWrite");
        // An unexpected current state raises FanSwitchExternalChange before anything is written.
        if(ReadFullSpeed()!=expected)throw new FanSwitchExternalChange();
        // beginWrite is handed to the endpoint together with 1 or 0; the getter then has to
        // confirm the new state.
        endpoint.WriteStatus(desired?1:0,beginWrite);
        if(ReadFullSpeed()!=desired)throw new InvalidOperationException("Firmware fan-only write not confirmed by getter.");
    }
    public void Dispose(){if(disposed)return;disposed=true;endpoint.Dispose();}
    /// <summary>Opens the sole, evidence-qualified live endpoint.</summary>
    public static LenovoFirmwareFanTransport Open(string manufacturer,string hostHash)
    {
        ValidateIdentity(manufacturer,hostHash);
        SystemLenovoFanEndpoint ep=SystemLenovoFanEndpoint.Open();
        try{return new LenovoFirmwareFanTransport(manufacturer,hostHash,ep);}
        catch{ep.Dispose();throw;}
    }
}
