/*
 * Builds the trade-marker settings panel in code and fills the table of settings category views.
 * BuildTradesMenu creates grouped rows, each tied to a settings key string. A single visibility
 * delegate, rerun on every relevant checkbox or combo change, then shows only the groups that fit
 * the current enable state, the 2D or 3D scene flag and the chosen marker shape. Smaller delegates
 * handle single dependent rows, and because they subscribe earlier they run before the shared
 * delegate on each change. BuildSettingsUi stores each category view under a string key, then
 * populates the list with the current search text, reselects the stored category and refreshes
 * status values, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;

namespace BrasaZo;

public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Returns the root panel of the trade-marker menu. Most groups are declared with an out
    /// parameter, which hands back the enclosing element; updateVisibility later shows or hides
    /// whole sections through it. Single rows are toggled by casting a control's Tag to UIElement
    /// and setting its Visibility, so each control passed to those casts must carry a UIElement in
    /// its Tag.
    /// </summary>
    private System.Windows.UIElement BuildTradesMenu()
    {
        // This is a snapshot taken once, at build time, and it drives the profile label and the
        // wording of the help text. updateVisibility rereads settings.ProjectedSceneEnabled on
        // every call instead. A null settings object counts as the 2D chart.
        bool projected = settings != null && settings.ProjectedSceneEnabled;
        System.Windows.Controls.StackPanel panel = MP();
        SettingsStatusRow(panel, "Settings profile", projected ? "3D chart" : "2D chart");
        System.Windows.Controls.StackPanel enable = MGroup(panel, "Enable", true);
        System.Windows.Controls.CheckBox on = MCh(enable, "Trade markers enabled", "TradeBubbleOverlayEnabled");
        System.Windows.FrameworkElement markerModeBlock;
        System.Windows.Controls.StackPanel markerMode = MGroup(panel, "3D marker mode", true, out markerModeBlock);
        // updateVisibility never touches markerModeBlock, so this group keeps the visibility it
        // gets here from the build-time snapshot. Only the combo row inside it is toggled later.
        markerModeBlock.Visibility = projected ? Visibility.Visible : Visibility.Collapsed;
        // The index order is load-bearing: 0 Off, 1 Cones, 2 Robots, 3 Rockets, 4 Number Badge.
        // updateVisibility compares SelectedIndex against 1 to 4 to pick the shape, colour and
        // settings groups, and treats 0 as no projected markers at all.
        System.Windows.Controls.ComboBox modeCombo = MCo(markerMode, "Projected marker", "TradeMarkerModeIndex", new string[5] { "Off", "Cones", "Robots", "Rockets", "Number Badge" });
        markerMode.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Use the chart title toggle in the menu bar to switch between flat 2D and 3D projected chart surfaces. This menu only controls trade marker visibility and marker style.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        System.Windows.FrameworkElement filterBlock;
        System.Windows.Controls.StackPanel filter = MGroup(panel, "Filtering & visibility", true, out filterBlock);
        MCo(filter, "Filter", "TradeBubbleFilterModeIndex", new string[4] { "All", "Buy", "Sell", "Neutral" });
        // A range of 0 to 4096 with format "0" gives whole-number counts. A value of 0 is allowed
        // by the slider.
        MSl(filter, "Max visible", "TradeBubbleMaxVisibleCount", 0.0, 4096.0, "0");
        MSl(filter, "Lower threshold", "TradeBubbleInclusionThreshold", 1.0, 100.0, "0");
        System.Windows.FrameworkElement normBlock;
        System.Windows.Controls.StackPanel norm = MGroup(panel, "Normalization", true, out normBlock);
        // Index 2 is "Fixed", the only mode in which the 2D fixed max slider below is shown.
        System.Windows.Controls.ComboBox normMode = MCo(norm, "2D bubble normalize", "TradeBubbleNormalizationModeIndex", new string[3] { "Visible", "Session", "Fixed" });
        System.Windows.Controls.Slider slider = MSl(norm, "2D fixed max", "TradeBubbleFixedMaxMetric", 1.0, 3000.0, "0");
        // The result is recomputed by updateVisibility later, which adds the flatVisible
        // condition. Both delegates subscribe to normMode.SelectionChanged, and this one
        // subscribes first. Handlers run in subscription order, so on each change
        // updateVisibility's result is the one that stays.
        System.Action updateNorm = delegate
        {
            ((System.Windows.UIElement)slider.Tag).Visibility = normMode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        };
        // This runs once right away so the slider row matches the stored selection before any
        // change event fires.
        updateNorm();
        normMode.SelectionChanged += delegate
        {
            updateNorm();
        };
        norm.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = (projected ? "3D marker normalization controls overall size. Shape proportions are controlled independently per marker type below." : "2D bubble normalization is independent from the saved 3D marker profile."),
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        // The indices are 0 Raw, 1 Visible auto, 2 Session auto and 3 Fixed max. updateMarkerNorm
        // and updateVisibility both read these numbers to show the percentile and fixed max rows.
        System.Windows.Controls.ComboBox markerNorm = MCo(norm, "3D marker normalize", "TradeMarkerNormalizationModeIndex", new string[4] { "Raw", "Visible auto", "Session auto", "Fixed max" });
        System.Windows.Controls.ComboBox markerPct = MCo(norm, "Session percentile", "TradeMarkerNormalizationPercentileIndex", new string[3] { "P95", "P99", "P99.5" });
        // The upper bound of 100000 lets a fixed maximum cover very large contract counts. Format
        // "0" keeps the value whole.
        System.Windows.Controls.Slider markerFixed = MSl(norm, "Fixed max contracts", "TradeMarkerFixedMaxContracts", 1.0, 100000.0, "0");
        System.Windows.Controls.ComboBox markerCurve = MCo(norm, "Curve", "TradeMarkerNormalizationCurveIndex", new string[3] { "Linear", "Square root", "Log" });
        // This delegate shows the fixed row only at index 3 and the percentile row only at index
        // 2. updateVisibility subscribes to the same event later and so runs afterwards. Its rule
        // shows the percentile row at index 1 or 2, and only while projected markers are visible,
        // so that rule sets the final state after each change.
        System.Action updateMarkerNorm = delegate
        {
            bool fixedEnabled = markerNorm.SelectedIndex == 3;
            bool sessionEnabled = markerNorm.SelectedIndex == 2;
            ((System.Windows.UIElement)markerFixed.Tag).Visibility = fixedEnabled ? Visibility.Visible : Visibility.Collapsed;
            ((System.Windows.UIElement)markerPct.Tag).Visibility = sessionEnabled ? Visibility.Visible : Visibility.Collapsed;
        };
        // This runs immediately so the initial row state follows the saved normalization mode.
        updateMarkerNorm();
        markerNorm.SelectionChanged += delegate
        {
            updateMarkerNorm();
        };
        System.Windows.FrameworkElement sizeBlock;
        System.Windows.Controls.StackPanel size = MGroup(panel, "Flat bubble sizing", true, out sizeBlock);
        MSl(size, "Bubble min size", "TradeBubbleMinSizeDip", 1.0, 80.0, "0.0");
        // The max size range starts at 4 while the min size range ends at 80. The two sliders
        // overlap, so these bounds alone do not keep min below max.
        MSl(size, "Bubble max size", "TradeBubbleMaxSizeDip", 4.0, 160.0, "0.0");
        MSl(size, "Bubble scale %", "TradeBubbleScalePercent", 10.0, 300.0, "0");
        MSl(size, "Outline thickness", "TradeBubbleOutlineThicknessDip", 0.0, 8.0, "0.0");
        System.Windows.FrameworkElement sharedSizeBlock;
        System.Windows.Controls.StackPanel sharedSize = MGroup(panel, "Marker size by contract", true, out sharedSizeBlock);
        sharedSize.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Raw mode uses contracts × overall scale per contract. Visible auto maps the largest visible marker to maximum overall size. Session auto uses the selected percentile/curve. X/Y/Z only control proportions.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        MSl(sharedSize, "Minimum overall size", "TradeMarkerMinHeightDip", 1.0, 80.0, "0.0");
        MSl(sharedSize, "Maximum overall size", "TradeMarkerMaxHeightDip", 4.0, 500.0, "0.0");
        // The minimum of 0.001 with format "0.000" shows three decimals, which allows fine
        // per-contract scaling. For example, 2000 contracts at 0.005 gives 10 in raw mode, as
        // described in the help text above.
        MSl(sharedSize, "Overall scale per contract", "TradeMarkerHeightDipPerContract", 0.001, 10.0, "0.000");
        System.Windows.FrameworkElement cosmeticBlock;
        System.Windows.Controls.StackPanel cosmetic = MGroup(panel, "Marker proportions", true, out cosmeticBlock);
        cosmetic.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Cone, robot, rocket, and number badge proportions are saved independently. Overall trade size still comes from normalization/contracts; these sliders only shape the selected mesh.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        System.Windows.FrameworkElement coneShapeBlock;
        // All four proportion groups sit inside cosmetic, so hiding cosmeticBlock hides every
        // shape group at once. Each shape group is also toggled by marker index.
        System.Windows.Controls.StackPanel coneShape = MGroup(cosmetic, "Cone proportions", true, out coneShapeBlock);
        // Each axis ranges from 0.05 to 5.0. The lower bound is above zero, so no axis can be
        // scaled flat.
        MSl(coneShape, "X proportion", "TradeConeProportionX", 0.05, 5.0, "0.00");
        MSl(coneShape, "Y proportion", "TradeConeProportionY", 0.05, 5.0, "0.00");
        MSl(coneShape, "Z proportion", "TradeConeProportionZ", 0.05, 5.0, "0.00");
        System.Windows.FrameworkElement robotShapeBlock;
        System.Windows.Controls.StackPanel robotShape = MGroup(cosmetic, "Robot proportions", true, out robotShapeBlock);
        MSl(robotShape, "X proportion", "TradeRobotProportionX", 0.05, 5.0, "0.00");
        MSl(robotShape, "Y proportion", "TradeRobotProportionY", 0.05, 5.0, "0.00");
        MSl(robotShape, "Z proportion", "TradeRobotProportionZ", 0.05, 5.0, "0.00");
        System.Windows.FrameworkElement rocketShapeBlock;
        System.Windows.Controls.StackPanel rocketShape = MGroup(cosmetic, "Rocket proportions", true, out rocketShapeBlock);
        MSl(rocketShape, "X proportion", "TradeRocketProportionX", 0.05, 5.0, "0.00");
        MSl(rocketShape, "Y proportion", "TradeRocketProportionY", 0.05, 5.0, "0.00");
        MSl(rocketShape, "Z proportion", "TradeRocketProportionZ", 0.05, 5.0, "0.00");
        System.Windows.FrameworkElement numberBadgeShapeBlock;
        System.Windows.Controls.StackPanel numberBadgeShape = MGroup(cosmetic, "Number Badge proportions", true, out numberBadgeShapeBlock);
        MSl(numberBadgeShape, "Width proportion", "TradeNumberBadgeProportionX", 0.05, 5.0, "0.00");
        MSl(numberBadgeShape, "Height proportion", "TradeNumberBadgeProportionY", 0.05, 5.0, "0.00");
        MSl(numberBadgeShape, "Depth proportion", "TradeNumberBadgeProportionZ", 0.05, 5.0, "0.00");
        System.Windows.FrameworkElement collisionBlock;
        System.Windows.Controls.StackPanel collision = MGroup(panel, "Collision / consolidation", true, out collisionBlock);
        System.Windows.Controls.ComboBox collisionMode = MCo(collision, "Mode", "TradeMarkerCollisionModeIndex", new string[2] { "Off", "Consolidate" });
        // This row is shown only when collisionMode is at index 1, "Consolidate", both in
        // updateCollision and in updateVisibility.
        System.Windows.Controls.Slider collisionRadius = MSl(collision, "Collision radius px", "TradeMarkerCollisionRadiusPx", 2.0, 80.0, "0");
        collision.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Consolidation runs after marker size, shape, dominance, and projection have already been resolved. Rendering and projected hit testing use the same final consolidated marker list.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        // This toggles the radius row on mode change. It subscribes before updateVisibility, which
        // reapplies the same index check combined with projectedVisible.
        System.Action updateCollision = delegate
        {
            ((System.Windows.UIElement)collisionRadius.Tag).Visibility = collisionMode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        };
        updateCollision();
        collisionMode.SelectionChanged += delegate
        {
            updateCollision();
        };
        System.Windows.FrameworkElement coneBlock;
        System.Windows.Controls.StackPanel cone = MGroup(panel, "Cone settings", true, out coneBlock);
        // A range of 8 to 64 with format "0" yields whole segment counts.
        MSl(cone, "Mesh segments", "TradeConeSegments", 8.0, 64.0, "0");
        MCh(cone, "Top disk", "TradeConeTopDiskEnabled");
        MCh(cone, "Silhouette outline", "TradeConeSilhouetteEnabled");
        MSl(cone, "Silhouette width", "TradeConeSilhouetteWidthDip", 0.0, 12.0, "0.0");
        MSl(cone, "Bucket-rate height scale", "TradeConeHeightExtensionDip", 0.0, 2.0, "0.00");
        cone.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Cones show directional impulse by orientation: ask/buy-dominant cones point up, sell/bid-dominant cones invert and point down, and balanced cones stay neutral-colored. Body size represents total volume; height extension represents the selected time bucket's volume per second.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        System.Windows.FrameworkElement robotBlock;
        System.Windows.Controls.StackPanel robot = MGroup(panel, "Robot settings", true, out robotBlock);
        MCh(robot, "Selected-only robots", "TradeRobotSelectedOnly");
        MSl(robot, "Bucket-rate height scale", "TradeRobotHeightExtensionDip", 0.0, 2.0, "0.00");
        System.Windows.FrameworkElement rocketBlock;
        System.Windows.Controls.StackPanel rocket = MGroup(panel, "Rocket settings", true, out rocketBlock);
        MCh(rocket, "Selected-only rockets", "TradeRocketSelectedOnly");
        MCh(rocket, "Additive thrust", "TradeRocketThrustEnabled");
        MSl(rocket, "Bucket-rate thrust scale", "TradeRocketThrustScale", 0.25, 3.0, "0.00");
        MCh(rocket, "Sonic rings", "TradeRocketSonicRingsEnabled");
        // A range of 1 to 6 with format "0" gives whole ring counts.
        MSl(rocket, "Maximum sonic rings", "TradeRocketMaxSonicRings", 1.0, 6.0, "0");
        // The help formula works out as follows: 500 contracts in a 250 ms bucket gives 500 × 1000
        // / 250 = 2000 per second. The fastest visible bucket sets the top of the square-root
        // scale.
        rocket.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Marker body size represents total volume in the selected time-ms bucket. Cone, robot, rocket-thrust, and Number Badge extensions represent that bucket's volume per second (volume x 1000 / selected bucket ms), square-root scaled relative to the fastest visible bucket.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        System.Windows.FrameworkElement numberBadgeBlock;
        System.Windows.Controls.StackPanel numberBadge = MGroup(panel, "Number Badge", true, out numberBadgeBlock);
        MCo(numberBadge, "Number display", "TradeNumberBadgeDisplayModeIndex", new string[3] { "Bid / Ask", "Total", "Delta" });
        MCo(numberBadge, "Number format", "TradeNumberBadgeValueFormatIndex", new string[2] { "Raw", "Compact" });
        MCo(numberBadge, "Number LOD", "TradeNumberBadgeLodModeIndex", new string[2] { "Off", "Auto" });
        MSl(numberBadge, "Text scale", "TradeNumberBadgeTextScale", 0.4, 2.0, "0.00");
        MSl(numberBadge, "Backing opacity", "TradeNumberBadgeBadgeOpacity", 0.0, 1.0, "0.00");
        MSl(numberBadge, "Frame thickness", "TradeNumberBadgeFrameThickness", 0.25, 4.0, "0.00");
        MSl(numberBadge, "Imbalance corner threshold", "TradeNumberBadgeCornerThreshold", 0.0, 1.0, "0.00");
        MSl(numberBadge, "Bucket-rate height scale", "TradeNumberBadgeHeightExtensionDip", 0.0, 2.0, "0.00");
        numberBadge.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Frame styling is intentionally minimal: thickness is a slider, and frame/outline opacity is taken once from the Frame / outline color picker alpha. Bevel, contour, and silhouette styling remain fixed by the renderer.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        System.Windows.FrameworkElement colorBlock;
        // The flat colour group sits directly under the root panel and is shown only in 2D by
        // updateVisibility.
        System.Windows.Controls.StackPanel color = MGroup(panel, "Flat bubble colors", false, out colorBlock);
        MClr(color, "Buy / ask trade", "TradeBubbleBuyColorRgba");
        MClr(color, "Sell / bid trade", "TradeBubbleSellColorRgba");
        MClr(color, "Outline/accent", "TradeBubbleOutlineColorRgba");
        color.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "These colors apply only to flat 2D trade bubbles. Projected 3D marker colors are saved independently per marker shape below.",
            Foreground = BrasaZoTheme.Brush("MutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 7.0)
        });
        System.Windows.FrameworkElement markerColorBlock;
        // The four per-shape colour groups are nested inside this group. Each shape group needs
        // both this block and its own marker index check to be visible.
        System.Windows.Controls.StackPanel markerColor = MGroup(panel, "3D marker colors", false, out markerColorBlock);
        System.Windows.FrameworkElement coneColorBlock;
        System.Windows.Controls.StackPanel coneColor = MGroup(markerColor, "Cone colors", true, out coneColorBlock);
        MClr(coneColor, "Buy / ask cone", "TradeConeBuyColorRgba");
        MClr(coneColor, "Sell / bid cone", "TradeConeSellColorRgba");
        MClr(coneColor, "Cone outline/accent", "TradeConeOutlineColorRgba");
        MClr(coneColor, "Contour contrast color", "TradeConeContrastOutlineColorRgba");
        // The strength sliders run from 0 to 1 with two decimals.
        MSl(coneColor, "Contour contrast", "TradeConeContrastOutlineStrength", 0.0, 1.0, "0.00");
        MClr(coneColor, "Silhouette outline color", "TradeConeSilhouetteOutlineColorRgba");
        MSl(coneColor, "Silhouette outline", "TradeConeSilhouetteOutlineStrength", 0.0, 1.0, "0.00");
        System.Windows.FrameworkElement robotColorBlock;
        System.Windows.Controls.StackPanel robotColor = MGroup(markerColor, "Robot colors", true, out robotColorBlock);
        MClr(robotColor, "Buy / ask robot", "TradeRobotBuyColorRgba");
        MClr(robotColor, "Sell / bid robot", "TradeRobotSellColorRgba");
        MClr(robotColor, "Robot outline/accent", "TradeRobotOutlineColorRgba");
        MClr(robotColor, "Contour contrast color", "TradeRobotContrastOutlineColorRgba");
        MSl(robotColor, "Contour contrast", "TradeRobotContrastOutlineStrength", 0.0, 1.0, "0.00");
        MClr(robotColor, "Silhouette outline color", "TradeRobotSilhouetteOutlineColorRgba");
        MSl(robotColor, "Silhouette outline", "TradeRobotSilhouetteOutlineStrength", 0.0, 1.0, "0.00");
        System.Windows.FrameworkElement rocketColorBlock;
        System.Windows.Controls.StackPanel rocketColor = MGroup(markerColor, "Rocket colors", true, out rocketColorBlock);
        MClr(rocketColor, "Buy / ask rocket", "TradeRocketBuyColorRgba");
        MClr(rocketColor, "Sell / bid rocket", "TradeRocketSellColorRgba");
        MClr(rocketColor, "Rocket accent", "TradeRocketOutlineColorRgba");
        MClr(rocketColor, "Buy / ask thrust", "TradeRocketBuyThrustColorRgba");
        MClr(rocketColor, "Sell / bid thrust", "TradeRocketSellThrustColorRgba");
        MClr(rocketColor, "Contour contrast color", "TradeRocketContrastOutlineColorRgba");
        MSl(rocketColor, "Contour contrast", "TradeRocketContrastOutlineStrength", 0.0, 1.0, "0.00");
        MClr(rocketColor, "Silhouette outline color", "TradeRocketSilhouetteOutlineColorRgba");
        MSl(rocketColor, "Silhouette outline", "TradeRocketSilhouetteOutlineStrength", 0.0, 1.0, "0.00");
        System.Windows.FrameworkElement numberBadgeColorBlock;
        System.Windows.Controls.StackPanel numberBadgeColor = MGroup(markerColor, "Number Badge colors", true, out numberBadgeColorBlock);
        MClr(numberBadgeColor, "Buy / ask text", "TradeNumberBadgeBuyColorRgba");
        MClr(numberBadgeColor, "Sell / bid text", "TradeNumberBadgeSellColorRgba");
        MClr(numberBadgeColor, "Neutral frame", "TradeNumberBadgeNeutralColorRgba");
        MClr(numberBadgeColor, "Frame / outline", "TradeNumberBadgeContourColorRgba");
        // This is the single source of truth for section visibility, so every trigger control
        // calls it. Worked cases follow. Enabled in 2D gives flatVisible true: filter,
        // normalization, bubble sizing and flat colours show, and every 3D group hides. Enabled in
        // 3D with Off (index 0) shows only the marker mode combo row. Enabled in 3D with Rockets
        // (index 3) shows filter, normalization, shared size, proportions, collision, and the
        // rocket shape, settings and colour groups. Unchecked hides everything these lines
        // control.
        System.Action updateVisibility = delegate
        {
            // A null IsChecked, the indeterminate state, counts as disabled.
            bool enabled = on.IsChecked.GetValueOrDefault();
            // This is reread on each call rather than taken from the build-time snapshot. A null
            // settings object still counts as 2D.
            bool projectedScene = settings != null && settings.ProjectedSceneEnabled;
            int markerIndex = modeCombo.SelectedIndex;
            bool flatVisible = enabled && !projectedScene;
            // A projected scene with marker index 0 (Off) counts as nothing visible, so filter and
            // normalization also collapse.
            bool projectedVisible = enabled && projectedScene && markerIndex > 0;
            bool anyVisible = flatVisible || projectedVisible;
            ((System.Windows.UIElement)modeCombo.Tag).Visibility = (enabled && projectedScene) ? Visibility.Visible : Visibility.Collapsed;
            normBlock.Visibility = (anyVisible ? Visibility.Visible : Visibility.Collapsed);
            ((System.Windows.UIElement)normMode.Tag).Visibility = (flatVisible ? Visibility.Visible : Visibility.Collapsed);
            ((System.Windows.UIElement)slider.Tag).Visibility = ((flatVisible && normMode.SelectedIndex == 2) ? Visibility.Visible : Visibility.Collapsed);
            ((System.Windows.UIElement)markerNorm.Tag).Visibility = (projectedVisible ? Visibility.Visible : Visibility.Collapsed);
            ((System.Windows.UIElement)markerPct.Tag).Visibility = (projectedVisible && (markerNorm.SelectedIndex == 1 || markerNorm.SelectedIndex == 2) ? Visibility.Visible : Visibility.Collapsed);
            ((System.Windows.UIElement)markerFixed.Tag).Visibility = (projectedVisible && markerNorm.SelectedIndex == 3) ? Visibility.Visible : Visibility.Collapsed;
            ((System.Windows.UIElement)markerCurve.Tag).Visibility = (projectedVisible ? Visibility.Visible : Visibility.Collapsed);
            filterBlock.Visibility = (anyVisible ? Visibility.Visible : Visibility.Collapsed);
            colorBlock.Visibility = (flatVisible ? Visibility.Visible : Visibility.Collapsed);
            markerColorBlock.Visibility = (projectedVisible ? Visibility.Visible : Visibility.Collapsed);
            coneColorBlock.Visibility = (projectedVisible && markerIndex == 1) ? Visibility.Visible : Visibility.Collapsed;
            robotColorBlock.Visibility = (projectedVisible && markerIndex == 2) ? Visibility.Visible : Visibility.Collapsed;
            rocketColorBlock.Visibility = (projectedVisible && markerIndex == 3) ? Visibility.Visible : Visibility.Collapsed;
            numberBadgeColorBlock.Visibility = (projectedVisible && markerIndex == 4) ? Visibility.Visible : Visibility.Collapsed;
            sizeBlock.Visibility = (flatVisible ? Visibility.Visible : Visibility.Collapsed);
            // A chained assignment sets cosmeticBlock first, then gives sharedSizeBlock the same
            // value. Both show exactly when projected markers are visible.
            sharedSizeBlock.Visibility = (cosmeticBlock.Visibility = (projectedVisible ? Visibility.Visible : Visibility.Collapsed));
            collisionBlock.Visibility = (projectedVisible ? Visibility.Visible : Visibility.Collapsed);
            ((System.Windows.UIElement)collisionMode.Tag).Visibility = (projectedVisible ? Visibility.Visible : Visibility.Collapsed);
            ((System.Windows.UIElement)collisionRadius.Tag).Visibility = ((projectedVisible && collisionMode.SelectedIndex == 1) ? Visibility.Visible : Visibility.Collapsed);
            // The four shape blocks follow the same index mapping as the combo list, and at most
            // one of them is visible at a time.
            coneShapeBlock.Visibility = (projectedVisible && markerIndex == 1) ? Visibility.Visible : Visibility.Collapsed;
            robotShapeBlock.Visibility = (projectedVisible && markerIndex == 2) ? Visibility.Visible : Visibility.Collapsed;
            rocketShapeBlock.Visibility = (projectedVisible && markerIndex == 3) ? Visibility.Visible : Visibility.Collapsed;
            numberBadgeShapeBlock.Visibility = (projectedVisible && markerIndex == 4) ? Visibility.Visible : Visibility.Collapsed;
            // The per-shape settings groups use the same one-of-four mapping as the shape and
            // colour groups.
            coneBlock.Visibility = (projectedVisible && markerIndex == 1) ? Visibility.Visible : Visibility.Collapsed;
            robotBlock.Visibility = (projectedVisible && markerIndex == 2) ? Visibility.Visible : Visibility.Collapsed;
            rocketBlock.Visibility = (projectedVisible && markerIndex == 3) ? Visibility.Visible : Visibility.Collapsed;
            numberBadgeBlock.Visibility = (projectedVisible && markerIndex == 4) ? Visibility.Visible : Visibility.Collapsed;
        };
        // A CheckBox raises Checked and Unchecked as separate events, so both need handlers to
        // refresh on every toggle. Indeterminate is not subscribed.
        on.Checked += delegate
        {
            updateVisibility();
        };
        on.Unchecked += delegate
        {
            updateVisibility();
        };
        modeCombo.SelectionChanged += delegate
        {
            updateVisibility();
        };
        // This is subscribed after updateNorm, so this delegate's combined rule for the fixed
        // slider is applied last.
        normMode.SelectionChanged += delegate
        {
            updateVisibility();
        };
        // This is subscribed after updateMarkerNorm, so the percentile and fixed rows end up
        // following updateVisibility's rules.
        markerNorm.SelectionChanged += delegate
        {
            updateVisibility();
        };
        collisionMode.SelectionChanged += delegate
        {
            updateVisibility();
        };
        // This initial pass must come after every captured local is assigned. It brings the panel
        // to the saved state before any user change.
        updateVisibility();
        return panel;
    }

    /// <summary>
    /// Rebuilds the table of settings category views and restores list, selection and status from
    /// the current state.
    /// </summary>
    private void BuildSettingsUi()
    {
        // The flag is set before any category builder runs.
        settingsUiBuilt = true;
        // Clearing first drops any key that is not reassigned below. Indexer assignment alone
        // would only overwrite existing keys.
        settingsCategoryViews.Clear();
        settingsCategoryViews[ChartDockWindowId] = BuildChartSettingsCategory();
        settingsCategoryViews["DOM"] = BuildDomSettingsCategory();
        settingsCategoryViews["Agg DOM"] = BuildAggregatedDomSettingsCategory();
        settingsCategoryViews["Volume Profile"] = BuildVolumeProfileSettingsCategory();
        settingsCategoryViews["Rendering"] = BuildRenderingSettingsCategory();
        settingsCategoryViews["Data"] = BuildDataSettingsCategory();
        // The "Layout" category reuses the windows menu builder as its view.
        settingsCategoryViews["Layout"] = BuildWindowsMenu();
        settingsCategoryViews["Account"] = BuildAccountSettingsCategory();
        settingsCategoryViews["Diagnostics"] = BuildDiagnosticsSettingsCategory();
        // This runs after the table is complete so the list sees every category. The ?. passes
        // null when SettingsSearchBox is null.
        PopulateSettingsCategories(SettingsSearchBox?.Text);
        // Selection comes after population so the stored category name can be looked up among the
        // listed entries.
        SelectSettingsCategory(selectedSettingsCategory);
        // Status values are refreshed last, using a freshly resolved connection status.
        RefreshSettingsStatusValues(ResolveConnectionStatus());
    }
}
