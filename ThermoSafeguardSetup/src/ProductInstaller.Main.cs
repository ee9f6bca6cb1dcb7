/*
 * Builds the setup wizard window and reads the command line, which picks self-tests, install,
 * update or uninstall. Main parses arguments into static fields such as Root, UpdateMode, the
 * shortcut flags, the language and the accepted terms. CreateInstallerForm and InstallArguments
 * later read those fields, so parsing has to finish before the form is built. Wizard state lives
 * in an InstallFlow object whose handlers are attached to the controls, and RunInstaller runs the
 * form and returns its Tag as the exit code. Launch helpers check the installed files before
 * starting the executable; when elevated, they go through the desktop shell's ShellExecute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static partial class ProductInstaller
{
    /// <summary>
    /// Both shortcut options start on. Main may override them with --desktop or --start-menu, and
    /// the checkboxes take their starting state from these fields.
    /// </summary>
    private static bool DesktopShortcut = true;
    private static bool StartMenuShortcut = true;
    /// <summary>
    /// Set only by "--from-parent 1". It is one of three conditions that let the wizard skip the
    /// terms page.
    /// </summary>
    private static bool HostedByParent;
    /// <summary>
    /// Set only by --update-ticket. It locks the folder and shortcut controls and changes the
    /// arguments built by InstallArguments.
    /// </summary>
    private static bool UpdateMode;
    /// <summary>
    /// Destination folder. In update mode, a --directory value that differs from it ends parsing
    /// with exit code 2.
    /// </summary>
    private static string Root;

    /// <summary>
    /// Shared palette used by the header, cards, text and muted labels below.
    /// </summary>
    private static readonly Color InstallerBackground = Color.FromArgb(248, 252, 250);
    private static readonly Color InstallerCard = Color.FromArgb(213, 249, 233);
    private static readonly Color InstallerText = Color.FromArgb(25, 37, 34);
    private static readonly Color InstallerMuted = Color.FromArgb(87, 107, 103);
    /// <summary>
    /// Acts only in update runs and only on a live, visible form. It restores the window if
    /// minimized and briefly makes it topmost to bring it forward; the finally block puts the
    /// original TopMost value back so the window does not stay pinned above others.
    /// </summary>
    internal static void PresentUpdateForm(Form form)
    {
        if (!UpdateMode || form.IsDisposed || !form.Visible) return;
        bool top = form.TopMost;
        try
        {
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.TopMost = true;
            form.BringToFront();
            form.Activate();
        }
        finally { form.TopMost = top; }
    }
    /// <summary>
    /// Builds the entire control tree and wires every handler to a new InstallFlow. automatic is
    /// true for --install and --update-ticket runs and false for a plain launch.
    /// </summary>
    internal static Form CreateInstallerForm(bool automatic)
    {
        var flow = new InstallFlow();
        // An explicit --language wins; otherwise the current UI culture is mapped through
        // AgreementLanguage.
        InstallerLanguage = AgreementLanguage(RequestedLanguage ?? System.Globalization.CultureInfo.CurrentUICulture.Name);
        // A fresh install with no folder chosen yet starts at Program Files\ThermoSafeguard. It is
        // validated with any other destination when the install begins, not here.
        if (Root == null) Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ThermoSafeguard");
        // Every call starts with a clean wizard state on the first page, whatever an earlier form
        // left behind.
        flow.installing = false; flow.finished = false;
        flow.updateResumed = false; flow.oldResumed = false;
        flow.page = 0;
        // Layout stays suspended until ResumeLayout(true) at the end, so sizing is computed once,
        // after all controls are added.
        flow.form = new Form(); flow.form.SuspendLayout();
        flow.form.AutoScaleDimensions = new SizeF(96f, 96f);
        flow.form.AutoScaleMode = AutoScaleMode.Dpi;
        flow.form.Text = T("Instalar MimeVio");
        flow.form.ClientSize = new Size(720, 560);
        flow.form.MinimumSize = new Size(620, 530);
        flow.form.StartPosition = FormStartPosition.CenterScreen;
        flow.form.FormBorderStyle = FormBorderStyle.FixedDialog;
        flow.form.MaximizeBox = false;
        flow.form.BackColor = InstallerBackground;
        flow.form.ForeColor = InstallerText;
        flow.form.Font = new Font("Segoe UI", 10.5f);
        flow.form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 2, Padding = new Padding(28, 18, 28, 16), BackColor = InstallerCard, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.RowStyles.Add(new RowStyle(SizeType.AutoSize)); header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        flow.logo = new PictureBox { Name = "install-logo", Width = 62, Height = 62, Anchor = AnchorStyles.None, Image = InstallerBrandImage(flow.form.Icon), SizeMode = PictureBoxSizeMode.Zoom };
        header.Controls.Add(flow.logo, 0, 0); header.SetRowSpan(flow.logo, 2);
        header.Controls.Add(new Label { Name = "install-brand", AutoSize = true, Dock = DockStyle.Fill, UseMnemonic = false, Text = "MimeVio", Font = new Font("Segoe UI", 23f, FontStyle.Bold), RightToLeft = RightToLeft.No }, 1, 0);
        header.Controls.Add(new Label { Name = "install-tagline", AutoSize = true, Dock = DockStyle.Fill, UseMnemonic = false, Text = "CPU Temperature & Performance Control", Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(110, 219, 197), RightToLeft = RightToLeft.No }, 1, 1);

        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 3, Padding = new Padding(28, 10, 28, 18), Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Three auto-sized rows, in order: status text, progress bar, button row.
        for (int i = 0; i < 3; i++) footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        flow.status = new Label { Name = "install-status", AutoSize = true, Dock = DockStyle.Fill, ForeColor = InstallerMuted, Font = new Font("Segoe UI", 9.5f), UseMnemonic = false };
        // The range 0 to 1000 gives one-tenth-percent steps; for example, a value of 537 fills
        // 53.7% of the bar.
        flow.progress = new ProgressBar { Name = "install-progress", Dock = DockStyle.Fill, Height = 18, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 1000, Value = 0, Visible = false };
        // With right-to-left flow, the first control added sits at the right edge. The order below
        // leaves primary rightmost, then start, cancel, and back on the left.
        flow.actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
        flow.primary = InstallerButton("install-primary", U("next"), true);
        flow.cancel = InstallerButton("install-cancel", T("Cancelar"), false);
        flow.back = InstallerButton("install-back", U("back"), false);
        flow.start = InstallerButton("install-finish-start", U("finish_start"), false);
        // The finish-and-start button stays hidden until the flow shows it.
        flow.start.Visible = false;
        flow.actions.Controls.Add(flow.primary); flow.actions.Controls.Add(flow.start); flow.actions.Controls.Add(flow.cancel); flow.actions.Controls.Add(flow.back);
        footer.Controls.Add(flow.status, 0, 0); footer.Controls.Add(flow.progress, 0, 1); footer.Controls.Add(flow.actions, 0, 2);

        // Five rows: title, language chooser, terms version, terms text, and a fixed 48-pixel
        // consent row. The 100% row lets the terms text take up all the spare height.
        flow.termsPage = new TableLayoutPanel
        {
            Name = "install-terms-page", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
            Padding = new Padding(28, 16, 28, 0), Margin = Padding.Empty
        };
        flow.termsPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        flow.termsPage.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        flow.termsPage.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        flow.termsPage.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        flow.termsPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        flow.termsPage.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        flow.termsTitle = new Label { Name = "install-terms-title", AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16f, FontStyle.Bold), UseMnemonic = false };
        var termsHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true, Margin = new Padding(0, 10, 0, 8) };
        termsHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        termsHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        flow.languageLabel = new Label { Name = "install-language-label", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 16, 0), UseMnemonic = false };
        flow.language = new InstallerLanguageBox
        {
            Name = "install-language", Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Text", ValueMember = "Tag"
        };
        // One entry per locale key returned by AgreementLocales, in that collection's order.
        foreach (string code in AgreementLocales().Keys)
        {
            string native;
            // "pt" is looked up as pt-BR to get a native name. A code the culture table rejects is
            // shown as the code itself; for example, "de" becomes "Deutsch · DE".
            try { native = System.Globalization.CultureInfo.GetCultureInfo(code == "pt" ? "pt-BR" : code).NativeName; }
            catch { native = code; }
            flow.language.Items.Add(new LanguageChoice { Tag = code, Text = native + " · " + code.ToUpperInvariant() });
        }
        termsHeader.Controls.Add(flow.languageLabel, 0, 0); termsHeader.Controls.Add(flow.language, 1, 0);
        // The version shown here is the same TermsVersion value that --accepted-terms must match
        // in Main.
        var termsVersion = new Label { Name = "install-terms-version", AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f), ForeColor = InstallerMuted, Text = TermsVersion() + " · product.example/termos.html", RightToLeft = RightToLeft.No, Margin = new Padding(0, 0, 0, 8) };
        flow.terms = new InstallerTermsBox
        {
            Name = "install-terms", Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Vertical,
            BackColor = InstallerCard, ForeColor = InstallerText, BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9.5f), DetectUrls = true
        };
        flow.accept = new InstallerConsentBox
        {
            Name = "install-accept", Dock = DockStyle.Fill, AutoSize = false, Checked = false, Enabled = true,
            UseVisualStyleBackColor = false, ForeColor = InstallerText
        };
        // Consent is carried over only when all of these hold: the run is automatic, it came with
        // "--from-parent 1", and --accepted-terms equals the current terms version. In that case
        // the wizard opens on page 1.
        flow.consentFromParent = automatic && HostedByParent && AcceptedTermsVersion == TermsVersion();
        flow.termsPage.Controls.Add(flow.termsTitle, 0, 0);
        flow.termsPage.Controls.Add(termsHeader, 0, 1);
        flow.termsPage.Controls.Add(termsVersion, 0, 2);
        flow.termsPage.Controls.Add(flow.terms, 0, 3);
        flow.termsPage.Controls.Add(flow.accept, 0, 4);

        // Six auto-sized rows: heading, summary, badges, local note, path row and shortcut
        // checkboxes.
        flow.optionsPage = new TableLayoutPanel { Name = "install-options-page", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(28, 18, 28, 0), Margin = Padding.Empty };
        flow.optionsPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int i = 0; i < 6; i++) flow.optionsPage.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        flow.heading = new Label { Name = "install-title", AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16f, FontStyle.Bold), UseMnemonic = false };
        flow.summary = new Label { Name = "install-summary", AutoSize = true, Dock = DockStyle.Fill, ForeColor = InstallerMuted, UseMnemonic = false };
        flow.badges = new Label { Name = "install-free", AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(110, 219, 197), BackColor = InstallerCard, Padding = new Padding(8), Margin = new Padding(0, 14, 0, 12), UseMnemonic = false };
        flow.local = new Label { Name = "install-local", AutoSize = true, Dock = DockStyle.Fill, ForeColor = InstallerMuted, Font = new Font("Segoe UI", 9.5f), UseMnemonic = false };
        // The path box is read-only, so the destination changes only through the browse button's
        // handler.
        flow.path = new TextBox { Name = "install-path", ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = InstallerBackground, ForeColor = InstallerMuted, Font = new Font("Segoe UI", 9.5f), RightToLeft = RightToLeft.No };
        flow.pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 10, 0, 14), MinimumSize = new Size(0, 42) }; flow.pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); flow.pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        flow.browse = InstallerButton("install-browse", T("Alterar pasta"), false);
        flow.browse.MinimumSize = new Size(120, 34);
        flow.pathRow.Controls.Add(flow.path, 0, 0); flow.pathRow.Controls.Add(flow.browse, 1, 0);
        flow.shortcuts = new TableLayoutPanel { Name = "install-shortcuts", Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2 }; flow.shortcuts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); flow.shortcuts.RowStyles.Add(new RowStyle(SizeType.AutoSize)); flow.shortcuts.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The checkboxes start from the static flags, so values passed on the command line show up
        // here.
        flow.desktop = new CheckBox { Name = "install-desktop-shortcut", AutoSize = true, Dock = DockStyle.Fill, Checked = DesktopShortcut, Margin = new Padding(0, 3, 0, 10) };
        flow.menu = new CheckBox { Name = "install-start-menu-shortcut", AutoSize = true, Dock = DockStyle.Fill, Checked = StartMenuShortcut };
        flow.shortcuts.Controls.Add(flow.desktop, 0, 0); flow.shortcuts.Controls.Add(flow.menu, 0, 1);
        flow.optionsPage.Controls.Add(flow.heading, 0, 0); flow.optionsPage.Controls.Add(flow.summary, 0, 1); flow.optionsPage.Controls.Add(flow.badges, 0, 2); flow.optionsPage.Controls.Add(flow.local, 0, 3); flow.optionsPage.Controls.Add(flow.pathRow, 0, 4); flow.optionsPage.Controls.Add(flow.shortcuts, 0, 5);
        flow.details = new TextBox { Name = "install-details", ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = InstallerCard, ForeColor = InstallerText, BorderStyle = BorderStyle.None, Visible = false };
        var content = new Panel { Dock = DockStyle.Fill };
        // The options page, the terms page and the details box all fill the same content panel.
        content.Controls.Add(flow.optionsPage); content.Controls.Add(flow.termsPage); content.Controls.Add(flow.details);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); shell.RowStyles.Add(new RowStyle(SizeType.AutoSize)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.Controls.Add(header, 0, 0); shell.Controls.Add(content, 0, 1); shell.Controls.Add(footer, 0, 2);
        flow.form.Controls.Add(shell);

        // The flow reaches its own methods through these delegate fields, so this wiring must
        // happen before the first labels() and showPage() calls below.
        flow.labels = flow.ApplyLocalizedText;
        flow.showPage = flow.NavigateToPage;
        // The cast requires InstallerButton to return an InstallerActionButton for the primary
        // button; any other type throws InvalidCastException here.
        flow.busyAngle = 0; flow.primaryPadding = flow.primary.Padding; flow.actionButton = (InstallerActionButton)flow.primary;
        // The 100 ms progress timer is disposed through the FormClosed handler attached next.
        flow.progressTimer = new Timer { Interval = 100 };
        flow.progressTimer.Tick += flow.OnProgressTimerTick;
        flow.form.FormClosed += flow.OnFormClosedDisposeTimer;
        flow.busy = flow.SetInstalling;
        flow.resumeUpdated = flow.LaunchInstalledOnce;
        flow.resumeOld = flow.LaunchRestoredOnce;
        flow.begin = flow.BeginInstallAsync;
        flow.primary.Click += flow.OnPrimaryClick;
        flow.cancel.Click += flow.OnCancelClick;
        flow.back.Click += flow.OnBackClick;
        flow.start.Click += flow.OnFinishClick;
        flow.browse.Click += flow.OnBrowseClick;
        flow.accept.CheckedChanged += flow.OnAcceptChanged;
        flow.language.SelectedIndexChanged += flow.OnLanguageChanged;
        // Selects the entry whose Tag equals the resolved language; if none matches, nothing is
        // selected. The change handler is already attached at this point, so it runs on that
        // selection.
        foreach (object item in flow.language.Items) if (((LanguageChoice)item).Tag == InstallerLanguage) { flow.language.SelectedItem = item; break; }
        // Localized text is applied before the first page is shown: page 1 when consent came from
        // the parent, page 0 otherwise.
        flow.labels(); flow.showPage(flow.consentFromParent ? 1 : 0);
        // An update keeps the existing folder and shortcut choices, so those controls are
        // disabled.
        if (UpdateMode) { flow.browse.Enabled = flow.desktop.Enabled = flow.menu.Enabled = false; }
        // Enter triggers the primary button and Esc triggers cancel.
        flow.form.AcceptButton = flow.primary;
        flow.form.CancelButton = flow.cancel;
        flow.form.FormClosing += flow.OnWizardClosing;
        flow.form.FormClosed += flow.OnWizardClosedDispose;
        flow.form.Shown += flow.OnShown;
        flow.form.ResumeLayout(true);
        return flow.form;
    }

    private static string InstallArguments()
    {
        // Update runs pass the ticket instead of --install and leave out the shortcut flags,
        // because Main rejects --desktop and --start-menu in update mode. A fresh install gives,
        // for example: --install --directory "C:\Apps\MimeVio" --language en --accepted-terms
        // <version> --desktop 1 --start-menu 0 --from-parent 1.
        return (UpdateMode ? "--update-ticket \"" + UpdateTicketPath + "\"" : "--install") + " --directory \"" + Root + "\" --language " + InstallerLanguage + " --accepted-terms " + TermsVersion() + (UpdateMode ? "" : " --desktop " + (DesktopShortcut ? "1" : "0") + " --start-menu " + (StartMenuShortcut ? "1" : "0")) + " --from-parent 1";
    }

    /// <summary>
    /// Passes two checks before launching: the installed package-manifest.json must hash the same
    /// as the copy inside the embedded payload.zip, and MimeVio.exe must match its manifest hash. A
    /// failure in either throws InvalidDataException.
    /// </summary>
    private static void LaunchInstalledAsUser()
    {
        NoLink(Root);
        string exe = Path.Combine(Root, "MimeVio.exe");
        // A missing payload resource makes the ZipArchive constructor throw, and a missing
        // manifest entry makes Open fail on null; both end the launch with an exception.
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
        using (Stream embedded = archive.GetEntry("package-manifest.json").Open())
        using (var installed = File.OpenRead(Path.Combine(Root, "package-manifest.json")))
        if (Sha(embedded) != Sha(installed)) throw new InvalidDataException(T("Produto inválido."));
        var manifest = LoadManifest(Root);
        bool exact = false;
        // If the manifest has no "MimeVio.exe" entry, exact stays false and the launch is
        // refused. If there are several entries, the last one decides.
        foreach (Dictionary<string, object> file in (System.Collections.IEnumerable)manifest["files"])
            if (Convert.ToString(file["path"]) == "MimeVio.exe")
                using (Stream stream = File.OpenRead(exe)) exact = Sha(stream) == Convert.ToString(file["sha256"]);
        if (!exact) throw new InvalidDataException(T("Produto inválido."));
        LaunchExecutableAsUser(exe);
    }

    /// <summary>
    /// A restored install is checked by AuthenticateInstalled instead of the manifest comparison
    /// above.
    /// </summary>
    private static void LaunchRestoredAsUser()
    {
        AuthenticateInstalled(Root);
        LaunchExecutableAsUser(Path.Combine(Root, "MimeVio.exe"));
    }

    /// <summary>
    /// When not elevated, a plain shell start with Root as the working folder is enough. When
    /// elevated, the launch goes through the desktop shell window's ShellExecute.
    /// </summary>
    private static void LaunchExecutableAsUser(string exe)
    {
        if (!Admin())
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Root });
            return;
        }
        // Each COM object is recorded as soon as it is obtained, so the finally block releases it
        // even if a later step throws.
        var values = new List<object>();
        try
        {
            var shellWindows = (DesktopShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"))); values.Add(shellWindows);
            object location = 0, root = new object();
            int handle;
            // Looks up the desktop shell window; the out handle is not used afterwards.
            object window = shellWindows.FindWindowSW(ref location, ref root, 8 /*desktop*/, out handle, 1);
            values.Add(window);
            Guid guid = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
            Guid interfaceId = typeof(DesktopShellBrowser).GUID;
            object service = ((DesktopShellServices)window).QueryService(ref guid, ref interfaceId); values.Add(service);
            var browser = (DesktopShellBrowser)service;
            DesktopShellView view = browser.QueryActiveShellView(); values.Add(view);
            Guid dispatchId = new Guid("00020400-0000-0000-C000-000000000046");
            object background = view.GetItemObject(0 /*SVGIO_BACKGROUND*/, ref dispatchId); values.Add(background);
            object shellObject = ((DesktopFolderView)background).Application; values.Add(shellObject);
            ((DesktopShellDispatch)shellObject).ShellExecute(exe, "", Root, "open", 1);
        }
        finally
        {
            // Distinct keeps the same runtime wrapper from being released twice, and Reverse
            // releases the newest objects first. Release errors are swallowed so they cannot hide
            // an exception from the try block.
            foreach (object value in values.Distinct().Reverse())
                if (value != null && Marshal.IsComObject(value)) try { Marshal.ReleaseComObject(value); } catch { }
        }
    }

    /// <summary>
    /// Visual styles must be enabled before any control is created. The exit code is the form's Tag
    /// when it holds an int, and 0 otherwise; the using block disposes the form once Run returns.
    /// </summary>
    private static int RunInstaller(bool automatic)
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using (Form form = CreateInstallerForm(automatic))
        {
            Application.Run(form);
            return form.Tag is int ? (int)form.Tag : 0;
        }
    }

    /// <summary>
    /// Windows Forms and the shell COM calls both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            // Each bad relative path must make SafePath throw InvalidDataException; if any is
            // accepted, the result is exit code 11. The nested path must pass, because an
            // exception from it reaches the outer catch and returns 1.
            if (args.Length == 1 && args[0] == "--self-test")
            {
                string[] bad = new[] { "../escape", "C:/escape", "/escape", "sub/../../escape", "file:stream", "sub\\escape" };
                foreach (string item in bad)
                {
                    bool rejected = false;
                    try { SafePath(Path.GetTempPath(), item); }
                    catch (InvalidDataException) { rejected = true; }
                    if (!rejected) return 11;
                }
                SafePath(Path.GetTempPath(), "folder/file.txt");
                return 0;
            }
            if (args.Length == 2 && args[0] == "--extract-test")
            {
                string temp = Path.GetFullPath(args[1]);
                // The target must resolve under the temp folder; anything else returns 12 before
                // any extraction.
                if (!temp.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return 12;
                Extract(temp);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--verify-test") { Verify(args[1]); return 0; }
            if (args.Length == 2 && args[0] == "--remove-test")
            {
                string temp = Path.GetFullPath(args[1]);
                // Same temp-folder limit as the extract test, applied before removing package
                // files.
                if (!temp.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return 12;
                RemovePackageFiles(temp);
                return 0;
            }
            // Options after the mode word come as flag and value pairs.
            if (args.Length >= 1 && (args[0] == "--install" || args[0] == "--update-ticket"))
            {
                int index = 1;
                if (args[0] == "--update-ticket")
                {
                    // After --update-ticket and its path, the pairs make the count even. For
                    // example, 4 arguments are the ticket plus one pair.
                    if (args.Length < 2 || args.Length % 2 != 0) return 2;
                    UpdateMode = true; UpdateTicketPath = Path.GetFullPath(args[1]);
                    UpdateTicket = ReadUpdateTicket(UpdateTicketPath); index = 2;
                }
                else if (args.Length % 2 != 1) return 2;
                var seen = new HashSet<string>();
                for (int i = index; i < args.Length; i += 2)
                {
                    // A flag that repeats is rejected with exit code 2. The parity checks above
                    // ensure that args[i + 1] exists.
                    if (!seen.Add(args[i])) return 2;
                    string value = args[i + 1];
                    switch (args[i])
                    {
                        case "--directory":
                            string candidate = ValidateDestination(value);
                            if (UpdateMode && !string.Equals(candidate, Root, StringComparison.OrdinalIgnoreCase)) return 2;
                            Root = candidate;
                            break;
                        case "--language": RequestedLanguage = AgreementLanguage(value); break;
                        // Only the current terms version is accepted; an older one returns 2.
                        case "--accepted-terms": if (value != TermsVersion()) return 2; AcceptedTermsVersion = value; break;
                        case "--desktop": if (UpdateMode || (value != "0" && value != "1")) return 2; DesktopShortcut = value == "1"; break;
                        case "--start-menu": if (UpdateMode || (value != "0" && value != "1")) return 2; StartMenuShortcut = value == "1"; break;
                        case "--from-parent": if (value != "1") return 2; HostedByParent = true; break;
                        default: return 2;
                    }
                }
                // Parsing is complete, so the wizard is built from the static fields in automatic
                // mode.
                return RunInstaller(true);
            }
            if (args.Length == 4 && args[0] == "--uninstall-worker")
            {
                // The worker runs only when elevated and when IsUninstallWorker approves. The
                // parent PID and the parent birth value must both parse as positive numbers.
                if (!Admin() || !IsUninstallWorker()) return 2;
                Root = ValidateDestination(args[1]);
                if (!int.TryParse(args[2], out UninstallParentPid)
                    || !long.TryParse(args[3], out UninstallParentBorn)
                    || UninstallParentPid <= 0 || UninstallParentBorn <= 0)
                    return 2;
                // Worker cleanup is scheduled even when Uninstall throws.
                try { Uninstall(); return 0; }
                finally { ScheduleUninstallWorkerCleanup(); }
            }
            if (args.Length == 1 && args[0] == "--uninstall")
            {
                // Uninstall targets the folder holding this executable. If not elevated, the
                // program relaunches itself elevated with the same flag.
                Root = ValidateDestination(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                if (Admin()) StartUninstallWorker(); else Elevate("--uninstall");
                return 0;
            }
            // Any argument combination not matched above returns 2.
            if (args.Length != 0) return 2;
            try
            {
                // A manual launch prepares the update state first, and CleanupManualUpdate runs
                // however the wizard ends.
                PrepareManualUpdate();
                return RunInstaller(false);
            }
            finally { CleanupManualUpdate(); }
        }
        catch (Exception ex)
        {
            // Any first argument ending in "test" covers all four test modes. Those return 1
            // silently; every other mode shows the error message first.
            if (args.Length > 0 && args[0].EndsWith("test")) return 1;
            ShowInstallerMessage(ex.Message, "MimeVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
