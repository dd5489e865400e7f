/*
 * Shows one's own lap against a shared lap, with a track map on the left and four linked charts on
 * the right. Each chart's cursor and zoom are mirrored to the other charts and to the map through
 * the chart events. This works without loops because setting CursorX or calling SetView raises no
 * event.
 */
using TalvaVik.Bridge;

namespace TalvaVik;

/// <summary>Own lap against a shared lap: the track map and the main traces of both laps, with one linked cursor.</summary>
internal sealed class TelemetryComparisonForm : Form
{
    private static readonly Color OwnColor = Color.FromArgb(52, 201, 255);
    private static readonly Color CompareColor = Color.FromArgb(255, 150, 60);
    /// <summary>
    /// Holds the charts in row order, so the event handlers can walk it to reach every chart except
    /// the sender.
    /// </summary>
    private readonly List<TelemetryChartControl> _charts = new();
    private readonly TelemetryTrackMapControl _map;

    public TelemetryComparisonForm(TelemetryLocalLap ownLap, TelemetryShareApiClient.SharedLapData comparison)
    {
        Text = $"Comparaison • {ownLap.TrackName}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1280, 800);
        MinimumSize = new Size(900, 600);
        BackColor = Color.FromArgb(10, 15, 22);
        ForeColor = Color.FromArgb(225, 232, 240);

        // Own samples are sorted by X because the charts look up the cursor value by binary
        // search. The shared points are used in the order given.
        var own = ownLap.Samples.OrderBy(x => x.X).ToList();
        var other = comparison.Points;
        // A positive value means the own lap is slower, so 92,345 ms against 91,800 ms shows
        // "Écart +0.545s". The gap is shown only when the shared lap has a time.
        var delta = ownLap.LapTimeMs - comparison.LapTimeMs;
        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(12, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
            Text = $"MOI • Tour {ownLap.LapNumber} • {MainForm.FormatMsOrDash(ownLap.LapTimeMs)} • {ownLap.VehicleName}     VS     " +
                   $"{comparison.DriverName} • {comparison.LapTime} • {comparison.CarName}" +
                   (comparison.LapTimeMs > 0 ? $"     Écart {(delta >= 0 ? "+" : "-")}{Math.Abs(delta) / 1000d:0.000}s" : string.Empty)
        };

        _map = new TelemetryTrackMapControl
        {
            Dock = DockStyle.Fill,
            LocalColor = OwnColor,
            CompareColor = CompareColor,
            LocalLabel = "Moi",
            CompareLabel = string.IsNullOrWhiteSpace(comparison.DriverName) ? "Comparatif" : comparison.DriverName,
            BackColor = BackColor
        };
        _map.SetLaps(own, other, ownLap.LapTimeMs, comparison.LapTimeMs);

        var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = BackColor };
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 4; i++)
            charts.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        void Add(string title, string unit, double? minY, double? maxY, params TelemetryPlotSeries[] series)
        {
            var chart = new TelemetryChartControl(title, unit, minY, maxY) { Dock = DockStyle.Fill, Margin = new Padding(4) };
            chart.SetSeries(series);
            // The hovered lap fraction moves the map markers of both laps to the same point. A
            // null cursor leaves the map as it was.
            chart.CursorMoved += x =>
            {
                foreach (var c in _charts)
                    if (!ReferenceEquals(c, chart))
                        c.CursorX = x;
                if (x.HasValue)
                    _map.SetProgress(x.Value, x.Value);
            };
            chart.ViewChanged += () =>
            {
                foreach (var c in _charts)
                    if (!ReferenceEquals(c, chart))
                        c.SetView(chart.ViewMinX, chart.ViewMaxX);
                _map.SetView(chart.ViewMinX, chart.ViewMaxX);
            };
            _charts.Add(chart);
            // The row follows call order, so the four Add calls fill rows 0 to 3.
            charts.Controls.Add(chart, 0, _charts.Count - 1);
        }
        // Own samples and shared points both get X clamped to 0..1. Shared series are dashed to
        // tell them apart.
        TelemetryPlotSeries Own(string name, Color color, Func<TelemetryUiSample, double> y)
            => new() { Name = name, Color = color, Points = own.Select(s => new TelemetryPlotPoint(Math.Clamp(s.X, 0, 1), y(s))).ToList() };
        TelemetryPlotSeries Other(string name, Color color, Func<TelemetryShareApiClient.SharedPoint, double> y)
            => new() { Name = name, Color = color, Dashed = true, Points = other.Select(p => new TelemetryPlotPoint(Math.Clamp(p.Distance, 0, 1), y(p))).ToList() };

        // Speed and RPM have a fixed floor of 0 and an automatic top. Pedals are fixed at 0..100
        // and steering at -100..100.
        Add("VITESSE", " km/h", 0, null, Own("Moi", OwnColor, s => s.Speed), Other(comparison.DriverName, CompareColor, p => p.Speed));
        Add("ACCÉLÉRATEUR / FREIN", "%", 0, 100,
            Own("Gaz", Color.FromArgb(60, 220, 130), s => s.Throttle), Own("Frein", Color.FromArgb(255, 95, 95), s => s.Brake),
            Other("Gaz comp.", Color.FromArgb(150, 235, 180), p => p.Throttle), Other("Frein comp.", Color.FromArgb(255, 170, 150), p => p.Brake));
        Add("VOLANT", "%", -100, 100, Own("Moi", OwnColor, s => s.Steering), Other(comparison.DriverName, CompareColor, p => p.Steering));
        Add("RÉGIME MOTEUR", " rpm", 0, null, Own("Moi", OwnColor, s => s.Rpm), Other(comparison.DriverName, CompareColor, p => p.Rpm));

        var split = new SplitContainer { Dock = DockStyle.Fill, BackColor = BackColor };
        split.Panel1.Controls.Add(_map);
        split.Panel2.Controls.Add(charts);
        Controls.Add(split);
        // The header is added after the split container, so the Top dock is laid out first and the
        // Fill split takes the rest.
        Controls.Add(header);
        // Set once the form is shown, when ClientSize is final. The map gets two fifths of the
        // width, and at least 300 px.
        Shown += (_, _) => split.SplitterDistance = Math.Max(300, ClientSize.Width * 2 / 5);
    }
}
