/*
 * Picks the fan-control scope for this machine (CPU, desktop, or a vendor-specific one) from a
 * pending recovery scope, detected CPU and desktop metadata, a desktop confirmation in config.json
 * and the local WMI manufacturer. The constructor starts a background thread that calls
 * FanProviderReadiness.Discover with the supplied loader. While the provider is not ready, the
 * thread retries with growing delays, then stores the first plan or the last error. All of that
 * state sits under one lock; Current, Ended and Error read it, and Dispose sets the stop flag and
 * wakes the waiting thread so it exits without publishing a plan.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;

internal sealed class FanBackendSelector : System.IDisposable
{
    /// <summary>
    /// sync guards stop, ended, error and plan, and is also the monitor that Run waits on and
    /// Dispose pulses.
    /// </summary>
    private readonly object sync = new object();
    private readonly System.Threading.Thread owner;
    private readonly System.Func<FanBackendPlan> loader;
    private bool stop;
    private bool ended;
    private string error = "";
    private FanBackendPlan plan;

    public FanBackendSelector(System.Func<FanBackendPlan> loader)
    {
        if (loader == null) throw new System.ArgumentNullException("loader");
        this.loader = loader;
        // The thread is a background thread, so it never keeps the process alive, and it starts at
        // once, so the loader may run before the constructor returns.
        owner = new System.Threading.Thread(Run); owner.IsBackground = true;
        owner.Name = "ThermoSafeguard fan metadata selector"; owner.Start();
    }

    public static void ValidateStateRoot(string state)
    {
        // state must resolve, ignoring case, to the "state" folder directly under
        // MonitorPaths.DataRoot and must then pass the reparse check; an empty DataRoot rejects
        // every path.
        if (string.IsNullOrEmpty(MonitorPaths.DataRoot) ||
            !string.Equals(Path.GetFullPath(state), Path.GetFullPath(Path.Combine(MonitorPaths.DataRoot, "state")), System.StringComparison.OrdinalIgnoreCase))
            throw new System.InvalidOperationException("Fan state is not bound to the verified reader owner.");
        MonitorPaths.AssertNoReparse(state);
    }

    public static FanBackendScope Choose(
        FanBackendScope? pending,
        bool hasSuperIO,
        string manufacturer)
    {
        // A pending Cpu or Desktop scope wins outright, without consulting the manufacturer or
        // Super I/O.
        if (pending == FanBackendScope.Cpu || pending == FanBackendScope.Desktop) return pending.Value;
        // A null manufacturer becomes empty and matches no vendor; trimming and upper-casing make
        // spacing and letter case irrelevant when matching the vendor strings.
        string maker = (manufacturer ?? "").Trim().ToUpperInvariant();
        System.Nullable<FanBackendScope> own =
            maker == "LENOVO" ? FanBackendScope.Lenovo :
            (maker == "HP" || maker == "HEWLETT-PACKARD" ||
             maker == "HP INC.") ? FanBackendScope.Hp :
            (maker == "ACER" || maker == "ACER INC." ||
             maker == "ACER INCORPORATED") ? FanBackendScope.Acer :
            new System.Nullable<FanBackendScope>();
        // A pending vendor scope must equal the vendor derived from the current manufacturer, so a
        // recovery scope recorded for one vendor throws on a machine reporting another.
        if (pending.HasValue)
        {
            if (!own.HasValue || own.Value != pending.Value)
                throw new System.IO.InvalidDataException("Recovery protocol does not match the current manufacturer.");
            return pending.Value;
        }
        // Without a pending scope, Super I/O presence beats any vendor match, and with neither
        // one, selection fails.
        if (hasSuperIO) return FanBackendScope.Cpu;
        if (own.HasValue) return own.Value;
        throw new System.InvalidOperationException(
            "Controlador não validado: nenhum protocolo de ventoinhas qualificado.");
    }

    private static string Manufacturer()
    {
        // Queries the local cimv2 namespace with a two-second connect timeout, a two-second
        // enumeration timeout and no privilege elevation.
        var scope = new System.Management.ManagementScope(@"\\.\root\cimv2");
        scope.Options.Timeout = System.TimeSpan.FromSeconds(2);
        scope.Options.EnablePrivileges = false;
        string value = null; int rows = 0;
        using (var search = new System.Management.ManagementObjectSearcher(
            scope, new System.Management.ObjectQuery(
                "SELECT Manufacturer FROM Win32_ComputerSystem"),
            new System.Management.EnumerationOptions {
                Timeout = System.TimeSpan.FromSeconds(2),
                ReturnImmediately = true,
                Rewindable = false,
                EnsureLocatable = true }))
        using (var results = search.Get())
        foreach (System.Management.ManagementObject row in results)
        using (row) {
            // Stopping at the second row lets rows reach 2, so the uniqueness check below fails
            // instead of the loop reading further.
            if (++rows > 1) break;
            var property = row.Properties["Manufacturer"];
            var path = row.Path;
            // Each row must come from this machine's root\cimv2 Win32_ComputerSystem class and
            // carry a non-array, non-blank string of at most 256 characters; any other row throws
            // rather than being skipped.
            if (!(string.Equals(path.Server, ".", System.StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(path.Server, System.Environment.MachineName, System.StringComparison.OrdinalIgnoreCase)) ||
                !string.Equals(path.NamespacePath, @"root\cimv2", System.StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(path.ClassName, "Win32_ComputerSystem", System.StringComparison.OrdinalIgnoreCase) ||
                property == null || property.Type != System.Management.CimType.String ||
                property.IsArray || !(property.Value is string) ||
                string.IsNullOrWhiteSpace((string)property.Value) ||
                ((string)property.Value).Length > 256)
                throw new System.InvalidOperationException(
                    "Local manufacturer metadata is not qualified.");
            value = (string)property.Value;
        }
        // Zero rows and more than one row both fail.
        if (rows != 1) throw new System.InvalidOperationException(
            "A unique local computer manufacturer is required.");
        return value;
    }

    internal static FanBackendPlan Plan(
        string host,
        FanBackendScope? pending,
        System.Func<bool> cpuMetadata,
        System.Func<string> manufacturer)
    {
        // MutexName(host) is invoked before the argument checks, so any exception it raises for
        // host surfaces first.
        ExclusiveAcerFanChannel.MutexName(host);
        // A pending value outside the enum is treated as corrupt recovery data.
        if (pending.HasValue &&
            !System.Enum.IsDefined(typeof(FanBackendScope), pending.Value))
            throw new System.IO.InvalidDataException("Unknown recovery scope.");
        if (cpuMetadata == null || manufacturer == null)
            throw new System.ArgumentNullException();
        // CPU metadata is probed only when nothing is pending.
        bool cpu = pending == null && cpuMetadata();
        // The manufacturer is read only when Choose can need it, either for a pending vendor scope
        // or when nothing is pending and CPU metadata is absent. Example: pending null and cpu
        // true give company null, and Choose returns Cpu.
        string company = (pending != FanBackendScope.Cpu &&
                pending != FanBackendScope.Desktop &&
                (pending.HasValue || !cpu)) ? manufacturer() : null;
        return new FanBackendPlan(
            Choose(pending, cpu, company), host, company);
    }

    internal static FanBackendPlan Plan(
        string host,
        FanBackendScope? pending,
        System.Func<bool> desktopMetadata,
        System.Func<bool> cpuMetadata,
        System.Func<string> manufacturer)
    {
        // This overload never treats desktop as explicitly confirmed.
        return Plan(host, pending, desktopMetadata, cpuMetadata, manufacturer,
                    delegate { return false; });
    }

    internal static FanBackendPlan Plan(
        string host,
        FanBackendScope? pending,
        System.Func<bool> desktopMetadata,
        System.Func<bool> cpuMetadata,
        System.Func<string> manufacturer,
        System.Func<bool> explicitDesktop)
    {
        ExclusiveAcerFanChannel.MutexName(host);
        // A pending scope goes to the four-argument overload, so desktopMetadata and
        // explicitDesktop are never consulted during recovery.
        if (pending.HasValue)
            return Plan(host, pending, cpuMetadata, manufacturer);
        if (desktopMetadata == null || cpuMetadata == null ||
            manufacturer == null || explicitDesktop == null)
            throw new System.ArgumentNullException();
        // An explicit desktop confirmation must be backed by desktop metadata, or selection fails
        // instead of falling through.
        if (explicitDesktop())
        {
            if (!desktopMetadata())
                throw new System.InvalidOperationException(
                    "Seleção de ventoinhas incompatível com este grupo.");
            return new FanBackendPlan(
                FanBackendScope.Desktop, host, null);
        }
        // The order is CPU metadata, then desktop metadata, then the manufacturer.
        if (cpuMetadata())
            return new FanBackendPlan(FanBackendScope.Cpu, host, null);
        if (desktopMetadata())
            return new FanBackendPlan(FanBackendScope.Desktop, host, null);
        // CPU was already ruled out, so passing false makes Choose depend on the vendor match
        // alone.
        return Plan(host, null, delegate { return false; }, manufacturer);
    }

    internal static bool ExplicitDesktop(string state)
    {
        // config.json is read from the directory that holds state, not from inside it.
        string path = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(state)), "config.json");
        MonitorPaths.AssertNoReparse(path);
        try
        {
            using (var stream = new System.IO.FileStream(
                path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // An empty file or one over 16 KiB is rejected before any bytes are read.
                if (stream.Length == 0 || stream.Length > 16 * 1024)
                    throw new System.IO.InvalidDataException(
                        "Configuração de ventoinhas inválida.");
                byte[] config = new byte[checked((int)stream.Length)];
                int offset = 0;
                // Read may return fewer bytes than asked, so this loops; a zero read before the
                // buffer is full means the file shrank.
                while (offset < config.Length)
                {
                    int step = stream.Read(
                        config, offset, config.Length - offset);
                    if (step == 0) throw new System.IO.EndOfStreamException();
                    offset += step;
                }
                var values = FanRecoveryInventory.Decode(config);
                object raw;
                // A missing key means not confirmed, while a present non-boolean value is an
                // error.
                if (!values.TryGetValue("desktop_fans_confirmed", out raw)) return false;
                if (!(raw is bool))
                    throw new System.IO.InvalidDataException(
                        "Confirmação de ventoinhas inválida.");
                return (bool)raw;
            }
        }
        catch (System.IO.FileNotFoundException)
        {
            // Only a missing file counts as no confirmation; other I/O failures propagate.
            return false;
        }
    }

    internal static FanBackendPlan Discover(
        string state, System.Func<bool> cpuMetadata,
        System.Func<bool> desktopMetadata)
    {
        // The state path is validated before the host read or the inventory touches it.
        ValidateStateRoot(state);
        string host = FanPlatformIdentity.ReadHost();
        FanBackendScope? pending = FanRecoveryInventory.Pending(state, host);
        // The manufacturer goes in as a delegate, so WMI is queried only if the plan reaches the
        // vendor path.
        return Plan(host, pending, desktopMetadata, cpuMetadata, Manufacturer,
                    delegate { return ExplicitDesktop(state); });
    }

    private static FanBackendPlan Discover(
        string state, System.Func<bool> cpuMetadata)
    {
        ValidateStateRoot(state);
        string host = FanPlatformIdentity.ReadHost();
        FanBackendScope? pending = FanRecoveryInventory.Pending(state, host);
        // Uses the overload without desktop checks, so only CPU metadata or the manufacturer can
        // decide when nothing is pending.
        return Plan(host, pending, cpuMetadata, Manufacturer);
    }

    private void Run()
    {
        try
        {
            // failures counts not-ready results, and the delay index is capped at 4. Example: the
            // third failure uses DelayMilliseconds(3), and the fifth and later ones use
            // DelayMilliseconds(4).
            int failures = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // Checked before each attempt, so a Dispose during backoff or before the first
                // attempt ends the loop.
                lock (sync) if (stop) return;
                try
                {
                    FanBackendPlan discovered = FanProviderReadiness.Discover(loader);
                    if (discovered == null) throw new System.InvalidOperationException(
                        "Missing fan backend selection.");
                    // A plan found after Dispose is dropped, so Current never shows it.
                    lock (sync) if (!stop) plan = discovered;
                    return;
                }
                catch (FanProviderNotReady ex)
                {
                    // The deadline is absolute on the stopwatch, so after an early wakeup the loop
                    // waits only for the remaining time.
                    long due = clock.ElapsedMilliseconds +
                        FanProviderReadiness.DelayMilliseconds(
                            System.Math.Min(++failures, 4));
                    lock (sync)
                    {
                        error = ex.Message;
                        while (!stop)
                        {
                            long delay = due - clock.ElapsedMilliseconds;
                            if (delay <= 0) break;
                            // Wait releases sync, which lets Dispose take the lock and pulse; each
                            // wait is capped at 60 seconds, after which the remaining time is
                            // recomputed.
                            System.Threading.Monitor.Wait(
                                sync, (int)System.Math.Min(delay, 60000L));
                        }
                        if (stop) return;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any other failure ends the thread, and only the innermost exception's message is
            // kept.
            lock (sync) error = ex.GetBaseException().Message;
        }
        finally
        {
            // Ended becomes true on every exit: success, stop or failure.
            lock (sync) ended = true;
        }
    }

    /// <summary>
    /// Returns null after Dispose and until a plan is found.
    /// </summary>
    public FanBackendPlan Current
    { get { lock (sync) return stop ? null : plan; } }
    public bool Ended
    { get { lock (sync) return ended; } }
    public string Error
    { get { lock (sync) return error; } }
    /// <summary>
    /// PulseAll wakes Run from its backoff wait so it sees stop at once.
    /// </summary>
    public void Dispose() { lock (sync) { stop = true; System.Threading.Monitor.PulseAll(sync); } }
}
