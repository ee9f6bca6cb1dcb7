/*
 * Installs and checks a product package on Windows: it picks installer and agreement text by
 * language, validates the chosen destination folder, refuses to go on while a monitor appears to
 * be running, and verifies a payload on disk against its JSON manifest. Progress is one shared
 * counter on a 0–1000 scale; WorkAt and WorkSlice map it onto nested subranges so each stage fills
 * its own share. Path helpers reject drive roots, the Windows folder, traversal segments and
 * reparse points before files are read or written. Busy combines a named mutex, a loopback HTTP
 * probe and a process scan. Extract fills an empty folder and then verifies the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Globalization;

internal static partial class ProductInstaller
{
    private const int StartRequestedExitCode = 20;
    /// <summary>
    /// Subkey path under the standard Windows Uninstall entries key.
    /// </summary>
    private const string RegistryPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MonitorPC";
    /// <summary>
    /// Portuguese product description that ends with a destination label and a space. It is also a
    /// key of EnglishMessages, so T translates it like any other source text.
    /// </summary>
    private const string DescriptionSource = "Monitoramento, relatórios e controle térmico da CPU.\n\nWindows10/11 de64bits. Python incluído. Sensores e WebView2 gratuitos serão instalados se ausentes; WebView2 pode precisar de internet. Versão grátis com regulagem fixa; edição dos ajustes disponível no plano pago.\n\nCooler Booster disponível somente em hardware validado. Dados permanecem neste computador.\n\nDestino: ";
    /// <summary>
    /// ProgressValue is in thousandths (0–1000). ProgressFrom and ProgressTo bound the subrange the
    /// current stage reports into.
    /// </summary>
    private static int ProgressValue; private static int ProgressFrom;
    private static bool UpdateCleanupPending;
    private static bool UpdateRestored; private static bool UpdateStopped;
    private static string InstallerLanguage; private static string RequestedLanguage; private static string UpdateTicketPath;
    private static Dictionary<string, object> UpdateTicket;
    private static string AcceptedTermsVersion;
    private static Dictionary<string, object> AgreementDocument;
    private static string ManualTicketDirectory; private static string ManualTicketSha;
    private static bool OfflineUpdateMode; private static int UninstallParentPid; private static long UninstallParentBorn;
    [DllImport("kernel32.dll", SetLastError=true)] private static extern bool TerminateProcess(IntPtr process,uint code);
    /// <summary>
    /// DPAPI decrypt and encrypt of a blob; the caller passes the flags and frees the output with
    /// LocalFree.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError=true)] private static extern bool CryptUnprotectData(ref UpdateBlob input,IntPtr description,IntPtr entropy,IntPtr reserved,IntPtr prompt,int flags,out UpdateBlob output);
    [DllImport("crypt32.dll", SetLastError=true)] private static extern bool CryptProtectData(ref UpdateBlob input,IntPtr description,IntPtr entropy,IntPtr reserved,IntPtr prompt,int flags,out UpdateBlob output);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    /// <summary>
    /// Reads the AC (plugged-in) value index of a power setting for a given scheme, subgroup and
    /// setting GUID.
    /// </summary>
    [DllImport("powrprof.dll")] private static extern uint PowerReadACValueIndex(IntPtr unused,ref Guid scheme,ref Guid subgroup,ref Guid setting,out uint value);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool MoveFileEx(string existing,string destination,uint flags);
    private static int ProgressTo;
    /// <summary>
    /// Volatile.Read lets a UI thread polling this value see what the worker last stored without
    /// locking.
    /// </summary>
    internal static int CurrentProgress { get { return Volatile.Read(ref ProgressValue); } }
    /// <summary>
    /// Resets the range to the whole 0–1000 scale and the counter to 0; nested WorkAt calls narrow
    /// the range from here.
    /// </summary>
    private static void BeginProgress() { ProgressFrom=0; ProgressTo=1000; Interlocked.Exchange(ref ProgressValue,0); }
    /// <summary>
    /// Maps done/total linearly into the current range, e.g. range 800–1000 with done=50 and
    /// total=100 gives 800+200*0.5=900. Done is clamped to 0..total, a total of 0 is treated as 1,
    /// and the result is capped at 999 so only CompleteProgress reaches 1000. The compare-exchange
    /// loop only ever raises the value, so a late or smaller report never moves the bar backwards.
    /// </summary>
    private static void ReportProgress(long done,long total) { int overall=ProgressFrom+(int)((ProgressTo-ProgressFrom)*(double)Math.Max(0L,Math.Min(done,total))/Math.Max(1L,total)); overall=Math.Max(0,Math.Min(999,overall)); int observed; do { observed=CurrentProgress; if(overall<=observed) return; } while(Interlocked.CompareExchange(ref ProgressValue,overall,observed)!=observed); }
    /// <summary>
    /// The only place that sets the full 1000 mark.
    /// </summary>
    private static void CompleteProgress() { Interlocked.Exchange(ref ProgressValue,1000); }
    /// <summary>
    /// Narrows the range to from..to for the action, reports its start and end, and restores the
    /// outer range in finally even when the action throws, so nested calls leave the caller's range
    /// intact.
    /// </summary>
    private static void WorkAt(int from,int to,Action action) { int oldFrom=ProgressFrom, oldTo=ProgressTo; ProgressFrom=from; ProgressTo=to; try { ReportProgress(0L,1L); action(); ReportProgress(1L,1L); } finally { ProgressFrom=oldFrom; ProgressTo=oldTo; } }
    /// <summary>
    /// from and to are thousandths of the current range. Inside 200–600, WorkSlice(0,500) gives
    /// length 400 and runs the action in 200–400; with the full range, WorkSlice(800,1000) runs it
    /// in 800–1000.
    /// </summary>
    private static void WorkSlice(int from,int to,Action action) { int oldFrom=ProgressFrom;int length=ProgressTo-oldFrom;WorkAt(oldFrom+length*from/1000,oldFrom+length*to/1000,action); }
    /// <summary>
    /// Integer division, so 999 shows as 99% and only the final 1000 shows 100%.
    /// </summary>
    private static string ProgressPercent() { return (CurrentProgress/10).ToString(CultureInfo.CurrentCulture)+"%"; }
    private static void DeleteOwnedFile(string path)
    {
        // A path that no longer exists counts as already deleted. A directory standing where a
        // file was expected is left in place and reported as an error.
        if(!File.Exists(path)){if(Directory.Exists(path))throw new InvalidDataException("Changed cleanup directory preserved");return;}
        // Rejects the delete if any existing ancestor folder is a reparse point.
        NoLink(Path.GetDirectoryName(path));
        // Tries up to 20 times, 100 ms apart, on any IOException, then rethrows. The
        // reparse-point check is repeated on every attempt.
        for(int attempt=0;;attempt++)
        {
            try {
                if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Changed cleanup file preserved");
                File.Delete(path);
                return;
            } catch(IOException) { if(attempt>=19)throw; Thread.Sleep(100); }
        }
    }
    // English for each Portuguese source text given to T(); "pt" below maps each source to itself.
    private static readonly Dictionary<string,string> EnglishMessages = new Dictionary<string,string> {
        {"A instalação requer administrador.","Installation requires administrator rights."},
        {"A remoção requer administrador.","Removal requires administrator rights."},
        {"A verificação de requisitos não terminou. Nenhum monitor foi iniciado.","The requirements check did not finish. No monitor was started."},
        {"Alterar pasta","Change folder"},
        {"Aplicativo removido. Dados pessoais e componentes compartilhados preservados.","App removed. Personal data and shared components were preserved."},
        {"Arquivo ausente ou redirecionado: ","Missing or redirected file: "},
        {"Arquivo duplicado.","Duplicate file."},
        {"Arquivo não declarado no pacote: ","File not declared in the package: "},
        {"Arquivos demais no pacote.","Too many files in the package."},
        {"Assinatura da dependência não validada.","The dependency's signature could not be validated."},
        {"Caminho de pacote inválido.","Invalid package path."},
        {"Cancelar","Cancel"},
        {"Dependência retornou código ","Dependency returned code "},
        {"Desinstalando…","Uninstalling…"},
        {"Destino precisa estar vazio.","The destination must be empty."},
        {"Diretório redirecionado não permitido.","Redirected folder not allowed."},
        {"Entrada duplicada.","Duplicate entry."},
        {"Entrada inválida.","Invalid entry."},
        {"Entrada redirecionada.","Redirected entry."},
        {"Entradas demais no pacote.","Too many entries in the package."},
        {"Este computador ou pacote não atende aos requisitos verificados. Consulte o relatório de compatibilidade antes de prosseguir. Código: ","This computer or package does not meet the checked requirements. See the compatibility report before continuing. Code: "},
        {"Fechar","Close"},
        {"Hash inválido.","Invalid hash."},
        {"Hash inválido: ","Invalid hash: "},
        {"Há um monitor em execução. Ele foi preservado. Feche-o manualmente pelo menu da bandeja antes de instalar ou desinstalar.","A monitor is running. It was left running. Close it from its tray menu before installing or uninstalling."},
        {"Instalando…","Installing…"},
        {"Instalar","Install"},
        {"Instalar MimeVio","Install MimeVio"},
        {"Instalar ThermoSafeguard","Install ThermoSafeguard"},
        {"Instalação concluída","Installation complete"},
        {"Instalação da dependência ainda está pendente.","The dependency's installation is still pending."},
        {"Manifesto ausente, redirecionado ou grande demais.","Manifest missing, redirected or too large."},
        {"Manifesto recursivo inválido.","Invalid recursive manifest."},
        {"Metadados de desenvolvimento ou dados pessoais não são permitidos no pacote para clientes.","Development metadata or personal data are not allowed in a customer package."},
        {"Modo de desenvolvedor não é permitido no pacote para clientes.","Developer mode is not allowed in a customer package."},
        {"Não foi possível confirmar se há um monitor em execução. Instalação ou remoção interrompida; nenhum trabalho foi encerrado.","Could not confirm whether a monitor is running. Installation or removal stopped; no work was ended."},
        {"Não foi possível instalar","Unable to install"},
        {"Não foi possível remover o aplicativo.","The app could not be removed."},
        {"Não foi possível verificar os requisitos do pacote.","The package requirements could not be checked."},
        {"O ThermoSafeguard será encerrado e desinstalado. Suas configurações e dados pessoais serão preservados. Deseja prosseguir?","ThermoSafeguard will be closed and uninstalled. Your settings and personal data will be preserved. Do you want to continue?"},
        {"O programa ainda está em execução.","The program is still running."},
        {"Pacote excedeu limite.","The package exceeded the limit."},
        {"Pacote fora do destino.","Package outside the destination."},
        {"Pacote vazio.","Empty package."},
        {"Plano grátis sem login","Free plan, no sign-in"},
        {"Produto inválido.","Invalid product."},
        {"Prosseguir","Continue"},
        {"Registro WebView2 da máquina não pôde ser confirmado.","The machine's WebView2 registration could not be confirmed."},
        {"Resposta de requisitos inválida.","Invalid requirements response."},
        {"Seus dados permanecem neste computador","Your data stays on this computer"},
        {"Tamanho inválido.","Invalid size."},
        {"Tamanho inválido: ","Invalid size: "},
        {"Tentar novamente","Try again"},
        {"WebView2 para todos os usuários ainda não confirmado.","WebView2 for all users not confirmed yet."},
        {DescriptionSource,"CPU monitoring, reports and thermal control.\n\nWindows 10/11 64-bit. Python included. Free sensors and WebView2 are installed if missing; WebView2 may need internet access. Free version with fixed tuning; editing the settings is available in the paid plan.\n\nCooler Booster only on validated hardware. Data stays on this computer.\n\nDestination: "},
    };
    /// <summary>
    /// The Portuguese table maps each key to itself because the source strings are already
    /// Portuguese.
    /// </summary>
    private static readonly Dictionary<string,Dictionary<string,string>> InstallerMessages = new Dictionary<string,Dictionary<string,string>> { {"en",EnglishMessages}, {"pt",EnglishMessages.Keys.ToDictionary(source=>source)} };
    /// <summary>
    /// Matched against the resolved tag, not the raw input, so an RTL language only counts once it
    /// resolves to a key of InstallerMessages.
    /// </summary>
    private static readonly string[] InstallerRtlTags = {
    "ar","arc","ckb","dv","fa","ha","he","khw","ks","mzn","nqo","pa-arab","ps","sd","ug","ur","yi"};
    internal static string ResolveInstallerLanguage(string language) {
        // Normalises the tag, e.g. "pt_BR" becomes "pt-br".
        string tag=(language??"").Replace('_','-').ToLowerInvariant();
        // If the full tag is not a key, only the primary subtag is tried, after a few legacy and
        // script remappings. For example, "pt-br" falls back to "pt", while a tag whose primary
        // part is not a key ends as "en".
        if(!InstallerMessages.ContainsKey(tag)) { string[] parts=tag.Split('-'); string primary=parts[0]; if(primary=="no") primary="nb"; if(primary=="in") primary="id"; if(primary=="tl") primary="fil"; if(primary=="zh") primary=Array.IndexOf(parts,"hant")>=0||(Array.IndexOf(parts,"hans")<0&&(Array.IndexOf(parts,"tw")>=0||Array.IndexOf(parts,"hk")>=0||Array.IndexOf(parts,"mo")>=0))?"zh-tw":"zh-cn"; tag=InstallerMessages.ContainsKey(primary)?primary:"en"; }
        return tag;
    }
    /// <summary>
    /// Falls back from the resolved language's table to English and then to the source text itself,
    /// so unknown strings are still shown rather than throwing.
    /// </summary>
    internal static string TextForLanguage(string source,string language) { var mapped=InstallerMessages[ResolveInstallerLanguage(language)]; string text; return mapped.TryGetValue(source,out text)?text:(InstallerMessages["en"].TryGetValue(source,out text)?text:source); }
    private static Dictionary<string,object> Agreement()
    {
        // The parsed agreement is cached after the first load; later calls reuse the same
        // dictionary.
        if(AgreementDocument!=null) return AgreementDocument;
        // Reads the agreement JSON embedded in the executable, with JSON size capped at 512 KiB of
        // characters. A missing resource stops the install.
        using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("installer-agreement.json")){if(stream==null)throw new InvalidDataException("Installer terms are missing.");using(StreamReader reader=new StreamReader(stream, Encoding.UTF8)){AgreementDocument=new JavaScriptSerializer{MaxJsonLength=524288}.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());}}
        // Accepts only schema 1 and a version of 1–80 letters, digits, dots, underscores or
        // hyphens.
        if(Convert.ToInt32(AgreementDocument["schema"])!=1 || !Regex.IsMatch(Convert.ToString(AgreementDocument["version"]),"^[A-Za-z0-9._-]{1,80}$"))throw new InvalidDataException("Invalid installer terms.");
        return AgreementDocument;
    }
    private static Dictionary<string,object> AgreementLocales()
    {
        return (Dictionary<string,object>)Agreement()["locales"];
    }
    private static string TermsVersion()
    {
        return Convert.ToString(Agreement()["version"]);
    }
    private static string AgreementLanguage(string tag)
    {
        string language=ResolveInstallerLanguage(tag);
        // Falls back to English when the agreement has no locale for the resolved installer
        // language.
        return AgreementLocales().ContainsKey(language)?language:"en";
    }
    private static string U(string key)
    {
        // Uses the agreement's own locale list, which may differ from the message tables used by
        // T.
        var mapped=(Dictionary<string,object>)AgreementLocales()[AgreementLanguage(InstallerLanguage)];
        // Returns the string under key inside the locale's "ui" map; a missing key throws
        // KeyNotFoundException.
        return Convert.ToString(((Dictionary<string,object>)mapped["ui"])[key]);
    }
    private static string TermsText()
    {
        var mapped=(Dictionary<string,object>)AgreementLocales()[AgreementLanguage(InstallerLanguage)];
        return Convert.ToString(mapped["terms"]);
    }
    /// <summary>
    /// With no installer language chosen, the current Windows UI culture picks the table.
    /// </summary>
    private static string T(string source) { return TextForLanguage(source,InstallerLanguage??CultureInfo.CurrentUICulture.Name); }
    internal static bool RightToLeftForLanguage(string language) { return Array.IndexOf(InstallerRtlTags,ResolveInstallerLanguage(language))>=0; }
    private static bool InstallerIsRtl() { return RightToLeftForLanguage(InstallerLanguage??CultureInfo.CurrentUICulture.Name); }
    /// <summary>
    /// Wraps the path in Unicode LEFT-TO-RIGHT ISOLATE and POP DIRECTIONAL ISOLATE so its
    /// separators keep left-to-right order inside right-to-left text.
    /// </summary>
    internal static string PathForLanguage(string path,string language) { return RightToLeftForLanguage(language)?"\u2066"+path+"\u2069":path; }
    private static string PathForUi(string path) { return PathForLanguage(path,InstallerLanguage??CultureInfo.CurrentUICulture.Name); }
    private static DialogResult ShowInstallerMessage(string message,string caption,MessageBoxButtons buttons=MessageBoxButtons.OK,MessageBoxIcon icon=MessageBoxIcon.None)
    {
        // Right-to-left languages get right alignment and RTL reading order in the message box.
        MessageBoxOptions options=InstallerIsRtl()?MessageBoxOptions.RightAlign|MessageBoxOptions.RtlReading:0;
        return MessageBox.Show(message,caption,buttons,icon,MessageBoxDefaultButton.Button1,options);
    }
    internal static string ValidateDestination(string value)
    {
        // Accepts only drive-letter absolute paths such as "D:\Apps". "D:" is too short, "D:Apps"
        // fails on its third character, and UNC paths, control characters and quotes are refused.
        if(string.IsNullOrWhiteSpace(value)||value.Length<3||value[1]!=':'||(value[2]!='\\'&&value[2]!='/')||!Path.IsPathRooted(value)||value.StartsWith(@"\\")||value.Any(ch=>char.IsControl(ch)||ch=='"'))throw new InvalidDataException(T("Caminho de pacote inválido."));
        // Trailing backslashes are trimmed so the root and prefix comparisons below work on one
        // form.
        var destination=Path.GetFullPath(value).TrimEnd('\\');
        // Refuses a bare drive root: "C:\" trims to "C:", which equals its trimmed root.
        if(string.Equals(destination,Path.GetPathRoot(destination).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(T("Pacote fora do destino."));
        var windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
        // Refuses the Windows folder and anything under it; the added backslash keeps a sibling
        // such as a folder named "Windows2" allowed.
        if(string.Equals(destination,windows,StringComparison.OrdinalIgnoreCase)||destination.StartsWith(windows+"\\",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(T("Pacote fora do destino."));
        // Checks the destination and every existing ancestor for reparse points.
        NoLink(destination);
        return destination;
    }
    internal static string SelectedDestination(string parent)
    {
        // Only the last folder name decides.
        string leaf=Path.GetFileName(parent.TrimEnd('\\','/'));
        // A picked folder already named as one of the two accepted product folders is used as is;
        // any other folder gets the product subfolder appended, e.g. "C:\Program Files" becomes
        // "C:\Program Files" plus that subfolder. Both results go through ValidateDestination.
        return string.Equals(leaf,"ThermoSafeguard",StringComparison.OrdinalIgnoreCase) || string.Equals(leaf,"ThermoGuard",StringComparison.OrdinalIgnoreCase)?ValidateDestination(parent):ValidateDestination(Path.Combine(parent,"ThermoSafeguard"));
    }
    internal static Size ClientSizeForText(Size available,int textHeight)
    {
        if(available.Width<1||available.Height<1||textHeight<0)throw new ArgumentOutOfRangeException("layout");
        // Width is capped at 550. Height is the text height plus 120, at least 275 and at most the
        // available height: text 100 gives 275, and text 300 gives 420. Long arithmetic keeps a
        // huge textHeight from overflowing.
        return new Size(Math.Min(550,available.Width),(int)Math.Min(available.Height,Math.Max(275L,textHeight+120L)));
    }
    /// <summary>
    /// Returns 64 lowercase hex characters, the form manifest hashes are compared against.
    /// </summary>
    private static string Sha(Stream stream){using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
    private static string FileDigest(string path){using(var stream=File.OpenRead(path)) return Sha(stream);}
    /// <summary>
    /// Walks from the full path up to the drive root; only levels that exist are checked.
    /// </summary>
    private static void NoLink(string path){for(var cur=new DirectoryInfo(Path.GetFullPath(path));cur!=null;cur=cur.Parent)if(cur.Exists&&(cur.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException(T("Diretório redirecionado não permitido."));}
    internal static string SafePath(string root,string relative)
    {
        // Manifest paths must be relative, use "/" only and have no empty, "." or ".." segment.
        // Colons are refused, so drive-qualified names cannot slip through.
        if(Path.IsPathRooted(relative)||relative.Contains(":")||relative.Contains("\\")||relative.Split('/').Any(p=>p==".."||p=="."||p.Length==0))throw new InvalidDataException(T("Caminho de pacote inválido."));
        string target=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        // Adding a trailing backslash to the root keeps "C:\AppX\f" from counting as inside
        // "C:\App", and the root itself is never returned.
        if(!target.StartsWith(Path.GetFullPath(root).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(T("Pacote fora do destino."));
        // Checks only the parent chain; the file itself is checked by callers before reading.
        NoLink(Path.GetDirectoryName(target));
        return target;
    }
    private static bool Admin(){return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);}
    internal static string MonitorPresence(string endpoint)
    {
        try {
            // Only plain HTTP on a loopback address is probed; any other endpoint gives "UNKNOWN".
            var uri=new Uri(endpoint);if(uri.Scheme!="http"||!uri.IsLoopback)return "UNKNOWN";
            var listeners=IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            // No TCP listener on the port at all means no monitor, answered without sending a
            // request.
            if(!listeners.Any(candidate=>candidate.Port==uri.Port))return "ABSENT";
            // No proxy, so the loopback request is not routed elsewhere; no redirects, so only the
            // endpoint's own answer counts.
            var request=(HttpWebRequest)WebRequest.Create(uri);request.Proxy=null;request.Method="GET";request.AllowAutoRedirect=false;
            request.Timeout=1500;request.ReadWriteTimeout=1500;
            // Independent 1.5 s timer that aborts the request, bounding the whole exchange; it is
            // disposed when the using block ends.
            using(new System.Threading.Timer(delegate{try{request.Abort();}catch(Exception){}},null,1500,Timeout.Infinite))
            using(var response=(HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when undeclared, which passes here; the read loop below
                // still enforces the 16 KiB cap.
                if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>16384)return "UNKNOWN";
                using(var stream=response.GetResponseStream())using(var raw=new MemoryStream())
                {
                    var countdown=Stopwatch.StartNew();byte[] buffer=new byte[1024];
                    // Stops with "UNKNOWN" when reading exceeds 1.5 s or the body would exceed
                    // 16384 bytes.
                    while(true){if(countdown.ElapsedMilliseconds>=1500)return "UNKNOWN";int size=stream.Read(buffer,0,buffer.Length);if(size==0)break;if(raw.Length+size>16384)return "UNKNOWN";raw.Write(buffer,0,size);}
                    var data=new JavaScriptSerializer{MaxJsonLength=16384}.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(raw.ToArray()));
                    object running,pidValue,app;
                    // "ACTIVE" needs running to be the boolean true, pid to be a positive integer
                    // and application to be one of four accepted names. Any other valid reply is
                    // "UNKNOWN", not "ABSENT".
                    if(data!=null&&data.TryGetValue("running",out running)&&running is bool&&(bool)running&&data.TryGetValue("pid",out pidValue)&&(pidValue is int||pidValue is long)&&Convert.ToInt64(pidValue)>0&&data.TryGetValue("application",out app)&&(Convert.ToString(app)=="Monitor do PC"||Convert.ToString(app)=="ThermoSafeguard" || Convert.ToString(app)=="ThermoGuard" || Convert.ToString(app)=="CPU Monitor Cybevo"))
                        return "ACTIVE";
                    return "UNKNOWN";
                }
            }
        } catch (WebException failure) {
            // Closes any error response so its connection is released.
            if(failure.Response!=null)failure.Response.Close();
            // Only a refused connection, found within five levels of inner exceptions, is taken as
            // proof of absence; timeouts and other failures stay "UNKNOWN".
            if(failure.Status==WebExceptionStatus.ConnectFailure)
            {
                int depth=0;
                for(Exception cur=failure; depth<5&&cur!=null; cur=cur.InnerException, depth++)
                    if(cur is System.Net.Sockets.SocketException && ((System.Net.Sockets.SocketException)cur).SocketErrorCode==System.Net.Sockets.SocketError.ConnectionRefused) return "ABSENT";
            }
            return "UNKNOWN";
        } catch(Exception) { return "UNKNOWN"; }
    }
    private static bool OwnProcessPath(string path)
    {
        // Paths are normalised before the prefix tests.
        if(string.IsNullOrEmpty(path))return false;path=Path.GetFullPath(path);
        // Anything below the install root belongs to the product.
        if(path.StartsWith(Root+"\\",StringComparison.OrdinalIgnoreCase))return true;
        string staging=Root+".staging-";
        if(!path.StartsWith(staging,StringComparison.OrdinalIgnoreCase))return false;
        string rest=path.Substring(staging.Length);
        // Also accepts paths inside a sibling staging folder named Root + ".staging-" plus exactly
        // 32 hex digits. For example, "...App.staging-" followed by 32 hex digits and "\bin\x.exe"
        // matches; rest.Length>33 requires something after the backslash.
        return rest.Length>33 && rest[32]=='\\' && rest.Substring(0,32).All(Uri.IsHexDigit);
    }
    private static void Busy(){
        try {
            // Opening the monitor's named mutex succeeds only while it exists. The exception
            // thrown inside is not one of the caught types, so it reaches the caller.
            using(Mutex.OpenExisting(@"Local\MONITOR_PC_CPU_8767",MutexRights.Synchronize))
                throw new InvalidOperationException(T("Há um monitor em execução. Ele foi preservado. Feche-o manualmente pelo menu da bandeja antes de instalar ou desinstalar."));
        } catch(WaitHandleCannotBeOpenedException){} catch(UnauthorizedAccessException) {
            // Access denied means the mutex may exist, so the check fails closed instead of
            // assuming no monitor.
            throw new InvalidOperationException(T("Não foi possível confirmar se há um monitor em execução. Instalação ou remoção interrompida; nenhum trabalho foi encerrado."));
        }
        // A monitor must be proven absent over HTTP; "UNKNOWN" stops the operation just like
        // "ACTIVE".
        string state=MonitorPresence("http://127.0.0.1:8767/api/lifecycle");
        if(state=="ACTIVE")throw new InvalidOperationException(T("Há um monitor em execução. Ele foi preservado. Feche-o manualmente pelo menu da bandeja antes de instalar ou desinstalar."));
        if(state!="ABSENT")throw new InvalidOperationException(T("Não foi possível confirmar se há um monitor em execução. Instalação ou remoção interrompida; nenhum trabalho foi encerrado."));
        int self=Process.GetCurrentProcess().Id;
        // Each Process is disposed after its check.
        foreach(var p in Process.GetProcesses()) using(p) { try {
            // MainModule throws Win32Exception for processes this one cannot inspect; those are
            // skipped.
            if(p.Id!=self && OwnProcessPath(p.MainModule.FileName))throw new InvalidOperationException(T("O programa ainda está em execução."));
        } catch(Win32Exception){} catch(InvalidOperationException ex){if(ex.Message==T("O programa ainda está em execução."))throw;} }
    }
    private static Dictionary<string,object> LoadManifest(string root)
    {
        string path=Path.Combine(root,"package-manifest.json");
        // Refuses a missing manifest, a manifest that is a reparse point or one over 1 MiB.
        if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>1048576)throw new InvalidDataException(T("Manifesto ausente, redirecionado ou grande demais."));
        return new JavaScriptSerializer{MaxJsonLength=10000000}.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
    }
    internal static void CheckCustomerMetadata(Dictionary<string,object> manifest)
    {
        object channel,purpose;
        // Both fields must be present with these exact strings.
        if(!manifest.TryGetValue("channel",out channel)||Convert.ToString(channel)!="commercial"||
           !manifest.TryGetValue("purpose",out purpose)||Convert.ToString(purpose)!="commercial-payload")
            throw new InvalidDataException(T("Metadados de desenvolvimento ou dados pessoais não são permitidos no pacote para clientes."));
        object simulation,personal;
        // Both flags must be present, real JSON booleans and false; a missing flag, a string or
        // true is rejected.
        if(!manifest.TryGetValue("developer_simulation_available",out simulation)||!(simulation is bool)||(bool)simulation||
           !manifest.TryGetValue("personal_state_included",out personal)||!(personal is bool)||(bool)personal)
            throw new InvalidDataException(T("Metadados de desenvolvimento ou dados pessoais não são permitidos no pacote para clientes."));
        // A missing "files" key throws KeyNotFoundException.
        foreach(object raw in (System.Collections.IEnumerable)manifest["files"])
        {
            Dictionary<string,object> row=raw as Dictionary<string,object>;
            // Rejects any declared file whose last path segment is the developer mode file, in any
            // letter case. Non-dictionary rows are skipped here and rejected later by
            // VerifyInventoryCore.
            if(row!=null && Convert.ToString(row["path"]).Split('/').Last().Equals(".developer-test-mode.json",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(T("Modo de desenvolvedor não é permitido no pacote para clientes."));
        }
    }
    /// <summary>
    /// Checks a package that is not installed, so an uninstaller at its root is not exempt.
    /// </summary>
    private static void Verify(string root) { VerifyInventory(root,false); }
    private static void VerifyInventory(string root,bool installed) { VerifyInventoryCore(root,installed,false); }
    /// <summary>
    /// installed exempts the root uninstaller from the undeclared-file and size checks;
    /// allowMissing lets declared files be absent, while present ones must still match.
    /// </summary>
    private static void VerifyInventoryCore(string root,bool installed,bool allowMissing)
    {
        NoLink(root);var m=LoadManifest(root);CheckCustomerMetadata(m);if(Convert.ToString(m["product"])!="MonitorPC")throw new InvalidDataException(T("Produto inválido."));
        // Sums the declared sizes first, only as the denominator for progress; a row that is not
        // an object throws InvalidCastException here.
        long plannedBytes=0; foreach(var row in ((System.Collections.IEnumerable)m["files"]).Cast<Dictionary<string,object>>()) plannedBytes+=Convert.ToInt64(row["bytes"]);
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;int count=0;
        foreach(object o in (System.Collections.IEnumerable)m["files"])
        {
            // At most 8192 declared files.
            if(++count>8192)throw new InvalidDataException(T("Arquivos demais no pacote."));var item=o as Dictionary<string,object>;if(item==null)throw new InvalidDataException(T("Entrada inválida."));
            string rel=Convert.ToString(item["path"]);if(rel=="package-manifest.json")throw new InvalidDataException(T("Manifesto recursivo inválido."));
            // Duplicates are compared by resolved full path, ignoring case, so "a/B" and "A/b"
            // collide.
            string file=SafePath(root,rel);if(!seen.Add(file))throw new InvalidDataException(T("Arquivo duplicado."));
            // bytes must be a JSON integer from 0 to 200,000,000; the running total has the same
            // cap.
            object blen=item["bytes"];if(!(blen is int)&&!(blen is long))throw new InvalidDataException(T("Tamanho inválido."));long len=Convert.ToInt64(blen);if(len<0||len>200000000)throw new InvalidDataException(T("Tamanho inválido."));total+=len;
            if(total>200000000)throw new InvalidDataException(T("Pacote excedeu limite."));
            // Needs exactly 64 hex digits; case is ignored when comparing with the file's digest.
            string hash=Convert.ToString(item["sha256"]);if(hash.Length!=64||hash.Any(ch=>!Uri.IsHexDigit(ch)))throw new InvalidDataException(T("Hash inválido."));
            // An absent file still advances progress so the bar ends at its planned share.
            if(allowMissing && !File.Exists(file)){ReportProgress(total,plannedBytes);continue;}
            // The file must exist and must not be a reparse point before its size and hash are
            // read.
            if(!File.Exists(file)||(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException(T("Arquivo ausente ou redirecionado: ")+PathForUi(file));
            if(new FileInfo(file).Length!=len)throw new InvalidDataException(T("Tamanho inválido: ")+PathForUi(file));
            using(var stream=File.OpenRead(file))if(!string.Equals(Sha(stream),hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(T("Hash inválido: ")+PathForUi(file));
            ReportProgress(total,plannedBytes);
        }
        // A manifest that lists no files is rejected.
        if(count==0)throw new InvalidDataException(T("Pacote vazio."));
        // Second pass: walks everything under the root with an explicit stack, so every file on
        // disk must be declared, be the manifest or be the exempt uninstaller.
        var stack=new Stack<string>();stack.Push(Path.GetFullPath(root));int entries=0;long extraBytes=0;string manifest=Path.GetFullPath(Path.Combine(root,"package-manifest.json"));
        while(stack.Count>0)
        {
            // Each folder is checked for reparse points again as it is visited.
            string dir=stack.Pop();NoLink(dir);foreach(string file in Directory.EnumerateFileSystemEntries(dir))
            {
                // At most 16384 files and folders in total.
                if(++entries>16384)throw new InvalidDataException(T("Entradas demais no pacote."));FileAttributes att=File.GetAttributes(file);
                if((att&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException(T("Entrada redirecionada."));
                // Folders need not be declared, so empty folders are allowed.
                if((att&FileAttributes.Directory)!=0)stack.Push(file);
                else
                {
                    bool exemptUninstaller=installed&&string.Equals(file,Path.Combine(root,"Uninstall.exe"),StringComparison.OrdinalIgnoreCase);
                    // Counts the size of every file found on disk, declared files and the manifest
                    // included, against the same 200,000,000-byte cap.
                    if(!exemptUninstaller){extraBytes+=new FileInfo(file).Length;if(extraBytes>200000000)throw new InvalidDataException(T("Pacote excedeu limite."));}
                    if(!string.Equals(file,manifest,StringComparison.OrdinalIgnoreCase)&&!seen.Contains(file)&&!exemptUninstaller)throw new InvalidDataException(T("Arquivo não declarado no pacote: ")+PathForUi(file));
                }
            }
        }
    }
    private static void Extract(string target)
    {
        var state=new ExtractionState(); state.target=target;
        // The link check runs before the folder is created, so nothing is made under a redirected
        // parent.
        NoLink(target); Directory.CreateDirectory(target);
        // Refuses a destination that already has any file or folder in it.
        if(Directory.EnumerateFileSystemEntries(target).Any())throw new InvalidOperationException(T("Destino precisa estar vazio."));
        // Extraction fills the first 80% of the current progress range and verification the last
        // 20%.
        WorkSlice(0,800,state.ExtractPayload);
        WorkSlice(800,1000,state.VerifyPayload);
    }
}
