/*
 * Switches the Acer CPU and GPU fan domains between their recorded original mode and Turbo, and
 * only when configuration both asks for "BOOSTER" and consents to the exact qualified target.
 * AcerFanControl loads the configuration on each Tick, derives the consent mask and posts it to an
 * AcerFanSession. AcerFanModePolicy turns the request and consent masks into takeover and restore
 * writes on the channel. Every ownership change is committed through a journal: a takeover or
 * restore intent record is saved from inside the checked write's callback, and a confirmed or
 * released record is saved after readback. AcerFanJournalStore keeps that journal on disk, with a
 * strict flat-JSON parser and compare-before and readback-after checks on every write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

// Acer CPU/GPU fan mode owner: reads the configured request and consent and
// hands them to the session that owns the firmware channel.
internal sealed class AcerFanControl : IDisposable {
    /// <summary>
    /// The session receives each request; configLoader is called afresh on every Tick, so
    /// configuration edits take effect on the next tick.
    /// </summary>
    readonly AcerFanSession session; readonly Func<string, Dictionary<string,object>> configLoader;
    bool disposed;
    /// <summary>
    /// Runs the state-root and mutex-name checks only for their side effects, so any exception they
    /// raise propagates; on success host is returned unchanged.
    /// </summary>
    internal static string VerifiedHost(string state, string host){
        FanBackendSelector.ValidateStateRoot(state); ExclusiveAcerFanChannel.MutexName(host);
        return host;
    }
    /// <summary>
    /// Only config is null-checked here; host, boot, factory and store go straight to the session.
    /// </summary>
    public AcerFanControl(string host, Func<string> boot, Func<IAcerFanModeChannel> factory,
        Func<IAcerFanJournal> store, Func<string,Dictionary<string,object>> config){
        if(config==null) throw new ArgumentNullException("config");
        configLoader=config; session=new AcerFanSession(host,boot,factory,store);
    }
    /// <summary>
    /// The checks nest in a fixed order: identity is validated first, then inside provider
    /// discovery the exclusive channel is acquired, and only while it is held is the recovery
    /// inventory checked before opener runs.
    /// </summary>
    public static IAcerFanModeChannel OpenQualified(string state, string manufacturer, string host,
        Func<IAcerFanModeChannel> opener) {
        AcerFirmwareFanTransport.ValidateIdentity(manufacturer, host);
        return FanProviderReadiness.Discover(delegate {
            return ExclusiveAcerFanChannel.Acquire(host, delegate {
                FanRecoveryInventory.Check(state, host, FanBackendScope.Acer);
                return opener();
            });
        });
    }
    /// <summary>
    /// Accepts 1 to 16384 bytes and loops because Read may return fewer bytes than asked; a
    /// zero-byte read before the buffer is full throws rather than returning a short buffer.
    /// </summary>
    internal static Dictionary<string,object> ReadConfig(string app){
        string file=Path.Combine(app,"config.json");
        using(FileStream s=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)){
            if(s.Length<=0 || s.Length>16384) throw new InvalidDataException("Fan configuration size invalid.");
            byte[] data=new byte[(int)s.Length]; int offset=0;
            while(offset<data.Length){int read=s.Read(data,offset,data.Length-offset); if(read==0) throw new EndOfStreamException(); offset+=read;}
            return FanRecoveryInventory.Decode(data);
        }
    }
    // Consent only if the configuration names this exact qualified target
    // together with a valid CPU/GPU mask.
    internal static byte ConsentMask(Dictionary<string,object> config, string target){
        object mask,configuredTarget;
        // The mask must be a boxed int of exactly 1, 8 or 9, and the target must be the prefix
        // plus 64 hex digits and equal the configured string. For example, mask 9 with a matching
        // target yields 9, while mask 2 or a mismatched target yields 0.
        if(config==null || !Regex.IsMatch(target??"",@"\Aacer-gaming-fan-modes-v1:[0-9A-Fa-f]{64}\z") || !config.TryGetValue("acer_fan_mask",out mask) || !(mask is int) || ((int)mask!=1 && (int)mask!=8 && (int)mask!=9) || !config.TryGetValue("acer_fan_target",out configuredTarget) || !(configuredTarget is string) || (string)configuredTarget!=target)
            return 0;
        return (byte)(int)mask;
    }
    /// <summary>
    /// Defaults mean "request nothing", so a missing file, a parse error or a loader exception (all
    /// swallowed) leads to posting zero masks, which asks the session to release.
    /// </summary>
    public Dictionary<string,object> Tick(string app, double at){
        byte requested=0, consent=0; string target=""; string requestedMode="STANDARD";
        var status=session.Snapshot();
        if(!disposed)
            try{
                Dictionary<string,object> config=configLoader(app);
                object mode;
                // The requested mask is set equal to the consent mask, so consent alone decides
                // the domains; with mode BOOSTER and mask 8 only the GPU is requested. The target
                // comes from the session's own snapshot, not from the configuration.
                if(config!=null && config.TryGetValue("cpu_fan_mode",out mode) && object.Equals(mode,"BOOSTER")){ requestedMode="BOOSTER"; target=Convert.ToString(status["target"]); consent=ConsentMask(config,target); requested=consent;}
            }catch{}
        // A second snapshot is taken after Post, so the returned fields describe the session after
        // the request has been handed over.
        session.Post(requested,consent,target); status=session.Snapshot();
        // A snapshot without owned_mask counts as 0, which reports enabled as false.
        int owned=status.ContainsKey("owned_mask")?(int)status["owned_mask"]:0;
        status["enabled"]=owned!=0; status["requested"]=requested!=0; status["requested_mode"]=requestedMode;
        status["protocol_kind"]="ACER_GAMING_FAN_MODE_PAIR_V1";
        status["consent_mask"]=(int)consent;
        return status;
    }
    /// <summary>
    /// The disposed flag is set before Close, so a later Tick skips loading the configuration and
    /// posts zero masks.
    /// </summary>
    public void Dispose(){ if(disposed)return; disposed=true; session.Close(1000);}
}

// Durable journal file with link-count checks and readback verification
// around every atomic write.
internal sealed class AcerFanJournalStore : IAcerFanJournal {
    /// <summary>
    /// Limit bounds both the file read back and the serialized document before it is written.
    /// </summary>
    const int Limit=16384; readonly string path; readonly Action<string,byte[]> writer;
    /// <summary>
    /// baseline holds the bytes last loaded or committed, and is null when no file existed. owner
    /// is the managed thread id of the first caller and is never reset. busy blocks reentry.
    /// </summary>
    byte[] baseline; bool loaded; int owner; int busy;
    public string PathName { get { return path; } }
    static readonly System.Text.UTF8Encoding Utf8=new System.Text.UTF8Encoding(false,true);
    [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,out Info info);
    /// <summary>
    /// Field order mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout, with each FILETIME split
    /// into two uints; reordering fields would misplace Links.
    /// </summary>
    struct Info { public uint Attributes,CreateLow,CreateHigh,AccessLow,AccessHigh,WriteLow,WriteHigh,Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow; }
    public AcerFanJournalStore(string state):this(state,ReaderSlotPublisher.Write){}
    public AcerFanJournalStore(string state,Action<string,byte[]> atomicWriter){
        if(atomicWriter==null || string.IsNullOrWhiteSpace(state) || !Path.IsPathRooted(state)) throw new InvalidOperationException("Verified Acer journal root required.");
        // The journal name is fixed under the full state path; CheckPath requires that directory
        // to exist at construction.
        path=Path.Combine(Path.GetFullPath(state),"acer-fan-modes-control.json"); writer=atomicWriter;
        CheckPath();
    }
    /// <summary>
    /// The first thread to enter becomes the permanent owner, and every other thread then throws.
    /// Exit clears only busy, so a later call from the owning thread succeeds, while a nested call
    /// throws.
    /// </summary>
    void Enter(){int me=Thread.CurrentThread.ManagedThreadId;
        if(Interlocked.CompareExchange(ref owner,me,0)!=0 && owner!=me) throw new InvalidOperationException("Acer journal accessed outside its exclusive owner.");
        if(Interlocked.CompareExchange(ref busy,1,0)!=0) throw new InvalidOperationException("Reentrant Acer journal access.");}
    void Exit(){Volatile.Write(ref busy,0);}
    /// <summary>
    /// Every existing ancestor directory, as well as the file itself, must not be a reparse point;
    /// a missing file is allowed here.
    /// </summary>
    void CheckPath(){DirectoryInfo d=new DirectoryInfo(Path.GetDirectoryName(path)); if(!d.Exists) throw new DirectoryNotFoundException("Acer journal root missing."); for(DirectoryInfo c=d;c!=null;c=c.Parent) if(c.Exists&&(c.Attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Acer journal directory link refused."); try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Acer journal file link refused.");}catch(FileNotFoundException){}}
    /// <summary>
    /// Returns null when the file is absent. Otherwise it requires exactly one hard link and a size
    /// within Limit, reads exactly Length bytes, and then requires end of file, so a file that grew
    /// mid-read is rejected.
    /// </summary>
    byte[] Read(){CheckPath();try{using(FileStream s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){Info info;
            if(!GetFileInformationByHandle(s.SafeFileHandle,out info)||info.Links!=1) throw new InvalidDataException("Acer journal file identity/link count unqualified.");
            if(s.Length<=0||s.Length>Limit) throw new InvalidDataException("Acer journal size invalid.");
            byte[] data=new byte[(int)s.Length];int offset=0;while(offset<data.Length){int n=s.Read(data,offset,data.Length-offset);if(n==0)throw new EndOfStreamException();offset+=n;}
            if(s.ReadByte()!=-1)throw new InvalidDataException("Acer journal changed while reading."); return data;
        }}catch(FileNotFoundException){return null;}}
    /// <summary>
    /// Same treats two nulls as equal. Load parses any present file, and once a non-null baseline
    /// is recorded, a later missing file throws instead of reading as empty.
    /// </summary>
    static bool Same(byte[] a,byte[] b){return a==null?b==null:b!=null && System.Linq.Enumerable.SequenceEqual(a,b);}    public Dictionary<string,object> Load(){Enter();try{byte[] data=Read();
        if(loaded && baseline!=null && data==null) throw new InvalidDataException("Previously recorded Acer journal disappeared; recovery remains unresolved.");
        Dictionary<string,object> value=data==null?null:Parse(data);
        baseline=data; loaded=true; return value;}finally{Exit();}}
    /// <summary>
    /// The steps run in order: serialize, bound the size, prove the output passes the strict Parse,
    /// confirm the disk still matches baseline, write a clone, and require the readback to equal
    /// it. If the readback fails, baseline is unchanged, so the next Save also fails at the compare
    /// step until Load is called again.
    /// </summary>
    public void Save(object document){Enter();try{if(!loaded)throw new InvalidOperationException("Load Acer journal before saving.");
        byte[] bytes=Utf8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(document));if(bytes.Length>Limit)throw new InvalidDataException("Acer journal exceeds limit.");
        Parse(bytes);
        if(!Same(Read(),baseline))throw new InvalidDataException("Acer journal changed outside this owner.");
        // A clone is handed over so the writer cannot alter the bytes used for the readback
        // comparison.
        writer(path,(byte[])bytes.Clone());
        if(!Same(Read(),bytes))throw new IOException("Acer journal readback differs from committed intent.");
        baseline=bytes;}finally{Exit();}}
    // Small exact parser rejects duplicate names and nested/noncanonical data
    // rather than relying on a serializer's last/first-key behavior.
    static void Space(string text,ref int at){while(at<text.Length && (text[at]==' '||text[at]=='\t'||text[at]=='\r'||text[at]=='\n')) at++;}
    /// <summary>
    /// Returns the raw quoted token, escapes and all; it only validates escapes and rejects raw
    /// characters below 0x20, leaving decoding to the serializer.
    /// </summary>
    static string StringToken(string text,ref int at){int start=at;if(at>=text.Length || text[at++]!='\"')throw new InvalidDataException("Acer journal string expected.");
        while(at<text.Length){char c=text[at++];if(c=='\"')return text.Substring(start,at-start);if(c<0x20)throw new InvalidDataException("Acer journal raw control character.");
            if(c=='\\'){if(at>=text.Length)break;char e=text[at++];if(e=='u'){for(int i=0;i<4;i++){if(at>=text.Length||!Uri.IsHexDigit(text[at++]))throw new InvalidDataException("Acer journal escape invalid.");}}else if("\"\\/bfnrt".IndexOf(e)<0)throw new InvalidDataException("Acer journal escape invalid.");}
        }throw new InvalidDataException("Acer journal unterminated string.");}
    internal static Dictionary<string,object> Parse(byte[] bytes){
        if(bytes==null||bytes.Length==0||bytes.Length>Limit)throw new InvalidDataException("Acer journal payload invalid.");
        // The strict UTF8Encoding throws on invalid byte sequences instead of substituting
        // characters.
        string text=Utf8.GetString(bytes);int at=0;Space(text,ref at);if(at>=text.Length||text[at++]!='{')throw new InvalidDataException("Acer journal must be a flat object.");
        HashSet<string> names=new HashSet<string>(StringComparer.Ordinal);var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();Space(text,ref at);
        // An empty object {} is accepted and skips the key loop.
        if(at<text.Length && text[at]=='}') at++;
        else while(true){
            Space(text,ref at);string name=serializer.Deserialize<string>(StringToken(text,ref at));if(!names.Add(name)||names.Count>32)throw new InvalidDataException("Duplicate/excessive Acer journal key.");
            Space(text,ref at);if(at>=text.Length||text[at++]!=':')throw new InvalidDataException("Acer journal separator missing.");Space(text,ref at);
            if(at<text.Length && text[at]=='\"')StringToken(text,ref at);else{var m=System.Text.RegularExpressions.Regex.Match(text.Substring(at),@"\A(?:true|false|null|-?(?:0|[1-9][0-9]*))");if(!m.Success)throw new InvalidDataException("Acer journal allows only scalar exact JSON values.");at+=m.Length;}
            Space(text,ref at);if(at>=text.Length)throw new InvalidDataException("Acer journal incomplete.");char c=text[at++];if(c=='}')break;if(c!=',')throw new InvalidDataException("Acer journal scalar/separator invalid.");
        }Space(text,ref at);if(at!=text.Length)throw new InvalidDataException("Acer journal trailing content.");
        // Full deserialization runs only after the token walk has proven the shape.
        return serializer.Deserialize<Dictionary<string,object>>(text);
    }
}

// Journal is source of truth: Confirmed is not restored blindly; CPU and GPU
// live state remain independent.
internal sealed class AcerFanModePolicy {
    /// <summary>
    /// CPU is mask value 1 and GPU is mask value 8, so every mask in this class is 0, 1, 8 or 9. Anything with
    /// other bits set is rejected.
    /// </summary>
    static readonly byte[] Bits=new byte[]{AcerModeProtocol.EC_CPU_FAN,AcerModeProtocol.EC_GPU_FAN};
    /// <summary>
    /// Maps each owned domain bit to its journaled original mode and phase; Commit replaces it only
    /// after a successful save.
    /// </summary>
    Dictionary<byte,Domain> owned=new Dictionary<byte,Domain>();
    readonly IAcerFanModeChannel channel; readonly Action<object> save;
    readonly System.Func<System.DateTime> clock;
    /// <summary>
    /// Once a domain's bit is set in blocked, it is no longer taken; blocked becomes 9 on a foreign
    /// boot or a save failure and is cleared only by Tick when nothing is requested or owned.
    /// </summary>
    readonly string target, host,boot; byte blocked; bool recovery,foreignBoot,closed;
    /// <summary>
    /// Set when a save throws and never cleared in this class, so Commit, Release and Tick then
    /// refuse further transitions.
    /// </summary>
    bool persistenceUncertain;
    public string Error { get; private set; }
    public byte OwnedMask { get { byte m=0; foreach(byte b in owned.Keys) m|=b; return m; } }
    public byte BlockedMask { get { return blocked; } }
    public bool RecoveryPending { get { return (recovery||foreignBoot)&&OwnedMask!=0; } }
    public bool PersistenceUncertain { get { return persistenceUncertain; } }
    /// <summary>
    /// The journal must carry exactly these 14 names: the count check and the membership check
    /// together reject missing or extra keys.
    /// </summary>
    static readonly HashSet<string> Fields=new HashSet<string>{"version","kind","scope","target","host","boot_id","active","owned_mask","cpu_original","cpu_phase","gpu_original","gpu_phase","reason","operation_mask"};
    /// <summary>
    /// Accepts only int values whose bits lie within 9, that is 0, 1, 8 or 9.
    /// </summary>
    static byte Mask(object value){ if(!(value is int)||(int)value<0||((int)value&~9)!=0)throw new InvalidOperationException("Invalid Acer journal bitmap.");return(byte)(int)value;}
    static string Text(Dictionary<string,object> value,string key){object item;if(!value.TryGetValue(key,out item)||!(item is string))throw new InvalidOperationException("Invalid Acer journal string.");return(string)item;}
    static bool Bool(Dictionary<string,object> value,string key){object item;if(!value.TryGetValue(key,out item)||!(item is bool))throw new InvalidOperationException("Invalid Acer journal boolean.");return(bool)item;}
    /// <summary>
    /// A boot id must be 1 to 128 characters with no surrounding whitespace, no control characters,
    /// no space and no DEL.
    /// </summary>
    static bool ValidBoot(string value){return !String.IsNullOrWhiteSpace(value) && value.Length<=128 && value.Trim()==value && !Regex.IsMatch(value,@"[\x00-\x20\x7f]");}
    /// <summary>
    /// Identity and Now run before the journal is read, so an unqualified channel or a non-UTC
    /// clock fails construction even without a journal; a null journal starts with nothing owned.
    /// </summary>
    public AcerFanModePolicy(IAcerFanModeChannel channel,Action<object> durableSave,Dictionary<string,object> journal,string hostId,string bootId,System.Func<System.DateTime> now){
        if(channel==null||durableSave==null||now==null||!Regex.IsMatch(hostId??"",@"\A[0-9A-Fa-f]{64}\z")||!ValidBoot(bootId))
            throw new InvalidOperationException("Invalid Acer policy identity/callback.");
        target=channel.TargetId;host=hostId;boot=bootId;this.channel=channel;save=durableSave;clock=now;Error="";Identity();Now();
        if(journal==null)return;
        if(journal.Count!=Fields.Count)throw new InvalidOperationException("Incomplete/unknown Acer journal fields.");
        foreach(string key in journal.Keys)if(!Fields.Contains(key))throw new InvalidOperationException("Unknown Acer journal field.");
        // Object.Equals(raw,1) needs a boxed Int32 1, so a long or string "1" fails.
        object raw;if(!journal.TryGetValue("version",out raw)||!Object.Equals(raw,1)||Text(journal,"kind")!="ACER_GAMING_FAN_MODE_PAIR_V1"||Text(journal,"scope")!="ACER_FAN_MODES"||Text(journal,"target")!=target||Text(journal,"host")!=host)
            throw new InvalidOperationException("Acer journal protocol/target/host mismatch.");
        string bootRecord=Text(journal,"boot_id"); if(!ValidBoot(bootRecord))throw new InvalidOperationException("Invalid Acer journal boot.");
        byte ownedMask=Mask(journal["owned_mask"]);bool active=Bool(journal,"active");
        if(active!=(ownedMask!=0))throw new InvalidOperationException("Acer journal active/mask mismatch.");
        string reason=Text(journal,"reason");
        if(reason!="TAKEOVER_INTENT"&&reason!="COMMAND_CONFIRMED"&&reason!="RESTORE_INTENT"&&reason!="DOMAIN_RELEASED")throw new InvalidOperationException("Invalid Acer journal reason.");
        // An unowned domain must have a null original and an empty phase. An owned one needs a
        // normal or turbo original and an exact phase name; the ToString round-trip rejects
        // numeric strings such as "1".
        foreach(byte bit in Bits){
            string prefix=bit==AcerModeProtocol.EC_CPU_FAN?"cpu":"gpu";object original,phase;
            bool currentlyOwned=(ownedMask&bit)!=0; original=journal[prefix+"_original"];phase=journal[prefix+"_phase"];
            if(!currentlyOwned){
                if(original!=null||!Object.Equals(phase,""))throw new InvalidOperationException("Unowned Acer domain retains original/phase.");
                continue;
            }
            if(!(original is int)||((int)original!=AcerModeProtocol.EC_MODE_NORMAL&&(int)original!=AcerModeProtocol.EC_MODE_TURBO)||!(phase is string))
                throw new InvalidOperationException("Invalid Acer original/phase type.");
            AcerIntentPhase parsed;string name=(string)phase;
            if(!Enum.TryParse(name,false,out parsed)||!Enum.IsDefined(typeof(AcerIntentPhase),parsed)||parsed.ToString()!=name)
                throw new InvalidOperationException("Invalid Acer journal phase.");
            owned.Add(bit,new Domain{Original=(byte)(int)original,Phase=parsed});
        }
        // Each non-released reason must point at a single owned domain whose phase matches:
        // TAKEOVER_INTENT to TakeoverPending, COMMAND_CONFIRMED to Applied, RESTORE_INTENT to
        // RestorePending. DOMAIN_RELEASED requires the operation domain to be unowned.
        byte operationMask=Mask(journal["operation_mask"]);AcerModeProtocol.Domain(operationMask);
        Domain value;
        if(reason=="DOMAIN_RELEASED"){if((ownedMask&operationMask)!=0)throw new InvalidOperationException("Released Acer domain still owned.");}
        else if(!owned.TryGetValue(operationMask,out value)||(int)value.Phase!=(reason=="TAKEOVER_INTENT"?(int)AcerIntentPhase.TakeoverPending:reason=="COMMAND_CONFIRMED"?(int)AcerIntentPhase.Applied:(int)AcerIntentPhase.RestorePending))
            throw new InvalidOperationException("Acer reason/operation/phase mismatch.");
        // Any owned domain starts recovery. If the journal came from another boot, every domain is
        // blocked and Tick and Shutdown do nothing for this instance.
        foreignBoot=ownedMask!=0&&bootRecord!=boot;recovery=ownedMask!=0;
        if(foreignBoot){blocked=9;Error="RECOVERY_OTHER_BOOT";}
    }
    /// <summary>
    /// The channel's protocol and target must still equal what the constructor captured; it is
    /// rechecked around each channel use.
    /// </summary>
    void Identity(){if(channel.ProtocolKind!="ACER_GAMING_FAN_MODE_PAIR_V1"||channel.TargetId!=target||!Regex.IsMatch(target??"",@"\Aacer-gaming-fan-modes-v1:[0-9A-Fa-f]{64}\z"))throw new InvalidOperationException("Acer channel identity changed/unqualified.");}
    System.DateTime Now(){var value=clock();if(value.Kind!=DateTimeKind.Utc)throw new InvalidOperationException("Acer policy needs UTC observation clock.");return value;}
    // Fail closed by observation time.
    void Fresh(AcerModeState state,byte bit){
        var now=Now();
        if(state==null) throw new AcerFanStateUnavailable(bit);
        var at=bit==AcerModeProtocol.EC_CPU_FAN?state.CpuAt:state.GpuAt;
        // A reading older than 4 seconds or later than now is unusable: a reading at 10:00:00
        // checked at 10:00:05 is 5 seconds old and throws.
        if(state.Mode(bit)==null||at.Kind!=DateTimeKind.Utc||at>now||(now-at).TotalSeconds>4) throw new AcerFanStateUnavailable(bit);
    }
    Dictionary<byte,Domain> Copy(){var result=new Dictionary<byte,Domain>();foreach(var item in owned)result.Add(item.Key,item.Value.Clone());return result;}
    /// <summary>
    /// The document always holds all 14 fields built from next. On a save failure the policy is
    /// marked uncertain, all domains are blocked and the error is rethrown, leaving owned
    /// untouched.
    /// </summary>
    void Commit(Dictionary<byte,Domain> next,string reason,byte operation){
        if(persistenceUncertain)throw new InvalidOperationException("Reload durable Acer journal before any further transition.");
        Identity();byte active=0;foreach(byte key in next.Keys)active|=key;
        var document=new Dictionary<string,object>{{"version",1},{"kind","ACER_GAMING_FAN_MODE_PAIR_V1"},{"scope","ACER_FAN_MODES"},{"target",target},{"host",host},{"boot_id",boot},{"active",active!=0},{"owned_mask",(int)active},{"reason",reason},{"operation_mask",(int)operation}};
        foreach(byte bit in Bits){string prefix=bit==AcerModeProtocol.EC_CPU_FAN?"cpu":"gpu";Domain domain;bool has=next.TryGetValue(bit,out domain);document.Add(prefix+"_original",has?(object)(int)domain.Original:null);document.Add(prefix+"_phase",has?domain.Phase.ToString():"");}
        try{save(document);}catch{persistenceUncertain=true;blocked=9;throw;}owned=next;
    }
    /// <summary>
    /// Removing the bit from a copy means owned shrinks only once the released record is saved.
    /// </summary>
    void Drop(byte bit){
        var next=Copy();next.Remove(bit);
        Commit(next,"DOMAIN_RELEASED",bit);
    }
    /// <summary>
    /// A missing callback is an error rather than a skip, and identity is rechecked after the
    /// callback runs.
    /// </summary>
    void Admission(Action callback){Identity();if(callback==null)throw new InvalidOperationException("Acer write admission is mandatory.");callback();Identity();}
    /// <summary>
    /// The failed domain is blocked and the innermost exception message becomes Error.
    /// </summary>
    void Fail(byte bit,Exception error){blocked|=bit;Error=error.GetBaseException().Message;}
    /// <summary>
    /// Blocked or already owned domains are skipped. A read value of 3 blocks the domain. A domain
    /// already in Turbo is left unowned, so nothing is restored for it later.
    /// </summary>
    void Take(byte bit,Action admit){
        if((blocked&bit)!=0||owned.ContainsKey(bit))return;
        try{Identity();var state=channel.ReadModes();Fresh(state,bit); var original=state.Mode(bit).Value;
            if(original==3){blocked|=bit;return;}
            if(original==AcerModeProtocol.EC_MODE_TURBO)return;
            bool intent=false;
            // The first callback saves TAKEOVER_INTENT and refuses a second call; the second
            // callback only admits.
            channel.SetModesChecked(state,bit,bit==AcerModeProtocol.EC_CPU_FAN?(byte?)AcerModeProtocol.EC_MODE_TURBO:null,bit==AcerModeProtocol.EC_GPU_FAN?(byte?)AcerModeProtocol.EC_MODE_TURBO:null,
                delegate{ if(intent)throw new InvalidOperationException("Repeated Acer takeover intent."); Admission(admit);var next=Copy();next.Add(bit,new Domain{Original=original,Phase=AcerIntentPhase.TakeoverPending});Commit(next,"TAKEOVER_INTENT",bit);intent=true;},
                delegate{Admission(admit);});
            // If the transport never invoked the intent callback, the takeover is treated as
            // failed, not as done.
            if(!intent)throw new InvalidOperationException("Acer transport omitted durable takeover intent.");
            var observed=channel.ReadModes(); Fresh(observed,bit); if(observed.Mode(bit)!=AcerModeProtocol.EC_MODE_TURBO)throw new InvalidOperationException("Acer Turbo readback not confirmed.");
            // Applied is committed only after a fresh readback shows Turbo.
            var confirmed=Copy();confirmed[bit].Phase=AcerIntentPhase.Applied;Commit(confirmed,"COMMAND_CONFIRMED",bit);Error="";
        }catch(Exception e){Fail(bit,e);}
    }
    /// <summary>
    /// A state is built from the journaled originals, both stamped with the same time, for the
    /// restoration plan to compare with live modes; an unowned domain contributes 0.
    /// </summary>
    AcerModeState OriginalState(System.DateTime now){
        ulong cpu=owned.ContainsKey(AcerModeProtocol.EC_CPU_FAN)?(ulong)owned[AcerModeProtocol.EC_CPU_FAN].Original<<8:0;
        ulong gpu=owned.ContainsKey(AcerModeProtocol.EC_GPU_FAN)?(ulong)owned[AcerModeProtocol.EC_GPU_FAN].Original<<14:0;
        return new AcerModeState(cpu,now,gpu,now);
    }
    /// <summary>
    /// Nothing is restored for an unowned domain, after a foreign boot, or once persistence is
    /// uncertain.
    /// </summary>
    void Release(byte bit,Action admit){
        if(!owned.ContainsKey(bit)||foreignBoot||persistenceUncertain)return;
        try{Identity();var current=channel.ReadModes();DateTime now=Now();Domain domain=owned[bit];
            var plan=AcerRestorationPlan.Compute(OriginalState(now),current,bit,domain.Phase,domain.Phase,now);
            // The plan's branches are: unresolved keeps ownership and only reports; an external
            // change blocks and releases; an original already in place releases without writing;
            // otherwise a restore write is required.
            if((plan.UnresolvedMask&bit)!=0){Error="RECOVERY_STATE_UNAVAILABLE";return;}
            if((plan.ExternalMask&bit)!=0){blocked|=bit;Drop(bit);return;}
            if((plan.OriginalConfirmedMask&bit)!=0){Drop(bit);return;}
            if((plan.RestoreMask&bit)==0)throw new InvalidOperationException("Acer restoration has no qualified action.");
            bool intent=false;byte original=domain.Original;
            channel.SetModesChecked(current,bit,bit==AcerModeProtocol.EC_CPU_FAN?(byte?)original:null,bit==AcerModeProtocol.EC_GPU_FAN?(byte?)original:null,
                delegate{ if(intent)throw new InvalidOperationException("Repeated Acer restore intent."); Admission(admit);var next=Copy();next[bit].Phase=AcerIntentPhase.RestorePending;Commit(next,"RESTORE_INTENT",bit);intent=true;},
                delegate{Admission(admit);});
            if(!intent)throw new InvalidOperationException("Acer transport omitted durable restore intent.");
            // Ownership is dropped only after a fresh readback shows the original mode.
            var observed=channel.ReadModes();Fresh(observed,bit);if(observed.Mode(bit)!=original)throw new InvalidOperationException("Acer original readback not confirmed.");
            Drop(bit);Error="";
        }catch(AcerFanExternalChange){blocked|=bit;Error="RECOVERY_EXTERNAL_RECHECK_REQUIRED";}
        catch(Exception e){Fail(bit,e);}
    }
    /// <summary>
    /// Requested and consent masks are ANDed: requested 9 with consent 1 gives 1, so the GPU is
    /// released and the CPU taken. In recovery, all domains are released regardless of the request
    /// until none is owned.
    /// </summary>
    public void Tick(byte requestedMask,byte consentMask,Action admitTakeover,Action admitRestore){
        if(closed)return;if((requestedMask&~9)!=0||(consentMask&~9)!=0)throw new InvalidOperationException("Invalid Acer request/consent mask.");
        if(foreignBoot||persistenceUncertain)return;byte effective=(byte)(requestedMask&consentMask);
        if(recovery){
            foreach(byte bit in Bits)Release(bit,admitRestore);
            if(OwnedMask==0)recovery=false;
            return;
        }
        // Unrequested domains are released before requested ones are taken.
        foreach(byte bit in Bits)if((effective&bit)==0)Release(bit,admitRestore);
        // The uncertainty flag is rechecked per bit because a release or an earlier take may just
        // have set it.
        foreach(byte bit in Bits) if((effective&bit)!=0&&!persistenceUncertain){
            // An owned domain found outside Turbo is blocked and released without restoring.
            if(owned.ContainsKey(bit))try{Identity();var current=channel.ReadModes();Fresh(current,bit);if(current.Mode(bit)!=AcerModeProtocol.EC_MODE_TURBO){blocked|=bit;Drop(bit);}}catch(Exception e){Fail(bit,e);}
            else Take(bit,admitTakeover);
        }
        // This is the only place that clears blocked, and it requires nothing requested and
        // nothing owned.
        if(requestedMask==0&&OwnedMask==0){blocked=0;Error="";}
    }
    /// <summary>
    /// The channel is disposed and closed is set even if restoring throws; restore is skipped after
    /// a foreign boot or uncertain persistence.
    /// </summary>
    public void Shutdown(Action admitRestore){
        if(closed)return;
        try{if(!foreignBoot&&!persistenceUncertain)foreach(byte bit in Bits)Release(bit,admitRestore);}
        finally{closed=true;channel.Dispose();}
    }
    /// <summary>
    /// Copy clones each Domain, so changing a phase on next cannot alter owned before Commit
    /// succeeds.
    /// </summary>
    sealed class Domain{public byte Original;public AcerIntentPhase Phase;public Domain Clone(){return new Domain{Original=Original,Phase=Phase};}}
}
