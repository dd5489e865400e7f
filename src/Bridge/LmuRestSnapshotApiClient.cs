/*
 * Keeps a throttled cache of JSON responses from a local game REST server, uploads that cache with
 * race summaries to a remote snapshot endpoint, and drives the server's spectator camera, replay
 * and race-start commands. SendLatestAsync is the periodic entry point: it picks a few due
 * endpoints by priority and age, refreshes them through RefreshDueEndpointsAsync and
 * ReadLocalEndpointAsync, then builds the upload from the cache and posts it with PostJsonAsync.
 * The camera side (SetFocusVehicleAsync, EnsureBroadcastFocusSafeAsync) reads the cached standings
 * to find slot ids and to keep a per-session set of forbidden slots. All access to the cache, the
 * timestamps and the forbidden slots happens under _cacheLock, and ClearCache resets all three
 * together. The command methods report failures as (Ok, Message) tuples carrying a step trace
 * rather than throwing, while cancellation of the caller's own token is let through.
 */
using System.Globalization;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalvaVik.Models;
using TalvaVik.Utils;

namespace TalvaVik.Bridge;

/// <summary>
/// Client REST snapshot LMU.
/// Principe: le bridge sert un cache local à haut débit, puis upload ce cache vers DORSANEX.
/// Les endpoints LMU sont rafraîchis en round-robin avec des intervalles différents,
/// jamais tous en boucle brute simultanée.
/// </summary>
internal sealed class LmuRestSnapshotApiClient
{
    /// <summary>
    /// Per-endpoint schedule entry. Path is appended to the local base address, and RefreshMs is
    /// how old a cached result must be before it is read again. A lower Priority is read first when
    /// several entries are due, OmitLargeData drops the parsed body from the stored payload, and a
    /// MaxArrayItems of 0 means no item limit.
    /// </summary>
    private sealed record EndpointConfig(string Path, int RefreshMs, int Priority = 50, bool OmitLargeData = false, int MaxArrayItems = 0);
    /// <summary>
    /// Used only for the upload. Its 3-second timeout surfaces as an exception caught in
    /// PostJsonAsync, not as caller cancellation.
    /// </summary>
    private readonly HttpClient _siteHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Latest stored payload per endpoint key, with keys compared ignoring case. Failed reads are
    /// stored too, as dictionaries with ok=false, so a failing endpoint counts as cached and waits
    /// its full RefreshMs before the next try.
    /// </summary>
    private readonly Dictionary<string, object?> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last read attempt per key, whether it succeeded or not. SendLatestAsync uses it
    /// to decide what is due and, among equal priorities, to read the oldest entry first.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastReadUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _cache, _lastReadUtc and _broadcastForbiddenSlots. Methods whose names end in Locked
    /// expect the caller to hold it already.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Slots seen with a terminal finish status (DNF, DSQ, DNS, DQ, RETIRED) in the standings.
    /// Entries are only added, never removed, until ClearCache runs. A slot therefore stays
    /// excluded from broadcast focus for the rest of the session, even if later standings no longer
    /// show that status. Garage-stall entries are not added here, because that state can end.
    /// </summary>
    private readonly HashSet<int> _broadcastForbiddenSlots = new();

    /// <summary>
    /// Shared by every local request. Its 4.5 s timeout sits above LocalReadTimeoutMs, so the
    /// per-request token usually fires first. When HttpClient's own timeout fires, it shows up as a
    /// cancellation the caller did not request, which the catch filters below treat as an ordinary
    /// failure.
    /// </summary>
    private static readonly HttpClient LocalHttp = new HttpClient { Timeout = TimeSpan.FromMilliseconds(4500) };

    /// <summary>
    /// Size of the semaphore in RefreshDueEndpointsAsync. At 1, the due endpoints of one cycle are
    /// read one after another even though they are all started together.
    /// </summary>
    private const int MaxConcurrentLocalReads = 1;
    /// <summary>
    /// Cap on scheduled reads per SendLatestAsync cycle. The weather rule in SendLatestAsync can
    /// add one more, so a cycle reads up to three endpoints.
    /// </summary>
    private const int MaxEndpointReadsPerCycle = 2;
    /// <summary>
    /// Time limit for each base address tried by ReadLocalEndpointAsync, linked to the caller's
    /// token.
    /// </summary>
    private const int LocalReadTimeoutMs = 4000;
    /// <summary>
    /// Maximum number of characters kept in "raw" when a successful response is not parseable JSON.
    /// </summary>
    private const int RawTruncateLength = 2500;
    /// <summary>
    /// Responses above this many UTF-8 bytes keep only a preview in BuildOkPayload, whatever the
    /// endpoint's own settings say.
    /// </summary>
    private const int FullJsonByteSafetyLimit = 800_000;

    /// <summary>
    /// Scheduling table, keyed by the names used throughout the cache and the upload. Priorities
    /// need not be unique: several entries share 2, 4 and 8. Because OrderBy in SendLatestAsync is
    /// stable, ties are broken by last read time and then by table order. An entry with a short
    /// RefreshMs and a low priority number, such as the 1-second incidents entry at priority 2, is
    /// due on most cycles and takes a read slot from lower-priority entries each time.
    /// </summary>
    private static readonly Dictionary<string, EndpointConfig> Endpoints = new(StringComparer.OrdinalIgnoreCase)
    {
        ["watch_standings"] = new("/rest/watch/standings", 5000, 1),
        ["watch_session_info"] = new("/rest/watch/sessionInfo", 5000, 2),
        ["watch_incidents"] = new("/rest/watch/getIncidentsList/2", 1000, 2),
        ["sessions_game_state"] = new("/rest/sessions/GetGameState", 5000, 3),
        ["race_allowed_to_start"] = new("/rest/race/getAllowedToStartRacing", 10_000, 4),
        ["replay_is_active"] = new("/rest/replay/isActive", 5000, 10),
        ["replay_camera_info"] = new("/rest/replay/CameraController/getCameraInfo", 10000, 11, OmitLargeData: true),
        ["sessions_info_for_event"] = new("/rest/sessions/GetSessionsInfoForEvent", 15_000, 5, OmitLargeData: true),
        ["sessions_amount"] = new("/rest/sessions/amount", 15_000, 6),
        ["sessions_weather"] = new("/rest/sessions/weather", 5000, 4),
        ["garage_condition"] = new("/rest/garage/getVehicleCondition", 30_000, 8),
        ["garage_tireinfo"] = new("/rest/garage/tireinfo", 30_000, 9),
        ["garage_brakeinfo"] = new("/rest/garage/brakeinfo", 90_000, 21),
        ["garage_summary"] = new("/rest/garage/summary", 60_000, 22),
        ["sessions_opponents"] = new("/rest/sessions/opponents", 120_000, 25, OmitLargeData: true, MaxArrayItems: 40),
        ["watch_standings_history"] = new("/rest/watch/standings/history", 180_000, 80, OmitLargeData: true),
        ["watch_trackmap"] = new("/rest/watch/trackmap", 300_000, 90, OmitLargeData: true),
        ["sessions_opponents_all"] = new("/rest/sessions/opponents/all", 300_000, 91, OmitLargeData: true),
        ["garage_data"] = new("/rest/garage/getPlayerGarageData", 60_000, 92, OmitLargeData: true),
        ["race_car"] = new("/rest/race/car", 120_000, 93, OmitLargeData: true),
        ["race_track"] = new("/rest/race/track", 120_000, 94),
        ["multiplayer_teams"] = new("/rest/multiplayer/teams", 120_000, 95, OmitLargeData: true),
        ["multiplayer_join_state"] = new("/rest/multiplayer/join/state", 120_000, 96),
        ["hud"] = new("/rest/hud", 120_000, 97, OmitLargeData: true),
        ["profile"] = new("/rest/profile/", 120_000, 98),
        ["profile_info"] = new("/rest/profile/profileInfo/getProfileInfo", 120_000, 7),
        ["multiplayer_steam_status"] = new("/rest/multiplayer/steam/status", 30_000, 8),
        ["strategy_overall"] = new("/rest/strategy/overall", 10_000, 15, OmitLargeData: true, MaxArrayItems: 50),
        ["strategy_usage"] = new("/rest/strategy/usage", 15_000, 16, OmitLargeData: true),
        ["sessions_all_vehicles"] = new("/rest/sessions/getAllVehicles", 300_000, 99, OmitLargeData: true, MaxArrayItems: 12),
    };


    /// <summary>
    /// Resets all per-session state at once. The next SendLatestAsync then treats every endpoint as
    /// missing, and the forbidden-slot set starts empty.
    /// </summary>
    public void ClearCache()
    {
        lock (_cacheLock)
        {
            _cache.Clear();
            _lastReadUtc.Clear();
            _broadcastForbiddenSlots.Clear();
        }
    }

    /// <summary>
    /// Focuses a known slot id directly, with no candidate search and no standings refresh. The
    /// result follows FocusSlotWithSinglePutAsync, including its read-back check.
    /// </summary>
    public async Task<(bool Ok, string Message)> SetFocusSlotAsync(int slotId, string reason, CancellationToken cancellationToken = default)
    {
        return await FocusSlotWithSinglePutAsync(slotId, reason, cancellationToken: cancellationToken, allowSafetyReplacement: true);
    }

    /// <summary>
    /// Focuses the camera on a driver when only a race-live entry is known. The standings are
    /// refreshed first, so candidate resolution and the forbidden-slot set work on current data. Up
    /// to eight candidates are then tried in order, and the first slot whose focus is accepted
    /// wins. cameraType only reaches the message text of each attempt.
    /// </summary>
    public async Task<(bool Ok, string Message)> SetFocusVehicleAsync(RaceLiveEntrySnapshot target, string reason, int cameraType = 4, bool allowSafetyReplacement = true, CancellationToken cancellationToken = default)
    {
        await RefreshWatchStandingsOnceForCameraAsync(cancellationToken);

        // Negative ids and duplicates are dropped before the cap, so at most eight distinct usable
        // slots are tried. ResolveFocusSlotCandidates puts target.SlotId first.
        var candidates = ResolveFocusSlotCandidates(target)
            .Where(id => id >= 0)
            .Distinct()
            .Take(8)
            .ToList();

        if (candidates.Count == 0)
            return (false, "BROADCAST_DIRECTOR_AI focus impossible: aucun slotID trouvé pour " + DescribeTarget(target) + " reason=" + reason);

        // Holds one "slotN:ok|fail:message" line per attempt, so a failed call reports why each
        // candidate was rejected.
        var diagnostics = new List<string>();
        foreach (var candidateSlot in candidates)
        {
            var focusResult = await FocusSlotWithSinglePutAsync(candidateSlot, reason, cameraType, cancellationToken, allowSafetyReplacement);
            diagnostics.Add($"slot{candidateSlot}:{(focusResult.Ok ? "ok" : "fail")}:{focusResult.Message}");
            if (focusResult.Ok)
                return (true, $"BROADCAST_DIRECTOR_AI CAMERA OK {DescribeTarget(target)} slotID={candidateSlot} reason={reason} · {focusResult.Message} · candidates={string.Join(',', candidates)}");
        }

        // The message ends with the last eight attempt lines, which under the cap of eight is all
        // of them.
        return (false, $"BROADCAST_DIRECTOR_AI CAMERA FAILED {DescribeTarget(target)} reason={reason} · candidates={string.Join(',', candidates)} · {string.Join(" | ", diagnostics.TakeLast(8))}");
    }

