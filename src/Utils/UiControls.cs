/*
 * Shared WinForms building blocks for the app's pages: rounded-shape drawing helpers, a fading
 * outline for new rows, a slim scrollbar bound to a scrollable panel, and several self-painted
 * controls (track tile background, cross-fade cover, site picture, rating badge, progress bar,
 * loading overlay). Site pictures flow from SiteAssetImageCache, which downloads them on a worker
 * thread and calls back, to SiteAssetImageControl, which moves the callback onto the UI thread
 * with BeginInvoke and reads the cache again. Local track pictures are read from disk once per key
 * and cached, and misses are cached too. Each control paints itself in OnPaint and calls
 * Invalidate after every setter, so a state change shows on the next paint.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace TalvaVik;

/// <summary>One row wanted in a feed list: its stable key and how to build it.</summary>
internal sealed record FeedRowSpec(string Key, Func<Control> Build);

/// <summary>Tag put on a built feed row so the next sync can find it by key.</summary>
internal sealed record FeedRowIdentity(string Key);

/// <summary>The three clock labels of an upcoming race row and the timing they show.</summary>
internal sealed record UpcomingClockBinding(DateTimeOffset? NextStart, DateTimeOffset? SessionEnd, bool IsLive, int? MinutesRemaining, Label Main, Label Status, Label Detail);

/// <summary>Rounded shapes that tolerate empty rectangles and radii larger than the shape.</summary>
internal static class GraphicsRoundedExtensions
{
    public static void FillRoundedRectangleSafe(this Graphics g, Brush brush, RectangleF rect, float radius)
    {
        // An empty or inverted rectangle draws nothing. Without this guard, Path and the GDI+
        // calls would get a shape with no area.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        using var path = Path(rect, radius);
        // Path gives null when the clamped radius is under one pixel, and a square-cornered
        // rectangle is drawn instead.
        if (path is null) g.FillRectangle(brush, rect); else g.FillPath(brush, path);
    }

    public static void DrawRoundedRectangleSafe(this Graphics g, Pen pen, RectangleF rect, float radius)
    {
        if (rect.Width <= 0 || rect.Height <= 0) return;
        using var path = Path(rect, radius);
        if (path is null) g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height); else g.DrawPath(pen, path);
    }

    private static GraphicsPath? Path(RectangleF r, float radius)
    {
        // The radius is capped at half the shorter side and truncated to whole pixels. A 40×10
        // rectangle with radius 12 gets d = 5, and a radius of 0.6 gets d = 0, which gives null.
        int d = (int)Math.Min(radius, Math.Min(r.Width, r.Height) / 2f);
        // Rectangle.Round snaps the float rectangle to whole pixels before the path is built, so
        // the rounded shape can sit up to half a pixel away from the float bounds.
        return d < 1 ? null : TalvaVik.Utils.HudPanel.RoundedRect(Rectangle.Round(r), d);
    }
}

internal static class UiMotion
{
    /// <summary>
    /// Draws a fading accent outline over the control for durationMs, e.g. on a new feed row.
    /// </summary>
    public static void Pulse(Control control, Color accent, int durationMs)
    {
        if (control.IsDisposed || durationMs <= 0) return;
        // started and strength are captured by both lambdas below. The tick computes strength and
        // the paint handler reads it, all on the UI thread. Each call adds its own handler and
        // timer, so overlapping pulses on one control fade independently.
        var started = DateTime.UtcNow;
        float strength = 1f;
        PaintEventHandler paint = (_, e) =>
        {
            // Once strength reaches 0 the outline is skipped. This also keeps the alpha below from
            // going negative, which Color.FromArgb would reject.
            if (strength <= 0f || control.Width < 3 || control.Height < 3) return;
            // The alpha follows strength: 220 at the start, 110 when half faded.
            using var pen = new Pen(Color.FromArgb((int)(220 * strength), accent), 2f);
            e.Graphics.DrawRectangle(pen, 1, 1, control.Width - 3, control.Height - 3);
        };
        control.Paint += paint;
        var timer = new System.Windows.Forms.Timer { Interval = 30 };
        timer.Tick += (_, _) =>
        {
            // A linear fade by wall-clock time rather than by tick count, so a slow timer does not
            // stretch the pulse. With durationMs 700, after 350 ms strength = 1 - 350/700 = 0.5.
            strength = 1f - (float)((DateTime.UtcNow - started).TotalMilliseconds / durationMs);
            // Stops, disposes and unhooks on the same tick, so no later paint draws the outline.
            // The Invalidate after the block then repaints the control without it.
            if (strength <= 0f || control.IsDisposed)
            {
                timer.Stop();
                timer.Dispose();
                control.Paint -= paint;
            }
            if (!control.IsDisposed) control.Invalidate();
        };
        timer.Start();
        // The first repaint draws the outline at full strength before the first tick, 30 ms later.
        control.Invalidate();
    }

    public static void PulseFirstRow(FlowLayoutPanel? list, Color accent)
    {
        if (list == null || list.IsDisposed || list.Controls.Count == 0) return;
        // Controls[0] is the first row in the panel's flow order; it gets a fixed 700 ms pulse.
        Pulse(list.Controls[0], accent, 700);
    }

    /// <summary>
    /// DoubleBuffered is protected on Control, so it is reached by reflection with NonPublic
    /// binding. If the property is not found, the field is null and the ?. in the next method skips
    /// the call.
    /// </summary>
    private static readonly PropertyInfo? DoubleBufferedProperty =
        typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);

    public static void EnableDoubleBufferingRecursive(Control root)
    {
        // Exceptions are swallowed so that one control that refuses the setting does not stop the
        // walk. Only controls present at call time are changed; children added later keep their
        // own setting.
        try { DoubleBufferedProperty?.SetValue(root, true, null); } catch { }
        foreach (Control child in root.Controls) EnableDoubleBufferingRecursive(child);
    }
}

internal class BufferedFlowLayoutPanel : FlowLayoutPanel
{
    public BufferedFlowLayoutPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }
}

/// <summary>
/// Slim vertical scrollbar that drives the target's AutoScrollPosition: drag the thumb, click the
/// track to page, or use the wheel.
/// </summary>
internal class BridgeScrollBar : Control
{
    private ScrollableControl? _target;
    /// <summary>
    /// -1 means no drag is in progress. During a drag it holds the distance from the thumb top to
    /// the point where the mouse was pressed, so the thumb keeps its grip point instead of jumping
    /// its top to the cursor.
    /// </summary>
    private int _dragOffset = -1;

    public BridgeScrollBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
    }

    public ScrollableControl? Target
    {
        get => _target;
        set
        {
            // The old target is unhooked first; otherwise a replaced target would keep
            // invalidating this bar and keep it referenced.
            if (_target != null)
            {
                _target.Scroll -= TargetChanged;
                _target.MouseWheel -= TargetChanged;
                _target.Layout -= TargetChanged;
            }
            _target = value;
            if (_target != null)
            {
                // A repaint follows scrolling, wheel turns and layout. Layout matters because
                // adding or removing rows changes DisplayRectangle, and with it the thumb size.
                _target.Scroll += TargetChanged;
                _target.MouseWheel += TargetChanged;
                _target.Layout += TargetChanged;
            }
            Invalidate();
        }
    }

    private void TargetChanged(object? sender, EventArgs e) => Invalidate();

    /// <summary>
    /// Never less than the visible height, so the scrollable range content - view is never
    /// negative.
    /// </summary>
    private int ContentHeight => _target == null ? 0 : Math.Max(_target.DisplayRectangle.Height, _target.ClientSize.Height);
    /// <summary>
    /// AutoScrollPosition.Y is zero or negative when scrolled down, so it is negated to give a
    /// downward offset of zero or more.
    /// </summary>
    private int ScrollOffset => _target == null ? 0 : -_target.AutoScrollPosition.Y;

    private Rectangle ThumbBounds()
    {
        if (_target == null) return Rectangle.Empty;
        int content = ContentHeight, view = _target.ClientSize.Height;
        // No thumb when everything fits, when the target has no height, or when the bar is 8 px
        // tall or less. Paint and mouse handling treat the empty rectangle as "nothing to scroll".
        if (content <= view || view <= 0 || Height <= 8) return Rectangle.Empty;
        // The thumb size is proportional to view/content, with a minimum of 24 px. With bar Height
        // 200, view 400 and content 1000, thumb = 80. At offset 300, top = (200 - 80) * 300 / 600
        // = 60.
        int thumb = Math.Max(24, Height * view / content);
        // The multiplication is done in long so that a tall bar times a large offset cannot
        // overflow int before the division.
        int top = (int)((long)(Height - thumb) * ScrollOffset / Math.Max(1, content - view));
        return new Rectangle(2, Math.Max(0, Math.Min(Height - thumb, top)), Width - 4, thumb);
    }

    private void ScrollTo(int offset)
    {
        if (_target == null) return;
        int max = Math.Max(0, ContentHeight - _target.ClientSize.Height);
        // The AutoScrollPosition setter takes positive offsets while the getter returns negative
        // ones. X is therefore negated to keep the horizontal position, and Y is clamped to
        // 0..max.
        _target.AutoScrollPosition = new Point(-_target.AutoScrollPosition.X, Math.Max(0, Math.Min(max, offset)));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var thumb = ThumbBounds();
        if (thumb.IsEmpty) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var track = new SolidBrush(Color.FromArgb(40, 255, 255, 255));
        e.Graphics.FillRoundedRectangleSafe(track, new RectangleF(Width / 2f - 1.5f, 0, 3, Height), 1.5f);
        // The thumb is fully opaque while dragged and semi-transparent otherwise.
        using var brush = new SolidBrush(_dragOffset >= 0 ? Color.FromArgb(94, 218, 255) : Color.FromArgb(150, 94, 218, 255));
        e.Graphics.FillRoundedRectangleSafe(brush, thumb, (Width - 4) / 2f);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var thumb = ThumbBounds();
        if (thumb.IsEmpty || _target == null) return;
        if (thumb.Contains(e.Location))
        {
            // Capture keeps mouse moves and the release coming to this bar even when the pointer
            // leaves it during the drag.
            _dragOffset = e.Y - thumb.Top;
            Capture = true;
        }
        else
        {
            // A click on the track pages by one full view height, toward the side of the thumb
            // that was clicked.
            int page = _target.ClientSize.Height;
            ScrollTo(ScrollOffset + (e.Y < thumb.Top ? -page : page));
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragOffset < 0 || _target == null) return;
        var thumb = ThumbBounds();
        // This maps the thumb top (e.Y - _dragOffset) from 0..range onto 0..scrollable height.
        // With range 120 and scrollable height 600, a thumb top at 30 gives offset 150. ScrollTo
        // clamps values past either end.
        int range = Math.Max(1, Height - thumb.Height);
        int content = ContentHeight - _target.ClientSize.Height;
        ScrollTo((int)((long)(e.Y - _dragOffset) * content / range));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any button release ends the drag and brings the thumb back to its idle colour.
        _dragOffset = -1;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // 120 wheel units count as one notch, and each notch moves 48 px. One notch down (Delta
        // -120) gives +48. The integer division makes deltas smaller than 120 move nothing.
        ScrollTo(ScrollOffset - e.Delta / 120 * 48);
    }
}

/// <summary>
/// Panel painting an optional track picture, cover-fitted and darkened so the tile text stays
/// readable.
/// </summary>
internal class EventTrackPanel : Panel
{
    private Image? _trackBackgroundImage;

    public EventTrackPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public Image? TrackBackgroundImage
    {
        get => _trackBackgroundImage;
        set { _trackBackgroundImage = value; Invalidate(); }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        var image = _trackBackgroundImage;
        if (image == null || Width <= 0 || Height <= 0) return;
        // Cover fit: the larger of the two scales fills both dimensions, and the overflow is
        // cropped by centring. For a 300×100 panel and a 600×400 picture, the scales are 0.5 and
        // 0.25. With 0.5 the picture is drawn at 300×200, at y = -50.
        float scale = Math.Max((float)Width / image.Width, (float)Height / image.Height);
        float w = image.Width * scale, h = image.Height * scale;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(image, (Width - w) / 2f, (Height - h) / 2f, w, h);
        // The shade goes from alpha 120 on the left to 225 on the right, so the picture stays most
        // visible on the left of the tile.
        using var shade = new LinearGradientBrush(ClientRectangle, Color.FromArgb(120, 8, 10, 18), Color.FromArgb(225, 8, 10, 18), LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(shade, ClientRectangle);
    }
}

/// <summary>
/// Local track pictures for event tiles: Assets/tracks/&lt;name&gt;.png or .jpg next to the program,
/// looked up by track then by event name. Null when none is shipped.
/// </summary>
internal static class EventTrackBackgrounds
{
    /// <summary>
    /// Keys are compared ignoring case, and a null value records a miss, so a picture that is
    /// missing or unreadable is looked for only once per run. The same Image instance is returned
    /// to every caller, so callers must not dispose it.
    /// </summary>
    private static readonly Dictionary<string, Image?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Image? GetImage(string track, string eventName)
    {
        foreach (var name in new[] { track, eventName })
        {
            // The file key is the trimmed, lower-cased name with every character that is not a
            // letter or digit turned into '_', then stripped of outer underscores. For example, "
            // Le Mans 24h" becomes "le_mans_24h".
            var key = new string((name ?? string.Empty).Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
            if (key.Length == 0) continue;
            if (!Cache.TryGetValue(key, out var image))
            {
                image = null;
                // .png is tried before .jpg. A file that fails to load falls through to the next
                // extension.
                foreach (var ext in new[] { ".png", ".jpg" })
                {
                    var path = Path.Combine(AppContext.BaseDirectory, "Assets", "tracks", key + ext);
                    if (!File.Exists(path)) continue;
                    try
                    {
                        // The picture is copied into a new Bitmap so that the disposed original
                        // releases the file; Image.FromFile keeps its file locked while the image
                        // lives.
                        using var raw = Image.FromFile(path);
                        image = new Bitmap(raw);
                        break;
                    }
                    catch { }
                }
                Cache[key] = image;
            }
            // The track name wins. The event name is tried only when the track name gives no
            // picture.
            if (image != null) return image;
        }
        return null;
    }
}

/// <summary>
/// Covers a control while its content changes: the new picture under the old one, whose opacity
/// drops as Progress goes from 0 to 1. Owns both bitmaps.
/// </summary>
internal sealed class CrossFadeSnapshotControl : Control
{
    private readonly Bitmap _from;
    private readonly Bitmap _to;

    public CrossFadeSnapshotControl(Bitmap from, Bitmap to)
    {
        _from = from;
        _to = to;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    public float Progress { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The new picture is drawn fully opaque first, so only the old one fades over it.
        e.Graphics.DrawImage(_to, 0, 0, _to.Width, _to.Height);
        // Matrix33 scales alpha. At Progress 0.25 the old picture is drawn at 75% opacity over the
        // new one, and at 1 it has vanished. The clamp keeps Progress values outside 0..1 valid.
        // Setting Progress does not repaint, so the caller must Invalidate after each step.
        var matrix = new ColorMatrix { Matrix33 = Math.Max(0f, Math.Min(1f, 1f - Progress)) };
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(matrix);
        e.Graphics.DrawImage(_from, new Rectangle(0, 0, _from.Width, _from.Height), 0, 0, _from.Width, _from.Height, GraphicsUnit.Pixel, attributes);
    }

    protected override void Dispose(bool disposing)
    {
        // Both bitmaps are disposed with the control, so whoever passed them in must not use them
        // afterwards.
        if (disposing)
        {
            _from.Dispose();
            _to.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Downloads site pictures (logos, event images) in the background, trying each candidate URL in
/// turn until one answers with an image; results stay in memory for the session.
/// </summary>
internal static class SiteAssetImageCache
{
    /// <summary>
    /// One shared client for all downloads, with each request given up after 12 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Gate guards both dictionaries, which are read on the UI thread and written by the download
    /// task.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Results keyed by the joined URL list. A null value means every URL failed, and that set is
    /// not tried again this session.
    /// </summary>
    private static readonly Dictionary<string, Image?> Images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A key is present here only while its download is running, and its list holds every callback
    /// waiting for it.
    /// </summary>
    private static readonly Dictionary<string, List<Action>> Pending = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the picture when it is already loaded; otherwise starts (once) the download and
    /// returns null, and onLoaded runs on a worker thread when the picture arrives.
    /// </summary>
    public static Image? GetCachedOrQueue(IEnumerable<string> candidateUrls, Action onLoaded)
    {
        // Blank entries are dropped, the rest are trimmed, and duplicates are removed. An empty
        // list returns null without queuing anything, and onLoaded is then never called.
        var urls = candidateUrls.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct().ToList();
        if (urls.Count == 0) return null;
        // The key keeps the URL order, so the same URLs in a different order are a separate entry
        // and a separate download.
        var key = string.Join("\n", urls);
        lock (Gate)
        {
            if (Images.TryGetValue(key, out var image)) return image;
            // A download for this key is already running, so the callback joins its list and no
            // second download starts.
            if (Pending.TryGetValue(key, out var waiting))
            {
                waiting.Add(onLoaded);
                return null;
            }
            // The first caller registers the key inside the lock and starts the download outside
            // it, so the network wait never holds Gate.
            Pending[key] = new List<Action> { onLoaded };
        }
        _ = Task.Run(async () =>
        {
            Image? loaded = null;
            // URLs are tried in order and the first that decodes as a picture wins.
            foreach (var url in urls)
            {
                loaded = await TryDownloadAsync(url).ConfigureAwait(false);
                if (loaded != null) break;
            }
            List<Action> callbacks;
            lock (Gate)
            {
                // The result is stored before the callbacks run, so a callback that reads the
                // cache again finds it. A null result is stored too.
                Images[key] = loaded;
                callbacks = Pending[key];
                Pending.Remove(key);
            }
            // When every URL fails, the waiting callbacks are dropped without being called.
            if (loaded == null) return;
            foreach (var callback in callbacks)
            {
                // Callbacks run on a thread-pool thread, and an exception from one is swallowed so
                // the others still run.
                try { callback(); } catch { }
            }
        });
        return null;
    }

    private static async Task<Image?> TryDownloadAsync(string url)
    {
        try
        {
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // The whole body is read into memory and copied into a Bitmap. Image.FromStream needs
            // its stream kept open for the image's life, and the copy lets the stream be disposed
            // here.
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            using var stream = new MemoryStream(bytes);
            using var raw = Image.FromStream(stream);
            return new Bitmap(raw);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Site picture (brand logo, event image) drawn zoomed inside the padding; shows nothing until
/// one of the candidate URLs has loaded.
/// </summary>
internal class SiteAssetImageControl : Control
{
    private readonly string[] _urls;
    private Image? _image;

    public SiteAssetImageControl(IEnumerable<string> candidateUrls)
    {
        _urls = candidateUrls.ToArray();
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        // A picture already cached shows at once. Otherwise the download is queued and
        // OnImageLoaded fires when it arrives.
        _image = SiteAssetImageCache.GetCachedOrQueue(_urls, OnImageLoaded);
    }

    private void OnImageLoaded()
    {
        try
        {
            // Without a handle, BeginInvoke cannot reach the UI thread. In that case the control
            // relies on OnHandleCreated to ask the cache again.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // By now Images holds the result, so this returns the picture without queuing the
                // empty callback.
                _image = SiteAssetImageCache.GetCachedOrQueue(_urls, () => { });
                Invalidate();
            }));
        }
        catch { }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This asks again only when no picture is held yet, which covers a load that finished
        // before the handle existed.
        _image ??= SiteAssetImageCache.GetCachedOrQueue(_urls, OnImageLoaded);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var image = _image;
        var area = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal, Height - Padding.Vertical);
        if (image == null || area.Width <= 0 || area.Height <= 0) return;
        // Zoom fit: the smaller scale keeps the whole picture inside the padded area. For a 100×50
        // area and a 200×200 picture, scale 0.25 draws it 50×50 at a 25 px horizontal offset.
        float scale = Math.Min((float)area.Width / image.Width, (float)area.Height / image.Height);
        float w = image.Width * scale, h = image.Height * scale;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(image, area.X + (area.Width - w) / 2f, area.Y + (area.Height - h) / 2f, w, h);
    }
}

/// <summary>
/// Header badge for a site rating: "DR" / "SR", the division badge (e.g. G2) and the score, in
/// the division's colour; a dash when the site has no score.
/// </summary>
internal class DorsanexRatingBadge : Control
{
    private string _label = "DR";
    private string _badge = string.Empty;
    private double _score;
    private bool _available;

    public DorsanexRatingBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Size = new Size(96, 30);
    }

    public void SetRating(string label, string badge, double score, bool available)
    {
        // Nulls become empty strings, and the badge is trimmed because its first letter picks the
        // colour.
        _label = label ?? string.Empty;
        _badge = (badge ?? string.Empty).Trim();
        _score = score;
        _available = available;
        Invalidate();
    }

    /// <summary>
    /// Grey when no rating is available. Otherwise the colour is picked by the badge's first
    /// letter, ignoring case: P, G, S and B each have a colour, and any other badge, including an
    /// empty one, gets cyan. "G2", for example, is drawn in the gold tone.
    /// </summary>
    private Color Accent => !_available ? Color.FromArgb(120, 128, 142)
        : _badge.StartsWith("P", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(84, 225, 191)
        : _badge.StartsWith("G", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(255, 196, 46)
        : _badge.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(205, 218, 238)
        : _badge.StartsWith("B", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(205, 127, 50)
        : Color.FromArgb(94, 218, 255);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width < 8 || Height < 8) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var accent = Accent;
        // The half-pixel inset keeps the 1 px border sharp and inside the control's bounds.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        float radius = Math.Min(Height / 2f, 12f);
        using (var fill = new SolidBrush(Color.FromArgb(40, accent))) g.FillRoundedRectangleSafe(fill, rect, radius);
        using (var pen = new Pen(Color.FromArgb(170, accent), 1f)) g.DrawRoundedRectangleSafe(pen, rect, radius);
        // The score is rounded with no decimals. With label "DR", badge "G2" and score 1523.6 the
        // text is "DR G2 · 1524"; without a badge it is "DR 1524"; when unavailable it is "DR —".
        var text = !_available ? $"{_label} —"
            : _badge.Length > 0 ? $"{_label} {_badge} · {_score:0}" : $"{_label} {_score:0}";
        using var font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold);
        TextRenderer.DrawText(g, text, font, Rectangle.Round(rect), _available ? accent : Color.FromArgb(172, 183, 207),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}

/// <summary>Thin rounded progress bar with its caption drawn over it.</summary>
internal class SiteProgressBar : Control
{
    private double _percent;
    private Color _accent = Color.FromArgb(94, 218, 255);

    public SiteProgressBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(230, 236, 245);
        Size = new Size(120, 16);
    }

    public void SetProgress(double percent, Color accent, string text)
    {
        // NaN is tested first because Math.Max and Math.Min pass NaN through; it becomes 0. Other
        // values are clamped to 0..100.
        _percent = double.IsNaN(percent) ? 0 : Math.Max(0, Math.Min(100, percent));
        _accent = accent;
        Text = text ?? string.Empty;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width < 4 || Height < 4) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var track = new RectangleF(0, 0, Width - 1, Height - 1);
        using (var back = new SolidBrush(Color.FromArgb(28, 34, 46))) g.FillRoundedRectangleSafe(back, track, Height / 2f);
        // The fill width is proportional to the percent. At 40% on a 121 px bar it is 48 px. A
        // fill narrower than 2 px loses its rounding, and 0% draws nothing.
        var fill = new RectangleF(0, 0, (float)((Width - 1) * _percent / 100.0), Height - 1);
        using (var brush = new SolidBrush(_accent)) g.FillRoundedRectangleSafe(brush, fill, Height / 2f);
        if (Text.Length == 0) return;
        // The font follows the bar height at 45%, with a floor of 6 pt.
        using var font = new Font("Segoe UI Semibold", Math.Max(6f, Height * 0.45f), FontStyle.Bold);
        // Dark text once the fill reaches the centred caption, so it stays readable on light accents.
        TextRenderer.DrawText(g, Text, font, ClientRectangle, _percent >= 50 ? Color.FromArgb(12, 14, 22) : ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>
/// Full-window cover shown while the app starts or a page builds: a turning arc and a status line.
/// </summary>
internal class PageLoadingOverlay : Control
{
    /// <summary>
    /// 40 ms ticks at 12° each make one full turn every 30 ticks, which is 1.2 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 40 };
    private string _status = string.Empty;
    private int _angle;

    public PageLoadingOverlay()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(8, 10, 18);
        _spin.Tick += (_, _) =>
        {
            _angle = (_angle + 12) % 360;
            Invalidate();
        };
    }

    public void ShowLoading(string status)
    {
        _status = status ?? string.Empty;
        Visible = true;
        // The timer runs only while the overlay is shown, so a hidden overlay never repaints
        // itself.
        _spin.Start();
        Invalidate();
    }

    public void HideLoading()
    {
        _spin.Stop();
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The ring of 44 px diameter sits 20 px above the centre. Its bottom is at cy + 22, and
        // the status line starts 14 px below it, at cy + 36.
        int cx = Width / 2, cy = Height / 2 - 20;
        var ring = new Rectangle(cx - 22, cy - 22, 44, 44);
        using (var track = new Pen(Color.FromArgb(42, 50, 66), 4f)) g.DrawEllipse(track, ring);
        // A 100° arc starting at _angle on top of a darker full ring.
        using (var arc = new Pen(Color.FromArgb(255, 122, 26), 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(arc, ring, _angle, 100);
        using var font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        TextRenderer.DrawText(g, _status, font, new Rectangle(0, cy + 36, Width, 28), Color.FromArgb(172, 183, 207),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed with the control.
        if (disposing) _spin.Dispose();
        base.Dispose(disposing);
    }
}
