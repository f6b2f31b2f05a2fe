/*
 * Draws a compact status row at the top of the chart, with a colored dot, text and a gear button,
 * and opens the quick-settings window when the gear is clicked. OnRender takes its text from
 * GetChartStatusSnapshot and publishes the gear's bounds; the mouse handlers read them to decide
 * whether a click belongs to the indicator. RestoreSavedCredential, UpdateSavedCredential and
 * ForgetSavedSecret tie the in-memory secret to the normalized origin and lowercased email through
 * the credential store. SettingsEdited, RequestSyncRestart and ApplyQuickSettings restart the
 * worker, and restartGeneration lets only the newest request start it.
 */
#nullable disable
namespace ATAS.Indicators.ObriZa;

using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OFT.Rendering.Context;
using OFT.Rendering.Control;
using OFT.Rendering.Tools;
using global::ObriZa.AtasSync;
using Rectangle = System.Drawing.Rectangle;
using StringAlignment = System.Drawing.StringAlignment;
using StringFormatFlags = System.Drawing.StringFormatFlags;
using StringTrimming = System.Drawing.StringTrimming;
[DisplayName("ObriZa API Sync")]
public sealed partial class ObriZaAtasSync : Indicator
{
    /// <summary>
    /// The gear's bounds and the chart region they were drawn in; a click counts only while that
    /// region is unchanged.
    /// </summary>
    private sealed class ChartSettingsHitTarget
    {
        public Rectangle Bounds;
        public Rectangle Viewport;
    }

    /// <summary>
    /// Title is one of the status titles CompactChartStatusText shortens. Tone is "success",
    /// "error", "warning" or "neutral". Lines holds the detail shown in the quick-settings window.
    /// </summary>
    internal sealed class ChartStatusSnapshot
    {
        public string Title;
        public string Tone;
        public string[] Lines;
    }

    /// <summary>
    /// Per-run snapshot of the settings, built by ReadConfiguration. AccountId stays null until
    /// discovery resolves AccountSelector, and RequireConfiguration compares Key. The Source fields
    /// hold the pinned SDK objects, and Secret is set to null when the run ends.
    /// </summary>
    private sealed class RunConfiguration
    {
        public AtasMapping Mapping;
        public ITradingManager SourceManager;
        public ATAS.DataFeedsCore.Portfolio SourcePortfolio;
        public ATAS.DataFeedsCore.Security SourceSecurity;
        public string Origin;
        public string Email;
        public string Secret;
        public string AccountId;
        public string AccountSelector;
        public string Key;
        public bool AllowHttp;
        public bool CaptureOrders;
        public bool AllowNonReal;
        public bool SourcePinned;
        public bool AutomaticSymbol;
        public int LookbackDays;
        public int ReconcileSeconds;
        public DateTime CaptureStart;
    }

