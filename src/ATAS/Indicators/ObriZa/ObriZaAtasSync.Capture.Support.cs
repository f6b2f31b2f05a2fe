/*
 * Decides whether the chart's ATAS instrument and account can be a sync source, moves diagnostic
 * writes off the calling thread, and builds the WPF settings window opened from the chart's gear
 * button. ReportDiagnostic queues one closure per event, with at most 128 waiting, and
 * DrainDiagnostics runs a single thread-pool loop that empties the queue. RequestQuickSettings
 * moves to the GUI thread and creates the window once through CreateQuickSettingsWindow. That
 * method stores its status text, password box and profile-refresh delegate in fields, which
 * RefreshQuickSettingsStatus and DisposeQuickSettings use later. Settings read or written by the
 * window go through the shared gate lock.
 */
#nullable disable
namespace ATAS.Indicators.ObriZa;

using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using global::ObriZa.AtasSync;
public sealed partial class ObriZaAtasSync : Indicator
{
    /// <summary>
    /// Holds a generated ID for an order object that arrived without one. CaptureOptionalOrder
    /// attaches it through a ConditionalWeakTable, so repeated events for the same live order
    /// object reuse one ID, and the entry goes away with the object.
    /// </summary>
    private sealed class LocalOrderIdentity { public string Id; }

