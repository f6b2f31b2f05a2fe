/*
 * Exercises the static capture rules one at a time: resolving symbols from chart codes, putting
 * futures names in one canonical form, checking a chart's native contract against a mapping,
 * turning fill evidence into a sync fill, fingerprinting and writing order snapshots, and laying
 * out the chart status row. The Mapping and Evidence helpers build one consistent default case: a
 * futures fill on Sim101 whose connection id matches the mapping's. Each check then changes only
 * the argument it is about. Failures are asserted through the exception message, which carries a
 * fixed error code.
 */
using System;
using System.Drawing;
using ATAS.Indicators.ObriZa;
using ObriZa.AtasSync;
using Xunit;

namespace AtasSyncTests;

/// <summary>The capture rules: symbols, contracts, fills, order snapshots and the chart row.</summary>
public class CaptureRuleTests
{
    /// <summary>
    /// Defaults to a dated futures mapping for ES 03-25 that tolerates a missing commission and
    /// sets no contract mode. Its first argument equals Evidence's default connection, and that
    /// match is what lets CreateFill accept the pair.
    /// </summary>
    static AtasMapping Mapping(string symbol = "ES 03-25", string assetType = "future", bool allowMissingCommission = true, string contractMode = null) =>
        new("atas-auto-v1-test", "Sim101", "ESH5@CME", symbol, assetType, null, true, allowMissingCommission, "simulation", contractMode);

    /// <summary>
    /// Builds one buy fill with a UTC timestamp. The commission defaults to 1 with no currency,
    /// which the futures rules accept as USD.
    /// </summary>
    static AtasFillEvidence Evidence(decimal quantity = 1, decimal price = 60000m, decimal? commission = 1m, string currency = null, string connection = "atas-auto-v1-test") =>
        new("Sim101", "ESH5@CME", "fill-1", "order-1", "buy", new DateTime(2025, 3, 3, 14, 30, 0, DateTimeKind.Utc), quantity, price, commission, currency, connection);

    [Fact]
    public void SymbolsResolveOnlyFromCleanCodesOfTheirAssetType()
    {
        // A single-digit year needs the expiration to place its decade. ESH5 with a 2025
        // expiration gives ES 03-25, a 2026 expiration contradicts it and gives null, and no
        // expiration leaves it unresolved. A four-digit year needs no expiration. Leading
        // whitespace is refused rather than trimmed. Stock and crypto codes are uppercased, BTCUSD
        // is refused while BTCUSDT resolves, and an option never resolves.
        Assert.Equal("ES 03-25", AtasAutoSetup.ResolveSymbol("future", "ESH5", new DateTime(2025, 3, 21)));
        Assert.Equal("ES 03-25", AtasAutoSetup.ResolveSymbol("future", "ESH5.FUT", new DateTime(2025, 3, 21)));
        Assert.Null(AtasAutoSetup.ResolveSymbol("future", "ESH5", new DateTime(2026, 3, 20)));
        Assert.Null(AtasAutoSetup.ResolveSymbol("future", "ESH5", null));
        Assert.Equal("ES 03-25", AtasAutoSetup.ResolveSymbol("future", "ES 03-2025", null));
        Assert.Null(AtasAutoSetup.ResolveSymbol("future", " ESH5", new DateTime(2025, 3, 21)));
        Assert.Equal("BRK.B", AtasAutoSetup.ResolveSymbol("stock", "brk.b", null));
        Assert.Equal("BTCUSDT", AtasAutoSetup.ResolveSymbol("cryptocurrency", "btcusdt", null));
        Assert.Null(AtasAutoSetup.ResolveSymbol("cryptocurrency", "BTCUSD", null));
        Assert.Null(AtasAutoSetup.ResolveSymbol("option", "ES", null));
    }

    [Fact]
    public void CanonicalFuturesTakeEveryFullMonthAndYearForm()
    {
        // Month-number, month-name and month-letter forms with a two- or four-digit year all end
        // in the same "ROOT MM-YY" shape; for example, MNQZ2026.FUT becomes MNQ 12-26. A one-digit
        // year has no expiration here to place it, month 13 is invalid, and a trailing space is
        // rejected.
        Assert.Equal("ES 03-25", AtasCapture.CanonicalFuture("ES 03-2025"));
        Assert.Equal("ES 03-25", AtasCapture.CanonicalFuture("ES MAR25"));
        Assert.Equal("MNQ 12-26", AtasCapture.CanonicalFuture("MNQZ2026.FUT"));
        Assert.Null(AtasCapture.CanonicalFuture("ESH5"));
        Assert.Null(AtasCapture.CanonicalFuture("ES 13-25"));
        Assert.Null(AtasCapture.CanonicalFuture("ES 03-25 "));
    }

