/*
 * Loads the settings, wires diagnostics, licensing, timers and window events, then hosts the
 * toolbar, menu and licence handlers and the control builders used by the settings pages. Every
 * settings change goes through ApplySetting, which re-applies diagnostics, refreshes the toolbar,
 * invalidates the live frame cache, schedules a save and requests a render. A repeating dispatcher
 * timer calls OnLiveFrameTick, which re-checks the licence and asks for a live-data render. A
 * second timer debounces saves, so a burst of changes is written once. The builders look up
 * OverlaySettings fields by name through reflection, read them when built and write them back
 * through ApplySetting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrasaZo;

/// <summary>
/// The window's start, its services, the toolbar and menu handlers, and the helpers the settings
/// pages are built from. Each helper binds its control to the OverlaySettings field it names: the
/// control shows the field when built and writes it through ApplySetting; the row holding the
/// control is kept in its Tag.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Also the default settings category, and the first entry of SettingsCategories.
    /// </summary>
    private const string ChartDockWindowId = "Chart";
    /// <summary>
    /// Used as the minimum height of every labelled settings row built by MRow.
    /// </summary>
    private const double ChartWindowHeaderHeight = 28;
    private const int NormalRenderMinIntervalMs = 50;
    private static readonly string[] SettingsCategories = { ChartDockWindowId, "DOM", "Agg DOM", "Volume Profile", "Rendering", "Data", "Layout", "Account", "Diagnostics" };

    private readonly OverlaySettings settings;
    private readonly ISettingsStore settingsStore;
    private readonly ChartModeSettingsProfiles chartModeSettingsProfiles;
    private readonly LicenseService licenseService;
    private readonly BridgeConnectionWorker liveBridge = new();
    private readonly ReplaySession replay = new();
    private readonly Dictionary<string, UIElement> settingsCategoryViews = new();
    /// <summary>
    /// Restarted on each scheduled save, so a save happens 750 ms after the last change in a burst.
    /// </summary>
    private readonly DispatcherTimer settingsSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(750) };
    private readonly DispatcherTimer liveFrameTimer = new();
    /// <summary>
    /// Kept so RequestRender can skip a live-data draw when BuildFrame returns the same frame
    /// object again.
    /// </summary>
    private NativeChartRenderFrame? lastRenderedFrame;
    private bool follow = true;
    private bool aggregatedDomAllowed;
    private bool settingsUiBuilt;
    private bool settingsSaveDirty;
    private string selectedSettingsCategory = ChartDockWindowId;
    private StandaloneLayoutPreset selectedLayoutPreset = StandaloneLayoutPreset.Default;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can guard the diagnostics export.
    /// </summary>
    private int diagnosticsExportPending;
    private bool rendererInitializationAttempted;
    private string rendererInitializationError = string.Empty;
    private TextBlock? settingsDataBridgeStatusValue, settingsDataInstrumentValue, settingsDiagnosticsConnectionValue, settingsDiagnosticsRendererValue;
    private TextBlock? settingsAccountEmailValue, settingsAccountPlanValue, settingsAccountStatusValue, settingsAccountRenewalValue, settingsAccountDevicesValue, settingsAccountLiveAccessValue;

    public MainWindow()
    {
        InitializeComponent();
        // Settings must be loaded before the licence service, because the service's callback reads
        // settings.
        settingsStore = new OverlaySettingsIniStore(StandaloneAppPaths.SettingsDirectory);
        settings = settingsStore.Load();
        chartModeSettingsProfiles = new ChartModeSettingsProfiles(StandaloneAppPaths.SettingsDirectory);
        ProductDiagnostics.ConfigureRuntimeDiagnostics(settings.DiagnosticsLoggingEnabled);
        PreviewSoakDiagnostics.Configure(settings.PreviewSoakDiagnosticsEnabled);
        // The lambda reads the flag on each call, so later changes to diagnostics logging are seen
        // without recreating the service.
        licenseService = new LicenseService(() => settings.DiagnosticsLoggingEnabled);
        settingsSaveTimer.Tick += (_, _) => FlushSettingsSave();
        BuildSettingsUi();
        UpdateToolbarToggles();
        UpdateDetachedPanels();
        // BeginInvoke moves the refresh onto the dispatcher, whatever thread raises StatusChanged,
        // because it writes to TextBlocks.
        liveBridge.StatusChanged += () => Dispatcher.BeginInvoke(() => RefreshSettingsStatusValues(ResolveConnectionStatus()));
        liveFrameTimer.Tick += (_, _) => OnLiveFrameTick();
        // The first tick runs at once, without waiting a timer interval, and it sets the timer's
        // interval from settings before Start.
        Loaded += (_, _) =>
        {
            RequestRender(RenderRequestReason.Settings);
            OnLiveFrameTick();
            liveFrameTimer.Start();
        };
        // Writes any change still waiting on the debounce timer, so closing within 750 ms of a
        // change does not lose it.
        Closing += (_, _) => FlushSettingsSave();
        Closed += (_, _) =>
        {
            // The timer stops before the worker, so no live tick runs after the worker has
            // stopped.
            liveFrameTimer.Stop();
            liveBridge.Stop();
        };
        ProductDiagnostics.MarkStartupComplete();
    }

    /// <summary>
    /// The live bridge is the source whenever no replay is open.
    /// </summary>
    private bool IsBridgeMode() => !replay.IsOpen;

    /// <summary>
    /// The live feed runs only while the licence allows it; otherwise the status says why. Each
    /// status is logged; the log keeps only changes.
    /// </summary>
    private BrasaZoConnectionStatus ResolveConnectionStatus()
    {
        // The worker receives the licence decision each time, so a status resolved after a licence
        // change reflects it.
        var status = liveBridge.ResolveStatus(licenseService.CheckFeature(LicenseFeature.LiveBridge));
        ProductDiagnostics.RecordConnectionStatus(settings.DiagnosticsLoggingEnabled, status);
        ProductDiagnostics.SetCurrentInstrument(status.Instrument);
        return status;
    }

    /// <summary>
    /// Stops the worker and lets the licence check start it again at once.
    /// </summary>
    private void RetryConnection()
    {
        liveBridge.Stop();
        RefreshSettingsStatusValues(ResolveConnectionStatus());
    }

    /// <summary>
    /// Builds the frame from the live state for the chart's size and hands it to the renderer
    /// host. A live-data request whose frame has not changed draws nothing.
    /// </summary>
    private void RequestRender(RenderRequestReason reason)
    {
        // Without a host, the size passed is 0 by 0.
        var frame = liveBridge.BuildFrame(settings, aggregatedDomAllowed, RenderHost?.PixelWidth ?? 0f, RenderHost?.PixelHeight ?? 0f);
        // Only live-data requests are skipped; a settings request draws even when the frame object
        // is unchanged.
        if (reason == RenderRequestReason.LiveData && ReferenceEquals(frame, lastRenderedFrame))
            return;
        RenderHost?.Draw(frame);
        // Comparing with the stored flag before it is overwritten makes the rebuild run only on
        // the false-to-true change, not on every later render.
        bool attempted = RenderHost != null && RenderHost.InitializationAttempted;
        // The pages were built before the host attached; once it has, their renderer rows show it.
        if (attempted && !rendererInitializationAttempted)
            Dispatcher.BeginInvoke(() => BuildSettingsUi());
        rendererInitializationAttempted = attempted;
        rendererInitializationError = RenderHost?.InitializationError ?? string.Empty;
        lastRenderedFrame = frame;
        UpdateNavigationRails(frame);
    }

    /// <summary>
    /// Draws live data at most once per LiveFrameAvailableMinIntervalMs. The licence is checked
    /// again on each tick, so the feed stops when it no longer allows it.
    /// </summary>
    private void OnLiveFrameTick()
    {
        ResolveConnectionStatus();
        // Math.Max keeps the interval at least 1 ms; a setting of 0 or less gives 1 ms.
        liveFrameTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, settings.LiveFrameAvailableMinIntervalMs));
        RequestRender(RenderRequestReason.LiveData);
    }

    private void ScheduleSettingsSave(string reason)
    {
        settingsSaveDirty = true;
        ProductDiagnostics.RecordRuntimeDiagnostic("settings", "save-scheduled", reason);
        // Stop then Start restarts the countdown: changes at 0, 500 and 900 ms produce one save at
        // about 1650 ms.
        settingsSaveTimer.Stop();
        settingsSaveTimer.Start();
    }

    /// <summary>
    /// Writes the settings, the dock layout and the active chart-mode profile, once per change.
    /// </summary>
    private void FlushSettingsSave()
    {
        // Stopping here keeps the timer from ticking again after a flush that Closing or the timer
        // itself triggered.
        settingsSaveTimer.Stop();
        if (!settingsSaveDirty)
            return;
        // The flag is cleared before writing, so a save that fails is not retried until the next
        // change schedules one.
        settingsSaveDirty = false;
        try
        {
            settingsStore.Save(settings);
            chartModeSettingsProfiles.Save(settings);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ProductDiagnostics.WriteException("Settings save", ex);
        }
    }

    /// <summary>
    /// The docked windows are columns of the chart's own frame (LiveFrameBuilder). Each change of
    /// settings or licence reads again whether the licence allows the Agg DOM column.
    /// </summary>
    private void UpdateDetachedPanels()
    {
        // RequestRender passes this value to BuildFrame, so a change here takes effect on the next
        // render.
        aggregatedDomAllowed = licenseService.CanUse(LicenseFeature.AggDom);
    }

    private void SetDockedWindowVisible(DockedPricePanelKind kind, bool visible)
    {
        ApplySetting(() =>
        {
            // The last branch takes SessionVolumeProfile and any other kind.
            if (kind == DockedPricePanelKind.CurrentDom) settings.DockedDomWindowVisible = visible;
            else if (kind == DockedPricePanelKind.AggregatedDom) settings.DockedAggregatedDomWindowVisible = visible;
            else if (kind == DockedPricePanelKind.VisibleVolumeProfile) settings.DockedVisibleVpWindowVisible = visible;
            else settings.DockedSessionVpWindowVisible = visible;
            // Set inside the action so the layout is already Custom when ApplySetting saves and
            // renders.
            selectedLayoutPreset = StandaloneLayoutPreset.Custom;
        });
    }

    private void UpdateChartCameraZoomVisibility()
    {
        ChartCameraZoomPanel.Visibility = settings.ProjectedSceneEnabled ? Visibility.Visible : Visibility.Collapsed;
        // Setting the slider raises OnChartCameraZoomChanged; its 1e-4 check stops that from
        // applying the same value again.
        ChartCameraZoomSlider.Value = settings.TradeExtrusionCameraScale;
    }

    /// <summary>
    /// Switching surface keeps each surface's own settings (ChartModeSettingsProfiles), and the
    /// pages are built again for the surface now in use.
    /// </summary>
    private void SetChartSurface(bool projected)
    {
        // Returning on no change also stops the 2D/3D combo from re-applying the surface it
        // already shows.
        if (settings.ProjectedSceneEnabled == projected)
            return;
        ApplySetting(() => chartModeSettingsProfiles.Switch(settings, projected));
        // Deferred so the pages are rebuilt after the current handler returns, then the category
        // that was open is selected again.
        Dispatcher.BeginInvoke(() =>
        {
            settingsCategoryViews.Clear();
            BuildSettingsUi();
            SelectSettingsCategory(selectedSettingsCategory);
        });
    }

    private void OnToggleHeatmap(object sender, RoutedEventArgs e) => ApplySetting(() => settings.HeatmapOverlayEnabled = !settings.HeatmapOverlayEnabled);

    private void OnToggleBbo(object sender, RoutedEventArgs e) => ApplySetting(() => settings.BboOverlayEnabled = !settings.BboOverlayEnabled);

    private void OnToggleTrades(object sender, RoutedEventArgs e) => ApplySetting(() => settings.TradeBubbleOverlayEnabled = !settings.TradeBubbleOverlayEnabled);

    private void OnToggleChartSurface(object sender, RoutedEventArgs e) => SetChartSurface(!settings.ProjectedSceneEnabled);

    private void OnChartCameraZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // settings is assigned only after InitializeComponent, so the null check covers any
        // ValueChanged raised while the XAML loads; the tolerance absorbs float rounding of the
        // slider's double.
        if (settings != null && Math.Abs(settings.TradeExtrusionCameraScale - e.NewValue) > 1e-4)
            ApplySetting(() => settings.TradeExtrusionCameraScale = (float)e.NewValue);
    }

    private void OnToggleFollow(object sender, RoutedEventArgs e)
    {
        follow = !follow;
        // The worker's follow flag is kept in step with the window's own flag.
        liveBridge.FollowLatest = follow;
        SetFollowVisual();
    }

    private void OnToggleSettingsPanel(object sender, RoutedEventArgs e) =>
        SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private void OnOpenTradesMenu(object sender, RoutedEventArgs e)
    {
        TradesMenuHost.Content = BuildTradesMenu();
        tradesPopup.IsOpen = true;
    }

    private void OnOpenHelp(object sender, RoutedEventArgs e)
    {
        HelpMenuHost.Content = BuildHelpMenu();
        helpPopup.IsOpen = true;
    }

    private static void ClosePopup(Popup popup)
    {
        if (popup != null)
            popup.IsOpen = false;
    }

    private void CopySupportSummary() =>
        Clipboard.SetText(ProductSupport.BuildSupportSummary(RendererStatus(), ResolveConnectionStatus(), StandaloneLayoutPresets.DisplayName(selectedLayoutPreset)));

    private void CopyErrorReport() =>
        Clipboard.SetText(ProductSupport.BuildReport(RendererStatus(), ResolveConnectionStatus(), StandaloneLayoutPresets.DisplayName(selectedLayoutPreset)));

    private string RendererStatus() => RenderHost != null && RenderHost.IsRendererReady ? "Active" : "Unavailable";

    private void OpenDiagnosticsFolder()
    {
        StandaloneAppPaths.EnsureDirectories();
        OpenInShell(StandaloneAppPaths.LogsDirectory);
    }

    private void OnOpenArchive(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing when the folder exists, so the shell always has a folder to
        // open.
        Directory.CreateDirectory(RawArchivePaths.Root);
        OpenInShell(RawArchivePaths.Root);
    }

    /// <summary>
    /// UseShellExecute hands the target to the shell, which opens folders and URLs with their
    /// default handler.
    /// </summary>
    private static void OpenInShell(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    private async void OnOpenAccount(object sender, RoutedEventArgs e)
    {
        string key = Microsoft.VisualBasic.Interaction.InputBox("License key:", "Activate BrasaZo", string.Empty);
        // InputBox returns an empty string on Cancel, so Cancel and a blank key both end here.
        if (key.Trim().Length == 0)
            return;
        string message = await licenseService.ActivateAsync(key.Trim());
        // The status and the Agg DOM allowance are read again because activation can change what
        // the licence permits.
        RefreshSettingsStatusValues(ResolveConnectionStatus());
        UpdateDetachedPanels();
        MessageBox.Show(this, message, "BrasaZo License", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnManageSubscription(object sender, RoutedEventArgs e)
    {
        string? server = LicenseService.ServerAddress;
        if (string.IsNullOrWhiteSpace(server))
            MessageBox.Show(this, "No license server is set. Set " + LicenseService.ServerSetting + " to its address.", "BrasaZo License", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            OpenInShell(server.TrimEnd('/') + "/account");
    }

    private async void OnDeactivateLicense(object sender, RoutedEventArgs e)
    {
        // As after activation, the status and Agg DOM allowance are refreshed to match the new
        // licence state.
        string message = await licenseService.DeactivateAsync();
        RefreshSettingsStatusValues(ResolveConnectionStatus());
        UpdateDetachedPanels();
        MessageBox.Show(this, message, "BrasaZo License", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void OnCheckForUpdates(object sender, RoutedEventArgs e)
    {
        ClosePopup(helpPopup);
        // The address comes from the environment variable named by UpdateCheck.AddressSetting and
        // may be null when it is not set.
        string message = await UpdateCheck.CheckAsync(Environment.GetEnvironmentVariable(UpdateCheck.AddressSetting), ProductIdentity.Version);
        MessageBox.Show(this, message, "BrasaZo Updates", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnOpenAbout(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, "BrasaZo " + ProductIdentity.Version + "\nMarket-depth heatmap for the BrasaZo bridge.", "About BrasaZo", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// The Layout page: a preset sets the docked windows at once; switching a window by hand makes
    /// the layout Custom.
    /// </summary>
    private UIElement BuildWindowsMenu()
    {
        var root = MP();
        var presets = MGroup(root, "Layout preset");
        var combo = new ComboBox { MinHeight = 24, Margin = new Thickness(0, 0, 0, 8) };
        ApplyDarkComboBox(combo);
        // Items follow Enum.GetValues order, and the selection below uses the preset's numeric
        // value as the index.
        foreach (StandaloneLayoutPreset preset in Enum.GetValues<StandaloneLayoutPreset>())
            combo.Items.Add(new ComboBoxItem { Content = StandaloneLayoutPresets.DisplayName(preset), Tag = preset });
        // Selecting before SelectionChanged is attached keeps building the menu from applying a
        // preset.
        combo.SelectedIndex = (int)selectedLayoutPreset;
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is not ComboBoxItem { Tag: StandaloneLayoutPreset preset })
                return;
            // ApplySetting returns without running the action while settings is null, but the
            // selected preset is still recorded.
            ApplySetting(() => StandaloneLayoutPresets.Apply(preset, settings));
            selectedLayoutPreset = preset;
        };
        presets.Children.Add(combo);
        var windows = MGroup(root, "Docked windows");
        MActionCheck(windows, "DOM", () => settings.DockedDomWindowVisible, v => SetDockedWindowVisible(DockedPricePanelKind.CurrentDom, v));
        // While the licence forbids Agg DOM the box starts unchecked, even if the stored setting
        // is true.
        MActionCheck(windows, "Agg DOM", () => licenseService.CanUse(LicenseFeature.AggDom) && settings.DockedAggregatedDomWindowVisible, v => SetDockedWindowVisible(DockedPricePanelKind.AggregatedDom, v));
        MActionCheck(windows, "Visible VP", () => settings.DockedVisibleVpWindowVisible, v => SetDockedWindowVisible(DockedPricePanelKind.VisibleVolumeProfile, v));
        MActionCheck(windows, "Session VP", () => settings.DockedSessionVpWindowVisible, v => SetDockedWindowVisible(DockedPricePanelKind.SessionVolumeProfile, v));
        return root;
    }

    /// <summary>
    /// Finds public and non-public instance fields; a misspelt name throws MissingFieldException
    /// when the page is built.
    /// </summary>
    private static FieldInfo SettingField(string name) =>
        typeof(OverlaySettings).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        ?? throw new MissingFieldException(nameof(OverlaySettings), name);

    private StackPanel MP() => new StackPanel { Margin = new Thickness(0, 0, 4, 8) };

    private StackPanel MGroup(Panel parent, string title, bool expanded = true) => MGroup(parent, title, expanded, out _);

    /// <summary>
    /// A titled group that folds; its content panel is returned and keeps the group in its Tag.
    /// </summary>
    private StackPanel MGroup(Panel parent, string title, bool expanded, out FrameworkElement block)
    {
        var content = new StackPanel { Margin = new Thickness(8, 4, 0, 4) };
        block = new Expander
        {
            Header = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = BrasaZoTheme.Brush("PrimaryTextBrush") },
            IsExpanded = expanded,
            Content = content,
            Margin = new Thickness(0, 4, 0, 4),
        };
        // MBindVisible reads this Tag to hide or show the whole Expander, not just its content.
        content.Tag = block;
        parent.Children.Add(block);
        return content;
    }

    private DockPanel MRow(Panel panel, string label)
    {
        var row = new DockPanel { MinHeight = ChartWindowHeaderHeight, Margin = new Thickness(0, 0, 0, 4) };
        // The label has a fixed 170 width; the control added next fills the remaining width as the
        // DockPanel's last child.
        row.Children.Add(new TextBlock { Text = label, Width = 170, VerticalAlignment = VerticalAlignment.Center, Foreground = BrasaZoTheme.Brush("PrimaryTextBrush"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(row);
        return row;
    }

    private CheckBox MCh(Panel panel, string label, string settingName)
    {
        var field = SettingField(settingName);
        return MActionCheck(panel, label, () => (bool)field.GetValue(settings)!, v => ApplySetting(() => field.SetValue(settings, v)));
    }

    private CheckBox MActionCheck(Panel panel, string label, Func<bool> read, Action<bool> write)
    {
        // IsChecked is set before the handlers are attached, so building the box does not write
        // the setting.
        var check = new CheckBox { Content = label, IsChecked = read(), Foreground = BrasaZoTheme.Brush("PrimaryTextBrush"), Margin = new Thickness(0, 0, 0, 6) };
        var row = new Border { Child = check };
        check.Tag = row;
        check.Checked += (_, _) => write(true);
        check.Unchecked += (_, _) => write(false);
        panel.Children.Add(row);
        return check;
    }

    private ComboBox MCo(Panel panel, string label, string settingName, string[] items)
    {
        var field = SettingField(settingName);
        var row = MRow(panel, label);
        var combo = new ComboBox { MinHeight = 24, Tag = row };
        ApplyDarkComboBox(combo);
        foreach (string item in items)
            combo.Items.Add(item);
        // The field must be an int. Clamp keeps the index in range, e.g. a stored 7 with 3 items
        // selects 2 and a stored -1 selects 0; items must not be empty, since Clamp throws when
        // max is below min.
        combo.SelectedIndex = Math.Clamp((int)field.GetValue(settings)!, 0, items.Length - 1);
        combo.SelectionChanged += (_, _) =>
        {
            // An index of -1 means no selection and is not written.
            if (combo.SelectedIndex >= 0)
                ApplySetting(() => field.SetValue(settings, combo.SelectedIndex));
        };
        row.Children.Add(combo);
        return combo;
    }

    /// <summary>
    /// The slider writes its value rounded to the field's type: whole numbers for int fields.
    /// </summary>
    private Slider MSl(Panel panel, string label, string settingName, double min, double max, string format)
    {
        var field = SettingField(settingName);
        var row = MRow(panel, label);
        // Any numeric field type is read as a double for the slider.
        double value = Convert.ToDouble(field.GetValue(settings), CultureInfo.InvariantCulture);
        var text = new TextBlock { Width = 64, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Foreground = BrasaZoTheme.Brush("SecondaryTextBrush"), Text = value.ToString(format, CultureInfo.CurrentCulture) };
        DockPanel.SetDock(text, Dock.Right);
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, VerticalAlignment = VerticalAlignment.Center, Tag = row };
        slider.ValueChanged += (_, e) =>
        {
            text.Text = e.NewValue.ToString(format, CultureInfo.CurrentCulture);
            // Math.Round rounds halves to even, so 2.5 stores 2 and 3.5 stores 4; other types,
            // such as float, use ChangeType.
            object typed = field.FieldType == typeof(int) ? (int)Math.Round(e.NewValue) : Convert.ChangeType(e.NewValue, field.FieldType, CultureInfo.InvariantCulture);
            ApplySetting(() => field.SetValue(settings, typed));
        };
        row.Children.Add(text);
        row.Children.Add(slider);
        return slider;
    }

    /// <summary>
    /// A swatch that opens the colour dialog; the colour's alpha is kept, as the dialog has none.
    /// </summary>
    private Button MClr(Panel panel, string label, string settingName)
    {
        var field = SettingField(settingName);
        var row = MRow(panel, label);
        var swatch = MSmallButton(string.Empty);
        swatch.Width = 60;
        swatch.Tag = row;
        swatch.HorizontalAlignment = HorizontalAlignment.Left;
        // Unpacks a packed ARGB uint: 0x80FF0000 gives alpha 0x80, red 0xFF, green 0 and blue 0.
        void Show(uint argb) => swatch.Background = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // The field must be a uint for these unboxing casts.
        Show((uint)field.GetValue(settings)!);
        swatch.Click += (_, _) =>
        {
            uint current = (uint)field.GetValue(settings)!;
            // The alpha is forced to 0xFF for the dialog, so the colour shown is opaque.
            using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb((int)(current | 0xFF000000u)) };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            // Keeps the stored alpha and takes only RGB from the dialog: stored 0x80112233 and a
            // pick of 0xFF445566 give 0x80445566.
            uint chosen = (current & 0xFF000000u) | ((uint)dialog.Color.ToArgb() & 0x00FFFFFFu);
            ApplySetting(() => field.SetValue(settings, chosen));
            Show(chosen);
        };
        row.Children.Add(swatch);
        return swatch;
    }

    /// <summary>
    /// Writes an int field by name through ApplySetting, so the change is saved and rendered like
    /// any other.
    /// </summary>
    private void MSet(string settingName, int value)
    {
        var field = SettingField(settingName);
        ApplySetting(() => field.SetValue(settings, value));
    }

    /// <summary>
    /// The groups that tune a panel show while the panel is shown or its data is built.
    /// </summary>
    private void MBindVisible(CheckBox display, CheckBox overlay, StackPanel first, StackPanel second)
    {
        // first and second must be content panels from MGroup, since their Tag holds the Expander
        // to hide.
        void Update()
        {
            var visibility = display.IsChecked == true || overlay.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ((UIElement)first.Tag).Visibility = visibility;
            ((UIElement)second.Tag).Visibility = visibility;
        }
        display.Checked += (_, _) => Update();
        display.Unchecked += (_, _) => Update();
        overlay.Checked += (_, _) => Update();
        overlay.Unchecked += (_, _) => Update();
        // Runs once at build so the groups start in the state the two boxes show.
        Update();
    }

    private ComboBox MProjectedSceneCombo(Panel panel, string label)
    {
        var row = MRow(panel, label);
        var combo = new ComboBox { MinHeight = 24, Tag = row };
        ApplyDarkComboBox(combo);
        combo.Items.Add("2D chart");
        combo.Items.Add("3D chart");
        // Index 1 is the 3D chart and index 0 the 2D chart.
        combo.SelectedIndex = settings.ProjectedSceneEnabled ? 1 : 0;
        // SetChartSurface ignores a choice that matches the current surface.
        combo.SelectionChanged += (_, _) => SetChartSurface(combo.SelectedIndex == 1);
        row.Children.Add(combo);
        return combo;
    }

    /// <summary>
    /// Applies a palette preset's bid and ask colours to the BBO, the trade bubbles and the DOM
    /// histograms.
    /// </summary>
    private ComboBox MVisualPresetCombo(Panel panel, string label)
    {
        var row = MRow(panel, label);
        var combo = new ComboBox { MinHeight = 24, Tag = row };
        ApplyDarkComboBox(combo);
        combo.Items.Add(new ComboBoxItem { Content = HeatmapPalettePreset.Default.Name, Tag = HeatmapPalettePreset.Default });
        // No item is selected at build, so nothing is applied until the user picks the preset.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ComboBoxItem { Tag: HeatmapPalettePreset preset })
                ApplySetting(() => HeatmapPalettePreset.Apply(settings, preset));
        };
        row.Children.Add(combo);
        return combo;
    }

    private Button MSmallButton(string label) => new Button
    {
        Content = label,
        MinHeight = 26,
        Padding = new Thickness(10, 3, 10, 3),
        Background = BrasaZoTheme.Brush("ButtonBackgroundBrush"),
        Foreground = BrasaZoTheme.Brush("PrimaryTextBrush"),
        BorderBrush = BrasaZoTheme.Brush("ControlBorderBrush"),
    };

    private void ApplyDarkComboBox(ComboBox combo)
    {
        // Only background and border are themed; the rest of the box keeps its default look.
        combo.Background = BrasaZoTheme.Brush("ButtonBackgroundBrush");
        combo.BorderBrush = BrasaZoTheme.Brush("ControlBorderBrush");
    }
}
