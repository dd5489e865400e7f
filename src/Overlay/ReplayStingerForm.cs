/*
 * Shows a borderless, topmost banner reading REPLAY or LIVE on a screen-sized form whose magenta
 * background is keyed out as transparent. Play records a start time and starts a 16 ms timer. Each
 * tick repaints until 1.15 seconds have passed, then hides the form and resets the start time to
 * MinValue, the idle marker OnPaint checks. OnPaint derives every fade and sweep value from
 * elapsed time rather than counting frames, so a late tick only makes the motion coarser.
 */
using System.Drawing.Drawing2D;

namespace TalvaVik.Overlay
{
    /// <summary>
    /// Overlay plein écran très court, transparent : il sert de stinger lors du passage
    /// en Replay ou du retour au direct. L'animation ne dure qu'une à deux secondes.
    /// </summary>
    internal sealed class ReplayStingerForm : Form
    {
        /// <summary>
        /// 16 ms between ticks gives about 62 repaints per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
        /// <summary>
        /// MinValue means no animation is running; both the tick handler and OnPaint return early
        /// on it.
        /// </summary>
        private DateTime _startedUtc = DateTime.MinValue;
        private string _label = "LIVE";
        private bool _replay;
        private const double DurationSeconds = 1.15;

        public ReplayStingerForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            DoubleBuffered = true;
            // Falls back to the working area when PrimaryScreen is null.
            Bounds = Screen.PrimaryScreen?.Bounds ?? SystemInformation.WorkingArea;
            _timer.Tick += (_, _) =>
            {
                if (_startedUtc == DateTime.MinValue) return;
                if ((DateTime.UtcNow - _startedUtc).TotalSeconds >= DurationSeconds)
                {
                    Hide();
                    _startedUtc = DateTime.MinValue;
                    _timer.Stop();
                    return;
                }
                Invalidate();
            };
        }

        /// <summary>
        /// Calling Play while an animation is running restarts the clock from now and switches the
        /// label. A target under 100 px in either dimension is replaced by the primary screen
        /// bounds, so an 80 by 600 target gives a full-screen stinger.
        /// </summary>
        public void Play(bool toReplay, Rectangle? targetBounds = null)
        {
            _replay = toReplay;
            _label = toReplay ? "REPLAY" : "LIVE";
            Rectangle bounds = targetBounds ?? Screen.PrimaryScreen?.Bounds ?? SystemInformation.WorkingArea;
            if (bounds.Width < 100 || bounds.Height < 100)
            {
                bounds = Screen.PrimaryScreen?.Bounds ?? SystemInformation.WorkingArea;
            }
            Bounds = bounds;
            _startedUtc = DateTime.UtcNow;
            Opacity = .98;
            if (!Visible) Show();
            BringToFront();
            _timer.Start();
            Invalidate();
        }

        /// <summary>
        /// The form is shown without taking focus, so keyboard input stays with the window that was
        /// active before.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_startedUtc == DateTime.MinValue) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // t is progress from 0 to 1 over DurationSeconds. intro rises over the first 34%
            // (about 0.39 s) and outro over the last 32%, from about 0.78 s; alpha is intro times
            // one minus outro. At t = 0.17, intro is Smooth(0.5) = 0.5 and outro is 0, so alpha =
            // 0.5. For t between 0.34 and 0.68, alpha is 1.
            float t = Math.Clamp((float)((DateTime.UtcNow - _startedUtc).TotalSeconds / DurationSeconds), 0f, 1f);
            float intro = Smooth(Math.Clamp(t / .34f, 0f, 1f));
            float outro = Smooth(Math.Clamp((t - .68f) / .32f, 0f, 1f));
            float alpha = Math.Clamp(intro * (1f - outro), 0f, 1f);
            float sweep = Smooth(t);
            int w = Width;
            int h = Height;

