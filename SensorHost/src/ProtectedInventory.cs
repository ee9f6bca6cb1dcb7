/*
 * Builds a bounded, read-only inventory of local crash reports, dump metadata, disk health
 * counters and performance events, and publishes byte snapshots through a one-slot background
 * writer. ProtectedInventory.Read calls Location on fixed WER and dump folders, then Smart,
 * Storage and PerformanceEvents, in that order. Each collector catches its own exceptions and
 * returns an anonymous object whose status field says READ, EMPTY, MISSING, UNAVAILABLE or
 * similar. ReaderOutputPump keeps only the newest submitted snapshot, and a worker thread writes
 * it. All of its shared state sits behind one lock, and an unexpected write failure becomes fatal,
 * so Check and Submit then throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

/// <summary>Bounded, read-only protected-management inventory. It cannot prove crash causality.</summary>
internal class ProtectedInventory
{
  /// <summary>
  /// Returns s unchanged when it has at most n characters, otherwise its first n; a 300-character
  /// message with n=256 keeps 256.
  /// </summary>
  private static string Clip(string s, int n = 256)
  {
    return s.Length <= n ? s : s.Substring(0, n);
  }

  /// <summary>
  /// Converts to UTC first so local and UTC inputs give the same instant, then yields Unix seconds
  /// with millisecond precision; 1500 ms after the epoch gives 1.5.
  /// </summary>
  private static double At(DateTime d)
  {
    return new DateTimeOffset(d.ToUniversalTime()).ToUnixTimeMilliseconds() / 1000.0;
  }

  /// <summary>
  /// Reparse points such as symlinks and junctions are never followed, so enumeration stays inside
  /// the named folder.
  /// </summary>
  private static bool Link(FileSystemInfo f)
  {
    return (f.Attributes & FileAttributes.ReparsePoint) != 0;
  }

  /// <summary>
  /// Gives READ or EMPTY on success, MISSING for an absent path, and UNAVAILABLE otherwise; the
  /// error result keeps any records gathered before the exception.
  /// </summary>
  private static object Location(string path, string kind)
  {
    var records = new List<object>();
    var directories = 0;
    var truncated = false;
    try
    {
      // For an absent path this throws FileNotFoundException or DirectoryNotFoundException, which
      // the catch turns into MISSING.
      var attrs = File.GetAttributes(path);
      DirectoryInfo root = new DirectoryInfo(path);
      if (Link(root))
      {
        return new {status="UNAVAILABLE",path=path,error="Reparse point not followed",records=records};
      }
      if (kind == "WER")
      {
        // Taking 513 reads one past the 512-folder limit, so truncation is detected without
        // enumerating the whole directory.
        var folders = root.EnumerateDirectories().Where(d => !Link(d)).Take(513).ToArray();
        truncated = folders.Length > 512;
        // Of the first 512 folders in enumeration order, only the 32 most recently written are
        // opened; newer folders past the first 512 are never considered.
        foreach (var d in folders.Take(512).OrderByDescending(d => d.LastWriteTimeUtc).Take(32))
        {
          directories++;
          var wer = new FileInfo(Path.Combine(d.FullName, "Report.wer"));
          if (wer.Exists && !Link(wer))
          {
            var bounded = new Dictionary<string, string>();
            var lineReadTruncated = false;
            // Reports over 64 KiB are not read and get a metadata-only TRUNCATED record.
            if (wer.Length <= 65536)
            {
              foreach (var line in File.ReadAllLines(wer.FullName))
              {
                var i = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty.
                if (i <= 0) continue;
                var key=line.Substring(0,i); var value=line.Substring(i+1);
                // Only this allow-list of report keys is kept; every other line is dropped.
                if (!Regex.IsMatch(key, "^(EventType|EventTime|ReportType|AppName|AppVersion|FriendlyEventName|Sig\\[\\d+\\]\\.(Name|Value)|DynamicSig\\[\\d+\\]\\.(Name|Value))$")) continue;
                // A value holding a drive-letter path or an http(s) URL is replaced whole, not
                // partly masked.
                if (Regex.IsMatch(value, "[A-Za-z]:\\\\|https?://", RegexOptions.IgnoreCase)) value="[path/URL omitted]";
                // Once 80 keys are stored, the next allowed line stops reading and sets the flag,
                // even if that line repeats an existing key.
                if (bounded.Count>=80) { lineReadTruncated=true; break; }
                // The length check applies to the value after any path or URL replacement, and the
                // |= keeps the flag set once any value exceeds 512.
                bounded[key]=Clip(value,512); lineReadTruncated |= value.Length>512;
              }
              records.Add(new {kind="WER",modifiedAt=At(wer.LastWriteTimeUtc),size=wer.Length,status="READ",truncated=lineReadTruncated,values=bounded});
            }
            else records.Add(new {kind="WER",modifiedAt=At(wer.LastWriteTimeUtc),size=wer.Length,status="TRUNCATED",error="Report larger than64KiB; content not read"});
          }
        }
        // Only 32 folders are read when there are more than 32, so that case also
        // counts as truncated.
        truncated |= folders.Length > 32;
      }
      else
      {
        // Only one level below the root is scanned; taking 33 flags more than 32 subfolders.
        var folders = root.EnumerateDirectories().Where(d => !Link(d)).Take(33).ToArray();
        truncated |= folders.Length > 32;
        // The root plus up to 32 subfolders, so at most 33 folders are searched for dumps.
        var candidates = new List<DirectoryInfo> { root };
        candidates.AddRange(folders.Take(32));
        var dumps=new List<FileInfo>();
        foreach (var c in candidates)
        {
          // At most 64 dumps per folder are kept, and a 65th marks truncation, so up to 33 × 64 =
          // 2112 entries are sorted below.
          var files=c.EnumerateFiles("*.dmp").Where(f=>!Link(f)).Take(65).ToArray();
          dumps.AddRange(files.Take(64));
          truncated |= files.Length>64;
          directories++;
        }
        truncated |= dumps.Count>32;
        // Only the 32 newest dumps are reported, with metadata only; no dump file is opened.
        foreach (var f in dumps.OrderByDescending(f=>f.LastWriteTimeUtc).Take(32))
          records.Add(new {type=kind=="APP"?"ApplicationDump":"LiveKernelDump",file=f.Name,parent=f.Directory.Name,path=f.FullName,size=f.Length,modifiedAt=At(f.LastWriteTimeUtc),status="METADATA_ONLY"});
      }
      // EMPTY means no records were produced, even when folders were visited.
      return new {status=records.Count>0?"READ":"EMPTY",path=path,records=records,truncated=truncated,directories=directories,note="Known diagnostic folders only; WER32reports/512dirs/root, Live32dumps/depth1; no writes or dump body reads"};
    }
    catch (Exception ex) { return new {status=ex is FileNotFoundException||ex is DirectoryNotFoundException?"MISSING":"UNAVAILABLE",path=path,records=records,error=Clip(ex.GetType().Name+": "+ex.Message,300)}; }
  }

  /// <summary>
  /// Reads SMART failure-prediction data from root\WMI with an 8-second timeout; a device whose
  /// VendorSpecific is missing or shorter than 362 bytes adds no record and does not count toward
  /// the 16-device cap.
  /// </summary>
  private static object Smart()
  {
    var records = new List<object>();
    var truncated = false;
    try
    {
      var options=new EnumerationOptions{ Timeout=TimeSpan.FromSeconds(8), ReturnImmediately=false };
      var scope=new ManagementScope(@"\\.\root\WMI");
      var query=new ObjectQuery("SELECT InstanceName,VendorSpecific FROM MSStorageDriver_FailurePredictData");
      using (var searcher=new ManagementObjectSearcher(scope, query, options))
        foreach (ManagementObject row in searcher.Get())
        using (row)
        {
          // Reports at most 16 devices; a seventeenth marks truncation.
          if (records.Count>=16) { truncated=true; break; }
          var bytes=row["VendorSpecific"] as byte[];
          var data=new List<object>();
          // ATA SMART has a 2-byte version followed by 30 12-byte vendor attribute entries.
          if(bytes!=null&&bytes.Length>=362)
          {
            // Entries start at offsets 2, 14, …, 350, which gives 30 entries; an id of 0 marks an
            // empty slot. The flags are little-endian bytes 1–2, and raw is the little-endian 6
            // bytes at offset 5, so 01 02 00 00 00 00 gives 513, "000000000201".
            for(int i=2;i+11<bytes.Length && i<362;i+=12)
              if(bytes[i]!=0){ ulong raw=0UL; for(int j=0;j<6;j++)raw|=(ulong)bytes[i+5+j]<<(j*8);
                data.Add(new{id=bytes[i],flags=bytes[i+1]+256*bytes[i+2],normalized=bytes[i+3],worst=bytes[i+4],raw=raw,rawHex=raw.ToString("x12")}); }
            // Drops everything from the first "__" in InstanceName.
            var instance=Convert.ToString(row["InstanceName"]); var marker=instance.IndexOf("__",StringComparison.Ordinal); if(marker>=0)instance=instance.Substring(0,marker);
            records.Add(new{device=Clip(instance,100),attributes=data,status="READ",note="ATA vendor-specific raw attributes; ID/unit/meaning depend on model/firmware; not a self-test or proof of causality"});
          }
        }
      return new{status=records.Count>0?"READ":"EMPTY",records=records,maxDevices=16,truncated=truncated};
    }
    catch(Exception ex){ return new{status="UNAVAILABLE",records=records,error=Clip(ex.GetType().Name+": "+ex.Message,300)}; }
  }

  /// <summary>
  /// Queries MSFT_StorageReliabilityCounter directly and, only if that yields no rows, asks
  /// GetStorageReliabilityCounter for each physical disk. A null counter value means unavailable,
  /// not zero.
  /// </summary>
  private static object Storage()
  {
    var records = new List<object>();
    var truncated = false;
    try
    {
      var cols = new[]{"DeviceId","Temperature","TemperatureMax","Wear","PowerOnHours","ReadErrorsTotal","ReadErrorsCorrected","ReadErrorsUncorrected","WriteErrorsTotal","WriteErrorsCorrected","WriteErrorsUncorrected","ReadLatencyMax","WriteLatencyMax","FlushLatencyMax","LoadUnloadCycleCount","LoadUnloadCycleCountMax","StartStopCycleCount","StartStopCycleCountMax","ManufactureDate"};
      var query=new ObjectQuery("SELECT "+string.Join(",",cols)+" FROM MSFT_StorageReliabilityCounter");
      using (ManagementObjectSearcher searcher=new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"), query, new EnumerationOptions{ Timeout=TimeSpan.FromSeconds(8), ReturnImmediately=false }))
        foreach (ManagementObject row in searcher.Get())
          using (row)
          {
            if (records.Count>=16) { truncated=true; break; }
            // Every record carries all 19 column keys, so missing values show up as null rather
            // than absent keys.
            var d = new Dictionary<string,object>(); foreach(var c in cols) d[c]=row[c]; records.Add(d);
          }
      var partial=false;
      if(records.Count==0)
      {
        var localScope=new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
        using (var cmdlets=new ManagementClass(localScope,new ManagementPath("PS_StorageCmdlets"),null))
        using (var disks=new ManagementObjectSearcher(localScope,new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"),new EnumerationOptions{Timeout=TimeSpan.FromSeconds(8),ReturnImmediately=false}))
          foreach(ManagementObject disk in disks.Get())
            using(disk)
            {
              if(records.Count>=16){truncated=true;break;}
              try{
                // Fresh parameters are built for each disk so one disk's input never carries over
                // to the next.
                using(var inputs=cmdlets.GetMethodParameters("GetStorageReliabilityCounter"))
                {
                  inputs["PhysicalDisk"]=disk;
                  using(var output=cmdlets.InvokeMethod("GetStorageReliabilityCounter",inputs,new InvokeMethodOptions{Timeout=TimeSpan.FromSeconds(8)}))
                  {
                    var d=new Dictionary<string,object>{{"DeviceId",disk["DeviceId"]}};
                    var counter=output["StorageReliabilityCounter"] as ManagementBaseObject;
                    // A call that returns no counter object gives NOT_EXPOSED and marks the whole
                    // result PARTIAL.
                    if(counter!=null){ foreach(var column in cols) d[column]=counter[column]; d["status"]="READ"; }
                    else { d["status"]="NOT_EXPOSED"; partial=true; }
                    records.Add(d);
                  }
                }
              }
              catch(Exception ex){partial=true;
                records.Add(new{DeviceId=disk["DeviceId"],status="UNAVAILABLE",error=Clip(ex.GetType().Name+": "+ex.Message,300)});}
            }
      }
      // PARTIAL takes precedence over READ whenever any disk failed or exposed no counters.
      return new{status=partial?"PARTIAL":records.Count>0?"READ":"EMPTY",records=records,maxDevices=16,truncated=truncated,source="MSFT_StorageReliabilityCounter / installed PS_StorageCmdlets.GetStorageReliabilityCounter; existing elevated reader; query only",note="Null is unavailable, not zero. TemperatureMax is the declared normal operating limit, not a measured peak. Counters do not prove health or causality."};
    }
    catch(Exception ex){ return new{status="UNAVAILABLE",records=records,error=Clip(ex.GetType().Name+": "+ex.Message,300),source="MSFT_StorageReliabilityCounter query only"}; }
  }

  /// <summary>
  /// Reads up to 24 events, newest first, from the last 30 days of one operational log; it reports
  /// a disabled log as DISABLED and never enables it.
  /// </summary>
  private static object PerformanceEvents()
  {
    var events = new List<object>();
    var truncated = false;
    var since = At(DateTime.UtcNow.AddDays(-30));
    try
    {
      using (var cfg = new EventLogConfiguration("Microsoft-Windows-Diagnostics-Performance/Operational"))
        if (!cfg.IsEnabled) return new{status="DISABLED",records=events,log="Microsoft-Windows-Diagnostics-Performance/Operational",note="Existing disabled log; not enabled by the monitor"};
      // 2592000000 ms is 30 × 24 × 3600 × 1000, that is, 30 days; ReverseDirection returns the
      // newest events first.
      var query=new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational",PathType.LogName,"*[System[TimeCreated[timediff(@SystemTime) <= 2592000000]]]"){ ReverseDirection=true };
      using (var reader=new EventLogReader(query))
      for(int recordCount=0; recordCount<=24; recordCount++)
      using(var record=reader.ReadEvent(TimeSpan.FromSeconds(5)))
      {
        // A null event ends the read.
        if(record==null)break;
        // The 25th successful read is used only to detect truncation, and its content is not kept.
        if(recordCount==24)
        {
          truncated=true;
          break;
        }
        var data = new Dictionary<string,string>();var truncatedFields=new Dictionary<string,int>();var propertyTruncated=false;
        // Formatting can throw when the provider's message resources are not installed, so a
        // placeholder is used instead.
        var message=""; try{message=record.FormatDescription()??"";}catch{message="[message resource unavailable]";}
        // Setting XmlResolver to null stops the parser from resolving external resources while
        // loading the event XML.
        var xml=new XmlDocument{XmlResolver=null}; xml.LoadXml(record.ToXml()); var ns=new XmlNamespaceManager(xml.NameTable); ns.AddNamespace("e","http://schemas.microsoft.com/win/2004/08/events/event");
        // Selects named EventData values and every leaf element under UserData.
        foreach(XmlNode value in xml.SelectNodes("/e:Event/e:EventData/e:Data | /e:Event/e:UserData//*[not(*)]",ns))
        {
          var name=value.Attributes["Name"]==null?value.LocalName:value.Attributes["Name"].Value;
          // Fields whose names look sensitive are dropped before they count toward the 64-field
          // cap.
          if(Regex.IsMatch(name,"password|secret|token|cookie|commandline|serialnumber",RegexOptions.IgnoreCase))continue;
          if(data.Count>=64){propertyTruncated=true;break;}
          // RawData may hold up to 16384 characters and other fields 2400; truncatedFields records
          // the original length, and a repeated name overwrites the earlier value.
          var text=value.InnerText;var limit=name=="RawData"?16384:2400;
          if(text.Length>limit)truncatedFields[name]=text.Length;
          data[name]=Clip(text,limit);
        }
        events.Add(new{id=record.Id,provider=record.ProviderName,recordId=record.RecordId,log="Microsoft-Windows-Diagnostics-Performance/Operational",timeCreated=record.TimeCreated==null?(double?)null:At(record.TimeCreated.Value),level=record.Level,message=Clip(message,2400),truncated=message.Length>2400,propertyTruncated=propertyTruncated,data=data,truncatedFields=truncatedFields});
      }
      return new{status=events.Count>0?"READ":"EMPTY",records=events,log="Microsoft-Windows-Diagnostics-Performance/Operational",maxEvents=24,truncated=truncated,epoch=since,source="Existing elevated reader; EventLogReader query only",note="Last30days; boot/shutdown performance events are not automatically crash causes"};
    }
    catch(Exception ex){ return new{status=ex is EventLogNotFoundException?"MISSING":"UNAVAILABLE",records=events,log="Microsoft-Windows-Diagnostics-Performance/Operational",error=Clip(ex.GetType().Name+": "+ex.Message,300)}; }
  }

  /// <summary>
  /// Runs every collector one after another on the calling thread; owner is only echoed back.
  /// </summary>
  public static object Read(int owner)
  {
    var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    // epoch is taken before collection and capturedAt after it, so their difference is the
    // collection time.
    var epoch = At(DateTime.UtcNow);
    // Both the machine-wide (common application data) and per-user (local application data) WER
    // stores are read.
    object werArchive=Location(Path.Combine(common,"Microsoft\\Windows\\WER\\ReportArchive"),"WER");
    object werQueue=Location(Path.Combine(common,"Microsoft\\Windows\\WER\\ReportQueue"),"WER");
    object localWerArchive=Location(Path.Combine(local,"Microsoft\\Windows\\WER\\ReportArchive"),"WER");
    object localWerQueue=Location(Path.Combine(local,"Microsoft\\Windows\\WER\\ReportQueue"),"WER");
    object appDumps=Location(Path.Combine(local,"CrashDumps"),"APP");
    object liveDumps=Location(Path.Combine(windows,"LiveKernelReports"),"LIVE");
    object smart=Smart(); object storage=Storage();
    object events=PerformanceEvents();
    return new {owner=owner,capturedAt=At(DateTime.UtcNow),elevated=new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator),epoch=epoch,werArchive=werArchive,werQueue=werQueue,localWerArchive=localWerArchive,localWerQueue=localWerQueue,appDumps=appDumps,liveDumps=liveDumps,smart=smart,storage=storage,performance=events,collectionIndependent=true,dumpContentRead=false};
  }
}

/// <summary>Fixed publisher state: latest complete snapshot only.</summary>
internal sealed class ReaderOutputPump : IDisposable
{
  private readonly Thread worker;
  private readonly Action<byte[]> write;
  private readonly Func<double> epoch;
  private readonly object gate = new object();
  /// <summary>
  /// The single slot: holds at most one unwritten sample, and Submit overwrites it.
  /// </summary>
  private Sample pending;
  private bool stopping, busy;
  private Exception fatal;
  private long queued, replaced, completed;
  /// <summary>
  /// started holds raw Stopwatch ticks, not milliseconds; lastMs and maxMs are durations derived
  /// from it.
  /// </summary>
  private double started, lastMs, maxMs;
  /// <summary>
  /// The epoch time when the current write began, or null while idle.
  /// </summary>
  private double? busyAt;
  private readonly ReaderPublicationHealth health=new ReaderPublicationHealth();

  /// <summary>
  /// Starts the worker at once; as a background thread it does not keep the process alive.
  /// </summary>
  internal ReaderOutputPump(Action<byte[]> write, Func<double> epoch)
  {
    if (write == null || epoch == null) throw new ArgumentNullException();
    this.write = write; this.epoch=epoch;
    worker = new Thread(Run) { IsBackground = true, Name = "Thermal output only" };
    worker.Start();
  }

  /// <summary>
  /// Lets the caller's loop notice a fatal write error and exit, with the original exception as the
  /// inner one.
  /// </summary>
  internal void Check()
  {
    lock (gate) { if (fatal != null) throw new InvalidOperationException("Sensor output rejected; reader must exit safely.", fatal); }
  }

  /// <summary>
  /// Three submits while the worker is busy give queued=3 and replaced=2, and only the third sample
  /// gets written.
  /// </summary>
  internal void Submit(byte[] bytes, double at)
  {
    // Snapshots are limited to 1 byte to 2 MiB (2097152 bytes) with a finite timestamp.
    if (bytes == null || bytes.Length == 0 || bytes.Length > 2097152 || double.IsNaN(at) || double.IsInfinity(at))
      throw new ArgumentException("Invalid bounded physical snapshot.");
    // The sample copies the bytes, so the caller may reuse its buffer; the copy is made outside
    // the lock.
    var sample = new Sample(bytes, at);
    lock (gate)
    {
      if (fatal != null) throw new InvalidOperationException("Sensor output rejected; reader must exit safely.", fatal);
      if (stopping) throw new ObjectDisposedException("ReaderOutputPump");
      if (pending != null) replaced++;
      pending = sample;
      queued++;
      // Wakes the worker if it is waiting for a sample.
      Monitor.Pulse(gate);
    }
  }

  private void Run()
  {
    while (true)
    {
      Sample sample;
      lock (gate)
      {
        while (!stopping && pending == null) Monitor.Wait(gate);
        // Stop also clears pending, so the worker exits without writing anything left in the slot.
        if (stopping) break;
        sample = pending; pending = null;
        busy = true; busyAt=epoch(); started = Stopwatch.GetTimestamp();
      }
      try
      {
        // The write runs outside the lock, so Submit can keep replacing the slot during slow
        // output.
        write(sample.Bytes);
        lock(gate){ health.Succeeded(sample.At,epoch()); completed++; }
      }
      catch(ReaderSlotIOException ex)
      {
        // A slot I/O failure is only recorded in health, and the worker keeps running; any other
        // exception becomes fatal and stops the worker.
        lock(gate)health.Failed(ex,epoch());
      }
      catch(Exception ex){lock(gate){fatal=ex;pending=null;stopping=true;}}
      finally
      {
        // Stopwatch ticks are converted to milliseconds; this runs after a failure as well.
        lock(gate){ lastMs=(Stopwatch.GetTimestamp()-started)*1000.0/Stopwatch.Frequency; maxMs=Math.Max(maxMs,lastMs); busy=false; busyAt=null;}
      }
    }
  }

  internal double LastMilliseconds { get { lock(gate) return lastMs; } }
  internal object Health(){lock(gate)return health.Snapshot();}

  /// <summary>
  /// busyElapsedMilliseconds is computed at call time from started, so it grows while a write is
  /// running.
  /// </summary>
  internal object Snapshot()
  {
    lock (gate) return new { mode="LATEST_COMPLETE_SNAPSHOT", capacity=1, pending=pending!=null, busy=busy, busySince=busyAt, busyElapsedMilliseconds=busy?(Stopwatch.GetTimestamp()-started)*1000.0/Stopwatch.Frequency:0,
     queued=queued, replaced=replaced, completed=completed, lastMilliseconds=lastMs, maxMilliseconds=maxMs, fatal=fatal==null?null:fatal.GetType().Name, hardwareQueryBlocked=false, unboundedMemory=false };
  }

  /// <summary>
  /// Returns whether the worker exited within the timeout; a write already in progress is not
  /// interrupted.
  /// </summary>
  internal bool Stop(int timeout)
  {
    lock (gate) { stopping = true; pending = null; Monitor.PulseAll(gate); }
    return worker.Join(timeout);
  }

  public void Dispose() { Stop(2000); }

  private sealed class Sample
  {
    internal readonly byte[] Bytes;
    internal readonly double At;
    /// <summary>
    /// Clones the buffer so later changes by the caller cannot alter a queued snapshot.
    /// </summary>
    internal Sample(byte[] bytes, double at) { Bytes = (byte[])bytes.Clone(); At = at; }
  }
}
