// Game stand-in for Le Mans Ultimate and rFactor 2 (neither runs here). It plays a scenario file:
// (a) creates the games' shared memory in this process ("LMU_Data"; "$rFactor2SMMP_Scoring$",
//     "$rFactor2SMMP_Weather$") and writes a frame every 100 ms with the interop structs of
//     src/Interop (compiled in here too);
// (b) serves the game's local REST API from the same state (GameRest.cs);
// (c) runs TalvaVik's entry point in this process, because under Mono a named map is only seen
//     inside the process that created it.
// Usage: mono GameStandIn.exe <scenario.json> [TalvaVik arguments...]
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text.Json;
using TalvaVik.Interop;

namespace GameStandIn;

public sealed class Scenario
{
    public string Game { get; set; } = "lmu";
    public string Bind { get; set; } = "";
    public int Port { get; set; }
    public string Track { get; set; } = "";
    public double TrackLength { get; set; } = 5000;
    public string Session { get; set; } = "race";
    public double SessionMinutes { get; set; } = 30;
    public int GamePhase { get; set; } = 5;
    public double TimeOfDay { get; set; } = 14;
    public string ServerName { get; set; } = "";
    public double TimeScale { get; set; } = 1;
    public int InvalidLap { get; set; }
    public WeatherSpec Weather { get; set; } = new();
    public List<YellowSpec> Yellows { get; set; } = new();
    public List<CarSpec> Cars { get; set; } = new();
}

public sealed class WeatherSpec
{
    public double AmbientC { get; set; } = 20;
    public double TrackC { get; set; } = 28;
    public double Rain { get; set; }
    public double Wetness { get; set; }
    public byte CloudCoverage { get; set; }
    public double DarkCloud { get; set; }
    public double WindX { get; set; }
    public double WindZ { get; set; }
    // rF2 weather map ($rFactor2SMMP_Weather$): 9 rain nodes 0..1, written only when given.
    public double[] RainNodes { get; set; }
    public double NextChangeSeconds { get; set; } = 900;
}

public sealed class YellowSpec
{
    public int Sector { get; set; }
    public double From { get; set; }
    public double To { get; set; }
}

public sealed class CarSpec
{
    public int Slot { get; set; } = -1;
    public string Driver { get; set; } = "";
    public string Team { get; set; } = "";
    public string Model { get; set; } = "";
    public string Class { get; set; } = "";
    public string Number { get; set; } = "";
    public string Nationality { get; set; } = "";
    public ulong SteamId { get; set; }
    public bool Player { get; set; }
    public double LapTime { get; set; } = 100;
    public double Fuel { get; set; } = 80;
    public double FuelCapacity { get; set; } = 100;
    public double FuelPerLap { get; set; } = 3;
    public string Compound { get; set; } = "Medium";
    public string Dr { get; set; } = "";
    public string Sr { get; set; } = "";
}

// One car at one session time, computed from the scenario only, so the shared memory and the REST
// answers always agree.
public sealed class CarState
{
    public CarSpec Spec;
    public int Slot;
    public int Laps;
    public double LapDist, TimeIntoLap, LapTime, SpeedMs, Progress;
    public int Sector; // 0..2
    public double LastLap, BestLap, LastS1, LastS2, CurS1, CurS2;
    public bool Invalid;
    public int Place, LapsBehindLeader;
    public double GapLeader, GapNext, X, Z, Fuel;
    public string VehicleName => Spec.Team + " #" + Spec.Number;
}

public sealed class Frame
{
    public double Time, Remaining;
    public int Phase;
    public bool InRealtime;
    public List<CarState> Cars = new();
    public CarState Player => Cars.FirstOrDefault(c => c.Spec.Player);
    public bool Yellow(int sector) => YellowSectors[sector];
    public bool[] YellowSectors = new bool[3];
}

public static class Sim
{
    // Share of the lap time spent in each third of the track.
    static readonly double[] SectorShare = { 0.31, 0.37, 0.32 };

    public static Scenario Scenario;
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    public static bool StartRequested;

    static double LapTimeOf(CarSpec car, int index, int lap) => car.LapTime + ((lap * 5 + index * 7) % 9 - 4) * 0.12;

