/*
 * Finds the one local WMI fan-method object, records its path and method parameter types, and
 * reads or sets its full-speed status through that object. Open lists the instances, refuses
 * anything other than exactly one local instance of the expected class, and reads the getter and
 * setter signatures from the class definition. It passes that metadata to the transport's
 * validator before binding the instance, and each read or write then re-checks the live parameter
 * schema. A path checker confines relative instance paths to one class on this machine. A lease
 * combines an in-process set of held hosts with a named mutex, so each host's fan group has one
 * owner on one thread, and members wrap identified channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

internal class SystemLenovoFanEndpoint : IFanWmiEndpoint
{
    /// <summary>
    /// One two-second timeout is shared by the scope connection, the enumeration, the class and
    /// instance fetches, and every method call.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);
    private const string GetName = "Fan_Get_FullSpeed", SetName = "Fan_Set_FullSpeed";
    private readonly ManagementObject instance;
    private readonly FanWmiMetadata metadata;
    private bool disposed;
    private SystemLenovoFanEndpoint(ManagementObject instance, FanWmiMetadata metadata)
    {
        this.instance = instance; this.metadata = metadata;
    }
    public FanWmiMetadata Metadata { get { return metadata; } }
    /// <summary>
    /// Maps each parameter name to its CIM type, ignoring case. A null parameter object, which is
    /// what a method without inputs or outputs gives, produces an empty map.
    /// </summary>
    private static Dictionary<string, CimType> Parameters(ManagementBaseObject p)
    {
        var r = new Dictionary<string, CimType>(StringComparer.OrdinalIgnoreCase);
        if (p != null) foreach (PropertyData q in p.Properties) r.Add(q.Name, q.Type);
        return r;
    }
    private static bool ArrayProperty(ManagementBaseObject p, string name)
    {
        // Returns false rather than throwing when the object is null or has no property with that
        // name.
        return p != null && p.Properties[name] != null && p.Properties[name].IsArray;
    }
    public static SystemLenovoFanEndpoint Open()
    {
        var scope = new ManagementScope(@"\\.\root\WMI");
        scope.Options.Timeout = Wait;
        scope.Options.EnablePrivileges = false;
        var references = new List<string>();
        // Results are forward-only and are read exactly once by the loop below.
        var options = new EnumerationOptions { Timeout = Wait, ReturnImmediately = true, Rewindable = false };
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
            new ObjectQuery("SELECT * FROM LENOVO_FAN_METHOD"), options))
        {
            using (ManagementObjectCollection found = searcher.Get())
            {
                // Each object is disposed once its path is saved, and the loop stops at the second
                // match, so two saved paths are enough to reject several providers.
                foreach (ManagementObject item in found) { using (item) references.Add(item.Path.Path); if (references.Count > 1) break; }
            }
        }
        if (references.Count != 1) throw new InvalidOperationException("A unique Lenovo fan provider is required.");
        var path = new ManagementPath(references[0]);
        var md = new FanWmiMetadata {
            Server = path.Server, Namespace = path.NamespacePath,
            ClassName = path.ClassName, RelativePath = path.RelativePath, Instances = references.Count
        };
        // The server must be "." or this machine's name, and the namespace and class must match.
        // Any other value throws before any method data is read.
        if (((md.Server != "." && !string.Equals(md.Server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ||
            !string.Equals(md.Namespace, @"root\WMI", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(md.ClassName, "LENOVO_FAN_METHOD", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Unexpected remote/class fan path.");
        // Method signatures come from the class definition, so the recorded types reflect the
        // schema rather than one instance.
        using (ManagementClass cls = new ManagementClass(scope, new ManagementPath("LENOVO_FAN_METHOD"),
            new ObjectGetOptions { Timeout = Wait }))
        {
            cls.Get();
            MethodData get = cls.Methods[GetName], set = cls.Methods[SetName];
            if (get == null || set == null) throw new InvalidOperationException("Named full-speed fan methods missing.");
            md.GetInput = Parameters(get.InParameters); md.GetOutput = Parameters(get.OutParameters);
            // The getter's Status is looked up among its outputs, while the setter's Status is
            // looked up among its inputs.
            md.SetInput = Parameters(set.InParameters); md.GetStatusArray = ArrayProperty(get.OutParameters, "Status");
            md.SetStatusArray = ArrayProperty(set.InParameters, "Status");
        }
        // If the validator throws, Open fails and no instance object is created.
        LenovoFirmwareFanTransport.ValidateMetadata(md);
        return new SystemLenovoFanEndpoint(new ManagementObject(scope, path, new ObjectGetOptions { Timeout = Wait }), md);
    }
    private void Check() { if (disposed) throw new ObjectDisposedException("SystemLenovoFanEndpoint"); }
    public object ReadStatus()
    {
        Check();
        using (ManagementBaseObject p = instance.GetMethodParameters(GetName))
        {
            // The getter must take no input. A non-empty parameter set throws before the method is
            // invoked.
            if (p != null && p.Properties.Count != 0) throw new InvalidOperationException("Getter schema changed.");
            using (ManagementBaseObject output = instance.InvokeMethod(GetName, p, new InvokeMethodOptions { Timeout = Wait }))
            {
                // Only a scalar Boolean Status is accepted, and it is returned boxed.
                if (output == null || output.Properties["Status"] == null || output.Properties["Status"].Type != CimType.Boolean ||
                    output.Properties["Status"].IsArray)
                    throw new InvalidOperationException("Invalid fan getter result schema.");
                return output["Status"];
            }
        }
    }
    public void WriteStatus(int desired, Action beginWrite)
    {
        Check();
        // Only 0 and 1 are allowed, and a callback is required.
        if ((desired != 0 && desired != 1) || beginWrite == null) throw new InvalidOperationException("Invalid fan-only status.");
        using (ManagementBaseObject p = instance.GetMethodParameters(SetName))
        {
            // The live setter must still have exactly one scalar Status whose type matches the one
            // recorded when Open ran.
            if (p == null || p.Properties.Count != 1 || p.Properties["Status"] == null || p.Properties["Status"].IsArray ||
                p.Properties["Status"].Type != metadata.SetInput["Status"])
                throw new InvalidOperationException("Setter schema changed before write.");
            // The value is boxed to the recorded type. For example, 1 becomes (uint)1 when Status
            // is UInt32, and stays int 1 otherwise.
            p["Status"] = metadata.SetInput["Status"] == CimType.UInt32 ? (object)(uint)desired : desired;
            // The callback runs after every check passes and just before the call. If it throws,
            // the setter is never invoked.
            beginWrite();
            // The returned object is only disposed, so success here means InvokeMethod did not
            // throw.
            using (instance.InvokeMethod(SetName, p, new InvokeMethodOptions { Timeout = Wait })) { }
        }
    }
    /// <summary>
    /// A repeated call does nothing, so the instance is disposed only once.
    /// </summary>
    public void Dispose() { if (!disposed) { disposed = true; instance.Dispose(); } }
}
internal static class LocalFanInstancePath
{
    public static void Validate(string expectedClass, string relative)
    {
        // Text checks come first: the path must be non-empty, at most 1024 characters, have no
        // surrounding whitespace and no control characters, and start with "Class." or equal
        // "Class=@" exactly, e.g. "LENOVO_FAN_METHOD=@".
        if (string.IsNullOrEmpty(expectedClass) || string.IsNullOrEmpty(relative) || relative.Length > 1024 ||
            relative != relative.Trim() || relative.Any(c => char.IsControl(c)) ||
            (!relative.StartsWith(expectedClass + ".", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(relative, expectedClass + "=@", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Invalid local fan relative instance path.");
        try
        {
            // Parsing then requires an instance path of the same class, with no namespace and a
            // server that is empty, ".", or this machine.
            var p = new ManagementPath(relative);
            if (!p.IsInstance || !string.Equals(p.ClassName, expectedClass, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(p.NamespacePath) ||
                (!string.IsNullOrEmpty(p.Server) && p.Server != "." &&
                 !string.Equals(p.Server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Fan instance path contains another class, namespace or endpoint.");
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex) { throw new InvalidOperationException("Fan relative instance syntax is not valid.", ex); }
    }
}
internal sealed class NativeFanGroupLease : IDisposable
{
    private static readonly object Sync = new object();
    /// <summary>
    /// Holds upper-cased host names that already have a lease in this process, guarded by Sync.
    /// </summary>
    private static readonly HashSet<string> Held = new HashSet<string>();
    private readonly System.Threading.Mutex mutex;
    /// <summary>
    /// Mutex ownership is tied to a thread, so Require and Dispose refuse any thread except the one
    /// that acquired the lease.
    /// </summary>
    private readonly int thread;
    private bool disposed, bound;
    public readonly string Host;
    private NativeFanGroupLease(string host, System.Threading.Mutex mutex)
    {
        Host = host; this.mutex = mutex; thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    }
    public static NativeFanGroupLease Acquire(string host)
    {
        // The mutex name is built from the host as given, while the in-process key uses the
        // upper-cased form.
        string name = ExclusiveAcerFanChannel.MutexName(host);
        host = host.ToUpperInvariant();
        // The in-process claim is made first, so a second Acquire for the same host in any letter
        // case fails without touching the mutex.
        lock (Sync) { if (!Held.Add(host)) throw new System.IO.IOException("Fan group already has an in-process owner."); }
        System.Threading.Mutex m = null; bool taken = false;
        try
        {
            m = new System.Threading.Mutex(false, name);
            // The wait never blocks. An abandoned mutex still passes ownership to this thread, so
            // it counts as taken.
            try { taken = m.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { taken = true; }
            if (!taken) throw new System.IO.IOException("Another backend owns these fans.");
            return new NativeFanGroupLease(host, m);
        }
        catch
        {
            // On failure the mutex is released if it was taken, then disposed, and the host is
            // removed from Held so a later Acquire can succeed.
            if (taken) m.ReleaseMutex();
            if (m != null) m.Dispose();
            lock (Sync) Held.Remove(host);
            throw;
        }
    }
    public void Require(string host)
    {
        if (disposed || Host != host.ToUpperInvariant() ||
            thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
            throw new InvalidOperationException("Fan-group owner lease is not held on this thread.");
    }
    /// <summary>
    /// A lease can be bound only once, and only on its owning thread.
    /// </summary>
    public void Bind() { Require(Host); if (bound) throw new InvalidOperationException("A lease may bind only one group policy."); bound = true; }
    public void Dispose()
    {
        // A call from another thread throws before disposed is set, which leaves the lease held.
        if (disposed) return; Require(Host); disposed = true;
        // Disposal and removal from Held still happen if ReleaseMutex throws.
        try { mutex.ReleaseMutex(); } finally { mutex.Dispose(); lock (Sync) Held.Remove(Host); }
    }
}
internal sealed class NativeFanMember
{
    public readonly string Target, Role;
    public readonly ICpuFanChannel Channel;
    public NativeFanMember(string role, ICpuFanChannel channel)
    {
        // Channels without an identity are rejected. The identity's TargetId and the role are then
        // passed to the group policy's member check.
        if (channel == null || !(channel is IFanChannelIdentity)) throw new ArgumentException("Identified fan channel required.");
        Role = role; Channel = channel; Target = ((IFanChannelIdentity)channel).TargetId;
        NativeFanGroupPolicy.ValidateMember(Target, Role);
    }
}
