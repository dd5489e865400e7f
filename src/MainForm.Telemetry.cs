using TalvaVik.Bridge;

namespace TalvaVik;

public partial class MainForm
{
    private void AddTelemetryChart(string key, string title, string unit, double? minY = null, double? maxY = null)
    {
        var chart = new TelemetryChartControl(title, unit, minY, maxY)
        {
            Height = 210,
            Margin = new Padding(5),
            BackColor = UiPanel,
            ForeColor = UiText
        };
        // The cursor and the zoom window of one chart are mirrored on every other chart.
        chart.CursorMoved += x =>
        {
            foreach (var other in _proTelemetryCharts.Values)
                if (!ReferenceEquals(other, chart))
                    other.CursorX = x;
        };
        chart.ViewChanged += () => ApplyGraphicViewLimits(BuildCurrentGraphViewState(chart));
        _proTelemetryCharts[key] = chart;
        _proTelemetryChartsHost?.Controls.Add(chart);
    }

    private static TelemetryPlotSeries CreateTelemetrySeries(string name, Color color, IReadOnlyList<TelemetryPlotPoint> points, bool dashed)
        => new() { Name = name, Color = color, Points = points, Dashed = dashed };

    /// <summary>The window of the chart the user just moved, or the whole lap.</summary>
    private GraphViewState BuildCurrentGraphViewState(object? previous)
        => previous is TelemetryChartControl chart ? new GraphViewState(chart.ViewMinX, chart.ViewMaxX) : new GraphViewState(0d, 1d);

    private void ApplyGraphicViewLimits(GraphViewState state)
    {
        foreach (var chart in _proTelemetryCharts.Values)
            chart.SetView(state.MinX, state.MaxX);
    }

    /// <summary>
    /// Waits (at most timeoutMs) for the shared-lap library of the selected lap to offer a lap, loads it
    /// as the comparison, then runs onReady.
    /// </summary>
    private async Task EnsureTelemetryChartsDatasetAsync(int timeoutMs, Action onReady)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (_proTelemetryCompareCombo?.SelectedItem is not TelemetryShareApiClient.SharedLapInfo && DateTime.UtcNow < deadline)
            await Task.Delay(250);
        if (IsDisposed || _isClosing)
            return;
        var load = LoadSelectedSharedTelemetryAsync();
        await Task.WhenAny(load, Task.Delay(Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)));
        if (!IsDisposed && !_isClosing)
            onReady();
    }

    /// <summary>After the compare list closes: loads the chosen shared lap and catches up the list refresh skipped while it was open.</summary>
    private void RefreshTelemetryCompareCombo()
    {
        _ = LoadSelectedSharedTelemetryAsync();
        _ = RefreshSharedTelemetryLibraryAsync();
    }

    private Task PublishSelectedTelemetryLapAsync() => PublishCurrentTelemetryLapAsync(true);
}
