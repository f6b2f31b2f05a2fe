/*
 * Carries out the client side of a journal sync protocol: it fixes which error codes may surface,
 * derives stable identities from a local spool directory, discovers destination accounts and sends
 * a closed set of HTTP requests. A transport with no instance or account can only post account
 * discovery. Fetch validates that reply, and ResolveAccount maps a user selector to one account
 * id. SyncIdentity.Resolve turns that id and the login into a client instance id, and a transport
 * bound to both sends batches, targets, annotations and import polls. Server error bodies are cut
 * down to recognised codes before callers see them.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;

namespace ObriZa.AtasSync {
/// <summary>
/// Holds the closed vocabulary of error codes. LocalCodes are client-side outcome codes, and
/// HTTP_REJECTED and the SYNC_RESPONSE_* codes are set in this file. ServerCodes are the only codes
/// a server body may pass through.
/// </summary>
public static class SyncProtocolError {
  /// <summary>
  /// Caps error bodies both here and in SyncBasicTransport.Read, which stops reading a rejected
  /// response past this many bytes.
  /// </summary>
  public const int MaximumErrorBytes = 8192;
  static readonly HashSet<string> LocalCodes = new HashSet<string>(new [] { "HTTP_REJECTED","SYNC_RESPONSE_TOO_LARGE","SYNC_RESPONSE_ENCODING_INVALID","SYNC_RECEIPT_INVALID_JSON","SYNC_RECEIPT_IDENTITY_MISMATCH","SYNC_RECEIPT_STATUS_INVALID","SYNC_RECEIPT_VERSION_INVALID","SYNC_RECEIPT_BLOCKED" }, StringComparer.Ordinal);
  static readonly HashSet<string> ServerCodes = new HashSet<string>(new [] { "ACCOUNT_BINDING_CHANGED","ACCOUNT_LIMIT","ACCOUNT_MISMATCH","ADMISSION_DISABLED","APPLICATION_DISABLED","APPLICATION_ORDER_EXHAUSTED","BACKLOG_LIMIT","BODY_LIMIT","BOOK_SEQUENCE_EXHAUSTED","BUSY","CATALOG_LIMIT","CFD_METADATA_REQUIRED","CONFLICTING_APPLICATION_CATALOG","CONNECTION_NOT_IDLE","CONTINUOUS_HISTORY_REQUIRES_RECONCILIATION","CONTINUOUS_POSITION_REQUIRES_RECONCILIATION","CONTINUOUS_RESOLUTION_REQUIRED","CURRENCY_RATE_UNAVAILABLE","CURRENT_HISTORY_LIMIT","DECIMAL_OUT_OF_RANGE","DUPLICATE_FIELD","DUPLICATE_SOURCE_EXECUTION_ID","DUPLICATE_SOURCE_ORDER","DUPLICATE_SOURCE_SEQUENCE","EFFECT_DELETED","EFFECT_IDENTITY_MISMATCH","EFFECT_STATE_CHANGED","IDEMPOTENCY_CONFLICT","INCOMPLETE_SNAPSHOT","INSTRUMENT_CATALOG_LIMIT","INSTRUMENT_REFERENCE_CONFLICT","INVALID_ACCOUNT_BASE_CURRENCY","INVALID_ACCOUNT_ID","INVALID_BODY_SIZE","INVALID_CANONICAL_ENCODING","INVALID_COMMAND","INVALID_COMMAND_ENCODING","INVALID_COMMAND_HASH","INVALID_CONFIGURATION","INVALID_CONTEXT","INVALID_CONTINUOUS_AS_OF","INVALID_CONTINUOUS_CALENDAR","INVALID_CONTINUOUS_STATE","INVALID_CURRENCY","INVALID_DECIMAL","INVALID_DELIVERY_MODE","INVALID_EFFECT","INVALID_EFFECT_KEY","INVALID_EFFECT_RECORD","INVALID_EXECUTION_CATALOGS","INVALID_EXECUTION_COUNT","INVALID_EXECUTION_EVIDENCE","INVALID_FIELDS","INVALID_FUTURES_QUANTITY","INVALID_IDEMPOTENCY_KEY","INVALID_IDEMPOTENCY_SECRET","INVALID_INSTRUMENT_CATALOG","INVALID_JOURNAL_PROVENANCE","INVALID_JSON","INVALID_LEGACY_HASH","INVALID_NATIVE_APPLICATION_ORDER","INVALID_NATIVE_DELTA","INVALID_NATIVE_MEMBERSHIP","INVALID_NATIVE_TARGET_RECALCULATION","INVALID_NINJATRADER_CONTRACT","INVALID_NT_RECEIPT","INVALID_PUBLICATION_VERSION","INVALID_RECORD_HASH","INVALID_RECORD_ORDER","INVALID_REQUEST","INVALID_REVISION","INVALID_SCHEMA_ALLOWLIST","INVALID_SIDE","INVALID_SNAPSHOT","INVALID_SOURCE_EXECUTION_ID","INVALID_SOURCE_NAMESPACE","INVALID_SOURCE_ORDER","INVALID_SOURCE_SEQUENCE","INVALID_STORED_EFFECT","INVALID_STORED_IDENTITY","INVALID_STORED_OPERATION","INVALID_SYMBOL","INVALID_SYNC_CONNECTOR","INVALID_SYNC_IDENTITY","INVALID_TICK_PRICE","INVALID_TIMESTAMP","INVALID_TOMBSTONE","INVALID_TRUSTED_CONTEXT","JSON_REQUIRED","JSON_TOO_COMPLEX","LATE_NATIVE_APPEND_REQUIRES_RECONCILIATION","LEGACY_REFERENCE_REBATCH_REQUIRES_REVIEW","NATIVE_STATE_CHANGED","NATIVE_TARGET_HISTORY_BOUND","NATIVE_TARGET_UNAVAILABLE","NINJATRADER_DESTINATION_CONFLICT","NOT_AUTHORIZED","NOT_FOUND","OPERATION_STATE_CHANGED","PENDING_MUTATION_REQUIRES_REVIEW","PRO_REQUIRED","REVISION_CONFLICT","SCHEMA_DELIVERY_MISMATCH","SNAPSHOT_SCOPE_MISMATCH","SOURCE_EXECUTION_CONFLICT","SOURCE_FRONTIER_CHANGED","SOURCE_FRONTIER_MISMATCH","SOURCE_SEQUENCE_CONFLICT","SYNC_IDENTITY_DISABLED","TARGET_CHANGED","UNAVAILABLE","UNEXPECTED_REPLACEMENT","UNEXPECTED_SOURCE_SEQUENCE","UNKNOWN_OR_AMBIGUOUS_INSTRUMENT","UNQUALIFIED_APPLICATION_CATALOG","UNSUPPORTED_APPLICATION_PROFILE","UNSUPPORTED_ASSET_TYPE","UNSUPPORTED_CONTINUOUS_CONNECTOR","UNSUPPORTED_CONTINUOUS_FUTURE","UNSUPPORTED_CRYPTO_CONNECTOR","UNSUPPORTED_CURRENCY","UNSUPPORTED_CURRENCY_MISMATCH","UNSUPPORTED_GROUPING_POLICY","UNSUPPORTED_INSTRUMENT","UNSUPPORTED_JOURNAL_INSTRUMENT","UNSUPPORTED_MODE","UNSUPPORTED_MUTATION","UNSUPPORTED_SCHEMA_VERSION","VALUE_OUT_OF_RANGE" }, StringComparer.Ordinal);
  /// <summary>
  /// Lookups are ordinal, so case matters: "BUSY" is known but "busy" is not. SyncDeliveryException
  /// uses this to decide whether a code may become its message.
  /// </summary>
  public static bool IsKnownCode(string code) { return code != null && (ServerCodes.Contains(code) || LocalCodes.Contains(code)); }
  public static bool IsKnownServerCode(string code) { return code != null && ServerCodes.Contains(code); }
  /// <summary>
  /// Returns a code only when the body is a JSON object whose "error" member is an object with a
  /// string "code" found in ServerCodes. For example, {"error":{"code":"BUSY"}} yields BUSY, while
  /// {"error":"BUSY"}, an unlisted code or a local code yields null.
  /// </summary>
  public static string ReadServerCode(string body) {
    // Length is a cheap first bound, since every UTF-16 unit needs at least one UTF-8 byte. The
    // byte count then enforces the real limit.
    if (string.IsNullOrEmpty(body) || body.Length > MaximumErrorBytes || System.Text.Encoding.UTF8.GetByteCount(body) > MaximumErrorBytes) return null;
    try {
      // The parser limit matches the byte cap. Any parse failure or wrong shape ends in the empty
      // catch and yields null rather than an exception.
      var root = new SyncJson { MaxJsonLength = MaximumErrorBytes }.Deserialize<Dictionary<string,object>>(body);
      object errorValue;
      if (root != null && root.TryGetValue("error", out errorValue)) {
        object codeValue;
        var error = errorValue as Dictionary<string, object>;
        if (error != null && error.TryGetValue("code", out codeValue) && codeValue is string code && ServerCodes.Contains(code)) return code;
      }
    } catch { }
    return null;
  }
}
/// <summary>
/// Carries a rejected submit or poll as a normalized triple, so callers see only a known code, an
/// HTTP-range status or 0, and one of two stage names.
/// </summary>
public sealed class SyncDeliveryException : InvalidOperationException {
  public int StatusCode { get; private set; }
  public string Stage { get; private set; }
  public string Code { get; private set; }
  /// <summary>
  /// An unknown or null code becomes HTTP_REJECTED before it reaches the message, and Code is
  /// copied from the message, so the two always agree.
  /// </summary>
  public SyncDeliveryException(int status, string stage, string code) : base(SyncProtocolError.IsKnownCode(code) ? code : "HTTP_REJECTED") {
    // For example, 503 stays 503, while 0, 42 or 600 become 0.
    StatusCode = status >= 100 && status <= 599 ? status : 0;
    // Any stage other than exactly "poll", null included, is reported as submit.
    Stage = stage == "poll" ? "poll" : "submit";
    Code = Message;
  }
}
/// <summary>
/// Reports a failed account discovery. The message is fixed, and the detail lives in Code, chosen
/// from the status and, for 403, from the body.
/// </summary>
public sealed class SyncConnectionException : InvalidOperationException {
  public const string SubscriptionUrl = "https://obriza.com/accounts/subscription/";
  public const string UpgradeMessage = "ATAS sync requires an active ObriZa PRO subscription or higher. Please upgrade at https://obriza.com/accounts/subscription/ then click Retry sync.";
  public string Code { get; private set; }
  public int StatusCode { get; private set; }
  /// <summary>
  /// Status 0 is what the transport returns for timeouts and network failures, which is why it maps
  /// to CONNECTION_UNAVAILABLE here.
  /// </summary>
  public SyncConnectionException(int status, string body = null) : base("SYNC_ACCOUNT_DISCOVERY_FAILED") {
    StatusCode = status;
    // PRO_REQUIRED is tested first because it shares status 403 with NOT_AUTHORIZED. A 403 whose
    // body lacks that server code falls through to NOT_AUTHORIZED.
    if (IsProRequired(status, body)) Code = "PRO_REQUIRED";
    else if (status == 0) Code = "CONNECTION_UNAVAILABLE";
    else if (status == 400) Code = "HTTP_400_INVALID_REQUEST";
    else if (status == 401 || status == 403) Code = "NOT_AUTHORIZED";
    else if (status == 404) Code = "HTTP_404_SYNC_ENDPOINT_DISABLED";
    else if (status == 429) Code = "HTTP_429_RETRY_LATER";
    else if (status == 503) Code = "HTTP_503_SYNC_SETUP_UNAVAILABLE";
    else Code = "ACCOUNT_DISCOVERY_HTTP_FAILED";
  }
  /// <summary>
  /// Needs both the 403 status and the parsed code, so a 402 carrying the same body is not treated
  /// as this case.
  /// </summary>
  public static bool IsProRequired(int status, string body) { return status == 403 && SyncProtocolError.ReadServerCode(body) == "PRO_REQUIRED"; }
}
public static class SyncIdentity {
  /// <summary>
  /// Accepts only the lowercase hyphenated form and returns the input unchanged. Uppercase, braced
  /// or 32-digit forms parse as a Guid but fail the round-trip compare, and Guid.Empty is refused
  /// too.
  /// </summary>
  public static string CanonicalUuid(string value) {
    Guid id;
    if (!Guid.TryParse(value, out id) || id == Guid.Empty || id.ToString("D") != value) throw new InvalidOperationException("SYNC_IDENTITY_INVALID");
    return value;
  }
  /// <summary>
  /// Maps a login, native account and destination account to a client instance id that stays stable
  /// for this spool root. The same inputs always give the same id, because it is either read back
  /// from its mapping file or derived from a hash of the device id and the binding.
  /// </summary>
  public static string Resolve(string root, string origin, string email, string nativeAccount, string accountId) {
    // A relative root would depend on the working directory, so only rooted paths are accepted.
    if (string.IsNullOrWhiteSpace(root) || !System.IO.Path.IsPathRooted(root)) throw new InvalidOperationException("SYNC_SPOOL_ROOT_INVALID");
    CanonicalUuid(accountId);
    if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(nativeAccount)) throw new InvalidOperationException("SYNC_MAPPING_INVALID");
    var json = new SyncJson();
    // Only the email is normalized, so case or surrounding spaces in it give the same binding.
    // Origin and native account are used exactly as given, and any change there yields a new
    // mapping.
    var binding = json.Serialize(new { origin, email = email.Trim().ToLowerInvariant(), native = nativeAccount, account = accountId });
    System.IO.Directory.CreateDirectory(root);
    // The lock file is opened with no sharing and held for the rest of the method. A concurrent
    // Resolve in another process fails to open it instead of racing on device.id or the mapping
    // files.
    using (var guard = new System.IO.FileStream(System.IO.Path.Combine(root, "identity.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) {
      var devicePath = System.IO.Path.Combine(root, "device.id"); string device, hash, mappingPath;
      if (!System.IO.File.Exists(devicePath)) {
        // A missing device.id is only created in an otherwise empty root, identity.lock aside. Any
        // other entry means state exists without its device id, and minting a new id would change
        // every derived instance id.
        if (System.IO.Directory.GetDirectories(root).Length != 0 || System.IO.Directory.GetFiles(root).Any(p => System.IO.Path.GetFileName(p) != "identity.lock")) throw new InvalidOperationException("SYNC_DEVICE_EVIDENCE_MISSING");
        SyncSpool.AtomicWrite(devicePath, System.Text.Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("D")));
      }
      // The file must hold exactly the canonical UUID text, so even a trailing newline makes this
      // throw.
      device = CanonicalUuid(System.IO.File.ReadAllText(devicePath, System.Text.Encoding.ASCII));
      // The newline separates the device id from the binding JSON before hashing. The hash string
      // then names the mapping file.
      hash = SyncSpool.Hash(System.Text.Encoding.UTF8.GetBytes(device + "\n" + binding));
      var directory = System.IO.Path.Combine(root, "mappings"); System.IO.Directory.CreateDirectory(directory);
      mappingPath = System.IO.Path.Combine(directory, hash + ".json");
      // An existing mapping must have exactly the two keys written below and the same binding.
      // Anything else stops with SYNC_MAPPING_CHANGED rather than reuse an id recorded for another
      // binding.
      if (System.IO.File.Exists(mappingPath)) {
        var record = json.Deserialize<Dictionary<string,object>>(System.IO.File.ReadAllText(mappingPath, System.Text.Encoding.UTF8));
        if (record == null || record.Count != 2 || !record.ContainsKey("binding") || !record.ContainsKey("client_instance_id") || !(record["binding"] is string) || (string)record["binding"] != binding || !(record["client_instance_id"] is string)) throw new InvalidOperationException("SYNC_MAPPING_CHANGED");
        return CanonicalUuid((string)record["client_instance_id"]);
      }
      // The first 32 characters of the hash are read as hex pairs into 16 bytes, so the hash must
      // be a hex string at least that long.
      var bytes = new byte[16]; for (var i = 0; i < 16; i++) bytes[i] = byte.Parse(hash.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
      // Forces the version nibble to 5 and the variant bits to 10. For example, bytes[7] 0xA3
      // becomes 0x53 and bytes[8] 0xF1 becomes 0xB1. Guid(byte[]) reads its first three fields
      // little-endian, so bytes[7] is the high byte of the third group and prints as its leading
      // 5.
      bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50); bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
      var instance = new Guid(bytes).ToString("D");
      // A subdirectory already named with this id but lacking a mapping file makes the method
      // refuse rather than write a mapping over that state.
      if (System.IO.Directory.Exists(System.IO.Path.Combine(root, instance))) throw new InvalidOperationException("SYNC_MAPPING_EVIDENCE_MISSING");
      // The mapping is written only after that check, so the id returned here is the one a later
      // call reads back.
      SyncSpool.AtomicWrite(mappingPath, System.Text.Encoding.UTF8.GetBytes(json.Serialize(new { binding, client_instance_id = instance })));
      return instance;
    }
  }
}
/// <summary>
/// One discovered account. Fetch fills Label and keeps it unique across the directory, while Name
/// may repeat.
/// </summary>
public sealed class SyncAccountChoice { public string AccountId; public string Name; public string Label; }
public sealed class SyncAccountDirectory {
  /// <summary>
  /// Both arrays are set by Fetch. ResolveAccount throws if Accounts is null or holds a null entry.
  /// </summary>
  public SyncAccountChoice[] Accounts; public string[] SupportedAssetTypes;
  /// <summary>
  /// Resolves a typed selector to exactly one account id, by id when it looks like a UUID and by
  /// exact Name otherwise. Labels are never matched.
  /// </summary>
  public string ResolveAccount(string selector) {
    if (string.IsNullOrWhiteSpace(selector)) throw new InvalidOperationException("DESTINATION_ACCOUNT_REQUIRED");
    // Leading or trailing spaces are rejected, not trimmed, so " Main" never matches "Main".
    if (selector.Length > 256 || selector != selector.Trim() || selector.Any(char.IsControl)) throw new InvalidOperationException("DESTINATION_ACCOUNT_SELECTOR_INVALID");
    if (Accounts == null || Accounts.Any(account => account == null)) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
    Guid identifier;
    var identifierSyntax = Guid.TryParse(selector, out identifier);
    // Anything shaped like a UUID, including a urn:uuid: prefix or any 8-4-4-4-12 run of
    // characters, is forced down the id path. Such text can never be taken as an account name.
    var reservedSyntax = selector.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(selector, "^.{8}-.{4}-.{4}-.{4}-.{12}\\z");
    if (identifierSyntax || reservedSyntax) {
      // Only the canonical lowercase form passes. An uppercase, braced or 32-digit selector parses
      // but fails here, and a urn:uuid: selector fails because it does not parse at all.
      if (!identifierSyntax || identifier == Guid.Empty || identifier.ToString("D") != selector) throw new InvalidOperationException("DESTINATION_ACCOUNT_UUID_INVALID");
      var matches = Accounts.Where(account => account.AccountId == selector).ToArray();
      if (matches.Length == 0) throw new InvalidOperationException("DESTINATION_ACCOUNT_NOT_IN_DISCOVERY");
      // Fetch refuses duplicate ids, so more than one match is reported as invalid discovery data
      // rather than as ambiguity.
      if (matches.Length != 1) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
      return SyncIdentity.CanonicalUuid(matches[0].AccountId);
    }
    // Name matching is ordinal and case-sensitive. When two accounts share a name, that name
    // cannot select either of them, and the caller must pick by id.
    var nameMatches = Accounts.Where(account => string.Equals(account.Name, selector, StringComparison.Ordinal)).ToArray();
    if (nameMatches.Length == 0) throw new InvalidOperationException("DESTINATION_ACCOUNT_NOT_IN_DISCOVERY");
    if (nameMatches.Length != 1) throw new InvalidOperationException("DESTINATION_ACCOUNT_NAME_AMBIGUOUS");
    return SyncIdentity.CanonicalUuid(nameMatches[0].AccountId);
  }
  /// <summary>
  /// Posts an empty JSON object and builds a validated directory. Any status but 200 becomes a
  /// SyncConnectionException, and any shape problem becomes SYNC_ACCOUNT_DISCOVERY_INVALID.
  /// </summary>
  public static SyncAccountDirectory Fetch(ISyncTransport transport) {
    var response = transport.Send("POST", "/api/v2/journal/accounts", null, System.Text.Encoding.UTF8.GetBytes("{}"));
    if (response.StatusCode != 200) throw new SyncConnectionException(response.StatusCode, response.Body);
    Dictionary<string,object> document;
    try { document = new SyncJson { MaxJsonLength = 65536 }.Deserialize<Dictionary<string,object>>(response.Body); }
    catch { throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID"); }
    if (document == null || !document.ContainsKey("accounts") || !document.ContainsKey("supported_asset_types")) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
    var rows = document["accounts"] as System.Collections.IEnumerable; var types = document["supported_asset_types"] as System.Collections.IEnumerable;
    // A string is itself enumerable, so it is excluded explicitly. Otherwise "accounts":"x" would
    // be walked as characters.
    if (rows == null || document["accounts"] is string || types == null || document["supported_asset_types"] is string) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
    var accounts = new List<SyncAccountChoice>(); var ids = new HashSet<string>(StringComparer.Ordinal);
    foreach (var raw in rows) {
      var row = raw as Dictionary<string,object>;
      if (row == null || !row.ContainsKey("account_id") || !row.ContainsKey("name") || !(row["account_id"] is string) || !(row["name"] is string)) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
      var id = SyncIdentity.CanonicalUuid((string)row["account_id"]); var name = (string)row["name"];
      // The count is checked before adding, so the 1001st row fails. A repeated id, an empty or
      // over-256-character name, or a control character also fails the whole discovery.
      if (!ids.Add(id) || name.Length < 1 || name.Length > 256 || name.Any(char.IsControl) || accounts.Count >= 1000) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
      accounts.Add(new SyncAccountChoice { AccountId = id, Name = name });
    }
    var assetTypes = new HashSet<string>(StringComparer.Ordinal);
    // Each asset type must be a distinct string, and at most 16 may appear. Unknown types count
    // toward that limit before being filtered out below.
    foreach (var raw in types) { if (!(raw is string type) || !assetTypes.Add(type) || assetTypes.Count > 16) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID"); }
    // Names shared by several accounts get numbered labels in ordinal id order. For example, two
    // "Main" accounts with ids starting 1 and a become "Main (1)" and "Main (2)", while a unique
    // name keeps itself as its label.
    foreach (var group in accounts.GroupBy(a => a.Name, StringComparer.Ordinal)) {
      var index = 0;
      foreach (var account in group.OrderBy(a => a.AccountId, StringComparer.Ordinal))
        account.Label = group.Count() == 1 ? account.Name : account.Name + " (" + (++index).ToString(CultureInfo.InvariantCulture) + ")";
    }
    // A numbered label can collide with a real name, such as an account named "Main (1)" beside
    // two "Main" accounts. Such a directory is refused.
    if (accounts.Select(a => a.Label).Distinct(StringComparer.Ordinal).Count() != accounts.Count) throw new InvalidOperationException("SYNC_ACCOUNT_NAMES_AMBIGUOUS");
    // Only stock, future and cryptocurrency survive the filter. Other declared types are dropped,
    // and accounts are returned sorted by label.
    return new SyncAccountDirectory { Accounts = accounts.OrderBy(a => a.Label, StringComparer.Ordinal).ToArray(), SupportedAssetTypes = assetTypes.Where(a => a == "stock" || a == "future" || a == "cryptocurrency").ToArray() };
  }
}
/// <summary>
/// Sends the permitted requests with basic credentials and fixed identity headers, and maps network
/// failure and timeout to status 0.
/// </summary>
public sealed class SyncBasicTransport : ISyncTransport, IDisposable {
  readonly string origin, authorization, instance, account; readonly bool allowLoopbackHttp;
  readonly int requestTimeoutMilliseconds;
  readonly System.Net.Http.HttpClient client;
  /// <summary>
  /// The public form always uses the 30-second maximum timeout.
  /// </summary>
  public SyncBasicTransport(string apiOrigin, bool allowHttp, string email, string secret, string clientInstance = null, string accountId = null) : this(apiOrigin, allowHttp, email, secret, clientInstance, accountId, 30000) {}
  internal SyncBasicTransport(string apiOrigin, bool allowHttp, string email, string secret, string clientInstance, string accountId, int timeoutMilliseconds) {
    // The timeout is applied per request through a cancellation token, which is why the client's
    // own Timeout is set to infinite below.
    if (timeoutMilliseconds < 1 || timeoutMilliseconds > 30000) throw new InvalidOperationException("SYNC_TIMEOUT_INVALID");
    requestTimeoutMilliseconds = timeoutMilliseconds;
    origin = SyncEndpointPolicy.NormalizeOrigin(apiOrigin, allowHttp);
    allowLoopbackHttp = allowHttp;
    // A colon in the email would split the basic-auth pair in the wrong place, so it is refused.
    // The secret may contain colons because only the first colon separates the pair.
    if (string.IsNullOrWhiteSpace(email) || email.Length > 254 || email.Contains(":") || email.Any(char.IsControl) || email != email.Trim() || string.IsNullOrEmpty(secret) || secret.Length > 512 || secret.Any(char.IsControl)) throw new InvalidOperationException("SYNC_CREDENTIALS_REQUIRED");
    authorization = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(email + ":" + secret));
    instance = clientInstance == null ? null : SyncIdentity.CanonicalUuid(clientInstance); account = accountId == null ? null : SyncIdentity.CanonicalUuid(accountId);
    // Instance and account must be given together or not at all. With neither, the transport can
    // only perform account discovery.
    if ((instance == null) != (account == null)) throw new InvalidOperationException("SYNC_REQUEST_BINDING_INVALID");
    // Redirects, proxies and cookies are disabled, so each request goes straight to the normalized
    // origin with only the headers set in Send.
    client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
  }
  /// <summary>
  /// Accepts five request kinds: account discovery, batch, target and annotation posts, and a GET
  /// poll of one import id. Every other method and path pair is refused before any network use.
  /// </summary>
  public SyncHttpResult Send(string method, string path, string idempotencyKey, byte[] body) {
    var accountDiscovery = path == "/api/v2/journal/accounts" && method == "POST";
    var batch = path == "/api/v2/journal/execution-batches" && method == "POST"; var target = path == "/api/v2/journal/execution-targets" && method == "POST"; var annotation = path == "/api/v2/journal/trade-annotations" && method == "POST"; var poll = method == "GET" && System.Text.RegularExpressions.Regex.IsMatch(path ?? "", "^/api/v2/journal/execution-imports/[0-9a-f-]{36}\\z");
    // Non-discovery calls need a bound instance and account. Batches and annotations need an
    // idempotency key, polls must have no body, posts must have one, and no body may exceed
    // 1048576 bytes.
    if (!accountDiscovery && !batch && !poll && !target && !annotation || (!accountDiscovery && (instance == null || account == null)) || ((batch || annotation) && string.IsNullOrEmpty(idempotencyKey)) || (poll && body != null) || ((batch || accountDiscovery || target || annotation) && body == null) || (body != null && body.Length > 1048576)) throw new InvalidOperationException("SYNC_REQUEST_INVALID");
    if (batch || annotation) SyncIdentity.CanonicalUuid(idempotencyKey);
    // The regex admits any 36 lowercase hex digits and hyphens, so the trailing segment must also
    // pass the canonical UUID check.
    if (poll) SyncIdentity.CanonicalUuid(path.Substring(path.LastIndexOf('/') + 1));
    var uri = SyncEndpointPolicy.RequestUri(origin + path, allowLoopbackHttp);
    using (var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), uri)) {
      // The deadline covers both the send and the body read in Read, so a slow body ends at the
      // same time limit.
      using (var lifetime = new System.Threading.CancellationTokenSource(requestTimeoutMilliseconds)) {
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.TryAddWithoutValidation("Authorization", authorization); request.Headers.Add("X-ObriZa-Connector", "atas");
        // Discovery never sends the instance and account headers, even on a bound transport.
        if (!accountDiscovery) { request.Headers.Add("X-ObriZa-Client-Instance", instance); request.Headers.Add("X-ObriZa-Account", account); }
        // Only batches and annotations send the idempotency key. Target posts carry a body without
        // one.
        if (body != null) { if (batch || annotation) request.Headers.Add("Idempotency-Key", idempotencyKey); request.Content = new System.Net.Http.ByteArrayContent(body); request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"); }
        // ResponseHeadersRead lets Read check headers and cap the body before downloading it.
        // Timeouts, I/O errors and HTTP failures, including those Read lets escape for 200 and
        // 202, become status 0 with an empty body.
        try { using (var response = client.Send(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, lifetime.Token)) return Read(response, lifetime.Token); }
        catch (OperationCanceledException) { return new SyncHttpResult { StatusCode = 0, Body = "" }; }
        catch (System.IO.IOException) { return new SyncHttpResult { StatusCode = 0, Body = "" }; }
        catch (System.Net.Http.HttpRequestException) { return new SyncHttpResult { StatusCode = 0, Body = "" }; }
      }
    }
  }
  /// <summary>
  /// Only 200 and 202 keep their body, capped at 65536 bytes and required to be strict UTF-8. Any
  /// other status keeps at most a rebuilt error body holding one recognised server code.
  /// </summary>
  static SyncHttpResult Read(System.Net.Http.HttpResponseMessage response, System.Threading.CancellationToken token) {
    IEnumerable<string> values;
    var status = (int)response.StatusCode;
    // Retry-After is read for every status, so it appears on both success and rejection results.
    var retryAfter = RetryAfterSeconds(response.Headers.TryGetValues("Retry-After", out values) ? values.FirstOrDefault() : null, DateTimeOffset.UtcNow);
    var rejection = new SyncHttpResult { StatusCode = status, Body = "", RetryAfterSeconds = retryAfter };
    var rejects = status != 200 && status != 202;
    // A rejection without a JSON content type is returned with an empty body, and its stream is
    // never read.
    if (rejects && !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)) return rejection;
    var maximum = rejects ? SyncProtocolError.MaximumErrorBytes : 65536;
    // A declared length over the cap fails early. ProtocolError is set only for success statuses,
    // and a rejection just loses its body. A missing Content-Length compares as false and falls
    // through to the counted read.
    if (response.Content.Headers.ContentLength > maximum) { if (!rejects) rejection.ProtocolError = "SYNC_RESPONSE_TOO_LARGE"; return rejection; }
    // For a rejection, a timeout or transport error while reading still returns the result built
    // from the headers. For 200 and 202, such errors escape to Send, which reports status 0.
    try {
      using (var stream = response.Content.ReadAsStream(token)) using (var output = new System.IO.MemoryStream()) {
        var buffer = new byte[4096]; int count;
        while ((count = stream.ReadAsync(buffer, 0, buffer.Length, token).GetAwaiter().GetResult()) > 0) {
          // The body is counted as it is read, so one whose Content-Length is absent or wrong is
          // still cut off at the cap.
          if (output.Length + count > maximum) { if (!rejects) rejection.ProtocolError = "SYNC_RESPONSE_TOO_LARGE"; return rejection; }
          output.Write(buffer, 0, count);
        }
        string body;
        // The second argument makes invalid bytes throw instead of being replaced, so a malformed
        // success body becomes SYNC_RESPONSE_ENCODING_INVALID.
        try { body = new System.Text.UTF8Encoding(false, true).GetString(output.ToArray()); }
        catch (System.Text.DecoderFallbackException) { if (!rejects) rejection.ProtocolError = "SYNC_RESPONSE_ENCODING_INVALID"; return rejection; }
        if (rejects) {
          var server = SyncProtocolError.ReadServerCode(body);
          // The server body is never passed through, only a recognised code rewrapped.
          // PRO_REQUIRED is kept only on 403, so a 402 naming it yields an empty body.
          if (server != null && (server != "PRO_REQUIRED" || status == 403)) rejection.Body = "{\"error\":{\"code\":\"" + server + "\"}}";
          return rejection;
        }
        return new SyncHttpResult { StatusCode = status, Body = body, RetryAfterSeconds = retryAfter };
      }
    } catch (OperationCanceledException) when (rejects) { return rejection; }
    catch (System.IO.IOException) when (rejects) { return rejection; }
    catch (System.Net.Http.HttpRequestException) when (rejects) { return rejection; }
  }
  public void Dispose() { client.Dispose(); }
  /// <summary>
  /// Reads Retry-After as seconds or as an RFC 1123 date, clamped to 0 through 300. For example,
  /// "120" gives 120, "900" gives 300, and a date 2.1 s ahead rounds up to 3.
  /// </summary>
  internal static int RetryAfterSeconds(string value, DateTimeOffset now) {
    // NumberStyles.None refuses signs and spaces, so "-5" is not read as a number. It then fails
    // the date parse too and gives 0.
    long seconds; if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) return (int)Math.Min(300, Math.Max(0, seconds));
    // A date already past gives a negative span, which is clamped to 0.
    DateTimeOffset date; if (DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)) return (int)Math.Min(300, Math.Max(0, Math.Ceiling((date - now).TotalSeconds)));
    // Null, empty or unparsable values mean no delay.
    return 0; }
}
}
