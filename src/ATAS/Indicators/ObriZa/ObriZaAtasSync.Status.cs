/*
 * Turns failure codes and sender status messages into user text and diagnostic codes, and merges
 * settings refreshes onto the GUI thread. Halt uses KnownFailureCodes to decide which exception
 * messages may be shown as codes, and SetupHelp for their guidance. SetStatus parses sender
 * messages with SenderEventCode, SenderMetric and SenderErrorCode. RefreshSettings keeps at most
 * one refresh queued, then raises property changes, redraws the chart status and updates the
 * quick-settings window.
 */
#nullable disable
namespace ATAS.Indicators.ObriZa;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using global::ObriZa.AtasSync;
public sealed partial class ObriZaAtasSync : Indicator
{
    /// <summary>
    /// Allow-list of InvalidOperationException messages that Halt may show as codes; anything else
    /// becomes CAPTURE_OR_STORAGE_FAILED. Each string part ends with a space before the next is
    /// appended, so splitting on single spaces gives one code per token.
    /// </summary>
    private static readonly HashSet<string> KnownFailureCodes = new(
        ("API_ASSET_TYPE_NOT_SUPPORTED API_CREDENTIALS_REQUIRED API_SYMBOL_INVALID API_SYMBOL_REQUIRED ASSET_TYPE_MUST_BE_STOCK_OR_FUTURE " +
        "CAPTURE_ARGUMENT_REQUIRED CAPTURE_START_REQUIRES_UTC_ISO_TIMESTAMP CHART_SOURCE_INSTANCE_CHANGED CHART_SOURCE_MAPPING_CHANGED " +
        "CHART_TRADING_SOURCE_UNAVAILABLE CRYPTO_REQUIRES_LINEAR_STABLECOIN_PAIR CRYPTO_PRICE_MUST_BE_POSITIVE " +
        "CRYPTO_COMMISSION_CURRENCY_UNSUPPORTED COMMISSION_MUST_NOT_BE_NEGATIVE SOURCE_CRYPTO_METADATA_MISMATCH " +
        "SOURCE_CRYPTO_SYMBOL_MISMATCH SOURCE_CRYPTO_ACCOUNT_CURRENCY_UNSUPPORTED SOURCE_CRYPTO_VOLUME_UNVERIFIED " +
        "COMMISSION_CURRENCY_NOT_USD COMMISSION_MISSING_CONFIRM_ZERO_OR_RECONCILE CONFIGURATION_CHANGED_DISABLE_THEN_ENABLE " +
        "FUTURE_CONTRACT_MODE_INVALID DESTINATION_ACCOUNT_NAME_AMBIGUOUS DESTINATION_ACCOUNT_NOT_IN_DISCOVERY " +
        "DESTINATION_ACCOUNT_REQUIRED DESTINATION_ACCOUNT_SELECTOR_INVALID DESTINATION_ACCOUNT_UUID_INVALID " +
        "EXECUTION_ACCOUNT_METADATA_CONFLICT EXECUTION_MISSING EXECUTION_SECURITY_METADATA_CONFLICT " +
        "EXECUTION_SOURCE_OWNERSHIP_UNVERIFIED EXECUTION_TIME_AMBIGUOUS_OR_INVALID EXECUTION_TIME_REQUIRED " +
        "FILL_CONNECTION_MISMATCH FILL_CONNECTION_REQUIRED FILL_QUANTITY_INVALID FILL_SIDE_INVALID " +
        "FUTURE_QUANTITY_MUST_BE_INTEGRAL FUTURE_REQUIRES_EXACT_CONTRACT_AND_TWO_OR_FOUR_DIGIT_YEAR " +
        "NATIVE_EXECUTION_ID_REQUIRED NATIVE_ORDER_ID_REQUIRED NON_REAL_ACCOUNT_NOT_ENABLED ORDER_SOURCE_MISMATCH " +
        "RECONCILIATION_SETTINGS_INVALID REPLAY_SYNC_NOT_SUPPORTED RESOURCE_CLEANUP_FAILED " +
        "SIMULATION_MODE_REQUIRES_NON_REAL_ACCOUNT SOURCE_ACCOUNT_NOT_USD SOURCE_ACCOUNT_OR_SECURITY_CHANGED " +
        "SOURCE_ACCOUNT_REQUIRED SOURCE_CONNECTION_REQUIRED SOURCE_FUTURE_CONTRACT_MISMATCH SOURCE_INSTRUMENT_NOT_USD " +
        "SOURCE_INSTRUMENT_TYPE_MISMATCH SOURCE_MODE_INVALID SOURCE_SECURITY_REQUIRED SOURCE_TIMEZONE_REQUIRED " +
        "STOCK_PRICE_MUST_BE_POSITIVE SYNC_ACCOUNT_DISCOVERY_INVALID SYNC_ACCOUNT_NAMES_AMBIGUOUS SYNC_CREDENTIALS_REQUIRED " +
        "SYNC_DEVICE_EVIDENCE_MISSING SYNC_IDENTITY_INVALID SYNC_MAPPING_CHANGED SYNC_MAPPING_EVIDENCE_MISSING " +
        "SYNC_MAPPING_INVALID SYNC_REQUEST_BINDING_INVALID SYNC_SETTINGS_INVALID SYNC_SPOOL_ROOT_INVALID " +
        "USD_MAPPING_CONFIRMATION_REQUIRED").Split(' '), StringComparer.Ordinal);

