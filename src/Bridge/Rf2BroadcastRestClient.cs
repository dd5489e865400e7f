/*
 * Wraps a local HTTP REST service in a client that reads replay state, session time and standings,
 * and sends PUT commands for camera, focus, replay mode, replay commands and replay seeking.
 * Command methods return an (Accepted, Reason) tuple carrying a reason code, and the read methods
 * return null when the state is unknown. The listed network, timeout and JSON failures are caught
 * rather than thrown. Writes are guarded by fixed allow-lists and ranges, and replay commands and
 * seeks are sent only after ReplayActiveAsync reports true. SetReplayActiveAsync and FocusAsync
 * read, write, wait and read again to confirm the change.
 */
using TalvaVik.Models;

namespace TalvaVik.Bridge;

internal sealed class Rf2BroadcastRestClient
{
    /// <summary>
    /// Every request path is appended directly to this base.
    /// </summary>
    private const string BaseUrl = "http://127.0.0.1:5397";

    /// <summary>
    /// Static, so one client serves every call and instance. The 2-second timeout surfaces as
    /// TaskCanceledException, which each caller catches.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(2)
    };

    /// <summary>rF2 cameras modifiables (TIMING_SCORING_VIRTUAL_CAM.TYPE_CAMERA) via PUT /rest/watch/focus/{canonical}/{group}/{blend}.</summary>
    private static readonly HashSet<string> AllowedCameras = new(StringComparer.Ordinal)
    {
        "SCV_TV_COCKPIT", "SCV_COCKPIT", "SCV_NOSECAM", "SCV_SWINGMAN", "SCV_TRACKSIDE", "SCV_SPECTATOR", "SCV_ONBOARD000"
    };

    /// <summary>
    /// Only these names are forwarded to the replayCommand path, and the ordinal comparer means
    /// case must match exactly.
    /// </summary>
    private static readonly HashSet<string> AllowedReplayCommands = new(StringComparer.Ordinal)
    {
        "VCRCOMMAND_PLAY", "VCRCOMMAND_STOP", "VCRCOMMAND_SLOW", "VCRCOMMAND_FORWARDSCAN", "VCRCOMMAND_REVERSESCAN"
    };

    /// <summary>
    /// Always reports false in this code.
    /// </summary>
    public bool ExperimentalCameraEnabled => false;

    /// <summary>
    /// Sends an empty-body PUT and accepts any 2xx, so 204 gives "rf2_command_ack_http_204" and 404
    /// gives "rf2_http_404". Connection and timeout failures become "rf2_connection_" plus the
    /// exception type name, and other exception types propagate.
    /// </summary>
    private static async Task<(bool Accepted, string Reason)> PutLocalAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, BaseUrl + path);
        try
        {
            using var response = await Client.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (true, "rf2_command_ack_http_" + (int)response.StatusCode)
                : (false, "rf2_http_" + (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "rf2_connection_" + ex.GetType().Name);
        }
    }

    /// <summary>Sélection directe d'une caméra rF2 modifiable via l'API native.</summary>
    public Task<(bool Accepted, string Reason)> SetCameraAsync(string cameraType, string group = "GROUP1")
    {
        // Both the camera name and the group must come from fixed sets, or nothing is sent, so
        // ("SCV_TRACKSIDE", "GROUP5") returns rf2_camera_invalid_enum.
        if (!AllowedCameras.Contains(cameraType) || group is not ("GROUP1" or "GROUP2" or "GROUP3" or "GROUP4"))
            return Task.FromResult((false, "rf2_camera_invalid_enum"));
        // The final blend segment is always false.
        return PutLocalAsync($"/rest/watch/focus/{cameraType}/{group}/false");
    }

    /// <summary>Focus *explicite* sur un slot, avec re-validation juste avant l'écriture: le slot doit
    /// figurer une seule fois dans le classement actuel; hors-grille ⇒ refus.</summary>
    public async Task<(bool Accepted, string Reason)> FocusSlotAsync(int slotId)
    {
        // Range check rejects before any network call.
        if (slotId is < 0 or > 100_000)
            return (false, "rf2_slot_invalid");
        try
        {
            var standings = await StandingsAsync().ConfigureAwait(false);
            // Exactly one row must carry this slot, so zero rows or a duplicate both reject
            // without writing.
            if (standings.Count(row => ReadInt(row, "slotID") == slotId) != 1)
                return (false, "rf2_slot_not_in_current_standings");
            // Goes through PutLocalAsync, so any 2xx counts as accepted here, unlike FocusAsync,
            // which requires 204.
            return await PutLocalAsync($"/rest/watch/focus/{slotId}").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // InvalidOperationException arrives from StandingsAsync when the standings root is not
            // an array.
            return (false, "rf2_focus_slot_" + ex.GetType().Name);
        }
    }

    public async Task<bool?> ReplayActiveAsync()
    {
        try
        {
            using var response = await Client.GetAsync(BaseUrl + "/rest/watch/replay/isActive").ConfigureAwait(false);
            // A non-success status throws here and ends in the catch, yielding null.
            response.EnsureSuccessStatusCode();
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            // Accepts JSON true/false, an Int32 (nonzero means true, so 1 gives true and 0 gives
            // false) or a string bool.TryParse accepts. Anything else, such as 1.5, null or "yes",
            // gives null, meaning unknown.
            return root.ValueKind switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.Number when root.TryGetInt32(out var n) => n != 0,
                System.Text.Json.JsonValueKind.String when bool.TryParse(root.GetString(), out var b) => b,
                _ => null
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public async Task<double?> CurrentEventTimeAsync()
    {
        try
        {
            using var response = await Client.GetAsync(BaseUrl + "/rest/watch/sessionInfo").ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Only a finite JSON number strictly between 0 and 604800 seconds (seven days) is
            // returned. A zero, a negative value or a string like "12.5" gives null.
            return TryValue(document.RootElement, "currentEventTime", out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.Number
                && value.TryGetDouble(out var seconds)
                && !double.IsNaN(seconds) && !double.IsInfinity(seconds) && seconds is > 0 and < 604_800
                    ? seconds
                    : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public async Task<(bool Accepted, string Reason)> SetReplayActiveAsync(bool desired)
    {
        // The only write used is toggleActive, which flips the state, so an unknown current state
        // refuses rather than risk flipping the wrong way.
        var before = await ReplayActiveAsync().ConfigureAwait(false);
        if (!before.HasValue)
            return (false, "rf2_replay_state_unknown_no_toggle");
        // Already in the desired state: accepted with no write.
        if (before.Value == desired)
            return (true, "rf2_replay_already_" + (desired ? "on" : "live"));
        var toggle = await PutLocalAsync("/rest/watch/replay/toggleActive").ConfigureAwait(false);
        // A failed toggle passes PutLocalAsync's own reason through unchanged.
        if (!toggle.Accepted)
            return toggle;
        // Waits 220 ms before re-reading, so the check sees the state after the toggle.
        await Task.Delay(220).ConfigureAwait(false);
        var after = await ReplayActiveAsync().ConfigureAwait(false);
        // A null or unchanged re-read does not equal desired and reports not confirmed.
        return after == desired ? (true, desired ? "rf2_replay_confirmed" : "rf2_live_confirmed") : (false, "rf2_replay_toggle_not_confirmed");
    }

    public async Task<(bool Accepted, string Reason)> ReplayCommandAsync(string replayCommand)
    {
        if (!AllowedReplayCommands.Contains(replayCommand))
            return (false, "rf2_replay_invalid_command");
        var active = await ReplayActiveAsync().ConfigureAwait(false);
        // Covers both false and unknown (null).
        if (active != true)
            return (false, "rf2_replay_inactive");
        return await PutLocalAsync("/rest/watch/replayCommand/" + replayCommand).ConfigureAwait(false);
    }

    public async Task<(bool Accepted, string Reason)> SetReplayTimeAsync(double eventSeconds)
    {
        // Zero is allowed here, though CurrentEventTimeAsync never returns it.
        if (double.IsNaN(eventSeconds) || double.IsInfinity(eventSeconds) || eventSeconds is < 0 or > 604_800)
            return (false, "rf2_replay_time_invalid");
        var active = await ReplayActiveAsync().ConfigureAwait(false);
        if (active != true)
            return (false, "rf2_replay_inactive");
        // The invariant culture keeps '.' as the separator in any locale, with three decimals:
        // 75.5 becomes "75.500" and 1234.56789 becomes "1234.568".
        var invariant = eventSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        return await PutLocalAsync("/rest/watch/replayTime/" + invariant).ConfigureAwait(false);
    }

    public Task<(bool Accepted, string Reason)> TrySetCameraExperimentalAsync(RaceLiveEntrySnapshot target, int cameraType = 4)
    {
        // Maps indexes 0 to 6 to camera names, and the default 4 gives SCV_TRACKSIDE. Any other
        // index yields "INVALID", which is absent from AllowedCameras, so SetCameraAsync rejects
        // it with rf2_camera_invalid_enum.
        var canon = cameraType switch
        {
            0 => "SCV_TV_COCKPIT",
            1 => "SCV_COCKPIT",
            2 => "SCV_NOSECAM",
            3 => "SCV_SWINGMAN",
            4 => "SCV_TRACKSIDE",
            5 => "SCV_SPECTATOR",
            6 => "SCV_ONBOARD000",
            _ => "INVALID"
        };
        // Uses the default group, GROUP1.
        return SetCameraAsync(canon);
    }

    private static async Task<List<System.Text.Json.JsonElement>> StandingsAsync()
    {
        using var response = await Client.GetAsync(BaseUrl + "/rest/watch/standings").ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new InvalidOperationException("rF2 standings: format JSON inattendu");
        // Each element is cloned because elements of the document become unusable once it is
        // disposed at method exit. HTTP errors and the non-array case propagate to the callers'
        // catch blocks.
        return doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
    }

    private static bool Matches(System.Text.Json.JsonElement row, RaceLiveEntrySnapshot entry)
    {
        var name = ReadString(row, "driverName");
        var position = ReadInt(row, "position");
        // Identity means a non-blank name that matches after trimming, ignoring case, plus an
        // equal position.
        return !string.IsNullOrWhiteSpace(name) &&
               string.Equals(name.Trim(), entry.DriverName.Trim(), StringComparison.OrdinalIgnoreCase) &&
               position == entry.Position;
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case. For a non-object it returns
    /// false with a default value.
    /// </summary>
    private static bool TryValue(System.Text.Json.JsonElement item, string field, out System.Text.Json.JsonElement value)
    {
        value = default;
        if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
            return false;
        foreach (var property in item.EnumerateObject())
        {
            if (!string.Equals(property.Name, field, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }

        return false;
    }

    private static string ReadString(System.Text.Json.JsonElement item, string field)
    {
        // A missing or non-string field reads as "".
        return TryValue(item, field, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    private static int? ReadInt(System.Text.Json.JsonElement item, string field)
    {
        // Non-integer numbers such as 3.5, or values beyond the Int32 range, read as null.
        return TryValue(item, field, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;
    }

    private static bool ReadFocused(System.Text.Json.JsonElement item)
    {
        // Only the JSON literal true counts, checked on hasFocus and then on focus, so "true" as a
        // string or 1 does not.
        return TryValue(item, "hasFocus", out var focus) && focus.ValueKind == System.Text.Json.JsonValueKind.True ||
               TryValue(item, "focus", out var legacy) && legacy.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    public async Task<(bool Accepted, string Reason)> FocusAsync(RaceLiveEntrySnapshot entry)
    {
        // Rejects without any request when the slot is out of range, the position is below 1, the
        // name is blank, or the entry is retired, in the garage or in the pits.
        if (entry.SlotId is < 0 or > 100_000 || entry.Position < 1 || string.IsNullOrWhiteSpace(entry.DriverName) ||
            entry.IsRetired || entry.InGarage || entry.InPits)
            return (false, "rf2_focus_invalid_target");

        try
        {
            var standings = await StandingsAsync().ConfigureAwait(false);
            var matches = standings.Where(row => Matches(row, entry)).ToList();
            // Exactly one standings row must match the name and position.
            if (matches.Count != 1)
                return (false, "rf2_rest_identity_not_unique_or_missing");
            var row = matches[0];
            // Cross-checks every integer id field present against SlotId, skipping absent or
            // non-integer fields, so a row {"id": 7} for SlotId 12 rejects. Name lookup ignores
            // case, so slotId and slotID resolve to the same property.
            foreach (var field in new[] { "id", "slotId", "vehicleId", "slotID" })
            {
                var value = ReadInt(row, field);
                if (value is not null && value != entry.SlotId)
                    return (false, "rf2_rest_native_slot_mismatch");
            }

            // Already focused: accepted with no PUT.
            if (ReadFocused(row))
                return (true, "rf2_already_focused");

            using var request = new HttpRequestMessage(HttpMethod.Put, BaseUrl + "/rest/watch/focus/" + entry.SlotId);
            using var response = await Client.SendAsync(request).ConfigureAwait(false);
            // Only 204 counts as success here, so a 200 returns rf2_focus_http_200.
            if (response.StatusCode != System.Net.HttpStatusCode.NoContent)
                return (false, "rf2_focus_http_" + (int)response.StatusCode);

            // After 250 ms the standings are read again. The change is confirmed only if exactly
            // one row both matches the entry and shows focus.
            await Task.Delay(250).ConfigureAwait(false);
            standings = await StandingsAsync().ConfigureAwait(false);
            var focused = standings.Where(item => Matches(item, entry) && ReadFocused(item)).ToList();
            return focused.Count == 1 ? (true, "rf2_focus_confirmed") : (false, "rf2_put_204_focus_not_confirmed");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Failures from StandingsAsync or SendAsync become "rf2_rest_error_" plus the
            // exception type name.
            return (false, "rf2_rest_error_" + ex.GetType().Name);
        }
    }
}
