/*
 * Stores each captured fill as a numbered JSON record and groups the records into fixed upload
 * batches whose status comes back from the server. The constructor takes an exclusive lock file,
 * checks the capture contract and rebuilds the in-memory index from the fills and batches folders.
 * Capture appends records. NextBatch returns the oldest batch not yet applied or makes a new one
 * from unbatched sequences, and RequestBytes gives that batch's frozen body. RecordStatus stores
 * the server's answer, after which IsDelivered reports the fill as delivered. One lock guards the
 * index and byte count, and every file goes through AtomicWrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObriZa.AtasSync;

public sealed class SyncSettings {
    public string Origin, Email, AccountId, ClientInstanceId, NativeAccountName, SpoolRoot, CaptureContract;
    public bool AllowLoopbackHttp;
    public int BatchSize, MaximumEvents, MaximumMegabytes;
    public string[] UpgradeableCaptureContracts;
}

public sealed class SyncFill {
    public string NativeFillId, Symbol, AssetType, ContractMode, NativeCurrency, Side;
    public DateTime ExecutedAtUtc;
    public decimal Quantity, NativePrice, BaseCommission, BaseFees;
}

public sealed class SyncBatch {
    public string Key;
    /// <summary>
    /// The sequences come in ascending order, because they are taken from the sorted record keys.
    /// </summary>
    public long[] Sequences;
    public string OperationId;
    public string Status;
    public long? DataVersion;
    /// <summary>
    /// Position 1, 2, ... that names the batch's files; ordinal 3 uses 000000000003.json and
    /// 000000000003.body.
    /// </summary>
    internal long Ordinal;
}

/// <summary>
/// The durable spool of one run: captured fills under fills/, their batches under batches/, all
/// written atomically under Root, which an exclusive lock file holds from construction to Dispose.
/// </summary>
public sealed class SyncSpool : IDisposable {
    private readonly object gate = new object();
    private readonly SyncSettings settings;
    private readonly SyncJson json = new SyncJson();
    private readonly FileStream lifetimeLock;
    private readonly string fillDirectory, batchDirectory;
    /// <summary>
    /// Native fill id to sequence, used to absorb repeats and to answer IsDelivered.
    /// </summary>
    private readonly Dictionary<string, long> sequenceById = new Dictionary<string, long>(StringComparer.Ordinal);
    /// <summary>
    /// Sequence to the exact record text, sorted so batches take the lowest sequences first.
    /// </summary>
    private readonly SortedDictionary<long, string> records = new SortedDictionary<long, string>();
    private readonly List<SyncBatch> batches = new List<SyncBatch>();
    /// <summary>
    /// Sequences that appear in any batch, whatever its status.
    /// </summary>
    private readonly HashSet<long> batched = new HashSet<long>();
    /// <summary>
    /// Sequences that appear in an applied batch. Their count is subtracted from the event limit.
    /// </summary>
    private readonly HashSet<long> delivered = new HashSet<long>();
    /// <summary>
    /// A running total of bytes under Root, counting the lock and contract files too, that is
    /// checked against MaximumMegabytes.
    /// </summary>
    private long bytesOnDisk;

    public string Root { get; private set; }
    public string AccountId { get { return settings.AccountId; } }

    public SyncSpool(SyncSettings value) {
        if (value == null || string.IsNullOrWhiteSpace(value.SpoolRoot) || !Path.IsPathRooted(value.SpoolRoot) || value.BatchSize < 1 || value.BatchSize > 1000 ||
            value.MaximumEvents < 1 || value.MaximumMegabytes < 1 || string.IsNullOrWhiteSpace(value.CaptureContract) || string.IsNullOrWhiteSpace(value.NativeAccountName))
            throw new InvalidOperationException("SYNC_SETTINGS_INVALID");
        SyncIdentity.CanonicalUuid(value.ClientInstanceId); SyncIdentity.CanonicalUuid(value.AccountId);
        settings = value;
        // Each client instance id gets its own folder under SpoolRoot.
        Root = Path.Combine(value.SpoolRoot, value.ClientInstanceId);
        Directory.CreateDirectory(Root);
        // FileShare.None makes a second open of the same folder, from this or another process,
        // fail with SYNC_SPOOL_LOCKED until Dispose.
        try { lifetimeLock = new FileStream(Path.Combine(Root, "spool.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new InvalidOperationException("SYNC_SPOOL_LOCKED"); }
        try {
            var contractPath = Path.Combine(Root, "capture.contract");
            var stored = File.Exists(contractPath) ? File.ReadAllText(contractPath, Encoding.UTF8) : null;
            // Another contract is accepted only when the stored one is a known older variant.
            if (stored != null && stored != value.CaptureContract && !(value.UpgradeableCaptureContracts ?? new string[0]).Contains(stored, StringComparer.Ordinal))
                throw new InvalidOperationException("SYNC_SETTINGS_INVALID");
            // A new or upgraded contract is written; an unchanged one is left untouched.
            if (stored != value.CaptureContract) AtomicWrite(contractPath, Encoding.UTF8.GetBytes(value.CaptureContract));
            fillDirectory = Directory.CreateDirectory(Path.Combine(Root, "fills")).FullName;
            batchDirectory = Directory.CreateDirectory(Path.Combine(Root, "batches")).FullName;
            foreach (var path in Directory.GetFiles(fillDirectory, "*.json")) {
                var text = File.ReadAllText(path, Encoding.UTF8);
                var record = json.Deserialize<Dictionary<string, object>>(text);
                var sequence = Convert.ToInt64(record["source_sequence"], CultureInfo.InvariantCulture);
                // Add rather than the indexer, so two files with the same execution id or sequence
                // throw and construction fails.
                sequenceById.Add((string)record["source_execution_id"], sequence);
                records.Add(sequence, text);
            }
            // Names are 12-digit ordinals, so ordinal sorting loads batches in creation order. The
            // *.json filter leaves out the .body files.
            foreach (var path in Directory.GetFiles(batchDirectory, "*.json").OrderBy(p => p, StringComparer.Ordinal)) {
                var record = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                var batch = new SyncBatch {
                    Ordinal = long.Parse(Path.GetFileNameWithoutExtension(path), CultureInfo.InvariantCulture), Key = (string)record["key"],
                    Sequences = ((IEnumerable<object>)record["sequences"]).Select(s => Convert.ToInt64(s, CultureInfo.InvariantCulture)).ToArray(),
                    OperationId = (string)record["operation_id"], Status = (string)record["status"],
                    DataVersion = record["data_version"] == null ? (long?)null : Convert.ToInt64(record["data_version"], CultureInfo.InvariantCulture)
                };
                batches.Add(batch);
                batched.UnionWith(batch.Sequences);
                // Only applied batches mark their fills delivered; accepted, processing and
                // blocked ones leave them pending.
                if (IsApplied(batch.Status)) delivered.UnionWith(batch.Sequences);
            }
            // Counts every file under Root, in all subfolders.
            bytesOnDisk = new DirectoryInfo(Root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        } catch { lifetimeLock.Dispose(); throw; }
    }

    /// <summary>
    /// These five statuses are the only ones RecordStatus accepts.
    /// </summary>
    public static bool ValidStatus(string status) { return status is "accepted" or "processing" or "applied" or "applied_analytics_pending" or "blocked"; }
    public static bool IsApplied(string status) { return status is "applied" or "applied_analytics_pending"; }
    public static bool IsBlocked(string status) { return status == "blocked"; }

    public void Capture(SyncFill fill) {
        if (fill == null || string.IsNullOrWhiteSpace(fill.NativeFillId)) throw new InvalidOperationException("CAPTURE_ARGUMENT_REQUIRED");
        lock (gate) {
            long existing;
            if (sequenceById.TryGetValue(fill.NativeFillId, out existing)) {
                // A repeat of a known fill is absorbed only when every field is the same.
                if (Record(existing, fill) != records[existing]) throw new InvalidOperationException("SYNC_FILL_CHANGED");
                return;
            }
            // Only undelivered fills count against MaximumEvents: 150 records with 60 delivered
            // leave 90, below a limit of 100. The byte limit counts everything on disk, and 1 MB
            // is 1048576 bytes.
            if (records.Count - delivered.Count >= settings.MaximumEvents || bytesOnDisk >= settings.MaximumMegabytes * 1048576L)
                throw new InvalidOperationException("SYNC_SPOOL_FULL");
            // Sequences run 1, 2, ... and no fill is ever removed, so the next one is the count plus one.
            var sequence = records.Count + 1L;
            var text = Record(sequence, fill);
            // Sequence 7 is written as 000000000007.json.
            Write(Path.Combine(fillDirectory, sequence.ToString("D12", CultureInfo.InvariantCulture) + ".json"), Encoding.UTF8.GetBytes(text));
            // Both indexes change only after the write succeeded, so a failed write leaves the
            // fill uncaptured.
            records.Add(sequence, text);
            sequenceById.Add(fill.NativeFillId, sequence);
        }
    }

    public SyncBatch NextBatch() {
        lock (gate) {
            // The first batch that is not applied is returned again, even when it is accepted,
            // processing or blocked. No new batch is made while it stays so.
            var open = batches.FirstOrDefault(b => !IsApplied(b.Status));
            if (open != null) return open;
            // Takes at most BatchSize of the lowest unbatched sequences: with a size of 2, fills 1
            // to 5 and 1 to 2 already batched, it takes 3 and 4.
            var sequences = records.Keys.Where(s => !batched.Contains(s)).Take(settings.BatchSize).ToArray();
            if (sequences.Length == 0) return null;
            // The GUID key is saved with the batch, so it stays the same across restarts.
            var batch = new SyncBatch { Ordinal = batches.Count + 1L, Key = Guid.NewGuid().ToString("D"), Sequences = sequences };
            // The request body is fixed when the batch is made, so every resubmission under its key
            // sends the same bytes.
            var body = "{\"schema_version\":1,\"client_instance_id\":" + json.Serialize(settings.ClientInstanceId) + ",\"native_account\":" + json.Serialize(settings.NativeAccountName) +
                ",\"capture_contract\":" + json.Serialize(settings.CaptureContract) + ",\"records\":[" + string.Join(",", sequences.Select(s => records[s])) + "]}";
            // The body is written before the batch record, so a saved batch always has its body on
            // disk.
            Write(BatchPath(batch, ".body"), Encoding.UTF8.GetBytes(body));
            Save(batch);
            batches.Add(batch);
            batched.UnionWith(sequences);
            return batch;
        }
    }

    /// <summary>
    /// Read back from disk on each call, so a resubmission sends the bytes fixed in NextBatch.
    /// </summary>
    public byte[] RequestBytes(SyncBatch batch) { lock (gate) return File.ReadAllBytes(BatchPath(batch, ".body")); }

    public void RecordStatus(SyncBatch batch, string operationId, string status, long? version) {
        // The status is checked before any change, so an unknown status leaves the batch
        // untouched.
        if (!ValidStatus(status)) throw new InvalidOperationException("SYNC_RECEIPT_STATUS_INVALID");
        lock (gate) {
            batch.OperationId = operationId; batch.Status = status; batch.DataVersion = version;
            Save(batch);
            // Once applied, the batch's fills stop counting toward MaximumEvents and NextBatch
            // moves on to fresh sequences.
            if (IsApplied(status)) delivered.UnionWith(batch.Sequences);
        }
    }

    /// <summary>True once the fill with this source execution id stands in an applied batch.</summary>
    public bool IsDelivered(string sourceExecutionId) {
        lock (gate) { long sequence; return sourceExecutionId != null && sequenceById.TryGetValue(sourceExecutionId, out sequence) && delivered.Contains(sequence); }
    }

    public static string Hash(byte[] bytes) {
        // Lowercase hex of the 32-byte digest, 64 characters.
        using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    public static void AtomicWrite(string path, byte[] bytes) {
        // The temporary file sits next to the target, so the move stays within one folder.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try {
            // Flush(true) pushes the bytes to disk before the move replaces the target, so the
            // target holds either the old or the new content.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            File.Move(temporary, path, true);
        } catch { try { File.Delete(temporary); } catch { } throw; }
    }

    /// <summary>
    /// Releases only the lock file; the in-memory index is left as it is.
    /// </summary>
    public void Dispose() { lifetimeLock.Dispose(); }

    private string Record(long sequence, SyncFill fill) {
        // The anonymous type fixes the field order, so the same fill always gives the same text,
        // which the repeat check in Capture relies on.
        return json.Serialize(new {
            source_sequence = sequence, source_execution_id = fill.NativeFillId, symbol = fill.Symbol, asset_type = fill.AssetType, contract_mode = fill.ContractMode,
            currency = fill.NativeCurrency, side = fill.Side, executed_at = fill.ExecutedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
            quantity = Number(fill.Quantity), price = Number(fill.NativePrice), commission = Number(fill.BaseCommission), fees = Number(fill.BaseFees)
        });
    }

    /// <summary>
    /// Up to 28 decimals with no trailing zeros: 1.500 gives "1.5" and 2.0 gives "2". The record
    /// stores the numbers as strings.
    /// </summary>
    private static string Number(decimal value) { return value.ToString("0.############################", CultureInfo.InvariantCulture); }
    private string BatchPath(SyncBatch batch, string extension) { return Path.Combine(batchDirectory, batch.Ordinal.ToString("D12", CultureInfo.InvariantCulture) + extension); }

    private void Save(SyncBatch batch) {
        Write(BatchPath(batch, ".json"), Encoding.UTF8.GetBytes(json.Serialize(new { key = batch.Key, sequences = batch.Sequences, operation_id = batch.OperationId, status = batch.Status, data_version = batch.DataVersion })));
    }

    // A rewrite replaces the old file, so only the change in size counts towards the limit.
    private void Write(string path, byte[] bytes) { var replaced = File.Exists(path) ? new FileInfo(path).Length : 0; AtomicWrite(path, bytes); bytesOnDisk += bytes.Length - replaced; }
}
