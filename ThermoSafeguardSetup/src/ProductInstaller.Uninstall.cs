/*
 * Removes a registered ThermoSafeguard installation and builds the dialog that drives the removal.
 * Uninstall demands administrator rights and a matching registration before running the form.
 * StartUninstallWorker copies this executable to a fresh temp folder and launches the copy with
 * the root, its own pid and its start time, so the copy can wait for this process to exit and then
 * delete Root\Uninstall.exe. RemoveInstalledContents works in a fixed order and removes the
 * startup value, scheduled tasks, uninstaller and registration only when each matches this
 * installation. The remaining methods style the form's controls and start elevated copies of this
 * executable.
 */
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
    /// <summary>
    /// Fill colour of primary buttons; ConfigureInstallerButton pairs it with InstallerBackground
    /// as their text colour.
    /// </summary>
    private static readonly Color InstallerBlue = Color.FromArgb(0, 95, 184);

    /// <summary>
    /// Any exception stops the removal where it is, so the later steps, such as deleting the
    /// uninstaller and the registration, are left undone. The number pairs given to WorkAt are
    /// ascending, back-to-back spans (0–100, 100–250, 250–500, 500–950) on the same 0–1000 scale as
    /// the progress bar's Maximum, and CompleteProgress follows the last step.
    /// </summary>
    private static void RemoveInstalledContents()
    {
        // Ownership is checked again inside the worker before it waits for the parent.
        WorkAt(0, 100, () => { CheckUninstallOwner(); WaitUninstallParent(); });
        WorkAt(100, 250, StopForUninstall);
        using (var installed = Registry.LocalMachine.OpenSubKey(RegistryPath))
        {
            // An empty value means no rollback copy is recorded. A recorded path is accepted only
            // when it equals Root + ".rollback", ignoring case: C:\App gives C:\App.rollback, so a
            // registry value cannot point the deletion at another folder.
            var rollback = Convert.ToString(installed.GetValue("UpdateRollbackPath", ""));
            if (rollback != "")
            {
                if (!string.Equals(rollback, Root + ".rollback", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid recovery path");
                // StopForUninstall runs again right before the rollback files go. The span is
                // skipped when the folder no longer exists.
                if (Directory.Exists(rollback)) WorkAt(250, 500, () => { StopForUninstall(); RemovePackageFiles(rollback); });
            }
        }
        WorkAt(500, 950, () => RemovePackageFiles(Root));
        // The Run key is opened writable, and MonitorPC is deleted only when it is this
        // installation's tray start. A missing key is skipped, and the false argument keeps
        // DeleteValue quiet if the value is already gone.
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            if (run != null && OwnStartupCommand(Convert.ToString(run.GetValue("MonitorPC", "")))) run.DeleteValue("MonitorPC", false);
        try
        {
            // Task Scheduler is reached through its COM ProgID with late binding. Any failure here
            // is swallowed, so a missing or failing scheduler does not stop the removal.
            dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            scheduler.Connect();
            dynamic folder = scheduler.GetFolder("\\");
            foreach (dynamic task in folder.GetTasks(0))
            {
                var name = (string)task.Name;
                // Tasks that have the prefix but whose first action (the COM collection starts at
                // 1) does not run Root\SensorHost.exe with exactly --task are left in place.
                if (name.StartsWith("MonitorPC Sensors "))
                {
                    var action = task.Definition.Actions.Item(1);
                    if (action.Path == Path.Combine(Root, "SensorHost.exe") && action.Arguments == "--task") folder.DeleteTask(name, 0);
                }
            }
        }
        catch { }
        RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "ThermoSafeguard", "ThermoSafeguard.lnk"));
        RemoveOwnedShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "ThermoSafeguard.lnk"));
        var uninstaller = Path.Combine(Root, "Uninstall.exe");
        NoLink(uninstaller);
        // The file is deleted only when its digest equals that of this running executable, the
        // copy the worker was made from.
        if (FileDigest(uninstaller) != FileDigest(Assembly.GetExecutingAssembly().Location)) throw new InvalidDataException(T("Produto inválido."));
        File.Delete(uninstaller);
        // Registration is removed after the files, so a failure in any earlier step leaves it in
        // place.
        RemoveOwnedRegistration(Registry.LocalMachine, RegistryPath);
        // The delete is not recursive and happens only when nothing remains, so leftover entries
        // keep the folder.
        if (Directory.Exists(Root) && !Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root, false);
        CompleteProgress();
    }

    /// <summary>
    /// UninstallDialog reaches the label, bar and buttons through the fields set below. The Name
    /// values identify each control.
    /// </summary>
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
        // Three rows: the message takes the spare height, the bar a fixed 22 pixels, and the
        // buttons their natural size.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 3 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var text = new Label { Name = "uninstall-status", Text = T("O ThermoSafeguard será encerrado e desinstalado. Suas configurações e dados pessoais serão preservados. Deseja prosseguir?"), Dock = DockStyle.Fill, AutoSize = true, UseMnemonic = false };
        // Maximum 1000 matches the 0–1000 scale of the WorkAt spans. The bar starts hidden.
        var progress = new ProgressBar { Name = "uninstall-progress", Dock = DockStyle.Fill, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 1000, Value = 0, Visible = false };
        // Proceed is added first, so RightToLeft flow puts it at the right edge. Under RTL the
        // flow is reversed.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = InstallerIsRtl() ? FlowDirection.LeftToRight : FlowDirection.RightToLeft };
        var proceed = InstallerButton("uninstall-proceed", T("Prosseguir"), true);
        var cancel = InstallerButton("uninstall-cancel", T("Cancelar"), false);
        buttons.Controls.Add(proceed);
        buttons.Controls.Add(cancel);
        root.Controls.Add(text, 0, 0);
        root.Controls.Add(progress, 0, 1);
        root.Controls.Add(buttons, 0, 2);
        form.Controls.Add(root);
        // The dialog shows the real progress and the result, and after a failure offers a retry.
        var dialog = new UninstallDialog { form = form, text = text, progress = progress, proceed = proceed, cancel = cancel, progressTimer = new Timer { Interval = 100 } };
        dialog.progressTimer.Tick += dialog.OnProgressTick;
        form.FormClosed += dialog.OnFormClosedDispose;
        proceed.Click += dialog.OnProceedClick;
        cancel.Click += dialog.OnCloseClick;
        form.FormClosing += dialog.OnFormClosing;
        // Enter and Escape fire the same Click handlers as the Proceed and Cancel buttons.
        form.AcceptButton = proceed;
        form.CancelButton = cancel;
        return form;
    }

    private static void Uninstall()
    {
        // Rights are checked before ownership, so a non-admin run fails with the administrator
        // message.
        if (!Admin()) throw new InvalidOperationException(T("A remoção requer administrador."));
        CheckUninstallOwner();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Application.Run blocks until the form closes, and the using block then disposes the
        // form.
        using (var form = CreateUninstallForm()) Application.Run(form);
    }

    private static void StartUninstallWorker()
    {
        // The worker runs from a copy in a fresh temp folder, so Root\Uninstall.exe and the folder
        // itself are free to go. It is given this process's id and start time to wait for.
        var folder = Path.Combine(Path.GetTempPath(), "MimeVio-uninstall-" + Guid.NewGuid().ToString("N"));
        NoLink(folder); Directory.CreateDirectory(folder);
        var worker = Path.Combine(folder, "Uninstall.exe");
        // With overwrite set to false, Copy throws if the target already exists.
        File.Copy(Assembly.GetExecutingAssembly().Location, worker, false);
        using (var self = Process.GetCurrentProcess())
        using (Process.Start(new ProcessStartInfo(worker, "--uninstall-worker \"" + Root + "\" " + self.Id + " " + self.StartTime.ToFileTimeUtc()) { UseShellExecute = false, WorkingDirectory = folder })) { }
    }

    private static bool IsUninstallWorker()
    {
        // A worker is a copy named Uninstall.exe in a "MimeVio-uninstall-" + 32 hex digits folder
        // directly under the temp folder, as StartUninstallWorker makes it.
        var exe = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        var folder = Path.GetFileName(Path.GetDirectoryName(exe));
        // Substring(18) is the text after the prefix. The last test rejects a matching folder name
        // anywhere but directly under the temp folder.
        return folder.Length == 50 && folder.StartsWith("MimeVio-uninstall-", StringComparison.Ordinal) && folder.Substring(18).All(Uri.IsHexDigit)
            && string.Equals(exe, Path.GetFullPath(Path.Combine(Path.GetTempPath(), folder, "Uninstall.exe")), StringComparison.OrdinalIgnoreCase);
    }

    private static void ScheduleUninstallWorkerCleanup()
    {
        // A running image cannot delete itself, so the copy and then its emptied folder are deleted
        // at the next restart (4 = MOVEFILE_DELAY_UNTIL_REBOOT).
        if (!IsUninstallWorker()) return;
        var exe = Assembly.GetExecutingAssembly().Location;
        MoveFileEx(exe, null, 4);
        MoveFileEx(Path.GetDirectoryName(exe), null, 4);
    }

    private static void CheckUninstallOwner()
    {
        // The worker removes only the registered installation whose Uninstall.exe it was copied from.
        using (var key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            if (!OwnRegistration(key) || FileDigest(Path.Combine(Root, "Uninstall.exe")) != FileDigest(Assembly.GetExecutingAssembly().Location)) throw new InvalidDataException(T("Produto inválido."));
    }

    private static void WaitUninstallParent()
    {
        // The parent runs Root\Uninstall.exe, which can be deleted only once it has exited. A pid with
        // another start time was reused, so the parent is already gone.
        Process parent;
        // ArgumentException means no process has that id, so there is nothing to wait for.
        try { parent = Process.GetProcessById(UninstallParentPid); } catch (ArgumentException) { return; }
        using (parent)
        {
            if (parent.HasExited || parent.StartTime.ToFileTimeUtc() != UninstallParentBorn) return;
            // The wait lasts up to 30 seconds. A parent still running after that aborts the
            // removal before any file is deleted.
            if (!parent.WaitForExit(30000)) throw new InvalidOperationException(T("O programa ainda está em execução."));
        }
    }

    private static void StopForUninstall()
    {
        // Nothing is closed by force: a running monitor, or anything still running from the
        // installation or its staging copy, stops the removal before any file is touched.
        Busy();
    }

    private static bool OwnStartupCommand(string value)
    {
        // Only the tray start of this installation's MimeVio.exe is the product's own entry.
        return new TrayLaunchMatcher { value = value }.MatchesTrayCommand("MimeVio.exe");
    }

    private static void RemoveOwnedRegistration(RegistryKey hive, string path)
    {
        // A registration that no longer points at this installation is left in place.
        using (var key = hive.OpenSubKey(path)) if (!OwnRegistration(key)) return;
        hive.DeleteSubKeyTree(path, false);
    }

    private static ProcessStartInfo ElevationStartInfo(string argument)
    {
        // The runas verb works only with UseShellExecute set to true. It requests elevation
        // through UAC, and Process.Start throws if the prompt is declined.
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
            // Without an embedded brand.png, the fallback icon is drawn at 64×64.
            if (stream == null) return new Icon(fallback, new Size(64, 64)).ToBitmap();
            // An Image loaded from a stream needs that stream kept open, so it is copied into a
            // new Bitmap that outlives the using block.
            using (var source = Image.FromStream(stream)) return new Bitmap(source);
        }
    }

    private static Button InstallerButton(string name, string text, bool primary)
    {
        // Only the name install-primary gets the InstallerActionButton subclass. Every other name,
        // including uninstall-proceed, gets a plain Button.
        Button button = name == "install-primary" ? new InstallerActionButton() : new Button();
        button.Name = name;
        button.Text = text;
        return ConfigureInstallerButton(button, primary);
    }

    private static Button ConfigureInstallerButton(Button button, bool primary)
    {
        button.AutoSize = true;
        // Minimum sizes are 155×42 for primary buttons and 110×42 for others. AutoSize can make a
        // button larger but not smaller than this.
        button.MinimumSize = new Size(primary ? 155 : 110, 42);
        button.FlatStyle = FlatStyle.Flat;
        button.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        button.BackColor = primary ? InstallerBlue : InstallerCard;
        button.ForeColor = primary ? InstallerBackground : InstallerText;
        button.Padding = new Padding(14, 4, 14, 4);
        button.Margin = new Padding(8, 0, 0, 0);
        // This must be false, or the visual style would replace the BackColor set above.
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(53, 81, 110);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(177, 211, 255) : Color.FromArgb(32, 52, 76);
        return button;
    }

}
