/*
 * Draws a top-down track map for the local lap and a comparison lap, with a car marker for each
 * and mouse zoom and pan. SetLaps turns each sample list into a path of (Progress, X, Z) tuples
 * sorted by progress. It resamples one of them into an evenly spaced reference path, which every
 * later drawing and position lookup uses. OnPaint projects the reference path into a fitted,
 * zoomed and panned rectangle and stores that rectangle, scale and centre. The mouse handlers read
 * those stored values, so zoom and pan only respond once a paint has run. SetProgress and SetView
 * only store clamped fractions and repaint.
 */
using System.Drawing.Drawing2D;

namespace TalvaVik;

internal sealed class TelemetryTrackMapControl : Control
{
    /// <summary>
    /// Raw sample lists as last passed to SetLaps; a null argument is stored as an empty array so
    /// the projections below never see null.
    /// </summary>
    private IReadOnlyList<TelemetryUiSample> _local = Array.Empty<TelemetryUiSample>();
    private IReadOnlyList<TalvaVik.Bridge.TelemetryShareApiClient.SharedPoint> _compare = Array.Empty<TalvaVik.Bridge.TelemetryShareApiClient.SharedPoint>();
    /// <summary>
    /// Paths keep the progress fraction (0..1) next to the X/Z position and are sorted by progress,
    /// which InterpolatePosition's binary search needs.
    /// </summary>
    private List<(double Progress, double X, double Z)> _localPath = new();
    private List<(double Progress, double X, double Z)> _comparePath = new();
    /// <summary>
    /// Evenly resampled geometry that drives the track outline, the view highlight, the
    /// start/finish mark and both car markers.
    /// </summary>
    private List<(double Progress, double X, double Z)> _referencePath = new();
    private List<(double Progress, double X, double Z)> _compareRacingLine = new();
    private double _localProgress;
    private double _compareProgress;
    /// <summary>
    /// Progress window highlighted on the map; SetView clamps both ends to 0..1 but does not order
    /// them.
    /// </summary>
    private double _viewStart;
    private double _viewEnd = 1;
    private double _zoom = 1;
    /// <summary>
    /// Values from the most recent paint, read back by the mouse handlers to turn screen pixels
    /// into map units.
    /// </summary>
    private double _lastBaseScale = 1;
    private float _panX;
    private float _panY;
    private bool _panning;
    private Point _panStartMouse;
    private float _panStartX;
    private float _panStartY;
    private RectangleF _lastMapRect;
    private float _lastCenterX;
    private float _lastCenterY;

    public Color LocalColor { get; set; } = Color.Cyan;
    public Color CompareColor { get; set; } = Color.Orange;
    public string LocalLabel { get; set; } = "Moi";
    public string CompareLabel { get; set; } = "Comparatif";

