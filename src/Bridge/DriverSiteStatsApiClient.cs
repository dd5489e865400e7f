/*
 * Fetches the signed-in driver's site profile over HTTP and turns the JSON answer into a
 * DriverSiteStats object. GetAsync adds the escaped account to the base URL as a query value, maps
 * a 404 to null and throws on any other failure.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalvaVik.Bridge;

/// <summary>
/// Site profile of the signed-in driver (name, country, role, avatar, SRH ratings and counters).
/// </summary>
internal class DriverSiteStatsApiClient
{
    private const string StatsUrl = "https://driver-portal.example/api/bridge/driver-stats/";

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Fields missing from the answer keep these defaults, so Role reads "DRIVER" and the strings
    /// are empty.
    /// </summary>
    internal class DriverSiteStats
    {
        [JsonPropertyName("driver_name")] public string DriverName { get; set; } = string.Empty;
        [JsonPropertyName("country")] public string Country { get; set; } = string.Empty;
        [JsonPropertyName("role")] public string Role { get; set; } = "DRIVER";
        [JsonPropertyName("avatar_url")] public string AvatarUrl { get; set; } = string.Empty;
        [JsonPropertyName("has_srh")] public bool HasSrh { get; set; }
        [JsonPropertyName("srh_enabled")] public bool SrhEnabled { get; set; }
        [JsonPropertyName("races")] public int Races { get; set; }
        [JsonPropertyName("wins")] public int Wins { get; set; }
        [JsonPropertyName("podiums")] public int Podiums { get; set; }
        [JsonPropertyName("srh_dr")] public double SrhDr { get; set; }
        [JsonPropertyName("srh_dr_badge")] public string SrhDrBadge { get; set; } = string.Empty;
        [JsonPropertyName("srh_sr")] public double SrhSr { get; set; }
        [JsonPropertyName("srh_sr_badge")] public string SrhSrBadge { get; set; } = string.Empty;
    }

    /// <summary>
    /// Null when the site does not know the account (404). Other HTTP errors and network failures
    /// throw, so the caller keeps its cached profile.
    /// </summary>
    public async Task<DriverSiteStats?> GetAsync(string account)
    {
        // A null account is sent as an empty query value.
        using var response = await _httpClient.GetAsync(StatsUrl + "?account=" + Uri.EscapeDataString(account ?? string.Empty)).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        // This runs after the 404 check, so only a 404 gives null. Any other non-success status
        // throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Default serializer options match property names case-sensitively. A body of JSON null
        // also returns null.
        return JsonSerializer.Deserialize<DriverSiteStats>(text);
    }
}
