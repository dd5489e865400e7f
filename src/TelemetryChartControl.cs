/*
 * Draws one telemetry chart with GDI+, mapping series points from a lap-fraction X window and an
 * automatic or fixed Y range onto a plot rectangle recomputed on every paint. Mouse handlers read
 * that last painted rectangle to pan, zoom and move the cursor, then raise CursorMoved or
 * ViewChanged. The public CursorX setter and SetView raise nothing, so a parent can mirror one
 * chart into others without loops. Series points must be sorted by X for the cursor value lookup.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace TalvaVik;

/// <summary>
/// One GDI+ telemetry chart: series plotted against the lap fraction (0..1), a zoomable X window
/// (wheel to zoom, drag to pan, double-click to reset) and a vertical cursor shared with the other charts.
/// </summary>
internal sealed class TelemetryChartControl : Control
{
    private TelemetryPlotSeries[] _series = Array.Empty<TelemetryPlotSeries>();
    private double? _cursorX;
    /// <summary>
    /// The mouse X and ViewMinX are recorded at the press. Panning is computed from these rather
    /// than step by step, so it doesn't drift.
    /// </summary>
    private bool _dragging;
    private int _dragStartMouseX;
    private double _dragStartMin;
    /// <summary>
    /// Empty until the first paint, so hit tests fail before then and no drag, zoom or cursor can
    /// start.
    /// </summary>
    private Rectangle _plot;

    public TelemetryChartControl(string title, string unit, double? minY, double? maxY)
    {
        Title = title;
        Unit = unit;
        FixedMinY = minY;
        FixedMaxY = maxY;
        // Double buffering avoids flicker on each repaint. ResizeRedraw repaints the whole control
        // on resize, since every position depends on its size.
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(14, 20, 28);
        ForeColor = Color.FromArgb(225, 232, 240);
        Height = 210;
        Width = 600;
    }

    public string Title { get; }
    public string Unit { get; }
    public double? FixedMinY { get; }
    public double? FixedMaxY { get; }
    public string ContextLabel { get; set; } = string.Empty;
    /// <summary>
    /// Always 0 ≤ ViewMinX &lt; ViewMaxX ≤ 1 with a width of at least 0.01, as kept by SetView and
    /// ResetView.
    /// </summary>
    public double ViewMinX { get; private set; }
    public double ViewMaxX { get; private set; } = 1d;

    /// <summary>Raised when the user moves the cursor (null when the mouse leaves the chart).</summary>
    public event Action<double?>? CursorMoved;

    /// <summary>Raised when the user zooms, pans or resets the X window.</summary>
    public event Action? ViewChanged;

    public double? CursorX
    {
        get => _cursorX;
        set
        {
            _cursorX = value;
            Invalidate();
        }
    }

    public void SetSeries(TelemetryPlotSeries[] series)
    {
        _series = series ?? Array.Empty<TelemetryPlotSeries>();
        Invalidate();
    }

    public void ResetView(bool redraw)
    {
        ViewMinX = 0d;
        ViewMaxX = 1d;
        if (redraw)
            Invalidate();
    }

    /// <summary>
    /// For example, SetView(0.95, 1.15) gives a width of 0.2 and clamps ViewMinX to 0.8, so the
    /// window becomes 0.8..1.0. A requested width of 0.001 becomes 0.01.
    /// </summary>
    public void SetView(double minX, double maxX)
    {
        var width = Math.Clamp(maxX - minX, 0.01d, 1d);
        ViewMinX = Math.Clamp(minX, 0d, 1d - width);
        ViewMaxX = ViewMinX + width;
        Invalidate();
    }

    /// <summary>
    /// Converts a pixel to a lap fraction within the current window. With the plot left at 52, a
    /// width of 538 and a 0..1 view, pixel 321 gives 0.5.
    /// </summary>
    private double XFromPixel(int px)
        => _plot.Width <= 0 ? 0d : ViewMinX + (px - _plot.Left) / (double)_plot.Width * (ViewMaxX - ViewMinX);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging && _plot.Width > 0)
        {
            // Dragging right moves the window toward the lap start. With a 0.2 window on a 500 px
            // plot, a 250 px drag to the right puts the start 0.1 earlier than at the press.
            var shift = (e.X - _dragStartMouseX) / (double)_plot.Width * (ViewMaxX - ViewMinX);
            SetView(_dragStartMin - shift, _dragStartMin - shift + (ViewMaxX - ViewMinX));
            ViewChanged?.Invoke();
        }
        // Outside the plot the cursor keeps its last value, even while dragging.
        if (!_plot.Contains(e.Location))
            return;
        CursorX = Math.Clamp(XFromPixel(e.X), 0d, 1d);
        CursorMoved?.Invoke(_cursorX);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        CursorX = null;
        CursorMoved?.Invoke(null);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !_plot.Contains(e.Location))
            return;
        // Taking focus lets the control receive the mouse wheel events used for zoom.
        Focus();
        _dragging = true;
        _dragStartMouseX = e.X;
        _dragStartMin = ViewMinX;
        // Mouse capture keeps move and up events coming while the pointer is dragged past the
        // control's edge.
        Capture = true;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
        Capture = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Works anywhere in the control, not only inside the plot.
        ResetView(true);
        ViewChanged?.Invoke();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!_plot.Contains(e.Location))
            return;
        // The lap point under the mouse stays in place while the window shrinks or grows by 1.25.
        var anchor = XFromPixel(e.X);
        // Wheel up narrows the window to 0.8 of its width, and wheel down widens it by 1.25,
        // always within 0.01..1.
        var width = Math.Clamp((ViewMaxX - ViewMinX) * (e.Delta > 0 ? 0.8d : 1.25d), 0.01d, 1d);
        // With a 0..1 view and the anchor at 0.5, wheel up gives a width of 0.8 and a ratio of
        // 0.5, so the new window is 0.1..0.9. Math.Max guards the division against a zero-width
        // window.
        var ratio = (anchor - ViewMinX) / Math.Max(0.000001d, ViewMaxX - ViewMinX);
        SetView(anchor - ratio * width, anchor - ratio * width + width);
        ViewChanged?.Invoke();
    }

    private (double Min, double Max) YRange()
    {
        double min = double.MaxValue, max = double.MinValue;
        foreach (var s in _series)
        {
            foreach (var p in s.Points)
            {
                if (p.X < ViewMinX || p.X > ViewMaxX || double.IsNaN(p.Y) || double.IsInfinity(p.Y))
                    continue;
                min = Math.Min(min, p.Y);
                max = Math.Max(max, p.Y);
            }
        }
        // min > max means there was no usable point, so a default range of 0..1 is taken.
        if (min > max)
        {
            min = 0d;
            max = 1d;
        }
        min = FixedMinY ?? min;
        max = FixedMaxY ?? max;
        // A flat trace is widened by 1 each way. Otherwise the unfixed bounds get 6% padding: data
        // of 100..200 with no fixed bound gives 94..206, and with only a fixed minimum of 0 it
        // gives 0..206.
        if (max - min < 0.000001d)
        {
            min -= 1d;
            max += 1d;
        }
        else if (FixedMinY == null || FixedMaxY == null)
        {
            var pad = (max - min) * 0.06d;
            if (FixedMinY == null) min -= pad;
            if (FixedMaxY == null) max += pad;
        }
        return (min, max);
    }

    /// <summary>
    /// Finds the value by binary search, so points must be sorted by X. Outside the range it
    /// returns the end values. Points (0.2, 100) and (0.4, 140) at x = 0.3 give 120, and two points
    /// at the same X give the first Y.
    /// </summary>
    private static double ValueAt(IReadOnlyList<TelemetryPlotPoint> points, double x)
    {
        if (points.Count == 0)
            return double.NaN;
        int lo = 0, hi = points.Count - 1;
        if (x <= points[0].X) return points[0].Y;
        if (x >= points[hi].X) return points[hi].Y;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (points[mid].X <= x) lo = mid; else hi = mid;
        }
        var a = points[lo];
        var b = points[hi];
        return b.X - a.X < 1e-9 ? a.Y : a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using var titleFont = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold);
        using var smallFont = new Font("Segoe UI", 7.4f);
        using var textBrush = new SolidBrush(ForeColor);
        using var mutedBrush = new SolidBrush(Color.FromArgb(140, ForeColor));
        using var border = new Pen(Color.FromArgb(45, 60, 78));
        using var grid = new Pen(Color.FromArgb(28, 40, 54));
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        g.DrawString(Title, titleFont, textBrush, 8, 6);
        var contextSize = g.MeasureString(ContextLabel, smallFont);
        g.DrawString(ContextLabel, smallFont, mutedBrush, Width - contextSize.Width - 8, 8);

        // Fixed margins leave room for the Y labels on the left, the title on top, and the X
        // labels and legend below. Px and Py never divide by zero, since the window is at least
        // 0.01 wide and YRange never returns an empty range.
        _plot = new Rectangle(52, 28, Math.Max(1, Width - 62), Math.Max(1, Height - 58));
        var (minY, maxY) = YRange();
        float Px(double x) => _plot.Left + (float)((x - ViewMinX) / (ViewMaxX - ViewMinX) * _plot.Width);
        float Py(double y) => _plot.Bottom - (float)((y - minY) / (maxY - minY) * _plot.Height);

        for (var i = 0; i <= 4; i++)
        {
            var y = minY + (maxY - minY) * i / 4d;
            var py = Py(y);
            g.DrawLine(grid, _plot.Left, py, _plot.Right, py);
            // Shows two decimals when the span is under 10 and whole numbers otherwise.
            var label = y.ToString(Math.Abs(maxY - minY) < 10 ? "0.##" : "0", CultureInfo.InvariantCulture);
            var size = g.MeasureString(label, smallFont);
            g.DrawString(label, smallFont, mutedBrush, _plot.Left - size.Width - 3, py - size.Height / 2);
        }
        for (var i = 0; i <= 4; i++)
        {
            var x = ViewMinX + (ViewMaxX - ViewMinX) * i / 4d;
            var px = Px(x);
            g.DrawLine(grid, px, _plot.Top, px, _plot.Bottom);
            var text = $"{x * 100d:0}%";
            var size = g.MeasureString(text, smallFont);
            // The label is centred on its grid line but pushed left so it never runs past the
            // right edge.
            g.DrawString(text, smallFont, mutedBrush, Math.Min(px - size.Width / 2, Width - size.Width - 2), _plot.Bottom + 2);
        }

        var clip = g.Clip;
        // Traces are clipped to the plot so points kept just outside the window don't spill into
        // the margins. The old clip is restored for the legend.
        g.SetClip(_plot);
        foreach (var s in _series)
        {
            if (s.Points.Count < 2)
                continue;
            using var pen = new Pen(s.Color, s.Dashed ? 1.3f : 1.6f);
            if (s.Dashed)
                pen.DashStyle = DashStyle.Dash;
            // At most about two points per pixel are drawn, however long the lap.
            var step = Math.Max(1, (int)(s.Points.Count * (ViewMaxX - ViewMinX) / Math.Max(1, _plot.Width * 2)));
            var pts = new List<PointF>();
            for (var i = 0; i < s.Points.Count; i += step)
            {
                var p = s.Points[i];
                // The 0.02 margin keeps a few points beyond each edge, so the line reaches the
                // plot border before clipping.
                if (p.X < ViewMinX - 0.02 || p.X > ViewMaxX + 0.02 || double.IsNaN(p.Y) || double.IsInfinity(p.Y))
                    continue;
                pts.Add(new PointF(Px(p.X), Py(p.Y)));
            }
            if (pts.Count >= 2)
                g.DrawLines(pen, pts.ToArray());
        }
        g.Clip = clip;

        // Legend, with each series' value under the cursor when there is one.
        float legendX = _plot.Left;
        var legendY = Height - 16;
        foreach (var s in _series)
        {
            var text = s.Name;
            if (_cursorX.HasValue)
            {
                var v = ValueAt(s.Points, _cursorX.Value);
                if (!double.IsNaN(v))
                    text += " " + v.ToString(Math.Abs(v) < 10 ? "0.##" : "0", CultureInfo.InvariantCulture) + Unit;
            }
            using var swatch = new SolidBrush(s.Color);
            g.FillRectangle(swatch, legendX, legendY + 4, 10, 3);
            g.DrawString(text, smallFont, textBrush, legendX + 13, legendY - 1);
            // Legend items run left to right with a 20 px gap after each text, and nothing wraps.
            legendX += 20 + g.MeasureString(text, smallFont).Width;
        }

        if (_cursorX is double cx && cx >= ViewMinX && cx <= ViewMaxX)
        {
            using var cursorPen = new Pen(Color.FromArgb(200, 255, 255, 255)) { DashStyle = DashStyle.Dot };
            var px = Px(cx);
            g.DrawLine(cursorPen, px, _plot.Top, px, _plot.Bottom);
        }
    }
}
