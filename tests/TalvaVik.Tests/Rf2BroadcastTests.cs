using GameStandIn;
using TalvaVik;
using TalvaVik.Bridge;
using TalvaVik.Models;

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

    /// <summary>
    /// The automation job on the rF2 game stand-in: slot 0 (focused at start) laps twice as fast and pulls
    /// away, slots 1 and 2 run 0.6 s apart. The planner, fed with snapshots read from the stand-in's REST,
    /// asks to focus the chaser of that duel; FocusSlotAsync moves the game's focus; once REST reports it,
    /// the native 1V1 BATTLE follows.
    /// </summary>
    [Fact]
    public async Task Automation_FocusesTheClosestBattle_OnTheRf2StandIn()
    {
        var scenario = new Scenario { Game = "rf2", Track = "Test Ring", TrackLength = 4000, Session = "race", SessionMinutes = 600, GamePhase = 5, TimeScale = 20 };
        scenario.Cars.AddRange(new[] { new CarSpec { Slot = 0, Driver = "Fast", Class = "GT3", LapTime = 50 }, new CarSpec { Slot = 1, Driver = "Lead", Class = "GT3", LapTime = 100 }, new CarSpec { Slot = 2, Driver = "Chaser", Class = "GT3", LapTime = 100 } });
        Sim.Scenario = scenario;
        GameRest.Start(scenario);
        try
        {
            await Task.Delay(1000);
            var reader = new Rf2RestTelemetryClient(); var rest = new Rf2BroadcastRestClient();
            var planner = new Rf2NativeBroadcastAutomationPlanner(); var cfg = Cfg();
            var commands = new List<string>();
            for (int t = 1; t <= 20 && !commands.Contains("battle"); t++)
            {
                var snap = Rf2RestTelemetryClient.SpectatorSnapshot(await reader.FetchAsync());
                var cmd = planner.Next(snap, cfg, T0.AddSeconds(t), await rest.ReplayActiveAsync());
                if (cmd is null) continue;
                commands.Add(cmd);
                if (cmd == "battlefocus:2:battle")
                {
                    Assert.Equal(0, snap.Rf2OverlayFocusSlotId);
                    Assert.True((await rest.FocusSlotAsync(2)).Accepted);
                    Assert.Equal(2, Rf2RestTelemetryClient.SpectatorSnapshot(await reader.FetchAsync()).Rf2OverlayFocusSlotId);
                }
                planner.Record(cmd, true, T0.AddSeconds(t));
            }
            Assert.Equal(new[] { "live", "battlefocus:2:battle", "battle" }, commands);
        }
        finally { GameRest.Stop(); }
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
