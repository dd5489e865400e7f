
/*
 * Plain data types for lap telemetry: the points sampled along a lap, the finished lap that holds
 * them, the points and series a chart draws, and the lap window the charts share. None of them
 * checks ranges or ordering, so callers must keep X within 0..1 and MinX below MaxX.
 */
namespace TalvaVik;

/// <summary>One point of the lap being captured: X is the lap fraction 0..1, TimeMs the time into the lap.</summary>
public sealed class TelemetryUiSample
{
    public double X { get; set; }
    public int TimeMs { get; set; }
    public double PosX { get; set; }
    public double PosZ { get; set; }
    public double Speed { get; set; }
    public double Rpm { get; set; }
    public double Throttle { get; set; }
    public double Brake { get; set; }
    public double Steering { get; set; }
    public double GLat { get; set; }
    public double GLong { get; set; }
    public double SuspFl { get; set; }
    public double SuspFr { get; set; }
    public double SuspRl { get; set; }
    public double SuspRr { get; set; }
    public double TyreTempFl { get; set; }
    public double TyreTempFr { get; set; }
    public double TyreTempRl { get; set; }
    public double TyreTempRr { get; set; }
    public double TyrePressureFl { get; set; }
    public double TyrePressureFr { get; set; }
    public double TyrePressureRl { get; set; }
    public double TyrePressureRr { get; set; }
    public double BrakeTempFl { get; set; }
    public double BrakeTempFr { get; set; }
    public double BrakeTempRl { get; set; }
    public double BrakeTempRr { get; set; }
}

/// <summary>A completed, verified lap of the player, kept in the lap cache.</summary>
public sealed class TelemetryLocalLap
{
    public string Game { get; set; } = string.Empty;
    public string SessionUid { get; set; } = string.Empty;
    public string PilotUid { get; set; } = string.Empty;
    public bool Verified { get; set; }
    public int LapNumber { get; set; }
    public int LapTimeMs { get; set; }
    public string TrackName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public string VehicleClass { get; set; } = string.Empty;
    public double TrackTempC { get; set; }
    public double AmbientTempC { get; set; }
    public List<TelemetryUiSample> Samples { get; set; } = new();
    /// <summary>
    /// When true, ToString adds " • partagé ✓" after the vehicle name, so a shared lap reads, for
    /// example, "Tour 3 • &lt;time&gt; • &lt;vehicle&gt; • partagé ✓" in the combo.
    /// </summary>
    public bool SharedOnSite { get; set; }
    /// <summary>
    /// SharedLapId and SharedAtUtc are not read in this file. Their defaults are 0 and
    /// DateTime.MinValue until a share sets them.
    /// </summary>
    public int SharedLapId { get; set; }
    public DateTime SharedAtUtc { get; set; }

    // Text of the "TOUR LOCAL" combo entry.
    public override string ToString()
        => $"Tour {LapNumber} • {MainForm.FormatMsOrDash(LapTimeMs)} • {VehicleName}{(SharedOnSite ? " • partagé ✓" : string.Empty)}";
}

/// <summary>
/// Immutable value pair; a series replaces its whole Points list rather than editing points in
/// place.
/// </summary>
public readonly record struct TelemetryPlotPoint(double X, double Y);

public sealed class TelemetryPlotSeries
{
    public string Name { get; set; } = string.Empty;
    public Color Color { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null, so a series that was never filled draws nothing
    /// instead of throwing.
    /// </summary>
    public IReadOnlyList<TelemetryPlotPoint> Points { get; set; } = Array.Empty<TelemetryPlotPoint>();
    public bool Dashed { get; set; }
}

/// <summary>The lap window (fractions 0..1) every telemetry chart shows.</summary>
public sealed class GraphViewState
{
    /// <summary>
    /// Immutable: a new window needs a new instance, so every chart holding the same instance
    /// always sees the same MinX and MaxX.
    /// </summary>
    public GraphViewState(double minX, double maxX)
    {
        MinX = minX;
        MaxX = maxX;
    }

    public double MinX { get; }
    public double MaxX { get; }
}
