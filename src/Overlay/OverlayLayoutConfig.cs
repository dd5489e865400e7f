/*
 * Holds the mutable overlay settings and the on-screen rectangle of each dedicated overlay form,
 * all as plain properties with defaults. Widgets generally pair an Enabled flag, often a
 * Transparent flag, and a bounds rectangle. Nothing in this class validates ranges or ties a flag
 * to its rectangle.
 */
using System.Drawing;

namespace TalvaVik.Overlay
{
    /// <summary>
    /// État runtime des overlays et positions des formulaires dédiés.
    /// </summary>
    internal sealed class OverlayLayoutConfig
    {
        public bool MasterEnabled { get; set; } = false;
        public string RenderMode { get; set; } = "ingame";
        public string Theme { get; set; } = "base";
        public int FontSize { get; set; } = 13;
        public int OpacityPercent { get; set; } = 88;
        /// <summary>
        /// RefreshMs is named in milliseconds, while the *Seconds properties below are named in
        /// whole seconds; the class itself does not convert or clamp any of them.
        /// </summary>
        public int RefreshMs { get; set; } = 250;
        public bool PlacementMode { get; set; } = false;

        public bool RelativeEnabled { get; set; } = true;
        public bool RelativeTransparent { get; set; } = false;
        public bool StandingsEnabled { get; set; } = false;
        public bool StandingsTransparent { get; set; } = true;
        public bool ShowBlockTitles { get; set; } = true;
        /// <summary>
        /// Reads the first catalog profile's accent when the config is constructed. Reordering
        /// OverlayProfileCatalog.Profiles therefore changes this default, and building a config
        /// touches that static array.
        /// </summary>
        public string AccentColorHex { get; set; } = OverlayProfileCatalog.Profiles[0].AccentHex;
        public int BattleDurationSeconds { get; set; } = 18;
        public int FastestLapDurationSeconds { get; set; } = 12;
        public int BattleFontSize { get; set; } = 15;
        public int FastestLapFontSize { get; set; } = 15;
        public int StandingFontSize { get; set; } = 13;
        public int RelativeFontSize { get; set; } = 13;
        public bool DriverCardEnabled { get; set; } = true;
        public bool DriverCardTransparent { get; set; } = false;
        public bool OnboardDriverCardEnabled { get; set; } = true;
        public bool OnboardDriverCardTransparent { get; set; } = false;
        public bool OnboardTrackMapEnabled { get; set; } = true;
        public bool OnboardTrackMapTransparent { get; set; } = true;
        public int DriverCardFontSize { get; set; } = 14;
        public int OnboardDriverCardFontSize { get; set; } = 14;
        public int PitInfoFontSize { get; set; } = 13;
        public bool SessionTimeEnabled { get; set; } = true;
        public bool LiveReplayEnabled { get; set; } = true;
        public bool SessionTimeTransparent { get; set; } = false;
        public bool LiveReplayTransparent { get; set; } = false;
        public bool BattleCardEnabled { get; set; } = true;
        public bool BattleCardTransparent { get; set; } = false;
        public bool FastestLapEnabled { get; set; } = true;
        public bool FastestLapTransparent { get; set; } = false;
        public bool RaceControlEnabled { get; set; } = true;
        public bool RaceControlTransparent { get; set; } = false;
        public bool WeatherEnabled { get; set; } = false;
        public bool WeatherTransparent { get; set; } = false;
        public bool StandingTowerEnabled { get; set; } = false;
        public bool StandingTowerTransparent { get; set; } = true;
        public string StandingLogoPath { get; set; } = string.Empty;
        public int StandingGeneralEverySeconds { get; set; } = 150;
        public int StandingGeneralTopPerCategory { get; set; } = 5;
        public bool StandingTeamSwitchEnabled { get; set; } = true;
        public bool StandingAutoResize { get; set; } = false;
        public int StandingTeamVisibleSeconds { get; set; } = 15;
        public int StandingGaugeVisibleSeconds { get; set; } = 18;
        public int StandingGaugeCountdownSeconds { get; set; } = 35;
        public bool StandingShowGap { get; set; } = true;
        public bool StandingShowInterval { get; set; } = true;
        public int WeatherVisibleSeconds { get; set; } = 18;
        public int WeatherIntervalSeconds { get; set; } = 300;
        public bool PitInfoEnabled { get; set; } = false;
        public bool PitInfoTransparent { get; set; } = false;
        public bool DriverSwapEnabled { get; set; } = false;
        public bool DriverSwapTransparent { get; set; } = false;
        public bool DirectorFeedEnabled { get; set; } = false;
        public bool CommentaryEnabled { get; set; } = false;
        public bool ProgressTickerEnabled { get; set; } = false;
        public bool ProgressTickerTransparent { get; set; } = false;
        public bool BackgroundAnimation { get; set; } = false;
        public bool Locked { get; set; } = false;
        public int TyreIconSize { get; set; } = 22;
        public int ManufacturerLogoSize { get; set; } = 28;

