/*
 * Builds a two-car race from the interop structs and marshals it into a newly created "LMU_Data"
 * map, one map per read, so the game reader can take a snapshot from it. Each test changes the
 * base race through a by-ref delegate before the race is written, then checks player choice, lap
 * and sector times, lap validity, flag priority and weather. A reader instance keeps state between
 * reads, so tests that need a previous frame reuse one reader. The last test writes the other
 * game's scoring buffer by hand, with its leading counters, and checks that a buffer caught
 * mid-write is refused.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using TalvaVik.Bridge;
using TalvaVik.Interop;
using TalvaVik.Models;
using Xunit;

/// <summary>
/// The game readers on shared memory written in this process with the interop structs (under Mono a
/// named map is only seen by the process that made it). Same collection as the engine tests: both
/// create "LMU_Data".
/// </summary>
[Collection("engine")]
public class GameReaderTests
{
    /// <summary>
    /// The struct is taken by ref so a lambda's changes reach the copy that Read writes; an Action
    /// over the struct would only change a copy.
    /// </summary>
    private delegate void Edit(ref LMUObjectOut data);

    /// <summary>
    /// Marshals the struct into a managed buffer, then copies those bytes into the view at the
    /// offset, so the map holds the struct's native layout.
    /// </summary>
    private static void Put<T>(MemoryMappedViewAccessor view, long offset, T value) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        // StructureToPtr needs a fixed native address, so the buffer is pinned until the handle is
        // freed; false skips freeing old contents because the buffer is new.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        view.WriteArray(offset, bytes, 0, bytes.Length);
    }

    /// <summary>Two cars on Spa; the player (slot index 1, named by the game) has done 4 laps and is in sector 2.</summary>
    private static LMUObjectOut Race()
    {
        var data = new LMUObjectOut();
        data.generic.gameVersion = 1;
        data.scoring.scoringInfo = new LMUScoringInfo
        {
            mTrackName = "Spa-Francorchamps", mSession = 10, mNumVehicles = 2, mInRealtime = true, mGamePhase = 5,
            mLapDist = 7004, mSessionTimeRemaining = 1800, mSectorFlag = new byte[] { 0, 1, 0 },
        };
        // The slot arrays get 104 entries, the count the spectating test walks; slots past the two
        // cars stay zeroed, so their control value reads 0.
        data.scoring.vehScoringInfo = new LMUVehicleScoring[104];
        data.scoring.vehScoringInfo[0] = new LMUVehicleScoring { mID = 7, mDriverName = "Ben Ode", mVehicleName = "Blau GT #31", mControl = 2, mPlace = 1 };
        data.scoring.vehScoringInfo[1] = new LMUVehicleScoring
        {
            mID = 9, mDriverName = "Ana Costa", mVehicleName = "Rosso GT #14", mVehicleClass = "GT3", mIsPlayer = true, mControl = 0, mPlace = 2, mTotalLaps = 4,
            mLastLapTime = 120.5, mLastSector1 = 40.1, mLastSector2 = 82.3, mLapDist = 3502,
        };
        data.telemetry.playerHasVehicle = true;
        data.telemetry.playerVehicleIdx = 1;
        data.telemetry.telemInfo = new LMUVehicleTelemetry[104];
        // Telemetry is set only at the player's index 1, and its sector is zero-based: a value of
        // 1 comes back as CurrentSector 2 in the live-sector test.
        data.telemetry.telemInfo[1] = new LMUVehicleTelemetry { mID = 9, mCurrentSector = 1, mFuel = 41 };
        return data;
    }

    private static (bool Ok, TelemetrySnapshot Snap, string Diag) Read(LmuNativeReader reader, Edit? edit = null, string hint = "")
    {
        var data = Race();
        edit?.Invoke(ref data);
        int size = Marshal.SizeOf<LMUObjectOut>();
        // CreateNew fails if the name already exists, so the map is disposed when Read returns and
        // the next call can create it again.
        using var map = MemoryMappedFile.CreateNew("LMU_Data", size);
        using (var view = map.CreateViewAccessor(0, size))
            Put(view, 0, data);
        bool ok = reader.TryReadSnapshot(hint, out var snap, out var diag);
        return (ok, snap, diag);
    }

    [Fact]
    public void LmuSnapshot_ReadsPlayerTrackLapSectorsAndFlags()
    {
        var (ok, s, diag) = Read(new LmuNativeReader());

        Assert.True(ok, diag);
        Assert.Equal("Spa-Francorchamps", s.TrackName);
        Assert.Equal("Ana Costa", s.DriverName);
        Assert.Equal("14", s.CarNumber);
        Assert.Equal(2, s.Position);
        Assert.Equal(5, s.LapNumber); // telemetry lap 0 → completed laps + 1
        // 3502 m into a 7004 m lap gives 0.5.
        Assert.Equal(0.5, s.LapPct, 3);
        Assert.Equal(40.1, s.Sector1Seconds, 3);
        Assert.Equal(42.2, s.Sector2Seconds, 3); // cumulative S2 − S1
        Assert.Equal(38.2, s.Sector3Seconds, 3); // lap − cumulative S2
        Assert.True(s.ValidLap);
        Assert.Equal("GRN", s.FlagState);
        // Sector flags {0, 1, 0} come out as green, yellow, green.
        Assert.Equal(new[] { "GRN", "YEL", "GRN" }, new[] { s.Sector1Flag, s.Sector2Flag, s.Sector3Flag });
        Assert.Equal(2, s.RaceLiveEntries.Count);
    }

    [Fact]
    public void PlayerSelection_FallsBackToControlThenDriverName()
    {
        var reader = new LmuNativeReader();
        Edit noGameIndex = (ref LMUObjectOut d) =>
        {
            d.telemetry.playerHasVehicle = false;
            d.scoring.vehScoringInfo[1].mIsPlayer = false;
        };
        Assert.Equal("Ana Costa", Read(reader, noGameIndex).Snap.DriverName); // first slot with mControl == 0

        Edit allRemote = (ref LMUObjectOut d) =>
        {
            noGameIndex(ref d);
            // Every slot, empty ones included, is marked remote, so no control value points to a
            // local car and only the name hint can choose; the lower-case hint still matches the
            // driver.
            for (int i = 0; i < 104; i++) d.scoring.vehScoringInfo[i].mControl = 2;
        };
        Assert.Equal("Ben Ode", Read(reader, allRemote, "ben ode").Snap.DriverName);

        // Spectating: both cars are remote and the empty slots stay zeroed, control value 0 included.
        Edit spectating = (ref LMUObjectOut d) =>
        {
            noGameIndex(ref d);
            d.scoring.vehScoringInfo[1].mControl = 2;
        };
        Assert.Equal("Ben Ode", Read(reader, spectating, "ben ode").Snap.DriverName);
        // A hint that matches no driver makes the read fail, with the no_player state in the
        // diagnostics.
        var (ok, _, diag) = Read(reader, allRemote, "Nobody");
        Assert.False(ok);
        Assert.Contains("STATE=no_player", diag);
    }

    [Fact]
    public void LapValidity_NeedsALapTimeAndNoInvalidation()
    {
        var reader = new LmuNativeReader();
        // An invalidation flag from telemetry clears ValidLap even though a lap time is set, and
        // it is reported on its own in LapInvalidated.
        var invalidated = Read(reader, (ref LMUObjectOut d) => d.telemetry.telemInfo[1].mLapInvalidated = true).Snap;
        Assert.False(invalidated.ValidLap);
        Assert.True(invalidated.LapInvalidated);
        // A last lap time of zero alone also makes the lap invalid.
        Assert.False(Read(reader, (ref LMUObjectOut d) => d.scoring.vehScoringInfo[1].mLastLapTime = 0).Snap.ValidLap);
    }

    [Fact]
    public void LiveSector1_ShowsOnTheFrameAfterTheSectorChange()
    {
        var reader = new LmuNativeReader();
        // The first read leaves the player in telemetry sector 0. The second read, with the
        // default sector 1, is the change after which the running S1 time shows. Both reads need
        // one reader because it keeps the previous sector.
        Read(reader, (ref LMUObjectOut d) => d.telemetry.telemInfo[1].mCurrentSector = 0);
        var s = Read(reader, (ref LMUObjectOut d) => d.scoring.vehScoringInfo[1].mCurSector1 = 41.3).Snap;
        Assert.Equal(41.3, s.LiveSector1Seconds, 3);
        Assert.Equal(2, s.CurrentSector);
    }

    [Fact]
    public void Flags_BlackOverCheckeredOverSafetyCarOverSectors()
    {
        var reader = new LmuNativeReader();
        // Game phase 6 gives SC for the session flag and replaces the yellow sector-2 flag as
        // well.
        var sc = Read(reader, (ref LMUObjectOut d) => d.scoring.scoringInfo.mGamePhase = 6).Snap;
        Assert.Equal("SC", sc.FlagState);
        Assert.Equal("SC", sc.Sector2Flag);
        Edit over = (ref LMUObjectOut d) =>
        {
            d.scoring.scoringInfo.mGamePhase = 8;
            d.scoring.scoringInfo.mInRealtime = false;
            d.scoring.scoringInfo.mSessionTimeRemaining = 0;
        };
        // Phase 8 with realtime off and no time left gives CHK.
        Assert.Equal("CHK", Read(reader, over).Snap.FlagState);
        Edit black = (ref LMUObjectOut d) =>
        {
            over(ref d);
            // A finish status of -4 on the player's car wins over the checkered state.
            d.scoring.vehScoringInfo[1].mFinishStatus = -4;
        };
        Assert.Equal("BLK", Read(reader, black).Snap.FlagState);
    }

    [Fact]
    public void WeatherCondition_FromLmuRainAndCloud_RaisedByRf2WeatherMap()
    {
        var reader = new LmuNativeReader();
        Edit storm = (ref LMUObjectOut d) =>
        {
            d.scoring.scoringInfo.mRaining = 0.85;
            d.scoring.scoringInfo.mCloudCoverage = 10; // sky type 10 → 100 %
        };
        Assert.Equal("overcaststorm", Read(reader, storm).Snap.WeatherCondition);

        // This weather map stays open for the rest of the test, so the next Read sees it. The
        // fifth of its nine rain values, 0.7, lifts the base race, which sets no rain, to heavy
        // rain.
        using var map = MemoryMappedFile.CreateNew("$rFactor2SMMP_Weather$", Marshal.SizeOf<RF2WeatherData>());
        using (var view = map.CreateViewAccessor(0, Marshal.SizeOf<RF2WeatherData>()))
            Put(view, 0, new RF2WeatherData { mWeatherInfo = new RF2WeatherControlInfo { mRaining = new[] { 0, 0, 0, 0, 0.7, 0, 0, 0, 0 }, mAmbientTempK = 290 } });
        var (_, s, diag) = Read(reader);
        Assert.Contains("RF2WEATHER=yes", diag);
        Assert.Equal("overcastheavyrain", s.WeatherCondition);
    }

    [Fact]
    public void Rf2SessionPhase_ReadsConsistentBufferOnly()
    {
        // A 12-byte header comes before the scoring info, and its first two uints must be equal
        // for a read to count.
        int size = 12 + Marshal.SizeOf<Rf2ScoringInfo>();
        using var map = MemoryMappedFile.CreateNew("$rFactor2SMMP_Scoring$", size);
        using var view = map.CreateViewAccessor(0, size);
        Put(view, 12, new Rf2ScoringInfo { mNumVehicles = 12, mGamePhase = 6 });
        // The struct is written first and the counters after, leaving both at 3, which is a
        // settled buffer.
        view.Write(0, 3u);
        view.Write(4, 3u);
        var reader = new Rf2NativeReader();

        Assert.True(reader.TryReadSessionPhase(out int phase));
        Assert.Equal(6, phase);

        view.Write(0, 4u); // the plugin is mid-write
        Assert.False(reader.TryReadSessionPhase(out _));
    }
}
