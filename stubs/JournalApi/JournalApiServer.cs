// Stand-in for the journal API server: not the real service. It answers the five endpoints the
// plug-in's transport calls, on HttpListener bound to 127.0.0.1, with sign-in data read from a JSON
// file and everything else kept in memory. Every user is unpaid (403 PRO_REQUIRED) until a test's
// own call to GrantPro marks that email as PRO; no option, setting or file can do that.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObriZa.JournalApi;

public sealed class JournalApiServer : IDisposable
{
    public sealed class Execution
    {
        public string AccountId, SourceExecutionId, Symbol, Side, Fields;
        public DateTime ExecutedAt;
        public decimal Quantity, Price;
        public long Order;
    }

    public sealed class Annotation { public string AnnotationId, TradeId, SourceExecutionId, Title, Text, BodyHash; }

    private sealed class User { public string Email, Secret; public Dictionary<string, string> Accounts; }

    private sealed class Import
    {
        public string OperationId, AccountId, Status, BodyHash;
        public long? DataVersion;
        public List<Execution> Records;
    }

    private static readonly string[] RecordFields = { "source_sequence", "source_execution_id", "symbol", "asset_type", "contract_mode", "currency", "side", "executed_at", "quantity", "price", "commission", "fees" };
    private readonly object gate = new object();
    private readonly HttpListener listener = new HttpListener();
    private readonly Thread thread;
    private readonly List<User> users = new List<User>();
    private readonly HashSet<string> supportedAssetTypes;
    private readonly HashSet<string> proEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Import> importsByKey = new Dictionary<string, Import>(StringComparer.Ordinal);
    private readonly Dictionary<string, Import> importsById = new Dictionary<string, Import>(StringComparer.Ordinal);
    private readonly List<Execution> executions = new List<Execution>();
    private readonly Dictionary<string, Annotation> annotationsByKey = new Dictionary<string, Annotation>(StringComparer.Ordinal);
    private readonly Dictionary<string, long> dataVersions = new Dictionary<string, long>(StringComparer.Ordinal);
    private long executionOrder;

