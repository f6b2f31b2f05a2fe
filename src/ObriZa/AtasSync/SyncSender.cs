/*
 * A background thread drains a durable spool one batch at a time. It submits each batch to a
 * journal API, then polls the resulting import operation until the server reports it applied. Each
 * PumpOnce call chooses POST or GET by whether the batch already holds an operation id. It checks
 * the receipt against the spool's account and the batch, records the status in the spool, and
 * returns how many milliseconds to wait. Transient results back off with jitter. Any rejection or
 * malformed receipt throws, which ends the loop and leaves the batch in the spool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ObriZa.AtasSync
{
    public sealed class SyncSender : IDisposable
    {
        private readonly SyncSpool spool;
        private readonly ISyncTransport transport;
        private readonly Action<string> report;
        /// <summary>
        /// Shared by Run, PumpOnce and Dispose; it is set by RequestStop and never reset, so a
        /// stopped sender cannot resume.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private readonly SyncJson json = new SyncJson { MaxJsonLength = 64 * 1024 };
        private Thread thread;
        /// <summary>
        /// Count of consecutive transient results, capped at 8 and reset to zero after any accepted
        /// receipt.
        /// </summary>
        private int failures;

        public SyncSender(SyncSpool spool, ISyncTransport transport, Action<string> status)
        { this.spool = spool; this.transport = transport; report = status; }
        public void Start()
        {
            if (thread != null) throw new InvalidOperationException("Sender already started.");
            thread = new Thread(Run) { IsBackground = true, Name = "ObriZa durable API sync sender" };
            thread.Start();
        }
        private void Run()
        {
            try
            {
                // The value PumpOnce returns is the wait before the next pump, and waiting on the
                // stop event lets a stop request cut that wait short.
                while (!stop.WaitOne(0))
                {
                    int delay = PumpOnce();
                    if (stop.WaitOne(delay)) break;
                }
            }
            catch (SyncConnectionException ex) when (ex.Code == "PRO_REQUIRED")
            { report("SYNC STOPPED: " + SyncConnectionException.UpgradeMessage + " Pending data retained."); }
            catch (SyncDeliveryException ex)
            { report("SYNC STOPPED http=" + ex.StatusCode + " stage=" + ex.Stage + " code=" + ex.Code + " retained_batch=true"); }
            catch (Exception ex)
            { report("SYNC STOPPED error_type=" + ex.GetType().Name + ": transport/protocol/spool requires operator review; evidence retained. Do not delete or resubmit under a new key."); }
        }
        public int PumpOnce()
        {
            // Stop is checked before reading the spool and again before sending, so a stop that
            // arrives during NextBatch avoids a network call.
            if (stop.WaitOne(0)) return 250;
            var batch = spool.NextBatch();
            if (batch == null) return 250;
            if (SyncSpool.IsBlocked(batch.Status)) throw new SyncDeliveryException(0, "poll", "SYNC_RECEIPT_BLOCKED");
            // A batch without an operation id has not been accepted yet, so it is POSTed with its
            // key and bytes; otherwise its import is polled with a bodyless GET.
            bool submit = batch.OperationId == null;
            string stage = submit ? "submit" : "poll";
            if (stop.WaitOne(0)) return 250;
            var result = transport.Send(submit ? "POST" : "GET",
                submit ? "/api/v2/journal/execution-batches" : "/api/v2/journal/execution-imports/" + batch.OperationId,
                submit ? batch.Key : null,
                submit ? spool.RequestBytes(batch) : null);
            if (result.IsTransient)
            {
                failures = Math.Min(8, failures + 1);
                // Retry-After is clamped to 0–300 seconds and compared with exponential backoff.
                // With failures=3 and no Retry-After, this is max(0, 500*8) = 4000 ms; at
                // failures=8, 500*256 is capped to 60000 ms. Then 0–250 ms of jitter is added.
                int delay = Math.Max(Math.Min(300, Math.Max(0, result.RetryAfterSeconds)) * 1000, Math.Min(60000, 500 * (1 << failures)));
                report("SYNC RETRY http=" + result.StatusCode + " retained_batch=true");
                return delay + new Random().Next(0, 251);
            }
            // Submit must return 202 and poll must return 200; any other non-transient status
            // stops the sender.
            if (result.StatusCode != (submit ? 202 : 200))
            {
                if (SyncConnectionException.IsProRequired(result.StatusCode, result.Body))
                    throw new SyncConnectionException(result.StatusCode, result.Body);
                string serverCode = SyncProtocolError.ReadServerCode(result.Body) ?? "HTTP_REJECTED";
                // A PRO_REQUIRED code only surfaces through the SyncConnectionException thrown
                // above, so here it is logged and thrown as a generic rejection.
                if (serverCode == "PRO_REQUIRED") serverCode = "HTTP_REJECTED";
                report("SYNC HTTP REJECTED status=" + result.StatusCode + " stage=" + stage + " code=" + serverCode + " retained_batch=true");
                throw new SyncDeliveryException(result.StatusCode, stage, serverCode);
            }
            if (result.ProtocolError != null) throw new SyncDeliveryException(result.StatusCode, stage, result.ProtocolError);
            Dictionary<string, object> body;
            try { body = json.Deserialize<Dictionary<string, object>>(result.Body); }
            catch { throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_INVALID_JSON"); }
            // The receipt must name this spool's account, the journal target, and a record count
            // equal to the batch's sequence count; counts arrive as either int or long.
            if (body == null || !body.ContainsKey("operation_id") || !body.ContainsKey("status") ||
                !(body["operation_id"] is string) || !(body["status"] is string) ||
                !body.ContainsKey("account_id") || !(body["account_id"] is string) || (string)body["account_id"] != spool.AccountId ||
                !body.ContainsKey("target") || !(body["target"] is string) || (string)body["target"] != "journal" ||
                !body.ContainsKey("record_count") || !((body["record_count"] is int) || (body["record_count"] is long)) ||
                Convert.ToInt64(body["record_count"], CultureInfo.InvariantCulture) != batch.Sequences.Length)
                throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_IDENTITY_MISMATCH");
            string operationId = (string)body["operation_id"], status = (string)body["status"];
            Guid parsed;
            // The id must round-trip through the lowercase hyphenated "D" format, must not be all
            // zeros, and on a poll must equal the stored id.
            if (!Guid.TryParse(operationId, out parsed) || parsed == Guid.Empty || parsed.ToString("D") != operationId ||
                (batch.OperationId != null && batch.OperationId != operationId))
                throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_IDENTITY_MISMATCH");
            if (!SyncSpool.ValidStatus(status)) throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_STATUS_INVALID");
            long? version = null;
            // The version is optional in general, but when present it must be a positive integer.
            if (body.ContainsKey("data_version") && body["data_version"] != null)
            {
                if (!(body["data_version"] is int) && !(body["data_version"] is long))
                    throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_VERSION_INVALID");
                version = Convert.ToInt64(body["data_version"], CultureInfo.InvariantCulture);
                if (version < 1) throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_VERSION_INVALID");
            }
            // An applied status is accepted only together with a data version.
            if (SyncSpool.IsApplied(status) && version == null)
                throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_VERSION_INVALID");
            // The status is persisted before the blocked check, so a blocked receipt is still
            // recorded in the spool before the sender stops.
            spool.RecordStatus(batch, operationId, status, version);
            failures = 0;
            report("SYNC RECEIPT status=" + status + " records=" + batch.Sequences.Length);
            object application;
            // An application error is only reported; it does not change the wait or the stored
            // status.
            if (body.TryGetValue("application_error", out application))
            {
                Dictionary<string, object> appError = application as Dictionary<string, object>;
                object appCode;
                if (appError != null && appError.TryGetValue("code", out appCode) && appCode is string code && code != "PRO_REQUIRED" && SyncProtocolError.IsKnownServerCode(code))
                    report("SYNC APPLICATION_PENDING code=" + code + " retained_batch=true");
            }
            if (SyncSpool.IsBlocked(status)) throw new SyncDeliveryException(result.StatusCode, stage, "SYNC_RECEIPT_BLOCKED");
            // Polls repeat every second until applied; once applied, the next batch is tried after
            // 250 ms.
            if (!SyncSpool.IsApplied(status)) return 1000;
            return 250;
        }
        public void RequestStop() { stop.Set(); }
        public void Dispose()
        {
            RequestStop();
            // If the thread is still running after 35 seconds, this throws before disposing the
            // stop event, which the thread may still be waiting on.
            if (thread != null && !thread.Join(35000))
                throw new InvalidOperationException("Sender shutdown incomplete; spool lock must remain held.");
            stop.Dispose();
        }
    }
}
