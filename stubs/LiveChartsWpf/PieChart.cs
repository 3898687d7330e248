// Stand-in for LiveChartsCore.SkiaSharpView.WPF (not the real library): the pie chart control,
// holding its series and tooltip.
using System.Windows;
using LiveChartsCore.Kernel.Sketches;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class PieChart : ChartPlaceholder
{
    public static readonly DependencyProperty TooltipProperty = DependencyProperty.Register(
        nameof(Tooltip), typeof(IChartTooltip), typeof(PieChart));

    public IChartTooltip? Tooltip
    {
        get => (IChartTooltip?)GetValue(TooltipProperty);
        set => SetValue(TooltipProperty, value);
    }
}
