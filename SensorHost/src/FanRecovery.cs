/*
 * Picks the one CPU fan control channel from sensor evidence and decides which fan backend, if
 * any, still has recovery recorded on disk. FanRecognition.Select keeps only evidence whose chip
 * family, board flags, indices, identifier paths, names and RPM all qualify, and it demands
 * exactly one survivor. FanRecoveryInventory reads up to four journal files under a root, refusing
 * linked paths, and checks each with a strict JSON scanner before deserializing. It then validates
 * every active journal by its backend's rules. Pending returns the single backend with outstanding
 * recovery, or null, and Check and SystemProtocol gate admission on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Management;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal class FanChannelEvidence {
    public string BoardKey, Chip, HardwareId, ControlId, FanId;
    public string ControlName, FanName;
    public int ControlIndex, FanIndex;
    public bool KnownBoard, LegacyPhysicalBoard, SourceDefault;
    public double? Rpm;
}

internal class FanRecognition {
    public static readonly string[] NuvotonFamilies = new[] {
        "NCT610XD", "NCT6771F", "NCT6776F", "NCT6779D", "NCT6791D",
        "NCT6792D", "NCT6792DA", "NCT6793D", "NCT6795D", "NCT6796D",
        "NCT6796DR", "NCT6796DS", "NCT6797D", "NCT6798D", "NCT6799D",
        "NCT6701D", "NCT5585D"
    };
    public static readonly string[] IteFamilies = new[] {
        "IT8705F", "IT8712F", "IT8716F", "IT8718F", "IT8720F",
        "IT8726F", "IT8613E", "IT8620E", "IT8625E", "IT8628E", "IT8631E",
        "IT8638E", "IT8686E", "IT8688E", "IT8721F", "IT8728F",
        "IT8771E", "IT8772E", "IT8696E", "IT87952E", "IT8792E", "IT8790E",
        "IT8655E", "IT8665E", "IT8689E"
    };
    public static readonly string[] WinbondFamilies = new[] {
        "W83627EHF", "W83627DHG", "W83627DHGP", "W83667HG", "W83667HGB",
        "W83627THF"
    };
    public static readonly string[] FintekFamilies = new[] { "F71882", "F71889AD" };

    /// <summary>
    /// Matches chip names exactly and case-sensitively against the four family lists, so "nct6798d"
    /// is not supported.
    /// </summary>
    public static bool Supported(string c) {
        return NuvotonFamilies.Contains(c) || IteFamilies.Contains(c) ||
               WinbondFamilies.Contains(c) || FintekFamilies.Contains(c);
    }

    /// <summary>
    /// Trims, lowercases and collapses runs of spaces, underscores and hyphens into one space, then
    /// accepts only "cpu fan" optionally followed by 1 or #1. So "CPU_FAN", "cpu-fan #1" and "CPU
    /// Fan1" pass, while "CPU Fan 2" and "CPU OPT" do not. Names over 100 characters are refused
    /// before any regex runs.
    /// </summary>
    public static bool PrimaryCpuName(string name) {
        if (name == null || name.Length > 100) return false;
        var clean = Regex.Replace(name.Trim().ToLowerInvariant(), @"[\s_-]+", " ");
        return Regex.IsMatch(clean, @"^cpu fan(?:\s*#?\s*1)?$");
    }

    /// <summary>
    /// Drops a trailing " control" (eight characters) after normalizing, so "CPU_FAN Control"
    /// reduces to "cpu fan" and is then judged like a fan name.
    /// </summary>
    public static bool PrimaryCpuControlName(string name) {
        if (name == null || name.Length > 100) return false;
        var clean = Regex.Replace(name.Trim().ToLowerInvariant(), @"[\s_-]+", " ");
        if (clean.EndsWith(" control", StringComparison.Ordinal))
            clean = clean.Substring(0, clean.Length - 8);
        return PrimaryCpuName(clean);
    }

    /// <summary>
    /// Checks everything except RPM. The board must be known or a legacy physical board; otherwise
    /// it passes only as a default source on a Winbond chip. Control indices run 0 to 6 and fan
    /// indices 0 to 15, narrowed per family: ITE up to 5, NCT610XD up to 2, F71882 up to 3, and
    /// other Winbond and Fintek chips up to 2. Identifiers must nest exactly: chip NCT6798D with
    /// HardwareId "/lpc/nct6798d/0" and control 1 needs ControlId "/lpc/nct6798d/0/control/1".
    /// </summary>
    public static bool QualifiedMetadata(FanChannelEvidence e) {
        if (e == null || !Supported(e.Chip) || string.IsNullOrEmpty(e.BoardKey) ||
            e.BoardKey.Length > 200 ||
            (!e.KnownBoard && !e.LegacyPhysicalBoard &&
             (!e.SourceDefault || !WinbondFamilies.Contains(e.Chip))))
            return false;
        if (e.ControlIndex < 0 || e.ControlIndex > 6 ||
            e.FanIndex < 0 || e.FanIndex > 15) return false;
        if (IteFamilies.Contains(e.Chip) && e.ControlIndex >= 6) return false;
        if (e.Chip == "NCT610XD" && e.ControlIndex >= 3) return false;
        if ((WinbondFamilies.Contains(e.Chip) || FintekFamilies.Contains(e.Chip)) &&
            e.ControlIndex >= (e.Chip == "F71882" ? 4 : 3)) return false;
        string prefix = "/lpc/" + e.Chip.ToLowerInvariant() + "/";
        if (e.HardwareId == null || !Regex.IsMatch(e.HardwareId,
                "^" + Regex.Escape(prefix) + @"\d+$")) return false;
        if (e.ControlId != e.HardwareId + "/control/" + e.ControlIndex ||
            e.FanId != e.HardwareId + "/fan/" + e.FanIndex) return false;

        // A legacy physical board on NCT6791D with control 1 and fan 1 qualifies without name
        // checks; any other channel needs both names to read as the primary CPU fan.
        if (e.LegacyPhysicalBoard && e.Chip == "NCT6791D" &&
            e.ControlIndex == 1 && e.FanIndex == 1) return true;

        return PrimaryCpuControlName(e.ControlName) &&
               PrimaryCpuName(e.FanName);
    }

    /// <summary>
    /// Adds a live reading: RPM must be present, finite and between 100 and 1,000,000, so a stopped
    /// or unreported fan never qualifies.
    /// </summary>
    public static bool Qualified(FanChannelEvidence e) {
        return QualifiedMetadata(e) && e.Rpm.HasValue &&
               !double.IsNaN(e.Rpm.Value) && (!double.IsInfinity(e.Rpm.Value)) &&
               e.Rpm >= 100 && e.Rpm <= 1000000;
    }

    /// <summary>
    /// Requires exactly one qualifying channel. None and several throw with different messages, so
    /// two chips both showing a CPU fan block selection instead of one being picked.
    /// </summary>
    public static FanChannelEvidence Select(
            IEnumerable<FanChannelEvidence> evidence) {
        var qualified = evidence.Where(Qualified).ToArray();
        if (qualified.Length != 1)
            throw new InvalidOperationException(qualified.Length == 0
                ? "Controle do CPU_FAN não identificado com segurança."
                : "Identificação do CPU_FAN ambígua entre controladores.");
        return qualified[0];
    }
}
internal static class FanRecoveryInventory {
    /// <summary>
    /// Position matters: 0 is CPU, 1 system fans, 2 Acer fan modes and 3 the desktop fan group, and
    /// Read and Pending branch on these indices.
    /// </summary>
    static readonly string[] Names = { "cooler-control.json", "system-fans-control.json", "acer-fan-modes-control.json", "desktop-fans-control.json" };
    /// <summary>
    /// Invalid byte sequences throw. A leading byte order mark is kept as a character, which the
    /// scanner then rejects as an invalid scalar.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    internal static Dictionary<string, object> Decode(byte[] bytes) { return Decode(bytes, 16384); }
    internal static Dictionary<string, object> DecodeBounded64(byte[] bytes) { return Decode(bytes, 65536); }
    static Dictionary<string, object> Decode(byte[] bytes, int maximum) {
        if (bytes == null || bytes.Length == 0 || bytes.Length > maximum) throw new InvalidDataException("Journal size invalid.");
        return new JsonScan(Utf8.GetString(bytes)).Read();
    }
    /// <summary>
    /// Returns null only when the journal file itself is absent. Every existing directory from the
    /// root up to the volume root, and then the file, must not be a reparse point, so a symlink or
    /// junction anywhere on the path is refused. The desktop group file may reach 64 KiB; the
    /// others are capped at 16 KiB.
    /// </summary>
    static Dictionary<string, object> Read(string root, string name) {
        int maximum = name == Names[3] ? 65536 : 16384;
        string p = Path.Combine(root, name);
        for (var d = new DirectoryInfo(Path.GetFullPath(root)); d != null; d = d.Parent)
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Fan journal directory link refused.");
        try {
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Fan journal file link refused.");
            // Reads exactly the length measured at open, and FileShare.Read keeps writers out
            // meanwhile. A stream that ends early throws rather than decoding a partial journal.
            using (var stream = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length == 0 || stream.Length > maximum) throw new InvalidDataException("Journal size invalid.");
                byte[] b = new byte[(int)stream.Length];
                int used = 0;
                while (used < b.Length) {
                    int n = stream.Read(b, used, b.Length - used);
                    if (n == 0) throw new EndOfStreamException();
                    used += n;
                }
                return Decode(b, maximum);
            }
        } catch (FileNotFoundException) { return null; }
    }

    static string Text(Dictionary<string, object> d, string key) {
        object v;
        if (!d.TryGetValue(key, out v) || !(v is string) || ((string)v).Length == 0) throw new InvalidDataException("Fan journal identity invalid.");
        return (string)v;
    }
    /// <summary>
    /// Only an int from 0 to 255 passes, so values such as 1.5 or 300 are rejected.
    /// </summary>
    static int Byte(Dictionary<string, object> d, string key) {
        object v;
        if (!d.TryGetValue(key, out v) || !(v is int) || (int)v < 0 || (int)v > 255) throw new InvalidDataException("CPU journal original/command invalid.");
        return (int)v;
    }
    /// <summary>
    /// Checks only that the key holds a finite number of some numeric type; the value itself is
    /// discarded.
    /// </summary>
    static void Number(Dictionary<string, object> d, string key) {
        object v;
        if (!d.TryGetValue(key, out v) || !(v is int || v is long || v is double || v is decimal))
            throw new InvalidDataException("Journal boot number invalid.");
        double n = Convert.ToDouble(v);
        if (double.IsNaN(n) || double.IsInfinity(n)) throw new InvalidDataException("Journal boot number invalid.");
    }
    static bool Bool(Dictionary<string, object> d, string key) {
        object v;
        if (!d.TryGetValue(key, out v) || !(v is bool)) throw new InvalidDataException("Journal boolean invalid.");
        return (bool)v;
    }
    /// <summary>
    /// Validates every present journal before deciding, so one malformed file throws and blocks
    /// admission even when another backend is the pending one. Absent files and journals whose
    /// active flag is false add nothing. The desktop file counts when
    /// NativeFanGroupPolicy.ValidateEnvelope returns true.
    /// </summary>
    public static FanBackendScope? Pending(string root, string host) {
        ExclusiveAcerFanChannel.MutexName(host);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Fan journal root missing.");
        var pending = new List<FanBackendScope>();
        foreach (string name in Names) {
            var d = Read(root, name);
            if (d == null) continue;
            if (name == Names[3]) {
                if (NativeFanGroupPolicy.ValidateEnvelope(d, host)) pending.Add(FanBackendScope.Desktop);
                continue;
            }
            object active;
            if (!d.TryGetValue("active", out active) || !(active is bool)) throw new InvalidDataException("Fan journal activity is unknown.");
            if (!(bool)active) continue;
            // CPU journals need a target of at most 512 characters and a library equal to the
            // fixed hex value. An original mode and command that are both zero is refused; every
            // command present must be a byte, and boot_at must be a finite number.
            if (name == Names[0]) {
                if (Text(d, "target").Length > 512 ||
                    Text(d, "library") != "6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0") throw new InvalidDataException("CPU recovery identity unqualified.");
                if (Byte(d, "original_mode") == 0 && Byte(d, "original_command") == 0) throw new InvalidDataException("CPU recovery original unsafe.");
                Byte(d, "original_command");
                Number(d, "boot_at");
                if (d.ContainsKey("applied_command")) Byte(d, "applied_command");
                if (d.ContainsKey("previous_command")) Byte(d, "previous_command");
                object original;
                // With a non-null original_backend, the journal must be version 2 and its native
                // phase must pair with its reason: APPLIED with COMMAND_APPLIED, RESTORE_PENDING
                // with RESTORE_BEFORE_WRITE, TAKEOVER_PENDING with TAKEOVER_BEFORE_WRITE and
                // COMMAND_PENDING with COMMAND_BEFORE_WRITE. The last two phases also accept
                // ERROR_MAXIMUM_BEFORE_WRITE, so APPLIED with that reason throws.
                if (d.TryGetValue("original_backend", out original) && original != null) {
                    object version;
                    if (!(original is Dictionary<string, object>) || !d.TryGetValue("version", out version) || !Equals(version, 2))
                        throw new InvalidDataException("Native CPU recovery header invalid.");
                    string phase = Text(d, "native_phase");
                    string reason = Text(d, "reason");
                    string expected = phase == "APPLIED" ? "COMMAND_APPLIED" :
                        phase == "RESTORE_PENDING" ? "RESTORE_BEFORE_WRITE" :
                        phase == "TAKEOVER_PENDING" ? "TAKEOVER_BEFORE_WRITE" :
                        phase == "COMMAND_PENDING" ? "COMMAND_BEFORE_WRITE" : null;
                    if (expected == null || (reason != expected &&
                        (phase != "TAKEOVER_PENDING" && phase != "COMMAND_PENDING" ||
                         reason != "ERROR_MAXIMUM_BEFORE_WRITE")))
                        throw new InvalidDataException("Native CPU phase/reason invalid.");
                }
                pending.Add(FanBackendScope.Cpu);
            }
            else if (name == Names[1]) {
                // The kind picks both the backend and the target prefix, and the target must be
                // that prefix plus exactly 64 hex digits, for example "hp-bios-max-fan-v1:"
                // followed by a hash for HP.
                string kind = Text(d, "kind"), prefix;
                FanBackendScope backend;
                if (kind == "LENOVO_NAMED_FAN_FULLSPEED_V1") {
                    backend = FanBackendScope.Lenovo; prefix = "lenovo-named-fan-v1:";
                } else if (kind == "LENOVO_CAPABILITY_FAN_FULLSPEED_V1") {
                    backend = FanBackendScope.Lenovo; prefix = "lenovo-feature-fan-v1:";
                } else if (kind == "HP_BIOS_NAMED_MAX_FAN_V1") {
                    backend = FanBackendScope.Hp; prefix = "hp-bios-max-fan-v1:";
                } else throw new InvalidDataException("Unknown system fan recovery protocol.");
                if (Text(d, "scope") != "SYSTEM_FANS" ||
                    !Regex.IsMatch(Text(d, "target"),
                    "\\A" + Regex.Escape(prefix) + @"[0-9A-Fa-f]{64}\z"))
                    throw new InvalidDataException("System recovery target invalid.");
                object version; if (!d.TryGetValue("version", out version) || !Equals(version, 1)) throw new InvalidDataException("System recovery version invalid.");
                Number(d, "boot_at");
                // original_fullspeed only has to be a boolean, but applied_fullspeed must be true.
                // The phase pairs with its reason as APPLIED/COMMAND_APPLIED,
                // TAKEOVER_PENDING/TAKEOVER_BEFORE_WRITE or RESTORE_PENDING/RESTORE_BEFORE_WRITE.
                Bool(d, "original_fullspeed");
                if (!Bool(d, "applied_fullspeed")) throw new InvalidDataException("System recovery applied flag invalid.");
                string phase = Text(d, "phase");
                string expected = phase == "APPLIED" ? "COMMAND_APPLIED" : phase == "TAKEOVER_PENDING" ? "TAKEOVER_BEFORE_WRITE" :
                    phase == "RESTORE_PENDING" ? "RESTORE_BEFORE_WRITE" : null;
                if (expected == null || Text(d, "reason") != expected) throw new InvalidDataException("System recovery phase invalid.");
                pending.Add(backend);
            } else {
                // Acer journals are checked by constructing AcerFanModePolicy over a channel whose
                // read, write and dispose all throw, with a save callback that also throws.
                // Nothing reached through them can touch firmware or rewrite the journal, and the
                // policy object is then dropped.
                var header = new HeaderChannel(Text(d, "target"));
                new AcerFanModePolicy(header, x => { throw new InvalidOperationException("Journal header validation must not save."); },
                    d, host, Text(d, "boot_id"), () => DateTime.UtcNow);
                pending.Add(FanBackendScope.Acer);
            }
        }
        // More than one pending backend throws instead of choosing; otherwise the single one is
        // returned, or null when none is pending.
        if (pending.Count > 1) throw new InvalidDataException("Ambiguous recovery journals; no new controller may open.");
        return pending.Count == 0 ? default(FanBackendScope?) : pending[0];
    }
    internal static Dictionary<string, object> ReadGroup(string root) {
        return Read(root, Names[3]);
    }
    /// <summary>
    /// Runs the full Pending validation and returns null unless a Lenovo or HP system backend is
    /// pending. It then rereads the system journal to get its kind, and throws if the file vanished
    /// or went inactive between the two reads.
    /// </summary>
    public static string SystemProtocol(string root, string host) {
        FanBackendScope? pending = Pending(root, host);
        if (!pending.HasValue || pending.Value == FanBackendScope.Cpu ||
            pending.Value == FanBackendScope.Acer ||
            pending.Value == FanBackendScope.Desktop) return null;
        var d = Read(root, Names[1]);
        if (d == null || !Bool(d, "active")) throw new InvalidDataException("System recovery changed during admission.");
        string kind = Text(d, "kind");
        if (kind != "LENOVO_NAMED_FAN_FULLSPEED_V1" && kind != "LENOVO_CAPABILITY_FAN_FULLSPEED_V1" &&
            kind != "HP_BIOS_NAMED_MAX_FAN_V1") throw new InvalidDataException("Unknown system protocol.");
        return kind;
    }
    /// <summary>
    /// Passes when nothing is pending or the pending backend is the requested one.
    /// </summary>
    public static void Check(string root, string host, FanBackendScope requested) {
        FanBackendScope? pending = Pending(root, host);
        if (pending.HasValue && pending.Value != requested)
            throw new InvalidDataException("A different fan backend has unresolved recovery.");
    }
    /// <summary>
    /// Checks the JSON text structurally before JavaScriptSerializer parses it. It enforces unique
    /// keys per object, nesting no deeper than 16, standard scalars only, no raw control characters
    /// in strings, and nothing after the root value but whitespace.
    /// </summary>
    sealed class JsonScan {
        readonly string text;
        int at;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public JsonScan(string text) { this.text = text; }
        void Space() { while (at < text.Length && " \r\n\t".IndexOf(text[at]) >= 0) at++; }
        string String() {
            int start = at;
            if (at >= text.Length || text[at++] != '"') throw new InvalidDataException("JSON key/string missing.");
            while (at < text.Length) {
                char c = text[at++];
                if (c == '"') return json.Deserialize<string>(text.Substring(start, at - start));
                if (c < 0x20) break;
                if (c == '\\') {
                    if (at >= text.Length) break;
                    if (text[at++] == 'u') for (int i = 0; i < 4; i++) if (at >= text.Length || !Uri.IsHexDigit(text[at++])) throw new InvalidDataException("JSON escape invalid.");
                }
            }
            throw new InvalidDataException("JSON string incomplete.");
        }
        /// <summary>
        /// Depth grows by one per nested object or array, so a value at depth 17 throws. Any
        /// separator other than a comma or the closing bracket throws, and trailing commas fail
        /// too: in {"a":1,} the next key is missing, and in [1,] the ']' is not a valid scalar.
        /// </summary>
        void Value(int depth) {
            if (depth > 16) throw new InvalidDataException("Journal nesting excessive.");
            Space(); if (at >= text.Length) throw new InvalidDataException("Journal value missing.");
            char c = text[at];
            if (c == '{') { at++; Space(); var keys = new HashSet<string>(StringComparer.Ordinal);
                if (at < text.Length && text[at] == '}') { at++; return; }
                do { Space(); if (!keys.Add(String())) throw new InvalidDataException("Duplicate journal key."); Space();
                    if (at >= text.Length || text[at++] != ':') throw new InvalidDataException("JSON colon missing.");
                    Value(depth + 1); Space();
                    if (at >= text.Length) break;
                    c = text[at++]; if (c == '}') return;
                } while (c == ','); throw new InvalidDataException("Journal object incomplete."); }
            if (c == '[') { at++; Space(); if (at < text.Length && text[at] == ']') { at++; return; }
                do { Value(depth + 1); Space(); if (at >= text.Length) break;
                    c = text[at++]; if (c == ']') return;
                } while (c == ','); throw new InvalidDataException("Journal array incomplete."); }
            if (c == '"') { String(); return; }
            // Numbers follow JSON: no plus sign and no leading zeros, so "01" consumes only "0",
            // and the stray "1" fails at the next check.
            var m = Regex.Match(text.Substring(at), @"\A(?:true|false|null|-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)");
            if (!m.Success) throw new InvalidDataException("Invalid journal scalar.");
            at += m.Length;
        }
        /// <summary>
        /// The root must be an object: "[]" passes the scan but is not a dictionary after
        /// deserializing, so it throws.
        /// </summary>
        public Dictionary<string, object> Read() { Value(0); Space(); if (at != text.Length) throw new InvalidDataException("Journal trailing content."); var d = json.DeserializeObject(text) as Dictionary<string, object>; if (d == null) throw new InvalidDataException("Journal root must be an object."); return d; }
    }
    /// <summary>
    /// Exposes only the journal's target and a fixed protocol kind; reading, writing and disposing
    /// all throw.
    /// </summary>
    sealed class HeaderChannel : IAcerFanModeChannel {
        readonly string target;
        public HeaderChannel(string target) { this.target = target; }
        public string TargetId { get { return target; } }
        public string ProtocolKind { get { return "ACER_GAMING_FAN_MODE_PAIR_V1"; } }
        public AcerModeState ReadModes() { throw new InvalidOperationException("Header validation cannot read firmware."); }
        public void SetModesChecked(AcerModeState e, byte m, byte? c, byte? g, Action p, Action a) { throw new InvalidOperationException("Header validation cannot write firmware."); }
        public void Dispose() { throw new InvalidOperationException("Header validation cannot dispose a real channel."); }
    }
}
