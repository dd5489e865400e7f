/*
 * Posts race-history data to a remote service as signed JSON requests and turns each reply into a
 * success flag and a message. GetMissingAsync sends only the reference fields of a set of races
 * and gets back the keys the server lacks. ImportAsync sends full races with their entries. Both
 * methods stop on empty input or a missing account before any network work. They then call
 * SendSignedAsync, which attaches a timestamp, a nonce and an HMAC-SHA256 signature and returns
 * transport and HTTP failures as a false result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TalvaVik.Bridge
{
    internal sealed class RaceOsHistorySyncApiClient
    {
        /// <summary>
        /// This one client is reused for every request of this object. A request slower than 20
        /// seconds makes SendAsync throw, and SendSignedAsync catches that and returns it as a
        /// failure.
        /// </summary>
        private readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Case-insensitive matching lets the status reply deserialize even when its property names
        /// differ in letter case from the JsonPropertyName values.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The defaults keep Message and MissingKeys non-null when the reply leaves those
        /// properties out.
        /// </summary>
        private sealed class StatusResponse
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; } = string.Empty;

            [JsonPropertyName("missing_keys")]
            public List<string> MissingKeys { get; set; } = new List<string>();
        }

        /// <summary>
        /// Returns the history keys the server reports as missing, compared case-insensitively. An
        /// empty ref list counts as success with an empty set. Every failure path also returns an
        /// empty set rather than null.
        /// </summary>
        public async Task<(bool Ok, string Message, HashSet<string> Missing)> GetMissingAsync(
            IReadOnlyCollection<RaceOsOfficialRatingClient.RaceHistoryReference> refs,
            string authenticatedUser,
            int authenticatedUserId)
        {
            if (refs == null || refs.Count == 0)
            {
                return (true, "Aucun historique RaceOS", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }

            // A user id of zero or below, or a blank user name, stops here before signing, because
            // both values go into the body and the headers.
            if (authenticatedUserId <= 0 || string.IsNullOrWhiteSpace(authenticatedUser))
            {
                return (false, "Compte BrinoDex non authentifié", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }

            // The anonymous objects carry snake_case property names directly, so no naming policy
            // is needed. This exact string is both signed and sent.
            string json = JsonSerializer.Serialize(new
            {
                type = "raceos_official_history_index",
                platform = "lmu",
                authenticated_user = authenticatedUser,
                authenticated_user_id = authenticatedUserId,
                refs = refs.Select(r => new
                {
                    history_key = r.HistoryKey,
                    event_id = r.EventId,
                    event_type = r.EventType,
                    split_no = r.SplitNo,
                    ended_at = r.EndedAt,
                    title = r.Title
                }).ToArray()
            });

            var response = await SendSignedAsync("https://racing-portal.example/api/bridge/raceos-history/status/", json, authenticatedUser, authenticatedUserId).ConfigureAwait(false);
            if (!response.ok)
            {
                return (false, response.message, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }

            try
            {
                StatusResponse? parsed = JsonSerializer.Deserialize<StatusResponse>(response.body, JsonOptions);
                // A well-formed reply with ok false is a failure that carries the server's
                // message. A JSON literal null yields a null object, and the fallback text is used
                // instead.
                if (parsed == null || !parsed.Ok)
                {
                    return (false, parsed?.Message ?? "Réponse history status invalide", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                }
                // MissingKeys can still be null when the reply holds "missing_keys": null, which
                // is why the empty-list fallback is here.
                return (true, parsed.Message, new HashSet<string>(parsed.MissingKeys ?? new List<string>(), StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                return (false, "History status JSON: " + ex.Message, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Uploads full races behind the same guards as GetMissingAsync. On a readable reply, Ok
        /// follows the server's "ok" field rather than the HTTP status alone.
        /// </summary>
        public async Task<(bool Ok, string Message)> ImportAsync(
            IReadOnlyCollection<RaceOsOfficialRatingClient.RaceHistoryRace> races,
            string authenticatedUser,
            int authenticatedUserId)
        {
            if (races == null || races.Count == 0)
            {
                return (true, "Aucune course RaceOS à importer");
            }

            if (authenticatedUserId <= 0 || string.IsNullOrWhiteSpace(authenticatedUser))
            {
                return (false, "Compte BrinoDex non authentifié");
            }

            string json = JsonSerializer.Serialize(new
            {
                type = "raceos_official_history",
                platform = "lmu",
                authenticated_user = authenticatedUser,
                authenticated_user_id = authenticatedUserId,
                races = races.Select(r => new
                {
                    history_key = r.HistoryKey,
                    event_id = r.EventId,
                    event_type = r.EventType,
                    split_no = r.SplitNo,
                    ended_at = r.EndedAt,
                    title = r.Title,
                    circuit_name = r.CircuitName,
                    server_name = r.ServerName,
                    entries = r.Entries.Select(e => new
                    {
                        driver_name = e.DriverName,
                        team_name = e.TeamName,
                        car_category = e.CarCategory,
                        car_name = e.CarName,
                        position = e.Position,
                        class_position = e.ClassPosition,
                        laps_completed = e.LapsCompleted,
                        status = e.Status,
                        best_lap_ms = e.BestLapMs,
                        driver_rating = e.DriverRating,
                        is_player = e.IsPlayer
                    }).ToArray()
                }).ToArray()
            });

            var response = await SendSignedAsync("https://racing-portal.example/api/bridge/raceos-history/import/", json, authenticatedUser, authenticatedUserId).ConfigureAwait(false);
            if (!response.ok)
            {
                return (false, response.message);
            }

            try
            {
                using var doc = JsonDocument.Parse(response.body);
                // Only a JSON true counts as success. A missing field, false, or the string "true"
                // all give false.
                bool ok = doc.RootElement.TryGetProperty("ok", out JsonElement okEl) && okEl.ValueKind == JsonValueKind.True;
                string message = doc.RootElement.TryGetProperty("message", out JsonElement msgEl) ? msgEl.ToString() : "Historique RaceOS importé";
                // A reply with "rated": 3 appends " • 3 course(s) notée(s)" to the message. A
                // value that is not an Int32 is ignored.
                if (doc.RootElement.TryGetProperty("rated", out JsonElement ratedEl) && ratedEl.TryGetInt32(out int rated))
                {
                    message += $" • {rated} course(s) notée(s)";
                }
                return (ok, message);
            }
            catch
            {
                return (true, "Historique RaceOS importé");
            }
        }

        /// <summary>
        /// On a non-2xx status the message reads like "HTTP 403 &lt;trimmed body&gt;" while body
        /// keeps the raw text. Exceptions give ok false, the exception text and an empty body.
        /// </summary>
        private async Task<(bool ok, string message, string body)> SendSignedAsync(
            string url,
            string json,
            string authenticatedUser,
            int authenticatedUserId)
        {
            try
            {
                // The timestamp, in Unix seconds, and the nonce, 32 hex characters without dashes,
                // are each sent as headers and folded into the signature. This lets the receiver
                // rebuild the same canonical text.
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                string nonce = Guid.NewGuid().ToString("N");
                string signature = ComputeSignature(json, timestamp, nonce, "<HMAC_SECRET>");
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                // The body is sent as UTF-8, the same encoding ComputeSignature hashes, so the
                // signed bytes match the sent bytes.
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                req.Headers.TryAddWithoutValidation("X-SRH-Timestamp", timestamp);
                req.Headers.TryAddWithoutValidation("X-SRH-Nonce", nonce);
                req.Headers.TryAddWithoutValidation("X-SRH-Signature", signature);
                req.Headers.TryAddWithoutValidation("X-SRH-Bridge-User-Id", authenticatedUserId.ToString(CultureInfo.InvariantCulture));
                req.Headers.TryAddWithoutValidation("X-SRH-Bridge-Username", authenticatedUser);
                req.Headers.TryAddWithoutValidation("User-Agent", "TalvaVik/v1.16.18");

                using var res = await _http.SendAsync(req).ConfigureAwait(false);
                // The body is read before the status check so that error replies also carry the
                // server's text.
                string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                {
                    return (false, $"HTTP {(int)res.StatusCode} {Trim(body)}", body);
                }
                return (true, Trim(body), body);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, string.Empty);
            }
        }

        /// <summary>
        /// The canonical text is the timestamp, a newline, the nonce, a newline and then the JSON
        /// body. The 32-byte digest becomes 64 lowercase hex characters. Any change to the order,
        /// the separator or the letter case has to match whatever verifies the signature.
        /// </summary>
        private static string ComputeSignature(string json, string timestamp, string nonce, string secret)
        {
            string canonical = timestamp + "\n" + nonce + "\n" + json;
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty));
            byte[] digest = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            return Convert.ToHexString(digest).ToLowerInvariant();
        }

        /// <summary>
        /// Turns line breaks into spaces and caps the length for messages. A 450-character body
        /// becomes its first 300 characters plus "...", 303 characters in all. A null or
        /// whitespace-only value gives an empty string.
        /// </summary>
        private static string Trim(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            return value.Length <= 300 ? value : value.Substring(0, 300) + "...";
        }
    }
}
