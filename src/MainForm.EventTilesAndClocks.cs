/*
 * Builds the clickable tiles that show dashboard events, opens links in the shell's default
 * handler, cross-fades a control from an earlier bitmap snapshot to its current look, and keeps
 * countdown labels for upcoming sessions up to date. A tile is assembled from three docked regions
 * (an image or track area on the left, a reward column on the right and text filling the middle),
 * and its Tag holds the event URL. The countdown side works through shared form state: a single
 * one-second timer, created on demand, rewrites the labels in _proUpcomingClockBindings, but only
 * while page 0 is showing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using TalvaVik.Bridge;
using TalvaVik.Config;
using TalvaVik.Installer;
using TalvaVik.Safety;
using TalvaVik.Telemetry;
using TalvaVik.Telemetry.Adapters;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace TalvaVik;

public partial class MainForm : Form
{
  private Panel BuildEventTile(HomeDynamicApiClient.DashboardEvent ev)
  {
    // Award or special events get the orange accent, a taller tile and wider side regions; every
    // other event uses the cyan styling.
    var premium = ev.IsAward || ev.IsSpecial;
    var accent = premium ? UiOrange : UiCyan;
    var tileHeight = premium ? 106 : 88;
    var trackBackground = EventTrackBackgrounds.GetImage(ev.Track, ev.Name);

    var tile = new EventTrackPanel
    {
      Width = Math.Max(420, (_proEventsList?.ClientSize.Width ?? 760) - 18),
      Height = tileHeight,
      Margin = new Padding(0, 0, 0, 8),
      BackColor = Color.FromArgb(13, 17, 24),
      TrackBackgroundImage = trackBackground,
      Cursor = Cursors.Hand,
      Tag = ev.Url,
      Padding = Padding.Empty
    };

    tile.Paint += (_, e) =>
    {
      // The one-pixel border is drawn inside the bounds, which is why the width and height are
      // reduced by one. The accent stripe then fills the leftmost 4 pixels over the full height.
      using var pen = new Pen(Color.FromArgb(46, 56, 68), 1);
      e.Graphics.DrawRectangle(pen, 0, 0, tile.Width - 1, tile.Height - 1);
      using var accentBrush = new SolidBrush(accent);
      e.Graphics.FillRectangle(accentBrush, 0, 0, 4, tile.Height);
    };

    var visual = new Panel
    {
      Dock = DockStyle.Left,
      Width = premium ? 190 : 152,
      BackColor = trackBackground is null ? Color.FromArgb(20, 20, 22) : Color.Transparent,
      Padding = new Padding(7)
    };
    visual.Paint += (_, _) => PaintPerformancePattern(visual, accent);

    // A remote image is used only when no track background was found. With a background present,
    // the left panel stays transparent and shows the tile's backdrop.
    var img = (ev.ImageUrl ?? string.Empty).Trim();
    if (trackBackground is null && !string.IsNullOrWhiteSpace(img))
    {
      if (!img.StartsWith("http", StringComparison.OrdinalIgnoreCase))
      {
        // Anything that does not start with "http" is treated as a path on a fixed site root, and
        // a missing leading slash is added. For example, "img/a.png" becomes "/img/a.png".
        img = "https://events-site.example" + (img.StartsWith("/") ? img : "/" + img);
      }

      var imageControl = new SiteAssetImageControl(new[] { img })
      {
        Dock = DockStyle.Fill,
        BackColor = Color.Transparent,
        Margin = Padding.Empty
      };
      visual.Controls.Add(imageControl);
    }
    else if (trackBackground is null)
    {
      // When there is neither a background nor an image, the upper-cased track name is shown as
      // text, or a two-line placeholder if the track is blank.
      visual.Controls.Add(new Label
      {
        Dock = DockStyle.Fill,
        Text = string.IsNullOrWhiteSpace(ev.Track) ? "SRH\nEVENT" : ev.Track.ToUpperInvariant(),
        ForeColor = Color.FromArgb(190, 210, 219, 232),
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI Black", premium ? 9.2f : 8.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleCenter,
        AutoEllipsis = true
      });
    }

    var badge = new Label
    {
      Location = new Point(8, 7),
      Size = new Size(premium ? 78 : 66, 18),
      Text = premium ? "★ SRH EVENT" : "SRH EVENT",
      BackColor = Color.FromArgb(205, 67, 35, 7),
      ForeColor = Color.FromArgb(255, 184, 86),
      Font = new Font("Segoe UI Semibold", 6.7f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };
    ApplyRoundedRegion(badge, 5);
    visual.Controls.Add(badge);
    // The badges are brought to the front so that they sit above a Fill-docked image control added
    // earlier.
    badge.BringToFront();

    var dates = new Label
    {
      Anchor = AnchorStyles.Top | AnchorStyles.Right,
      Location = new Point(visual.Width - 82, 7),
      Size = new Size(74, 18),
      Text = ev.StartDate?.ToLocalTime().ToString("dd/MM · HH:mm") ?? "DATE À CONF.",
      BackColor = Color.FromArgb(190, 15, 18, 25),
      ForeColor = UiText,
      Font = new Font("Segoe UI Semibold", 6.5f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };
    ApplyRoundedRegion(dates, 5);
    visual.Controls.Add(dates);
    dates.BringToFront();

    var side = new Panel
    {
      Dock = DockStyle.Right,
      Width = premium ? 150 : 128,
      BackColor = trackBackground is null ? Color.FromArgb(17, 18, 22) : Color.Transparent,
      Padding = new Padding(9, 8, 9, 8)
    };

    var points = new Label
    {
      Dock = DockStyle.Top,
      Height = 27,
      Text = ev.RewardPoints > 0 ? $"+{ev.RewardPoints} PTS SRH" : ev.IsAward ? "SRH AWARD" : "ÉVÉNEMENT",
      BackColor = premium ? Color.FromArgb(49, 36, 18) : Color.Transparent,
      ForeColor = premium ? Color.FromArgb(255, 198, 88) : UiCyan,
      Font = new Font("Segoe UI Black", 8.0f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };
    ApplyRoundedRegion(points, 7);

    // Empty entries are filtered out, so the separator appears only when both flags are set,
    // giving "TROPHÉE · CERTIFICAT". A single flag shows one word alone.
    var rewardText = ev.HasTrophy || ev.HasCertificate
      ? string.Join(" · ", new[] { ev.HasTrophy ? "TROPHÉE" : "", ev.HasCertificate ? "CERTIFICAT" : "" }.Where(x => x.Length > 0))
      : ev.IsAward ? "SRH EVENTS AWARD" : "FICHE ÉVÉNEMENT";

    var rewards = new Label
    {
      Dock = DockStyle.Top,
      Height = 25,
      Text = rewardText,
      ForeColor = UiMuted,
      Font = new Font("Segoe UI Semibold", 6.4f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter,
      AutoEllipsis = true
    };

    var viewButton = new Label
    {
      Dock = DockStyle.Bottom,
      Height = 30,
      Text = "Voir l'événement   →",
      BackColor = premium ? Color.FromArgb(41, 29, 16) : UiPanel2,
      ForeColor = premium ? Color.FromArgb(255, 186, 78) : UiText,
      Font = new Font("Segoe UI Semibold", 7.2f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter,
      Cursor = Cursors.Hand
    };
    ApplyRoundedRegion(viewButton, 6);

    // WinForms lays out docked controls starting from the last one added. Adding points last puts
    // it at the very top with rewards below it, while viewButton keeps the bottom.
    side.Controls.Add(viewButton);
    side.Controls.Add(rewards);
    side.Controls.Add(points);

    var content = new Panel
    {
      Dock = DockStyle.Fill,
      BackColor = Color.Transparent,
      Padding = new Padding(12, 7, 8, 6)
    };

    var meta = new FlowLayoutPanel
    {
      Dock = DockStyle.Top,
      Height = 21,
      FlowDirection = FlowDirection.LeftToRight,
      WrapContents = false,
      BackColor = Color.Transparent,
      Margin = Padding.Empty,
      Padding = Padding.Empty
    };

    if (premium)
    {
      var metaBadge = new Label
      {
        Width = 54,
        Height = 18,
        Text = "SPECIAL",
        BackColor = Color.FromArgb(53, 39, 17),
        ForeColor = Color.FromArgb(255, 194, 75),
        Font = new Font("Segoe UI Semibold", 6.4f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleCenter,
        Margin = new Padding(0, 0, 5, 0)
      };
      ApplyRoundedRegion(metaBadge, 5);
      meta.Controls.Add(metaBadge);
    }

    var categories = ev.Categories.Count > 0 ? ev.Categories : new List<string>();
    if (categories.Count > 0)
    {
      var categoryStrip = BuildCategoryBadgeStrip(categories, 34, 17);
      // The strip gets about 38 pixels per category, clamped to the range 40–180. One category
      // gives 40, three give 114, and six would give 228, which is capped at 180.
      categoryStrip.Width = Math.Min(180, Math.Max(40, categories.Count * 38));
      categoryStrip.Height = 18;
      categoryStrip.Margin = Padding.Empty;
      categoryStrip.Dock = DockStyle.None;
      meta.Controls.Add(categoryStrip);
    }

    var title = new Label
    {
      Dock = DockStyle.Top,
      Height = 25,
      Text = ev.Name,
      ForeColor = UiText,
      Font = new Font("Segoe UI Semibold", 9.4f, FontStyle.Bold),
      AutoEllipsis = true,
      TextAlign = ContentAlignment.MiddleLeft
    };

    var subtitleParts = new[] { ev.Track, ev.League }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
    var subtitle = new Label
    {
      Dock = DockStyle.Top,
      Height = 21,
      Text = string.IsNullOrWhiteSpace(string.Join("  •  ", subtitleParts)) ? SafeDash(ev.Platform) : string.Join("  •  ", subtitleParts),
      ForeColor = Color.FromArgb(173, 188, 208),
      Font = new Font("Segoe UI", 7.7f),
      AutoEllipsis = true,
      TextAlign = ContentAlignment.MiddleLeft
    };

    // An event counts as under way if it started within the last 12 hours. For example, a start 3
    // hours ago reads "EN COURS", while a start 13 hours ago or any future start reads
    // "PROGRAMMÉ".
    var phase = ev.StartDate.HasValue && ev.StartDate.Value <= DateTimeOffset.Now && ev.StartDate.Value > DateTimeOffset.Now.AddHours(-12)
      ? "EN COURS / AUJOURD'HUI"
      : "PROGRAMMÉ";

    var meta2 = new Label
    {
      Dock = DockStyle.Fill,
      Text = $"{phase}  ·  {(string.IsNullOrWhiteSpace(ev.Platform) ? "SimRace Hub" : ev.Platform)}",
      ForeColor = premium ? Color.FromArgb(213, 169, 94) : UiMuted,
      Font = new Font("Segoe UI Semibold", 7.0f, FontStyle.Bold),
      AutoEllipsis = true,
      TextAlign = ContentAlignment.TopLeft
    };

    // Because of the reverse docking order, meta ends up at the top, followed by title and
    // subtitle, and meta2 fills whatever height is left.
    content.Controls.Add(meta2);
    content.Controls.Add(subtitle);
    content.Controls.Add(title);
    content.Controls.Add(meta);

    // content is added first, so it is laid out last and fills the space between the right-docked
    // side panel and the left-docked visual panel.
    tile.Controls.Add(content);
    tile.Controls.Add(side);
    tile.Controls.Add(visual);
    WireEventTileClick(tile);

    return tile;
  }

  private static void OpenExternalUrl(string url)
  {
    try
    {
      // UseShellExecute hands the URL to the system's default handler. Any failure to launch is
      // silently ignored.
      Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
    catch
    {
    }
  }

  private static Bitmap? CaptureControlSnapshot(Control target)
  {
    // Controls that are hidden or smaller than 2×2 pixels yield null instead of a bitmap. The
    // caller owns and must dispose any bitmap that is returned.
    if (target.Width < 2 || target.Height < 2 || !target.Visible)
    {
      return null;
    }

    try
    {
      var bitmap = new Bitmap(target.Width, target.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      target.DrawToBitmap(bitmap, new Rectangle(Point.Empty, target.Size));
      return bitmap;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// Expects snapshot to be the control's earlier appearance, captured before its content changed.
  /// The current appearance is captured here, and an overlay fades from the old image to the new
  /// one.
  /// </summary>
  private void FadeOldSnapshot(Control target, Bitmap? snapshot)
  {
    if (snapshot is null || target.IsDisposed)
    {
      // On every early exit the method disposes whatever bitmaps it received or created, so none
      // are left undisposed on these paths.
      snapshot?.Dispose();
      return;
    }

    var fresh = CaptureControlSnapshot(target);
    if (fresh is null)
    {
      snapshot.Dispose();
      return;
    }

    CrossFadeSnapshotControl? overlay = null;
    try
    {
      overlay = new CrossFadeSnapshotControl(snapshot, fresh)
      {
        Dock = DockStyle.Fill
      };
      target.Controls.Add(overlay);
      overlay.BringToFront();
    }
    catch
    {
      snapshot.Dispose();
      fresh.Dispose();
      overlay?.Dispose();
      return;
    }

    // With 25 ms ticks, Progress steps through 1/7 up to 6/7, and the overlay is removed on the
    // seventh tick, roughly 175 ms after the start.
    var timer = new WinFormsTimer { Interval = 25 };
    var tick = 0;
    timer.Tick += (_, _) =>
    {
      // The overlay may be disposed elsewhere, for example together with its parent. In that case
      // the timer stops and disposes itself without touching the overlay again.
      if (overlay.IsDisposed || ++tick >= 7)
      {
        timer.Stop();
        timer.Dispose();
        if (!overlay.IsDisposed)
        {
          overlay.Dispose();
        }

        return;
      }

      overlay.Progress = Math.Clamp(tick / 7f, 0f, 1f);
      overlay.Invalidate();
    };
    timer.Start();
  }

  private void EnsureUpcomingClockTimer()
  {
    // The timer is created only once. Later calls return immediately, so repeated page builds do
    // not stack extra timers.
    if (_proUpcomingClockTimer is not null)
    {
      return;
    }

    _proUpcomingClockTimer = new WinFormsTimer { Interval = 1000 };
    _proUpcomingClockTimer.Tick += (_, _) =>
    {
      // Ticks are skipped unless page 0 is current and at least one binding exists, so the timer
      // does no work while other pages are showing.
      if (_proCurrentPage != 0 || _proUpcomingClockBindings.Count == 0)
      {
        return;
      }

      UpdateUpcomingClockBindings();
    };
    _proUpcomingClockTimer.Start();
  }

  private void UpdateUpcomingClockBindings()
  {
    var now = DateTimeOffset.Now;
    // Bindings whose labels have been disposed are pruned before the loop, so the loop never
    // writes to a dead label and the list is never changed during enumeration.
    _proUpcomingClockBindings.RemoveAll(x =>
      x.Main.IsDisposed || x.Status.IsDisposed || x.Detail.IsDisposed);

    foreach (var binding in _proUpcomingClockBindings)
    {
      if (binding.IsLive)
      {
        binding.Main.Text = "LIVE";
        binding.Status.Text = "EN COURS";
        binding.Status.ForeColor = UiGreen;
        binding.Detail.ForeColor = UiGreen;

        if (binding.SessionEnd.HasValue)
        {
          // The remaining minutes are rounded up with a minimum of 1. For example, 90 seconds left
          // shows "~2 MIN", and a session that has ended shows "FIN".
          var remaining = binding.SessionEnd.Value.ToLocalTime() - now;
          binding.Detail.Text = remaining.TotalSeconds > 0
            ? $"~{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} MIN"
            : "FIN";
        }
        else
        {
          binding.Detail.Text = binding.MinutesRemaining.HasValue
            ? $"~{Math.Max(1, binding.MinutesRemaining.Value)} MIN"
            : "MAINT.";
        }

        continue;
      }

      binding.Main.Text = binding.NextStart.HasValue
        ? binding.NextStart.Value.ToLocalTime().ToString("HH:mm")
        : "--:--";
      binding.Status.ForeColor = UiCyan;
      binding.Detail.ForeColor = UiMuted;

      if (!binding.NextStart.HasValue)
      {
        binding.Status.Text = "DÉPART";
        binding.Detail.Text = "À CONF.";
        continue;
      }

      var delta = binding.NextStart.Value.ToLocalTime() - now;
      // A start time that has already passed, but whose binding is not marked live, shows a
      // generic detail text instead of a negative countdown.
      if (delta.TotalSeconds <= 0)
      {
        binding.Status.Text = "DÉPART";
        binding.Detail.Text = "MAINT.";
        continue;
      }

      binding.Status.Text = "DANS";
      if (delta.TotalHours >= 1)
      {
        // Times of an hour or more show whole hours and zero-padded minutes, so 1 h 5 min 30 s
        // reads "1H 05". Under an hour, minutes are rounded up, so 4 min 10 s reads "5 MIN". Under
        // a minute, seconds are shown, so 30 s reads "30 S".
        binding.Detail.Text = $"{(int)delta.TotalHours}H {delta.Minutes:00}";
      }
      else if (delta.TotalMinutes >= 1)
      {
        binding.Detail.Text = $"{Math.Max(1, (int)Math.Ceiling(delta.TotalMinutes))} MIN";
      }
      else
      {
        binding.Detail.Text = $"{Math.Max(1, (int)Math.Ceiling(delta.TotalSeconds))} S";
      }
    }
  }
}
