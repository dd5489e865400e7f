/*
 * Builds the home screen's feed cards as WinForms panels and fills the upcoming-races card from a
 * dashboard feed. Each card docks a header at the top, a status label at the bottom and a
 * fill-docked top-down flow list between them, adding the fill control first so it takes only the
 * space the edges leave. The builders store lists, labels and tab buttons in form fields, which
 * RenderUpcomingRacesFromActiveTab later clears and refills using the selected tab key. Every list
 * resizes its children to its client width and starts with a placeholder label until rows arrive.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TalvaVik.Bridge;
namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Builds the events card and keeps its host, list and status label in fields so later feed
    /// updates can reach them; the returned control is the same host panel.
    /// </summary>
    private Control BuildEventsFeedDeck()
    {
        _proEventsFeedHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = UiPanel, Padding = new Padding(12, 7, 12, 7) };
        // The border is drawn on every paint from the current client rectangle, so it follows the
        // host through resizes.
        _proEventsFeedHost.Paint += (_, e) => DrawCardChrome(e.Graphics, _proEventsFeedHost.ClientRectangle, UiOrange, true);
        var header = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.Transparent };
        var title = new Label { Dock = DockStyle.Left, Width = 320, Text = "ÉVÉNEMENTS SIMRACE HUB  •  SRH EVENTS", ForeColor = UiText, Font = new Font("Segoe UI Black", 10.7f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        var openAll = new Button { Dock = DockStyle.Right, Width = 112, Text = "VOIR TOUS  ›", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(45, 25, 8), ForeColor = UiOrange, Font = new Font("Segoe UI Semibold", 8.4f, FontStyle.Bold), Cursor = Cursors.Hand };
        openAll.FlatAppearance.BorderSize = 0;
        ApplyRacingButtonSkin(openAll, "action_orange.png");
        openAll.MouseEnter += (_, _) => ApplyRacingButtonSkin(openAll, "action_orange.png");
        openAll.MouseLeave += (_, _) => ApplyRacingButtonSkin(openAll, "action_orange.png");
        openAll.Click += (_, _) => OpenExternalUrl("https://racing-portal.example/events/");
        // The button docks right before the title docks left, so the title keeps its fixed 320
        // width at the left edge.
        header.Controls.Add(openAll);
        header.Controls.Add(title);
        _proEventsStatus = new Label { Dock = DockStyle.Bottom, Height = 18, Text = "Synchronisation des événements...", ForeColor = UiMuted, Font = new Font("Segoe UI", 7.9f), TextAlign = ContentAlignment.MiddleLeft };
        _proEventsList = new BufferedFlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 3, 0, 2), Margin = Padding.Empty };
        // Each added row is sized to the list's client width minus 18, never below 260; a 500-wide
        // client gives 482, while a 200-wide client still gives 260 and the list scrolls sideways.
        _proEventsList.ControlAdded += (_, e) => e.Control.Width = Math.Max(260, _proEventsList.ClientSize.Width - 18);
        // Resizing the list reapplies the same width rule to every existing child, because
        // ControlAdded only covers rows added later.
        _proEventsList.Resize += (_, _) => { foreach (Control c in _proEventsList.Controls) c.Width = Math.Max(260, _proEventsList.ClientSize.Width - 18); };
        AddHomeFeedPlaceholder(_proEventsList, "Chargement des prochains événements SimRace Hub...");
        // Fill is added before the bottom and top docked controls so that docking lays out the
        // edges first and the list gets the remaining area.
        _proEventsFeedHost.Controls.Add(_proEventsList);
        _proEventsFeedHost.Controls.Add(_proEventsStatus);
        _proEventsFeedHost.Controls.Add(header);
        return _proEventsFeedHost;
    }

    /// <summary>
    /// Builds the upcoming-races card with a header, three tab buttons, a status line and a
    /// scrollable list, storing the title, tabs, list and status in fields that the render method
    /// uses.
    /// </summary>
    private Panel BuildUpcomingRacesFeedCard()
    {
        var card = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = UiPanel, Padding = new Padding(14, 10, 14, 10) };
        card.Paint += (_, e) => DrawCardChrome(e.Graphics, card.ClientRectangle, UiOrange, true);
        var header = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.Transparent };
        var icon = new Panel { Location = new Point(0, 2), Size = new Size(38, 38), BackColor = Color.Transparent };
        icon.Paint += (_, e) => DrawCyanFeedIcon(e.Graphics, icon.ClientRectangle, "upcoming");
        var title = new Label { Location = new Point(48, 0), Height = 42, Width = 440, Text = "PROCHAINES COURSES LMU", ForeColor = UiText, Font = new Font("Segoe UI Black", 10.7f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        _proUpcomingRacesTitle = title;
        header.Controls.Add(icon);
        header.Controls.Add(title);
        // The title starts at x=48 beside the 38-wide icon, so it takes the header width minus 54,
        // with 220 as the floor.
        header.Resize += (_, _) => title.Width = Math.Max(220, header.Width - 54);
        var tabs = new TableLayoutPanel { Dock = DockStyle.Top, Height = 36, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 3) };
        // The three percent columns add up to 100, so the tab buttons split the row into equal
        // thirds.
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334f));
        tabs.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _proUpcomingRacesTabs = tabs;
        // Each button carries the key ("daily", "weekly", "special") that the render method
        // compares with _proUpcomingRaceTabKey to choose the schedule group.
        _proUpcomingDailyTab = CreateUpcomingRaceTabButton("DAILY", "daily");
        _proUpcomingWeeklyTab = CreateUpcomingRaceTabButton("HEBDO", "weekly");
        _proUpcomingSpecialTab = CreateUpcomingRaceTabButton("SPÉCIAUX", "special");
        tabs.Controls.Add(_proUpcomingDailyTab, 0, 0);
        tabs.Controls.Add(_proUpcomingWeeklyTab, 1, 0);
        tabs.Controls.Add(_proUpcomingSpecialTab, 2, 0);
        _proUpcomingRacesStatus = new Label { Dock = DockStyle.Bottom, Height = 22, Text = "Synchronisation LMU...", ForeColor = UiMuted, Font = new Font("Segoe UI", 8.0f), TextAlign = ContentAlignment.MiddleLeft };
        _proUpcomingRacesList = new BufferedFlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 4, 12, 2), Margin = Padding.Empty };
        var list = _proUpcomingRacesList;
        // Rows use the client width minus 8 with a floor of 180, narrower than the events card's
        // minus 18 rule.
        list.ControlAdded += (_, e) => e.Control.Width = Math.Max(180, list.ClientSize.Width - 8);
        list.Resize += (_, _) => { foreach (Control c in list.Controls) c.Width = Math.Max(180, list.ClientSize.Width - 8); };
        AddHomeFeedPlaceholder(list, "Chargement du planning LMU...");
        var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        // The custom scrollbar is bound to the list through Target and docks right within
        // listHost, added after the fill-docked list for the same docking reason as the card.
        var scrollbar = new BridgeScrollBar { Dock = DockStyle.Right, Width = 11, Target = list, BackColor = Color.Transparent };
        listHost.Controls.Add(list);
        listHost.Controls.Add(scrollbar);
        card.Controls.Add(listHost);
        card.Controls.Add(_proUpcomingRacesStatus);
        card.Controls.Add(tabs);
        card.Controls.Add(header);
        // Styles the buttons once at build time so they show the current tab before any feed has
        // been rendered.
        UpdateUpcomingRaceTabButtons();
        return card;
    }
    /// <summary>
    /// Restyles all three tab buttons, each with its key and accent colour; it runs at build time
    /// and again on every render, so the buttons follow tab changes.
    /// </summary>
    private void UpdateUpcomingRaceTabButtons()
    {
        StyleUpcomingRaceTabButton(_proUpcomingDailyTab, "daily", UiOrange);
        StyleUpcomingRaceTabButton(_proUpcomingWeeklyTab, "weekly", UiCyan);
        StyleUpcomingRaceTabButton(_proUpcomingSpecialTab, "special", Color.Gold);
    }

    /// <summary>
    /// Rebuilds the upcoming list from the feed for the selected tab, then refreshes the status
    /// line and the countdown bindings.
    /// </summary>
    private void RenderUpcomingRacesFromActiveTab(HomeDynamicApiClient.DashboardFeed feed)
    {
        // Nothing is rendered when the card has not been built yet.
        if (_proUpcomingRacesList == null) return;
        // The anchor from BeginSmoothFeedUpdate is handed back in the finally block, so the update
        // is closed even if building a row throws.
        var anchor = BeginSmoothFeedUpdate(_proUpcomingRacesList);
        try
        {
            // Clock bindings are dropped before the rows are disposed, so the clock update that
            // follows only sees bindings made during this render.
            _proUpcomingClockBindings.Clear();
            ClearAndDisposeControls(_proUpcomingRacesList);
            UpdateUpcomingRaceTabButtons();
            // A missing key leaves group null, which the code below treats as an empty tab.
            feed.ScheduleTabs.TryGetValue(_proUpcomingRaceTabKey, out var group);
            // Only the daily tab falls back to the feed's top-level race list and schedule flags;
            // weekly and special with no group end up on the empty message.
            if (group == null && string.Equals(_proUpcomingRaceTabKey, "daily", StringComparison.OrdinalIgnoreCase))
            {
                group = new HomeDynamicApiClient.DashboardScheduleGroup
                {
                    Available = feed.ScheduleAvailable,
                    Stale = feed.ScheduleStale,
                    Source = "RaceControl"
                };
                group.Races.AddRange(feed.Races);
            }

            // Keeps live races, races with no start time, and races starting later than five
            // minutes ago; a non-live race that started 3 minutes ago stays, one from 10 minutes
            // ago is dropped. Live races sort first, then by start with missing starts last via
            // MaxValue, and at most 8 are kept.
            var racesToRender = (group?.Races ?? new List<HomeDynamicApiClient.DashboardRace>())
                .Where(r => r.IsLive || !r.NextStart.HasValue || r.NextStart.Value > DateTimeOffset.Now.AddMinutes(-5))
                .OrderByDescending(r => r.IsLive)
                .ThenBy(r => r.NextStart ?? DateTimeOffset.MaxValue)
                .Take(8)
                .ToList();

            // The first race becomes the large featured entry; the "ENSUITE" label and mini rows
            // appear only when at least two races remain.
            if (racesToRender.Count > 0)
            {
                var featured = BuildUpcomingRaceFeatured(racesToRender[0]);
                featured.Width = Math.Max(180, _proUpcomingRacesList.ClientSize.Width - 8);
                _proUpcomingRacesList.Controls.Add(featured);
                if (racesToRender.Count > 1)
                {
                    var usableWidth = Math.Max(180, _proUpcomingRacesList.ClientSize.Width - 8);
                    _proUpcomingRacesList.Controls.Add(new Label
                    {
                        Height = 24,
                        Width = usableWidth,
                        Text = "ENSUITE",
                        ForeColor = UiMuted,
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI Black", 8.0f, FontStyle.Bold),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(4, 3, 0, 0),
                        Margin = Padding.Empty
                    });
                    foreach (var race in racesToRender.Skip(1))
                    {
                        var row = BuildUpcomingRaceMiniRow(race);
                        row.Width = usableWidth;
                        _proUpcomingRacesList.Controls.Add(row);
                    }
                }
            }
            else
            {
                // An unknown tab key gets the daily message, matching the daily default in the
                // status text below.
                var empty = _proUpcomingRaceTabKey switch
                {
                    "weekly" => "Aucune course hebdomadaire RaceOS synchronisée.",
                    "special" => "Aucun événement spécial RaceOS synchronisé.",
                    _ => "Aucune prochaine course Daily LMU publiée."
                };
                AddHomeFeedPlaceholder(_proUpcomingRacesList, empty);
            }
            if (_proUpcomingRacesStatus != null)
            {
                var tab = _proUpcomingRaceTabKey switch { "weekly" => "HEBDO", "special" => "SPÉCIAUX", _ => "DAILY" };
                // With no source on the group, daily reports its fallback source and every other
                // tab reports the bridge source.
                var source = string.IsNullOrWhiteSpace(group?.Source) ? (_proUpcomingRaceTabKey == "daily" ? "RaceControl" : "RaceOS via Bridge") : group!.Source;
                // " • cache" is appended only when the group is marked stale; a null group adds
                // nothing.
                var stale = group?.Stale == true ? " • cache" : string.Empty;
                // The mode text reflects whether the realtime client is connected at render time,
                // not when the feed was fetched.
                var updateMode = _proRealtimeClient.IsConnected ? "temps réel" : "secours HTTP 5 s";
                _proUpcomingRacesStatus.Text = $"{tab} • {source} • {updateMode}{stale}";
            }
            // The timer is ensured and bindings refreshed after the rows exist, so the first
            // countdown values appear without waiting for a tick.
            EnsureUpcomingClockTimer();
            UpdateUpcomingClockBindings();
        }
        finally
        {
            EndSmoothFeedUpdate(_proUpcomingRacesList, anchor);
        }
    }
    /// <summary>
    /// Builds a general feed card with the given title and icon, returning its list and status
    /// label through out parameters so the caller can fill them later.
    /// </summary>
    private Panel BuildHomeFeedCard(string title, string iconKind, out FlowLayoutPanel list, out Label status)
    {
        var card = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = UiPanel, Padding = new Padding(14, 12, 14, 10) };
        card.Paint += (_, e) => DrawCardChrome(e.Graphics, card.ClientRectangle, UiCyan, true);
        var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.Transparent };
        var icon = new Panel { Location = new Point(0, 3), Size = new Size(40, 40), BackColor = Color.Transparent };
        icon.Paint += (_, e) => DrawCyanFeedIcon(e.Graphics, icon.ClientRectangle, iconKind);
        var titleLabel = new Label { Location = new Point(50, 0), Height = 45, Width = 520, Text = title, ForeColor = UiText, Font = new Font("Segoe UI Black", 10.7f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        header.Controls.Add(icon);
        header.Controls.Add(titleLabel);
        header.Resize += (_, _) => titleLabel.Width = Math.Max(60, header.Width - 54);
        status = new Label { Dock = DockStyle.Bottom, Height = 24, Text = "Synchronisation SimRace Hub...", ForeColor = UiMuted, Font = new Font("Segoe UI", 8f), TextAlign = ContentAlignment.MiddleLeft };
        list = new BufferedFlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 4, 12, 2), Margin = Padding.Empty };
        var feedList = list;
        // Children take the client width minus 18, with a floor of only 90 so narrow cards still
        // lay out.
        feedList.ControlAdded += (_, e) => e.Control.Width = Math.Max(90, feedList.ClientSize.Width - 18);
        feedList.Resize += (_, _) => { foreach (Control c in feedList.Controls) c.Width = Math.Max(90, feedList.ClientSize.Width - 18); };
        AddHomeFeedPlaceholder(feedList, "Chargement des données du site...");
        var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        var scrollbar = new BridgeScrollBar { Dock = DockStyle.Right, Width = 11, Target = list, BackColor = Color.Transparent };
        listHost.Controls.Add(list);
        listHost.Controls.Add(scrollbar);
        card.Controls.Add(listHost);
        card.Controls.Add(status);
        card.Controls.Add(header);
        return card;
    }

    /// <summary>
    /// Adds a muted grey label as a loading or empty message; in lists built above, the
    /// ControlAdded handler fires on Add and replaces this initial width with that list's own width
    /// rule.
    /// </summary>
    private void AddHomeFeedPlaceholder(FlowLayoutPanel list, string text)
    {
        list.Controls.Add(new Label
        {
            Width = Math.Max(100, list.ClientSize.Width - 6),
            Height = 56,
            Text = text,
            ForeColor = UiMuted,
            Font = new Font("Segoe UI", 8.8f),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 5, 8, 5),
            BackColor = UiPanel2
        });
    }
}
