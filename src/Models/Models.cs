/*
 * Plain data carriers passed between the telemetry, race-live, upload, race-control and update
 * parts of the bridge. TelemetrySnapshot holds one reading of the player's car, session and
 * weather. It also holds the per-car RaceLiveEntrySnapshot list, per-wheel WheelTelemetrySnapshot
 * objects, forecast slots and the text status of each outgoing link. Its timing values are stored
 * in seconds; the millisecond and percent views are computed on every read, so they cannot drift
 * from the stored value. The remaining classes hold upload progress, a race-control message, and
 * an update package description with simple validity and kind checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalvaVik.Models;

/// <summary>
/// Mutable snapshot with no locking; readers see whatever was last assigned. Computed properties
/// recompute from the stored seconds and fractions on each get.
/// </summary>
public class TelemetrySnapshot
{
    public bool RaceAllowedToStart { get; set; } public bool RaceFinished { get; set; } public int StartLightFrame { get; set; } public int NumRedLights { get; set; }
    public double Rf2TrackLengthMeters { get; set; }
    public string SourceName { get; set; } = "lmu_shared_memory";
    public string TrackName { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string VehicleName { get; set; } = "";
    public string VehicleModel { get; set; } = "";
    public string VehicleClass { get; set; } = "";
    public int LapNumber { get; set; }
    public int Position { get; set; }
    public int Gear { get; set; }
    public int CurrentSector { get; set; }
    public int PitState { get; set; }
    public string SessionMode { get; set; } = "p"; // r/p/q
    public string SessionName { get; set; } = "Practice"; public string FlagState { get; set; } = ""; public string RestGamePhase { get; set; } = ""; public int Qualification { get; set; }
    public int AttackMode { get; set; }
    public int MaxPlayers { get; set; }
    public int YellowFlagState { get; set; }
    public int TrackGripLevel { get; set; }
    public int CloudCoverage { get; set; }
    public bool ValidLap { get; set; }
    public bool LapInvalidated { get; set; }
    public bool InPits { get; set; }
    public bool InGarageStall { get; set; }
    public bool UnderYellow { get; set; }
    public bool HasTelemetry { get; set; }
    public bool InRealtime { get; set; }
    public string Sector1Flag { get; set; } = ""; public string Sector2Flag { get; set; } = ""; public string Sector3Flag { get; set; } = "";
    public string Game { get; set; } = "lmu";
    /// <summary>
    /// Starts at -1, the same default as RaceLiveEntrySnapshot.SlotId, rather than 0.
    /// </summary>
    public int Rf2OverlayFocusSlotId { get; set; } = -1;
    public string GameBuild { get; set; } = "";
    public string GameBuildSource { get; set; } = "";
    public int GamePhase { get; set; } = -1;
    public string TeamName { get; set; } = "";
    public string CarDisplayName { get; set; } = "";
    public string CarNumber { get; set; } = "";
    public string WeatherIcon { get; set; } = "clear";
    public string WeatherCondition { get; set; } = "clear";
    /// <summary>
    /// The four wheels and the forecast list start as empty objects, so a fresh snapshot can be
    /// read without null checks; the setters still accept null.
    /// </summary>
    public WheelTelemetrySnapshot WheelFrontLeft { get; set; } = new WheelTelemetrySnapshot();
    public WheelTelemetrySnapshot WheelFrontRight { get; set; } = new WheelTelemetrySnapshot();
    public WheelTelemetrySnapshot WheelRearLeft { get; set; } = new WheelTelemetrySnapshot();
    public WheelTelemetrySnapshot WheelRearRight { get; set; } = new WheelTelemetrySnapshot();
    
    public List<WeatherForecastSlotSnapshot> WeatherForecastSlots { get; set; } = new List<WeatherForecastSlotSnapshot>();
    public string ServerName { get; set; } = "";
    public string NetworkMode { get; set; } = "unknown"; // local, online, unknown
    public string FrontTireCompoundName { get; set; } = ""; public string RearTireCompoundName { get; set; } = "";
    public string TelemetrySessionUid { get; set; } = string.Empty;
    /// <summary>
    /// Each link has a state and a last-message pair that start as fixed placeholder text until
    /// something writes to them.
    /// </summary>
    public string SiteLinkState { get; set; } = "En attente"; public string LastUploadMessage { get; set; } = "Aucun envoi";
    public string RaceLiveLinkState { get; set; } = "En attente"; public string LastRaceLiveMessage { get; set; } = "Aucun envoi";
    public string TelemetryLinkState { get; set; } = "En attente"; public string LastTelemetryMessage { get; set; } = "Aucun envoi"; public string StreamAutoStatus { get; set; } = "Désactivé"; public string StreamAutoGarage { get; set; } = "Non"; public string StreamAutoTarget { get; set; } = "-"; public string StreamAutoLastResult { get; set; } = "-"; public int StreamAutoAppliedCamera { get; set; } = 4; public string StreamAutoCameraLabel { get; set; } = "-"; public string StreamAutoDecisionId { get; set; } = "-"; public string StreamAutoFeature { get; set; } = "-"; public string StreamAutoEventType { get; set; } = "-"; public string StreamAutoBattleStrength { get; set; } = "-"; public string StreamAutoOnboardStatus { get; set; } = "-"; public string StreamAutoReplayStatus { get; set; } = "-"; public string StreamAutoExecutionPolicy { get; set; } = "-";
    public double BestLapSeconds { get; set; }
    public double LastLapSeconds { get; set; }
    /// <summary>
    /// Derived on each read through ToMs: a best lap of 92.3456 s gives 92346 ms, and an unset 0
    /// gives 0.
    /// </summary>
    public int BestLapMs => ToMs(BestLapSeconds);
    public int LapTimeMs => ToMs(LastLapSeconds);
    public double Sector1Seconds { get; set; }
    public double Sector2Seconds { get; set; }
    public double Sector3Seconds { get; set; }
    public int Sector1Ms => ToMs(Sector1Seconds);
    public int Sector2Ms => ToMs(Sector2Seconds);
    public int Sector3Ms => ToMs(Sector3Seconds);
    public double LiveSector1Seconds { get; set; }
    public double LiveSector2Seconds { get; set; }
    public double LiveSector3Seconds { get; set; }
    public int LiveSector1Ms => ToMs(LiveSector1Seconds);
    public int LiveSector2Ms => ToMs(LiveSector2Seconds);
    public int LiveSector3Ms => ToMs(LiveSector3Seconds);
    public double FuelLiters { get; set; }
    public double FuelCapacityLiters { get; set; }
    public double FuelFraction { get; set; }
    public double SpeedKph { get; set; }
    public double ElapsedTimeSeconds { get; set; }
    public double PosX { get; set; }
    public double PosY { get; set; }
    public double PosZ { get; set; }
    public double RotX { get; set; }
    public double RotY { get; set; }
    public double RotZ { get; set; }
    public double GForce { get; set; }
    public double AccelX { get; set; }
    public double AccelY { get; set; }
    public double AccelZ { get; set; }
    public bool HeadlightsOn { get; set; }
    public double EngineRpm { get; set; }
    public double EngineMaxRpm { get; set; }
    public double EngineWaterTempC { get; set; }
    public double EngineOilTempC { get; set; }
    public double Throttle { get; set; }
    public double Brake { get; set; }
    public double Steering { get; set; }
    public double Clutch { get; set; }
    public bool AbsActive { get; set; }
    public bool TcActive { get; set; }
    public bool SpeedLimiterActive { get; set; }
    public bool SpeedLimiterAvailable { get; set; }
    public bool DrsActive { get; set; }
    // Battery / hybrid
    public double BatteryChargeFraction { get; set; }
    public double StateOfCharge { get; set; }
    public double VirtualEnergy { get; set; }
    public double Regen { get; set; }
    // Timing
    public double EstimatedLapTimeSeconds { get; set; }
    public double TimeIntoLapSeconds { get; set; }
    public int CurrentLapElapsedMs { get; set; }
    public int EstimatedLapTimeMs => ToMs(EstimatedLapTimeSeconds);
    public int TimeIntoLapMs => ToMs(TimeIntoLapSeconds);
    public double LapPct { get; set; }
    public int LiveDeltaMs { get; set; }
    public double TimeGapCarAhead { get; set; }
    public double TimeGapCarBehind { get; set; }
    public double TimeGapPlaceAhead { get; set; }
    public double TimeGapPlaceBehind { get; set; }
    /// <summary>
    /// True once the last lap rounds to at least 1 ms; 0, negative, NaN and 0.0004 s all give
    /// false.
    /// </summary>
    public bool ShowLapTimes => LapTimeMs > 0;
    public bool ShowBestLap => BestLapMs > 0;
    // Weather
    public double AmbientTempC { get; set; }
    public double TrackTempC { get; set; }
    public double Raining { get; set; }
    public double AvgPathWetness { get; set; }
    public double MaxPathWetness { get; set; }
    /// <summary>
    /// Fractions are scaled by 100 and rounded with Math.Round's default round-half-to-even: 0.456
    /// gives 46, and 0.125 gives 12, not 13.
    /// </summary>
    public int RainPercent => (int)System.Math.Round(Raining * 100.0);
    public int AvgPathWetnessPercent => (int)System.Math.Round(AvgPathWetness * 100.0);
    public int MaxPathWetnessPercent => (int)System.Math.Round(MaxPathWetness * 100.0);
    public double WindX { get; set; }
    public double WindZ { get; set; }
    public double WindSpeedKph { get; set; }
    public double WindDirectionDeg { get; set; }
    public double TimeOfDay { get; set; }
    public double SessionTimeRemaining { get; set; }
    /// <summary>
    /// Reports the status of the first entry flagged IsPlayer. A null list, no player entry or a
    /// null StatusCode each give an empty string.
    /// </summary>
    public string PlayerStatus {
        get {
            var player = RaceLiveEntries?.Find(x => x.IsPlayer);
            return player == null ? string.Empty : (player.StatusCode ?? string.Empty);
        }
    }
    public List<RaceLiveEntrySnapshot> RaceLiveEntries { get; set; } = new List<RaceLiveEntrySnapshot>();
    public bool StreamAutoReplayActive { get; set; }
    public bool IncludeTrackMapPositions { get; set; } = true;
    /// <summary>
    /// Converts seconds to whole milliseconds, treating zero, negative, NaN and infinite input as
    /// 0, so 1.2345 becomes 1235 (rounded half to even at exact halves). A value above about
    /// 2,147,483 s overflows the int cast.
    /// </summary>
    public static int ToMs(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            return 0;
        return (int)System.Math.Round(seconds * 1000.0);
    }
}

/// <summary>
/// One car in the live race list. Unlike TelemetrySnapshot, its lap and sector times are stored
/// directly as integer milliseconds. Its percent fields are independent stored doubles, not
/// computed from Raining or the wetness fractions.
/// </summary>
public sealed class RaceLiveEntrySnapshot
{
    public string VehicleUid { get; set; } = "";
    public int Position { get; set; }
    public int LapsCompleted { get; set; }
    public int LapsBehind { get; set; }
    public double Rf2RawLapDistanceMeters { get; set; }
    public double LapDistanceFraction { get; set; }
    public double SpeedKph { get; set; }
    public int LastLapMs { get; set; }
    public int BestLapMs { get; set; }
    public int Sector1Ms { get; set; }
    public int Sector2Ms { get; set; }
    public int Sector3Ms { get; set; }
    public string DriverName { get; set; } = "";
    public string DriverCountryCode { get; set; } = "";
    public string DriverSkill { get; set; } = "";
    public string DriverPhotoUrl { get; set; } = "";
    public string SteamId { get; set; } = "";
    public string TeamName { get; set; } = "";
    public string CarDisplayName { get; set; } = "";
    public string CarName { get; set; } = "";
    public string CarBrand { get; set; } = "";
    public string CarModel { get; set; } = "";
    public string CarCategory { get; set; } = "";
    public string CarNumber { get; set; } = "";
    /// <summary>
    /// BrandLogoPath is an alias for CarBrandLogoPath; only the alias setter turns null into an
    /// empty string.
    /// </summary>
    public string CarBrandLogoPath { get; set; } = ""; public string BrandLogoPath { get => CarBrandLogoPath; set => CarBrandLogoPath = value ?? ""; }
    public string GapDisplay { get; set; } = "";
    public string TyreCompound { get; set; } = "";
    public string StatusCode { get; set; } = "";
    public string PenaltyCode { get; set; } = "";
    /// <summary>
    /// Defaults to -1 instead of 0, matching Rf2OverlayFocusSlotId on the snapshot.
    /// </summary>
    public int SlotId { get; set; } = -1;
    public string FinishStatus { get; set; } = "";
    public string PitState { get; set; } = "";
    public string TrackGrip { get; set; } = "";
    public string WeatherIcon { get; set; } = "clear";
    public string WeatherCondition { get; set; } = "clear";
    public string FrontTyreCompound { get; set; } = "";
    public string RearTyreCompound { get; set; } = "";
    public int CurrentSector { get; set; }
    public int LiveSector1Ms { get; set; }
    public int LiveSector2Ms { get; set; }
    public int LiveSector3Ms { get; set; }
    public int CurrentLapTimeMs { get; set; }
    public double GapToLeader { get; set; }
    public double GapToAhead { get; set; }
    public double GapToClassLeader { get; set; }
    public int LapsBehindClassLeader { get; set; }
    public bool InPits { get; set; }
    public bool InGarage { get; set; }
    public bool IsOnline { get; set; }
    public bool IsPlayer { get; set; }
    public bool IsRetired { get; set; }
    public bool ServerScored { get; set; }
    public int QualificationPosition { get; set; }
    // Client-side LMU contact diagnostics (read-only shared-memory telemetry).
    public double LastImpactMagnitude { get; set; }
    public double LastImpactET { get; set; }
    public bool Detached { get; set; }
    public int DentSeveritySum { get; set; }
    public int MaxDentSeverity { get; set; }
    public int DamageScore { get; set; }
    public bool UnderSafetyCar { get; set; }
    public double TrackTempC { get; set; }
    public double AmbientTempC { get; set; }
    public double Raining { get; set; }
    public double AvgPathWetness { get; set; }
    public double MaxPathWetness { get; set; }
    public double SessionTimeRemaining { get; set; }
    public double RainPercent { get; set; }
    public double AvgPathWetnessPercent { get; set; }
    public double MaxPathWetnessPercent { get; set; }
    public double CloudPercent { get; set; }
    public double WindSpeedKph { get; set; }
    public double WindDirectionDeg { get; set; }
    public double WindX { get; set; }
    public double WindZ { get; set; }
    public double VirtualEnergyRemaining { get; set; }
    public double FuelLiters { get; set; }
    public double FuelFraction { get; set; }
}

/// <summary>
/// One forecast step; Label defaults to "0'" and Icon and condition to "clear", the same defaults
/// the snapshot uses for current weather.
/// </summary>
public sealed class WeatherForecastSlotSnapshot
{
    public int Index { get; set; }
    public string Label { get; set; } = "0'";
    public double MinutesFromNow { get; set; }
    public string Icon { get; set; } = "clear";
    public string WeatherCondition { get; set; } = "clear";
    public double TempC { get; set; }
    public double RainPercent { get; set; }
    public double WetnessPercent { get; set; }
    public double CloudPercent { get; set; }
    public double WindSpeedKph { get; set; }
    public double WindDirectionDeg { get; set; }
}

/// <summary>
/// Per-wheel reading. Each live brake and tyre temperature has a LastValid companion, and nothing
/// in this class copies between them; whoever fills the object sets both.
/// </summary>
public class WheelTelemetrySnapshot
{
    public double BrakeTempC { get; set; }
    public double TirePressureKpa { get; set; }
    public double TireWear { get; set; }
    public double TempLeftC { get; set; }
    public double TempCenterC { get; set; }
    public double TempRightC { get; set; }
    public double CarcassTempC { get; set; }
    public double BrakePressure { get; set; }
    public double RideHeightM { get; set; }
    public double SuspensionDeflectionM { get; set; }
    public double SuspensionForceN { get; set; }
    public double TireLoadN { get; set; }
    public double LateralForceN { get; set; }
    public double LongitudinalForceN { get; set; }
    public double CamberRad { get; set; }
    public bool Flat { get; set; }
    public bool Detached { get; set; }
    public double LastValidBrakeTempC { get; set; }
    public double LastValidTempLeftC { get; set; }
    public double LastValidTempCenterC { get; set; }
    public double LastValidTempRightC { get; set; }
    public double LastValidCarcassTempC { get; set; }
}
/// <summary>
/// Remembers the last lap that was uploaded, with its track, driver and outcome. LastUploadMessage
/// starts with the same placeholder as the snapshot's upload message.
/// </summary>
public class UploadState
{
    public int LastUploadedLapMs { get; set; }
    public int LastUploadedLapNumber { get; set; }
    public string LastTrackName { get; set; } = ""; public string LastDriverName { get; set; } = "";
    public bool LastUploadOk { get; set; } public string LastUploadMessage { get; set; } = "Aucun envoi";
}

/// <summary>
/// Race-control message defaults: shown to "all" at "info" priority for 8 seconds when the payload
/// leaves them out.
/// </summary>
sealed class RaceControlMessage
{
    public string Id { get; set; } = string.Empty; public string Title { get; set; } = string.Empty; public string Message { get; set; } = string.Empty; public string Target { get; set; } = "all"; public string Priority { get; set; } = "info"; public int DisplaySeconds { get; set; } = 8; public string CreatedAt { get; set; } = string.Empty;
    /// <summary>
    /// Only Id and Message must contain non-whitespace text; an empty Title or CreatedAt still
    /// counts as valid.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Id) && !string.IsNullOrWhiteSpace(Message);
}
/// <summary>
/// Init-only update description. IsPatch compares Kind case-insensitively, so "Patch" or "PATCH"
/// count, while the default "full" or any other value does not; SizeBytes is a long so large
/// packages fit.
/// </summary>
public sealed class BridgeUpdatePackage { public string Kind { get; init; } = "full"; public bool IsPatch => string.Equals(Kind, "patch", StringComparison.OrdinalIgnoreCase); public string DownloadUrl { get; init; } = string.Empty; public string Sha256 { get; init; } = string.Empty; public long SizeBytes { get; init; } public string BaseVersion { get; init; } = string.Empty; }