    /// <summary>
    /// Maps a failure code to one line of user guidance. Unlisted codes, including sender codes not
    /// named here, get the generic advice in the last arm. Example: "SOURCE_ACCOUNT_NOT_USD" gets
    /// the USD-only text.
    /// </summary>
    private static string SetupHelp(string code) => code switch
    {
        "API_CREDENTIALS_REQUIRED" or "SYNC_CREDENTIALS_REQUIRED" =>
            "Enter your ObriZa email and Account Secret in ObriZa settings. The secret is saved encrypted for this Windows user.",
        "NOT_AUTHORIZED" =>
            "The API rejected access. Verify your ObriZa email and Account Secret, then click Retry sync.",
        "API_ASSET_TYPE_NOT_SUPPORTED" =>
            "This API deployment does not support the chart's asset type yet. Deploy the matching ATAS backend changes, then click Retry now in ObriZa settings. Your saved key and enable preference are kept.",
        "FILL_CONNECTION_REQUIRED" or "SOURCE_CONNECTION_REQUIRED" =>
            "Select a chart trading account so its source can be detected automatically.",
        "EXECUTION_SOURCE_OWNERSHIP_UNVERIFIED" or "CHART_SOURCE_INSTANCE_CHANGED" =>
            "The SDK account/instrument object changed or a fill's ownership is unavailable. Verify the selected connection and source name, then click Retry sync to reconcile cached fills.",
        "SOURCE_SECURITY_REQUIRED" or "SOURCE_ACCOUNT_REQUIRED" =>
            "Select the chart's trading account and instrument. Their settings are detected automatically; then click Retry sync.",
        "FUTURE_CONTRACT_MODE_INVALID" or "API_SYMBOL_REQUIRED" or "API_SYMBOL_INVALID" or "FUTURE_REQUIRES_EXACT_CONTRACT_AND_TWO_OR_FOUR_DIGIT_YEAR" =>
            "Use a supported continuous futures root for server contract selection, or a verified dated contract. An incomplete dated code still needs a verified full contract.",
        "SOURCE_TIMEZONE_REQUIRED" =>
            "Check the connector's timestamp convention and the advanced timezone override. Normal ATAS timestamps use UTC automatically.",
        "USD_MAPPING_CONFIRMATION_REQUIRED" =>
            "Reload the current indicator build. Missing ATAS currency metadata uses USD automatically.",
        "SOURCE_INSTRUMENT_NOT_USD" or "SOURCE_ACCOUNT_NOT_USD" =>
            "This sync supports USD accounts and instruments. ATAS reports non-USD currency; a manual confirmation cannot override it.",
        "SOURCE_INSTRUMENT_TYPE_MISMATCH" =>
            "Use a USD stock, listed future, or linear USDT/USDC cryptocurrency pair. Inverse crypto contracts are not supported.",
        "SOURCE_CRYPTO_SYMBOL_MISMATCH" or "SOURCE_CRYPTO_METADATA_MISMATCH" or "CRYPTO_REQUIRES_LINEAR_STABLECOIN_PAIR" =>
            "Use the exact linear USDT/USDC chart pair, such as BTCUSDT. Its base/quote metadata and symbol must agree; a manual override cannot change the asset.",
        "SOURCE_CRYPTO_ACCOUNT_CURRENCY_UNSUPPORTED" =>
            "Use a USD, USDT or USDC crypto account. Other account currencies cannot use stablecoin normalization.",
        "SOURCE_CRYPTO_VOLUME_UNVERIFIED" =>
            "Crypto quantity units are verified for Binance Futures charts only. Other venues need a verified base-quantity mapping before sync.",
        "CRYPTO_COMMISSION_CURRENCY_UNSUPPORTED" =>
            "The crypto fee currency is missing or unsupported. USD/USDT/USDC fees and fees in the traded base coin are supported; other fee assets need conversion before sync.",
        "CAPTURE_START_REQUIRES_UTC_ISO_TIMESTAMP" =>
            "Clear History start override for automatic recent history, or enter a valid YYYY-MM-DDTHH:mm:ssZ timestamp.",
        "DESTINATION_ACCOUNT_REQUIRED" or "DESTINATION_ACCOUNT_SELECTOR_INVALID" or "DESTINATION_ACCOUNT_UUID_INVALID" =>
            "Enter the account name shown in ObriZa, for example Sim101.",
        "DESTINATION_ACCOUNT_NOT_IN_DISCOVERY" =>
            "The destination account is no longer available for this login. Check your account name in ObriZa and enter it again.",
        "SYNC_ACCOUNT_NAMES_AMBIGUOUS" or "DESTINATION_ACCOUNT_NAME_AMBIGUOUS" =>
            "More than one ObriZa account has that name. Give those accounts different names in ObriZa, then enter the intended account name here.",
        "HTTP_400_INVALID_REQUEST" or "HTTP_404_SYNC_ENDPOINT_DISABLED" or "SYNC_ACCOUNT_DISCOVERY_INVALID" =>
            "The API endpoint or response is incompatible with this indicator. Check the API origin and journal API deployment.",
        "CHART_SOURCE_MAPPING_CHANGED" =>
            "The chart's selected account, connection or instrument differs from the saved mapping. Disable sync and verify the source.",
        "SOURCE_FUTURE_CONTRACT_MISMATCH" =>
            "The symbol override differs from the ATAS contract. Clear it to use automatic mapping; a continuous source must keep its root and server-selected contract mode.",
        "CHART_TRADING_SOURCE_UNAVAILABLE" =>
            "Select a connected chart trading account and instrument before enabling sync.",
        "DELIVERY_STOPPED" =>
            "Delivery stopped. Check Sync status and the diagnostic log; pending data remains on disk.",
        "INVALID_FIELDS" or "UNSUPPORTED_CRYPTO_CONNECTOR" or "UNSUPPORTED_SCHEMA_VERSION" or "UNSUPPORTED_INSTRUMENT" or "UNSUPPORTED_CONTINUOUS_CONNECTOR" =>
            "The API rejected the request format. Check that the ATAS, continuous-futures and crypto backend changes are deployed, then click Retry sync.",
        "INVALID_SYNC_IDENTITY" =>
            "The API rejected this sync source. Check the deployed ATAS connector support and retained source mapping.",
        "INVALID_INSTRUMENT_CATALOG" or "UNKNOWN_OR_AMBIGUOUS_INSTRUMENT" or "INVALID_CONTINUOUS_CALENDAR" =>
            "The server could not resolve the instrument catalog entry, futures calendar or crypto master symbol. Correct the backend catalog, then click Retry sync.",
        "HTTP_REJECTED" =>
            "The API did not provide a recognized rejection code. Check the server logs and deployment, then click Retry sync.",
        "SYNC_RECEIPT_INVALID_JSON" or "SYNC_RECEIPT_VERSION_INVALID" or "SYNC_RESPONSE_TOO_LARGE" or "SYNC_RESPONSE_ENCODING_INVALID" or
            "SYNC_RECEIPT_IDENTITY_MISMATCH" or "SYNC_RECEIPT_STATUS_INVALID" =>
            "The API returned an invalid delivery receipt. Check API compatibility; saved fills have not been marked delivered.",
        "SYNC_RECEIPT_BLOCKED" =>
            "The server stopped this import for reconciliation. Check its receipt and server logs before resuming; the saved batch is retained.",
        _ => "Review the setup checklist and diagnostic log, correct the configuration, then click Retry sync.",
    };

