using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

internal static partial class ProductInstaller
{
    private static readonly Color InstallerBlue = Color.FromArgb(0, 95, 184);

    private static void RemoveInstalledContents()
    {
        WorkAt(0, 100, () => { CheckUninstallOwner(); WaitUninstallParent(); });
        WorkAt(100, 250, StopForUninstall);
        using (var installed = Registry.LocalMachine.OpenSubKey(RegistryPath))
        {
            var rollback = Convert.ToString(installed.GetValue("UpdateRollbackPath", ""));
            if (rollback != "")
            {
                // Only the ".rollback" folder next to Root may be deleted. Any other registry
                // value stops the uninstall before anything has been removed from that path.
                if (!string.Equals(rollback, Root + ".rollback", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid recovery path");
                if (Directory.Exists(rollback)) WorkAt(250, 500, () => { StopForUninstall(); RemovePackageFiles(rollback); });
            }
        }
        WorkAt(500, 950, () => RemovePackageFiles(Root));
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            if (run != null && OwnStartupCommand(Convert.ToString(run.GetValue("MonitorPC", "")))) run.DeleteValue("MonitorPC", false);
        // Any scheduler failure is ignored and the uninstall continues. This includes the ProgID
        // not being registered, a failed Connect or a task without actions.
        try
        {
            dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            scheduler.Connect();
            dynamic folder = scheduler.GetFolder("\\");
            foreach (dynamic task in folder.GetTasks(0))
            {
                var name = (string)task.Name;
                if (name.StartsWith("MonitorPC Sensors "))
                {
                    // Task Scheduler action collections are 1-based, so this is the first action.
                    var action = task.Definition.Actions.Item(1);
                    // A task is deleted only if both its name prefix and its first action match.
                    // The dynamic string comparison is case-sensitive.
                    if (action.Path == Path.Combine(Root, "SensorHost.exe") && action.Arguments == "--task") folder.DeleteTask(name, 0);
                }
            }
        }
        catch { }
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "ThermoSafeguard", "ThermoSafeguard.lnk");
        RemoveOwnedShortcut(shortcut);
        RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "ThermoSafeguard.lnk"));
        var uninstaller = Path.Combine(Root, "Uninstall.exe");
        NoLink(uninstaller);
        // Uninstall.exe is deleted only if its digest matches the running executable. On a
        // mismatch it throws before the registration is removed, so the uninstall can still be
        // retried.
        if (FileDigest(uninstaller) != FileDigest(Assembly.GetExecutingAssembly().Location)) throw new InvalidDataException(T("Produto inválido."));
        File.Delete(uninstaller);
        RemoveOwnedRegistration(Registry.LocalMachine, RegistryPath);
        // Non-recursive delete that runs only when the folder is empty, so leftover files keep the
        // folder in place.
        if (Directory.Exists(Root) && !Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root, false);
        CompleteProgress();
    }

    internal static Form CreateUninstallForm()
    {
        var form = new Form
        {
            Text = "ThermoSafeguard",
            ClientSize = new Size(640, 300),
            MinimumSize = new Size(520, 300),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = InstallerBackground,
            ForeColor = InstallerText,
            Font = new Font("Segoe UI", 10.5F),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            RightToLeft = InstallerIsRtl() ? RightToLeft.Yes : RightToLeft.No,
            RightToLeftLayout = InstallerIsRtl()
        };
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 3 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var text = new Label { Name = "uninstall-status", Text = T("O ThermoSafeguard será encerrado e desinstalado. Suas configurações e dados pessoais serão preservados. Deseja prosseguir?"), Dock = DockStyle.Fill, AutoSize = true, UseMnemonic = false };
        var progress = new ProgressBar { Name = "uninstall-progress", Dock = DockStyle.Fill, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 1000, Value = 0, Visible = false };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = InstallerIsRtl() ? FlowDirection.LeftToRight : FlowDirection.RightToLeft };
        var proceed = InstallerButton("uninstall-proceed", T("Prosseguir"), true);
        var cancel = InstallerButton("uninstall-cancel", T("Cancelar"), false);
        buttons.Controls.Add(proceed);
        buttons.Controls.Add(cancel);
        root.Controls.Add(text, 0, 0);
        root.Controls.Add(progress, 0, 1);
        root.Controls.Add(buttons, 0, 2);
        form.Controls.Add(root);
        bool busy = false, finished = false;
        var progressTimer = new Timer { Interval = 100 };
        // The bar moves by time alone, not by work done. Each 100 ms tick adds 1/18 of the
        // remaining distance, with a minimum of 1. For example, it adds 55 at 0 and 5 at 900. The
        // minimum step lets it eventually reach 1000.
        progressTimer.Tick += delegate { var remaining = progress.Maximum - progress.Value; progress.Value = Math.Min(progress.Maximum, progress.Value + Math.Max(1, remaining / 18)); };
        form.FormClosed += delegate { progressTimer.Stop(); progressTimer.Dispose(); };
        proceed.Click += delegate
        {
            // This ignores repeated clicks while a removal is running.
            if (busy) return;
            busy = true; proceed.Enabled = false; cancel.Visible = false; progress.Visible = true; progressTimer.Start(); form.Cursor = Cursors.WaitCursor;
            workTask = Task.Factory.StartNew(RemoveInstalledContents);
            workTask.ContinueWith(completed =>
            {
                // ContinueWith runs on a pool thread, so control updates are marshalled to the UI
                // thread.
                form.BeginInvoke(new Action(() =>
                {
                    progressTimer.Stop(); form.Cursor = Cursors.Default; proceed.Enabled = true; closeAllowed = true;
                    // On failure the dialog goes back to an idle state, with proceed becoming
                    // "retry". The task's exception is an AggregateException, so the inner one is
                    // shown.
                    if (completed.IsFaulted) { busy = false; proceed.Text = T("Tentar novamente"); proceed.Visible = true; cancel.Visible = true; form.AcceptButton = proceed; form.CancelButton = cancel; workTask = null; closeAllowed = false; MessageBox.Show(completed.Exception.InnerException.Message, "ThermoSafeguard", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    progress.Value = progress.Maximum; finished = true; form.Close();
                }));
            });
        };
        cancel.Click += delegate { form.Close(); };
        // Closing is refused while removal is in progress, unless the completion handler has
        // allowed it.
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy && !finished && !closeAllowed) e.Cancel = true; };
        form.AcceptButton = proceed;
        form.CancelButton = cancel;
        return form;
    }

    private static void Uninstall()
    {
        // Removal writes to HKLM and to all-users folders.
        if (!Admin()) throw new InvalidOperationException(T("A remoção requer administrador."));
        CheckUninstallOwner();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var form = CreateUninstallForm()) Application.Run(form);
    }

    private static ProcessStartInfo ElevationStartInfo(string argument)
    {
        // The "runas" verb only takes effect when UseShellExecute is true.
        return new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, argument) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal };
    }

    private static Process Elevate(string argument)
    {
        return Process.Start(ElevationStartInfo(argument));
    }

    private static Image InstallerBrandImage(Icon fallback)
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))
        {
            if (stream == null) return new Icon(fallback, new Size(64, 64)).ToBitmap();
            // The image is copied because an Image from FromStream needs its stream for its whole
            // lifetime, and the stream is disposed here.
            using (var source = Image.FromStream(stream)) return new Bitmap(source);
        }
    }

    private static Button InstallerButton(string name, string text, bool primary)
    {
        // Only "install-primary" gets the custom button type. Both buttons in the uninstall dialog
        // are plain.
        Button button = name == "install-primary" ? new InstallerActionButton() : new Button();
        button.Name = name;
        button.Text = text;
        return ConfigureInstallerButton(button, primary);
    }

    private static Button ConfigureInstallerButton(Button button, bool primary)
    {
        button.AutoSize = true;
        button.MinimumSize = new Size(primary ? 155 : 110, 42);
        button.FlatStyle = FlatStyle.Flat;
        button.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        button.BackColor = primary ? InstallerBlue : InstallerCard;
        button.ForeColor = primary ? InstallerBackground : InstallerText;
        button.Padding = new Padding(14, 4, 14, 4);
        button.Margin = new Padding(8, 0, 0, 0);
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(53, 81, 110);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(177, 211, 255) : Color.FromArgb(32, 52, 76);
        return button;
    }

}
