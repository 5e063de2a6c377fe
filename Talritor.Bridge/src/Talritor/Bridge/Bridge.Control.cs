/*
 * Keeps three pieces of bridge control state. ApprovalInbox holds pending approval requests, keyed
 * by their JSON id, until they are resolved, and builds the reply for a decision. BiometricProof
 * checks a proof over a text: it either hands the proof to Crypto.Verify or validates a WebAuthn
 * assertion whose challenge is derived from that text. ConversationOrder saves per-thread pin and
 * activity state to a JSON file. It uses that state to annotate and sort thread lists fetched
 * through a caller-supplied callback, and on a first-page request it pulls pinned threads in from
 * later pages.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace Talritor.Bridge;

/// <summary>
/// ExpiresAt is in the units of the inbox clock.
/// </summary>
public sealed record ApprovalPrompt(string RequestId,JsonElement Request,long ExpiresAt);

public sealed class ApprovalInbox(Func<long>? clock=null)
{
    public const string McpElicitationMethod="mcpServer/elicitation/request";
    private readonly ConcurrentDictionary<string,ApprovalPrompt> pending=new();
    /// <summary>
    /// Uses the injected clock when one is given, otherwise Crypto.Now.
    /// </summary>
    public long Now=>clock?.Invoke()??Crypto.Now;

    /// <summary>
    /// Every condition must hold. ReadString yields null for a missing or non-string field, so an
    /// absent field makes this false instead of throwing.
    /// </summary>
    public static bool IsPhoneToolApproval(JsonElement request)=>
        ReadString(request,"method")==McpElicitationMethod&&
        request.TryGetProperty("params",out var parameters)&&
        ReadString(parameters,"serverName")=="talritor_phone"&&
        ReadString(parameters,"mode")=="form"&&
        parameters.TryGetProperty("_meta",out var meta)&&
        ReadString(meta,"codex_approval_kind")=="mcp_tool_call"&&
        ReadString(meta,"tool_name")=="phone_tool";

    /// <summary>
    /// For elicitation requests, only the exact decision "accept" accepts, with empty content; any
    /// other value, such as "cancel", declines with null content. Other methods get the decision
    /// echoed unchanged.
    /// </summary>
    public static object ResponseFor(JsonElement request,string decision)=>ReadString(request,"method")==McpElicitationMethod
        ? decision=="accept"
            ? new{action="accept",content=new Dictionary<string,object?>()}
            : new{action="decline",content=null as object}
        : new{decision};

    /// <summary>
    /// Returns null when the element is not an object, or when the property is missing or not a
    /// string, including a JSON null.
    /// </summary>
    private static string? ReadString(JsonElement element,string property)=>
        element.ValueKind==JsonValueKind.Object&&element.TryGetProperty(property,out var text)&&text.ValueKind==JsonValueKind.String
            ? text.GetString()
            : null;

    public ApprovalPrompt Add(JsonElement request)
    {
        // The key is the raw JSON of id, so numeric 7 and string "7" are different keys. A missing
        // id throws. Clone keeps the stored request usable after the caller's document is
        // disposed.
        var prompt=new ApprovalPrompt(request.GetProperty("id").GetRawText(),request.Clone(),Now+180);
        // A duplicate id throws instead of overwriting the earlier prompt.
        if(!pending.TryAdd(prompt.RequestId,prompt))throw new InvalidOperationException("重复的批准请求。");
        return prompt;
    }
    /// <summary>
    /// A prompt whose ExpiresAt equals Now already counts as expired, so with a fixed clock List
    /// and Expired split the pending set without overlap.
    /// </summary>
    public ApprovalPrompt[] List()=>[.. pending.Values.Where(x=>x.ExpiresAt>Now)];
    public ApprovalPrompt[] Expired()=>[.. pending.Values.Where(x=>x.ExpiresAt<=Now)];
    /// <summary>
    /// threadId must match exactly, while a prompt with no turnId string matches any turn of that
    /// thread. Expired prompts are included.
    /// </summary>
    public ApprovalPrompt[] ForTurn(string thread,string turn)=>[.. pending.Values.Where(x=>x.Request.TryGetProperty("params",out var p)&&ReadString(p,"threadId")==thread&&(ReadString(p,"turnId")is null||ReadString(p,"turnId")==turn))];
    public ApprovalPrompt[] All()=>[.. pending.Values];
    public bool Resolve(string id,out ApprovalPrompt prompt)=>pending.TryRemove(id,out prompt!);
    /// <summary>
    /// Removes only when the stored entry still equals this prompt by record equality, so a newer
    /// prompt later added under the same id stays.
    /// </summary>
    public bool Resolve(ApprovalPrompt prompt)=>((IDictionary<string,ApprovalPrompt>)pending).Remove(new KeyValuePair<string,ApprovalPrompt>(prompt.RequestId,prompt));
}

public static class BiometricProof
{
    public const string RpId="auth.northwind.example";
    public const string Origin="https://auth.northwind.example";
    /// <summary>
    /// Base64url without padding of the SHA-256 of the UTF-8 text, the form a WebAuthn client data
    /// challenge takes.
    /// </summary>
    public static string Challenge(string text)=>Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text))).TrimEnd('=').Replace('+','-').Replace('/','_');
    public static bool Verify(string publicKey,string text,string proof)
    {
        if(!proof.StartsWith("webauthn:",StringComparison.Ordinal))return Crypto.Verify(publicKey,text,proof);
        // Caps the encoded proof before any decoding.
        if(proof.Length>16384)return false;
        try
        {
            // Skips the 9-character prefix; the rest is base64 of a JSON object holding three
            // base64 fields.
            using var document=JsonDocument.Parse(Convert.FromBase64String(proof[9..]));
            var e=document.RootElement;
            var authenticatorData=Convert.FromBase64String(e.GetProperty("authenticatorData").GetString()!);
            var clientData=Convert.FromBase64String(e.GetProperty("clientDataJson").GetString()!);
            var signature=Convert.FromBase64String(e.GetProperty("signature").GetString()!);
            // Authenticator data is a 32-byte RP id hash, a flags byte and a 4-byte counter, hence
            // the 37-byte minimum. Mask 5 requires both user-present (bit 0) and user-verified
            // (bit 2). The hash is compared in fixed time.
            if(authenticatorData.Length<37||authenticatorData.Length>4096||(authenticatorData[32]&5)!=5||!CryptographicOperations.FixedTimeEquals(authenticatorData.AsSpan(0,32),SHA256.HashData(Encoding.UTF8.GetBytes(RpId))))return false;
            using var client=JsonDocument.Parse(clientData);
            var c=client.RootElement;
            // The challenge is recomputed from text, which binds the assertion to that exact text.
            // A non-boolean crossOrigin makes GetBoolean throw, and the catch below turns that
            // into false.
            if(c.GetProperty("type").GetString()!="webauthn.get"||c.GetProperty("challenge").GetString()!=Challenge(text)||c.GetProperty("origin").GetString()!=Origin||(c.TryGetProperty("crossOrigin",out var cross)&&cross.GetBoolean()))return false;
            // WebAuthn signs the authenticator data followed by the SHA-256 of the raw client data
            // bytes.
            var signed=authenticatorData.Concat(SHA256.HashData(clientData)).ToArray();
            using var key=ECDsa.Create();key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey),out _);
            return key.VerifyData(signed,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence);
        }
        catch(Exception exception) when(exception is FormatException or JsonException or CryptographicException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // Input failures of the listed kinds give false; any other exception propagates.
            return false;
        }
    }
}

public sealed record ConversationOrderState(string ThreadId,bool ConnectPinned,long ConnectActivityAt,long ConnectOrderVersion);

public sealed class ConversationOrder
{
    private readonly string file;
    private readonly Func<long> clock;
    private readonly object gate=new();
    private readonly Dictionary<string,ConversationOrderState> rows=new(StringComparer.Ordinal);
    private long version;
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The clock defaults to Unix milliseconds. On load, blank ids are skipped and a later
    /// duplicate id replaces an earlier one. version starts at the highest saved value, so new
    /// versions stay above it.
    /// </summary>
    public ConversationOrder(string file,Func<long>? clock=null)
    {
        this.file=file;
        this.clock=clock??(()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if(File.Exists(file))
        {
            foreach(var row in JsonSerializer.Deserialize<ConversationOrderState[]>(File.ReadAllText(file),Json)??[])
            {
                if(string.IsNullOrWhiteSpace(row.ThreadId))continue;
                rows[row.ThreadId]=row;
                version=Math.Max(version,row.ConnectOrderVersion);
            }
        }
    }
    private static void Validate(string id){if(string.IsNullOrWhiteSpace(id)||id.Length>256)throw new ArgumentException("会话标识无效。");}
    public string[] PinnedIds(){lock(gate)return [.. rows.Values.Where(x=>x.ConnectPinned).Select(x=>x.ThreadId)];}
    public ConversationOrderState Pin(string id,bool pinned)
    {
        // Keeps the last activity time (0 for a new id) and takes a fresh version.
        Validate(id);lock(gate)return Save(new(id,pinned,rows.GetValueOrDefault(id)?.ConnectActivityAt??0,NextVersion()));
    }
    public ConversationOrderState Touch(string id)
    {
        // Keeps the pin flag. Activity never moves backward because the stored time is kept if it
        // is later than the clock.
        Validate(id);lock(gate){var current=rows.GetValueOrDefault(id);return Save(new(id,current?.ConnectPinned??false,Math.Max(current?.ConnectActivityAt??0,clock()),NextVersion()));}
    }
    /// <summary>
    /// Versions strictly increase and track the clock: with version 1000, a clock of 900 gives 1001
    /// and a clock of 5000 gives 5000.
    /// </summary>
    private long NextVersion()=>version=Math.Max(version+1,clock());
    /// <summary>
    /// Callers hold gate. The whole set is written to a temp file that is then moved over the
    /// target. Memory changes only after the move succeeds, so a failed write leaves rows as they
    /// were.
    /// </summary>
    private ConversationOrderState Save(ConversationOrderState row)
    {
        var next=rows.Values.Where(x=>x.ThreadId!=row.ThreadId).Append(row).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temp=file+".tmp";
        File.WriteAllText(temp,JsonSerializer.Serialize(next,Json));
        File.Move(temp,file,true);
        rows[row.ThreadId]=row;
        return row;
    }
    private static long Timestamp(System.Text.Json.Nodes.JsonObject row,string key)
    {
        if(row[key]is not System.Text.Json.Nodes.JsonValue value)return 0;
        var raw=value.TryGetValue<long>(out var number)?number:value.TryGetValue<int>(out var integer)?integer:0;
        // Converts seconds to milliseconds, for example 1_000 gives 1_000_000. The upper bound
        // keeps raw*1000 inside long. Missing, non-integral or non-positive values give 0.
        return raw is <=0 or >= 9_223_372_036_854_775 ? 0 : raw*1000;
    }
    public System.Text.Json.Nodes.JsonObject[] Apply(IEnumerable<System.Text.Json.Nodes.JsonObject> source)
    {
        lock(gate)
        {
            // This local rows shadows the field. Deep clones leave the caller's objects untouched.
            var rows=source.Select(x=>(System.Text.Json.Nodes.JsonObject)x.DeepClone()).ToArray();
            foreach(var row in rows)
            {
                // A missing id becomes "", which no stored row uses, so the row stays unpinned
                // with version 0.
                var id=row["id"]?.GetValue<string>()??"";var state=this.rows.GetValueOrDefault(id);
                row["connectPinned"]=state?.ConnectPinned??false;
                // Example: stored activity 5000 and updatedAt 7 give max(5000, 7000) = 7000.
                row["connectActivityAt"]=Math.Max(state?.ConnectActivityAt??0,Math.Max(Timestamp(row,"recencyAt"),Math.Max(Timestamp(row,"updatedAt"),Timestamp(row,"createdAt"))));
                row["connectOrderVersion"]=state?.ConnectOrderVersion??0;
            }
            // Pinned rows come first, then newest activity, then id in ordinal order to break
            // ties.
            return rows.OrderByDescending(x=>x["connectPinned"]!.GetValue<bool>()).ThenByDescending(x=>x["connectActivityAt"]!.GetValue<long>()).ThenBy(x=>x["id"]?.GetValue<string>(),StringComparer.Ordinal).ToArray();
        }
    }
    public async Task<System.Text.Json.Nodes.JsonObject> List(System.Text.Json.Nodes.JsonObject parameters,Func<System.Text.Json.Nodes.JsonObject,Task<JsonElement>> fetch)
    {
        var result=System.Text.Json.Nodes.JsonNode.Parse((await fetch(parameters)).GetRawText())!.AsObject();
        var data=(result["data"]?.AsArray()??[]).OfType<System.Text.Json.Nodes.JsonObject>().Select(x=>(System.Text.Json.Nodes.JsonObject)x.DeepClone()).ToList();
        // Only a request without a cursor counts as a first page, which pulls in pinned threads
        // missing from it.
        if(parameters["cursor"]is null)
        {
            var missing=PinnedIds().Except(data.Select(x=>x["id"]!.GetValue<string>())).ToHashSet(StringComparer.Ordinal);
            var next=result["nextCursor"]?.GetValue<string>();var seen=new HashSet<string>();
            // Stops when every missing id is found, no next cursor exists, or a cursor repeats.
            while(missing.Count>0&&!string.IsNullOrEmpty(next)&&seen.Add(next))
            {
                var search=(System.Text.Json.Nodes.JsonObject)parameters.DeepClone();search["cursor"]=next;
                var page=await fetch(search);
                // Each missing id is added at most once; rows without a string id are ignored.
                if(page.TryGetProperty("data",out var rows))foreach(var row in rows.EnumerateArray()){var id=row.TryGetProperty("id",out var value)&&value.ValueKind==JsonValueKind.String?value.GetString()!:"";if(missing.Remove(id))data.Add(System.Text.Json.Nodes.JsonNode.Parse(row.GetRawText())!.AsObject());}
                next=page.TryGetProperty("nextCursor",out var token)&&token.ValueKind==JsonValueKind.String?token.GetString():null;
            }
        }
        // Replaces data with the annotated, sorted list, and keeps the other fields of the first
        // response, such as nextCursor.
        result["data"]=new System.Text.Json.Nodes.JsonArray(Apply(data).Select(x=>(System.Text.Json.Nodes.JsonNode)x).ToArray());
        return result;
    }
}