    /// <summary>
    /// Builds a short label for log messages from the non-blank parts of the target. Example: no
    /// driver name, car number " 7 ", category "Hypercar" and position 3 give "pilote inconnu #7
    /// Hypercar P3". A position of 0 or less is left out.
    /// </summary>
    private static string DescribeTarget(RaceLiveEntrySnapshot target)
    {
        var name = string.IsNullOrWhiteSpace(target.DriverName) ? "pilote inconnu" : target.DriverName.Trim();
        var num = string.IsNullOrWhiteSpace(target.CarNumber) ? "" : " #" + target.CarNumber.Trim();
        var cat = string.IsNullOrWhiteSpace(target.CarCategory) ? "" : " " + target.CarCategory.Trim();
        var pos = target.Position > 0 ? $" P{target.Position}" : "";
        return (name + num + cat + pos).Trim();
    }

    /// <summary>
    /// Delegates to FocusSlotWithSinglePutAsync with its default camera type 4 and returns that
    /// result unchanged.
    /// </summary>
    private async Task<(bool Ok, string Message)> TryFocusPilotCandidateAsync(int slotId, string reason, CancellationToken cancellationToken = default)
    {
        return await FocusSlotWithSinglePutAsync(slotId, reason, cancellationToken: cancellationToken, allowSafetyReplacement: true);
    }