    private const string SettingsButtonLabel = "Open ObriZa sync settings";
    private int chartRenderWarningReported;
    private ChartSettingsHitTarget settingsHitTarget;
    private bool settingsButtonHovered;
    private bool settingsButtonPressed;
    private System.Drawing.Point settingsPressPoint;
    private readonly SyncCredentialStore credentialStore;
    /// <summary>
    /// Profile key "&lt;origin&gt;\n&lt;email&gt;" that the current secret belongs to, or null when
    /// no profile is bound.
    /// </summary>
    private string credentialProfile;
    /// <summary>
    /// A secret typed before a usable profile existed; RestoreSavedCredential saves it once the
    /// email and origin are valid.
    /// </summary>
    private string unboundSecret;
    /// <summary>
    /// Set after Forget so RestoreSavedCredential does not reload the deleted secret for the same
    /// profile; switching profile clears it.
    /// </summary>
    private bool credentialForgotten;
    private CancellationTokenSource cancellation;
    private Task worker;
    private bool initialized;
    private bool disposed;
    private bool enabled;
    /// <summary>
    /// The user's enable preference; enabled, by contrast, is true only while a run is active.
    /// </summary>
    private bool syncRequested;
    private bool faultPaused;
    /// <summary>
    /// Incremented by disable, Forget, dispose and every restart request; a delayed restart runs
    /// only if its captured value is still current.
    /// </summary>
    private long restartGeneration;
    /// <summary>
    /// Non-zero while ApplyQuickSettings writes several settings, which suppresses per-field
    /// restarts.
    /// </summary>
    private int settingsBatchDepth;
    /// <summary>
    /// Set once the first reconcile of a run succeeds; live callbacks capture only after that.
    /// </summary>
    private bool initialSnapshotReady;
    private RunConfiguration active;
    private SyncSpool spool;
    private SyncJournal journal;
    private bool journalCaptureFault;
    /// <summary>
    /// Set when the senders could not be stopped; restarts are refused from then on.
    /// </summary>
    private bool shutdownBlocked;
    /// <summary>
    /// Holds the resources left running after an incomplete shutdown.
    /// </summary>
    private object[] retainedResources;
    private string detectedApiSymbol;
    private string detectedCurrencyError;
    private string detectedContractMode;
    private string lastDetectedAccount;
    private string lastDetectedSecurity;
    private bool detectedUsdMapping;
    /// <summary>
    /// UTC tick count before which OnCalculate skips source detection.
    /// </summary>
    private long nextSourceRefresh;
    private string chartFailureCode;
    private int? deliveryHttpStatus;
    private long fillCallbackCount;
    private DateTime lastFillCallbackUtc;
    private DateTime lastAppliedUtc;
    private int lastAppliedCount;
    private readonly SyncDiagnostics diagnostics;
    private readonly string spoolRoot;
    private int diagnosticWorker;
    /// <summary>
    /// Number of diagnostics queued but not yet taken by the drain loop, capped at 128.
    /// </summary>
    private int diagnosticCount;
    /// <summary>
    /// 1 while a settings refresh is queued; RefreshSettings uses it to merge bursts.
    /// </summary>
    private int refreshQueued;
    private bool allowLoopbackHttp;
    private System.Windows.Window quickSettingsWindow;
    private System.Windows.Controls.TextBlock quickSettingsStatus;
    private System.Windows.Controls.PasswordBox quickSettingsPassword;
    private Action quickSettingsRefreshProfile;
    /// <summary>
    /// 1 while a request to show the quick-settings window is pending on the GUI thread.
    /// </summary>
    private int quickSettingsRequested;
    private bool showChartStatus = true;
    /// <summary>
    /// Recreated only when the chart's price-axis font family changes.
    /// </summary>
    private RenderFont headerStatusFont = new("Arial", 9f);
    /// <summary>
    /// Single line, vertically centered, with an ellipsis when the text does not fit.
    /// </summary>
    private readonly RenderStringFormat statusTextFormat = new()
    {
        Alignment = StringAlignment.Near,
        LineAlignment = StringAlignment.Center,
        FormatFlags = StringFormatFlags.NoWrap,
        Trimming = StringTrimming.EllipsisCharacter
    };
    private string credentialStorageStatus = "The API secret is saved encrypted for your Windows user, API origin and email.";

    [Display(Name = "Show sync status on chart", GroupName = "Status", Order = 48)]
    [Description("Shows a compact status line and colored dot. Full details are in the gear menu. Hiding the line does not change sync.")]
    public bool ShowChartStatus { get => showChartStatus; set { showChartStatus = value; RequestChartStatusRedraw(); } }

    /// <summary>
    /// Puts the indicator on the main chart panel above prices, enables custom drawing on the
    /// HiResNth layout, and hides every data series so only the status row is drawn.
    /// </summary>
    private void InitializeChartStatus()
    {
        Panel = "Chart";
        DenyToChangePanel = true;
        DrawAbovePrice = true;
        ShowDescription = false;
        EnableCustomDrawing = true;
        SubscribeToDrawingEvents(DrawingLayouts.HiResNth);
        foreach (var series in DataSeries)
        {
            series.IsHidden = true;
            if (series is ValueDataSeries value)
            {
                value.VisualType = VisualMode.Hide;
                value.ShowZeroValue = false;
                value.ShowCurrentValue = false;
                value.ScaleIt = false;
            }
        }
    }

    /// <summary>
    /// Redraw failures are swallowed so status updates never throw into their callers.
    /// </summary>
    private void RequestChartStatusRedraw()
    {
        if (disposed) return;
        try { RedrawChart(); } catch { }
    }