    [Fact]
    public void NativeContractsMustMatchTheMapping()
    {
        // These cases pass: the dated code matches the mapping's month, a continuous mapping
        // accepts the bare root, and a crypto mapping accepts the same pair. The loop shows four
        // cases that all raise the same futures code: another month, a dated code without an
        // expiration, a bare root against a dated mapping, and another root against a continuous
        // mapping.
        AtasCapture.ValidateNativeContract("ESH5", Mapping(), new DateTime(2025, 3, 21));
        AtasCapture.ValidateNativeContract("ES", Mapping("ES", contractMode: "continuous"));
        AtasCapture.ValidateNativeContract("BTCUSDT", Mapping("BTCUSDT", "cryptocurrency"));
        foreach (var check in new Action[] {
            () => AtasCapture.ValidateNativeContract("ESM5", Mapping(), new DateTime(2025, 6, 20)),
            () => AtasCapture.ValidateNativeContract("ESM5", Mapping(), null),
            () => AtasCapture.ValidateNativeContract("ES", Mapping()),
            () => AtasCapture.ValidateNativeContract("NQ", Mapping("ES", contractMode: "continuous")) })
            Assert.Equal("SOURCE_FUTURE_CONTRACT_MISMATCH", Assert.Throws<InvalidOperationException>(check).Message);
        // A different crypto pair fails with its own crypto code rather than the futures one.
        Assert.Equal("SOURCE_CRYPTO_SYMBOL_MISMATCH", Assert.Throws<InvalidOperationException>(() => AtasCapture.ValidateNativeContract("ETHUSDT", Mapping("BTCUSDT", "cryptocurrency"))).Message);
    }

    [Fact]
    public void FillsFollowTheCommissionQuantityAndSourceRules()
    {
        // With missing commissions allowed, a null commission becomes 0, and the futures fill gets
        // USD and the canonical symbol. The native fill id is not the raw "fill-1" but the id
        // SourceExecutionId derives from the mapping.
        var fill = AtasCapture.CreateFill(Evidence(commission: null), Mapping());
        Assert.Equal((0m, "USD", "ES 03-25"), (fill.BaseCommission, fill.NativeCurrency, fill.Symbol));
        Assert.Equal(AtasCapture.SourceExecutionId(Mapping(), "fill-1"), fill.NativeFillId);
        // A commission paid in the base coin is converted at the fill price: 0.001 BTC × 60000 =
        // 60, whatever the 0.5 quantity. A USDT commission passes through unchanged as 1.2.
        Assert.Equal(60m, AtasCapture.CreateFill(Evidence(quantity: 0.5m, commission: 0.001m, currency: "BTC"), Mapping("BTCUSDT", "cryptocurrency")).BaseCommission);
        Assert.Equal(1.2m, AtasCapture.CreateFill(Evidence(commission: 1.2m, currency: "USDT"), Mapping("BTCUSDT", "cryptocurrency")).BaseCommission);
        // Each row breaks one rule against otherwise valid defaults. The rows are: a missing
        // commission when it is not allowed, a negative commission, a futures commission in EUR, a
        // crypto commission in ETH, a fractional futures quantity, a zero quantity, a zero stock
        // price, and evidence from another connection.
        foreach (var (evidence, mapping, code) in new[] {
            (Evidence(commission: null), Mapping(allowMissingCommission: false), "COMMISSION_MISSING_CONFIRM_ZERO_OR_RECONCILE"),
            (Evidence(commission: -1m), Mapping(), "COMMISSION_MUST_NOT_BE_NEGATIVE"),
            (Evidence(commission: 1m, currency: "EUR"), Mapping(), "COMMISSION_CURRENCY_NOT_USD"),
            (Evidence(commission: 0.01m, currency: "ETH"), Mapping("BTCUSDT", "cryptocurrency"), "CRYPTO_COMMISSION_CURRENCY_UNSUPPORTED"),
            (Evidence(quantity: 1.5m), Mapping(), "FUTURE_QUANTITY_MUST_BE_INTEGRAL"),
            (Evidence(quantity: 0m), Mapping(), "FILL_QUANTITY_INVALID"),
            (Evidence(price: 0m), Mapping("AAPL", "stock"), "STOCK_PRICE_MUST_BE_POSITIVE"),
            (Evidence(connection: "other"), Mapping(), "FILL_CONNECTION_MISMATCH") })
            Assert.Equal(code, Assert.Throws<InvalidOperationException>(() => AtasCapture.CreateFill(evidence, mapping)).Message);
    }

