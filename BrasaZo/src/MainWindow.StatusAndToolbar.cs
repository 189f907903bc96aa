/*
 * Builds the status, account and toolbar visuals of the main window and exports a diagnostics
 * package. The export handler gathers renderer, connection and layout summaries into a request,
 * writes it on a worker thread and reports the result in a message box. Settings changes go
 * through ApplySetting, which runs the change and then reapplies diagnostics configuration,
 * toolbar toggles, detached panels, saving and rendering. Toolbar refreshes cascade:
 * UpdateToolbarToggles calls SetFollowVisual and UpdateNavigationRails, and SetFollowVisual also
 * calls UpdateNavigationRails. Rail state comes from the last rendered frame's projection, or from
 * the live bridge or replay source.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace BrasaZo
{
    public partial class MainWindow : Window
    {
        private async void OnExportDiagnosticsPackage(object sender, RoutedEventArgs e)
        {
            // Exchange returns the previous value, so while an export is running the flag is 1 and
            // any further click returns here. This return comes before the try, so it cannot reach
            // the finally and clear the running export's flag.
            if (Interlocked.Exchange(ref diagnosticsExportPending, 1) != 0)
                return;

            ClosePopup(helpPopup);
            try
            {
                var status = ResolveConnectionStatus();
                // The same renderer word feeds both product reports and the renderer summary's
                // status line.
                var renderer = RenderHost != null && RenderHost.IsRendererReady ? "Active" : "Unavailable";
                var preset = StandaloneLayoutPresets.DisplayName(selectedLayoutPreset);
                var renderSummary = new StringBuilder(256);
                // The "O" format writes a round-trip ISO 8601 timestamp.
                renderSummary.AppendLine("generatedUtc=" + DateTime.UtcNow.ToString("O"));
                renderSummary.AppendLine("status=" + renderer);
                renderSummary.AppendLine("version=" + (RenderHost == null ? "Unavailable" : RenderHost.RenderVersion));
                // bool.ToString gives "True" or "False", so it is lowercased to "true" or "false"
                // to match the other key=value lines.
                renderSummary.AppendLine("initializationAttempted=" + rendererInitializationAttempted.ToString().ToLowerInvariant());
                if (!string.IsNullOrWhiteSpace(rendererInitializationError))
                    renderSummary.AppendLine("error=" + rendererInitializationError);

                // Optional diagnostics are included only when settings exist and diagnostics
                // logging is enabled. A null settings object means they are left out.
                var request = new DiagnosticsExportRequest
                {
                    SystemSummary = ProductSupport.BuildReport(renderer, status, preset),
                    SupportSummary = ProductSupport.BuildSupportSummary(renderer, status, preset),
                    RendererSummary = renderSummary.ToString(),
                    ConnectionSummary = status.BuildDiagnosticsReport(),
                    IncludeOptionalDiagnostics = settings != null && settings.DiagnosticsLoggingEnabled
                };

                // Keep disk I/O off the dispatcher.
                var path = await Task.Run(() => ProductDiagnostics.ExportPackage(request)).ConfigureAwait(true);

                // ConfigureAwait(true) on the await resumes on the dispatcher, so this owned
                // MessageBox is shown on the UI thread.
                MessageBox.Show(this,
                    "Diagnostics package created:\n\n" + path,
                    "BrasaZo Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from building the request or from the export ends up here. It is
                // shown to the user and not rethrown, which matters because an exception escaping
                // an async void handler would not reach a caller.
                MessageBox.Show(this,
                    "The diagnostics package could not be created.\n\n" + ex.Message,
                    "BrasaZo Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Runs after both success and failure, so a failed export does not block later
                // exports.
                Interlocked.Exchange(ref diagnosticsExportPending, 0);
            }
        }

        private void RefreshSettingsStatusValues(BrasaZoConnectionStatus status)
        {
            // A null status leaves every field unchanged, including the account fields, because
            // this return comes before RefreshAccountSettingsValues.
            if (status == null)
                return;

            if (settingsDataBridgeStatusValue != null)
                settingsDataBridgeStatusValue.Text = status.Message;

            if (settingsDataInstrumentValue != null)
                settingsDataInstrumentValue.Text = string.IsNullOrWhiteSpace(status.Instrument) ? "Not selected" : status.Instrument;

            if (settingsDiagnosticsConnectionValue != null)
                settingsDiagnosticsConnectionValue.Text = status.State.ToString();

            if (settingsDiagnosticsRendererValue != null)
                settingsDiagnosticsRendererValue.Text = RenderHost != null && RenderHost.IsRendererReady
                    ? "Active, " + RenderHost.RenderVersion
                    : "Unavailable";

            RefreshAccountSettingsValues();
        }

        private void RefreshAccountSettingsValues()
        {
            // The snapshot and the live-bridge decision are each read once, so every label below
            // is filled from the same values.
            var snapshot = licenseService.Snapshot;
            var liveDecision = licenseService.CheckFeature(LicenseFeature.LiveBridge);
            if (settingsAccountEmailValue != null)
                settingsAccountEmailValue.Text = snapshot.EmailLabel;
            if (settingsAccountPlanValue != null)
                settingsAccountPlanValue.Text = snapshot.PlanLabel;
            if (settingsAccountStatusValue != null)
            {
                settingsAccountStatusValue.Text = snapshot.StatusLabel;
                // Active and Trial map to the success brush. Invalid, Expired and
                // DeviceLimitReached map to the error brush. Any other state maps to the warning
                // brush.
                settingsAccountStatusValue.Foreground = BrasaZoTheme.Brush(
                    snapshot.State == LicenseState.Active || snapshot.State == LicenseState.Trial
                        ? "SuccessTextBrush"
                        : snapshot.State == LicenseState.Invalid || snapshot.State == LicenseState.Expired || snapshot.State == LicenseState.DeviceLimitReached
                            ? "ErrorTextBrush"
                            : "WarningTextBrush");
            }
            if (settingsAccountRenewalValue != null)
                settingsAccountRenewalValue.Text = snapshot.RenewalLabel;
            if (settingsAccountDevicesValue != null)
                settingsAccountDevicesValue.Text = snapshot.DevicesLabel;
            if (settingsAccountLiveAccessValue != null)
            {
                settingsAccountLiveAccessValue.Text = liveDecision.Allowed ? "Available" : "Blocked";
                settingsAccountLiveAccessValue.Foreground = BrasaZoTheme.Brush(
                    liveDecision.Allowed ? "SuccessTextBrush" : "WarningTextBrush");
                // The tooltip shows the decision's reason whether access is allowed or blocked.
                settingsAccountLiveAccessValue.ToolTip = liveDecision.Reason;
            }
        }

        private void ApplySetting(Action action)
        {
            // Without settings, the action is not run and nothing is refreshed, saved or rendered.
            if (settings == null || action == null)
                return;

            action();
            // The diagnostics switches are read after the action runs, so a change to them takes
            // effect at once.
            ProductDiagnostics.ConfigureRuntimeDiagnostics(settings.DiagnosticsLoggingEnabled);
            PreviewSoakDiagnostics.Configure(settings.PreviewSoakDiagnosticsEnabled);
            UpdateToolbarToggles();
            liveBridge.InvalidateFrameCache();
            UpdateDetachedPanels();
            ScheduleSettingsSave("ApplySetting");
            // The render is requested last, after the toggles, frame cache, panels and save have
            // all picked up the new settings.
            RequestRender(RenderRequestReason.Settings);
        }

        private void UpdateNavigationRails()
        {
            UpdateNavigationRails(lastRenderedFrame);
        }

        /// <summary>
        /// The span comes from the frame's projection when it is valid. For example, a valid
        /// projection with SpanMs 60000 gives 60000. A null frame, an invalid projection or a span
        /// of zero or less falls back to liveBridge.SpanMs in bridge mode and to replay.SpanMs
        /// otherwise. Follow state always comes from the source, never from the frame.
        /// </summary>
        private void UpdateNavigationRails(NativeChartRenderFrame frame)
        {
            var timeSpan = 0L;
            bool followTime;
            var projection = frame == null ? null : frame.Projection;
            if (projection != null && projection.IsValid)
                timeSpan = projection.SpanMs;

            if (IsBridgeMode())
            {
                if (timeSpan <= 0)
                    timeSpan = liveBridge.SpanMs;
                followTime = liveBridge.FollowLatest;
            }
            else
            {
                if (timeSpan <= 0)
                    timeSpan = replay.SpanMs;
                followTime = replay.FollowLatest;
            }

            if (TimeNavigationRail != null)
                TimeNavigationRail.SetState(timeSpan, followTime);

            // Without settings, the tick rail keeps its previous state.
            if (TickNavigationRail != null && settings != null)
                TickNavigationRail.SetState(settings.PriceScaleModeIndex, settings.PriceAutoFitEnabled);
        }

        private void UpdateToolbarToggles()
        {
            if (settings == null)
                return;

            SetToggleButton(HeatmapToggleButton, settings.HeatmapOverlayEnabled);
            SetToggleButton(BboToggleButton, settings.BboOverlayEnabled);
            SetToggleButton(TradesToggleButton, settings.TradeBubbleOverlayEnabled);
            if (ChartSurfaceToggleButton != null)
            {
                var projected = settings.ProjectedSceneEnabled;
                // The label names the active mode and the tooltip names what a click switches to.
                // The button shows as highlighted while the 3D projection is on.
                ChartSurfaceToggleButton.Content = projected ? "3D Chart" : "2D Chart";
                ChartSurfaceToggleButton.ToolTip = projected
                    ? "3D projected chart is active. Click for flat 2D chart."
                    : "Flat 2D chart is active. Click for 3D projected chart.";
                SetToggleButton(ChartSurfaceToggleButton, projected);
            }
            UpdateChartCameraZoomVisibility();
            SetFollowVisual();
            UpdateNavigationRails();
        }

        private void SetToggleButton(Button button, bool enabled)
        {
            if (button == null)
                return;

            // Only background, border and weight change with the state; the foreground is the same
            // either way.
            button.Background = BrasaZoTheme.Brush(enabled ? "ButtonActiveBackgroundBrush" : "ButtonBackgroundBrush");
            button.BorderBrush = BrasaZoTheme.Brush(enabled ? "ActivePanelBorderBrush" : "ControlBorderBrush");
            button.Foreground = BrasaZoTheme.Brush("PrimaryTextBrush");
            button.FontWeight = enabled ? FontWeights.SemiBold : FontWeights.Normal;
        }

        private void SetFollowVisual()
        {
            if (FollowButton != null)
            {
                // The follow field picks LIVE or MANUAL. Unlike SetToggleButton, the weight stays
                // semibold in both states.
                FollowButton.Content = follow ? "LIVE" : "MANUAL";
                FollowButton.Background = BrasaZoTheme.Brush(follow ? "SuccessTextBrush" : "ButtonBackgroundBrush");
                FollowButton.BorderBrush = BrasaZoTheme.Brush(follow ? "SuccessTextBrush" : "ControlBorderBrush");
                FollowButton.Foreground = BrasaZoTheme.Brush("PrimaryTextBrush");
                FollowButton.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            // The rails are refreshed even when FollowButton is null.
            UpdateNavigationRails();
        }
    }
}