    /// <summary>
    /// Maps a sender message to a diagnostic event code by prefix. The analytics-pending receipt is
    /// tested before the plain applied one, and the generic receipt after both, so the most
    /// specific prefix wins. Null and unknown prefixes give SENDER_STATUS.
    /// </summary>
    private static string SenderEventCode(string message)
    {
        if (message == null) return "SENDER_STATUS";
        if (message.StartsWith("SYNC RECEIPT status=applied_analytics_pending ", StringComparison.Ordinal)) return "FILLS_APPLIED_ANALYTICS_PENDING";
        if (message.StartsWith("SYNC RECEIPT status=applied ", StringComparison.Ordinal)) return "FILLS_APPLIED";
        if (message.StartsWith("SYNC RECEIPT", StringComparison.Ordinal)) return "FILL_RECEIPT_PENDING";
        if (message.StartsWith("SYNC RETRY", StringComparison.Ordinal)) return "FILL_DELIVERY_RETRY";
        if (message.StartsWith("SYNC HTTP REJECTED", StringComparison.Ordinal)) return "FILL_DELIVERY_HTTP_REJECTED";
        if (message.StartsWith("SYNC STOPPED", StringComparison.Ordinal)) return "FILL_DELIVERY_STOPPED";
        return "SENDER_STATUS";
    }

