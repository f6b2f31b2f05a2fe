/*
 * Builds test fixtures around the real indicator. Chart gives it a trading manager, chart styling
 * and a drawing region, and a folder of its own. Its fluent methods then set the account and
 * instrument, start the indicator and point it at a local journal server. Fill makes trades from
 * the portfolio and security that Source put on the manager. TestSupport adds unique temp folders,
 * a server built from the users.json file next to the test binaries, and a polling wait.
 * RecordingTransport replays queued answers and records each request, and tests in the assembly
 * run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Indicators.ObriZa;
using ObriZa.AtasSync;
using ObriZa.JournalApi;
using OFT.Rendering.Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AtasSyncTests;

/// <summary>The real indicator on the ATAS stand-in, as a chart holds it, in a folder of its own.</summary>
sealed class Chart : IDisposable
{
    /// <summary>
    /// Credentials sends these values unless another secret is passed.
    /// </summary>
    public const string Email = "trader@example.com", Secret = "local-test-secret";
    public readonly string Folder;
    public readonly TradingManager Manager = new();
    public readonly ObriZaAtasSync Indicator;

    public Chart(string folder = null)
    {
        // With no folder given, each chart gets a fresh one. Passing a folder lets a second chart
        // reuse the first one's files.
        Folder = folder ?? TestSupport.Folder();
        Indicator = new ObriZaAtasSync(Folder)
        {
            TradingManager = Manager, TradingStatisticsProvider = new TradingStatisticsProvider(),
            ChartInfo = new ChartInfo { PriceAxisFont = new RenderFont("Arial", 9f), ColorsStore = new ColorsStore { BaseBackgroundColor = Color.FromArgb(29, 33, 40), AxisTextColor = Color.White } },
            Container = new ChartContainer { Region = new Rectangle(0, 0, 1200, 600) }
        };
    }

    /// <summary>
    /// Replaces the manager's portfolio and security each time it is called. If no expiration is
    /// passed, a fixed one is used.
    /// </summary>
    public Chart Source(string account = "Sim101", string securityId = "ESH5@CME", string code = "ESH5", SecType type = SecType.Futures, DateTime? expiration = null, bool real = false)
    {
        Manager.Portfolio = new Portfolio { AccountID = account, IsRealAccount = real, Currency = Currencies.USD };
        Manager.Security = new Security { SecurityId = securityId, Code = code, Type = type, Expiration = expiration ?? new DateTime(2025, 3, 21) };
        return this;
    }

    public Chart Start() { Indicator.Initialize(); return this; }

    /// <summary>
    /// Uses the server's origin, allows loopback HTTP, and sets the fixed email, the secret and the
    /// destination account name Sim101.
    /// </summary>
    public Chart Credentials(JournalApiServer api, string secret = Secret)
    {
        Indicator.ApiOrigin = api.Origin;
        Indicator.AllowLoopbackHttp = true;
        Indicator.Email = Email;
        Indicator.SyncSecret = secret;
        Indicator.DestinationAccountName = "Sim101";
        return this;
    }

    /// <summary>
    /// Price and commission are fixed. Account and security IDs are copied from the manager's
    /// current portfolio and security.
    /// </summary>
    public MyTrade Fill(string id, DateTime time, string orderId = null, OrderDirections side = OrderDirections.Buy, decimal quantity = 1, Order order = null) => new MyTrade
    {
        Id = id, OrderId = orderId, Order = order, OrderDirection = side, Volume = quantity, Price = 5000.25m, Commission = 2.5m, Time = time,
        Portfolio = Manager.Portfolio, Security = Manager.Security, AccountID = Manager.Portfolio.AccountID, SecurityId = Manager.Security.SecurityId
    };

    /// <summary>
    /// Each read takes a new status snapshot, so the Title and Lines properties can differ between
    /// reads.
    /// </summary>
    public string Title => Indicator.GetChartStatusSnapshot().Title;
    public string Lines => string.Join("\n", Indicator.GetChartStatusSnapshot().Lines);
    /// <summary>
    /// Returns an empty string until the log file exists, so reading Log does not throw before the
    /// first write.
    /// </summary>
    public string Log => File.Exists(Indicator.DiagnosticLogFile) ? File.ReadAllText(Indicator.DiagnosticLogFile) : "";

    /// <summary>Waits for the run to be active: the first reconcile is done and the senders run.</summary>
    public Chart Active() { TestSupport.Until(() => Title == "OBRIZA - ACTIVE", () => Indicator.SyncStatus); return this; }

    public void Dispose() => Indicator.Dispose();
}

static class TestSupport
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call creates a distinct folder
    /// under obriza-tests.
    /// </summary>
    public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obriza-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static JournalApiServer Api() => new(Path.Combine(AppContext.BaseDirectory, "users.json"));

    /// <summary>
    /// Checks the condition every 50 ms. With the default 20 seconds, that is about 400 checks
    /// before the test fails.
    /// </summary>
    public static void Until(Func<bool> condition, Func<string> state = null, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Assert.Fail throws and ends the loop. The message includes the state text, which is
            // empty when no state function is given.
            if (DateTime.UtcNow > deadline) Assert.Fail("Timed out; state: " + state?.Invoke());
            Thread.Sleep(50);
        }
    }
}

/// <summary>A transport that answers from a queue and records each request.</summary>
sealed class RecordingTransport : ISyncTransport
{
    public readonly Queue<SyncHttpResult> Answers = new();
    public readonly List<(string Method, string Path, string Key, byte[] Body)> Requests = new();

    /// <summary>
    /// The request is recorded before Dequeue, so it still shows up in Requests if an empty queue
    /// makes Dequeue throw.
    /// </summary>
    public SyncHttpResult Send(string method, string path, string idempotencyKey, byte[] body)
    {
        Requests.Add((method, path, idempotencyKey, body));
        return Answers.Dequeue();
    }
}
