/*
 * Drives the installer's wizard form and uninstall dialog through their named controls, and calls
 * the registration and startup helpers by name through Setup. Each test sets the Setup fields it
 * needs first (language, Root, hosting flags), then builds a form. It closes that form in a
 * finally block so a failing assertion does not leave a window open for the next test. The
 * registry tests write under the current user's hive and, in finally blocks, put back or delete
 * what they touched.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The wizard and the uninstall dialog under Xvfb, and the registration and startup entries update and uninstall own.
// No test clicks Install: it would start the real install (or, without administrator rights, an elevated copy).
[Collection("Installer")]
public class WizardTests : InstallerTest {
    /// <summary>
    /// DoEvents drains the messages that closing left queued, so they are not handled while the
    /// next test runs.
    /// </summary>
    static void Close(Form form) { form.Close(); form.Dispose(); Application.DoEvents(); }
    /// <summary>
    /// Picks the language entry whose display text ends in "· " plus the code, e.g. "PT"; Single
    /// throws if no entry or more than one matches, so a changed list fails here rather than
    /// silently selecting another language.
    /// </summary>
    static void Choose(Form form, string code) {
        var list = Setup.Find<ComboBox>(form, "install-language");
        list.SelectedItem = list.Items.Cast<object>().Single(item => list.GetItemText(item).EndsWith("· " + code));
    }

    /// <summary>
    /// Switching language must retranslate the title, the button, the checkbox and the terms, store
    /// the code in InstallerLanguage, and also withdraw consent so Next is disabled again.
    /// </summary>
    [Fact]
    public void LanguageListSwitchesTheTextsAndAsksForConsentAgain() {
        Setup.Set("RequestedLanguage", "en");
        var form = ProductInstaller.CreateInstallerForm(false);
        try {
            form.Show(); Application.DoEvents();
            var primary = Setup.Find<Button>(form, "install-primary"); var accept = Setup.Find<CheckBox>(form, "install-accept");
            var terms = Setup.Find<RichTextBox>(form, "install-terms");
            Assert.Equal(new[] { "Install ThermoSafeguard", "Next", "I have read and accept the licence terms" }, new[] { form.Text, primary.Text, accept.Text });
            Assert.StartsWith("ThermoSafeguard licence terms", terms.Text);
            // Consent is given before the switch so the later assertion shows that the language
            // change cleared it.
            accept.Checked = true;
            Choose(form, "PT");
            Assert.Equal(new[] { "Instalar ThermoSafeguard", "Avançar", "Li e aceito os termos de licença", "Aceite os termos para continuar." },
                new[] { form.Text, primary.Text, accept.Text, Setup.Find<Label>(form, "install-status").Text });
            Assert.StartsWith("Termos de licença do ThermoSafeguard", terms.Text);
            Assert.Equal("pt", Setup.Get("InstallerLanguage"));
            Assert.False(accept.Checked || primary.Enabled);
            // Switching back is checked only through the button text.
            Choose(form, "EN");
            Assert.Equal("Next", primary.Text);
        } finally { Close(form); }
    }

    /// <summary>
    /// With Root cleared, the options page must fall back to the Program Files folder and also
    /// write that path back into Root.
    /// </summary>
    [Fact]
    public void ConsentGatesNextAndTheOptionsShowTheDefaultFolder() {
        Setup.Set("RequestedLanguage", "en"); Setup.Set("Root", null);
        var form = ProductInstaller.CreateInstallerForm(false);
        try {
            form.Show(); Application.DoEvents();
            var primary = Setup.Find<Button>(form, "install-primary"); var accept = Setup.Find<CheckBox>(form, "install-accept");
            var options = Setup.Find<Control>(form, "install-options-page"); var back = Setup.Find<Button>(form, "install-back");
            Assert.False(primary.Enabled);
            // A click while Next is disabled must not reveal the options page.
            primary.PerformClick();
            Assert.False(options.Visible);
            accept.Checked = true;
            Assert.True(primary.Enabled);
            primary.PerformClick();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ThermoSafeguard");
            Assert.True(options.Visible && back.Visible);
            Assert.Equal(new[] { "Install", folder, folder }, new[] { primary.Text, Setup.Find<TextBox>(form, "install-path").Text, (string)Setup.Get("Root") });
            Assert.True(Setup.Find<CheckBox>(form, "install-desktop-shortcut").Checked && Setup.Find<CheckBox>(form, "install-start-menu-shortcut").Checked);
            // Back returns to the terms page, and the primary button changes from Install back to
            // Next.
            back.PerformClick();
            Assert.False(options.Visible);
            Assert.Equal("Next", primary.Text);
        } finally { Close(form); }
    }

    /// <summary>
    /// Draws the disabled box twice, unchecked and then checked, and compares the leftmost 24 by 24
    /// pixel square; equal images would mean the disabled look hides whether the box is ticked.
    /// </summary>
    [Fact]
    public void LockedConsentBoxStillShowsItsState() {
        var box = new InstallerConsentBox { Size = new System.Drawing.Size(200, 24), Text = "I accept", Enabled = false };
        Func<string> paint = () => {
            using (var image = new System.Drawing.Bitmap(200, 24)) {
                box.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, 200, 24));
                // Each index i maps to x = i % 24 and y = i / 24, so i = 25 reads pixel (1, 1);
                // every pixel becomes eight hex digits of its ARGB value.
                return string.Concat(Enumerable.Range(0, 24 * 24).Select(i => image.GetPixel(i % 24, i / 24).ToArgb().ToString("X8")));
            }
        };
        string clear = paint();
        box.Checked = true;
        Assert.NotEqual(clear, paint());
    }

    /// <summary>
    /// A parent-hosted run whose stored accepted version equals TermsVersion opens straight on the
    /// options page (Instalar, enabled). An older version such as 0.9 keeps the terms page, with
    /// Avançar disabled until consent.
    /// </summary>
    [Theory]
    [InlineData(true, "Instalar")]
    [InlineData(false, "Avançar")]
    public void HostedRunSkipsTheTermsOnlyForTheCurrentVersion(bool current, string primaryText) {
        Setup.Set("RequestedLanguage", "pt"); Setup.Set("HostedByParent", true);
        Setup.Set("AcceptedTermsVersion", current ? Setup.Call("TermsVersion") : "0.9");
        // Not shown: shown with the parent's consent it would begin installing at once.
        var form = ProductInstaller.CreateInstallerForm(true);
        try {
            var primary = Setup.Find<Button>(form, "install-primary");
            Assert.Equal(primaryText, primary.Text);
            Assert.Equal(current, primary.Enabled);
        } finally { Close(form); }
    }

    /// <summary>
    /// A root in a fresh folder with no registration makes removal fail. The dialog must then show
    /// the error, set Tag to 1, turn Continue into Try again and keep Cancel available.
    /// </summary>
    [Fact]
    public void UninstallDialogRefusesAnUnregisteredCopyAndOffersRetry() {
        Setup.Set("InstallerLanguage", "en"); Setup.Set("Root", Path.Combine(Setup.Folder(), "ThermoSafeguard"));
        var form = ProductInstaller.CreateUninstallForm();
        try {
            form.Show(); Application.DoEvents();
            var proceed = Setup.Find<Button>(form, "uninstall-proceed"); var cancel = Setup.Find<Button>(form, "uninstall-cancel");
            var text = Setup.Find<Label>(form, "uninstall-status");
            Assert.Equal("Continue", proceed.Text);
            proceed.PerformClick();
            // The test waits on the button text instead of asserting right after the click.
            Setup.Pump(() => proceed.Text == "Try again");
            Assert.Equal("The app could not be removed.\r\n\r\nInvalid product.", text.Text);
            Assert.Equal(1, form.Tag);
            Assert.True(cancel.Visible && proceed.Enabled);
            cancel.PerformClick();
            // Cancel may either hide or dispose the dialog; both count as closed.
            Assert.True(form.IsDisposed || !form.Visible);
        } finally { Close(form); }
    }

    /// <summary>
    /// Builds a throwaway uninstall key under a unique path in the current user's hive, then checks
    /// that removal depends on InstallLocation matching Root.
    /// </summary>
    [Fact]
    public void UninstallRemovesOnlyTheRegistrationAndStartupOfThisInstallation() {
        string root = @"C:\Program Files\ThermoSafeguard", path = @"Software\ThermoSafeguardTests\" + Guid.NewGuid().ToString("N");
        Setup.Set("Root", root);
        using (var key = Registry.CurrentUser.CreateSubKey(path)) {
            key.SetValue("DisplayName", "MimeVio"); key.SetValue("Publisher", "MimeVio"); key.SetValue("InstallLocation", root);
            key.SetValue("UninstallString", "\"" + Path.Combine(root, "Uninstall.exe") + "\" --uninstall");
        }
        try {
            // A different Root must leave the key in place.
            Setup.Set("Root", @"D:\ThermoSafeguard");
            Setup.Call("RemoveOwnedRegistration", Registry.CurrentUser, path);
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(path));
            // The lowercased root still removes the key, so the location match ignores case.
            Setup.Set("Root", root.ToLowerInvariant());
            Setup.Call("RemoveOwnedRegistration", Registry.CurrentUser, path);
            Assert.Null(Registry.CurrentUser.OpenSubKey(path));
        } finally { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
        // Only the quoted executable under Root followed by --tray counts as this installation's
        // startup command; the same path without the flag, or a path under another root, does not.
        string own = "\"" + Path.Combine(root, "MimeVio.exe") + "\" --tray";
        Assert.True((bool)Setup.Call("OwnStartupCommand", own));
        Assert.False((bool)Setup.Call("OwnStartupCommand", own.Replace(" --tray", "")));
        Assert.False((bool)Setup.Call("OwnStartupCommand", "\"" + Path.Combine(@"D:\ThermoSafeguard", "MimeVio.exe") + "\" --tray"));
    }

    /// <summary>
    /// Saves any existing MonitorPC Run value and deletes it, so the test starts from an absent
    /// entry and the user's value is restored afterwards.
    /// </summary>
    [Fact]
    public void UpdateWritesBackOnlyThisInstallationsStartupEntry() {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        string root = @"C:\Program Files\ThermoSafeguard", own = "\"" + Path.Combine(root, "MimeVio.exe") + "\" --tray";
        Setup.Set("Root", root);
        object before;
        using (var key = Registry.CurrentUser.CreateSubKey(run)) { before = key.GetValue("MonitorPC"); key.DeleteValue("MonitorPC", false); }
        try {
            // A command for another folder and a null command both return false and write nothing.
            Assert.False((bool)Setup.Call("ApplyKnownStartup", "\"D:\\Other\\MimeVio.exe\" --tray"));
            Assert.False((bool)Setup.Call("ApplyKnownStartup", (string)null));
            using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue("MonitorPC"));
            // This installation's command is written once; applying it again returns false once
            // the value is already stored.
            Assert.True((bool)Setup.Call("ApplyKnownStartup", own));
            using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal(own, key.GetValue("MonitorPC"));
            Assert.False((bool)Setup.Call("ApplyKnownStartup", own));
        } finally {
            using (var key = Registry.CurrentUser.CreateSubKey(run)) if (before == null) key.DeleteValue("MonitorPC", false); else key.SetValue("MonitorPC", before);
        }
    }
}
