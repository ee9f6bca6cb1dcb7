/*
 * Runs the installer's install or update from the wizard buttons and the form's first display, and
 * declares the shell COM and Win32 interop types and small helper controls it uses. Without
 * administrator rights, BeginInstallAsync starts an elevated child with the install arguments and
 * turns its exit code into form.Tag and follow-up launches. With administrator rights, it runs the
 * install or the post-update cleanup on a worker thread, then turns the options page into a
 * completion or failure screen. OnPrimaryClick and OnShown send the user to the terms page, the
 * options page or begin(), and the installing and finished flags stop a second run from starting.
 * InstalledPackageAuthority hashes the manifest inside an installed executable's payload, and the
 * terms box reports when its last line has come into view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static partial class ProductInstaller {
    private sealed partial class InstallFlow {
        /// <summary>
        /// Where an outcome is reached, form.Tag records it as 0 for success or 1 for failure; the
        /// finally blocks clear the busy state on every path.
        /// </summary>
        internal async Task BeginInstallAsync() {
            if (installing || finished) return;
            // Parent consent stands in for the checkbox; without either, the user is returned to
            // the terms page and nothing starts.
            if (!consentFromParent && !accept.Checked) {
                showPage(0);
                return;
            }
            AcceptedTermsVersion = TermsVersion();
            DesktopShortcut = desktop.Checked;
            StartMenuShortcut = menu.Checked;
            BeginProgress();
            progress.Value = 0;
            busy(true);
            status.Text = UpdateMode ? UpdateText("Atualizando…", "Updating…") : T("Instalando…");
            // Without administrator rights, the destination is validated here and the whole job
            // goes to an elevated copy; this process only waits and reacts to its exit code.
            if (!Admin()) {
                try {
                    try {
                        Root = ValidateDestination(Root);
                        ChildProcessWaiter childWaiter = new ChildProcessWaiter();
                        childWaiter.wizard = this;
                        // Elevate runs on a worker thread so the form stays responsive; a null
                        // child is treated as failure just below.
                        childWaiter.child = await Task.Run(() => Elevate(InstallArguments()));
                        try {
                            if (childWaiter.child == null) throw new InvalidOperationException(T("Não foi possível instalar"));
                            // The wizard hides while the child works; the outer finally shows it
                            // again if the form still exists.
                            form.Hide();
                            await Task.Run(() => childWaiter.WaitForChild());
                            int exitCode = childWaiter.child.ExitCode;
                            // StartRequestedExitCode means success plus a request to start the app
                            // as the current user; 21 in update mode relaunches the restored app
                            // but still reports failure (Tag 1); 0 is plain success; any other
                            // code keeps the wizard open with an error.
                            if (exitCode == StartRequestedExitCode) {
                                LaunchInstalledAsUser();
                                form.Tag = 0;
                                busy(false);
                                form.Close();
                            } else if (exitCode == 21 && UpdateMode) {
                                LaunchRestoredAsUser();
                                form.Tag = 1;
                                busy(false);
                                form.Close();
                            } else if (exitCode == 0) {
                                form.Tag = 0;
                                busy(false);
                                form.Close();
                            } else {
                                form.Tag = 1;
                                status.Text = T("Não foi possível instalar");
                            }
                        } finally {
                            if (childWaiter.child != null) childWaiter.child.Dispose();
                        }
                    } catch (Win32Exception) {
                        status.Text = T("A instalação requer administrador.");
                    } catch (Exception error) {
                        status.Text = error.Message;
                    }
                } finally {
                    // A success branch may already have closed the form, so IsDisposed is checked
                    // before the form is touched again.
                    if (!form.IsDisposed) {
                        busy(false);
                        if (!form.Visible) {
                            form.Show();
                            PresentUpdateForm(form);
                        }
                    }
                }
                return;
            }
            try {
                try {
                    // When UpdateCleanupPending is set, the installed copy is authenticated and
                    // the ".rollback" folder next to Root is removed, with progress split 0–200
                    // and 200–999; otherwise Install does the whole job. The flag is cleared only
                    // after both steps succeed, so a failure leaves it set and the failure screen
                    // offers "Prosseguir" to retry.
                    await Task.Run(() => {
                        if (UpdateCleanupPending) {
                            WorkAt(0, 200, () => AuthenticateInstalled(Root));
                            WorkAt(200, 999, () => CleanupRollback(Root + ".rollback"));
                            UpdateCleanupPending = false;
                            CompleteProgress();
                        } else Install();
                    });
                    // After this point reopenFailure holds the reopen error message. Non-null means the
                    // updated app did not reopen.
                    string reopenFailure = null;
                    // A failure to reopen the updated app does not fail the update; the message is
                    // kept and shown on the completion screen.
                    if (UpdateMode) {
                        try {
                            resumeUpdated();
                        } catch (Exception error) {
                            reopenFailure = error.Message;
                        }
                    }
                    progress.Value = CurrentProgress;
                    progress.Visible = true;
                    finished = true;
                    form.Tag = 0;
                    heading.Text = UpdateMode ? UpdateText("Atualização concluída", "Update complete") : T("Instalação concluída");
                    heading.ForeColor = Color.FromArgb(110, 219, 197);
                    summary.Text = UpdateMode ? UpdateText("A atualização preservou suas configurações, o plano e os atalhos. O ThermoSafeguard foi reaberto automaticamente.", "The update preserved your settings, plan and shortcuts. ThermoSafeguard was reopened automatically.") : U("success");
                    badges.Visible = local.Visible = pathRow.Visible = shortcuts.Visible = false;
                    // The summary spans five rows: its own and the four left by the controls hidden above.
                    optionsPage.SetRowSpan(summary, 5);
                    status.Text = heading.Text + " 100%";
                    // Layout is suspended so the visibility and text changes to the buttons cause
                    // a single relayout.
                    actions.SuspendLayout();
                    try {
                        cancel.Visible = back.Visible = false;
                        primary.Text = UpdateMode ? UpdateText("Atualizado", "Updated") : T("Fechar");
                        start.Text = UpdateMode ? UpdateText("Concluir", "Done") : U("finish_start");
                        start.Visible = true;
                        // If reopening failed, start becomes a retry button and cancel returns as
                        // the Done button.
                        if (UpdateMode && reopenFailure != null) {
                            summary.Text = UpdateText("Atualização concluída. Não foi possível reabrir o aplicativo automaticamente.", "Update complete. The app could not be reopened automatically.");
                            status.Text = U("launch_failed") + " " + reopenFailure;
                            start.Text = UpdateText("Tentar reabrir", "Try reopening");
                            cancel.Text = UpdateText("Concluir", "Done");
                            cancel.Visible = true;
                        }
                    } finally {
                        actions.ResumeLayout(true);
                    }
                } catch (Exception error) {
                    finished = true;
                    form.Tag = 1;
                    optionsPage.Visible = false;
                    string failure = UpdateMode ? UpdateText("Não foi possível atualizar", "Unable to update") : T("Não foi possível instalar");
                    details.Text = failure + "\r\n\r\n" + error.Message + (UpdateRestored ? "\r\n\r\n" + UpdateText("A versão anterior foi preservada. Você pode fechar ou iniciar o monitor anterior.", "The previous version was preserved. You can close or start the previous monitor.") : "");
                    details.Visible = true;
                    details.BringToFront();
                    status.Text = failure;
                    primary.Text = T(UpdateCleanupPending ? "Prosseguir" : "Fechar");
                    cancel.Visible = back.Visible = false;
                    // Start is offered only when the old version was both restored and stopped; in
                    // update mode the old version is then reopened automatically, and start is
                    // hidden again only if that succeeds.
                    start.Visible = UpdateRestored && UpdateStopped;
                    if (UpdateMode && UpdateRestored && UpdateStopped) {
                        try {
                            resumeOld();
                            start.Visible = false;
                            details.Text += "\r\n\r\n" + UpdateText("A versão anterior foi reaberta automaticamente.", "The previous version was reopened automatically.");
                        } catch (Exception reopenError) {
                            status.Text = U("launch_failed") + " " + reopenError.Message;
                        }
                    }
                }
            } finally {
                // After a successful update, primary is disabled, Enter triggers start and Esc
                // triggers cancel if it is shown, else start; in every other finished case Esc
                // maps to primary. Equals compares the boxed Tag by value, where == would compare
                // references.
                busy(false);
                if (finished) {
                    back.Visible = false;
                    if (UpdateMode && Equals(form.Tag, 0)) {
                        primary.Enabled = false;
                        form.AcceptButton = start;
                        form.CancelButton = cancel.Visible ? cancel : start;
                    } else {
                        cancel.Visible = false;
                        form.CancelButton = primary;
                    }
                }
            }
        }

        /// <summary>
        /// After a finished run with cleanup still pending, this restores the options page and runs
        /// again; any other finished run closes the form. On the terms page it only records the
        /// terms version and moves to page 1 once consent exists; on the options page it starts the
        /// run.
        /// </summary>
        internal async void OnPrimaryClick(object sender, EventArgs e) {
            if (finished) {
                if (UpdateCleanupPending) {
                    finished = false;
                    details.Visible = false;
                    optionsPage.Visible = true;
                    await begin();
                } else form.Close();
                return;
            }
            if (page == 0) {
                if (consentFromParent || accept.Checked) {
                    AcceptedTermsVersion = TermsVersion();
                    showPage(1);
                }
                return;
            }
            await begin();
        }

        /// <summary>
        /// With parent consent the run starts at once; otherwise FocusTerms is posted with
        /// BeginInvoke so it runs after the Shown handling has finished.
        /// </summary>
        internal async void OnShown(object sender, EventArgs e) {
            PresentUpdateForm(form);
            if (consentFromParent) await begin();
            else form.BeginInvoke(new Action(FocusTerms));
        }
    }

    /// <summary>
    /// Late-bound shell folder view; its Application property returns the shell automation object
    /// that DesktopShellDispatch describes.
    /// </summary>
    [ComImport]
    [Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    private interface DesktopFolderView {
        object Application {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }

    /// <summary>
    /// IShellBrowser. The twelve Reserved methods fill the vtable slots before QueryActiveShellView
    /// (two from IOleWindow, ten from IShellBrowser); removing or reordering them would call the
    /// wrong slot.
    /// </summary>
    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface DesktopShellBrowser {
        void Reserved01();
        void Reserved02();
        void Reserved03();
        void Reserved04();
        void Reserved05();
        void Reserved06();
        void Reserved07();
        void Reserved08();
        void Reserved09();
        void Reserved10();
        void Reserved11();
        void Reserved12();
        DesktopShellView QueryActiveShellView();
    }

    /// <summary>
    /// ShellExecute on the shell automation object; the optional arguments go across as VARIANTs.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162")]
    private interface DesktopShellDispatch {
        void ShellExecute([MarshalAs(UnmanagedType.BStr)] string file, [MarshalAs(UnmanagedType.Struct)] object args, [MarshalAs(UnmanagedType.Struct)] object directory, [MarshalAs(UnmanagedType.Struct)] object operation, [MarshalAs(UnmanagedType.Struct)] object show);
    }

    /// <summary>
    /// IServiceProvider; QueryService returns the object that implements the interface id for the
    /// requested service.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    private interface DesktopShellServices {
        [return: MarshalAs(UnmanagedType.Interface)]
        object QueryService(ref Guid service, ref Guid id);
    }

    /// <summary>
    /// IShellView; as with DesktopShellBrowser, the twelve placeholders put GetItemObject in its
    /// vtable slot.
    /// </summary>
    [ComImport]
    [Guid("000214E3-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface DesktopShellView {
        void Reserved13();
        void Reserved14();
        void Reserved15();
        void Reserved16();
        void Reserved17();
        void Reserved18();
        void Reserved19();
        void Reserved20();
        void Reserved21();
        void Reserved22();
        void Reserved23();
        void Reserved24();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetItemObject(uint view, ref Guid id);
    }

    /// <summary>
    /// IShellWindows. These interfaces chain together: FindWindowSW finds a shell window,
    /// QueryService gives its browser, QueryActiveShellView and GetItemObject give the folder view,
    /// and Application leads to ShellExecute. The location and root VARIANTs are passed by
    /// reference, and hwnd receives the window handle.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    private interface DesktopShellWindows {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object location, [MarshalAs(UnmanagedType.Struct)] ref object root, int kind, out int hwnd, int options);
    }

    /// <summary>
    /// IShellLinkW; the member order mirrors the COM vtable, so unused methods must stay in place.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW {
        void GetPath([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, IntPtr data, uint flags);
        void GetIDList(out IntPtr id);
        void SetIDList(IntPtr id);
        void GetDescription([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetWorkingDirectory([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
        void GetArguments([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetHotkey(out short value);
        void SetHotkey(short value);
        void GetShowCmd(out int value);
        void SetShowCmd(int value);
        void GetIconLocation([Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    /// <summary>
    /// A byte count paired with an unmanaged pointer; the field order fixes its layout.
    /// </summary>
    private struct UpdateBlob {
        public int Length;
        public IntPtr Data;
    }
}
/// <summary>
/// Being MarshalByRefObject, an instance can live in another AppDomain and be called through a
/// proxy. ManifestHash reflection-only loads the executable, so its code does not run, and hashes
/// package-manifest.json inside its embedded payload.zip. A missing resource, a missing entry or an
/// entry over 1048576 bytes (1 MiB, uncompressed) throws InvalidDataException.
/// </summary>
public sealed class InstalledPackageAuthority : MarshalByRefObject {
    public string ManifestHash(string executable) {
        Assembly assembly = Assembly.ReflectionOnlyLoadFrom(Path.GetFullPath(executable));
        using (Stream media = assembly.GetManifestResourceStream("payload.zip")) {
            if (media == null) throw new InvalidDataException("Invalid installed package authority");
            using (ZipArchive bundle = new ZipArchive(media, ZipArchiveMode.Read)) {
                ZipArchiveEntry found = bundle.GetEntry("package-manifest.json");
                if (found == null || found.Length > 1048576) throw new InvalidDataException("Invalid installed package authority");
                using (Stream data = found.Open())
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
/// <summary>
/// The mouse wheel changes the selection only while the list is dropped down; otherwise the event
/// is marked handled so it does not reach default processing.
/// </summary>
internal sealed class InstallerLanguageBox : ComboBox {
    protected override void OnMouseWheel(MouseEventArgs e) {
        if (DroppedDown) base.OnMouseWheel(e);
        else {
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            if (handled != null) handled.Handled = true;
        }
    }
}
internal sealed class InstallerTermsBox : RichTextBox {
    /// <summary>
    /// Mirrors the Win32 SCROLLINFO structure; field order and cbSize must match for GetScrollInfo
    /// to accept it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScrollInfo {
        public uint cbSize;
        public uint mask;
        public int min;
        public int max;
        public uint page;
        public int position;
        public int track;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetScrollInfo(IntPtr window, int bar, ref ScrollInfo value);
    private EventHandler viewChanged;
    /// <summary>
    /// Set while a ViewChanged notification is posted but not yet delivered.
    /// </summary>
    private bool queued;
    internal event EventHandler ViewChanged { add { viewChanged = (EventHandler)Delegate.Combine(viewChanged, value); } remove { viewChanged = (EventHandler)Delegate.Remove(viewChanged, value); } }
    /// <summary>
    /// Returns false before the handle exists or when the box is shorter than one line, and true
    /// for empty text. Otherwise the last character's line must fit inside the client area, or the
    /// vertical scroll position must be at the end.
    /// </summary>
    internal bool EndVisible() {
        if (!IsHandleCreated || ClientSize.Height < Font.Height) return false;
        if (TextLength == 0) return true;
        Point endLocation = GetPositionFromCharIndex(TextLength - 1);
        if (endLocation.Y >= 0 && endLocation.Y + Font.Height <= ClientSize.Height) return true;
        // Mask 0x17 asks for range, page, position and track position; bar 1 is the vertical bar.
        // Example: max 99 and page 20 need position ≥ 80.
        ScrollInfo scroll = new ScrollInfo { cbSize = (uint)Marshal.SizeOf(typeof(ScrollInfo)), mask = 0x17 };
        return GetScrollInfo(Handle, 1, ref scroll) && scroll.max > 0 && scroll.page > 0 && scroll.position >= Math.Max(0, scroll.max - (int)scroll.page + 1);
    }
    /// <summary>
    /// Coalesces notifications: several messages in one burst post a single ViewChanged, raised
    /// later through BeginInvoke once the current message has been handled.
    /// </summary>
    private void Changed() {
        if (queued || !IsHandleCreated || IsDisposed) return;
        queued = true;
        BeginInvoke((Action)(() => { queued = false; if (!IsDisposed && viewChanged != null) viewChanged(this, EventArgs.Empty); }));
    }
    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // Vertical scroll, mouse wheel, key up, key down, size and paint can all move the visible
        // range, so each one prompts a recheck.
        if (m.Msg == 0x115 || m.Msg == 0x20A || m.Msg == 0x101 || m.Msg == 0x100 || m.Msg == 0x05 || m.Msg == 0x0f) Changed();
    }
    protected override void OnTextChanged(EventArgs e) {
        base.OnTextChanged(e);
        Changed();
    }
}
