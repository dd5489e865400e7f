/*
 * Talks to the portal's shared-lap endpoints: PublishAsync posts the player's lap built from a
 * TelemetrySnapshot, ListAsync pages through lap summaries and GetAsync fetches one lap with its
 * trace. All three go through SendAsync, which adds a timestamp, a fresh nonce and a signature
 * over the exact body string. All three also turn failures into return values rather than
 * exceptions: a message in PublishResult, an empty list, or null. The nested classes are the reply
 * shapes, read with the shared Json options.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalvaVik.Models;

namespace TalvaVik.Bridge;

/// <summary>
/// Shared laps on the portal: publishes the player's verified lap (the server checks it against the
/// live telemetry it received), lists other drivers' laps for a track/car and loads one with its points.
/// </summary>
public sealed class TelemetryShareApiClient
{
    /// <summary>
    /// One client is shared by all instances, so the 15 s timeout applies to every call; a timeout
    /// surfaces as an exception that the callers catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// These options are used only for reading replies. Snake case maps LapTimeMs to lap_time_ms,
    /// and a quoted number such as "lap_time_ms":"93512" is still read as 93512.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Fields absent from the reply keep their defaults, so a reply without "ok" reads as a
    /// failure.
    /// </summary>
    public sealed class PublishResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = string.Empty;
        public int SharedLapId { get; set; }
        public int LapNumber { get; set; }
        public int LapTimeMs { get; set; }
    }

    public sealed class SharedLapInfo
    {
        public int Id { get; set; }
        public string Game { get; set; } = string.Empty;
        public int UserId { get; set; }
        public int LapNumber { get; set; }
        public int LapTimeMs { get; set; }
        public string LapTime { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string CarName { get; set; } = string.Empty;
        public string CarCategory { get; set; } = string.Empty;
        public double TrackTempC { get; set; }

        /// <summary>
        /// The server never sends this; the caller sets it, and ToString then adds " (moi)" to the
        /// combo entry.
        /// </summary>
        [JsonIgnore]
        public bool IsOwnLap { get; set; }

        // Text of the compare combo entry.
        public override string ToString()
            => $"{LapTime} • {DriverName}{(IsOwnLap ? " (moi)" : string.Empty)} • {CarName}";
    }

    /// <summary>
    /// One trace sample; GetAsync sorts these by Distance before returning them.
    /// </summary>
    public sealed class SharedPoint
    {
        public double Distance { get; set; }
        public double PosX { get; set; }
        public double PosZ { get; set; }
        public double Speed { get; set; }
        public double Throttle { get; set; }
        public double Brake { get; set; }
        public double Steering { get; set; }
        public double Rpm { get; set; }
    }

    public sealed class SharedLapData
    {
        public int Id { get; set; }
        public string Game { get; set; } = string.Empty;
        public string CircuitName { get; set; } = string.Empty;
        public int LapTimeMs { get; set; }
        public string LapTime { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string CarName { get; set; } = string.Empty;
        public double TrackTempC { get; set; }
        public List<SharedPoint> Points { get; set; } = new();
    }

    /// <summary>
    /// Envelope of the list reply, {"laps":[...]}; a missing "laps" leaves the list empty.
    /// </summary>
    private sealed class LapList
    {
        public List<SharedLapInfo> Laps { get; set; } = new();
    }

    public async Task<PublishResult> PublishAsync(TelemetrySnapshot s, int userId, string user, int lapNumber, int lapTimeMs)
    {
        // The keys are written as given rather than through the Json options. This string is both
        // sent and signed, so it must not be serialized again later. Only two game codes go out:
        // s.Game matching "rf2" ignoring case keeps that code, and anything else is sent as the
        // other one.
        var body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["game"] = string.Equals(s.Game, "rf2", StringComparison.OrdinalIgnoreCase) ? "rf2" : "lmu",
            ["user_id"] = userId,
            ["username"] = user,
            ["session_uid"] = s.TelemetrySessionUid,
            ["pilot_uid"] = PayloadHelpers.BuildPilotUid(s),
            ["lap_number"] = lapNumber,
            ["lap_time_ms"] = lapTimeMs,
            ["lap_time"] = MainForm.FormatMsOrDash(lapTimeMs),
            ["circuit_name"] = s.TrackName,
            ["driver_name"] = s.DriverName,
            ["car_name"] = s.VehicleName,
            ["car_category"] = s.VehicleClass,
            ["track_temp_c"] = s.TrackTempC,
            ["ambient_temp_c"] = s.AmbientTempC
        });
        try
        {
            using var response = await SendAsync(HttpMethod.Post, ApiConfig.TelemetrySharePublishUrl, body, userId, user).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            PublishResult? result = null;
            try { result = JsonSerializer.Deserialize<PublishResult>(text, Json); }
            catch (JsonException) { }
            // A body that isn't a PublishResult, such as an HTML error page, gives Ok false with
            // the status code in the message.
            if (result == null)
                return new PublishResult { Message = $"Réponse serveur illisible (HTTP {(int)response.StatusCode})." };
            // A non-success status overrides an "ok": true in the body.
            if (!response.IsSuccessStatusCode)
                result.Ok = false;
            // An empty server message gets a default: "Tour partagé." on success, otherwise
            // something like "Erreur HTTP 409".
            if (string.IsNullOrWhiteSpace(result.Message))
                result.Message = result.Ok ? "Tour partagé." : $"Erreur HTTP {(int)response.StatusCode}";
            return result;
        }
        catch (Exception ex)
        {
            // Network errors and the 15 s timeout end here, with Ok false.
            return new PublishResult { Message = "Partage impossible : " + ex.Message };
        }
    }

    public async Task<List<SharedLapInfo>> ListAsync(string game, string circuit, string car, string category, int offset, int limit)
    {
        // Null filters are sent as empty parameters. Offset and limit are formatted with invariant
        // digits so the culture setting can't change them.
        var url = ApiConfig.TelemetrySharedLapsUrl +
                  $"?game={Uri.EscapeDataString(game ?? string.Empty)}&circuit={Uri.EscapeDataString(circuit ?? string.Empty)}" +
                  $"&car={Uri.EscapeDataString(car ?? string.Empty)}&category={Uri.EscapeDataString(category ?? string.Empty)}" +
                  $"&offset={offset.ToString(CultureInfo.InvariantCulture)}&limit={limit.ToString(CultureInfo.InvariantCulture)}";
        try
        {
            // Read calls are signed as user 0 with an empty username.
            using var response = await SendAsync(HttpMethod.Get, url, null, 0, string.Empty).ConfigureAwait(false);
            // Any failure gives an empty list, the same result as no matching laps.
            if (!response.IsSuccessStatusCode)
                return new List<SharedLapInfo>();
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonSerializer.Deserialize<LapList>(text, Json)?.Laps ?? new List<SharedLapInfo>();
        }
        catch
        {
            return new List<SharedLapInfo>();
        }
    }

    public async Task<SharedLapData?> GetAsync(int id, string game)
    {
        // A non-positive id returns null without any request.
        if (id <= 0)
            return null;
        // The detail URL is a format template that takes the id as its {0} placeholder.
        var url = string.Format(CultureInfo.InvariantCulture, ApiConfig.TelemetrySharedLapDetailUrl, id) +
                  "?game=" + Uri.EscapeDataString(game ?? string.Empty);
        try
        {
            using var response = await SendAsync(HttpMethod.Get, url, null, 0, string.Empty).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = JsonSerializer.Deserialize<SharedLapData>(text, Json);
            if (data != null)
                data.Points = data.Points.OrderBy(p => p.Distance).ToList();
            return data;
        }
        catch
        {
            return null;
        }
    }

    // Signed like the other bridge calls: HMAC-SHA256 of "ts\nnonce\nbody" (body empty for a GET).
    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string? body, int userId, string user)
    {
        // Unix seconds as text. This timestamp and the nonce (a GUID as 32 hex digits with no
        // dashes) are both sent as headers and fed into the signature, so the header values must
        // stay the same ones that were signed.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // TryAddWithoutValidation keeps the header values from being parsed or rejected.
        request.Headers.TryAddWithoutValidation("User-Agent", "TalvaVik/" + ApiConfig.BridgeVersion);
        request.Headers.TryAddWithoutValidation("X-SRH-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-SRH-Nonce", nonce);
        // A GET has no body, so it signs the empty string.
        request.Headers.TryAddWithoutValidation("X-SRH-Signature", RatingResultsApiClient.ComputeSignature(body ?? string.Empty, timestamp, nonce, ApiConfig.BridgeSigningSecret));
        // Negative user ids are sent as 0.
        request.Headers.TryAddWithoutValidation("X-SRH-Bridge-User-Id", Math.Max(0, userId).ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-SRH-Bridge-Username", user ?? string.Empty);
        return await Http.SendAsync(request).ConfigureAwait(false);
    }
}
