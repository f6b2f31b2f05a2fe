/*
 * Holds the indicator's settings, the sync lifecycle and the chart status model. Setters store
 * values under the gate and call SettingsEdited or CredentialsEdited, which restart the worker
 * when sync is requested. StartIfEnabled builds a RunConfiguration, pins the chart's trading
 * objects and starts Run on the thread pool. Run discovers the destination account, creates the
 * spool, transport, senders and optional journal, waits for one full Reconcile to succeed, then
 * reconciles on an interval. Live fill and order callbacks capture only after that first reconcile
 * and revalidate each time. Any thrown code goes to Halt, which pauses delivery and records the
 * code GetChartStatusSnapshot shows.
 */
#nullable disable
namespace ATAS.Indicators.ObriZa;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using global::ObriZa.AtasSync;
public sealed partial class ObriZaAtasSync : Indicator
{
    /// <summary>
    /// One Monitor lock covers settings, lifecycle flags, the active configuration, the spool and
    /// journal references and orderFills. Monitor locks re-enter, and UI-facing paths use TryEnter
    /// so they never wait on a busy worker.
    /// </summary>
    private readonly object gate = new();
    private string status = "Enter your ObriZa email, API secret and destination account, then enable sync. Chart settings are automatic. PRO or higher is required.";
    private string journalStatus = "Notes and order evidence are optional. Screenshots have no supported upload API.";
    private string email = "";
    private string secret = "";
    private string destinationAccountId = "";
    private string destinationAccountLabel = "";
    /// <summary>
    /// Delivery state read by GetChartStatusSnapshot: "waiting", "pending", "applied",
    /// "analytics_pending", "retry" or "connection_retry". StartIfEnabled, Run and SetStatus set
    /// it.
    /// </summary>
    private string deliveryState = "waiting";
    /// <summary>
    /// Last published status, returned by GetChartStatusSnapshot when the gate is busy. This
    /// starting value covers calls made before the first snapshot is built.
    /// </summary>
    private ChartStatusSnapshot chartSnapshot = new() { Title = "OBRIZA - STARTING", Tone = "neutral",
        Lines = ["Checking local setup. Open indicator settings to configure sync."] };
    private readonly ConcurrentQueue<Action> diagnosticQueue = new();
    private string loggingStatus = "Diagnostics are written without credentials, account IDs or API response bodies.";
    /// <summary>
    /// Maps a source order key to the native fill IDs captured for that order in the current run.
    /// Run clears it when a run starts and ends, and CaptureOptionalOrder links an order to a fill
    /// only when exactly one is recorded.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> orderFills = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the order object itself, so an order without an ID keeps the same generated key for
    /// as long as the object lives.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ATAS.DataFeedsCore.Order, LocalOrderIdentity>
        unidentifiedOrders = new();
    private string apiOrigin = "https://api.obriza.com";

    [Display(Name = "Source label override (normally blank)", GroupName = "Advanced overrides", Order = 56)]
    [Description("Normally automatic and stable across restarts. Keep an existing label unchanged. Only set a unique label when different broker connections expose identical account IDs on this installation; ATAS does not expose a reliable connection ID to indicators.")]
    public string NativeConnectionId { get; set; } = "";

    /// <summary>
    /// RefreshSourceDefaults overwrites this from the chart's portfolio whenever sync is not
    /// running, so edits are not kept.
    /// </summary>
    [Display(Name = "Chart trading account (automatic)", GroupName = "Detected chart", Order = 11)]
    [ReadOnly(true)]
    public string NativeAccountId { get; set; } = "";

    [Display(Name = "Chart instrument (automatic)", GroupName = "Detected chart", Order = 12)]
    [ReadOnly(true)]
    [Description("Exact Security.SecurityId, including its contract/exchange suffixes. No symbol stripping is performed.")]
    public string NativeSecurityId { get; set; } = "";

    /// <summary>
    /// RefreshSourceDefaults clears this override when the chart's security changes.
    /// ReadConfiguration rejects an override that differs from a detected continuous root.
    /// </summary>
    [Display(Name = "Symbol override (normally blank)", GroupName = "Advanced overrides", Order = 52)]
    [Description("Leave blank to use the detected chart symbol. Continuous futures send their stable root so ObriZa selects the contract from the opening fill's UTC execution date and keeps it until the position is flat. A continuous source cannot be overridden with a dated contract. Explicit dated futures retain their contract.")]
    public string ApiSymbol { get; set; } = "";

    [Display(Name = "Asset type (automatic)", GroupName = "Detected chart", Order = 14)]
    [ReadOnly(true)]
    public string AssetType { get; set; } = "";

    /// <summary>
    /// ReadConfiguration turns a blank value into TimeZoneInfo.Utc.Id. RefreshSourceDefaults clears
    /// the override when the chart account changes.
    /// </summary>
    [Display(Name = "Timezone override for non-UTC fills", GroupName = "Advanced overrides", Order = 54)]
    [Description("Normally blank: ATAS connector timestamps use UTC wall-clock values, including those the SDK labels Local. Set an OS timezone ID only for a provider with a different timestamp convention. PC/chart timezone is not used.")]
    public string ExecutionTimezoneId { get; set; } = "";

    [Browsable(false)]
    public bool AllowMissingCommission { get; set; } = true;

    /// <summary>
    /// AtasAutoSetup.ResolveCaptureStart turns this text into the run's CaptureStart; an unparsable
    /// value surfaces as a failure code through Halt.
    /// </summary>
    [Display(Name = "History start override (normally blank)", GroupName = "Advanced overrides", Order = 57)]
    [Description("Blank imports available cached fills from the lookback window (7 days by default), then new fills. An existing UTC start remains unchanged. For a deliberate cutover, set YYYY-MM-DDTHH:mm:ssZ before first sync, including original entries of open positions. Legacy imports do not share this sync's duplicate detection.")]
    public string CaptureFromUtc { get; set; } = "";

    /// <summary>
    /// ReadConfiguration rechecks 1..90, because the Range attribute does not enforce anything when
    /// the property is set.
    /// </summary>
    [Display(Name = "Cached fill lookback days", GroupName = "Reliability", Order = 20)]
    [Range(1, 90)]
    [Description("Reconciles only history currently exposed by this chart's trading manager. This does not download missing broker history.")]
    public int HistoryLookbackDays { get; set; } = 7;

    /// <summary>
    /// ReadConfiguration also rechecks 2..300, and Run waits this many seconds between reconcile
    /// passes.
    /// </summary>
    [Display(Name = "Reconcile interval seconds", GroupName = "Reliability", Order = 21)]
    [Range(2, 300)]
    public int ReconcileSeconds { get; set; } = 10;

    [Display(Name = "Capture order and comment evidence", GroupName = "Journal", Order = 30)]
    public bool CaptureOrderEvidence { get; set; } = true;

    /// <summary>
    /// CaptureManualNote resolves this ID through AtasCapture.SourceExecutionId; a blank value is
    /// not replaced with any other fill.
    /// </summary>
    [Display(Name = "Note target ATAS execution ID", GroupName = "Journal", Order = 31)]
    [Description("Exact native fill ID within the configured source account/security. Never defaults to the most recent trade.")]
    public string NoteExecutionId { get; set; } = "";

    [Display(Name = "Note title", GroupName = "Journal", Order = 32)]
    public string NoteTitle { get; set; } = "ATAS note";

    [Display(Name = "Note text", GroupName = "Journal", Order = 33)]
    public string NoteText { get; set; } = "";

