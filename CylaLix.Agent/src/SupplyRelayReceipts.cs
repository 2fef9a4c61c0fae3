/*
 * Records each relay take request as two JSON files named by request id: an intent written before
 * the native transfer and a terminal written after it. Execute checks the admission window and
 * runs prepare outside the lease. It writes and reads back the intent under the lease, calls
 * invoke outside it, then writes the terminal under the lease and answers with what ReadLocked
 * reads back. Read and duplicate calls go through ReadLocked. Any failure ends in Unknown's
 * unresolved response rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Crash-safe two-record contract receipt for one request id. The intent
    /// contains the exact planned lines and stays present for any request that
    /// may have mutated native state. Prepare, native mutation and all response
    /// conversions run while the file lease is released; final terminal
    /// publication and loser reads use the lease so duplicates cannot observe
    /// an in-progress writer.
    /// Linked paths are refused, newly created parent directories are
    /// synchronized to stable storage, and receipt bytes are data-flushed
    /// before the root directory is synchronized. Unreadable, torn or oversized
    /// records are preserved and duplicates remain unresolved.
    /// </summary>
    internal sealed class SupplyRelayReceipts
    {
        /// <summary>
        /// 512 KiB (524288 bytes) caps each record on write and on read, and is the per-record
        /// space the capacity check reserves.
        /// </summary>
        internal const int MaxRecordBytes = 512 * 1024;
        private readonly string _root;
        private readonly string _authority;
        private readonly int _maxOperations;
        private readonly long _maxBytes;

        /// <summary>
        /// The authority is stored hashed in every record; records with a different hash read as
        /// absent. The default byte budget is 128 MiB.
        /// </summary>
        internal SupplyRelayReceipts(string root, string authority, int maxOperations = 1024, long maxBytes = 128L*1_048_576L)
        {
            _root=Path.GetFullPath(root); _authority=SupplyRelayOperation.Hash(authority);
            _maxOperations=maxOperations; _maxBytes=maxBytes;
        }

        internal SupplyRelayTakeResponse Execute(SupplyRelayTakeRequest supplied,
            Func<SupplyRelayTakeRequest,SupplyRelayPreparation> prepare,
            Func<SupplyRelayTakeRequest,SupplyRelayPlan,SupplyRelayTakeResponse> invoke)
        {
            if(!SupplyRelayOperation.Valid(supplied))
                return Unknown(supplied,"relay_receipt_request_invalid");
            // Works on a JSON round-tripped copy of the request, so what is fingerprinted and
            // stored is the serialized form.
            var request=JsonConvert.DeserializeObject<SupplyRelayTakeRequest>(JsonConvert.SerializeObject(supplied))!;
            try
            {
                // A duplicate returns the stored outcome. If only the intent exists, it returns
                // relay_outcome_unconfirmed instead of running again.
                using(Lease())
                    if(Exists(Intent(request))||Exists(Terminal(request)))return ReadLocked(request);
                // NotAfterUtc must not have passed and must be at most two minutes ahead; at
                // 12:00:00 a value of 12:03:00 is refused.
                if(DateTime.UtcNow>request.NotAfterUtc||request.NotAfterUtc>DateTime.UtcNow.AddMinutes(2))
                    return Unknown(request,"relay_admission_expired");
                var preparation=prepare(request);
                if(!ValidPlan(preparation.Plan,request))
                    return Unknown(request,"relay_source_plan_invalid");
                var intentBody=Document(request,preparation.Plan,null);
                using(Lease())
                {
                    // Checked again because another writer may have recorded this id while the
                    // lease was released during prepare.
                    if(Exists(Intent(request))||Exists(Terminal(request)))return ReadLocked(request);
                    // With the default 1024 operations, at most 3074 names are read and 3073 or
                    // more counts as full. The byte check reserves MaxRecordBytes for each intent
                    // still lacking a terminal, plus two for this request.
                    var names=Directory.EnumerateFiles(_root).Take(_maxOperations*3+2).ToArray();
                    long bytes=0;foreach(var f in names)
                    {
                        NoLink(f);bytes+=new FileInfo(f).Length;
                    }
                    var intents=names.Where(f=>f.EndsWith(".intent.json",StringComparison.Ordinal)).ToArray();
                    var incomplete=intents.Count(f=>!names.Contains(f.Replace(".intent.json",".terminal.json")));
                    if(names.Length>=_maxOperations*3+1||
                       intents.Length>=_maxOperations||
                       bytes+(long)(incomplete+2)*MaxRecordBytes>_maxBytes)
                        return Unknown(request,"relay_receipt_store_full");
                    // The intent is read back before invoke runs, so native state is never changed
                    // without a confirmed intent on disk.
                    WriteImmutable(Intent(request),intentBody);
                    if(ReadRecord(Intent(request),request)==null)return Unknown(request,"relay_intent_unconfirmed");
                }
                SupplyRelayTakeResponse response;try{
                    // A null plan means prepare already produced the answer and invoke is skipped.
                    // An exception from invoke becomes an unresolved-outcome response that is
                    // stamped and checked like any other.
                    response=preparation.Plan==null?preparation.Response!:invoke(request,preparation.Plan);
                }catch{response=Unknown(request,"relay_native_outcome_unconfirmed");}
                // Identity fields are overwritten from the request, so whatever invoke set there
                // is ignored.
                response.RequestId=request.RequestId;
                response.RequestFingerprint=SupplyRelayOperation.Fingerprint(request);
                response.Requested=request.Lines.Sum(l=>l.Quantity);
                response.ReceiptState="terminal";
                // A response that fails validation gets no terminal; the intent stays, and later
                // reads report the outcome as unconfirmed.
                if(!ValidResponse(response,request))return Unknown(request,"relay_native_receipt_invalid");
                {using(Lease())
                {
                    // The result comes from ReadLocked, so the caller gets exactly what a later
                    // duplicate would read.
                    WriteImmutable(Terminal(request),Document(request,preparation.Plan,response));
                    return ReadLocked(request);
                }}
            }catch{return Unknown(request,"relay_receipt_store_unavailable");}
        }

        internal SupplyRelayTakeResponse Read(SupplyRelayTakeRequest request)
        {
            if(!SupplyRelayOperation.Valid(request))return Unknown(request,"relay_receipt_request_invalid");
            try{using(Lease())return ReadLocked(request);}
            catch{return Unknown(request,"relay_receipt_store_unavailable");}
        }

        /// <summary>
        /// Both records must parse and verify, and their plans must be deep-equal; otherwise the
        /// outcome is reported as unresolved.
        /// </summary>
        private SupplyRelayTakeResponse ReadLocked(SupplyRelayTakeRequest request)
        {
            var intent=ReadRecord(Intent(request),request);
            if(intent==null)return Unknown(request,"relay_intent_missing_or_conflicting");
            var terminal=ReadRecord(Terminal(request),request);
            if(terminal==null||!JToken.DeepEquals(intent["plan"],terminal["plan"]))
                return Unknown(request,"relay_outcome_unconfirmed");
            try
            {
                var response=terminal["response"]?.ToObject<SupplyRelayTakeResponse>();
                return response!=null&&ValidResponse(response,request)?response
                    :Unknown(request,"relay_terminal_invalid");
            }
            catch{return Unknown(request,"relay_terminal_invalid");}
        }

        /// <summary>
        /// Example: request lines of 3 and 2 make Requested 5. An Ok response then needs Moved 5,
        /// no error and no source uncertainty. A failure needs a non-blank error.
        /// </summary>
        internal static bool ValidResponse(SupplyRelayTakeResponse response,SupplyRelayTakeRequest request)
        {
            if(response.RequestId!=request.RequestId||
               response.RequestFingerprint!=SupplyRelayOperation.Fingerprint(request)||
               response.ReceiptState!="terminal")return false;
            var requested=request.Lines.Sum(l=>l.Quantity);
            if(response.Requested!=requested||response.Moved<0||response.Moved>response.Requested)return false;
            if(response.DeliveredLines<0||response.DeliveredLines>request.Lines.Length)return false;
            if(response.Ok&&(response.Moved!=response.Requested||response.SourceUncertain||
                             !string.IsNullOrEmpty(response.Error)))return false;
            if(!response.Ok&&string.IsNullOrWhiteSpace(response.Error))return false;
            // Any moved quantity, or source uncertainty, requires SourceCommitted to be true.
            if(response.Moved>0&&!response.SourceCommitted)return false;
            return !response.SourceUncertain||response.SourceCommitted;
        }

        /// <summary>
        /// A null plan passes. Otherwise lines match the request by position: same coordinates,
        /// slot and item; a quantity of at least 1, not above the requested quantity or
        /// OriginalCount; and a non-empty ExactBlob of at most 262144 characters.
        /// </summary>
        private static bool ValidPlan(SupplyRelayPlan? plan,SupplyRelayTakeRequest request)
        {
            if(plan==null)return true;
            return plan.Lines.Length==request.Lines.Length&&
                plan.Lines.Select((l,i)=>new{l,r=request.Lines[i]}).All(p=>
                    p.l.X==p.r.X&&p.l.Y==p.r.Y&&p.l.Z==p.r.Z&&p.l.Slot==p.r.Slot&&
                    p.l.ItemName==p.r.ItemName&&p.l.OriginalCount>=p.l.Quantity&&
                    p.l.Quantity>0&&p.l.Quantity<=p.r.Quantity&&
                    !string.IsNullOrEmpty(p.l.ExactBlob)&&p.l.ExactBlob.Length<=256*1024);
        }

        /// <summary>
        /// The intent and the terminal are built here; only plan, response and createdAtUtc can
        /// differ between them.
        /// </summary>
        private JObject Document(SupplyRelayTakeRequest request,SupplyRelayPlan? plan,
            SupplyRelayTakeResponse? response)
        {
            var body=new JObject
            {
                ["schemaVersion"]=1,
                ["authority"]=_authority,
                ["request"]=JObject.FromObject(request),
                ["fingerprint"]=SupplyRelayOperation.Fingerprint(request),
                ["createdAtUtc"]=DateTime.UtcNow.ToString("O"),
                ["plan"]=plan==null?JValue.CreateNull():JObject.FromObject(plan),
                ["response"]=response==null?JValue.CreateNull():JObject.FromObject(response)
            };
            // The hash covers the compact text without the integrity field, which is added last;
            // ReadRecord removes it and rehashes to compare.
            body["integrity"]=SupplyRelayOperation.Hash(body.ToString(Formatting.None));
            return body;
        }

        private JObject? ReadRecord(string path,SupplyRelayTakeRequest request)
        {
            try
            {
                NoLink(path);
                var info=new FileInfo(path);
                if(!info.Exists||info.Length==0||info.Length>MaxRecordBytes)return null;
                // Dates stay as strings so the rehashed text matches the written text. Duplicate
                // property names and nesting deeper than 24 are rejected.
                using(var reader=new StringReader(File.ReadAllText(path,Encoding.UTF8)))
                using(var json=new JsonTextReader(reader){DateParseHandling=DateParseHandling.None,MaxDepth=24})
                {
                    var body=JObject.Load(json,new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error
                    });
                    // A successful further read means trailing content after the object, so the
                    // record is rejected.
                    if(json.Read()||body.Value<int>("schemaVersion")!=1||
                       body.Value<string>("authority")!=_authority||
                       body.Value<string>("fingerprint")!=SupplyRelayOperation.Fingerprint(request))return null;
                    var expected=body.Value<string>("integrity");
                    body.Remove("integrity");
                    if(expected!=SupplyRelayOperation.Hash(body.ToString(Formatting.None)))return null;
                    // The embedded request must itself be valid and have the same fingerprint, not
                    // just the fingerprint field.
                    var candidate=body["request"]?.ToObject<SupplyRelayTakeRequest>();
                    return candidate!=null&&SupplyRelayOperation.Valid(candidate)&&
                        SupplyRelayOperation.Fingerprint(candidate)==SupplyRelayOperation.Fingerprint(request)?body:null;
                }
            }
            catch{return null;}
        }

        /// <summary>
        /// Refuses a linked root or any linked ancestor. It creates missing directories, flushing
        /// each created directory's parent, and then opens writer.lock exclusively. An IOException
        /// is retried 100 times at 10 ms intervals before it escapes. Disposing the returned stream
        /// releases the lease.
        /// </summary>
        private FileStream Lease()
        {
            for(var directory=new DirectoryInfo(_root);directory!=null;directory=directory.Parent)
                NoLink(directory.FullName);
            var createdParents=new List<string>();
            for(var probe=new DirectoryInfo(_root);probe!=null&&!probe.Exists;probe=probe.Parent)
                if(probe.Parent!=null)createdParents.Add(probe.Parent.FullName);
            Directory.CreateDirectory(_root);
            foreach(var parent in createdParents)
                using(var durable=NativeFileDirectory.OpenRoot(parent))
                    durable.FlushDirectory();
            var path=Path.Combine(_root,"writer.lock");
            NoLink(path);
            for(var attempt=0;;attempt++)
            {
                try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
                catch(IOException) when(attempt<100){System.Threading.Thread.Sleep(10);NoLink(path);}
            }
        }

        private string Intent(SupplyRelayTakeRequest r)=>Path.Combine(_root,r.RequestId+".intent.json");
        private string Terminal(SupplyRelayTakeRequest r)=>Path.Combine(_root,r.RequestId+".terminal.json");

        /// <summary>
        /// A directory with the record's name also counts, so it blocks a new run for that id.
        /// </summary>
        private static bool Exists(string path){NoLink(path);return File.Exists(path)||Directory.Exists(path);}

        private static void NoLink(string path)
        {
            // A path that does not exist passes; only an existing reparse point is refused.
            try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked relay journal refused.");}
            catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
        }

        private static void WriteImmutable(string path,JObject bodyValue)
        {
            var body=Encoding.UTF8.GetBytes(bodyValue.ToString(Formatting.None));
            // The size is checked before the file is opened, so an oversized record leaves no file
            // behind.
            if(body.Length>MaxRecordBytes)throw new IOException("Relay receipt exceeds the record limit.");
            NoLink(path);
            using(var root=NativeFileDirectory.OpenRoot(Path.GetDirectoryName(path)!))
            using(var stream=root.OpenFile(Path.GetFileName(path),true,true))
            {
                stream.Write(body,0,body.Length);
                // The data is flushed to disk before the directory entry is flushed.
                stream.Flush(true);
                root.FlushDirectory();
            }
        }

        /// <summary>
        /// A null RequestId becomes an empty string. Both source flags are true, so this response
        /// passes ValidResponse's last two checks once Execute restamps it as terminal.
        /// </summary>
        internal static SupplyRelayTakeResponse Unknown(SupplyRelayTakeRequest r,string error)=>
            new SupplyRelayTakeResponse{RequestId=r.RequestId??"",
                RequestFingerprint=SupplyRelayOperation.Fingerprint(r),
                ReceiptState="unresolved",SourceUncertain=true,SourceCommitted=true,Error=error,
                InventoryCapacity=-1,DeliveryPath="inventory-or-ground",
                Message="The transfer outcome is unconfirmed. Check this request again; do not submit it as a new transfer."};
    }
}
