// Stand-in for LiveChartsCore.SkiaSharpView.WPF (not the real library): the base of the chart
// controls, which holds the series and draws a plain placeholder instead of the chart.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveChartsCore;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class ChartPlaceholder : Control
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(ChartPlaceholder),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    /// <summary>A light frame with the series names; nothing is charted.</summary>
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, new Pen(Brushes.LightGray, 1), new Rect(RenderSize));
        var names = string.Join(", ", Series?.Select(s => s.Name) ?? []);
        dc.DrawText(new FormattedText($"{GetType().Name}: {names}", System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection, new Typeface("Segoe UI"), 12, Brushes.Gray, 1.0), new Point(6, 6));
    }
}
