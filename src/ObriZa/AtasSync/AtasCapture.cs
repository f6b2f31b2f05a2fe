/*
 * Turns raw ATAS fill and order observations into validated sync records. CreateFill checks an
 * AtasFillEvidence against its AtasMapping, then builds a SyncFill: ToUtc converts the time,
 * NormalizeCommission converts the commission, and SourceExecutionId gives a hashed, stable id.
 * CanonicalFuture reduces futures codes to one "ROOT MM-YY" form, which ValidateNativeContract and
 * the mapping constructor compare against. SyncOrderSnapshot renders an observed order as an
 * escaped text note and a SHA-256 fingerprint. Every rejection is an InvalidOperationException
 * whose message is a fixed code string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace ObriZa.AtasSync;

/// <summary>
/// Immutable carrier for one fill as reported by the source; nothing is checked here, because
/// CreateFill validates it against a mapping.
/// </summary>
public sealed class AtasFillEvidence {
    public readonly string Account, Security;
    public readonly string NativeId, OrderId, Side, CommissionCurrency;
    public readonly string Connection;
    public readonly DateTime Time;
    public readonly decimal Quantity, Price;
    /// <summary>
    /// Null means no commission was reported, which differs from zero: CreateFill rejects null
    /// unless the mapping allows a missing commission, and NormalizeCommission then treats it as 0.
    /// </summary>
    public readonly decimal? Commission;
    public AtasFillEvidence(string account, string security, string nativeId, string orderId, string side,
        DateTime time, decimal quantity, decimal price, decimal? commission, string commissionCurrency,
        string connection = null) {
        Account = account; Security = security; NativeId = nativeId; OrderId = orderId; Side = side; Time = time;
        Quantity = quantity; Price = price; Commission = commission; CommissionCurrency = commissionCurrency;
        Connection = connection;
    }
}

public static class AtasCapture {
    /// <summary>
    /// Accepts three uppercase spellings, optionally ending in ".FUT", and returns "ROOT MM-YY", or
    /// null if none match: "ES 03-2025", "ES MAR25" and "ESH2025" all give "ES 03-25". Lowercase
    /// input never matches, so callers that accept it upper-case it first.
    /// </summary>
    public static string CanonicalFuture(string symbol)
    {
        // Surrounding whitespace is rejected rather than trimmed, so a padded code is treated as
        // unrecognised.
        if (string.IsNullOrEmpty(symbol) || symbol != symbol.Trim())
        {
            return null;
        }
        // The suffix test is case-sensitive, so ".fut" stays part of the root and then fails the
        // patterns.
        var root = symbol.EndsWith(".FUT", StringComparison.Ordinal) ? symbol.Substring(0, symbol.Length - 4) : symbol;
        var match = Regex.Match(root, "^([A-Z0-9]{1,8}) (0[1-9]|1[0-2])-((?:20)?[0-9]{2})$");
        int month;
        string name, year;
        if (match.Success)
        {
            name = match.Groups[1].Value;
            month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            year = match.Groups[3].Value;
        }
        else if (Regex.Match(root, "^([A-Z0-9]{1,8}) (JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)((?:20)?[0-9]{2})$") is { Success: true } named)
        {
            name = named.Groups[1].Value;
            year = named.Groups[3].Value;
            // IndexOf is zero-based, so "MAR" at index 2 becomes month 3.
            month = Array.IndexOf(new[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" }, named.Groups[2].Value) + 1;
        }
        else if (Regex.Match(root, "^([A-Z0-9]{1,8})([FGHJKMNQUVXZ])((?:20)?[0-9]{2})$") is { Success: true } nativeCode)
        {
            // Group 1 is greedy but backtracks to the last month letter that is followed by a
            // valid year: "ESH2025" splits as "ES", "H" (index 2, month 3), "2025".
            name = nativeCode.Groups[1].Value; month = "FGHJKMNQUVXZ".IndexOf(nativeCode.Groups[2].Value, StringComparison.Ordinal) + 1; year = nativeCode.Groups[3].Value;
        } else return null;
        // Two- and four-digit years collapse to their last two digits, so "2025" and "25" give the
        // same canonical string.
        return name + " " + month.ToString("00", CultureInfo.InvariantCulture) + "-" + year.Substring(year.Length - 2);
    }

    /// <summary>
    /// Throws if the native code from the source contradicts the mapped symbol. Stocks pass
    /// unchecked, cryptocurrency needs an exact resolved match, and futures are compared by
    /// contract mode and then by canonical month and year.
    /// </summary>
    public static void ValidateNativeContract(string nativeCode, AtasMapping mapping, DateTime? expiration = null)
    {
        if (mapping.AssetType == "cryptocurrency")
        {
            if (AtasAutoSetup.ResolveSymbol("cryptocurrency", nativeCode, null) != mapping.Symbol)
            {
                throw new InvalidOperationException("SOURCE_CRYPTO_SYMBOL_MISMATCH");
            }
            return;
        }
        if (mapping.AssetType != "future")
        {
            return;
        }
        var continuous = AtasAutoSetup.ResolveContinuousRoot(nativeCode);
        if (mapping.ContractMode == "continuous")
        {
            if (continuous != mapping.Symbol) throw new InvalidOperationException("SOURCE_FUTURE_CONTRACT_MISMATCH");
            return;
        }
        // A contract-specific mapping must not accept a bare continuous root such as "ES", which
        // names no expiry.
        if (continuous != null) throw new InvalidOperationException("SOURCE_FUTURE_CONTRACT_MISMATCH");
        var canonical = AtasAutoSetup.ResolveSymbol("future", nativeCode, expiration);
        // A null canonical means the code could not be resolved, perhaps for lack of an
        // expiration, so this check is skipped and only the single-digit check below can still
        // reject it.
        if (canonical != null && canonical != CanonicalFuture(mapping.Symbol)) throw new InvalidOperationException("SOURCE_FUTURE_CONTRACT_MISMATCH");
        var native = nativeCode == null ? "" : nativeCode.ToUpperInvariant();
        if (native.EndsWith(".FUT", StringComparison.Ordinal)) {
            native = native.Substring(0, native.Length - 4);
        }
        var nativeMatch = Regex.Match(native, @"\A([A-Z0-9]{1,8})([FGHJKMNQUVXZ])([0-9])\z");
        if (nativeMatch.Success) {
            // This is non-null because the AtasMapping constructor requires CanonicalFuture to
            // succeed for futures without a contract mode.
            var mappedCanonical = CanonicalFuture(mapping.Symbol);
            var space = mappedCanonical.IndexOf(' ');
            var month = int.Parse(mappedCanonical.Substring(space + 1, 2), CultureInfo.InvariantCulture);
            // Rebuilds the single-digit code from the mapping: "ES 03-25" gives "ES", "H" (month
            // 3) and the final "5", so "ESH5" passes and "ESM5" or "ESH6" throw.
            var expected = mappedCanonical.Substring(0, space) + "FGHJKMNQUVXZ"[month - 1] + mappedCanonical[mappedCanonical.Length - 1];
            if (native != expected) {
                throw new InvalidOperationException("SOURCE_FUTURE_CONTRACT_MISMATCH");
            }
        }
    }

    /// <summary>
    /// Only UTC ISO timestamps ending in "Z" are accepted, with whole seconds or up to seven
    /// fractional digits, and the result has Kind Utc.
    /// </summary>
    public static DateTime ParseCaptureStart(string value) {
        DateTime parsed;
        var formats = new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" };
        // The MinValue check also rejects an explicit "0001-01-01T00:00:00Z".
        if (string.IsNullOrEmpty(value) || !DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed) ||
            parsed == DateTime.MinValue) {
            throw new InvalidOperationException("CAPTURE_START_REQUIRES_UTC_ISO_TIMESTAMP");
        }
        return parsed;
    }

    /// <summary>
    /// Checks run in a fixed order, so the first failing rule decides the error code. The price is
    /// never checked for futures, so a zero or negative futures price reaches the SyncFill.
    /// </summary>
    public static SyncFill CreateFill(AtasFillEvidence value, AtasMapping mapping) {
        if (value == null || mapping == null) {
            throw new InvalidOperationException("CAPTURE_ARGUMENT_REQUIRED");
        }
        if (string.IsNullOrWhiteSpace(value.Connection)) {
            throw new InvalidOperationException("FILL_CONNECTION_REQUIRED");
        }
        if (value.Connection != mapping.Connection) {
            throw new InvalidOperationException("FILL_CONNECTION_MISMATCH");
        }
        if (value.Account != mapping.Account || value.Security != mapping.Security) {
            throw new InvalidOperationException("SOURCE_ACCOUNT_OR_SECURITY_CHANGED");
        }
        if (value.Side != "buy" && value.Side != "sell") {
            throw new InvalidOperationException("FILL_SIDE_INVALID");
        }
        if (value.Quantity <= 0) {
            throw new InvalidOperationException("FILL_QUANTITY_INVALID");
        }
        // Futures require whole contracts: 2 passes, 2.5 throws.
        if (mapping.AssetType == "future" && decimal.Truncate(value.Quantity) != value.Quantity) {
            throw new InvalidOperationException("FUTURE_QUANTITY_MUST_BE_INTEGRAL");
        }
        if (mapping.AssetType != "future" && value.Price <= 0) {
            throw new InvalidOperationException(mapping.AssetType == "cryptocurrency" ? "CRYPTO_PRICE_MUST_BE_POSITIVE" : "STOCK_PRICE_MUST_BE_POSITIVE");
        }
        // Outside crypto, a blank commission currency is taken as USD; any other named currency is
        // rejected, because NativeCurrency below is always "USD".
        if (mapping.AssetType != "cryptocurrency" && !string.IsNullOrWhiteSpace(value.CommissionCurrency) && !string.Equals(value.CommissionCurrency, "USD", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("COMMISSION_CURRENCY_NOT_USD");
        }
        if (value.Commission == null && !mapping.AllowMissingCommission) {
            throw new InvalidOperationException("COMMISSION_MISSING_CONFIRM_ZERO_OR_RECONCILE");
        }
        return new SyncFill {
            NativeFillId = SourceExecutionId(mapping, value.NativeId),
            Symbol = mapping.Symbol,
            AssetType = mapping.AssetType,
            ContractMode = mapping.ContractMode,
            NativeCurrency = "USD",
            Side = value.Side,
            ExecutedAtUtc = ToUtc(value.Time, mapping.Timezone),
            Quantity = value.Quantity,
            NativePrice = value.Price,
            BaseCommission = NormalizeCommission(value, mapping),
            BaseFees = 0
        };
    }

    /// <summary>
    /// Returns a USD-valued commission. For crypto paid in the base asset it multiplies by the fill
    /// price: 0.0001 BTC on "BTCUSDT" at 60000 gives 6. A nonzero crypto commission with a blank or
    /// other currency throws.
    /// </summary>
    private static decimal NormalizeCommission(AtasFillEvidence value, AtasMapping mapping) {
        var commission = value.Commission ?? 0;
        if (commission < 0) throw new InvalidOperationException("COMMISSION_MUST_NOT_BE_NEGATIVE");
        if (mapping.AssetType != "cryptocurrency" || commission == 0) return commission;
        if (AtasAutoSetup.IsStablecoinUsdCurrency(value.CommissionCurrency)) return commission;
        if (string.Equals(value.CommissionCurrency, AtasAutoSetup.CryptoBaseCurrency(mapping.Symbol), StringComparison.OrdinalIgnoreCase)) {
            return decimal.Round(commission * value.Price, 8, MidpointRounding.AwayFromZero);
        }
        throw new InvalidOperationException("CRYPTO_COMMISSION_CURRENCY_UNSUPPORTED");
    }

    /// <summary>
    /// The id depends on connection, account, security, source mode and native id, so equal native
    /// ids from different accounts or modes stay distinct, while repeated captures of one fill give
    /// the same id.
    /// </summary>
    public static string SourceExecutionId(AtasMapping mapping, string nativeId) {
        AtasMapping.RequireText(nativeId, "NATIVE_EXECUTION_ID_REQUIRED", 1024);
        return "atas-" + HashFields("execution-v1", mapping.Connection, mapping.Account, mapping.Security, mapping.SourceMode, nativeId);
    }

    /// <summary>
    /// The "order-v1" tag keeps order ids from colliding with execution ids built from the same
    /// fields.
    /// </summary>
    public static string SourceOrderId(AtasMapping mapping, string nativeId) {
        AtasMapping.RequireText(nativeId, "NATIVE_ORDER_ID_REQUIRED", 1024);
        return "atas-order-" + HashFields("order-v1", mapping.Connection, mapping.Account, mapping.Security, mapping.SourceMode, nativeId);
    }

    /// <summary>
    /// UTC-kind values are returned unchanged. Local and Unspecified values are both read as
    /// wall-clock time in the source zone, so a mapping without a timezone can only accept UTC
    /// times.
    /// </summary>
    public static DateTime ToUtc(DateTime value, TimeZoneInfo sourceZone) {
        if (value == DateTime.MinValue || value == DateTime.MaxValue) {
            throw new InvalidOperationException("EXECUTION_TIME_REQUIRED");
        }
        if (value.Kind == DateTimeKind.Utc) {
            return value;
        }
        if (sourceZone == null) {
            throw new InvalidOperationException("SOURCE_TIMEZONE_REQUIRED");
        }
        // Setting the kind to Unspecified makes ConvertTimeToUtc use sourceZone even if the value
        // was Local.
        var unspecified = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        // Times in a daylight-saving fall-back hour (ambiguous) or spring-forward gap (invalid)
        // are refused rather than guessed.
        if (sourceZone.IsAmbiguousTime(unspecified) || sourceZone.IsInvalidTime(unspecified)) {
            throw new InvalidOperationException("EXECUTION_TIME_AMBIGUOUS_OR_INVALID");
        }
        return TimeZoneInfo.ConvertTimeToUtc(unspecified, sourceZone);
    }

    public static string OrderRole(bool isStopLoss, bool isTakeProfit) {
        if (isStopLoss && isTakeProfit) return "ambiguous SDK classification";
        if (isStopLoss) return "stop-loss";
        if (isTakeProfit) return "take-profit";
        return "unclassified";
    }

    /// <summary>
    /// Each field is written with BinaryWriter's length prefix before its UTF-8 bytes, so
    /// ("ab","c") and ("a","bc") hash differently; null is written as empty, so null and "" hash
    /// alike. The result is 64 lowercase hex characters.
    /// </summary>
    public static string HashFields(params string[] fields) {
        using (var stream = new MemoryStream()) {
            // leaveOpen keeps the stream usable, and disposing the writer flushes it before
            // ToArray reads the bytes.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
                foreach (var field in fields) {
                    writer.Write(field ?? "");
                }
            }
            using (var sha = SHA256.Create()) {
                var builder = new StringBuilder(64);
                foreach (var value in sha.ComputeHash(stream.ToArray())) {
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }
    }
}

/// <summary>
/// Mutable record of one observed order, filled in by the caller; ToNote and Fingerprint both
/// validate it first.
/// </summary>
public sealed class SyncOrderSnapshot
{
    public string Account, Symbol, OrderId, Oco, FromEntrySignal, Name, Action, OrderType, OrderState;
    public decimal Quantity, Filled, StopPrice, LimitPrice, AverageFillPrice;
    public DateTime ObservedAtUtc;

    /// <summary>
    /// Zero prices are allowed, and ObservedAtUtc must be of kind Utc. Every text field, required
    /// or optional, is capped at 512 characters.
    /// </summary>
    private void Validate()
    {
        if (string.IsNullOrWhiteSpace(Account) || string.IsNullOrWhiteSpace(Symbol) ||
            string.IsNullOrWhiteSpace(Action) || string.IsNullOrWhiteSpace(OrderType) ||
            string.IsNullOrWhiteSpace(OrderState) || Quantity < 0 || Filled < 0 || ObservedAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException("ORDER_SNAPSHOT_INVALID");
        }
        foreach (var field in TextFields())
        {
            if ((field ?? "").Length > 512)
            {
                throw new InvalidOperationException("ORDER_SNAPSHOT_TEXT_TOO_LONG");
            }
        }
    }

    private string[] TextFields() => new[] { Account, Symbol, OrderId, Oco, FromEntrySignal, Name, Action, OrderType, OrderState };
    private decimal[] NumberFields() => new[] { Quantity, Filled, StopPrice, LimitPrice, AverageFillPrice };
    /// <summary>
    /// Prints up to 28 decimals with trailing zeros dropped, so 1.50m and 1.5m both print "1.5" and
    /// fingerprint identically.
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);
    private static string Display(string value)
    {
        if (string.IsNullOrEmpty(value)) return "(not supplied)";
        var builder = new StringBuilder();
        foreach (var ch in value)
        {
            if (ch == '\\') builder.Append("\\\\");
            else if (char.IsControl(ch)) builder.Append("\\u" + ((int)ch).ToString("x4", CultureInfo.InvariantCulture));
            else builder.Append(ch);
        }
        return builder.ToString();
    }

    public string ToNote()
    {
        Validate();
        var note = new StringBuilder("ATAS order observation (role not inferred)\n");
        note.Append("Observed UTC: ").Append(ObservedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)).Append('\n');
        note.Append("Account: ").Append(Display(Account)).Append('\n');
        note.Append("Instrument: ").Append(Display(Symbol)).Append('\n');
        note.Append("Order ID: ").Append(Display(OrderId)).Append('\n');
        note.Append("Action / type / state: ").Append(Display(Action)).Append(" / ").Append(Display(OrderType)).Append(" / ").Append(Display(OrderState)).Append('\n');
        note.Append("Quantity / filled: ").Append(Number(Quantity)).Append(" / ").Append(Number(Filled)).Append('\n');
        note.Append("Stop price: ").Append(Number(StopPrice)).Append('\n');
        note.Append("Limit price: ").Append(Number(LimitPrice)).Append('\n');
        note.Append("Average fill price: ").Append(Number(AverageFillPrice)).Append('\n');
        note.Append("OCO: ").Append(Display(Oco)).Append('\n');
        note.Append("From entry signal: ").Append(Display(FromEntrySignal)).Append('\n');
        note.Append("Name: ").Append(Display(Name)).Append('\n');
        note.Append("Stop/limit values are order evidence, not confirmed trade stop-loss/take-profit settings. Zero may mean no price was supplied.");
        return note.ToString();
    }

    /// <summary>
    /// ObservedAtUtc is not hashed, so the same unchanged order observed at different times gives
    /// the same fingerprint.
    /// </summary>
    public string Fingerprint()
    {
        Validate();
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // The versioned tag separates these hashes from HashFields output over similar
                // strings.
                writer.Write("obriza-order-snapshot-v1");
                foreach (var field in TextFields()) writer.Write(field ?? "");
                foreach (var number in NumberFields()) writer.Write(Number(number));
            }
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(stream.ToArray());
                var builder = new StringBuilder(bytes.Length * 2);
                foreach (var value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }
    }
}