    public TelemetryTrackMapControl()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        MinimumSize = new Size(300, 300);
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
    }

    /// <summary>
    /// Replaces both laps, rebuilds the reference path, resets both markers to progress 0 and
    /// resets zoom and pan.
    /// </summary>
    public void SetLaps(IReadOnlyList<TelemetryUiSample> local, IReadOnlyList<TalvaVik.Bridge.TelemetryShareApiClient.SharedPoint> compare, int localLapTimeMs, int compareLapTimeMs)
    {
        _local = local ?? Array.Empty<TelemetryUiSample>();
        _compare = compare ?? Array.Empty<TalvaVik.Bridge.TelemetryShareApiClient.SharedPoint>();

        // Local progress comes from the sample's X clamped to 0..1. Samples whose position is at
        // the origin are dropped by HasPosition.
        _localPath = CleanPath(_local.Where(p => HasPosition(p.PosX, p.PosZ)).Select(p => (Math.Clamp(p.X, 0, 1), p.PosX, p.PosZ)));
        // Comparison progress is the point's Distance when positive; otherwise it is the index
        // divided by (total count - 1). For example, the 3rd of 5 points gives 2/4 = 0.5, and a
        // single point gives 0.
        _comparePath = CleanPath(_compare.Where(p => HasPosition(p.PosX, p.PosZ)).Select((p, i) => (p.Distance > 0 ? Math.Clamp(p.Distance, 0, 1) : (_compare.Count <= 1 ? 0 : i / (double)(_compare.Count - 1)), p.PosX, p.PosZ)));

        // Le tour local (sinon le comparatif) sert de géométrie de base. Pas de fusion moyenne entre tours.
        var baseTrackPath = _localPath.Count >= 3 ? _localPath : _comparePath;
        // Resamples to 1601 evenly spaced progress values (0, 1/1600, ... 1), so the drawing does
        // not depend on how densely either lap was sampled.
        _referencePath = BuildReferencePath(baseTrackPath, 1600);
        // The racing line starts as a copy of the reference, so it draws exactly on top of it.
        _compareRacingLine = _referencePath.ToList();

        _localProgress = 0;
        _compareProgress = 0;
        ResetMapView();
        Invalidate();
    }

    public void SetProgress(double localProgress, double compareProgress)
    {
        _localProgress = Math.Clamp(localProgress, 0, 1);
        _compareProgress = Math.Clamp(compareProgress, 0, 1);
        Invalidate();
    }

    public void SetView(double start, double end)
    {
        _viewStart = Math.Clamp(start, 0, 1);
        _viewEnd = Math.Clamp(end, 0, 1);
        Invalidate();
    }

    /// <summary>
    /// Zoom and pan only; the progress window and the markers are kept.
    /// </summary>
    private void ResetMapView()
    {
        _zoom = 1;
        _panX = 0;
        _panY = 0;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Focus();
        // _lastMapRect is empty until the first paint, so the wheel is ignored before then and
        // outside the map area.
        if (!_lastMapRect.Contains(e.X, e.Y) || _lastBaseScale <= 0) return;

        var oldZoom = _zoom;
        // Each notch multiplies or divides the zoom by 1.2, kept within 1x to 14x; a step blocked
        // by a limit returns without repainting.
        var newZoom = Math.Clamp(oldZoom * (e.Delta > 0 ? 1.20 : 1 / 1.20), 1.0, 14.0);
        if (Math.Abs(newZoom - oldZoom) < 0.0001) return;

        var oldScale = _lastBaseScale * oldZoom;
        var newScale = _lastBaseScale * newZoom;
        // Keeps the map point under the cursor fixed. Example: base scale 2, zoom 1 to 1.2, cursor
        // 100 px right of centre, pan 0. The offset is 100/2 = 50 map units and the new pan is 100
        // - 50*2.4 = -20. The point then projects to centre - 20 + 120 = centre + 100, the same
        // pixel as before.
        var worldXOffset = (e.X - _lastCenterX - _panX) / Math.Max(0.000001, oldScale);
        var worldZOffset = (e.Y - _lastCenterY - _panY) / Math.Max(0.000001, oldScale);
        _panX = (float)(e.X - _lastCenterX - worldXOffset * newScale);
        _panY = (float)(e.Y - _lastCenterY - worldZOffset * newScale);
        _zoom = newZoom;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Panning starts only with the left button inside the map rectangle; mouse capture keeps
        // move and up events coming if the cursor leaves the control.
        if (e.Button != MouseButtons.Left || !_lastMapRect.Contains(e.X, e.Y)) return;
        Focus();
        _panning = true;
        _panStartMouse = e.Location;
        _panStartX = _panX;
        _panStartY = _panY;
        Capture = true;
        Cursor = Cursors.SizeAll;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_panning) return;
        // Pan is the offset at drag start plus the total mouse movement, so rounding errors do not
        // add up across move events.
        _panX = _panStartX + (e.X - _panStartMouse.X);
        _panY = _panStartY + (e.Y - _panStartMouse.Y);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_panning) return;
        _panning = false;
        Capture = false;
        Cursor = Cursors.Default;
    }

    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        ResetMapView();
    }

    /// <summary>
    /// Draws in layers: header, track outline, view highlight, racing line, start/finish mark,
    /// comparison car, then local car. The local marker is drawn last so it sits on top when both
    /// overlap.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        g.Clear(BackColor);

        using var title = new Font("Segoe UI Black", 10f, FontStyle.Bold);
        using var body = new Font("Segoe UI", 8f);
        using var small = new Font("Segoe UI", 7f);
        using var textBrush = new SolidBrush(Color.FromArgb(240, 246, 250));
        using var mutedBrush = new SolidBrush(Color.FromArgb(135, 153, 170));
        using var hintBrush = new SolidBrush(Color.FromArgb(88, 210, 175));
        g.DrawString("TRACKMAP • TEMPS RÉEL", title, textBrush, 14, 12);
        g.DrawString("Même piste de référence • Cyan = toi • Orange = comparatif", body, mutedBrush, 14, 34);
        g.DrawString($"molette: zoom • glisser: déplacer • double-clic: reset • {_zoom:0.0}x", small, hintBrush, 14, 52);

        var refPath = _referencePath;
        var refLinePath = _compareRacingLine.Count >= 3 ? _compareRacingLine : _referencePath;
        // Map area leaves 78 px above for the header and 80 px below for the legend; each side is
        // at least 40 px on very small controls.
        var rect = new RectangleF(16, 78, Math.Max(40, Width - 32), Math.Max(40, Height - 158));
        // Stored before the early return, so the wheel and drag checks still see the map area when
        // no geometry is available.
        _lastMapRect = rect;
        if (refPath.Count < 3)
        {
            using var msgBrush = new SolidBrush(Color.FromArgb(180, 146, 164, 188));
            g.DrawString("Trackmap indisponible pour ce tour.\nAucune géométrie X/Z exploitable n'est disponible.", body, msgBrush, rect);
            DrawLegend(g, body);
            return;
        }

        var minX = refPath.Min(p => p.X);
        var maxX = refPath.Max(p => p.X);
        var minZ = refPath.Min(p => p.Z);
        var maxZ = refPath.Max(p => p.Z);
        // Spans are at least 1 map unit, which keeps the scale finite for a path that is a single
        // point or a straight line.
        var spanX = Math.Max(1.0, maxX - minX);
        var spanZ = Math.Max(1.0, maxZ - minZ);
        // Fits the larger span into the rectangle at 93% so the wide outline pens keep a margin
        // inside the clip.
        var baseScale = Math.Min(rect.Width / spanX, rect.Height / spanZ) * 0.93;
        _lastBaseScale = baseScale;
        var cx = rect.Left + rect.Width / 2f;
        var cy = rect.Top + rect.Height / 2f;
        _lastCenterX = cx;
        _lastCenterY = cy;
        var midX = (minX + maxX) / 2.0;
        var midZ = (minZ + maxZ) / 2.0;
        var scale = baseScale * _zoom;
        // Maps map X/Z to pixels around the bounding-box centre; Z is subtracted because screen Y
        // grows downward.
        PointF Project((double X, double Z) p) => new(cx + _panX + (float)((p.X - midX) * scale), cy + _panY - (float)((p.Z - midZ) * scale));

        var saved = g.Save();
        // Clipping stops zoomed or panned geometry from drawing over the header and legend;
        // g.Restore below removes it.
        g.SetClip(rect);

        var fullPts = refPath.Select(p => Project((p.X, p.Z))).ToArray();
        var linePts = refLinePath.Select(p => Project((p.X, p.Z))).ToArray();
        if (fullPts.Length >= 2)
        {
            // Three wide-to-narrow strokes of the same polyline give a shadow, a dark border and a
            // thin road line.
            using (var shadowPen = new Pen(Color.FromArgb(85, 0, 0, 0), 18))
            using (var borderPen = new Pen(Color.FromArgb(235, 27, 37, 44), 12))
            using (var roadPen = new Pen(Color.FromArgb(165, 72, 88, 98), 1.15f))
            {
                shadowPen.LineJoin = borderPen.LineJoin = roadPen.LineJoin = LineJoin.Round;
                shadowPen.StartCap = shadowPen.EndCap = borderPen.StartCap = borderPen.EndCap = roadPen.StartCap = roadPen.EndCap = LineCap.Round;
                g.DrawLines(shadowPen, fullPts);
                g.DrawLines(borderPen, fullPts);
                g.DrawLines(roadPen, fullPts);
                if (ShouldCloseCircuit(refPath))
                {
                    g.DrawLine(shadowPen, fullPts[^1], fullPts[0]);
                    g.DrawLine(borderPen, fullPts[^1], fullPts[0]);
                    g.DrawLine(roadPen, fullPts[^1], fullPts[0]);
                }
            }
        }

        // Highlights the reference points whose progress lies inside the view window; when start
        // is greater than end, no point passes and nothing is drawn.
        var visiblePts = refPath.Where(p => p.Progress >= _viewStart && p.Progress <= _viewEnd).Select((p, i) => Project((p.X, p.Z))).ToArray();
        if (visiblePts.Length >= 2)
        {
            using var glowPen = new Pen(Color.FromArgb(45, 9, 201, 144), 10);
            glowPen.LineJoin = LineJoin.Round;
            glowPen.StartCap = glowPen.EndCap = LineCap.Round;
            g.DrawLines(glowPen, visiblePts);
        }

        if (linePts.Length >= 2)
        {
            // The racing line is drawn with LocalColor as a translucent wide glow under a solid
            // narrow line.
            using var compareGlowPen = new Pen(Color.FromArgb(52, LocalColor), 6);
            using var comparePen = new Pen(Color.FromArgb(250, LocalColor), 2.55f);
            compareGlowPen.LineJoin = comparePen.LineJoin = LineJoin.Round;
            compareGlowPen.StartCap = comparePen.StartCap = LineCap.Round;
            compareGlowPen.EndCap = comparePen.EndCap = LineCap.Round;
            g.DrawLines(compareGlowPen, linePts);
            g.DrawLines(comparePen, linePts);
            if (ShouldCloseCircuit(refPath))
            {
                g.DrawLine(compareGlowPen, linePts[^1], linePts[0]);
                g.DrawLine(comparePen, linePts[^1], linePts[0]);
            }
        }

        DrawStartFinish(g, refPath, (x, z) => Project((x, z)));

        var localPoint = PointHeadingAt(refPath, _localProgress);
        var comparePoint = PointHeadingAt(refPath, _compareProgress);
        if (comparePoint is not null)
        {
            var p = Project((comparePoint.Value.X, comparePoint.Value.Z));
            DrawCarMarker(g, p, comparePoint.Value.AngleDeg, CompareColor, "2");
        }
        if (localPoint is not null)
        {
            var p = Project((localPoint.Value.X, localPoint.Value.Z));
            DrawCarMarker(g, p, localPoint.Value.AngleDeg, LocalColor, "1");
        }

        g.Restore(saved);
        DrawLegend(g, body);
    }

    /// <summary>
    /// Treats the path as a closed loop when the ends are near but not coincident. The gap must be
    /// over 0.25 map units and at most 22% of the bounding-box diagonal. For example, a 300 x 400
    /// box has a diagonal of 500, so the gap must be at most 110. Paths under 8 points are never
    /// closed.
    /// </summary>
    private static bool ShouldCloseCircuit(List<(double Progress, double X, double Z)> path)
    {
        if (path.Count < 8) return false;
        var minX = path.Min(p => p.X);
        var maxX = path.Max(p => p.X);
        var minZ = path.Min(p => p.Z);
        var maxZ = path.Max(p => p.Z);
        var span = Math.Sqrt(Math.Pow(maxX - minX, 2) + Math.Pow(maxZ - minZ, 2));
        if (span < 0.000001) return false;
        var first = path[0];
        var last = path[^1];
        var gap = Math.Sqrt(Math.Pow(first.X - last.X, 2) + Math.Pow(first.Z - last.Z, 2));
        return gap > 0.25 && gap <= span * 0.22;
    }

    private void DrawLegend(Graphics g, Font font)
    {
        // Legend is anchored 58 px above the bottom edge, inside the band the map rectangle leaves
        // free.
        var y = Height - 58;
        using var text = new SolidBrush(Color.FromArgb(220, 232, 242));
        using var localPen = new Pen(LocalColor, 2.5f);
        using var comparePen = new Pen(CompareColor, 2.2f) { DashStyle = DashStyle.Dash };
        g.DrawLine(localPen, 18, y + 8, 34, y + 8);
        g.DrawString(LocalLabel + " • position réelle", font, text, 40, y);
        g.DrawLine(comparePen, 18, y + 30, 34, y + 30);
        g.DrawString(CompareLabel + " • même piste", font, text, 40, y + 22);
    }

    /// <summary>
    /// Draws a 16 px white tick across the track, just after progress 0 so the heading is taken
    /// from points inside the path.
    /// </summary>
    private static void DrawStartFinish(Graphics g, List<(double Progress, double X, double Z)> path, Func<double, double, PointF> project)
    {
        if (path.Count < 3) return;
        var start = PointHeadingAt(path, 0.002);
        if (start is null) return;
        var p = project(start.Value.X, start.Value.Z);
        // Adds 90 degrees to the heading for the perpendicular; cos/sin are applied directly in
        // screen coordinates because the heading is already in screen orientation.
        var tangent = (start.Value.AngleDeg + 90.0) * Math.PI / 180.0;
        var dx = (float)Math.Cos(tangent) * 8f;
        var dy = (float)Math.Sin(tangent) * 8f;
        using var pen = new Pen(Color.FromArgb(215, 238, 244, 248), 2f);
        g.DrawLine(pen, p.X - dx, p.Y - dy, p.X + dx, p.Y + dy);
    }

    /// <summary>
    /// Returns the position at a progress plus a heading in degrees. The heading is a central
    /// difference over ±0.0015 progress; at either end the window is clamped, so it becomes
    /// one-sided.
    /// </summary>
    private static (double X, double Z, float AngleDeg)? PointHeadingAt(List<(double Progress, double X, double Z)> path, double progress)
    {
        if (path.Count < 2) return null;
        progress = Math.Clamp(progress, 0, 1);
        var point = InterpolatePosition(path, progress);
        if (point is null) return null;
        const double d = 0.0015;
        var prev = InterpolatePosition(path, Math.Max(0, progress - d));
        var next = InterpolatePosition(path, Math.Min(1, progress + d));
        if (prev is null || next is null) return (point.Value.X, point.Value.Z, 0f);
        var vx = next.Value.X - prev.Value.X;
        // Z is negated to match Project's flipped Y axis, so the angle suits
        // Graphics.RotateTransform, which turns clockwise on screen.
        var vz = -(next.Value.Z - prev.Value.Z);
        var angle = (float)(Math.Atan2(vz, vx) * 180.0 / Math.PI);
        return (point.Value.X, point.Value.Z, angle);
    }

    /// <summary>
    /// Draws the marker in a local frame moved to the point and turned to the heading; the nose
    /// triangle points along +X, which is the direction of travel. Saving and restoring the
    /// graphics state keeps the transform from reaching later drawing.
    /// </summary>
    private static void DrawCarMarker(Graphics g, PointF p, float angleDeg, Color color, string label)
    {
        var state = g.Save();
        g.TranslateTransform(p.X, p.Y);
        g.RotateTransform(angleDeg);
        using var glow = new SolidBrush(Color.FromArgb(55, color));
        using var fill = new SolidBrush(color);
        using var border = new Pen(Color.FromArgb(240, 245, 248), 1.15f);
        using var nose = new SolidBrush(Color.FromArgb(245, 245, 248));
        g.FillEllipse(glow, -12, -12, 24, 24);
        var body = new RectangleF(-9f, -5f, 18f, 10f);
        g.FillRoundedRectangleSafe(fill, body, 3f);
        g.DrawRoundedRectangleSafe(border, body, 3f);
        g.FillPolygon(nose, new[] { new PointF(9f, -2.2f), new PointF(13f, 0f), new PointF(9f, 2.2f) });
        using var tiny = new Font("Segoe UI Black", 6.4f, FontStyle.Bold);
        using var textBrush = new SolidBrush(Color.FromArgb(5, 10, 14));
        var size = g.MeasureString(label, tiny);
        g.DrawString(label, tiny, textBrush, -size.Width / 2f, -size.Height / 2f);
        g.Restore(state);
    }

    // Propre pour l’affichage : ignore les points invalides et fusionne les points de même progression.
    private static List<(double Progress, double X, double Z)> CleanPath(IEnumerable<(double Progress, double X, double Z)> source)
    {
        return source
            .Where(p => !double.IsNaN(p.Progress) && !double.IsInfinity(p.Progress) && !double.IsNaN(p.X) && !double.IsInfinity(p.X) && !double.IsNaN(p.Z) && !double.IsInfinity(p.Z))
            .Select(p => (Math.Clamp(p.Progress, 0, 1), p.X, p.Z))
            .GroupBy(p => Math.Round(p.Item1, 5))
            .Select(g => (Progress: g.Average(p => p.Item1), X: g.Average(p => p.X), Z: g.Average(p => p.Z)))
            .OrderBy(p => p.Progress)
            .ToList();
    }

    /// <summary>
    /// The requested count is clamped to 250..2600, and count + 1 samples are taken so both
    /// progress 0 and 1 are included. Sources with fewer than 2 points are returned as a copy.
    /// </summary>
    private static List<(double Progress, double X, double Z)> BuildReferencePath(List<(double Progress, double X, double Z)> source, int targetCount)
    {
        if (source.Count < 2) return source.ToList();
        targetCount = Math.Clamp(targetCount, 250, 2600);
        var pts = new List<(double Progress, double X, double Z)>(targetCount + 1);
        for (int i = 0; i <= targetCount; i++)
        {
            var d = i / (double)targetCount;
            var p = InterpolatePosition(source, d);
            if (p is not null) pts.Add((d, p.Value.X, p.Value.Z));
        }
        return pts.Count >= 3 ? pts : source.ToList();
    }

    /// <summary>
    /// Rotates and shifts one path onto another without scaling. Both paths are sampled at 301
    /// equal progress steps and both sets of samples are centred. The angle is atan2 of the summed
    /// cross products over the summed dot products, which is the best-fit rotation in the
    /// least-squares sense. Each moving point is then turned about the moving centroid and moved to
    /// the reference centroid, and its progress is kept.
    /// </summary>
    private static List<(double Progress, double X, double Z)> AlignRigid2D(List<(double Progress, double X, double Z)> moving, List<(double Progress, double X, double Z)> reference)
    {
        if (moving.Count < 3 || reference.Count < 3) return moving.ToList();
        var samples = new List<(double mx, double mz, double rx, double rz)>();
        for (int i = 0; i <= 300; i++)
        {
            double d = i / 300.0;
            var m = InterpolatePosition(moving, d);
            var r = InterpolatePosition(reference, d);
            if (m is not null && r is not null) samples.Add((m.Value.X, m.Value.Z, r.Value.X, r.Value.Z));
        }
        if (samples.Count < 8) return moving.ToList();

        var mcx = samples.Average(p => p.mx);
        var mcz = samples.Average(p => p.mz);
        var rcx = samples.Average(p => p.rx);
        var rcz = samples.Average(p => p.rz);
        double sxx = 0, sxy = 0;
        foreach (var s in samples)
        {
            var ax = s.mx - mcx;
            var az = s.mz - mcz;
            var bx = s.rx - rcx;
            var bz = s.rz - rcz;
            sxx += ax * bx + az * bz;
            sxy += ax * bz - az * bx;
        }
        var theta = Math.Atan2(sxy, sxx);
        var cos = Math.Cos(theta);
        var sin = Math.Sin(theta);
        return moving.Select(p =>
        {
            var x0 = p.X - mcx;
            var z0 = p.Z - mcz;
            var x = cos * x0 - sin * z0 + rcx;
            var z = sin * x0 + cos * z0 + rcz;
            return (p.Progress, x, z);
        }).ToList();
    }

    /// <summary>
    /// Moves the reference sideways toward the comparison path. At each reference point it measures
    /// the signed distance to the comparison position at the same progress, along the left normal.
    /// That distance is clamped to ±maxLateralMeters, smoothed, and then applied as an offset.
    /// Points where the distance cannot be measured keep an offset of 0.
    /// </summary>
    private static List<(double Progress, double X, double Z)> BuildLateralCompareLine(List<(double Progress, double X, double Z)> reference, List<(double Progress, double X, double Z)> alignedCompare, double maxLateralMeters)
    {
        if (reference.Count < 3 || alignedCompare.Count < 3) return reference.ToList();

        var rawLateral = new double[reference.Count];
        for (int i = 0; i < reference.Count; i++)
        {
            var cur = reference[i];
            var comp = InterpolatePosition(alignedCompare, cur.Progress);
            if (comp is null) continue;

            // Tangent from the points two steps before and after; the index is clamped, so at the
            // ends it becomes one-sided.
            var prev = reference[Math.Max(0, i - 2)];
            var next = reference[Math.Min(reference.Count - 1, i + 2)];
            double tx = next.X - prev.X;
            double tz = next.Z - prev.Z;
            double len = Math.Sqrt(tx * tx + tz * tz);
            if (len < 0.000001) continue;
            tx /= len; tz /= len;
            // Normale gauche dans le plan X/Z.
            double nx = -tz, nz = tx;

            double dx = comp.Value.X - cur.X;
            double dz = comp.Value.Z - cur.Z;
            rawLateral[i] = Math.Clamp(dx * nx + dz * nz, -maxLateralMeters, maxLateralMeters);
        }

        // Les telemetria/mémoire peuvent envoyer de légers sauts d'axe. On les éteint comme une ligne de trajectoire: médian puis moyenne mobile.
        var median = new double[rawLateral.Length];
        // 7-wide median window (narrower at the ends); for an even count it takes the upper middle
        // value.
        for (int i = 0; i < rawLateral.Length; i++)
        {
            var window = new List<double>();
            for (int k = Math.Max(0, i - 3); k <= Math.Min(rawLateral.Length - 1, i + 3); k++) window.Add(rawLateral[k]);
            window.Sort();
            median[i] = window.Count == 0 ? rawLateral[i] : window[window.Count / 2];
        }

        var smoothed = new double[median.Length];
        // Then a moving average over up to 13 values.
        for (int i = 0; i < median.Length; i++)
        {
            double sum = 0; int n = 0;
            for (int k = Math.Max(0, i - 6); k <= Math.Min(median.Length - 1, i + 6); k++) { sum += median[k]; n++; }
            smoothed[i] = n > 0 ? sum / n : median[i];
        }

        // Contrainte de continuité: pas de saut latéral brutal.
        for (int i = 1; i < smoothed.Length; i++)
        {
            // Limits the change between neighbours to 0.35. The forward pass bounds rises, and the
            // backward pass bounds drops that the forward pass created. Example: 0 then 1.0
            // becomes 0 then 0.35.
            var delta = smoothed[i] - smoothed[i - 1];
            if (delta > 0.35) smoothed[i] = smoothed[i - 1] + 0.35;
            else if (delta < -0.35) smoothed[i] = smoothed[i - 1] - 0.35;
        }
        for (int i = smoothed.Length - 2; i >= 0; i--)
        {
            var delta = smoothed[i] - smoothed[i + 1];
            if (delta > 0.35) smoothed[i] = smoothed[i + 1] + 0.35;
            else if (delta < -0.35) smoothed[i] = smoothed[i + 1] - 0.35;
        }

        // Racing line désaxée du centre mais contenue: l'écart latéral est atténué puis borné.
        for (int i = 0; i < smoothed.Length; i++) smoothed[i] = Math.Clamp(smoothed[i] * 0.82, -maxLateralMeters, maxLateralMeters);

        // Final offsets are scaled by 0.82 before use, so a smoothed 2.0 m becomes 1.64 m. Points
        // with a zero-length tangent are copied unchanged.
        var output = new List<(double Progress, double X, double Z)>(reference.Count);
        for (int i = 0; i < reference.Count; i++)
        {
            var p = reference[i];
            var prev = reference[Math.Max(0, i - 2)];
            var next = reference[Math.Min(reference.Count - 1, i + 2)];
            double tx = next.X - prev.X;
            double tz = next.Z - prev.Z;
            double len = Math.Sqrt(tx * tx + tz * tz);
            if (len < 0.000001)
            {
                output.Add(p);
                continue;
            }
            tx /= len; tz /= len;
            double nx = -tz, nz = tx;
            output.Add((p.Progress, p.X + nx * smoothed[i], p.Z + nz * smoothed[i]));
        }
        return output;
    }

    /// <summary>
    /// Linear interpolation by progress through a path sorted by progress. A binary search finds
    /// the bracketing pair, and values outside the range return the nearest end. Example: points at
    /// 0.2 (X 10) and 0.4 (X 20) with distance 0.25 give ratio 0.25 and X 12.5. Returns null only
    /// for an empty path.
    /// </summary>
    private static (double X, double Z)? InterpolatePosition(List<(double Progress, double X, double Z)> pts, double distance)
    {
        if (pts.Count == 0) return null;
        if (pts.Count == 1) return (pts[0].X, pts[0].Z);
        distance = Math.Clamp(distance, 0, 1);
        if (distance <= pts[0].Progress) return (pts[0].X, pts[0].Z);
        if (distance >= pts[^1].Progress) return (pts[^1].X, pts[^1].Z);
        int lo = 0, hi = pts.Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (pts[mid].Progress <= distance) lo = mid; else hi = mid;
        }
        var a = pts[lo];
        var b = pts[hi];
        var ratio = (distance - a.Progress) / Math.Max(0.0000001, b.Progress - a.Progress);
        return (a.X + (b.X - a.X) * ratio, a.Z + (b.Z - a.Z) * ratio);
    }

    /// <summary>
    /// A position within 0.001 of the origin on both axes counts as absent.
    /// </summary>
    private static bool HasPosition(double x, double z) => Math.Abs(x) > 0.001 || Math.Abs(z) > 0.001;
}