    public static Frame Compute()
    {
        var s = Scenario;
        double sessionSeconds = s.SessionMinutes * 60;
        int phase = s.GamePhase < 5 && StartRequested ? 5 : s.GamePhase;
        // Cars stand still before the green flag; after the end of the session the frame freezes.
        double t = phase < 5 ? 0 : Math.Min(Clock.Elapsed.TotalSeconds * s.TimeScale, sessionSeconds);
        var frame = new Frame { Time = t, Remaining = sessionSeconds - t, Phase = t >= sessionSeconds ? 8 : phase, InRealtime = t < sessionSeconds };
        foreach (var y in s.Yellows)
            if (y.Sector is >= 1 and <= 3 && t >= y.From && t < y.To) frame.YellowSectors[y.Sector - 1] = true;

        for (int i = 0; i < s.Cars.Count; i++)
        {
            var spec = s.Cars[i];
            var c = new CarState { Spec = spec, Slot = spec.Slot >= 0 ? spec.Slot : i };
            double e = Math.Max(0, t - i * 0.6), start = 0;
            int lap = 0;
            c.BestLap = 0;
            while (e >= start + LapTimeOf(spec, i, lap))
            {
                double lt = LapTimeOf(spec, i, lap);
                start += lt;
                c.LastLap = lt;
                c.LastS1 = lt * SectorShare[0];
                c.LastS2 = lt * (SectorShare[0] + SectorShare[1]);
                if (c.BestLap <= 0 || lt < c.BestLap) c.BestLap = lt;
                lap++;
            }
            c.Laps = lap;
            c.LapTime = LapTimeOf(spec, i, lap);
            c.TimeIntoLap = e - start;
            double into = c.TimeIntoLap, third = s.TrackLength / 3;
            for (int k = 0; k < 3; k++)
            {
                double st = c.LapTime * SectorShare[k];
                if (into < st || k == 2)
                {
                    c.Sector = k;
                    c.SpeedMs = phase < 5 ? 0 : third / st;
                    c.LapDist = Math.Min(s.TrackLength, k * third + Math.Min(into, st) / st * third);
                    break;
                }
                into -= st;
            }
            if (c.Sector >= 1) c.CurS1 = c.LapTime * SectorShare[0];
            if (c.Sector >= 2) c.CurS2 = c.LapTime * (SectorShare[0] + SectorShare[1]);
            c.Progress = c.Laps + c.LapDist / s.TrackLength;
            // The scenario's invalid lap is lost in sector 2 (track limits) and stays invalid to the line,
            // and for the first 2 s of the next lap, while the lap just finished is read.
            c.Invalid = spec.Player && (s.InvalidLap == c.Laps + 1 && c.Sector >= 1 || s.InvalidLap == c.Laps && c.TimeIntoLap < 2);
            // Cars move on a circle whose circumference is the track length, centred on the
            // origin, where the game reports positions on the real track layout.
            double radius = s.TrackLength / (2 * Math.PI), angle = 2 * Math.PI * c.LapDist / s.TrackLength;
            c.X = radius * Math.Cos(angle);
            c.Z = radius * Math.Sin(angle);
            c.Fuel = Math.Max(1, spec.Fuel - spec.FuelPerLap * c.Progress);
            frame.Cars.Add(c);
        }

        var order = frame.Cars.OrderByDescending(c => c.Progress).ToList();
        for (int p = 0; p < order.Count; p++)
        {
            var c = order[p];
            c.Place = p + 1;
            c.GapLeader = (order[0].Progress - c.Progress) * c.Spec.LapTime;
            c.LapsBehindLeader = order[0].Laps - c.Laps;
            c.GapNext = p == 0 ? 0 : (order[p - 1].Progress - c.Progress) * c.Spec.LapTime;
        }
        return frame;
    }
}

public static class Maps
{
    static readonly List<MemoryMappedFile> Keep = new();
    static MemoryMappedViewAccessor _lmu, _rf2Scoring, _rf2Weather;
    static uint _version;

    static MemoryMappedViewAccessor Create(string name, int size)
    {
        var map = MemoryMappedFile.CreateNew(name, size);
        Keep.Add(map);
        return map.CreateViewAccessor(0, size);
    }

    public static void Create(Scenario s)
    {
        if (s.Game == "rf2")
        {
            // rF2Scoring: 12-byte header, rF2ScoringInfo, 128 vehicles of 584 bytes (left empty: nothing reads them).
            _rf2Scoring = Create("$rFactor2SMMP_Scoring$", 12 + Marshal.SizeOf<Rf2ScoringInfo>() + 128 * 584);
        }
        else
        {
            _lmu = Create("LMU_Data", Marshal.SizeOf<LMUObjectOut>());
        }
        if (s.Weather.RainNodes != null)
            _rf2Weather = Create("$rFactor2SMMP_Weather$", Marshal.SizeOf<RF2WeatherData>());
    }

