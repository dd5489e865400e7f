/*
 * Draws one block of an in-game overlay as a borderless, always-on-top window whose text comes
 * from the latest TelemetrySnapshot. UpdateContent turns a snapshot into a title and a list of Row
 * records through BuildContent, and OnPaint lays those rows out the same way for every kind. Some
 * state is static and shared by all blocks under StaticLock: qualifying lap cards, pit sightings
 * and the last driver swap. UpdateQualiLapHoldEntries keeps that state current and should run for
 * each snapshot before the blocks rebuild, so that the lap-card blocks see the newest holds.
 * ApplyStyle sets the look, and the mouse handlers move or resize an unlocked block.
 */
using System.Drawing.Drawing2D;
using System.IO;
using TalvaVik.Models;

namespace TalvaVik.Overlay;

/// <summary>
/// One kind per overlay block; InGameOverlayManager keeps one OverlayBlockForm for each value.
/// </summary>
internal enum OverlayBlockKind
{
    Relative,
    Standings,
    StandingTower,
    DriverCard,
    OnboardDriverCard,
    OnboardTrackMap,
    /// <summary>
    /// BuildContent computes the lap-card index as Kind minus QualiLapCard1, so these three values
    /// must stay next to each other and in this order.
    /// </summary>
    QualiLapCard1,
    QualiLapCard2,
    QualiLapCard3,
    SessionTime,
    LiveReplay,
    BattleCard,
    FastestLap,
    RaceControl,
    Weather,
    PitInfo,
    DriverSwap,
    DirectorFeed,
    Commentary,
    ProgressTicker
}

/// <summary>
/// Fenêtre sans bordure, au premier plan, qui dessine un bloc de l'overlay in-game à partir du
/// TelemetrySnapshot. Chaque type ne fournit que ses lignes de texte ; le dessin est commun.
/// </summary>
internal sealed class OverlayBlockForm : Form
{
    /// <summary>
    /// One drawn row: the cells are laid out left, middle(s), right; Focus highlights the row.
    /// </summary>
    internal sealed record Row(string[] Cells, bool Focus = false, string Tyre = "", string Logo = "");

    /// <summary>
    /// These are Win32 extended window style bits. CreateParams ORs them in, so they only take
    /// effect when the window handle is created.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// A lap card stays available for this many seconds after the improvement that created it.
    /// </summary>
    private const double QualiLapHoldSeconds = 20.0;
    /// <summary>
    /// WasPitRelatedRecently still reports a car as pit-related for this many seconds after it was
    /// last seen in the pits or garage.
    /// </summary>
    private const double PitRecentSeconds = 90.0;

    /// <summary>
    /// Guards QualiHolds, QualiBestByCar, PitSeenByCar, _qualiSeen and _lastSwap, which all block
    /// instances share. LogoCache is locked on its own.
    /// </summary>
    private static readonly object StaticLock = new();
    /// <summary>
    /// Newest first, with at most three entries. Index 0 feeds QualiLapCard1, index 1
    /// QualiLapCard2, and so on.
    /// </summary>
    private static readonly List<(string Key, RaceLiveEntrySnapshot Entry, DateTime UntilUtc)> QualiHolds = new();
    /// <summary>
    /// The best lap in milliseconds per CarKey, used to notice when a car improves. It is cleared
    /// when a snapshot is not a qualifying session.
    /// </summary>
    private static readonly Dictionary<string, int> QualiBestByCar = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DateTime> PitSeenByCar = new(StringComparer.Ordinal);
    /// <summary>
    /// A path that failed to load is cached as null, so a broken file is only tried once. Lookups
    /// ignore case.
    /// </summary>
    private static readonly Dictionary<string, Image?> LogoCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Whether the previous processed snapshot was qualifying. This tells the first qualifying
    /// frame apart from later ones.
    /// </summary>
    private static bool _qualiSeen;
    /// <summary>
    /// A slot id of -1 together with DateTime.MinValue means no swap has been recorded.
    /// BuildContent checks AtUtc against MinValue for this.
    /// </summary>
    private static (int SlotId, string Previous, string Next, DateTime AtUtc) _lastSwap = (-1, "", "", DateTime.MinValue);

    /// <summary>
    /// The reference point for the time-based effects in OnPaint: the weather window, the
    /// background sheen and the ticker scroll.
    /// </summary>
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    private string _title = string.Empty;
    private List<Row> _rows = new();
    private TelemetrySnapshot? _snapshot;
    private int _focusSlotId = -1;

    private int _fontSize = 13;
    private bool _locked;
    private bool _transparent;
    private bool _showTitles = true;
    private Color _accent = Color.FromArgb(255, 118, 0);
    /// <summary>
    /// Replaced by the theme's pack on the first ApplyStyle call. Until then the block draws with
    /// the pack loaded by this name.
    /// </summary>
    private OverlayTvPack _pack = OverlayTvPack.Load("base");
    private int _tyreIconSize = 22;
    private int _logoSize = 28;
    private bool _backgroundAnimation;
    private bool _standingAutoResize;
    private int _generalEverySeconds = 150;
    private int _generalTopPerCategory = 5;
    private bool _teamSwitchEnabled = true;
    private int _teamVisibleSeconds = 15;
    private int _gaugeVisibleSeconds = 18;
    private int _gaugeCountdownSeconds = 35;
    private bool _showGap = true;
    private bool _showInterval = true;
    private int _weatherVisibleSeconds = 18;
    private int _weatherIntervalSeconds = 300;
    private string _standingLogoPath = string.Empty;
    private Point _dragOrigin;
    private Rectangle _dragBounds;
    private bool _resizing;

