/*
 * Builds the settings pages for the chart, DOM, aggregated DOM, volume profile, rendering, data,
 * account, diagnostics and help views. It also keeps the category list, its search filter and the
 * visible page in step. Each Build method reads the shared settings object when it runs, so a
 * page's rows reflect the 2D or 3D profile active at that moment. The finished pages are kept in
 * settingsCategoryViews and swapped into SettingsStack when the list selection changes.
 * selectedSettingsCategory remembers the last choice across filtering, selection and rebuilds.
 * OnResetSettings restores defaults, throws the cached pages away and rebuilds them so the
 * controls show the restored values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfClipboard = System.Windows.Clipboard;
using WpfCursors = System.Windows.Input.Cursors;

namespace BrasaZo;

public partial class MainWindow
{
    private UIElement BuildChartSettingsCategory()
    {
        // A null settings object is treated as the 2D profile, so only the 2D rows are built.
        bool is3DSettings = settings != null && settings.ProjectedSceneEnabled;
        var root = MP();
        SettingsStatusRow(root, "Active settings profile", is3DSettings ? "3D chart" : "2D chart");
        // The group title reuses ChartDockWindowId, the same value used as this page's category
        // key in SelectSettingsCategory and SettingsCategorySearchText.
        var p = MGroup(root, ChartDockWindowId);
        MProjectedSceneCombo(p, "Surface");
        // The options appear in array order; the same ten tick labels are repeated for the Agg DOM
        // and session profile price scales.
        MCo(p,"Price scale","PriceScaleModeIndex",new[]{"1 tick","2 ticks","4 ticks","8 ticks","12 ticks","16 ticks","24 ticks","32 ticks","48 ticks","64 ticks"});
        MCh(p,"Price auto-fit","PriceAutoFitEnabled");
        MCh(p,"Show price scale","ShowPriceScale");
        MCh(p,"Show time scale","ShowTimeScale");
        MCh(p,"Show grid","ShowGrid");
        MSl(p,"Price gutter width","PriceAxisWidthDip",48,140,"0");
        MSl(p,"Grid opacity","ChartGridOpacity",0,1,"0.00");
        var polish = MGroup(root, "Visual polish");
        // The note is chosen once, at build time, from is3DSettings; a profile switch only changes
        // it when the page is built again.
        polish.Children.Add(new TextBlock
        {
            Text = is3DSettings ? "These visual settings are saved only for the 3D chart profile." : "These visual settings are saved only for the 2D chart profile.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,0,0,7)
        });
        MVisualPresetCombo(polish, "Preset");
        MSl(polish,"Axis labels","ChartAxisLabelFontSizeDip",8,18,"0.0");
        MSl(polish,"Panel titles","ChartPanelTitleFontSizeDip",10,20,"0.0");
        MSl(polish,"Grid line px","ChartGridThicknessDip",0.5,3,"0.0");
        MSl(polish,"Frame line px","ChartFrameThicknessDip",0.75,3,"0.0");
        // ChartHoverTooltipEnabled and ChartTooltipFontSizeDip are named again under Cursor, so
        // two controls on this page name the same setting.
        MCh(polish,"Hover tooltip","ChartHoverTooltipEnabled");
        MSl(polish,"Tooltip text","ChartTooltipFontSizeDip",9,18,"0.0");
        MSl(polish,"Tooltip opacity","ChartTooltipOpacity",0,1,"0.00");
        var heatmapGroup = MGroup(root, "Heatmap");
        MCh(heatmapGroup,"Heatmap visible","HeatmapOverlayEnabled");
        MCh(heatmapGroup,"Normalize depth","HeatmapDomDepthNormalizationEnabled");
        MSl(heatmapGroup,"Normalization ceiling","HeatmapDomDepthNormalizationCeilingUnits",1,500,"0");
        // Depth height and distance fade only exist on the 3D profile page, so they are not built
        // for 2D.
        if (is3DSettings)
        {
            MSl(heatmapGroup,"3D depth height","HeatmapDepthHeightDipPerUnit",0.0001,5,"0.0000");
            MCh(heatmapGroup,"3D distance fade","HeatmapShaderDistanceFadeEnabled");
        }
        var marketOverlays = MGroup(root, "Market overlays");
        MCh(marketOverlays,"BBO visible","BboOverlayEnabled");
        MCh(marketOverlays,"BBO lines","BboLinesVisible");
        MCh(marketOverlays,"BBO markers","BboMarkersVisible");
        MCh(marketOverlays,"Trade markers visible","TradeBubbleOverlayEnabled");
        // The 3D profile sizes markers by height with a maximum of 500, while the 2D branch sizes
        // bubbles with a maximum of 160 and adds a percentage scale.
        if (is3DSettings)
        {
            MSl(marketOverlays,"Minimum 3D marker size","TradeMarkerMinHeightDip",1,80,"0.0");
            MSl(marketOverlays,"Maximum 3D marker size","TradeMarkerMaxHeightDip",4,500,"0.0");
        }
        else
        {
            MSl(marketOverlays,"Minimum 2D bubble size","TradeBubbleMinSizeDip",1,80,"0.0");
            MSl(marketOverlays,"Maximum 2D bubble size","TradeBubbleMaxSizeDip",4,160,"0.0");
            MSl(marketOverlays,"2D bubble scale %","TradeBubbleScalePercent",10,300,"0");
        }
        var cursor=MGroup(root, "Cursor", false);
        // Four cursor modes are offered, ending with Off.
        MCo(cursor,"Cursor mode","CursorModeIndex",new[]{"Lines","Flashing block","Lines + flashing block","Off"});
        MCh(cursor,"Flash highlighted block","CursorBlockFlashEnabled");
        MSl(cursor,"Flash render interval ms","CursorBlockFlashRenderIntervalMs",50,500,"0");
        MSl(cursor,"Flash speed","CursorBlockFlashHz",0.25,8,"0.00");
        MSl(cursor,"Block highlight max","CursorBlockHighlightStrength",0,1,"0.00");
        MSl(cursor,"Block highlight min","CursorBlockFlashMinStrength",0,1,"0.00");
        MSl(cursor,"Crosshair opacity","CursorOpacity",0,1,"0.00");
        MSl(cursor,"Label size","CursorLabelFontSizeDip",8,24,"0.0");
        MCh(cursor,"Hover tooltip","ChartHoverTooltipEnabled");
        MSl(cursor,"Tooltip text","ChartTooltipFontSizeDip",9,18,"0.0");
        MClr(cursor,"Crosshair color","CursorColorRgba");
        MClr(cursor,"Tooltip bg","ChartTooltipBackgroundColorRgba");
        MClr(cursor,"Tooltip border","ChartTooltipBorderColorRgba");
        MClr(cursor,"Tooltip text","ChartTooltipTextColorRgba");
        return root;
    }

    /// <summary>
    /// Builds the current DOM page, where one checkbox shows the docked DOM window and the other
    /// rows edit the DOM histogram settings.
    /// </summary>
    private UIElement BuildDomSettingsCategory()
    {
        var root = MP();
        bool is3DSettings = settings != null && settings.ProjectedSceneEnabled;
        SettingsStatusRow(root, "Settings profile", is3DSettings ? "3D chart" : "2D chart");
        SettingsStatusRow(root, "Mode", "Chart visible depth");
        var p=MGroup(root, "DOM window");
        // The checkbox reads its state from a getter and writes through SetDockedWindowVisible
        // rather than naming a settings member; a null settings object reads as unchecked.
        var display = MActionCheck(p, "Show DOM window", 
            () => settings != null && settings.DockedDomWindowVisible,
            v => SetDockedWindowVisible(DockedPricePanelKind.CurrentDom, v));
        var overlay=MCh(p,"Build current DOM data","HistogramOverlayEnabled");
        var intensity=MGroup(root, "Depth intensity");
        MCh(intensity,"Normalize depth","CurrentDomDepthNormalizationEnabled");
        MSl(intensity,"Normalization ceiling","CurrentDomDepthNormalizationCeilingUnits",1,500,"0");
        var labels=MGroup(root, "Labels and color");
        MCh(labels,"DOM label","HistogramShowDomLabel");
        MCh(labels,"Value labels","HistogramShowValueLabels");
        MCo(labels,"Color","HistogramColorModeIndex",new[]{"Bid/Ask","Mono"});
        MSl(labels,"Opacity","HistogramOpacity",0,1,"0.00");
        MClr(labels,"Bid color","HistogramBidColorRgba");
        MClr(labels,"Ask color","HistogramAskColorRgba");
        // Called last because it takes the display and overlay checkboxes and both groups, which
        // must already exist.
        MBindVisible(display, overlay, intensity, labels);
        return root;
    }
    /// <summary>
    /// Mirrors the DOM page for the aggregated DOM, adding its own price scale and omitting the DOM
    /// label option.
    /// </summary>
    private UIElement BuildAggregatedDomSettingsCategory()
    {
        var root = MP();
        bool is3DSettings = settings != null && settings.ProjectedSceneEnabled;
        SettingsStatusRow(root, "Settings profile", is3DSettings ? "3D chart" : "2D chart");
        SettingsStatusRow(root, "Mode", "Market-centered depth");
        var p=MGroup(root, "Aggregated DOM window");
        // The getter also requires the AggDom license feature, so the box shows unchecked without
        // that license even if the docked window flag is true.
        var display = MActionCheck(p, "Show Agg DOM window", 
            () => licenseService.CanUse(LicenseFeature.AggDom)
                && settings != null
                && settings.DockedAggregatedDomWindowVisible,
            v => SetDockedWindowVisible(DockedPricePanelKind.AggregatedDom, v));
        var overlay=MCh(p,"Build aggregated DOM data","HistogramAggregatedOverlayEnabled");
        MCo(p,"Price scale","AggregatedDomPriceScaleModeIndex",new[]{"1 tick","2 ticks","4 ticks","8 ticks","12 ticks","16 ticks","24 ticks","32 ticks","48 ticks","64 ticks"});
        var intensity=MGroup(root, "Depth intensity");
        MCh(intensity,"Normalize depth","AggregatedDomDepthNormalizationEnabled");
        MSl(intensity,"Normalization ceiling","AggregatedDomDepthNormalizationCeilingUnits",1,500,"0");
        var labels=MGroup(root, "Labels and color");
        MCh(labels,"Value labels","AggregatedHistogramShowValueLabels");
        MCo(labels,"Color","AggregatedHistogramColorModeIndex",new[]{"Bid/Ask","Mono"});
        MSl(labels,"Opacity","AggregatedHistogramOpacity",0,1,"0.00");
        MClr(labels,"Bid color","AggregatedHistogramBidColorRgba");
        MClr(labels,"Ask color","AggregatedHistogramAskColorRgba");
        MBindVisible(display, overlay, intensity, labels);
        return root;
    }

    /// <summary>
    /// Builds two groups of matching shape, one for the visible profile and one for the session
    /// profile; only the session profile adds a lookback and a price scale.
    /// </summary>
    private UIElement BuildVolumeProfileSettingsCategory()
    {
        var root = MP();
        bool is3DSettings = settings != null && settings.ProjectedSceneEnabled;
        SettingsStatusRow(root, "Settings profile", is3DSettings ? "3D chart" : "2D chart");
        var visibleGroup=MGroup(root, "Visible volume profile");
        MActionCheck(visibleGroup, "Show Visible VP window", () => settings != null && settings.DockedVisibleVpWindowVisible, v => SetDockedWindowVisible(DockedPricePanelKind.VisibleVolumeProfile, v));
        MCh(visibleGroup,"Build visible profile data","VisibleVolumeProfileEnabled");
        MCo(visibleGroup,"Mode","VisibleVolumeProfileModeIndex",new[]{"Total","Buy/Sell","Bid/Ask","Delta","Split"});
        MSl(visibleGroup,"Opacity","VisibleVolumeProfileOpacity",0,1,"0.00");
        MSl(visibleGroup,"Value area %","VisibleVolumeProfileValueAreaPercent",50,95,"0");
        MCh(visibleGroup,"Show POC","VisibleVolumeProfileShowPoc");
        MCh(visibleGroup,"Show VAH/VAL","VisibleVolumeProfileShowValueArea");
        var sessionGroup=MGroup(root, "Session volume profile");
        MActionCheck(sessionGroup, "Show Session VP window", () => settings != null && settings.DockedSessionVpWindowVisible, v => SetDockedWindowVisible(DockedPricePanelKind.SessionVolumeProfile, v));
        MCh(sessionGroup,"Build session profile data","SessionVolumeProfileEnabled");
        // The slider runs from 0 to 1440 minutes, which is 24 hours; the label states that 0 means
        // the full session.
        MSl(sessionGroup,"Lookback min (0 full)","SessionVolumeProfileLookbackMinutes",0,1440,"0");
        MCo(sessionGroup,"Price scale","SessionVolumeProfilePriceScaleModeIndex",new[]{"1 tick","2 ticks","4 ticks","8 ticks","12 ticks","16 ticks","24 ticks","32 ticks","48 ticks","64 ticks"});
        MCo(sessionGroup,"Mode","SessionVolumeProfileModeIndex",new[]{"Total","Buy/Sell","Bid/Ask","Delta","Split"});
        MSl(sessionGroup,"Opacity","SessionVolumeProfileOpacity",0,1,"0.00");
        MSl(sessionGroup,"Value area %","SessionVolumeProfileValueAreaPercent",50,95,"0");
        MCh(sessionGroup,"Show POC","SessionVolumeProfileShowPoc");
        MCh(sessionGroup,"Show VAH/VAL","SessionVolumeProfileShowValueArea");
        return root;
    }
    /// <summary>
    /// Builds the surface, quality, frame rate and row gap controls, plus camera and lighting
    /// groups for the 3D profile only.
    /// </summary>
    private UIElement BuildRenderingSettingsCategory()
    {
        bool is3DSettings = settings != null && settings.ProjectedSceneEnabled;
        var root = MP();
        SettingsStatusRow(root, "Active settings profile", is3DSettings ? "3D chart" : "2D chart");
        // Renderer readiness is read once while the page is built; for example, a ready renderer
        // shows "Active, " followed by RenderVersion, and a missing or unready one shows
        // "Unavailable".
        SettingsStatusRow(root, "Hardware acceleration",
            RenderHost != null && RenderHost.IsRendererReady ? "Active, " + RenderHost.RenderVersion : "Unavailable");
        var view = MGroup(root, "Rendering");
        MProjectedSceneCombo(view, "Surface");
        MCo(view,"Quality","AntiAliasingModeIndex",new[]{"Performance","Overlay smooth","FXAA low","FXAA high"});
        SettingsFpsLimitRow(view);
        MCh(view,"Physical tick row gaps","TickRowGapsEnabled");
        MCh(view,"Gaps across DOM/VP","TickRowGapsPanelsEnabled");
        MSl(view,"Row gap px","TickRowGapDip",0,15,"0.0");
        // Camera and light controls only apply to the projected scene, so the 2D page has no such
        // groups.
        if (is3DSettings)
        {
            var camera = MGroup(root, "3D camera and projection");
            MCo(camera,"Lens","ProjectionLensModeIndex",new[]{"Perspective","Orthographic","Hybrid","Isometric"});
            MSl(camera,"Camera yaw","TradeExtrusionCameraYawDeg",-90,90,"0.0");
            MSl(camera,"Camera pitch","TradeExtrusionCameraPitchDeg",-85,85,"0.0");
            MSl(camera,"Camera distance","TradeExtrusionCameraDistanceDip",600,6000,"0");
            MSl(camera,"Camera scale","TradeExtrusionCameraScale",0.5,1.8,"0.00");
            MSl(camera,"Focal X","TradeExtrusionCameraFocalOffsetXDip",-2000,2000,"0");
            MSl(camera,"Focal Y","TradeExtrusionCameraFocalOffsetYDip",-2000,2000,"0");
            var lighting = MGroup(root, "3D scene light");
            MCh(lighting,"Enable scene lighting","SceneLightingEnabled");
            MSl(lighting,"Light yaw","SceneLightYawDeg",-180,180,"0");
            MSl(lighting,"Light pitch","SceneLightPitchDeg",-10,85,"0");
            MSl(lighting,"Ambient strength","SceneLightAmbientStrength",0.05,1.25,"0.00");
            MSl(lighting,"Directional strength","SceneLightDirectionalStrength",0,1.25,"0.00");
            MSl(lighting,"Rim strength","SceneLightRimStrength",0,1,"0.00");
        }
        return root;
    }
    /// <summary>
    /// The first two status rows are stored in fields so other code can change their text later;
    /// the strings given here are only the initial text.
    /// </summary>
    private UIElement BuildDataSettingsCategory()
    {
        var root = MP();
        settingsDataBridgeStatusValue = SettingsStatusRow(root, "Bridge status", "Disconnected");
        settingsDataInstrumentValue = SettingsStatusRow(root, "Instrument", "Not selected");
        SettingsStatusRow(root, "Reconnect behavior", "Automatic, single connection worker");
        SettingsStatusRow(root, "Replay / archive path", RawArchivePaths.Root);
        var group = MGroup(root, "Data actions");
        // RetryConnection takes no arguments, so the lambda discards the sender and event args.
        SettingsActionButton(group, "Retry Connection", (_,_) => RetryConnection());
        SettingsActionButton(group, "Open Archive", OnOpenArchive);
        return root;
    }
    /// <summary>
    /// Stores the six value rows in fields, then fills them with the current account state.
    /// </summary>
    private UIElement BuildAccountSettingsCategory()
    {
        var root = MP();
        settingsAccountEmailValue = SettingsStatusRow(root, "Email", "Not signed in");
        settingsAccountPlanValue = SettingsStatusRow(root, "Plan", "Not activated");
        settingsAccountStatusValue = SettingsStatusRow(root, "Status", "Not activated");
        settingsAccountRenewalValue = SettingsStatusRow(root, "Renewal", "Unavailable");
        settingsAccountDevicesValue = SettingsStatusRow(root, "Devices", "Unavailable");
        settingsAccountLiveAccessValue = SettingsStatusRow(root, "Live features", "Unavailable");
        var group = MGroup(root, "Account actions");
        SettingsActionButton(group, "Activate License", OnOpenAccount);
        SettingsActionButton(group, "Manage Subscription", OnManageSubscription);
        SettingsActionButton(group, "Deactivate This Device", OnDeactivateLicense);
        // Called after all six fields point at this page's rows.
        RefreshAccountSettingsValues();
        return root;
    }
    /// <summary>
    /// Builds the help popup. Most of its actions close helpPopup before acting, while the export
    /// and update handlers are attached directly.
    /// </summary>
    private UIElement BuildHelpMenu()
    {
        var root = MP();
        var support = MGroup(root, "Support");
        SettingsActionButton(support, "Export Diagnostics Package", OnExportDiagnosticsPackage);
        SettingsActionButton(support, "Copy Support Summary", (_,_) => { ClosePopup(helpPopup); CopySupportSummary(); });
        SettingsActionButton(support, "Open Log Folder", (_,_) => { ClosePopup(helpPopup); OpenDiagnosticsFolder(); });
        var product = MGroup(root, "Product");
        SettingsActionButton(product, "Check for Updates", OnCheckForUpdates);
        SettingsActionButton(product, "About BrasaZo", (s,e) => { ClosePopup(helpPopup); OnOpenAbout(s,e); });
        return root;
    }
    /// <summary>
    /// Shows connection and renderer status rows kept in fields, the log paths, the two logging
    /// switches and the diagnostic actions.
    /// </summary>
    private UIElement BuildDiagnosticsSettingsCategory()
    {
        var root = MP();
        settingsDiagnosticsConnectionValue = SettingsStatusRow(root, "Connection", "Disconnected");
        settingsDiagnosticsRendererValue = SettingsStatusRow(root, "Renderer", "Unavailable");
        SettingsStatusRow(root, "Log folder", StandaloneAppPaths.LogsDirectory);
        var diagnosticsGroup = MGroup(root, "Logging");
        MCh(diagnosticsGroup, "Enable diagnostics logging", "DiagnosticsLoggingEnabled");
        MCh(diagnosticsGroup, "Soak Diagnostics", "PreviewSoakDiagnosticsEnabled");
        // These rows are added to root after the Logging group, so they appear below it.
        SettingsStatusRow(root, "Runtime diagnostics log", ProductDiagnostics.RuntimeDiagnosticsLogPath);
        SettingsStatusRow(root, "Soak diagnostics log", PreviewSoakDiagnostics.LogPath);
        var group = MGroup(root, "Diagnostics actions");
        SettingsActionButton(group, "Export Diagnostics Package", OnExportDiagnosticsPackage);
        SettingsActionButton(group, "Open Log Folder", (_,_) => OpenDiagnosticsFolder());
        SettingsActionButton(group, "Copy Support Summary", (_,_) => CopySupportSummary());
        SettingsActionButton(group, "Copy System Report", (_,_) => CopyErrorReport());
        return root;
    }

    /// <summary>
    /// Adds a two-column row with a fixed 148 DIP label column and a star-sized value column. It
    /// returns the value TextBlock so callers can keep it and update the text. A null value is
    /// shown as empty text.
    /// </summary>
    private TextBlock SettingsStatusRow(Panel panel, string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8), MinHeight = ChartWindowHeaderHeight };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(148) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var labelText = new TextBlock
        {
            Text = label,
            Foreground = BrasaZoTheme.Brush("SecondaryTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        var valueText = new TextBlock
        {
            Text = value ?? string.Empty,
            Foreground = BrasaZoTheme.Brush("PrimaryTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(valueText);
        panel.Children.Add(grid);
        return valueText;
    }

    /// <summary>
    /// A null action is allowed; the button is still added but has no Click handler.
    /// </summary>
    private Button SettingsActionButton(Panel panel, string label, RoutedEventHandler action)
    {
        var button = MSmallButton(label);
        // The right and bottom margins space buttons that sit next to each other or wrap.
        button.Margin = new Thickness(0, 0, 8, 8);
        if (action is not null) button.Click += action;
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Maps the stored minimum frame interval in milliseconds to a fixed list of FPS choices and
    /// writes the choice back as an interval. It reads settings without a null check, so settings
    /// must be set before this runs.
    /// </summary>
    private void SettingsFpsLimitRow(Panel panel)
    {
        var row = new DockPanel { MinHeight = ChartWindowHeaderHeight, Margin = new Thickness(0, 0, 0, 4) };
        row.Children.Add(new TextBlock
        {
            Text = "Live data FPS",
            Foreground = BrasaZoTheme.Brush("PrimaryTextBrush"),
            Width = 88,
            VerticalAlignment = VerticalAlignment.Center
        });
        int[] choices = { 2, 5, 10, 15, 20 };
        var combo = new ComboBox { Width = 160, MinHeight = 24 };
        ApplyDarkComboBox(combo);
        // The stored interval is raised to at least NormalRenderMinIntervalMs, converted to FPS
        // and clamped to 2..20. For example, 66 ms gives 1000/66 = 15.15, which rounds to 15; 1000
        // ms gives 1, which clamps to 2.
        int currentFps = Math.Max(2, Math.Min(20,
            (int)Math.Round(1000.0
                / Math.Max(NormalRenderMinIntervalMs,
                    settings.LiveFrameAvailableMinIntervalMs))));
        int selected = 0;
        for (int i = 0; i < choices.Length; i++)
        {
            combo.Items.Add(new ComboBoxItem { Content = choices[i] + " FPS", Tag = choices[i] });
            // Picks the nearest choice, and the strict comparison keeps the earlier one on a tie.
            // For example, 12 FPS is 2 from 10 and 3 from 15, so 10 is selected; 7 FPS selects 5.
            if (Math.Abs(choices[i] - currentFps) < Math.Abs(choices[selected] - currentFps))
                selected = i;
        }
        // The selection is set before the handler is attached, so showing the current value does
        // not write a setting back.
        combo.SelectedIndex = selected;
        combo.SelectionChanged += (_, _) =>
        {
            // The choice is stored as a rounded interval: 15 FPS becomes 1000/15 = 66.67, which
            // rounds to 67 ms; 20 becomes 50 ms and 2 becomes 500 ms.
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is int fps)
                MSet("LiveFrameAvailableMinIntervalMs", (int)Math.Round(1000.0 / fps));
        };
        row.Children.Add(combo);
        panel.Children.Add(row);
    }

    /// <summary>
    /// Refills the category list with the categories whose search text contains the query, ignoring
    /// case. It then selects the previously chosen category if it survived the filter, and
    /// otherwise the first one.
    /// </summary>
    private void PopulateSettingsCategories(string query)
    {
        if (SettingsCategoryList is null) return;
        string normalized = (query ?? string.Empty).Trim();
        // Copied before the list changes, because setting SelectedIndex below raises
        // OnSettingsCategoryChanged, which overwrites selectedSettingsCategory.
        string preferred = selectedSettingsCategory;
        SettingsCategoryList.Items.Clear();
        foreach (string category in SettingsCategories)
        {
            // An empty or whitespace query keeps every category.
            if (normalized.Length == 0
                || SettingsCategorySearchText(category).IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0)
                SettingsCategoryList.Items.Add(category);
        }
        // When nothing matches, the list is left empty with no selection and the page already on
        // screen stays.
        if (SettingsCategoryList.Items.Count == 0) return;
        // Falls back to the first remaining category when the preferred one was filtered out.
        int match = 0;
        for (int i = 0; i < SettingsCategoryList.Items.Count; i++)
            if (string.Equals(SettingsCategoryList.Items[i] as string, preferred, StringComparison.Ordinal))
            {
                match = i;
                break;
            }
        SettingsCategoryList.SelectedIndex = match;
    }

    /// <summary>
    /// Returns the keywords searched for each category. For example, "vp" matches Volume Profile
    /// and "fps" matches Rendering. Any category not named here, including Diagnostics, falls
    /// through to the last string.
    /// </summary>
    private static string SettingsCategorySearchText(string category)
    {
        if (category == ChartDockWindowId)
            return "Chart price time heatmap intensity smoothing bubble marker BBO crosshair grid";
        if (category == "DOM") return "DOM current chart visible depth labels color";
        if (category == "Agg DOM") return "Agg DOM aggregated full available depth scale ticks row";
        if (category == "Volume Profile") return "Volume Profile visible session VP POC value area";
        if (category == "Rendering") return "Rendering quality FPS smoothing hardware acceleration camera projection";
        if (category == "Data") return "Data bridge status instrument replay archive reconnect";
        if (category == "Layout") return "Layout preset windows panels save reset default";
        if (category == "Account") return "Account license subscription activate plan";
        return "Diagnostics logging export package logs system report";
    }

    /// <summary>
    /// Ignores the null selection that clearing the list produces, and any category without a built
    /// page. Otherwise it replaces the single page in SettingsStack with the cached view and
    /// scrolls back to the top.
    /// </summary>
    private void OnSettingsCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        string category = SettingsCategoryList?.SelectedItem as string;
        if (string.IsNullOrEmpty(category) || !settingsCategoryViews.ContainsKey(category)) return;
        selectedSettingsCategory = category;
        SettingsStack.Children.Clear();
        SettingsStack.Children.Add(settingsCategoryViews[category]);
        if (SettingsCategoryTitle is not null) SettingsCategoryTitle.Text = category;
        if (SettingsContentScroll is not null) SettingsContentScroll.ScrollToTop();
    }

    /// <summary>
    /// Selects a category by name, using the chart category when the name is empty or has no built
    /// page. If the search filter has hidden the category, it clears the search and tries once
    /// more.
    /// </summary>
    private void SelectSettingsCategory(string category)
    {
        if (string.IsNullOrEmpty(category) || !settingsCategoryViews.ContainsKey(category))
            category = ChartDockWindowId;
        selectedSettingsCategory = category;
        // The choice is remembered even before the list exists, so a later
        // PopulateSettingsCategories can restore it.
        if (SettingsCategoryList is null) return;
        for (int i = 0; i < SettingsCategoryList.Items.Count; i++)
            if (string.Equals(SettingsCategoryList.Items[i] as string, category, StringComparison.Ordinal))
            {
                SettingsCategoryList.SelectedIndex = i;
                return;
            }
        if (SettingsSearchBox is not null && SettingsSearchBox.Text.Length > 0)
        {
            // Setting Text raises OnSettingsSearchChanged, which only refilters once
            // settingsUiBuilt is true; the explicit call below refills the list either way.
            SettingsSearchBox.Text = string.Empty;
            PopulateSettingsCategories(null);
            // Cannot recurse further: the search text is now empty, so a second miss skips this
            // branch.
            SelectSettingsCategory(category);
        }
    }

    /// <summary>
    /// Shows the clear button only while there is search text, and refilters only after the
    /// settings pages have been built.
    /// </summary>
    private void OnSettingsSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (SettingsSearchClearButton is not null)
            SettingsSearchClearButton.Visibility = SettingsSearchBox is not null
                && SettingsSearchBox.Text.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (settingsUiBuilt)
            PopulateSettingsCategories(SettingsSearchBox is null ? null : SettingsSearchBox.Text);
    }

    private void OnClearSettingsSearch(object sender, RoutedEventArgs e)
    {
        if (SettingsSearchBox is not null)
        {
            // Clearing raises the text change handler, which refilters the list; focus returns to
            // the box so typing can continue.
            SettingsSearchBox.Clear();
            SettingsSearchBox.Focus();
        }
    }

    /// <summary>
    /// Asks for confirmation, then copies every field of a fresh OverlaySettings over the current
    /// settings, except layout fields. It then reapplies the side effects of the new values,
    /// rebuilds the pages, saves and redraws.
    /// </summary>
    private void OnResetSettings(object sender, RoutedEventArgs e)
    {
        if (settings == null) return;
        if (System.Windows.MessageBox.Show(this,
            "Restore all product settings to their defaults? Your saved workspace layout will be kept.",
            "Restore BrasaZo Settings", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Saved first because the field loop overwrites it with the default, and the reset is
        // meant to keep the current 2D or 3D mode.
        bool keepProjectedSceneMode = settings.ProjectedSceneEnabled;
        var defaults = new OverlaySettings();
        // Public and non-public instance fields are both copied. Reference-typed fields end up
        // pointing at the objects of the discarded defaults instance, which nothing else holds.
        foreach (System.Reflection.FieldInfo field in typeof(OverlaySettings).GetFields(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            // Layout fields are skipped, which is what keeps the workspace layout promised in the
            // dialog.
            if (StandaloneDockLayoutStore.IsLayoutFieldName(field.Name)) continue;
            field.SetValue(settings, field.GetValue(defaults));
        }
        settings.ProjectedSceneEnabled = keepProjectedSceneMode;
        // Runs after the field copy, so the per-mode profiles are reset against the restored
        // settings.
        chartModeSettingsProfiles.ResetAll(settings);
        // The logging services are reconfigured from the restored flags, since changing the fields
        // alone does not reach them.
        ProductDiagnostics.ConfigureRuntimeDiagnostics(settings.DiagnosticsLoggingEnabled);
        PreviewSoakDiagnostics.Configure(settings.PreviewSoakDiagnosticsEnabled);
        // Marked unbuilt and emptied so BuildSettingsUi creates fresh pages that read the restored
        // values; while the flag is false, search edits do not refilter.
        settingsUiBuilt = false;
        settingsCategoryViews.Clear();
        BuildSettingsUi();
        // Reselects the category remembered before the rebuild, or the chart page if it no longer
        // exists.
        SelectSettingsCategory(selectedSettingsCategory);
        UpdateToolbarToggles();
        UpdateDetachedPanels();
        liveBridge.InvalidateFrameCache();
        // Marked dirty before FlushSettingsSave is called, so the restored values count as a
        // pending save.
        settingsSaveDirty = true;
        FlushSettingsSave();
        RequestRender(RenderRequestReason.Settings);
    }
}
