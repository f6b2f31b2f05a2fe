/*
 * Keeps notes and order evidence as JSON files named by a hash of each entry's key, and uploads
 * the "upload" entries once their fill is confirmed as delivered. SyncJournal loads every saved
 * entry at construction and adds a new entry only when its key is unseen and capacity allows. It
 * hands not-yet-applied upload entries to SyncJournalSender, whose background thread polls them.
 * For each entry the thread asks the spool whether the execution is delivered, asks the server for
 * that execution's trades, posts the annotation and then marks the entry applied. LinkOrderHistory
 * copies order history captured without an execution into upload entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ObriZa.AtasSync;

/// <summary>
/// One saved journal entry. Applied turns true only after the server accepted its annotation, and
/// it is saved with the entry so it survives a restart.
/// </summary>
public sealed class SyncJournalEntry {
    public string Key, Kind, ExecutionId, OrderKey, Symbol, Title, Text, IdempotencyKey;
    public bool Applied;
}

/// <summary>
/// Notes and order evidence under &lt;spool root&gt;/journal, one file an entry, idempotent by the
/// entry's key. "upload" entries wait for their execution's trade; "local" and "history" entries stay
/// on disk.
/// </summary>
public sealed class SyncJournal {
    private readonly object gate = new object();
    private readonly string directory;
    private readonly int capacity;
    private readonly SyncJson json = new SyncJson();
    /// <summary>
    /// All entries by key, applied ones included. The shown code never removes an entry, so a key
    /// once added is never added again and keeps counting against capacity.
    /// </summary>
    private readonly Dictionary<string, SyncJournalEntry> entries = new Dictionary<string, SyncJournalEntry>(StringComparer.Ordinal);

    public SyncJournal(string root, int capacity) {
        if (string.IsNullOrWhiteSpace(root) || capacity < 1) throw new InvalidOperationException("SYNC_SETTINGS_INVALID");
        directory = Directory.CreateDirectory(Path.Combine(root, "journal")).FullName;
        this.capacity = capacity;
        // Every *.json file in the journal folder is loaded, and a later file with the same key
        // replaces an earlier one in the dictionary.
        foreach (var path in Directory.GetFiles(directory, "*.json")) {
            var entry = Newtonsoft.Json.JsonConvert.DeserializeObject<SyncJournalEntry>(File.ReadAllText(path, Encoding.UTF8));
            entries[entry.Key] = entry;
        }
    }

    public void CaptureNote(string executionId, string symbol, string title, string text, string key) {
        if (string.IsNullOrWhiteSpace(executionId) || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("JOURNAL_NOTE_INVALID");
        // Without a caller key a fresh GUID is used, so such notes never collapse. With a key, a
        // second capture of the same "note/" key is ignored by Add.
        Add(new SyncJournalEntry { Key = "note/" + (key ?? Guid.NewGuid().ToString("D")), Kind = "upload", ExecutionId = executionId, Symbol = symbol, Title = title, Text = text });
    }

    public void CaptureLocalEvidence(string symbol, string title, string text, string key) {
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("JOURNAL_NOTE_INVALID");
        Add(new SyncJournalEntry { Key = "local/" + (key ?? Guid.NewGuid().ToString("D")), Kind = "local", Symbol = symbol, Title = title, Text = text });
    }

    public void CaptureOrderTransition(SyncOrderSnapshot snapshot, string executionId, string orderKey) {
        var fingerprint = snapshot.Fingerprint();
        // With no execution id the evidence stays as "history" for the order; with one it becomes
        // an upload entry. The fingerprint in the key makes two captures with the same fingerprint
        // collapse into one entry.
        if (executionId == null)
            Add(new SyncJournalEntry { Key = "history/" + orderKey + "/" + fingerprint, Kind = "history", OrderKey = orderKey, Symbol = snapshot.Symbol, Title = "ATAS order history", Text = snapshot.ToNote() });
        else
            Add(new SyncJournalEntry { Key = "transition/" + executionId + "/" + fingerprint, Kind = "upload", ExecutionId = executionId, OrderKey = orderKey, Symbol = snapshot.Symbol, Title = "ATAS order evidence", Text = snapshot.ToNote() });
    }

    public void LinkOrderHistory(string orderKey, string executionId) {
        SyncJournalEntry[] history;
        // The matches are copied into an array under the lock because Add, called in the loop
        // below, changes the dictionary being searched.
        lock (gate) history = entries.Values.Where(e => e.Kind == "history" && e.OrderKey == orderKey).ToArray();
        // Each history entry gets an upload copy keyed "link/<execution>/<history key>", so
        // linking the same order to the same execution twice adds nothing. The history entry
        // itself stays on disk.
        foreach (var entry in history)
            Add(new SyncJournalEntry { Key = "link/" + executionId + "/" + entry.Key, Kind = "upload", ExecutionId = executionId, OrderKey = orderKey, Symbol = entry.Symbol, Title = entry.Title, Text = entry.Text });
    }

    /// <summary>
    /// Returns a copy taken under the lock, so entries added meanwhile do not disturb the sender's
    /// loop.
    /// </summary>
    internal SyncJournalEntry[] PendingUploads() { lock (gate) return entries.Values.Where(e => e.Kind == "upload" && !e.Applied).ToArray(); }

    internal void MarkApplied(SyncJournalEntry entry) {
        // The shared entry object is changed, and its file under the same key hash is rewritten so
        // the flag persists.
        lock (gate) { entry.Applied = true; Save(entry); }
    }

    private void Add(SyncJournalEntry entry) {
        lock (gate) {
            // Duplicates are checked before capacity, so a repeated key is absorbed silently even
            // when the journal is full.
            if (entries.ContainsKey(entry.Key)) return;
            if (entries.Count >= capacity) throw new InvalidOperationException("JOURNAL_CAPACITY_REACHED");
            // The idempotency key is drawn once, when the entry is first stored, and saved with
            // it. Retries after a restart therefore reuse the same key.
            entry.IdempotencyKey = Guid.NewGuid().ToString("D");
            // The file is written before the entry enters the dictionary. If the write throws, the
            // entry is not kept in memory either and the caller gets the exception.
            Save(entry);
            entries.Add(entry.Key, entry);
        }
    }

    private void Save(SyncJournalEntry entry) {
        // The file name is the hex SHA-256 of the key, so keys containing slashes become flat
        // names and the same key always rewrites the same file.
        SyncSpool.AtomicWrite(Path.Combine(directory, SyncSpool.Hash(Encoding.UTF8.GetBytes(entry.Key)) + ".json"), Encoding.UTF8.GetBytes(json.Serialize(entry)));
    }
}

/// <summary>
/// Uploads journal entries once their fill is delivered: the execution's trades are looked up, and
/// with exactly one trade the entry is attached to it under its own idempotency key.
/// </summary>
public sealed class SyncJournalSender : IDisposable {
    private readonly SyncJournal journal;
    private readonly SyncSpool spool;
    private readonly ISyncTransport transport;
    private readonly Action<string> report;
    /// <summary>
    /// Set by RequestStop; it both ends the loop and cuts short any wait between passes.
    /// </summary>
    private readonly ManualResetEvent stop = new ManualResetEvent(false);
    private readonly SyncJson json = new SyncJson { MaxJsonLength = 64 * 1024 };
    private Thread thread;
    /// <summary>
    /// The last reported message, so an unchanged status is not repeated on every pass.
    /// </summary>
    private string lastReport;

    public SyncJournalSender(SyncJournal journal, SyncSpool spool, ISyncTransport transport, Action<string> status)
    { this.journal = journal; this.spool = spool; this.transport = transport; report = status; }

    public void Start() {
        if (thread != null) throw new InvalidOperationException("Sender already started.");
        thread = new Thread(Run) { IsBackground = true, Name = "ObriZa journal sender" };
        thread.Start();
    }

    private void Run() {
        // PumpOnce returns the milliseconds to wait before the next pass, and a stop during that
        // wait ends the loop at once. Any exception ends the thread after one report; the entries
        // stay on disk.
        try { while (!stop.WaitOne(0)) { var delay = PumpOnce(); if (stop.WaitOne(delay)) break; } }
        catch (Exception ex) { Report("JOURNAL PENDING error_type=" + ex.GetType().Name + ": notes retained locally."); }
    }

    internal int PumpOnce() {
        int applied = 0, waiting = 0;
        foreach (var entry in journal.PendingUploads()) {
            // A stop mid-pass returns at once and leaves the remaining entries pending.
            if (stop.WaitOne(0)) return 250;
            // An entry waits until its execution is delivered in the spool.
            if (!spool.IsDelivered(entry.ExecutionId)) { waiting++; continue; }
            // Sent without an idempotency key because it only looks up the execution's trades.
            var targets = transport.Send("POST", "/api/v2/journal/execution-targets", null, Json(new { source_execution_id = entry.ExecutionId }));
            // Any status other than 200 ends the whole pass, and Rejected chooses the delay.
            if (targets.StatusCode != 200) return Rejected(targets);
            var trades = json.Deserialize<Dictionary<string, object>>(targets.Body)["trades"] as List<object>;
            // Zero trades: not built yet. More than one: never guess; the entry stays pending.
            if (trades == null || trades.Count != 1) { waiting++; continue; }
            // The single trade's "trade_id" is read as a string.
            var tradeId = (string)((Dictionary<string, object>)trades[0])["trade_id"];
            // The entry's stored idempotency key goes with every attempt, so all retries of one
            // entry carry the same key.
            var annotation = transport.Send("POST", "/api/v2/journal/trade-annotations", entry.IdempotencyKey,
                Json(new { trade_id = tradeId, source_execution_id = entry.ExecutionId, title = entry.Title, text = entry.Text }));
            // The transport passes a 201's body on only as an error code, so the status alone confirms it.
            if (annotation.StatusCode != 201 || SyncProtocolError.ReadServerCode(annotation.Body) != null) return Rejected(annotation);
            journal.MarkApplied(entry);
            applied++;
        }
        // An applied count takes precedence over a waiting count. With neither, nothing is
        // reported.
        if (applied > 0) Report("JOURNAL NOTE APPLIED: " + applied + " note(s) attached to their ObriZa trade.");
        else if (waiting > 0) Report("JOURNAL PENDING: " + waiting + " note(s) wait for exactly one confirmed trade.");
        return 1000;
    }

    private int Rejected(SyncHttpResult result) {
        Report("JOURNAL PENDING http=" + result.StatusCode + " code=" + (SyncProtocolError.ReadServerCode(result.Body) ?? "HTTP_REJECTED") + ": notes retained, retrying later.");
        // Transient failures wait Retry-After seconds, capped at 300 and at least 2: 0 gives 2000
        // ms, 5 gives 5000 ms and 600 gives 300000 ms. Every other failure waits 30000 ms.
        return result.IsTransient ? Math.Max(2000, Math.Min(300, result.RetryAfterSeconds) * 1000) : 30000;
    }

    private byte[] Json(object value) { return Encoding.UTF8.GetBytes(json.Serialize(value)); }

    private void Report(string message) { if (message != lastReport) { lastReport = message; report(message); } }

    public void RequestStop() { stop.Set(); }

    public void Dispose() {
        RequestStop();
        // Setting stop first wakes the thread from its wait, and the join then covers a send in
        // progress. If the thread has not finished within 35 seconds, this throws before stop is
        // disposed.
        if (thread != null && !thread.Join(35000)) throw new InvalidOperationException("Journal sender shutdown incomplete.");
        stop.Dispose();
    }
}