        /// <summary>
        /// Each rectangle is (x, y, width, height); for example, RelativeBounds spans x 40 to 600
        /// and y 170 to 415. Rectangle is a struct, so the getter returns a copy. A caller must
        /// assign a whole new rectangle rather than change X or Width in place.
        /// </summary>
        public Rectangle RelativeBounds { get; set; } = new(40, 170, 560, 245);
        public Rectangle StandingsBounds { get; set; } = new(40, 80, 360, 500);
        /// <summary>
        /// Starting at x 1540 with width 300, the tower's right edge is at 1840.
        /// </summary>
        public Rectangle StandingTowerBounds { get; set; } = new(1540, 80, 300, 720);
        public Rectangle DriverCardBounds { get; set; } = new(620, 780, 540, 124);
        public Rectangle OnboardDriverCardBounds { get; set; } = new(640, 150, 520, 104);
        public Rectangle OnboardTrackMapBounds { get; set; } = new(1390, 560, 390, 300);
        /// <summary>
        /// The three qualifying lap cards share the size 350 by 118 at y 88 and sit side by side.
        /// Card 1 ends at 420 + 350 = 770 and card 2 starts at 785, a 15 px gap. Card 2 ends at
        /// 1135, leaving the same gap before card 3 at 1150.
        /// </summary>
        public Rectangle QualiLapCard1Bounds { get; set; } = new(420, 88, 350, 118);
        public Rectangle QualiLapCard2Bounds { get; set; } = new(785, 88, 350, 118);
        public Rectangle QualiLapCard3Bounds { get; set; } = new(1150, 88, 350, 118);
        public Rectangle SessionTimeBounds { get; set; } = new(1360, 48, 210, 52);
        public Rectangle LiveReplayBounds { get; set; } = new(40, 38, 190, 58);
        public Rectangle BattleCardBounds { get; set; } = new(600, 120, 760, 112);
        public Rectangle FastestLapBounds { get; set; } = new(690, 245, 540, 86);
        public Rectangle RaceControlBounds { get; set; } = new(780, 40, 360, 74);
        public Rectangle WeatherBounds { get; set; } = new(1280, 100, 420, 165);
        public Rectangle PitInfoBounds { get; set; } = new(1220, 760, 340, 82);
        public Rectangle DriverSwapBounds { get; set; } = new(610, 710, 760, 170);
        public Rectangle DirectorFeedBounds { get; set; } = new(40, 610, 420, 110);
        public Rectangle CommentaryBounds { get; set; } = new(520, 930, 760, 90);
        /// <summary>
        /// The ticker runs from x 220 to 1600 in a 46 px strip at y 32.
        /// </summary>
        public Rectangle ProgressTickerBounds { get; set; } = new(220, 32, 1380, 46);
    }
}
