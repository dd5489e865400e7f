using System.Collections.Generic;

namespace TalvaVik
{
    /// <summary>
    /// Settings that are serialized with System.Text.Json. Properties without an initializer start
    /// as false, 0 or null. A key missing from the stored file keeps the initializer value shown
    /// here, so a new default applies to old files only through a migration flag.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// All flags from here through the overlay section have no initializer, so they start false
        /// on a fresh install and when their key is absent.
        /// </summary>
        public bool StartWithWindows { get; set; }
        public bool StartMinimized { get; set; }
        public bool AutoStreamEnabled { get; set; }
        /// <summary>
        /// Zero means no authenticated user id has been recorded.
        /// </summary>
        public int BridgeAuthenticatedUserId { get; set; }
        /// <summary>
        /// One-shot migration markers start false, so a migration runs once and then sets its
        /// marker. Clearing a marker makes that migration run again on the next load.
        /// </summary>
        public bool V1151RaceLiveTrackMapDefaultsMigrated { get; set; }
        public bool V1151AllSiteFluxDefaultsMigrated { get; set; }
        public bool V1151RaceLiveTrackMapDefaultsV2Migrated { get; set; }
        public bool V1158AllSiteFluxDefaultsMigrated { get; set; }
        // v1.15.1: Boxed -> all-site Flux overlay defaults. New installs start directly in Ingame mode.
        // v1.15.1: Live/Replay overlay defaults. New installs: top-left corner, also visible Onboard.
        // v1.15.2: migrazione reale Split -> RaceLive, lettura LMU migliorata e overlay fluido.
        // v1.15.2 / 1.10.0.064: Battle Card defaults restored after invalid mini-overlay defaults.
        public bool ShareTelemetryLapsEnabled { get; set; }
        /// <summary>
        /// Off by default, so verbose logging is opt-in.
        /// </summary>
        public bool HeavyDebugLogsEnabled { get; set; }
        // v1.10.9.96: Bridge avvia automaticamente con LMU/RF2; Overlay avvia con LMU/RF2; Streaming e separato.
        public bool LaunchBridgeWithLmuOrRf2 { get; set; }
        // v1.10.9.128: gestione nativa ElgatoBroadcast da Bridge/RF2. OFF di default: non tocca LMU.
        public bool Rf2NativeBroadcastAutoEnabled { get; set; }
        // ===== v1.10.9.129 overlay master-client feature toggles =====
        // Unlike other flags, every overlay defaults to OFF: when no game is running, no overlay should appear.
        // When a client connects and the module is enabled, the session status, data and overlays are active.
        public bool OverlayMasterEnabled { get; set; }
        // v1.15: migration flag for MASTER OFF default (every overlay OFF at startup until a game with driving English is detected).
        public bool V115OverlayMasterDefaultOffMigrated { get; set; }
        // ===== v1.10.9.130 persistent native overlay per genre =====
        // The web-client flags (OverlayRace..., OverlaySession..., etc.) remain separate and unchanged.
        // These native flags only drive the local Bridge/game overlay.
        public bool OverlayRelativeEnabled { get; set; }
        /// <summary>
        /// Every native overlay genre starts false, matching the master switch above.
        /// </summary>
        public bool OverlayStandingsEnabled { get; set; }
        public bool OverlayStandingTowerEnabled { get; set; }
        public bool OverlaySessionTimeEnabled { get; set; }
        public bool OverlayBattleCardEnabled { get; set; }
        public bool OverlayFastestLapEnabled { get; set; }
        public bool OverlayRaceControlEnabled { get; set; }
        public bool OverlayWeatherEnabled { get; set; }
        public bool OverlayPitInfoEnabled { get; set; }
        public bool OverlayDriverSwapEnabled { get; set; }
        public bool OverlayDirectorFeedEnabled { get; set; }
        public bool OverlayCommentaryEnabled { get; set; }
        public bool OverlayProgressTickerEnabled { get; set; }