    static void Put<T>(MemoryMappedViewAccessor view, long offset, T value) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        view.WriteArray(offset, bytes, 0, bytes.Length);
    }

    // rF2 plugin buffers: versionBegin is raised before the write and versionEnd after it.
    static void Versioned(MemoryMappedViewAccessor view, Action write)
    {
        _version++;
        view.Write(0, _version);
        write();
        view.Write(4, _version);
    }

    public static void Write(Frame f, Scenario s)
    {
        if (_lmu != null) Put(_lmu, 0, BuildLmu(f, s));
        if (_rf2Scoring != null)
            Versioned(_rf2Scoring, () => Put(_rf2Scoring, 12, new Rf2ScoringInfo
            {
                mTrackName = Ansi(s.Track, 64), mSession = SessionCode(s.Session), mCurrentET = f.Time, mEndET = s.SessionMinutes * 60,
                mLapDist = s.TrackLength, mNumVehicles = f.Cars.Count, mGamePhase = (byte)f.Phase, mInRealtime = (byte)(f.InRealtime ? 1 : 0),
                mAmbientTemp = s.Weather.AmbientC, mTrackTemp = s.Weather.TrackC, mRaining = s.Weather.Rain,
            }));
        if (_rf2Weather != null)
            Put(_rf2Weather, 0, new RF2WeatherData
            {
                mVersionUpdateBegin = 1, mVersionUpdateEnd = 1, mTrackNodeSize = s.TrackLength / (2 * Math.PI),
                mWeatherInfo = new RF2WeatherControlInfo
                {
                    mET = f.Time + s.Weather.NextChangeSeconds, mRaining = s.Weather.RainNodes.Take(9).Concat(new double[9]).Take(9).ToArray(),
                    mCloudiness = s.Weather.DarkCloud, mAmbientTempK = s.Weather.AmbientC + 273.15,
                    mWindMaxSpeed = Math.Sqrt(s.Weather.WindX * s.Weather.WindX + s.Weather.WindZ * s.Weather.WindZ),
                },
            });
    }

    static byte[] Ansi(string text, int size) => System.Text.Encoding.ASCII.GetBytes((text ?? "").PadRight(size, '\0').Substring(0, size - 1) + "\0");

    // LMU/rF2 session numbers: 1-4 practice, 5-8 qualifying, 10-13 race.
    public static int SessionCode(string session) => session switch { "race" => 10, "qualifying" => 5, _ => 1 };

    static LMUObjectOut BuildLmu(Frame f, Scenario s)
    {
        var w = s.Weather;
        var data = new LMUObjectOut();
        data.generic.gameVersion = 1;
        data.scoring.scoringInfo = new LMUScoringInfo
        {
            mTrackName = s.Track, mSession = SessionCode(s.Session), mCurrentET = f.Time, mEndET = s.SessionMinutes * 60, mLapDist = s.TrackLength,
            mNumVehicles = f.Cars.Count, mGamePhase = (byte)f.Phase, mInRealtime = f.InRealtime, mPlayerName = f.Player?.Spec.Driver,
            mSectorFlag = f.YellowSectors.Select(y => (byte)(y ? 1 : 0)).ToArray(),
            mDarkCloud = w.DarkCloud, mRaining = w.Rain, mAmbientTemp = w.AmbientC, mTrackTemp = w.TrackC,
            mWind = new LMUVect3 { x = w.WindX, z = w.WindZ }, mMinPathWetness = w.Wetness, mMaxPathWetness = w.Wetness, mAvgPathWetness = w.Wetness,
            mMaxPlayers = s.Cars.Count, mServerName = s.ServerName, mSessionTimeRemaining = (float)f.Remaining,
            mTimeOfDay = (float)((s.TimeOfDay * 3600 + f.Time) % 86400), // header: seconds, 0 to 86400
            mTrackGripLevel = (byte)(w.Wetness > 0.3 ? 4 : 2), mCloudCoverage = w.CloudCoverage,
        };
        data.scoring.vehScoringInfo = new LMUVehicleScoring[104];
        data.telemetry.telemInfo = new LMUVehicleTelemetry[104];
        data.telemetry.activeVehicles = (byte)f.Cars.Count;
        for (int i = 0; i < f.Cars.Count && i < 104; i++)
        {
            var c = f.Cars[i];
            if (c.Spec.Player)
            {
                data.telemetry.playerHasVehicle = true;
                data.telemetry.playerVehicleIdx = (byte)i;
            }
            var vel = new LMUVect3 { z = -c.SpeedMs };
            data.scoring.vehScoringInfo[i] = new LMUVehicleScoring
            {
                mID = c.Slot, mDriverName = c.Spec.Driver, mVehicleName = c.VehicleName, mTotalLaps = (short)c.Laps,
                // Scoring counts sectors 1, 2, 0 (= sector 3).
                mSector = (sbyte)((c.Sector + 1) % 3), mLapDist = c.LapDist, mBestLapTime = c.BestLap, mLastLapTime = c.LastLap,
                mLastSector1 = c.LastS1, mLastSector2 = c.LastS2, mCurSector1 = c.CurS1, mCurSector2 = c.CurS2,
                mIsPlayer = c.Spec.Player, mControl = (sbyte)(c.Spec.Player ? 0 : 2), mPlace = (byte)c.Place, mVehicleClass = c.Spec.Class,
                mTimeBehindNext = c.GapNext, mTimeBehindLeader = c.GapLeader, mLapsBehindLeader = c.LapsBehindLeader,
                mLapStartET = f.Time - c.TimeIntoLap, mPos = new LMUVect3 { x = c.X, z = c.Z }, mLocalVel = vel,
                mServerScored = 1, mQualification = c.Place, mTimeIntoLap = c.TimeIntoLap, mEstimatedLapTime = c.Spec.LapTime,
                mPitGroup = c.Spec.Team, mUnderYellow = f.Yellow(c.Sector), mSteamID = c.Spec.SteamId,
                mFuelFraction = (byte)Math.Round(255 * c.Fuel / c.Spec.FuelCapacity), // header: 0xFF = 100 %
            };
            double gear = Math.Min(7, 1 + Math.Floor(c.SpeedMs / 12));
            var wheels = new LMUWheel[4];
            for (int k = 0; k < 4; k++)
            {
                double warm = 273.15 + 78 + 4 * k + 3 * Math.Sin(f.Time / 20 + k);
                wheels[k] = new LMUWheel
                {
                    mBrakeTemp = 380 + 90 * Math.Sin(c.LapDist / 400 + k), mPressure = 168 + k, mTemperature = new[] { warm - 2, warm, warm + 1.5 },
                    mWear = Math.Min(1, 0.012 * c.Progress), mTireCarcassTemperature = warm + 6, mRideHeight = 0.05, mTireLoad = 4000,
                };
            }
            data.telemetry.telemInfo[i] = new LMUVehicleTelemetry
            {
                mID = c.Slot, mElapsedTime = f.Time, mLapNumber = c.Laps + 1, mLapStartET = f.Time - c.TimeIntoLap,
                mVehicleName = c.VehicleName, mTrackName = s.Track, mPos = new LMUVect3 { x = c.X, z = c.Z }, mLocalVel = vel,
                mGear = c.SpeedMs > 0 ? (int)gear : 0, mEngineRPM = c.SpeedMs > 0 ? 4200 + (c.SpeedMs % 12) / 12 * 4300 : 900, mEngineMaxRPM = 9000,
                mEngineWaterTemp = 86, mEngineOilTemp = 98, mFilteredThrottle = c.Sector == 1 ? 0.7 : 0.95, mFilteredBrake = c.Sector == 1 ? 0.25 : 0,
                mFuel = c.Fuel, mFuelCapacity = c.Spec.FuelCapacity, mCurrentSector = c.Sector, mSpeedLimiterAvailable = 1,
                mFrontTireCompoundName = c.Spec.Compound, mRearTireCompoundName = c.Spec.Compound, mLapInvalidated = c.Invalid,
                mDentSeverity = new byte[8], mVirtualEnergy = (float)Math.Max(0, 1 - 0.08 * c.Progress),
                mTimeGapCarAhead = (float)c.GapNext, mVehicleModel = c.Spec.Model, mWheels = wheels,
            };
        }
        return data;
    }
}

public static class Entry
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: GameStandIn.exe <scenario.json> [TalvaVik arguments]");
            Environment.Exit(2);
        }
        var scenario = JsonSerializer.Deserialize<Scenario>(File.ReadAllText(args[0]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        scenario.Game = scenario.Game.ToLowerInvariant();
        Sim.Scenario = scenario;
        Maps.Create(scenario);
        Maps.Write(Sim.Compute(), scenario);
        var writer = new Thread(() =>
        {
            while (true)
            {
                Maps.Write(Sim.Compute(), scenario);
                Thread.Sleep(100);
            }
        }) { IsBackground = true };
        writer.Start();
        GameRest.Start(scenario);
        Console.WriteLine($"GameStandIn: {scenario.Game} on {scenario.Track}, REST {GameRest.Bind} port {GameRest.Port}");

        System.Reflection.Assembly.Load("TalvaVik").EntryPoint.Invoke(null, new object[] { args.Skip(1).ToArray() });
        Environment.Exit(0);
    }
}
