/*
 * Small state-carrying classes that the static installer's lambdas, event handlers and background
 * tasks use: each holds a few captured fields (a target folder, a web request, a dialog's
 * controls) and has methods that call back into shared static members such as Root, Extract,
 * Verify, T and CurrentProgress. Extraction unpacks the embedded archive into a folder under
 * entry-count and size limits. Removal walks inventory rows, deleting files and collecting their
 * parent folders. The update classes stage, commit and clean up a rollback folder. The two form
 * classes drive progress, buttons and closing for the uninstall dialog and the install wizard,
 * whose timers poll CurrentProgress while work runs elsewhere.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Reflection;
using System.IO.Compression;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

static partial class ProductInstaller
{
	/// <summary>
	/// Item type for the language box; OnLanguageChanged casts the selected item to this type and
	/// reads only Tag, comparing it with InstallerLanguage.
	/// </summary>
	private sealed class LanguageChoice
	{
		public string Tag { get; set; }
		public string Text { get; set; }
	}

	private sealed class ConnectionWatcher
	{
		public Uri uri;
		public HttpWebRequest request;

		/// <summary>
		/// Only the port is compared, not the address, so any endpoint on the URI's port matches.
		/// </summary>
		public bool MatchesPort(IPEndPoint point)
		{
			return point.Port == uri.Port;
		}

		/// <summary>
		/// The object parameter lets this method serve as a state-taking callback. Any exception
		/// from Abort is swallowed, so aborting a request that has already ended raises nothing.
		/// </summary>
		public void AbortQuietly(object state)
		{
			try { request.Abort(); }
			catch { }
		}
	}

	private sealed class ExtractionState
	{
		public string target;

		/// <summary>
		/// Reads the "payload.zip" manifest resource and writes each entry under target. Progress
		/// is reported as bytes written so far against the sum of declared entry lengths, across
		/// all entries.
		/// </summary>
		public void ExtractPayload()
		{
			using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
			using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
			{
				// Archives with more than 8193 entries are rejected before anything is written.
				if (archive.Entries.Count > 8193) throw new InvalidDataException(T("Arquivos demais no pacote."));
				long total = archive.Entries.Sum(delegate(ZipArchiveEntry entry) { return entry.Length; });
				long done = 0;
				// The limit applies to declared uncompressed lengths, which the copy loop below
				// enforces per entry, so done can never pass total.
				if (total > 200000000L) throw new InvalidDataException(T("Pacote excedeu limite."));
				HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// The manifest entry sorts to 0 and every other entry to 1; OrderBy is stable, so
				// it is extracted first and the rest keep archive order.
				foreach (ZipArchiveEntry entry in archive.Entries.OrderBy(delegate(ZipArchiveEntry item) { return item.FullName == "package-manifest.json" ? 0 : 1; }))
				{
					// Names are compared ignoring case, so "A.txt" and "a.txt" count as a
					// duplicate and abort extraction.
					if (!names.Add(entry.FullName)) throw new InvalidDataException(T("Entrada duplicada."));
					string path = SafePath(target, entry.FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					using (Stream input = entry.Open())
					using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					{
						byte[] buffer = new byte[65536];
						long actual = 0;
						int n;
						while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							// Rejects data beyond the declared length before writing it. Example:
							// Length 100000, first read 65536, then remaining is 34464; a second
							// read of 34465 throws, one of 34464 passes.
							if (n > entry.Length - actual) throw new InvalidDataException(T("Tamanho inválido."));
							output.Write(buffer, 0, n);
							actual += n;
							done += n;
							ReportProgress(done, total);
						}
						// Catches the opposite case, an entry whose stream ends short of its
						// declared length.
						if (actual != entry.Length) throw new InvalidDataException(T("Tamanho inválido."));
					}
				}
			}
		}

		/// <summary>
		/// Runs the shared Verify over the same target folder that ExtractPayload writes into.
		/// </summary>
		public void VerifyPayload()
		{
			Verify(target);
		}
	}

	private sealed class OutputCapture
	{
		public StringBuilder output;
		public bool overflow;

		public void OnOutputReceived(object sender, DataReceivedEventArgs e)
		{
			// A null Data marks the end of the redirected stream and is not stored.
			if (e.Data == null) return;
			// Data events can arrive on worker threads, so appends and the length check are done
			// under a lock on the builder.
			lock (output)
			{
				// Lines that would push the text past 65536 characters are dropped and overflow is
				// set; a later, shorter line can still fit. Example: at 65500, a 40-character line
				// is dropped, then a 10-character line is appended.
				if (output.Length + e.Data.Length > 65536) overflow = true;
				else output.AppendLine(e.Data);
			}
		}
	}

	/// <summary>
	/// Parameterless methods over root, the inventory rows and a shared counter, so each fits an
	/// Action.
	/// </summary>
	private sealed class FileRemover
	{
		public HashSet<string> directories;
		public Dictionary<string, object>[] rows;
		public int done;
		public string root;

		public void AuthenticateRoot()
		{
			AuthenticateInstalled(root);
		}

		public void VerifyRemainingInventory()
		{
			VerifyInventoryCore(root, true, true);
		}

		/// <summary>
		/// Each row's "path" is resolved against root through SafePath before deletion.
		/// </summary>
		public void DeleteOwnedFiles()
		{
			foreach (Dictionary<string, object> row in rows)
			{
				string file = SafePath(root, Convert.ToString(row["path"]));
				// Records every ancestor folder between the file and root, excluding root itself.
				// Example: root C:\R and file C:\R\a\b\f.txt add C:\R\a\b and then C:\R\a.
				for (string directory = Path.GetDirectoryName(file); !String.Equals(directory, root, StringComparison.OrdinalIgnoreCase); directory = Path.GetDirectoryName(directory)) directories.Add(directory);
				DeleteOwnedFile(file);
				// done counts rows handled, so progress runs from 1 to rows.Length.
				ReportProgress(done = done + 1, rows.Length);
			}
		}
	}

	private sealed class UpdateSession
	{
		public string previousStartup;
		public bool startupChanged;
		public string staging;
		public string rollback;
		public Dictionary<string, object> previous;

		public void ExtractStaging()
		{
			Extract(staging);
		}

		/// <summary>
		/// After the readiness check on the staged folder, a machine-wide WebView2 is also
		/// required; without it the update stops with an InvalidOperationException.
		/// </summary>
		public void CheckStagingReady()
		{
			CheckReadiness(staging, false);
			if (!MachineWebViewPresent()) throw new InvalidOperationException(T("WebView2 para todos os usuários ainda não confirmado."));
		}

		/// <summary>
		/// Does nothing when the rollback folder is gone. If it exists but the previous
		/// registration does not name this exact path (ignoring case), it throws and the folder is
		/// kept. Otherwise the folder is cleaned and the three rollback values are dropped from the
		/// in-memory previous dictionary only.
		/// </summary>
		public void ClearRollbackRegistration()
		{
			if (!Directory.Exists(rollback)) return;
			if (!previous.ContainsKey("UpdateRollbackPath") || !String.Equals(Convert.ToString(previous["UpdateRollbackPath"]), rollback, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unregistered recovery directory preserved");
			CleanupRollback(rollback);
			foreach (string name in new string[] { "UpdateRollbackPath", "UpdateRollbackManifestSha256", "UpdateRollbackInstallerSha256" }) previous.Remove(name);
		}

		/// <summary>
		/// Unlike ClearRollbackRegistration, this cleans the folder without checking the
		/// registration.
		/// </summary>
		public void CleanupRollbackDirectory()
		{
			CleanupRollback(rollback);
		}
	}

	private sealed class RegistrationRecorder
	{
		public UpdateSession updateState;
		public string manifestHash;
		public string installerHash;

		/// <summary>
		/// The callback runs inside CommitUpdate for the staged and rollback folders. The copy of
		/// the running executable uses overwrite false, so an existing Uninstall.exe makes it
		/// throw. Registry writes go ahead only while OwnRegistration accepts the key.
		/// </summary>
		public void CommitRegistration()
		{
			CommitUpdate(updateState.staging, updateState.rollback, () =>
			{
				File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(Root, "Uninstall.exe"), false);
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath, true))
				{
					if (!OwnRegistration(key)) throw new InvalidDataException("Installed ownership changed");
					key.SetValue("DisplayVersion", Convert.ToString(LoadManifest(Root)["version"]));
					key.SetValue("AcceptedTermsVersion", TermsVersion());
					key.SetValue("AcceptedTermsLanguage", InstallerLanguage);
					// The recorded terms hash covers the UTF-8 bytes of TermsText, which follows
					// the current installer language.
					using (MemoryStream termsStream = new MemoryStream(Encoding.UTF8.GetBytes(TermsText())))
					{
						key.SetValue("AcceptedTermsSha256", Sha(termsStream));
					}
					// The "o" format writes a round-trip ISO 8601 timestamp.
					key.SetValue("AcceptedTermsAtUtc", DateTime.UtcNow.ToString("o"));
					// These three values are the ones ClearRollbackRegistration later checks and
					// removes.
					key.SetValue("UpdateRollbackPath", updateState.rollback);
					key.SetValue("UpdateRollbackManifestSha256", manifestHash);
					key.SetValue("UpdateRollbackInstallerSha256", installerHash);
				}
				// startupChanged keeps what ApplyKnownStartup reports for the previous startup
				// entry.
				updateState.startupChanged = ApplyKnownStartup(updateState.previousStartup);
			});
		}
	}

	private sealed class StagedPackage
	{
		public string staging;

		public void ExtractPackage()
		{
			Extract(staging);
		}

		public void VerifyPackage()
		{
			Verify(staging);
		}
	}

	private sealed class TrayLaunchMatcher
	{
		public string value;

		/// <summary>
		/// Needs an exact match, ignoring case, of the quoted path plus " --tray". Example: Root
		/// C:\P and name App.exe give "\"C:\P\App.exe\" --tray"; missing quotes or extra spaces do
		/// not match.
		/// </summary>
		public bool MatchesTrayCommand(string name)
		{
			return String.Equals(value, "\"" + Path.Combine(Root, name) + "\" --tray", StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class ValueSnapshot
	{
		public Dictionary<string, object> original;

		/// <summary>
		/// Tells a key stored with a null value apart from a key that is absent; both would
		/// otherwise look empty.
		/// </summary>
		public bool HasNullValue(string key)
		{
			return original.ContainsKey(key) && original[key] == null;
		}
	}

	private sealed class RollbackCleaner
	{
		public string rollback;

		public void CleanupRollback()
		{
			// The class name is needed; unqualified, the name would resolve only to this
			// parameterless method.
			ProductInstaller.CleanupRollback(rollback);
		}
	}

	private sealed class UninstallDialog
	{
		public Form form;
		public Label text;
		public ProgressBar progress;
		public Button proceed;
		public Button cancel;
		public bool busy;
		public bool finished;
		public System.Windows.Forms.Timer progressTimer;

		/// <summary>
		/// Copies the shared progress into the bar on each tick and refreshes the percentage only
		/// while removal runs.
		/// </summary>
		public void OnProgressTick(object sender, EventArgs e)
		{
			progress.Value = CurrentProgress;
			if (busy) text.Text = T("Desinstalando…") + " " + ProgressPercent();
		}

		public void OnFormClosedDispose(object sender, FormClosedEventArgs e)
		{
			progressTimer.Dispose();
		}

		/// <summary>
		/// A second click after success just closes. Otherwise removal runs on the thread pool, and
		/// the await resumes on the UI thread, so the control updates after it stay on that thread.
		/// Tag 0 marks success and 1 failure.
		/// </summary>
		public async void OnProceedClick(object sender, EventArgs e)
		{
			if (finished)
			{
				form.Close();
				return;
			}
			BeginProgress();
			busy = true;
			proceed.Enabled = cancel.Enabled = false;
			progress.Visible = true;
			progressTimer.Start();
			text.Text = T("Desinstalando…");
			try
			{
				try
				{
					await Task.Run(() => RemoveInstalledContents());
					text.Text = T("Aplicativo removido. Dados pessoais e componentes compartilhados preservados.") + " 100%";
					form.Tag = 0;
				}
				catch (Exception error)
				{
					text.Text = T("Não foi possível remover o aplicativo.") + "\r\n\r\n" + error.Message;
					form.Tag = 1;
				}
			}
			finally
			{
				progressTimer.Stop();
				progress.Value = CurrentProgress;
				busy = false;
				// Tag holds a boxed int, and Equals compares it by value.
				finished = Equals(form.Tag, 0);
				// The bar stays visible after either outcome to show the final value.
				progress.Visible = true;
				proceed.Enabled = cancel.Enabled = true;
				// After a failure the same button retries and cancel closes. Once removed, Enter and
				// Esc both close.
				proceed.Text = T(finished ? "Fechar" : "Tentar novamente");
				cancel.Visible = !finished;
				form.AcceptButton = proceed;
				form.CancelButton = finished ? proceed : cancel;
			}
		}

		public void OnCloseClick(object sender, EventArgs e)
		{
			// Closing through this button records 0, the same value a successful removal records.
			form.Tag = 0;
			form.Close();
		}

		public void OnFormClosing(object sender, FormClosingEventArgs e)
		{
			// Closing is refused while removal is running.
			if (busy) e.Cancel = true;
		}
	}

	private sealed partial class InstallFlow
	{
		public bool installing;
		public bool finished;
		public bool updateResumed;
		public bool oldResumed;
		public int page;
		public Form form;
		public PictureBox logo;
		public Label status;
		public ProgressBar progress;
		public FlowLayoutPanel actions;
		public Button primary;
		public Button cancel;
		public Button back;
		public Button start;
		public TableLayoutPanel termsPage;
		public Label termsTitle;
		public Label languageLabel;
		public InstallerLanguageBox language;
		public InstallerTermsBox terms;
		public InstallerConsentBox accept;
		public bool consentFromParent;
		public TableLayoutPanel optionsPage;
		public Label heading;
		public Label summary;
		public Label badges;
		public Label local;
		public TextBox path;
		public TableLayoutPanel pathRow;
		public Button browse;
		public TableLayoutPanel shortcuts;
		public CheckBox desktop;
		public CheckBox menu;
		public TextBox details;
		public Action labels;
		public Action<int> showPage;
		public int busyAngle;
		public Padding primaryPadding;
		public InstallerActionButton actionButton;
		public System.Windows.Forms.Timer progressTimer;
		public Action<bool> busy;
		public Action resumeUpdated;
		public Action resumeOld;
		public Func<Task> begin;

		/// <summary>
		/// Reapplies every caption for the current language and direction. The primary and status
		/// texts repeat the expressions in NavigateToPage, and the two must stay in step.
		/// </summary>
		public void ApplyLocalizedText()
		{
			bool rtl = InstallerIsRtl();
			form.Text = UpdateMode ? UpdateText("Atualizar ThermoSafeguard", "Update ThermoSafeguard") : T("Instalar ThermoSafeguard");
			form.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
			form.RightToLeftLayout = rtl;
			actions.FlowDirection = rtl ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
			languageLabel.Text = U("language");
			termsTitle.Text = U("terms_title");
			accept.Text = U("accept");
			terms.Text = TermsText();
			terms.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
			heading.Text = UpdateMode ? UpdateText("Atualizar ThermoSafeguard", "Update ThermoSafeguard") : T("Instalar ThermoSafeguard");
			summary.Text = UpdateMode ? UpdateText("A atualização preserva a pasta, os atalhos, as configurações e o plano. O monitor será encerrado somente após a preparação da nova versão.", "The update preserves the folder, shortcuts, settings and plan. The monitor closes only after the new version is prepared.") : U("options_title");
			badges.Text = "Windows 10 / 11 · x64    ·    " + T("Plano grátis sem login");
			local.Text = T("Seus dados permanecem neste computador");
			path.Text = PathForUi(Root);
			desktop.Text = U("desktop");
			menu.Text = U("start_menu");
			browse.Text = T("Alterar pasta");
			back.Text = U("back");
			cancel.Text = T("Cancelar");
			start.Text = U("finish_start");
			primary.Text = page == 0 ? U("next") : UpdateMode ? UpdateText("Atualizar", "Update") : T("Instalar");
			status.Text = page == 0 ? U("accept_required") : T("A instalação requer administrador.");
		}

		/// <summary>
		/// Page 0 shows the terms and page 1 the options, with Back only on page 1. Primary is
		/// enabled on either page only with consent from the parent or a checked box.
		/// </summary>
		public void NavigateToPage(int value)
		{
			page = value;
			termsPage.Visible = page == 0;
			optionsPage.Visible = page == 1;
			back.Visible = page == 1;
			primary.Text = page == 0 ? U("next") : UpdateMode ? UpdateText("Atualizar", "Update") : T("Instalar");
			primary.Enabled = consentFromParent || accept.Checked;
			status.Text = page == 0 ? U("accept_required") : T("A instalação requer administrador.");
		}

		/// <summary>
		/// The bar is refreshed on every tick. While installing, the spinner advances 30 degrees
		/// per tick, a full turn every 12 ticks.
		/// </summary>
		public void OnProgressTimerTick(object sender, EventArgs e)
		{
			progress.Value = CurrentProgress;
			if (!installing) return;
			busyAngle = (busyAngle + 30) % 360;
			actionButton.Angle = busyAngle;
			primary.Invalidate();
			status.Text = (UpdateMode ? UpdateText("Atualizando…", "Updating…") : T("Instalando…")) + " " + ProgressPercent();
		}

		public void OnFormClosedDisposeTimer(object sender, FormClosedEventArgs e)
		{
			progressTimer.Dispose();
		}

		/// <summary>
		/// Starting widens primary's padding by 24 on the left, or on the right for RTL; stopping
		/// restores the saved padding and resets the caption unless finished. Path and shortcut
		/// options stay disabled in update mode. After a successful update, primary stays disabled.
		/// </summary>
		public void SetInstalling(bool value)
		{
			installing = value;
			actionButton.Working = value;
			actionButton.Updated = UpdateMode && finished && object.Equals(form.Tag, 0);
			if (value)
			{
				busyAngle = 0;
				primary.Text = UpdateMode ? UpdateText("Atualizando…", "Updating…") : T("Instalando…");
				primary.Padding = InstallerIsRtl() ? new Padding(primaryPadding.Left, primaryPadding.Top, primaryPadding.Right + 24, primaryPadding.Bottom) : new Padding(primaryPadding.Left + 24, primaryPadding.Top, primaryPadding.Right, primaryPadding.Bottom);
			}
			else
			{
				primary.Padding = primaryPadding;
				if (!finished) primary.Text = page == 0 ? U("next") : UpdateMode ? UpdateText("Atualizar", "Update") : T("Instalar");
			}
			primary.Invalidate();
			progress.Visible = value || finished;
			if (value) progressTimer.Start();
			else
			{
				progressTimer.Stop();
				progress.Value = CurrentProgress;
			}
			form.UseWaitCursor = value;
			cancel.Enabled = back.Enabled = language.Enabled = !value;
			accept.Enabled = !value;
			browse.Enabled = desktop.Enabled = menu.Enabled = !value && !UpdateMode;
			primary.Enabled = !value && (!(UpdateMode && finished) || !object.Equals(form.Tag, 0));
			primary.Refresh();
		}

		/// <summary>
		/// The flag is set only after the launch returns, so a launch that throws can be tried
		/// again.
		/// </summary>
		public void LaunchInstalledOnce()
		{
			if (updateResumed) return;
			LaunchInstalledAsUser();
			updateResumed = true;
		}

		public void LaunchRestoredOnce()
		{
			if (oldResumed) return;
			LaunchRestoredAsUser();
			oldResumed = true;
		}

		public void OnCancelClick(object sender, EventArgs e)
		{
			if (!installing) form.Close();
		}

		public void OnBackClick(object sender, EventArgs e)
		{
			if (!installing) showPage(0);
		}

		/// <summary>
		/// After a successful update, the first click resumes the app and turns the dialog into a
		/// done screen; a click once updateResumed is true closes the form. A launch failure is
		/// shown in status.
		/// </summary>
		public void OnFinishClick(object sender, EventArgs e)
		{
			if (UpdateMode && finished && object.Equals(form.Tag, 0))
			{
				try
				{
					if (!updateResumed)
					{
						resumeUpdated();
						start.Text = UpdateText("Concluir", "Done");
						cancel.Visible = false;
						summary.Text = UpdateText("O ThermoSafeguard foi reaberto automaticamente.", "ThermoSafeguard was reopened automatically.");
						status.Text = UpdateText("Atualização concluída", "Update complete") + " 100%";
						form.CancelButton = start;
					}
					else form.Close();
				}
				catch (Exception error)
				{
					status.Text = U("launch_failed") + " " + error.Message;
				}
				return;
			}
			// Since && binds tighter than ||, this continues only when finished and either Tag is
			// 0 or the update was both restored and stopped. Example: finished, Tag 1, both flags
			// true continues with restored true.
			if (!finished || !object.Equals(form.Tag, 0) && (!UpdateRestored || !UpdateStopped)) return;
			try
			{
				bool restored = UpdateRestored && UpdateStopped;
				// When hosted, nothing is launched here; the form's Tag carries 21 for a restore
				// or StartRequestedExitCode.
				if (HostedByParent)
				{
					form.Tag = restored ? 21 : StartRequestedExitCode;
					form.Close();
				}
				else
				{
					if (restored) LaunchRestoredAsUser();
					else LaunchInstalledAsUser();
					form.Close();
				}
			}
			catch (Exception error)
			{
				status.Text = U("launch_failed") + " " + error.Message;
			}
		}

		public void OnBrowseClick(object sender, EventArgs e)
		{
			using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = Root, Description = T("Alterar pasta"), ShowNewFolderButton = true })
			{
				// Root changes only if SelectedDestination returns; if it throws, the message goes
				// to status and Root stays as it was.
				if (dialog.ShowDialog(form) != DialogResult.OK) return;
				try
				{
					Root = SelectedDestination(dialog.SelectedPath);
					path.Text = PathForUi(Root);
				}
				catch (Exception error)
				{
					status.Text = error.Message;
				}
			}
		}

		public void OnAcceptChanged(object sender, EventArgs e)
		{
			// Checkbox changes are ignored while installing or after finishing.
			if (!installing && !finished) primary.Enabled = consentFromParent || accept.Checked;
		}

		/// <summary>
		/// Choosing the same language does nothing. Any other choice clears all consent, because
		/// TermsText follows the language, then relabels, scrolls the terms to the top and returns
		/// to page 0.
		/// </summary>
		public void OnLanguageChanged(object sender, EventArgs e)
		{
			if (language.SelectedItem == null) return;
			string tag = ((LanguageChoice)language.SelectedItem).Tag;
			if (tag == InstallerLanguage) return;
			InstallerLanguage = tag;
			AcceptedTermsVersion = null;
			consentFromParent = false;
			accept.Checked = false;
			accept.Enabled = true;
			labels();
			terms.SelectionStart = 0;
			terms.ScrollToCaret();
			showPage(0);
			terms.Focus();
		}

		public void OnWizardClosing(object sender, FormClosingEventArgs e)
		{
			// The wizard cannot be closed while an install or update is running.
			if (installing) e.Cancel = true;
		}

		public void OnWizardClosedDispose(object sender, FormClosedEventArgs e)
		{
			logo.Image.Dispose();
		}

		public void FocusTerms()
		{
			terms.Focus();
			terms.SelectionStart = 0;
			terms.ScrollToCaret();
		}

		internal sealed class ChildProcessWaiter
		{
			public InstallFlow wizard;
			public Process child;

			/// <summary>
			/// WaitForExit has no timeout and blocks the calling thread until the child exits.
			/// </summary>
			public void WaitForChild()
			{
				child.WaitForExit();
			}
		}
	}
}
