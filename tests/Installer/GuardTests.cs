/*
 * Tests the guards an installer job must pass, mainly through reflection on ProductInstaller.
 * MonitorPresence is checked against a one-reply loopback listener, a free port and non-loopback
 * or https addresses. Further tests cover a named mutex that makes Busy refuse and the owner match
 * between a lifecycle document and a ticket. Fan-restoration inventories and journals are read
 * strictly. The tests also check nested progress slices and window sizing. Each case edits a
 * known-good document through Setup.Change, so a single field decides the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The refusals that guard every job: a running monitor, a pending fan restoration, another owner; and the progress
// and layout rules the wizard rests on.
[Collection("Installer")]
public class GuardTests : InstallerTest {
    /// <summary>
    /// ACTIVE needs a 200 status, running set to boolean true, a positive numeric pid and one of
    /// the two accepted application names. Extra fields do not matter. A string pid, a pid of 0, a
    /// false flag, an unknown name, non-JSON text or a 503 status each give UNKNOWN.
    /// </summary>
    [Theory]
    [InlineData("200 OK", "{\"running\":true,\"pid\":4321,\"application\":\"ThermoSafeguard\"}", "ACTIVE")]
    [InlineData("200 OK", "{\"running\":true,\"pid\":4321,\"application\":\"Monitor do PC\",\"extra\":[1]}", "ACTIVE")]
    [InlineData("200 OK", "{\"running\":false,\"pid\":4321,\"application\":\"ThermoSafeguard\"}", "UNKNOWN")]
    [InlineData("200 OK", "{\"running\":true,\"pid\":0,\"application\":\"ThermoSafeguard\"}", "UNKNOWN")]
    [InlineData("200 OK", "{\"running\":true,\"pid\":\"4321\",\"application\":\"ThermoSafeguard\"}", "UNKNOWN")]
    [InlineData("200 OK", "{\"running\":true,\"pid\":4321,\"application\":\"Other\"}", "UNKNOWN")]
    [InlineData("200 OK", "not json", "UNKNOWN")]
    [InlineData("503 Service Unavailable", "{\"running\":true,\"pid\":4321,\"application\":\"ThermoSafeguard\"}", "UNKNOWN")]
    public void MonitorPresenceTrustsOnlyALoopbackMonitorThatSaysItRuns(string status, string body, string expected) {
        // The listener answers every request with the same status and body.
        using (var monitor = new Loopback(status, body))
            Assert.Equal(expected, ProductInstaller.MonitorPresence("http://127.0.0.1:" + monitor.Port + "/api/lifecycle"));
    }

    [Fact]
    public void MonitorPresenceIsAbsentWithoutListenerAndUnknownOffLoopback() {
        // FreePort releases its port before returning it, so nothing listens there.
        int port = Loopback.FreePort();
        // With no listener at all, the answer is ABSENT, not UNKNOWN.
        Assert.Equal("ABSENT", ProductInstaller.MonitorPresence("http://127.0.0.1:" + port + "/api/lifecycle"));
        // A live listener is still reported as UNKNOWN when it is reached over https or at a
        // non-loopback address.
        using (var monitor = new Loopback("200 OK", "{\"running\":true,\"pid\":4321,\"application\":\"ThermoSafeguard\"}"))
            Assert.Equal("UNKNOWN", ProductInstaller.MonitorPresence("https://127.0.0.1:" + monitor.Port + "/api/lifecycle"));
        Assert.Equal("UNKNOWN", ProductInstaller.MonitorPresence("http://192.0.2.1:" + port + "/api/lifecycle"));
    }

    [Fact]
    public void RunningMonitorMutexRefusesInstallAndRemoval() {
        // English is set so that the refusal message can be matched.
        Setup.Set("InstallerLanguage", "en");
        // The mutex is created owned by this thread, so Busy sees a running monitor.
        using (var monitor = new Mutex(true, @"Local\MONITOR_PC_CPU_8767")) {
            var refused = Assert.Throws<InvalidOperationException>(() => Setup.Call("Busy"));
            Assert.StartsWith("A monitor is running. It was left running.", refused.Message);
            // The mutex is released before disposal because this thread holds it.
            monitor.ReleaseMutex();
        }
    }

    /// <summary>
    /// Each change breaks one field of a matching lifecycle: a missing or string running flag,
    /// another pid, another execution id or another root. The root with a different case and a
    /// trailing separator still matches.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("running=", false)]
    [InlineData("running=\"true\"", false)]
    [InlineData("pid=4322", false)]
    [InlineData("execution_id=\"other-execution-00\"", false)]
    [InlineData("installation_root=\"C:\\\\Other\"", false)]
    [InlineData("installation_root=\"c:\\\\program files\\\\thermosafeguard\\\\\"", true)]
    public void UpdateOwnerIsTheMonitorOfThisRootAndTicket(string change, bool matches) {
        var ticket = Setup.Doc("{\"pid\":4321,\"execution_id\":\"0123456789abcdef0123\"}");
        var life = Setup.Change(Setup.Doc("{\"running\":true,\"pid\":4321,\"execution_id\":\"0123456789abcdef0123\",\"installation_root\":\"C:\\\\Program Files\\\\ThermoSafeguard\"}"), change);
        Assert.Equal(matches, ProductInstaller.UpdateOwnerMatches(life, ticket, "C:\\Program Files\\ThermoSafeguard"));
        // A missing lifecycle document never matches.
        Assert.False(ProductInstaller.UpdateOwnerMatches(null, ticket, "C:\\Program Files\\ThermoSafeguard"));
    }

    /// <summary>
    /// These are the 64-character host and USB controller identities used by the inventory.
    /// </summary>
    static readonly string Host = new string('a', 64), Usb = new string('b', 64);
    /// <summary>
    /// The inventory holds one inactive controller whose journal is RESTORED and whose identity
    /// matches its key.
    /// </summary>
    static string Inventory() {
        return "{\"schema\":1,\"host\":\"" + Host + "\",\"revision\":3,\"active\":false,\"controllers\":{\"" + Usb
            + "\":{\"journal\":{\"active\":false,\"phase\":\"RESTORED\",\"identity\":\"" + Usb + "\"},\"descriptor\":{}}}}";
    }

    /// <summary>
    /// An active flag, an APPLIED phase or a foreign journal identity leaves a restoration pending,
    /// which gives IOException. A wrong type, a missing field, another schema, an upper-case host,
    /// a negative revision, an extra key or a malformed controller key gives InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData("active=true", typeof(IOException))]
    [InlineData("controllers.K.journal.active=true", typeof(IOException))]
    [InlineData("controllers.K.journal.phase=\"APPLIED\"", typeof(IOException))]
    [InlineData("controllers.K.journal.identity=\"cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc\"", typeof(IOException))]
    [InlineData("active=\"false\"", typeof(InvalidDataException))]
    [InlineData("active=", typeof(InvalidDataException))]
    [InlineData("schema=2", typeof(InvalidDataException))]
    [InlineData("host=\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\"", typeof(InvalidDataException))]
    [InlineData("revision=-1", typeof(InvalidDataException))]
    [InlineData("extra=0", typeof(InvalidDataException))]
    [InlineData("controllers.K.extra=0", typeof(InvalidDataException))]
    [InlineData("controllers.K.journal.active=", typeof(InvalidDataException))]
    [InlineData("controllers.bad=0", typeof(InvalidDataException))]
    public void UsbFanInventoryPassesOnlyWhenEveryControllerIsRestored(string change, Type refusal) {
        // K stands for the USB controller key, so each path can reach that controller's entry.
        var data = Setup.Change(Setup.Doc(Inventory()), change.Replace(".K.", "." + Usb + "."));
        var error = Record.Exception(() => InstallerFanRestoration.VerifyUsb(data));
        Assert.Equal(refusal, error == null ? null : error.GetType());
        // An absent inventory passes without throwing.
        InstallerFanRestoration.VerifyUsb(null);
    }

    [Fact]
    public void UsbFanInventoryRefusesMoreThanSixteenControllers() {
        var data = Setup.Doc(Inventory()); var controllers = (Dictionary<string, object>)data["controllers"];
        // Each index is formatted as 64 hex digits, which adds 16 distinct keys beside the USB
        // one, 17 controllers in all.
        for (int i = 0; i < 16; i++) controllers[i.ToString("x64")] = controllers[Usb];
        Assert.Throws<InvalidDataException>(() => InstallerFanRestoration.VerifyUsb(data));
    }

    /// <summary>
    /// The first document mixes an exponent, a negative zero and a unicode escape and still passes.
    /// Duplicate keys, trailing content, an array root, a leading zero, a byte order mark and deep
    /// nesting are each refused.
    /// </summary>
    [Theory]
    [InlineData("{\"active\":false,\"n\":[1.5e3,-0,{\"s\":\"\\u00e9\"}]}", null)]
    [InlineData("{\"active\":false,\"active\":true}", typeof(InvalidDataException))]
    [InlineData("{\"active\":false} {}", typeof(InvalidDataException))]
    [InlineData("[{\"active\":false}]", typeof(InvalidDataException))]
    [InlineData("{\"n\":01}", typeof(InvalidDataException))]
    [InlineData("\ufeff{\"active\":false}", typeof(InvalidDataException))]
    [InlineData("{\"a\":[[[[[[[[[[[[[[[[[1]]]]]]]]]]]]]]]]]}", typeof(InvalidDataException))]
    public void FanJournalsAreReadAsStrictJson(string text, Type refusal) {
        var state = Setup.Folder();
        File.WriteAllText(Path.Combine(state, "cooler-control.json"), text);
        var error = Record.Exception(() => Setup.Call(typeof(InstallerFanRestoration), "Read", state, "cooler-control.json", 16384));
        Assert.Equal(refusal, error == null ? null : error.GetType());
        // A missing journal file reads as null rather than an error.
        Assert.Null(Setup.Call(typeof(InstallerFanRestoration), "Read", state, "missing.json", 16384));
    }

    [Fact]
    public void ProgressSlicesNestAndNeverGoBack() {
        int inner = -1, after = -1;
        Setup.Call("BeginProgress");
        // The outer slice maps progress into 800 to 1000, and the inner slice takes 0 to 500 of
        // that scale, which is 800 to 900.
        Setup.Call("WorkSlice", 800, 1000, (Action)(() => Setup.Call("WorkSlice", 0, 500, (Action)(() => {
            // One of two done is half of the inner slice: 800 + 200 × 250 / 1000 = 850.
            Setup.Call("ReportProgress", 1L, 2L); inner = ProductInstaller.CurrentProgress;
            // Reporting 0 of 2 after 1 of 2 leaves progress at 850, so it never moves backwards.
            Setup.Call("ReportProgress", 0L, 2L); after = ProductInstaller.CurrentProgress;
        }))));
        // Closing the slices stops progress at 999; only CompleteProgress reaches 100%.
        Assert.Equal(new[] { 850, 850, 999 }, new[] { inner, after, ProductInstaller.CurrentProgress });
        Setup.Call("CompleteProgress");
        Assert.Equal("100%", Setup.Call("ProgressPercent"));
    }

    /// <summary>
    /// An 800×600 screen fits 300 units of text into 550×420. A screen 400 wide limits the width to
    /// 400, and one 300 high limits the height to 300. A zero width or negative text throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    [Theory]
    [InlineData(800, 600, 300, 550, 420)]
    [InlineData(400, 600, 10, 400, 275)]
    [InlineData(800, 300, 500, 550, 300)]
    [InlineData(0, 600, 10, 0, 0)]
    [InlineData(800, 600, -1, 0, 0)]
    public void ClientSizeFitsTheTextWithinTheScreen(int width, int height, int text, int expectedWidth, int expectedHeight) {
        if (expectedWidth == 0) Assert.Throws<ArgumentOutOfRangeException>(() => ProductInstaller.ClientSizeForText(new Size(width, height), text));
        else Assert.Equal(new Size(expectedWidth, expectedHeight), ProductInstaller.ClientSizeForText(new Size(width, height), text));
    }
}
