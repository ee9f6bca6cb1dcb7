using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The installer keeps its state in statics and its wizard is WinForms: its tests run one at a time.
[CollectionDefinition("Installer", DisableParallelization = true)]
public class InstallerCollection {}

// Reaches the private members of the partial class ProductInstaller, and holds the tests' own folders and documents.
static class Setup {
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static object Call(Type type, string name, params object[] args) {
        try { return type.GetMethod(name, Any).Invoke(null, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
    public static object Call(string name, params object[] args) { return Call(typeof(ProductInstaller), name, args); }
    public static object Get(string field) { return typeof(ProductInstaller).GetField(field, Any).GetValue(null); }
    public static void Set(string field, object value) { typeof(ProductInstaller).GetField(field, Any).SetValue(null, value); }
    public static string T(string source) { return (string)Call("T", source); }

    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static Dictionary<string, object> Doc(string json) { return (Dictionary<string, object>)Json.DeserializeObject(json); }
    public static string Text(object value) { return Json.Serialize(value); }
    // Sets the dotted path of "path=json" in the document, or removes it when nothing follows "=".
    public static Dictionary<string, object> Change(Dictionary<string, object> doc, string change) {
        if (change == "") return doc;
        int eq = change.IndexOf('='); var names = change.Substring(0, eq).Split('.'); var at = doc;
        foreach (var name in names.Take(names.Length - 1)) at = (Dictionary<string, object>)at[name];
        if (eq == change.Length - 1) at.Remove(names.Last()); else at[names.Last()] = Json.DeserializeObject(change.Substring(eq + 1));
        return doc;
    }

    static readonly string Scratch = Path.Combine(Path.GetTempPath(), "ts-installer-" + Guid.NewGuid().ToString("N"));
    static Setup() { AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Scratch, true); } catch (IOException) {} }; }
    public static string Folder() { var d = Path.Combine(Scratch, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    public static Stream Payload() { return typeof(ProductInstaller).Assembly.GetManifestResourceStream("payload.zip"); }

    // Runs the UI's queued work (the awaits of async handlers come back through it) until done.
    public static void Pump(Func<bool> done) {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!done()) { if (DateTime.UtcNow > deadline) throw new TimeoutException("UI condition not reached."); Application.DoEvents(); Thread.Sleep(10); }
    }
    public static T Find<T>(Form form, string name) where T : Control { return (T)form.Controls.Find(name, true).Single(); }
}

// Each installer test puts back the static state it found, and WinForms work comes back on the test's own thread.
[Collection("Installer")]
public abstract class InstallerTest : IDisposable {
    static readonly string[] State = { "Root", "InstallerLanguage", "RequestedLanguage", "UpdateMode", "HostedByParent", "AcceptedTermsVersion", "DesktopShortcut", "StartMenuShortcut" };
    readonly object[] saved = State.Select(Setup.Get).ToArray();
    readonly SynchronizationContext context = SynchronizationContext.Current;
    protected InstallerTest() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }
    public void Dispose() {
        for (int i = 0; i < State.Length; i++) Setup.Set(State[i], saved[i]);
        SynchronizationContext.SetSynchronizationContext(context);
    }
}

// A loopback HTTP listener on a port it picks, answering every request with one status and body.
sealed class Loopback : IDisposable {
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly int Port;
    public Loopback(string status, string body) {
        listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var reply = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
        Task.Run(() => {
            try {
                while (true) using (var client = listener.AcceptTcpClient()) using (var stream = client.GetStream()) {
                    var seen = new StringBuilder(); var buffer = new byte[1024]; int n;
                    while (!seen.ToString().Contains("\r\n\r\n") && (n = stream.Read(buffer, 0, buffer.Length)) > 0) seen.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    stream.Write(reply, 0, reply.Length);
                }
            } catch (Exception) {}
        });
    }
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    public void Dispose() { listener.Stop(); }
}
