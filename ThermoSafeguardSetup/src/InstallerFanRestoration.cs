/*
 * Checks the fan restoration journals under a data root's "state" folder and throws if any still
 * reports restoration pending or has an unexpected shape. Verify first requires a canonical root
 * and refuses reparse points on the path, and a missing state folder means there is nothing to
 * check. Each journal is read whole under a size limit as strict UTF-8, then checked by JsonScan
 * before JavaScriptSerializer builds the dictionary. The USB inventory and the grouped file get
 * extra structural checks. Malformed data raises InvalidDataException, and pending restoration
 * raises IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class InstallerFanRestoration
{
    /// <summary>
    /// Verify compares names against Names[3], so that entry gets the 64 KiB limit and the channels
    /// checks; the others are limited to 16 KiB.
    /// </summary>
    private static readonly string[] Names = new[] {
        "cooler-control.json",
        "system-fans-control.json",
        "acer-fan-modes-control.json",
        "desktop-fans-control.json"
    };
    /// <summary>
    /// Single-pass checker that moves the cursor at through the text without building values,
    /// rejecting duplicate keys, excessive nesting and trailing content before the same text is
    /// deserialized.
    /// </summary>
    private sealed class JsonScan
    {
        private readonly string text;
        private int at;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public JsonScan(string text) { this.text = text; }
        /// <summary>
        /// Skips only the four JSON whitespace characters.
        /// </summary>
        private void Space() { while (at < text.Length && " \r\n\t".IndexOf(text[at]) >= 0) at++; }
        private string String()
        {
            int start = at;
            if (at >= text.Length || text[at++] != '"') throw new InvalidDataException("JSON key/string missing.");
            while (at < text.Length)
            {
                char c = text[at++];
                if (c == '"') return json.Deserialize<string>(text.Substring(start, at - start));
                // Raw control characters, like text ending mid-string, fall through to the
                // "incomplete" exception.
                if (c < 0x20) break;
                if (c == '\\')
                {
                    if (at >= text.Length) break;
                    if (text[at++] == 'u')
                        for (int i = 0; i < 4; i++)
                            if (at >= text.Length || !Uri.IsHexDigit(text[at++])) throw new InvalidDataException("JSON escape invalid.");
                }
            }
            throw new InvalidDataException("JSON string incomplete.");
        }
        private void Value(int depth)
        {
            // Values more than 16 levels below the root throw, which bounds the recursion.
            if (depth > 16) throw new InvalidDataException("Journal nesting excessive.");
            Space();
            if (at >= text.Length) throw new InvalidDataException("Journal value missing.");
            char c = text[at];
            if (c == '{')
            {
                at++;
                Space();
                var keys = new HashSet<string>(StringComparer.Ordinal);
                // An empty object returns here; a trailing comma such as {"a":1,} fails because
                // String then expects a quote.
                if (at < text.Length && text[at] == '}') { at++; return; }
                while (true)
                {
                    Space();
                    if (!keys.Add(String())) throw new InvalidDataException("Duplicate journal key.");
                    Space();
                    if (at >= text.Length || text[at++] != ':') throw new InvalidDataException("JSON colon missing.");
                    Value(depth + 1);
                    Space();
                    if (at >= text.Length) break;
                    char d = text[at++];
                    if (d == '}') return;
                    if (d != ',') break;
                }
                throw new InvalidDataException("Journal object incomplete.");
            }
            if (c == '[')
            {
                at++;
                Space();
                if (at < text.Length && text[at] == ']') { at++; return; }
                while (true)
                {
                    Value(depth + 1);
                    Space();
                    if (at >= text.Length) break;
                    char d = text[at++];
                    if (d == ']') return;
                    if (d != ',') break;
                }
                throw new InvalidDataException("Journal array incomplete.");
            }
            if (c == '"') { String(); return; }
            // Scalars are matched from the cursor. Example: "-1.5e3" consumes six characters,
            // while "01" matches only "0" and the leftover "1" then fails the separator check.
            var m = Regex.Match(text.Substring(at), "\\A(?:true|false|null|-?(?:0|[1-9][0-9]*)(?:\\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)");
            if (!m.Success) throw new InvalidDataException("Invalid journal scalar.");
            at += m.Length;
        }
        public Dictionary<string, object> Read()
        {
            Value(0);
            Space();
            if (at != text.Length) throw new InvalidDataException("Journal trailing content.");
            // A root array or scalar passes the scan but is rejected here.
            var data = json.DeserializeObject(text) as Dictionary<string, object>;
            if (data == null) throw new InvalidDataException("Journal root must be an object.");
            return data;
        }
    }
    /// <summary>
    /// Requires a string "data_root" entry and returns it in canonical form.
    /// </summary>
    internal static string DataRoot(Dictionary<string, object> lifecycle)
    {
        object raw; if (!lifecycle.TryGetValue("data_root", out raw) || !(raw is string)) throw new InvalidDataException("Missing authenticated fan data root.");
        return CanonicalRoot((string)raw);
    }
    /// <summary>
    /// Accepts only a rooted path already in full form, ignoring slash direction, case and trailing
    /// separators. Example: "C:/Data/Fan/" returns "C:\Data\Fan", while "C:\Data\..\Fan" or a bare
    /// drive root throws.
    /// </summary>
    private static string CanonicalRoot(string path) {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new InvalidDataException("Invalid fan data root.");
        string clean = Path.GetFullPath(path).TrimEnd('\\');
        if (!string.Equals(clean, path.Replace('/', '\\').TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || string.Equals(clean, Path.GetPathRoot(clean).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Noncanonical fan data root.");
        return clean;
    }
    private static void NoLinks(string path) {
        // Walks from the path up to the drive root; levels that do not exist are skipped, so a
        // state folder not yet created still has its parents checked.
        for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent) { try { if ((File.GetAttributes(d.FullName) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Fan restoration directory link refused."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } }
    }
    /// <summary>
    /// Returns null when the file is absent, which callers treat as nothing pending.
    /// </summary>
    private static Dictionary<string, object> Read(string state, string name, int limit)
    {
        string p = Path.Combine(state, name);
        try {
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Fan restoration file link refused.");
            using (var f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Empty files are rejected as well as oversized ones.
                if (f.Length <= 0 || f.Length > limit) throw new InvalidDataException("Fan restoration journal size invalid.");
                // Reads until the buffer is full, because one Read call may return fewer bytes; a
                // zero read means the file ended early.
                var b = new byte[(int)f.Length]; int n = 0; while (n < b.Length) { int r = f.Read(b, n, b.Length - n); if (r == 0) throw new EndOfStreamException(); n += r; }
                // The throwing decoder rejects invalid UTF-8, and a leading byte order mark
                // decodes to a character the scanner does not accept.
                return new JsonScan(new UTF8Encoding(false, true).GetString(b)).Read();
            }
        }
        catch (FileNotFoundException) { return null; }
    }
    /// <summary>
    /// A missing or non-boolean "active" counts as malformed, not as false.
    /// </summary>
    private static bool Active(Dictionary<string, object> data) {
        object v; if (!data.TryGetValue("active", out v) || !(v is bool)) throw new InvalidDataException("Unknown fan restoration state.");
        return (bool)v;
    }
    /// <summary>
    /// Null means no USB inventory and passes. Otherwise the count of five plus the four lookups
    /// and Active leave room for exactly schema, host, revision, controllers and active.
    /// </summary>
    internal static void VerifyUsb(Dictionary<string, object> data)
    {
        if (data == null) return;
        object schema, host, revision, controllersObj;
        if (data.Count != 5 || !data.TryGetValue("schema", out schema) || !object.Equals(schema, 1)
            || !data.TryGetValue("host", out host) || !(host is string) || !Regex.IsMatch((string)host, "\\A[0-9a-f]{64}\\z")
            || !data.TryGetValue("revision", out revision) || !(revision is int || revision is long) || Convert.ToInt64(revision) < 0
            || !data.TryGetValue("controllers", out controllersObj) || !(controllersObj is Dictionary<string, object>)) throw new InvalidDataException("Unknown USB fan inventory.");
        // The top-level flag is checked before any controller entry.
        if (Active(data)) throw new IOException("USB fan restoration remains pending; installation preserved.");
        var controllers = (Dictionary<string, object>)controllersObj;
        if (controllers.Count > 16) throw new InvalidDataException("USB inventory excessive.");
        foreach (var item in controllers)
        {
            // Controller keys must be 64 lowercase hex characters, the same form as host.
            if (!Regex.IsMatch(item.Key, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("USB controller identity invalid.");
            var header = item.Value as Dictionary<string, object>;
            object journalObj, descriptor;
            if (header == null || header.Count != 2 || !header.TryGetValue("journal", out journalObj) || !(journalObj is Dictionary<string, object>) || !header.TryGetValue("descriptor", out descriptor) || !(descriptor is Dictionary<string, object>)) throw new InvalidDataException("USB controller recovery header invalid.");
            var journal = (Dictionary<string, object>)journalObj;
            object phase, identity;
            // Each controller journal must be inactive, in phase "RESTORED" and carry its own key
            // as identity; otherwise restoration is still pending. The descriptor is only checked
            // to be an object.
            if (Active(journal) || !journal.TryGetValue("phase", out phase) || !object.Equals(phase, "RESTORED") || !journal.TryGetValue("identity", out identity) || !object.Equals(identity, item.Key)) throw new IOException("USB controller restoration remains pending.");
        }
    }
    /// <summary>
    /// Checks run in a fixed order, USB inventory first and then Names in sequence, and the first
    /// failure throws and stops the rest.
    /// </summary>
    internal static void Verify(string dataRoot)
    {
        string state = Path.Combine(CanonicalRoot(dataRoot), "state"); NoLinks(state);
        // A missing state folder means nothing was recorded, but a file at that path is malformed.
        if (!Directory.Exists(state)) { if (File.Exists(state)) throw new InvalidDataException("Fan state root is not a directory."); return; }
        VerifyUsb(Read(state, "usb-fans-control.json", 65536));
        foreach (string name in Names) {
            Dictionary<string, object> data = Read(state, name, name == Names[3] ? 65536 : 16384); if (data == null) continue;
            if (Active(data)) throw new IOException("Fan restoration remains pending; installation preserved.");
            if (name == Names[3])
            {
                // A string is excluded explicitly because it would otherwise pass as an enumerable
                // of characters.
                object members; if (!data.TryGetValue("channels", out members) || members is string || !(members is System.Collections.IEnumerable)) throw new InvalidDataException("Unknown grouped fan restoration state.");
                int c = 0;
                // Each member must be an object with a "journal" key; a null journal skips that
                // member. More than 16 members throws, and any other journal must be an inactive
                // object.
                foreach (object raw in (System.Collections.IEnumerable)members) { var m = raw as Dictionary<string, object>; object journalObj; if (++c > 16 || m == null || !m.TryGetValue("journal", out journalObj)) throw new InvalidDataException("Invalid grouped fan restoration member."); if (journalObj == null) continue; var j = journalObj as Dictionary<string, object>; if (j == null || Active(j)) throw new IOException("Grouped fan restoration remains pending."); }
                // At least one member must be present.
                if (c == 0) throw new InvalidDataException("Empty grouped fan restoration state.");
            }
        }
    }
}