    /// <summary>
    /// Sends one PUT for the slot, then reads the focus back to check it. Example with slotId 7: a
    /// read-back of 7 gives verified=True. A read-back of 3 gives mismatch=True and Ok false, even
    /// on HTTP 200. An unreadable focus leaves both flags false, and Ok then follows the HTTP
    /// status alone.
    /// </summary>
    private async Task<(bool Ok, string Message)> FocusSlotWithSinglePutAsync(int slotId, string reason, int cameraType = 4, CancellationToken cancellationToken = default, bool allowSafetyReplacement = true)
    {
        try
        {
            // The linked source ends the request on either the caller's token or the 900 ms limit.
            // Only the caller's cancellation propagates, because the catch filter below lets an
            // OperationCanceledException through only when cancellationToken itself is cancelled.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromMilliseconds(900));

            var focusUrl = $"http://localhost:6397/rest/watch/focus/{slotId}";
            using var req = new HttpRequestMessage(HttpMethod.Put, focusUrl);
            req.Headers.Accept.Clear();
            req.Headers.Accept.ParseAdd("application/json,text/plain,*/*");
            // The URL carries only the slot id; the camera stays as it is.
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            // The 120 ms pause gives the server time to apply the focus before the read-back. The
            // pause and the read use the caller's token, not the 900 ms one, so they are not bound
            // by that limit. ReadCurrentWatchFocusSlotAsync applies its own 3.2 s limit.
            await Task.Delay(120, cancellationToken);
            var actualAfter = await ReadCurrentWatchFocusSlotAsync(cancellationToken);
            var verified = actualAfter.HasValue && actualAfter.Value == slotId;
            var mismatch = actualAfter.HasValue && actualAfter.Value != slotId;

            // Ok follows the HTTP status of the PUT and is false when the focus read back shows
            // another slot. Both flags also appear in the message text.
            return (res.IsSuccessStatusCode && !mismatch, $"FOCUS_ONLY_STRICT slot={slotId} actual={(actualAfter.HasValue ? actualAfter.Value.ToString() : "?")} verified={verified} mismatch={mismatch} cameraType={cameraType} putStart=0 put={(int)res.StatusCode} camera=unchanged reason={reason}");
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            // Timeouts from the 900 ms source or from HttpClient, and network errors, end here as
            // a failure that names the exception type.
            return (false, "slot_focus_exception=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Switches the camera type after a focus, using the focus endpoint's three-part form: camera
    /// type, group 0, advance false. A cameraType of 0 or less is taken as "leave the camera alone"
    /// and reported as success without any request. The request is bounded by 1.2 s and by the
    /// caller's token.
    /// </summary>
    private async Task<(bool Ok, string Message)> TryApplyPreferredCameraAfterFocusAsync(int slotId, string reason, int cameraType = 4, CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1200));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            if (cameraType <= 0)
                return (true, $"camera skipped cameraType={cameraType} slotID={slotId} reason={reason}");

            var advance = "false";
            var url = $"http://localhost:6397/rest/watch/focus/{cameraType}/0/{advance}";
            using var req = new HttpRequestMessage(HttpMethod.Put, url);
            req.Headers.Accept.Clear();
            req.Headers.Accept.ParseAdd("application/json");
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            await Task.Delay(120, cancellationToken);
            return (res.IsSuccessStatusCode, $"cameraType{cameraType}-after-focus-advance-false -> {(int)res.StatusCode} {res.ReasonPhrase} slotID={slotId} reason={reason}");
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            return (false, "cameraType-after-focus fail=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Déclenche le départ de course LMU via POST /rest/race/startRace.
    /// </summary>
    public async Task<(bool Ok, string Message)> StartRaceAsync(string reason, CancellationToken cancellationToken = default)
    {
        // Posts the race start and reports the HTTP status; the response body is not read. The
        // call gets 1.5 s combined with the caller's token. A timeout or network error becomes Ok
        // false, with the exception type in the message.
        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            using var req = new HttpRequestMessage(HttpMethod.Post, "http://localhost:6397/rest/race/startRace");
            req.Headers.Accept.ParseAdd("application/json,text/plain,*/*");

            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return (res.IsSuccessStatusCode, $"BROADCAST_DIRECTOR_AI startRace reason={reason} -> {(int)res.StatusCode} {res.ReasonPhrase}");
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            return (false, "BROADCAST_DIRECTOR_AI startRace erreur reason=" + reason + ": " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Sets the camera type during a replay by reusing SetWatchCameraModeRawAsync with group 0 and
    /// no advance, so the command may be tried against several local base addresses.
    /// </summary>
    private async Task<(bool Ok, string Message)> TrySetReplayCameraAsync(int cameraType, string reason, CancellationToken cancellationToken = default)
    {
        var camera = await SetWatchCameraModeRawAsync(cameraType, 0, false, "replay:" + reason, cancellationToken);
        return (camera.Ok, "BROADCAST_DIRECTOR_AI replay camera native-watch reason=" + reason + " · " + camera.Message);
    }

    /// <summary>
    /// Shows a replay of one incident. The call is refused unless a native incident was requested
    /// with a positive incidentTime. Otherwise it makes sure replay mode is active, sets camera
    /// type 4, seeks to incidentTime minus the pre-roll, and checks that replay is still active.
    /// Each step's log line goes into tr, so both success and failure messages carry the whole
    /// trace.
    /// </summary>
    public async Task<(bool Ok, string Message)> TriggerIncidentReplayAsync(int secondsBack, string reason, int targetSlotId = -1, bool nativeIncidentRequested = false, int incidentId = -1, double incidentTime = -1, CancellationToken cancellationToken = default)
    {
        // Example: 30 becomes 15 and 0 becomes 2. TrySeekDirectorNativeIncidentAsync repeats the
        // same clamp.
        secondsBack = Math.Clamp(secondsBack, 2, 15);

        if (!nativeIncidentRequested || incidentTime <= 0)
            return (false, $"BROADCAST_REPLAY_NATIVE_ONLY_REJECT reason={reason} native={nativeIncidentRequested} incidentTime={incidentTime:0.000}");

        var tr = new List<string>();

        try
        {
            // ReadReplayActiveStateAsync returns the replay-active flag as its Ok, not the success
            // of the request. An unreachable server therefore reads as inactive.
            var initialActiveBeforeActivate = await ReadReplayActiveStateAsync("beforeActivate", cancellationToken);
            tr.Add(initialActiveBeforeActivate.Message);

            if (!initialActiveBeforeActivate.Ok)
            {
                // The endpoint toggles, so it is only posted after a read said replay is off. The
                // state is then polled up to six times, first after 300 ms and then every 200 ms.
                // That waits at most 1.3 s before giving up.
                tr.Add(await PostReplayToggleAsync("activate", cancellationToken));
                var activationConfirmed = false;
                for (var attempt = 1; attempt <= 6; attempt++)
                {
                    await Task.Delay(attempt == 1 ? 300 : 200, cancellationToken);
                    var check = await ReadReplayActiveStateAsync($"activateCheck{attempt}", cancellationToken);
                    tr.Add(check.Message);
                    if (check.Ok) { activationConfirmed = true; break; }
                }

                if (!activationConfirmed)
                    return (false, "BROADCAST_REPLAY_NATIVE activation non confirmée reason=" + reason + " · " + string.Join(" | ", tr));
            }

            // The camera result is logged but does not stop the sequence. Only the seek and the
            // final active check can make the call fail.
            var camera4 = await TrySetReplayCameraAsync(4, reason, cancellationToken);
            tr.Add(camera4.Message);
            var seek = await TrySeekDirectorNativeIncidentAsync(targetSlotId, incidentId, incidentTime, secondsBack, reason, cancellationToken);
            tr.Add(seek.Message);
            if (!seek.Ok)
                return (false, "BROADCAST_REPLAY_NATIVE seek exact échoué reason=" + reason + " · " + string.Join(" | ", tr));

            // Short pause before the last read so the server has applied the seek. If replay
            // dropped out of active state after the seek, the call fails.
            await Task.Delay(180, cancellationToken);
            var activeAfterActivate = await ReadReplayActiveStateAsync("afterNativeExactSeek", cancellationToken);
            tr.Add(activeAfterActivate.Message);
            if (!activeAfterActivate.Ok)
                return (false, "BROADCAST_REPLAY_NATIVE replay non actif après seek reason=" + reason + " · " + string.Join(" | ", tr));

            return (true, $"BROADCAST_REPLAY_NATIVE_OK reason={reason} slot={targetSlotId} incidentTime={incidentTime:0.000} preRoll={secondsBack}s · " + string.Join(" | ", tr));
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            return (false, $"BROADCAST_REPLAY_NATIVE exception reason={reason}: {ex.GetType().Name}:{TrimForLog(ex.Message, 120)}");
        }
    }

    /// <summary>
    /// Positionne le replay sur l'instant de l'incident moins un pré-roll de 2 à 15 secondes
    /// via PUT /rest/watch/replaytime/{secondes}.
    /// </summary>
    private async Task<(bool Ok, string Message)> TrySeekDirectorNativeIncidentAsync(int targetSlotId, int requestedIncidentId, double requestedIncidentTime, int preRollSeconds, string reason, CancellationToken cancellationToken = default)
    {
        // Computes the seek point as incidentTime minus the pre-roll, floored at 0, and sends it
        // as the replay time. Example: an incident at 125.4 s with a 5 s pre-roll seeks to 120.4.
        // An incident at 3.0 s with the same pre-roll seeks to 0. Only the caller's token and the
        // client timeout bound the request.
        try
        {
            if (requestedIncidentTime <= 0)
                return (false, "native incident exact seek refusé: incident_time absent");

            preRollSeconds = Math.Clamp(preRollSeconds, 2, 15);
            var directSeekTime = Math.Max(0, requestedIncidentTime - preRollSeconds);
            // The value is formatted with the invariant culture, so the decimal separator is
            // always a dot whatever the machine's locale.
            using var directSeek = new HttpRequestMessage(
                HttpMethod.Put,
                "http://localhost:6397/rest/watch/replaytime/"
                + directSeekTime.ToString(CultureInfo.InvariantCulture));
            directSeek.Headers.Accept.ParseAdd("application/json");
            using var directRes = await LocalHttp.SendAsync(directSeek, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // The body is read on success and failure alike, and up to 100 characters of it go
            // into the message.
            var directBody = (await directRes.Content.ReadAsStringAsync(cancellationToken)).Trim();
            if (!directRes.IsSuccessStatusCode)
                return (false, $"native incident exact seek HTTP {(int)directRes.StatusCode} incidentTime={requestedIncidentTime:0.000} preRoll={preRollSeconds}s body={TrimForLog(directBody, 100)}");

            return (true, $"native incident exact seek slot={targetSlotId} incidentId={requestedIncidentId} "
                          + $"incidentTime={requestedIncidentTime:0.000} preRoll={preRollSeconds}s seek={directSeekTime:0.000} "
                          + $"-> {(int)directRes.StatusCode} body={TrimForLog(directBody, 100)} reason={reason}");
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            return (false, "native incident exact seek exception=" + ex.GetType().Name + ":" + TrimForLog(ex.Message, 120));
        }
    }

    /// <summary>
    /// Depth-first search for the first numeric value under any of the given property names,
    /// compared ignoring case. For each property in order, it first tests the name, accepting a
    /// double, a long or an invariant-culture numeric string. If that fails, it searches inside the
    /// property's value before moving on, so an earlier nested match beats a later sibling. Arrays
    /// are searched item by item; null and plain values yield null.
    /// </summary>
    private static double? FindNumericJsonValue(JsonNode? node, params string[] names)
    {
        if (node is null) return null;

        if (node is JsonObject obj)
        {
            foreach (var pair in obj)
            {
                if (names.Any(name => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (pair.Value is JsonValue value)
                    {
                        if (value.TryGetValue<double>(out var d)) return d;
                        if (value.TryGetValue<long>(out var l)) return l;
                        if (value.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
                    }
                }

                var nested = FindNumericJsonValue(pair.Value, names);
                if (nested.HasValue) return nested;
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var item in arr)
            {
                var nested = FindNumericJsonValue(item, names);
                if (nested.HasValue) return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Decides whether a replay-state response means "on". Plain bodies true, 1, yes or on count as
    /// active, in any case and with or without quotes. Otherwise a JSON object is checked for
    /// isActive, active, replayActive, isReplayActive and value, in that order. The first of these
    /// holding a bool, an int or a string decides.
    /// </summary>
    private static bool ParseReplayActive(string raw)
    {
        var trimmed = (raw ?? string.Empty).Trim().Trim('"');
        if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("1", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("on", StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            // Parse errors are swallowed, so unparseable text, arrays and objects without the
            // listed keys all fall through to false.
            if (JsonNode.Parse(raw ?? string.Empty) is JsonObject obj)
            {
                foreach (var key in new[] { "isActive", "active", "replayActive", "isReplayActive", "value" })
                {
                    if (obj.TryGetPropertyValue(key, out var node) && node is JsonValue value)
                    {
                        if (value.TryGetValue<bool>(out var b)) return b;
                        if (value.TryGetValue<int>(out var i)) return i != 0;
                        if (value.TryGetValue<string>(out var s)) return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("1", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// GET of the replay state. Ok is the parsed active flag, not the HTTP result: a non-success
    /// status is still parsed from its body. Any exception, including cancellation, reads as
    /// inactive, with the exception in the message. tag only labels the trace line.
    /// </summary>
    private async Task<(bool Ok, string Message)> ReadReplayActiveStateAsync(string tag, CancellationToken cancellationToken = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "http://localhost:6397/rest/replay/isActive");
            req.Headers.Accept.ParseAdd("application/json,text/plain,*/*");
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var body = (await res.Content.ReadAsStringAsync(cancellationToken)).Trim();
            var state = ParseReplayActive(body);
            return (state, $"{tag}: isActive {(int)res.StatusCode} body={TrimForLog(body, 80)} active={state}");
        }
        catch (Exception ex)
        {
            return (false, $"{tag}: isActive exception={ex.GetType().Name}:{TrimForLog(ex.Message, 100)}");
        }
    }

    /// <summary>
    /// Posts the replay toggle and returns a trace line with the status and up to 100 characters of
    /// body. It never throws, so callers must read the state again to learn what happened.
    /// </summary>
    private async Task<string> PostReplayToggleAsync(string tag, CancellationToken cancellationToken = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "http://localhost:6397/rest/replay/toggleactive");
            req.Headers.Accept.ParseAdd("application/json,text/plain,*/*");
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var body = (await res.Content.ReadAsStringAsync(cancellationToken)).Trim();
            return $"{tag}: POST replay/toggleactive {(int)res.StatusCode} {res.ReasonPhrase} body={TrimForLog(body, 100)}";
        }
        catch (Exception ex)
        {
            return $"{tag}: POST replay/toggleactive exception={ex.GetType().Name}:{TrimForLog(ex.Message, 100)}";
        }
    }

    /// <summary>
    /// Same pattern as PostReplayToggleAsync, for the session return-to-monitor command.
    /// ForceReturnLiveAfterReplayAsync uses it as a fallback for leaving replay.
    /// </summary>
    private async Task<string> PostReturnToMonitorAsync(string tag, CancellationToken cancellationToken = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "http://localhost:6397/rest/sessions/returnToMonitor");
            req.Headers.Accept.ParseAdd("application/json,text/plain,*/*");
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var body = (await res.Content.ReadAsStringAsync(cancellationToken)).Trim();
            return $"{tag}: POST sessions/returnToMonitor {(int)res.StatusCode} {res.ReasonPhrase} body={TrimForLog(body, 100)}";
        }
        catch (Exception ex)
        {
            return $"{tag}: POST sessions/returnToMonitor exception={ex.GetType().Name}:{TrimForLog(ex.Message, 100)}";
        }
    }

    /// <summary>
    /// Sends one named replay command, with the name URI-escaped into the path. Returns a trace
    /// line and never throws.
    /// </summary>
    private async Task<string> PutReplayCommandAsync(string command, CancellationToken cancellationToken = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, "http://localhost:6397/rest/watch/replayCommand/" + Uri.EscapeDataString(command));
            req.Headers.Accept.ParseAdd("application/json,text/plain,*/*");
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var body = (await res.Content.ReadAsStringAsync(cancellationToken)).Trim();
            return $"PUT replayCommand/{command} {(int)res.StatusCode} {res.ReasonPhrase} body={TrimForLog(body, 100)}";
        }
        catch (Exception ex)
        {
            return $"PUT replayCommand/{command} exception={ex.GetType().Name}:{TrimForLog(ex.Message, 100)}";
        }
    }

    /// <summary>
    /// Leaves replay mode by escalating: toggles first, then return-to-monitor, then named replay
    /// commands, then a second return-to-monitor, and a last toggle only if replay is still active.
    /// After each action it reads the state again and stops as soon as replay reads inactive. Ok
    /// follows that read, so a read that fails also counts as replay off.
    /// </summary>
    public async Task<(bool Ok, string Message)> ForceReturnLiveAfterReplayAsync(string reason, CancellationToken cancellationToken = default)
    {
        var tr = new List<string>();
        try
        {
            var initial = await ReadReplayActiveStateAsync("initial", cancellationToken);
            tr.Add(initial.Message);
            if (!initial.Ok)
                return (true, "BROADCAST_DIRECTOR_AI retour live déjà OK reason=" + reason + " · " + string.Join(" | ", tr));

            tr.Add(await PostReplayToggleAsync("step1", cancellationToken));
            await Task.Delay(650, cancellationToken);
            // Each iteration reads the state and, if replay is still on, toggles again. Together
            // with the first toggle, that is up to four toggles 650 ms apart before the fallbacks
            // start.
            for (var i = 0; i < 3; i++)
            {
                var check = await ReadReplayActiveStateAsync($"afterToggle{i + 1}", cancellationToken);
                tr.Add(check.Message);
                if (!check.Ok)
                    return (true, "BROADCAST_DIRECTOR_AI retour live OK via toggle reason=" + reason + " · " + string.Join(" | ", tr));
                tr.Add(await PostReplayToggleAsync($"retryToggle{i + 1}", cancellationToken));
                await Task.Delay(650, cancellationToken);
            }

            tr.Add(await PostReturnToMonitorAsync("fallbackMonitor1", cancellationToken));
            await Task.Delay(700, cancellationToken);
            var check2 = await ReadReplayActiveStateAsync("afterMonitor", cancellationToken);
            tr.Add(check2.Message);
            if (!check2.Ok)
                return (true, "BROADCAST_DIRECTOR_AI retour live OK via returnToMonitor reason=" + reason + " · " + string.Join(" | ", tr));

            // The commands are sent in this fixed order, each followed by 180 ms and a state read.
            // The first one after which replay reads inactive ends the call.
            foreach (var cmd in new[] { "stop", "exit", "close", "resume", "play", "pause" })
            {
                tr.Add(await PutReplayCommandAsync(cmd, cancellationToken));
                await Task.Delay(180, cancellationToken);
                var check = await ReadReplayActiveStateAsync("afterReplayCommand_" + cmd, cancellationToken);
                tr.Add(check.Message);
                if (!check.Ok)
                    return (true, $"BROADCAST_DIRECTOR_AI retour live OK via replayCommand/{cmd} reason={reason} · {string.Join(" | ", tr)}");
            }

            // Reached only if every earlier step left replay active. Worst-case pauses add up to
            // 650 + 3 × 650 + 700 + 6 × 180 + 500 + 700 = 5,580 ms, plus request time.
            tr.Add(await PostReturnToMonitorAsync("fallbackMonitor2", cancellationToken));
            await Task.Delay(500, cancellationToken);
            var beforeFinal = await ReadReplayActiveStateAsync("beforeFinalToggle", cancellationToken);
            tr.Add(beforeFinal.Message);
            if (beforeFinal.Ok)
            {
                // Filet dernier recours seulement si l'état est encore actif. C'est un toggle, mais seulement en dernier recours.
                tr.Add(await PostReplayToggleAsync("finalToggle", cancellationToken));
                await Task.Delay(700, cancellationToken);
            }
            var final = await ReadReplayActiveStateAsync("final", cancellationToken);
            tr.Add(final.Message);
            // Ok is the inverse of the final active flag, and the message says whether the return
            // was confirmed.
            return (!final.Ok, (!final.Ok ? "BROADCAST_DIRECTOR_AI retour live OK final" : "BROADCAST_DIRECTOR_AI retour live NON CONFIRMÉ") + " reason=" + reason + " · " + string.Join(" | ", tr));
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            tr.Add("exception=" + ex.GetType().Name + ":" + TrimForLog(ex.Message, 180));
            return (false, "BROADCAST_DIRECTOR_AI retour live erreur reason=" + reason + " · " + string.Join(" | ", tr));
        }
    }

    /// <summary>
    /// Walks the focus one slot at a time toward targetSlotId with the forward or backward step
    /// command, reading the real focus before and after each step. It returns as soon as either
    /// read shows the target. After at least five steps, it stops early when a step left the focus
    /// in place and at most one distinct slot was seen before steps. Example: with maxSteps 20 and
    /// the focus stuck on slot 3, the loop ends after the fifth step.
    /// </summary>
    private async Task<(bool Ok, string Message)> TryStepFocusUntilSlotAsync(int targetSlotId, bool forward, int maxSteps, string reason, CancellationToken cancellationToken = default)
    {
        var path = forward ? "/rest/watch/focusForward" : "/rest/watch/focusBackward";
        var dir = forward ? "forward" : "backward";
        var lastSeen = new HashSet<int>();
        var diagnostics = new List<string>();

        for (var step = 0; step < maxSteps; step++)
        {
            // Important : lire d'abord l'état réel avant chaque step.
            var before = await ReadCurrentWatchFocusSlotAsync(cancellationToken);
            if (before == targetSlotId)
                return (true, $"focus confirmé slot={targetSlotId} déjà atteint par step {dir}");
            if (before.HasValue) lastSeen.Add(before.Value);

            // Only the HTTP result of the step is kept, for the diagnostics line. Success is
            // decided by the read-back, not by the status.
            var step1 = await TryCameraCommandsAsync(
                new[] { (HttpMethod.Put, path) },
                $"step {dir} {step + 1}/{maxSteps} target={targetSlotId} reason={reason}",
                cancellationToken,
                stopOnFirstSuccess: true,
                verifyContent: false);

            await Task.Delay(120, cancellationToken);
            var afterNoCamera = await ReadCurrentWatchFocusSlotAsync(cancellationToken);
            diagnostics.Add($"{step+1}:{(before.HasValue?before.Value.ToString():"?")}->{(afterNoCamera.HasValue?afterNoCamera.Value.ToString():"?")}/{(step1.Ok?"httpOK":"httpFAIL")}");
            if (afterNoCamera == targetSlotId)
                return (true, $"focus confirmé slot={targetSlotId} via focus{(forward ? "Forward" : "Backward")} step={step + 1} · {string.Join(" | ", diagnostics.TakeLast(8))}");

            if (step >= 4 && afterNoCamera.HasValue && before.HasValue && afterNoCamera.Value == before.Value && lastSeen.Count <= 1)
                break;

        }

        return (false, $"step {dir} target={targetSlotId} non confirmé · {string.Join(" | ", diagnostics.TakeLast(8))}");
    }

    /// <summary>
    /// Reads the current focus slot. The body must be a bare integer such as 12. JSON objects,
    /// quoted numbers, non-success statuses, a timeout after 3.2 s and any exception, including
    /// caller cancellation, all give null.
    /// </summary>
    private async Task<int?> ReadCurrentWatchFocusSlotAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(3200));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            using var req = new HttpRequestMessage(HttpMethod.Get, "http://localhost:6397/rest/watch/focus");
            req.Headers.Accept.Clear();
            req.Headers.Accept.ParseAdd("application/json");
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!res.IsSuccessStatusCode)
                return null;
            var txt = (await res.Content.ReadAsStringAsync(cts.Token)).Trim();
            if (int.TryParse(txt, out var slot)) return slot;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Builds the three-part camera path (camera type, track-side group, advance flag as lower-case
    /// text). It sends the path through TryCameraCommandsAsync, stopping at the first base address
    /// that accepts it.
    /// </summary>
    private async Task<(bool Ok, string Message)> SetWatchCameraModeRawAsync(int cameraType, int trackSideGroup, bool shouldAdvance, string reason, CancellationToken cancellationToken = default)
    {
        var advance = shouldAdvance ? "true" : "false";
        var attempts = new (HttpMethod Method, string Suffix)[]
        {
            (HttpMethod.Put, $"/rest/watch/focus/{cameraType}/{trackSideGroup}/{advance}"),
        };

        return await TryCameraCommandsAsync(
            attempts,
            $"cameraType={cameraType} group={trackSideGroup} advance={advance} reason={reason}",
            cancellationToken,
            stopOnFirstSuccess: true,
            verifyContent: false);
    }

    /// <summary>
    /// Focuses a slot with camera type 4 through the single-PUT path, under the same result rules
    /// as FocusSlotWithSinglePutAsync.
    /// </summary>
    private async Task<(bool Ok, string Message)> PutFocusSlotRawAsync(int slotId, string reason, CancellationToken cancellationToken = default)
    {
        return await FocusSlotWithSinglePutAsync(slotId, reason, 4, cancellationToken, true);
    }

    /// <summary>
    /// Asks the watch view to play an id, trying GET and then PUT. Negative ids are refused without
    /// a request. Across three base addresses this is up to six requests, stopping at the first
    /// success.
    /// </summary>
    private async Task<(bool Ok, string Message)> TryWatchPlayRawAsync(int id, string reason, CancellationToken cancellationToken = default)
    {
        if (id < 0)
            return (false, "play_id_invalid");

        var attempts = new (HttpMethod Method, string Suffix)[]
        {
            (HttpMethod.Get, $"/rest/watch/play/{id}"),
            (HttpMethod.Put, $"/rest/watch/play/{id}"),
        };

        return await TryCameraCommandsAsync(attempts, $"play_id={id} reason={reason}", cancellationToken, stopOnFirstSuccess: true, verifyContent: false);
    }

    /// <summary>
    /// Sends each attempt to each local base address in turn: localhost, the IPv4 loopback, then
    /// the IPv6 loopback, with the attempts as the inner loop. Every request gets its own 1.2 s
    /// limit, linked to the caller's token, and browser-like headers with Origin and Referer set to
    /// the base address. Any 2xx counts as success and is followed by a 90 ms pause. With
    /// stopOnFirstSuccess the call returns then; otherwise every address and attempt is still sent,
    /// and the result is success if any one succeeded.
    /// </summary>
    private async Task<(bool Ok, string Message)> TryCameraCommandsAsync(IReadOnlyList<(HttpMethod Method, string Suffix)> attempts, string context, CancellationToken cancellationToken = default, bool stopOnFirstSuccess = true, bool verifyContent = false)
    {
        var baseUrls = new[] { "http://localhost:6397", "http://127.0.0.1:6397", "http://[::1]:6397" };
        var diagnostics = new List<string>();
        var anySuccess = false;

        foreach (var baseUrl in baseUrls)
        {
            foreach (var attempt in attempts)
            {
                try
                {
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1200));
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                    using var req = new HttpRequestMessage(attempt.Method, baseUrl + attempt.Suffix);
                    req.Headers.TryAddWithoutValidation("Accept", "application/json,text/plain,*/*");
                    req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 TalvaVik/v1.16.18");
                    req.Headers.TryAddWithoutValidation("Origin", baseUrl);
                    req.Headers.TryAddWithoutValidation("Referer", baseUrl + "/overlays/controlpanel.html");
                    req.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                    req.Headers.TryAddWithoutValidation("Pragma", "no-cache");
                    // No completion option is given, so the whole response is buffered before the
                    // status is checked. A failure to read the body only leaves it empty.
                    using var res = await LocalHttp.SendAsync(req, cts.Token);
                    string body = string.Empty;
                    try { body = await res.Content.ReadAsStringAsync(cts.Token); } catch { }

                    var diag = $"{attempt.Method.Method} {attempt.Suffix}={(int)res.StatusCode}";
                    if (!string.IsNullOrWhiteSpace(body))
                        diag += " body=" + TrimForLog(body, 160);
                    diagnostics.Add(diag);

                    if (res.IsSuccessStatusCode)
                    {
                        anySuccess = true;
                        await Task.Delay(90, cancellationToken);
                        if (stopOnFirstSuccess)
                            return (true, $"BROADCAST_DIRECTOR_AI CAMERA OK {attempt.Method.Method} {attempt.Suffix} {context} · essais={string.Join(" | ", diagnostics.TakeLast(5))}");
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    // Failures and timeouts are logged per attempt, and the loops go on to the
                    // next attempt or address.
                    diagnostics.Add($"{attempt.Method.Method} {attempt.Suffix}={ex.GetType().Name}");
                }
            }
        }

        // Reached only when stopOnFirstSuccess is false or nothing succeeded. The message keeps
        // the last 12 attempt lines, against 5 on an early return.
        if (anySuccess)
            return (true, $"BROADCAST_DIRECTOR_AI CAMERA HTTP OK {context} · essais=" + string.Join(" | ", diagnostics.TakeLast(12)));

        return (false, $"BROADCAST_DIRECTOR_AI CAMERA FAILED {context} · essais=" + string.Join(" | ", diagnostics.TakeLast(12)));
    }

    /// <summary>
    /// Turns line breaks into spaces, trims, and cuts to max characters plus an ellipsis, so the
    /// result is at most max + 1 characters long. value must not be null.
    /// </summary>
    private static string TrimForLog(string value, int max)
    {
        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= max ? value : value.Substring(0, max) + "…";
    }


    /// <summary>
    /// Reads the standings at once, outside the SendLatestAsync schedule, so camera decisions see
    /// fresh data. Unlike RefreshDueEndpointsAsync, it stores the result only when the read
    /// succeeded, so a failure leaves the last good standings in place. Any terminal slots are
    /// added to the forbidden set while the lock is held.
    /// </summary>
    private async Task RefreshWatchStandingsOnceForCameraAsync(CancellationToken cancellationToken)
    {
        if (!Endpoints.TryGetValue("watch_standings", out var config))
            return;

        // Ok is also true for a non-JSON body. The stored payload then has no data, and the
        // forbidden-slot scan finds nothing in it.
        var data = await ReadLocalEndpointAsync("watch_standings", config, cancellationToken);
        if (!data.Ok)
            return;

        lock (_cacheLock)
        {
            _cache["watch_standings"] = data.Data;
            _lastReadUtc["watch_standings"] = DateTime.UtcNow;
            UpdateBroadcastForbiddenSlotsLocked(data.Data);
        }
    }

    /// <summary>
    /// Vérifie le pilote réellement regardé. Si LMU est resté sur un pilote DNF/DSQ/DNS/retiré ou au garage,
    /// on cherche un remplacement propre.
    /// </summary>
    public async Task<(bool Ok, string Message)> EnsureBroadcastFocusSafeAsync(CancellationToken cancellationToken = default)
    {
        // Checks the slot the camera is actually on and moves away only when the standings forbid
        // it. Ok is true only when an escape focus was sent and accepted. A valid current slot, an
        // unknown current slot and a missing replacement all return Ok false, told apart by the
        // message. A slot missing from the standings also counts as forbidden, with reason
        // slot_absent_fresh_standings.
        await RefreshWatchStandingsOnceForCameraAsync(cancellationToken);
        var current = await ReadCurrentWatchFocusSlotAsync(cancellationToken);
        if (!current.HasValue)
            return (false, "BROADCAST SAFETY focus actuel inconnu");

        var safety = GetBroadcastSlotSafety(current.Value);
        if (safety.Ok)
            return (false, $"BROADCAST SAFETY focus slotID={current.Value} valide");

        var replacement = FindSafeBroadcastReplacementSlot(current.Value);
        if (!replacement.HasValue)
            return (false, $"BROADCAST SAFETY slotID={current.Value} interdit ({safety.Reason}), aucun remplacement valide");

        // The escape focuses the replacement slot; camera type 0 only shows in the log message.
        var focus = await FocusSlotWithSinglePutAsync(replacement.Value, $"bridge_watchdog_escape_{current.Value}_{safety.Reason}", 0, cancellationToken, true);
        return (focus.Ok, $"BROADCAST SAFETY ESCAPE {current.Value}->{replacement.Value} ({safety.Reason}) · {focus.Message}");
    }

    /// <summary>
    /// Must be called with _cacheLock held. Walks every JSON object in the standings, nested ones
    /// included, and blacklists each slot whose finish status is terminal. If the standings
    /// exceeded the byte limit and were stored with only an array preview, just those three items
    /// are scanned.
    /// </summary>
    private void UpdateBroadcastForbiddenSlotsLocked(object? standingsPayload)
    {
        foreach (var obj in EnumerateJsonObjects(ExtractEndpointData(standingsPayload)))
        {
            if (!TryGetStandingSlot(obj, out var slot)) continue;
            if (IsStandingTerminalDnf(obj, out _))
                _broadcastForbiddenSlots.Add(slot);
        }
    }

    /// <summary>
    /// Protection broadcast depuis /standings : seuls les vrais DNF/DSQ/DNS/DQ/RETIRED et les stalles garage sont exclus.
    /// </summary>
    private (bool Ok, string Reason) GetBroadcastSlotSafety(int slotId)
    {
        // Answers in a fixed order. A blacklisted slot fails first. Otherwise the first standings
        // object carrying this slot decides: it fails for a terminal status or a garage stall, and
        // passes otherwise. Only the terminal case is added to the blacklist. Without cached
        // standings, or when no object has this slot, the slot fails as absent.
        lock (_cacheLock)
        {
            if (_broadcastForbiddenSlots.Contains(slotId)) return (false, "session_blacklist");
            if (_cache.TryGetValue("watch_standings", out var payload))
            {
                foreach (var obj in EnumerateJsonObjects(ExtractEndpointData(payload)))
                {
                    if (!TryGetStandingSlot(obj, out var candidateSlot) || candidateSlot != slotId) continue;
                    if (IsStandingHardForbidden(obj, out var reason))
                    {
                        if (IsStandingTerminalDnf(obj, out _)) _broadcastForbiddenSlots.Add(slotId);
                        return (false, reason);
                    }
                    return (true, "live_ok");
                }
            }
        }

        return (false, "slot_absent_fresh_standings");
    }

    /// <summary>
    /// Picks the best-placed slot other than excludedSlot that is neither blacklisted nor
    /// hard-forbidden, blacklisting terminal slots it meets on the way. Entries without a position
    /// sort last, and ties go to the lower slot id. Example: with slot 2 excluded, slot 5 at P1 in
    /// its garage stall, slot 9 at P2 and slot 4 with no position, the result is 9. Returns null
    /// without standings or candidates.
    /// </summary>
    private int? FindSafeBroadcastReplacementSlot(int excludedSlot)
    {
        lock (_cacheLock)
        {
            if (!_cache.TryGetValue("watch_standings", out var payload)) return null;

            var candidates = new List<(int Slot, int Pos)>();
            foreach (var obj in EnumerateJsonObjects(ExtractEndpointData(payload)))
            {
                if (!TryGetStandingSlot(obj, out var slot) || slot == excludedSlot) continue;
                if (_broadcastForbiddenSlots.Contains(slot)) continue;
                if (IsStandingHardForbidden(obj, out var reason))
                {
                    if (IsStandingTerminalDnf(obj, out _)) _broadcastForbiddenSlots.Add(slot);
                    continue;
                }
                var pos = FirstInt(obj, "position", "place", "racePosition", "mPlace", "pos");
                candidates.Add((slot, pos > 0 ? pos : int.MaxValue));
            }

            return candidates
                .OrderBy(x => x.Pos)
                .ThenBy(x => x.Slot)
                .Select(x => (int?)x.Slot)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Takes only the first id ExtractPossibleSlotIds yields, following its name order, and
    /// succeeds only if that id is 0 or more. Example: slotID -1 next to vehicleId 4 gives false
    /// rather than 4.
    /// </summary>
    private static bool TryGetStandingSlot(JsonObject obj, out int slot)
    {
        slot = -1;
        foreach (var id in ExtractPossibleSlotIds(obj)) { slot = id; return id >= 0; }
        return false;
    }

    /// <summary>
    /// Reads the first non-blank status among four key names, upper-cases it, and accepts the
    /// terminal codes with or without the FSTAT_ prefix. Example: "fstat_dsq" gives
    /// finishStatus=FSTAT_DSQ. A numeric or missing status gives false.
    /// </summary>
    private static bool IsStandingTerminalDnf(JsonObject obj, out string reason)
    {
        var finish = FirstString(obj, "finishStatus", "mFinishStatus", "raceStatus", "resultStatus").Trim().ToUpperInvariant();
        if (finish is "FSTAT_DNF" or "FSTAT_DSQ" or "FSTAT_DNS" or "FSTAT_DQ" or "FSTAT_RETIRED" or "DNF" or "DSQ" or "DNS" or "DQ" or "RETIRED")
        {
            reason = "finishStatus=" + finish;
            return true;
        }
        reason = "ok";
        return false;
    }

    /// <summary>
    /// True for a terminal status or a true garage-stall flag. The terminal check runs first, so
    /// its reason wins when both hold.
    /// </summary>
    private static bool IsStandingHardForbidden(JsonObject obj, out string reason)
    {
        if (IsStandingTerminalDnf(obj, out reason)) return true;
        if (FirstBool(obj, "inGarageStall", "isInGarageStall", "inGarage", "isInGarage", "mInGarageStall"))
        { reason = "inGarageStall=true"; return true; }
        reason = "ok";
        return false;
    }

    /// <summary>
    /// Builds the ordered list of slots to try for a target. Its own SlotId comes first if 0 or
    /// more. Then come all slot ids from standings objects that look like a driver and score at
    /// least 3 against the target, in standings order. Example: a name match alone (4) qualifies,
    /// and so does car number plus category (2 + 1); a car number alone (2) does not.
    /// </summary>
    private List<int> ResolveFocusSlotCandidates(RaceLiveEntrySnapshot target)
    {
        var result = new List<int>();
        AddCandidate(result, target.SlotId);

        lock (_cacheLock)
        {
            if (_cache.TryGetValue("watch_standings", out var payload))
            {
                foreach (var obj in EnumerateJsonObjects(ExtractEndpointData(payload)))
                {
                    if (!LooksLikeDriverObject(obj)) continue;
                    if (ScoreStandingMatch(obj, target) < 3) continue;
                    foreach (var id in ExtractPossibleSlotIds(obj))
                        if (id >= 0 && !result.Contains(id)) result.Add(id);
                }
            }
        }

        // Repli position-1/position/position+1 seulement si aucun candidat n'a été trouvé.
        if (!result.Any() && target.Position > 0)
        {
            // Example: position 4 gives 4, 3, 5, and position 1 gives 1, 0, 2.
            AddCandidate(result, target.Position);
            AddCandidate(result, target.Position - 1);
            AddCandidate(result, target.Position + 1);
        }

        return result;
    }

    /// <summary>
    /// Ignores negative values and values already in the list, keeping first-seen order.
    /// </summary>
    private static void AddCandidate(List<int> result, int value)
    {
        if (value >= 0 && !result.Contains(value)) result.Add(value);
    }

    /// <summary>
    /// Unwraps a cached payload dictionary to its parsed body, or to the preview when the body was
    /// omitted. Anything else, including a payload with neither, is returned as is, and the JSON
    /// walkers then find nothing in it.
    /// </summary>
    private static object? ExtractEndpointData(object? payload)
    {
        if (payload is Dictionary<string, object?> dict)
        {
            if (dict.TryGetValue("data", out var data) && data is not null) return data;
            if (dict.TryGetValue("preview", out var preview) && preview is not null) return preview;
        }
        return payload;
    }

    /// <summary>
    /// Lazily yields an object and then all objects nested inside it, depth first, through object
    /// values and array items. Values of other types, such as the payload dictionaries built by
    /// this class, yield nothing.
    /// </summary>
    private static IEnumerable<JsonObject> EnumerateJsonObjects(object? value)
    {
        if (value is JsonObject obj)
        {
            yield return obj;
            foreach (var child in obj.Select(kv => kv.Value))
                foreach (var childObj in EnumerateJsonObjects(child))
                    yield return childObj;
        }
        else if (value is JsonArray arr)
        {
            foreach (var child in arr)
                foreach (var childObj in EnumerateJsonObjects(child))
                    yield return childObj;
        }
    }

    /// <summary>
    /// Returns true when any key contains driver, name, vehicle or car, ignoring case. Keys such as
    /// carClass or teamName are enough, so nested objects can pass too.
    /// </summary>
    private static bool LooksLikeDriverObject(JsonObject obj)
    {
        return obj.Any(kv =>
            kv.Key.Contains("driver", StringComparison.OrdinalIgnoreCase) ||
            kv.Key.Contains("name", StringComparison.OrdinalIgnoreCase) ||
            kv.Key.Contains("vehicle", StringComparison.OrdinalIgnoreCase) ||
            kv.Key.Contains("car", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scores by substring search in the lower-cased JSON text of the whole object, keys included.
    /// Points: driver name 4, car number 2, team name 2, category 1, car name 1. Because the search
    /// covers the whole text, a short car number such as 7 also scores when a 7 appears anywhere
    /// else in the object.
    /// </summary>
    private static int ScoreStandingMatch(JsonObject obj, RaceLiveEntrySnapshot target)
    {
        var blob = obj.ToJsonString().ToLowerInvariant();
        var score = 0;

        if (!string.IsNullOrWhiteSpace(target.DriverName) && blob.Contains(target.DriverName.Trim().ToLowerInvariant())) score += 4;
        if (!string.IsNullOrWhiteSpace(target.CarNumber) && blob.Contains(target.CarNumber.Trim().ToLowerInvariant())) score += 2;
        if (!string.IsNullOrWhiteSpace(target.TeamName) && blob.Contains(target.TeamName.Trim().ToLowerInvariant())) score += 2;
        if (!string.IsNullOrWhiteSpace(target.CarCategory) && blob.Contains(target.CarCategory.Trim().ToLowerInvariant())) score += 1;
        if (!string.IsNullOrWhiteSpace(target.CarName) && blob.Contains(target.CarName.Trim().ToLowerInvariant())) score += 1;

        return score;
    }

    /// <summary>
    /// Yields every integer found under these names, in list order. Matching ignores case, so the
    /// first three names hit the same key and one slotID value is yielded three times. Callers keep
    /// only the first value or skip duplicates.
    /// </summary>
    private static IEnumerable<int> ExtractPossibleSlotIds(JsonObject obj)
    {
        var names = new[] { "slotid", "slotID", "slotId", "slot_id", "mSlotID", "vehicleSlotId", "vehicle_id", "vehicleId", "vehicleID", "mID", "carIndex", "index", "watchSlotId", "watch_slot_id", "slot" };
        foreach (var name in names)
        {
            foreach (var kv in obj.Where(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)))
            {
                if (TryReadInt(kv.Value, out var id))
                    yield return id;
            }
        }
    }

    /// <summary>
    /// Accepts an int, a long (cast to int), a double (rounded, so 3.6 gives 4) or an integer
    /// string. Any other node returns false.
    /// </summary>
    private static bool TryReadInt(JsonNode? node, out int value)
    {
        value = -1;
        if (node is not JsonValue jv) return false;
        if (jv.TryGetValue<int>(out value)) return true;
        if (jv.TryGetValue<long>(out var l)) { value = (int)l; return true; }
        if (jv.TryGetValue<double>(out var d)) { value = (int)Math.Round(d); return true; }
        if (jv.TryGetValue<string>(out var s) && int.TryParse(s, out value)) return true;
        return false;
    }


    /// <summary>
    /// One upload cycle. It returns early when the token is already cancelled or the snapshot has
    /// too little context. It then picks the due endpoints under the lock, refreshes them without
    /// holding the lock, builds the upload from the cache and posts it. With refreshEndpoints
    /// false, nothing is read and the upload uses only what is cached. The caller decides how often
    /// this runs; RefreshMs only sets how old a cached entry must be before it is read again.
    /// </summary>
    public async Task<(bool Ok, string Message)> SendLatestAsync(
        TelemetrySnapshot snapshot,
        string? authenticatedUser = "",
        CancellationToken cancellationToken = default,
        bool refreshEndpoints = true)
    {
        if (cancellationToken.IsCancellationRequested)
            return (false, "REST snapshot annulé");

        if (!IsSafeToReadRest(snapshot))
            return (false, "REST snapshot ignoré : contexte insuffisant");

        var now = DateTime.UtcNow;
        List<KeyValuePair<string, EndpointConfig>> dueEndpoints;
        lock (_cacheLock)
        {
            // An endpoint is due when it has no cached entry or its last read is at least
            // RefreshMs old. Example, first cycle with an empty cache: everything is due, and
            // priority 1 takes the standings. The two priority-2 entries tie on DateTime.MinValue,
            // so table order picks session info and the cap of two stops there. Weather is then
            // added below as a third read.
            dueEndpoints = Endpoints
                .Where(kv =>
                {
                    if (!_cache.ContainsKey(kv.Key)) return true;
                    return !_lastReadUtc.TryGetValue(kv.Key, out var last) || (now - last).TotalMilliseconds >= kv.Value.RefreshMs;
                })
                .OrderBy(kv => kv.Value.Priority)
                .ThenBy(kv => _lastReadUtc.TryGetValue(kv.Key, out var last) ? last : DateTime.MinValue)
                .Take(MaxEndpointReadsPerCycle)
                .ToList();

            // `sessions_weather` absent du cache : on l'ajoute au cycle pour qu'il ne reste pas bloqué par la limite round-robin.
            if (!_cache.ContainsKey("sessions_weather") && Endpoints.TryGetValue("sessions_weather", out var sessionsWeatherEndpoint))
            {
                // Once a weather result is stored, even a failed one, this rule stops applying and
                // weather waits its normal turn.
                if (!dueEndpoints.Any(kv => string.Equals(kv.Key, "sessions_weather", StringComparison.OrdinalIgnoreCase)))
                    dueEndpoints.Add(new KeyValuePair<string, EndpointConfig>("sessions_weather", sessionsWeatherEndpoint));
            }
        }

        // Stays empty when refreshing is off, which the upload reports as refreshed_count 0.
        var refreshed = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (refreshEndpoints && dueEndpoints.Count > 0)
            refreshed = await RefreshDueEndpointsAsync(dueEndpoints, cancellationToken);

        var cached = 0;
        var uploadEndpoints = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        lock (_cacheLock)
        {
            // Counts only stored payloads whose ok flag is true, so failed reads kept in the cache
            // are not counted.
            cached = _cache.Values.Count(IsOkPayload);
            // Built while holding the lock because it enumerates _cache. The remote post below
            // runs without the lock.
            uploadEndpoints = BuildUploadEndpointsFromCache(_cache, refreshed, snapshot);
        }

        // PostJsonAsync serializes this object with its property names as written.
        // has_practice_live_packet is true when there are race-live entries and none of them is
        // the player.
        var payload = new
        {
            generated_at_utc = now.ToString("O"),
            user = authenticatedUser ?? string.Empty,
            session_uid = PayloadHelpers.BuildSessionUid(snapshot),
            track_name = snapshot.TrackName ?? string.Empty,
            driver_name = snapshot.DriverName ?? string.Empty,
            cached_count = cached,
            endpoint_count = Endpoints.Count,
            rest_detected = true,
            race_mode_hint = true,
            has_practice_live_packet = snapshot.RaceLiveEntries != null && snapshot.RaceLiveEntries.Count > 0 && !snapshot.RaceLiveEntries.Any(e => e != null && e.IsPlayer),
            refresh_endpoints = refreshEndpoints,
            refreshed_count = refreshed.Count,
            uploaded_endpoint_count = uploadEndpoints.Count,
            race_director_summary = BuildRaceDirectorSummary(snapshot),
            endpoints = uploadEndpoints,
        };

        if (cancellationToken.IsCancellationRequested)
            return (false, "REST snapshot annulé avant upload");

        // A failed post returns its own message unchanged; the summary text below is built only on
        // success.
        var result = await PostJsonAsync("https://portal.example/api/lmu-rest/snapshot/submit/", payload, cancellationToken);
        if (!result.Ok)
            return result;

        return (true,
            $"REST snapshot OK v1.14.40 cache={cached}/{Endpoints.Count} refreshed={refreshed.Count} refresh={(refreshEndpoints ? "ON" : "CACHE_ONLY")} weather={(uploadEndpoints.ContainsKey("sessions_weather") ? "OK" : "MISS")}");
    }

    /// <summary>
    /// Builds the upload's endpoint map. It copies a fixed list of keys from the cache when
    /// present, then lays everything refreshed this cycle on top. Cached keys outside that list,
    /// such as the strategy and profile info entries, are sent only on a cycle that refreshed them.
    /// Two derived entries, watch_standings_director and race_car_images, are added afterwards.
    /// </summary>
    private static Dictionary<string, object?> BuildUploadEndpointsFromCache(Dictionary<string, object?> cache, Dictionary<string, object?> refreshed, TelemetrySnapshot snapshot)
    {
        var endpoints = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in new[]
        {
            "watch_standings", "watch_session_info", "watch_incidents", "sessions_game_state",
            "sessions_weather", "garage_tireinfo", "garage_condition", "garage_brakeinfo", "garage_summary", "sessions_info_for_event",
            "sessions_amount", "sessions_opponents", "sessions_opponents_all", "watch_standings_history",
            "watch_trackmap", "garage_data", "race_car", "race_track", "multiplayer_teams",
            "multiplayer_join_state", "hud", "profile", "race_allowed_to_start",
            "replay_is_active", "replay_camera_info"
        })
        {
            if (cache.TryGetValue(key, out var value) && value is not null)
                endpoints[key] = value;
        }

        foreach (var kv in refreshed)
            endpoints[kv.Key] = kv.Value;

        var directorStandings = BuildDirectorStandingsWithSlotAliases(endpoints);
        var liveStandings = BuildDirectorStandingsFromRaceLive(snapshot);
        // Picks whichever standings source has more rows; on a tie, the REST-based rows are kept.
        // Example: 18 REST rows against 20 race-live rows uses the race-live rows.
        if (liveStandings.Count > directorStandings.Count)
            directorStandings = liveStandings;

        if (directorStandings.Count > 0)
        {
            endpoints["watch_standings_director"] = new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["endpoint"] = "watch_standings_director",
                ["path"] = "shared_memory/racelive + /rest/watch/standings",
                ["cached"] = true,
                ["source_count"] = directorStandings.Count,
                ["refreshed_at_utc"] = DateTime.UtcNow.ToString("O"),
                ["data"] = directorStandings,
            };
        }

        // Préremplir les URLs d'images des voitures.
        var imgs = BuildRaceCarImageUrls(endpoints);
        // Added only when at least one car id was found.
        if (imgs.Count > 0)
        {
            endpoints["race_car_images"] = new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["endpoint"] = "race_car_images",
                ["path"] = "/rest/race/car/{id}/image",
                ["cached"] = true,
                ["refreshed_at_utc"] = DateTime.UtcNow.ToString("O"),
                ["data"] = imgs,
            };
        }

        return endpoints;
    }

    /// <summary>
    /// Le cache LMU peut retourner des slots/id non positionnels.
    /// Pour l'AE, on crée un endpoint canonique avec :
    /// position, slotID, id=slotID et vehicleSlotId=slotID.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildDirectorStandingsWithSlotAliases(Dictionary<string, object?> endpoints)
    {
        // Turns the REST standings into flat rows. Each row repeats one slot value under several
        // key spellings and has snake_case and camelCase copies of the other fields. Every
        // driver-like object in the data becomes a row, nested ones included.
        var result = new List<Dictionary<string, object?>>();

        if (!endpoints.TryGetValue("watch_standings", out var standingsPayload) || standingsPayload is null)
            return result;

        var data = ExtractEndpointData(standingsPayload);
        // Counts every row emitted, so it stands in for a missing position or slot by order of
        // appearance.
        var fallbackPos = 1;

        foreach (var obj in EnumerateJsonObjects(data))
        {
            if (!LooksLikeDriverObject(obj)) continue;

            var pos = FirstInt(obj, "position", "place", "racePosition", "mPlace", "pos");
            var slot = FirstIntOrDefault(obj, -1, "slotID", "slotId", "slot_id", "mSlotID", "vehicleSlotId", "vehicle_id", "vehicleId", "carIndex", "watchSlotId", "watch_slot_id", "slot", "id", "mID", "index");

            // Example: a row with position 5 and no slot key gets slot 5, and the third row with
            // neither gets slot 3 and position 3. Unlike ExtractPossibleSlotIds, this key list
            // also accepts a plain "id" key.
            if (slot < 0) slot = pos > 0 ? pos : fallbackPos;
            if (pos <= 0) pos = fallbackPos;
            fallbackPos++;

            var driverName = FirstString(obj, "driverName", "driver", "name", "DriverName", "pilotName");
            // Leading # signs are removed, so "#7" becomes "7".
            var number = FirstString(obj, "carNumber", "vehicleNumber", "number", "CarNumber").TrimStart('#');
            var cls = FirstString(obj, "carClass", "vehicleClass", "class", "category", "CarCategory");
            var teamName = FirstString(obj, "teamName", "team", "TeamName");

            // The "raw" entry holds the source object compacted by CompactJsonValue: at most 40
            // keys per object, 20 items per array and three levels deep.
            result.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["position"] = pos,
                ["slotID"] = slot,
                ["slot_id"] = slot,
                ["mSlotID"] = slot,
                ["vehicleSlotId"] = slot,
                ["watchSlotId"] = slot,
                ["carIndex"] = slot,
                ["id"] = slot,
                ["driverName"] = driverName,
                ["driver_name"] = driverName,
                ["driverPhotoUrl"] = PayloadHelpers.GetDriverPhotoUrl(driverName),
                ["driver_photo_url"] = PayloadHelpers.GetDriverPhotoUrl(driverName),
                ["driver_photo_static_url"] = PayloadHelpers.GetDriverPhotoStaticUrl(driverName),
                ["driver_photo_staticfiles_url"] = PayloadHelpers.GetDriverPhotoStaticFilesUrl(driverName),
                ["teamName"] = teamName,
                ["team_name"] = teamName,
                ["carNumber"] = number,
                ["car_number"] = number,
                ["carClass"] = cls,
                ["car_class"] = cls,
                ["gapToLeader"] = FirstDouble(obj, "gapToLeader", "timeBehindLeader", "leaderGap", "mTimeBehindLeader"),
                ["gapToAhead"] = FirstDouble(obj, "gapToAhead", "timeBehindNext", "interval", "mTimeBehindNext"),
                ["lapsCompleted"] = FirstInt(obj, "lapsCompleted", "laps", "completedLaps", "mTotalLaps"),
                ["raw"] = CompactJsonValue(obj, 0),
            });
        }

        return result;
    }

    /// <summary>
    /// Integer lookup that returns 0 when none of the keys gives a readable number.
    /// </summary>
    private static int FirstInt(JsonObject obj, params string[] keys) => FirstIntOrDefault(obj, 0, keys);

    /// <summary>
    /// Tries the keys in the given order, ignoring case, and returns the first value TryReadInt
    /// accepts. A key whose value cannot be read is skipped in favour of the next one.
    /// </summary>
    private static int FirstIntOrDefault(JsonObject obj, int defaultValue, params string[] keys)
    {
        foreach (var key in keys)
        {
            foreach (var kv in obj.Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                if (TryReadInt(kv.Value, out var v))
                    return v;
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// Same search for a double: a number first, then an int, then a string parsed with
    /// NumberStyles.Any and the invariant culture. Returns 0 when nothing matches.
    /// </summary>
    private static double FirstDouble(JsonObject obj, params string[] keys)
    {
        foreach (var key in keys)
        {
            foreach (var kv in obj.Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                if (kv.Value is JsonValue jv)
                {
                    if (jv.TryGetValue<double>(out var d)) return d;
                    if (jv.TryGetValue<int>(out var i)) return i;
                    if (jv.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Same search for a flag: a bool, a non-zero int, or a string holding true/false or an
    /// integer. A missing key reads as false, so an absent garage flag never forbids a slot.
    /// </summary>
    private static bool FirstBool(JsonObject obj, params string[] keys)
    {
        foreach (var key in keys)
        {
            foreach (var kv in obj.Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                if (kv.Value is JsonValue jv)
                {
                    if (jv.TryGetValue<bool>(out var b)) return b;
                    if (jv.TryGetValue<int>(out var i)) return i != 0;
                    if (jv.TryGetValue<string>(out var s))
                    {
                        if (bool.TryParse(s, out b)) return b;
                        if (int.TryParse(s, out i)) return i != 0;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first non-blank text under the keys, with surrounding quotes removed. Non-string
    /// values come back as their JSON text, so 7 gives "7" and an object gives its JSON.
    /// </summary>
    private static string FirstString(JsonObject obj, params string[] keys)
    {
        foreach (var key in keys)
        {
            foreach (var kv in obj.Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                var s = kv.Value?.ToString()?.Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Repli quand /rest/watch/standings est vide : on reconstruit watch_standings_director
    /// depuis les entrées race live de la mémoire partagée.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildDirectorStandingsFromRaceLive(TelemetrySnapshot snapshot)
    {
        // Builds the same row shape from the shared-memory race-live entries. Entries are sorted
        // by position, with unknown positions last, then by car number and driver name. Missing
        // values are filled in: position from order, slot from position, driver name as "Driver
        // N", and team from CarDisplayName.
        var result = new List<Dictionary<string, object?>>();
        var entries = snapshot.RaceLiveEntries;
        if (entries == null || entries.Count == 0) return result;

        var fallbackPos = 1;
        foreach (var e in entries.Where(x => x != null).OrderBy(x => x.Position > 0 ? x.Position : int.MaxValue).ThenBy(x => x.CarNumber).ThenBy(x => x.DriverName))
        {
            // Example: an entry with no position sorted fourth gets position 4 and, lacking a slot
            // id, slot 4.
            var pos = e.Position > 0 ? e.Position : fallbackPos;
            var slot = e.SlotId >= 0 ? e.SlotId : pos;
            fallbackPos++;
            var driverName = string.IsNullOrWhiteSpace(e.DriverName) ? $"Driver {pos}" : e.DriverName;
            var carCategory = NormalizeDirectorClass(e.CarCategory);
            // The class goes through NormalizeDirectorClass so both sources use the same class
            // labels.
            var teamName = string.IsNullOrWhiteSpace(e.TeamName) ? e.CarDisplayName : e.TeamName;

            // Impact age is elapsed session time minus the impact time, floored at 0, and 0 when
            // no impact is recorded. Example: elapsed 600 with an impact at 590 gives 10.
            result.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["position"] = pos,
                ["slotID"] = slot,
                ["slot_id"] = slot,
                ["mSlotID"] = slot,
                ["vehicleSlotId"] = slot,
                ["watchSlotId"] = slot,
                ["carIndex"] = slot,
                ["id"] = slot,
                ["driverName"] = driverName,
                ["driver_name"] = driverName,
                ["driverPhotoUrl"] = PayloadHelpers.GetDriverPhotoUrl(driverName),
                ["driver_photo_url"] = PayloadHelpers.GetDriverPhotoUrl(driverName),
                ["driver_photo_static_url"] = PayloadHelpers.GetDriverPhotoStaticUrl(driverName),
                ["driver_photo_staticfiles_url"] = PayloadHelpers.GetDriverPhotoStaticFilesUrl(driverName),
                ["teamName"] = teamName ?? string.Empty,
                ["team_name"] = teamName ?? string.Empty,
                ["carNumber"] = (e.CarNumber ?? string.Empty).TrimStart('#'),
                ["car_number"] = (e.CarNumber ?? string.Empty).TrimStart('#'),
                ["carClass"] = carCategory,
                ["car_class"] = carCategory,
                ["carCategory"] = carCategory,
                ["car_category"] = carCategory,
                ["carBrand"] = e.CarBrand ?? string.Empty,
                ["car_brand"] = e.CarBrand ?? string.Empty,
                ["carName"] = e.CarName ?? string.Empty,
                ["car_name"] = e.CarName ?? string.Empty,
                ["gapToLeader"] = e.GapToLeader,
                ["gap_to_leader"] = e.GapToLeader,
                ["gapToAhead"] = e.GapToAhead,
                ["gap_to_ahead"] = e.GapToAhead,
                ["gapToClassLeader"] = e.GapToClassLeader,
                ["gap_to_class_leader"] = e.GapToClassLeader,
                ["lapsBehindClassLeader"] = e.LapsBehindClassLeader,
                ["laps_behind_class_leader"] = e.LapsBehindClassLeader,
                ["gapDisplay"] = e.GapDisplay ?? string.Empty,
                ["gap_display"] = e.GapDisplay ?? string.Empty,
                ["lapsCompleted"] = e.LapsCompleted,
                ["laps_completed"] = e.LapsCompleted,
                ["lapsBehind"] = e.LapsBehind,
                ["laps_behind"] = e.LapsBehind,
                ["speedKph"] = e.SpeedKph,
                ["speed_kph"] = e.SpeedKph,
                ["inPits"] = e.InPits,
                ["in_pits"] = e.InPits,
                ["inGarage"] = e.InGarage,
                ["in_garage"] = e.InGarage,
                ["isRetired"] = e.IsRetired,
                ["is_retired"] = e.IsRetired,
                ["bestLapMs"] = e.BestLapMs,
                ["best_lap_ms"] = e.BestLapMs,
                ["lastLapMs"] = e.LastLapMs,
                ["last_lap_ms"] = e.LastLapMs,
                ["lastImpactMagnitude"] = e.LastImpactMagnitude,
                ["last_impact_magnitude"] = e.LastImpactMagnitude,
                ["lastImpactET"] = e.LastImpactET,
                ["last_impact_et"] = e.LastImpactET,
                ["lastImpactAgeSeconds"] = e.LastImpactET > 0 ? Math.Max(0, snapshot.ElapsedTimeSeconds - e.LastImpactET) : 0,
                ["last_impact_age_seconds"] = e.LastImpactET > 0 ? Math.Max(0, snapshot.ElapsedTimeSeconds - e.LastImpactET) : 0,
                ["detached"] = e.Detached,
                ["dentSeveritySum"] = e.DentSeveritySum,
                ["dent_severity_sum"] = e.DentSeveritySum,
                ["maxDentSeverity"] = e.MaxDentSeverity,
                ["max_dent_severity"] = e.MaxDentSeverity,
                ["damageScore"] = e.DamageScore,
                ["damage_score"] = e.DamageScore,
            });
        }

        return result;
    }

    /// <summary>
    /// Maps Hyper and HYPERCAR, in any casing, to Hypercar, and LMP2+ to LMP2_ELMS. Other values
    /// are only trimmed, and null becomes empty.
    /// </summary>
    private static string NormalizeDirectorClass(string? value)
    {
        var v = (value ?? string.Empty).Trim();
        if (v.Equals("Hyper", StringComparison.OrdinalIgnoreCase)) return "Hypercar";
        if (v.Equals("HYPERCAR", StringComparison.OrdinalIgnoreCase)) return "Hypercar";
        if (v.Equals("LMP2+", StringComparison.OrdinalIgnoreCase)) return "LMP2_ELMS";
        return v;
    }

    /// <summary>
    /// Collects car ids from the race_car payload and turns up to 40 of them into image paths on
    /// the local server. Ids are deduplicated ignoring case, and ids longer than 80 characters are
    /// dropped.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildRaceCarImageUrls(Dictionary<string, object?> endpoints)
    {
        var result = new List<Dictionary<string, object?>>();
        if (!endpoints.TryGetValue("race_car", out var raceCar) || raceCar is null) return result;

        // race_car is configured with OmitLargeData, so its stored body is replaced by a preview.
        // An array response yields ids from its three preview items only, and an object response
        // yields none.
        var data = ExtractEndpointData(raceCar);
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Chercher tous les champs id/carId non nuls.
        foreach (var obj in EnumerateJsonObjects(data))
        {
            foreach (var key in new[] { "id", "carId", "carID", "vehicleId", "vehicleID", "mID", "uid", "guid" })
            {
                foreach (var kv in obj.Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)))
                {
                    var s = kv.Value?.ToString()?.Trim().Trim('"');
                    if (!string.IsNullOrWhiteSpace(s) && s.Length <= 80) ids.Add(s);
                }
            }
        }

        foreach (var id in ids.Take(40))
        {
            // The id is URI-escaped so that ids with spaces or slashes stay a single path segment.
            var encoded = Uri.EscapeDataString(id);
            result.Add(new Dictionary<string, object?>
            {
                ["id"] = id,
                ["url"] = "http://localhost:6397/rest/race/car/" + encoded + "/image",
                ["path"] = "/rest/race/car/" + encoded + "/image",
            });
        }

        return result;
    }

    /// <summary>
    /// Builds the race-director summary from snapshot fields plus compacted copies of selected
    /// endpoints. The cache dictionary is copied under the lock, and compaction runs on the copy
    /// outside it. The copy is shallow, so the payload objects themselves are shared.
    /// </summary>
    private Dictionary<string, object?> BuildRaceDirectorSummary(TelemetrySnapshot snapshot)
    {
        Dictionary<string, object?> cache;
        lock (_cacheLock)
        {
            cache = new Dictionary<string, object?>(_cache, StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["bridge_version"] = "v1.16.18",
            ["game_build"] = snapshot.GameBuild,
            ["lmu_build"] = snapshot.GameBuild,
            ["game_build_source"] = snapshot.GameBuildSource,
            ["source"] = "REST + shared memory",
            ["session_uid"] = PayloadHelpers.BuildSessionUid(snapshot),
            ["session_mode"] = snapshot.SessionMode,
            ["session_name"] = snapshot.SessionName,
            ["track_name"] = snapshot.TrackName,
            ["driver_name"] = snapshot.DriverName,
            ["lap_number"] = snapshot.LapNumber,
            ["position"] = snapshot.Position,
            ["flag_state"] = snapshot.FlagState,
            ["sector_1_flag"] = snapshot.Sector1Flag,
            ["sector_2_flag"] = snapshot.Sector2Flag,
            ["sector_3_flag"] = snapshot.Sector3Flag,
            ["yellow_flag_state"] = snapshot.YellowFlagState,
            ["time_of_day"] = snapshot.TimeOfDay,
            ["session_time_remaining"] = snapshot.SessionTimeRemaining,
            ["wind_speed_kph"] = snapshot.WindSpeedKph,
            ["wind_direction_deg"] = snapshot.WindDirectionDeg,
            ["weather_condition"] = snapshot.WeatherCondition,
            ["rain_percent"] = snapshot.RainPercent,
            ["avg_path_wetness_percent"] = snapshot.AvgPathWetnessPercent,
            ["max_path_wetness_percent"] = snapshot.MaxPathWetnessPercent,
            ["allowed_to_start_raw"] = CompactEndpointData(cache, "race_allowed_to_start"),
            ["game_state_raw"] = CompactEndpointData(cache, "sessions_game_state"),
            ["watch_session_info_raw"] = CompactEndpointData(cache, "watch_session_info"),
            ["watch_incidents_raw"] = CompactIncidentEndpointData(cache, "watch_incidents"),
            ["sessions_info_for_event_raw"] = CompactEndpointData(cache, "sessions_info_for_event"),
            ["replay_is_active_raw"] = CompactEndpointData(cache, "replay_is_active"),
            ["replay_camera_info_raw"] = CompactEndpointData(cache, "replay_camera_info"),
        };
    }


    /// <summary>
    /// Like CompactEndpointData, but an array body is cut to its last 120 entries, keeping the end
    /// of the list. Example: with 300 incidents, indexes 180 to 299 are sent, each compacted.
    /// </summary>
    private static object? CompactIncidentEndpointData(Dictionary<string, object?> cache, string key)
    {
        if (!cache.TryGetValue(key, out var payload) || payload is null) return null;

        object? data = payload;
        if (payload is Dictionary<string, object?> dict && dict.TryGetValue("data", out var inner))
            data = inner;

        if (data is JsonArray arr)
        {
            var list = new List<object?>();
            for (var i = Math.Max(0, arr.Count - 120); i < arr.Count; i++)
                list.Add(CompactJsonValue(arr[i], 0));
            return list;
        }

        return CompactJsonValue(data, 0);
    }

    /// <summary>
    /// Compacts the body of a payload dictionary. A data key holding null, as when the body was
    /// omitted, gives null.
    /// </summary>
    private static object? CompactEndpointData(Dictionary<string, object?> cache, string key)
    {
        if (!cache.TryGetValue(key, out var payload) || payload is null) return null;

        if (payload is Dictionary<string, object?> dict)
        {
            if (dict.TryGetValue("data", out var data)) return CompactJsonValue(data, 0);
            return CompactJsonValue(dict, 0);
        }

        return CompactJsonValue(payload, 0);
    }

    /// <summary>
    /// Shrinks a JSON tree for the summary. Objects keep their first 40 properties plus a
    /// _truncated flag, and arrays their first 20 items plus a "_truncated" string. Example: a
    /// top-level object is level 0, a property's object value level 1, its child level 2, and
    /// anything at level 3 is returned as JSON text. Plain JSON values become bool, int, double or
    /// string, in that order; other objects are returned unchanged.
    /// </summary>
    private static object? CompactJsonValue(object? value, int depth)
    {
        if (value is null) return null;
        if (depth >= 3) return value.ToString();

        if (value is JsonObject obj)
        {
            var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var count = 0;
            foreach (var kv in obj)
            {
                if (count++ >= 40) { d["_truncated"] = true; break; }
                d[kv.Key] = CompactJsonValue(kv.Value, depth + 1);
            }
            return d;
        }

        if (value is JsonArray arr)
        {
            var l = new List<object?>();
            var i = 0;
            foreach (var item in arr)
            {
                if (i++ >= 20) { l.Add("_truncated"); break; }
                l.Add(CompactJsonValue(item, depth + 1));
            }
            return l;
        }

        if (value is JsonValue jv)
        {
            if (jv.TryGetValue<bool>(out var b)) return b;
            if (jv.TryGetValue<int>(out var i)) return i;
            if (jv.TryGetValue<double>(out var d)) return d;
            if (jv.TryGetValue<string>(out var s)) return s;
            return jv.ToString();
        }

        return value;
    }

    /// <summary>
    /// Reads the due endpoints through a semaphore of MaxConcurrentLocalReads. Each result,
    /// successful or not, replaces the cached entry and its timestamp, and is also returned so this
    /// cycle's upload uses it. The semaphore is local to the call, so it limits reads within one
    /// cycle only. A cancelled wait throws, and Task.WhenAll passes that on to the caller.
    /// </summary>
    private async Task<Dictionary<string, object?>> RefreshDueEndpointsAsync(
        List<KeyValuePair<string, EndpointConfig>> dueEndpoints,
        CancellationToken cancellationToken)
    {
        var refreshed = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        using var gate = new SemaphoreSlim(MaxConcurrentLocalReads, MaxConcurrentLocalReads);

        await Task.WhenAll(dueEndpoints.Select(async kv =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                if (cancellationToken.IsCancellationRequested) return;

                var data = await ReadLocalEndpointAsync(kv.Key, kv.Value, cancellationToken);
                lock (_cacheLock)
                {
                    // The shared refreshed dictionary is written under the lock because several
                    // reads complete as separate tasks.
                    _cache[kv.Key] = data.Data;
                    _lastReadUtc[kv.Key] = DateTime.UtcNow;
                    refreshed[kv.Key] = data.Data;
                }
            }
            finally
            {
                gate.Release();
            }
        }));

        return refreshed;
    }

    /// <summary>
    /// True only for payload dictionaries holding ok=true.
    /// </summary>
    private static bool IsOkPayload(object? payload)
    {
        return payload is Dictionary<string, object?> d && d.TryGetValue("ok", out var ok) && ok is bool b && b;
    }

    /// <summary>
    /// Reads one endpoint, trying localhost and then the IPv6 loopback, each for up to 4 s linked
    /// to the caller's token. A non-success status or an exception moves on to the next address. A
    /// successful status always gives Ok true: a JSON body goes through BuildOkPayload, and an
    /// empty or non-JSON body is stored as raw text with data null. Caller cancellation returns a
    /// cancelled payload at once, without trying the next address.
    /// </summary>
    private static async Task<(bool Ok, object? Data)> ReadLocalEndpointAsync(string key, EndpointConfig config, CancellationToken cancellationToken)
    {
        var bases = new[]
        {
            "http://localhost:6397",
            "http://[::1]:6397"
        };

        // Only the last failure is reported; each address's error overwrites the one before.
        var lastError = string.Empty;

        foreach (var baseUrl in bases)
        {
            var url = baseUrl + config.Path;

            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(LocalReadTimeoutMs));
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Accept", "application/json,text/plain,*/*");

                using var response = await LocalHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                var raw = await response.Content.ReadAsStringAsync(cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    lastError = url + " status=" + (int)response.StatusCode;
                    continue;
                }

                JsonNode? json = null;
                var text = (raw ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        json = JsonNode.Parse(text);
                    }
                    catch
                    {
                        json = null;
                    }
                }

                if (json != null)
                {
                    // The byte count is taken from the trimmed text in UTF-8 and drives the size
                    // limit in BuildOkPayload.
                    return (true, BuildOkPayload(key, config, url, json, Encoding.UTF8.GetByteCount(text)));
                }

                // Example: a 3,000-character non-JSON body keeps its first 2,500 characters, with
                // raw_truncated true.
                return (true, new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["endpoint"] = key,
                    ["path"] = config.Path,
                    ["local_url"] = url,
                    ["cached"] = true,
                    ["refreshed_at_utc"] = DateTime.UtcNow.ToString("O"),
                    ["data"] = null,
                    ["raw"] = text.Length > RawTruncateLength ? text[..RawTruncateLength] : text,
                    ["raw_truncated"] = text.Length > RawTruncateLength
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return (false, new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["endpoint"] = key,
                    ["path"] = config.Path,
                    ["cached"] = false,
                    ["error"] = "cancelled",
                    ["refreshed_at_utc"] = DateTime.UtcNow.ToString("O")
                });
            }
            catch (Exception ex)
            {
                lastError = $"{url} {ex.GetType().Name}: {ex.Message}";
            }
        }

        return (false, new Dictionary<string, object?>
        {
            ["ok"] = false,
            ["endpoint"] = key,
            ["path"] = config.Path,
            ["cached"] = false,
            ["error"] = lastError,
            ["refreshed_at_utc"] = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Wraps a parsed body with metadata and decides whether to keep it. The body is dropped when
    /// the endpoint config says so, when the text exceeded FullJsonByteSafetyLimit, or when
    /// MaxArrayItems is set and exceeded. omit_reason names the first of these that applies.
    /// Example: a 900,000-byte standings response gets payload_too_large and only a preview.
    /// </summary>
    private static Dictionary<string, object?> BuildOkPayload(string key, EndpointConfig config, string url, object? data, int rawBytes)
    {
        var payload = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["endpoint"] = key,
            ["path"] = config.Path,
            ["local_url"] = url,
            ["cached"] = true,
            ["refreshed_at_utc"] = DateTime.UtcNow.ToString("O"),
            ["raw_bytes"] = rawBytes,
        };

        var dataToStore = data;
        // item_count is the array length, or the number of properties for an object.
        var count = TryGetItemCount(data);
        if (count.HasValue) payload["item_count"] = count.Value;

        var tooBigByBytes = rawBytes > FullJsonByteSafetyLimit;
        var tooManyItems = config.MaxArrayItems > 0 && count.HasValue && count.Value > config.MaxArrayItems;

        if (config.OmitLargeData || tooBigByBytes || tooManyItems)
        {
            payload["data"] = null;
            payload["data_omitted"] = true;
            payload["omit_reason"] = config.OmitLargeData ? "endpoint_config" : (tooBigByBytes ? "payload_too_large" : "too_many_items");

            // Arrays keep their first three items, and objects keep up to 20 property names.
            // ExtractEndpointData does not return preview_keys, so the JSON walkers see nothing
            // for an omitted object.
            if (data is JsonArray arr)
                payload["preview"] = BuildArrayPreview(arr, 3);
            else if (data is JsonObject obj)
                payload["preview_keys"] = obj.Select(kv => kv.Key).Take(20).ToArray();
        }
        else
        {
            // The parsed node itself is stored, so the cache and later uploads share the same
            // JsonNode tree.
            payload["data"] = dataToStore;
            payload["data_omitted"] = false;
        }

        return payload;
    }

    private static int? TryGetItemCount(object? data)
    {
        if (data is JsonArray arr) return arr.Count;
        if (data is JsonObject obj) return obj.Count;
        return null;
    }

    /// <summary>
    /// Items are deep-cloned because a System.Text.Json node can have only one parent, and adding
    /// an item of arr to another array as is would throw.
    /// </summary>
    private static JsonArray BuildArrayPreview(JsonArray arr, int count)
    {
        var preview = new JsonArray();
        foreach (var item in arr.Take(count))
        {
            try
            {
                preview.Add(item?.DeepClone());
            }
            catch
            {
                // ignore
            }
        }
        return preview;
    }

    private async Task<(bool Ok, string Message)> PostJsonAsync(string url, object payload, CancellationToken cancellationToken)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
            });

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            if (!string.IsNullOrWhiteSpace(DorsanexApiConfig.BridgeApiKey))
            {
                request.Headers.Add("X-Hotlap-Api-Key", DorsanexApiConfig.BridgeApiKey);
                request.Headers.Add("X-Bridge-Api-Key", DorsanexApiConfig.BridgeApiKey);
                request.Headers.Add("X-Api-Key", DorsanexApiConfig.BridgeApiKey);
            }

            request.Headers.Add("X-BrinoDex-Bridge-Version", "v1.14.47");
            request.Headers.Add("X-BrinoDex-Bridge-Mode", "rest-keepalive-partial-low-impact");
            // The byte count is taken from the serialized UTF-8 text, the same size that is logged
            // below.
            request.Headers.Add("X-BrinoDex-Bridge-Payload-Bytes", Encoding.UTF8.GetByteCount(json).ToString());

            using var response = await _siteHttp.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                BridgeDebugLog.Write($"LMU_REST_SNAPSHOT_HTTP_FAIL status={(int)response.StatusCode} bytes={Encoding.UTF8.GetByteCount(json)} body={body}");
                return (false, $"HTTP {(int)response.StatusCode} - {body}");
            }

            BridgeDebugLog.Write($"LMU_REST_SNAPSHOT_OK status={(int)response.StatusCode} bytes={Encoding.UTF8.GetByteCount(json)} body={body}");
            return (true, string.IsNullOrWhiteSpace(body) ? "LMU REST snapshot upload OK" : body);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            BridgeDebugLog.Write("LMU_REST_SNAPSHOT_CANCELLED");
            return (false, "REST snapshot annulé");
        }
        catch (Exception ex)
        {
            BridgeDebugLog.WriteException("LMU_REST_SNAPSHOT_EXCEPTION", ex);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns true when the snapshot has a track name, a driver name or at least one race-live
    /// entry. A null snapshot, or one with none of these, stops SendLatestAsync before any REST
    /// read.
    /// </summary>
    private static bool IsSafeToReadRest(TelemetrySnapshot snapshot)
    {
        if (snapshot == null) return false;

        // On lit seulement quand la session contient assez de contexte pour justifier le REST.
        if (!string.IsNullOrWhiteSpace(snapshot.TrackName)) return true;
        if (!string.IsNullOrWhiteSpace(snapshot.DriverName)) return true;
        if (snapshot.RaceLiveEntries != null && snapshot.RaceLiveEntries.Count > 0) return true;

        return false;
    }
}
