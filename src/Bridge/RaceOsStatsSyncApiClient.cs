/*
 * Posts the driver's official statistics and rating status as signed JSON. SendAsync first decides
 * whether anything is worth sending, then checks the account. It builds a payload in which absent
 * stats or rating show as null, zero or empty fields, each part carrying a flag saying whether it
 * was fetched. The exact string is signed with ComputeSignature and posted. Serialization and
 * network failures alike come back as a false result with text rather than an exception.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalvaVik.Bridge;

internal sealed class RaceOsStatsSyncApiClient
{
    /// <summary>
    /// The timeout is 10 seconds; expiry surfaces as an exception and becomes a failed result.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public async Task<(bool Ok, string Body)> SendAsync(
        RaceOsOfficialRatingClient.OfficialStatistics? stats,
        LmuRestValuesEnricher.RaceControlRatingStatus rating,
        string authenticatedUser,
        int authenticatedUserId)
    {
        // A rating counts only when it is authenticated, available and carries at least one rank
        // or metric; tiers and progress alone do not qualify.
        var hasRating = rating.Authenticated && rating.Available &&
            (!string.IsNullOrWhiteSpace(rating.DriverRank) ||
             rating.DriverMetric.HasValue ||
             !string.IsNullOrWhiteSpace(rating.SafetyRank) ||
             rating.SafetyMetric.HasValue);
        // Identity alone, meaning an authenticated in-game name, is enough to send a profile with
        // no stats and no rating.
        var hasIdentity = rating.Authenticated && !string.IsNullOrWhiteSpace(rating.InGameName);

        // The profile check runs before the account check, so with nothing to send the caller sees
        // the profile message even when no account is set.
        if (stats is null && !hasRating && !hasIdentity)
        {
            return (false, "Profil RaceOS absent");
        }

        if (authenticatedUserId <= 0 || string.IsNullOrWhiteSpace(authenticatedUser))
        {
            return (false, "Compte BrinoDex non authentifié");
        }

        try
        {
            // Counts are null without stats and clamped at zero otherwise, so Dnfs of -1 goes out
            // as 0. Without a rating, metrics are null and ranks, tiers and progress are empty or
            // zero, and the two fetched flags tell a real zero from a missing value. Name and
            // nationality depend only on authentication.
            var payload = JsonSerializer.Serialize(new
            {
                @event = "raceos_official_profile",
                game = "lmu",
                owner_username = authenticatedUser,
                owner_user_id = authenticatedUserId,

                stats_fetched = stats is not null,
                races = stats is null ? (int?)null : Math.Max(0, stats.Races),
                wins = stats is null ? (int?)null : Math.Max(0, stats.Wins),
                podiums = stats is null ? (int?)null : Math.Max(0, stats.Podiums),
                top5 = stats is null ? (int?)null : Math.Max(0, stats.Top5),
                dnfs = stats is null ? (int?)null : Math.Max(0, stats.Dnfs),
                fastest_laps = stats is null ? (int?)null : Math.Max(0, stats.FastestLaps),
                laps_completed = stats is null ? (int?)null : Math.Max(0, stats.LapsCompleted),
                pole_positions = stats is null ? (int?)null : Math.Max(0, stats.PolePositions),

                rating_fetched = hasRating,
                driver_metric = hasRating ? rating.DriverMetric : null,
                driver_rank = hasRating ? rating.DriverRank : string.Empty,
                driver_tier = hasRating ? rating.DriverTier : 0,
                driver_progress = hasRating ? rating.DriverProgress : 0,
                safety_metric = hasRating ? rating.SafetyMetric : null,
                safety_rank = hasRating ? rating.SafetyRank : string.Empty,
                safety_tier = hasRating ? rating.SafetyTier : 0,
                safety_progress = hasRating ? rating.SafetyProgress : 0,
                in_game_name = rating.Authenticated ? (rating.InGameName ?? string.Empty).Trim() : string.Empty,
                nationality = rating.Authenticated ? (rating.Nationality ?? string.Empty).Trim() : string.Empty
            });

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var nonce = Guid.NewGuid().ToString("N");
            var signature = ComputeSignature(
                payload, timestamp, nonce,
                "REPLACE_WITH_BRIDGE_SIGNING_SECRET");

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://racing-portal.example/api/bridge/raceos-stats/");

            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("X-SRH-Timestamp", timestamp);
            request.Headers.TryAddWithoutValidation("X-SRH-Nonce", nonce);
            request.Headers.TryAddWithoutValidation("X-SRH-Signature", signature);
            request.Headers.TryAddWithoutValidation("X-SRH-Bridge-User-Id",
                authenticatedUserId.ToString(CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("X-SRH-Bridge-Username", authenticatedUser);
            request.Headers.TryAddWithoutValidation("User-Agent", "TalvaVik/v1.16.18");

            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (true, Trim(body))
                : (false, $"HTTP {(int)response.StatusCode} {Trim(body)}");
        }
        catch (Exception exception)
        {
            return (false, exception.Message);
        }
    }

    private static string ComputeSignature(
        string json,
        string timestamp,
        string nonce,
        string secret)
    {
        // Uses the same scheme as the schedule client: timestamp, nonce and body joined by
        // newlines, HMAC-SHA256 keyed with the UTF-8 secret, lowercase hex.
        var format = timestamp + "\n" + nonce + "\n" + json;
        var secretBytes = Encoding.UTF8.GetBytes(secret ?? string.Empty);
        var formatBytes = Encoding.UTF8.GetBytes(format);
        using var hmac = new HMACSHA256(secretBytes);
        var signature = hmac.ComputeHash(formatBytes);
        return Convert.ToHexString(signature).ToLowerInvariant();
    }

    private static string Trim(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        // The cap is 220 characters here, so a 250-character body returns as 223 characters with
        // the ellipsis.
        return value.Length <= 220 ? value : value[..220] + "...";
    }
}
