/*
 * Shows race control messages one at a time in a borderless, always-on-top window that does not
 * take focus. EnqueueMessage drops repeated ids and shows a message at once, or queues it while
 * another is on screen. DisplayMessage fills the labels, picks an accent colour and sound from the
 * priority, and places the window on the screen holding the game window. It then starts two
 * timers: one shrinks the progress bar and the other calls ShowNextOrHide, which pulls the next
 * queued message or hides the form. HudPanel draws the rounded card behind everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalvaVik.Models;

namespace TalvaVik.Utils;

internal sealed class RaceControlOverlayForm : Form
{
    private readonly HudPanel _card;
    private readonly PictureBox _logoBox;
    private readonly Panel _textPanel;
    private readonly Label _brandLabel;
    private readonly Label _priorityLabel;
    private readonly Label _titleLabel;
    private readonly Label _messageLabel;
    private readonly Label _targetLabel;
    private readonly Label _queueLabel;
    private readonly Panel _timerBack;
    private readonly Panel _timerFill;
    private readonly System.Windows.Forms.Timer _hideTimer;
    private readonly System.Windows.Forms.Timer _progressTimer;
    private readonly Queue<RaceControlMessage> _queue = new();
    /// <summary>
    /// Never cleared in this class, so each id is shown at most once for the life of the form; the
    /// comparison ignores case.
    /// </summary>
    private readonly HashSet<string> _shownIds = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _displayStartedUtc;
    /// <summary>
    /// Current message duration in milliseconds, used both as the hide timer interval and as the
    /// denominator of the progress bar.
    /// </summary>
    private int _displayMs = 8000;
    private string _priority = "info";
    private Color _accent = Color.FromArgb(255, 148, 35, 0);

    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // Tool window keeps the overlay off the taskbar, topmost keeps it above the game, and
            // no-activate together with ShowWithoutActivation stops it from taking keyboard focus
            // when shown.
            cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_NOACTIVATE;
            return cp;
        }
    }

    public RaceControlOverlayForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        // Magenta pixels are rendered transparent, so the area outside HudPanel's rounded Region
        // shows whatever lies behind the window.
        BackColor = Color.Magenta;
        TransparencyKey = Color.Magenta;
        DoubleBuffered = true;
        Width = 780;
        Height = 218;
        Opacity = 0.98;

        _card = new HudPanel
        {
            Dock = DockStyle.Fill,
            Radius = 28,
            AccentColor = _accent,
            BackColor = Color.FromArgb(242, 10, 14, 24),
            Padding = new Padding(22, 18, 22, 18)
        };
        Controls.Add(_card);

        _timerBack = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 7,
            BackColor = Color.FromArgb(55, 255, 255, 255)
        };
        _timerFill = new Panel
        {
            Dock = DockStyle.Left,
            Width = 0,
            BackColor = _accent
        };
        _timerBack.Controls.Add(_timerFill);
        // Added before the logo and text panel so it is docked first and spans the whole bottom
        // width of the card under both.
        _card.Controls.Add(_timerBack);

        _logoBox = new PictureBox
        {
            Dock = DockStyle.Left,
            Width = 145,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(6, 4, 14, 10),
            Image = TryLoadLogo()
        };
        _card.Controls.Add(_logoBox);

        _textPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(18, 0, 0, 8)
        };
        _card.Controls.Add(_textPanel);
        // Dock layout handles the front of the z-order last, so bringing the Fill panel forward
        // makes it take only the space left after the logo is docked.
        _textPanel.BringToFront();

        Panel topRow = new Panel
        {
            Dock = DockStyle.Top,
            Height = 34,
            BackColor = Color.Transparent
        };
        _textPanel.Controls.Add(topRow);

        _brandLabel = new Label
        {
            Dock = DockStyle.Left,
            Width = 230,
            Text = "DORSANEX · RACE CONTROL",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(230, 236, 245),
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
        };
        topRow.Controls.Add(_brandLabel);

        _priorityLabel = new Label
        {
            Dock = DockStyle.Right,
            Width = 124,
            Text = "INFO",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(80, 255, 255, 255),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        topRow.Controls.Add(_priorityLabel);

        _targetLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            Text = "TOUS LES PILOTES · DIRECTION COURSE",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(210, 220, 235),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        _textPanel.Controls.Add(_targetLabel);

        _queueLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            Text = string.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(180, 205, 235),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        _textPanel.Controls.Add(_queueLabel);

        _titleLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 47,
            Text = "RACE CONTROL",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Black", 24f, FontStyle.Bold),
            AutoEllipsis = true
        };
        _textPanel.Controls.Add(_titleLabel);

        _messageLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = string.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(248, 250, 252),
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            AutoEllipsis = true
        };
        _textPanel.Controls.Add(_messageLabel);
        // Same reason as the text panel: the Fill label is laid out after the top row and the two
        // bottom labels, filling only the middle.
        _messageLabel.BringToFront();

        _hideTimer = new System.Windows.Forms.Timer();
        // The interval is set per message in DisplayMessage, so this fires once each message's
        // display time has elapsed.
        _hideTimer.Tick += (_, __) => ShowNextOrHide();

        // Redraws the progress bar every 50 ms while a message is visible.
        _progressTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _progressTimer.Tick += (_, __) => UpdateTimerBar();
    }

    public void EnqueueMessage(RaceControlMessage message)
    {
        // Null messages and blank ids are ignored; the id is recorded before display, so a
        // duplicate arriving while the first copy is still queued is also dropped.
        if (message == null || string.IsNullOrWhiteSpace(message.Id) || _shownIds.Contains(message.Id))
            return;

        _shownIds.Add(message.Id);

        // While a message is on screen, new ones wait in FIFO order and the pending count is
        // refreshed on the visible card.
        if (Visible)
        {
            _queue.Enqueue(message);
            UpdateQueueLabel();
            return;
        }

        DisplayMessage(message);
    }

    private void ShowNextOrHide()
    {
        // Both timers stop so neither fires again before DisplayMessage restarts them with the new
        // duration.
        _hideTimer.Stop();
        _progressTimer.Stop();

        if (_queue.Count > 0)
        {
            DisplayMessage(_queue.Dequeue());
            return;
        }

        Hide();
    }

    private void DisplayMessage(RaceControlMessage message)
    {
        // Priority is lower-cased and trimmed here because the colour, label and sound lookups
        // compare against lower-case literals; null becomes "info".
        _priority = (message.Priority ?? "info").Trim().ToLowerInvariant();
        _accent = AccentForPriority(_priority);

        string title = string.IsNullOrWhiteSpace(message.Title) ? "DIRECTION DE COURSE" : message.Title.Trim().ToUpperInvariant();
        // Line breaks become spaces so the body stays on one ellipsized line of the label.
        string body = (message.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        string target = string.IsNullOrWhiteSpace(message.Target) || message.Target.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? "TOUS LES PILOTES"
            : "PILOTE CIBLÉ · " + message.Target.ToUpperInvariant();

        _titleLabel.Text = title;
        _messageLabel.Text = body;
        _targetLabel.Text = target + " · DIRECTION COURSE";
        _priorityLabel.Text = LabelForPriority(_priority);
        ApplyPriorityStyle();
        PlayPrioritySound();

        PlaceOnGameScreen();

        // Clamped to 3 to 60 seconds: DisplaySeconds 2 gives 3000 ms, 90 gives 60000 ms, 8 gives
        // 8000 ms.
        _displayMs = Math.Max(3000, Math.Min(60000, message.DisplaySeconds * 1000));
        _displayStartedUtc = DateTime.UtcNow;
        _hideTimer.Stop();
        // The timer is stopped before the new interval is set, so a running countdown from the
        // previous message does not carry over.
        _hideTimer.Interval = _displayMs;

        // Positioning happens above, before Show, so the first appearance is already on the right
        // screen.
        if (!Visible)
            Show();

        TopMost = true;
        BringToFront();
        UpdateQueueLabel();
        UpdateTimerBar();
        _progressTimer.Start();
        _hideTimer.Start();
        Invalidate(true);
    }

    private void UpdateQueueLabel()
    {
        _queueLabel.Text = _queue.Count > 0 ? $"{_queue.Count} message(s) en attente" : string.Empty;
    }

    private void UpdateTimerBar()
    {
        double elapsed = (DateTime.UtcNow - _displayStartedUtc).TotalMilliseconds;
        // Fraction of time remaining, floored at 0; Math.Max(1, ...) guards against division by
        // zero. Example: 8000 ms display, 2000 ms elapsed gives 0.75, so a 736 px track fills 552
        // px.
        double remain = Math.Max(0.0, 1.0 - (elapsed / Math.Max(1, _displayMs)));
        _timerFill.Width = (int)Math.Round(_timerBack.Width * remain);
    }

    private void ApplyPriorityStyle()
    {
        _card.AccentColor = _accent;
        _timerFill.BackColor = _accent;
        // The badge uses the accent at alpha 80, so it appears as a tinted version of the border
        // and bar colour.
        _priorityLabel.BackColor = Color.FromArgb(80, _accent.R, _accent.G, _accent.B);
        _priorityLabel.ForeColor = Color.White;
        _brandLabel.ForeColor = Color.FromArgb(230, 236, 245);
        _card.Invalidate();
    }

    private static Color AccentForPriority(string priority)
    {
        // The groups match LabelForPriority and PlayPrioritySound; any unlisted priority falls
        // back to the info colour.
        return priority switch
        {
            "warning" or "yellow" => Color.FromArgb(245, 158, 11),
            "penalty" or "danger" or "red" => Color.FromArgb(220, 38, 38),
            "safety" or "purple" => Color.FromArgb(124, 58, 237),
            "success" or "green" => Color.FromArgb(34, 197, 94),
            _ => Color.FromArgb(37, 99, 235)
        };
    }

    private static string LabelForPriority(string priority)
    {
        return priority switch
        {
            "warning" or "yellow" => "WARNING",
            "penalty" or "danger" or "red" => "PENALTY",
            "safety" or "purple" => "SAFETY",
            "success" or "green" => "GREEN",
            _ => "INFO"
        };
    }

    private void PlayPrioritySound()
    {
        try
        {
            // Uses the same groups as the colour and label lookups, so a message's badge, accent
            // and sound always agree.
            switch (_priority)
            {
                case "penalty":
                case "danger":
                case "red":
                    PlayCustomOrSystemSound("penalty.wav", SystemSounds.Hand);
                    break;
                case "safety":
                case "purple":
                    PlayCustomOrSystemSound("safety.wav", SystemSounds.Exclamation);
                    break;
                case "warning":
                case "yellow":
                    PlayCustomOrSystemSound("warning.wav", SystemSounds.Asterisk);
                    break;
                default:
                    PlayCustomOrSystemSound("info.wav", SystemSounds.Beep);
                    break;
            }
        }
        catch
        {
            // Le son ne doit jamais empêcher l'affichage du message.
        }
    }

    private static void PlayCustomOrSystemSound(string fileName, SystemSound fallback)
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            // Checked in this order; the first file that exists is played and the method returns
            // without the system sound.
            string[] candidates =
            {
                Path.Combine(baseDir, "Assets", "Sounds", fileName),
                Path.Combine(baseDir, "Sounds", fileName),
                Path.Combine(Environment.CurrentDirectory, "Assets", "Sounds", fileName)
            };

            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    using SoundPlayer player = new SoundPlayer(path);
                    player.Play();
                    return;
                }
            }
        }
        catch
        {
            // Fallback silencieux.
        }

        // Reached when no candidate file exists or loading one threw, so some sound still plays.
        try { fallback.Play(); } catch { }
    }

    private static Image? TryLoadLogo()
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "Assets", "dorsanex_logo.png"),
                Path.Combine(baseDir, "dorsanex_logo.png"),
                Path.Combine(baseDir, "dorsanex_banner.png"),
                Path.Combine(Environment.CurrentDirectory, "Assets", "dorsanex_logo.png")
            };

            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    using Image source = Image.FromFile(path);
                    // Copying into a new Bitmap lets the using block dispose the original, so the
                    // file is not held open while the form lives.
                    return new Bitmap(source);
                }
            }
        }
        catch
        {
            // L'affichage fonctionne aussi sans logo.
        }

        return null;
    }

    private void PlaceOnGameScreen()
    {
        // Defaults to the primary screen; it is replaced only when a game window with a readable
        // rectangle is found.
        Screen screen = Screen.PrimaryScreen ?? Screen.AllScreens.First();
        Process? game = FindGameProcess();

        if (game != null && game.MainWindowHandle != IntPtr.Zero && GetWindowRect(game.MainWindowHandle, out RECT rect))
        {
            // The screen holding the centre of the game window is chosen, so a window that spans
            // two monitors goes to the one showing most of it.
            var center = new Point(rect.Left + ((rect.Right - rect.Left) / 2), rect.Top + ((rect.Bottom - rect.Top) / 2));
            screen = Screen.FromPoint(center);
        }

        Rectangle area = screen.WorkingArea;
        Left = area.Left + ((area.Width - Width) / 2);
        // Centred horizontally and placed near the top. For a 1920 x 1040 working area and a width
        // of 780: Left = 570 and Top = 1040 / 14 = 74. A 400 px tall area gives 28, which is
        // raised to the 32 px minimum.
        Top = area.Top + Math.Max(32, area.Height / 14);
    }

    private static Process? FindGameProcess()
    {
        string[] names = { "Le Mans Ultimate", "Le Mans Ultimate-Win64-Shipping", "LeMansUltimate", "rFactor2" };
        // Returns the first matching process that has a main window, searching the names in list
        // order.
        return names.SelectMany(name => Process.GetProcessesByName(name))
            .FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
}

/// <summary>
/// Panel that paints a rounded card with a dark gradient, an accent-coloured glow and border, and
/// an inner highlight line, clipped to the rounded shape.
/// </summary>
internal sealed class HudPanel : Panel
{
    public int Radius { get; set; } = 24;
    public Color AccentColor { get; set; } = Color.FromArgb(255, 148, 35, 0);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle rect = ClientRectangle;
        // Shrinks by one pixel so the right and bottom strokes of the border stay inside the
        // client area.
        rect.Width -= 1;
        rect.Height -= 1;

        using GraphicsPath path = RoundedRect(rect, Radius);
        using LinearGradientBrush glass = new LinearGradientBrush(
            rect,
            Color.FromArgb(246, 9, 13, 23),
            Color.FromArgb(236, 21, 24, 36),
            LinearGradientMode.Horizontal);
        e.Graphics.FillPath(glass, path);

        using GraphicsPath inner = RoundedRect(rect, Radius);
        using PathGradientBrush glow = new PathGradientBrush(inner)
        {
            CenterColor = Color.FromArgb(90, AccentColor),
            SurroundColors = new[] { Color.FromArgb(0, AccentColor) },
            FocusScales = new PointF(0.82f, 0.22f)
        };
        e.Graphics.FillPath(glow, inner);

        using Pen accentPen = new Pen(Color.FromArgb(190, AccentColor), 2.0f);
        e.Graphics.DrawPath(accentPen, path);

        using Pen innerPen = new Pen(Color.FromArgb(70, 255, 255, 255), 1.0f);
        using GraphicsPath innerLine = RoundedRect(Rectangle.Inflate(rect, -6, -6), Math.Max(8, Radius - 6));
        e.Graphics.DrawPath(innerPen, innerLine);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        using GraphicsPath path = RoundedRect(ClientRectangle, Radius);
        // The rounded Region clips the corners, letting the form's transparency key show through
        // so the card looks rounded on screen.
        Region = new Region(path);
    }

    internal static GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        // Builds four quarter arcs clockwise from the top-left corner, each in a square of side 2
        // × radius; CloseFigure adds the straight edges between them. Example: for a 780-wide
        // rectangle with radius 28 the side is 56, so the top-right arc starts at x = 724.
        int diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