    /// <summary>
    /// Host constructor: diagnostics go to SyncDiagnostics.DefaultDirectory, the spool goes under
    /// the user's local application data, and null is passed as the credential directory.
    /// </summary>
    public ObriZaAtasSync()
        : this(SyncDiagnostics.DefaultDirectory,
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "AtasApiSync"),
            null)
    {
    }

    /// <summary>
    /// Puts the spool and the credential store in subfolders of the given diagnostic directory,
    /// keeping all files under one root.
    /// </summary>
    internal ObriZaAtasSync(string diagnosticDirectory)
        : this(diagnosticDirectory, System.IO.Path.Combine(diagnosticDirectory, "spool"),
            System.IO.Path.Combine(diagnosticDirectory, "credentials")) { }

    /// <summary>
    /// Creates the diagnostics writer and the credential store before anything can report or
    /// restore a secret, then sets up the hidden-series chart drawing.
    /// </summary>
    private ObriZaAtasSync(string diagnosticDirectory, string captureDirectory, string credentialDirectory) : base(false)
    {
        Name = "ObriZa API Sync";
        diagnostics = new SyncDiagnostics(diagnosticDirectory);
        spoolRoot = captureDirectory;
        credentialStore = new SyncCredentialStore(credentialDirectory);
        InitializeChartStatus();
    }

    /// <summary>
    /// The getter reports the saved preference, syncRequested, not whether a run is active; the
    /// enabled field tracks that.
    /// </summary>
    [Display(Name = "Enable sync", GroupName = "ObriZa", Order = 10)]
    [Description("Saved with this indicator. PRO access is verified on every connection. Errors pause delivery without unchecking this preference; use Retry sync after correcting the cause.")]
    public bool EnableSync
    {
        get { lock (gate) return syncRequested; }
        set
        {
            lock (gate)
            {
                // A disposed indicator ignores the value.
                if (disposed) return;
                syncRequested = value;
                if (!value)
                {
                    // Bumping the generation makes any pending delayed restart in
                    // RequestSyncRestart give up. Cancelling the token ends Run, whose finally
                    // block unpublishes and stops the senders; spooled data stays on disk.
                    restartGeneration++;
                    enabled = false;
                    faultPaused = false;
                    cancellation?.Cancel();
                    chartFailureCode = null;
                    deliveryHttpStatus = null;
                    status = "Paused by you. Pending deliveries remain on disk.";
                    ReportDiagnostic("SYNC_PAUSED");
                }
            }
            // Before OnInitialize only the preference is stored, and OnInitialize calls
            // StartIfEnabled itself.
            if (value && initialized) RequestSyncRestart();
            RefreshSettings();
        }
    }

    /// <summary>
    /// Action trigger. The getter always returns false, so the property grid shows it unchecked,
    /// and setting true requests a restart. It is not serialized, so no saved value is replayed
    /// when settings load.
    /// </summary>
    [Display(Name = "Retry sync (set True)", GroupName = "Status", Order = 37)]
    [System.Xml.Serialization.XmlIgnore, JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool RetrySync
    {
        get => false;
        set { if (value) RequestSyncRestart(); }
    }

    /// <summary>
    /// Changing the email switches the credential profile. RestoreSavedCredential loads the secret
    /// saved for the new origin and email, or binds a secret typed earlier. CredentialsEdited runs
    /// outside the lock because it can restart the worker.
    /// </summary>
    [Display(Name = "ObriZa email", GroupName = "ObriZa", Order = 2)]
    public string Email
    {
        get => email;
        set
        {
            lock (gate)
            {
                if (email == value) return;
                email = value;
                RestoreSavedCredential();
            }
            CredentialsEdited();
        }
    }

    /// <summary>
    /// Kept out of every serializer. The setter goes through UpdateSavedCredential, which writes
    /// the value to the encrypted store for the current profile; a blank value does not clear it.
    /// </summary>
    [Display(Name = "ObriZa API secret (saved securely)", GroupName = "ObriZa", Order = 3)]
    [Description("Saved encrypted for your Windows user and this API/email profile. Ordinary edits and reloads do not remove it. Use Forget saved secret to delete it.")]
    [System.Xml.Serialization.XmlIgnore, JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    [PasswordPropertyText(true)]
    public string SyncSecret { get { lock (gate) return secret; } set { UpdateSavedCredential(value); } }

    /// <summary>
    /// Holds either the name the user typed or, once Run's discovery has finished, the resolved
    /// account ID.
    /// </summary>
    [Browsable(false)]
    public string DestinationAccountId
    {
        get { lock (gate) return destinationAccountId; }
        set { lock (gate) { if (destinationAccountId == value) return; destinationAccountId = value; } SettingsEdited(); }
    }

    /// <summary>
    /// Run stores this as "&lt;id&gt;\n&lt;name&gt;". A null value, or one longer than 550
    /// characters, is stored as "".
    /// </summary>
    [Browsable(false)]
    public string SavedDestinationAccountLabel { get { lock (gate) return destinationAccountLabel; } set { lock (gate) destinationAccountLabel = value != null && value.Length <= 550 ? value : ""; } }

    [Display(Name = "Destination ObriZa account", GroupName = "ObriZa", Order = 4)]
    [Description("Enter the account name shown in ObriZa, for example Sim101. A saved account's name is refreshed automatically when connecting.")]
    [System.Xml.Serialization.XmlIgnore, JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public string DestinationAccountName
    {
        // Shows the name part of the label when the label belongs to the current ID, and otherwise
        // the ID itself, both passed through AccountNameForDisplay. Example: ID "abc" with label
        // "abc\nSim101" shows "Sim101"; a GUID ID with an empty label shows "".
        get
        {
            lock (gate)
            {
                var selector = destinationAccountId ?? "";
                var prefix = selector + "\n";
                return AccountNameForDisplay(destinationAccountLabel.StartsWith(prefix, StringComparison.Ordinal)
                    ? destinationAccountLabel[prefix.Length..] : selector);
            }
        }
        set
        {
            lock (gate)
            {
                value = (value ?? "").Trim();
                // Re-entering the name already shown is ignored, except after
                // DESTINATION_ACCOUNT_NOT_IN_DISCOVERY, where the same name must still trigger a
                // new discovery.
                if (value == DestinationAccountName && chartFailureCode != "DESTINATION_ACCOUNT_NOT_IN_DISCOVERY") return;
                // The typed name becomes the selector that Run resolves to an ID; the old label is
                // dropped because it no longer matches.
                destinationAccountId = value;
                destinationAccountLabel = "";
            }
            SettingsEdited();
        }
    }

    /// <summary>
    /// Hides values that look like IDs rather than names: anything Guid.TryParse accepts, a
    /// "urn:uuid:" prefix, any 36-character string with dashes at positions 8, 13, 18 and 23, and
    /// text containing control characters. Null returns "". Example: "Sim101" comes back unchanged.
    /// </summary>
    private static string AccountNameForDisplay(string value)
    {
        value = value ?? "";
        return Guid.TryParse(value, out _) || value.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ||
            value.Length == 36 && value[8] == '-' && value[13] == '-' && value[18] == '-' && value[23] == '-' ||
            value.Any(char.IsControl) ? "" : value;
    }

    /// <summary>
    /// The origin is part of the credential profile, so a change reloads the secret for the new
    /// profile and then counts as a credential edit.
    /// </summary>
    [Display(Name = "API origin", GroupName = "Advanced overrides", Order = 50)]
    public string ApiOrigin { get => apiOrigin; set { lock (gate) { if (apiOrigin == value) return; apiOrigin = value; RestoreSavedCredential(); } CredentialsEdited(); } }

    /// <summary>
    /// The loopback flag changes how NormalizeOrigin treats the origin, which also changes the
    /// credential profile.
    /// </summary>
    [Display(Name = "Allow loopback HTTP for local testing", GroupName = "Advanced overrides", Order = 51)]
    public bool AllowLoopbackHttp { get => allowLoopbackHttp; set { lock (gate) { if (allowLoopbackHttp == value) return; allowLoopbackHttp = value; RestoreSavedCredential(); } CredentialsEdited(); } }

    [Display(Name = "Subscription requirement / upgrade", GroupName = "ObriZa", Order = 7)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string SubscriptionRequirement => "Active PRO or higher required. Upgrade: " + SyncConnectionException.SubscriptionUrl;

    /// <summary>
    /// Persisted copies of the last detected account and security. RefreshSourceDefaults compares
    /// against them to notice a source change across reloads.
    /// </summary>
    [Browsable(false)] public string LastMappedAccountId { get => lastDetectedAccount; set => lastDetectedAccount = value; }
    [Browsable(false)] public string LastMappedSecurityId { get => lastDetectedSecurity; set => lastDetectedSecurity = value; }

    /// <summary>
    /// Action trigger that re-reads the chart's account and instrument. It is refused while a run
    /// is active. Without a selected account and instrument it only sets a failure code and leaves
    /// the settings as they were.
    /// </summary>
    [Browsable(false)]
    [System.Xml.Serialization.XmlIgnore]
    public bool CopySelectedSource
    {
        get => false;
        set
        {
            if (!value) return;
            lock (gate)
            {
                if (enabled) { status = "Disable sync before copying a different source."; RefreshSettings(); return; }
                var manager = TradingManager;
                if (manager?.Portfolio == null || manager.Security == null || string.IsNullOrWhiteSpace(manager.Portfolio.AccountID) ||
                    string.IsNullOrWhiteSpace(manager.Security.SecurityId))
                {
                    chartFailureCode = "CHART_TRADING_SOURCE_UNAVAILABLE";
                    status = "Source not copied: select a chart trading account and instrument first. Existing settings were kept.";
                    RefreshSettings();
                    return;
                }
                RefreshSourceDefaults();
                // An empty AssetType after detection means the instrument type is unsupported.
                chartFailureCode = AssetType.Length == 0 ? "SOURCE_INSTRUMENT_TYPE_MISMATCH" : null;
                status = AssetType.Length == 0
                    ? "The selected ATAS security is not a supported stock or future. Account/security copied; choose a supported instrument."
                    : "Chart settings detected automatically. Complete the remaining setup fields, then enable.";
            }
            RefreshSettings();
        }
    }

    /// <summary>
    /// Hidden, persisted flag. RefreshSourceDefaults resets it on any account or security change,
    /// and it is part of ConfigurationKey.
    /// </summary>
    [Browsable(false)] public bool ConfirmUsdMapping { get; set; }

    /// <summary>
    /// RefreshSourceDefaults sets this to the inverse of the portfolio's IsRealAccount, and
    /// ReadConfiguration turns it into the "simulation" or "live" source mode.
    /// </summary>
    [Display(Name = "Simulated account (automatic)", GroupName = "Detected chart", Order = 16)]
    [ReadOnly(true)]
    [Description("Detected from the chart trading account. Use a separate ObriZa destination for simulated trades. Detectable replay is always rejected.")]
    public bool AllowNonRealAccounts { get; set; }

    [Display(Name = "Require broker commission (normally off)", GroupName = "Advanced overrides", Order = 55)]
    [Description("Missing commission normally imports as zero. Enable only to stop capture when a broker omits commission. Supplied commission is always retained; later corrections require reconciliation.")]
    public bool RequireBrokerCommission { get; set; }

    /// <summary>
    /// Checked in this order: an unsupported type when a security is present, then a continuous
    /// root, then the manual override, then the detected symbol, and last a message that no symbol
    /// was resolved.
    /// </summary>
    [Display(Name = "ObriZa symbol", GroupName = "Detected chart", Order = 13)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string DetectedSymbol => !string.IsNullOrWhiteSpace(NativeSecurityId) && AssetType != "stock" && AssetType != "future" && AssetType != "cryptocurrency"
        ? "Unsupported instrument type in this ATAS connector"
        : detectedContractMode == "continuous" ? detectedApiSymbol + " (continuous; execution-date contract, retained until flat)"
        : string.IsNullOrEmpty(ApiSymbol) ? detectedApiSymbol ?? "Not resolved; a verified symbol override is required" : $"{ApiSymbol} (manual override)";

    /// <summary>
    /// A currency error takes priority. Crypto shows the resolved quote currency, or "Stablecoin"
    /// when none resolves; other assets show whether ATAS supplied USD metadata or USD was assumed.
    /// </summary>
    [Display(Name = "Currency check", GroupName = "Detected chart", Order = 15)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string DetectedCurrency => detectedCurrencyError != null ? "Unsupported: " + SetupHelp(detectedCurrencyError)
        : AssetType == "cryptocurrency" ? (AtasAutoSetup.CryptoQuoteCurrency(detectedApiSymbol) ?? "Stablecoin") + " quote normalized to USD at 1:1 (ObriZa crypto convention)"
        : detectedUsdMapping ? "USD verified from ATAS" : "USD default (ATAS omitted currency metadata)";

    [Display(Name = "Queue this note (set True)", GroupName = "Journal", Order = 34)]
    [System.Xml.Serialization.XmlIgnore]
    public bool QueueNote
    {
        get => false;
        set { if (value) CaptureManualNote(); }
    }

    [Display(Name = "Sync status", GroupName = "Status", Order = 40)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string SyncStatus { get { lock (gate) return FriendlySyncStatus(); } }

    /// <summary>
    /// Caller holds the gate. A destination UUID failure and sender retry messages are rewritten
    /// for users, and any other status is returned as is. Example: "SYNC RETRY ... http=503 ..."
    /// gives the unavailable text with "(HTTP 503)"; a missing or zero http value omits that part.
    /// </summary>
    private string FriendlySyncStatus()
    {
        if (chartFailureCode == "DESTINATION_ACCOUNT_UUID_INVALID") return SetupHelp(chartFailureCode) + " Your pending trades are kept.";
        if (status != null && status.StartsWith("SYNC RETRY", StringComparison.Ordinal))
        {
            var http = SenderMetric(status, "http=", 599);
            return "ObriZa is temporarily unavailable" + (http is > 0 ? $" (HTTP {http})" : "") +
                ". Your trades are saved locally. Retrying automatically.";
        }
        return status;
    }

    [Display(Name = "Journal status", GroupName = "Status", Order = 41)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string JournalStatus { get { lock (gate) return journalStatus; } }

    [Display(Name = "Setup checklist", GroupName = "Status", Order = 38)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string SetupChecklist => CurrentSetupChecklist();

    /// <summary>
    /// Action trigger for a local check, active only while no run is going. It builds a throwaway
    /// configuration, validates the chart source against it, then clears that copy's secret. A
    /// failure goes to Halt, which sets faultPaused, so StartIfEnabled stays blocked until a retry
    /// or a source change clears it. While a run is active it only refreshes.
    /// </summary>
    [Display(Name = "Validate setup / refresh status (set True)", GroupName = "Status", Order = 39)]
    [System.Xml.Serialization.XmlIgnore]
    public bool ValidateSetup
    {
        get => false;
        set
        {
            if (!value) return;
            lock (gate)
            {
                if (!enabled)
                {
                    try
                    {
                        var configuration = ReadConfiguration();
                        try { ValidateSelectedSource(configuration); }
                        finally { configuration.Secret = null; }
                        status = "Local setup is valid. Enable sync to verify PRO access and the destination through the API.";
                        chartFailureCode = null;
                        ReportDiagnostic("LOCAL_SETUP_VALID");
                    }
                    catch (Exception error) { Halt(error); }
                }
            }
            RefreshSettings();
        }
    }

    [Display(Name = "Diagnostic log file", GroupName = "Status", Order = 43)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string DiagnosticLogFile => diagnostics.FilePath;

    [Display(Name = "Logging status", GroupName = "Status", Order = 44)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string LoggingStatus { get { lock (gate) return loggingStatus; } }

    [Display(Name = "Indicator build", GroupName = "Status", Order = 45)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string IndicatorBuild => "2026-10-18 launch-rc2: status beside chart provider caption";

    [Display(Name = "Selected ATAS source", GroupName = "Status", Order = 42)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string SelectedSource
    {
        get
        {
            var manager = TradingManager;
            return manager != null
                ? $"Account: {manager.Portfolio?.AccountID}; Security: {manager.Security?.SecurityId}; Code: {manager.Security?.Code}; Type: {manager.Security?.Type}"
                : "Chart trading manager unavailable";
        }
    }

    /// <summary>
    /// Called by ATAS for each bar. While no run is active, it refreshes the detected source at
    /// most once a second. The deadline is a tick count in nextSourceRefresh, read and written with
    /// Interlocked for atomic 64-bit access. The block runs only when the gate is free, so bar
    /// processing never waits on the worker.
    /// </summary>
    protected override void OnCalculate(int bar, decimal value)
    {
        if (!enabled && !disposed && DateTime.UtcNow.Ticks >= Interlocked.Read(ref nextSourceRefresh) && Monitor.TryEnter(gate))
        {
            try
            {
                // The next deadline is set first, inside the lock, so bars in the following second
                // skip this block.
                Interlocked.Exchange(ref nextSourceRefresh, DateTime.UtcNow.AddSeconds(1).Ticks);
                RefreshSourceDefaults();
            }
            finally { Monitor.Exit(gate); }
            StartIfEnabled();
            RefreshSettings();
        }
    }

    /// <summary>
    /// initialized is set in the same lock as the first credential restore. RefreshSettings,
    /// RequestSyncRestart and the settings setters act only after this point. The diagnostic marker
    /// codes are recorded next, and then a saved enable preference is started.
    /// </summary>
    protected override void OnInitialize()
    {
        base.OnInitialize();
        lock (gate) { RestoreSavedCredential(retryMissing: true); initialized = true; RefreshSourceDefaults(); }
        ReportDiagnostic("INDICATOR_INITIALIZED");
        ReportDiagnostic("INDICATOR_BUILD_20261018");
        ReportDiagnostic("LAUNCH_RC2_BUILD");
        ReportDiagnostic("CHART_STATUS_BUILD");
        ReportDiagnostic("CONTINUOUS_FUTURES_BUILD");
        ReportDiagnostic("AUTO_SETUP_BUILD");
        ReportDiagnostic("SEAMLESS_DEFAULTS_BUILD");
        ReportDiagnostic("DELIVERY_DIAGNOSTICS_BUILD");
        ReportDiagnostic("SAVED_SETTINGS_BUILD");
        RefreshSettings();
        StartIfEnabled();
    }

    /// <summary>
    /// After ATAS recalculates, the running configuration is compared with the current settings.
    /// Once discovery has resolved an ID, the key is recomputed with the run's original selector,
    /// because Run writes the resolved ID into DestinationAccountId and that write alone must not
    /// look like a change. A different key restarts the worker; otherwise a stopped sync is started
    /// if requested.
    /// </summary>
    protected override void OnFinishRecalculate()
    {
        base.OnFinishRecalculate();
        bool reconfigure;
        lock (gate)
        {
            RestoreSavedCredential();
            reconfigure = active != null && active.Key != ConfigurationKey(active.AccountId != null ? active.AccountSelector : null);
            RefreshSourceDefaults();
        }
        if (reconfigure) RequestSyncRestart(); else StartIfEnabled();
        RefreshSettings();
    }

    /// <summary>
    /// Stops everything under the lock, wipes the secret and any unbound secret from memory, and
    /// closes the window before base disposal; spooled data stays on disk.
    /// </summary>
    protected override void OnDispose()
    {
        lock (gate) { disposed = true; enabled = false; restartGeneration++; cancellation?.Cancel(); status = "Removed. Pending deliveries remain on disk."; secret = ""; unboundSecret = null; }
        DisposeQuickSettings();
        ReportDiagnostic("INDICATOR_REMOVED");
        base.OnDispose();
    }

    /// <summary>
    /// Starts Run when sync is requested and nothing blocks it. It returns quietly while a previous
    /// worker is still running, because RequestSyncRestart waits for that worker and then calls
    /// back here. faultPaused keeps a halted run from restarting itself on the next OnCalculate.
    /// </summary>
    private void StartIfEnabled()
    {
        RunConfiguration config;
        CancellationToken token;
        lock (gate)
        {
            if (!initialized || disposed || !syncRequested || faultPaused || worker != null && !worker.IsCompleted) return;
            // After a shutdown that could not stop the senders, the old spool lock is still held,
            // so a new start is refused until ATAS restarts.
            if (shutdownBlocked)
            {
                enabled = false;
                status = "Previous sender shutdown is incomplete. Restart ATAS before resuming; preserve the spool.";
                return;
            }
            try
            {
                RestoreSavedCredential(retryMissing: true);
                RefreshSourceDefaults();
                // Sync stays requested but idle until the chart has both an account and an
                // instrument; OnCalculate keeps retrying.
                if (TradingManager?.Portfolio == null || TradingManager.Security == null)
                {
                    status = "Sync is enabled. Waiting for the chart's trading account and instrument.";
                    return;
                }
                // ReadConfiguration throws a failure code for incomplete or unsupported settings,
                // and Halt turns it into a paused state.
                config = ReadConfiguration();
                enabled = true;
                chartFailureCode = null;
                deliveryHttpStatus = null;
                deliveryState = "waiting";
                lastAppliedUtc = default;
                lastAppliedCount = 0;
                // Pinning stores the manager, portfolio and security objects.
                // ValidateSelectedSource and SnapshotFill later compare them by reference, so a
                // reconnect that replaces those objects stops the run.
                PinSource(config);
                // Any earlier worker has completed by this point, so its token source is disposed
                // and this run gets a fresh token.
                cancellation?.Dispose();
                cancellation = new();
                token = cancellation.Token;
                status = "Verifying PRO subscription and destination account through the ObriZa API...";
                ReportDiagnostic("ACCOUNT_DISCOVERY_STARTED");
                RefreshSettings();
                worker = Task.Run(() => Run(config, token));
            }
            catch (Exception error) { Halt(error); }
        }
    }

    /// <summary>
    /// Worker body for one run. It discovers the destination with retry and records the resolved
    /// account, then checks that the server accepts the asset type. It creates the spool,
    /// transport, senders and optional journal and publishes them under the gate. After one
    /// successful reconcile it starts the senders and reconciles every ReconcileSeconds. Each step
    /// re-enters the gate and calls RequireConfiguration and ValidateSelectedSource, so a settings
    /// or chart change ends the run by exception. Exceptions caused by cancellation end silently;
    /// others go to Halt.
    /// </summary>
    private async Task Run(RunConfiguration config, CancellationToken token)
    {
        string resolvedAccountId = null;
        SyncAccountDirectory directory = null;
        // Discovery backoff in seconds: 2, 4, 8, 16, 32, then 60 for every later attempt.
        var retryDelay = 2;
        SyncBasicTransport delivery = null;
        SyncSender sender = null;
        SyncJournalSender journalSender = null;
        SyncSpool localSpool = null;
        try
        {
            while (!token.IsCancellationRequested && directory == null)
            {
                lock (gate) RequireConfiguration(config);
                var discoveryFailedTransiently = false;
                try
                {
                    // Each attempt uses a short-lived transport with no client instance or
                    // account, since neither exists before discovery.
                    using var discoveryAttempt = new SyncBasicTransport(config.Origin, config.AllowHttp, config.Email, config.Secret, null, null);
                    directory = SyncAccountDirectory.Fetch(discoveryAttempt);
                }
                catch (SyncConnectionException error) when (!IsRetryableDiscovery(error)) { throw; }
                catch (SyncConnectionException error)
                {
                    discoveryFailedTransiently = true;
                    ReportDiagnostic("ACCOUNT_DISCOVERY_RETRY", error.StatusCode);
                    SetStatus($"Account discovery temporarily unavailable (HTTP {error.StatusCode}). Retrying; sync is not active yet.");
                }
                if (discoveryFailedTransiently)
                {
                    // The delay observes the token, so disabling during backoff ends the loop at
                    // once.
                    await Task.Delay(TimeSpan.FromSeconds(retryDelay), token).ConfigureAwait(false);
                    retryDelay = Math.Min(retryDelay * 2, 60);
                }
            }

            // Cancellation is checked again because discovery can finish after the token was
            // cancelled.
            token.ThrowIfCancellationRequested();
            resolvedAccountId = directory.ResolveAccount(config.AccountSelector);
            // The resolved ID replaces the typed selector in the settings, and the label records
            // the account name. Single throws unless the ID appears exactly once in the directory.
            // From here on, RequireConfiguration compares DestinationAccountId with
            // config.AccountId.
            lock (gate) { token.ThrowIfCancellationRequested(); RequireConfiguration(config); config.AccountId = resolvedAccountId; destinationAccountId = resolvedAccountId; destinationAccountLabel = resolvedAccountId + "\n" + directory.Accounts.Single(account => account.AccountId == resolvedAccountId).Name; }
            ReportDiagnostic("ACCOUNT_AND_PRO_VERIFIED");
            RefreshSettings();
            // The server's list of supported asset types decides whether this chart's asset type
            // can be delivered at all.
            if (!directory.SupportedAssetTypes.Contains(config.Mapping.AssetType))
                throw new InvalidOperationException("API_ASSET_TYPE_NOT_SUPPORTED");
            lock (gate) { token.ThrowIfCancellationRequested(); RequireConfiguration(config); ValidateSelectedSource(config); }
            var clientInstance = SyncIdentity.Resolve(spoolRoot, config.Origin, config.Email, config.Mapping.NativeBinding, config.AccountId);
            // Spool limits for this run: batches of 100 events, at most 10000 events and 128 MB.
            // The capture contract is a hash of the capture rules, and the upgradeable list
            // carries alternative contract hashes for the same run.
            var settings = new SyncSettings
            {
                Origin = config.Origin, AllowLoopbackHttp = config.AllowHttp, Email = config.Email,
                AccountId = config.AccountId, ClientInstanceId = clientInstance,
                NativeAccountName = config.Mapping.NativeBinding, SpoolRoot = spoolRoot, BatchSize = 100, MaximumEvents = 10000,
                MaximumMegabytes = 128,
                CaptureContract = BuildCaptureContract(config, config.Mapping.Timezone?.Id ?? "UTC-tagged-only"),
                UpgradeableCaptureContracts = CompatibleCaptureContracts(config)
            };
            localSpool = new SyncSpool(settings);
            delivery = new SyncBasicTransport(config.Origin, config.AllowHttp, config.Email, config.Secret,
                clientInstance, config.AccountId);
            SyncJournal syncJournal = null;
            // The journal is optional. If it cannot be opened, a journal fault is recorded and
            // fill capture continues without order or note evidence.
            try { syncJournal = new SyncJournal(localSpool.Root, 256); }
            catch
            {
                lock (gate)
                {
                    journalCaptureFault = true;
                    journalStatus = "Optional journal storage needs attention; existing evidence retained. Fill capture and delivery continue.";
                }
            }
            // The senders are created here but started only after the first successful Reconcile.
            sender = new SyncSender(localSpool, delivery, SetStatus);
            if (syncJournal != null)
                journalSender = new SyncJournalSender(syncJournal, localSpool, delivery, SetJournalStatus);

            // The checks repeat just before publishing, because settings can change while the
            // spool and transport are built. Once active and spool are set, OnNewMyTrade can
            // capture, but only after initialSnapshotReady.
            lock (gate)
            {
                token.ThrowIfCancellationRequested();
                RequireConfiguration(config); ValidateSelectedSource(config);
                active = config; spool = localSpool; journal = syncJournal; orderFills.Clear(); initialSnapshotReady = false;
                if (syncJournal != null) journalCaptureFault = false;
            }
            // The first reconcile is retried every second until it returns true. It fails only
            // when the cached fill list changed during the read.
            while (!token.IsCancellationRequested)
            {
                // Success marks the initial snapshot ready and starts both senders inside the
                // lock, so live callbacks and the senders start from the same state.
                lock (gate) { token.ThrowIfCancellationRequested(); RequireConfiguration(config); ValidateSelectedSource(config); if (Reconcile(config)) { initialSnapshotReady = true; sender.Start(); journalSender?.Start(); status = "Connected. Watching this chart's fills; available recent history checked. Open the gear for delivery confirmations."; deliveryState = "waiting"; ReportDiagnostic("SYNC_ACTIVE"); RefreshSettings(); break; } }
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
            // Regular reconcile passes; their result is ignored because the next pass repeats the
            // read.
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(config.ReconcileSeconds), token).ConfigureAwait(false);
                lock (gate) { token.ThrowIfCancellationRequested(); RequireConfiguration(config); ValidateSelectedSource(config); Reconcile(config); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception error) { lock (gate) Halt(error); }
        finally
        {
            // Published references are cleared first, under the gate, so callbacks stop writing to
            // a spool that is about to be disposed.
            lock (gate) { initialSnapshotReady = false; active = null; spool = null; journal = null; orderFills.Clear(); }
            // Each sender is asked to stop and then disposed; any throw marks the shutdown as
            // incomplete.
            var senderStopped = true;
            try { sender?.RequestStop(); } catch { senderStopped = false; }
            try { journalSender?.RequestStop(); } catch { senderStopped = false; }
            try { journalSender?.Dispose(); } catch { senderStopped = false; }
            try { sender?.Dispose(); } catch { senderStopped = false; }
            // The transport and spool are disposed only after both senders stopped cleanly.
            if (senderStopped)
            {
                try { delivery?.Dispose(); localSpool?.Dispose(); }
                catch { lock (gate) Halt(new InvalidOperationException("RESOURCE_CLEANUP_FAILED")); }
            }
            else lock (gate)
            {
                // Disposing the spool releases its lifetime lock. Keep it rooted until process exit so a
                // restarted connector cannot mutate authenticated bytes behind a delivery task that has
                // ignored best-effort cancellation.
                shutdownBlocked = true; enabled = false; faultPaused = true;
                retainedResources = [sender, journalSender, delivery, localSpool];
                status = "Sender shutdown incomplete. Spool lock retained. Restart ATAS before resuming; preserve pending evidence.";
                ReportDiagnostic("SENDER_SHUTDOWN_INCOMPLETE"); RefreshSettings();
            }
            // The run's copy of the secret is dropped whatever the outcome.
            config.Secret = null;
        }
    }

    /// <summary>
    /// Caller holds the gate. Copies the manager's cached fills, converts each to evidence, and
    /// keeps those inside the lookback window and at or after CaptureStart. It feeds them to
    /// CaptureFill oldest first, with the native ID breaking ties so the order repeats. It returns
    /// false only when the cached list changed during the copy. Every pass sends the whole window
    /// to CaptureFill again, and CaptureFill does not skip fills already seen.
    /// </summary>
    private bool Reconcile(RunConfiguration config)
    {
        var manager = TradingManager;
        ATAS.DataFeedsCore.MyTrade[] myTrades;
        try { myTrades = manager.MyTrades.ToArray(); }
        catch (InvalidOperationException)
        {
            status = "Cached fills changed while being read. Reconciliation will retry; no snapshot checkpoint advanced.";
            return false;
        }
        // SnapshotFill throws for any cached trade not owned by the pinned portfolio and security;
        // that exception leaves Reconcile and halts the run.
        var snapshots = myTrades.Select(trade => SnapshotFill(trade, config.SourcePortfolio, config.SourceSecurity, config.Mapping.Connection)).ToArray();
        var now = DateTime.UtcNow;
        // Example: with 7 lookback days, a fill 8 days old is skipped. One 6 days old is kept,
        // provided it is also at or after CaptureStart.
        var cutoff = now.AddDays(-config.LookbackDays);
        var ordered = snapshots.Select(v => (Evidence: v, Utc: AtasCapture.ToUtc(v.Time, config.Mapping.Timezone)))
            .Where(v => v.Utc >= cutoff && v.Utc >= config.CaptureStart)
            .OrderBy(v => v.Utc).ThenBy(v => v.Evidence.NativeId, StringComparer.Ordinal).ToArray();
        foreach (var (evidence, _) in ordered) CaptureFill(evidence, config);
        // The history count is reported only on the first successful pass of a run.
        if (!initialSnapshotReady)
            ReportDiagnostic("INITIAL_HISTORY_RECONCILED", count: ordered.Length);
        // Failures in order evidence only flag the journal, because fill capture for this pass has
        // already finished.
        if (config.CaptureOrders && journal != null)
        {
            try
            {
                foreach (var order in manager.Orders.ToArray()) CaptureOptionalOrder(order, config);
            }
            catch
            {
                journalCaptureFault = true;
                journalStatus = "Order history snapshot unavailable; fill capture continues. Reconcile optional order evidence.";
            }
        }
        return true;
    }

    /// <summary>
    /// ATAS callback for a new own fill. Each callback is counted for the status line, even while
    /// sync is disabled. Fills that arrive before the first reconcile are not captured here; they
    /// are left to the reconcile passes, which read the cached list. Any validation or capture
    /// error halts the run.
    /// </summary>
    protected override void OnNewMyTrade(ATAS.DataFeedsCore.MyTrade trade)
    {
        lock (gate)
        {
            if (disposed) return;
            fillCallbackCount++;
            lastFillCallbackUtc = DateTime.UtcNow;
            RefreshSettings();
            if (!enabled)
            {
                ReportDiagnostic("FILL_CALLBACK_SYNC_DISABLED");
                return;
            }
            if (!initialSnapshotReady || active == null || spool == null || cancellation.IsCancellationRequested)
            {
                ReportDiagnostic("FILL_CALLBACK_WAITING_FOR_SETUP");
                return;
            }
            try
            {
                RequireConfiguration(active);
                ValidateSelectedSource(active);
                var snapshot = SnapshotFill(trade, active.SourcePortfolio, active.SourceSecurity, active.Mapping.Connection);
                var nativeId = CaptureFill(snapshot, active);
                // A null native ID means the fill is older than CaptureStart and was skipped.
                ReportDiagnostic(nativeId == null ? "FILL_BEFORE_CAPTURE_START" : "FILL_CALLBACK_SAVED");
                // The fill ID is passed for linking only when the fill names the same order ID as
                // the order object; otherwise CaptureOptionalOrder decides from orderFills.
                if (nativeId != null && active.CaptureOrders && trade.Order != null)
                    CaptureOptionalOrder(trade.Order, active,
                        !string.IsNullOrWhiteSpace(snapshot.OrderId) && trade.Order.Id == snapshot.OrderId ? nativeId : null);
            }
            catch (Exception error) { Halt(error); }
        }
    }

    protected override void OnNewOrder(ATAS.DataFeedsCore.Order order) => OnObservedOrder(order);
    protected override void OnOrderChanged(ATAS.DataFeedsCore.Order order) => OnObservedOrder(order);

    /// <summary>
    /// Shared handler for new and changed orders. It records order evidence only while a run is
    /// active with a journal and order capture on, and it halts on a validation failure.
    /// </summary>
    private void OnObservedOrder(ATAS.DataFeedsCore.Order order)
    {
        lock (gate)
        {
            if (!enabled || disposed || !initialSnapshotReady || active == null || journal == null || !active.CaptureOrders || cancellation.IsCancellationRequested) return;
            try
            {
                RequireConfiguration(active);
                ValidateSelectedSource(active);
                CaptureOptionalOrder(order, active);
            }
            catch (Exception error) { Halt(error); }
        }
    }

    /// <summary>
    /// Converts one SDK trade into fill evidence. The trade must reference the exact portfolio and
    /// security objects pinned for the run. Account and security IDs come from the trade, falling
    /// back to its portfolio and security, and the two must agree when both are present. Buy and
    /// Sell become "buy" and "sell"; any other direction gives "".
    /// </summary>
    private static AtasFillEvidence SnapshotFill(ATAS.DataFeedsCore.MyTrade trade, ATAS.DataFeedsCore.Portfolio selectedPortfolio,
        ATAS.DataFeedsCore.Security selectedSecurity, string sourceName)
    {
        if (trade == null) throw new InvalidOperationException("EXECUTION_MISSING");
        if (selectedPortfolio == null || selectedSecurity == null || !ReferenceEquals(trade.Portfolio, selectedPortfolio) ||
            !ReferenceEquals(trade.Security, selectedSecurity))
            throw new InvalidOperationException("EXECUTION_SOURCE_OWNERSHIP_UNVERIFIED");
        // Example: a trade with a blank AccountID uses its portfolio's AccountID. A trade
        // AccountID "A1" with portfolio "A2" throws the account conflict code.
        var accountId = string.IsNullOrWhiteSpace(trade.AccountID) ? trade.Portfolio?.AccountID : trade.AccountID;
        var securityId = string.IsNullOrWhiteSpace(trade.SecurityId) ? trade.Security?.SecurityId : trade.SecurityId;
        if (!string.IsNullOrWhiteSpace(trade.Portfolio?.AccountID) && trade.Portfolio.AccountID != accountId)
            throw new InvalidOperationException("EXECUTION_ACCOUNT_METADATA_CONFLICT");
        if (!string.IsNullOrWhiteSpace(trade.Security?.SecurityId) && trade.Security.SecurityId != securityId)
            throw new InvalidOperationException("EXECUTION_SECURITY_METADATA_CONFLICT");
        return new(accountId, securityId, trade.Id, trade.OrderId,
            trade.OrderDirection == ATAS.DataFeedsCore.OrderDirections.Buy ? "buy" :
                trade.OrderDirection == ATAS.DataFeedsCore.OrderDirections.Sell ? "sell" : "",
            trade.Time, trade.Volume, trade.Price, trade.Commission, trade.CommissionCurrency, sourceName);
    }

    /// <summary>
    /// Caller holds the gate and a published spool. Returns the native fill ID, or null when the
    /// fill's UTC time is before CaptureStart. After the spool takes the evidence, the fill is
    /// recorded under its source order key for later order linking.
    /// </summary>
    private string CaptureFill(AtasFillEvidence value, RunConfiguration config)
    {
        if (AtasCapture.ToUtc(value.Time, config.Mapping.Timezone) < config.CaptureStart) return null;
        var evidence = AtasCapture.CreateFill(value, config.Mapping);
        spool.Capture(evidence);
        if (!string.IsNullOrWhiteSpace(value.OrderId))
        {
            var orderId = AtasCapture.SourceOrderId(config.Mapping, value.OrderId);
            if (!orderFills.TryGetValue(orderId, out var ids)) orderFills[orderId] = ids = new(StringComparer.Ordinal);
            ids.Add(evidence.NativeFillId);
        }
        return evidence.NativeFillId;
    }

    /// <summary>
    /// Records an order snapshot in the journal and links it to a fill when exactly one is known.
    /// Every failure is caught here and only sets the journal fault, including the source mismatch
    /// thrown inside the try, so order problems never halt fill capture. An order whose objects are
    /// not the pinned ones is kept as local evidence and not linked.
    /// </summary>
    private void CaptureOptionalOrder(ATAS.DataFeedsCore.Order order, RunConfiguration config, string exactFillId = null)
    {
        if (journal == null) return;
        try
        {
            if (order == null) return;
            // IDs come from the order, falling back to its portfolio and security.
            var account = order.AccountID ?? order.Portfolio?.AccountID;
            var security = order.SecurityId ?? order.Security?.SecurityId;
            if (account != config.Mapping.Account || security != config.Mapping.Security)
                throw new InvalidOperationException("ORDER_SOURCE_MISMATCH");
            if (!ReferenceEquals(order.Portfolio, config.SourcePortfolio) || !ReferenceEquals(order.Security, config.SourceSecurity))
            {
                journal.CaptureLocalEvidence(config.Mapping.Symbol, "ATAS order ownership unresolved",
                    $"Order ID: {order.Id}\nAccount: {account}\nSecurity: {security}\nThis order was not linked or uploaded because its SDK account/instrument ownership could not be verified.",
                    $"ownership-unresolved/{AtasCapture.HashFields(account, security, order.Id)}");
                journalCaptureFault = true;
                journalStatus = "An order's account/instrument ownership was unresolved; evidence retained locally, not linked to a trade.";
                return;
            }
            var manager = TradingManager;
            var role = "SDK classification unavailable";
            // If the SDK cannot classify the order, the fallback role text stays.
            try { role = AtasCapture.OrderRole(manager.IsStopLossOrder(order), manager.IsTakeProfitOrder(order)); } catch { }
            // Filled is QuantityToFill minus Unfilled, clamped at zero: 5 to fill with 2 unfilled
            // gives 3. AverageFillPrice is set to 0 here.
            var snapshot = new SyncOrderSnapshot
            {
                Account = account, Symbol = config.Mapping.Symbol, OrderId = order.Id ?? "", Oco = order.OCOGroup ?? "",
                FromEntrySignal = "", Name = "ATAS role: " + role, Action = order.Direction.ToString(),
                OrderType = order.Type.ToString(), OrderState = order.State + (order.Canceled ? " / canceled" : ""),
                Quantity = order.QuantityToFill,
                Filled = Math.Max(0, order.QuantityToFill - order.Unfilled), StopPrice = order.TriggerPrice, LimitPrice = order.Price,
                AverageFillPrice = 0, ObservedAtUtc = DateTime.UtcNow
            };
            var comment = order.Comment;
            // An order without an ID gets a key built from the native binding and a per-object
            // GUID from unidentifiedOrders. Others use the mapped source order ID, the same key
            // CaptureFill uses.
            var orderKey = string.IsNullOrWhiteSpace(order.Id) ? "unidentified/" + config.Mapping.NativeBinding + "/" +
                unidentifiedOrders.GetValue(order, _ => new LocalOrderIdentity { Id = Guid.NewGuid().ToString("D") }).Id
                : AtasCapture.SourceOrderId(config.Mapping, order.Id);
            // A fill is inferred only when exactly one is recorded for the order. With two or more
            // partial fills, the transition stays unlinked.
            if (exactFillId == null && orderFills.TryGetValue(orderKey, out var fills) && fills.Count == 1)
                exactFillId = fills.Single();
            // The transition is always recorded unlinked, and a second time with the fill ID when
            // one is known.
            journal.CaptureOrderTransition(snapshot, null, orderKey);
            if (exactFillId != null)
            {
                journal.LinkOrderHistory(orderKey, exactFillId);
                journal.CaptureOrderTransition(snapshot, exactFillId, orderKey);
                // The note key combines the fill ID with a hash of the comment, so the same
                // comment on the same fill always gives the same key.
                if (!string.IsNullOrWhiteSpace(comment))
                    journal.CaptureNote(exactFillId, config.Mapping.Symbol, "ATAS order comment", comment,
                        "comment/" + exactFillId + "/" + AtasCapture.HashFields(comment));
            }
            else if (!string.IsNullOrWhiteSpace(comment))
                journal.CaptureLocalEvidence(config.Mapping.Symbol, "ATAS unassociated order comment",
                    $"Order ID: {order.Id ?? "not supplied"}\nRole: {role}\n{comment}",
                    "local-comment/" + orderKey + "/" + AtasCapture.HashFields(comment));
        }
        catch
        {
            journalCaptureFault = true;
            journalStatus = "Order/comment evidence could not be recorded. Execution capture continues; reconcile the optional evidence.";
        }
    }

    /// <summary>
    /// Queues the note title and text against the configured execution ID. It needs an active run
    /// with a journal; any failure, including a bad execution ID, only changes the journal status.
    /// </summary>
    private void CaptureManualNote()
    {
        lock (gate)
        {
            try
            {
                if (!enabled || active == null || journal == null || cancellation.IsCancellationRequested)
                    throw new InvalidOperationException("SYNC_NOT_ACTIVE");
                RequireConfiguration(active); ValidateSelectedSource(active);
                var executionId = AtasCapture.SourceExecutionId(active.Mapping, NoteExecutionId);
                journal.CaptureNote(executionId, active.Mapping.Symbol, NoteTitle, NoteText, null);
                journalStatus = "Note saved locally. Upload waits for exactly one confirmed trade for the specified execution.";
            }
            catch
            {
                journalStatus = "Note was not queued. Check the explicit execution ID, note text and active sync configuration.";
            }
        }
    }

    /// <summary>
    /// Throws a failure code unless the chart still shows the source the run was configured and
    /// pinned with. The checks run in order: source present, pinned objects present, not replay,
    /// same account and security IDs, same object instances, real or simulated account matching the
    /// mode, asset type, currency, contract mode and automatic symbol, then the native contract
    /// check.
    /// </summary>
    private void ValidateSelectedSource(RunConfiguration config)
    {
        var manager = TradingManager;
        if (manager?.Portfolio == null || manager.Security == null) throw new InvalidOperationException("CHART_TRADING_SOURCE_UNAVAILABLE");
        var portfolio = manager.Portfolio; var security = manager.Security;
        if (config.SourcePinned && (config.SourceManager == null || config.SourcePortfolio == null || config.SourceSecurity == null))
            throw new InvalidOperationException("CHART_TRADING_SOURCE_UNAVAILABLE");
        var tradingStatistics = TradingStatisticsProvider;
        // Replay is detected when the replay statistics object is the same instance as the raw or
        // filtered statistics.
        if (tradingStatistics?.Replay != null && (ReferenceEquals(tradingStatistics.RawStatistics, tradingStatistics.Replay) ||
            ReferenceEquals(tradingStatistics.FilteredStatistics, tradingStatistics.Replay)))
            throw new InvalidOperationException("REPLAY_SYNC_NOT_SUPPORTED");
        if (portfolio.AccountID != config.Mapping.Account || security.SecurityId != config.Mapping.Security)
            throw new InvalidOperationException("CHART_SOURCE_MAPPING_CHANGED");
        if (config.SourcePinned && (!ReferenceEquals(manager, config.SourceManager) ||
            !ReferenceEquals(portfolio, config.SourcePortfolio) || !ReferenceEquals(security, config.SourceSecurity)))
            throw new InvalidOperationException("CHART_SOURCE_INSTANCE_CHANGED");
        // A simulated account needs simulation mode, and a real account must not run in it.
        // AllowNonReal comes from the account detected when the configuration was built.
        if (!portfolio.IsRealAccount && !config.AllowNonReal) throw new InvalidOperationException("NON_REAL_ACCOUNT_NOT_ENABLED");
        if (portfolio.IsRealAccount && config.AllowNonReal) throw new InvalidOperationException("SIMULATION_MODE_REQUIRES_NON_REAL_ACCOUNT");
        if (security.IsInverseFutures || SourceAssetType(security) != config.Mapping.AssetType)
            throw new InvalidOperationException("SOURCE_INSTRUMENT_TYPE_MISMATCH");
        var currencyError = SourceCurrencyError(portfolio, security, config.Mapping.AssetType);
        if (currencyError != null) throw new InvalidOperationException(currencyError);
        var continuousRoot = SourceContinuousRoot(security);
        var expectedMode = continuousRoot == null ? null : "continuous";
        // With an automatic symbol, the symbol is recomputed from the chart's code and expiration,
        // so a new contract on the chart gives a different symbol and stops the run.
        if (config.Mapping.ContractMode != expectedMode ||
            config.AutomaticSymbol && (continuousRoot ?? AtasAutoSetup.ResolveSymbol(config.Mapping.AssetType, security.Code,
                security.Expiration)) != config.Mapping.Symbol)
            throw new InvalidOperationException("CHART_SOURCE_MAPPING_CHANGED");
        AtasCapture.ValidateNativeContract(security.Code, config.Mapping, security.Expiration);
    }

    /// <summary>
    /// Stores the chart's current manager, portfolio and security for reference comparison, and
    /// marks the source pinned so later checks require those objects.
    /// </summary>
    private void PinSource(RunConfiguration config)
    {
        var manager = TradingManager;
        config.SourceManager = manager;
        config.SourcePortfolio = manager?.Portfolio; config.SourceSecurity = manager?.Security; config.SourcePinned = true;
    }

    /// <summary>
    /// Caller holds the gate. Builds the run configuration after checking credentials, instrument
    /// type, currency, reconcile ranges, destination length and the continuous-symbol rule; each
    /// failure is thrown as its code. Key is computed last from the same settings, so
    /// RequireConfiguration can later tell whether anything changed.
    /// </summary>
    private RunConfiguration ReadConfiguration()
    {
        RefreshSourceDefaults();
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(SyncSecret)) throw new InvalidOperationException("API_CREDENTIALS_REQUIRED");
        if (!string.IsNullOrWhiteSpace(NativeSecurityId) && AssetType != "stock" && AssetType != "future" && AssetType != "cryptocurrency") throw new InvalidOperationException("SOURCE_INSTRUMENT_TYPE_MISMATCH");
        if (detectedCurrencyError != null) throw new InvalidOperationException(detectedCurrencyError);
        // Example: ReconcileSeconds 1 or HistoryLookbackDays 91 throws
        // RECONCILIATION_SETTINGS_INVALID.
        if (HistoryLookbackDays is < 1 or > 90 || ReconcileSeconds is < 2 or > 300) throw new InvalidOperationException("RECONCILIATION_SETTINGS_INVALID");
        AtasMapping.RequireText(DestinationAccountId, "DESTINATION_ACCOUNT_REQUIRED", 256);
        // A continuous source may only carry an override equal to its detected root.
        if (detectedContractMode == "continuous" && !string.IsNullOrEmpty(ApiSymbol) && ApiSymbol != detectedApiSymbol)
            throw new InvalidOperationException("SOURCE_FUTURE_CONTRACT_MISMATCH");
        // Missing commission is allowed unless RequireBrokerCommission is on, and a blank timezone
        // becomes UTC.
        var config = new RunConfiguration
        {
            Mapping = new AtasMapping(EffectiveConnectionName, NativeAccountId, NativeSecurityId, EffectiveApiSymbol, AssetType, string.IsNullOrWhiteSpace(ExecutionTimezoneId) ? TimeZoneInfo.Utc.Id : ExecutionTimezoneId, true, !RequireBrokerCommission, AllowNonRealAccounts ? "simulation" : "live", detectedContractMode),
            Origin = SyncEndpointPolicy.NormalizeOrigin(ApiOrigin, AllowLoopbackHttp), AllowHttp = AllowLoopbackHttp, Email = Email.Trim(), Secret = SyncSecret,
            AccountSelector = DestinationAccountId, LookbackDays = HistoryLookbackDays, ReconcileSeconds = ReconcileSeconds,
            CaptureStart = AtasAutoSetup.ResolveCaptureStart(CaptureFromUtc), CaptureOrders = CaptureOrderEvidence,
            AllowNonReal = AllowNonRealAccounts, AutomaticSymbol = string.IsNullOrEmpty(ApiSymbol), Key = ConfigurationKey()
        };
        return config;
    }

    /// <summary>
    /// A non-empty manual override wins over the detected symbol.
    /// </summary>
    private string EffectiveApiSymbol => string.IsNullOrEmpty(ApiSymbol) ? detectedApiSymbol : ApiSymbol;
    /// <summary>
    /// A blank source label is derived from the account ID and account kind.
    /// </summary>
    private string EffectiveConnectionName => string.IsNullOrWhiteSpace(NativeConnectionId)
        ? AtasAutoSetup.ResolveConnectionName(NativeAccountId, AllowNonRealAccounts) : NativeConnectionId;

    /// <summary>
    /// Hashes the rules that define how fills are captured: a fixed version tag, symbol, asset
    /// type, timezone label, source mode, missing-commission flag and CaptureStart in round-trip
    /// format. Crypto adds the stablecoin normalization tags and quote currency, and continuous
    /// futures add the contract mode. Changing any of these inputs gives a different contract.
    /// </summary>
    private static string BuildCaptureContract(RunConfiguration config, string timezone, bool? allowMissingCommission = null)
    {
        var core = AtasCapture.HashFields("atas-capture-v2-exact-sdk-owner", config.Mapping.Symbol, config.Mapping.AssetType,
            timezone, config.Mapping.SourceMode, (allowMissingCommission ?? config.Mapping.AllowMissingCommission).ToString(),
            config.CaptureStart.ToString("o", CultureInfo.InvariantCulture));
        if (config.Mapping.AssetType == "cryptocurrency")
            return AtasCapture.HashFields(core, "linear-stablecoin-usd-v1",
                AtasAutoSetup.CryptoQuoteCurrency(config.Mapping.Symbol), "base-fee-price-round8-away");
        return config.Mapping.ContractMode == null ? core
            : AtasCapture.HashFields(core, "contract_mode", config.Mapping.ContractMode);
    }

    /// <summary>
    /// Lists alternative contract hashes for the same run. The UTC-tagged-only variant is always
    /// included. When missing commission is allowed, the variants with that flag off are added for
    /// both timezone labels. Distinct removes repeats.
    /// </summary>
    private static string[] CompatibleCaptureContracts(RunConfiguration config)
    {
        var contracts = new List<string> { BuildCaptureContract(config, "UTC-tagged-only") };
        if (config.Mapping.AllowMissingCommission)
        {
            contracts.Add(BuildCaptureContract(config, config.Mapping.Timezone.Id, false));
            contracts.Add(BuildCaptureContract(config, "UTC-tagged-only", false));
        }
        return contracts.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Caller holds the gate. While no run is active, copies the chart's account and security into
    /// the detected fields; during a run it changes nothing, so the running configuration stays
    /// fixed. When the source changes, overrides tied to the old one are cleared: the symbol
    /// override on a security change, the USD confirmation on any change, and the timezone override
    /// on an account change. The status message appears only when one of those overrides was
    /// actually set.
    /// </summary>
    private void RefreshSourceDefaults()
    {
        if (enabled || disposed || (worker != null && !worker.IsCompleted)) return;
        var previousSetupSignature = SourceSetupSignature();
        var manager = TradingManager;
        var portfolio = manager?.Portfolio;
        var security = manager?.Security;
        // The lastDetected values are read first because the Native fields are blanked while ATAS
        // loads the chart, which would otherwise make the next detection look like a change.
        var previousAccount = lastDetectedAccount ?? NativeAccountId;
        var previousSecurity = lastDetectedSecurity ?? NativeSecurityId;
        if (portfolio == null || security == null || string.IsNullOrWhiteSpace(portfolio.AccountID) || string.IsNullOrWhiteSpace(security.SecurityId))
        {
            // Preserve the last detected pair while ATAS is still loading the chart source.
            if (!string.IsNullOrEmpty(previousAccount)) lastDetectedAccount = previousAccount;
            if (!string.IsNullOrEmpty(previousSecurity)) lastDetectedSecurity = previousSecurity;
            NativeAccountId = "";
            NativeSecurityId = "";
            AssetType = "";
            AllowNonRealAccounts = false;
            detectedApiSymbol = null;
            detectedUsdMapping = false;
            detectedCurrencyError = null;
            detectedContractMode = null;
            ClearChangedSourceSetupFailure(previousSetupSignature);
            return;
        }
        // Example: old account "A1" and new account "A2" with a timezone override set makes
        // sourceChanged true, clears the override and shows the review message.
        var accountChanged = previousAccount != portfolio.AccountID;
        var securityChanged = previousSecurity != security.SecurityId;
        var sourceChanged = securityChanged && !string.IsNullOrEmpty(ApiSymbol) ||
            (accountChanged || securityChanged) && ConfirmUsdMapping ||
            accountChanged && !string.IsNullOrEmpty(ExecutionTimezoneId);
        if (securityChanged) ApiSymbol = "";
        if (accountChanged || securityChanged) ConfirmUsdMapping = false;
        if (accountChanged) ExecutionTimezoneId = "";
        NativeAccountId = lastDetectedAccount = portfolio.AccountID;
        NativeSecurityId = lastDetectedSecurity = security.SecurityId;
        AssetType = SourceAssetType(security);
        AllowNonRealAccounts = !portfolio.IsRealAccount;
        var continuousRoot = SourceContinuousRoot(security);
        detectedContractMode = continuousRoot == null ? null : "continuous";
        detectedApiSymbol = continuousRoot ?? AtasAutoSetup.ResolveSymbol(AssetType, security.Code,
            security.Expiration);
        // Records whether ATAS itself reported USD; DetectedCurrency shows this.
        detectedUsdMapping = AtasAutoSetup.IsVerifiedUsd(portfolio.Currency?.ToString(), security.QuoteCurrency);
        detectedCurrencyError = SourceCurrencyError(portfolio, security, AssetType);
        if (sourceChanged) status = "Chart source detected. Unbound or previous-source overrides were cleared; review Detected chart before enabling.";
        ClearChangedSourceSetupFailure(previousSetupSignature);
    }

    /// <summary>
    /// When the detected source changed and the last failure was a source-setup failure, clears
    /// faultPaused and the failure so StartIfEnabled can try the new source.
    /// </summary>
    private void ClearChangedSourceSetupFailure(string previousSignature)
    {
        if (previousSignature != SourceSetupSignature() && IsSourceSetupFailure(chartFailureCode))
        {
            faultPaused = false; chartFailureCode = null; deliveryHttpStatus = null;
        }
    }

    /// <summary>
    /// Hash over every setting that shapes a run, including the secret. Any edit changes the key,
    /// and RequireConfiguration then throws. destinationOverride lets callers substitute the
    /// original selector for a resolved ID.
    /// </summary>
    private string ConfigurationKey(string destinationOverride = null) => AtasCapture.HashFields(
        Email, SyncSecret, destinationOverride ?? DestinationAccountId, ApiOrigin, AllowLoopbackHttp.ToString(),
        NativeConnectionId, NativeAccountId, NativeSecurityId, ApiSymbol, AssetType,
        ConfirmUsdMapping.ToString(), EffectiveApiSymbol, detectedUsdMapping.ToString(), detectedContractMode,
        AllowNonRealAccounts.ToString(),
        ExecutionTimezoneId, RequireBrokerCommission.ToString(),
        CaptureFromUtc, HistoryLookbackDays.ToString(CultureInfo.InvariantCulture),
        ReconcileSeconds.ToString(CultureInfo.InvariantCulture), CaptureOrderEvidence.ToString());

    /// <summary>
    /// Throws CONFIGURATION_CHANGED_DISABLE_THEN_ENABLE when the run no longer matches the
    /// settings. Before discovery, the key uses the current destination. After discovery,
    /// DestinationAccountId must equal the resolved ID and the key uses the original selector. It
    /// also throws when sync is disabled or disposed, which is how Run and the callbacks notice a
    /// pause.
    /// </summary>
    private void RequireConfiguration(RunConfiguration config)
    {
        if (config.AccountId != null && DestinationAccountId != config.AccountId)
            throw new InvalidOperationException("CONFIGURATION_CHANGED_DISABLE_THEN_ENABLE");
        var requestedSelector = config.AccountId != null && DestinationAccountId == config.AccountId
            ? config.AccountSelector : null;
        if (disposed || !enabled || config.Key != ConfigurationKey(requestedSelector))
            throw new InvalidOperationException("CONFIGURATION_CHANGED_DISABLE_THEN_ENABLE");
    }

    /// <summary>
    /// Caller holds the gate. Stops the run, sets faultPaused so it does not restart by itself, and
    /// records the failure code. Only known codes reach the status. Example:
    /// InvalidOperationException("REPLAY_SYNC_NOT_SUPPORTED") shows that code, while a
    /// NullReferenceException shows CAPTURE_OR_STORAGE_FAILED.
    /// </summary>
    private void Halt(Exception error)
    {
        enabled = false; faultPaused = true; cancellation?.Cancel(); deliveryHttpStatus = null;
        // A missing subscription gets the upgrade message and its own failure code instead of the
        // generic halt text.
        if (error is SyncConnectionException { Code: "PRO_REQUIRED" } proRequired)
        {
            status = SyncConnectionException.UpgradeMessage;
            chartFailureCode = "PRO_REQUIRED";
            ReportDiagnostic("PRO_REQUIRED",
                proRequired.StatusCode);
            RefreshSettings();
            return;
        }
        string code = error switch
        {
            SyncConnectionException known => known.Code,
            InvalidOperationException message when KnownFailureCodes.Contains(error.Message) => error.Message,
            _ => "CAPTURE_OR_STORAGE_FAILED"
        };
        status = $"Sync halted: {code}. {SetupHelp(code)} Pending data retained.";
        chartFailureCode = code;
        ReportDiagnostic(code, (error as SyncConnectionException)?.StatusCode);
        RefreshSettings();
    }

    /// <summary>
    /// Callback used by the senders and the discovery loop, usually from background threads;
    /// messages are ignored once the run is disabled. Known prefixes set deliveryState, and an
    /// applied receipt also records its record count and time. "SYNC STOPPED" halts like a failure
    /// and keeps its HTTP status and error code. Example: "SYNC RECEIPT status=applied records=12"
    /// sets "applied" and 12.
    /// </summary>
    private void SetStatus(string message)
    {
        lock (gate)
        {
            if (!enabled || disposed) return;
            status = message;
            // The trailing space in "status=applied " keeps it from matching
            // "status=applied_analytics_pending", so the two receipt kinds stay apart.
            if (message != null && (message.StartsWith("SYNC RECEIPT status=applied ", StringComparison.Ordinal)
                || message.StartsWith("SYNC RECEIPT status=applied_analytics_pending ", StringComparison.Ordinal)))
            {
                deliveryState = message.StartsWith("SYNC RECEIPT status=applied_analytics_pending ", StringComparison.Ordinal)
                    ? "analytics_pending" : "applied";
                lastAppliedCount = SenderMetric(message, "records=", 1000000) ?? 0; lastAppliedUtc = DateTime.UtcNow;
            }
            else if (message != null && message.StartsWith("SYNC RECEIPT", StringComparison.Ordinal)) deliveryState = "pending";
            else if (message != null && message.StartsWith("SYNC RETRY", StringComparison.Ordinal)) deliveryState = "retry";
            else if (message != null && message.StartsWith("Account discovery temporarily", StringComparison.Ordinal)) deliveryState = "connection_retry";
            if (message != null && message.StartsWith("SYNC STOPPED", StringComparison.Ordinal))
            {
                enabled = false; faultPaused = true; cancellation?.Cancel(); deliveryHttpStatus = SenderMetric(message, "http=", 599);
                chartFailureCode = message.Contains(SyncConnectionException.UpgradeMessage)
                    ? "PRO_REQUIRED" : SenderErrorCode(message) ?? "DELIVERY_STOPPED";
            }
        }
        // Diagnostics and the refresh run outside the lock. The HTTP value falls back to a
        // "status=" number when there is no "http=" value.
        ReportDiagnostic(SenderEventCode(message), SenderMetric(message, "http=", 599) ?? SenderMetric(message, "status=", 599),
            SenderMetric(message, "records=", 1000000));
        if (SenderErrorCode(message) is { } senderCode)
            ReportDiagnostic(senderCode, SenderMetric(message, "http=", 599) ?? SenderMetric(message, "status=", 599));
        RefreshSettings();
    }

    /// <summary>
    /// Sender progress does not overwrite a journal fault message, so the fault stays visible.
    /// </summary>
    private void SetJournalStatus(string message)
    {
        lock (gate) if (!disposed && !journalCaptureFault) journalStatus = message;
        ReportDiagnostic(message != null && message.StartsWith("JOURNAL NOTE APPLIED", StringComparison.Ordinal) ? "JOURNAL_NOTE_APPLIED" : "JOURNAL_PENDING");
        RefreshSettings();
    }

    /// <summary>
    /// While sync is off, a credential edit replaces the status with setup guidance and clears old
    /// failures; it then follows the normal settings-edit path.
    /// </summary>
    private void CredentialsEdited()
    {
        lock (gate)
        {
            if (initialized && !disposed && !syncRequested)
            {
                status = "Credentials changed. Enter your destination account, then enable sync. Chart settings are automatic.";
                chartFailureCode = null; deliveryHttpStatus = null;
            }
        }
        SettingsEdited();
    }

    /// <summary>
    /// Caller holds the gate. Lists missing setup items in display order. Instrument-specific items
    /// are checked only when a supported source is detected.
    /// </summary>
    private List<string> MissingSetupFields()
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(Email)) missing.Add("ObriZa email");
        if (string.IsNullOrWhiteSpace(SyncSecret)) missing.Add("ObriZa API secret");
        if (string.IsNullOrWhiteSpace(DestinationAccountId)) missing.Add("ObriZa destination account name");
        if (string.IsNullOrWhiteSpace(NativeAccountId) || string.IsNullOrWhiteSpace(NativeSecurityId))
            missing.Add("select a chart trading account and instrument");
        else if (AssetType != "stock" && AssetType != "future" && AssetType != "cryptocurrency")
            missing.Add("unsupported chart instrument: use a USD stock, listed future, or linear USDT/USDC cryptocurrency pair");
        else
        {
            if (string.IsNullOrWhiteSpace(EffectiveApiSymbol)) missing.Add("verified symbol override (chart contract unresolved)");
            if (detectedCurrencyError != null) missing.Add(SetupHelp(detectedCurrencyError));
        }
        return missing;
    }

    /// <summary>
    /// RefreshSourceDefaults runs first so the checklist reflects the chart as it is now.
    /// </summary>
    private string CurrentSetupChecklist()
    {
        lock (gate)
        {
            RefreshSourceDefaults();
            var missing = MissingSetupFields();
            return missing.Count == 0
                ? (syncRequested ? "Required fields entered. Sync is enabled; see Sync status for connection and delivery." : "Required fields entered. Enable sync to verify PRO access and destination. This does not mean connected.")
                : $"{missing.Count} required settings remaining: {string.Join("; ", missing)}";
        }
    }

    /// <summary>
    /// Builds the status title, tone and lines for the chart and the window. Called from the render
    /// thread, it uses TryEnter and returns the last published snapshot when the gate is busy.
    /// Order of priority: a failure or blocked shutdown, then not running, then connecting, then
    /// active.
    /// </summary>
    internal ChartStatusSnapshot GetChartStatusSnapshot()
    {
        if (!Monitor.TryEnter(gate)) return Volatile.Read(ref chartSnapshot);
        try
        {
            var detail = new List<string>();
            string title;
            string tone;
            if (!string.IsNullOrEmpty(chartFailureCode) || shutdownBlocked)
            {
                var failure = chartFailureCode ?? "DELIVERY_STOPPED";
                title = failure == "PRO_REQUIRED" ? "OBRIZA - PRO REQUIRED" : "OBRIZA - NEEDS ATTENTION";
                tone = "error";
                // HTTP 400 and above is reported as a rejection, and lower values such as 200 as
                // an unverified response. PRO_REQUIRED shows no HTTP line.
                if (deliveryHttpStatus is > 0 && failure != "PRO_REQUIRED")
                    detail.Add((deliveryHttpStatus >= 400 ? "ObriZa API rejected delivery (HTTP " : "The API delivery response could not be verified (HTTP ") +
                        deliveryHttpStatus.Value.ToString(CultureInfo.InvariantCulture) + "). Saved fills are retained.");
                detail.Add(failure == "PRO_REQUIRED" ? "Upgrade to PRO or higher, then click Retry sync." : SetupHelp(failure));
                if (syncRequested) detail.Add("Enable sync is still on. Delivery is paused; your settings are kept.");
                if (failure == "PRO_REQUIRED") detail.Add(SyncConnectionException.SubscriptionUrl);
            }
            else if (!enabled)
            {
                // The title counts missing items: two missing items give the SETUP REQUIRED (2)
                // title.
                var missing = MissingSetupFields();
                title = missing.Count > 0 ? "OBRIZA - SETUP REQUIRED (" + missing.Count + ")" : syncRequested ? "OBRIZA - CONNECTING" : "OBRIZA - PAUSED";
                tone = missing.Count > 0 ? "warning" : "neutral";
                if (missing.Count > 0)
                {
                    detail.Add((syncRequested ? "Sync is enabled, waiting for: " : "Required: ") + string.Join("; ", missing) + ".");
                    detail.Add("Chart mapping is automatic. Click the gear to open ObriZa settings.");
                }
                else detail.Add(syncRequested
                    ? "Waiting for the chart or the previous connection to finish. Settings are saved."
                    : "Ready. Turn on Enable sync in ObriZa settings. PRO access is checked automatically.");
            }
            else if (!initialSnapshotReady)
            {
                title = deliveryState == "connection_retry" ? "OBRIZA - CONNECTION RETRY" : "OBRIZA - CONNECTING";
                tone = deliveryState == "connection_retry" ? "warning" : "neutral";
                detail.Add(deliveryState == "connection_retry"
                    ? "API temporarily unavailable. Retrying; sync is not active yet."
                    : "Verifying PRO access, destination and source; then reconciling cached fills.");
            }
            else
            {
                title = deliveryState == "retry" ? "OBRIZA - RETRYING DELIVERY" : "OBRIZA - ACTIVE";
                tone = deliveryState == "retry" ? "warning" : "success";
                detail.Add(deliveryState == "retry" ? "Delivery interrupted. Pending fills are retained for retry."
                    : deliveryState == "pending" ? "Batch accepted; waiting for the ObriZa application receipt."
                    : "Watching fills from this chart. Filled orders sync automatically.");
                if (lastAppliedUtc != default) detail.Add($"Last confirmed batch: {lastAppliedCount} fills applied at {lastAppliedUtc.ToString("HH:mm:ss 'UTC'", CultureInfo.InvariantCulture)}{(deliveryState == "analytics_pending" ? " (analytics pending)." : ".")}");
                else detail.Add("No applied delivery receipt yet. Waiting for a filled order or pending import.");
            }
            if (enabled && initialSnapshotReady) detail.Add($"Live fill notifications this session: {fillCallbackCount.ToString(CultureInfo.InvariantCulture)}.");
            detail.Add("Click the gear for ObriZa settings, retry and diagnostics.");
            var snapshot = new ChartStatusSnapshot { Title = title, Tone = tone, Lines = [.. detail] };
            // Published with Volatile.Write, so a render thread that fails TryEnter reads a
            // complete snapshot.
            Volatile.Write(ref chartSnapshot, snapshot);
            return snapshot;
        }
        finally { Monitor.Exit(gate); }
    }
}