    /// <summary>
    /// Matches one specific continuous futures security by exact SecurityId and Code, ignoring
    /// case; a null security gives false. SourceAssetType accepts a FuturesContinuous security only
    /// when this returns true.
    /// </summary>
    private static bool IsKnownContinuousDemoSource(ATAS.DataFeedsCore.Security security) => security != null &&
        string.Equals(security.SecurityId, "ES@CME_Ind", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(security.Code, "ES", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the asset-type string sent to the API, or "" for a null or unsupported security.
    /// Crypto types give "cryptocurrency" unless the security is an inverse future, Stock gives
    /// "stock" and Futures gives "future". FuturesContinuous gives "future" only for the security
    /// IsKnownContinuousDemoSource recognizes, so a continuous future with any other code returns
    /// "". Callers read "" as unsupported.
    /// </summary>
    private static string SourceAssetType(ATAS.DataFeedsCore.Security security) =>
        security == null ? "" :
            security.Type == ATAS.DataFeedsCore.SecType.Crypto || security.Type == ATAS.DataFeedsCore.SecType.Cryptocurrency
                ? (security.IsInverseFutures ? "" : "cryptocurrency") :
            security.Type == ATAS.DataFeedsCore.SecType.Stock ? "stock" :
            (security.Type == ATAS.DataFeedsCore.SecType.Futures ||
                security.Type == ATAS.DataFeedsCore.SecType.FuturesContinuous && IsKnownContinuousDemoSource(security))
                ? "future" : "";

    /// <summary>
    /// Returns a failure code when the account or instrument currency cannot be synced, or null
    /// when it passes. Both arguments are dereferenced, so callers check them for null first, as
    /// RefreshSourceDefaults and ValidateSelectedSource do. assetType picks the rule set: crypto is
    /// checked against the resolved stablecoin pair, and everything else must be USD.
    /// </summary>
    private static string SourceCurrencyError(ATAS.DataFeedsCore.Portfolio portfolio, ATAS.DataFeedsCore.Security security,
        string assetType)
    {
        if (assetType == "cryptocurrency")
        {
            // SecurityId must be exactly the code followed by a fixed venue suffix, compared
            // without case. Any other venue is rejected because its quantity units are unverified.
            if (!string.Equals(security.SecurityId, security.Code + "@BinanceFutures", StringComparison.OrdinalIgnoreCase))
                return "SOURCE_CRYPTO_VOLUME_UNVERIFIED";
            var symbol = AtasAutoSetup.ResolveSymbol(assetType, security.Code, null);
            var quote = AtasAutoSetup.CryptoQuoteCurrency(symbol);
            // A symbol whose quote currency CryptoQuoteCurrency cannot resolve is not a linear
            // stablecoin pair.
            if (quote == null) return "CRYPTO_REQUIRES_LINEAR_STABLECOIN_PAIR";
            // Blank base or quote metadata from ATAS is accepted. Only a non-blank value that
            // disagrees with the resolved symbol counts as a mismatch.
            if (!string.IsNullOrWhiteSpace(security.QuoteCurrency) && !string.Equals(security.QuoteCurrency, quote, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(security.BaseCurrency) && !string.Equals(security.BaseCurrency,
                    AtasAutoSetup.CryptoBaseCurrency(symbol), StringComparison.OrdinalIgnoreCase))
                return "SOURCE_CRYPTO_METADATA_MISMATCH";
            // A crypto account with no currency passes. One with a currency must be USD or a
            // stablecoin, as IsStablecoinUsdCurrency decides.
            return portfolio.Currency is { } cryptoCurrency &&
                !AtasAutoSetup.IsStablecoinUsdCurrency(cryptoCurrency.ToString()) ?
                "SOURCE_CRYPTO_ACCOUNT_CURRENCY_UNSUPPORTED" : null;
        }
        // For stocks and futures, an account with no currency or with USD goes on to the
        // instrument check: a blank or "USD" quote currency passes, and anything else gives
        // SOURCE_INSTRUMENT_NOT_USD. Any other account currency stops at SOURCE_ACCOUNT_NOT_USD.
        if (portfolio.Currency is not { } currency || currency == ATAS.DataFeedsCore.Currencies.USD)
            return string.IsNullOrWhiteSpace(security.QuoteCurrency) ||
                string.Equals(security.QuoteCurrency, "USD", StringComparison.OrdinalIgnoreCase) ? null : "SOURCE_INSTRUMENT_NOT_USD";
        return "SOURCE_ACCOUNT_NOT_USD";
    }

    /// <summary>
    /// Gives null for anything that is not a future. For a future it returns what
    /// ResolveContinuousRoot derives from the code, and callers treat a non-null result as
    /// continuous contract mode.
    /// </summary>
    private static string SourceContinuousRoot(ATAS.DataFeedsCore.Security security) =>
        SourceAssetType(security) == "future" ? AtasAutoSetup.ResolveContinuousRoot(security.Code) : null;

    /// <summary>
    /// The discovery loop in Run retries status 0, 408, 429 and any 5xx. Every other status, such
    /// as 401 or 404, is rethrown and halts the run. Example: 503 retries, 403 halts.
    /// </summary>
    private static bool IsRetryableDiscovery(SyncConnectionException error) => error.StatusCode == 0 ||
        error.StatusCode == 408 || error.StatusCode == 429 || error.StatusCode >= 500;

    /// <summary>
    /// Queues one diagnostic for the background writer and returns without waiting. It can be
    /// called with the gate held, because the closure takes the lock only later, on the drain
    /// thread.
    /// </summary>
    private void ReportDiagnostic(string code, int? httpStatus = null, int? count = null)
    {
        // The counter is incremented before the check, so two concurrent callers cannot both pass
        // the cap. With 128 entries already waiting, the next call raises the count to 129, undoes
        // the increment and drops that diagnostic.
        if (Interlocked.Increment(ref diagnosticCount) > 128)
        {
            Interlocked.Decrement(ref diagnosticCount);
            return;
        }
        diagnosticQueue.Enqueue(() =>
        {
            // Runs on the drain thread. It writes the line to the diagnostic file and copies it to
            // the ATAS log; a logger failure is swallowed so that delivery does not depend on
            // logging.
            var recorded = diagnostics.Write(code, httpStatus, count);
            try { Utils.Common.Logging.LoggerHelper.LogInfo(this, "[ObriZa Sync] " + code +
                (httpStatus == null ? "" : " http=" + httpStatus) + (count == null ? "" : " count=" + count)); }
            catch { }
            // The logging status reflects only whether the most recent file write succeeded.
            var nextStatus = recorded
                ? "Diagnostics are written without credentials, account IDs or API response bodies."
                : "A diagnostic line could not be written. Check log folder access; fill delivery is independent of diagnostic logging.";
            // Settings refresh only when the status text actually changes, so a run of successful
            // writes does not queue one UI refresh per line.
            var changed = false;
            lock (gate) { changed = loggingStatus != nextStatus; loggingStatus = nextStatus; }
            if (changed) RefreshSettings();
        });
        DrainDiagnostics();
    }

    /// <summary>
    /// Allows at most one drain loop at a time. The compare-exchange flips diagnosticWorker from 0
    /// to 1, and any caller that finds it already 1 returns, leaving its item to the loop that is
    /// running.
    /// </summary>
    private void DrainDiagnostics()
    {
        if (Interlocked.CompareExchange(ref diagnosticWorker, 1, 0) != 0) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                while (diagnosticQueue.TryDequeue(out var write))
                {
                    // The count drops as each item is taken, so it measures items still waiting,
                    // which is what the 128 cap in ReportDiagnostic limits.
                    Interlocked.Decrement(ref diagnosticCount);
                    // A failing write is dropped and the remaining items still run.
                    try { write(); }
                    catch { }
                }
            }
            finally
            {
                // Clearing the flag before re-checking the queue covers one case: an item queued
                // after the loop's last TryDequeue, whose own DrainDiagnostics call returned early
                // because the flag was still set. Without the re-check, that item would wait for
                // the next diagnostic.
                Interlocked.Exchange(ref diagnosticWorker, 0);
                if (!diagnosticQueue.IsEmpty) DrainDiagnostics();
            }
        });
    }

