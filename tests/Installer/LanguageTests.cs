/*
 * Checks how a requested language resolves to the texts the installer shows. Requested codes
 * resolve to Portuguese or English, and T follows InstallerLanguage first, then the UI culture. A
 * right-to-left language added at run time mirrors the layout and isolates paths, while its
 * missing texts fall back to English. The agreement must give every UI key and the terms, with
 * different texts in each language.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

// Language resolution, the texts of T() and the agreement's terms and UI texts.
[Collection("Installer")]
public class LanguageTests : InstallerTest {
    // Every key the installer reads through U().
    static readonly string[] UiKeys = { "next", "back", "finish_start", "language", "terms_title", "accept", "accept_required", "options_title", "desktop", "start_menu", "success", "launch_failed" };

    /// <summary>
    /// Any Portuguese code resolves to pt, whatever its case or separator. Other codes, an empty
    /// string and null resolve to English, and none of them is right-to-left.
    /// </summary>
    [Theory]
    [InlineData("pt_BR", "pt", "Cancelar")]
    [InlineData("PT-pt", "pt", "Cancelar")]
    [InlineData("en-US", "en", "Cancel")]
    [InlineData("fr-FR", "en", "Cancel")]
    [InlineData("zh_HK", "en", "Cancel")]
    [InlineData("", "en", "Cancel")]
    [InlineData(null, "en", "Cancel")]
    public void LanguagesResolveToTheirTextsOrEnglish(string requested, string resolved, string cancel) {
        Assert.Equal(resolved, ProductInstaller.ResolveInstallerLanguage(requested));
        Assert.Equal(cancel, ProductInstaller.TextForLanguage("Cancelar", requested));
        Assert.Equal(resolved, Setup.Call("AgreementLanguage", requested));
        Assert.False(ProductInstaller.RightToLeftForLanguage(requested));
    }

    [Fact]
    public void TFollowsTheInstallerLanguageThenTheUiCulture() {
        // The UI culture is thread state and is restored in the finally block for the tests that
        // run after this one.
        var culture = Thread.CurrentThread.CurrentUICulture;
        try {
            Setup.Set("InstallerLanguage", null);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
            // With no installer language set, the pt-BR UI culture picks the Portuguese text.
            Assert.Equal("Fechar", Setup.T("Fechar"));
            Setup.Set("InstallerLanguage", "en");
            Assert.Equal("Close", Setup.T("Fechar"));
            // A text with no entry comes back unchanged.
            Assert.Equal("Not a source text", Setup.T("Not a source text"));
        } finally { Thread.CurrentThread.CurrentUICulture = culture; }
    }

    [Fact]
    public void RightToLeftLanguageWithTextsMirrorsAndFallsBackToEnglish() {
        // The Arabic entry goes into the shared message table and is removed again in the finally
        // block.
        var messages = (Dictionary<string, Dictionary<string, string>>)Setup.Get("InstallerMessages");
        messages.Add("ar", new Dictionary<string, string> { { "Cancelar", "إلغاء" } });
        try {
            Assert.Equal("ar", ProductInstaller.ResolveInstallerLanguage("ar_EG"));
            Assert.True(ProductInstaller.RightToLeftForLanguage("ar-EG"));
            // For a right-to-left language the path is wrapped in the Unicode left-to-right
            // isolate and pop directional isolate characters.
            Assert.Equal("\u2066C:\\App\u2069", ProductInstaller.PathForLanguage("C:\\App", "ar"));
            Assert.Equal("C:\\App", ProductInstaller.PathForLanguage("C:\\App", "en"));
            Assert.Equal("إلغاء", ProductInstaller.TextForLanguage("Cancelar", "ar"));
            // A key the Arabic table lacks falls back to the English text.
            Assert.Equal("Close", ProductInstaller.TextForLanguage("Fechar", "ar"));
            // The agreement has no Arabic locale, so its texts stay English.
            Setup.Set("InstallerLanguage", "ar");
            Assert.True((bool)Setup.Call("InstallerIsRtl"));
            Assert.Equal("Next", Setup.Call("U", "next"));
        } finally { messages.Remove("ar"); }
    }

    [Fact]
    public void AgreementGivesTermsAndEveryUiTextInEachLanguage() {
        // The terms version is 1 to 80 letters, digits, dots, underscores or hyphens.
        Assert.Matches("^[A-Za-z0-9._-]{1,80}$", (string)Setup.Call("TermsVersion"));
        var texts = new Dictionary<string, string>();
        foreach (var language in new[] { "en", "pt" }) {
            Setup.Set("InstallerLanguage", language);
            foreach (var key in UiKeys) {
                string text = (string)Setup.Call("U", key);
                Assert.False(string.IsNullOrWhiteSpace(text), language + "." + key);
                // For English each key is compared with null. Portuguese must then differ from the
                // English text for the same key.
                Assert.NotEqual(texts.ContainsKey(key) ? texts[key] : null, text);
                texts[key] = text;
            }
            texts["terms"] = (string)Setup.Call("TermsText");
        }
        Assert.Equal("Avançar", texts["next"]);
        Assert.StartsWith("Termos de licença do ThermoSafeguard", texts["terms"]);
    }
}
