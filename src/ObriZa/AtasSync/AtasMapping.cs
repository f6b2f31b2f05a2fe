/*
 * Holds the setup rules that map ATAS accounts and instruments onto sync symbols. AtasAutoSetup
 * resolves native codes into stock, crypto pair or futures symbols, using
 * AtasCapture.CanonicalFuture and a fixed set of continuous roots. It also derives hashed
 * connection names and the default capture start. AtasMapping validates one account, security and
 * symbol binding when it is constructed, so every later capture call can rely on its fields.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObriZa.AtasSync;

public static class AtasAutoSetup {
    /// <summary>
    /// Used by ResolveCaptureStart when no start is configured.
    /// </summary>
    public const string DefaultCaptureStartUtc = "2000-01-01T00:00:00Z";
    /// <summary>
    /// Ordinal and uppercase only; ResolveContinuousRoot upper-cases its input before the lookup.
    /// </summary>
    private static readonly HashSet<string> ContinuousRoots = new HashSet<string>("ES MES YM MYM NQ MNQ NES NNQ N2K NDOW CL MCL NG MNG GC MGC 6E 6B 6J 6A 6C 6S RTY M2K ZB ZN ZF ZT UB SI SIL HG RB HO ZS ZC ZW ZL ZM LE HE ECO EBM".Split(' '), StringComparer.Ordinal);
    public static DateTime ResolveCaptureStart(string configured)
    {
        return AtasCapture.ParseCaptureStart(string.IsNullOrWhiteSpace(configured) ? DefaultCaptureStartUtc : configured);
    }
    /// <summary>
    /// The same account in live and simulation mode gets different names, and the name is stable
    /// across runs.
    /// </summary>
    public static string ResolveConnectionName(string account, bool simulation)
    {
        AtasMapping.RequireText(account, "SOURCE_ACCOUNT_REQUIRED", 256);
        return "atas-auto-v1-" + AtasCapture.HashFields(account, simulation ? "simulation" : "live");
    }
    /// <summary>
    /// Accepts only 1 to 8 ASCII letters or digits and returns the uppercase root when it is
    /// listed: "mes" gives "MES", while "ESH5" gives null.
    /// </summary>
    public static string ResolveContinuousRoot(string nativeCode)
    {
        if (string.IsNullOrEmpty(nativeCode) || nativeCode.Length > 8)
        {
            return null;
        }
        foreach (var character in nativeCode)
        {
            var isLetterOrDigit = (character >= 'A' && character <= 'Z')
                || (character >= 'a' && character <= 'z')
                || (character >= '0' && character <= '9');
            if (!isLetterOrDigit)
            {
                return null;
            }
        }
        var root = nativeCode.ToUpperInvariant();
        return ContinuousRoots.Contains(root) ? root : null;
    }
    /// <summary>
    /// Returns the sync symbol for a native code, or null. Input must be trimmed ASCII of at most
    /// 64 characters without control characters, and it is upper-cased before matching.
    /// </summary>
    public static string ResolveSymbol(string assetType, string nativeCode, DateTime? expiration)
    {
        if (string.IsNullOrEmpty(nativeCode) || nativeCode.Length > 64 || nativeCode != nativeCode.Trim())
        {
            return null;
        }
        foreach (var character in nativeCode)
        {
            if (character > 127 || char.IsControl(character))
            {
                return null;
            }
        }
        var native = nativeCode.ToUpperInvariant();
        if (assetType == "stock")
        {
            // No spaces are allowed, and the first character must be a letter or digit: "BRK.B"
            // passes, ".X" fails.
            return Regex.IsMatch(native, @"\A[A-Z0-9][A-Z0-9._-]{0,63}\z") ? native : null;
        }
        if (assetType == "cryptocurrency")
        {
            return CryptoQuoteCurrency(native) == null ? null : native;
        }
        if (assetType != "future")
        {
            return null;
        }
        // Explicit-year codes resolve without an expiration; only single-digit years below need
        // it.
        var canonical = AtasCapture.CanonicalFuture(native);
        if (canonical != null)
        {
            return canonical;
        }
        // The year range is needed because the result prints the year as two digits.
        if (!expiration.HasValue || expiration.Value.Year < 2000 || expiration.Value.Year > 2099)
        {
            return null;
        }
        var match = Regex.Match(native.EndsWith(".FUT", StringComparison.Ordinal) ? native.Substring(0, native.Length - 4) : native, @"\A([A-Z0-9]{1,8})([FGHJKMNQUVXZ])([0-9])\z");
        if (!match.Success)
        {
            return null;
        }
        var month = "FGHJKMNQUVXZ".IndexOf(match.Groups[2].Value, StringComparison.Ordinal) + 1;
        var lastDigit = match.Groups[3].Value[0] - '0';
        var date = expiration.Value;
        // "ESH5" with a 2025 expiration gives "ES 03-25"; with 2026 the last digit differs and the
        // result is null.
        return date.Year % 10 == lastDigit
            ? match.Groups[1].Value + " " + month.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "-" + (date.Year % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }
    /// <summary>
    /// Both currencies must be USD, compared ignoring case.
    /// </summary>
    public static bool IsVerifiedUsd(string accountCurrency, string quoteCurrency)
    {
        return string.Equals(accountCurrency, "USD", StringComparison.OrdinalIgnoreCase)
            && string.Equals(quoteCurrency, "USD", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only linear pairs with an uppercase base and a USDT or USDC quote qualify: "BTCUSDT" gives
    /// "USDT", while bare "USDT" or "BTCUSD" gives null.
    /// </summary>
    public static string CryptoQuoteCurrency(string symbol)
    {
        if (string.IsNullOrEmpty(symbol) || !Regex.IsMatch(symbol, @"\A[A-Z0-9]{1,60}(USDT|USDC)\z"))
        {
            return null;
        }
        return symbol.Substring(symbol.Length - 4);
    }
    /// <summary>
    /// Removes the four-character quote: "ETHUSDC" gives "ETH".
    /// </summary>
    public static string CryptoBaseCurrency(string symbol)
    {
        var quote = CryptoQuoteCurrency(symbol);
        return quote == null ? null : symbol.Substring(0, symbol.Length - 4);
    }
    /// <summary>
    /// USD and the two stablecoins are all treated as worth one US dollar.
    /// </summary>
    public static bool IsStablecoinUsdCurrency(string currency)
    {
        return string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase)
            || string.Equals(currency, "USDT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(currency, "USDC", StringComparison.OrdinalIgnoreCase);
    }
}
/// <summary>
/// Validated binding of one source account and security to a sync symbol; construction throws on
/// the first failed rule, so an existing instance always meets them.
/// </summary>
public sealed class AtasMapping {
    public readonly string Connection;
    public readonly string Account;
    public readonly string Security;
    public readonly string Symbol, AssetType;
    public readonly TimeZoneInfo Timezone;
    public readonly bool AllowMissingCommission;
    public readonly string SourceMode, ContractMode;

    public AtasMapping(string connection, string account, string security, string symbol, string assetType,
        string timezoneId, bool confirmedUsd, bool allowMissingCommission, string sourceMode = "live",
        string contractMode = null) {
        RequireText(connection, "SOURCE_CONNECTION_REQUIRED", 256);
        RequireText(account, "SOURCE_ACCOUNT_REQUIRED", 256);
        RequireText(security, "SOURCE_SECURITY_REQUIRED", 256);
        RequireText(symbol, "API_SYMBOL_REQUIRED", 256);
        // Spaces are allowed so that canonical futures such as "ES 03-25" can be mapped.
        if (!System.Text.RegularExpressions.Regex.IsMatch(symbol, "^[A-Z0-9][A-Z0-9 ._-]{0,63}$")) {
            throw new InvalidOperationException("API_SYMBOL_INVALID");
        }
        if (!string.IsNullOrEmpty(timezoneId)) {
            RequireText(timezoneId, "SOURCE_TIMEZONE_REQUIRED", 256);
        }
        if (assetType != "stock" && assetType != "future" && assetType != "cryptocurrency") {
            throw new InvalidOperationException("ASSET_TYPE_MUST_BE_STOCK_OR_FUTURE");
        }
        if (assetType == "cryptocurrency" && AtasAutoSetup.CryptoQuoteCurrency(symbol) == null) {
            throw new InvalidOperationException("CRYPTO_REQUIRES_LINEAR_STABLECOIN_PAIR");
        }
        // Stock and futures mappings need explicit USD confirmation; crypto relies on its
        // stablecoin quote instead.
        if (assetType != "cryptocurrency" && !confirmedUsd) throw new InvalidOperationException("USD_MAPPING_CONFIRMATION_REQUIRED");
        if (sourceMode != "live" && sourceMode != "simulation") {
            throw new InvalidOperationException("SOURCE_MODE_INVALID");
        }
        if (!string.IsNullOrEmpty(contractMode)) {
            // "continuous" is the only mode, and only for a future whose symbol is exactly a
            // listed uppercase root.
            if (contractMode != "continuous" || assetType != "future" || AtasAutoSetup.ResolveContinuousRoot(symbol) != symbol) {
                throw new InvalidOperationException("FUTURE_CONTRACT_MODE_INVALID");
            }
        }
        // A contract-specific future needs a symbol CanonicalFuture can parse, which
        // ValidateNativeContract relies on.
        if (assetType == "future" && string.IsNullOrEmpty(contractMode) && AtasCapture.CanonicalFuture(symbol) == null) {
            throw new InvalidOperationException("FUTURE_REQUIRES_EXACT_CONTRACT_AND_TWO_OR_FOUR_DIGIT_YEAR");
        }
        Connection = connection; Account = account; Security = security; Symbol = symbol; AssetType = assetType;
        // An unknown id makes FindSystemTimeZoneById throw. A missing id leaves Timezone null, so
        // ToUtc then accepts only UTC times.
        Timezone = string.IsNullOrEmpty(timezoneId) ? null : TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
        AllowMissingCommission = allowMissingCommission;
        SourceMode = sourceMode;
        ContractMode = string.IsNullOrEmpty(contractMode) ? null : contractMode;
    }
    /// <summary>
    /// Rejects blank, over-long and untrimmed values, as well as any control character.
    /// </summary>
    internal static void RequireText(string value, string code, int maximum) {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value != value.Trim()) {
            throw new InvalidOperationException(code);
        }
        foreach (var ch in value) {
            if (char.IsControl(ch)) throw new InvalidOperationException(code);
        }
    }
    /// <summary>
    /// The symbol and asset type are left out, so remapping a security to another symbol keeps the
    /// same binding.
    /// </summary>
    public string NativeBinding {
        get { return "atas-binding-" + AtasCapture.HashFields(Connection, Account, Security, SourceMode); }
    }
}
