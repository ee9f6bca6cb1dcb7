/*
 * Installs the packaged product into Root, updates an installation that is already registered, and
 * removes only the files and shortcuts that a manifest or a shortcut target ties to that
 * installation. A fresh install extracts to a sibling staging folder and locks it down. It
 * verifies the folder and runs the bundled Python readiness check. When WebView2 is the only
 * blocker, it runs the bundled setup. Only then does it move staging into Root and write the
 * uninstall registration, shortcuts and the per-user Run entry. An update needs a protected
 * ticket, written by PrepareManualUpdate and read back by ReadUpdateTicket, which sets Root,
 * UpdateMode, the shortcut choices and the language; InstallUpdate then stages the new version,
 * asks the running monitor to shut down over its loopback API, and hands the commit to a recorder.
 * Static fields such as Root, UpdateRestored, UpdateStopped and OfflineUpdateMode carry results
 * from one step to the next, so the order of calls matters.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
internal static partial class ProductInstaller {
  /// <summary>
  /// Per-user Run key. Install writes its MonitorPC value, ApplyKnownStartup rewrites it, and the
  /// update rollback puts the earlier value back or deletes it.
  /// </summary>
  private const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
  /// <summary>
  /// The registration values an update writes, so that a failed commit can put back each one as it
  /// was, or delete it where it was absent.
  /// </summary>
  private static readonly string[] UpdateValueNames={"DisplayVersion","AcceptedTermsVersion","AcceptedTermsLanguage","AcceptedTermsSha256","AcceptedTermsAtUtc","UpdateRollbackPath","UpdateRollbackManifestSha256","UpdateRollbackInstallerSha256"};
  private static Dictionary<string,object> RemovalManifest(string root) {
    // Only a customer manifest of this product names the files a removal may delete.
    NoLink(root);var manifest=LoadManifest(root);CheckCustomerMetadata(manifest);
    // A mismatched product field throws before any path is resolved, so neither RemovePackageFiles
    // nor CleanupRollback deletes anything listed by a manifest of another product.
    if(Convert.ToString(manifest["product"])!="MonitorPC")throw new InvalidDataException(T("Produto inválido."));
    return manifest;
  }
  private static void RemovePackageFiles(string root) {
    // Paths are collected before anything is deleted, so an invalid row or an out-of-tree path
    // aborts the removal with every file still in place.
    var manifest=RemovalManifest(root); var files=new List<string>(); var dirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Each manifest row's path is resolved against root through SafePath. The directory set
    // compares without regard to case, so C:\P\Bin and c:\p\bin count once.
    foreach(var f in (System.Collections.IEnumerable)manifest["files"]) files.Add(SafePath(root,Convert.ToString(((Dictionary<string,object>)f)["path"])));
    string rootFull=Path.GetFullPath(root).TrimEnd('\\');
    // Walks up from each file to root and records every directory on the way. For root C:\P and
    // file C:\P\a\b\x.dll, it records C:\P\a\b and then C:\P\a. A parent that is empty or does not
    // lie under root throws before any deletion.
    foreach(var f in files){var d=Path.GetDirectoryName(f); while(!string.Equals(d,rootFull,StringComparison.OrdinalIgnoreCase)){if(string.IsNullOrEmpty(d)||!d.StartsWith(rootFull+"\\",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(T("Pacote fora do destino."));dirs.Add(d);d=Path.GetDirectoryName(d);}}
    // Missing files and reparse points are skipped, not followed. Progress still counts every row,
    // so the bar reaches files.Count even when some files were already gone.
    int done=0; foreach (var f in files){if(File.Exists(f) && (File.GetAttributes(f)&FileAttributes.ReparsePoint)==0)DeleteOwnedFile(f);ReportProgress(++done,files.Count);}
    // The manifest goes only after the listed files, so a failure part way still leaves the list
    // on disk.
    File.Delete(Path.Combine(root,"package-manifest.json"));
    // Longest paths come first, so children are emptied before their parents. Only empty
    // directories are removed, so a folder that still holds a file the manifest does not list
    // stays in place, along with its parents. Root itself is not deleted here.
    foreach(var d in dirs.OrderByDescending(d=>d.Length)){NoLink(d);if(Directory.Exists(d)&&!Directory.EnumerateFileSystemEntries(d).Any())Directory.Delete(d,false);}
  }
  /// <summary>
  /// Replaces root's ACL outright. Inheritance from the parent is cut without copying the old
  /// rules. Administrators and SYSTEM get full control, Users get read and execute, and all three
  /// rules flow to every subfolder and file.
  /// </summary>
  private static void Protect(string root) {
    var admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null); var system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null); var users=new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null);
    var d=new DirectorySecurity(); d.SetOwner(admins); d.SetAccessRuleProtection(true,false);
    foreach(var sid in new[]{admins,system}) d.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
    d.AddAccessRule(new FileSystemAccessRule(users,FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
    Directory.SetAccessControl(root,d);
    // Each file's owner is also set to Administrators. The access rules reach the files through
    // inheritance from root.
    foreach(var f in Directory.EnumerateFiles(root,"*",SearchOption.AllDirectories)){var s=File.GetAccessControl(f);s.SetOwner(admins);File.SetAccessControl(f,s);}
  }
  private static bool WebViewPresent() {
    foreach(var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})using(var b=RegistryKey.OpenBaseKey(hive,view))using(var k=b.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) if(k!=null && Convert.ToString(k.GetValue("pv",""))!="" && Convert.ToString(k.GetValue("pv",""))!="0.0.0.0")return true;
    return false;
  }
  /// <summary>
  /// A timeout does not kill the process. The exception carries dependency_pending in Data, and
  /// Install reads that flag to keep the staging copy that the still-running setup may be using.
  /// </summary>
  private static void WaitForDependency(Process process, int milliseconds) {
    if (!process.WaitForExit(milliseconds)) {var pending=new InvalidOperationException(T("Instalação da dependência ainda está pendente."));pending.Data["dependency_pending"]=true;throw pending;}
  }
  private static void Prerequisite(string file, string arguments) {
    // PowerShell is resolved from the Windows folder, not from PATH, so an executable of the same
    // name placed earlier on the path is never started.
    var powerShell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe");
    // The file path goes inside a single-quoted PowerShell literal, so each quote is doubled:
    // C:\a'b.exe becomes 'C:\a''b.exe'. Exit 11 means the signature status is not Valid, and exit
    // 12 means the signer subject matches neither name in the pattern.
    string check="$s=Get-AuthenticodeSignature -LiteralPath '"+file.Replace("'","''")+"'; if($s.Status -ne 'Valid'){exit 11}; if($s.SignerCertificate.Subject -notmatch 'Microsoft Corporation|Example Signer'){exit 12}";
    // Any nonzero exit from the check, not only 11 or 12, rejects the file. The dependency itself
    // never starts unless the check passes within 30 seconds.
    using(Process p=Process.Start(new ProcessStartInfo(powerShell,"-NoProfile -NonInteractive -Command \""+check+"\""){UseShellExecute=false,CreateNoWindow=true})){WaitForDependency(p,30000);if(p.ExitCode!=0)throw new InvalidDataException(T("Assinatura da dependência não validada."));}
    // The setup gets 180 seconds. A nonzero exit code is reported in the message, and a timeout
    // raises the dependency_pending exception.
    using(Process p=Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden})){WaitForDependency(p,180000);if(p.ExitCode!=0)throw new InvalidOperationException(T("Dependência retornou código ")+p.ExitCode);}
  }
  /// <summary>
  /// Creates the COM shell link object from its class ID. Callers cast it to IShellLinkW and
  /// IPersistFile and must release it with FinalReleaseComObject.
  /// </summary>
  private static object ShellLink() { return Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))); }
  private static void Shortcut(string directory) {
    // The shortcut points at Root\MimeVio.exe, so Root must already hold its final path when this
    // runs.
    Directory.CreateDirectory(directory); var link=ShellLink();
    try{
      var l=(IShellLinkW)link;
      l.SetPath(Path.Combine(Root,"MimeVio.exe"));l.SetWorkingDirectory(Root);l.SetArguments("");l.SetIconLocation(Path.Combine(Root,"MimeVio.exe"),0);
      var f=(System.Runtime.InteropServices.ComTypes.IPersistFile)link;f.Save(Path.Combine(directory,"ThermoSafeguard.lnk"),true);
    }finally{Marshal.FinalReleaseComObject(link);}
  }
  private static void RemoveOwnedShortcut(string path) {
    if(!File.Exists(path))return;
    // The target is read into a buffer with room for 260 characters, the classic path limit. The
    // COM object is released even when loading the link fails.
    var link=ShellLink();var target=new StringBuilder(260);
    try{((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path,0);((IShellLinkW)link).GetPath(target,target.Capacity,IntPtr.Zero,0);}finally{Marshal.FinalReleaseComObject(link);}
    // A shortcut is owned only while it still starts this installation's MimeVio.exe. The Start
    // menu folder goes with its last shortcut.
    if(!string.Equals(target.ToString(),Path.Combine(Root,"MimeVio.exe"),StringComparison.OrdinalIgnoreCase))return;
    DeleteOwnedFile(path);string folder=Path.GetDirectoryName(path);
    // Only a folder named ThermoSafeguard is removed, and only when it is empty, so the shared
    // desktop folder is never deleted.
    if(Path.GetFileName(folder)=="ThermoSafeguard"&&!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder,false);
  }
  private static Dictionary<string, object> Readiness(string root) {
    // Verify runs against the package before its Python interpreter is started from it.
    Verify(root);string python=SafePath(root,"runtime/python/python.exe");string script=SafePath(root,"install_readiness.py");
    var capture=new OutputCapture();capture.output=new StringBuilder();capture.overflow=false;Process process=new Process();
    try{
      // The -B flag stops Python writing bytecode into the locked-down package, and -X utf8 fixes
      // how the output is encoded. The script runs with the package root as its working directory.
      process.StartInfo=new ProcessStartInfo(python,"-B -X utf8 \""+script+"\"")
        {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=root};
      process.OutputDataReceived+=capture.OnOutputReceived;
      // Standard error is read and thrown away so its pipe cannot fill up and stall the script.
      process.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs e){};
      process.Start();
      // The handle is taken right after Start, so TerminateProcess can still kill the process on
      // timeout.
      IntPtr owned=process.Handle;
      process.BeginOutputReadLine();process.BeginErrorReadLine();
      // After 30 seconds the script is killed with exit code 1, and the run fails with no monitor
      // started.
      if(!process.WaitForExit(30000)){TerminateProcess(owned,1);throw new InvalidOperationException(T("A verificação de requisitos não terminou. Nenhum monitor foi iniciado."));}
      // The wait without a timeout returns only once the redirected streams are drained, so the
      // capture is complete before it is read.
      process.WaitForExit();
      // A nonzero exit or an overflowing capture rejects the report before any parsing.
      if(process.ExitCode!=0||capture.overflow)throw new InvalidDataException(T("Não foi possível verificar os requisitos do pacote."));
    }finally{process.Dispose();}
    var serializer=new JavaScriptSerializer();serializer.MaxJsonLength=65536;
    var data=serializer.Deserialize<Dictionary<string,object>>(capture.output.ToString());
    // The report must declare schema 1 and read_only true. Any other shape throws.
    if(Convert.ToInt32(data["schema"])!=1||!Convert.ToBoolean(data["read_only"]))throw new InvalidDataException(T("Resposta de requisitos inválida."));
    return data;
  }
  private static bool MachineWebViewPresent(){foreach(RegistryView view in new[]{RegistryView.Registry32,RegistryView.Registry64}){using(RegistryKey b=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))using(RegistryKey k=b.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")){if(k==null)continue;Version version;if(Version.TryParse(Convert.ToString(k.GetValue("pv")),out version)&&version>new Version(0,0,0,0))return true;throw new InvalidDataException(T("Registro WebView2 da máquina não pôde ser confirmado."));}}return false;}
  private static bool CheckReadiness(string root,bool beforeDependencies){
    var report=Readiness(root);bool repairable=false;
    // The first blocker that cannot be repaired throws with its code. Before dependencies, the
    // WebView2 blocker counts as repairable only when the webview2 status is MISSING. Blockers
    // [WEBVIEW2_RUNTIME_REQUIRED_OR_UNCONFIRMED, X] therefore throw with X, and an empty list
    // returns false.
    foreach(var item in (System.Collections.IEnumerable)report["blockers"]){string blocker=Convert.ToString(item);if(beforeDependencies&&blocker=="WEBVIEW2_RUNTIME_REQUIRED_OR_UNCONFIRMED"){var webview=(Dictionary<string,object>)report["webview2"];if(Convert.ToString(webview["status"])=="MISSING"){repairable=true;continue;}}throw new InvalidOperationException(T("Este computador ou pacote não atende aos requisitos verificados. Consulte o relatório de compatibilidade antes de prosseguir. Código: ")+blocker);}
    return repairable;
  }
  private static void Install() {
    // Refusals come first: an elevated run, a valid destination, nothing of the product running.
    if(!Admin())throw new InvalidOperationException(T("A instalação requer administrador."));
    // Root is replaced by the validated form, and every later path is built from it.
    Root=ValidateDestination(Root);
    // An update leaves here, before the busy check and the empty-destination rule that only a
    // fresh install needs.
    if(UpdateMode){InstallUpdate();return;}
    Busy();
    if(Directory.Exists(Root)&&Directory.EnumerateFileSystemEntries(Root).Any())throw new InvalidOperationException(T("Destino precisa estar vazio."));
    // The staging folder is a sibling named Root plus .staging- plus 32 hex digits. It shares
    // Root's parent, so the final Directory.Move stays on one volume.
    var staged=new StagedPackage{staging=Root+".staging-"+Guid.NewGuid().ToString("N")};
    try{
      // The slices split the progress bar across 0 to 1000 for the whole install.
      WorkSlice(0,400,staged.ExtractPackage);
      // The copy is locked down and checked again before anything in it runs.
      Protect(staged.staging);WorkSlice(400,500,staged.VerifyPackage);
      // A true result means the only blocker was a missing WebView2 runtime.
      bool webview=false;WorkSlice(500,550,()=>webview=CheckReadiness(staged.staging,true));
      if(webview)WorkSlice(550,800,()=>{
        Prerequisite(SafePath(staged.staging,"MicrosoftEdgeWebview2Setup.exe"),"/silent /install");
        // After setup, every blocker is fatal, and the runtime must also be registered for the
        // machine.
        CheckReadiness(staged.staging,false);if(!MachineWebViewPresent())throw new InvalidOperationException(T("WebView2 para todos os usuários ainda não confirmado."));
      });
      // The delete without recursion succeeds only on an empty folder, which the check above
      // already required.
      if(Directory.Exists(Root))Directory.Delete(Root,false);
      Directory.Move(staged.staging,Root);
    }catch(Exception error){
      // A dependency setup still running from the staging copy keeps it in place.
      if(!error.Data.Contains("dependency_pending"))DiscardStaging(staged.staging);
      throw;
    }
    WorkSlice(800,1000,()=>{
      // The running installer is copied as Uninstall.exe without overwriting. OwnRegistration and
      // AuthenticateInstalled both depend on that copy.
      File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(Root,"Uninstall.exe"),false);
      using(RegistryKey key=Registry.LocalMachine.CreateSubKey(RegistryPath)){
        // The version comes from the manifest now inside Root.
        key.SetValue("DisplayName","MimeVio");key.SetValue("Publisher","MimeVio");key.SetValue("DisplayVersion",Convert.ToString(LoadManifest(Root)["version"]));
        key.SetValue("InstallLocation",Root);key.SetValue("UninstallString","\""+Path.Combine(Root,"Uninstall.exe")+"\" --uninstall");key.SetValue("DisplayIcon",Path.Combine(Root,"MimeVio.exe"));
        key.SetValue("AcceptedTermsVersion",TermsVersion());key.SetValue("AcceptedTermsLanguage",InstallerLanguage);
        // ReadUpdateTicket later compares this hash with a hash of the stored language's terms to
        // decide whether acceptance carries over.
        using(MemoryStream terms=new MemoryStream(Encoding.UTF8.GetBytes(TermsText())))key.SetValue("AcceptedTermsSha256",Sha(terms));
        // The round-trip format keeps the UTC time exact to the tick.
        key.SetValue("AcceptedTermsAtUtc",DateTime.UtcNow.ToString("o"));
        // The installation is registered before the shortcuts, so a failed shortcut still leaves it
        // removable. Each one is recorded once it exists, and an update keeps what is recorded.
        key.SetValue("StartMenuShortcutCreated",0);key.SetValue("DesktopShortcutCreated",0);
        if(StartMenuShortcut){Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"ThermoSafeguard"));key.SetValue("StartMenuShortcutCreated",1);}
        if(DesktopShortcut){Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));key.SetValue("DesktopShortcutCreated",1);}
      }
      // The monitor starts with Windows in the tray; uninstall removes this entry while it is still its own.
      using(RegistryKey run=Registry.CurrentUser.CreateSubKey(RunKey))run.SetValue("MonitorPC",TrayCommand());
    });
    CompleteProgress();
  }
  private static void InstallUpdate() {
    // Until the commit moves it aside, the previous version stays preserved in Root.
    UpdateRestored=true;UpdateStopped=false;
    // The recovery path is always Root plus .rollback.
    var session=new UpdateSession{staging=Root+".staging-"+Guid.NewGuid().ToString("N"),rollback=Root+".rollback"};
    using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath)){
      if(!OwnRegistration(key))throw new InvalidDataException(UpdateText("Atualizações pelo aplicativo exigem uma instalação registrada.","App updates require a registered installation."));
      // Every registration value is snapshotted, with names compared without case, so that the
      // first slice can delete any value the previous install did not have.
      session.previous=key.GetValueNames().ToDictionary(name=>name,name=>key.GetValue(name),StringComparer.OrdinalIgnoreCase);
    }
    // A missing key or a value that is not a string counts as no previous startup entry.
    using(RegistryKey run=Registry.CurrentUser.OpenSubKey(RunKey))session.previousStartup=run==null?null:run.GetValue("MonitorPC") as string;
    // An app update must come from the monitor still running from Root; an offline one needs none.
    Dictionary<string,object> life=null;string fanData=null;
    // An offline update only needs nothing of the product to be running. An app update needs a
    // lifecycle that matches the ticket and a monitor process that passes
    // VerifyManualUpdateProcess.
    if(OfflineUpdateMode)Busy();
    else{life=UninstallLifecycle();if(!UpdateOwnerMatches(life,UpdateTicket,Root))throw new InvalidDataException(UpdateText("Identidade da atualização inválida.","Invalid update identity."));VerifyManualUpdateProcess(life);fanData=InstallerFanRestoration.DataRoot(life);}
    try{
      // A cleared recovery copy leaves the registration too.
      WorkSlice(0,50,()=>{session.ClearRollbackRegistration();using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath,true))foreach(string name in key.GetValueNames())if(!session.previous.ContainsKey(name))key.DeleteValue(name,false);});
      WorkSlice(50,400,session.ExtractStaging);
      Protect(session.staging);
      WorkSlice(400,500,session.CheckStagingReady);
      // The monitor is asked to close only now that the new version is ready. It closes itself, so
      // it restores the fans first, and none of its fan restorations may remain pending.
      if(life!=null)WorkSlice(500,600,()=>{
        // The process is opened before the shutdown request, so it can still be waited on after
        // the monitor has closed.
        using(Process owner=Process.GetProcessById(Convert.ToInt32(life["pid"]))){
          // The shutdown request carries the ticket's execution_id and nonce, and the API token
          // goes in a header.
          LocalUpdateDocument("/api/shutdown",new Dictionary<string,object>{{"execution_id",UpdateTicket["execution_id"]},{"nonce",UpdateTicket["nonce"]}},Convert.ToString(UpdateTicket["api_token"]));
          if(!owner.WaitForExit(60000))throw new InvalidOperationException(T("O programa ainda está em execução."));
        }
        // UpdateStopped becomes true only once the exit is confirmed within 60 seconds.
        UpdateStopped=true;
        InstallerFanRestoration.Verify(fanData);
      });
      Busy();
      // The digests of the copy about to become the recovery copy let a later run confirm it.
      var recorder=new RegistrationRecorder{updateState=session,manifestHash=FileDigest(Path.Combine(Root,"package-manifest.json")),installerHash=FileDigest(Path.Combine(Root,"Uninstall.exe"))};
      WorkSlice(600,1000,recorder.CommitRegistration);
    }catch(Exception){
      // Once the previous version is back, its startup entry is put back too.
      if(UpdateRestored&&session.startupChanged)using(RegistryKey run=Registry.CurrentUser.CreateSubKey(RunKey)){if(session.previousStartup==null)run.DeleteValue("MonitorPC",false);else run.SetValue("MonitorPC",session.previousStartup);}
      // Staging is removed even when the previous version could not be restored, and cleanup
      // errors never replace the original exception.
      DiscardStaging(session.staging);
      throw;
    }
    CompleteProgress();
  }
  /// <summary>
  /// Removes a staging copy left by a failed run. A failed cleanup never hides the failure that
  /// called it.
  /// </summary>
  private static void DiscardStaging(string staging){try{if(Directory.Exists(staging)){RemovePackageFiles(staging);Directory.Delete(staging,false);}}catch(Exception){}}

  private static string UpdateText(string pt, string en) {
    // The language is chosen from InstallerLanguage, then RequestedLanguage, then the UI culture
    // name. Only a resolved pt gives Portuguese, and anything else gives English.
    return ResolveInstallerLanguage(InstallerLanguage??RequestedLanguage??System.Globalization.CultureInfo.CurrentUICulture.Name)=="pt"?pt:en;
  }
  private static byte[] UnprotectUpdateTicket(byte[] encrypted) {
    // The ciphertext is copied into unmanaged memory for the Windows data protection call. The
    // input buffer is freed in finally with FreeHGlobal, and the buffer the system allocates is
    // freed with LocalFree.
    UpdateBlob input=new UpdateBlob{Length=encrypted.Length,Data=Marshal.AllocHGlobal(encrypted.Length)},output=new UpdateBlob();
    try{
      Marshal.Copy(encrypted,0,input.Data,encrypted.Length);
      if(!CryptUnprotectData(ref input,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,1,out output))
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
      // An empty result or one over 16384 bytes is refused, which matches the JSON length limit in
      // ReadUpdateTicket.
      if(output.Length<=0||output.Length>16384)throw new InvalidDataException("Invalid protected update ticket");
      byte[] plain=new byte[output.Length];Marshal.Copy(output.Data,plain,0,plain.Length);
      return plain;
    }finally{
      Marshal.FreeHGlobal(input.Data);
      if(output.Data!=IntPtr.Zero)LocalFree(output.Data);
    }
  }
  private static byte[] ProtectUpdateTicket(byte[] bytes) {
    // Mirrors UnprotectUpdateTicket with the same call flags, so a ticket written here can be read
    // back there. No size limit applies on this side.
    UpdateBlob input=new UpdateBlob{Length=bytes.Length,Data=Marshal.AllocHGlobal(bytes.Length)},output=new UpdateBlob();
    try{
      Marshal.Copy(bytes,0,input.Data,bytes.Length);
      if(!CryptProtectData(ref input,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,1,out output))
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
      byte[] protectedBytes=new byte[output.Length];Marshal.Copy(output.Data,protectedBytes,0,protectedBytes.Length);
      return protectedBytes;
    }finally{
      Marshal.FreeHGlobal(input.Data);
      if(output.Data!=IntPtr.Zero)LocalFree(output.Data);
    }
  }
  private static void VerifyManualUpdateProcess(Dictionary<string,object> life) {
    using(Process p=Process.GetProcessById(Convert.ToInt32(life["pid"]))) {
      // The owner must run in this process's session and its main module must be
      // Root\runtime\python\pythonw.exe. Anything else throws.
      if(p.SessionId!=Process.GetCurrentProcess().SessionId||
         !string.Equals(p.MainModule.FileName,Path.Combine(Root,"runtime","python","pythonw.exe"),StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Invalid manual update owner");
    }
  }
  private static void PrepareManualUpdate() {
    // A missing registration, or one not named MimeVio, returns quietly with no update prepared. A
    // MimeVio registration whose location or uninstall string disagrees with Root throws instead.
    using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath)){if(key==null||Convert.ToString(key.GetValue("DisplayName"))!="MimeVio"||Convert.ToString(key.GetValue("Publisher"))!="MimeVio")return;Root=ValidateDestination(Convert.ToString(key.GetValue("InstallLocation")));if(!OwnRegistration(key))throw new InvalidDataException("Invalid registered update root");}
    var lifecycle=UninstallLifecycle();
    Dictionary<string,object> session;
    // With no monitor running, the update goes offline: after the busy check it uses this
    // process's pid, a random execution id, and a token of two GUIDs in N form, which makes 64 hex
    // digits.
    if(lifecycle==null){
      Busy();
      OfflineUpdateMode=true;
      lifecycle=new Dictionary<string,object>{{"pid",Process.GetCurrentProcess().Id},{"execution_id",Guid.NewGuid().ToString("N")}};
      session=new Dictionary<string,object>{{"token",Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N")}};
    }else{
      // Here the lifecycle is compared with itself, so only its running flag and its installation
      // root decide. A monitor of another root makes the method return with no update prepared.
      if(!UpdateOwnerMatches(lifecycle,lifecycle,Root))return;
      VerifyManualUpdateProcess(lifecycle);
      session=LocalUpdateDocument("/api/session",null,null);
      // The session must belong to the same run as the lifecycle just read. Otherwise the monitor
      // restarted in between.
      if(Convert.ToString(session["execution_id"])!=Convert.ToString(lifecycle["execution_id"]))
        throw new InvalidDataException("Manual update session changed");
    }
    string version;
    // The target version is read from the manifest inside the embedded payload.
    using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
    using(ZipArchive archive=new ZipArchive(resource,ZipArchiveMode.Read))
    using(StreamReader reader=new StreamReader(archive.GetEntry("package-manifest.json").Open()))
      version=Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd())["version"]);
    Version current,target;
    // The update goes ahead only when both versions parse and the payload is newer. With 1.2.0
    // installed and 1.2.0 in the payload, it returns without setting UpdateMode.
    if(!Version.TryParse(Convert.ToString(LoadManifest(Root)["version"]),out current)||!Version.TryParse(version,out target)||target<=current)return;
    string nonce=Guid.NewGuid().ToString("N");
    ManualTicketDirectory=Path.Combine(Path.GetTempPath(),"MimeVio-update-"+Guid.NewGuid().ToString("N"));
    NoLink(ManualTicketDirectory);Directory.CreateDirectory(ManualTicketDirectory);
    // The file name carries the nonce, and ReadUpdateTicket requires the two to agree.
    UpdateTicketPath=Path.Combine(ManualTicketDirectory,"update-"+nonce+".ticket");
    var ticket=new Dictionary<string,object>{
      {"schema",1},{"installation_root",Root},{"pid",lifecycle["pid"]},{"execution_id",lifecycle["execution_id"]},
      {"api_token",session["token"]},{"expires_at",(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds+900},
      {"target_version",version},{"nonce",nonce},{"offline_update",OfflineUpdateMode}
    };
    byte[] protectedBytes=ProtectUpdateTicket(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(ticket)));
    // CreateNew fails if the file already exists. Flush(true) pushes the bytes to disk before the
    // digest is taken.
    using(FileStream stream=new FileStream(UpdateTicketPath,FileMode.CreateNew,FileAccess.Write,FileShare.None))
    {stream.Write(protectedBytes,0,protectedBytes.Length);stream.Flush(true);}
    // The digest lets CleanupManualUpdate delete only the exact file written here.
    ManualTicketSha=FileDigest(UpdateTicketPath);
    // The ticket is read back through the same checks an app-requested ticket gets. That also sets
    // Root, the shortcut choices and the language.
    UpdateTicket=ReadUpdateTicket(UpdateTicketPath);
    UpdateMode=true;
  }
  private static void CleanupManualUpdate() {
    if(ManualTicketDirectory==null)return;
    NoLink(ManualTicketDirectory);
    // A ticket file whose content no longer matches the recorded digest is left in place.
    if(UpdateTicketPath!=null&&File.Exists(UpdateTicketPath)&&ManualTicketSha!=null&&FileDigest(UpdateTicketPath)==ManualTicketSha)File.Delete(UpdateTicketPath);
    // The folder goes only when it is empty.
    if(Directory.Exists(ManualTicketDirectory)&&!Directory.EnumerateFileSystemEntries(ManualTicketDirectory).Any())Directory.Delete(ManualTicketDirectory,false);
  }
  private static Dictionary<string,object> ReadUpdateTicket(string path) {
    NoLink(Path.GetDirectoryName(path));
    // The ticket must exist, must not be a reparse point, and may hold at most 32768 bytes.
    if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>32768L)
      throw new InvalidDataException(UpdateText("Pedido de atualização inválido.","Invalid update request."));
    byte[] bytes=UnprotectUpdateTicket(File.ReadAllBytes(path));
    // This decoder throws on invalid UTF-8 instead of replacing the bad bytes.
    String text=new UTF8Encoding(false,true).GetString(bytes);
    var ticket=new JavaScriptSerializer{MaxJsonLength=16384}.Deserialize<Dictionary<string,object>>(text);
    object schema,pid,id,token,expires,target,nonce,ticketRoot;
    // JavaScriptSerializer yields int for small whole numbers, which the type tests rely on. The
    // execution_id must be 16 to 80 characters and the api_token 32 to 128. The nonce,
    // target_version and installation_root need only be present, and the nonce is checked next.
    if(ticket==null||!ticket.TryGetValue("schema",out schema)||!(schema is int)||(int)schema!=1||
       !ticket.TryGetValue("pid",out pid)||!(pid is int)||(int)pid<=0||
       !ticket.TryGetValue("execution_id",out id)||!(id is string)||Convert.ToString(id).Length<16||Convert.ToString(id).Length>80||
       !ticket.TryGetValue("api_token",out token)||!(token is string)||Convert.ToString(token).Length<32||Convert.ToString(token).Length>128||
       !ticket.TryGetValue("expires_at",out expires)||!(expires is int||expires is long||expires is decimal||expires is double)||
       !ticket.TryGetValue("target_version",out target)||!ticket.TryGetValue("nonce",out nonce)||
       !ticket.TryGetValue("installation_root",out ticketRoot))
      throw new InvalidDataException(UpdateText("Pedido de atualização inválido.","Invalid update request."));
    string ticketNonce=Convert.ToString(nonce);
    // The nonce must be 32 hex digits and must match the file name, so a ticket copied under
    // another name is refused.
    if(ticketNonce.Length!=32||!ticketNonce.All(Uri.IsHexDigit)||Path.GetFileName(path)!="update-"+ticketNonce+".ticket")
      throw new InvalidDataException(UpdateText("Identidade da atualização inválida.","Invalid update identity."));
    double now=(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds,expiry=Convert.ToDouble(expires);
    // The expiry must lie after now and no more than 1800 seconds ahead. A ticket written 900
    // seconds ahead is refused once 15 minutes have passed.
    if(double.IsNaN(expiry)||double.IsInfinity(expiry)||expiry<=now||expiry>now+1800)
      throw new InvalidDataException(UpdateText("Pedido expirado. Solicite a atualização novamente no aplicativo.","Request expired. Request the update again in the app."));
    // Root is taken from the ticket and validated before the registration is compared with it.
    Root=ValidateDestination(Convert.ToString(ticketRoot));
    string version;
    using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
    using(ZipArchive archive=new ZipArchive(resource,ZipArchiveMode.Read))
    using(StreamReader reader=new StreamReader(archive.GetEntry("package-manifest.json").Open()))
      version=Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd())["version"]);
    // The requested version must equal the payload version as text, so 1.2 and 1.2.0 do not match.
    if(Convert.ToString(target)!=version)throw new InvalidDataException(UpdateText("O pacote não corresponde à versão solicitada.","The package does not match the requested version."));
    using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath)){
      if(!OwnRegistration(key))throw new InvalidDataException(UpdateText("Atualizações pelo aplicativo exigem uma instalação registrada.","App updates require a registered installation."));
      DesktopShortcut=Convert.ToInt32(key.GetValue("DesktopShortcutCreated",0))==1;
      // When a value is absent, the desktop shortcut defaults to off and the Start menu shortcut
      // to on.
      StartMenuShortcut=Convert.ToInt32(key.GetValue("StartMenuShortcutCreated",1))==1;
      RequestedLanguage=AgreementLanguage(Convert.ToString(key.GetValue("AcceptedTermsLanguage","en")));
      // Acceptance carries over only when the stored terms version and hash both equal the current
      // terms in the stored language. Otherwise AcceptedTermsVersion stays unset.
      using(MemoryStream terms=new MemoryStream(Encoding.UTF8.GetBytes(Convert.ToString(((Dictionary<string,object>)AgreementLocales()[RequestedLanguage])["terms"]))))if(Convert.ToString(key.GetValue("AcceptedTermsVersion",""))==TermsVersion()&&Convert.ToString(key.GetValue("AcceptedTermsSha256",""))==Sha(terms))AcceptedTermsVersion=TermsVersion();
    }
    object offline;
    // The update is offline only when the ticket stores a real boolean true.
    OfflineUpdateMode=ticket.TryGetValue("offline_update",out offline)&&offline is bool&&(bool)offline;
    return ticket;
  }
  private static Dictionary<string,object> LocalUpdateDocument(string path,Dictionary<string,object> body=null,string token=null) {
    var request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:8767"+path);
    // The request goes straight to the loopback address with no proxy and no redirects, and each
    // step gets 3 seconds.
    request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=3000;request.ReadWriteTimeout=3000;
    request.Headers["X-PC-Monitor"]="1";
    // A body makes the request a JSON POST with the token header. Without a body it is a plain
    // GET.
    if(body!=null) {request.Method="POST";request.ContentType="application/json";request.Headers["X-PC-Monitor-Token"]=token;byte[] json=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));request.ContentLength=json.Length;using(Stream output=request.GetRequestStream())output.Write(json,0,json.Length);}
    // The size limit is checked against the declared length and again while reading, so a reply
    // that declares no length still stops at 65536 bytes. Any status other than 200 is refused.
    using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>65536)throw new InvalidDataException("Invalid local update response");using(Stream stream=response.GetResponseStream())using(MemoryStream buffer=new MemoryStream()){byte[] chunk=new byte[4096];int read;while((read=stream.Read(chunk,0,chunk.Length))>0){if(buffer.Length+read>65536)throw new InvalidDataException("Invalid local update response");buffer.Write(chunk,0,read);}return new JavaScriptSerializer{MaxJsonLength=65536}.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(buffer.ToArray()));}}
  }
  internal static bool UpdateOwnerMatches(Dictionary<string,object> lifecycle,Dictionary<string,object> ticket,string root) {
    object running,pid,id,installRoot;
    // Root paths are compared as full paths without trailing backslashes and without case, so
    // C:\App\ matches c:\app.
    return lifecycle!=null&&lifecycle.TryGetValue("running",out running)&&running is bool&&(bool)running&&
      lifecycle.TryGetValue("pid",out pid)&&pid is int&&(int)pid==Convert.ToInt32(ticket["pid"])&&
      lifecycle.TryGetValue("execution_id",out id)&&Convert.ToString(id)==Convert.ToString(ticket["execution_id"])&&
      lifecycle.TryGetValue("installation_root",out installRoot)&&
      string.Equals(Path.GetFullPath(Convert.ToString(installRoot)).TrimEnd('\\'),Path.GetFullPath(root).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);
  }
  private static bool OwnRegistration(RegistryKey key) {
    // The registration is this product's only while it names MimeVio and points at Root and at the
    // Uninstall.exe inside it, as Install writes them.
    return key!=null&&Convert.ToString(key.GetValue("DisplayName"))=="MimeVio"&&Convert.ToString(key.GetValue("Publisher"))=="MimeVio"&&
      string.Equals(Convert.ToString(key.GetValue("InstallLocation")),Root,StringComparison.OrdinalIgnoreCase)&&
      string.Equals(Convert.ToString(key.GetValue("UninstallString")),"\""+Path.Combine(Root,"Uninstall.exe")+"\" --uninstall",StringComparison.OrdinalIgnoreCase);
  }
  private static Dictionary<string,object> UninstallLifecycle() {
    // No monitor listening means no lifecycle. A listener that is not a confirmed monitor stops here.
    string state=MonitorPresence("http://127.0.0.1:8767/api/lifecycle");
    if(state=="ABSENT")return null;
    if(state!="ACTIVE")throw new InvalidOperationException(T("Não foi possível confirmar se há um monitor em execução. Instalação ou remoção interrompida; nenhum trabalho foi encerrado."));
    return LocalUpdateDocument("/api/lifecycle");
  }
  // The tray start of this installation, as install writes it and TrayLaunchMatcher recognises it.
  private static string TrayCommand(){return "\""+Path.Combine(Root,"MimeVio.exe")+"\" --tray";}
  private static bool ApplyKnownStartup(string known) {
    // Start with Windows stays as the user had it: only an entry of this installation is written
    // back. The result tells a rollback whether the previous value must be put back.
    if(!OwnStartupCommand(known))return false;
    string command=TrayCommand();
    // Rewriting an entry that already matches returns false, so a rollback leaves it alone.
    using(RegistryKey run=Registry.CurrentUser.CreateSubKey(RunKey)){if(Convert.ToString(run.GetValue("MonitorPC",""))==command)return false;run.SetValue("MonitorPC",command);return true;}
  }
  private static void CommitUpdate(string staging,string rollback,Action commit) {
    var snapshot=new ValueSnapshot();
    // Values that are absent come back as null, and the restore below uses them to delete what the
    // update added.
    using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath))snapshot.original=UpdateValueNames.ToDictionary(name=>name,name=>key.GetValue(name));
    // The previous version moves aside whole and comes back whole if the commit or the check of the
    // new version fails.
    Directory.Move(Root,rollback);UpdateRestored=false;
    try{
      Directory.Move(staging,Root);
      // The commit fills the first tenth of this range. Then the new version must pass
      // AuthenticateInstalled before the old copy is touched.
      try{WorkSlice(0,100,commit);WorkSlice(100,500,()=>AuthenticateInstalled(Root));}
      catch{
        using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath,true))foreach(string name in UpdateValueNames)if(snapshot.HasNullValue(name))key.DeleteValue(name,false);else key.SetValue(name,snapshot.original[name]);
        // The new version's Uninstall.exe is deleted, and its folder is moved back to the staging
        // path so the old copy can return to Root.
        DeleteOwnedFile(Path.Combine(Root,"Uninstall.exe"));Directory.Move(Root,staging);
        throw;
      }
    }catch{Directory.Move(rollback,Root);UpdateRestored=true;throw;}
    // The update stands from here. A recovery copy that cannot be removed yet is retried later.
    var cleaner=new RollbackCleaner{rollback=rollback};
    // A cleanup failure still throws, although the update itself stands.
    try{WorkSlice(500,1000,cleaner.CleanupRollback);}catch{UpdateCleanupPending=true;throw;}
  }
  private static void AuthenticateInstalled(string root) {
    NoLink(root);string installer=Path.Combine(root,"Uninstall.exe");
    if(!File.Exists(installer)||(File.GetAttributes(installer)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException(T("Produto inválido."));
    // The installer copy vouches for the installed manifest through the payload it carries. A
    // reflection-only load stays until its domain unloads, so it is read in a domain of its own.
    AppDomain domain=AppDomain.CreateDomain("InstalledPackageAuthority");string hash;
    // ManifestHash reads the installer in the separate domain, and unloading the domain releases
    // that load.
    try{hash=((InstalledPackageAuthority)domain.CreateInstanceFromAndUnwrap(typeof(InstalledPackageAuthority).Assembly.Location,typeof(InstalledPackageAuthority).FullName)).ManifestHash(installer);}
    finally{AppDomain.Unload(domain);}
    if(hash!=FileDigest(Path.Combine(root,"package-manifest.json")))throw new InvalidDataException(T("Produto inválido."));
    // Beyond the manifest digest, the installed files themselves must match the inventory.
    VerifyInventory(root,true);
  }
  private static void CleanupRollback(string rollback) {
    // The path is normalised first, so the comparison with the recorded path ignores a trailing
    // backslash. A rollback folder that is already gone is a successful no-op.
    rollback=Path.GetFullPath(rollback).TrimEnd('\\');NoLink(rollback);if(!Directory.Exists(rollback))return;
    string installer=Path.Combine(rollback,"Uninstall.exe"),manifest=Path.Combine(rollback,"package-manifest.json");
    // Only the copy the registration records, by path and digests, may be deleted.
    using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath))
      if(!OwnRegistration(key)||!string.Equals(Convert.ToString(key.GetValue("UpdateRollbackPath","")),rollback,StringComparison.OrdinalIgnoreCase)||FileDigest(manifest)!=Convert.ToString(key.GetValue("UpdateRollbackManifestSha256",""))||
         File.Exists(installer)&&FileDigest(installer)!=Convert.ToString(key.GetValue("UpdateRollbackInstallerSha256","")))
        throw new InvalidDataException("Unregistered recovery directory preserved");
    // The manifest rows are read only after the registration check has passed.
    var remover=new FileRemover{root=rollback,directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase),rows=((System.Collections.IEnumerable)RemovalManifest(rollback)["files"]).Cast<Dictionary<string,object>>().ToArray()};
    // While its Uninstall.exe remains, the copy must prove itself whole. It goes first, so a retry
    // after a partial removal checks what is left against the manifest.
    WorkSlice(0,400,File.Exists(installer)?(Action)remover.AuthenticateRoot:remover.VerifyRemainingInventory);
    // The installer goes before the other files, so a retry after a partial removal takes the
    // VerifyRemainingInventory branch. The manifest goes last.
    DeleteOwnedFile(installer);WorkSlice(400,1000,remover.DeleteOwnedFiles);DeleteOwnedFile(manifest);
    foreach(string directory in remover.directories.OrderByDescending(d=>d.Length))if(Directory.Exists(directory)&&!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory,false);
    // The delete without recursion throws when anything the manifest does not list is left behind.
    Directory.Delete(rollback,false);
  }
}
