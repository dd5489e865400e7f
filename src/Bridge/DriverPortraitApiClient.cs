using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace TalvaVik.Bridge;

/// <summary>
/// Team names from the site's driver identities. A lookup never blocks: an unknown driver queues
/// one background read of the identity endpoint and the name shows on a later call.
/// </summary>
internal static class DriverPortraitApiClient
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly ConcurrentDictionary<string, string?> TeamNames = new(StringComparer.OrdinalIgnoreCase);

    public static string? GetCachedTeamName(string driverName, string steamId)
    {
        string key = !string.IsNullOrWhiteSpace(steamId) ? "steam:" + steamId.Trim() : "name:" + (driverName ?? string.Empty).Trim();
        if (key.Length <= 5) return null;
        if (TeamNames.TryGetValue(key, out var cached)) return cached;
        // The null entry marks the lookup as queued, so each driver is fetched once per run.
        if (TeamNames.TryAdd(key, null))
            _ = FetchTeamNameAsync(key, driverName ?? string.Empty, steamId ?? string.Empty);
        return null;
    }

    private static async Task FetchTeamNameAsync(string key, string driverName, string steamId)
    {
        try
        {
            string url = ApiConfig.DriverIdentityUrl + "?driver_name=" + Uri.EscapeDataString(driverName.Trim()) + "&steam_id=" + Uri.EscapeDataString(steamId.Trim());
            using var response = await HttpClient.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("team_name", out var team)
                && team.ValueKind == JsonValueKind.String)
                TeamNames[key] = team.GetString();
        }
        catch
        {
        }
    }
}
