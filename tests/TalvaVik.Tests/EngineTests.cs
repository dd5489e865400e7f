/*
 * Drives the engine the way its form does, one TickAsync at a time, against an LMU_Data map that
 * this process writes itself, a local REST server built from GameRest and Sim, and the portal,
 * whose store the tests read back over HTTP. Each test builds a Rig, which subscribes to the
 * engine's log, snapshot and game-stopped events and gives it a throwaway folder. The map's
 * lifetime marks when the game is running, so disposing it and ticking again plays the game
 * quitting. Work that finishes in the background is awaited by polling the log or the portal
 * store, and unique track names keep records from earlier runs from matching.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using GameStandIn;
using TalvaVik;
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;
using TalvaVik.Interop;
using TalvaVik.Models;
using Xunit;

/// <summary>
/// The tests share the named map LMU_Data, fixed local ports and the static Sim.Scenario, so two of
/// them running at once would collide.
/// </summary>
[CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection { }

/// <summary>
/// The engine as MainForm drives it: ticks over an LMU_Data map written in this process, uploads
/// to the portal stand-in (bash stubs/portal/start must be running for the portal tests).
/// </summary>
[Collection("engine")]
public class EngineTests
{
    /// <summary>An LMU_Data map in this process, written field by field at the marshalled offsets.</summary>
    private sealed class LmuMap : IDisposable
    {
        /// <summary>
        /// The view spans the whole marshalled LMUObjectOut, so every offset built by Info, Veh and
        /// Tel lands inside it. Fields that are never written stay zero.
        /// </summary>
        private static readonly int Size = Marshal.SizeOf<LMUObjectOut>();
        /// <summary>
        /// While this object lives, the engine finds a running LMU game. After Dispose the name is
        /// gone, and the next tick sees the game as stopped.
        /// </summary>
        private readonly MemoryMappedFile _map = MemoryMappedFile.CreateNew("LMU_Data", Size);
        private readonly MemoryMappedViewAccessor _view;

        /// <summary>
        /// Two cars are written. Car 0 is the player (mControl 0), and both cars have 3 completed
        /// laps. Telemetry gives car 0 lap number 4, the lap in progress, which the snapshot test
        /// reads back as LapNumber.
        /// </summary>
        public LmuMap(string track, double lastLap, bool invalid = false)
        {
            _view = _map.CreateViewAccessor(0, Size);
            _view.Write(Off<LMUObjectOut>("generic") + Off<LMUGeneric>("gameVersion"), 1);
            Str(Info("mTrackName"), track);
            _view.Write(Info("mSession"), 10);
            _view.Write(Info("mNumVehicles"), 2);
            _view.Write(Info("mInRealtime"), true);
            _view.Write(Off<LMUObjectOut>("telemetry") + Off<LMUTelemetryData>("playerHasVehicle"), true);
            for (var i = 0; i < 2; i++)
            {
                _view.Write(Veh(i, "mID"), i + 1);
                Str(Veh(i, "mDriverName"), i == 0 ? "Test Pilot" : "Other Car");
                Str(Veh(i, "mVehicleName"), "Oreca 07 #12");
                _view.Write(Veh(i, "mControl"), (sbyte)(i == 0 ? 0 : 1));
                _view.Write(Veh(i, "mPlace"), (byte)(i + 1));
                _view.Write(Veh(i, "mTotalLaps"), (short)3);
                // The gap to the car ahead is 0 for the leader and 0.8 s for the second car.
                // Director_MovesTheGameFocusToTheClosestBattle depends on this gap.
                _view.Write(Veh(i, "mTimeBehindNext"), i * 0.8);
                _view.Write(Tel(i, "mID"), i + 1);
            }
            _view.Write(Tel(0, "mLapNumber"), 4);
            _view.Write(Tel(0, "mFuel"), 50.0);
            _view.Write(Tel(0, "mLapInvalidated"), invalid);
            SetLap(lastLap);
        }

        /// <summary>
        /// The sector values are cumulative, as the engine's results show. With lastLap 95.5:
        /// sector 1 is 30.1 s, sector 2 is 62.3 - 30.1 = 32.2 s and sector 3 is 95.5 - 62.3 = 33.2
        /// s, giving the 30100/32200/33200 ms the first test asserts. Best lap is set equal to last
        /// lap.
        /// </summary>
        public void SetLap(double lastLap)
        {
            _view.Write(Veh(0, "mLastSector1"), 30.1);
            _view.Write(Veh(0, "mLastSector2"), 62.3);
            _view.Write(Veh(0, "mLastLapTime"), lastLap);
            _view.Write(Veh(0, "mBestLapTime"), lastLap);
        }

        /// <summary>
        /// Offsets come from Marshal.OffsetOf, so they are the byte positions the marshalled
        /// structs read. An element of an array field sits at the array's offset plus index times
        /// the element's marshalled size.
        /// </summary>
        private static long Off<T>(string field) => Marshal.OffsetOf<T>(field).ToInt64();
        private static long Info(string f) => Off<LMUObjectOut>("scoring") + Off<LMUScoringData>("scoringInfo") + Off<LMUScoringInfo>(f);
        private static long Veh(int i, string f) => Off<LMUObjectOut>("scoring") + Off<LMUScoringData>("vehScoringInfo") + i * Marshal.SizeOf<LMUVehicleScoring>() + Off<LMUVehicleScoring>(f);
        private static long Tel(int i, string f) => Off<LMUObjectOut>("telemetry") + Off<LMUTelemetryData>("telemInfo") + i * Marshal.SizeOf<LMUVehicleTelemetry>() + Off<LMUVehicleTelemetry>(f);

        /// <summary>
        /// The text is written in ASCII and ends in a NUL, so a reader stops there even if longer
        /// text was written at that offset before.
        /// </summary>
        private void Str(long offset, string value)
        {
            var bytes = Encoding.ASCII.GetBytes(value + "\0");
            _view.WriteArray(offset, bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The view is released before the map that owns it.
        /// </summary>
        public void Dispose()
        {
            _view.Dispose();
            _map.Dispose();
        }
    }

    /// <summary>
    /// Log is a concurrent queue because log lines keep arriving from background work after Tick
    /// returns, and WaitLog polls it while they do.
    /// </summary>
    private sealed class Rig
    {
        public readonly BridgeEngine Engine = new();
        public readonly ConcurrentQueue<string> Log = new();
        public readonly List<TelemetrySnapshot> Snapshots = new();
        public int Stopped;
        /// <summary>
        /// Each rig gets its own temporary folder, so export files and plugin folders from
        /// different tests never mix.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "talvavik-engine-" + Guid.NewGuid().ToString("N"));

        public Rig(bool signedIn = true)
        {
            Engine.LogMessage += Log.Enqueue;
            Engine.SnapshotUpdated += Snapshots.Add;
            Engine.GameStopped += () => Stopped++;
            Engine.RaceResultsExportFolder = Path.Combine(Folder, "export");
            Engine.LmuXmlResultsPluginFolder = Path.Combine(Folder, "Le Mans Ultimate", "Plugins");
            // Signs in as user engine-test. The portal checks below look records up by that name,
            // and race-control messages are addressed to it.
            if (signedIn) Engine.SetAuthenticationState(true, "engine-test", 4242, "user:4242");
        }

        /// <summary>
        /// Blocks until one engine tick has finished, so the asserts after it see that tick's
        /// events.
        /// </summary>
        public void Tick() => Engine.TickAsync().GetAwaiter().GetResult();

        /// <summary>
        /// The condition is always false, so this ticks about every 100 ms for the whole period,
        /// plus one last tick. TickFor(8) comes to roughly 80 ticks.
        /// </summary>
        public void TickFor(int seconds) => Wait(() => { Tick(); return false; }, seconds);

        public bool WaitLog(string token, int seconds = 15) => Wait(() => Log.Any(l => l.Contains(token)), seconds);
    }

    /// <summary>
    /// Polls every 100 ms until the deadline. It checks once more after the deadline, so a
    /// condition that is met at the last moment still counts. On timeout it returns false instead
    /// of throwing, and callers pass the log as the assert message.
    /// </summary>
    private static bool Wait(Func<bool> condition, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        return condition();
    }

    private static readonly HttpClient Portal = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>What the portal stand-in stored under one kind (GET /admin/store?kind=...).</summary>
    private static List<JsonElement> Stored(string kind)
    {
        // The kind's entry may be an object keyed by id or a plain array, and either way only the
        // values are returned. They are cloned because the JsonDocument is disposed when the
        // method returns.
        using var doc = JsonDocument.Parse(Portal.GetStringAsync("https://portal.example/admin/store?kind=" + kind).GetAwaiter().GetResult());
        var items = doc.RootElement.GetProperty(kind);
        return (items.ValueKind == JsonValueKind.Object ? items.EnumerateObject().Select(p => p.Value) : items.EnumerateArray()).Select(e => e.Clone()).ToList();
    }

    private static void QueueRaceControlMessage(string text, string target)
    {
        var body = JsonSerializer.Serialize(new { text, target });
        // A non-success status throws, which fails the test before it waits for the message.
        Portal.PostAsync("https://portal.example/admin/race-control", new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }

    /// <summary>The game stand-in's LMU REST (localhost:6397) for the two cars of LmuMap, stopped on Dispose.</summary>
    private sealed class LmuRest : IDisposable
    {
        /// <summary>
        /// A 600-minute session keeps the REST session running for the whole test. Slots 1 and 2
        /// match the mID values LmuMap writes (i + 1), so REST rows pair with the map's cars.
        /// </summary>
        public readonly Scenario Scenario = new() { Game = "lmu", Track = "Test Ring", TrackLength = 4000, SessionMinutes = 600 };

        public LmuRest()
        {
            Scenario.Cars.AddRange(new[] { new CarSpec { Slot = 1, Driver = "Test Pilot", Nationality = "PT", Player = true }, new CarSpec { Slot = 2, Driver = "Other Car", Nationality = "DE" } });
            // Sim reads this static field. RaceEnd_FinishesRaceGuardOnce_AndStartsNoNewSession
            // later changes SessionMinutes on this same object to end the session.
            Sim.Scenario = Scenario;
            GameRest.Start(Scenario);
        }

        public void Dispose() => GameRest.Stop();
    }

    /// <summary>
    /// A missing property gives an empty string, so the filters just skip that record instead of
    /// throwing. A number element gives its raw text, for example 91234 becomes "91234".
    /// </summary>
    private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : "";

    /// <summary>
    /// Eight hex digits from a new GUID make the name unique, so records that earlier runs left in
    /// the portal store don't match.
    /// </summary>
    private static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

    // ---- live data, stop, results ----------------------------------------------------------

    [Fact]
    public void LmuMap_Tick_RaisesSnapshotWithPlayerLapSectorsAndSessionUid()
    {
        // Signed out, so this test sends nothing to the portal. The map lives for exactly one
        // tick.
        var rig = new Rig(signedIn: false);
        using (new LmuMap("Sebring", 95.5))
            rig.Tick();

        var s = Assert.Single(rig.Snapshots);
        Assert.Equal("lmu", rig.Engine.ActiveGame);
        Assert.True(rig.Engine.IsLiveSessionActive);
        Assert.Equal(("Test Pilot", "Sebring", 4), (s.DriverName, s.TrackName, s.LapNumber));
        Assert.Equal((95500, 30100, 32200, 33200), (s.LapTimeMs, s.Sector1Ms, s.Sector2Ms, s.Sector3Ms));
        Assert.Equal(2, s.RaceLiveEntries.Count);
        Assert.StartsWith("lmu_", s.TelemetrySessionUid);
    }

    [Fact]
    public void GameGone_RaisesGameStoppedOnce_AndReturnsToNoGame()
    {
        // One tick with the map and two without it. GameStopped must be raised on the first tick
        // after the map is gone, not again on the next.
        var rig = new Rig(signedIn: false);
        using (new LmuMap("Monza", 100.0))
            rig.Tick();
        rig.Tick();
        rig.Tick();

        Assert.Equal(1, rig.Stopped);
        Assert.False(rig.Engine.IsSupportedGameRunning);
        Assert.Equal("", rig.Engine.ActiveGame);
        Assert.Contains(rig.Log, l => l.Contains("STATE=LMU_Data_missing"));
    }

    [Fact]
    public void Rf2RestFrame_MakesRf2TheActiveGame()
    {
        // Answers rF2's watch REST on port 5397 while no LMU map exists. Unknown paths get an
        // empty array. The lambda captures player, so setting it to "true" changes the next
        // standings answer and marks the second car as the player.
        using var rest = new System.Net.HttpListener();
        rest.Prefixes.Add("http://127.0.0.1:5397/");
        rest.Start();
        var player = "false";
        _ = Task.Run(() =>
        {
            while (rest.IsListening)
            {
                var context = rest.GetContext();
                var body = context.Request.Url.AbsolutePath switch
                {
                    "/rest/watch/sessionInfo" => "{\"trackName\":\"Silverstone GP\",\"session\":\"RACE1\",\"numberOfVehicles\":2,\"inRealtime\":true,\"gamePhase\":5}",
                    "/rest/watch/standings" => "[{\"slotID\":0,\"driverName\":\"Ana Costa\",\"position\":1,\"carPosition\":{\"x\":1,\"z\":2},\"hasFocus\":true}," +
                                               "{\"slotID\":1,\"driverName\":\"Jonas Weber\",\"position\":2,\"carPosition\":{\"x\":3,\"z\":4},\"player\":" + player + "}]",
                    _ => "[]"
                };
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
        var rig = new Rig(signedIn: false);

        rig.Tick();

        Assert.Equal("rf2", rig.Engine.ActiveGame);
        Assert.True(rig.Engine.IsRf2ProcessDetected && rig.Engine.Rf2NativeOverlaySpectatorSafe);
        var s = Assert.Single(rig.Snapshots);
        // The focus slot 0 comes from hasFocus on the first standings row.
        Assert.Equal(("rf2", "Silverstone GP", 2, 0), (s.Game, s.TrackName, s.RaceLiveEntries.Count, s.Rf2OverlayFocusSlotId));
        Assert.StartsWith("rf2_", s.TelemetrySessionUid);
        player = "true";
        rig.Tick();
        Assert.False(rig.Engine.Rf2NativeOverlaySpectatorSafe);
    }

    [Fact]
    public void Rf2WithItsRestDown_SendsTheNoSessionState()
    {
        // The map holds only the 12-byte header and the scoring info, with one vehicle counted at
        // its marshalled offset after the header. Nothing listens on the REST port in this test,
        // so the engine picks rF2 but logs the same no-session state as a missing LMU map.
        using var map = MemoryMappedFile.CreateNew("$rFactor2SMMP_Scoring$", 12 + Marshal.SizeOf<Rf2ScoringInfo>());
        using (var view = map.CreateViewAccessor())
            view.Write(12 + Marshal.OffsetOf<Rf2ScoringInfo>("mNumVehicles").ToInt64(), 1);
        var rig = new Rig(signedIn: false);

        rig.Tick();

        Assert.Equal("rf2", rig.Engine.ActiveGame);
        Assert.Contains(rig.Log, l => l.Contains("STATE=LMU_Data_missing"));
    }

    [Fact]
    public void SessionEnd_ArchivesTheRace_AndSendsTheSignedResult()
    {
        // Two ticks: the first with the map and the second after it is gone. The session end is
        // the second tick, when the archive is written to the export folder.
        var rig = new Rig();
        rig.Engine.AutoUploadEnabled = true;
        using (new LmuMap(Unique("Spa"), 140.0))
            rig.Tick();
        rig.Tick();

        Assert.Contains(rig.Log, l => l.StartsWith("LIVE_RESET_ARCHIVE "));
        var file = Assert.Single(Directory.GetFiles(rig.Engine.RaceResultsExportFolder, "lmu_test-pilot_*.json"));
        Assert.Contains("\"Other Car\"", File.ReadAllText(file));
        // The signed result is sent in the background, so the test polls for the log line instead
        // of checking right away.
        Assert.True(rig.WaitLog("RATING_SYNC_OK"), string.Join("\n", rig.Log));
    }

    [UiFact]
    public void ArchiveError_IsNotShownAsCreatedOnTheResultsPage()
    {
        var rig = new Rig(signedIn: false);
        Directory.CreateDirectory(rig.Folder);
        // A file named like the export folder makes archiving fail. This leaves an ARCHIVE_ERR
        // line in the log.
        File.WriteAllText(rig.Engine.RaceResultsExportFolder, "not a folder");
        using (new LmuMap("Monza", 100.0))
            rig.Tick();
        rig.Tick();
        // Set before the form is built, so the form keeps its settings in the test's temporary
        // folder.
        SettingsStore.FilePath = Path.Combine(rig.Folder, "settings.json");
        using var form = new MainForm();

        foreach (var line in rig.Log)
            typeof(MainForm).GetMethod("Log", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { line });

        Assert.Contains(rig.Log, l => l.Contains("ARCHIVE_ERR"));
        Assert.DoesNotContain("créée", TestUi.Field<string>(form, "_proResultArchiveState"));
    }

    [Fact]
    public void XmlResultInResultsFolder_ManualScan_UploadsItToThePortal()
    {
        var rig = new Rig();
        // The Results folder sits beside the Plugins folder the Rig gives the engine, under the
        // same game folder.
        var results = Path.Combine(rig.Folder, "Le Mans Ultimate", "UserData", "Log", "Results");
        Directory.CreateDirectory(results);
        var xml = Path.Combine(results, "2026_12_14_race.xml");
        var track = Unique("Le Mans");
        File.WriteAllText(xml, "<?xml version=\"1.0\"?><rFactorXML><RaceResults><TrackVenue>" + track + "</TrackVenue></RaceResults></rFactorXML>");
        File.SetLastWriteTimeUtc(xml, DateTime.UtcNow.AddMinutes(-1));

        Assert.True(rig.Engine.SyncLocalResultsNow());

        Assert.True(rig.WaitLog("DORSANEX_XML_IMPORT_OK 2026_12_14_race.xml"), string.Join("\n", rig.Log));
        Assert.True(rig.WaitLog("DORSANEX_XML_SYNC_A_JOUR"), string.Join("\n", rig.Log));
        // The track name is unique, so exactly one stored record can match it, and that record
        // must belong to the signed-in user.
        Assert.Single(Stored("xml_results"), x => Text(x, "track") == track && Text(x, "user") == "engine-test");
    }

    // ---- uploads and portal services -------------------------------------------------------

    [Fact]
    public void CompletedLap_IsPostedOnce_AndAnInvalidLapIsSkippedWithOnlyValidLaps()
    {
        var rig = new Rig();
        rig.Engine.AutoUploadEnabled = rig.Engine.SendHotlapsEnabled = rig.Engine.OnlyValidLaps = true;
        var track = Unique("Fuji");
        // The first lap is 91.234 s, which is 1 min 31.234 s, the text in the log. The two extra
        // ticks repeat the same lap and must not post it again.
        using (new LmuMap(track, 91.234))
        {
            rig.Tick();
            Assert.True(rig.WaitLog("HOTLAP_UPLOAD_OK 1:31.234"), string.Join("\n", rig.Log));
            rig.Tick();
            rig.Tick();
        }
        // A new map with an invalid 93.0 s lap. OnlyValidLaps makes the engine skip it and say so
        // in the snapshot's upload message.
        using (new LmuMap(track, 93.0, invalid: true))
        {
            rig.Tick();
            rig.Tick();
        }
        // Gives a wrongly started upload time to log itself before the checks that expect no
        // second upload.
        Thread.Sleep(500);

        Assert.Single(rig.Log, l => l.StartsWith("HOTLAP_UPLOAD"));
        Assert.StartsWith("Tour ignoré (invalide)", rig.Snapshots.Last().LastUploadMessage);
        var lap = Assert.Single(Stored("hotlaps"), h => Text(h, "track_name") == track);
        // The stored lap number is 3, the map's completed-lap count, not telemetry's lap 4 that is
        // in progress.
        Assert.Equal(("91234", "3", "Test Pilot"), (Text(lap, "lap_time_ms"), Text(lap, "lap_number"), Text(lap, "driver_name")));
    }

    [Fact]
    public void QueuedRaceControlMessage_IsRaisedThenAcknowledged()
    {
        var rig = new Rig();
        rig.Engine.RaceControlPollingEnabled = true;
        var received = new ConcurrentQueue<RaceControlMessage>();
        rig.Engine.RaceControlMessageReceived += received.Enqueue;
        var text = Unique("Drapeau jaune secteur 2");
        QueueRaceControlMessage(text, "engine-test");

        // One tick starts the poll. The message event and the acknowledgement then arrive in the
        // background, so both are awaited.
        rig.Tick();

        Assert.True(Wait(() => received.Any(m => m.Message == text), 10));
        Assert.True(Wait(() => Stored("race_control").Any(m => Text(m, "text") == text && Text(m, "acked_by").Contains("engine-test")), 10));
    }

    [Fact]
    public void RaceGuard_RegistersStartsHeartbeatsAndFinishesWhenTheGameStops()
    {
        var rig = new Rig();
        using (new LmuMap(Unique("Bahrain"), 110.0))
        {
            rig.Tick();
            Assert.True(Wait(() => rig.Engine.RaceGuardHasActiveSession && rig.Engine.RaceGuardLastHeartbeatSuccessUtc != DateTime.MinValue, 10), string.Join("\n", rig.Log));
            Assert.True(rig.Engine.RaceGuardRegistered);
            rig.Tick();
        }
        // The uid is read while the session is still active, because the finish log line and the
        // store record are keyed by it.
        var uid = rig.Engine.RaceGuardSessionUid;
        rig.Tick();

        Assert.True(rig.WaitLog("RACEGUARD_SESSION_FINISH " + uid), string.Join("\n", rig.Log));
        Assert.False(rig.Engine.RaceGuardHasActiveSession);
        var session = Assert.Single(Stored("raceguard_sessions"), x => Text(x, "session_uid") == uid);
        Assert.True(session.GetProperty("finished").GetBoolean());
        // Exactly one heartbeat is expected: the one awaited above, sent before the game stopped.
        Assert.Equal(1, session.GetProperty("heartbeats").GetInt32());
    }

    [Fact]
    public void RaceEnd_FinishesRaceGuardOnce_AndStartsNoNewSession()
    {
        using var rest = new LmuRest();
        var rig = new Rig();
        rig.Engine.RestEnrichmentEnabled = true;
        using var map = new LmuMap(Unique("Losail"), 110.0);
        Assert.True(Wait(() => { rig.Tick(); return rig.Engine.RaceGuardHasActiveSession; }, 10), string.Join("\n", rig.Log));
        var uid = rig.Engine.RaceGuardSessionUid;

        // With TimeScale 1, 0.001 minutes is 0.06 s of session. Sim's clock has run far longer, so
        // its time caps at 0.06 s, the phase becomes 8 and the REST server reports the session
        // over.
        rest.Scenario.SessionMinutes = 0.001;
        Assert.True(Wait(() => { rig.Tick(); return rig.Log.Any(l => l.StartsWith("RACEGUARD_SESSION_FINISH")); }, 15), string.Join("\n", rig.Log));
        // Three more seconds of ticking, about 30 ticks, give the engine time to finish twice or
        // start a new session, and the asserts below forbid both.
        rig.TickFor(3);

        Assert.Equal("RACEGUARD_SESSION_FINISH " + uid + " race_finished", Assert.Single(rig.Log, l => l.StartsWith("RACEGUARD_SESSION_FINISH")));
        Assert.Single(rig.Log, l => l.StartsWith("RACEGUARD_SESSION_START"));
        Assert.False(rig.Engine.RaceGuardHasActiveSession);
        Assert.True(Stored("raceguard_sessions").Single(x => Text(x, "session_uid") == uid).GetProperty("finished").GetBoolean());
    }

    [Fact]
    public void RestSnapshot_UploadsTheGameEndpointsReadInTurn()
    {
        using var rest = new LmuRest();
        var rig = new Rig();
        rig.Engine.SendRestSnapshotEnabled = true;
        using var map = new LmuMap(Unique("Interlagos"), 100.0);
        rig.TickFor(8);

        var uid = rig.Snapshots[0].TelemetrySessionUid;
        // Eight seconds of ticks let the engine read the game's REST endpoints in turn. The upload
        // must report at least 10 cached answers for this session.
        Assert.True(Wait(() => Stored("snapshots").Any(x => Text(x, "session_uid") == uid && x.GetProperty("cached_count").GetInt32() >= 10), 3), string.Join("\n", rig.Log));
    }

    [Fact]
    public void RaceLive_EverySnapshotCarriesTheRestNationalities()
    {
        using var rest = new LmuRest();
        var rig = new Rig();
        rig.Engine.RestEnrichmentEnabled = rig.Engine.SendRaceLiveEnabled = true;
        using var map = new LmuMap(Unique("Zandvoort"), 100.0);
        rig.TickFor(5);

        var first = rig.Snapshots.FindIndex(s => s.RaceLiveEntries.All(e => e.DriverCountryCode != ""));
        // Nationalities come only from REST, so the first snapshots may lack them. One within the
        // first 21 must have them, and every later snapshot must keep them.
        Assert.InRange(first, 0, 20);
        Assert.All(rig.Snapshots.Skip(first), s => Assert.Equal(new[] { "PT", "DE" }, s.RaceLiveEntries.Select(e => e.DriverCountryCode)));
        var live = Stored("race_live").Single(x => Text(x, "session_uid") == rig.Snapshots[0].TelemetrySessionUid);
        // The portal stores the country codes in lower case, in the map's car order.
        Assert.Equal(new[] { "pt", "de" }, live.GetProperty("entries").EnumerateArray().Select(e => Text(e, "country_code")));
    }

    [Fact]
    public void Director_MovesTheGameFocusToTheClosestBattle()
    {
        using var rest = new LmuRest();
        var rig = new Rig();
        rig.Engine.AutoStreamEnabled = true;
        using var map = new LmuMap(Unique("Suzuka"), 100.0);
        rig.Tick();

        // The only battle is the 0.8 s gap to the second car. The director moves the camera there,
        // and the game's focus becomes slot 2, that car's REST slot.
        Assert.True(rig.WaitLog("BROADCAST_DIRECTOR_AI CAMERA OK Other Car"), string.Join("\n", rig.Log));
        Assert.Equal("2", Portal.GetStringAsync("http://localhost:6397/rest/watch/focus").GetAwaiter().GetResult());
    }

    [Fact]
    public void SignedOut_NothingIsSent()
    {
        var rig = new Rig(signedIn: false);
        var e = rig.Engine;
        // Every sending switch is on, but the rig is signed out.
        e.AutoUploadEnabled = e.SendHotlapsEnabled = e.SendRaceLiveEnabled = e.SendTelemetryEnabled = e.RaceControlPollingEnabled = e.AutoStreamEnabled = true;
        var track = Unique("Imola");
        using (new LmuMap(track, 95.0))
        {
            rig.Tick();
            rig.Tick();
        }
        rig.Tick();
        // Leaves time for any background send to log itself before the negative checks.
        Thread.Sleep(1000);

        Assert.DoesNotContain(rig.Log, l => l.StartsWith("HOTLAP_") || l.StartsWith("RACEGUARD_") || l.StartsWith("RATING_SYNC"));
        Assert.False(e.RaceGuardRegistered);
        Assert.DoesNotContain(Stored("hotlaps"), h => Text(h, "track_name") == track);
        Assert.DoesNotContain(Stored("race_live"), h => Text(h, "track_name") == track);
    }

    [Fact]
    public void HotlapSwitchOff_LapIsNotSent()
    {
        var rig = new Rig();
        // Auto upload is on, but SendHotlapsEnabled is left at its default, and with that default
        // the lap must not be posted.
        rig.Engine.AutoUploadEnabled = true;
        var track = Unique("Portimao");
        using (new LmuMap(track, 99.0))
            rig.Tick();
        Thread.Sleep(1000);

        Assert.DoesNotContain(rig.Log, l => l.StartsWith("HOTLAP_"));
        Assert.DoesNotContain(Stored("hotlaps"), h => Text(h, "track_name") == track);
    }
}