    [Fact]
    public void OrderSnapshotsFingerprintTheirValuesAndWriteSafeNotes()
    {
        // A local builder, so each assertion varies only the price, state or name of one fixed
        // stop-loss snapshot.
        SyncOrderSnapshot Snapshot(decimal price, string state = "Active", string name = "ATAS role: stop-loss") => new()
        {
            Account = "Sim101", Symbol = "ES 03-25", OrderId = "order-1", Name = name, Action = "Sell", OrderType = "Stop", OrderState = state,
            Quantity = 1, StopPrice = price, ObservedAtUtc = new DateTime(2025, 3, 3, 14, 30, 0, DateTimeKind.Utc)
        };
        // Decimal scale does not reach the fingerprint, so 4990.50 and 4990.5 fingerprint alike. A
        // change of order state gives a different fingerprint.
        Assert.Equal(Snapshot(4990.50m).Fingerprint(), Snapshot(4990.5m).Fingerprint());
        Assert.NotEqual(Snapshot(4990.5m).Fingerprint(), Snapshot(4990.5m, "Done").Fingerprint());
        var note = Snapshot(4990.50m, name: "line\nbreak \\ end").ToNote();
        Assert.Contains("Stop price: 4990.5\n", note);
        Assert.Contains("Name: line\\u000abreak \\\\ end\n", note);
        Assert.Contains("OCO: (not supplied)\n", note);
        var local = Snapshot(1m);
        // The same instant marked Local instead of Utc makes fingerprinting fail.
        local.ObservedAtUtc = DateTime.SpecifyKind(local.ObservedAtUtc, DateTimeKind.Local);
        Assert.Equal("ORDER_SNAPSHOT_INVALID", Assert.Throws<InvalidOperationException>(() => local.Fingerprint()).Message);
    }

    [Fact]
    public void TheChartRowSitsBesideTheCaptionOrFallsBackToTheCorner()
    {
        // With room beside the caption, the row starts at x=260 for these caption inputs. Its
        // width follows the text width: 100 gives 150, yet 10 still gives 80. Its height grows
        // from 24 to 26 when the fourth argument rises from 14 to 22. With the flag false, only a
        // 24-pixel square remains.
        var viewport = new Rectangle(0, 0, 1200, 600);
        Assert.Equal(new Rectangle(260, 2, 150, 24), ObriZaAtasSync.ChartStatusLineBounds(viewport, 100, 14, true, 150, 100));
        Assert.Equal(new Rectangle(260, 2, 80, 26), ObriZaAtasSync.ChartStatusLineBounds(viewport, 10, 22, true, 150, 100));
        Assert.Equal(new Rectangle(260, 2, 24, 24), ObriZaAtasSync.ChartStatusLineBounds(viewport, 100, 14, false, 150, 100));
        // When the caption fills a 300-wide viewport, the row moves to the bottom-right corner at
        // 248,568. A viewport too short or too narrow yields Rectangle.Empty, so nothing is
        // placed.
        Assert.Equal(new Rectangle(248, 568, 44, 24), ObriZaAtasSync.ChartStatusLineBounds(new Rectangle(0, 0, 300, 600), 100, 14, true, 290, 0));
        Assert.Equal(Rectangle.Empty, ObriZaAtasSync.ChartStatusLineBounds(new Rectangle(0, 0, 300, 100), 100, 14, true, 290, 0));
        Assert.Equal(Rectangle.Empty, ObriZaAtasSync.ChartStatusLineBounds(new Rectangle(0, 0, 30, 600), 100, 14, true, 0, 0));

        // The uppercase title is cut to a short label: the state words are title-cased, RETRYING
        // loses DELIVERY, and a trailing count in parentheses is removed.
        Assert.Equal("ObriZa · Active", ObriZaAtasSync.CompactChartStatusText("OBRIZA - ACTIVE"));
        Assert.Equal("ObriZa · Retrying", ObriZaAtasSync.CompactChartStatusText("OBRIZA - RETRYING DELIVERY"));
        Assert.Equal("ObriZa · Setup required", ObriZaAtasSync.CompactChartStatusText("OBRIZA - SETUP REQUIRED (3)"));
    }
}