        // v1.12.1: popup windows on the game overlay (OFF by default). True sim transparency:
        // per-module flag + lock mode. Locked => WS_EX_TRANSPARENT + TOPMOST (clicks pass through,
        // stays in the game's topmost band); unlocked => clickable but it loses topmost (drops below
        // the game). Default transparency applied to every window at overlay startup only. The
        // window position/size is remembered encoding the transparent state (same coords as for
        // the opaque state).
        public bool OverlayLocked { get; set; }
        /// <summary>
        /// The per-window transparency flags start false. The exception is
        /// OverlayOnboardTrackMapTransparent, which starts true.
        /// </summary>
        public bool OverlayRelativeTransparent { get; set; }
        public bool OverlayStandingsTransparent { get; set; }
        public bool OverlayStandingTowerTransparent { get; set; }
        public bool OverlayDriverCardTransparent { get; set; }
        public bool OverlayOnboardDriverCardTransparent { get; set; }
        public bool OverlaySessionTimeTransparent { get; set; }
        public bool OverlayLiveReplayTransparent { get; set; }
        public bool OverlayRaceControlTransparent { get; set; }
        public bool OverlayWeatherTransparent { get; set; }
        public bool OverlayPitInfoTransparent { get; set; }
        public bool OverlayDriverSwapTransparent { get; set; }
        public bool OverlayBattleCardTransparent { get; set; }
        public bool OverlayFastestLapTransparent { get; set; }
        public bool OverlayProgressTickerTransparent { get; set; }

        // v1.12.7: live position editing on the actual overlay window (not in the dashboard panel).
        // Pencil icon toggles "Placement mode": in edit mode the window is movable/resizable and shows
        // the standard debug frame (move bar + corner resize grip); when done, the pencil icon reverts
        // to the original transparent state and the final geometry is saved.
        public bool OverlayPlacementMode { get; set; }
        /// <summary>
        /// Off unless the user turns it on.
        /// </summary>
        public bool OverlayBackgroundAnimation { get; set; }

        // v1.13.1: Standing auto-resize. When true, the native LMU Standing window can
        // grow taller to fit the rows it actually renders (driven by the game clock / final
        // frame, NOT by number of picture drawn) — only when StandingsOverlay is enabled.
        // When false, the window keeps its user-set height forever (the current v1.13 default).
        // Per the user: "deve poter rimanere anche com'è ora, impostando prima true/false (come per lo sfondo)".
        public bool OverlayStandingAutoResize { get; set; }
        // v1.14.2: lingua UI desktop Bridge/Auto Bridge lato client (non async-authored).
        // "auto" = lingua SO header Accept-Language; altrimenti codice ISO2 fisso (it|en|de|fr|es|pt).
        public string UiLanguage { get; set; } = "auto";
        // v1.10.9.143: post-session delay before external ingestion (1..30 min).
        public int RaceOsPostRaceDelayMinutes { get; set; } = 5;
        // v1.10.9.148: AutoBridge session logging for post-session import (default ON).
        public bool AutoUploadEnabled { get; set; } = true;
        /// <summary>
        /// On by default, together with AutoUploadEnabled.
        /// </summary>
        public bool OnlyValidLaps { get; set; } = true;

