using System.Reflection;
using GameStandIn;
using TalvaVik;
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;
using TalvaVik.Models;
using static TestUi;

/// <summary>In the engine collection: the rF2 REST stand-in must not be seen by the engine tests.</summary>
[Collection("engine")]
public class Rf2BroadcastTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>Race settings with only the scenes a test needs: tower/timing, cycle and the periodic scenes off.</summary>
    private static AppSettings Cfg(bool midRace = false) => new()
    {
        Rf2NativeBroadcastAutoEnabled = true, Rf2NativeBroadcastAutoTower = false, Rf2NativeBroadcastAutoTiming = false,
        Rf2NativeBroadcastAutoCycle = false, Rf2NativeBroadcastAutoRaceUpdate = false, Rf2NativeBroadcastAutoMultiClassTower = false,
        Rf2NativeBroadcastAutoDriverBox = false, Rf2NativeBroadcastAutoExtendedBattle = false, Rf2NativeBroadcastAutoMidRace = midRace
    };

    /// <summary>Green-flag race snapshot; cars are (slot, position, lap fraction) on a 4 km lap, all GT3 at 150 km/h.</summary>
    private static TelemetrySnapshot Race(int focus, params (int Slot, int Pos, double Frac)[] cars) => new()
    {
        Game = "rf2", SessionMode = "r", SessionName = "RACE1", TrackName = "Test Ring", GamePhase = 5, ElapsedTimeSeconds = 1000,
        Rf2TrackLengthMeters = 4000, Rf2OverlayFocusSlotId = focus,
        RaceLiveEntries = cars.Select(c => new RaceLiveEntrySnapshot { SlotId = c.Slot, Position = c.Pos, LapsCompleted = 5, LapDistanceFraction = c.Frac, SpeedKph = 150, CarCategory = "GT3", DriverName = "D" + c.Slot, IsOnline = true }).ToList()
    };

    /// <summary>Calls Next once per simulated second from second `from` to `to`, returning the first command.</summary>
    private static (string? Cmd, int At) FirstCommand(Rf2NativeBroadcastAutomationPlanner p, TelemetrySnapshot s, AppSettings cfg, int from, int to, bool? replay = null)
    {
        for (int t = from; t <= to; t++) { var c = p.Next(s, cfg, T0.AddSeconds(t), replay); if (c != null) return (c, t); }
        return (null, -1);
    }

    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;

    private static MainForm NewForm()
    {
        SettingsStore.FilePath = Path.Combine(Path.GetTempPath(), "talvavik-rf2-" + Guid.NewGuid().ToString("N"), "settings.json");
        return new MainForm();
    }

    /// <summary>
    /// The automation job on the rF2 game stand-in, as the form runs it on each snapshot: slot 0 (focused at
    /// start) laps twice as fast and pulls away, slots 1 and 2 run 0.6 s apart. The automation focuses the
    /// chaser of that duel in the game; once REST reports it, the native 1V1 BATTLE follows.
    /// </summary>
    [UiFact]
    public async Task Automation_FocusesTheClosestBattle_OnTheRf2StandIn()
    {
        var scenario = new Scenario { Game = "rf2", Track = "Test Ring", TrackLength = 4000, Session = "race", SessionMinutes = 600, GamePhase = 5, TimeScale = 20 };
        scenario.Cars.AddRange(new[] { new CarSpec { Slot = 0, Driver = "Fast", Class = "GT3", LapTime = 50 }, new CarSpec { Slot = 1, Driver = "Lead", Class = "GT3", LapTime = 100 }, new CarSpec { Slot = 2, Driver = "Chaser", Class = "GT3", LapTime = 100 } });
        Sim.Scenario = scenario;
        GameRest.Start(scenario);
        try
        {
            using var form = NewForm();
            typeof(MainForm).GetField("_settings", Flags)!.SetValue(form, Cfg());
            var engine = Field<BridgeEngine>(form, "_bridge");
            TelemetrySnapshot? snapshot = null;
            engine.SnapshotUpdated += s => snapshot = s;
            var logs = Field<TextBox>(form, "txtLogs");
            // The automation evaluates at most once a second.
            for (int t = 0; t < 30 && !logs.Text.Contains("RF2_NATIVE_AUTO command=battle "); t++, await Task.Delay(1000))
            {
                await engine.TickAsync();
                if (snapshot != null) typeof(MainForm).GetMethod("DispatchRf2NativeAutomationAsync", Flags)!.Invoke(form, new object[] { snapshot });
            }
            var live = logs.Text.IndexOf("RF2_NATIVE_AUTO command=live ", StringComparison.Ordinal);
            var focus = logs.Text.IndexOf("RF2_BATTLE_FOCUS slot=2 ok=True", StringComparison.Ordinal);
            Assert.True(live >= 0 && focus > live && logs.Text.IndexOf("RF2_NATIVE_AUTO command=battle ", StringComparison.Ordinal) > focus, logs.Text);
        }
        finally { GameRest.Stop(); }
    }

    /// <summary>A manual command from the OBS page answers on the page's status line (no WebView2 here: not sent).</summary>
    [UiFact]
    public void ManualCommand_AnswerShowsOnThePage()
    {
        using var form = NewForm();
        typeof(MainForm).GetMethod("ShowProPage", Flags)!.Invoke(form, new object[] { 6, false });
        var live = All(form).OfType<Button>().First(b => b.Text == "Retour LIVE rF2");
        typeof(Control).GetMethod("OnClick", Flags)!.Invoke(live, new object[] { EventArgs.Empty });

        Assert.StartsWith("rF2 live : non envoye · ", Field<Label>(form, "_rf2AutoStatus").Text);
    }

    /// <summary>
    /// The official theme on an rF2 folder found through the remembered game path: confirmed, the shipped
    /// profile is checked against its manifest and copied to overlays/BrinoDex.
    /// </summary>
    [UiFact]
    public void OfficialTheme_InstallsTheShippedProfile()
    {
        var userFolder = (string)typeof(Rf2OverlayStudioIntegration).GetField("UserFolder", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var game = Path.Combine(Path.GetTempPath(), "talvavik-rf2game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "Bin64"));
        Directory.CreateDirectory(Path.Combine(game, "UserData", "player"));
        Directory.CreateDirectory(userFolder);
        File.WriteAllText(Path.Combine(userFolder, "rf2_game_path.txt"), game);
        // Each message box is answered with its first button (Yes / OK); its caption is kept.
        var captions = new List<string>();
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                captions.Add(box.Text);
                box.Controls.OfType<Button>().First().PerformClick();
            }
        };
        answer.Start();
        try { Rf2OverlayStudioIntegration.ApplyOfficialProfile(null!); }
        finally { File.Delete(Path.Combine(userFolder, "rf2_game_path.txt")); }

        Assert.Equal(new[] { "Confirmer le theme officiel RF2", "SimRace Hub RF2 1.16.18" }, captions);
        Assert.Equal(15, Directory.GetFiles(Path.Combine(game, "overlays", "BrinoDex"), "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void ReturnFromConfirmedReplay_SendsLiveAgain()
    {
        var p = new Rf2NativeBroadcastAutomationPlanner(); var cfg = Cfg(); var s = Race(-1);
        var live = FirstCommand(p, s, cfg, 1, 5, replay: false);
        Assert.Equal("live", live.Cmd);
        p.Record("live", true, T0.AddSeconds(live.At));
        Assert.Null(FirstCommand(p, s, cfg, live.At + 1, live.At + 6, replay: true).Cmd);
        Assert.Equal("live", FirstCommand(p, s, cfg, live.At + 7, live.At + 7, replay: false).Cmd);
    }

    [Fact]
    public void FailedLiveCommand_WhileRestSaysLive_IsNotRetried()
    {
        var p = new Rf2NativeBroadcastAutomationPlanner(); var cfg = Cfg(); var s = Race(-1);
        var live = FirstCommand(p, s, cfg, 1, 5, replay: false);
        p.Record("live", false, T0.AddSeconds(live.At), "WEBVIEW2_RUNTIME_MISSING");
        Assert.Null(FirstCommand(p, s, cfg, live.At + 1, live.At + 20, replay: false).Cmd);
    }

    [Fact]
    public void ExtendedBattle_KeepsTowerAndTimingAwayForItsWholeHold()
    {
        var p = new Rf2NativeBroadcastAutomationPlanner(); var cfg = Cfg(); cfg.Rf2NativeBroadcastAutoTower = true; var s = Race(-1);
        var t = 0;
        foreach (var scene in new[] { "live", "tower", "timing" })
        {
            var r = FirstCommand(p, s, cfg, t + 1, t + 30);
            Assert.Equal(scene, r.Cmd);
            t = r.At;
            p.Record(scene, true, T0.AddSeconds(t));
        }
        p.Record("extended", true, T0.AddSeconds(t));
        Assert.Null(FirstCommand(p, s, cfg, t + 1, t + 17).Cmd);
        Assert.Equal("towerensure", FirstCommand(p, s, cfg, t + 18, t + 18).Cmd);
    }

    [Fact]
    public void MidRace_PanelPageTokens_EndRewindAndPaging()
    {
        var p = new Rf2NativeBroadcastAutomationPlanner(); var cfg = Cfg(midRace: true);
        var s = Race(-1, (1, 1, 0.1), (2, 2, 0.3), (3, 3, 0.5), (4, 4, 0.7));
        var t = 0;
        string? Next() { var r = FirstCommand(p, s, cfg, t + 1, t + 30); t = r.At; return r.Cmd; }
        Assert.Equal("live", Next()); p.Record("live", true, T0.AddSeconds(t));
        Assert.Equal("midraceprev", Next()); p.Record("midraceprev", true, T0.AddSeconds(t), "OK MIDRACE_FIRST_PAGE PREV");
        Assert.Equal("midrace", Next()); p.Record("midrace", true, T0.AddSeconds(t));
        Assert.Equal("midracenext", Next()); p.Record("midracenext", true, T0.AddSeconds(t), "OK MIDRACE_LAST_PAGE NEXT");
        Assert.Equal("midraceclose", Next());
    }
}
