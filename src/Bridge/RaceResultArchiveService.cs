/*
 * Writes the final state of a race, with session details, weather, times and every standings
 * entry, to an indented JSON file. TryArchive returns false with an empty path when there is no
 * snapshot or no standings. Otherwise it picks a driver name, builds the file name from game,
 * driver, local time, session type and track, and writes the file. Directory and file errors are
 * not caught and reach the caller; on success the path is reported through the optional log
 * callback.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using TalvaVik.Models;

namespace TalvaVik.Bridge;

internal static class RaceResultArchiveService
{
    public static string GetDefaultExportFolder()
    {
        // Resolves to a race_results_export folder inside an app folder under the user's
        // Documents.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "TalvaVik",
            "race_results_export");
    }

    public static bool TryArchive(
        TelemetrySnapshot snapshot,
        string exportFolder,
        Action<string>? log,
        out string filePath)
    {
        // Assigned first because an out parameter needs a value on every return; it stays empty
        // when the method returns false.
        filePath = string.Empty;
        if (snapshot is null)
        {
            return false;
        }

        if (snapshot.RaceLiveEntries is null || snapshot.RaceLiveEntries.Count == 0)
        {
            return false;
        }

        var playerName = snapshot.DriverName;
        if (string.IsNullOrWhiteSpace(playerName))
        {
            // Falls back to the entry flagged as the player, then the first entry, then
            // "unknown-driver". A player entry with a null name also falls through to the first
            // entry.
            playerName = snapshot.RaceLiveEntries.FirstOrDefault(x => x.IsPlayer)?.DriverName
                         ?? snapshot.RaceLiveEntries.FirstOrDefault()?.DriverName
                         ?? "unknown-driver";
        }

        // A blank setting uses the default folder; otherwise the trimmed value is used and created
        // if missing.
        var folder = string.IsNullOrWhiteSpace(exportFolder)
            ? GetDefaultExportFolder()
            : exportFolder.Trim();

        Directory.CreateDirectory(folder);

        // One local timestamp feeds both the file name and capturedAtLocal, so they agree. The
        // name has only second precision, so two archives with the same game, driver, session and
        // track in the same second share a path and the second overwrites the first.
        var now = DateTime.Now;
        var driverSlug = PayloadHelpers.Slugify(playerName);
        var trackSlug = PayloadHelpers.Slugify(snapshot.TrackName);
        var sessionType = PayloadHelpers.GetSessionType(snapshot.SessionMode);
        var fileName =
            $"{PayloadHelpers.Slugify(snapshot.Game)}_{driverSlug}_{now:yyyy-MM-dd_HH-mm-ss}_{sessionType}_{trackSlug}.json";
        filePath = Path.Combine(folder, fileName);

        // finishedAtUtc is read separately, in ISO 8601 round-trip form. In standings, team
        // prefers the car display name when it is not blank, so team and cars may hold the same
        // text.
        var payload = new
        {
            capturedAtLocal = now.ToString("yyyy-MM-dd HH:mm:ss"),
            finishedAtUtc = DateTime.UtcNow.ToString("O"),
            sessionUid = PayloadHelpers.BuildSessionUid(snapshot),
            game = snapshot.Game,
            session = sessionType,
            sessionMode = snapshot.SessionMode,
            track = snapshot.TrackName,
            trackSlug = PayloadHelpers.Slugify(snapshot.TrackName),
            serverName = snapshot.ServerName,
            driver = playerName,
            team = snapshot.TeamName,
            cars = snapshot.CarDisplayName,
            vehicleName = snapshot.VehicleName,
            vehicleModel = snapshot.VehicleModel,
            vehicleClass = snapshot.VehicleClass,
            lapNumber = snapshot.LapNumber,
            position = snapshot.Position,
            status = snapshot.PlayerStatus,
            validLap = snapshot.ValidLap,
            lapInvalidated = snapshot.LapInvalidated,
            inPits = snapshot.InPits,
            inGarageStall = snapshot.InGarageStall,
            online = PayloadHelpers.IsOnline(snapshot),
            sessionTimeRemaining = snapshot.SessionTimeRemaining,
            weather = new
            {
                trackTempC = snapshot.TrackTempC,
                ambientTempC = snapshot.AmbientTempC,
                raining = snapshot.Raining,
                rainPercent = snapshot.RainPercent,
                avgPathWetness = snapshot.AvgPathWetness,
                maxPathWetness = snapshot.MaxPathWetness,
                avgPathWetnessPercent = snapshot.AvgPathWetnessPercent,
                maxPathWetnessPercent = snapshot.MaxPathWetnessPercent
            },
            times = new
            {
                bestLapMs = snapshot.BestLapMs,
                lapTimeMs = snapshot.LapTimeMs,
                sector1Ms = snapshot.Sector1Ms,
                sector2Ms = snapshot.Sector2Ms,
                sector3Ms = snapshot.Sector3Ms,
                liveSector1Ms = snapshot.LiveSector1Ms,
                liveSector2Ms = snapshot.LiveSector2Ms,
                liveSector3Ms = snapshot.LiveSector3Ms
            },
            standings = snapshot.RaceLiveEntries.Select(entry => new
            {
                vehicle = entry.VehicleUid,
                driver = entry.DriverName,
                countryCode = entry.DriverCountryCode,
                team = string.IsNullOrWhiteSpace(entry.CarDisplayName) ? entry.TeamName : entry.CarDisplayName,
                cars = entry.CarDisplayName,
                vehicleName = entry.CarName,
                vehicleBrand = entry.CarBrand,
                vehicleModel = entry.CarModel,
                vehicleClass = entry.CarCategory,
                position = entry.Position,
                laps = entry.LapsCompleted,
                lapDistanceFraction = entry.LapDistanceFraction,
                lastLapMs = entry.LastLapMs,
                bestLapMs = entry.BestLapMs,
                sector1Ms = entry.Sector1Ms,
                sector2Ms = entry.Sector2Ms,
                sector3Ms = entry.Sector3Ms,
                liveSector1Ms = entry.LiveSector1Ms,
                liveSector2Ms = entry.LiveSector2Ms,
                liveSector3Ms = entry.LiveSector3Ms,
                currentLapTimeMs = entry.CurrentLapTimeMs,
                currentSector = entry.CurrentSector,
                gapToLeader = entry.GapToLeader,
                gapToAhead = entry.GapToAhead,
                inPits = entry.InPits,
                inGarage = entry.InGarage,
                online = entry.IsOnline,
                isPlayer = entry.IsPlayer,
                retired = entry.IsRetired,
                status = entry.StatusCode,
                penalty = entry.PenaltyCode,
                underSafetyCar = entry.UnderSafetyCar,
                trackTempC = entry.TrackTempC,
                ambientTempC = entry.AmbientTempC,
                raining = entry.Raining,
                avgPathWetness = entry.AvgPathWetness,
                maxPathWetness = entry.MaxPathWetness,
                sessionTimeRemaining = entry.SessionTimeRemaining
            }).ToArray()
        };

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        };

        var json = JsonSerializer.Serialize(payload, options);
        // Without an encoding argument the text is written as UTF-8 without a byte order mark, and
        // an existing file of the same name is replaced.
        File.WriteAllText(filePath, json);

        log?.Invoke("LIVE_RESET_ARCHIVE " + filePath);
        return true;
    }
}
