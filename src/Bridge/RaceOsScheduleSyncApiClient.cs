/*
 * Posts the upcoming weekly and special race schedule as signed JSON. SendAsync checks the account
 * and the schedule's authentication, then serializes the races through SerializeRace. It signs the
 * exact payload string with ComputeSignature and sends it with timestamp, nonce, signature and
 * user headers. The outcome comes back as a success flag plus a shortened body or error text
 * instead of an exception.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalvaVik.Bridge;

namespace TalvaVik.Bridge;

internal sealed class RaceOsScheduleSyncApiClient
{
    /// <summary>
    /// Each instance has its own client with a 15 second timeout; a timeout arrives as an exception
    /// and becomes a failed result.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public async Task<(bool Ok, string Body)> SendAsync(
        RaceOsOfficialRatingClient.UpcomingScheduleFetchResult schedule,
        string authenticatedUser,
        int authenticatedUserId)
    {
        if (authenticatedUserId <= 0 || string.IsNullOrWhiteSpace(authenticatedUser))
        {
            return (false, "Compte BrinoDex non authentifié");
        }

        if (!schedule.Authenticated)
        {
            return (false, "RaceOS non authentifié");
        }

        // Serialization runs before the try block, so an exception from it reaches the caller
        // rather than becoming a failed result.
        var payload = JsonSerializer.Serialize(new
        {
            @event = "raceos_official_schedule",
            game = "lmu",
            owner_username = authenticatedUser,
            owner_user_id = authenticatedUserId,
            weekly_fetched = schedule.WeeklyFetched,
            special_fetched = schedule.SpecialFetched,
            weekly = schedule.Weekly.Select(SerializeRace).ToArray(),
            special = schedule.Special.Select(SerializeRace).ToArray()
        });

        try
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
            // The "N" format gives 32 hex digits with no hyphens.
            var nonce = Guid.NewGuid().ToString("N");
            var signature = ComputeSignature(payload, timestamp, nonce,
                "REPLACE_WITH_BRIDGE_SIGNING_SECRET");

            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://racing-portal.example/api/bridge/raceos-schedule/");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("X-SRH-Timestamp", timestamp);
            req.Headers.TryAddWithoutValidation("X-SRH-Nonce", nonce);
            req.Headers.TryAddWithoutValidation("X-SRH-Signature", signature);
            req.Headers.TryAddWithoutValidation("X-SRH-Bridge-User-Id",
                authenticatedUserId.ToString(CultureInfo.InvariantCulture));
            req.Headers.TryAddWithoutValidation("X-SRH-Bridge-Username", authenticatedUser);
            req.Headers.TryAddWithoutValidation("User-Agent", "TalvaVik/v1.16.18");

            using var res = await _http.SendAsync(req).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            return res.IsSuccessStatusCode
                ? (true, Trim(body))
                : (false, $"HTTP {(int)res.StatusCode} {Trim(body)}");
        }
        catch (Exception exception)
        {
            return (false, exception.Message);
        }
    }

    /// <summary>
    /// Member names become JSON keys as written, such as RaceType, because the serializer is called
    /// without a naming policy.
    /// </summary>
    private static object SerializeRace(RaceOsOfficialRatingClient.UpcomingScheduleRace race) =>
        new
        {
            race.RaceType,
            race.EventType,
            race.Title,
            race.Track,
            race.Level,
            race.SrRank,
            race.SrTier,
            race.RaceMinutes,
            race.Classes,
            race.Setup,
            race.NextStartIso,
            race.SeriesId,
            race.EventId
        };

    private static string ComputeSignature(
        string json,
        string timestamp,
        string nonce,
        string secret)
    {
        // Timestamp, nonce and body are joined by newlines. The body must be, byte for byte, the
        // string that is sent, or the signature will not match.
        var format = timestamp + "\n" + nonce + "\n" + json;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty));
        // Returns the lowercase hex of the 32-byte HMAC, which is 64 characters; a null secret
        // becomes an empty key.
        return Convert.ToHexString(
                hmac.ComputeHash(Encoding.UTF8.GetBytes(format)))
            .ToLowerInvariant();
    }

    private static string Trim(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces and text over 260 characters is cut, so a 300-character body
        // comes back as 263 characters.
        return value.Length <= 260 ? value : value[..260] + "...";
    }
}
