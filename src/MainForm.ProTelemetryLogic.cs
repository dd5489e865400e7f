/*
 * Turns live telemetry snapshots into a buffer of samples for the current lap and into stored
 * completed laps. UpdateProTelemetryPage ignores snapshots from other games and clears the buffer
 * when the session context changes. It takes at most one sample every 90 ms, and when the lap
 * number steps up by exactly one it passes the buffer to FinalizeLocalTelemetryLap. That method
 * checks coverage and timing, rescales sample positions to 0..1, puts the lap at the front of
 * _proTelemetryCompletedLaps, saves the cache and may publish it. Past 12000 samples,
 * CompactTelemetrySamplesPreservingLap halves the buffer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TalvaVik.Bridge;
using TalvaVik.Models;
using TalvaVik.Services;

namespace TalvaVik;

public partial class MainForm
{
    private void UpdateProTelemetryPage(TelemetrySnapshot s)
    {
        if (!string.Equals(s.Game, CurrentProSimulatorGame, StringComparison.OrdinalIgnoreCase))
            return;

        // Stored even when the snapshot has no telemetry, before the early return.
        _proTelemetryLatestSnapshot = s;
        if (!s.HasTelemetry)
        {
            UpdateTelemetryAnalysisSummary();
            UpdateTelemetrySharePanel();
            return;
        }

        // A change in any of these fields (session, track, car, mode, driver) discards the buffer
        // and resets lap tracking.
        var context = $"{s.Game}|{s.TelemetrySessionUid}|{s.TrackName}|{s.VehicleName}|{s.SessionMode}|{s.DriverName}";
        if (!string.Equals(context, _proTelemetryCaptureContext, StringComparison.OrdinalIgnoreCase))
        {
            _proTelemetryCaptureContext = context;
            _proTelemetrySamples.Clear();
            _proTelemetryCurrentLapNumber = -1;
            _proTelemetryLastSampleUtc = DateTime.MinValue;
            RefreshTelemetryOwnLapCombo(false);
        }

        // Negative lap numbers become 0, and 0 neither starts nor changes a lap.
        var lapNumber = Math.Max(0, s.LapNumber);
        if (lapNumber > 0 && _proTelemetryCurrentLapNumber <= 0)
            _proTelemetryCurrentLapNumber = lapNumber;
        else if (lapNumber > 0 && _proTelemetryCurrentLapNumber > 0 && lapNumber != _proTelemetryCurrentLapNumber)
        {
            // Only a step of exactly +1 finalizes. For example, 4→5 stores lap 4 using the
            // snapshot that already shows lap 5, while 4→6 or 4→2 just clears the buffer.
            if (lapNumber == _proTelemetryCurrentLapNumber + 1)
                FinalizeLocalTelemetryLap(s, _proTelemetryCurrentLapNumber);
            _proTelemetryCurrentLapNumber = lapNumber;
            _proTelemetrySamples.Clear();
            _proTelemetryLastSampleUtc = DateTime.MinValue;
        }

        // Because resets set the last sample time to MinValue, the first snapshot after a reset is
        // always sampled.
        if ((DateTime.UtcNow - _proTelemetryLastSampleUtc).TotalMilliseconds >= 90d)
        {
            _proTelemetryLastSampleUtc = DateTime.UtcNow;
            var elapsed = s.CurrentLapElapsedMs > 0 ? s.CurrentLapElapsedMs : Math.Max(0, s.TimeIntoLapMs);
            var pct = s.LapPct;
            // Values above 1.5 are treated as percent, so 57 becomes 0.57. A value in (1, 1.5] is
            // not rescaled and falls through to the estimate below.
            if (pct > 1.5) pct /= 100d;
            if (pct <= 0d || pct > 1d)
            {
                var estimated = s.EstimatedLapTimeMs;
                // With an estimate over 10 s, elapsed 45000 against an estimate of 90000 gives
                // 0.5. Otherwise the sample count is used: 1200 samples / 2400 gives 0.5.
                pct = estimated > 10000 ? Math.Clamp(elapsed / (double)estimated, 0d, 1d) : Math.Min(1d, _proTelemetrySamples.Count / 2400d);
            }
            // A magnitude above 3.2 is taken as m/s² and divided by 9.81, so 9.81 becomes 1.0 G;
            // smaller values are kept as given.
            var glat = Math.Abs(s.AccelX) > 3.2 ? s.AccelX / 9.81d : s.AccelX;
            var glong = Math.Abs(s.AccelZ) > 3.2 ? s.AccelZ / 9.81d : s.AccelZ;
            // Pedals and steering are scaled by 100 to match the percent charts, and suspension
            // deflection goes from metres to millimetres.
            _proTelemetrySamples.Add(new TelemetryUiSample
            {
                X = Math.Clamp(pct, 0d, 1d),
                TimeMs = elapsed,
                PosX = s.PosX,
                PosZ = s.PosZ,
                Speed = s.SpeedKph,
                Rpm = s.EngineRpm,
                Throttle = s.Throttle * 100d,
                Brake = s.Brake * 100d,
                Steering = s.Steering * 100d,
                GLat = glat,
                GLong = glong,
                SuspFl = s.WheelFrontLeft.SuspensionDeflectionM * 1000d,
                SuspFr = s.WheelFrontRight.SuspensionDeflectionM * 1000d,
                SuspRl = s.WheelRearLeft.SuspensionDeflectionM * 1000d,
                SuspRr = s.WheelRearRight.SuspensionDeflectionM * 1000d,
                TyreTempFl = s.WheelFrontLeft.TempCenterC,
                TyreTempFr = s.WheelFrontRight.TempCenterC,
                TyreTempRl = s.WheelRearLeft.TempCenterC,
                TyreTempRr = s.WheelRearRight.TempCenterC,
                TyrePressureFl = s.WheelFrontLeft.TirePressureKpa,
                TyrePressureFr = s.WheelFrontRight.TirePressureKpa,
                TyrePressureRl = s.WheelRearLeft.TirePressureKpa,
                TyrePressureRr = s.WheelRearRight.TirePressureKpa,
                BrakeTempFl = s.WheelFrontLeft.BrakeTempC,
                BrakeTempFr = s.WheelFrontRight.BrakeTempC,
                BrakeTempRl = s.WheelRearLeft.BrakeTempC,
                BrakeTempRr = s.WheelRearRight.BrakeTempC
            });
            if (_proTelemetrySamples.Count > 12000)
                CompactTelemetrySamplesPreservingLap();
            // The live chart redraws only while a stored lap isn't selected.
            if (_proCurrentPage == 11 && GetSelectedLocalTelemetryLap() == null)
                RefreshTelemetryCharts();
        }

        // The library key covers track, car and class only, so a new session or driver on the same
        // combination keeps the shared library.
        var library = $"{s.Game}|{s.TrackName}|{s.VehicleName}|{s.VehicleClass}";
        if (!string.Equals(library, _proTelemetryLibraryContext, StringComparison.OrdinalIgnoreCase))
        {
            _proTelemetryLibraryContext = library;
            _proTelemetryComparison = null;
            if (_proCurrentPage == 11)
                RefreshSharedTelemetryLibraryAsync(true);
        }

        UpdateTelemetryAnalysisSummary();
        UpdateTelemetrySharePanel();
    }

    /// <summary>
    /// Keeps the first sample, every even index from 2, and the last sample. For example, 12001
    /// samples keep indices 0, 2 … 11998 and 12000, which is 6001 in all. The lap's start and end
    /// therefore survive.
    /// </summary>
    private void CompactTelemetrySamplesPreservingLap()
    {
        if (_proTelemetrySamples.Count < 4)
            return;
        var compacted = new List<TelemetryUiSample>(_proTelemetrySamples.Count / 2 + 2);
        compacted.Add(_proTelemetrySamples[0]);
        for (var i = 2; i < _proTelemetrySamples.Count - 1; i += 2)
            compacted.Add(_proTelemetrySamples[i]);
        compacted.Add(_proTelemetrySamples[^1]);
        _proTelemetrySamples.Clear();
        _proTelemetrySamples.AddRange(compacted);
    }

    private void FinalizeLocalTelemetryLap(TelemetrySnapshot snapshotAfterLine, int completedLapNumber)
    {
        // Buffers of fewer than 20 samples, or a lap number of 0 or less, are dropped.
        if (completedLapNumber <= 0 || _proTelemetrySamples.Count < 20)
            return;
        // Validity, pit and garage flags are read from the snapshot taken after the line, since
        // that is the only one passed in.
        if (!snapshotAfterLine.HasTelemetry || !snapshotAfterLine.ValidLap || snapshotAfterLine.LapInvalidated ||
            snapshotAfterLine.InPits || snapshotAfterLine.InGarageStall ||
            string.IsNullOrWhiteSpace(snapshotAfterLine.TelemetrySessionUid))
            return;

        var orderedSamples = _proTelemetrySamples
            .Where(x => x.TimeMs >= 0 && !double.IsNaN(x.X) && !double.IsInfinity(x.X))
            .OrderBy(x => x.TimeMs)
            .ThenBy(x => x.X)
            .ToList();
        if (orderedSamples.Count < 20)
            return;

        var firstX = orderedSamples.Min(x => Math.Clamp(x.X, 0d, 1d));
        var lastX = orderedSamples.Max(x => Math.Clamp(x.X, 0d, 1d));
        // The lap must start by 0.12 and reach 0.88, with a span of at least 0.76.
        if (firstX > 0.12 || lastX < 0.88 || (lastX - firstX) < 0.76)
            return;
        var lapTime = snapshotAfterLine.LapTimeMs;
        if (lapTime < 10000 || lapTime > 3600000)
            return;
        // For a 90000 ms lap, the first sample must be at or before 8000 ms, and the last sample
        // must fall between 67500 and 93000 ms.
        if (orderedSamples[0].TimeMs > 8000 || orderedSamples[^1].TimeMs < lapTime * 0.75 || orderedSamples[^1].TimeMs > lapTime + 3000)
            return;

        // The floor avoids division by zero.
        var range = Math.Max(0.000001d, lastX - firstX);
        var previousX = 0d;
        foreach (var sample in orderedSamples)
        {
            // With firstX 0.05 and lastX 0.95, a sample at 0.5 maps to 0.5. Any value lower than
            // the previous one is raised to it, so X never decreases.
            var normalized = Math.Clamp((Math.Clamp(sample.X, 0d, 1d) - firstX) / range, 0d, 1d);
            if (normalized < previousX)
                normalized = previousX;
            sample.X = normalized;
            previousX = normalized;
        }
        // The ends are pinned to exactly 0 and 1 after rescaling.
        orderedSamples[0].X = 0d;
        orderedSamples[^1].X = 1d;

        // Any game other than "rf2" is stored as "lmu". The Samples are the same objects as in the
        // buffer, so their rescaled X shows there too.
        var lap = new TelemetryLocalLap
        {
            Game = string.Equals(snapshotAfterLine.Game, "rf2", StringComparison.OrdinalIgnoreCase) ? "rf2" : "lmu",
            SessionUid = snapshotAfterLine.TelemetrySessionUid,
            PilotUid = PayloadHelpers.BuildPilotUid(snapshotAfterLine),
            Verified = true,
            LapNumber = completedLapNumber,
            LapTimeMs = lapTime,
            TrackName = snapshotAfterLine.TrackName,
            DriverName = snapshotAfterLine.DriverName,
            VehicleName = snapshotAfterLine.VehicleName,
            VehicleClass = snapshotAfterLine.VehicleClass,
            TrackTempC = snapshotAfterLine.TrackTempC,
            AmbientTempC = snapshotAfterLine.AmbientTempC,
            Samples = orderedSamples
        };

        // An earlier copy is treated as a duplicate when game, track and car match
        // (case-insensitively), the lap number is the same, and the time is within 1 s.
        _proTelemetryCompletedLaps.RemoveAll(x =>
            x.LapNumber == lap.LapNumber &&
            string.Equals(x.Game, lap.Game, StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(x.LapTimeMs - lap.LapTimeMs) < 1000 &&
            string.Equals(x.TrackName, lap.TrackName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.VehicleName, lap.VehicleName, StringComparison.OrdinalIgnoreCase));
        // Newest first, and anything beyond ProTelemetryMaxLaps is removed from the tail.
        _proTelemetryCompletedLaps.Insert(0, lap);
        if (_proTelemetryCompletedLaps.Count > ProTelemetryMaxLaps)
            _proTelemetryCompletedLaps.RemoveRange(ProTelemetryMaxLaps, _proTelemetryCompletedLaps.Count - ProTelemetryMaxLaps);
        SaveTelemetryLapCache();
        RefreshTelemetryOwnLapCombo(true);

        // The lap is published only when sharing, sending and authentication all hold, and the
        // call is not awaited.
        if (_settings.ShareTelemetryLapsEnabled && chkSendTelemetry.Checked && _bridge.IsAuthenticated)
            PublishVerifiedTelemetryLapAsync(lap, snapshotAfterLine);
    }

    private string BuildTelemetryOwnLapComboSignature()
    {
        return string.Join("\u001F", _proTelemetryCompletedLaps
            .Where(x => string.Equals(x.Game, CurrentProSimulatorGame, StringComparison.OrdinalIgnoreCase))
            .Select(x => $"{x.Game}|{x.Verified}|{x.SessionUid}|{x.LapNumber}|{x.LapTimeMs}|{x.TrackName}|{x.VehicleName}|{x.SharedOnSite}|{x.SharedLapId}"));
    }
}