    public int Port { get; }
    public string Origin => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);
    public Action<string> Log { get; set; }

    /// <summary>Starts on 127.0.0.1 at the given port, or at a free one when the port is 0.</summary>
    public JournalApiServer(string usersFile, int port = 0)
    {
        using (var document = JsonDocument.Parse(File.ReadAllText(usersFile)))
        {
            foreach (var user in document.RootElement.GetProperty("users").EnumerateArray())
                users.Add(new User
                {
                    Email = user.GetProperty("email").GetString(), Secret = user.GetProperty("secret").GetString(),
                    Accounts = user.GetProperty("accounts").EnumerateArray().ToDictionary(a => a.GetProperty("account_id").GetString(), a => a.GetProperty("name").GetString())
                });
            supportedAssetTypes = document.RootElement.GetProperty("supported_asset_types").EnumerateArray().Select(t => t.GetString()).ToHashSet(StringComparer.Ordinal);
        }
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        }
        Port = port;
        listener.Prefixes.Add(Origin + "/");
        listener.Start();
        thread = new Thread(Serve) { IsBackground = true, Name = "Journal API stand-in" };
        thread.Start();
    }

    /// <summary>Marks an email as a PRO subscriber. Only a test's own call does this.</summary>
    public void GrantPro(string email) { lock (gate) proEmails.Add(email); }

    public Execution[] Executions { get { lock (gate) return executions.ToArray(); } }
    public Annotation[] Annotations { get { lock (gate) return annotationsByKey.Values.ToArray(); } }

    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port < 1 || port > 65535)
        {
            Console.Error.WriteLine("usage: JournalApi <port> [users.json]");
            return 2;
        }
        var file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "users.json");
        var stopped = new ManualResetEvent(false);
        using var server = new JournalApiServer(file, port) { Log = line => Console.WriteLine(line) };
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.Set();
        Console.WriteLine("Journal API stand-in listening on " + server.Origin + " (sign-in data: " + file + "; every user is unpaid)");
        stopped.WaitOne();
        return 0;
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
        thread.Join(5000);
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch { return; }
            int status; string body; var notes = new List<string>();
            try
            {
                string requestBody;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) requestBody = reader.ReadToEnd();
                lock (gate) (status, body) = Handle(context.Request, requestBody, notes);
            }
            catch (Exception) { (status, body) = Error(500, "UNAVAILABLE"); }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { }
            Log?.Invoke(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + status.ToString(CultureInfo.InvariantCulture));
            foreach (var note in notes) Log?.Invoke("  " + note);
        }
    }

    private (int, string) Handle(HttpListenerRequest request, string requestBody, List<string> notes)
    {
        var path = request.Url.AbsolutePath;
        var user = SignIn(request.Headers["Authorization"]);
        // Order of checks: credentials, subscription, account header, then the body.
        if (user == null) return Error(401, "NOT_AUTHORIZED");
        if (!proEmails.Contains(user.Email)) return Error(403, "PRO_REQUIRED");
        if (request.Headers["X-ObriZa-Connector"] != "atas") return Error(400, "INVALID_SYNC_CONNECTOR");
        if (request.HttpMethod == "POST" && path == "/api/v2/journal/accounts")
            return (200, new JsonObject
            {
                ["accounts"] = new JsonArray(user.Accounts.Select(a => (JsonNode)new JsonObject { ["account_id"] = a.Key, ["name"] = a.Value }).ToArray()),
                ["supported_asset_types"] = new JsonArray(supportedAssetTypes.Select(t => (JsonNode)t).ToArray())
            }.ToJsonString());
        var account = request.Headers["X-ObriZa-Account"];
        if (account == null || !user.Accounts.ContainsKey(account)) return Error(403, "ACCOUNT_MISMATCH");
        var instance = request.Headers["X-ObriZa-Client-Instance"];
        if (!IsUuid(instance)) return Error(400, "INVALID_SYNC_IDENTITY");
        if (request.HttpMethod == "GET" && path.StartsWith("/api/v2/journal/execution-imports/", StringComparison.Ordinal))
            return Poll(account, path.Substring(path.LastIndexOf('/') + 1), notes);
        if (request.HttpMethod != "POST") return Error(404, "NOT_FOUND");
        JsonObject body;
        try { body = JsonNode.Parse(requestBody) as JsonObject; } catch (JsonException) { body = null; }
        if (body == null) return Error(400, "INVALID_JSON");
        var key = request.Headers["Idempotency-Key"];
        switch (path)
        {
            case "/api/v2/journal/execution-batches": return Submit(account, instance, key, requestBody, body);
            case "/api/v2/journal/execution-targets": return Targets(account, body);
            case "/api/v2/journal/trade-annotations": return Annotate(account, key, requestBody, body, notes);
            default: return Error(404, "NOT_FOUND");
        }
    }

    private User SignIn(string header)
    {
        if (header == null || !header.StartsWith("Basic ", StringComparison.Ordinal)) return null;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))); } catch (FormatException) { return null; }
        var colon = pair.IndexOf(':');
        if (colon < 0) return null;
        var email = pair.Substring(0, colon); var secret = pair.Substring(colon + 1);
        return users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) && u.Secret == secret);
    }

    private (int, string) Submit(string account, string instance, string key, string requestBody, JsonObject body)
    {
        if (!IsUuid(key)) return Error(400, "INVALID_IDEMPOTENCY_KEY");
        var hash = Hash(requestBody);
        if (importsByKey.TryGetValue(account + "/" + key, out var known))
            return known.BodyHash == hash ? (202, Receipt(known)) : Error(409, "IDEMPOTENCY_CONFLICT");
        if (Number(body["schema_version"]) != 1) return Error(400, "UNSUPPORTED_SCHEMA_VERSION");
        if (Text(body["client_instance_id"]) != instance) return Error(400, "INVALID_SYNC_IDENTITY");
        if (string.IsNullOrEmpty(Text(body["native_account"])) || string.IsNullOrEmpty(Text(body["capture_contract"]))) return Error(400, "INVALID_FIELDS");
        if (body["records"] is not JsonArray records || records.Count == 0 || records.Count > 1000) return Error(400, "INVALID_EXECUTION_COUNT");
        var accepted = new List<Execution>();
        foreach (var node in records)
        {
            var (code, execution) = ReadRecord(node as JsonObject);
            if (code != null) return Error(400, code);
            if (accepted.Any(e => e.SourceExecutionId == execution.SourceExecutionId)) return Error(400, "DUPLICATE_SOURCE_EXECUTION_ID");
            var stored = executions.FirstOrDefault(e => e.AccountId == account && e.SourceExecutionId == execution.SourceExecutionId) ??
                importsById.Values.Where(i => i.AccountId == account && i.Status != "applied").SelectMany(i => i.Records).FirstOrDefault(e => e.SourceExecutionId == execution.SourceExecutionId);
            // A known execution with the same fields is absorbed; with other fields it conflicts.
            if (stored != null && stored.Fields != execution.Fields) return Error(409, "SOURCE_EXECUTION_CONFLICT");
            execution.AccountId = account;
            accepted.Add(execution);
        }
        var import = new Import { OperationId = Guid.NewGuid().ToString("D"), AccountId = account, Status = "accepted", BodyHash = hash, Records = accepted };
        importsByKey.Add(account + "/" + key, import);
        importsById.Add(import.OperationId, import);
        return (202, Receipt(import));
    }

    private static (string, Execution) ReadRecord(JsonObject record)
    {
        if (record == null || record.Count != RecordFields.Length || RecordFields.Any(f => !record.ContainsKey(f))) return ("INVALID_FIELDS", null);
        if (!(Number(record["source_sequence"]) >= 1)) return ("INVALID_SOURCE_SEQUENCE", null);
        var id = Text(record["source_execution_id"]);
        if (id == null || !Regex.IsMatch(id, "^atas-[0-9a-f]{64}$")) return ("INVALID_SOURCE_EXECUTION_ID", null);
        var symbol = Text(record["symbol"]);
        if (string.IsNullOrWhiteSpace(symbol) || symbol.Length > 64) return ("INVALID_SYMBOL", null);
        var assetType = Text(record["asset_type"]);
        if (assetType is not ("stock" or "future" or "cryptocurrency")) return ("UNSUPPORTED_ASSET_TYPE", null);
        var mode = record["contract_mode"];
        if (mode != null && !(Text(mode) == "continuous" && assetType == "future")) return ("UNSUPPORTED_MODE", null);
        if (Text(record["currency"]) != "USD") return ("UNSUPPORTED_CURRENCY", null);
        var side = Text(record["side"]);
        if (side is not ("buy" or "sell")) return ("INVALID_SIDE", null);
        if (!DateTime.TryParseExact(Text(record["executed_at"]), "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var executedAt)) return ("INVALID_TIMESTAMP", null);
        var numbers = new decimal[4];
        var names = new[] { "quantity", "price", "commission", "fees" };
        for (var i = 0; i < 4; i++)
        {
            var text = Text(record[names[i]]);
            if (text == null || !Regex.IsMatch(text, @"^-?[0-9]{1,20}(\.[0-9]{1,12})?$") || !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out numbers[i]))
                return ("INVALID_DECIMAL", null);
        }
        if (numbers[0] <= 0 || numbers[2] < 0 || numbers[3] < 0) return ("VALUE_OUT_OF_RANGE", null);
        if (assetType == "future" && decimal.Truncate(numbers[0]) != numbers[0]) return ("INVALID_FUTURES_QUANTITY", null);
        var fields = string.Join("\n", RecordFields.Skip(1).Select(f => record[f]?.ToJsonString() ?? "null"));
        return (null, new Execution { SourceExecutionId = id, Symbol = symbol, Side = side, ExecutedAt = executedAt, Quantity = numbers[0], Price = numbers[1], Fields = fields });
    }

    private (int, string) Poll(string account, string operationId, List<string> notes)
    {
        if (!importsById.TryGetValue(operationId, out var import) || import.AccountId != account) return Error(404, "NOT_FOUND");
        // An import is applied when it is first polled.
        if (import.Status == "accepted")
        {
            foreach (var execution in import.Records)
            {
                if (executions.Any(e => e.AccountId == account && e.SourceExecutionId == execution.SourceExecutionId)) continue;
                execution.Order = ++executionOrder;
                executions.Add(execution);
                notes.Add("execution " + execution.SourceExecutionId + " " + execution.Side + " " + execution.Quantity.ToString(CultureInfo.InvariantCulture) + " @ " + execution.Price.ToString(CultureInfo.InvariantCulture));
            }
            dataVersions[account] = (dataVersions.TryGetValue(account, out var version) ? version : 0) + 1;
            import.Status = "applied";
            import.DataVersion = dataVersions[account];
        }
        return (200, Receipt(import));
    }

    private (int, string) Targets(string account, JsonObject body)
    {
        var id = Text(body["source_execution_id"]);
        if (id == null || body.Count != 1) return Error(400, "INVALID_FIELDS");
        var trades = Trades(account).Where(t => t.Value.Any(e => e.SourceExecutionId == id)).Select(t => (JsonNode)new JsonObject { ["trade_id"] = t.Key });
        return (200, new JsonObject { ["trades"] = new JsonArray(trades.ToArray()) }.ToJsonString());
    }

    private (int, string) Annotate(string account, string key, string requestBody, JsonObject body, List<string> notes)
    {
        if (!IsUuid(key)) return Error(400, "INVALID_IDEMPOTENCY_KEY");
        var hash = Hash(requestBody);
        if (annotationsByKey.TryGetValue(account + "/" + key, out var known))
            return known.BodyHash == hash ? (201, AnnotationBody(known)) : Error(409, "IDEMPOTENCY_CONFLICT");
        string tradeId = Text(body["trade_id"]), executionId = Text(body["source_execution_id"]), title = Text(body["title"]), text = Text(body["text"]);
        if (body.Count != 4 || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(text) || title.Length > 512 || text.Length > 65536) return Error(400, "INVALID_FIELDS");
        if (tradeId == null || !Trades(account).TryGetValue(tradeId, out var trade)) return Error(404, "NOT_FOUND");
        if (!trade.Any(e => e.SourceExecutionId == executionId)) return Error(400, "INVALID_REQUEST");
        var annotation = new Annotation { AnnotationId = Guid.NewGuid().ToString("D"), TradeId = tradeId, SourceExecutionId = executionId, Title = title, Text = text, BodyHash = hash };
        annotationsByKey.Add(account + "/" + key, annotation);
        notes.Add("annotation trade=" + tradeId + " title=" + title);
        return (201, AnnotationBody(annotation));
    }

    /// <summary>
    /// A trade is one account's executions on one symbol from flat to flat, in execution time order;
    /// its id is derived from its first execution, so it stays the same while the trade grows.
    /// </summary>
    private Dictionary<string, List<Execution>> Trades(string account)
    {
        var trades = new Dictionary<string, List<Execution>>(StringComparer.Ordinal);
        foreach (var symbol in executions.Where(e => e.AccountId == account).GroupBy(e => e.Symbol, StringComparer.Ordinal))
        {
            List<Execution> current = null; var position = 0m;
            foreach (var execution in symbol.OrderBy(e => e.ExecutedAt).ThenBy(e => e.Order))
            {
                if (current == null) { current = new List<Execution>(); trades.Add(NameUuid(account + "\n" + execution.SourceExecutionId), current); }
                current.Add(execution);
                position += execution.Side == "buy" ? execution.Quantity : -execution.Quantity;
                if (position == 0) current = null;
            }
        }
        return trades;
    }

    private static string Receipt(Import import) => new JsonObject
    {
        ["operation_id"] = import.OperationId, ["status"] = import.Status, ["account_id"] = import.AccountId, ["target"] = "journal",
        ["record_count"] = import.Records.Count, ["data_version"] = import.DataVersion
    }.ToJsonString();

    private static string AnnotationBody(Annotation annotation) => new JsonObject { ["annotation_id"] = annotation.AnnotationId, ["trade_id"] = annotation.TradeId }.ToJsonString();
    private static (int, string) Error(int status, string code) => (status, "{\"error\":{\"code\":\"" + code + "\"}}");
    private static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    private static long? Number(JsonNode node) => node is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;
    private static bool IsUuid(string value) => Guid.TryParse(value, out var id) && id != Guid.Empty && id.ToString("D") == value;
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string NameUuid(string name)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(name)).Take(16).ToArray();
        bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50); bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes).ToString("D");
    }
}