    /// <summary>
    /// Shows, restores and activates the quick-settings window on the GUI thread, creating it on
    /// first use. quickSettingsRequested collapses repeated gear clicks while one request is
    /// pending. It is cleared in the GUI-thread finally block, or in the outer catch when
    /// DoActionInGuiThread itself throws, so a failed request does not block later ones.
    /// </summary>
    internal void RequestQuickSettings()
    {
        if (disposed || Interlocked.Exchange(ref quickSettingsRequested, 1) != 0) return;
        try
        {
            DoActionInGuiThread(() =>
            {
                try
                {
                    // The indicator can be removed between the request and the GUI thread running
                    // it.
                    if (disposed) return;
                    // The window is reused until its Closed handler clears this field.
                    quickSettingsWindow ??= CreateQuickSettingsWindow();
                    if (!quickSettingsWindow.IsVisible) quickSettingsWindow.Show();
                    if (quickSettingsWindow.WindowState == WindowState.Minimized) quickSettingsWindow.WindowState = WindowState.Normal;
                    quickSettingsWindow.Activate();
                    RefreshQuickSettingsStatus();
                }
                catch { ReportDiagnostic("QUICK_SETTINGS_UNAVAILABLE"); }
                finally { Interlocked.Exchange(ref quickSettingsRequested, 0); }
            });
        }
        catch
        {
            Interlocked.Exchange(ref quickSettingsRequested, 0);
            ReportDiagnostic("QUICK_SETTINGS_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Builds the window and wires its handlers; it must run on the GUI thread because it creates
    /// WPF objects. Colors follow the chart, so a dark chart background gives light text on dark
    /// surfaces. The origin, email, secret and loopback flag captured under the gate are compared
    /// on each refresh. If another path changes them, the secret box is blanked rather than letting
    /// stale text be applied to a different profile.
    /// </summary>
    internal Window CreateQuickSettingsWindow()
    {
        // A missing or fully transparent chart background falls back to the dark default, so the
        // window is never themed from an invisible color.
        var chartBackground = ChartInfo?.ColorsStore?.BaseBackgroundColor ?? System.Drawing.Color.FromArgb(29, 33, 40);
        if (chartBackground.A == 0) chartBackground = System.Drawing.Color.FromArgb(29, 33, 40);
        // Example: the fallback 29,33,40 has a relative luminance near 0.016, far below 0.30, so
        // the dark palette is used.
        var darkTheme = ChartLuminance(chartBackground) < 0.30;
        var pageBackground = SettingsBrush(chartBackground.R, chartBackground.G, chartBackground.B);
        var textBrush = darkTheme ? SettingsBrush(243, 244, 246) : SettingsBrush(17, 24, 39);
        var surface = darkTheme ? SettingsBrush(55, 65, 81) : SettingsBrush(249, 250, 251);
        var inputBorder = darkTheme ? SettingsBrush(75, 85, 99) : SettingsBrush(209, 213, 219);
        // MaxHeight is the work-area height clamped to 420..760: a 1040-pixel work area gives 760,
        // and a 400-pixel one gives 420.
        var window = new Window
        {
            Title = "ObriZa Sync Settings", Width = 470, MinWidth = 390, MinHeight = 420, SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(420, Math.Min(760, SystemParameters.WorkArea.Height)), WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        window.Background = pageBackground;
        window.Foreground = textBrush;
        window.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        window.FontSize = 14;
        window.ShowInTaskbar = true;
        window.ResizeMode = ResizeMode.CanResize;
        window.Name = "ObriZaQuickSettings";
        // The window needs its own NameScope before RegisterName is called on it for the inputs
        // and buttons.
        NameScope.SetNameScope(window, new NameScope());
        AutomationProperties.SetName(window, window.Title);

        var content = new StackPanel { Margin = new Thickness(22) };
        window.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        content.Children.Add(new TextBlock { Text = "ObriZa API Sync", FontSize = 20, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6) });
        content.Children.Add(new TextBlock { Text = "Settings apply only to this chart's sync indicator.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });

        // Snapshot of the profile in effect when the window opens, taken under the gate so the
        // four values match each other.
        string appliedOrigin, appliedEmail, appliedSecret;
        bool appliedLoopback;
        lock (gate)
        {
            appliedOrigin = ApiOrigin;
            appliedEmail = Email;
            appliedSecret = SyncSecret;
            appliedLoopback = AllowLoopbackHttp;
        }

        var emailInput = new TextBox { Name = "QuickEmail", Text = appliedEmail ?? "", MaxLength = 254,
            Style = SettingsInputStyle(typeof(TextBox), surface, textBrush, inputBorder),
            Margin = new Thickness(0, 4, 0, 13), MinHeight = 36 };
        var secretInput = new PasswordBox { Name = "QuickSecret", Password = appliedSecret ?? "", MaxLength = 512,
            Style = SettingsInputStyle(typeof(PasswordBox), surface, textBrush, inputBorder),
            Margin = new Thickness(0, 4, 0, 13), MinHeight = 36, ToolTip = "Your ObriZa Account Secret, not your login password." };
        AutomationProperties.SetHelpText(secretInput, "Your ObriZa Account Secret. The value is masked.");
        var destinationInput = new TextBox { Name = "QuickDestination", Text = DestinationAccountName, MaxLength = 256,
            Style = SettingsInputStyle(typeof(TextBox), surface, textBrush, inputBorder),
            Margin = new Thickness(0, 4, 0, 13), MinHeight = 36 };
        // destinationEdited marks a user edit that the periodic refresh must not overwrite.
        // refreshingDestination stops programmatic writes from setting it.
        var destinationEdited = false;
        var refreshingDestination = false;
        destinationInput.TextChanged += (_, _) => { if (!refreshingDestination) destinationEdited = true; };
        // Registering the names lets the controls be found by name inside the window's scope.
        foreach (var input in new Control[] { emailInput, secretInput, destinationInput }) window.RegisterName(input.Name, input);
        AddSettingsField(content, "ObriZa email", emailInput);
        AddSettingsField(content, "API secret", secretInput);
        AddSettingsField(content, "Destination ObriZa account", destinationInput);
        var destinationHint = new TextBlock { Name = "QuickDestinationHint", Foreground = textBrush, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, -8, 0, 13), FontSize = 12 };
        window.RegisterName(destinationHint.Name, destinationHint);
        content.Children.Add(destinationHint);
        Action refreshDestination = () =>
        {
            // Do not overwrite a user's unsaved destination edit after another workflow refreshes the status area.
            if (!destinationEdited)
            {
                refreshingDestination = true;
                try { destinationInput.Text = DestinationAccountName; }
                finally { refreshingDestination = false; }
            }
            // When only an account ID is saved, DestinationAccountName is blank, because
            // AccountNameForDisplay hides ID-shaped values; the hint says the name appears after
            // connecting.
            destinationHint.Text = string.IsNullOrEmpty(DestinationAccountName) && !string.IsNullOrEmpty(DestinationAccountId)
                ? "Your saved account is kept. Its name will appear after connecting." : "Use the account name shown in ObriZa, for example Sim101.";
        };
        emailInput.TextChanged += (_, _) => secretInput.Password = ""; // Never pair a retained secret with a new email.
        // Re-snapshots the applied profile, so the next refreshProfile compares against the
        // settings now in effect.
        Action rememberProfile = () =>
        {
            appliedOrigin = ApiOrigin;
            appliedEmail = Email;
            appliedSecret = SyncSecret;
            appliedLoopback = AllowLoopbackHttp;
        };
        // Runs from RefreshQuickSettingsStatus, which holds the gate, on every timer tick and
        // before Apply.
        Action refreshProfile = () =>
        {
            // An origin, email or secret change clears unsaved secret text.
            if (appliedOrigin != ApiOrigin || appliedEmail != Email || appliedSecret != SyncSecret || appliedLoopback != AllowLoopbackHttp)
            {
                secretInput.Password = "";
                rememberProfile();
            }
            refreshDestination();
        };
        var enableInput = new System.Windows.Controls.CheckBox { Name = "QuickEnable", Content = "Enable sync", Foreground = textBrush,
            IsChecked = EnableSync, Margin = new Thickness(0, 2, 0, 14), Padding = new Thickness(4, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 24 };
        window.RegisterName(enableInput.Name, enableInput);
        content.Children.Add(enableInput);

        var statusText = new TextBlock { Name = "QuickStatus", TextWrapping = TextWrapping.Wrap, Foreground = textBrush };
        // A polite live region lets screen readers announce status changes without interrupting
        // the user.
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        window.RegisterName(statusText.Name, statusText);
        content.Children.Add(new Border { Background = surface, BorderBrush = inputBorder, BorderThickness = new Thickness(1), Padding = new Thickness(12), CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 0, 14), Child = statusText });
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        content.Children.Add(actions);
        var apply = SettingsButton(window, "QuickApply", "Apply", surface, textBrush, inputBorder);
        var retry = SettingsButton(window, "QuickRetry", "Retry now", surface, textBrush, inputBorder); retry.ToolTip = "Retry the currently applied settings. Apply any edits first.";
        var forget = SettingsButton(window, "QuickForget", "Forget saved key", surface, textBrush, inputBorder); forget.ToolTip = "Remove the saved API key from this computer and pause sync.";
        var close = SettingsButton(window, "QuickClose", "Close", surface, textBrush, inputBorder);
        apply.IsDefault = true;
        close.IsCancel = true;
        foreach (var button in new[] { apply, retry, forget, close }) actions.Children.Add(button);

        // Apply runs under the gate in three steps. refreshProfile first clears secret text that
        // belonged to a profile changed elsewhere. ApplyQuickSettings then writes the email,
        // secret, destination (only if edited) and enable flag. rememberProfile records the
        // result, so the new settings are not mistaken for an outside change on the next tick. The
        // gate is a Monitor, so the setters' own locks re-enter it.
        apply.Click += (_, _) =>
        {
            try
            {
                lock (gate)
                {
                    refreshProfile();
                    ApplyQuickSettings(emailInput.Text, secretInput.Password, destinationInput.Text,
                        enableInput.IsChecked == true, destinationEdited);
                    destinationEdited = false;
                    rememberProfile();
                }
                RefreshQuickSettingsStatus();
            }
            catch
            {
                statusText.Text = "Settings could not be applied. Check the diagnostic log.";
                ReportDiagnostic("QUICK_SETTINGS_APPLY_FAILED");
            }
        };
        // Retry restarts with the settings already applied; unsaved edits in the boxes are not
        // used.
        retry.Click += (_, _) =>
        {
            try { RetrySync = true; }
            catch { ReportDiagnostic("QUICK_SETTINGS_RETRY_FAILED"); }
            RefreshQuickSettingsStatus();
        };
        forget.Click += (_, _) =>
        {
            // The box is cleared only when the in-memory secret was actually removed.
            try { ForgetSavedSecret = true; if (string.IsNullOrEmpty(SyncSecret)) secretInput.Password = ""; }
            catch { ReportDiagnostic("QUICK_SETTINGS_FORGET_FAILED"); }
            RefreshQuickSettingsStatus();
        };
        close.Click += (_, _) => window.Close();
        content.Children.Add(new TextBlock { Text = "Advanced options: ATAS Indicators > ObriZa API Sync > Settings.",
            TextWrapping = TextWrapping.Wrap, Foreground = textBrush,
            Margin = new Thickness(0, 2, 0, 0) });
        content.Children.Add(new TextBlock { Text = "Diagnostic log: " + DiagnosticLogFile, TextWrapping = TextWrapping.Wrap,
            Foreground = textBrush, Margin = new Thickness(0, 10, 0, 0) });

        // These fields let RefreshQuickSettingsStatus and DisposeQuickSettings reach this window's
        // controls until the Closed handler clears them.
        quickSettingsStatus = statusText;
        quickSettingsPassword = secretInput;
        quickSettingsRefreshProfile = refreshProfile;
        // Bound to the window's dispatcher at Background priority, the timer polls status once a
        // second while the window is loaded.
        var refreshTimer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        refreshTimer.Tick += (_, _) => RefreshQuickSettingsStatus();
        window.Loaded += (_, _) => { refreshTimer.Start(); RefreshQuickSettingsStatus(); emailInput.Focus(); };
        // On close, the timer stops and the password box is blanked. The shared fields are cleared
        // only while they still point at this window, so closing an older window cannot detach a
        // newer one.
        window.Closed += (_, _) =>
        {
            refreshTimer.Stop();
            secretInput.Password = "";
            if (quickSettingsWindow == window) quickSettingsWindow = null;
            if (quickSettingsStatus == statusText) { quickSettingsStatus = null; quickSettingsPassword = null; quickSettingsRefreshProfile = null; }
        };
        // The status fields were assigned just above, so this first refresh fills the status text
        // before the window is shown.
        RefreshQuickSettingsStatus();
        return window;
    }

    /// <summary>
    /// Rebuilds the status text in the quick-settings window and does nothing when no window is
    /// open. Called from another thread, it reposts itself through BeginInvoke and returns. It
    /// takes the gate with TryEnter and skips the update when the lock is busy, so the UI thread
    /// never waits on a worker; the one-second timer catches up.
    /// </summary>
    internal void RefreshQuickSettingsStatus()
    {
        var status = quickSettingsStatus;
        if (status == null) return;
        if (!status.Dispatcher.CheckAccess())
        {
            try { status.Dispatcher.BeginInvoke(new Action(RefreshQuickSettingsStatus)); } catch { }
            return;
        }
        if (!Monitor.TryEnter(gate)) return;
        try
        {
            quickSettingsRefreshProfile?.Invoke();
            var snapshot = GetChartStatusSnapshot();
            // Lines that contain "click the gear", in any letter case, are dropped because they
            // point at this window. Example: the last line of the active snapshot is removed and
            // the other lines are kept.
            var detail = snapshot?.Lines == null ? "" : string.Join("\n", Array.FindAll(snapshot.Lines,
                line => line.IndexOf("click the gear", StringComparison.OrdinalIgnoreCase) < 0));
            // The text is the friendly sync status, then the snapshot detail if any remains, then
            // the credential storage status, separated by blank lines.
            status.Text = (SyncStatus ?? "Sync status is unavailable.") + (detail.Length == 0 ? "" : "\n\n" + detail)
                + "\n\n" + CredentialStorageStatus;
        }
        finally { Monitor.Exit(gate); }
    }

    /// <summary>
    /// Blanks the password box and closes the window on its own dispatcher, posting asynchronously
    /// when called from another thread. Exceptions are swallowed because this runs during removal.
    /// </summary>
    internal void DisposeQuickSettings()
    {
        var window = quickSettingsWindow;
        if (window == null) return;
        Action close = () => { try { if (quickSettingsPassword != null) quickSettingsPassword.Password = ""; window.Close(); } catch { } };
        try
        {
            if (window.Dispatcher.CheckAccess()) close();
            else window.Dispatcher.BeginInvoke(close);
        }
        catch { }
    }

    private static System.Windows.Media.Brush SettingsBrush(byte red, byte green, byte blue)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
        // A frozen brush is immutable, so the styles can share it and any thread can read it.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds a style that replaces the TextBox or PasswordBox template with a rounded Border
    /// around a ScrollViewer. The ScrollViewer is named PART_ContentHost, the template part these
    /// controls use to host their editable text. Template bindings pass the styled background,
    /// border brush and thickness to the Border. Triggers add a 2-pixel blue border on keyboard
    /// focus and 0.65 opacity when disabled.
    /// </summary>
    private static Style SettingsInputStyle(Type controlType, System.Windows.Media.Brush background, System.Windows.Media.Brush foreground,
        System.Windows.Media.Brush border)
    {
        var style = new Style(controlType);
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
        var presenter = new FrameworkElementFactory(typeof(Border));
        presenter.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        presenter.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        presenter.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        presenter.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        scrollViewer.SetValue(UIElement.FocusableProperty, false);
        scrollViewer.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        scrollViewer.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        presenter.AppendChild(scrollViewer);
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(controlType) { VisualTree = presenter }));
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Control.BorderBrushProperty, SettingsBrush(59, 130, 246)));
        focus.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        style.Triggers.Add(focus);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65));
        style.Triggers.Add(disabled);
        return style;
    }

    private static void AddSettingsField(System.Windows.Controls.Panel parent, string label, Control input)
    {
        // The Label's Target sends its access key to the input, and the same text becomes the
        // input's automation name on the next line.
        parent.Children.Add(new Label { Content = label, Target = input, Padding = new Thickness(0), Foreground = input.Foreground });
        AutomationProperties.SetName(input, label);
        parent.Children.Add(input);
    }

    /// <summary>
    /// Builds a flat button whose template is a rounded Border around a centered ContentPresenter,
    /// with Padding applied as the presenter's margin. Triggers supply the hover, pressed, focus
    /// and disabled looks. The button is registered by name in the window's NameScope, which must
    /// already exist.
    /// </summary>
    private static System.Windows.Controls.Button SettingsButton(Window window, string name, string caption,
        System.Windows.Media.Brush background, System.Windows.Media.Brush foreground, System.Windows.Media.Brush border)
    {
        var button = new System.Windows.Controls.Button { Name = name, Content = caption, MinHeight = 34,
            Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 6, 10, 6) };
        var style = new Style(typeof(System.Windows.Controls.Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        var presenter = new FrameworkElementFactory(typeof(Border));
        presenter.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        presenter.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        presenter.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        presenter.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        presenter.AppendChild(content);
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = presenter }));
        // The hover shade depends on the background's red channel. The dark surface 55,65,81 has
        // red 55 < 128 and hovers to 75,85,99; the light surface 249,250,251 hovers to
        // 229,231,235.
        var darkButton = background is System.Windows.Media.SolidColorBrush fill && fill.Color.R < 128;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty,
            SettingsBrush(darkButton ? (byte)75 : (byte)229, darkButton ? (byte)85 : (byte)231, darkButton ? (byte)99 : (byte)235)));
        style.Triggers.Add(hover);
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Control.BackgroundProperty, SettingsBrush(37, 99, 235)));
        pressed.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        style.Triggers.Add(pressed);
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Control.BorderBrushProperty, SettingsBrush(59, 130, 246)));
        focus.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        style.Triggers.Add(focus);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65));
        style.Triggers.Add(disabled);
        button.Style = style;
        AutomationProperties.SetName(button, caption);
        window.RegisterName(name, button);
        return button;
    }

}