    public OverlayBlockForm(OverlayBlockKind kind)
    {
        Kind = kind;
        Text = "TalvaVik overlay · " + kind;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        // Magenta is the transparency key: in transparent mode only the text stays on screen.
        TransparencyKey = Color.Magenta;
        BackColor = Color.FromArgb(6, 14, 26);
        // SessionTime, LiveReplay and ProgressTicker show a single line, so they get the smallest
        // minimum size. Multi-row lists get a taller one. OnMouseMove and the auto-resize in
        // UpdateContent both respect this limit.
        MinimumSize = kind switch
        {
            OverlayBlockKind.SessionTime or OverlayBlockKind.LiveReplay or OverlayBlockKind.ProgressTicker => new Size(120, 40),
            OverlayBlockKind.Standings or OverlayBlockKind.StandingTower or OverlayBlockKind.Relative => new Size(200, 120),
            _ => new Size(160, 60)
        };
        Opacity = 0.88;
    }

    public OverlayBlockKind Kind { get; }

    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Tool window keeps the blocks off Alt+Tab (unless OBS capture wants them listed); locked blocks
    /// let clicks through to the game.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // NOACTIVATE, together with ShowWithoutActivation, keeps the game focused when the
            // block appears or is clicked.
            cp.ExStyle |= WS_EX_TOPMOST | WS_EX_NOACTIVATE;
            if (!ShowInTaskbar) cp.ExStyle |= WS_EX_TOOLWINDOW;
            // This is read whenever the handle is created. A change to _locked therefore only
            // reaches the window after the handle is recreated, which ApplyStyle arranges.
            if (_locked) cp.ExStyle |= WS_EX_TRANSPARENT;
            return cp;
        }
    }

    public void ApplyStyle(int fontSize, int opacityPercent, bool locked, bool transparent, bool showTitles, string accentHex, int tyreIconSize, int manufacturerLogoSize, bool backgroundAnimation, bool standingAutoResize, int standingGeneralEverySeconds, int standingGeneralTopPerCategory, bool standingTeamSwitchEnabled, int standingTeamVisibleSeconds, int standingGaugeVisibleSeconds, int standingGaugeCountdownSeconds, bool standingShowGap, bool standingShowInterval, int weatherVisibleSeconds, int weatherIntervalSeconds, string standingLogoPath, string theme, bool obsCaptureMode)
    {
        // Inputs are clamped rather than rejected. For example, a font size of 5 becomes 8, and
        // negative durations become 0, which turns the matching timed feature off.
        _fontSize = Math.Max(8, fontSize);
        _transparent = transparent;
        _showTitles = showTitles;
        _pack = OverlayTvPack.Load(theme);
        // The accent is resolved from the theme and the user's hex value. If the result is empty
        // or cannot be parsed, the pack's accent colour is used instead.
        _accent = TryColor(OverlayProfileCatalog.AccentFor(theme, accentHex), _pack.AccentColor);
        _tyreIconSize = Math.Max(8, tyreIconSize);
        _logoSize = Math.Max(12, manufacturerLogoSize);
        _backgroundAnimation = backgroundAnimation;
        _standingAutoResize = standingAutoResize;
        _generalEverySeconds = Math.Max(0, standingGeneralEverySeconds);
        _generalTopPerCategory = Math.Max(1, standingGeneralTopPerCategory);
        _teamSwitchEnabled = standingTeamSwitchEnabled;
        _teamVisibleSeconds = Math.Max(0, standingTeamVisibleSeconds);
        _gaugeVisibleSeconds = Math.Max(0, standingGaugeVisibleSeconds);
        _gaugeCountdownSeconds = Math.Max(0, standingGaugeCountdownSeconds);
        _showGap = standingShowGap;
        _showInterval = standingShowInterval;
        _weatherVisibleSeconds = Math.Max(0, weatherVisibleSeconds);
        _weatherIntervalSeconds = Math.Max(0, weatherIntervalSeconds);
        _standingLogoPath = standingLogoPath ?? string.Empty;
        // In transparent mode the back colour equals the transparency key, so the form's own
        // background disappears and only the drawn text stays visible.
        BackColor = transparent ? TransparencyKey : _pack.BackgroundBottomColor;
        // Opacity is kept between 20 % and 100 %. For example, 5 becomes 0.2 and 150 becomes 1.0.
        Opacity = Math.Max(0.2, Math.Min(1.0, opacityPercent / 100.0));
        // OBS window capture only lists windows that have a taskbar entry. Mono shows a recreated
        // window even while the block is hidden: a hidden block drops its handle, Show makes a new one.
        bool recreate = locked != _locked || ShowInTaskbar != obsCaptureMode;
        // _locked is assigned before any handle recreation, so the new CreateParams already read
        // the new value.
        _locked = locked;
        if (recreate && IsHandleCreated && !Visible) DestroyHandle();
        // Changing ShowInTaskbar makes WinForms recreate the handle by itself. That is why the
        // explicit RecreateHandle sits in the else branch and the handle is not rebuilt twice.
        if (ShowInTaskbar != obsCaptureMode) ShowInTaskbar = obsCaptureMode;
        else if (recreate && IsHandleCreated) RecreateHandle();
        // The SizeAll cursor tells the user that an unlocked block can be dragged.
        Cursor = locked ? Cursors.Default : Cursors.SizeAll;
        Invalidate();
    }

    public void UpdateContent(TelemetrySnapshot? snapshot, int focusSlotId)
    {
        // The snapshot and focus slot are kept for OnPaint, which reads them again to draw the
        // track map and the race-control flag colour.
        _snapshot = snapshot;
        _focusSlotId = focusSlotId;
        (_title, _rows) = BuildContent(snapshot, focusSlotId);
        if (_standingAutoResize && Kind is OverlayBlockKind.Standings or OverlayBlockKind.StandingTower)
            Height = Math.Max(MinimumSize.Height, HeaderHeight + Math.Max(1, _rows.Count) * RowHeight + 8);
        Invalidate();
    }

    public void ResetDriverCardTransientState()
    {
        // Only the driver-card kinds clear their rows and title. Other kinds ignore this call, and
        // the next UpdateContent fills the card again.
        if (Kind is OverlayBlockKind.DriverCard or OverlayBlockKind.OnboardDriverCard)
        {
            _rows = new List<Row>();
            _title = string.Empty;
            Invalidate();
        }
    }

    public static void ResetTransientForSimulatorSwitch()
    {
        // Clears all the shared per-session state in one step, so a new simulator starts with no
        // lap cards, pit memory or swap.
        lock (StaticLock)
        {
            QualiHolds.Clear();
            QualiBestByCar.Clear();
            _qualiSeen = false;
            PitSeenByCar.Clear();
            _lastSwap = (-1, "", "", DateTime.MinValue);
        }
    }

    /// <summary>
    /// Per-frame bookkeeping shared by the blocks: in qualifying, a car that improves its best lap
    /// gets a lap card (newest first, three at most, held QualiLapHoldSeconds); the last time each
    /// car was seen in the pits is also noted here for WasPitRelatedRecently.
    /// </summary>
    public static void UpdateQualiLapHoldEntries(TelemetrySnapshot snapshot)
    {
        var now = DateTime.UtcNow;
        lock (StaticLock)
        {
            // Expired holds are dropped first, so the three-card limit below only counts live
            // cards.
            QualiHolds.RemoveAll(h => h.UntilUtc < now);
            bool quali = IsQualifying(snapshot);
            // Leaving qualifying forgets the best laps, so the next session starts afresh.
            if (!quali)
                QualiBestByCar.Clear();
            foreach (var entry in snapshot.RaceLiveEntries ?? new List<RaceLiveEntrySnapshot>())
            {
                var key = CarKey(entry);
                // Pit sightings are recorded in every session type, not only in qualifying.
                if (entry.InPits || entry.InGarage || IsPitState(entry.PitState))
                    PitSeenByCar[key] = now;
                if (!quali || entry.BestLapMs <= 0)
                    continue;
                bool known = QualiBestByCar.TryGetValue(key, out var previousBest);
                // A lap only counts when it is strictly faster. An equal or slower best lap, such
                // as a repeated value from the same frame, never creates a card.
                if (known && entry.BestLapMs >= previousBest)
                    continue;
                QualiBestByCar[key] = entry.BestLapMs;
                // The first frame only learns the existing laps; no card for laps set before.
                if (!known && !_qualiSeen)
                    continue;
                // A car holds at most one card. Its new lap replaces the old one and moves to the
                // front: if cards are A, B, C and B improves, the order becomes B, A, C.
                QualiHolds.RemoveAll(h => h.Key == key);
                QualiHolds.Insert(0, (key, entry, now.AddSeconds(QualiLapHoldSeconds)));
                if (QualiHolds.Count > 3)
                    QualiHolds.RemoveRange(3, QualiHolds.Count - 3);
            }
            // This is set after the loop, so the whole first qualifying frame is processed as the
            // learning frame.
            _qualiSeen = quali;
        }
    }

    public static bool HasRenderableDriverCardFocus(TelemetrySnapshot snapshot, int slotId)
        => slotId >= 0 && (snapshot?.RaceLiveEntries?.Any(e => e.SlotId == slotId && !string.IsNullOrWhiteSpace(e.DriverName)) ?? false);

    public static bool HasQualiLapCard(TelemetrySnapshot? snapshot, int index)
    {
        if (snapshot == null || !IsQualifying(snapshot))
            return false;
        lock (StaticLock)
            return index >= 0 && index < QualiHolds.Count && QualiHolds[index].UntilUtc >= DateTime.UtcNow;
    }

    public static bool WasPitRelatedRecently(RaceLiveEntrySnapshot entry)
    {
        // A car that is in the pits right now counts at once, without looking at the stored
        // sightings.
        if (entry.InPits || entry.InGarage || IsPitState(entry.PitState))
            return true;
        lock (StaticLock)
            return PitSeenByCar.TryGetValue(CarKey(entry), out var seen) && (DateTime.UtcNow - seen).TotalSeconds <= PitRecentSeconds;
    }

    public static void RecordDriverSwap(int slotId, string previousDriver, string driverName)
    {
        lock (StaticLock)
            _lastSwap = (slotId, previousDriver ?? "", driverName ?? "", DateTime.UtcNow);
    }

    private static bool IsPitState(string? state)
        => !string.IsNullOrWhiteSpace(state) && !state!.Equals("NONE", StringComparison.OrdinalIgnoreCase) && state != "0";

    private static string CarKey(RaceLiveEntrySnapshot e)
        => !string.IsNullOrWhiteSpace(e.CarNumber) ? "car:" + e.CarNumber.Trim() : e.SlotId >= 0 ? "slot:" + e.SlotId : "driver:" + e.DriverName;

    private static bool IsQualifying(TelemetrySnapshot snapshot)
        => string.Equals(snapshot.SessionMode, "q", StringComparison.OrdinalIgnoreCase)
            || (snapshot.SessionName ?? "").IndexOf("QUAL", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Only positive, finite gaps are shown: 1.5 becomes "+1.500", while 0, NaN and infinity become
    /// "-".
    /// </summary>
    private static string Gap(double seconds) => seconds > 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds) ? $"+{seconds:0.000}" : "-";

    private static string Clock(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "--:--";
        var t = TimeSpan.FromSeconds(seconds);
        // Hours appear only when needed: 3725 s becomes "1:02:05" and 125 s becomes "02:05".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    private static string Driver(RaceLiveEntrySnapshot e) => (string.IsNullOrWhiteSpace(e.CarNumber) ? "" : "#" + e.CarNumber.Trim() + " ") + e.DriverName;

    /// <summary>
    /// The leader shows "Leader" and a lapped car shows its laps, for example "+2 T". Every other
    /// car shows its time gap to the leader.
    /// </summary>
    private static string LeaderGap(RaceLiveEntrySnapshot e) => e.Position == 1 ? "Leader" : e.LapsBehind > 0 ? $"+{e.LapsBehind} T" : Gap(e.GapToLeader);

    private static RaceLiveEntrySnapshot? Focus(List<RaceLiveEntrySnapshot> entries, int slotId)
        => entries.FirstOrDefault(e => slotId >= 0 && e.SlotId == slotId) ?? entries.FirstOrDefault(e => e.IsPlayer) ?? entries.FirstOrDefault();

    /// <summary>
    /// The text of the block for one frame. Without data the title stays, with a placeholder row,
    /// so a block can still be placed.
    /// </summary>
    private (string Title, List<Row> Rows) BuildContent(TelemetrySnapshot? s, int focusSlotId)
    {
        var rows = new List<Row>();
        // Cars with no valid position (0 or less) are left out, and the rest are sorted by
        // position. Every case below relies on this ordered list.
        var entries = (s?.RaceLiveEntries ?? new List<RaceLiveEntrySnapshot>()).Where(e => e.Position > 0).OrderBy(e => e.Position).ToList();
        var focus = Focus(entries, focusSlotId);
        // This is a clock in whole seconds on a fixed origin, so every standings block shares the
        // same phase instead of counting from its own creation.
        long clock = (long)(DateTime.UtcNow - DateTime.MinValue).TotalSeconds;
        string title;
        switch (Kind)
        {
            case OverlayBlockKind.Relative:
                title = "RELATIVE";
                if (focus != null)
                {
                    // The relative view shows up to three cars ahead and three behind the focus.
                    // If the focus is at index 5, it shows indices 2 to 8. Near either end the
                    // window is clipped, not shifted.
                    int i = entries.IndexOf(focus);
                    foreach (var e in entries.Skip(Math.Max(0, i - 3)).Take(7))
                        rows.Add(new Row(new[] { "P" + e.Position, Driver(e), e == focus ? "" : (e.GapToLeader - focus.GapToLeader).ToString("+0.0;-0.0") }, e == focus, e.TyreCompound));
                }
                break;
            case OverlayBlockKind.Standings:
            case OverlayBlockKind.StandingTower:
                title = Kind == OverlayBlockKind.Standings ? "CLASSEMENT" : (s?.SessionName ?? "CLASSEMENT").ToUpperInvariant();
                // The tower cycles: top N per category (general view) for the gauge time, then the
                // team names for their time, then the full order until the next cycle.
                long phase = _generalEverySeconds > 0 ? clock % _generalEverySeconds : long.MaxValue;
                // The general view needs at least two car categories. Otherwise team names take
                // over the whole window from 0 to 32.
                bool general = Kind == OverlayBlockKind.StandingTower && phase < _gaugeVisibleSeconds && entries.Select(e => e.CarCategory).Distinct().Count() > 1;
                bool teams = Kind == OverlayBlockKind.StandingTower && _teamSwitchEnabled && !general && phase < _gaugeVisibleSeconds + _teamVisibleSeconds;
                var shown = general ? entries.GroupBy(e => e.CarCategory).SelectMany(g => g.Take(_generalTopPerCategory)).ToList() : entries;
                // The countdown appears in the last _gaugeCountdownSeconds of each period. With
                // the defaults, phase 115 shows "dans 35s" and phase 149 shows "dans 1s".
                if (Kind == OverlayBlockKind.StandingTower && _generalEverySeconds > 0 && _generalEverySeconds - phase <= _gaugeCountdownSeconds)
                    title += $"  ·  Général dans {_generalEverySeconds - phase}s";
                foreach (var e in shown)
                    rows.Add(new Row(new[] { e.Position.ToString(), teams && e.TeamName.Length > 0 ? e.TeamName : Driver(e), _showInterval && e.Position > 1 ? Gap(e.GapToAhead) : "", _showGap ? LeaderGap(e) : "" }, e == focus, e.TyreCompound, e.CarBrandLogoPath));
                break;
            case OverlayBlockKind.DriverCard:
            case OverlayBlockKind.OnboardDriverCard:
                title = "PILOTE";
                if (focus != null)
                {
                    rows.Add(new Row(new[] { "P" + focus.Position, Driver(focus), focus.DriverCountryCode }, true, focus.TyreCompound, focus.CarBrandLogoPath));
                    // The team, car name and category are joined, with blank and repeated values
                    // dropped, so a car name equal to its category appears only once.
                    rows.Add(new Row(new[] { "", string.Join(" · ", new[] { focus.TeamName, focus.CarDisplayName, focus.CarCategory }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()), "" }));
                    rows.Add(new Row(new[] { "", $"Meilleur {MainForm.FormatMsOrDash(focus.BestLapMs)}  Dernier {MainForm.FormatMsOrDash(focus.LastLapMs)}", LeaderGap(focus) }));
                }
                break;
            case OverlayBlockKind.OnboardTrackMap:
                title = (s?.TrackName ?? "").ToUpperInvariant();
                break;
            case OverlayBlockKind.QualiLapCard1:
            case OverlayBlockKind.QualiLapCard2:
            case OverlayBlockKind.QualiLapCard3:
                int index = Kind - OverlayBlockKind.QualiLapCard1;
                title = "TOUR DE QUALIFICATION";
                RaceLiveEntrySnapshot? lap;
                // The card reads its hold without checking expiry. Whether the card is shown at
                // all is decided by HasQualiLapCard.
                lock (StaticLock) lap = index < QualiHolds.Count ? QualiHolds[index].Entry : null;
                if (lap != null)
                {
                    rows.Add(new Row(new[] { "P" + lap.Position, Driver(lap), MainForm.FormatMsOrDash(lap.BestLapMs) }, true, "", lap.CarBrandLogoPath));
                    rows.Add(new Row(new[] { "", string.Join(" · ", new[] { lap.TeamName, lap.CarCategory }.Where(x => !string.IsNullOrWhiteSpace(x))), LeaderGap(lap) }));
                }
                break;
            case OverlayBlockKind.SessionTime:
                title = (s?.SessionName ?? "SESSION").ToUpperInvariant();
                if (s != null)
                    rows.Add(new Row(new[] { "", s.SessionTimeRemaining > 0 ? Clock(s.SessionTimeRemaining) : "Tour " + Math.Max(1, entries.FirstOrDefault()?.LapsCompleted + 1 ?? s.LapNumber), "" }));
                break;
            case OverlayBlockKind.LiveReplay:
                bool replay = s != null && (s.StreamAutoReplayActive || string.Equals(s.StreamAutoStatus, "REPLAY", StringComparison.OrdinalIgnoreCase));
                title = string.Empty;
                rows.Add(new Row(new[] { "", replay ? "● REPLAY" : "● LIVE", "" }, true));
                break;
            case OverlayBlockKind.BattleCard:
                title = "BATAILLE";
                // The car directly ahead is the last entry with a smaller position, because the
                // list is sorted by position.
                var ahead = focus == null ? null : entries.LastOrDefault(e => e.Position < focus.Position);
                if (focus != null && ahead != null)
                {
                    title += "  ·  Écart " + Gap(focus.GapToAhead);
                    rows.Add(new Row(new[] { "P" + ahead.Position, Driver(ahead), MainForm.FormatMsOrDash(ahead.LastLapMs) }, false, ahead.TyreCompound, ahead.CarBrandLogoPath));
                    rows.Add(new Row(new[] { "P" + focus.Position, Driver(focus), MainForm.FormatMsOrDash(focus.LastLapMs) }, true, focus.TyreCompound, focus.CarBrandLogoPath));
                }
                break;
            case OverlayBlockKind.FastestLap:
                title = "TOUR LE PLUS RAPIDE";
                var fastest = entries.Where(e => e.BestLapMs > 0).OrderBy(e => e.BestLapMs).FirstOrDefault();
                if (fastest != null)
                    rows.Add(new Row(new[] { "P" + fastest.Position, Driver(fastest), MainForm.FormatMsOrDash(fastest.BestLapMs) }, true, "", fastest.CarBrandLogoPath));
                break;
            case OverlayBlockKind.RaceControl:
                title = "DIRECTION DE COURSE";
                var flag = InGameOverlayManager.GetRaceControlFlag(s);
                // The flag code is turned into a French label. Any code not listed here, including
                // an empty one, reads as a green flag.
                rows.Add(new Row(new[] { "", flag switch { "RED" => "DRAPEAU ROUGE", "CHK" => "DRAPEAU À DAMIER", "FCY" => "FULL COURSE YELLOW", "VSC" => "VIRTUAL SAFETY CAR", "SC" => "SAFETY CAR", "SLOW" => "RALENTIR", "YELLOW" => "DRAPEAU JAUNE", _ => "DRAPEAU VERT" }, "" }, true));
                break;
            case OverlayBlockKind.Weather:
                title = "MÉTÉO";
                if (s != null)
                {
                    rows.Add(new Row(new[] { "", $"Air {s.AmbientTempC:0.0} °C  ·  Piste {s.TrackTempC:0.0} °C", "" }));
                    rows.Add(new Row(new[] { "", $"Pluie {s.RainPercent} %  ·  Piste mouillée {s.AvgPathWetnessPercent} %", "" }));
                    rows.Add(new Row(new[] { "", $"Vent {s.WindSpeedKph:0} km/h  ·  Nuages {s.CloudCoverage} %", "" }));
                    // At most five forecast slots are shown on one line. The row is left out when
                    // there are none.
                    var forecast = string.Join("   ", (s.WeatherForecastSlots ?? new()).Take(5).Select(f => $"{f.Label} {f.TempC:0}° {f.RainPercent:0}%"));
                    if (forecast.Length > 0) rows.Add(new Row(new[] { "", forecast, "" }));
                }
                break;
            case OverlayBlockKind.PitInfo:
                title = "ARRÊT AU STAND";
                if (focus != null)
                {
                    // An empty pit state is shown as "PIT".
                    rows.Add(new Row(new[] { "P" + focus.Position, Driver(focus), string.IsNullOrWhiteSpace(focus.PitState) ? "PIT" : focus.PitState }, true));
                    rows.Add(new Row(new[] { "", $"Carburant {focus.FuelFraction * 100:0} %  ·  Pneus {focus.TyreCompound}", "" }));
                }
                break;
            case OverlayBlockKind.DriverSwap:
                title = "CHANGEMENT DE PILOTE";
                (int SlotId, string Previous, string Next, DateTime AtUtc) swap;
                lock (StaticLock) swap = _lastSwap;
                // A swap is shown until another one replaces it or a simulator switch clears it.
                // The car line stays blank when its slot is not in the current list.
                if (swap.AtUtc != DateTime.MinValue)
                {
                    var car = entries.FirstOrDefault(e => e.SlotId == swap.SlotId);
                    rows.Add(new Row(new[] { car == null ? "" : "P" + car.Position, (car == null || car.CarNumber.Length == 0 ? "" : "#" + car.CarNumber + "  ") + car?.TeamName, "" }));
                    rows.Add(new Row(new[] { "", swap.Previous + "  →  " + swap.Next, "" }, true));
                }
                break;
            case OverlayBlockKind.DirectorFeed:
                title = "RÉGIE";
                if (s != null)
                {
                    rows.Add(new Row(new[] { "", "Statut " + s.StreamAutoStatus, s.StreamAutoCameraLabel }));
                    rows.Add(new Row(new[] { "", "Cible " + s.StreamAutoTarget, s.StreamAutoEventType }, true));
                    rows.Add(new Row(new[] { "", s.StreamAutoLastResult, "" }));
                }
                break;
            case OverlayBlockKind.Commentary:
                title = "COMMENTAIRE";
                if (s != null && focus != null)
                    rows.Add(new Row(new[] { "", $"{Driver(focus)} est P{focus.Position}" + (focus.Position > 1 ? $", à {focus.GapToAhead:0.0} s de {entries.LastOrDefault(e => e.Position < focus.Position)?.DriverName}" : " en tête") + (s.StreamAutoEventType is "-" or "" ? "." : $" · {s.StreamAutoEventType}"), "" }));
                break;
            default:
                title = string.Empty;
                var leader = entries.FirstOrDefault();
                // This builds one long ticker line from the first 20 cars. The leader shows no
                // gap, and TrimEnd removes the trailing space this leaves.
                rows.Add(new Row(new[] { "", string.Join("     ", entries.Take(20).Select(e => $"P{e.Position} {e.DriverName} {(e == leader ? "" : LeaderGap(e))}".TrimEnd())), "" }));
                break;
        }
        // The track map draws no rows, so it is the only kind left without a placeholder row.
        if (rows.Count == 0 && Kind != OverlayBlockKind.OnboardTrackMap)
            rows.Add(new Row(new[] { "", "—", "" }));
        return (title, rows);
    }

    private int RowHeight => (int)(_fontSize * 2.0);
    /// <summary>
    /// The header takes no space when titles are turned off or the title is empty, as it is for
    /// LiveReplay and the ticker. Row placement and auto-resize both follow this.
    /// </summary>
    private int HeaderHeight => _showTitles && _title.Length > 0 ? (int)(_fontSize * 2.1) : 0;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        Rectangle rect = new(0, 0, Width - 1, Height - 1);
        // The weather block only shows its WeatherVisibleSeconds out of every WeatherIntervalSeconds.
        if (Kind == OverlayBlockKind.Weather && _weatherIntervalSeconds > 0 && (DateTime.UtcNow - _createdUtc).TotalSeconds % _weatherIntervalSeconds >= _weatherVisibleSeconds)
        {
            g.Clear(TransparencyKey);
            return;
        }
        if (!_transparent)
        {
            using var background = new LinearGradientBrush(rect, _pack.BackgroundTopColor, _pack.BackgroundBottomColor, LinearGradientMode.Vertical);
            g.FillRectangle(background, rect);
            if (_backgroundAnimation)
            {
                // A soft band of the accent colour sweeps across the block every four seconds.
                int x = (int)((DateTime.UtcNow - _createdUtc).TotalSeconds % 4.0 / 4.0 * (Width + 160)) - 160;
                using var sheen = new LinearGradientBrush(new Rectangle(x, 0, 160, Height), Color.FromArgb(0, _accent), Color.FromArgb(0, _accent), 0f)
                { InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, _accent), Color.FromArgb(40, _accent), Color.FromArgb(0, _accent) }, Positions = new[] { 0f, .5f, 1f } } };
                g.FillRectangle(sheen, x, 0, 160, Height);
            }
            using var rail = new SolidBrush(_accent);
            // The accent rail is always at least 2 px wide, whatever the pack asks for.
            g.FillRectangle(rail, 0, 0, Math.Max(2, _pack.RailWidth), Height);
            using var border = new Pen(Color.FromArgb(120, _pack.BorderColor));
            g.DrawRectangle(border, rect);
        }

        if (Kind == OverlayBlockKind.RaceControl)
        {
            // Only red, green and chequered get their own colours. Every other flag, including SC,
            // VSC and FCY, is drawn yellow.
            Color flagColor = InGameOverlayManager.GetRaceControlFlag(_snapshot) switch { "RED" => Color.FromArgb(220, 30, 30), "GREEN" => Color.FromArgb(30, 190, 80), "CHK" => Color.WhiteSmoke, _ => Color.FromArgb(255, 205, 0) };
            using var flagBrush = new SolidBrush(flagColor);
            // The flag is a square-ish patch half the block's height wide, near the right edge.
            // Row text is stopped short of it by the right margin set later.
            g.FillRectangle(flagBrush, Width - Height / 2 - 8, HeaderHeight + 6, Height / 2, Math.Max(8, Height - HeaderHeight - 12));
        }

        int y = 0;
        using var titleFont = new Font("Segoe UI", _fontSize * 0.85f, FontStyle.Bold);
        using var rowFont = new Font("Segoe UI", _fontSize, FontStyle.Bold);
        // The big font grows with the block: a 100 px block with a 27 px header uses about 30.7
        // pt, but never less than the row font.
        using var bigFont = new Font("Segoe UI", Math.Max(_fontSize, (Height - HeaderHeight) * 0.42f), FontStyle.Bold);
        if (HeaderHeight > 0)
        {
            if (!_transparent)
            {
                using var header = new LinearGradientBrush(new Rectangle(0, 0, Width, HeaderHeight), _pack.HeaderTopColor, _pack.HeaderBottomColor, LinearGradientMode.Vertical);
                g.FillRectangle(header, 0, 0, Width, HeaderHeight);
            }
            DrawText(g, _title, titleFont, new Rectangle(10, 0, Width - 16, HeaderHeight), _accent, TextFormatFlags.Left);
            // The logo is drawn only in the header. It is skipped when the file is missing or
            // fails to load.
            if (Kind == OverlayBlockKind.StandingTower && File.Exists(_standingLogoPath) && LoadImage(_standingLogoPath) is { } logo)
                g.DrawImage(logo, new Rectangle(Width - HeaderHeight - 4, 2, HeaderHeight - 4, HeaderHeight - 4));
            y = HeaderHeight;
        }

        if (Kind == OverlayBlockKind.OnboardTrackMap)
        {
            DrawTrackMap(g, new Rectangle(12, y + 8, Width - 24, Height - y - 16));
            return;
        }

        // Single-row kinds stretch their one row over all the remaining height and draw it in the
        // big font.
        bool single = _rows.Count == 1 && Kind is OverlayBlockKind.SessionTime or OverlayBlockKind.LiveReplay or OverlayBlockKind.RaceControl or OverlayBlockKind.FastestLap;
        int rowHeight = single ? Math.Max(RowHeight, Height - y - 4) : RowHeight;
        foreach (var row in _rows)
        {
            // Rows that would end more than 2 px below the block are not drawn, so a short block
            // cuts the list.
            if (y + rowHeight > Height + 2) break;
            var r = new Rectangle(0, y, Width, rowHeight);
            if (row.Focus && !_transparent && !single)
            {
                using var focusBrush = new SolidBrush(Color.FromArgb(70, _accent));
                g.FillRectangle(focusBrush, r);
            }
            int left = 10;
            if (row.Logo.Length > 0 && File.Exists(row.Logo) && LoadImage(row.Logo) is { } carLogo)
            {
                int size = Math.Min(_logoSize, rowHeight - 2);
                g.DrawImage(carLogo, new Rectangle(left, y + (rowHeight - size) / 2, size, size));
                left += size + 6;
            }
            var cells = row.Cells;
            // The first cell gets a fixed width, the width of "P00" measured in the row font, so
            // positions line up from row to row. An empty first cell gives the space to the middle
            // cell.
            int first = cells[0].Length > 0 ? TextRenderer.MeasureText("P00", rowFont).Width + 4 : 0;
            if (first > 0) DrawText(g, cells[0], rowFont, new Rectangle(left, y, first, rowHeight), _accent, TextFormatFlags.Left);
            // The race-control flag is drawn at the right of the block.
            int right = Kind == OverlayBlockKind.RaceControl ? Width - Height / 2 - 16 : Width - 10;
            if (row.Tyre.Length > 0 && Kind is OverlayBlockKind.Relative or OverlayBlockKind.Standings or OverlayBlockKind.StandingTower or OverlayBlockKind.BattleCard)
                right = DrawTyre(g, row.Tyre, right, y, rowHeight);
            // Right-hand cells from the last one backwards, then the middle cell takes what is left.
            for (int c = cells.Length - 1; c >= 2; c--)
            {
                if (cells[c].Length == 0) continue;
                int w = TextRenderer.MeasureText(cells[c], rowFont).Width + 6;
                // A narrow block drops the leftmost extra columns rather than the name.
                if (right - w < left + first + (Width - left - first) / 3) break;
                DrawText(g, cells[c], rowFont, new Rectangle(right - w, y, w, rowHeight), Color.FromArgb(225, _pack.MutedColor), TextFormatFlags.Right);
                right -= w + 4;
            }
            if (cells.Length > 1)
            {
                // The middle text is centred for single rows, and for rows whose other cells are
                // all empty, apart from the ticker. Otherwise it is left-aligned after the
                // position column.
                var flags = single || cells[0].Length == 0 && cells.Skip(2).All(c => c.Length == 0) && Kind != OverlayBlockKind.ProgressTicker ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left;
                var text = cells[1];
                var box = new Rectangle(left + first, y, right - left - first, rowHeight);
                if (Kind == OverlayBlockKind.ProgressTicker)
                {
                    // The ticker scrolls from right to left at 80 px per second.
                    int width = TextRenderer.MeasureText(text, rowFont).Width;
                    // The text starts at the right edge and moves left until it has fully passed
                    // the left edge, then starts again. A 600 px text in a 400 px block repeats
                    // every 1000 px, which is 12.5 s.
                    int offset = (int)((DateTime.UtcNow - _createdUtc).TotalSeconds * 80 % (width + Width));
                    box = new Rectangle(Width - offset, y, width + 20, rowHeight);
                }
                DrawText(g, text, single ? bigFont : rowFont, box, Color.White, flags);
            }
            y += rowHeight;
        }

        if (!_locked)
        {
            // Resize grip in the bottom-right corner while the block can be moved.
            using var grip = new SolidBrush(Color.FromArgb(160, _accent));
            // The grip is a 14 px triangle. OnMouseDown accepts a slightly larger 16 px corner for
            // resizing.
            g.FillPolygon(grip, new[] { new Point(Width, Height - 14), new Point(Width, Height), new Point(Width - 14, Height) });
        }
    }

    private int DrawTyre(Graphics g, string compound, int right, int y, int rowHeight)
    {
        // The icon is kept 4 px smaller than the row so it always fits.
        int size = Math.Min(_tyreIconSize, rowHeight - 4);
        var circle = new Rectangle(right - size, y + (rowHeight - size) / 2, size, size);
        string letter = compound.Trim().Length > 0 ? compound.Trim().Substring(0, 1).ToUpperInvariant() : "?";
        // Only the first letter decides the colour: S is red, M yellow, H white, W or R blue, and
        // anything else grey. A blank compound shows "?".
        Color color = letter switch { "S" => Color.FromArgb(230, 40, 40), "M" => Color.FromArgb(250, 205, 20), "H" => Color.WhiteSmoke, "W" or "R" => Color.FromArgb(40, 140, 255), _ => Color.Gray };
        using var pen = new Pen(color, Math.Max(2f, size / 7f));
        g.DrawEllipse(pen, circle);
        using var font = new Font("Segoe UI", Math.Max(6f, size * 0.38f), FontStyle.Bold);
        DrawText(g, letter, font, circle, Color.White, TextFormatFlags.HorizontalCenter);
        // Returns the new right edge, with 6 px of spacing, so the text cells are placed to the
        // left of the icon.
        return right - size - 6;
    }

    /// <summary>
    /// Cars placed on a ring by lap distance; the focused car in the accent colour.
    /// </summary>
    private void DrawTrackMap(Graphics g, Rectangle area)
    {
        // Areas smaller than 20 px on either side draw nothing.
        if (area.Width < 20 || area.Height < 20) return;
        using var track = new Pen(Color.FromArgb(200, _pack.MutedColor), Math.Max(3f, _fontSize / 3f));
        g.DrawEllipse(track, area);
        foreach (var e in _snapshot?.RaceLiveEntries ?? new List<RaceLiveEntrySnapshot>())
        {
            // Subtracting π/2 puts a fraction of 0 at the top of the ring. Because screen y points
            // down, 0.25 lands on the right, so cars move clockwise.
            double angle = e.LapDistanceFraction * Math.PI * 2 - Math.PI / 2;
            int x = area.Left + area.Width / 2 + (int)(Math.Cos(angle) * area.Width / 2);
            int y = area.Top + area.Height / 2 + (int)(Math.Sin(angle) * area.Height / 2);
            // Unlike Focus in BuildContent, no focus slot means the player's car is highlighted,
            // and no car falls back to the first one.
            bool focus = e.SlotId == _focusSlotId || (_focusSlotId < 0 && e.IsPlayer);
            // The focused car's dot is the font size in diameter, and the others are two thirds of
            // it: 13 px against 8 px at size 13.
            int d = focus ? _fontSize : _fontSize * 2 / 3;
            using var dot = new SolidBrush(focus ? _accent : Color.White);
            g.FillEllipse(dot, x - d / 2, y - d / 2, d, d);
        }
    }

    /// <summary>
    /// Transparent blocks draw a dark outline first so the text stays readable over the game.
    /// </summary>
    private void DrawText(Graphics g, string text, Font font, Rectangle box, Color color, TextFormatFlags align)
    {
        // All text is single-line and cut with an ellipsis, so a long value never spills into the
        // next row.
        var flags = align | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        if (_transparent)
        {
            // The near-black copy is drawn 1 px down and to the right, then the box is moved back
            // before the coloured text is drawn on top.
            box.Offset(1, 1);
            TextRenderer.DrawText(g, text, font, box, Color.FromArgb(1, 1, 1), flags);
            box.Offset(-1, -1);
        }
        TextRenderer.DrawText(g, text, font, box, color, flags);
    }

    private static Image? LoadImage(string path)
    {
        // The cache is shared by all blocks, so it is locked while a miss is loaded and stored.
        lock (LogoCache)
        {
            if (!LogoCache.TryGetValue(path, out var image))
            {
                try { image = Image.FromFile(path); } catch { image = null; }
                LogoCache[path] = image;
            }
            return image;
        }
    }

    private static Color TryColor(string? hex, Color fallback)
    {
        // A blank value or a hex string FromHtml cannot parse gives the fallback colour instead of
        // an exception.
        try { return string.IsNullOrWhiteSpace(hex) ? fallback : ColorTranslator.FromHtml(hex); }
        catch { return fallback; }
    }

    // Unlocked blocks can be dragged, or resized from the bottom-right corner.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_locked || e.Button != MouseButtons.Left) return;
        // The screen cursor position is stored, not the client position, so moving the form during
        // a drag does not change the measured deltas.
        _dragOrigin = Cursor.Position;
        _dragBounds = Bounds;
        // A press within 16 px of the bottom-right corner resizes the block. Anywhere else it
        // moves the block.
        _resizing = e.X > Width - 16 && e.Y > Height - 16;
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_locked || !Capture || e.Button != MouseButtons.Left) return;
        int dx = Cursor.Position.X - _dragOrigin.X, dy = Cursor.Position.Y - _dragOrigin.Y;
        // Resizing keeps the top-left corner fixed and never goes below MinimumSize. Moving keeps
        // the size.
        Bounds = _resizing
            ? new Rectangle(_dragBounds.X, _dragBounds.Y, Math.Max(MinimumSize.Width, _dragBounds.Width + dx), Math.Max(MinimumSize.Height, _dragBounds.Height + dy))
            : new Rectangle(_dragBounds.X + dx, _dragBounds.Y + dy, _dragBounds.Width, _dragBounds.Height);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing any button ends the drag and clears the resize mode, so the next press decides
        // again.
        Capture = false;
        _resizing = false;
    }
}
