/*
 * Derives two identifiers for the local machine: a host hash from the registry MachineGuid, and a
 * boot identifier that combines that hash with the operating system's last boot time read through
 * WMI. ReadHost must run first, since ReadBoot and BootFromMetadata accept only the 64-hex host it
 * produces. The boot time must come from exactly one local Win32_OperatingSystem instance; it is
 * then parsed from DMTF text into UTC ticks and hashed, so the boot identifier changes after each
 * reboot.
 */
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class FanPlatformIdentity {
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as uppercase hex with the dashes removed, so the
    /// result is always 64 characters, the shape BootFromMetadata requires of a host.
    /// </summary>
    static string Digest(string value) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)))
            .Replace("-", "");
    }

    /// <summary>
    /// Takes object because the registry returns an untyped value. Non-strings, unparsable text and
    /// the all-zero GUID are refused, and formatting with "D" lets braced or uppercase registry
    /// text hash the same as the plain lowercase form.
    /// </summary>
    public static string HostFromMachineGuid(object value) {
        Guid parsed;
        if (!(value is string) || !Guid.TryParse((string) value, out parsed) || parsed == Guid.Empty)
            throw new InvalidOperationException("Local fan host identity unavailable.");
        return Digest("ThermoSafeguard system fans v1:" + parsed.ToString("D"));
    }

    public static string ReadHost() {
        // Opens the 64-bit registry view so a 32-bit process reads this key rather than a
        // redirected one; a missing key or a missing value ends in the same exception.
        using (var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(
               Microsoft.Win32.RegistryHive.LocalMachine,
               Microsoft.Win32.RegistryView.Registry64))
        using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
            if (key == null) throw new InvalidOperationException("Local fan host identity unavailable.");
            return HostFromMachineGuid(key.GetValue("MachineGuid"));
        }
    }

    static int Part(string value, int at, int count) {
        return int.Parse(value.Substring(at, count), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Requires the full DMTF form: fourteen digits, a six-digit microsecond fraction and a signed
    /// offset in minutes. The fields are labeled UTC and the offset is subtracted by hand, so the
    /// machine's time zone plays no part: a time of 03:04:05.500000+060 becomes 02:04:05.5 UTC,
    /// with microseconds times ten giving ticks. Out-of-range fields such as month 13 are rethrown
    /// as InvalidOperationException.
    /// </summary>
    public static long BootUtcTicks(string dmtf) {
        if (!Regex.IsMatch(dmtf ?? "", @"\A[0-9]{14}\.[0-9]{6}[+-][0-9]{3}\z"))
            throw new InvalidOperationException("A fully specified DMTF boot time is required.");
        DateTime local;
        int offsetMinutes;
        long ticks;
        try {
            local = new DateTime(Part(dmtf, 0, 4), Part(dmtf, 4, 2), Part(dmtf, 6, 2),
                Part(dmtf, 8, 2), Part(dmtf, 10, 2), Part(dmtf, 12, 2), DateTimeKind.Utc)
                .AddTicks(Part(dmtf, 15, 6) * 10L);
            offsetMinutes = Part(dmtf, 22, 3) * (dmtf[21] == '+' ? 1 : -1);
            ticks = local.AddMinutes(-offsetMinutes).Ticks;
        } catch (ArgumentException e) {
            throw new InvalidOperationException("Invalid DMTF boot instant.", e);
        }
        return ticks;
    }

    /// <summary>
    /// Accepts the reading only when it is the single Win32_OperatingSystem instance in root\cimv2
    /// on this machine and is a scalar DateTime held as a string. The host is uppercased before
    /// hashing, so either hex case gives the same identifier.
    /// </summary>
    public static string BootFromMetadata(string host, FanBootMetadata metadata) {
        if (!Regex.IsMatch(host ?? "", @"\A[0-9A-Fa-f]{64}\z") ||
            metadata == null || metadata.Instances != 1 ||
            (!string.Equals(metadata.Server, ".", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(metadata.Server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ||
            !string.Equals(metadata.Namespace, @"root\cimv2", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(metadata.ClassName, "Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase) ||
            metadata.Type != CimType.DateTime || metadata.Array || !(metadata.Value is string))
            throw new InvalidOperationException("A unique typed local OS boot instance is required.");
        return "wmi-boot-v1:" + Digest(host.ToUpperInvariant() + "|" +
            BootUtcTicks((string) metadata.Value).ToString(CultureInfo.InvariantCulture));
    }

    public static string ReadBoot(string host) {
        var scope = new ManagementScope(@"\\.\root\cimv2");
        scope.Options.Timeout = TimeSpan.FromSeconds(2);
        scope.Options.EnablePrivileges = false;
        FanBootMetadata metadata = null;
        int count = 0;

        var searcher = new ManagementObjectSearcher(scope,
            new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem"),
            new EnumerationOptions {
                Timeout = TimeSpan.FromSeconds(2),
                ReturnImmediately = true,
                Rewindable = false,
                EnsureLocatable = true
            });
        // Enumerates forward only with two-second limits. The loop stops at a second instance with
        // count at 2, and the write-back below turns that into a rejection; finding no instance
        // leaves metadata null, which is also rejected.
        using (searcher) using (var results = searcher.Get()) foreach (ManagementObject instance in results) using (instance) {
            count++;
            if (count > 1) break;
            var property = instance.Properties["LastBootUpTime"];
            if (property == null) throw new InvalidOperationException("OS boot property missing.");
            metadata = new FanBootMetadata {
                Server = instance.Path.Server,
                Namespace = instance.Path.NamespacePath,
                ClassName = instance.Path.ClassName,
                Instances = count,
                Type = property.Type,
                Array = property.IsArray,
                Value = property.Value
            };
        }
        if (metadata != null) metadata.Instances = count;
        return BootFromMetadata(host, metadata);
    }
}
