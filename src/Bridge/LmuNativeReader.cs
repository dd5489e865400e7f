/*
 * Reads one frame of the LMU_Data shared-memory map, marshals it into LMUObjectOut and turns the
 * player's vehicle into a TelemetrySnapshot. Along the way it builds a sorted list of every
 * occupied vehicle slot, resolves flags, and merges weather from optional rFactor2 plugin maps
 * into a current condition and forecast slots. Almost every raw number passes through SafeFloat or
 * SafeTime, which turn NaN, infinity or out-of-range values into 0 rather than clamping them. The
 * instance keeps state between polls: per-vehicle live sector memory, four per-wheel last-valid
 * caches and the debug-log timestamp. One long-lived reader should therefore be reused, and
 * ClearLiveState resets the sector memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using TalvaVik.Models;
using TalvaVik.Interop;
using TalvaVik.Utils;

namespace TalvaVik.Bridge
{
    internal sealed partial class LmuNativeReader
    {
        /// <summary>
        /// Per-vehicle memory kept between calls of BuildRaceLiveEntries. The Last* members hold
        /// what the previous call saw, so the next call can detect a finished lap or a sector
        /// change. The LiveSector*Ms members hold the splits shown for the lap in progress; 0 means
        /// the split is not known yet.
        /// </summary>
        private sealed class LiveSectorState
        {
            public int LastLapsCompleted { get; set; }
            public int LastCurrentSector { get; set; }
            public int LastTimeIntoLapMs { get; set; }
            public int LiveSector1Ms { get; set; }
            public int LiveSector2Ms { get; set; }
            public int LiveSector3Ms { get; set; }
        }

        /// <summary>
        /// Result of ResolveLmuWeather. Icon is set to the same string as Condition, and the three
        /// percentages are on a 0–100 scale.
        /// </summary>
        private sealed class LmuWeatherState
        {
            public string Condition { get; set; } = "clear";
            public string Icon { get; set; } = "clear";
            public double RainPercent { get; set; }
            public double WetnessPercent { get; set; }
            public double CloudPercent { get; set; }
        }

        /// <summary>
        /// Weather decoded from an rFactor2 plugin map. Callers ignore it unless IsAvailable is
        /// true. EffectiveTimeSeconds is compared with the session's current ET to place the first
        /// forecast change, and RainNodesPercent holds one rain percentage per node.
        /// </summary>
        private sealed class Rf2SharedWeatherState
        {
            public bool IsAvailable { get; set; }
            public double EffectiveTimeSeconds { get; set; }
            public double CloudPercent { get; set; }
            public double AmbientTempC { get; set; }
            public double WindSpeedKph { get; set; }
            public double RainAvgPercent { get; set; }
            public double RainMaxPercent { get; set; }
            public double[] RainNodesPercent { get; set; } = System.Array.Empty<double>();
        }
        /// <summary>
        /// Empties the whole sector memory. On the next build, every vehicle starts with
        /// LastLapsCompleted 0, so any positive lap count counts as a just-finished lap and the
        /// last lap's splits are copied straight in.
        /// </summary>
        public void ClearLiveState()
        {
            _liveSectorStates.Clear();
        }
        /// <summary>
        /// Keyed by the uid from BuildVehicleUid, compared case-insensitively. Nothing here removes
        /// single entries; ClearLiveState empties the map.
        /// </summary>
        private readonly Dictionary<string, LiveSectorState> _liveSectorStates =
            new Dictionary<string, LiveSectorState>(System.StringComparer.OrdinalIgnoreCase);

        // Cache per ultimo valore valido per ruota
        private readonly WheelTelemetrySnapshot _lastWheelFrontLeft = new WheelTelemetrySnapshot();
        private readonly WheelTelemetrySnapshot _lastWheelFrontRight = new WheelTelemetrySnapshot();
        private readonly WheelTelemetrySnapshot _lastWheelRearLeft = new WheelTelemetrySnapshot();
        private readonly WheelTelemetrySnapshot _lastWheelRearRight = new WheelTelemetrySnapshot();

        /// <summary>
        /// Computed once. Both the view and the copy buffer are exactly this long, so the
        /// marshalled layout of LMUObjectOut must match what the game writes into the map.
        /// </summary>
        private readonly int _structSize = Marshal.SizeOf(typeof(LMUObjectOut));
        /// <summary>
        /// Starts at MinValue so the first successful read is written to the debug log at once.
        /// </summary>
        private System.DateTime _lastDiagnosticDebugLogUtc = System.DateTime.MinValue;

        /// <summary>
        /// Returns true only after the snapshot is fully filled. On every path the snapshot is a
        /// new non-null object, and the diagnostic is a space-separated KEY=value string that
        /// begins with the SRC tag. The game-not-running, no-player and missing-map cases return
        /// false with a STATE token. Any other exception appends ERR and returns false, possibly
        /// leaving the snapshot half filled.
        /// </summary>
        public bool TryReadSnapshot(string driverNameHint, out TelemetrySnapshot snapshot, out string diagnostic)
        {
            snapshot = new TelemetrySnapshot();
            diagnostic = "SRC=lmu_shared_memory";

            try
            {
                // OpenExisting throws FileNotFoundException when the map is absent; that is
                // handled by the first catch. The map and view are opened and disposed on each
                // call, so no handle outlives a poll.
                using (var mmf = MemoryMappedFile.OpenExisting("LMU_Data", MemoryMappedFileRights.Read))
                using (var accessor = mmf.CreateViewAccessor(0, _structSize, MemoryMappedFileAccess.Read))
                {
                    byte[] buffer = new byte[_structSize];
                    // The whole struct is copied into a managed buffer first, and only this copy
                    // is marshalled.
                    accessor.ReadArray(0, buffer, 0, buffer.Length);

                    var data = BytesToStructure<LMUObjectOut>(buffer);

                    // A zero game version is treated as "game not running" and ends the read
                    // before the player is looked up.
                    if (data.generic.gameVersion == 0)
                    {
                        diagnostic += " STATE=game_not_running";
                        return false;
                    }

                    string playerReason;
                    // The player is resolved before the header tokens are written, so the REASON
                    // token can say which rule picked the slot.
                    int playerIdx = ResolvePlayerIndex(data, driverNameHint, out playerReason);
                    diagnostic += " VERSION=" + data.generic.gameVersion;
                    diagnostic += " ACTIVE=" + data.telemetry.activeVehicles;
                    diagnostic += " PLYIDX=" + data.telemetry.playerVehicleIdx;
                    diagnostic += " HASVEH=" + data.telemetry.playerHasVehicle;
                    diagnostic += " REASON=" + playerReason;

                    // 104 is the slot count used everywhere here to index vehScoringInfo and
                    // telemInfo. Index -1 from ResolvePlayerIndex lands here.
                    if (playerIdx < 0 || playerIdx >= 104)
                    {
                        diagnostic += " STATE=no_player";
                        return false;
                    }

                    var scoring = data.scoring.vehScoringInfo[playerIdx];
                    // Scoring and telemetry slots are paired by mID, not by position; see
                    // FindTelemetry.
                    var telem = FindTelemetry(data, scoring.mID, playerIdx);
                    var info = data.scoring.scoringInfo;

                    snapshot.SourceName = "lmu_shared_memory";
                    snapshot.Game = "lmu";

                    snapshot.TrackName = Clean(info.mTrackName);
                    // Prefer returns the first non-blank value, so the scoring name wins, then the
                    // session's player name, then the caller's hint.
                    snapshot.DriverName = Prefer(Clean(scoring.mDriverName), Clean(info.mPlayerName), driverNameHint.Trim());
                    snapshot.VehicleName = Prefer(Clean(telem.mVehicleModel), Clean(scoring.mVehicleName), Clean(telem.mVehicleName));
                    snapshot.CarDisplayName = ResolveCarDisplayName(scoring, telem);
                    snapshot.CarNumber = ResolveCarNumber(scoring, telem);
                    snapshot.VehicleModel = Clean(telem.mVehicleModel);
                    snapshot.VehicleClass = Clean(scoring.mVehicleClass);

                    snapshot.SessionMode = MapSession(info.mSession);
                    snapshot.SessionName = PayloadHelpers.GetSessionLabel(snapshot.SessionMode);
                    // Uses the telemetry lap number when it is positive, otherwise completed laps
                    // plus one. For example, mLapNumber 0 with mTotalLaps 5 gives lap 6; the
                    // result is never negative.
                    snapshot.LapNumber = System.Math.Max(0, telem.mLapNumber > 0 ? telem.mLapNumber : scoring.mTotalLaps + 1);
                    snapshot.Position = scoring.mPlace;
                    snapshot.Gear = telem.mGear;
                    // Raw sector 0/1/2 becomes 1/2/3. This value is replaced further down by the
                    // player's race entry when one is found.
                    snapshot.CurrentSector = NormalizeSector(telem.mCurrentSector);
                    snapshot.PitState = scoring.mPitState;
                    snapshot.Qualification = scoring.mQualification;
                    snapshot.AttackMode = scoring.mAttackMode;
                    // il lap è valido se c'è un tempo e non è invalidato
                    snapshot.ValidLap = SafeTime(scoring.mLastLapTime) > 0 && !telem.mLapInvalidated;
                    snapshot.LapInvalidated = telem.mLapInvalidated;
                    snapshot.InPits = scoring.mInPits;
                    snapshot.InGarageStall = scoring.mInGarageStall;
                    snapshot.UnderYellow = scoring.mUnderYellow;
                    snapshot.InRealtime = info.mInRealtime;
                    snapshot.GamePhase = info.mGamePhase;

                    snapshot.BestLapSeconds = SafeTime(scoring.mBestLapTime);
                    snapshot.LastLapSeconds = SafeTime(scoring.mLastLapTime);
                    // LMU: mLastSector1 = cumulative S1, mLastSector2 = cumulative S1+S2
                    snapshot.Sector1Seconds = SafeTime(scoring.mLastSector1);
                    // With mLastSector1 30.2, mLastSector2 62.5 and mLastLapTime 95.0, the three
                    // sectors come out as 30.2, 32.3 and 32.5 seconds.
                    snapshot.Sector2Seconds = SafeSector2(scoring.mLastSector1, scoring.mLastSector2);
                    snapshot.Sector3Seconds = SafeSector3(scoring.mLastLapTime, scoring.mLastSector2);

                    snapshot.FuelLiters = SafeFloat(telem.mFuel, 0, 500);
                    snapshot.FuelCapacityLiters = SafeFloat(telem.mFuelCapacity, 0, 500);
                    // The fraction arrives as 0–255 (0xFF = 100 %) and is scaled to 0–1.
                    snapshot.FuelFraction = SafeFloat(scoring.mFuelFraction / 255.0, 0, 1);
                    // Speed is the magnitude of the local velocity vector converted from m/s; see
                    // CalcSpeedKph.
                    snapshot.SpeedKph = CalcSpeedKph(telem);
                    snapshot.ElapsedTimeSeconds = SafeFloat(telem.mElapsedTime, 0, 999999);

                    snapshot.PosX = SafeWorldCoord(telem.mPos.x);
                    snapshot.PosY = SafeWorldCoord(telem.mPos.y);
                    snapshot.PosZ = SafeWorldCoord(telem.mPos.z);
                    snapshot.RotX = SafeFloat(telem.mLocalRot.x, -1000, 1000);
                    snapshot.RotY = SafeFloat(telem.mLocalRot.y, -1000, 1000);
                    snapshot.RotZ = SafeFloat(telem.mLocalRot.z, -1000, 1000);
                    snapshot.AccelX = SafeFloat(telem.mLocalAccel.x, -200, 200);
                    snapshot.AccelY = SafeFloat(telem.mLocalAccel.y, -200, 200);
                    snapshot.AccelZ = SafeFloat(telem.mLocalAccel.z, -200, 200);
                    // Each acceleration component has already been zeroed if it was outside ±200.
                    // The magnitude is then divided by standard gravity, so a pure 9.81 m/s²
                    // lateral reading gives 1.0 g.
                    snapshot.GForce = System.Math.Sqrt(
                        snapshot.AccelX * snapshot.AccelX +
                        snapshot.AccelY * snapshot.AccelY +
                        snapshot.AccelZ * snapshot.AccelZ) / 9.81;
                    snapshot.HeadlightsOn = telem.mHeadlights;
                    // Writes the four wheel snapshots and updates this instance's last-valid wheel
                    // caches.
                    PopulateWheelTelemetry(telem, snapshot);
                    snapshot.EngineRpm = SafeFloat(telem.mEngineRPM, 0, 50000);
                    snapshot.EngineMaxRpm = SafeFloat(telem.mEngineMaxRPM, 0, 50000);
                    snapshot.EngineWaterTempC = SafeFloat(telem.mEngineWaterTemp, -50, 300);
                    snapshot.EngineOilTempC = SafeFloat(telem.mEngineOilTemp, -50, 300);
                    snapshot.Throttle = SafeFloat(telem.mFilteredThrottle, 0, 1);
                    snapshot.Brake = SafeFloat(telem.mFilteredBrake, 0, 1);
                    snapshot.Steering = SafeFloat(telem.mFilteredSteering, -1, 1);
                    snapshot.Clutch = SafeFloat(telem.mFilteredClutch, 0, 1);
                    snapshot.AbsActive = telem.mABSActive;
                    snapshot.TcActive = telem.mTCActive;
                    snapshot.SpeedLimiterActive = telem.mSpeedLimiterActive;
                    snapshot.SpeedLimiterAvailable = telem.mSpeedLimiterAvailable != 0;
                    snapshot.DrsActive = scoring.mDRSState;
                    snapshot.BatteryChargeFraction = SafeFloat(telem.mBatteryChargeFraction, 0, 1);
                    snapshot.StateOfCharge = SafeFloat(telem.mStateOfCharge, 0, 1);
                    snapshot.VirtualEnergy = SafeFloat(telem.mVirtualEnergy, 0, 100000);
                    snapshot.Regen = SafeFloat(telem.mRegen, 0, 100000);

                    snapshot.EstimatedLapTimeSeconds = SafeTime(scoring.mEstimatedLapTime);
                    snapshot.TimeIntoLapSeconds = SafeTime(scoring.mTimeIntoLap);
                    // Reads snapshot.TimeIntoLapMs, so it stays below the TimeIntoLapSeconds
                    // assignment.
                    snapshot.CurrentLapElapsedMs = snapshot.TimeIntoLapMs;
                    double trackLength = SafeFloat(info.mLapDist, 0, 100000);
                    // Progress is the car's lap distance over the track length, clamped to 0..1. A
                    // track length of 0, or one outside 0..100000, gives 0.
                    snapshot.LapPct = trackLength > 0 ? Clamp01(scoring.mLapDist / trackLength) : 0;
                    // LiveDeltaMs is current lap elapsed minus best lap, both in ms. It is 0
                    // unless both values are positive; for example, 40000 elapsed against a 92000
                    // best gives -52000.
                    snapshot.LiveDeltaMs = (snapshot.BestLapMs > 0 && snapshot.CurrentLapElapsedMs > 0)
                        ? snapshot.CurrentLapElapsedMs - snapshot.BestLapMs
                        : 0;

                    snapshot.TimeGapCarAhead = SafeFloat(telem.mTimeGapCarAhead, -9999, 9999);
                    snapshot.TimeGapCarBehind = SafeFloat(telem.mTimeGapCarBehind, -9999, 9999);
                    snapshot.TimeGapPlaceAhead = SafeFloat(telem.mTimeGapPlaceAhead, -9999, 9999);
                    snapshot.TimeGapPlaceBehind = SafeFloat(telem.mTimeGapPlaceBehind, -9999, 9999);
                    snapshot.AmbientTempC = SafeFloat(info.mAmbientTemp, -50, 100);
                    snapshot.TrackTempC = SafeFloat(info.mTrackTemp, -50, 100);
                    snapshot.Raining = SafeFloat(info.mRaining, 0, 1);
                    snapshot.AvgPathWetness = SafeFloat(info.mAvgPathWetness, 0, 1);
                    snapshot.MaxPathWetness = SafeFloat(info.mMaxPathWetness, 0, 1);
                    Rf2SharedWeatherState rf2Weather;
                    string rf2WeatherDiag;
                    // The rFactor2 maps are probed on every call. When nothing is found, null is
                    // passed on so weather resolution uses only LMU values.
                    bool rf2WeatherAvailable = TryReadRf2SharedWeather(out rf2Weather, out rf2WeatherDiag);
                    LmuWeatherState weather = ResolveLmuWeather(info, rf2WeatherAvailable ? rf2Weather : null);
                    snapshot.WeatherCondition = weather.Condition;
                    snapshot.WeatherIcon = weather.Icon;
                    snapshot.TimeOfDay = SafeFloat(info.mTimeOfDay, 0, 86400);
                    snapshot.SessionTimeRemaining = SafeFloat(info.mSessionTimeRemaining, 0, 999999);
                    snapshot.WindX = SafeWindComponent(info.mWind.x);
                    snapshot.WindZ = SafeWindComponent(info.mWind.z);
                    snapshot.WindSpeedKph = WindSpeedKph(snapshot.WindX, snapshot.WindZ);
                    snapshot.WindDirectionDeg = WindDirectionDeg(snapshot.WindX, snapshot.WindZ);
                    // The rFactor2 wind is used only if it is itself in range and the LMU wind is
                    // out of range or at most 0.1 kph. The components are zeroed because that
                    // source gives a speed only; WindDirectionDeg keeps the value computed from
                    // the LMU components.
                    if (rf2WeatherAvailable && IsReasonableWindKph(rf2Weather.WindSpeedKph))
                    {
                        if (!IsReasonableWindKph(snapshot.WindSpeedKph) || snapshot.WindSpeedKph <= 0.1)
                        {
                            snapshot.WindSpeedKph = rf2Weather.WindSpeedKph;
                            snapshot.WindX = 0;
                            snapshot.WindZ = 0;
                        }
                    }

                    // Final guard: if the speed is still not plausible, all four wind fields go to
                    // 0 together, so speed and direction never disagree.
                    if (!IsReasonableWindKph(snapshot.WindSpeedKph))
                    {
                        snapshot.WindSpeedKph = 0;
                        snapshot.WindDirectionDeg = 0;
                        snapshot.WindX = 0;
                        snapshot.WindZ = 0;
                    }
                    // Built after the wind is settled, because every slot copies the snapshot's
                    // final wind speed and direction.
                    snapshot.WeatherForecastSlots = BuildWeatherForecastSlots(info, snapshot, rf2WeatherAvailable ? rf2Weather : null);
                    snapshot.MaxPlayers = info.mMaxPlayers;
                    snapshot.YellowFlagState = info.mYellowFlagState;
                    // The global flag is resolved first because each sector flag falls back on it;
                    // see ResolveSectorFlag.
                    snapshot.FlagState = ResolveFlagState(info, scoring);
                    snapshot.Sector1Flag = ResolveSectorFlag(info, 0, snapshot.FlagState);
                    snapshot.Sector2Flag = ResolveSectorFlag(info, 1, snapshot.FlagState);
                    snapshot.Sector3Flag = ResolveSectorFlag(info, 2, snapshot.FlagState);
                    snapshot.TrackGripLevel = info.mTrackGripLevel;
                    // Normalised to a 0–100 percentage and rounded to a whole number.
                    snapshot.CloudCoverage = (int)System.Math.Round(NormalizeCloudCoveragePercent(info.mCloudCoverage));
                    snapshot.ServerName = Clean(info.mServerName);
                    snapshot.FrontTireCompoundName = Clean(telem.mFrontTireCompoundName);
                    snapshot.RearTireCompoundName = Clean(telem.mRearTireCompoundName);
                    // A frame counts as live when any of speed, fuel, RPM or lap number is
                    // positive.
                    snapshot.HasTelemetry =
                        snapshot.SpeedKph > 0 ||
                        snapshot.FuelLiters > 0 ||
                        snapshot.EngineRpm > 0 ||
                        snapshot.LapNumber > 0;
                    // Building the list also advances the per-vehicle sector memory, so it runs
                    // once per successful read.
                    snapshot.RaceLiveEntries = BuildRaceLiveEntries(data, info);

                    // The player row is found by the scoring mIsPlayer flag, which can differ from
                    // the slot ResolvePlayerIndex chose. When a row is found, it supplies the live
                    // splits and the current sector, and it fills team and car display names only
                    // where they are still blank.
                    RaceLiveEntrySnapshot liveEntry = snapshot.RaceLiveEntries.Find(delegate (RaceLiveEntrySnapshot x) { return x.IsPlayer; });
                    if (liveEntry != null)
                    {
                        snapshot.LiveSector1Seconds = liveEntry.LiveSector1Ms / 1000d;
                        snapshot.LiveSector2Seconds = liveEntry.LiveSector2Ms / 1000d;
                        snapshot.LiveSector3Seconds = liveEntry.LiveSector3Ms / 1000d;
                        snapshot.TeamName = string.IsNullOrWhiteSpace(snapshot.TeamName) ? liveEntry.TeamName : snapshot.TeamName;
                        snapshot.CarDisplayName = string.IsNullOrWhiteSpace(snapshot.CarDisplayName) ? liveEntry.CarDisplayName : snapshot.CarDisplayName;
                        // The entry's sector prefers the telemetry sector and falls back to the
                        // scoring sector, so this replaces the telemetry-only value set earlier.
                        snapshot.CurrentSector = liveEntry.CurrentSector;
                    }

                    diagnostic += " DRIVER=" + snapshot.DriverName;
                    diagnostic += " CAR=" + snapshot.VehicleName;
                    diagnostic += string.IsNullOrWhiteSpace(snapshot.CarNumber) ? " CARNO=none" : " CARNO=" + snapshot.CarNumber;
                    diagnostic += " VEHFILE=" + Clean(scoring.mVehFilename);
                    // Full field dump of both structs. It is wrapped in DLLDUMP markers so
                    // CompactDiagnosticForFile can cut it out before logging.
                    diagnostic += " " + BuildFullSharedMemoryDebug(scoring, telem);
                    diagnostic += " TRACK=" + snapshot.TrackName;
                    diagnostic += " LAP=" + snapshot.LapNumber;
                    diagnostic += " LAST=" + snapshot.LastLapSeconds.ToString("F3");
                    diagnostic += " BEST=" + snapshot.BestLapSeconds.ToString("F3");
                    diagnostic += " POS=" + snapshot.Position;
                    diagnostic += " FUEL=" + snapshot.FuelLiters.ToString("F1");
                    diagnostic += " SPD=" + snapshot.SpeedKph.ToString("F1");
                    diagnostic += " RPM=" + snapshot.EngineRpm.ToString("F0");
                    diagnostic += " INVALIDATED=" + snapshot.LapInvalidated;
                    diagnostic += " PITS=" + snapshot.InPits;
                    diagnostic += " FLAG=" + snapshot.FlagState;
                    diagnostic += " S1=" + snapshot.Sector1Flag;
                    diagnostic += " S2=" + snapshot.Sector2Flag;
                    diagnostic += " S3=" + snapshot.Sector3Flag;
                    diagnostic += " YELLOWSTATE=" + snapshot.YellowFlagState;
                    diagnostic += " SECTORFLAGS=" + FormatSectorFlags(info);
                    diagnostic += " GAMEPHASE=" + info.mGamePhase;
                    diagnostic += " WET=" + snapshot.AvgPathWetness.ToString("F2");
                    diagnostic += " TRACKTEMP=" + snapshot.TrackTempC.ToString("F1");
                    diagnostic += " WIND=" + snapshot.WindSpeedKph.ToString("F1") + "@" + snapshot.WindDirectionDeg.ToString("F0");
                    diagnostic += " RF2WEATHER=" + (rf2WeatherAvailable ? "yes" : "no") + rf2WeatherDiag;
                    diagnostic += " WEATHER=" + snapshot.WeatherCondition + " WEATHER_SLOTS=" + snapshot.WeatherForecastSlots.Count;
                    if (snapshot.WeatherForecastSlots.Count > 0)
                    {
                        // Lists each slot as rounded minutes and condition, for example
                        // "0:clear,288:mostlycloudy".
                        diagnostic += " WEATHER_SLOT_LIST=" + string.Join(",", System.Linq.Enumerable.Select<TalvaVik.Models.WeatherForecastSlotSnapshot, string>(snapshot.WeatherForecastSlots, (System.Func<TalvaVik.Models.WeatherForecastSlotSnapshot, string>)(s => System.Math.Round(s.MinutesFromNow) + ":" + s.WeatherCondition)));
                    }
                    diagnostic += " RACE_ENTRIES=" + snapshot.RaceLiveEntries.Count;

                    // Throttled debug-log: every 30s
                    var now = System.DateTime.UtcNow;
                    // Only the file log is throttled to once per 30 seconds; the caller gets the
                    // full diagnostic on every call.
                    if ((now - _lastDiagnosticDebugLogUtc).TotalSeconds >= 30)
                    {
                        _lastDiagnosticDebugLogUtc = now;
                        TalvaVik.Utils.BridgeDebugLog.Write(CompactDiagnosticForFile(diagnostic));
                    }

                    return true;
                }
            }
            catch (FileNotFoundException)
            {
                // Shared Memory noch nicht verfügbar — normal beim Start.
                diagnostic += " STATE=LMU_Data_missing";
                // This path logs on every call, with no throttle.
                TalvaVik.Utils.BridgeDebugLog.Write(diagnostic);
                return false;
            }
            catch (System.Exception ex)
            {
                // Only the message is recorded and nothing is logged. Fields assigned before the
                // failure stay in the snapshot.
                diagnostic += " ERR=" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Removes the DLLDUMP block before writing to the log file. "A DLLDUMP_BEGIN x DLLDUMP_END
        /// B" becomes "A B", and a missing end marker drops everything after the begin marker. The
        /// 1500-character cut applies only when no dump marker is present.
        /// </summary>
        private static string CompactDiagnosticForFile(string diagnostic)
        {
            if (string.IsNullOrWhiteSpace(diagnostic))
            {
                return string.Empty;
            }

            int dumpStart = diagnostic.IndexOf("DLLDUMP_BEGIN", System.StringComparison.OrdinalIgnoreCase);
            if (dumpStart >= 0)
            {
                string before = diagnostic.Substring(0, dumpStart).TrimEnd();
                int dumpEnd = diagnostic.IndexOf("DLLDUMP_END", dumpStart, System.StringComparison.OrdinalIgnoreCase);
                string after = dumpEnd >= 0
                    ? diagnostic.Substring(dumpEnd + "DLLDUMP_END".Length).TrimStart()
                    : string.Empty;
                return string.IsNullOrWhiteSpace(after)
                    ? before
                    : before + " " + after;
            }

            const int maxLength = 1500;
            return diagnostic.Length <= maxLength
                ? diagnostic
                : diagnostic.Substring(0, maxLength) + " ...";
        }

        /// <summary>
        /// Builds one entry per occupied slot, pairing scoring with telemetry by mID. It updates
        /// each vehicle's LiveSectorState so the live splits follow the lap in progress. The list
        /// is sorted by position, then laps completed, then driver name.
        /// </summary>
        private List<RaceLiveEntrySnapshot> BuildRaceLiveEntries(LMUObjectOut data, LMUScoringInfo scoringInfo)
        {
            var result = new List<RaceLiveEntrySnapshot>();
            // The reported vehicle count is clamped to 0..104. A count of 0 scans all 104 slots,
            // and empty slots are dropped by HasScoringEntry.
            int vehCount = System.Math.Min(
                System.Math.Max(scoringInfo.mNumVehicles, 0),
                104);
            if (vehCount == 0)
                vehCount = 104; // fallback → alle

            // Every entry is reported with IsOnline true.
            bool sessionActive = true;

            double trackLength = SafeFloat(scoringInfo.mLapDist, 0, 100000);

            for (int i = 0; i < vehCount; i++)
            {
                var scoring = data.scoring.vehScoringInfo[i];
                if (!HasScoringEntry(scoring))
                {
                    continue;
                }

                var telem = FindTelemetry(data, scoring.mID, i);
                string driverName = Clean(scoring.mDriverName);
                string carName = Prefer(Clean(telem.mVehicleModel), Clean(scoring.mVehicleName), Clean(telem.mVehicleName));
                string carModel = Clean(telem.mVehicleModel);
                string carClass = Clean(scoring.mVehicleClass);
                // The uid keys the sector memory. It stays the same for a vehicle only while
                // driver name, car name and scoring id stay the same.
                string vehicleUid = BuildVehicleUid(driverName, carName, scoring.mID, i);

                int lastLapMs = TelemetrySnapshot.ToMs(SafeTime(scoring.mLastLapTime));
                int bestLapMs = TelemetrySnapshot.ToMs(SafeTime(scoring.mBestLapTime));
                int completedS1Ms = TelemetrySnapshot.ToMs(SafeTime(scoring.mLastSector1));
                int completedS2Ms = TelemetrySnapshot.ToMs(SafeSector2(scoring.mLastSector1, scoring.mLastSector2));
                int completedS3Ms = TelemetrySnapshot.ToMs(SafeSector3(scoring.mLastLapTime, scoring.mLastSector2));

                // Takes the larger of the scoring count and telemetry lap minus one. mTotalLaps 4
                // with mLapNumber 6 gives 5.
                int lapsCompleted = System.Math.Max(0, (int)scoring.mTotalLaps);
                if (telem.mLapNumber > 0)
                {
                    lapsCompleted = System.Math.Max(lapsCompleted, telem.mLapNumber - 1);
                }

                double lapPct = 0;
                if (trackLength > 0)
                {
                    lapPct = Clamp01(scoring.mLapDist / trackLength);
                }

                // When neither raw sector is within 0..3, SelectSectorValue returns 0, which
                // NormalizeSector maps to sector 1.
                int currentSector = NormalizeSector(SelectSectorValue(telem.mCurrentSector, scoring.mSector));
                int currentLapMs = TelemetrySnapshot.ToMs(SafeTime(scoring.mTimeIntoLap));
                // mCurSector1 is the current lap's S1 time. Once S1 is done it is the best source
                // for the S1 split.
                int sectorHintMs = TelemetrySnapshot.ToMs(SafeTime(scoring.mCurSector1));
                int currentLapSector2ElapsedMs = 0;
                double currentLapSector2Time = SafeTime(scoring.mCurSector2);
                double currentLapSector1Time = SafeTime(scoring.mCurSector1);
                // S2 for the current lap is taken only when both cumulative times are positive and
                // ordered. For example, 30.0 and 63.4 give 33400 ms.
                if (currentLapSector2Time > 0d && currentLapSector2Time >= currentLapSector1Time && currentLapSector1Time > 0d)
                {
                    currentLapSector2ElapsedMs = TelemetrySnapshot.ToMs(currentLapSector2Time - currentLapSector1Time);
                }

                var liveState = GetOrCreateLiveSectorState(vehicleUid);
                // A sector change needs both the old and new sectors to be known (non-zero). This
                // stops the first sighting of a vehicle from counting as a transition.
                bool lapCompletedNow = lapsCompleted > liveState.LastLapsCompleted;
                bool sectorChanged = currentSector > 0
                    && liveState.LastCurrentSector > 0
                    && currentSector != liveState.LastCurrentSector;

                // On a new lap with all three completed splits valid, the live splits show the lap
                // just finished.
                if (lapCompletedNow && completedS1Ms > 0 && completedS2Ms > 0 && completedS3Ms > 0)
                {
                    liveState.LiveSector1Ms = completedS1Ms;
                    liveState.LiveSector2Ms = completedS2Ms;
                    liveState.LiveSector3Ms = completedS3Ms;
                }

                if (sectorChanged)
                {
                    // Entering S2: the S1 split comes from mCurSector1, or from time into lap if
                    // that is missing. S2 and S3 are cleared because they belong to the new lap.
                    if (liveState.LastCurrentSector == 1 && currentSector == 2)
                    {
                        int s1Ms = sectorHintMs > 0 ? sectorHintMs : currentLapMs;
                        if (s1Ms > 0)
                        {
                            liveState.LiveSector1Ms = s1Ms;
                            liveState.LiveSector2Ms = 0;
                            liveState.LiveSector3Ms = 0;
                        }
                    }
                    else if (liveState.LastCurrentSector == 2 && currentSector == 3)
                    {
                        // Entering S3: S1 is the value kept from earlier, or else the hint. S2
                        // comes from the cumulative difference, or else from time into lap minus
                        // S1. For example, 64000 - 30500 gives 33500 ms.
                        int prevS1Ms = liveState.LiveSector1Ms > 0 ? liveState.LiveSector1Ms : (sectorHintMs > 0 ? sectorHintMs : 0);
                        int s2Ms = 0;
                        if (currentLapSector2ElapsedMs > 0)
                        {
                            s2Ms = currentLapSector2ElapsedMs;
                        }
                        else if (currentLapMs > 0 && prevS1Ms > 0 && currentLapMs > prevS1Ms)
                        {
                            s2Ms = currentLapMs - prevS1Ms;
                        }

                        if (prevS1Ms > 0)
                        {
                            liveState.LiveSector1Ms = prevS1Ms;
                        }
                        if (s2Ms > 0)
                        {
                            liveState.LiveSector2Ms = s2Ms;
                        }
                        liveState.LiveSector3Ms = 0;
                    }
                }

                // A wrap from sector 3 back to 1 is also treated as a lap end, in case the lap
                // counter lags behind. The completed splits replace the live ones only when all
                // three are valid.
                if (lapCompletedNow || (liveState.LastCurrentSector == 3 && currentSector == 1))
                {
                    if (completedS1Ms > 0 && completedS2Ms > 0 && completedS3Ms > 0)
                    {
                        liveState.LiveSector1Ms = completedS1Ms;
                        liveState.LiveSector2Ms = completedS2Ms;
                        liveState.LiveSector3Ms = completedS3Ms;
                    }
                }

                // Stored last, after all comparisons, so the next call compares against this
                // frame.
                liveState.LastLapsCompleted = lapsCompleted;
                liveState.LastCurrentSector = currentSector;
                liveState.LastTimeIntoLapMs = currentLapMs;

                // Many entry fields repeat session-wide values such as temperatures, wetness,
                // cloud, grip and time remaining, so each row carries them. DamageScore adds 1000
                // for a detached car to the summed dent severity.
                result.Add(new RaceLiveEntrySnapshot
                {
                    VehicleUid = vehicleUid,
                    DriverName = driverName,
                    DriverCountryCode = string.Empty,
                    SteamId = scoring.mSteamID > 0 ? scoring.mSteamID.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    TeamName = ResolveTeamName(scoring, telem, carName, carModel),
                    CarDisplayName = ResolveCarDisplayName(scoring, telem),
                    CarName = carName,
                    CarBrand = PayloadHelpers.GetBrand(carName, carModel),
                    CarBrandLogoPath = PayloadHelpers.GetBrandLogoPath(PayloadHelpers.GetBrand(carName, carModel), carName, carModel),
                    CarModel = carModel,
                    CarCategory = carClass,
                    CarNumber = ResolveCarNumber(scoring, telem),
                    Position = System.Math.Max(0, (int)scoring.mPlace),
                    LapsCompleted = lapsCompleted,
                    LapsBehind = 0,
                    LapDistanceFraction = lapPct,
                    SpeedKph = CalcSpeedKph(scoring.mLocalVel),
                    LastLapMs = lastLapMs,
                    BestLapMs = bestLapMs,
                    Sector1Ms = completedS1Ms,
                    Sector2Ms = completedS2Ms,
                    Sector3Ms = completedS3Ms,
                    LiveSector1Ms = liveState.LiveSector1Ms,
                    LiveSector2Ms = liveState.LiveSector2Ms,
                    LiveSector3Ms = liveState.LiveSector3Ms,
                    CurrentLapTimeMs = currentLapMs,
                    CurrentSector = currentSector,
                    GapToLeader = SafeGap(scoring.mTimeBehindLeader),
                    GapToAhead = SafeGap(scoring.mTimeBehindNext),
                    InPits = scoring.mInPits,
                    InGarage = scoring.mInGarageStall,
                    IsOnline = sessionActive,
                    IsPlayer = scoring.mIsPlayer,
                    IsRetired = IsRetired(scoring.mFinishStatus),
                    StatusCode = GetStatusCode(scoringInfo, scoring),
                    PenaltyCode = GetPenaltyCode(scoring),
                    SlotId = scoring.mID,
                    LastImpactMagnitude = SafeFloat(telem.mLastImpactMagnitude, 0, 100000),
                    LastImpactET = SafeTime(telem.mLastImpactET),
                    Detached = telem.mDetached,
                    DentSeveritySum = SumDentSeverity(telem.mDentSeverity),
                    MaxDentSeverity = MaxDentSeverity(telem.mDentSeverity),
                    DamageScore = (telem.mDetached ? 1000 : 0) + SumDentSeverity(telem.mDentSeverity),
                    UnderSafetyCar = IsSafetyCar(scoringInfo),
                    TrackTempC = SafeFloat(scoringInfo.mTrackTemp, -50, 100),
                    AmbientTempC = SafeFloat(scoringInfo.mAmbientTemp, -50, 100),
                    Raining = SafeFloat(scoringInfo.mRaining, 0, 1),
                    AvgPathWetness = SafeFloat(scoringInfo.mAvgPathWetness, 0, 1),
                    MaxPathWetness = SafeFloat(scoringInfo.mMaxPathWetness, 0, 1),
                    RainPercent = System.Math.Round(SafeFloat(scoringInfo.mRaining, 0, 1) * 100.0, 1),
                    AvgPathWetnessPercent = System.Math.Round(SafeFloat(scoringInfo.mAvgPathWetness, 0, 1) * 100.0, 1),
                    MaxPathWetnessPercent = System.Math.Round(SafeFloat(scoringInfo.mMaxPathWetness, 0, 1) * 100.0, 1),
                    CloudPercent = NormalizeCloudCoveragePercent(scoringInfo.mCloudCoverage),
                    TrackGrip = PayloadHelpers.TrackGripLabel(scoringInfo.mTrackGripLevel),
                    FrontTyreCompound = Clean(telem.mFrontTireCompoundName),
                    RearTyreCompound = Clean(telem.mRearTireCompoundName),
                    VirtualEnergyRemaining = SafeFloat(telem.mVirtualEnergy, 0, 100000),
                    FuelLiters = SafeFloat(telem.mFuel, 0, 500),
                    SessionTimeRemaining = SafeFloat(scoringInfo.mSessionTimeRemaining, 0, 999999),
                });
            }

            // Valid positions come first in ascending order, and zero or negative positions go
            // last. Ties are broken by more laps completed, then by driver name ignoring case.
            result.Sort(delegate (RaceLiveEntrySnapshot a, RaceLiveEntrySnapshot b)
            {
                int posCompare = ComparePosition(a.Position, b.Position);
                if (posCompare != 0)
                {
                    return posCompare;
                }

                int lapsCompare = b.LapsCompleted.CompareTo(a.LapsCompleted);
                if (lapsCompare != 0)
                {
                    return lapsCompare;
                }

                return string.Compare(a.DriverName, b.DriverName, StringComparison.OrdinalIgnoreCase);
            });

            return result;
        }

        /// <summary>
        /// Creates and stores an empty state on first use, so a new vehicle starts with zero laps
        /// and unknown sector.
        /// </summary>
        private LiveSectorState GetOrCreateLiveSectorState(string vehicleUid)
        {
            LiveSectorState state;
            if (!_liveSectorStates.TryGetValue(vehicleUid, out state))
            {
                state = new LiveSectorState();
                _liveSectorStates[vehicleUid] = state;
            }

            return state;
        }

        /// <summary>
        /// Blank text, "group", or "group" followed by digits, such as "Group 3" or "group12",
        /// counts as a placeholder and is never used as a display name.
        /// </summary>
        private static bool IsGroupPlaceholder(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            string trimmed = value.Trim();
            if (trimmed.Equals("group", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return Regex.IsMatch(trimmed, @"^group\s*\d+$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The dump is wrapped in begin and end markers so it can be removed later as one block.
        /// </summary>
        private static string BuildFullSharedMemoryDebug(LMUVehicleScoring scoring, LMUVehicleTelemetry telem)
        {
            var sb = new System.Text.StringBuilder(2048);
            sb.Append("DLLDUMP_BEGIN ");
            AppendMappedFields(sb, "SC", scoring);
            sb.Append(' ');
            AppendMappedFields(sb, "TEL", telem);
            sb.Append(" DLLDUMP_END");
            return sb.ToString();
        }

        /// <summary>
        /// Reflects over every instance field, public or not, of the boxed struct. Strings are
        /// cleaned, byte arrays are shown as hex and ASCII, vectors as x,y,z, and primitives
        /// including bool in invariant culture. Fields of any other type, such as enums, nested
        /// structs or non-byte arrays, are skipped, as are fields whose read throws.
        /// </summary>
        private static void AppendMappedFields<T>(System.Text.StringBuilder sb, string prefix, T value)
        {
            var fields = typeof(T).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                object raw;
                try
                {
                    raw = field.GetValue(value);
                }
                catch
                {
                    continue;
                }
                if (raw == null)
                {
                    continue;
                }

                string key = prefix + "." + field.Name;
                var fieldType = field.FieldType;
                if (raw is string)
                {
                    AppendDebugPair(sb, key, Clean((string)raw));
                }
                else if (raw is byte[])
                {
                    var bytes = (byte[])raw;
                    AppendDebugPair(sb, key + "Hex", ToCompactHex(bytes));
                    AppendDebugPair(sb, key + "Ascii", BytesToAscii(bytes));
                }
                else if (raw is LMUVect3)
                {
                    var v = (LMUVect3)raw;
                    AppendDebugPair(sb, key, v.x.ToString("0.###") + "," + v.y.ToString("0.###") + "," + v.z.ToString("0.###"));
                }
                else if (fieldType.IsPrimitive || raw is decimal)
                {
                    AppendDebugPair(sb, key, System.Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Blank values are skipped. Whitespace runs collapse to one space and values are cut at
        /// 120 characters. Apostrophes are swapped for a typographic one so the single-quote
        /// delimiters stay balanced.
        /// </summary>
        private static void AppendDebugPair(System.Text.StringBuilder sb, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            value = Regex.Replace(value.Trim(), @"\s+", " ");
            if (value.Length > 120)
            {
                value = value.Substring(0, 120) + "…";
            }

            sb.Append(key).Append("='").Append(value.Replace("'", "’")).Append("' ");
        }

        /// <summary>
        /// Shows at most the first 32 bytes as uppercase hex, so the result is at most 64
        /// characters.
        /// </summary>
        private static string ToCompactHex(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return string.Empty;
            }
            int take = System.Math.Min(bytes.Length, 32);
            var sb = new System.Text.StringBuilder(take * 2);
            for (int i = 0; i < take; i++)
            {
                sb.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads up to 64 bytes, shows non-printable bytes as '.', then trims leading and trailing
        /// dots, so zero padding at the ends disappears.
        /// </summary>
        private static string BytesToAscii(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return string.Empty;
            }

            var chars = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Take(bytes, 64),
                b => b >= 32 && b <= 126 ? (char)b : '.'));

            return new string(chars).Trim('.').Trim();
        }

        /// <summary>
        /// Only a number written after '#' is accepted. Sources are tried in order: scoring vehicle
        /// name, then telemetry vehicle name, then telemetry model. "Team X #07" gives "7", while
        /// "#1234" gives nothing because a fourth digit blocks the match.
        /// </summary>
        private static string ResolveCarNumber(LMUVehicleScoring scoring, LMUVehicleTelemetry telem)
        {
            string fromScoringName = ExtractCarNumberFromText(Clean(scoring.mVehicleName));
            if (!string.IsNullOrWhiteSpace(fromScoringName))
            {
                return fromScoringName;
            }

            string fromTelemetryName = ExtractCarNumberFromText(Clean(telem.mVehicleName));
            if (!string.IsNullOrWhiteSpace(fromTelemetryName))
            {
                return fromTelemetryName;
            }

            string fromModel = ExtractCarNumberFromText(Clean(telem.mVehicleModel));
            if (!string.IsNullOrWhiteSpace(fromModel))
            {
                return fromModel;
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks at the file name without path and extension. A leading 1–3 digit run followed by a
        /// separator or the end is taken first, so "51_gt3.veh" gives "51". Otherwise it falls back
        /// to the '#' search.
        /// </summary>
        private static string ExtractCarNumberFromVehFile(string value)
        {
            string input = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            string fileName = Path.GetFileNameWithoutExtension(input);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = input;
            }

            // The lookahead requires `_`, `-`, `.`, whitespace or the end of the name after the
            // digits, so a name like "51abc" does not give 51.
            var leadingMatch = Regex.Match(fileName, @"^\s*(\d{1,3})(?:[_\-.\s]|$)");
            if (leadingMatch.Success && IsValidCarNumberCandidate(leadingMatch.Groups[1].Value))
            {
                return NormalizeCarNumber(leadingMatch.Groups[1].Value);
            }

            return ExtractCarNumberFromText(fileName);
        }

        private static string ExtractCarNumberFromText(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Every '#' match is tried in order and the first acceptable candidate wins. A
            // rejected number does not stop the search.
            var hashMatches = Regex.Matches(text, @"#\s*(\d{1,3})(?!\d)");
            foreach (Match match in hashMatches)
            {
                string candidate = match.Groups[1].Value;
                if (IsValidCarNumberCandidate(candidate))
                {
                    return NormalizeCarNumber(candidate);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts integers 0..999, except the values listed in the switch, which are always
        /// rejected.
        /// </summary>
        private static bool IsValidCarNumberCandidate(string value)
        {
            int numeric;
            if (!int.TryParse((value ?? string.Empty).Trim(), out numeric))
            {
                return false;
            }

            if (numeric < 0 || numeric > 999)
            {
                return false;
            }

            switch (numeric)
            {
                case 397:
                case 911:
                case 296:
                case 499:
                case 963:
                case 992:
                case 488:
                case 720:
                case 2026:
                case 2025:
                case 2024:
                case 2023:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Round-trips through int so leading zeros drop: "007" becomes "7".
        /// </summary>
        private static string NormalizeCarNumber(string value)
        {
            int numeric;
            if (int.TryParse((value ?? string.Empty).Trim(), out numeric))
            {
                return numeric.ToString(CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first candidate that is not a placeholder: scoring vehicle name, then
        /// telemetry vehicle name, then pit group, or empty.
        /// </summary>
        private static string ResolveCarDisplayName(LMUVehicleScoring scoring, LMUVehicleTelemetry telem)
        {
            string candidate = Clean(scoring.mVehicleName);
            if (!string.IsNullOrWhiteSpace(candidate) && !IsGroupPlaceholder(candidate))
            {
                return candidate;
            }

            candidate = Clean(telem.mVehicleName);
            if (!string.IsNullOrWhiteSpace(candidate) && !IsGroupPlaceholder(candidate))
            {
                return candidate;
            }

            candidate = Clean(scoring.mPitGroup);
            if (!string.IsNullOrWhiteSpace(candidate) && !IsGroupPlaceholder(candidate))
            {
                return candidate;
            }

            return string.Empty;
        }

        /// <summary>
        /// Picks the first candidate that differs from the car name and is not a placeholder:
        /// display name, then model, then telemetry vehicle name. When the display name equals the
        /// car name, the model is used instead.
        /// </summary>
        private static string ResolveTeamName(LMUVehicleScoring scoring, LMUVehicleTelemetry telem, string carName, string carModel)
        {
            string candidate = ResolveCarDisplayName(scoring, telem);
            if (!string.IsNullOrWhiteSpace(candidate) && !string.Equals(candidate, carName, StringComparison.OrdinalIgnoreCase) && !IsGroupPlaceholder(candidate))
            {
                return candidate;
            }

            if (!string.IsNullOrWhiteSpace(carModel) && !string.Equals(carModel, carName, StringComparison.OrdinalIgnoreCase) && !IsGroupPlaceholder(carModel))
            {
                return carModel;
            }

            string vehicleName = Clean(telem.mVehicleName);
            if (!string.IsNullOrWhiteSpace(vehicleName) && !string.Equals(vehicleName, carName, StringComparison.OrdinalIgnoreCase) && !IsGroupPlaceholder(vehicleName))
            {
                return vehicleName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks in priority order: finish status -4 or lower gives black, then checkered, then
        /// safety car (game phase 6), then green while in realtime. Otherwise it returns empty.
        /// Yellow is never returned here; it appears only as a sector flag.
        /// </summary>
        private static string ResolveFlagState(LMUScoringInfo scoringInfo, LMUVehicleScoring scoring)
        {
            if (scoring.mFinishStatus <= -4)
            {
                return "BLK";
            }

            if (IsSessionCheckered(scoringInfo))
            {
                return "CHK";
            }

            if (IsSafetyCar(scoringInfo))
            {
                return "SC";
            }

            if (scoringInfo.mInRealtime)
            {
                return "GRN";
            }

            return string.Empty;
        }

        /// <summary>
        /// Prints the first three raw sector flag bytes as "a/b/c", or "-/-/-" if fewer than three
        /// are present.
        /// </summary>
        private static string FormatSectorFlags(LMUScoringInfo scoringInfo)
        {
            if (scoringInfo.mSectorFlag == null || scoringInfo.mSectorFlag.Length < 3)
            {
                return "-/-/-";
            }

            return scoringInfo.mSectorFlag[0] + "/" + scoringInfo.mSectorFlag[1] + "/" + scoringInfo.mSectorFlag[2];
        }

        /// <summary>
        /// A global SC, CHK, RED or BLK overrides every sector. Otherwise a raw sector byte of 1 or
        /// 2 means yellow. Anything else, or a missing entry, gives green in realtime and empty
        /// outside it.
        /// </summary>
        private static string ResolveSectorFlag(LMUScoringInfo scoringInfo, int sectorIndex, string globalFlag)
        {
            string normalizedGlobal = (globalFlag ?? string.Empty).Trim().ToUpperInvariant();
            if (normalizedGlobal == "SC") return "SC";
            if (normalizedGlobal == "CHK") return "CHK";
            if (normalizedGlobal == "RED") return "RED";
            if (normalizedGlobal == "BLK") return "BLK";

            if (scoringInfo.mSectorFlag == null || scoringInfo.mSectorFlag.Length <= sectorIndex || sectorIndex < 0)
            {
                return scoringInfo.mInRealtime ? "GRN" : string.Empty;
            }

            byte raw = scoringInfo.mSectorFlag[sectorIndex];
            if (raw == 1 || raw == 2)
            {
                return "YEL";
            }

            return scoringInfo.mInRealtime ? "GRN" : string.Empty;
        }

        /// <summary>
        /// True when any sector byte is 1 or 2; arrays shorter than three count as no yellow.
        /// </summary>
        private static bool HasLocalYellow(LMUScoringInfo scoringInfo)
        {
            if (scoringInfo.mSectorFlag == null || scoringInfo.mSectorFlag.Length < 3)
            {
                return false;
            }

            for (int i = 0; i < scoringInfo.mSectorFlag.Length; i++)
            {
                byte flag = scoringInfo.mSectorFlag[i];
                if (flag == 1 || flag == 2)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks only the sector the given car is in; out-of-range sector indexes count as no
        /// yellow.
        /// </summary>
        private static bool HasYellowInPlayerSector(LMUScoringInfo scoringInfo, LMUVehicleScoring scoring)
        {
            if (scoringInfo.mSectorFlag == null || scoringInfo.mSectorFlag.Length < 3)
            {
                return false;
            }

            int sector = scoring.mSector; // 0=S1, 1=S2, 2=S3
            if (sector < 0 || sector > 2)
            {
                return false;
            }

            byte flag = scoringInfo.mSectorFlag[sector];
            return flag == 1 || flag == 2;
        }

        /// <summary>
        /// The car's own sector is checked first, but since any yellow sector also returns true,
        /// the result is the same as HasLocalYellow whenever the array is long enough.
        /// </summary>
        private static bool HasYellowSectorFlag(LMUScoringInfo scoringInfo, LMUVehicleScoring scoring)
        {
            // Priorität: Player-Sektor zuerst
            if (HasYellowInPlayerSector(scoringInfo, scoring))
                return true;
            // Fallback: irgendein Sektor gelb
            return HasLocalYellow(scoringInfo);
        }

        /// <summary>
        /// Checkered needs all three: not in realtime, at most 0.1 s remaining, and game phase 6 or
        /// higher.
        /// </summary>
        private static bool IsSessionCheckered(LMUScoringInfo scoringInfo)
        {
            return !scoringInfo.mInRealtime && scoringInfo.mSessionTimeRemaining <= 0.1f && !(scoringInfo.mGamePhase < 6);
        }

        /// <summary>
        /// Combines sector yellows with the car's own under-yellow flag.
        /// </summary>
        private static bool IsYellowFlag(LMUScoringInfo scoringInfo, LMUVehicleScoring scoring)
        {
            return HasYellowSectorFlag(scoringInfo, scoring) || scoring.mUnderYellow;
        }

        private static bool IsSafetyCar(LMUScoringInfo scoringInfo)
        {
            return scoringInfo.mGamePhase == 6;
        }

        /// <summary>
        /// Disqualified and retired finish statuses get no penalty code. Otherwise more than one
        /// penalty reads as "SG" and exactly one as "DT".
        /// </summary>
        private static string GetPenaltyCode(LMUVehicleScoring scoring)
        {
            int finishStatus = scoring.mFinishStatus;
            if (finishStatus == 3 || finishStatus <= -4)
            {
                return string.Empty;
            }

            if (finishStatus == 2 || finishStatus < 0)
            {
                return string.Empty;
            }

            if (scoring.mNumPenalties > 1)
            {
                return "SG";
            }

            if (scoring.mNumPenalties > 0)
            {
                return "DT";
            }

            return string.Empty;
        }

        /// <summary>
        /// First match wins: finish status 3 or -4 and below gives DQ, status 2 or other negatives
        /// give DNF, then garage, pits, penalties, safety car, and finally OK.
        /// </summary>
        private static string GetStatusCode(LMUScoringInfo scoringInfo, LMUVehicleScoring scoring)
        {
            int finishStatus = scoring.mFinishStatus;
            int penalties = scoring.mNumPenalties;

            if (finishStatus == 3 || finishStatus <= -4)
            {
                return "DQ";
            }

            if (finishStatus == 2 || finishStatus < 0)
            {
                return "DNF";
            }

            if (scoring.mInGarageStall)
            {
                return "GAR";
            }

            if (scoring.mInPits)
            {
                return "PIT";
            }

            if (penalties > 1)
            {
                return "SG";
            }

            if (penalties > 0)
            {
                return "DT";
            }

            if (IsSafetyCar(scoringInfo))
            {
                return "SC";
            }

            return "OK";
        }

        /// <summary>
        /// A slot counts as occupied if it has a non-zero id or a non-blank driver or vehicle name.
        /// Zero-filled slots are skipped.
        /// </summary>
        private static bool HasScoringEntry(LMUVehicleScoring scoring)
        {
            if (scoring.mID != 0)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(Clean(scoring.mDriverName)))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(Clean(scoring.mVehicleName)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ordering for the entry sort: a position of 0 or less sorts after any valid one, and two
        /// invalid positions compare equal.
        /// </summary>
        private static int ComparePosition(int a, int b)
        {
            if (a <= 0 && b <= 0) return 0;
            if (a <= 0) return 1;
            if (b <= 0) return -1;
            return a.CompareTo(b);
        }

        /// <summary>
        /// Any negative finish status counts as retired, which covers both DQ and DNF codes below
        /// zero.
        /// </summary>
        private static bool IsRetired(sbyte finishStatus)
        {
            return finishStatus < 0;
        }

        /// <summary>
        /// Keeps raw sectors 0..3 and turns anything else into -1, meaning invalid.
        /// </summary>
        private static int SanitizeSector(int sector)
        {
            return sector >= 0 && sector <= 3 ? sector : -1;
        }

        /// <summary>
        /// The telemetry sector wins when valid. 0 is the result only when both are invalid, and
        /// NormalizeSector then reads it as sector 1.
        /// </summary>
        private static int SelectSectorValue(int telemetrySector, int scoringSector)
        {
            int telemetry = SanitizeSector(telemetrySector);
            if (telemetry >= 0)
            {
                return telemetry;
            }

            int scoring = SanitizeSector(scoringSector);
            if (scoring >= 0)
            {
                return scoring;
            }

            return 0;
        }

        /// <summary>
        /// Maps raw 0-based sectors to 1..3; raw 3 also stays 3. Any other value gives 0, meaning
        /// unknown.
        /// </summary>
        private static int NormalizeSector(int rawSector)
        {
            switch (rawSector)
            {
                case 0: return 1;
                case 1: return 2;
                case 2: return 3;
                case 3: return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// Negative, non-finite or huge gaps become 0, the same as "no gap".
        /// </summary>
        private static double SafeGap(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 999999)
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Wetness takes the larger of average and maximum path wetness, and cloud takes the larger
        /// of cloud coverage and dark cloud. rFactor2 data can only raise rain and cloud, never
        /// lower them. For example, LMU rain 10 % with rFactor2 max 40 % gives 40 %.
        /// </summary>
        private static LmuWeatherState ResolveLmuWeather(LMUScoringInfo scoringInfo, Rf2SharedWeatherState rf2Weather = null)
        {
            double rainPercent = System.Math.Round(SafeFloat(scoringInfo.mRaining, 0, 1) * 100.0, 1);
            double avgWetPercent = System.Math.Round(SafeFloat(scoringInfo.mAvgPathWetness, 0, 1) * 100.0, 1);
            double maxWetPercent = System.Math.Round(SafeFloat(scoringInfo.mMaxPathWetness, 0, 1) * 100.0, 1);
            double wetnessPercent = System.Math.Max(avgWetPercent, maxWetPercent);
            double cloudPercent = NormalizeCloudCoveragePercent(scoringInfo.mCloudCoverage);
            double darkCloudPercent = NormalizeCloudCoveragePercent(scoringInfo.mDarkCloud);
            double effectiveCloudPercent = System.Math.Round(System.Math.Max(cloudPercent, darkCloudPercent), 1);

            if (rf2Weather != null && rf2Weather.IsAvailable)
            {
                rainPercent = System.Math.Max(rainPercent, System.Math.Round(System.Math.Max(rf2Weather.RainAvgPercent, rf2Weather.RainMaxPercent), 1));
                effectiveCloudPercent = System.Math.Max(effectiveCloudPercent, System.Math.Round(rf2Weather.CloudPercent, 1));
            }

            string condition = ResolveLmuCondition(rainPercent, wetnessPercent, effectiveCloudPercent);
            return new LmuWeatherState
            {
                Condition = condition,
                Icon = condition,
                RainPercent = rainPercent,
                WetnessPercent = wetnessPercent,
                CloudPercent = effectiveCloudPercent,
            };
        }

        /// <summary>
        /// Slot times come from EstimateWeatherSlotMinutes. Wetness and cloud stay at the current
        /// values in every slot; only rain and temperature change. Without rFactor2 nodes, every
        /// slot gets the current rain.
        /// </summary>
        private static List<WeatherForecastSlotSnapshot> BuildWeatherForecastSlots(LMUScoringInfo scoringInfo, TelemetrySnapshot snapshot, Rf2SharedWeatherState rf2Weather = null)
        {
            LmuWeatherState current = ResolveLmuWeather(scoringInfo, rf2Weather);
            double rainPercent = current.RainPercent;
            double wetnessPercent = current.WetnessPercent;
            double cloudPercent = current.CloudPercent;
            // KelvinToCelsius returns -100 for missing Kelvin, so the -80 test drops that value
            // and falls back to the LMU ambient.
            double ambientTempC = rf2Weather != null && rf2Weather.IsAvailable && rf2Weather.AmbientTempC > -80 ? rf2Weather.AmbientTempC : SafeFloat(scoringInfo.mAmbientTemp, -50, 100);
            int[] slotMinutes = EstimateWeatherSlotMinutes(scoringInfo, rf2Weather);
            var result = new List<WeatherForecastSlotSnapshot>();

            double[] nodes = rf2Weather?.RainNodesPercent ?? System.Array.Empty<double>();
            // With five slots, nodes 4, 0, 2, 6 and 8 are used in that order. Later slots would
            // keep reusing the last index.
            int[] nodeOrder = { 4, 0, 2, 6, 8, 1, 3, 5, 7 };
            for (int i = 0; i < slotMinutes.Length; i++)
            {
                int minutes = slotMinutes[i];
                double slotRain = rainPercent;
                if (nodes.Length > 0)
                {
                    int nodeIdx = nodeOrder[System.Math.Min(i, nodeOrder.Length - 1)];
                    if (nodeIdx >= 0 && nodeIdx < nodes.Length)
                    {
                        double nodeRain = System.Math.Round(nodes[nodeIdx], 1);
                        // The first slot never shows less rain than is falling now; later slots
                        // take the node value alone.
                        slotRain = i == 0 ? System.Math.Max(rainPercent, nodeRain) : nodeRain;
                    }
                }

                double slotWetness = wetnessPercent;
                double slotCloud = cloudPercent;
                string slotWeather = ResolveLmuCondition(slotRain, slotWetness, slotCloud);
                // Temperature falls 0.35 °C per slot, up to index 4. With 25 °C, slot 2 shows 24.3
                // and slot 4 shows 23.6.
                double slotTemp = SanitizeWeatherTempC(System.Math.Round(ambientTempC - (System.Math.Min(i, 4) * 0.35), 1), snapshot.AmbientTempC, 20);
                result.Add(new WeatherForecastSlotSnapshot
                {
                    Index = i,
                    MinutesFromNow = minutes,
                    Label = minutes + "'",
                    TempC = slotTemp,
                    RainPercent = slotRain,
                    WetnessPercent = slotWetness,
                    CloudPercent = slotCloud,
                    WindSpeedKph = snapshot.WindSpeedKph,
                    WindDirectionDeg = snapshot.WindDirectionDeg,
                    Icon = slotWeather,
                    WeatherCondition = slotWeather,
                });
            }

            return result;
        }

        /// <summary>
        /// Values from -50 to 70 pass. Otherwise the first in-range fallback is used, then 20. A
        /// snapshot ambient already zeroed by SafeFloat still passes as 0.
        /// </summary>
        private static double SanitizeWeatherTempC(double value, params double[] fallbacks)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value) && value >= -50 && value <= 70)
            {
                return value;
            }

            for (int i = 0; i < fallbacks.Length; i++)
            {
                double fallback = fallbacks[i];
                if (!double.IsNaN(fallback) && !double.IsInfinity(fallback) && fallback >= -50 && fallback <= 70)
                {
                    return fallback;
                }
            }

            return 20;
        }

        /// <summary>
        /// Returns five minute offsets. If rFactor2 gives a future change time, slot 1 is that
        /// change and the rest follow at 288-minute steps: a change at ET 1800 s with current ET
        /// 600 s gives 0, 20, 308, 596, 884.
        /// </summary>
        private static int[] EstimateWeatherSlotMinutes(LMUScoringInfo scoringInfo, Rf2SharedWeatherState rf2Weather = null)
        {
            double sessionRemaining = SafeFloat(scoringInfo.mSessionTimeRemaining, 0, 24d * 60d * 60d);

            if (rf2Weather != null && rf2Weather.IsAvailable && rf2Weather.EffectiveTimeSeconds > 0)
            {
                double currentEt = SafeFloat(scoringInfo.mCurrentET, 0, 24d * 60d * 60d);
                int firstChangeMinutes = (int)System.Math.Round(System.Math.Max(0, rf2Weather.EffectiveTimeSeconds - currentEt) / 60.0);
                if (firstChangeMinutes > 0)
                {
                    return new[] { 0, firstChangeMinutes, firstChangeMinutes + 288, firstChangeMinutes + 576, firstChangeMinutes + 864 };
                }
            }

            if (sessionRemaining > 0 && sessionRemaining <= 20d * 60d)
            {
                // Remaining time is at most 20 minutes here, so totalMinutes always comes out as
                // 20 and the offsets are 0, 5, 10, 15, 20.
                int totalMinutes = System.Math.Max(20, (int)System.Math.Round(sessionRemaining / 60.0));
                return new[]
                {
                    0,
                    System.Math.Max(1, totalMinutes / 4),
                    System.Math.Max(2, totalMinutes / 2),
                    System.Math.Max(3, (totalMinutes * 3) / 4),
                    totalMinutes,
                };
            }

            // Used when there is no rFactor2 change time and the session is longer than 20 minutes
            // or has no time limit.
            return new[] { 0, 288, 576, 864, 1152 };
        }

        /// <summary>
        /// Checks from heaviest to lightest, and the first match wins. Cloud at 65 % or more picks
        /// the overcast variants. Rain 40 % with cloud 50 % gives "cloudylightrain"; rain 0,
        /// wetness 0 and cloud 70 % gives "mostlycloudy".
        /// </summary>
        private static string ResolveLmuCondition(double rainPercent, double wetPercent, double cloudPercent)
        {
            if (rainPercent >= 80 && cloudPercent >= 65)
            {
                return "overcaststorm";
            }

            if (rainPercent >= 65 || (wetPercent >= 70 && cloudPercent >= 65))
            {
                return "overcastheavyrain";
            }

            if (rainPercent >= 35 || (wetPercent >= 45 && cloudPercent >= 65))
            {
                return cloudPercent >= 65 ? "overcastrain" : "cloudylightrain";
            }

            if (rainPercent >= 12 || wetPercent >= 18)
            {
                return cloudPercent >= 65 ? "overcastlightrain" : "cloudydrizzle";
            }

            if (cloudPercent >= 88)
            {
                return "overcast";
            }

            if (cloudPercent >= 65)
            {
                return "mostlycloudy";
            }

            if (cloudPercent >= 35)
            {
                return "partiallycloudy";
            }

            if (cloudPercent >= 12)
            {
                return "lightclouds";
            }

            return "clear";
        }

        private static bool TryReadRf2SharedWeather(out Rf2SharedWeatherState state, out string diagnostic)
        {
            state = new Rf2SharedWeatherState();
            diagnostic = ":scan_not_started";

            // The 18 candidate names are probed in order. For each name, two structure layouts are
            // tried and then the weather-control reader; the first success wins.
            string[] mapCandidates = System.Linq.Enumerable.ToArray(BuildRf2WeatherMapCandidates());
            var reasons = new List<string>();
            string reason = "missing";

            foreach (string mapName in mapCandidates)
            {
                if (TryReadRf2SharedWeatherMap<RF2WeatherData>(mapName, out state, out reason))
                {
                    diagnostic = ":" + reason;
                    return true;
                }

                if (TryReadRf2SharedWeatherMap<RF2WeatherDataAlt>(mapName, out state, out reason))
                {
                    diagnostic = ":" + reason;
                    return true;
                }

                if (TryReadRf2WeatherControlMap(mapName, out state, out reason))
                {
                    diagnostic = ":" + reason;
                    return true;
                }

                // Only the first 12 failures are listed, which keeps the diagnostic short.
                if (reasons.Count < 12)
                {
                    reasons.Add(ShortWeatherMapName(mapName) + "=" + ShortWeatherReason(reason));
                }
            }

            state = new Rf2SharedWeatherState();
            diagnostic = ":missing_all:" + string.Join("|", reasons);
            return false;
        }

        /// <summary>
        /// Yields every base name without a prefix, then with "Local\\", then with "Global\\".
        /// Names are unique, ignoring case.
        /// </summary>
        private static IEnumerable<string> BuildRf2WeatherMapCandidates()
        {
            string[] bases =
            {
                "$rFactor2SMMP_Weather$",
                "rFactor2SMMP_Weather",
                "$rFactor2SMMP_WeatherControl$",
                "rFactor2SMMP_WeatherControl",
                "$rFactor2SMMP_Extended$",
                "rFactor2SMMP_Extended",
            };

            string[] prefixes = { string.Empty, "Local\\", "Global\\" };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string prefix in prefixes)
            {
                foreach (string baseName in bases)
                {
                    string fullName = prefix + baseName;
                    if (seen.Add(fullName))
                    {
                        yield return fullName;
                    }
                }
            }
        }

        /// <summary>
        /// Shortens the namespace prefixes for the diagnostic, so "Global\\x" becomes "G:x".
        /// </summary>
        private static string ShortWeatherMapName(string mapName)
        {
            return mapName.Replace("Global\\", "G:").Replace("Local\\", "L:");
        }

        /// <summary>
        /// Keeps the part before the first colon, so "missing:Local\\x" becomes "missing".
        /// </summary>
        private static string ShortWeatherReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return "?";
            int colon = reason.IndexOf(':');
            return colon <= 0 ? reason : reason.Substring(0, colon);
        }

        /// <summary>
        /// Only names containing "WeatherControl" are read here. Other names return false at once
        /// with a skip reason, and the generic readers handle them instead.
        /// </summary>
        private static bool TryReadRf2WeatherControlMap(string mapName, out Rf2SharedWeatherState state, out string reason)
        {
            state = new Rf2SharedWeatherState();
            reason = "missing";
            if (!mapName.Contains("WeatherControl", StringComparison.OrdinalIgnoreCase))
            {
                reason = "skip_control:" + mapName;
                return false;
            }

            try
            {
                int byteSize = Marshal.SizeOf(typeof(RF2WeatherControlInfo));
                using (var mmf = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.Read))
                using (var accessor = mmf.CreateViewAccessor(0, byteSize, MemoryMappedFileAccess.Read))
                {
                    byte[] buffer = new byte[byteSize];
                    accessor.ReadArray(0, buffer, 0, buffer.Length);
                    var info = BytesToStructure<RF2WeatherControlInfo>(buffer);
                    return ConvertRf2WeatherInfoToState(info, out state, out reason, "control:" + mapName);
                }
            }
            catch (FileNotFoundException)
            {
                reason = "missing:" + mapName;
                return false;
            }
            catch (Exception ex)
            {
                reason = "err:" + mapName + ":" + ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each node's rain fraction becomes a percentage, and the function also tracks the sum and
        /// maximum. Nodes 0.2 and 0.6 give 20 and 60, with an average of 40 and a maximum of 60. If
        /// every value is empty or missing, the map counts as having no data.
        /// </summary>
        private static bool ConvertRf2WeatherInfoToState(RF2WeatherControlInfo info, out Rf2SharedWeatherState state, out string reason, string prefix)
        {
            state = new Rf2SharedWeatherState();
            double[] nodes = info.mRaining ?? System.Array.Empty<double>();
            double sum = 0;
            double max = 0;
            var nodePercents = new double[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                double raining = System.Math.Round(SafeFloat(nodes[i], 0, 1) * 100.0, 1);
                nodePercents[i] = raining;
                sum += raining;
                if (raining > max)
                {
                    max = raining;
                }
            }

            double cloudPercent = System.Math.Round(SafeFloat(info.mCloudiness, 0, 1) * 100.0, 1);
            double ambientC = KelvinToCelsius(info.mAmbientTempK);
            double windKph = NormalizeWindSpeedKph(System.Math.Max(0, info.mWindMaxSpeed));
            double effectiveTimeSeconds = SafeFloat(info.mET, 0, 24d * 60d * 60d);

            // -80 catches the -100 that KelvinToCelsius returns for a missing temperature.
            if (cloudPercent <= 0 && max <= 0 && ambientC <= -80 && windKph <= 0 && effectiveTimeSeconds <= 0)
            {
                reason = "no_data:" + prefix;
                return false;
            }

            state.IsAvailable = true;
            state.EffectiveTimeSeconds = effectiveTimeSeconds;
            state.CloudPercent = cloudPercent;
            state.AmbientTempC = ambientC;
            state.WindSpeedKph = windKph;
            state.RainNodesPercent = nodePercents;
            state.RainAvgPercent = nodePercents.Length > 0 ? System.Math.Round(sum / nodePercents.Length, 1) : 0;
            state.RainMaxPercent = max;
            reason = prefix + ":nodes=" + nodePercents.Length + ":max=" + max.ToString("F1") + ":cloud=" + cloudPercent.ToString("F1");
            return true;
        }

        /// <summary>
        /// Returns -100 for a zero, negative or non-finite Kelvin value; callers test against -80
        /// to spot it.
        /// </summary>
        private static double KelvinToCelsius(double kelvin)
        {
            if (double.IsNaN(kelvin) || double.IsInfinity(kelvin) || kelvin <= 0)
            {
                return -100d;
            }

            return System.Math.Round(kelvin - 273.15, 1);
        }

        /// <summary>
        /// Components beyond ±120 or non-finite ones become 0; others are rounded to three
        /// decimals.
        /// </summary>
        private static double SafeWindComponent(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }

            if (System.Math.Abs(value) > 120)
            {
                return 0;
            }

            return System.Math.Round(value, 3);
        }

        /// <summary>
        /// Values up to 50 are read as m/s and multiplied by 3.6, so 10 gives 36 kph. Larger values
        /// are taken as kph as they stand, and results above 350 give 0.
        /// </summary>
        private static double NormalizeWindSpeedKph(double rawSpeed)
        {
            if (double.IsNaN(rawSpeed) || double.IsInfinity(rawSpeed) || rawSpeed <= 0)
            {
                return 0;
            }

            double kph = rawSpeed <= 50 ? rawSpeed * 3.6 : rawSpeed;
            return IsReasonableWindKph(kph) ? System.Math.Round(kph, 1) : 0;
        }

        private static bool IsReasonableWindKph(double kph)
        {
            return !double.IsNaN(kph) && !double.IsInfinity(kph) && kph >= 0 && kph <= 350;
        }

        /// <summary>
        /// Takes the horizontal magnitude of the wind components and sends it through the same unit
        /// rule.
        /// </summary>
        private static double WindSpeedKph(double x, double z)
        {
            return NormalizeWindSpeedKph(System.Math.Sqrt((x * x) + (z * z)));
        }

        /// <summary>
        /// Gives degrees clockwise from +z, in the 0..360 range. x=0, z=5 gives 0; x=5, z=0 gives
        /// 90; x=-5, z=0 gives 270. Near-zero wind gives 0.
        /// </summary>
        private static double WindDirectionDeg(double x, double z)
        {
            if (System.Math.Abs(x) < 0.0001 && System.Math.Abs(z) < 0.0001)
            {
                return 0;
            }

            double deg = System.Math.Atan2(x, z) * 180.0 / System.Math.PI;
            if (deg < 0) deg += 360.0;
            return System.Math.Round(deg, 0);
        }

        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
            if (value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }

        /// <summary>
        /// Builds the uid as driver slug, car slug and scoring id joined by underscores. The slot
        /// index is used only when the id is negative.
        /// </summary>
        private static string BuildVehicleUid(string driverName, string carName, int scoringId, int index)
        {
            string driverSlug = PayloadHelpers.Slugify(driverName);
            string carSlug = PayloadHelpers.Slugify(carName);
            if (scoringId >= 0)
            {
                return driverSlug + "_" + carSlug + "_" + scoringId;
            }

            return driverSlug + "_" + carSlug + "_" + index;
        }

        /// <summary>
        /// Tries three rules in order. First, the telemetry player index, if that slot has an id or
        /// a driver name. Second, the first slot flagged as player, or with mControl equal to 0 and
        /// occupied. Third, a case-insensitive driver name match, where a non-blank hint takes
        /// priority over the session's player name. Returns -1 if none match.
        /// </summary>
        private static int ResolvePlayerIndex(LMUObjectOut data, string driverNameHint, out string reason)
        {
            if (data.telemetry.playerHasVehicle)
            {
                int idx = data.telemetry.playerVehicleIdx;
                if (idx >= 0 && idx < 104)
                {
                    var scoring = data.scoring.vehScoringInfo[idx];
                    if (scoring.mID != 0 || !string.IsNullOrWhiteSpace(Clean(scoring.mDriverName)))
                    {
                        reason = "playerVehicleIdx";
                        return idx;
                    }
                }
            }

            for (int i = 0; i < 104; i++)
            {
                var scoring = data.scoring.vehScoringInfo[i];
                if (scoring.mIsPlayer || (scoring.mControl == 0 && HasScoringEntry(scoring)))
                {
                    reason = scoring.mIsPlayer ? "mIsPlayer" : "mControl";
                    return i;
                }
            }

            string playerName = Clean(data.scoring.scoringInfo.mPlayerName);
            if (!string.IsNullOrWhiteSpace(driverNameHint))
            {
                playerName = driverNameHint.Trim();
            }

            if (!string.IsNullOrWhiteSpace(playerName))
            {
                for (int i = 0; i < 104; i++)
                {
                    string name = Clean(data.scoring.vehScoringInfo[i].mDriverName);
                    if (string.Equals(name, playerName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "driver_name";
                        return i;
                    }
                }
            }

            reason = "none";
            return -1;
        }

        /// <summary>
        /// When the id is non-zero, returns the first telemetry slot with that id. Otherwise it
        /// uses the same index. An out-of-range index gives a default struct, with zero numbers and
        /// null arrays and strings.
        /// </summary>
        private static LMUVehicleTelemetry FindTelemetry(LMUObjectOut data, int scoringId, int fallbackIndex)
        {
            if (scoringId != 0)
            {
                for (int i = 0; i < 104; i++)
                {
                    if (data.telemetry.telemInfo[i].mID == scoringId)
                    {
                        return data.telemetry.telemInfo[i];
                    }
                }
            }

            if (fallbackIndex >= 0 && fallbackIndex < 104)
            {
                return data.telemetry.telemInfo[fallbackIndex];
            }

            return default(LMUVehicleTelemetry);
        }

        /// <summary>
        /// Fewer than four wheels leaves all wheel snapshots and caches untouched for this frame.
        /// </summary>
        private void PopulateWheelTelemetry(LMUVehicleTelemetry telem, TelemetrySnapshot snapshot)
        {
            if (telem.mWheels == null || telem.mWheels.Length < 4)
            {
                return;
            }

            // Ordine wheels LMU: [0]=FL, [1]=FR, [2]=RL, [3]=RR
            FillWheel(telem.mWheels[0], snapshot.WheelFrontLeft, _lastWheelFrontLeft);
            FillWheel(telem.mWheels[1], snapshot.WheelFrontRight, _lastWheelFrontRight);
            FillWheel(telem.mWheels[2], snapshot.WheelRearLeft, _lastWheelRearLeft);
            FillWheel(telem.mWheels[3], snapshot.WheelRearRight, _lastWheelRearRight);
        }

        /// <summary>
        /// Brake and tyre temperatures fall back to the cached last valid reading when the current
        /// one is 0. All other wheel fields come straight from this frame. If the temperature array
        /// is missing or short, the three tread temperatures come only from the cache.
        /// </summary>
        private static void FillWheel(LMUWheel src, WheelTelemetrySnapshot dst, WheelTelemetrySnapshot cache)
        {
            // Cache currents before overwriting for keep-last logic.
            dst.BrakeTempC        = KeepLastValid(NormalizeBrakeTempC(src.mBrakeTemp), cache.LastValidBrakeTempC,
                                                  out var bt);          cache.LastValidBrakeTempC        = bt;
            dst.BrakePressure     = SafeFloat(src.mBrakePressure, 0, 100000);
            dst.TirePressureKpa   = SafeFloat(src.mPressure, 0, 1000);
            dst.TireWear          = SafeFloat(src.mWear, 0, 1);
            dst.RideHeightM       = SafeFloat(src.mRideHeight, -1, 2);
            dst.SuspensionDeflectionM = SafeFloat(src.mSuspensionDeflection, -2, 2);
            dst.SuspensionForceN  = SafeFloat(src.mSuspForce, -1e6, 1e6);
            dst.TireLoadN         = SafeFloat(src.mTireLoad, -1e6, 1e6);
            dst.LateralForceN     = SafeFloat(src.mLateralForce, -1e6, 1e6);
            dst.LongitudinalForceN= SafeFloat(src.mLongitudinalForce, -1e6, 1e6);
            dst.CamberRad         = SafeFloat(src.mCamber, -10, 10);
            dst.Flat              = src.mFlat;
            dst.Detached          = src.mDetached;

            if (src.mTemperature != null && src.mTemperature.Length >= 3)
            {
                dst.TempLeftC   = KeepLastValid(NormalizeTyreTempC(src.mTemperature[0]), cache.LastValidTempLeftC,   out var tl);   cache.LastValidTempLeftC   = tl;
                dst.TempCenterC = KeepLastValid(NormalizeTyreTempC(src.mTemperature[1]), cache.LastValidTempCenterC, out var tc);   cache.LastValidTempCenterC = tc;
                dst.TempRightC  = KeepLastValid(NormalizeTyreTempC(src.mTemperature[2]), cache.LastValidTempRightC,  out var tr);   cache.LastValidTempRightC  = tr;
            }
            else
            {
                dst.TempLeftC   = cache.LastValidTempLeftC;
                dst.TempCenterC = cache.LastValidTempCenterC;
                dst.TempRightC  = cache.LastValidTempRightC;
            }

            dst.CarcassTempC = KeepLastValid(NormalizeTyreTempC(src.mTireCarcassTemperature), cache.LastValidCarcassTempC, out var ct);
            cache.LastValidCarcassTempC = ct;
        }

        /// <summary>
        /// A positive value is returned and becomes the new last value. Otherwise the previous
        /// positive value is kept, so a reading of 0 after 85 returns 85.
        /// </summary>
        private static double KeepLastValid(double value, double lastValue, out double nextLastValue)
        {
            if (value > 0d)
            {
                nextLastValue = value;
                return value;
            }

            nextLastValue = lastValue;
            return lastValue > 0d ? lastValue : 0d;
        }

        /// <summary>
        /// Readings above 180 are treated as Kelvin. 358.15 becomes 85, while 90 stays 90. Results
        /// outside -20..180 give 0, which callers treat as invalid.
        /// </summary>
        private static double NormalizeTyreTempC(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
            {
                return 0d;
            }

            double normalized = value > 180d ? value - 273.15d : value;
            return normalized >= -20d && normalized <= 180d ? normalized : 0d;
        }

        /// <summary>
        /// Readings from 250 to 2000 are treated as Kelvin, so 773.15 becomes 500. Readings below
        /// 250 stay as they are, and results outside -50..1800 give 0.
        /// </summary>
        private static double NormalizeBrakeTempC(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
            {
                return 0d;
            }

            double normalized = value;
            if (normalized >= 250d && normalized <= 2000d)
            {
                normalized -= 273.15d;
            }

            return normalized >= -50d && normalized <= 1800d ? normalized : 0d;
        }

        private static double SafeWorldCoord(double v)
        {
            return SafeFloat(v, -1e6, 1e6);
        }

        private static double CalcSpeedKph(LMUVehicleTelemetry telem)
        {
            return CalcSpeedKph(telem.mLocalVel);
        }

        /// <summary>
        /// Magnitude of the local velocity in m/s times 3.6. 10 m/s gives 36 kph; results above 500
        /// become 0.
        /// </summary>
        private static double CalcSpeedKph(LMUVect3 localVel)
        {
            double x = localVel.x;
            double y = localVel.y;
            double z = localVel.z;
            double ms = System.Math.Sqrt(x * x + y * y + z * z);
            return SafeFloat(ms * 3.6, 0, 500);
        }

        /// <summary>
        /// Blank input gives an empty string and never reaches the sanitizer.
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            return TextSanitizer.CleanDisplayText(value);
        }

        /// <summary>
        /// Returns the first non-blank argument, or an empty string.
        /// </summary>
        private static string Prefer(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return "";
        }

        /// <summary>
        /// Turns any of three scales into a percentage: 0..1 is multiplied by 100, values above 1
        /// up to 10 by 10, and larger values are kept. 0.4 gives 40, 7 gives 70, 55 stays 55.
        /// Values outside 0..100 become 0 first.
        /// </summary>
        private static double NormalizeCloudCoveragePercent(double rawValue)
        {
            double normalized = SafeFloat(rawValue, 0, 100);
            if (normalized > 1 && normalized <= 10)
            {
                return System.Math.Round(normalized * 10.0, 1);
            }

            if (normalized >= 0 && normalized <= 1)
            {
                return System.Math.Round(normalized * 100.0, 1);
            }

            return System.Math.Round(normalized, 1);
        }

        /// <summary>
        /// Times must be in the range (0, 10000] seconds; anything else, including 0, means
        /// missing.
        /// </summary>
        private static double SafeTime(double v)
        {
            return double.IsNaN(v) || double.IsInfinity(v) || v <= 0 || v > 10000 ? 0 : v;
        }

        // LMU sector times: mLastSector1 = cumulativo S1, mLastSector2 = cumulativo S1+S2
        // S2 = cumulativo_S2 - cumulativo_S1
        private static double SafeSector2(double s1, double cumS2)
        {
            s1 = SafeTime(s1);
            cumS2 = SafeTime(cumS2);
            // Returns 0 when either input is missing or the cumulative time is below S1.
            if (s1 <= 0 || cumS2 <= 0 || cumS2 < s1) return 0;
            return cumS2 - s1;
        }

        // S3 = lapTime - cumulativo_S2
        private static double SafeSector3(double lap, double cumS2)
        {
            lap = SafeTime(lap);
            cumS2 = SafeTime(cumS2);
            // Returns 0 when either input is missing or the lap time is shorter than the
            // cumulative S2.
            if (lap <= 0 || cumS2 <= 0 || lap < cumS2) return 0;
            return lap - cumS2;
        }

        /// <summary>
        /// Sums all dent bytes into an int, so a large array cannot overflow a byte.
        /// </summary>
        private static int SumDentSeverity(byte[] values)
        {
            if (values == null || values.Length == 0)
            {
                return 0;
            }

            int sum = 0;
            for (int i = 0; i < values.Length; i++)
            {
                sum += values[i];
            }

            return sum;
        }

        private static int MaxDentSeverity(byte[] values)
        {
            if (values == null || values.Length == 0)
            {
                return 0;
            }

            int max = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] > max)
                {
                    max = values[i];
                }
            }

            return max;
        }

        /// <summary>
        /// Out-of-range values are replaced by 0, not clamped: fuel of 600 against a 500 limit
        /// reads as 0.
        /// </summary>
        private static double SafeFloat(double value, double min, double max)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max ? 0 : value;
        }

        /// <summary>
        /// Session codes 1–4 map to practice, 5–8 to qualifying, 9 and above to race. Anything
        /// else, including 0, falls back to practice.
        /// </summary>
        private static string MapSession(int session)
        {
            if (session >= 1 && session <= 4) return "p";
            if (session >= 5 && session <= 8) return "q";
            if (session >= 9) return "r";
            return "p";
        }

        /// <summary>
        /// Copies the bytes to unmanaged memory, marshals the struct from there, and frees the
        /// memory in finally even if marshalling throws.
        /// </summary>
        private static T BytesToStructure<T>(byte[] bytes) where T : struct
        {
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
