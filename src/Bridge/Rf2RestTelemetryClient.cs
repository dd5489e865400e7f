/*
 * Polls a local rF2 REST watch service over HTTP and turns its JSON into a spectator view of the
 * session. FetchAsync reads session info, then the track map, then the standings, and parses them
 * into a Frame. Missing or mistyped JSON fields fall back to defaults instead of failing. The
 * track map is cached on the instance per circuit, with a 30-second retry delay after an empty or
 * failed fetch. The static SpectatorSnapshot then maps a Frame into a TelemetrySnapshot without
 * touching instance state.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TalvaVik.Models;

namespace TalvaVik.Bridge;

internal sealed class Rf2RestTelemetryClient
{
    /// <summary>
    /// One client is shared by all instances. A request that stalls fails with
    /// TaskCanceledException after 3 seconds instead of blocking the poll.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(3)
    };

    /// <summary>
    /// These three fields persist across FetchAsync calls. _cachedCircuit keys the cached map, and
    /// _trackmapRetryAfterUtc delays the next map request after a miss.
    /// </summary>
    private List<TrackPoint> _trackCache = [];
    private string _cachedCircuit = string.Empty;
    private DateTime _trackmapRetryAfterUtc = DateTime.MinValue;

    public sealed record TrackPoint(float X, float Z);
    public sealed record CarPoint(int SlotId, string Driver, string Number, string CarClass,
        int Position, float X, float Z, bool Pitting, bool Focus,
        float LapMeters, int Laps, float SpeedKph, bool InGarage, bool Player);
    public sealed record Frame(string Circuit, string Session, bool InRealtime,
        int DeclaredVehicles, float CircuitMeters, float ElapsedSeconds,
        string Server, int GamePhase, List<TrackPoint> Track, List<CarPoint> Cars, DateTime CapturedUtc);

    /// <summary>
    /// Checking for an object first lets the helpers below run on arrays, scalars or default
    /// elements, where TryGetProperty would throw.
    /// </summary>
    private static bool Field(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out value))
            return true;
        value = default;
        return false;
    }

    private static string Text(JsonElement root, string name)
    {
        return Field(root, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }

    private static float Float(JsonElement root, string name)
    {
        // A missing field, a non-number, or a value that fails TryGetSingle all yield 0f, so
        // callers cannot tell them from a real zero.
        return Field(root, name, out var value) && value.ValueKind == JsonValueKind.Number &&
               value.TryGetSingle(out var number) && !float.IsNaN(number) && !float.IsInfinity(number) ? number : 0f;
    }

    private static int Int(JsonElement root, string name)
    {
        // Fractional numbers such as 3.5, and values outside the int range, fail TryGetInt32 and
        // become 0.
        return Field(root, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : 0;
    }

    private static bool Bool(JsonElement root, string name)
    {
        // Only a JSON true counts; the string "true" or the number 1 reads as false.
        return Field(root, name, out var value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Prefers the scalar velocity in m/s, so 50 becomes 180 kph. Otherwise it uses the vector
    /// length: x=30, z=40 gives 50, also 180 kph. Lengths outside 0.1 to 250 are rejected. As a
    /// last resort it uses speedKph, floored at 0.
    /// </summary>
    private static float CarSpeedKph(JsonElement row)
    {
        if (Field(row, "carVelocity", out var velocity) && velocity.ValueKind == JsonValueKind.Object)
        {
            var scalar = Float(velocity, "velocity");
            if (scalar > 0f) return scalar * 3.6f;

            var x = (double)Float(velocity, "x");
            var y = (double)Float(velocity, "y");
            var z = (double)Float(velocity, "z");
            var magnitude = Math.Sqrt(x * x + y * y + z * z);
            if (magnitude > 0.1 && magnitude < 250.0) return (float)(magnitude * 3.6);
        }

        return Math.Max(0f, Float(row, "speedKph"));
    }

    /// <summary>
    /// A non-success status throws HttpRequestException, and bodies over 2,000,000 characters throw
    /// before parsing. The caller owns and must dispose the returned document.
    /// </summary>
    private static async Task<JsonDocument> ReadAsync(string endpoint)
    {
        using var response = await Http.GetAsync("http://127.0.0.1:5397" + endpoint).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (content.Length > 2_000_000) throw new InvalidOperationException("rF2 REST payload too large");
        return JsonDocument.Parse(content);
    }

    public async Task<Frame> FetchAsync()
    {
        // Failures reading session info or standings propagate to the caller; only track-map
        // failures are absorbed below. A blank trackName aborts the whole frame.
        using var session = await ReadAsync("/rest/watch/sessionInfo").ConfigureAwait(false);
        var circuit = Text(session.RootElement, "trackName");
        if (string.IsNullOrWhiteSpace(circuit)) throw new InvalidOperationException("rF2 circuit unavailable");
        var sessionName = Text(session.RootElement, "session");
        var n = Int(session.RootElement, "numberOfVehicles");
        var live = Bool(session.RootElement, "inRealtime");
        var circuitMeters = Float(session.RootElement, "lapDistance");
        var elapsed = Float(session.RootElement, "currentEventTime");
        var server = Text(session.RootElement, "serverName");
        // Only integers from 0 to 9 are kept; anything else, including a missing field, becomes
        // -1.
        var gamePhase = Field(session.RootElement, "gamePhase", out var phaseElement) &&
                        phaseElement.ValueKind == JsonValueKind.Number && phaseElement.TryGetInt32(out var phase) &&
                        phase is >= 0 and <= 9 ? phase : -1;

        // A circuit change, compared case-insensitively, drops the old map and clears the delay,
        // so the new map is requested on this same call.
        if (!string.Equals(circuit, _cachedCircuit, StringComparison.OrdinalIgnoreCase))
        {
            _cachedCircuit = circuit;
            _trackCache = [];
            _trackmapRetryAfterUtc = DateTime.MinValue;
        }

        // Once filled, the cache is reused for every later frame on this circuit and never
        // refetched.
        if (_trackCache.Count == 0 && DateTime.UtcNow >= _trackmapRetryAfterUtc)
        {
            try
            {
                using var track = await ReadAsync("/rest/watch/trackmap").ConfigureAwait(false);
                if (track.RootElement.ValueKind == JsonValueKind.Array)
                {
                    // Only points with type 0 that carry both x and z are kept, capped at 20,000
                    // points.
                    _trackCache = track.RootElement.EnumerateArray()
                        .Where(point => Int(point, "type") == 0 && Field(point, "x", out _) && Field(point, "z", out _))
                        .Take(20_000)
                        .Select(point => new TrackPoint(Float(point, "x"), Float(point, "z")))
                        .ToList();
                }
                // An empty result delays retries by 30 seconds, just like a failed request.
                if (_trackCache.Count == 0) _trackmapRetryAfterUtc = DateTime.UtcNow.AddSeconds(30);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
                _trackmapRetryAfterUtc = DateTime.UtcNow.AddSeconds(30);
            }
        }

        // At most 150 rows are read, and rows without carPosition are skipped, so Cars can be
        // shorter than DeclaredVehicles.
        using var standings = await ReadAsync("/rest/watch/standings").ConfigureAwait(false);
        var cars = new List<CarPoint>();
        if (standings.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in standings.RootElement.EnumerateArray().Take(150))
            {
                if (!Field(row, "carPosition", out var pose)) continue;
                // Focus is true if any of the three alternative field names is true.
                cars.Add(new CarPoint(
                    Int(row, "slotID"), Text(row, "driverName"), Text(row, "carNumber"), Text(row, "carClass"),
                    Int(row, "position"), Float(pose, "x"), Float(pose, "z"), Bool(row, "pitting"),
                    Bool(row, "hasFocus") || Bool(row, "focus") || Bool(row, "isFocused"), Float(row, "lapDistance"), Int(row, "lapsCompleted"),
                    CarSpeedKph(row), Bool(row, "inGarageStall"), Bool(row, "player")));
            }
        }

        // The Frame holds the cached list itself, not a copy. A later circuit change replaces the
        // field, so earlier frames keep the old list.
        return new Frame(circuit, sessionName, live, n, circuitMeters, elapsed, server, gamePhase, _trackCache, cars, DateTime.UtcNow);
    }

    public static TelemetrySnapshot SpectatorSnapshot(Frame frame)
    {
        // Names starting with RACE map to r and QUAL to q. Anything else, including an empty name,
        // maps to p.
        var session = frame.Session.StartsWith("RACE", StringComparison.OrdinalIgnoreCase) ? "r"
            : frame.Session.StartsWith("QUAL", StringComparison.OrdinalIgnoreCase) ? "q" : "p";
        // Player-specific fields are zeroed and HasTelemetry is false. The focus slot comes from
        // the first focused car, or -1 if none. LapDistanceFraction is computed only for circuits
        // over 10 m and clamped to 0..1: 2500 m on a 5000 m lap gives 0.5.
        return new TelemetrySnapshot
        {
            Game = "rf2",
            SourceName = "rf2_rest_watch_spectator",
            TrackName = frame.Circuit,
            ServerName = frame.Server,
            SessionMode = session,
            SessionName = frame.Session,
            GamePhase = frame.GamePhase,
            InRealtime = frame.InRealtime,
            HasTelemetry = false,
            MaxPlayers = frame.DeclaredVehicles,
            NetworkMode = "online",
            Rf2TrackLengthMeters = Math.Max(0f, frame.CircuitMeters),
            Rf2OverlayFocusSlotId = frame.Cars.FirstOrDefault(c => c.Focus)?.SlotId ?? -1,
            ElapsedTimeSeconds = Math.Max(0f, frame.ElapsedSeconds),
            DriverName = "",
            Position = 0,
            LapNumber = 0,
            RaceLiveEntries = frame.Cars.Select(car => new RaceLiveEntrySnapshot
            {
                VehicleUid = "rf2:slot:" + car.SlotId,
                SlotId = car.SlotId,
                DriverName = car.Driver,
                CarName = car.CarClass,
                CarDisplayName = car.CarClass,
                CarNumber = car.Number,
                CarCategory = car.CarClass,
                Position = car.Position,
                LapsCompleted = car.Laps,
                LapDistanceFraction = frame.CircuitMeters > 10f ? Math.Clamp(car.LapMeters / frame.CircuitMeters, 0f, 1f) : 0f,
                Rf2RawLapDistanceMeters = Math.Max(0f, car.LapMeters),
                SpeedKph = car.SpeedKph,
                InPits = car.Pitting,
                InGarage = car.InGarage,
                IsPlayer = car.Player,
                StatusCode = "RUNNING",
                IsOnline = true
            }).ToList()
        };
    }
}
