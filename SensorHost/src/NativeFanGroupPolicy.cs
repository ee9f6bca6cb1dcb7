/*
 * Coordinates one to sixteen native fan channels on a single board as one unit, and persists a
 * combined journal of each member's original register state. The constructor checks the members,
 * derives the group target digest, validates any saved journal with Frame and ValidateActive, and
 * recovers each member through its own CpuFanBoost actor, which must end up not owning its
 * channel. Tick then drives selected members to BOOSTER and the rest to STANDARD, and every actor
 * write returns through Save, which rebuilds and hands on the whole envelope. ValidateEnvelope and
 * RetireOtherBoot check or retire a stored envelope without an instance, and any failure latches
 * Terminal and closes the actors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

sealed class NativeFanGroupPolicy
{
    /// <summary>
    /// Written as the envelope "kind" and hashed into every group target, so envelopes of another
    /// kind fail both the kind check and the target digest check.
    /// </summary>
    public const string Kind = "PINNED_NATIVE_FAN_GROUP_V1";
    public const string Prefix = "desktop-native-fans-v1:";
    /// <summary>
    /// These limits apply to every Clone round trip, and Save rejects envelopes whose serialized
    /// text passes the same 64 * 1024 characters.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer {
        MaxJsonLength = 64 * 1024,
        RecursionLimit = 24 };
    private static bool Finite(double value) {
        return !Double.IsNaN(value) && !Double.IsInfinity(value); }
    private static string Text(Dictionary<string, object> d,string key) {
        object value;
        if (!d.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("Missing fan-group text field: "+key);
        return (string)value; }
    private static bool Flag(Dictionary<string, object> d,string key) {
        object value;
        if (!d.TryGetValue(key, out value) || !(value is bool)) throw new InvalidDataException("Missing fan-group boolean: "+key);
        return (bool)value; }
    /// <summary>
    /// Accepts the numeric types the serializer produces (int, long, decimal) plus double; NaN or
    /// infinity after conversion is rejected, so a stored timestamp is always finite.
    /// </summary>
    private static double Number(Dictionary<string, object> d,string key) {
        object value;
        if (!d.TryGetValue(key, out value) || !(value is int || value is long || value is double || value is decimal)) throw new InvalidDataException("Missing fan-group numeric field: "+key);
        double number=Convert.ToDouble(value); if (!Finite(number)) throw new InvalidDataException("Invalid fan-group number.");
        return number; }
    /// <summary>
    /// Only a boxed int from 0 to 255 passes; a JSON value such as 12.0 or 300 is rejected, not
    /// truncated.
    /// </summary>
    private static byte Byte(Dictionary<string, object> d,string key) {
        object value; if (!d.TryGetValue(key,out value) || !(value is int) || (int)value<0 || (int)value>255) throw new InvalidDataException("Invalid fan-group register.");
        return (byte)(int)value; }
    public static void ValidateMember(string target,string role) {
        // A valid target is "v3:" plus 64 uppercase hex and ":", then "/lpc/<family>/<n>/control/<m>" with
        // no leading zeros. After splitting on '/', index 2 is the family and index 5 is the
        // control ordinal.
        if (target==null || target.Length>300 || !Regex.IsMatch(target,@"\Av3:[0-9A-F]{64}:/lpc/[a-z0-9]+/(?:0|[1-9][0-9]*)/control/(?:0|[1-9][0-9]*)\z")) throw new InvalidDataException("Noncanonical native fan target.");
        if (!FanRecognition.Supported(target.Split('/')[2].ToUpperInvariant())) throw new InvalidDataException("Unqualified native family.");
        if (role==null || !Regex.IsMatch(role,@"\A(cpu|cpu_optional|system|chassis|auxiliary|mos|vrm|chipset|northbridge|southbridge|pch|high_amp|power|extra_flow|ez_connect):([1-9]|1[0-6])\z")) throw new InvalidDataException("Unknown native fan role.");
    }
    /// <summary>
    /// Returns the 64 hex characters after "v3:", which is every member's board identity; it
    /// assumes the target already has the shape ValidateMember enforces.
    /// </summary>
    private static string Board(string target) { return target.Substring(3,64).ToUpperInvariant(); }
    /// <summary>
    /// The digest input is Kind, the uppercased host, then one "target|role" line per member sorted
    /// by ordinal target order, so the same members given in any order yield the same target, while
    /// changing one role or adding one member yields a different one.
    /// </summary>
    private static string FrameTarget(string host,IEnumerable<KeyValuePair<string,string>> members) {
        return Prefix+FanDeviceDiscovery.Digest(Kind+"\n"+host.ToUpperInvariant()+"\n"+String.Join("\n",members.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>x.Key+"|"+x.Value))); }
    public static string TargetFor(string host,IEnumerable<NativeFanMember> members) {
        ExclusiveAcerFanChannel.MutexName(host);
        return FrameTarget(host,members.Select(x=>new KeyValuePair<string,string>(x.Target,x.Role))); }
    /// <summary>
    /// A serialize/deserialize round trip gives a fresh dictionary tree, so later changes to the
    /// caller's object do not reach the stored journal; null stays null.
    /// </summary>
    private Dictionary<string,object> Clone(object value) {
        return value == null ? null : json.Deserialize<Dictionary<string,object>>(json.Serialize(value)); }
    /// <summary>
    /// Maps each member target to its journal for the current hardware. A null journal yields an
    /// empty map, and an inactive group also yields an empty map, so members then start without a
    /// journal. An active group must come from this boot and list exactly the current slots with
    /// their roles, or the constructor fails.
    /// </summary>
    private Dictionary<string,Dictionary<string,object>> Frame(Dictionary<string,object> root) {
        var result=new Dictionary<string,Dictionary<string,object>>();
        if (root==null) return result;
        // Runs the deeper static checks first; the lines below repeat the identity checks against
        // this instance's Host as it is, without uppercasing.
        ValidateEnvelope(root,Host);
        object version;
        // Object.Equals(version,2) matches only a boxed int 2, which is what the serializer
        // produces for a small integer; a decimal 2.0 would not match.
        if (!root.TryGetValue("version",out version) || !Object.Equals(version,2) || Text(root,"kind")!=Kind || Text(root,"host")!=Host || Text(root,"library")!="6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0") throw new InvalidDataException("Foreign fan-group journal.");
        bool active=Flag(root,"active"); Number(root,"boot_at"); if (!ValidBootId(Text(root,"boot_id"))) throw new InvalidDataException("Group OS boot identity invalid.");
        // A string is itself IEnumerable, so it is excluded explicitly to stop a text "channels"
        // value from being walked character by character.
        object raw; if (!root.TryGetValue("channels",out raw) || raw is string || !(raw is IEnumerable)) throw new InvalidDataException("Missing fan-group members.");
        var members=new List<KeyValuePair<string,string>>(); bool anyActive=false;
        foreach (var item in (IEnumerable)raw) { var channel=item as Dictionary<string,object>;
            // The count is checked before adding, so a seventeenth entry throws.
            if (channel==null || members.Count>=16) throw new InvalidDataException("Invalid fan-group member frame.");
            string target=Text(channel,"target"), role=Text(channel,"role"); ValidateMember(target,role);
            object journalObject; if (!channel.TryGetValue("journal",out journalObject) || (journalObject!=null && !(journalObject is Dictionary<string,object>))) throw new InvalidDataException("Invalid member journal.");
            var journal=journalObject as Dictionary<string,object>; if (result.ContainsKey(target)) throw new InvalidDataException("Duplicate fan-group target.");
            result.Add(target,journal); members.Add(new KeyValuePair<string,string>(target,role)); if (journal!=null) { if (Text(journal,"target")!=target) throw new InvalidDataException("Member journal target mismatch."); anyActive|=Flag(journal,"active"); } }
        // The group's active flag must equal whether any member journal is active; for example,
        // root active=false with one active member is rejected. The stored target must also equal
        // the digest recomputed from the listed members.
        if (members.Count<1 || members.Select(x=>Board(x.Key)).Distinct().Count()!=1 || active!=anyActive || Text(root,"target")!=FrameTarget(Host,members)) {
            throw new InvalidDataException("Fan-group frame identity mismatch.");
        }
        if (active) {
            if (Text(root,"boot_id")!=BootId) {
                throw new InvalidDataException("Other-boot group must be retired before opening channels.");
            }
            if (Text(root,"target")!=Target || members.Count!=slots.Count
                || members.Any(x => !slots.Any(y => y.Member.Target == x.Key && y.Member.Role == x.Value))) {
                throw new InvalidDataException("Unresolved group differs from current hardware.");
            }
        } else {
            // Clearing here discards member journals of a finished group, so no inactive original
            // state is carried forward into the new actors.
            result.Clear();
        }
        return result; }
    /// <summary>
    /// Only active member journals are checked; a null or inactive journal passes without checks.
    /// An active one must hold a nonzero original mode or command, an applied command of 255, and a
    /// phase whose reason matches it. Its backend original is loaded into the channel when the
    /// channel implements IFanNativeState.
    /// </summary>
    private static void ValidateActive(Slot slot) {
        var journal=slot.Journal; if (journal==null || !Flag(journal,"active")) return; object version;
        if (!journal.TryGetValue("version",out version) || !Equals(version,2) || Text(journal,"target")!=slot.Member.Target || Text(journal,"library")!="6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0") throw new InvalidDataException("Invalid active member identity.");
        Number(journal,"boot_at"); var mode=Byte(journal,"original_mode"); var command=Byte(journal,"original_command");
        if (mode==0 && command==0) throw new InvalidDataException("Unsafe original member state.");
        if (Byte(journal,"applied_command")!=255) throw new InvalidDataException("Group command is not fixed maximum."); Byte(journal,"previous_command");
        string phase=Text(journal,"native_phase"), reason=Text(journal,"reason");
        // Each phase has one expected reason; TAKEOVER_PENDING and COMMAND_PENDING also accept
        // ERROR_MAXIMUM_BEFORE_WRITE, so, for example, RESTORE_PENDING with that reason is
        // rejected.
        string expected=phase=="APPLIED"?"COMMAND_APPLIED":phase=="RESTORE_PENDING"?"RESTORE_BEFORE_WRITE":phase=="TAKEOVER_PENDING"?"TAKEOVER_BEFORE_WRITE":phase=="COMMAND_PENDING"?"COMMAND_BEFORE_WRITE":null;
        if (expected==null || (reason!=expected && !((phase=="TAKEOVER_PENDING" || phase=="COMMAND_PENDING") && reason=="ERROR_MAXIMUM_BEFORE_WRITE"))) throw new InvalidDataException("Invalid member intent phase.");
        if (slot.Member.Channel is IFanNativeState) { object backend; if (!journal.TryGetValue("original_backend",out backend)) throw new InvalidDataException("Missing complete native original."); ((IFanNativeState)slot.Member.Channel).DeserializeOriginal(new FanRegisters { Mode=mode, Command=command },backend); } }
    /// <summary>
    /// A null value is tested as an empty string and fails.
    /// </summary>
    internal static bool ValidBootId(string value) { return Regex.IsMatch(value??"",@"\Awmi-boot-v1:[0-9A-F]{64}\z"); }
    /// <summary>
    /// Returns a retired copy of an envelope written during another boot and never alters the
    /// input. The input must validate and still be active (ValidateEnvelope returning false
    /// throws), and its boot id must differ from bootId. Active members and the root become
    /// inactive with reason OTHER_BOOT and take the new boot identity and time.
    /// </summary>
    internal static Dictionary<string,object> RetireOtherBoot(Dictionary<string,object> root,string host,string bootId,double boot) {
        if (!ValidBootId(bootId) || !Finite(boot) || boot<0 || !ValidateEnvelope(root,host) || Text(root,"boot_id")==bootId) throw new InvalidDataException("Other-boot retirement requires a qualified different OS boot.");
        var serializer=new JavaScriptSerializer {MaxJsonLength=64*1024,RecursionLimit=24};
        var copy=serializer.Deserialize<Dictionary<string,object>>(serializer.Serialize(root));
        // After the round trip, "channels" is a serializer-built list of dictionaries; entries
        // with a null journal or an already inactive journal are left untouched.
        foreach (var item in (IEnumerable)copy["channels"]) { var channel=(Dictionary<string,object>)item; var journal=channel["journal"] as Dictionary<string,object>; if (journal!=null && Flag(journal,"active")) { journal["active"]=false; journal["reason"]="OTHER_BOOT"; } }
        copy["active"]=false; copy["reason"]="OTHER_BOOT"; copy["boot_id"]=bootId; copy["boot_at"]=boot;
        // The copy must now validate as inactive; a true result means some member is still active,
        // so the retirement is refused.
        if (ValidateEnvelope(copy,host)) throw new InvalidDataException("Other-boot retirement incomplete.");
        return copy;
    }
    /// <summary>
    /// Throws on any defect and otherwise returns the root active flag. The host is uppercased
    /// before comparison, so a stored envelope must carry an uppercase host. Unlike Frame, it also
    /// checks that each active member's saved backend original reproduces its recorded mode and
    /// command.
    /// </summary>
    internal static bool ValidateEnvelope(Dictionary<string,object> root,string host) {
        ExclusiveAcerFanChannel.MutexName(host); host=host.ToUpperInvariant(); object version;
        if (root==null || !root.TryGetValue("version",out version) || !Object.Equals(version,2) || Text(root,"kind")!=Kind || Text(root,"host")!=host || Text(root,"library")!="6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0") throw new InvalidDataException("Foreign native group envelope.");
        bool active=Flag(root,"active"); Number(root,"boot_at"); if (!ValidBootId(Text(root,"boot_id"))) throw new InvalidDataException("Group OS boot identity invalid.");
        object raw; if (!root.TryGetValue("channels",out raw) || raw is string || !(raw is IEnumerable)) throw new InvalidDataException("Group member frame missing.");
        var members=new List<KeyValuePair<string,string>>(); var targets=new HashSet<string>(); bool anyActive=false;
        foreach (var item in (IEnumerable)raw) { var channel=item as Dictionary<string,object>; if (channel==null || members.Count>=16) throw new InvalidDataException("Group member frame invalid.");
            string target=Text(channel,"target"), role=Text(channel,"role"); ValidateMember(target,role);
            if (!targets.Add(target)) throw new InvalidDataException("Duplicate group member.");
            members.Add(new KeyValuePair<string,string>(target,role)); object journalObject; if (!channel.TryGetValue("journal",out journalObject) || (journalObject!=null && !(journalObject is Dictionary<string,object>))) throw new InvalidDataException("Group member journal invalid.");
            var journal=journalObject as Dictionary<string,object>; if (journal==null) continue;
            if (Text(journal,"target")!=target) throw new InvalidDataException("Group member target mismatch.");
            // Inactive member journals only need a matching target and a flag; the original-state
            // checks below apply to active members only.
            bool memberActive=Flag(journal,"active"); anyActive|=memberActive; if (!memberActive) continue;
            if (!journal.TryGetValue("version",out version) || !Object.Equals(version,2) || Text(journal,"library")!="6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0") throw new InvalidDataException("Group original library/version invalid.");
            Number(journal,"boot_at"); byte mode=Byte(journal,"original_mode"),command=Byte(journal,"original_command");
            if ((mode==0 && command==0) || Byte(journal,"applied_command")!=255) throw new InvalidDataException("Group original/maximum invalid.");
            Byte(journal,"previous_command"); string phase=Text(journal,"native_phase"),reason=Text(journal,"reason");
            string expected=phase=="APPLIED"?"COMMAND_APPLIED":phase=="RESTORE_PENDING"?"RESTORE_BEFORE_WRITE":phase=="TAKEOVER_PENDING"?"TAKEOVER_BEFORE_WRITE":phase=="COMMAND_PENDING"?"COMMAND_BEFORE_WRITE":null;
            if (expected==null || (reason!=expected && !((phase=="TAKEOVER_PENDING" || phase=="COMMAND_PENDING") && reason=="ERROR_MAXIMUM_BEFORE_WRITE"))) throw new InvalidDataException("Group original phase invalid.");
            string[] fields=target.Split('/'); string family=fields[2].ToUpperInvariant(); int ordinal;
            // The control ordinal (split index 5) must lie from 0 to 6 for any family, before the
            // family-specific limits below.
            if (!Int32.TryParse(fields[5],out ordinal) || ordinal<0 || ordinal>6) throw new InvalidDataException("Group original channel invalid.");
            object backend; if (!journal.TryGetValue("original_backend",out backend)) throw new InvalidDataException("Group original backend missing.");
            // For Winbond or Fintek families the backend is decoded by DesktopFanLayout and must
            // give back the recorded mode and command. ITE families must have an ordinal below
            // their control count and a matching decoded layout. Any other family must store a
            // null backend, and NCT610XD is limited to ordinals 0 to 2.
            if (FanRecognition.WinbondFamilies.Contains(family) || FanRecognition.FintekFamilies.Contains(family)) { var layout=new DesktopFanLayout(family,ordinal); var saved=layout.Deserialize(backend); if (layout.Mode(saved)!=mode || saved.Command!=command) throw new InvalidDataException("Group desktop original mismatch."); }
            else if (FanRecognition.IteFamilies.Contains(family)) { if (ordinal>=IteFanSupport.ControlCount(family)) throw new InvalidDataException("Group ITE channel invalid."); var layout=new IteFanLayout(IteFanSupport.ExtendedLayout(family),ordinal); var saved=layout.Deserialize(backend as Dictionary<string,object>); if (layout.Mode(saved)!=mode || layout.Command(saved)!=command) throw new InvalidDataException("Group ITE original mismatch."); }
            else { if (backend!=null || (family=="NCT610XD" && ordinal>=3)) throw new InvalidDataException("Group Nuvoton original invalid."); }
        }
        if (members.Count==0 || members.Select(x=>Board(x.Key)).Distinct().Count()!=1 || active!=anyActive || Text(root,"target")!=FrameTarget(host,members)) throw new InvalidDataException("Group envelope identity/activity mismatch.");
        return active;
    }
    /// <summary>
    /// Each slot pairs one member with its latest journal (null when none is held) and the actor
    /// that drives it.
    /// </summary>
    private sealed class Slot { public NativeFanMember Member; public Dictionary<string,object> Journal; public CpuFanBoost Actor; }
    /// <summary>
    /// boot is the time stamped as the envelope boot_at on every save; save receives each rebuilt
    /// envelope.
    /// </summary>
    private readonly List<Slot> slots; private readonly NativeFanGroupLease lease; private readonly Action<object> save; private readonly double boot;
    public readonly string Host; public readonly string Target; public readonly string BootId;
    /// <summary>
    /// terminal latches after any failure and stops further Ticks; closed is set only by Close;
    /// selected and waiting hold the targets of the last Tick.
    /// </summary>
    public string Mode="AVAILABLE"; public string Error=""; private bool terminal; private string[] selected=new string[0]; private string[] waiting=new string[0]; private bool closed;
    /// <summary>
    /// Order matters here: the lease is checked and bound first, slots are sorted so their order
    /// matches the digest order, the saved journal is validated against the current slots, and only
    /// then are actors created. An actor recovering an active journal uses that journal's boot_at;
    /// otherwise it gets this boot's time.
    /// </summary>
    public NativeFanGroupPolicy(NativeFanGroupLease lease,IEnumerable<NativeFanMember> members,Action<object> save,Dictionary<string,object> journal,double boot,string bootId) {
        if (lease==null || members==null || save==null || !Finite(boot) || boot<0 || !ValidBootId(bootId)) throw new ArgumentException("Fan-group dependencies missing.");
        this.lease=lease; Host=lease.Host; lease.Require(Host); lease.Bind(); this.save=save; this.boot=boot; BootId=bootId;
        var available=members.ToArray();
        if (available.Length<1 || available.Length>16 || available.Any(x => x==null) || available.Select(x=>x.Target).Distinct().Count()!=available.Length || available.Select(x=>Board(x.Target)).Distinct().Count()!=1) throw new InvalidDataException("Fan group must contain independent identified channels on one board.");
        slots=available.OrderBy(x=>x.Target,StringComparer.Ordinal).Select(x=>new Slot { Member=x }).ToList();
        Target=TargetFor(Host,available);
        var frame=Frame(Clone(journal)); Dictionary<string,object> own;
        foreach (var slot in slots) { slot.Journal=frame.TryGetValue(slot.Member.Target,out own)?own:null; ValidateActive(slot); }
        // Recovery must leave every member released: an actor that is still owned or reports
        // EXTERNAL_CHANGE or RESTORE_FAILED aborts construction. The catch marks the group
        // terminal and closes the actors made so far before rethrowing.
        try { foreach (var slot in slots) { slot.Actor=new CpuFanBoost(slot.Member.Channel,x=>Save(slot,x),slot.Journal,slot.Journal!=null && Flag(slot.Journal,"active")?Number(slot.Journal,"boot_at"):boot); if (slot.Actor.Mode=="EXTERNAL_CHANGE" || slot.Actor.Mode=="RESTORE_FAILED" || slot.Actor.Owned) throw new IOException("Group recovery could not retain ownership."); } }
        catch { terminal=true; CloseActors(); throw; }
    }
    /// <summary>
    /// The channel must implement IFanChannelIdentity, otherwise the cast throws; the check fails
    /// when the channel now reports a different target than the one the slot was built with.
    /// </summary>
    private static bool Identity(Slot slot) { return Object.Equals(((IFanChannelIdentity)slot.Member.Channel).TargetId,slot.Member.Target); }
    /// <summary>
    /// Called back by a member's actor with its new journal. The group is active whenever any
    /// member journal is active, and the envelope has the same fields Frame and ValidateEnvelope
    /// accept on reload. The save is refused, and nothing is passed on, when the lease check or
    /// identity check fails or the text exceeds 64 * 1024 characters.
    /// </summary>
    private void Save(Slot slot,object value) { lease.Require(Host); if (!Identity(slot)) throw new IOException("Fan member identity changed."); slot.Journal=Clone(value); var envelope=new { version=2,kind=Kind,host=Host,target=Target,library="6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0",boot_at=boot,boot_id=BootId,active=slots.Any(s=>s.Journal!=null && Flag(s.Journal,"active")),channels=slots.Select(s=>new { target=s.Member.Target,role=s.Member.Role,journal=s.Journal }).ToArray() }; if (json.Serialize(envelope).Length>64*1024) throw new IOException("Excessive fan-group state."); save(envelope); }
    /// <summary>
    /// A member whose identity changed is not closed, so its hardware is left as is and its journal
    /// is kept; the group becomes terminal instead.
    /// </summary>
    private void CloseActors() { foreach (var slot in slots) if (slot.Actor!=null) { if (Identity(slot)) slot.Actor.Close(); else { terminal=true; Error="Fan member identity changed; original journal retained."; } } }
    public bool Owned { get { return slots.Any(s=>s.Actor!=null && s.Actor.Owned); } }
    public bool Terminal { get { return terminal; } }
    public string[] MemberTargets { get { return slots.Select(s=>s.Member.Target).ToArray(); } }
    /// <summary>
    /// Nothing is written unless consent is given for scope DESKTOP_FANS and the confirmed target
    /// equals this group's Target; otherwise every member is driven to STANDARD. Any failure marks
    /// the group terminal, closes all actors, and sets Mode to RESTORE_FAILED when an actor still
    /// owns its channel after closing, or ERROR otherwise.
    /// </summary>
    public void Tick(string requested,string confirmedScope,string confirmedTarget,bool consent,double now,IEnumerable<string> selectedTargets) {
        lease.Require(Host); if (closed || terminal) return;
        if (slots.Any(s => !Identity(s))) { terminal=true; Error="Fan member identity changed."; CloseActors(); Mode=Owned?"RESTORE_FAILED":"ERROR"; return; }
        var effective=consent && confirmedScope=="DESKTOP_FANS" && Object.Equals(confirmedTarget,Target)?requested:"STANDARD"; selected=effective=="STANDARD"?new string[0]:(selectedTargets??Enumerable.Empty<string>()).ToArray();
        // The selection must be non-empty, without duplicates, no larger than the group, and made
        // only of member targets; for example, selecting one target twice stops the group.
        if (effective!="STANDARD" && (selected.Length==0 || selected.Length>slots.Count || selected.Distinct().Count()!=selected.Length || selected.Any(id=>!slots.Any(s=>s.Member.Target==id)))) {
            terminal=true; Error="Seleção de ventoinhas incompatível com este grupo."; CloseActors(); Mode=Owned?"RESTORE_FAILED":"ERROR"; return;
        }
        if (effective!="BOOSTER" && effective!="STANDARD") { terminal=true; Error="Unsupported group mode."; CloseActors(); Mode=Owned?"RESTORE_FAILED":"ERROR"; return; }
        if (!Finite(now) || now<0) { terminal=true; Error="Invalid group clock."; CloseActors(); Mode=Owned?"RESTORE_FAILED":"ERROR"; return; }
        var waitingTargets=new List<string>();
        foreach (var slot in slots) { string desired=selected.Contains(slot.Member.Target)?effective:"STANDARD";
            // A member is taken over only while it is seen rotating: a finite speed from 100 to
            // 1,000,000 RPM with a nonzero mode or command. Otherwise it is added to the waiting
            // list, and continue skips its actor Tick for this round.
            if (desired=="BOOSTER" && !slot.Actor.Owned) { try {
                var observed=slot.Member.Channel.Read(); bool rotating=observed.Rpm.HasValue && !Double.IsNaN(observed.Rpm.Value) && !Double.IsInfinity(observed.Rpm.Value)
                    && observed.Rpm.Value>=100 && observed.Rpm.Value<=1000000 && (observed.Mode!=0 || observed.Command!=0);
                if (!rotating) { waitingTargets.Add(slot.Member.Target); continue; }
            } catch (Exception ex) { terminal=true; Error=ex.GetBaseException().Message; CloseActors(); Mode=Owned?"RESTORE_FAILED":"ERROR"; return; } }
            slot.Actor.Tick(desired,now,null,0,100,60,85,100,5,2); if (slot.Actor.Mode=="ERROR" || slot.Actor.Mode=="EXTERNAL_CHANGE" || slot.Actor.Mode=="RESTORE_FAILED") { terminal=true; Error=slot.Actor.Error.Length>0?slot.Actor.Error:slot.Actor.Mode; CloseActors(); Mode=Owned?"RESTORE_FAILED":"ERROR"; return; } }
        // For example, with three members selected, two taken over, and one still waiting, Mode
        // becomes PARTIAL; with one waiting and none owned it becomes WAITING_FOR_ROTATION.
        waiting=waitingTargets.ToArray(); Mode=waiting.Length>0?(Owned?"PARTIAL":"WAITING_FOR_ROTATION"):(Owned?"ACTIVE":"AVAILABLE"); Error=waiting.Length>0?"Aguardando leitura das ventoinhas do sistema.":"";
    }
    /// <summary>
    /// The arrays are cloned so callers cannot change the group's state. A member's status is null
    /// when it has no actor or its identity has changed, and available turns false once the group
    /// is terminal or closed.
    /// </summary>
    public object Status(double at) { lease.Require(Host); return new { available=!terminal && !closed,scope="DESKTOP_FANS",target=Target,kind=Kind,owned=Owned,enabled=Owned,mode=Mode,error=Error,checked_at=at,
        consent_missing=false,member_count=slots.Count,selected=(string[])selected.Clone(),waiting=(string[])waiting.Clone(),
        members=slots.Select(s => new { target=s.Member.Target,role=s.Member.Role,status=s.Actor==null || !Identity(s)?null:s.Actor.Status(at,"STANDARD") }).ToArray() }; }
    /// <summary>
    /// Repeated calls return after the lease check. If any actor still owns its channel after
    /// closing, the group stays in RESTORE_FAILED and becomes terminal; otherwise Mode is STOPPED.
    /// </summary>
    public void Close() {
        lease.Require(Host);
        if (closed) return;
        closed=true;
        CloseActors();
        Mode=Owned?"RESTORE_FAILED":"STOPPED";
        if (Owned) terminal=true;
    }
}
