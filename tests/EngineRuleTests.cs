/*
 * Exercises the sync engine below the indicator. The spool keeps captured fills and batches on
 * disk, and the sender posts a batch and polls its receipt. The account directory is built from
 * discovery JSON, and the identity is resolved from files under a root folder. Retry-After parsing
 * and origin rules are checked, and the basic transport runs against a local API. The Sender
 * helper wires a spool holding one captured fill to a RecordingTransport. Its Answers queue
 * scripts the server's replies, and its Requests list shows what was sent. Each spool is disposed
 * because an open spool locks its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObriZa.AtasSync;
using Xunit;

namespace AtasSyncTests;

/// <summary>The sync engine's rules: sender, spool, account directory, identity and transport.</summary>
public class EngineRuleTests
{
    /// <summary>
    /// A lowercase UUID used as the destination account throughout. Receipts must echo it exactly,
    /// and its uppercase form is refused by the directory.
    /// </summary>
    static readonly string Account = "6f1c2a9e-3b7d-4c8e-9a41-2d5e7f0b8c13";

    /// <summary>
    /// Each call gets a fresh spool folder unless a root is given, so tests share no state. The
    /// capture contract defaults to contract-v2 with contract-v1 listed as upgradeable, which the
    /// contract test relies on. The limit tests push against the one-megabyte and event caps.
    /// </summary>
    static SyncSettings Settings(string root = null, string contract = "contract-v2", int maximumEvents = 100) => new()
    {
        SpoolRoot = root ?? TestSupport.Folder(), ClientInstanceId = "1d0c6a52-8a1e-4b7f-9c3d-5e2f7a9b1c04", AccountId = Account, NativeAccountName = "atas-binding-test",
        BatchSize = 100, MaximumEvents = maximumEvents, MaximumMegabytes = 1, CaptureContract = contract, UpgradeableCaptureContracts = new[] { "contract-v1" }
    };

    /// <summary>
    /// The native fill id is a hash of the given id. The same id therefore always names the same
    /// fill, and a changed price under that id counts as a changed fill rather than a new one.
    /// </summary>
    static SyncFill Fill(string id, decimal price = 5000.25m) => new()
    {
        NativeFillId = "atas-" + SyncSpool.Hash(Encoding.UTF8.GetBytes(id)), Symbol = "ES 03-25", AssetType = "future", NativeCurrency = "USD", Side = "buy",
        ExecutedAtUtc = new DateTime(2025, 3, 3, 14, 30, 0, DateTimeKind.Utc), Quantity = 1, NativePrice = price, BaseCommission = 2.5m
    };

    /// <summary>
    /// Builds a receipt body holding every field the sender checks. The defaults match the
    /// one-record batch for Account that Sender() creates, so each mismatch case overrides just one
    /// of them.
    /// </summary>
    static SyncHttpResult Receipt(int status, string receiptStatus, object version, string account = null, int count = 1, string operation = "9b2f4c1e-7d3a-4e5b-8f6c-0a1b2c3d4e5f") => new()
    {
        StatusCode = status,
        Body = new SyncJson().Serialize(new { operation_id = operation, status = receiptStatus, account_id = account ?? Account, target = "journal", record_count = count, data_version = version })
    };

    /// <summary>
    /// Log lines go to a list so assertions can read the sender's messages. The caller owns the
    /// returned spool and must dispose it.
    /// </summary>
    static (SyncSpool, SyncSender, RecordingTransport, List<string>) Sender()
    {
        var spool = new SyncSpool(Settings());
        spool.Capture(Fill("one"));
        var transport = new RecordingTransport();
        var lines = new List<string>();
        return (spool, new SyncSender(spool, transport, lines.Add), transport, lines);
    }

    [Fact]
    public void SenderSubmitsUnderTheBatchKeyPollsUntilAppliedAndMarksTheFillsDelivered()
    {
        var (spool, sender, transport, lines) = Sender();
        using (spool)
        {
            transport.Answers.Enqueue(Receipt(202, "accepted", null));
            // PumpOnce returns the next wait in milliseconds: 1000 after an accepted submit and
            // 250 after an applied poll.
            Assert.Equal(1000, sender.PumpOnce());
            var submit = transport.Requests[0];
            Assert.Equal(("POST", "/api/v2/journal/execution-batches"), (submit.Method, submit.Path));
            var body = Encoding.UTF8.GetString(submit.Body);
            // The body starts with schema version, client instance and native account in a fixed
            // order, which keeps the bytes identical when a batch is sent again.
            Assert.StartsWith("{\"schema_version\":1,\"client_instance_id\":\"1d0c6a52-8a1e-4b7f-9c3d-5e2f7a9b1c04\",\"native_account\":\"atas-binding-test\"", body);
            // Decimals are sent as strings without trailing zeros, the time in round-trip UTC
            // form, and fees default to "0".
            Assert.Contains("\"executed_at\":\"2025-03-03T14:30:00.0000000Z\",\"quantity\":\"1\",\"price\":\"5000.25\",\"commission\":\"2.5\",\"fees\":\"0\"", body);
            // An accepted receipt alone does not mark the fill delivered; only the applied poll
            // does.
            Assert.False(spool.IsDelivered(Fill("one").NativeFillId));

            transport.Answers.Enqueue(Receipt(200, "applied", 1));
            Assert.Equal(250, sender.PumpOnce());
            // The poll is a GET on the operation id from the first receipt, with no idempotency
            // key and no body.
            Assert.Equal(("GET", "/api/v2/journal/execution-imports/9b2f4c1e-7d3a-4e5b-8f6c-0a1b2c3d4e5f", null, null), transport.Requests[1]);
            Assert.Equal("SYNC RECEIPT status=applied records=1", lines.Last());
            Assert.True(spool.IsDelivered(Fill("one").NativeFillId));
            // Once the batch is applied, nothing remains to send.
            Assert.Null(spool.NextBatch());
        }
    }

    [Fact]
    public void SenderRetriesTransientStatusesWithRetryAfterAndResendsTheSameBatch()
    {
        var (spool, sender, transport, lines) = Sender();
        using (spool)
        {
            // A 503 with Retry-After 7 waits 7000 to 7250 ms, so up to 250 ms is added to the
            // server's delay. The log line confirms the batch is kept.
            transport.Answers.Enqueue(new SyncHttpResult { StatusCode = 503, Body = "", RetryAfterSeconds = 7 });
            Assert.InRange(sender.PumpOnce(), 7000, 7250);
            Assert.Equal("SYNC RETRY http=503 retained_batch=true", lines.Single());
            // A status of 0 with an empty body is also retried, and waits 2000 to 2250 ms.
            transport.Answers.Enqueue(new SyncHttpResult { StatusCode = 0, Body = "" });
            Assert.InRange(sender.PumpOnce(), 2000, 2250);
            // The retry reuses both the batch key and the exact body, so the server sees one
            // submission.
            Assert.Equal(transport.Requests[0].Key, transport.Requests[1].Key);
            Assert.Equal(transport.Requests[0].Body, transport.Requests[1].Body);
        }
    }

    [Fact]
    public void SenderStopsOnRejectionsAndReceiptsThatDoNotMatch()
    {
        // A known error code in a 400 body is passed through, while an unknown code on 409 becomes
        // HTTP_REJECTED. A receipt must parse as JSON and echo the account, the record count of 1
        // and the operation id exactly; a difference in case alone is a mismatch. Its status must
        // be a known word. An applied receipt needs a data version, and 0 is not accepted as one.
        var cases = new (SyncHttpResult Answer, string Code)[]
        {
            (new SyncHttpResult { StatusCode = 400, Body = "{\"error\":{\"code\":\"INVALID_SIDE\"}}" }, "INVALID_SIDE"),
            (new SyncHttpResult { StatusCode = 409, Body = "{\"error\":{\"code\":\"MADE_UP\"}}" }, "HTTP_REJECTED"),
            (new SyncHttpResult { StatusCode = 202, Body = "not json" }, "SYNC_RECEIPT_INVALID_JSON"),
            (Receipt(202, "accepted", null, account: "0b9d4e72-58a1-4f36-8c2e-7a3f1d6b9e05"), "SYNC_RECEIPT_IDENTITY_MISMATCH"),
            (Receipt(202, "accepted", null, count: 2), "SYNC_RECEIPT_IDENTITY_MISMATCH"),
            (Receipt(202, "accepted", null, operation: "9B2F4C1E-7D3A-4E5B-8F6C-0A1B2C3D4E5F"), "SYNC_RECEIPT_IDENTITY_MISMATCH"),
            (Receipt(202, "done", null), "SYNC_RECEIPT_STATUS_INVALID"),
            (Receipt(202, "applied", null), "SYNC_RECEIPT_VERSION_INVALID"),
            (Receipt(202, "accepted", 0), "SYNC_RECEIPT_VERSION_INVALID"),
        };
        foreach (var (answer, code) in cases)
        {
            // Each case gets a new spool, so one case's receipt cannot affect the next.
            var (spool, sender, transport, _) = Sender();
            using (spool)
            {
                transport.Answers.Enqueue(answer);
                Assert.Equal(code, Assert.Throws<SyncDeliveryException>(() => sender.PumpOnce()).Code);
                // After a rejected or mismatched receipt, the batch is still pending and has no
                // operation id recorded.
                Assert.Null(spool.NextBatch().OperationId);
            }
        }
        var (proSpool, proSender, proTransport, _) = Sender();
        using (proSpool)
        {
            proTransport.Answers.Enqueue(new SyncHttpResult { StatusCode = 403, Body = "{\"error\":{\"code\":\"PRO_REQUIRED\"}}" });
            // A PRO_REQUIRED refusal is raised as SyncConnectionException rather than as a
            // delivery failure.
            Assert.Equal("PRO_REQUIRED", Assert.Throws<SyncConnectionException>(() => proSender.PumpOnce()).Code);
        }
    }

    [Fact]
    public void ABlockedReceiptIsKeptAndStopsTheSenderWithoutAnotherRequest()
    {
        var (spool, sender, transport, _) = Sender();
        using (spool)
        {
            // A blocked receipt is stored on the batch. The second pump throws the same code
            // without a new request, as the single recorded request shows.
            transport.Answers.Enqueue(Receipt(202, "blocked", null));
            Assert.Equal("SYNC_RECEIPT_BLOCKED", Assert.Throws<SyncDeliveryException>(() => sender.PumpOnce()).Code);
            Assert.Equal("blocked", spool.NextBatch().Status);
            Assert.Equal("SYNC_RECEIPT_BLOCKED", Assert.Throws<SyncDeliveryException>(() => sender.PumpOnce()).Code);
            Assert.Single(transport.Requests);
        }
    }

    [Fact]
    public void SpoolAbsorbsRepeatsRefusesChangesAndResumesAnUnfinishedBatch()
    {
        var settings = Settings();
        string key; byte[] bytes;
        using (var spool = new SyncSpool(settings))
        {
            // Capturing "a" twice is absorbed, so the batch holds only sequences 1 and 2. The same
            // id with another price is refused.
            spool.Capture(Fill("a")); spool.Capture(Fill("b")); spool.Capture(Fill("a"));
            Assert.Equal("SYNC_FILL_CHANGED", Assert.Throws<InvalidOperationException>(() => spool.Capture(Fill("a", 5001m))).Message);
            var batch = spool.NextBatch();
            Assert.Equal(new long[] { 1, 2 }, batch.Sequences);
            key = batch.Key; bytes = spool.RequestBytes(batch);
            // While one spool is open, a second one on the same folder is refused.
            Assert.Equal("SYNC_SPOOL_LOCKED", Assert.Throws<InvalidOperationException>(() => new SyncSpool(settings)).Message);
        }
        // Reopening yields the batch built before, with the same key and identical request bytes,
        // so a resend after a restart matches byte for byte. A fill captured meanwhile waits: once
        // the first batch is applied, only sequence 3 is left.
        using (var reopened = new SyncSpool(settings))
        {
            var batch = reopened.NextBatch();
            Assert.Equal(key, batch.Key);
            Assert.Equal(bytes, reopened.RequestBytes(batch));
            reopened.Capture(Fill("c"));
            reopened.RecordStatus(batch, "9b2f4c1e-7d3a-4e5b-8f6c-0a1b2c3d4e5f", "applied", 1);
            Assert.Equal(new long[] { 3 }, reopened.NextBatch().Sequences);
        }
    }

    [Fact]
    public void SpoolChecksItsCaptureContractAndItsLimits()
    {
        var root = TestSupport.Folder();
        // A folder first opened under contract-v1 opens under contract-v2 because v1 is listed as
        // upgradeable. Once it has been opened under v2, contract-v3 with the same upgrade list is
        // refused.
        new SyncSpool(Settings(root, "contract-v1")).Dispose();
        new SyncSpool(Settings(root, "contract-v2")).Dispose();
        Assert.Equal("SYNC_SETTINGS_INVALID", Assert.Throws<InvalidOperationException>(() => new SyncSpool(Settings(root, "contract-v3"))).Message);

        // With an event cap of 1, the second distinct fill is refused as full.
        using var full = new SyncSpool(Settings(maximumEvents: 1));
        full.Capture(Fill("a"));
        Assert.Equal("SYNC_SPOOL_FULL", Assert.Throws<InvalidOperationException>(() => full.Capture(Fill("b"))).Message);

        // Each receipt rewrites its batch file, so polling a pending batch does not fill the disk limit.
        using var polled = new SyncSpool(Settings(maximumEvents: 1000));
        // 101 fills stay under the event cap of 1000. The last Capture therefore tests only the
        // one-megabyte limit after 3000 status records.
        for (var i = 0; i < 100; i++) polled.Capture(Fill("p" + i));
        var pending = polled.NextBatch();
        for (var i = 0; i < 3000; i++) polled.RecordStatus(pending, "9b2f4c1e-7d3a-4e5b-8f6c-0a1b2c3d4e5f", "processing", null);
        polled.Capture(Fill("after"));
    }

    [Fact]
    public void AccountDirectoryResolvesByNameOrUuidAndRefusesTheRest()
    {
        var transport = new RecordingTransport();
        // Two accounts share the name Main, and the supported types include option, which is
        // filtered out below.
        transport.Answers.Enqueue(new SyncHttpResult { StatusCode = 200, Body = "{\"accounts\":[{\"account_id\":\"" + Account + "\",\"name\":\"Sim101\"}," +
            "{\"account_id\":\"0b9d4e72-58a1-4f36-8c2e-7a3f1d6b9e05\",\"name\":\"Main\"},{\"account_id\":\"2c8e1f40-6d3b-4a97-b5e2-9f0a7c3d1b68\",\"name\":\"Main\"}]," +
            "\"supported_asset_types\":[\"future\",\"option\"]}" });
        var directory = SyncAccountDirectory.Fetch(transport);
        // Labels are sorted, and a repeated name gets a running number in parentheses.
        Assert.Equal(new[] { "Main (1)", "Main (2)", "Sim101" }, directory.Accounts.Select(a => a.Label));
        // Only types the connector handles survive, so option is dropped.
        Assert.Equal(new[] { "future" }, directory.SupportedAssetTypes);
        // An account resolves by its exact name or by its lowercase UUID.
        Assert.Equal(Account, directory.ResolveAccount("Sim101"));
        Assert.Equal(Account, directory.ResolveAccount(Account));
        // Names are case-sensitive and an ambiguous name is refused. An uppercase UUID is not
        // accepted, leading whitespace invalidates the selector, and an empty selector is reported
        // as required.
        foreach (var (selector, code) in new[] { ("Main", "DESTINATION_ACCOUNT_NAME_AMBIGUOUS"), ("sim101", "DESTINATION_ACCOUNT_NOT_IN_DISCOVERY"),
            (Account.ToUpperInvariant(), "DESTINATION_ACCOUNT_UUID_INVALID"), (" Sim101", "DESTINATION_ACCOUNT_SELECTOR_INVALID"), ("", "DESTINATION_ACCOUNT_REQUIRED") })
            Assert.Equal(code, Assert.Throws<InvalidOperationException>(() => directory.ResolveAccount(selector)).Message);

        // Discovery whose accounts field is not an array is refused as a whole.
        transport.Answers.Enqueue(new SyncHttpResult { StatusCode = 200, Body = "{\"accounts\":\"Sim101\",\"supported_asset_types\":[]}" });
        Assert.Equal("SYNC_ACCOUNT_DISCOVERY_INVALID", Assert.Throws<InvalidOperationException>(() => SyncAccountDirectory.Fetch(transport)).Message);
    }

    [Fact]
    public void IdentityIsStableAndRefusesChangedMappingsOrMissingDeviceEvidence()
    {
        var root = TestSupport.Folder();
        // The login is trimmed and compared without case, so both spellings give one identity. A
        // different binding gives a different identity.
        var first = SyncIdentity.Resolve(root, "https://api.example.com", "Trader@Example.com ", "atas-binding-1", Account);
        Assert.Equal(first, SyncIdentity.Resolve(root, "https://api.example.com", "trader@example.com", "atas-binding-1", Account));
        Assert.NotEqual(first, SyncIdentity.Resolve(root, "https://api.example.com", "trader@example.com", "atas-binding-2", Account));

        // The file that records the identity lives under mappings. Editing the binding name inside
        // it makes the next Resolve for the old binding refuse.
        var mapping = Directory.GetFiles(Path.Combine(root, "mappings")).First(f => File.ReadAllText(f).Contains(first));
        File.WriteAllText(mapping, File.ReadAllText(mapping).Replace("atas-binding-1", "atas-binding-9"));
        Assert.Equal("SYNC_MAPPING_CHANGED", Assert.Throws<InvalidOperationException>(() => SyncIdentity.Resolve(root, "https://api.example.com", "trader@example.com", "atas-binding-1", Account)).Message);

        // An empty new folder is accepted above. A folder that already holds files but lacks
        // device evidence is refused.
        var bare = TestSupport.Folder();
        File.WriteAllText(Path.Combine(bare, "stray.txt"), "");
        Assert.Equal("SYNC_DEVICE_EVIDENCE_MISSING", Assert.Throws<InvalidOperationException>(() => SyncIdentity.Resolve(bare, "https://api.example.com", "trader@example.com", "atas-binding-1", Account)).Message);
    }

    [Fact]
    public void RetryAfterIsReadAsSecondsOrADateAndClamped()
    {
        var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        // A number is read as seconds and capped at 300. An HTTP date becomes the seconds left
        // until it, so a date 10 seconds ahead gives 10. A past date or a negative number gives 0.
        Assert.Equal(5, SyncBasicTransport.RetryAfterSeconds("5", now));
        Assert.Equal(300, SyncBasicTransport.RetryAfterSeconds("900", now));
        Assert.Equal(10, SyncBasicTransport.RetryAfterSeconds(now.AddSeconds(10).ToString("r"), now));
        Assert.Equal(0, SyncBasicTransport.RetryAfterSeconds(now.AddSeconds(-30).ToString("r"), now));
        Assert.Equal(0, SyncBasicTransport.RetryAfterSeconds("-5", now));
    }

    [Fact]
    public void OriginsAreHttpsOrLoopbackHttpWhenAllowed()
    {
        // A trailing slash is dropped. Plain HTTP is accepted only for a loopback host and only
        // when the flag allows it. Credentials in the URL, a path, a query and any other scheme
        // are refused.
        Assert.Equal("https://api.example.com", SyncEndpointPolicy.NormalizeOrigin("https://api.example.com/", false));
        Assert.Equal("http://127.0.0.1:5055", SyncEndpointPolicy.NormalizeOrigin("http://127.0.0.1:5055", true));
        foreach (var origin in new[] { "http://127.0.0.1:5055", "https://user:pw@api.example.com", "https://api.example.com/v2", "https://api.example.com/?a=1", "ftp://api.example.com" })
            Assert.Throws<InvalidOperationException>(() => SyncEndpointPolicy.NormalizeOrigin(origin, false));
        Assert.Throws<InvalidOperationException>(() => SyncEndpointPolicy.NormalizeOrigin("http://api.example.com", true));
    }

    [Fact]
    public void TransportAndJournalApiMeetAsTheContractSays()
    {
        // An unpaid login is refused with a body that SyncConnectionException maps to
        // PRO_REQUIRED. Granting PRO afterwards lets the same credentials through.
        using var api = TestSupport.Api();
        using var unpaid = new SyncBasicTransport(api.Origin, true, Chart.Email, Chart.Secret);
        var refused = unpaid.Send("POST", "/api/v2/journal/accounts", null, Encoding.UTF8.GetBytes("{}"));
        Assert.Equal("PRO_REQUIRED", new SyncConnectionException(refused.StatusCode, refused.Body).Code);
        api.GrantPro(Chart.Email);
        using var spool = new SyncSpool(Settings());
        spool.Capture(Fill("a"));
        var batch = spool.NextBatch();
        // This transport is bound to a client instance and the destination account, which the
        // journal calls below depend on.
        using var transport = new SyncBasicTransport(api.Origin, true, Chart.Email, Chart.Secret, "1d0c6a52-8a1e-4b7f-9c3d-5e2f7a9b1c04", Account);
        var accepted = transport.Send("POST", "/api/v2/journal/execution-batches", batch.Key, spool.RequestBytes(batch));
        Assert.Equal(202, accepted.StatusCode);
        // Replaying the same key with the same bytes returns the original receipt, while different
        // bytes under that key get 409 IDEMPOTENCY_CONFLICT.
        Assert.Equal(accepted.Body, transport.Send("POST", "/api/v2/journal/execution-batches", batch.Key, spool.RequestBytes(batch)).Body);
        var conflict = transport.Send("POST", "/api/v2/journal/execution-batches", batch.Key, Encoding.UTF8.GetBytes("{\"schema_version\":1}"));
        Assert.Equal((409, "{\"error\":{\"code\":\"IDEMPOTENCY_CONFLICT\"}}"), (conflict.StatusCode, conflict.Body));

        var receipt = new SyncJson().Deserialize<Dictionary<string, object>>(accepted.Body);
        // The operation id from the accepted receipt is polled and reads as applied with data
        // version 1.
        var applied = new SyncJson().Deserialize<Dictionary<string, object>>(transport.Send("GET", "/api/v2/journal/execution-imports/" + receipt["operation_id"], null, null).Body);
        Assert.Equal(("applied", 1), (applied["status"], applied["data_version"]));
        // The fill's source execution id finds exactly one trade, and the annotation then targets
        // that trade's id.
        var targets = transport.Send("POST", "/api/v2/journal/execution-targets", null, Encoding.UTF8.GetBytes("{\"source_execution_id\":\"" + Fill("a").NativeFillId + "\"}"));
        var trade = (string)((Dictionary<string, object>)((List<object>)new SyncJson().Deserialize<Dictionary<string, object>>(targets.Body)["trades"]).Single())["trade_id"];
        var note = Encoding.UTF8.GetBytes(new SyncJson().Serialize(new { trade_id = trade, source_execution_id = Fill("a").NativeFillId, title = "T", text = "x" }));
        var key = Guid.NewGuid().ToString("D");
        // Posting the same annotation twice under one key returns 201 both times but stores only
        // one annotation.
        Assert.Equal(201, transport.Send("POST", "/api/v2/journal/trade-annotations", key, note).StatusCode);
        Assert.Equal(201, transport.Send("POST", "/api/v2/journal/trade-annotations", key, note).StatusCode);
        Assert.Single(api.Annotations);

        // A transport bound to another account id gets 403 on the same endpoint.
        using var stranger = new SyncBasicTransport(api.Origin, true, Chart.Email, Chart.Secret, "1d0c6a52-8a1e-4b7f-9c3d-5e2f7a9b1c04", "2c8e1f40-6d3b-4a97-b5e2-9f0a7c3d1b68");
        Assert.Equal(403, stranger.Send("POST", "/api/v2/journal/execution-targets", null, Encoding.UTF8.GetBytes("{}")).StatusCode);
    }
}
