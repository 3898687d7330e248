/*
 * Tests how a storage view model turns per-extension file metrics into pie and bar chart data.
 * Each test builds a view model with bare mocked services and a tenant profile, and assigns the
 * FileTypeMetrics collection through reflection. It then reads the series and axes the view model
 * derives from that collection, checking the counts, the OTHER bucket, the donut radius and
 * clearing on tenant switch. All tests share the default messenger.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;
using Xunit;

namespace SharepointToolbox.Tests.ViewModels;

[Collection("StandInTenant")] // resets the process-wide messenger, as other view-model tests do
public class StorageViewModelChartTests
{
    public StorageViewModelChartTests()
    {
        // xUnit builds a new instance for every test, so this runs before each one and drops
        // handlers left by view models from earlier tests, which a TenantSwitchedMessage could
        // otherwise reach.
        WeakReferenceMessenger.Default.Reset();
    }

    /// <summary>
    /// The mocks get no setups, so these tests cover chart building only and never depend on
    /// storage or session results.
    /// </summary>
    private static StorageViewModel CreateViewModel()
    {
        var mockStorageService = new Mock<IStorageService>();
        var mockSessionManager = new Mock<ISessionManager>();
        var vm = new StorageViewModel(
            mockStorageService.Object,
            mockSessionManager.Object,
            NullLogger<FeatureViewModelBase>.Instance,
            brandingService: null);

        vm.SetCurrentProfile(new TenantProfile
        {
            Name = "Test",
            TenantUrl = "https://test.sharepoint.com",
            ClientId = "test-id",
        });

        return vm;
    }

    private static void SetFileTypeMetrics(StorageViewModel vm, IList<FileTypeMetric> metrics)
    {
        // Use reflection to assign FileTypeMetrics directly
        var prop = typeof(StorageViewModel).GetProperty("FileTypeMetrics",
            BindingFlags.Public | BindingFlags.Instance);
        // The whole property value is replaced with a new collection rather than filled item by
        // item; if the property is renamed, prop is null and the test fails here.
        prop!.SetValue(vm, new ObservableCollection<FileTypeMetric>(metrics));
    }

    /// <summary>
    /// Sizes fall with the index, so for count 5 the first metric holds 5 MiB with third value 50
    /// and the last holds 1 MiB with third value 10; past the fifteen listed names, extensions
    /// become ".ext15", ".ext16" and so on.
    /// </summary>
    private static List<FileTypeMetric> MakeMetrics(int count)
    {
        var extensions = new[] { ".docx", ".pdf", ".xlsx", ".pptx", ".jpg", ".png", ".mp4", ".zip", ".csv", ".html", ".txt", ".json", ".xml", ".msg", ".eml" };
        var list = new List<FileTypeMetric>();
        for (int i = 0; i < count; i++)
        {
            var ext = i < extensions.Length ? extensions[i] : $".ext{i}";
            // descending sizes so sorted order = insertion order
            list.Add(new FileTypeMetric(ext, (count - i) * 1024L * 1024L, (count - i) * 10));
        }
        return list;
    }

    [Fact]
    public void After_setting_metrics_HasChartData_is_true_and_PieChartSeries_has_entries()
    {
        var vm = CreateViewModel();
        var metrics = MakeMetrics(5);

        SetFileTypeMetrics(vm, metrics);

        Assert.True(vm.HasChartData);
        Assert.NotEmpty(vm.PieChartSeries);
        Assert.Equal(5, vm.PieChartSeries.Count());
    }

    [Fact]
    public void After_setting_metrics_BarChartSeries_has_one_ColumnSeries_with_matching_values()
    {
        var vm = CreateViewModel();
        var metrics = MakeMetrics(5);

        SetFileTypeMetrics(vm, metrics);

        var barSeries = vm.BarChartSeries.ToList();
        Assert.Single(barSeries);
        var columnSeries = Assert.IsType<ColumnSeries<long>>(barSeries[0]);
        Assert.Equal(5, columnSeries.Values!.Count());
    }

    [Fact]
    public void Toggle_IsDonutChart_changes_PieChartSeries_InnerRadius()
    {
        var vm = CreateViewModel();
        var metrics = MakeMetrics(3);
        SetFileTypeMetrics(vm, metrics);

        // Initial state: donut = 50
        var pieSeriesDonut = vm.PieChartSeries.Cast<PieSeries<double>>().ToList();
        Assert.All(pieSeriesDonut, s => Assert.Equal(50, s.InnerRadius));

        // Toggle off
        vm.IsDonutChart = false;
        // The series are read again after the toggle instead of reusing the earlier list, so the
        // check sees whatever the view model now exposes.
        var pieSeriesPlain = vm.PieChartSeries.Cast<PieSeries<double>>().ToList();
        Assert.All(pieSeriesPlain, s => Assert.Equal(0, s.InnerRadius));
    }

    [Fact]
    public void More_than_10_metrics_produces_11_series_entries_with_Other()
    {
        var vm = CreateViewModel();
        // With 15 metrics, the ten largest (15 MiB down to 6 MiB) stay separate, and the last five
        // (5 MiB down to 1 MiB) are expected to fold into one trailing OTHER entry.
        var metrics = MakeMetrics(15);

        SetFileTypeMetrics(vm, metrics);

        // 11 pie series: 10 individual + OTHER
        Assert.Equal(11, vm.PieChartSeries.Count());
        var otherSeries = vm.PieChartSeries.Last();
        Assert.Equal("OTHER", otherSeries.Name);

        // 11 bar series values; labels count = 11
        var columnSeries = Assert.IsType<ColumnSeries<long>>(vm.BarChartSeries.First());
        Assert.Equal(11, columnSeries.Values!.Count());
        // The first x axis carries one label per column, so its label count must match the eleven
        // bar values.
        Assert.Equal(11, vm.BarXAxes[0].Labels!.Count);
    }

    [Fact]
    public void Ten_or_fewer_metrics_produces_no_Other_entry()
    {
        var vm = CreateViewModel();
        // Exactly ten is the boundary case: the grouping must not start until there are more than
        // ten metrics.
        var metrics = MakeMetrics(10);

        SetFileTypeMetrics(vm, metrics);

        Assert.Equal(10, vm.PieChartSeries.Count());
        Assert.DoesNotContain(vm.PieChartSeries, s => s.Name == "OTHER");
    }

    [Fact]
    public void OnTenantSwitched_clears_FileTypeMetrics_and_HasChartData_is_false()
    {
        var vm = CreateViewModel();
        var metrics = MakeMetrics(5);
        SetFileTypeMetrics(vm, metrics);
        Assert.True(vm.HasChartData);

        // Switch tenant via the registered messenger handler
        var newTenant = new TenantProfile
        {
            Name = "NewTenant",
            TenantUrl = "https://newtenant.sharepoint.com",
            ClientId = "new-id",
        };

        // The message reaches the view model only through the handler it registered on the default
        // messenger when it was built.
        WeakReferenceMessenger.Default.Send(new TenantSwitchedMessage(newTenant));

        Assert.False(vm.HasChartData);
        Assert.Empty(vm.FileTypeMetrics);
        Assert.Empty(vm.PieChartSeries);
        Assert.Empty(vm.BarChartSeries);
    }

    [Fact]
    public void Empty_metrics_yields_HasChartData_false_and_empty_series()
    {
        var vm = CreateViewModel();

        // An empty collection is expected to leave not just the series but both axis lists empty
        // too.
        SetFileTypeMetrics(vm, new List<FileTypeMetric>());

        Assert.False(vm.HasChartData);
        Assert.Empty(vm.PieChartSeries);
        Assert.Empty(vm.BarChartSeries);
        Assert.Empty(vm.BarXAxes);
        Assert.Empty(vm.BarYAxes);
    }
}
