/*
 * Fetches race-control messages for one driver or vehicle from a web portal and posts
 * acknowledgements back to it. GetPendingAsync asks the pending endpoint first and falls back to
 * GetLatestAsync when that yields nothing. Both build their query with BuildUrl, fetch through
 * GetJsonAsync, and turn JSON objects into RaceControlMessage values with ParseMessage.
 * ParseMessage accepts several alternative field names through GetString and GetInt. One static
 * HttpClient serves every request from every instance.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TalvaVik.Models;

namespace TalvaVik.Bridge
{
    internal sealed class RaceControlMessageApiClient
    {
        /// <summary>
        /// Shared by all instances. A request that runs past five seconds is cancelled with an
        /// exception, which GetJsonAsync does not catch.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Network errors and malformed JSON surface to the caller here. The method returns an
        /// empty list, never null, when neither endpoint yields a usable message.
        /// </summary>
        public async System.Threading.Tasks.Task<List<RaceControlMessage>> GetPendingAsync(string usernameOrEmail, string raceControlScope, string driverName, string vehicleUid, string sessionUid)
        {
            // Only array items whose parsed message is valid are kept, so a response made entirely
            // of invalid items also triggers the fallback.
            var pending = ParseMessages(await GetJsonAsync(BuildUrl("https://portal.example/api/bridge/race-control/messages/pending/", usernameOrEmail, raceControlScope, driverName, vehicleUid, sessionUid)));

            // Pendente vazio cai para o latest.
            if (pending.Count > 0)
                return pending;

            var latest = await GetLatestAsync(usernameOrEmail, raceControlScope, driverName, vehicleUid, sessionUid);
            // Wraps the single latest message in a list so callers handle both paths the same way.
            return latest == null ? new List<RaceControlMessage>() : new List<RaceControlMessage> { latest };
        }

        /// <summary>
        /// Returns null when the response is blank or not a success, when the body says "ok":
        /// false, when it holds no message object, or when the parsed message is not valid.
        /// </summary>
        public async System.Threading.Tasks.Task<RaceControlMessage> GetLatestAsync(string usernameOrEmail, string raceControlScope, string driverName, string vehicleUid, string sessionUid)
        {
            var json = await GetJsonAsync(BuildUrl("https://portal.example/api/bridge/race-control/messages/latest/", usernameOrEmail, raceControlScope, driverName, vehicleUid, sessionUid));
            if (string.IsNullOrWhiteSpace(json)) return null;

            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                    return null;
                // A "message" object wins over "latest". If "message" is present but is a string
                // rather than an object, the code still looks for "latest".
                if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
                    root = message;
                else if (root.TryGetProperty("latest", out var latest) && latest.ValueKind == JsonValueKind.Object)
                    root = latest;
                else
                    return null;

                var parsed = ParseMessage(root);
                return parsed.IsValid ? parsed : null;
            }
        }

        public async System.Threading.Tasks.Task AcknowledgeAsync(string messageId, string usernameOrEmail, string raceControlScope, string driverName, string vehicleUid)
        {
            if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace("https://portal.example/api/bridge/race-control/messages/ack/"))
                return;

            // Sends the same identity fields as the GET queries, so the portal can match the
            // acknowledgement to the bridge that fetched the message.
            var bridgeId = BuildBridgeId(driverName, vehicleUid);
            var payload = JsonSerializer.Serialize(new
            {
                id = messageId,
                scope = raceControlScope,
                bridge_id = bridgeId,
                username = usernameOrEmail,
                driver = driverName,
                driver_name = driverName,
                vehicle_uid = vehicleUid,
                acknowledged_at = DateTime.UtcNow.ToString("O")
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://portal.example/api/bridge/race-control/messages/ack/")
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-SRH-Bridge-Key", "YOUR_BRIDGE_KEY");
            request.Headers.Add("User-Agent", "TalvaVik/0.65");

            // The response status is not checked, and any exception from the send is discarded, so
            // the caller never learns whether the acknowledgement arrived.
            try { await Http.SendAsync(request); } catch { }
        }

        /// <summary>
        /// Every parameter is always present. A null argument becomes an empty value, and each
        /// value is escaped. The driver name is sent both as driver and as driver_name, and the
        /// vehicle uid both as vehicle_uid and as target.
        /// </summary>
        private static string BuildUrl(string baseUrl, string usernameOrEmail, string raceControlScope, string driverName, string vehicleUid, string sessionUid)
        {
            var bridgeId = BuildBridgeId(driverName, vehicleUid);
            return baseUrl
                + "?scope=" + Uri.EscapeDataString(raceControlScope ?? string.Empty)
                + "&bridge_id=" + Uri.EscapeDataString(bridgeId)
                + "&username=" + Uri.EscapeDataString(usernameOrEmail ?? string.Empty)
                + "&driver=" + Uri.EscapeDataString(driverName ?? string.Empty)
                + "&driver_name=" + Uri.EscapeDataString(driverName ?? string.Empty)
                + "&vehicle_uid=" + Uri.EscapeDataString(vehicleUid ?? string.Empty)
                + "&target=" + Uri.EscapeDataString(vehicleUid ?? string.Empty)
                + "&session_uid=" + Uri.EscapeDataString(sessionUid ?? string.Empty);
        }

        /// <summary>
        /// The vehicle uid wins over the driver name. For example, vehicleUid "  car7 " with
        /// driverName "Ana" gives "car7". When both are blank the result is "anonymous".
        /// </summary>
        private static string BuildBridgeId(string driverName, string vehicleUid)
        {
            if (!string.IsNullOrWhiteSpace(vehicleUid)) return vehicleUid.Trim();
            if (!string.IsNullOrWhiteSpace(driverName)) return driverName.Trim();
            return "anonymous";
        }

        private static async System.Threading.Tasks.Task<string> GetJsonAsync(string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-SRH-Bridge-Key", "YOUR_BRIDGE_KEY");
            request.Headers.Add("User-Agent", "TalvaVik/0.65");
            using var response = await Http.SendAsync(request);
            // A non-success status becomes null instead of an exception, so callers treat it the
            // same as an empty body.
            if (!response.IsSuccessStatusCode) return null;
            var content = await response.Content.ReadAsStringAsync();
            return string.IsNullOrWhiteSpace(content) ? null : content;
        }

        private static List<RaceControlMessage> ParseMessages(string json)
        {
            var result = new List<RaceControlMessage>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                // A root that is not a JSON object makes TryGetProperty throw. A root without a
                // "messages" array gives an empty list.
                if (root.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in messages.EnumerateArray())
                    {
                        var message = ParseMessage(item);
                        if (message.IsValid) result.Add(message);
                    }
                }
            }

            return result;
        }

        private static RaceControlMessage ParseMessage(JsonElement root)
        {
            var message = new RaceControlMessage
            {
                Id = GetString(root, "id", "uuid", "message_id"),
                Title = GetString(root, "title", "label"),
                Message = GetString(root, "text", "message", "body"),
                Target = GetString(root, "target", "scope"),
                Priority = GetString(root, "priority", "level"),
                DisplaySeconds = GetInt(root, 8, "display_seconds", "duration", "duration_seconds"),
                CreatedAt = GetString(root, "created_at", "created")
            };
            // Derives an id from creation time and text. For example, created "t1" and text "Box"
            // give "t1|Box". If both are missing, the id is just "|".
            if (string.IsNullOrWhiteSpace(message.Id))
                message.Id = message.CreatedAt + "|" + message.Message;
            return message;
        }

        /// <summary>
        /// The first name present wins, even if its value is empty, so an "id" of "" stops the
        /// search before "uuid" is tried. Non-string values come back as their JSON text, for
        /// example 42 becomes "42".
        /// </summary>
        private static string GetString(JsonElement root, params string[] names)
        {
            foreach (var name in names)
            {
                if (root.TryGetProperty(name, out var value))
                {
                    if (value.ValueKind != JsonValueKind.String) return value.ToString();
                    return value.GetString() ?? string.Empty;
                }
            }
            return string.Empty;
        }

        private static int GetInt(JsonElement root, int fallback, params string[] names)
        {
            foreach (var name in names)
            {
                // A name whose value is present but unparseable does not stop the search. For
                // example, display_seconds "abc" followed by duration 10 yields 10, and if no name
                // parses, the fallback (8 in ParseMessage) is returned.
                if (root.TryGetProperty(name, out var value))
                {
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)) return n;
                    if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out n)) return n;
                }
            }
            return fallback;
        }
    }
}