    /// <summary>
    /// Draws the status row and gear on each frame. Whenever nothing is drawn, the hit target is
    /// cleared, so a stale gear position cannot catch clicks. Render errors also clear it and are
    /// reported once, until a later frame succeeds.
    /// </summary>
    protected override void OnRender(RenderContext context, DrawingLayouts layout)
    {
        if (disposed || !Visible || context == null || ChartInfo == null || Container == null)
        {
            Volatile.Write(ref settingsHitTarget, null);
            return;
        }
        try
        {
            var snapshot = GetChartStatusSnapshot();
            if (snapshot == null) return;

            var viewport = Container.Region;
            var clip = context.ClipBounds;
            // A frame whose clip rectangle misses the chart region is skipped; an empty clip
            // counts as drawing everything.
            if (clip.Width > 0 && clip.Height > 0 && !viewport.IntersectsWith(clip)) return;

            var family = ChartInfo.PriceAxisFont?.FontFamily ?? "Arial";
            if (headerStatusFont.FontFamily != family)
                headerStatusFont = new RenderFont(family, 9f);
            var font = headerStatusFont;
            // The line height is the measured text height plus 3, and at least 14 pixels.
            var lineHeight = Math.Max(14, context.MeasureString("Ag", font).Height + 3);
            var colors = ChartInfo.ColorsStore;
            // The chart background is made fully opaque; a missing or transparent background falls
            // back to the dark default.
            var background = colors != null && colors.BaseBackgroundColor.A != 0
                ? System.Drawing.Color.FromArgb(255, colors.BaseBackgroundColor)
                : System.Drawing.Color.FromArgb(29, 33, 40);
            var foreground = ReadableChartText(background, colors?.AxisTextColor ?? System.Drawing.Color.Empty);
            var accent = ChartStatusAccent(snapshot.Tone, ChartLuminance(background) < 0.30);
            var compactText = CompactChartStatusText(snapshot.Title);
            var textWidth = context.MeasureString(compactText, font).Width;
            // Width of the chart's provider caption in the same font; ChartStatusLineBounds starts
            // the row after it so the caption stays readable.
            var captionWidth = context.MeasureString("Charting Powered by dxFeed", font).Width;
            var textRow = ChartStatusLineBounds(viewport, textWidth, lineHeight, showChartStatus, captionWidth,
                ChartInfo.StatusLineHorizontalOffset);
            if (textRow.IsEmpty)
            {
                Volatile.Write(ref settingsHitTarget, null);
                return;
            }

            context.FillRectangle(background, textRow);
            var button = ChartSettingsButtonBounds(textRow);
            // The dot and text appear only when text is shown and the row is at least 44 pixels
            // wide. The text also needs at least 32 pixels left of the gear.
            if (showChartStatus && textRow.Width >= 44)
            {
                context.FillEllipse(accent, new Rectangle(textRow.Left + 6, textRow.Top + (textRow.Height - 8) / 2, 8, 8));
                var textLeft = textRow.Left + 20;
                var availableText = button.Left - textLeft - 6;
                if (availableText >= 32)
                    context.DrawString(compactText, font, foreground,
                        new Rectangle(textLeft, textRow.Top, availableText, textRow.Height), statusTextFormat);
            }
            DrawSettingsButton(context, button, viewport, viewport, font, background, foreground, accent);
            // A successful frame re-arms the one-time failure report.
            Interlocked.Exchange(ref chartRenderWarningReported, 0);
        }
        catch
        {
            Volatile.Write(ref settingsHitTarget, null);
            if (Interlocked.Exchange(ref chartRenderWarningReported, 1) == 0)
                ReportDiagnostic("CHART_STATUS_RENDER_FAILED");
        }
    }

