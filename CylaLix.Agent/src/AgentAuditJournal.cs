/*
 * Keeps a bounded, crash-tolerant disk journal of two kinds of audit event, one JSON file per
 * event, and lets a consumer read batches and acknowledge records to delete them. TryWrite and
 * ExchangeAsync only queue work under _gate and signal _wake. The single RunAsync loop does all
 * file work: it loads, prunes, persists up to 32 queued rows, then answers queued exchanges. Load
 * must succeed before any exchange is queued, and it also takes the exclusive writer.lock handle
 * that RunAsync releases on exit.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CylaLix.Agent
{
 internal sealed class AgentAuditJournal
 {
  /// <summary>
  /// Caps: 4096 files, 128 KiB per record and 32 MiB in total. Persist drops a row that would
  /// exceed any of them.
  /// </summary>
  private const int MaxRecords = 4096, MaxRecordBytes = 128 * 1024; private const long MaxBytes = 32 * 1024 * 1024;
  /// <summary>
  /// Bytes is not serialized. At write time it is the UTF-8 size of the whole row, and after Load
  /// it is the file length. Removals subtract it from _bytes.
  /// </summary>
  private sealed class Stored { public string Authority { get; set; } = ""; public string Fingerprint { get; set; } = ""; public Envelope Event { get; set; } = new Envelope(); [JsonIgnore] public int Bytes { get; set; } }
  private readonly string _root, _authority, _boot;
  private readonly object _gate = new object();
  private readonly Queue<Stored> _pending = new Queue<Stored>();
  private readonly Queue<(AuditJournalRequest, TaskCompletionSource<AuditJournalBatch>)> _requests = new Queue<(AuditJournalRequest, TaskCompletionSource<AuditJournalBatch>)>();
  private readonly Dictionary<string, Stored> _records = new Dictionary<string, Stored>(StringComparer.Ordinal);
  /// <summary>
  /// Capacity 1 with DropWrite makes any number of wake-ups collapse into one pending signal, so
  /// writers never block.
  /// </summary>
  private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
  private long _sequence,_drops,_expired,_errors,_bytes; private int _files; private bool _available; private DateTime _lastPrune, _lastLoadAttempt; private int _readOffset; private FileStream _writerLease;
  /// <summary>
  /// The authority is kept only as its SHA-256 hex, so it can be compared with the 64-character
  /// Authority stored in each file.
  /// </summary>
  internal AgentAuditJournal(string root,string authority,string boot){_root=Path.GetFullPath(root);_authority=Hash(authority);_boot=boot;if(!Guid.TryParseExact(boot,"N",out _))throw new ArgumentException("Boot identity required","boot");}
  /// <summary>
  /// Accepts only the two named events whose payload carries a 32-digit "N" format GUID string as
  /// eventId. The payload is deep-cloned and given a new sequence, after which the fingerprint is
  /// taken over the serialized envelope. A row over 128 KiB, or a queue already holding 128 rows,
  /// counts as a drop and returns false.
  /// </summary>
  internal bool TryWrite(string name,JToken payload){if(name!="container_delta"&&name!="item_provenance")return false;string id=(payload as JObject)?["eventId"]?.Type==JTokenType.String?((JObject)payload).Value<string>("eventId"):null;if(!Guid.TryParseExact(id,"N",out var guid))return false;var row=new Stored{Authority=_authority,Event=new Envelope{Kind=EnvelopeKind.Event,Name=name,Id=guid.ToString("N"),Payload=payload.DeepClone(),EventInfo=new EventContinuityMetadata{BootId=_boot,Lane="audit",Delivery="audit-journal",Sequence=Interlocked.Increment(ref _sequence),CreatedAtUnixMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}; row.Fingerprint=Hash(JsonConvert.SerializeObject(row.Event));row.Bytes=Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(row));lock(_gate){if(row.Bytes>MaxRecordBytes||_pending.Count>=128){_drops++;return false;}_pending.Enqueue(row);}_wake.Writer.TryWrite(true);return true;}
  /// <summary>
  /// Stored counts only rows whose authority matches this instance, while Bytes covers every file
  /// seen, including ones rejected during Load.
  /// </summary>
  internal AuditJournalStatus Status(){lock(_gate)return new AuditJournalStatus{Available=_available,Pending=_pending.Count,Stored=_records.Values.Count(x=>x.Authority==_authority),Bytes=_bytes,AdmissionDrops=_drops,Expired=_expired,StorageErrors=_errors};}
  internal Task<AuditJournalBatch> ExchangeAsync(AuditJournalRequest request)
  {
   // Throws before queuing if there are more than 32 acknowledgments, or if any has a non-"N" GUID
   // id or a fingerprint that is not 64 characters.
   if(request.Acknowledge==null||request.Acknowledge.Length>32||request.Acknowledge.Any(a=>a==null||!Guid.TryParseExact(a.Id,"N",out _)||a.Fingerprint==null||a.Fingerprint.Length!=64))throw new ArgumentException("Invalid bounded audit acknowledgments");
   // While unavailable or with 32 requests queued, it answers at once with status only and still
   // wakes the loop, which may retry Load. Otherwise it queues a JSON round-trip copy of the
   // request, so later changes by the caller do not reach the loop.
   var completion=new TaskCompletionSource<AuditJournalBatch>(TaskCreationOptions.RunContinuationsAsynchronously);lock(_gate){if(!_available||_requests.Count>=32){_wake.Writer.TryWrite(true);return Task.FromResult(new AuditJournalBatch{Status=Status()});}_requests.Enqueue((JsonConvert.DeserializeObject<AuditJournalRequest>(JsonConvert.SerializeObject(request)),completion));}_wake.Writer.TryWrite(true);return completion.Task;
  }
  internal async Task RunAsync(CancellationToken ct)
  {
   // Loads from disk, then retries Load at most once a minute while unavailable. Up to 32 rows are
   // written per pass before all queued requests are answered. If rows remain, the loop re-signals
   // itself instead of waiting for a writer. A failing exchange counts as a storage error and
   // faults only that caller's task.
   try{Load();_wake.Writer.TryWrite(true);while(await _wake.Reader.WaitToReadAsync(ct).ConfigureAwait(false)){while(_wake.Reader.TryRead(out _)){}ct.ThrowIfCancellationRequested();if(!_available&&_lastLoadAttempt<DateTime.UtcNow.AddMinutes(-1))Load();Prune();for(int i=0;i<32;i++){Stored row;lock(_gate){if(_pending.Count==0)break;row=_pending.Dequeue();}Persist(row);}while(true){(AuditJournalRequest request,TaskCompletionSource<AuditJournalBatch> completion)item;lock(_gate){if(_requests.Count==0)break;item=_requests.Dequeue();}try{item.completion.TrySetResult(Exchange(item.request));}catch(Exception ex){lock(_gate)_errors++;item.completion.TrySetException(ex);}}lock(_gate)if(_pending.Count>0)_wake.Writer.TryWrite(true);}}
   catch(OperationCanceledException) when(ct.IsCancellationRequested){}
   finally{lock(_gate){_available=false;_drops+=_pending.Count;_pending.Clear();while(_requests.Count>0)_requests.Dequeue().Item2.TrySetCanceled();}_writerLease?.Dispose();_writerLease=null;}
  }
  private void Load()
  {
   // Refuses the root if it or any ancestor is a reparse point, then holds writer.lock with
   // FileShare.None for as long as the journal is available. Leftover .tmp files with GUID names
   // are deleted and counted as errors. Every .audit.json file adds to _files and _bytes, even
   // when rejected for size, link, invalid content or a name that is not its Id. Expired files are
   // deleted and subtracted again.
   _lastLoadAttempt=DateTime.UtcNow;try{Directory.CreateDirectory(_root);for(var parent=new DirectoryInfo(_root);parent!=null;parent=parent.Parent)if((parent.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked journal path refused");var leasePath=Path.Combine(_root,"writer.lock");if(File.Exists(leasePath)&&(File.GetAttributes(leasePath)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked journal lease refused");_writerLease=new FileStream(leasePath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);foreach(var temp in Directory.EnumerateFiles(_root,"*.audit.json.tmp").Take(MaxRecords)){var name=Path.GetFileName(temp).Replace(".audit.json.tmp","");if(Guid.TryParseExact(name,"N",out _)&&(File.GetAttributes(temp)&FileAttributes.ReparsePoint)==0){File.Delete(temp);lock(_gate)_errors++;}}lock(_gate){_records.Clear();_files=0;_bytes=0;}foreach(var path in Directory.EnumerateFiles(_root,"*.audit.json").Take(MaxRecords+1)){var info=new FileInfo(path);lock(_gate){_files++;_bytes+=info.Length;}if(info.Length>MaxRecordBytes||(info.Attributes&FileAttributes.ReparsePoint)!=0){lock(_gate)_errors++;continue;}try{var row=JsonConvert.DeserializeObject<Stored>(File.ReadAllText(path,Encoding.UTF8));if(row==null||!Valid(row)||Path.GetFileName(path)!=row.Event.Id+".audit.json"){lock(_gate)_errors++;continue;}row.Bytes=(int)info.Length;if(Expired(row)){File.Delete(path);lock(_gate){_files--;_bytes-=row.Bytes;_expired++;}continue;}lock(_gate)_records[row.Event.Id]=row;}catch{lock(_gate)_errors++;}}lock(_gate)_available=true;}catch{_writerLease?.Dispose();_writerLease=null;lock(_gate){_available=false;_errors++;}}
  }
  private void Persist(Stored row)
  {
   // An id already indexed is skipped silently, while an existing file that is not indexed counts
   // as an error. The bytes are written to a CreateNew temp file and flushed to disk before the
   // rename, so a finished .audit.json file is always complete. The finally step removes a temp
   // file left behind by a failure.
   string path;lock(_gate){if(!_available||_files>=MaxRecords||_bytes+row.Bytes>MaxBytes){_drops++;return;}if(_records.ContainsKey(row.Event.Id))return;}path=FilePath(row.Event.Id);var temporary=path+".tmp";try{if(File.Exists(path)){lock(_gate)_errors++;return;}var data=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(row));using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(data,0,data.Length);stream.Flush(true);}File.Move(temporary,path);lock(_gate){_records.Add(row.Event.Id,row);_files++;_bytes+=data.Length;}}catch{lock(_gate){_errors++;_drops++;}}
   finally{try{if(File.Exists(temporary)&&(File.GetAttributes(temporary)&FileAttributes.ReparsePoint)==0)File.Delete(temporary);}catch{lock(_gate)_errors++;}}
  }
  private AuditJournalBatch Exchange(AuditJournalRequest request)
  {
   // An acknowledgment deletes a record only when its id is indexed, its authority is ours and its
   // fingerprint matches. Any other acknowledgment is ignored.
   foreach(var acknowledgment in request.Acknowledge){Stored row;lock(_gate){if(!_records.TryGetValue(acknowledgment.Id,out row)||row.Authority!=_authority||row.Fingerprint!=acknowledgment.Fingerprint)continue;}File.Delete(FilePath(row.Event.Id));lock(_gate){_records.Remove(row.Event.Id);_files--;_bytes-=row.Bytes;}}
   // Live rows are ordered by creation time, then id, and read circularly from _readOffset until
   // 32 records or 256 KiB is reached. With 5 rows, offset 3 and room for 2, it returns rows 3 and
   // 4 and sets the offset to (3+2)%5=0. The offset moves only on requests that acknowledge
   // nothing.
   var records=new List<AuditJournalRecord>();int bytes=0;lock(_gate){var rows=_records.Values.Where(x=>!Expired(x)&&x.Authority==_authority).OrderBy(x=>x.Event.EventInfo.CreatedAtUnixMs).ThenBy(x=>x.Event.Id,StringComparer.Ordinal).ToArray();for(int i=0;i<rows.Length;i++){var row=rows[(_readOffset+i)%rows.Length];if(records.Count>=32||bytes+row.Bytes>256*1024)break;records.Add(new AuditJournalRecord{Fingerprint=row.Fingerprint,Event=JsonConvert.DeserializeObject<Envelope>(JsonConvert.SerializeObject(row.Event))});bytes+=row.Bytes;}if(request.Acknowledge.Length==0)_readOffset=rows.Length==0?0:(_readOffset+records.Count)%rows.Length;}
   return new AuditJournalBatch{Records=records.ToArray(),Status=Status()};
  }
  private void Prune()
  {
   // Runs at most once a minute. The expired set is snapshotted under the lock, then files are
   // deleted outside it. A failed delete leaves the row indexed for the next pass.
   if(_lastPrune>DateTime.UtcNow.AddMinutes(-1))return;_lastPrune=DateTime.UtcNow;Stored[] expired;lock(_gate)expired=_records.Values.Where(Expired).ToArray();foreach(var row in expired){try{File.Delete(FilePath(row.Event.Id));lock(_gate){_records.Remove(row.Event.Id);_files--;_bytes-=row.Bytes;_expired++;}}catch{lock(_gate)_errors++;}}
  }
  private string FilePath(string id)=>Path.Combine(_root,id+".audit.json");
  /// <summary>
  /// Age is taken from CreatedAtUnixMs, so a record lives 24 hours from creation, whatever the file
  /// time says.
  /// </summary>
  private static bool Expired(Stored row)=>row.Event.EventInfo.CreatedAtUnixMs<DateTimeOffset.UtcNow.AddHours(-24).ToUnixTimeMilliseconds();
  /// <summary>
  /// Requires the canonical lowercase "N" id, fixed lane and delivery, a positive sequence, and a
  /// creation time no more than 5 minutes ahead. The fingerprint must also recompute from the
  /// stored envelope.
  /// </summary>
  private static bool Valid(Stored row)=>row.Authority?.Length==64&&row.Fingerprint?.Length==64&&row.Event!=null&&row.Event.Kind==EnvelopeKind.Event&&(row.Event.Name=="container_delta"||row.Event.Name=="item_provenance")&&Guid.TryParseExact(row.Event.Id,"N",out var guid)&&row.Event.Id==guid.ToString("N")&&row.Event.EventInfo!=null&&Guid.TryParseExact(row.Event.EventInfo.BootId,"N",out _)&&row.Event.EventInfo.Lane=="audit"&&row.Event.EventInfo.Delivery=="audit-journal"&&row.Event.EventInfo.Sequence>0&&row.Event.EventInfo.CreatedAtUnixMs>0&&row.Event.EventInfo.CreatedAtUnixMs<=DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds()&&row.Fingerprint==Hash(JsonConvert.SerializeObject(row.Event));
  /// <summary>
  /// Returns SHA-256 of the UTF-8 text as 64 lowercase hex characters, with BitConverter's dashes
  /// removed.
  /// </summary>
  internal static string Hash(string text){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();}
 }
}
