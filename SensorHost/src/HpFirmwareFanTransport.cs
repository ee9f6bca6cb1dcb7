/*
 * Reads and switches an HP firmware full-speed fan flag through the single local hpqBIntM instance
 * in the WMI root\WMI namespace. The endpoint records the schema of the provider: the fields of
 * its two named methods and of their embedded input and reply classes. The transport checks the
 * manufacturer and a 64-hex-digit host, then turns that schema into a canonical identity string
 * and hashes it into TargetId. Every read or write rechecks the identity. Before each invoke, the
 * endpoint re-describes the live provider and compares parameter, payload and reply shapes against
 * the recorded schema. A write runs only after a read matches the expected state, and a second
 * read must then return the desired state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Describes the provider: its path parts, instance count, the in and out parameter fields of both
/// methods, and the fields of the embedded input, read-reply and write-reply classes.
/// </summary>
internal sealed class HpFanMetadata {
    public string Server, Namespace, ClassName, RelativePath, InputClass, ReadClass, WriteClass;
    public int Instances;
    public Dictionary<string, HpField> GetIn, GetOut, SetIn, SetOut, Input, ReadReply, WriteReply;
}
/// <summary>
/// Holds the embedded OutData object from one invoke: its class name, its fields, its rwReturnCode
/// and, for reads only, its Data value.
/// </summary>
internal sealed class HpFanReply {
    public string ClassName; public Dictionary<string, HpField> Fields;
    public object Code, Data;
}

internal sealed class HpFirmwareFanTransport : IFirmwareFanSwitch, IDisposable {
    private readonly IHpFanEndpoint endpoint;
    private readonly string identity;
    private bool disposed;
    public string TargetId { get; private set; }
    public string ProtocolKind { get { return "HP_BIOS_NAMED_MAX_FAN_V1"; } }
    private static bool Eq(string a, string b) {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The manufacturer is trimmed and upper-cased before comparison, so " hp inc. " passes. The
    /// host must be exactly 64 hex digits, in either case.
    /// </summary>
    public static void ValidateIdentity(string manufacturer, string host) {
        string m = (manufacturer ?? "").Trim().ToUpperInvariant();
        if ((m != "HP" && m != "HEWLETT-PACKARD" && m != "HP INC.") || host == null ||
            host.Length != 64 || host.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidOperationException("Unqualified HP host identity.");
    }
    /// <summary>
    /// True only for a scalar signed or unsigned 32-bit field that carries no embedded class name.
    /// </summary>
    internal static bool Int32(HpField f) {
        return f != null && !f.Array && (f.Type == CimType.SInt32 || f.Type == CimType.UInt32) &&
            f.Embedded == null;
    }
    /// <summary>
    /// True only for a uint8 array without an embedded class.
    /// </summary>
    internal static bool Bytes(HpField f) {
        return f != null && f.Array && f.Type == CimType.UInt8 && f.Embedded == null;
    }
    internal static HpField Field(Dictionary<string, HpField> fields, string key) {
        HpField value; if (fields == null || !fields.TryGetValue(key, out value) || value == null)
            throw new InvalidOperationException("HP fan schema field missing: " + key);
        return value;
    }
    /// <summary>
    /// Builds a canonical string for comparing schemas. Keys are sorted case-insensitively and
    /// upper-cased, and each is joined to its field's Key. For example, {"outdata": a,
    /// "ReturnValue": b} gives "OUTDATA=&lt;a.Key&gt;;RETURNVALUE=&lt;b.Key&gt;". A null dictionary
    /// or one with more than 64 fields throws.
    /// </summary>
    internal static string Shape(Dictionary<string, HpField> fields) {
        if (fields == null || fields.Count > 64) throw new InvalidOperationException("HP fan schema missing or excessive.");
        return string.Join(";", fields.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.Key.ToUpperInvariant() + "=" + (p.Value == null ? "NULL" : p.Value.Key)).ToArray());
    }
    /// <summary>
    /// Accepts a letter followed by letters, digits or underscores, up to 128 characters. This
    /// excludes any name that contains ':', '\' or '.'.
    /// </summary>
    internal static void LocalClass(string name) {
        if (string.IsNullOrEmpty(name) || name.Length > 128 || !Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]*$"))
            throw new InvalidOperationException("Invalid local HP embedded class.");
    }
    private static void ObjectField(Dictionary<string, HpField> d, string key, string expected) {
        var f = Field(d, key);
        if (f.Type != CimType.Object || f.Array || !Eq(f.Embedded, expected))
            throw new InvalidOperationException("Unqualified HP embedded object schema.");
    }
    /// <summary>
    /// A method must take exactly one input, InData, of the payload class. Its output must contain
    /// OutData of the reply class, may add only a 32-bit ReturnValue, and may contain nothing else.
    /// </summary>
    private static void Method(Dictionary<string, HpField> input, Dictionary<string, HpField> output, string payload, string reply) {
        if (input == null || input.Count != 1) throw new InvalidOperationException("Unexpected HP method inputs.");
        ObjectField(input, "InData", payload); ObjectField(output, "OutData", reply);
        if (output.Count > 2 || output.Keys.Any(k => !Eq(k, "OutData") && !Eq(k, "ReturnValue")))
            throw new InvalidOperationException("Unexpected HP method outputs.");
        if (output.ContainsKey("ReturnValue") && !Int32(Field(output, "ReturnValue")))
            throw new InvalidOperationException("Invalid HP method return code schema.");
    }
    /// <summary>
    /// Throws on any deviation from the expected layout. Otherwise it returns the identity: the
    /// seven names upper-cased, followed by the seven field shapes, all joined with '|'. Any
    /// renamed class or changed field therefore yields a different string.
    /// </summary>
    public static string ValidateMetadata(HpFanMetadata m) {
        if (m == null || m.Instances != 1 || !(Eq(m.Server, ".") || Eq(m.Server, Environment.MachineName)) ||
            !Eq(m.Namespace, @"root\WMI") || !Eq(m.ClassName, "hpqBIntM"))
            throw new InvalidOperationException("Unique local HP fan provider required.");
        LocalFanInstancePath.Validate("hpqBIntM", m.RelativePath);
        if (!Eq(m.InputClass, "hpqBDataIn")) throw new InvalidOperationException("HP input class mismatch.");
        LocalClass(m.ReadClass); LocalClass(m.WriteClass);
        Method(m.GetIn, m.GetOut, m.InputClass, m.ReadClass);
        Method(m.SetIn, m.SetOut, m.InputClass, m.WriteClass);
        // The input class must have exactly five fields: the byte arrays Sign and hpqBData, plus
        // three 32-bit integers.
        if (m.Input == null || m.Input.Count != 5 || !Bytes(Field(m.Input, "Sign")) || !Bytes(Field(m.Input, "hpqBData")) ||
            !new[] { "Command", "CommandType", "Size" }.All(k => Int32(Field(m.Input, k))))
            throw new InvalidOperationException("Unqualified HP fan input layout.");
        // Reply classes only need these fields here. Their exact shape is enforced later by Reply
        // against the recorded schema.
        if (!Int32(Field(m.ReadReply, "rwReturnCode")) || !Bytes(Field(m.ReadReply, "Data")) ||
            !Int32(Field(m.WriteReply, "rwReturnCode"))) throw new InvalidOperationException("Unqualified HP fan reply layout.");
        return string.Join("|", new[] { m.Server, m.Namespace, m.ClassName, m.RelativePath, m.InputClass, m.ReadClass, m.WriteClass }
            .Select(x => x.ToUpperInvariant()).Concat(new[] { Shape(m.GetIn), Shape(m.GetOut), Shape(m.SetIn), Shape(m.SetOut), Shape(m.Input), Shape(m.ReadReply), Shape(m.WriteReply) }));
    }
    /// <summary>
    /// TargetId is SHA-256 over the upper-cased host, '|' and the identity, written as 64 uppercase
    /// hex digits after the prefix. The identity is stored so that Check can detect any later
    /// change.
    /// </summary>
    public HpFirmwareFanTransport(string manufacturer, string host, IHpFanEndpoint endpoint) {
        ValidateIdentity(manufacturer, host);
        if (endpoint == null) throw new ArgumentNullException("endpoint");
        this.endpoint = endpoint;
        identity = ValidateMetadata(endpoint.Metadata);
        using (var sha = SHA256.Create()) TargetId = "hp-bios-max-fan-v1:" +
            BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(host.ToUpperInvariant() + "|" + identity))).Replace("-", "");
    }
    /// <summary>
    /// Runs before every endpoint call. It rejects a disposed transport and any metadata whose
    /// identity differs from the one captured at construction.
    /// </summary>
    private void Check() {
        if (disposed) throw new ObjectDisposedException("HpFirmwareFanTransport");
        if (ValidateMetadata(endpoint.Metadata) != identity) throw new InvalidOperationException("HP fan endpoint changed during session.");
    }
    /// <summary>
    /// The reply must name the recorded class and match the recorded field shape exactly. Its code
    /// must be a boxed uint when the schema says UInt32, or a boxed int when it says SInt32.
    /// Because &amp;&amp; binds tighter than ||, each type pairs with its own test.
    /// </summary>
    private void Reply(HpFanReply reply, bool read) {
        var m = endpoint.Metadata; var schema = read ? m.ReadReply : m.WriteReply;
        if (reply == null || !Eq(reply.ClassName, read ? m.ReadClass : m.WriteClass) || Shape(reply.Fields) != Shape(schema))
            throw new InvalidOperationException("HP runtime reply schema changed.");
        CimType type = Field(schema, "rwReturnCode").Type;
        if (type == CimType.UInt32 && !(reply.Code is uint) || type == CimType.SInt32 && !(reply.Code is int))
            throw new InvalidOperationException("HP runtime return-code type mismatch.");
        HpMaxFanProtocol.Success(reply.Code);
    }
    public bool ReadFullSpeed() {
        Check(); var reply = endpoint.Invoke(HpMaxFanProtocol.Read(), null); Reply(reply, true);
        return HpMaxFanProtocol.Decode(reply.Code, reply.Data);
    }
    /// <summary>
    /// If the first read differs from expected, FanSwitchExternalChange is thrown and nothing is
    /// written. beginWrite goes to the endpoint, which calls it just before invoking. A final read
    /// must then return desired.
    /// </summary>
    public void SetFullSpeedChecked(bool expected, bool desired, Action beginWrite) {
        Check(); if (beginWrite == null) throw new ArgumentNullException("beginWrite");
        if (ReadFullSpeed() != expected) throw new FanSwitchExternalChange();
        Check(); var reply = endpoint.Invoke(HpMaxFanProtocol.Write(desired), beginWrite); Reply(reply, false);
        if (ReadFullSpeed() != desired) throw new InvalidOperationException("HP fan-only write not confirmed by getter.");
    }
    /// <summary>
    /// Idempotent: the endpoint is disposed only once.
    /// </summary>
    public void Dispose() { if (!disposed) { disposed = true; endpoint.Dispose(); } }
    /// <summary>
    /// The endpoint is disposed if construction throws, so a failed open leaves no WMI object
    /// behind.
    /// </summary>
    public static HpFirmwareFanTransport Open(string manufacturer, string host) {
        ValidateIdentity(manufacturer, host);
        var endpoint = SystemHpFanEndpoint.Open();
        try { return new HpFirmwareFanTransport(manufacturer, host, endpoint); } catch { endpoint.Dispose(); throw; }
    }
}

internal sealed class SystemHpFanEndpoint : IHpFanEndpoint, IDisposable {
    /// <summary>
    /// Timeout used for the scope, class gets, the instance query and every method invocation.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The schema of hpqBIOSInt4 fills GetIn/GetOut, and the schema of hpqBIOSInt0 fills
    /// SetIn/SetOut.
    /// </summary>
    private const string GetName = "hpqBIOSInt4", SetName = "hpqBIOSInt0";
    private readonly ManagementScope scope; private readonly ManagementObject instance; private readonly HpFanMetadata metadata;
    private bool disposed;
    private SystemHpFanEndpoint(ManagementScope scope, ManagementObject instance, HpFanMetadata metadata) { this.scope = scope; this.instance = instance; this.metadata = metadata; }
    public HpFanMetadata Metadata { get { return metadata; } }
    /// <summary>
    /// Reads the CIMTYPE qualifier, which must be "object:&lt;class&gt;", and returns the text
    /// after the 7-character prefix. For example, "object:hpqBDataIn" gives "hpqBDataIn". A missing
    /// qualifier is rethrown as InvalidOperationException.
    /// </summary>
    private static string Embedded(PropertyData p) {
        object q; try { q = p.Qualifiers["CIMTYPE"].Value; } catch { throw new InvalidOperationException("HP embedded CIM class qualifier missing."); }
        string s = q as string;
        if (s == null || !s.StartsWith("object:", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("HP embedded CIM class is not advertised.");
        string name = s.Substring(7);
        HpFirmwareFanTransport.LocalClass(name); return name;
    }
    /// <summary>
    /// Keys are case-insensitive. A null object gives an empty dictionary, which later fails the
    /// count and field checks. Only object-typed properties get an embedded class name.
    /// </summary>
    private static Dictionary<string, HpField> Fields(ManagementBaseObject obj) {
        var fields = new Dictionary<string, HpField>(StringComparer.OrdinalIgnoreCase);
        if (obj != null) foreach (PropertyData p in obj.Properties) fields.Add(p.Name,
            new HpField(p.Type, p.IsArray, p.Type == CimType.Object ? Embedded(p) : null));
        return fields;
    }
    private static Dictionary<string, HpField> ClassFields(ManagementScope scope, string name) {
        HpFirmwareFanTransport.LocalClass(name);
        using (var cls = new ManagementClass(scope, new ManagementPath(name), new ObjectGetOptions { Timeout = Wait })) {
            cls.Get(); return Fields(cls);
        }
    }
    /// <summary>
    /// Checks the path, reads both methods' parameter fields, and derives the input, read and write
    /// class names from InData and OutData. It then loads those classes' fields and validates the
    /// whole record. Instances is set to 1 because Open has already required uniqueness.
    /// </summary>
    private static HpFanMetadata Describe(ManagementScope scope, ManagementPath path) {
        var m = new HpFanMetadata { Server = path.Server, Namespace = path.NamespacePath, ClassName = path.ClassName,
            RelativePath = path.RelativePath, Instances = 1 };
        if (!(string.Equals(path.Server, ".", StringComparison.OrdinalIgnoreCase) || string.Equals(path.Server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ||
            !string.Equals(path.NamespacePath, @"root\WMI", StringComparison.OrdinalIgnoreCase) || !string.Equals(path.ClassName, "hpqBIntM", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unexpected HP provider path.");
        using (var cls = new ManagementClass(scope, new ManagementPath("hpqBIntM"), new ObjectGetOptions { Timeout = Wait })) {
            cls.Get(); var g = cls.Methods[GetName]; var s = cls.Methods[SetName];
            if (g == null || s == null) throw new InvalidOperationException("HP named fan methods missing.");
            m.GetIn = Fields(g.InParameters); m.GetOut = Fields(g.OutParameters);
            m.SetIn = Fields(s.InParameters); m.SetOut = Fields(s.OutParameters);
        }
        m.InputClass = HpFirmwareFanTransport.Field(m.GetIn, "InData").Embedded;
        if (!string.Equals(m.InputClass, "hpqBDataIn", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unexpected HP input object class.");
        m.ReadClass = HpFirmwareFanTransport.Field(m.GetOut, "OutData").Embedded;
        m.WriteClass = HpFirmwareFanTransport.Field(m.SetOut, "OutData").Embedded;
        m.Input = ClassFields(scope, m.InputClass); m.ReadReply = ClassFields(scope, m.ReadClass); m.WriteReply = ClassFields(scope, m.WriteClass);
        HpFirmwareFanTransport.ValidateMetadata(m); return m;
    }
    /// <summary>
    /// Privileges are not enabled on the scope. Exactly one hpqBIntM instance must exist.
    /// </summary>
    public static SystemHpFanEndpoint Open() {
        var scope = new ManagementScope(@"\\.\root\WMI"); scope.Options.Timeout = Wait; scope.Options.EnablePrivileges = false;
        var names = new List<string>();
        using (var search = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM hpqBIntM"),
            new EnumerationOptions { Timeout = Wait, ReturnImmediately = true, Rewindable = false })) using (var rows = search.Get()) {
            // Stops after the second row, which is enough to tell zero, one and many apart without
            // enumerating the rest.
            foreach (ManagementObject row in rows) { using (row) names.Add(row.Path.Path); if (names.Count > 1) break; }
        }
        if (names.Count != 1) throw new InvalidOperationException("A unique HP fan provider is required.");
        var path = new ManagementPath(names[0]); var meta = Describe(scope, path);
        return new SystemHpFanEndpoint(scope, new ManagementObject(scope, path, new ObjectGetOptions { Timeout = Wait }), meta);
    }
    /// <summary>
    /// Boxes the value as the declared CIM type requires. For SInt32, the checked cast throws
    /// OverflowException above int.MaxValue; 0x00020008 (131080) fits.
    /// </summary>
    private static object IntValue(uint value, HpField field) {
        return field.Type == CimType.UInt32 ? (object)value : checked((int)value);
    }
    /// <summary>
    /// Only two packet forms pass. A read has command type 38, 4 output bytes and no beginWrite. A
    /// write has type 39, 0 output bytes and a beginWrite. Both need command 0x00020008 and size 4.
    /// </summary>
    public HpFanReply Invoke(HpMaxFanRequest request, Action beginWrite) {
        if (disposed) throw new ObjectDisposedException("SystemHpFanEndpoint");
        if (request == null) throw new ArgumentNullException("request");
        bool read = request.CommandType == 38U && request.OutputBytes == 4;
        if ((!read && (request.CommandType != 39U || request.OutputBytes != 0)) || request.Command != 0x00020008U || request.Size != 4U ||
            read != (beginWrite == null)) throw new InvalidOperationException("Only qualified HP fan packets are accepted.");
        // Re-describes the live instance and compares it with the recorded identity, so a provider
        // changed since Open is not invoked.
        string live = HpFirmwareFanTransport.ValidateMetadata(Describe(scope, instance.Path));
        if (live != HpFirmwareFanTransport.ValidateMetadata(metadata)) throw new InvalidOperationException("HP provider schema changed before invoke.");
        using (var parameters = instance.GetMethodParameters(request.Method)) using (var inputClass = new ManagementClass(scope,
            new ManagementPath(metadata.InputClass), new ObjectGetOptions { Timeout = Wait })) {
            var inputSchema = read ? metadata.GetIn : metadata.SetIn;
            // The method's parameter object and the freshly loaded input class must still match
            // the recorded shapes before any value is set.
            if (HpFirmwareFanTransport.Shape(Fields(parameters)) != HpFirmwareFanTransport.Shape(inputSchema))
                throw new InvalidOperationException("HP invoke input changed.");
            inputClass.Get(); if (HpFirmwareFanTransport.Shape(Fields(inputClass)) != HpFirmwareFanTransport.Shape(metadata.Input))
                throw new InvalidOperationException("HP payload schema changed.");
            using (var payload = inputClass.CreateInstance()) {
                if (payload == null) throw new InvalidOperationException("HP embedded input instance unavailable.");
                payload["Sign"] = request.Signature; payload["Command"] = IntValue(request.Command, metadata.Input["Command"]);
                payload["CommandType"] = IntValue(request.CommandType, metadata.Input["CommandType"]); payload["Size"] = IntValue(request.Size, metadata.Input["Size"]);
                payload["hpqBData"] = request.Payload; parameters["InData"] = payload;
                // Called only for writes, once the payload is fully built and immediately before
                // invocation. If it throws, the method is not invoked.
                if (!read) beginWrite();
                var output = instance.InvokeMethod(request.Method, parameters, new InvokeMethodOptions { Timeout = Wait });
                try {
                    if (output == null || HpFirmwareFanTransport.Shape(Fields(output)) != HpFirmwareFanTransport.Shape(read ? metadata.GetOut : metadata.SetOut))
                        throw new InvalidOperationException("HP invoke output schema changed.");
                    // When ReturnValue exists, it goes through the same HpMaxFanProtocol.Success
                    // check as the embedded rwReturnCode.
                    if (Fields(output).ContainsKey("ReturnValue")) HpMaxFanProtocol.Success(output["ReturnValue"]);
                    using (var reply = output["OutData"] as ManagementBaseObject) {
                        if (reply == null) throw new InvalidOperationException("HP embedded reply missing.");
                        // Data is taken only for reads. A byte array is cloned so the returned
                        // reply does not share the WMI object's buffer.
                        object rawData = read ? reply["Data"] : null; byte[] bytes = rawData as byte[];
                        return new HpFanReply { ClassName = reply.ClassPath.ClassName, Fields = Fields(reply),
                            Code = reply["rwReturnCode"], Data = bytes == null ? rawData : (byte[])bytes.Clone() };
                    }
                } finally { if (output != null) output.Dispose(); }
            }
        }
    }
    public void Dispose() { if (!disposed) { disposed = true; instance.Dispose(); } }
}