    /// <summary>
    /// Reads the integer after the first occurrence of label in a "SYNC " message, up to the next
    /// space. NumberStyles.None rejects signs and whitespace, and a value above maximum gives null.
    /// Examples: "SYNC RETRY http=503" with "http=" gives 503, "http=-1" gives null, and
    /// "records=2000000" with maximum 1000000 gives null.
    /// </summary>
    private static int? SenderMetric(string message, string label, int maximum)
    {
        if (message == null || !message.StartsWith("SYNC ", StringComparison.Ordinal)) return null;
        var start = message.IndexOf(label, StringComparison.Ordinal);
        if (start < 0) return null;
        return int.TryParse(message[(start + label.Length)..].Split(' ')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value is >= 0 && value <= maximum ? value : null;
    }

    /// <summary>
    /// Extracts the API error code from stopped, rejected and pending-application messages. Exactly
    /// one whole token must start with "code=", and SyncProtocolError must know its value;
    /// otherwise the result is null. Example: "SYNC STOPPED http=409 code=X" yields X only when X
    /// is a known code.
    /// </summary>
    private static string SenderErrorCode(string message)
    {
        if (message == null || !(message.StartsWith("SYNC STOPPED ", StringComparison.Ordinal) ||
            message.StartsWith("SYNC HTTP REJECTED ", StringComparison.Ordinal) ||
            message.StartsWith("SYNC APPLICATION_PENDING ", StringComparison.Ordinal)))
            return null;
        // Require token-aligned evidence; a prefixed suffix such as partcode=... is not a trusted API failure code.
        string value = null;
        foreach (var token in message.Split(' '))
        {
            if (!token.StartsWith("code=", StringComparison.Ordinal)) continue;
            if (value != null) return null; // ambiguous code evidence is not actionable setup state.
            value = token[5..];
        }
        return SyncProtocolError.IsKnownCode(value) ? value : null;
    }

    /// <summary>
    /// Queues a GUI-thread refresh of the property grid and status displays, and does nothing
    /// before initialization or after disposal. refreshQueued keeps at most one refresh queued, so
    /// a burst of edits or sender messages costs one refresh. The flag is cleared in finally after
    /// DoActionInGuiThread returns, whether or not it succeeded.
    /// </summary>
    private void RefreshSettings()
    {
        if (!initialized || disposed || Interlocked.Exchange(ref refreshQueued, 1) != 0) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Property notifications and PropertiesEditor touch UI objects, so the work is
                // handed to the GUI thread.
                DoActionInGuiThread(() =>
                {
                    if (disposed) return;
                    // When the gate is busy, the property refresh is skipped so the GUI thread
                    // never waits on the worker; the next status change queues another refresh.
                    if (Monitor.TryEnter(gate))
                    {
                        try
                        {
                            RefreshSourceDefaults();
                            // Each listed property is announced as changed, so the property grid
                            // re-reads values that RefreshSourceDefaults may just have updated.
                            foreach (var property in new[] { nameof(EnableSync), nameof(SyncSecret), nameof(CredentialStorageStatus), nameof(SyncStatus),
                                nameof(JournalStatus), nameof(SetupChecklist), nameof(LoggingStatus), nameof(SelectedSource),
                                nameof(DestinationAccountName), nameof(NativeConnectionId), nameof(NativeAccountId),
                                nameof(NativeSecurityId), nameof(AssetType), nameof(AllowNonRealAccounts), nameof(ApiSymbol),
                                nameof(DetectedSymbol), nameof(DetectedCurrency), nameof(ConfirmUsdMapping), nameof(ExecutionTimezoneId) })
                                RaisePropertyChanged(property);
                            PropertiesEditor?.Refresh();
                        }
                        finally { Monitor.Exit(gate); }
                    }
                    // These run even when the gate was busy, because each takes its own
                    // non-blocking path.
                    RequestChartStatusRedraw();
                    RefreshQuickSettingsStatus();
                });
            }
            catch { }
            finally { Interlocked.Exchange(ref refreshQueued, 0); }
        });
    }
}
