/*
 * Shows a borderless, topmost startup window: it loads optional background and brand images from
 * the Assets folder beside the executable, then stacks a brand picture, a spinner, a status label
 * and a version label over a dimmed background with a framed edge. Other threads update the text
 * through SetStatus and close the window through CloseSafe, and both calls are marshalled onto the
 * UI thread. The spinner runs from the first Shown event until FormClosed, and Dispose releases
 * the spinner and both images.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalvaVik;

internal sealed class StartupSplashForm : Form
{
    private readonly Label _statusLabel;
    private readonly SpinnerRing _spinner;
    /// <summary>
    /// Stays null when the file is missing or fails to load; OnPaintBackground then fills the
    /// window with BackColor instead.
    /// </summary>
    private Image? _backgroundImage;
    private Image? _brandImage;

    public StartupSplashForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(720, 420);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(4, 9, 15);
        DoubleBuffered = true;

        try
        {
            var bgPath = Path.Combine(AppContext.BaseDirectory, "Assets", "UiTheme", "bridge_background.png");
            if (File.Exists(bgPath))
            {
                // Copying into a new Bitmap and disposing the loaded image frees the file lock
                // that Image.FromFile holds; the empty catch just leaves the field null.
                using (var image = Image.FromFile(bgPath)) _backgroundImage = new Bitmap(image);
            }
        }
        catch { }

        try
        {
            var brandPath = Path.Combine(AppContext.BaseDirectory, "Assets", "bridge_brand_slogan.png");
            if (File.Exists(brandPath))
            {
                using (var image = Image.FromFile(brandPath)) _brandImage = new Bitmap(image);
            }
        }
        catch { }

        // Centred horizontally: (720 - 500) / 2 = 110, so the box spans x 110 to 610; a null image
        // leaves it blank.
        var brand = new PictureBox
        {
            BackColor = Color.Transparent,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = _brandImage,
            Size = new Size(500, 166),
            Location = new Point((ClientSize.Width - 500) / 2, 34)
        };
        Controls.Add(brand);

        // Centred the same way: (720 - 70) / 2 = 325.
        _spinner = new SpinnerRing
        {
            Size = new Size(70, 70),
            Location = new Point((ClientSize.Width - 70) / 2, 225),
            BackColor = Color.Transparent
        };
        Controls.Add(_spinner);

        // Width 720 - 80 = 640 starting at x 40 leaves a 40-pixel margin on each side; the version
        // label below uses the same span.
        _statusLabel = new Label
        {
            AutoSize = false,
            Size = new Size(ClientSize.Width - 80, 30),
            Location = new Point(40, 307),
            Text = "Préparation de BrinoDex Bridge Pro…",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(232, 238, 245),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold)
        };
        Controls.Add(_statusLabel);

        var version = new Label
        {
            AutoSize = false,
            Size = new Size(ClientSize.Width - 80, 22),
            Location = new Point(40, 342),
            Text = "v1.16",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(150, 166, 184),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Regular)
        };
        Controls.Add(version);

        // Paint handlers run after OnPaintBackground, so the border and line land on top of the
        // shaded image.
        Paint += (_, e) => DrawSplashChrome(e.Graphics);
        Shown += (_, _) => _spinner.Start();
        FormClosed += (_, _) => _spinner.Stop();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (_backgroundImage == null)
        {
            e.Graphics.Clear(BackColor);
            return;
        }

        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        e.Graphics.DrawImage(_backgroundImage, ClientRectangle);
        // Alpha 122 of 255 lays a partly transparent dark wash over the picture so the light text
        // stays readable.
        using var shade = new SolidBrush(Color.FromArgb(122, 2, 7, 12));
        e.Graphics.FillRectangle(shade, ClientRectangle);
    }

    private void DrawSplashChrome(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var border = new Pen(Color.FromArgb(225, 255, 104, 0), 1.2f);
        // Subtracting 1 keeps the right and bottom edges inside the client area; at 720x420 the
        // frame ends at 719,419.
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        using var glowLine = new Pen(Color.FromArgb(95, 53, 208, 255), 1.0f);
        // Inset 42 pixels from each side and 46 from the bottom; at height 420 the line sits at y
        // 374.
        g.DrawLine(glowLine, 42, Height - 46, Width - 42, Height - 46);
    }

    /// <summary>
    /// Off the UI thread it posts itself with BeginInvoke and returns, and the posted call checks
    /// disposal again; if BeginInvoke throws, the update is dropped. Blank or whitespace text shows
    /// a fallback loading message.
    /// </summary>
    public void SetStatus(string text)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action<string>(SetStatus), text); }
            catch { }
            return;
        }
        _statusLabel.Text = string.IsNullOrWhiteSpace(text) ? "Chargement…" : text;
    }

    /// <summary>
    /// Same marshalling as SetStatus, so Close always runs on the UI thread and never on a disposed
    /// form.
    /// </summary>
    public void CloseSafe()
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(CloseSafe)); }
            catch { }
            return;
        }
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _spinner.Dispose();
            _backgroundImage?.Dispose();
            _brandImage?.Dispose();
        }
        base.Dispose(disposing);
    }

    private sealed class SpinnerRing : Control
    {
        /// <summary>
        /// A Forms timer ticks on the UI thread, so _angle and Invalidate need no locking; 16 ms
        /// gives about 60 frames a second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 16 };
        private float _angle;

        public SpinnerRing()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            _timer.Tick += (_, _) =>
            {
                // Advances 6.5 degrees per tick and wraps into [0, 360): after 56 ticks 364
                // becomes 4.
                _angle = (_angle + 6.5F) % 360F;
                Invalidate();
            };
        }

        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 9-pixel inset leaves room for the 10-pixel glow pen, which reaches 5 pixels
            // outside the arc; a 70x70 control gives a 52x52 ring.
            var rect = new RectangleF(9, 9, Width - 18, Height - 18);
            using var backgroundPen = new Pen(Color.FromArgb(80, 92, 112, 130), 5.0F) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(backgroundPen, rect, 0, 360);
            using var outerGlow = new Pen(Color.FromArgb(60, 255, 104, 0), 10.0F) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // Glow and solid arc share the same start and 110-degree sweep; drawing the glow first
            // keeps the solid arc on top.
            g.DrawArc(outerGlow, rect, _angle, 110);
            using var arcPen = new Pen(Color.FromArgb(255, 255, 112, 0), 5.0F) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(arcPen, rect, _angle, 110);
            // Places the dot at the arc's leading end in radians. With _angle 0 the end is at 110
            // degrees: centre 35, so x ≈ 35 - 0.34 * 26 ≈ 26.1 and y ≈ 35 + 0.94 * 26 ≈ 59.4.
            var angle = (_angle + 110F) * (float)Math.PI / 180F;
            var cx = rect.Left + rect.Width / 2;
            var cy = rect.Top + rect.Height / 2;
            var x = cx + (float)Math.Cos(angle) * rect.Width / 2;
            var y = cy + (float)Math.Sin(angle) * rect.Height / 2;
            using var dot = new SolidBrush(Color.FromArgb(255, 53, 208, 255));
            // Offsetting by half the 6.4 diameter centres the dot on that point.
            g.FillEllipse(dot, x - 3.2F, y - 3.2F, 6.4F, 6.4F);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer also ends its ticks, so Invalidate is not called after disposal.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