        /// <summary>
        /// The defaults from here on are opt-out rather than opt-in.
        /// </summary>
        public bool EnableAutoUpdateCheck { get; set; } = true;
        /// <summary>
        /// This path is only a guess at a common install location. It can point to a folder that
        /// does not exist, so code that reads it needs to tolerate that.
        /// </summary>
        public string PluginFolderPath { get; set; } = @"C:\Program Files (x86)\Steam\steamapps\common\Le Mans Ultimate\Bin64\Plugins";
        /// <summary>
        /// This is computed when the object is constructed, under the current user's Documents
        /// folder. A value stored in the file replaces it.
        /// </summary>
        public string RaceResultsExportFolder { get; set; } =
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "TalvaVik", "race_results_export");

        /// <summary>
        /// Empty strings mean no credentials have been entered. This is not null, so string calls
        /// on these properties do not need a null check after construction.
        /// </summary>
        public string BridgeUsernameOrEmail { get; set; } = string.Empty;
        public string BridgePassword { get; set; } = string.Empty;
        public bool RememberBridgePassword { get; set; } = true;
        public string BridgeAuthenticatedUser { get; set; } = string.Empty;
        // v1.10.9.103: Race Control relies on the active driver/session scope
        // resolved by Bridge (never on a competitions-only list).
        public string RaceControlScope { get; set; } = string.Empty;

        // ===== v1.10.9.183: Bridge permission gate =====
        // Active role/module returned by the login server-side (never from a local list of competitions).
        public string BridgeActiveRole { get; set; } = "DRIVER";
        /// <summary>
        /// Empty means the login has returned no modules. The role still falls back to DRIVER.
        /// </summary>
        public string BridgeActiveModules { get; set; } = string.Empty;

        // ===== v1.10.9.139: live data send toggles (host "Condivisione dati gara") =====
        // Trasparenza totale: ogni interruttore governa un pacchetto dati distinto verso il backend.
        // Disattivarli ferma quel pacchetto specifico senza ostacolare altri, ma il backend
        // resta con la ragion d'essere: catturare tutto ciò che il bridge legge off-line e
        // pubblicarlo on-line. Ogni interruttore predefinito a true; persistiti in settings.json.
        public bool SendRaceLiveEnabled { get; set; } = true;
        /// <summary>
        /// Each send toggle gates a single data packet, so turning one off leaves the others
        /// running.
        /// </summary>
        public bool SendTrackMapEnabled { get; set; } = true;
        public bool SendTelemetryEnabled { get; set; } = true;
        public bool SendHotlapsEnabled { get; set; } = true;
        public bool SendRestSnapshotEnabled { get; set; } = true;
        public bool RestEnrichmentEnabled { get; set; } = true;
        // v1.10.9.147: Live overlay only — Director / Director+replay showlist feed for the native Director list.
        public bool BroadcastDirectorEnabled { get; set; } = true;
        /// <summary>
        /// This pairs with BroadcastDirectorEnabled. The two are independent switches.
        /// </summary>
        public bool BroadcastReplayEnabled { get; set; } = true;
        // v1.15.0: Race Control commissario polling master (BridgeRaceControlPolling / iRacing /api/v1/race-control).
        // Bridge-local settings panel; lets operators turn the 5s pull off independently of the WS uplink.
        public bool RaceControlPollingEnabled { get; set; } = true;
        // v1.10.9.151: piattaforma overlay in sim (game-agnostic backend, opt in only).
        public string SimulatorOverlayActiveGame { get; set; } = "lmu";
        /// <summary>
        /// Per-game overlay key/value maps start empty, not null. SimulatorOverlayActiveGame
        /// selects which one applies, by the "lmu" default or another game key.
        /// </summary>
        public Dictionary<string, string> SimulatorOverlayLmu { get; set; } = new();
        public Dictionary<string, string> SimulatorOverlayRf2 { get; set; } = new();

        // ===== v1.10.9.164: RF2/LMU ElgatoBroadcast cycle toggles (per display) =====
        // Master controls the auto refresh ladder owned by the rf2-stream producer. Each block
        // toggle gates whether the matching ElgatoBroadcast block hits the device. All default
        // to true.
        public bool Rf2NativeBroadcastAutoGrid { get; set; } = true;
        /// <summary>
        /// The block toggles only take effect when Rf2NativeBroadcastAutoEnabled is on, and that
        /// flag starts false.
        /// </summary>
        public bool Rf2NativeBroadcastAutoEvent { get; set; } = true;
        public bool Rf2NativeBroadcastAutoReplayTransition { get; set; } = true;
        public bool Rf2NativeBroadcastAutoTower { get; set; } = true;
        public bool Rf2NativeBroadcastAutoQualifying { get; set; } = true;
        public bool Rf2NativeBroadcastAutoResults { get; set; } = true;
        public bool Rf2NativeBroadcastAutoTiming { get; set; } = true;
        public bool Rf2NativeBroadcastAutoOneVsOne { get; set; } = true;
        public bool Rf2NativeBroadcastAutoExtendedBattle { get; set; } = true;
        public bool Rf2NativeBroadcastAutoDriverBox { get; set; } = true;
        public bool Rf2NativeBroadcastAutoMidRace { get; set; } = true;
        public bool Rf2NativeBroadcastAutoRaceUpdate { get; set; } = true;
        public bool Rf2NativeBroadcastAutoMultiClassTower { get; set; } = true;
        /// <summary>
        /// The multi-class tower is shown for 20 s in every 30 min, so at the defaults it is on
        /// screen about 1.1% of the time.
        /// </summary>
        public int Rf2NativeBroadcastMultiClassIntervalMinutes { get; set; } = 30;
        /// <summary>
        /// Keep this duration well below the interval, because 30 min is 1800 s.
        /// </summary>
        public int Rf2NativeBroadcastMultiClassDurationSeconds { get; set; } = 20;
        public bool Rf2NativeBroadcastAutoCycle { get; set; } = true;
        /// <summary>
        /// This is the period of the automatic graphic cycle. At 60 s, the cycle advances 60 times
        /// per hour.
        /// </summary>
        public int Rf2NativeBroadcastAutoCycleSeconds { get; set; } = 60;
        // v1.10.9.137: native overlay individual sections (independent of OverlayMasterEnabled).
        // Every enable flag exists: ON => the content is available; OFF => hidden.
        // v1.12: the Driver Card was split. OverlayDriverCardEnabled is the external Elgato/web driver card
        // (NEVER captured); OverlayOnboardDriverCardEnabled is the native top-left overlay card (captured).
        public bool OverlayDriverCardEnabled { get; set; } = true;
        /// <summary>
        /// The onboard card is separate from OverlayDriverCardEnabled, and each has its own
        /// geometry below.
        /// </summary>
        public bool OverlayOnboardDriverCardEnabled { get; set; } = true;
        public bool OverlayOnboardTrackMapEnabled { get; set; } = true;
        public bool OverlayLiveReplayEnabled { get; set; } = true;
        public string OverlayRenderMode { get; set; } = "ingame";
        /// <summary>
        /// This is the global font size. The per-block sizes below hold their own values and do not
        /// derive from it.
        /// </summary>
        public int OverlayFontSize { get; set; } = 13;
        /// <summary>
        /// This is a percentage, so 88 means 0.88 opacity and the expected range is 0 to 100.
        /// </summary>
        public int OverlayOpacityPercent { get; set; } = 88;
        /// <summary>
        /// At 250 ms the overlay refreshes 4 times per second.
        /// </summary>
        public int OverlayRefreshMs { get; set; } = 250;
        public string OverlayTheme { get; set; } = "base";
        public bool OverlayOnboardTrackMapTransparent { get; set; } = true; // v1.14.0: default transparent on a fresh install
        public bool OverlayShowBlockTitles { get; set; } = true;
        // v1.10.9.172: accent color for client/overlay UI ("#rrggbb").
        // Applied as CSS override on body[data-role=!member] (client action Settings);
        // Bridge overlay also tints gauge fill + gear glyph in inline-surface.js.
        public string OverlayAccentColorHex { get; set; } = "#ff7600";
        // v1.13: to decide client-side which block is shown first, and when each one leaves the screen.
        public int OverlayBattleDurationSeconds { get; set; } = 18;
        /// <summary>
        /// Display times are in seconds. The battle card stays up 18 s and the fastest-lap card 12
        /// s.
        /// </summary>
        public int OverlayFastestLapDurationSeconds { get; set; } = 12;
        // v1.14.2: autonomous per-block overlay font sizes client-side (auto fit-text, ellipsis on overflow).
        public int OverlayBattleFontSize { get; set; } = 15;
        public int OverlayFastestLapFontSize { get; set; } = 15;
        public int OverlayStandingFontSize { get; set; } = 13;
        public int OverlayRelativeFontSize { get; set; } = 13;
        public int OverlayDriverCardFontSize { get; set; } = 14;
        public int OverlayOnboardDriverCardFontSize { get; set; } = 14;
        public int OverlayPitInfoFontSize { get; set; } = 13;
        // v1.13: logo/-y block aggiustabili lato client senza dipendere da asset futuri mancanti.
        public int OverlayTyreIconSize { get; set; } = 22;
        public int OverlayManufacturerLogoSize { get; set; } = 28;
        public string OverlayStandingLogoPath { get; set; } = string.Empty;
        // v1.13: timer Standing autorevoli del Bridge, letti dal cliente per allineare i modali senza dipendere dall'ora del browser.
        public int OverlayStandingGeneralEverySeconds { get; set; } = 150;
        public int OverlayStandingGeneralTopPerCategory { get; set; } = 5;
        public bool OverlayStandingTeamSwitchEnabled { get; set; } = true;
        public int OverlayStandingTeamVisibleSeconds { get; set; } = 15;
        public int OverlayStandingGaugeVisibleSeconds { get; set; } = 18;
        /// <summary>
        /// The gauge countdown of 35 s is longer than its 18 s visible time.
        /// </summary>
        public int OverlayStandingGaugeCountdownSeconds { get; set; } = 35;
        public bool OverlayStandingShowGap { get; set; } = true;
        public bool OverlayStandingShowInterval { get; set; } = true;
        public int OverlayWeatherVisibleSeconds { get; set; } = 18;
        /// <summary>
        /// The weather panel shows for 18 s in every 300 s.
        /// </summary>
        public int OverlayWeatherIntervalSeconds { get; set; } = 300;
        // v1.12.5: ALL positions reflect the actual UI (block in upper left), not the previous v1.12.4 bottom-left.
        public int OverlayRelativeX { get; set; } = 40;
        public int OverlayRelativeY { get; set; } = 170;
        public int OverlayRelativeWidth { get; set; } = 560;
        public int OverlayRelativeHeight { get; set; } = 260;
        public int OverlayStandingsX { get; set; } = 40;
        public int OverlayStandingsY { get; set; } = 80;
        public int OverlayStandingsWidth { get; set; } = 360;
        public int OverlayStandingsHeight { get; set; } = 520;
        public int OverlayStandingTowerX { get; set; } = 1540;
        public int OverlayStandingTowerY { get; set; } = 80;
        public int OverlayStandingTowerWidth { get; set; } = 300;
        public int OverlayStandingTowerHeight { get; set; } = 720;
        public int OverlayDriverCardX { get; set; } = 620;
        public int OverlayDriverCardY { get; set; } = 780;
        public int OverlayDriverCardWidth { get; set; } = 600;
        public int OverlayDriverCardHeight { get; set; } = 140;
        public int OverlayOnboardDriverCardX { get; set; } = 640;
        public int OverlayOnboardDriverCardY { get; set; } = 150;
        public int OverlayOnboardDriverCardWidth { get; set; } = 520;
        public int OverlayOnboardDriverCardHeight { get; set; } = 104;
        public int OverlayOnboardTrackMapX { get; set; } = 1390;
        public int OverlayOnboardTrackMapY { get; set; } = 560;
        public int OverlayOnboardTrackMapWidth { get; set; } = 390;
        public int OverlayOnboardTrackMapHeight { get; set; } = 300;
        /// <summary>
        /// The three quali lap cards share Y = 88 and a width of 350, and start 365 px apart (420,
        /// 785, 1150), which leaves a 15 px gap. Keep this spacing when changing any one of them.
        /// </summary>
        public int OverlayQualiLapCard1X { get; set; } = 420;
        public int OverlayQualiLapCard1Y { get; set; } = 88;
        public int OverlayQualiLapCard1Width { get; set; } = 350;
        public int OverlayQualiLapCard1Height { get; set; } = 118;
        public int OverlayQualiLapCard2X { get; set; } = 785;
        public int OverlayQualiLapCard2Y { get; set; } = 88;
        public int OverlayQualiLapCard2Width { get; set; } = 350;
        public int OverlayQualiLapCard2Height { get; set; } = 118;
        public int OverlayQualiLapCard3X { get; set; } = 1150;
        public int OverlayQualiLapCard3Y { get; set; } = 88;
        public int OverlayQualiLapCard3Width { get; set; } = 350;
        public int OverlayQualiLapCard3Height { get; set; } = 118;
        public int OverlaySessionTimeX { get; set; } = 1360;
        public int OverlaySessionTimeY { get; set; } = 48;
        public int OverlaySessionTimeWidth { get; set; } = 250;
        public int OverlaySessionTimeHeight { get; set; } = 52;
        public int OverlayLiveReplayX { get; set; } = 40;
        public int OverlayLiveReplayY { get; set; } = 38;
        public int OverlayLiveReplayWidth { get; set; } = 245;
        public int OverlayLiveReplayHeight { get; set; } = 76;
        /// <summary>
        /// The battle card spans X 600 to 1360, and it overlaps the fastest-lap card below it (Y
        /// 245) only if its height grows past 125.
        /// </summary>
        public int OverlayBattleCardX { get; set; } = 600;
        public int OverlayBattleCardY { get; set; } = 120;
        public int OverlayBattleCardWidth { get; set; } = 760;
        public int OverlayBattleCardHeight { get; set; } = 112;
        public int OverlayFastestLapX { get; set; } = 690;
        public int OverlayFastestLapY { get; set; } = 245;
        public int OverlayFastestLapWidth { get; set; } = 540;
        public int OverlayFastestLapHeight { get; set; } = 86;
        public int OverlayRaceControlX { get; set; } = 780;
        public int OverlayRaceControlY { get; set; } = 40;
        public int OverlayRaceControlWidth { get; set; } = 560;
        public int OverlayRaceControlHeight { get; set; } = 112;
        public int OverlayWeatherX { get; set; } = 1280;
        public int OverlayWeatherY { get; set; } = 100;
        public int OverlayWeatherWidth { get; set; } = 420;
        public int OverlayWeatherHeight { get; set; } = 165;
        public int OverlayPitInfoX { get; set; } = 1220;
        public int OverlayPitInfoY { get; set; } = 760;
        public int OverlayPitInfoWidth { get; set; } = 340;
        public int OverlayPitInfoHeight { get; set; } = 82;
        public int OverlayDriverSwapX { get; set; } = 610;
        public int OverlayDriverSwapY { get; set; } = 710;
        public int OverlayDriverSwapWidth { get; set; } = 760;
        public int OverlayDriverSwapHeight { get; set; } = 170;
        public int OverlayDirectorFeedX { get; set; } = 40;
        public int OverlayDirectorFeedY { get; set; } = 610;
        public int OverlayDirectorFeedWidth { get; set; } = 420;
        public int OverlayDirectorFeedHeight { get; set; } = 110;
        public int OverlayCommentaryX { get; set; } = 520;
        public int OverlayCommentaryY { get; set; } = 930;
        public int OverlayCommentaryWidth { get; set; } = 760;
        public int OverlayCommentaryHeight { get; set; } = 90;
        /// <summary>
        /// The ticker runs from X 220 to 1600 at Y 32. It shares the top band with the live/replay
        /// block (Y 38) and the session time (Y 48).
        /// </summary>
        public int OverlayProgressTickerX { get; set; } = 220;
        public int OverlayProgressTickerY { get; set; } = 32;
        public int OverlayProgressTickerWidth { get; set; } = 1380;
        public int OverlayProgressTickerHeight { get; set; } = 48;
    }
}
