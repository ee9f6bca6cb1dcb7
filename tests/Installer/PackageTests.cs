/*
 * Checks the installer's package rules through reflection. The embedded payload must hold exactly
 * the files its manifest lists, with matching sizes and SHA-256 hashes, and must include the
 * required executables and runtime. A customer manifest is refused for another product or
 * developer content. Self-test paths that escape or are malformed are refused. An installed copy
 * must vouch for the manifest beside it, and Main must reject bad command lines with specific exit
 * codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// The package checks: the embedded payload and its manifest, the manifest's refusals, the self-test's paths, the
// installed copy's authority and the command lines Main refuses.
[Collection("Installer")]
public class PackageTests : InstallerTest {
    /// <summary>
    /// This is the smallest manifest that RemovalManifest accepts.
    /// </summary>
    static string Valid() {
        return "{\"product\":\"MonitorPC\",\"channel\":\"commercial\",\"purpose\":\"commercial-payload\",\"developer_simulation_available\":false,"
            + "\"personal_state_included\":false,\"version\":\"1.0.0\",\"files\":[{\"path\":\"MimeVio.exe\",\"bytes\":1,\"sha256\":\"" + new string('a', 64) + "\"}]}";
    }
    /// <summary>
    /// Each call writes the manifest into a fresh folder so that no case sees another's files.
    /// </summary>
    static string Root(string manifest) { var root = Setup.Folder(); File.WriteAllText(Path.Combine(root, "package-manifest.json"), manifest); return root; }

    [Fact]
    public void EmbeddedPayloadHoldsExactlyWhatItsManifestDeclares() {
        Setup.Set("InstallerLanguage", "en");
        using (var archive = new ZipArchive(Setup.Payload(), ZipArchiveMode.Read)) {
            string root = Setup.Folder();
            using (var entry = archive.GetEntry("package-manifest.json").Open()) using (var file = File.Create(Path.Combine(root, "package-manifest.json"))) entry.CopyTo(file);
            var manifest = (Dictionary<string, object>)Setup.Call("RemovalManifest", root);
            var rows = ((System.Collections.IEnumerable)manifest["files"]).Cast<Dictionary<string, object>>().ToList();
            foreach (var row in rows) {
                var entry = archive.GetEntry((string)row["path"]);
                Assert.Equal(Convert.ToInt64(row["bytes"]), entry.Length);
                using (var stream = entry.Open()) Assert.Equal(row["sha256"], Setup.Call("Sha", stream));
            }
            // The archive may hold nothing but the listed files and the manifest itself.
            Assert.Equal(rows.Select(r => (string)r["path"]).Concat(new[] { "package-manifest.json" }).OrderBy(p => p), archive.Entries.Select(e => e.FullName).OrderBy(p => p));
            // The manifest's paths must contain all five required files.
            Assert.Subset(new HashSet<string>(rows.Select(r => (string)r["path"])), new HashSet<string> { "MimeVio.exe", "SensorHost.exe", "install_readiness.py", "runtime/python/python.exe", "runtime/python/pythonw.exe" });
        }
    }

    /// <summary>
    /// Messages are Portuguese, and M is shorthand for the shared metadata message. The
    /// developer-mode file is refused even with mixed case in its name.
    /// </summary>
    [Theory]
    [InlineData("product=\"Other\"", "Produto inválido.")]
    [InlineData("channel=\"developer\"", "M")]
    [InlineData("channel=", "M")]
    [InlineData("purpose=\"developer-payload\"", "M")]
    [InlineData("developer_simulation_available=true", "M")]
    [InlineData("developer_simulation_available=\"false\"", "M")]
    [InlineData("personal_state_included=true", "M")]
    [InlineData("personal_state_included=", "M")]
    [InlineData("files=[{\"path\":\"config/.Developer-Test-Mode.JSON\",\"bytes\":2,\"sha256\":\"x\"}]", "Modo de desenvolvedor não é permitido no pacote para clientes.")]
    public void CustomerManifestRefusesOtherProductsAndDeveloperContent(string change, string message) {
        Setup.Set("InstallerLanguage", "pt");
        Assert.NotNull(Setup.Call("RemovalManifest", Root(Valid())));
        // Each case changes or removes one field of the valid manifest.
        var refused = Assert.Throws<InvalidDataException>(() => Setup.Call("RemovalManifest", Root(Setup.Text(Setup.Change(Setup.Doc(Valid()), change)))));
        Assert.Equal(message == "M" ? "Metadados de desenvolvimento ou dados pessoais não são permitidos no pacote para clientes." : message, refused.Message);
    }

    [Fact]
    public void SelfTestEntriesAreRefusedAsInvalidPaths() {
        Setup.Set("InstallerLanguage", "en");
        // Parent steps, drive and rooted paths, colon streams, backslashes, empty and dot segments
        // all get the same message.
        foreach (var entry in new[] { "../escape", "C:/escape", "/escape", "sub/../../escape", "file:stream", "sub\\escape", "a//b", "./a" })
            Assert.Equal("Invalid package path.", Assert.Throws<InvalidDataException>(() => ProductInstaller.SafePath(Path.GetTempPath(), entry)).Message);
    }

    [Fact]
    public void InstalledCopyVouchesOnlyForTheManifestItCarries() {
        Setup.Set("InstallerLanguage", "en");
        string installer = typeof(ProductInstaller).Assembly.Location, embedded;
        using (var archive = new ZipArchive(Setup.Payload(), ZipArchiveMode.Read)) using (var stream = archive.GetEntry("package-manifest.json").Open()) embedded = (string)Setup.Call("Sha", stream);
        // The installer's own hash is the hash of the manifest embedded in it.
        Assert.Equal(embedded, new InstalledPackageAuthority().ManifestHash(installer));
        var root = Root(Valid());
        // A folder holding only a manifest is refused.
        Assert.Equal("Invalid product.", Assert.Throws<InvalidDataException>(() => Setup.Call("AuthenticateInstalled", root)).Message);
        File.Copy(installer, Path.Combine(root, "Uninstall.exe"));
        // A copy of the installer placed beside the manifest still leaves the folder refused as
        // Invalid product.
        Assert.Equal("Invalid product.", Assert.Throws<InvalidDataException>(() => Setup.Call("AuthenticateInstalled", root)).Message);
    }

    /// <summary>
    /// Missing or repeated values, unknown options and out-of-range flags give 2. Test paths under
    /// /proc give 12.
    /// </summary>
    [Theory]
    [InlineData("--install --language", 2)]
    [InlineData("--install --language en --language pt", 2)]
    [InlineData("--install --accepted-terms 0.9", 2)]
    [InlineData("--install --desktop yes", 2)]
    [InlineData("--install --start-menu 2", 2)]
    [InlineData("--install --from-parent 0", 2)]
    [InlineData("--install --colour blue", 2)]
    [InlineData("--update-ticket", 2)]
    [InlineData("--uninstall-worker C:\\App 10 10", 2)]
    [InlineData("--extract-test /proc/ts-extract", 12)]
    [InlineData("--remove-test /proc", 12)]
    [InlineData("--wizard now", 2)]
    public void MainRefusesMalformedCommandLinesBeforeActing(string line, int code) {
        // The split array is cast to object so it reaches Main as its single string[] argument
        // instead of being spread as params.
        Assert.Equal(code, Setup.Call("Main", (object)line.Split(' ')));
        // A refused line must not leave accepted terms recorded.
        Assert.Null(Setup.Get("AcceptedTermsVersion"));
    }
}
