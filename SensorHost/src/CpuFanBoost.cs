/*
 * Takes over a single CPU fan channel, sets its duty from temperature, and restores the original
 * registers on release. Each hardware write is preceded by a journal record made through the save
 * callback, and native channels record a phase again after the write. After a crash, the
 * constructor reads that record and restores the fan if it is still in the state this class left.
 * A register state the class did not write is treated as an external change, and the fan is then
 * left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class CpuFanBoost {
    private static bool Finite(double v){ return !double.IsNaN(v) && !double.IsInfinity(v); }
    /// <summary>
    /// Accepts only a boxed int in 0..255; any other stored number type is rejected as an invalid
    /// journal.
    /// </summary>
    private static byte ByteValue(Dictionary<string, object> j, string k){
        object v; if(!j.TryGetValue(k,out v) || !(v is int) || (int)v < 0 || (int)v > 255) throw new InvalidDataException("Diário do cooler inválido.");
        return (byte)(int)v;
    }
    private readonly ICpuFanChannel channel; private readonly Action<object> save; private FanRegisters original;
    private readonly string targetId;
    private readonly double boot;
    private double lastAt = double.NaN;
    private double current = 100.0, holdUntil;
    /// <summary>
    /// 0xFF means no command of ours yet; Ours accepts either applied or previous because the
    /// journal is written before the write it describes.
    /// </summary>
    private byte applied = 0xFF, previous = 0xFF;
    /// <summary>
    /// blocked stops all control after an error or an external change until STANDARD is requested
    /// again.
    /// </summary>
    private bool owned, blocked, restored;
    private string nativePhase = "IDLE";
    public string Mode = "AVAILABLE", Error = "";
    public bool Owned { get { return owned; } }
    public CpuFanBoost(ICpuFanChannel c, Action<object> s, Dictionary<string, object> journal, double bootAt){
        channel = c;
        save = s;
        boot = bootAt;
        targetId = c is IFanChannelIdentity ? ((IFanChannelIdentity)c).TargetId : "/lpc/nct6791d/0/control/1";
        // Only an active journal triggers recovery; an inactive or missing journal leaves the fan
        // untouched.
        if(journal == null || !Equals(journal.ContainsKey("active") ? journal["active"] : null, true)) return;
        // The target and the fixed constant string must match what Persist writes, or recovery is
        // refused with an exception.
        if(!Equals(journal["target"], targetId) || !Equals(journal["library"], "6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0")) throw new InvalidDataException("Identidade do cooler divergente.");
        double savedBoot = Convert.ToDouble(journal["boot_at"]);
        if(!Finite(savedBoot)) throw new InvalidDataException("Inicialização inválida.");
        // A boot reference more than 10 seconds away marks the journal inactive without touching
        // the fan, since those registers belong to an earlier boot.
        if(Math.Abs(savedBoot - boot) > 10.0){ save(new { active = false, reason = "OTHER_BOOT", target = targetId }); return; }
        original = new FanRegisters{Mode = ByteValue(journal,"original_mode"),Command = ByteValue(journal,"original_command")};
        // Mode 0 with command 0 is refused as an original to restore, here and at takeover.
        if(original.Mode == 0 && original.Command == 0) throw new InvalidDataException("Original inseguro.");
        if(c is IFanNativeState){ object node; if(!journal.TryGetValue("original_backend",out node)) throw new InvalidDataException("Original nativo ausente."); original = ((IFanNativeState)c).DeserializeOriginal(original,node); }
        applied = journal.ContainsKey("applied_command") ? ByteValue(journal,"applied_command") : (byte)0xFF;
        previous = journal.ContainsKey("previous_command") ? ByteValue(journal,"previous_command") : (byte)0xFF;
        if(c is IFanNativeState){
            object version, phase, reason;
            if(!journal.TryGetValue("version", out version) || !Equals(version,2) || !journal.TryGetValue("reason",out reason) || !(reason is string) || !journal.TryGetValue("native_phase", out phase) || !(phase is string) || !new[]{"TAKEOVER_PENDING","COMMAND_PENDING","APPLIED","RESTORE_PENDING"}.Contains((string)phase)) throw new InvalidDataException("Fase nativa do diário inválida.");
            nativePhase = (string)phase;
            // Each native phase has exactly one matching reason. TAKEOVER_PENDING and
            // COMMAND_PENDING also accept ERROR_MAXIMUM_BEFORE_WRITE, the reason the error path in
            // Tick writes.
            string expected = nativePhase == "APPLIED" ? "COMMAND_APPLIED" : nativePhase == "RESTORE_PENDING" ? "RESTORE_BEFORE_WRITE" : nativePhase == "TAKEOVER_PENDING" ? "TAKEOVER_BEFORE_WRITE" : "COMMAND_BEFORE_WRITE";
            if((string)reason != expected && !((nativePhase == "TAKEOVER_PENDING" || nativePhase == "COMMAND_PENDING") && (string)reason == "ERROR_MAXIMUM_BEFORE_WRITE")) throw new InvalidDataException("Intenção nativa do diário divergente.");
        }
        owned = true;
        // Treats the recovered state as owned so Release either restores the original or, if the
        // registers changed, records an external change.
        Release();
    }
    private bool Ours(FanRegisters r) {
        if(channel is IFanNativeState) return ((IFanNativeState)channel).Owns(original,r,applied,previous,nativePhase);
        // Non-native check: manual mode 0 holding our last command or the one before it.
        return r.Mode == 0 && (r.Command == applied || r.Command == previous);
    }
    /// <summary>
    /// Persists a full snapshot each time, including the original registers, so recovery never
    /// depends on an earlier record.
    /// </summary>
    private void Persist(bool active, string reason){
        save(new { version = 2, active = active, reason = reason, target = targetId, library = "6EBC194316536BA61AF5BE24508AD9FCBB2ECC685E716C12E787C79530F66BF0", boot_at = boot,
            original_mode = original.Mode, original_command = original.Command, original_rpm = original.Rpm, native_phase = nativePhase,
            original_backend = channel is IFanNativeState ? ((IFanNativeState)channel).SerializeOriginal(original) : null,
            applied_command = applied, previous_command = previous, pid = System.Diagnostics.Process.GetCurrentProcess().Id,
            at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 });
    }
    private void Release(){
        if(!owned) return;
        // Registers changed by someone else are left as they are: the channel forgets its state
        // and control stays blocked.
        if(!Ours(channel.Read())) {
            channel.Forget();
            owned = false;
            blocked = true;
            Mode = "EXTERNAL_CHANGE";
            Persist(false, "EXTERNAL_CHANGE");
            return;
        }
        // Native channels record the pending restore first, so a crash during Restore is recovered
        // as RESTORE_PENDING.
        if(channel is IFanNativeState) { nativePhase = "RESTORE_PENDING"; Persist(true, "RESTORE_BEFORE_WRITE"); }
        channel.Restore(original);
        owned = false;
        restored = true;
        nativePhase = "RESTORED";
        Mode = "RESTORED";
        Persist(false, "RESTORED");
    }
    /// <summary>
    /// One control step. BOOSTER holds 100%, SMOOTHED follows temperature, STANDARD releases. Any
    /// failure drives the fan to maximum if still ours, then blocks.
    /// </summary>
    public void Tick(string requested, double now, double? temperature, double age, double critical, double low, double high, double floor, double dwell, double down) {
        try {
            // Resets the smoothing state so the next takeover starts at full speed.
            if(requested == "STANDARD"){ Release(); blocked = false; lastAt = double.NaN; current = 100.0; if(!owned && Mode != "EXTERNAL_CHANGE") Mode = "AVAILABLE"; return; }
            if(blocked) return;
            var fresh = channel.Read();
            if(owned && !Ours(fresh)) { Release(); return; }
            // The first step after a reset and a clock going backwards both count as a pause; a
            // pause forces 100%.
            bool pause = double.IsNaN(lastAt) || now < lastAt;
            // elapsed is capped at 5 seconds, so with down 2 a single step lowers the duty by at
            // most 10 points.
            double elapsed = pause ? 0.0 : Math.Min(5.0, now - lastAt);
            lastAt = now;
            // A temperature outside 1..125, a guard outside 50..125 or a sample older than 4
            // seconds means the reading is not trusted.
            bool trusted = temperature.HasValue && Finite(temperature.Value) && temperature >= 1.0 && temperature <= 125.0 && Finite(critical) && critical >= 50.0 && critical <= 125.0 && age >= 0.0 && age <= 4.0;
            bool rpmTrusted = fresh.Rpm.HasValue && fresh.Rpm >= 100.0;
            floor = Math.Max(70.0, Math.Min(100.0, floor));
            dwell = Math.Max(3.0, Math.Min(30.0, dwell));
            down = Math.Max(0.5, Math.Min(5.0, down));
            if(!Finite(low) || !Finite(high) || high - low < 5.0) { low = 60.0; high = 85.0; }
            // Keeps the top of the ramp below the guard; with critical 80 and high 85, high
            // becomes 79.
            high = Math.Min(high, critical - 1.0);
            if(requested == "BOOSTER" || pause || !trusted || !rpmTrusted || temperature >= high || (high - low < 5.0)) { current = 100.0; holdUntil = now + dwell; }
            else {
                // Linear ramp from floor at low to 100 at high: floor 70, low 60, high 85 and 72.5
                // °C give 70 + 30 × 0.5 = 85%.
                double target = floor + (100.0 - floor) * Math.Max(0.0, Math.Min(1.0,(temperature.Value-low)/(high-low)));
                // Rises apply at once and restart the hold. Decreases wait for the hold to end and
                // need a gap of at least the ramp change for 2 °C, 2.4 points with the example
                // values.
                if(target > current) { current = target; holdUntil = now + dwell; }
                else if(current - target >= (100.0 - floor) * 2.0 / (high - low) && now >= holdUntil) current = Math.Max(target, current - down*elapsed);
            }
            // Percent to byte, rounded up: 85% gives ceil(216.75) = 217; 179 is ceil(70 × 2.55),
            // the lowest byte allowed.
            byte command = (byte)Math.Max(179,Math.Min(255,Math.Ceiling(current*2.55)));
            if(channel is IFanNativeState) command = ((IFanNativeState)channel).Canonical(command);
            if(!owned) {
                // The takeover snapshot becomes the original to restore, and its command becomes
                // previous so Ours accepts it.
                original=fresh;
                if(!rpmTrusted || (original.Mode==0 && original.Command==0)) throw new IOException("CPU_FAN sem rotação válida.");
                previous=original.Command;
                applied=0xFF;
                nativePhase="TAKEOVER_PENDING";
                Persist(true,"TAKEOVER_BEFORE_WRITE");
                owned=true;
                restored=false;
                // Full speed is written at takeover; the smoothed command follows below, as 0xFF
                // in applied never equals a computed command below 255.
                channel.Maximum(original);
                if(channel is IFanNativeState) { nativePhase="APPLIED"; Persist(true,"COMMAND_APPLIED"); }
            }
            if(command!=applied) {
                previous=applied;
                applied=command;
                nativePhase="COMMAND_PENDING";
                Persist(true,"COMMAND_BEFORE_WRITE");
                channel.SetDuty(original,command);
                if(channel is IFanNativeState) { nativePhase="APPLIED"; Persist(true,"COMMAND_APPLIED"); }
            }
            Mode = requested=="BOOSTER"?"ACTIVE":trusted&&rpmTrusted?"SMOOTHED":"SMOOTHED_FAILSAFE";
            Error="";
        } catch(Exception e) {
            Error=e.GetBaseException().Message;
            Mode="ERROR";
            try {
                // Maximum is written only while the registers are still ours; the reason
                // ERROR_MAXIMUM_BEFORE_WRITE is the one the constructor accepts for the pending
                // phases.
                if(owned && Ours(channel.Read())) {
                    previous=applied;
                    applied=0xFF;
                    if(nativePhase!="TAKEOVER_PENDING") nativePhase="COMMAND_PENDING";
                    Persist(true,"ERROR_MAXIMUM_BEFORE_WRITE");
                    channel.Maximum(original);
                    current=100.0;
                    if(channel is IFanNativeState) { nativePhase="APPLIED"; Persist(true,"COMMAND_APPLIED"); }
                }
            } catch {}
            // Stays blocked even if the maximum write failed; only a STANDARD request clears it.
            blocked=true;
        }
    }
    /// <summary>
    /// A failed restore is reported as RESTORE_FAILED instead of being thrown to Dispose.
    /// </summary>
    public void Close(){ try { Release(); } catch(Exception e){ Error=e.GetBaseException().Message; Mode="RESTORE_FAILED"; } }
    public object Status(double at, string requested){
        // Reads the live registers on every call; duty is the raw command as a percent, so 217
        // shows about 85.1.
        try { var r=channel.Read(); return new { supported=true, active=requested!="STANDARD", requested=requested, engaged=true, owned=owned, mode=Mode, error=Error, at=at, target=targetId, rpm=r.Rpm, duty=r.Command/2.55, raw_mode=(int)r.Mode, raw_command=(int)r.Command, original_rpm=original==null?(double?)null:original.Rpm, original_mode=original==null?(int?)null:original.Mode, original_command=original==null?(int?)null:original.Command, restored=restored, critical_action="NONE", policy="Diário antes de cada comando; restaura apenas último comando próprio ou predecessor. Piso conservador 70%; não é calibração universal." }; }
        catch(Exception e){ return new { supported=false, active=requested!="STANDARD", owned=owned, mode="UNAVAILABLE", at=at, error=e.GetBaseException().Message, critical_action="NONE" }; }
    }
}
