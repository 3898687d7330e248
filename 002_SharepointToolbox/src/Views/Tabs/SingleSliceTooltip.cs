/*
 * Chart tooltip that shows text for the first point the chart reports and hides itself when no
 * point is reported. One WPF ToolTip is created once and reused, so Show only swaps its content
 * and opens it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;

namespace SharepointToolbox.Views.Tabs;

/// <summary>
/// Tooltip that displays primary-value info for the single nearest slice under the cursor.
/// </summary>
internal sealed class SingleSliceTooltip : IChartTooltip
{
    private readonly ToolTip _tip;

    public SingleSliceTooltip()
    {
        _tip = new ToolTip
        {
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 13,
            BorderThickness = new Thickness(1)
        };
        // Resource references rather than fixed brushes, so the tooltip follows any change to
        // these keys, such as a theme switch.
        _tip.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        _tip.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _tip.SetResourceReference(Control.BorderBrushProperty, "BorderSoftBrush");
    }

    public void Show(IEnumerable<ChartPoint> foundPoints, Chart chart)
    {
        var point = foundPoints.FirstOrDefault();
        if (point is null)
        {
            // An empty hit list closes any tooltip that is still open.
            Hide(chart);
            return;
        }

        var text = point.Context.Series.GetPrimaryToolTipText(point);
        // Falls back to the series name, and then to an empty string, when the series gives no
        // text for the point.
        if (string.IsNullOrEmpty(text))
            text = point.Context.Series.Name ?? "";

        _tip.Content = text;
        _tip.IsOpen = true;
    }

    public void Hide(Chart chart)
    {
        _tip.IsOpen = false;
    }
}
