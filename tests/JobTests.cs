/*
 * Drives the real indicator through the Chart helper. The helper sets the chart's source
 * instrument, starts the indicator and fills in credentials for the local API. Asynchronous
 * results are awaited with TestSupport.Until. Each test covers one job: instrument detection and
 * the setup checklist, saved secrets, validation, PRO and authorization failures, delivery of
 * cached and live fills, comments and notes as annotations, restarts, the chart row and its gear,
 * the diagnostic log, and removal.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ATAS.DataFeedsCore;
using OFT.Rendering.Context;
using OFT.Rendering.Control;
using Xunit;

namespace AtasSyncTests;

/// <summary>One test a job, through the real indicator on the ATAS and journal API stand-ins.</summary>
public class JobTests
{
    [Fact]
    public void ChartSourceIsDetectedAndTheChecklistCountsWhatIsMissing()
    {
        // A dated ESH5 source with its expiration is detected as ES 03-25 of type future, while
        // three required settings are still empty.
        using var chart = new Chart().Source(code: "ESH5", expiration: new DateTime(2025, 3, 21)).Start();
        Assert.StartsWith("3 required settings remaining", chart.Indicator.SetupChecklist);
        Assert.Equal("ES 03-25", chart.Indicator.DetectedSymbol);
        Assert.Equal("future", chart.Indicator.AssetType);

        // After the source changes, FinishRecalculate makes the indicator detect it again. A
        // continuous source is shown with a continuous marker instead of a month.
        chart.Source(securityId: "ES@CME_Ind", code: "ES", type: SecType.FuturesContinuous);
        chart.Indicator.FinishRecalculate();
        Assert.StartsWith("ES (continuous;", chart.Indicator.DetectedSymbol);

        // A crypto source is shown as its uppercase pair with the cryptocurrency type.
        chart.Source(securityId: "BTCUSDT@BinanceFutures", code: "BTCUSDT", type: SecType.Crypto);
        chart.Indicator.FinishRecalculate();
        Assert.Equal("BTCUSDT", chart.Indicator.DetectedSymbol);
        Assert.Equal("cryptocurrency", chart.Indicator.AssetType);

        // An option source is reported as unsupported, and that adds a fourth missing item to the
        // checklist.
        chart.Source(securityId: "ES 2500C@CME", code: "ES2500C", type: SecType.Option);
        chart.Indicator.FinishRecalculate();
        Assert.Equal("Unsupported instrument type in this ATAS connector", chart.Indicator.DetectedSymbol);
        Assert.StartsWith("4 required settings remaining", chart.Indicator.SetupChecklist);
        Assert.Contains("unsupported chart instrument", chart.Indicator.SetupChecklist);
    }

    [Fact]
    public void SecretIsSavedEncryptedForItsProfileRestoredAndForgotten()
    {
        using var api = TestSupport.Api();
        var folder = TestSupport.Folder();
        // Entering credentials saves one file under credentials in the chart's folder, and that
        // file does not hold the secret as plain text.
        using (var first = new Chart(folder).Source().Start().Credentials(api))
            Assert.Equal(Chart.Secret, first.Indicator.SyncSecret);
        var saved = Directory.GetFiles(Path.Combine(folder, "credentials"));
        Assert.Single(saved);
        Assert.DoesNotContain(Chart.Secret, File.ReadAllText(saved[0]));

        // A new indicator on the same folder, with the same origin and login, restores the secret
        // at start. The saved secret belongs to that login: another login shows an empty secret,
        // and switching back brings it back.
        using var again = new Chart(folder).Source();
        again.Indicator.ApiOrigin = api.Origin; again.Indicator.AllowLoopbackHttp = true; again.Indicator.Email = Chart.Email;
        again.Start();
        Assert.Equal(Chart.Secret, again.Indicator.SyncSecret);
        again.Indicator.Email = "other@example.com";
        Assert.Equal("", again.Indicator.SyncSecret);
        again.Indicator.Email = Chart.Email;
        Assert.Equal(Chart.Secret, again.Indicator.SyncSecret);

        // Forgetting clears the field, deletes the saved file and reports the removal.
        again.Indicator.ForgetSavedSecret = true;
        Assert.Equal("", again.Indicator.SyncSecret);
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "credentials")));
        Assert.StartsWith("Saved secret removed", again.Indicator.CredentialStorageStatus);

        // With nothing ever saved on this machine there is nothing to delete, and that is no failure.
        using var fresh = new Chart().Source().Start();
        fresh.Indicator.ApiOrigin = api.Origin; fresh.Indicator.AllowLoopbackHttp = true; fresh.Indicator.Email = Chart.Email;
        fresh.Indicator.ForgetSavedSecret = true;
        Assert.StartsWith("Saved secret removed", fresh.Indicator.CredentialStorageStatus);
    }

    [Fact]
    public void ValidateSetupAcceptsACompleteSetupAndHaltsOnAMissingSetting()
    {
        using var api = TestSupport.Api();
        using var chart = new Chart().Source().Start().Credentials(api);
        // Each time ValidateSetup is set, the check runs, and its result shows in SyncStatus.
        chart.Indicator.ValidateSetup = true;
        Assert.StartsWith("Local setup is valid.", chart.Indicator.SyncStatus);

        // Clearing the destination account halts with its code and moves the title to the
        // attention state.
        chart.Indicator.DestinationAccountName = "";
        chart.Indicator.ValidateSetup = true;
        Assert.StartsWith("Sync halted: DESTINATION_ACCOUNT_REQUIRED.", chart.Indicator.SyncStatus);
        Assert.Equal("OBRIZA - NEEDS ATTENTION", chart.Title);
    }

    [Fact]
    public void EnablingForAnUnpaidUserShowsProRequiredAndAWrongSecretIsNotAuthorized()
    {
        using var api = TestSupport.Api();
        using var chart = new Chart().Source().Start().Credentials(api);
        // Without PRO, the run stops at the PRO title and explains it in the status, yet the
        // enable switch stays on.
        chart.Indicator.EnableSync = true;
        TestSupport.Until(() => chart.Title == "OBRIZA - PRO REQUIRED", () => chart.Indicator.SyncStatus);
        Assert.Contains("requires an active ObriZa PRO subscription", chart.Indicator.SyncStatus);
        Assert.Equal("ObriZa · PRO required", ATAS.Indicators.ObriZa.ObriZaAtasSync.CompactChartStatusText(chart.Title));
        Assert.True(chart.Indicator.EnableSync);

        // Changing the secret while enabled leads to a halt as not authorized.
        chart.Indicator.SyncSecret = "wrong-secret";
        TestSupport.Until(() => chart.Indicator.SyncStatus.StartsWith("Sync halted: NOT_AUTHORIZED.", StringComparison.Ordinal), () => chart.Indicator.SyncStatus);
        Assert.Equal("OBRIZA - NEEDS ATTENTION", chart.Title);
    }

    [Fact]
    public void CachedFillsInsideTheLookbackAreDeliveredOnceAndThoseBeforeTheHistoryStartAreNot()
    {
        using var api = TestSupport.Api();
        var batches = 0;
        // Counts accepted batch posts through the API's log, so a repeated delivery would show.
        api.Log = line => { if (line == "POST /api/v2/journal/execution-batches 202") Interlocked.Increment(ref batches); };
        api.GrantPro(Chart.Email);
        using var chart = new Chart().Source();
        var now = DateTime.UtcNow;
        // Cached fills are one, three and nine days old. With capture starting two days back, only
        // the one-day-old fill falls after CaptureFromUtc.
        chart.Manager.Trades.Add(chart.Fill("cached-1", now.AddDays(-1)));
        chart.Manager.Trades.Add(chart.Fill("too-old", now.AddDays(-3)));
        chart.Manager.Trades.Add(chart.Fill("past-lookback", now.AddDays(-9)));
        chart.Indicator.CaptureFromUtc = now.AddDays(-2).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        // Reconciliation runs every 2 seconds. The 2.6-second sleep after the first delivery
        // leaves time for another pass, so a second batch would raise the count.
        chart.Indicator.ReconcileSeconds = 2;
        chart.Start().Credentials(api);
        chart.Indicator.EnableSync = true;
        TestSupport.Until(() => chart.Lines.Contains("Last confirmed batch: 1 fills applied"), () => chart.Indicator.SyncStatus + "\n" + chart.Lines);
        Assert.Equal("SYNC RECEIPT status=applied records=1", chart.Indicator.SyncStatus);
        Thread.Sleep(2600);
        // Exactly one execution reached the API, with the cached fill's side and price, in one
        // batch.
        var execution = Assert.Single(api.Executions);
        Assert.Equal("buy", execution.Side);
        Assert.Equal(5000.25m, execution.Price);
        Assert.Equal(1, batches);
    }

    [Fact]
    public void ALiveFillReachesTheApiAndAFillWhileSyncIsOffIsOnlyCounted()
    {
        using var api = TestSupport.Api();
        api.GrantPro(Chart.Email);
        using var chart = new Chart().Source().Start().Credentials(api);
        // A fill callback while sync is off is logged with its own code, not delivered. It is
        // still counted among the session's notifications.
        chart.Indicator.NewMyTrade(chart.Fill("while-off", DateTime.UtcNow));
        TestSupport.Until(() => chart.Log.Contains("FILL_CALLBACK_SYNC_DISABLED"));

        chart.Indicator.EnableSync = true;
        chart.Active();
        // The live fill is added to the trade list before the callback. Its sell side and quantity
        // of 2 must reach the API unchanged.
        var live = chart.Fill("live-1", DateTime.UtcNow, side: OrderDirections.Sell, quantity: 2);
        chart.Manager.Trades.Add(live);
        chart.Indicator.NewMyTrade(live);
        TestSupport.Until(() => api.Executions.Length == 1, () => chart.Indicator.SyncStatus);
        Assert.Equal(2m, api.Executions[0].Quantity);
        Assert.Equal("sell", api.Executions[0].Side);
        // Both callbacks are counted: the one while sync was off and the live one.
        Assert.Contains("Live fill notifications this session: 2.", chart.Lines);
    }

    [Fact]
    public void OrderCommentsAndQueuedNotesEndAsAnnotationsOnTheirTrade()
    {
        using var api = TestSupport.Api();
        api.GrantPro(Chart.Email);
        using var chart = new Chart().Source();
        // This order has two fills, one buy and one sell, added before start.
        var split = new Order { Id = "order-2", Comment = "split entry", Portfolio = chart.Manager.Portfolio, Security = chart.Manager.Security, AccountID = "Sim101", SecurityId = "ESH5@CME", QuantityToFill = 2 };
        chart.Manager.OrderList.Add(split);
        chart.Manager.Trades.Add(chart.Fill("split-a", DateTime.UtcNow.AddMinutes(-5), "order-2"));
        chart.Manager.Trades.Add(chart.Fill("split-b", DateTime.UtcNow.AddMinutes(-4), "order-2", OrderDirections.Sell));
        chart.Start().Credentials(api);
        chart.Indicator.EnableSync = true;
        chart.Active();

        // A single-fill order with a comment. Its comment becomes an annotation on the trade of
        // that fill.
        var order = new Order { Id = "order-1", Comment = "breakout entry", Portfolio = chart.Manager.Portfolio, Security = chart.Manager.Security, AccountID = "Sim101", SecurityId = "ESH5@CME", QuantityToFill = 1, Price = 5000.25m };
        var fill = chart.Fill("fill-1", DateTime.UtcNow, "order-1", order: order);
        chart.Manager.OrderList.Add(order);
        chart.Manager.Trades.Add(fill);
        chart.Indicator.NewMyTrade(fill);
        TestSupport.Until(() => api.Annotations.Any(a => a.Title == "ATAS order comment"), () => chart.Indicator.JournalStatus);
        var comment = api.Annotations.Single(a => a.Title == "ATAS order comment");
        Assert.Equal("breakout entry", comment.Text);
        Assert.StartsWith("JOURNAL NOTE APPLIED", chart.Indicator.JournalStatus);

        // A note queued for execution fill-1 is stored locally first, then lands on the same trade
        // as the comment.
        chart.Indicator.NoteExecutionId = "fill-1";
        chart.Indicator.NoteTitle = "Review";
        chart.Indicator.NoteText = "Entered on the retest.";
        chart.Indicator.QueueNote = true;
        Assert.StartsWith("Note saved locally.", chart.Indicator.JournalStatus);
        TestSupport.Until(() => api.Annotations.Any(a => a.Title == "Review"), () => chart.Indicator.JournalStatus);
        Assert.Equal(comment.TradeId, api.Annotations.Single(a => a.Title == "Review").TradeId);

        // Text of only whitespace is not queued.
        chart.Indicator.NoteText = " ";
        chart.Indicator.QueueNote = true;
        Assert.StartsWith("Note was not queued.", chart.Indicator.JournalStatus);
        // The comment of an order with two fills stays local evidence: no trade gets it.
        Assert.DoesNotContain(api.Annotations, a => a.Text.Contains("split entry"));
        // The split order's comment is still written to a JSON file under the chart folder.
        Assert.Contains(Directory.GetFiles(chart.Folder, "*.json", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("split entry"));
    }

    [Fact]
    public void PauseRetryAndAnEditedSettingRestartTheRun()
    {
        using var api = TestSupport.Api();
        using var chart = new Chart().Source().Start().Credentials(api);
        chart.Indicator.EnableSync = true;
        TestSupport.Until(() => chart.Title == "OBRIZA - PRO REQUIRED");
        api.GrantPro(Chart.Email);
        // After PRO is granted, RetrySync restarts the run.
        chart.Indicator.RetrySync = true;
        chart.Active();

        // Editing a setting and recalculating starts another run. Discovery has then started three
        // times: enable, retry and edit. Splitting the log into four parts counts those three.
        chart.Indicator.HistoryLookbackDays = 3;
        chart.Indicator.FinishRecalculate();
        TestSupport.Until(() => chart.Log.Split("ACCOUNT_DISCOVERY_STARTED").Length == 4, () => chart.Log);
        chart.Active();

        // Turning sync off pauses it and keeps pending deliveries on disk.
        chart.Indicator.EnableSync = false;
        Assert.Equal("Paused by you. Pending deliveries remain on disk.", chart.Indicator.SyncStatus);
        Assert.Equal("OBRIZA - PAUSED", chart.Title);
    }

    [Fact]
    public void TheChartRowDrawsStatusAndGearAndTheGearAsksForQuickSettings()
    {
        using var chart = new Chart().Source().Start();
        // Rendering before setup draws the compact setup label and two ellipses on the chart row.
        var context = new RenderContext(chart.Indicator.Container.Region);
        chart.Indicator.Render(context);
        Assert.Contains(context.Drawn, d => d.StartsWith("text \"ObriZa · Setup required\"", StringComparison.Ordinal));
        Assert.Equal(2, context.Drawn.Count(d => d.StartsWith("ellipse", StringComparison.Ordinal)));

        // The gear sits at the right end of the row that starts past the provider caption.
        var row = ATAS.Indicators.ObriZa.ObriZaAtasSync.ChartStatusLineBounds(chart.Indicator.Container.Region,
            context.MeasureString("ObriZa · Setup required", new OFT.Rendering.Tools.RenderFont("Arial", 9f)).Width, 16, true,
            context.MeasureString("Charting Powered by dxFeed", new OFT.Rendering.Tools.RenderFont("Arial", 9f)).Width, 0);
        // The row is rebuilt from the same measured label and caption widths in 9-point Arial. The
        // click goes 12 pixels in from its right end, at mid-height.
        var gear = new RenderControlMouseEventArgs(row.Right - 12, row.Top + row.Height / 2, RenderControlMouseButtons.Left);
        // Over the gear the cursor is a hand, and both mouse-down and mouse-up are handled.
        Assert.Equal(OFT.Rendering.StdCursor.Hand, chart.Indicator.GetCursor(gear));
        Assert.True(chart.Indicator.ProcessMouseDown(gear));
        Assert.True(chart.Indicator.ProcessMouseUp(gear));
        // WPF cannot load here, so the request ends in its own diagnostic.
        TestSupport.Until(() => chart.Log.Contains("QUICK_SETTINGS_UNAVAILABLE"));
    }

    [Fact]
    public void ARunsCodesStandInTheDiagnosticLogWithoutTheSecret()
    {
        using var api = TestSupport.Api();
        using var chart = new Chart().Source().Start().Credentials(api);
        chart.Indicator.EnableSync = true;
        // The PRO refusal appears in the log with its code and HTTP status.
        TestSupport.Until(() => chart.Log.Contains("PRO_REQUIRED http=403"), () => chart.Log);
        // The log file lives in the chart's folder and records the start and discovery codes. It
        // contains neither the secret nor the login.
        Assert.StartsWith(chart.Folder, chart.Indicator.DiagnosticLogFile);
        Assert.Contains("INDICATOR_INITIALIZED", chart.Log);
        Assert.Contains("ACCOUNT_DISCOVERY_STARTED", chart.Log);
        Assert.DoesNotContain(Chart.Secret, chart.Log);
        Assert.DoesNotContain(Chart.Email, chart.Log);
    }

    [Fact]
    public void RemovingTheIndicatorStopsARunningSyncAndKeepsTheSpool()
    {
        using var api = TestSupport.Api();
        api.GrantPro(Chart.Email);
        // Disposed by hand rather than with using, because the assertions after removal still use
        // the chart.
        var chart = new Chart().Source();
        chart.Manager.Trades.Add(chart.Fill("kept-1", DateTime.UtcNow.AddHours(-1)));
        chart.Start().Credentials(api);
        chart.Indicator.EnableSync = true;
        chart.Active();
        TestSupport.Until(() => api.Executions.Length == 1);

        // Removing stops the run and reports that the spool stays.
        chart.Dispose();
        Assert.Equal("Removed. Pending deliveries remain on disk.", chart.Indicator.SyncStatus);
        // A fill arriving after removal is not sent, even after a 1.5-second wait.
        chart.Indicator.NewMyTrade(chart.Fill("after-removal", DateTime.UtcNow));
        Thread.Sleep(1500);
        Assert.Single(api.Executions);
        // The delivered fill's file stays in the spool's fills folder.
        Assert.Single(Directory.GetFiles(Path.Combine(chart.Folder, "spool"), "*.json", SearchOption.AllDirectories), f => f.Contains(Path.DirectorySeparatorChar + "fills" + Path.DirectorySeparatorChar));
    }
}