    /// <summary>
    /// Places the status row inline at the top, after the axis offset and caption, when at least 24
    /// pixels fit there; otherwise it becomes a small box at the bottom right. It returns an empty
    /// rectangle when the viewport is too small. The arithmetic uses long so large widths cannot
    /// overflow. Example: an 800x600 viewport with line height 17, caption 150, offset 0 and text
    /// width 110 gives a 24-high row at left+160, top+2, width min(320, max(80, 160)) = 160.
    /// </summary>
    internal static Rectangle ChartStatusLineBounds(Rectangle viewport, int textWidth, int lineHeight, bool showText,
        int captionWidth, int horizontalOffset)
    {
        var textRowHeight = Math.Max(24L, lineHeight + 4L);
        if (viewport.Width < 40 || viewport.Height < textRowHeight + 4L) return Rectangle.Empty;
        var requiredOrigin = Math.Max(0L, horizontalOffset) + Math.Max(0L, captionWidth) + 10L;
        var inlineWidth = viewport.Width - requiredOrigin - 8L;
        if (inlineWidth >= 24)
        {
            var width = showText ? (int)Math.Min(320L, Math.Max(80L, textWidth + 50L)) : 24;
            width = (int)Math.Min(width, inlineWidth);
            return new Rectangle(viewport.Left + (int)requiredOrigin, viewport.Top + 2, width, (int)textRowHeight);
        }

        var buttonWidth = showText && viewport.Width >= 60 ? 44 : 24;
        // The bottom-right fallback needs at least 120 pixels of height, or more for a taller text
        // row.
        if (viewport.Height < Math.Max(120L, textRowHeight + 16L)) return Rectangle.Empty;
        return new Rectangle(viewport.Right - 8 - buttonWidth, viewport.Bottom - 8 - (int)textRowHeight,
            buttonWidth, (int)textRowHeight);
    }

    /// <summary>
    /// A 24x24 square at the row's right edge, centered vertically; in a 24-pixel row it sits at
    /// the row's top.
    /// </summary>
    internal static Rectangle ChartSettingsButtonBounds(Rectangle row) =>
        new(row.Right - 24, row.Top + (row.Height - 24) / 2, 24, 24);

    /// <summary>
    /// Shortens a status title. Any unlisted title, including the numbered setup-required titles,
    /// becomes "Setup required".
    /// </summary>
    internal static string CompactChartStatusText(string title) => "ObriZa · " + title switch
    {
        "OBRIZA - ACTIVE" => "Active",
        "OBRIZA - PAUSED" => "Paused",
        "OBRIZA - CONNECTING" => "Connecting",
        "OBRIZA - CONNECTION RETRY" or "OBRIZA - RETRYING DELIVERY" => "Retrying",
        "OBRIZA - PRO REQUIRED" => "PRO required",
        "OBRIZA - NEEDS ATTENTION" => "Needs attention",
        _ => "Setup required",
    };

    /// <summary>
    /// Draws the gear, and on hover a tooltip, then publishes the hit target. The gear is two
    /// circles plus eight spokes, one every 45 degrees, running from radius 6 to radius 8 around
    /// the center.
    /// </summary>
    private void DrawSettingsButton(RenderContext context, Rectangle bounds, Rectangle sourceViewport, Rectangle viewport,
        RenderFont font, System.Drawing.Color background, System.Drawing.Color foreground, System.Drawing.Color accent)
    {
        // Hover is cleared when ATAS reports that the mouse left the chart.
        if (MouseLocationInfo?.IsMouseLeave == true) settingsButtonHovered = false;
        var buttonBackground = settingsButtonHovered || settingsButtonPressed
            ? System.Drawing.Color.FromArgb(ChartLuminance(background) < 0.30 ? 58 : 224,
                ChartLuminance(background) < 0.30 ? 65 : 231, ChartLuminance(background) < 0.30 ? 77 : 240)
            : background;
        context.FillRectangle(buttonBackground, bounds);
        if (settingsButtonHovered || settingsButtonPressed)
            context.DrawRectangle(new RenderPen(accent, 1), new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1));

        var cx = bounds.Left + bounds.Width / 2;
        var cy = bounds.Top + bounds.Height / 2;
        var pen = new RenderPen(foreground, 1);
        context.DrawEllipse(pen, new Rectangle(cx - 5, cy - 5, 10, 10));
        context.DrawEllipse(pen, new Rectangle(cx - 2, cy - 2, 4, 4));
        for (var i = 0; i < 8; i++)
        {
            var angle = Math.PI * i / 4;
            context.DrawLine(pen,
                cx + (int)Math.Round(Math.Cos(angle) * 6), cy + (int)Math.Round(Math.Sin(angle) * 6),
                cx + (int)Math.Round(Math.Cos(angle) * 8), cy + (int)Math.Round(Math.Sin(angle) * 8));
        }