            // The replay variant uses dark reds with an orange accent, and the live variant dark
            // blues with a cyan accent. Every alpha channel is scaled by alpha, so the whole frame
            // fades together.
            Color cyan = _replay ? Color.FromArgb((int)(220 * alpha), 110, 0, 0) : Color.FromArgb((int)(220 * alpha), 0, 38, 95);
            Color dark = _replay ? Color.FromArgb((int)(220 * alpha), 8, 4, 10) : Color.FromArgb((int)(220 * alpha), 5, 8, 24);
            Color accent = _replay ? Color.FromArgb((int)(255 * alpha), 255, 76, 22) : Color.FromArgb((int)(255 * alpha), 0, 210, 255);

            using (LinearGradientBrush background = new(ClientRectangle, cyan, dark, 0f))
            {
                g.FillRectangle(background, ClientRectangle);
            }

            // Five slanted bands, each spaced bandW apart, move as sweep goes from 0 to 1, with x
            // running from -2·bandW to w + 2·bandW. On a 1920-wide form bandW = 240, so x runs
            // from -480 to 2400.
            int bandW = Math.Max(140, w / 8);
            int x = (int)(-bandW * 2 + (w + bandW * 4) * sweep);
            using (SolidBrush band = new(Color.FromArgb((int)(120 * alpha), accent)))
            {
                for (int i = -2; i <= 2; i++)
                {
                    using GraphicsPath path = new();
                    path.AddPolygon(new[]
                    {
                        new Point(x + i * bandW - bandW, 0),
                        new Point(x + i * bandW + bandW / 2, 0),
                        new Point(x + i * bandW - bandW / 2, h),
                        new Point(x + i * bandW - bandW * 2, h)
                    });
                    g.FillPath(band, path);
                }
            }

            // Banner height is a quarter of the form but at least 130 px. For h = 1080 it is 270
            // px starting at y 405, and the edge lines are at least 3 px thick (1080 / 260 ≈
            // 4.15).
            int bannerH = Math.Max(130, h / 4);
            int bannerY = (h - bannerH) / 2;
            using (LinearGradientBrush banner = new(new Rectangle(0, bannerY, w, bannerH), Color.FromArgb((int)(225 * alpha), _replay ? 180 : 0, _replay ? 0 : 78, _replay ? 0 : 160), Color.FromArgb((int)(190 * alpha), 0, 12, 38), 0f))
            {
                g.FillRectangle(banner, 0, bannerY, w, bannerH);
            }

            using (Pen edge = new(accent, Math.Max(3f, h / 260f)))
            {
                g.DrawLine(edge, 0, bannerY + 2, w, bannerY + 2);
                g.DrawLine(edge, 0, bannerY + bannerH - 3, w, bannerY + bannerH - 3);
                using Font title = new("Segoe UI Black", Math.Max(46f, bannerH * .42f), FontStyle.Italic);
                using Font sub = new("Segoe UI Black", Math.Max(15f, bannerH * .12f), FontStyle.Italic);
                // The title size is 42% of banner height, at least 46 points. The subtitle box
                // starts 70% of the way down the banner (405 + 135 + 54 = 594 for a 270 px banner)
                // and is a third of the banner tall.
                Rectangle textRect = new(0, bannerY, w, bannerH);
                Color white = Color.FromArgb((int)(255 * alpha), 255, 255, 255);
                TextRenderer.DrawText(g, _label, title, textRect, white, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _replay ? "SIMRACE HUB  •  REPLAY DIRECTOR" : "SIMRACE HUB  •  RETURN LIVE", sub, new Rectangle(0, bannerY + bannerH / 2 + (int)(bannerH * .20f), w, bannerH / 3), Color.FromArgb((int)(220 * alpha), 230, 245, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Smoothstep 3x² − 2x³ on a clamped input: 0 and 1 map to themselves with zero slope, and
        /// 0.5 maps to 0.5.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Math.Clamp(x, 0f, 1f);
            return x * x * (3f - 2f * x);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is a plain field rather than part of a components container, so it is
            // disposed here along with the form.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