        Volatile.Write(ref settingsHitTarget, new ChartSettingsHitTarget { Bounds = bounds, Viewport = sourceViewport });
        if (!settingsButtonHovered) return;
        var tooltipWidth = Math.Min(viewport.Width, context.MeasureString(SettingsButtonLabel, font).Width + 16);
        var tooltipHeight = context.MeasureString("Ag", font).Height + 12;
        // The tooltip is right-aligned to the gear and kept inside the viewport. It opens below
        // the gear and moves above it when it would pass the bottom edge.
        var left = Math.Max(viewport.Left, Math.Min(bounds.Right - tooltipWidth, viewport.Right - tooltipWidth));
        var top = bounds.Bottom + 5;
        if (top + tooltipHeight > viewport.Bottom) top = Math.Max(viewport.Top, bounds.Top - tooltipHeight - 5);
        var tooltip = new Rectangle(left, top, tooltipWidth, tooltipHeight);
        context.FillRectangle(background, tooltip);
        context.DrawRectangle(new RenderPen(accent, 1), tooltip);
        context.DrawString(SettingsButtonLabel, font, foreground,
            new Rectangle(tooltip.X + 8, tooltip.Y, Math.Max(1, tooltip.Width - 16), tooltip.Height), statusTextFormat);
    }

    /// <summary>
    /// A point counts as a hit only while the indicator is visible and not locked, and only if the
    /// chart region still matches the one recorded at render time.
    /// </summary>
    private bool IsSettingsButtonAt(System.Drawing.Point point)
    {
        var target = Volatile.Read(ref settingsHitTarget);
        return !disposed && Visible && !Locked && target != null && Container != null &&
            target.Viewport == Container.Region && target.Bounds.Contains(point);
    }

    public override OFT.Rendering.StdCursor GetCursor(RenderControlMouseEventArgs e) =>
        e != null && IsSettingsButtonAt(e.Location) ? OFT.Rendering.StdCursor.Hand : OFT.Rendering.StdCursor.Default;

    /// <summary>
    /// Returns true for a left press on the gear, so ATAS treats the press as handled, and records
    /// the press point for the click test on release.
    /// </summary>
    public override bool ProcessMouseDown(RenderControlMouseEventArgs e)
    {
        if (e == null || e.Button != RenderControlMouseButtons.Left || !IsSettingsButtonAt(e.Location)) return false;
        settingsButtonPressed = true;
        settingsPressPoint = e.Location;
        RequestChartStatusRedraw();
        return true;
    }

    /// <summary>
    /// Redraws only when the hover state changes. The move is consumed while hovering or while a
    /// press is in progress.
    /// </summary>
    public override bool ProcessMouseMove(RenderControlMouseEventArgs e)
    {
        var hovered = e != null && IsSettingsButtonAt(e.Location);
        if (hovered != settingsButtonHovered) { settingsButtonHovered = hovered; RequestChartStatusRedraw(); }
        return hovered || settingsButtonPressed;
    }

    /// <summary>
    /// Any release after a press clears the pressed look. The window opens only for a left release
    /// on the gear within 4 pixels of the press point in both directions. Example: pressed at
    /// (100,10) and released at (104,12) opens it; released at (105,10) does not.
    /// </summary>
    public override bool ProcessMouseUp(RenderControlMouseEventArgs e)
    {
        if (!settingsButtonPressed) return false;
        settingsButtonPressed = false;
        RequestChartStatusRedraw();
        var shouldOpen = e != null && e.Button == RenderControlMouseButtons.Left && IsSettingsButtonAt(e.Location) &&
            Math.Abs((long)e.X - settingsPressPoint.X) < 5 && Math.Abs((long)e.Y - settingsPressPoint.Y) < 5;
        if (shouldOpen) RequestQuickSettings();
        return true;
    }

    /// <summary>
    /// Clicks and double clicks on the gear are reported as handled, so the chart does not act on
    /// them as well.
    /// </summary>
    public override bool ProcessMouseClick(RenderControlMouseEventArgs e) =>
        e != null && e.Button == RenderControlMouseButtons.Left && IsSettingsButtonAt(e.Location);

    public override bool ProcessMouseDoubleClick(RenderControlMouseEventArgs e) =>
        e != null && e.Button == RenderControlMouseButtons.Left && IsSettingsButtonAt(e.Location);

    /// <summary>
    /// Picks a text color with a contrast ratio of at least 4.5:1, if one is offered. The preferred
    /// color is kept only when it is fully opaque and reaches 4.5:1 against the background;
    /// otherwise white or black, whichever contrasts more. Example: background luminance 0.016
    /// gives white 1.05/0.066 ≈ 15.9 against black 0.066/0.05 ≈ 1.3, so white.
    /// </summary>
    internal static System.Drawing.Color ReadableChartText(System.Drawing.Color background, System.Drawing.Color preferred)
    {
        var backgroundLuminance = ChartLuminance(background);
        if (preferred.A == 255)
        {
            var preferredLuminance = ChartLuminance(preferred);
            var preferredContrast = (Math.Max(preferredLuminance, backgroundLuminance) + 0.05) /
                (Math.Min(preferredLuminance, backgroundLuminance) + 0.05);
            if (preferredContrast >= 4.5) return preferred;
        }
        var white = (1.05) / (backgroundLuminance + 0.05);
        var black = (backgroundLuminance + 0.05) / 0.05;
        return black >= white ? System.Drawing.Color.Black : System.Drawing.Color.White;
    }

    /// <summary>
    /// Relative luminance of an sRGB color, from 0 for black to 1 for white: each channel is
    /// linearized, then weighted 0.2126, 0.7152 and 0.0722.
    /// </summary>
    private static double ChartLuminance(System.Drawing.Color color)
    {
        static double Channel(byte value)
        {
            var c = value / 255d;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    /// <summary>
    /// One accent per tone: a bright shade for dark charts and a deep shade for light ones. Neutral
    /// uses the same amber as warning.
    /// </summary>
    private static System.Drawing.Color ChartStatusAccent(string tone, bool dark) => tone switch
    {
        "success" => dark ? System.Drawing.Color.FromArgb(74, 222, 128) : System.Drawing.Color.FromArgb(21, 128, 61),
        "error" => dark ? System.Drawing.Color.FromArgb(248, 113, 113) : System.Drawing.Color.FromArgb(185, 28, 28),
        "warning" => dark ? System.Drawing.Color.FromArgb(251, 191, 36) : System.Drawing.Color.FromArgb(161, 98, 7),
        _ => dark ? System.Drawing.Color.FromArgb(251, 191, 36) : System.Drawing.Color.FromArgb(161, 98, 7),
    };

    [Display(Name = "Saved secret status", GroupName = "Status", Order = 47)]
    [ReadOnly(true)]
    [System.Xml.Serialization.XmlIgnore]
    public string CredentialStorageStatus { get { lock (gate) return credentialStorageStatus; } }

    /// <summary>
    /// Action trigger. It wipes the secret from memory first, pauses the run with
    /// API_CREDENTIALS_REQUIRED, then deletes the stored copy for the current profile, keeping the
    /// enable preference. If no profile can be formed or the store fails, memory stays cleared and
    /// the status reports that the stored copy remains.
    /// </summary>
    [Display(Name = "Forget saved secret (set True)", GroupName = "Advanced overrides", Order = 59)]
    [Description("Explicitly deletes the saved API secret for this API origin and email. Other profiles and pending fills are kept.")]
    [System.Xml.Serialization.XmlIgnore]
    [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public bool ForgetSavedSecret
    {
        get => false;
        set
        {
            if (!value) return;
            lock (gate)
            {
                if (disposed) return;
                secret = "";
                unboundSecret = null;
                // Marking the secret forgotten stops RestoreSavedCredential from reloading it for
                // this profile.
                credentialForgotten = true;
                restartGeneration++;
                enabled = false;
                faultPaused = true;
                cancellation?.Cancel();
                chartFailureCode = "API_CREDENTIALS_REQUIRED";
                deliveryHttpStatus = null;
                try
                {
                    if (!TryCredentialProfile(out var origin, out var account)) throw new InvalidOperationException();
                    credentialStore.Forget(origin, account);
                    credentialStorageStatus = "Saved secret removed. Enter a new secret to reconnect.";
                    status = "Saved secret removed. Sync is paused until you enter a new secret; your enable preference is kept.";
                    ReportDiagnostic("SAVED_SECRET_REMOVED");
                }
                catch
                {
                    credentialStorageStatus =
                        "The key was cleared from this indicator, but its encrypted saved copy could not be deleted. Check folder access and use Forget again.";
                    status = "Sync paused. Saved key deletion failed; see Saved secret status. Your enable preference is kept.";
                    ReportDiagnostic("CREDENTIAL_STORE_DELETE_FAILED");
                }
            }
            RefreshSettings();
        }
    }

    /// <summary>
    /// The profile is the trimmed, lowercased email plus the normalized origin. An empty email, or
    /// an origin that NormalizeOrigin rejects, gives false, and the secret then cannot be stored.
    /// </summary>
    private bool TryCredentialProfile(out string origin, out string account)
    {
        origin = null;
        account = (email ?? "").Trim().ToLowerInvariant();
        if (account.Length == 0) return false;
        try
        {
            origin = SyncEndpointPolicy.NormalizeOrigin(apiOrigin, allowLoopbackHttp);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Caller holds the gate. Makes secret match the current profile. For the same profile it
    /// returns early, unless retryMissing is set, the secret is empty and it was not forgotten. A
    /// new profile clears the forgotten mark, then either saves a pending unbound secret under it
    /// or loads the stored one. Example: a secret typed before the email is held as unbound, and
    /// setting the email later saves it under that email's profile.
    /// </summary>
    private void RestoreSavedCredential(bool retryMissing = false)
    {
        if (disposed) return;
        if (!TryCredentialProfile(out var origin, out var account))
        {
            // With no usable profile, the bound secret is dropped, so it cannot be sent with other
            // credentials.
            if (credentialProfile != null) { secret = ""; credentialProfile = null; }
            return;
        }
        var profile = origin + "\n" + account;
        if (credentialProfile == profile && (!retryMissing || secret.Length > 0 || credentialForgotten)) return;
        if (credentialProfile != profile) credentialForgotten = false;
        credentialProfile = profile;
        secret = "";
        // If the read fails while no secret is loaded, the profile is reset so the next call tries
        // the store again.
        try
        {
            if (!string.IsNullOrEmpty(unboundSecret))
            {
                secret = unboundSecret;
                unboundSecret = null;
                credentialStore.Save(origin, account, secret);
            }
            else secret = credentialStore.Load(origin, account);
            credentialStorageStatus = secret.Length > 0
                ? "Secret saved securely for this Windows user and API/email profile."
                : "No saved secret for this API/email profile. Enter it once.";
        }
        catch { if (secret.Length == 0) credentialProfile = null; CredentialStorageFailed("CREDENTIAL_STORE_READ_FAILED"); }
    }

    /// <summary>
    /// Stores a newly entered secret for the current profile. Blank input is ignored, so clearing
    /// the box does not delete a saved secret. A reconnect is requested only when the value differs
    /// from the current secret.
    /// </summary>
    private void UpdateSavedCredential(string value)
    {
        var reconnect = false;
        lock (gate)
        {
            if (disposed) return;
            RestoreSavedCredential();
            if (!string.IsNullOrWhiteSpace(value))
            {
                reconnect = !string.Equals(secret, value, StringComparison.Ordinal);
                secret = value;
                credentialForgotten = false;
                if (TryCredentialProfile(out var origin, out var account))
                {
                    unboundSecret = null;
                    try { credentialStore.Save(origin, account, secret); credentialStorageStatus = "Secret saved securely for this Windows user and API/email profile."; }
                    catch { CredentialStorageFailed("CREDENTIAL_STORE_WRITE_FAILED"); }
                }
                else
                {
                    // Without a usable profile, the value is held until one exists.
                    unboundSecret = value;
                    credentialStorageStatus = "Enter your email and a valid API origin to save this secret securely.";
                }
            }
        }
        if (reconnect) CredentialsEdited(); else RefreshSettings();
    }

    private void CredentialStorageFailed(string code)
    {
        credentialStorageStatus =
            "Could not access encrypted credential storage. Check Windows profile/folder access; an entered key remains in memory.";
        ReportDiagnostic(code);
    }

    /// <summary>
    /// Restarts a requested sync after an edit, with a debounce. Inside ApplyQuickSettings the
    /// batch depth suppresses this, and EnableSync then triggers the single restart.
    /// </summary>
    private void SettingsEdited()
    {
        var reconfigure = false;
        lock (gate) reconfigure = initialized && !disposed && syncRequested && settingsBatchDepth == 0;
        if (reconfigure) RequestSyncRestart(debounce: true);
        RefreshSettings();
    }

    /// <summary>
    /// Stops the current run and starts a new one with the current settings. faultPaused is set so
    /// nothing else starts a run while the old worker winds down. With no debounce and no live
    /// worker, it starts at once. Otherwise a task waits 250 ms when debounced, then waits for the
    /// old worker, and starts only if its generation is still the newest. Example: three edits
    /// within 250 ms take generations 5, 6 and 7, and only the task holding 7 starts the run.
    /// </summary>
    private void RequestSyncRestart(bool debounce = false)
    {
        Task previous;
        long generation;
        lock (gate)
        {
            if (!initialized || disposed || !syncRequested || settingsBatchDepth != 0 || shutdownBlocked) return;
            generation = ++restartGeneration;
            enabled = false;
            cancellation?.Cancel();
            previous = worker;
            faultPaused = true;
            status = "Sync is enabled. Reconnecting with the saved settings...";
            if (!debounce && (previous == null || previous.IsCompleted))
            {
                faultPaused = false;
                chartFailureCode = null;
                deliveryHttpStatus = null;
                StartIfEnabled();
                RefreshSettings();
                return;
            }
        }
        _ = Task.Run(async () =>
        {
            if (debounce) await Task.Delay(250).ConfigureAwait(false);
            if (previous != null)
            {
                // Any exception from the old worker is ignored; only its completion matters here.
                try { await previous.ConfigureAwait(false); }
                catch { }
            }
            lock (gate)
            {
                if (disposed || !syncRequested || generation != restartGeneration || shutdownBlocked) return;
                faultPaused = false;
                chartFailureCode = null;
                deliveryHttpStatus = null;
                StartIfEnabled();
            }
            RefreshSettings();
        });
        RefreshSettings();
    }

    /// <summary>
    /// Writes the email, the secret and, when edited, the destination as one batch, so their
    /// setters do not each restart the worker. EnableSync is then set outside the batch, which
    /// starts, restarts or pauses sync once.
    /// </summary>
    internal void ApplyQuickSettings(string newEmail, string newSecret, string destination, bool enable,
        bool destinationEdited = true)
    {
        lock (gate)
        {
            if (disposed) return;
            settingsBatchDepth++;
            try
            {
                Email = newEmail;
                SyncSecret = newSecret;
                if (destinationEdited) DestinationAccountName = destination;
            }
            finally { settingsBatchDepth--; }
        }
        EnableSync = enable;
    }

    /// <summary>
    /// Hash of the detected source fields; ClearChangedSourceSetupFailure compares it before and
    /// after detection.
    /// </summary>
    private string SourceSetupSignature() => AtasCapture.HashFields(NativeAccountId, NativeSecurityId, AssetType,
        detectedApiSymbol, detectedCurrencyError, detectedUsdMapping.ToString(), detectedContractMode,
        AllowNonRealAccounts.ToString());

    /// <summary>
    /// Failure codes caused by the chart source. A change in the detected source clears them.
    /// </summary>
    private static bool IsSourceSetupFailure(string code) =>
        code is "SOURCE_ACCOUNT_REQUIRED" or "SOURCE_SECURITY_REQUIRED" or "CHART_TRADING_SOURCE_UNAVAILABLE" or
            "CHART_SOURCE_MAPPING_CHANGED" or "SOURCE_INSTRUMENT_TYPE_MISMATCH" or "SOURCE_ACCOUNT_NOT_USD" or
            "SOURCE_INSTRUMENT_NOT_USD" or "CRYPTO_REQUIRES_LINEAR_STABLECOIN_PAIR" or "SOURCE_CRYPTO_METADATA_MISMATCH" or
            "SOURCE_CRYPTO_SYMBOL_MISMATCH" or "SOURCE_CRYPTO_ACCOUNT_CURRENCY_UNSUPPORTED" or
            "SOURCE_CRYPTO_VOLUME_UNVERIFIED" or "API_SYMBOL_REQUIRED" or "API_SYMBOL_INVALID";
}
