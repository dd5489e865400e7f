/*
 * Polls a local REST server on port 6397 for standings, game state, start permission, tyres,
 * session weather, profile, navigation and vehicle lists, and merges the cached JSON into a
 * TelemetrySnapshot. EnrichAsync reads at most one endpoint per call, choosing the one most
 * overdue relative to its own refresh interval. It then reapplies every cached payload through the
 * Enrich methods in a fixed order, so later steps see fields that earlier ones wrote. Cached
 * payloads, timestamps and rating flags are static fields shared by every caller, and only the
 * driver metadata map is guarded by a lock. Rating status is refreshed by RefreshRaceOsRatingAsync
 * and read back through GetRaceControlRatingStatus.
 */
using TalvaVik.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TalvaVik.Bridge;

/// <summary>
/// Static, so all callers share one cache of REST payloads and one set of poll timestamps; two
/// overlapping EnrichAsync calls read and write the same fields.
/// </summary>
internal static class LmuRestValuesEnricher
{
    /// <summary>
    /// Updated is true when at least one enrichment step reported a change. Message is always empty
    /// in the shown code, including the early returns.
    /// </summary>
    public readonly record struct Result(bool Updated, string Message);

    /// <summary>
    /// Flattened view of the best rating data found. Rank is empty, Tier is 0 and Progress is 0
    /// when no rating object was found; Progress is a percentage in 0..100; Metric is null when the
    /// rating object has no numeric rating field.
    /// </summary>
    public readonly record struct RaceControlRatingStatus(
        string DriverRating,
        string SafetyRating,
        bool Available,
        bool Authenticated,
        string Source,
        string DriverRank,
        int DriverTier,
        double DriverProgress,
        double? DriverMetric,
        string SafetyRank,
        int SafetyTier,
        double SafetyProgress,
        double? SafetyMetric,
        string InGameName,
        string Nationality);

    /// <summary>
    /// Intermediate result of ReadRatingParts, holding the same ranges as the matching fields of
    /// RaceControlRatingStatus.
    /// </summary>
    private readonly record struct RatingParts(
        string Rank,
        int Tier,
        double Progress,
        double? Metric);

    /// <summary>
    /// One client reused for every local request. The 4.5 s timeout bounds how long a single
    /// EnrichAsync call can wait on a stalled server; a timeout surfaces as an exception that
    /// ReadJsonAsync turns into null.
    /// </summary>
    private static readonly HttpClient LocalHttp = new()
    {
        Timeout = TimeSpan.FromMilliseconds(4500)
    };

    /// <summary>
    /// Snapshot of one standings row, read once so matching and copying do not search the JSON
    /// again. Integer fields hold -1 when the key is missing, doubles hold 0, strings hold "" and
    /// booleans hold false, following the GetInt, GetDouble, GetString and GetBool defaults.
    /// </summary>
    private sealed class RestRow
    {
        public RestRow(JsonNode n)
        {
            Node = n;
            // Each GetX call tries its names in order as direct keys, then searches nested
            // objects, so the first alias present wins; a slot of 0 is valid and only -1 means
            // missing.
            SlotId = GetInt(n, "slotID", "slotId", "slot_id", "mSlotID", "vehicleSlotId", "watchSlotId");
            Position = GetInt(n, "position", "place", "racePosition", "mPlace", "pos");
            LapsCompleted = GetInt(n, "lapsCompleted", "laps", "completedLaps", "mTotalLaps");
            LapsBehind = GetInt(n, "lapsBehindLeader", "lapsBehind", "lapsDown", "lapBehind", "lapsToLeader", "LapsBehind");
            DriverName = GetString(n, "driverName", "driver", "name", "DriverName", "pilotName");
            TeamName = GetString(n, "fullTeamName", "teamName", "team", "TeamName");
            // A leading '#' is removed so "#7" and "7" compare equal later in MatchScore.
            CarNumber = GetString(n, "carNumber", "vehicleNumber", "number", "CarNumber").TrimStart('#');
            CarClass = GetString(n, "carClass", "vehicleClass", "class", "category", "CarCategory");
            TyreCompound = GetString(n, "tyreCompound", "tireCompound", "compound", "frontTyreCompound", "frontTireCompound");
            GapToLeader = GetDouble(n, "timeBehindLeader", "gapToLeader", "leaderGap", "mTimeBehindLeader");
            GapToAhead = GetDouble(n, "timeBehindNext", "gapToAhead", "interval", "mTimeBehindNext");
            GapToClassLeader = GetDouble(n, "timeBehindClassLeader", "gapToClassLeader", "classLeaderGap");
            LapsBehindClassLeader = GetInt(n, "lapsBehindClassLeader", "classLapsBehind", "lapsDownClass");
            BestLapSeconds = GetDouble(n, "bestLapTime");
            LastLapSeconds = GetDouble(n, "lastLapTime");
            // Velocity is taken in m/s and converted to km/h, for example 50 m/s gives 180 km/h.
            // When carVelocity is absent the default -1 becomes -3.6, which EnrichStandings
            // rejects with its >= 0 test.
            SpeedKph = GetNestedDouble(n, "carVelocity", "velocity", -1) * 3.6;
            // ParseSector returns 0 for anything it does not recognise, and 0 is never written to
            // an entry.
            CurrentSector = ParseSector(GetString(n, "sector"));
            InGarageStall = GetBool(n, "inGarageStall");
            Pitting = GetBool(n, "pitting");
            IsPlayer = GetBool(n, "player");
            ServerScored = GetBool(n, "serverScored");
            UnderYellow = GetBool(n, "underYellow");
            FinishStatus = GetString(n, "finishStatus");
            PitState = GetString(n, "pitState");
            Qualification = GetInt(n, "qualification");
            // Negative or missing (-1) penalty counts are raised to 0 so that only a real positive
            // count sets a penalty code.
            Penalties = Math.Max(0, GetInt(n, "penalties"));
            FuelFraction = GetDouble(n, "fuelFraction");
            VirtualEnergyFraction = GetDouble(n, "veFraction");
            LapDistance = GetDouble(n, "lapDistance");
        }
        public JsonNode Node { get; }
        public int SlotId { get; }
        public int Position { get; }
        public int LapsCompleted { get; }
        public int LapsBehind { get; }
        public string DriverName { get; }
        public string TeamName { get; }
        public string CarNumber { get; }
        public string CarClass { get; }
        public string TyreCompound { get; }
        public double GapToLeader { get; }
        public double GapToAhead { get; }
        public double GapToClassLeader { get; }
        public int LapsBehindClassLeader { get; }
        public double BestLapSeconds { get; }
        public double LastLapSeconds { get; }
        public double SpeedKph { get; }
        public int CurrentSector { get; }
        public bool InGarageStall { get; }
        public bool Pitting { get; }
        public bool IsPlayer { get; }
        public bool ServerScored { get; }
        public bool UnderYellow { get; }
        public string FinishStatus { get; }
        public string PitState { get; }
        public int Qualification { get; }
        public int Penalties { get; }
        public double FuelFraction { get; }
        public double VirtualEnergyFraction { get; }
        public double LapDistance { get; }
    }

    /// <summary>
    /// Last good payload per endpoint. A failed read keeps the previous value, so every Enrich step
    /// keeps applying possibly old data until a newer read succeeds.
    /// </summary>
    private static JsonNode _lastStandings;
    private static JsonNode _lastTireInfo;
    private static JsonNode _lastWeather;
    private static JsonNode _lastGameState;
    private static JsonNode _lastAllowedToStart;
    private static JsonNode _lastProfileInfo;
    private static JsonNode _lastProfileRoot;
    private static JsonNode _lastNavigationState;
    private static JsonNode _lastRaceOsPlayer;
    private static bool _raceOsTokenAvailable;
    private static bool _raceOsAuthenticated;
    /// <summary>
    /// Time of the last attempt for each endpoint, set before the request is sent. A failed read
    /// therefore still waits a full interval before that endpoint is chosen again.
    /// DateTime.MinValue makes every endpoint due on the first call.
    /// </summary>
    private static DateTime _lastStandingsUtc = DateTime.MinValue;
    private static DateTime _lastTireUtc = DateTime.MinValue;
    private static DateTime _lastWeatherUtc = DateTime.MinValue;
    private static DateTime _lastGameStateUtc = DateTime.MinValue;
    private static DateTime _lastAllowedStartUtc = DateTime.MinValue;
    private static DateTime _lastProfileUtc = DateTime.MinValue;
    private static DateTime _lastProfileRootUtc = DateTime.MinValue;
    private static DateTime _lastNavigationUtc = DateTime.MinValue;
    private static DateTime _lastRaceOsRatingUtc = DateTime.MinValue;
    private static DateTime _lastRaceOsSuccessUtc = DateTime.MinValue;
    private static JsonNode _lastAllVehicles;
    private static DateTime _lastVehiclesUtc = DateTime.MinValue;
    /// <summary>
    /// Separate from _lastStandingsUtc: this marks the last successful standings read and drives
    /// the 12 second online window in EnrichStandings.
    /// </summary>
    private static DateTime _lastStandingsSuccessUtc = DateTime.MinValue;
    /// <summary>
    /// Textual polling state from the rating client, used as the Source value when no payload holds
    /// a rating node.
    /// </summary>
    private static string _raceOsSafeState = string.Empty;

    /// <summary>
    /// Refresh intervals in milliseconds. Because EnrichAsync reads only one endpoint per call,
    /// these are minimum intervals; the real spacing also depends on how often EnrichAsync runs and
    /// which other endpoints are overdue.
    /// </summary>
    private const int StandingsRefreshMs = 3000;
    private const int TireRefreshMs = 30000;
    private const int WeatherRefreshMs = 30000;
    private const int GameStateRefreshMs = 5000;
    private const int AllowedStartRefreshMs = 5000;
    private const int ProfileRefreshMs = 120000;
    private const int ProfileRootRefreshMs = 120000;
    private const int NavigationRefreshMs = 30000;
    private const int RaceOsRatingRefreshMs = 60000;
    private const int RaceOsRatingStaleMs = 300000;
    private const int VehiclesRefreshMs = 300000;
    /// <summary>
    /// When nothing is due, cached payloads are reapplied at most once per this many milliseconds.
    /// </summary>
    private const int CachedApplyMs = 3000;

    /// <summary>
    /// Time the cached payloads were last applied to a snapshot, whether or not a read happened in
    /// that call.
    /// </summary>
    private static DateTime _lastApplyUtc = DateTime.MinValue;
    /// <summary>
    /// Nationality and skill per driver, keyed by the output of Normalize. It is rebuilt from the
    /// vehicles payload and read by EnrichDriverMetadata, and every access locks the dictionary
    /// itself.
    /// </summary>
    private static readonly Dictionary<string, (string CountryCode, string Skill)> DriverMetadata = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Called once per telemetry tick. Each call performs at most one HTTP read, so a tick never
    /// waits on more than one request. The snapshot's entry list may be replaced by
    /// EnrichStandings.
    /// </summary>
    public static async Task<Result> EnrichAsync(TelemetrySnapshot snapshot)
    {
        if (snapshot == null)
            return new Result(false, "");

        var updated = false;
        var readHappened = false;
        var flags = new List<string>();

        var now = DateTime.UtcNow;
        var due = new List<(string Name, double Overdue)>();
        // Records an endpoint as due once its interval has passed. Overdue is elapsed time divided
        // by the interval, so the endpoints can be ranked on one scale even though their intervals
        // differ.
        void Due(string key, DateTime last, int refreshMs)
        {
            double elapsed = (now - last).TotalMilliseconds;
            if (elapsed >= refreshMs)
                due.Add((key, elapsed / Math.Max(1, refreshMs)));
        }
        Due("standings", _lastStandingsUtc, StandingsRefreshMs);
        Due("gamestate", _lastGameStateUtc, GameStateRefreshMs);
        Due("allowed", _lastAllowedStartUtc, AllowedStartRefreshMs);
        Due("tyres", _lastTireUtc, TireRefreshMs);
        Due("weather", _lastWeatherUtc, WeatherRefreshMs);
        Due("profile", _lastProfileUtc, ProfileRefreshMs);
        Due("profile_root", _lastProfileRootUtc, ProfileRootRefreshMs);
        Due("navigation", _lastNavigationUtc, NavigationRefreshMs);
        Due("vehicles", _lastVehiclesUtc, VehiclesRefreshMs);

        // The most overdue endpoint by ratio is read. Example: standings 6000 ms old gives
        // 6000/3000 = 2.0, while weather 45000 ms old gives 45000/30000 = 1.5, so standings is
        // read. On the first call every elapsed time is huge, so the shortest interval (standings)
        // wins. A default tuple has a null Name, which the next test treats as nothing due.
        var pick = due.OrderByDescending(x => x.Overdue).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(pick.Name))
        {
            readHappened = true;
            switch (pick.Name)
            {
                case "standings":
                    // The timestamp is written before the await. A slow or failing endpoint is
                    // therefore not retried on the very next tick, and the next due endpoint gets
                    // its turn.
                    _lastStandingsUtc = now;
                    var fresh = await ReadJsonAsync("/rest/watch/standings");
                    // Only a non-null result replaces the cache. The success time is taken after
                    // the await, so it reflects when data actually arrived.
                    if (fresh != null) { _lastStandings = fresh; _lastStandingsSuccessUtc = DateTime.UtcNow; }
                    break;
                case "gamestate":
                    _lastGameStateUtc = now;
                    // The `?? cache` pattern keeps the previous payload when the read fails or
                    // returns nothing.
                    _lastGameState = await ReadJsonAsync("/rest/sessions/GetGameState") ?? _lastGameState;
                    break;
                case "allowed":
                    _lastAllowedStartUtc = now;
                    _lastAllowedToStart = await ReadJsonAsync("/rest/race/getAllowedToStartRacing") ?? _lastAllowedToStart;
                    break;
                case "tyres":
                    _lastTireUtc = now;
                    _lastTireInfo = await ReadJsonAsync("/rest/garage/tireinfo") ?? _lastTireInfo;
                    break;
                case "weather":
                    _lastWeatherUtc = now;
                    _lastWeather = await ReadJsonAsync("/rest/watch/sessionInfo") ?? _lastWeather;
                    break;
                case "profile":
                    _lastProfileUtc = now;
                    _lastProfileInfo = await ReadJsonAsync("/rest/profile/profileInfo/getProfileInfo") ?? _lastProfileInfo;
                    break;
                case "profile_root":
                    _lastProfileRootUtc = now;
                    _lastProfileRoot = await ReadJsonAsync("/rest/profile/") ?? _lastProfileRoot;
                    break;
                case "navigation":
                    _lastNavigationUtc = now;
                    _lastNavigationState = await ReadJsonAsync("/navigation/state") ?? _lastNavigationState;
                    break;
                case "vehicles":
                    _lastVehiclesUtc = now;
                    var freshVeh = await ReadJsonAsync("/rest/sessions/getAllVehicles");
                    if (freshVeh != null)
                    {
                        _lastAllVehicles = freshVeh;
                        // The metadata map is rebuilt only from a fresh vehicles payload, not on
                        // every apply.
                        RebuildDriverMetadata(freshVeh);
                    }
                    break;
            }
        }

        // Skips the whole apply step on ticks where no read happened and cached data was applied
        // less than CachedApplyMs ago. Snapshot fields coming from REST are then left as the
        // caller already has them.
        if (!readHappened)
        {
            // Zadne kolo nedosahlo sveho refreshe.
            if ((now - _lastApplyUtc).TotalMilliseconds < CachedApplyMs)
                return new Result(false, string.Empty);
        }
        _lastApplyUtc = now;

        // Standings run first because they set driver names, slots and tyre compounds. EnrichTyres
        // fills only entries still lacking a compound, and EnrichDriverMetadata matches on the
        // names written here.
        if (_lastStandings != null && EnrichStandings(snapshot, _lastStandings))
        {
            updated = true;
            flags.Add("standings");
        }
        if (_lastTireInfo != null && EnrichTyres(snapshot, _lastTireInfo))
        {
            updated = true;
            flags.Add("tyres");
        }
        if (_lastWeather != null && EnrichWeather(snapshot, _lastWeather))
        {
            updated = true;
            flags.Add("weather");
        }
        if (_lastGameState != null)
        {
            // The scheduler call below stays outside this test so it runs on every apply, even
            // when the game state did not change. It follows EnrichGameState, so it sees the
            // RaceFinished value just written.
            if (EnrichGameState(snapshot, _lastGameState))
            {
                updated = true;
                flags.Add("gamestate");
            }

            // Feed the RaceOS post-race scheduler with the server finish signals.
            RaceOsPostRaceScheduler.ObserveRaceFinished(snapshot);
        }
        if (_lastAllowedToStart != null && EnrichAllowedStart(snapshot, _lastAllowedToStart))
        {
            updated = true;
            flags.Add("allowed_start");
        }
        // Runs even without a profile or vehicles payload; with neither, the lookups find nothing
        // and no field changes.
        if (EnrichDriverMetadata(snapshot))
        {
            updated = true;
            flags.Add("driver_meta");
        }

        return new Result(updated, string.Empty);
    }

    /// <summary>
    /// Updates the rating cache independently of EnrichAsync. When remote requests are suspended,
    /// both auth flags are cleared and the state text is replaced, while any cached player payload
    /// stays in place for GetRaceControlRatingStatus.
    /// </summary>
    public static async Task RefreshRaceOsRatingAsync(bool force = false)
    {
        if (RaceOsOfficialRatingClient.RemoteRequestsSuspended)
        {
            _raceOsAuthenticated = false;
            _raceOsTokenAvailable = false;
            _raceOsSafeState = "raceos_remote_api_suspended_2026_11";
            return;
        }

        var now = DateTime.UtcNow;
        // When we already have data, refresh it only every minute. When we have
        // nothing yet (no token, not logged in, or an initial fetch failure), retry
        // far more aggressively so a transient failure or a late login does not stay
        // blank for a whole minute.
        var interval = _lastRaceOsPlayer == null ? 5000 : RaceOsRatingRefreshMs;
        // force skips the interval check, but the timestamp below is still reset, so the next
        // unforced call waits a full interval from this one.
        if (!force && (now - _lastRaceOsRatingUtc).TotalMilliseconds < interval)
            return;

        _lastRaceOsRatingUtc = now;
        _raceOsSafeState = "raceos_polling";
        var result = await RaceOsOfficialRatingClient.FetchPlayerAsync().ConfigureAwait(false);
        // Token and auth flags are overwritten on every poll, but a result with no player keeps
        // the previous player payload. Ratings can therefore still show while Authenticated reads
        // false.
        _raceOsTokenAvailable = result.TokenFound;
        _raceOsAuthenticated = result.Authenticated;
        _raceOsSafeState = result.Source ?? string.Empty;
        if (result.Player != null)
        {
            _lastRaceOsPlayer = result.Player;
            _lastRaceOsSuccessUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Pure read of cached state; it makes no request. Call RefreshRaceOsRatingAsync first for
    /// current data.
    /// </summary>
    public static RaceControlRatingStatus GetRaceControlRatingStatus()
    {
        // Multiple REST endpoints expose rating-like values with different naming.
        // Prefer the dedicated UpdatePlayerInfo payload, then fall back to LMU's
        // own navigation/profile endpoints. The visibility flag still means “an
        // endpoint has shared DR/SR/PR content”, while the textual status explains
        // whether the best available shared source is official RaceOS or local LMU
        // profile/navigation data.
        var sources = new (string Name, JsonNode Node)[]
        {
            ("raceos_player", _lastRaceOsPlayer),
            ("navigation", _lastNavigationState),
            ("profile", _lastProfileRoot),
            ("profile_info", _lastProfileInfo)
        };

        JsonNode drNode = null;
        JsonNode srNode = null;
        string bestSource = string.Empty;

        // DR and SR nodes are searched independently, so they can come from different sources; for
        // example DR from navigation and SR from profile. bestSource names the first source that
        // supplied either node. The loop stops early once both are found.
        foreach (var src in sources)
        {
            if (src.Node == null)
                continue;

            // The names are compared with keys passed through NormalizeJsonKey, so "Driver_Rating"
            // and "driverRating" both match "driverrating".
            drNode ??= FindRatingNode(src.Node, "dr", "driverrating", "driverrank", "driverranking", "driverratinginfo", "driverlevel");
            srNode ??= FindRatingNode(src.Node, "sr", "safetyrating", "safetyrank", "safetyranking", "safetyratinginfo", "safetylevel");
            if ((drNode != null || srNode != null) && string.IsNullOrWhiteSpace(bestSource))
                bestSource = src.Name;

            if (drNode != null && srNode != null)
                break;
        }

        var driverRating = FormatRatingNode(drNode, "DR");
        var safetyRating = FormatRatingNode(srNode, "SR");
        // available means only that some rating node was found; whether that node holds a usable
        // value shows in the formatted text, which can still read "DR —".
        var available = drNode != null || srNode != null;
        if (string.IsNullOrWhiteSpace(bestSource))
            bestSource = _raceOsSafeState;

        // DR prefers an "elo" field and SR prefers "rating" as its metric, and each falls back to
        // the other names in ReadRatingParts.
        var driverParts = ReadRatingParts(drNode, "elo");
        var safetyParts = ReadRatingParts(srNode, "rating");

        // The in-game name comes from the same accounts player whose ratings we just
        // extracted; only fall back to the LMU profile when the accounts call did not
        // provide one. Nationality is best-effort.
        string inGameName = ReadPlayerText(_lastRaceOsPlayer, "name");
        if (string.IsNullOrWhiteSpace(inGameName))
            inGameName = ReadPlayerText(_lastProfileRoot, "name");
        string nationality = ReadNestedPlayerText(_lastRaceOsPlayer, "profile", "nationality");

        return new RaceControlRatingStatus(
            driverRating,
            safetyRating,
            available,
            _raceOsAuthenticated && _raceOsTokenAvailable,
            bestSource,
            driverParts.Rank,
            driverParts.Tier,
            driverParts.Progress,
            driverParts.Metric,
            safetyParts.Rank,
            safetyParts.Tier,
            safetyParts.Progress,
            safetyParts.Metric,
            inGameName,
            nationality);
    }

    /// <summary>
    /// Returns the first top-level property whose normalized key matches and whose value is a
    /// string, trimmed. Non-object nodes, non-string values and missing keys give an empty string.
    /// Nested objects are not searched.
    /// </summary>
    private static string ReadPlayerText(JsonNode node, string propertyName)
    {
        if (node is not JsonObject root)
            return string.Empty;

        foreach (var property in root)
        {
            if (!NormalizeJsonKey(property.Key).Equals(NormalizeJsonKey(propertyName), StringComparison.OrdinalIgnoreCase))
                continue;

            if (property.Value is JsonValue value && value.TryGetValue<string>(out var text))
                return (text ?? string.Empty).Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Looks one level down: it finds the first top-level property matching objectName and reads
    /// propertyName from it. Only the first matching object is tried, even when it lacks the
    /// property.
    /// </summary>
    private static string ReadNestedPlayerText(JsonNode node, string objectName, string propertyName)
    {
        if (node is not JsonObject root)
            return string.Empty;

        foreach (var property in root)
        {
            if (!NormalizeJsonKey(property.Key).Equals(NormalizeJsonKey(objectName), StringComparison.OrdinalIgnoreCase))
                continue;

            return ReadPlayerText(property.Value, propertyName);
        }

        return string.Empty;
    }

    /// <summary>
    /// Breadth at each level: all direct keys of an object are checked before any child is
    /// searched, then children are searched depth-first in document order. The returned node can be
    /// a scalar, an object or an array, and FormatRatingNode handles each. A null property value
    /// that matches a name is returned as null, and the search then goes on into children.
    /// </summary>
    private static JsonNode FindRatingNode(JsonNode node, params string[] normalizedNames)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj)
            {
                var key = NormalizeJsonKey(property.Key);
                if (normalizedNames.Any(name => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)))
                    return property.Value;
            }

            foreach (var property in obj)
            {
                if (property.Value == null)
                    continue;

                var nested = FindRatingNode(property.Value, normalizedNames);
                if (nested != null)
                    return nested;
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var item in arr)
            {
                if (item == null)
                    continue;

                var nested = FindRatingNode(item, normalizedNames);
                if (nested != null)
                    return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Drops everything but letters and digits and lowercases, for example "Safety-Rating" becomes
    /// "safetyrating". A null input gives an empty string.
    /// </summary>
    private static string NormalizeJsonKey(string value)
        => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Builds display text such as "DR B 2 45%". A scalar string is uppercased, a number is shown
    /// with up to two decimals (2.456 gives "2.46"), and an object contributes rank, tier and
    /// progress. Anything else, including null, gives the prefix followed by a dash.
    /// </summary>
    private static string FormatRatingNode(JsonNode node, string prefix)
    {
        if (node == null)
            return $"{prefix} —";

        if (node is JsonValue value)
        {
            // TryGetValue<string> succeeds only for string values, so numeric scalars go on to the
            // double branch.
            if (value.TryGetValue<string>(out var textValue) && !string.IsNullOrWhiteSpace(textValue))
                return $"{prefix} {textValue.Trim().ToUpperInvariant()}";

            if (value.TryGetValue<double>(out var doubleValue))
                return $"{prefix} {doubleValue.ToString("0.##", CultureInfo.InvariantCulture)}";

            return $"{prefix} —";
        }

        if (node is not JsonObject obj)
            return $"{prefix} —";

        var rank = ReadObjectString(
            obj,
            "rank", "grade", "class", "label", "name", "shortname", "shortlabel", "rankname");
        var tier = ReadObjectInt(obj, "tier", "level", "ranktier", "ranklevel");
        var progress = ReadObjectDouble(obj,
            "progress", "percentage", "percent", "pct", "progresspercent", "progresspercentage");
        var metric = ReadObjectDouble(obj, "rating", "elo", "value", "score");

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(rank))
            parts.Add(rank.Trim().ToUpperInvariant());
        // Tier 0 or below is left out, so an unranked tier does not print as "0".
        if (tier.HasValue && tier.Value > 0)
            parts.Add(tier.Value.ToString());
        if (progress.HasValue)
        {
            double progressValue = progress.Value;
            // Values from 0 to 1 are taken as fractions and scaled, so 0.45 shows as "45%" and
            // exactly 1 shows as "100%". Values still above 100 after this are dropped from the
            // text.
            if (progressValue >= 0 && progressValue <= 1.0001)
                progressValue *= 100;
            if (progressValue >= 0 && progressValue <= 100.0001)
                parts.Add($"{progressValue:0}%");
        }
        // The numeric rating is shown only when there is no rank, tier or progress, so "DR 1500"
        // appears only for a bare rating object.
        if (parts.Count == 0 && metric.HasValue)
        {
            parts.Add(metric.Value.ToString("0.##", CultureInfo.InvariantCulture));
        }

        return parts.Count > 0
            ? $"{prefix} {string.Join(" ", parts)}"
            : $"{prefix} —";
    }

    /// <summary>
    /// Numeric counterpart of FormatRatingNode for the same node. Scalar nodes give empty parts
    /// even when FormatRatingNode can still show text for them.
    /// </summary>
    private static RatingParts ReadRatingParts(JsonNode node, string preferredMetric)
    {
        if (node is not JsonObject obj)
            return new RatingParts(string.Empty, 0, 0, null);

        var rank = ReadObjectString(
            obj,
            "rank", "grade", "class", "label", "name", "rankname");
        var tier = ReadObjectInt(obj, "tier", "level", "ranktier", "ranklevel") ?? 0;
        var progress = ReadObjectDouble(obj,
            "progress", "percentage", "percent", "pct", "progresspercent", "progresspercentage") ?? 0;
        // Same fraction rule as FormatRatingNode, then clamped, so missing progress reads 0 and
        // 250 reads 100.
        if (progress >= 0 && progress <= 1.0001)
            progress *= 100;
        progress = Math.Clamp(progress, 0, 100);

        // The preferred metric name is put first because ReadObjectDouble returns the first listed
        // name present, based on each property's position in the object rather than the order of
        // the names.
        var metric = preferredMetric.Equals("elo", StringComparison.OrdinalIgnoreCase)
            ? ReadObjectDouble(obj, "elo", "rating", "value", "score")
            : ReadObjectDouble(obj, "rating", "elo", "value", "score");

        return new RatingParts(rank, Math.Max(0, tier), progress, metric);
    }

    /// <summary>
    /// names must already be in normalized form. Properties are visited in document order, and the
    /// first matching one holding a non-blank string wins; numbers under a matching key are
    /// skipped.
    /// </summary>
    private static string ReadObjectString(JsonObject obj, params string[] names)
    {
        foreach (var property in obj)
        {
            var key = NormalizeJsonKey(property.Key);
            if (!names.Any(n => string.Equals(key, n, StringComparison.OrdinalIgnoreCase)))
                continue;

            if (property.Value is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
                return text;
        }

        return string.Empty;
    }

    /// <summary>
    /// Rounds to the nearest integer with midpoints to even, as Math.Round does by default, so 2.5
    /// gives 2 and 3.5 gives 4.
    /// </summary>
    private static int? ReadObjectInt(JsonObject obj, params string[] names)
    {
        var value = ReadObjectDouble(obj, names);
        return value.HasValue ? (int)Math.Round(value.Value) : null;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with the invariant culture, so "1.5" works
    /// regardless of the machine's locale. A matching key with a non-numeric value is skipped, and
    /// a later matching key can still supply the value.
    /// </summary>
    private static double? ReadObjectDouble(JsonObject obj, params string[] names)
    {
        foreach (var property in obj)
        {
            var key = NormalizeJsonKey(property.Key);
            if (!names.Any(n => string.Equals(key, n, StringComparison.OrdinalIgnoreCase)))
                continue;

            if (property.Value is JsonValue value)
            {
                if (value.TryGetValue<double>(out var doubleValue))
                    return doubleValue;
                if (value.TryGetValue<int>(out var intValue))
                    return intValue;
                if (value.TryGetValue<string>(out var textValue) && double.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
                    return doubleValue;
            }
        }

        return null;
    }

    private static Task<JsonNode> ReadJsonAsync(string path) => ReadJsonAsync(path, HttpMethod.Get);

    /// <summary>
    /// Returns null on transport errors, timeouts, non-success status codes and empty bodies.
    /// Callers treat null as "keep the cached payload".
    /// </summary>
    private static async Task<JsonNode> ReadJsonAsync(string path, HttpMethod method)
    {
        try
        {
            using var req = new HttpRequestMessage(method, $"http://localhost:6397{path}");
            req.Headers.Accept.ParseAdd("application/json");

            // ResponseHeadersRead returns once headers arrive, so the status check can run before
            // the body is read.
            using var res = await LocalHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode)
                return null;

            var json = await res.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                // A body of literal null parses to a null node, which callers treat the same as a
                // failed read.
                return JsonNode.Parse(json);
            }
            catch
            {
                // Fall back to a raw scalar node only when the body is not valid JSON.
                return JsonValue.Create(json.Trim());
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies standings data onto the existing RaceLiveEntries; it never adds entries for rows that
    /// match no one. It returns true when at least one entry matched, even if no value changed.
    /// </summary>
    private static bool EnrichStandings(TelemetrySnapshot snapshot, JsonNode standings)
    {
        // ExtractObjects yields every object at any depth, so wrapper objects and nested
        // sub-objects are candidates too. The filter keeps objects that have a position, a slot or
        // a driver name. Because GetInt and GetString search nested nodes, a wrapper whose
        // children hold these keys also passes.
        var rows = ExtractObjects(standings)
            .Where(n =>
                GetInt(n, "position", "place", "racePosition", "mPlace") > 0 ||
                GetInt(n, "slotID", "slotId", "slot_id", "mSlotID") >= 0 ||
                !string.IsNullOrWhiteSpace(GetString(n, "driverName", "DriverName")))
            .Select(n => new RestRow(n))
            .Where(r => r.Position > 0 || r.SlotId >= 0 || !string.IsNullOrWhiteSpace(r.DriverName))
            .ToList();

        if (rows.Count == 0 || snapshot.RaceLiveEntries == null || snapshot.RaceLiveEntries.Count == 0)
            return false;

        // REST lapsBehindLeader má přednost; když chybí, dopočítáme ho z kol leadera.
        int leaderLaps = Math.Max(
            snapshot.RaceLiveEntries.Max(e => e.LapsCompleted),
            rows.Max(r => r.LapsCompleted));

        bool updated = false;

        // Online state is rebuilt only while standings are under 12 seconds old. In that window
        // every entry starts offline and only matched entries come back online. When standings are
        // older, IsOnline is left as the caller set it.
        bool restFresh = (DateTime.UtcNow - _lastStandingsSuccessUtc).TotalSeconds <= 12;
        if (restFresh)
        {
            foreach (var entry in snapshot.RaceLiveEntries)
                entry.IsOnline = false;
        }

        foreach (var e in snapshot.RaceLiveEntries)
        {
            // A row can match several entries, because matching does not remove rows from the
            // list.
            var r = MatchRow(e, rows);
            if (r == null)
                continue;

            if (restFresh)
                e.IsOnline = true;
            if (r.Position > 0)
                e.Position = r.Position;
            if (r.SlotId >= 0)
                e.SlotId = r.SlotId;
            if (r.LapsCompleted >= 0)
                e.LapsCompleted = r.LapsCompleted;
            // e.LapsCompleted has already been updated from the row, so the fallback uses REST
            // laps when present. Example: leader 50 laps, entry 48 laps and no lapsBehind field
            // gives 2.
            e.LapsBehind = r.LapsBehind >= 0 ? r.LapsBehind : Math.Max(0, leaderLaps - e.LapsCompleted);
            // Missing gaps read as 0 through GetDouble, and negative gaps are clamped to 0.
            e.GapToLeader = Math.Max(0, r.GapToLeader);
            e.GapToAhead = Math.Max(0, r.GapToAhead);
            e.GapToClassLeader = Math.Max(0, r.GapToClassLeader);
            e.LapsBehindClassLeader = Math.Max(0, r.LapsBehindClassLeader);
            if (!string.IsNullOrWhiteSpace(r.CarNumber))
                e.CarNumber = r.CarNumber;
            if (!string.IsNullOrWhiteSpace(r.CarClass))
                e.CarCategory = r.CarClass;
            if (!string.IsNullOrWhiteSpace(r.TeamName))
                e.TeamName = r.TeamName;
            if (!string.IsNullOrWhiteSpace(r.DriverName))
                e.DriverName = r.DriverName;
            if (!string.IsNullOrWhiteSpace(r.TyreCompound))
            {
                e.FrontTyreCompound = r.TyreCompound;
                e.RearTyreCompound = r.TyreCompound;
            }
            if (r.BestLapSeconds > 0)
                e.BestLapMs = SecondsToMs(r.BestLapSeconds);
            if (r.LastLapSeconds > 0)
                e.LastLapMs = SecondsToMs(r.LastLapSeconds);
            if (r.SpeedKph >= 0)
                e.SpeedKph = r.SpeedKph;
            if (r.CurrentSector > 0)
                e.CurrentSector = r.CurrentSector;
            e.InGarage = r.InGarageStall;
            // An entry counts as in the pits when the pitting flag is set or when any pit state
            // other than NONE is reported; a blank pit state does not count.
            e.InPits = r.Pitting || (!string.IsNullOrWhiteSpace(r.PitState) && !r.PitState.Equals("NONE", StringComparison.OrdinalIgnoreCase));
            e.IsPlayer = r.IsPlayer || e.IsPlayer;
            // These fields are overwritten on every match, including with empty or default values
            // when the row lacks them.
            e.FinishStatus = r.FinishStatus;
            e.PitState = r.PitState;
            e.ServerScored = r.ServerScored;
            e.QualificationPosition = r.Qualification;
            e.FuelFraction = Clamp01(r.FuelFraction);
            if (r.VirtualEnergyFraction >= 0)
                e.VirtualEnergyRemaining = Clamp01(r.VirtualEnergyFraction);
            var mappedStatus = MapFinishStatus(r.FinishStatus);
            bool decidedTerminal = IsTerminalStatus(mappedStatus);
            // StatusCode is only replaced by a recognised status, so an old code survives an
            // unrecognised finish status. IsRetired is recomputed on every match.
            if (!string.IsNullOrWhiteSpace(mappedStatus))
                e.StatusCode = mappedStatus;
            e.IsRetired = decidedTerminal;
            // A penalty code already set elsewhere is kept; "PEN" only fills an empty one.
            if (r.Penalties > 0 && string.IsNullOrWhiteSpace(e.PenaltyCode))
                e.PenaltyCode = "PEN";
            // The flag is only ever set here, never cleared; clearing it is left to whatever code
            // set it.
            e.UnderSafetyCar = e.UnderSafetyCar || r.UnderYellow;
            updated = true;
        }

        // Entries with a position come first in position order; unplaced ones sort after them by
        // slot, and those without a slot come last. The list is replaced, so references to the old
        // list no longer reflect this order.
        snapshot.RaceLiveEntries = snapshot.RaceLiveEntries
            .OrderBy(x => x.Position <= 0 ? 9999 : x.Position)
            .ThenBy(x => x.SlotId < 0 ? int.MaxValue : x.SlotId)
            .ToList();

        return updated;
    }

    /// <summary>
    /// The payload is searched recursively, and the shared "compound" key is a fallback for both
    /// axles, so a single compound fills front and rear alike.
    /// </summary>
    private static bool EnrichTyres(TelemetrySnapshot snapshot, JsonNode tireInfo)
    {
        bool updated = false;
        string front = GetString(tireInfo, "FrontTyreCompound", "frontTyreCompound", "frontTireCompound", "frontCompound", "FrontCompound", "compound");
        string rear = GetString(tireInfo, "RearTyreCompound", "rearTyreCompound", "rearTireCompound", "rearCompound", "RearCompound", "compound");

        if (string.IsNullOrWhiteSpace(FirstNonEmpty(front, rear)))
            return false;

        // A null entry list is treated as empty; the snapshot-level compound names below are still
        // written.
        foreach (var e in snapshot.RaceLiveEntries ?? new List<RaceLiveEntrySnapshot>())
        {
            // Compound dáme hráči a autům, která ještě nemají vlastní hodnotu.
            if (e.IsPlayer || string.IsNullOrWhiteSpace(e.FrontTyreCompound))
            {
                if (!string.IsNullOrWhiteSpace(front)) e.FrontTyreCompound = front;
                if (!string.IsNullOrWhiteSpace(rear)) e.RearTyreCompound = rear;
                updated = true;
            }
        }

        // A new non-blank value replaces the snapshot's name; otherwise the existing name is kept.
        snapshot.FrontTireCompoundName = FirstNonEmpty(front, snapshot.FrontTireCompoundName);
        snapshot.RearTireCompoundName = FirstNonEmpty(rear, snapshot.RearTireCompoundName);
        return updated;
    }

    /// <summary>
    /// Reads only top-level keys of the session info object. Each value is range-checked before
    /// use, so out-of-range readings leave the snapshot field unchanged. The return value reports
    /// an actual change beyond 0.0001 rather than mere presence of the key.
    /// </summary>
    private static bool EnrichWeather(TelemetrySnapshot snapshot, JsonNode weather)
    {
        if (weather is not JsonObject wObj)
            return false;

        bool updated = false;

        // Temperatures outside -50..100 °C for air or -50..120 °C for track are treated as invalid
        // and ignored.
        if (TryGetDirectDouble(wObj, "ambientTemp", out var ambientTemp) && ambientTemp > -50 && ambientTemp < 100)
        {
            if (Math.Abs(snapshot.AmbientTempC - ambientTemp) > 0.0001)
                updated = true;
            snapshot.AmbientTempC = ambientTemp;
        }

        if (TryGetDirectDouble(wObj, "trackTemp", out var trackTemp) && trackTemp > -50 && trackTemp < 120)
        {
            if (Math.Abs(snapshot.TrackTempC - trackTemp) > 0.0001)
                updated = true;
            snapshot.TrackTempC = trackTemp;
        }

        if (TryGetDirectDouble(wObj, "raining", out var raining))
        {
            // Values above 1 are read as percentages, for example 35 becomes 0.35, and the result
            // is clamped to 0..1. A reading of exactly 1 stays 1.
            if (raining > 1) raining /= 100.0;
            raining = Math.Max(0, Math.Min(1, raining));

            if (Math.Abs(snapshot.Raining - raining) > 0.0001)
                updated = true;
            snapshot.Raining = raining;
        }

        // The short key is tried only when the long one is absent or unparseable.
        if (TryGetDirectDouble(wObj, "averagePathWetness", out var avgWet) || TryGetDirectDouble(wObj, "avgPathWetness", out avgWet))
        {
            if (avgWet > 1) avgWet /= 100.0;
            avgWet = Math.Max(0, Math.Min(1, avgWet));

            if (Math.Abs(snapshot.AvgPathWetness - avgWet) > 0.0001)
                updated = true;
            snapshot.AvgPathWetness = avgWet;
        }

        if (TryGetDirectDouble(wObj, "maxPathWetness", out var maxWet))
        {
            if (maxWet > 1) maxWet /= 100.0;
            maxWet = Math.Max(0, Math.Min(1, maxWet));

            if (Math.Abs(snapshot.MaxPathWetness - maxWet) > 0.0001)
                updated = true;
            snapshot.MaxPathWetness = maxWet;
        }

        // windSpeed is expected to be an object with x and z components and an optional scalar
        // velocity.
        if (wObj.TryGetPropertyValue("windSpeed", out var windSpeedNode) && windSpeedNode is JsonObject windObj)
        {
            double windVelocity = 0;
            double windZ = 0;
            double windSpeedMs = 0;

            bool hasWindVelocity =
                TryGetDirectDouble(windObj, "x", out windVelocity);
            bool hasWindZ =
                TryGetDirectDouble(windObj, "z", out windZ);
            bool hasWindSpeedMs =
                TryGetDirectDouble(windObj, "velocity", out windSpeedMs);

            if (hasWindVelocity && hasWindZ)
            {
                if (Math.Abs(snapshot.WindX - windVelocity) > 0.0001 || Math.Abs(snapshot.WindZ - windZ) > 0.0001)
                    updated = true;

                snapshot.WindX = windVelocity;
                snapshot.WindZ = windZ;

                // Speed defaults to the magnitude of the x/z vector in m/s, converted to km/h; x 3
                // and z 4 give 5 m/s, which is 18 km/h. A plausible scalar velocity between 0 and
                // 100 replaces that magnitude.
                double speedKph = Math.Sqrt((windVelocity * windVelocity) + (windZ * windZ)) * 3.6;
                if (hasWindSpeedMs && windSpeedMs >= 0 && windSpeedMs < 100)
                    speedKph = windSpeedMs * 3.6;

                if (Math.Abs(snapshot.WindSpeedKph - speedKph) > 0.0001)
                    updated = true;
                snapshot.WindSpeedKph = speedKph;

                // Bearing is atan2(x, z) in degrees, folded into 0..360; x -1 and z 0 gives -90,
                // stored as 270. A zero vector yields 0 rather than an undefined angle.
                double dirDeg = Math.Abs(windVelocity) < 0.0001 && Math.Abs(windZ) < 0.0001
                    ? 0
                    : Math.Atan2(windVelocity, windZ) * 180.0 / Math.PI;
                if (dirDeg < 0)
                    dirDeg += 360;

                if (Math.Abs(snapshot.WindDirectionDeg - dirDeg) > 0.0001)
                    updated = true;
                snapshot.WindDirectionDeg = dirDeg;
            }
            else if (hasWindSpeedMs && windSpeedMs >= 0 && windSpeedMs < 100)
            {
                double speedKph = windSpeedMs * 3.6;

                if (Math.Abs(snapshot.WindSpeedKph - speedKph) > 0.0001)
                    updated = true;

                snapshot.WindSpeedKph = speedKph;
            }
        }

        return updated;
    }

    /// <summary>
    /// Returns true only when some snapshot field actually changes. Object payloads are read
    /// through named keys, and a plain-text body falls back to its text.
    /// </summary>
    private static bool EnrichGameState(TelemetrySnapshot snapshot, JsonNode gameState)
    {
        bool updated = false;
        var raw = FirstNonEmpty(
            GetString(gameState, "gamePhase", "phase", "state", "gameState", "sessionState", "raceState", "mGamePhase", "mSessionState", "status"),
            GetString(gameState, "GamePhase", "Phase", "State", "GameState", "SessionState", "RaceState", "Status"));
        // For an object payload this is its whole JSON text; for a scalar it is the value itself.
        string rawText = gameState?.ToString() ?? string.Empty;
        var normalizedRaw = rawText.Trim().Trim('"');
        // Phase keywords are matched against the raw text only when the payload is a scalar, so
        // JSON text of an object cannot trigger finished through some unrelated field.
        bool scalarFallback = gameState is not JsonObject && gameState is not JsonArray;

        var phase = raw.ToUpperInvariant();
        var scalarPhase = scalarFallback ? normalizedRaw.ToUpperInvariant() : string.Empty;

        // Finished is set by any boolean finish flag or by a finish keyword in the phase text. It
        // is recomputed on every apply, so it goes back to false when neither is present.
        bool finished = GetBool(gameState, "raceFinished", "RaceFinished", "finished", "isFinished", "sessionFinished", "checkered", "chequered", "isCheckered") ||
                        phase.Contains("FINISHED") ||
                        phase.Contains("SESSION OVER") ||
                        phase.Contains("RACE OVER") ||
                        phase.Contains("CHECKER") ||
                        phase.Contains("CHEQUER") ||
                        scalarPhase.Contains("FINISHED") ||
                        scalarPhase.Contains("SESSION OVER") ||
                        scalarPhase.Contains("RACE OVER") ||
                        scalarPhase.Contains("CHECKER") ||
                        scalarPhase.Contains("CHEQUER");

        // GetInt gives -1 when the key is missing, and the >= 0 checks below then leave the
        // snapshot value alone.
        int lightFrame = GetInt(gameState,
            "startLightFrame", "StartLightFrame", "redLightFrame", "lightsFrame", "mStartLightFrame");

        int redLights = GetInt(gameState,
            "numRedLights", "NumRedLights", "redLights", "startLightCount", "mNumRedLights");

        var s1 = FirstNonEmpty(
            GetString(gameState, "sector1Flag", "Sector1Flag", "s1Flag", "S1Flag"),
            GetString(gameState, "sector1", "S1"));
        var s2 = FirstNonEmpty(
            GetString(gameState, "sector2Flag", "Sector2Flag", "s2Flag", "S2Flag"),
            GetString(gameState, "sector2", "S2"));
        var s3 = FirstNonEmpty(
            GetString(gameState, "sector3Flag", "Sector3Flag", "s3Flag", "S3Flag"),
            GetString(gameState, "sector3", "S3"));

        // The named phase field is preferred. When there is none, the normalized raw text is
        // stored, which for an object payload without a phase key is that object's whole JSON
        // text.
        if (!string.IsNullOrWhiteSpace(raw) && !string.Equals(snapshot.RestGamePhase, raw, StringComparison.Ordinal))
        {
            snapshot.RestGamePhase = raw;
            updated = true;
        }
        else if (string.IsNullOrWhiteSpace(raw) && !string.IsNullOrWhiteSpace(normalizedRaw) && !string.Equals(snapshot.RestGamePhase, normalizedRaw, StringComparison.Ordinal))
        {
            snapshot.RestGamePhase = normalizedRaw;
            updated = true;
        }

        if (snapshot.RaceFinished != finished)
        {
            snapshot.RaceFinished = finished;
            updated = true;
        }

        if (lightFrame >= 0 && snapshot.StartLightFrame != lightFrame)
        {
            snapshot.StartLightFrame = lightFrame;
            updated = true;
        }

        if (redLights >= 0 && snapshot.NumRedLights != redLights)
        {
            snapshot.NumRedLights = redLights;
            updated = true;
        }

        // Flags compare ignoring case, so a change in case alone does not count as an update.
        if (!string.IsNullOrWhiteSpace(s1) && !string.Equals(snapshot.Sector1Flag, s1, StringComparison.OrdinalIgnoreCase))
        {
            snapshot.Sector1Flag = s1;
            updated = true;
        }

        if (!string.IsNullOrWhiteSpace(s2) && !string.Equals(snapshot.Sector2Flag, s2, StringComparison.OrdinalIgnoreCase))
        {
            snapshot.Sector2Flag = s2;
            updated = true;
        }

        if (!string.IsNullOrWhiteSpace(s3) && !string.Equals(snapshot.Sector3Flag, s3, StringComparison.OrdinalIgnoreCase))
        {
            snapshot.Sector3Flag = s3;
            updated = true;
        }

        return updated;
    }

    /// <summary>
    /// Object payloads are read through the boolean keys; scalar payloads are read through the text
    /// tokens below. Unrecognised text and a missing key both end as not allowed.
    /// </summary>
    private static bool EnrichAllowedStart(TelemetrySnapshot snapshot, JsonNode allowedStart)
    {
        bool allowed = GetBool(allowedStart,
            "allowed", "Allowed", "allowedToStart", "AllowedToStart", "canStart", "CanStart", "raceAllowedToStart", "RaceAllowedToStart", "getAllowedToStartRacing");

        // For an object the text is its JSON, which never equals these tokens, so the key-based
        // value stands.
        var text = (allowedStart?.ToString() ?? string.Empty).Trim().Trim('"').ToLowerInvariant();
        if (text == "1" || text == "true" || text == "yes" || text == "ok" || text == "allowed")
            allowed = true;
        else if (text == "0" || text == "false" || text == "no" || text == "wait" || text == "notallowed")
            allowed = false;

        if (snapshot.RaceAllowedToStart == allowed)
            return false;

        snapshot.RaceAllowedToStart = allowed;
        return true;
    }

    /// <summary>
    /// Picks the row with the highest score, keeping only positive scores. The position bonus alone
    /// (2) is enough to match, so a row with the same position and no other agreement can still be
    /// chosen. On ties the earlier row in list order wins, because OrderByDescending is stable.
    /// </summary>
    private static RestRow MatchRow(RaceLiveEntrySnapshot e, List<RestRow> rows)
    {
        var scored = rows.Select(r =>
        {
            int s = MatchScore(e, r.Node);
            // Shodná pozice přidává malý bonus.
            if (r.Position == e.Position) s += 2;
            return new { Row = r, Score = s };
        }).Where(x => x.Score > 0).OrderByDescending(x => x.Score).ToList();

        return scored.FirstOrDefault()?.Row;
    }

    /// <summary>
    /// Weights make a slot match dominate: slot 100, car number 20, driver 8. Number plus driver
    /// (28) can never outrank a slot match. The slot lookup accepts more key names than
    /// RestRow.SlotId does, including generic "id" and "slot".
    /// </summary>
    private static int MatchScore(RaceLiveEntrySnapshot e, JsonNode n)
    {
        int score = 0;

        int slot = GetInt(n, "slotID", "slotId", "slot_id", "mSlotID", "vehicleSlotId", "vehicle_id", "vehicleId", "carIndex", "watchSlotId", "watch_slot_id", "slot", "id", "mID");
        if (slot >= 0 && e.SlotId >= 0 && slot == e.SlotId)
            score += 100;

        string num = GetString(n, "carNumber", "vehicleNumber", "number", "CarNumber").TrimStart('#');
        if (!string.IsNullOrWhiteSpace(num) && !string.IsNullOrWhiteSpace(e.CarNumber) &&
            num.Equals(e.CarNumber.TrimStart('#'), StringComparison.OrdinalIgnoreCase))
            score += 20;

        string driver = GetString(n, "driverName", "driver", "name", "DriverName", "pilotName");
        if (!string.IsNullOrWhiteSpace(driver) && !string.IsNullOrWhiteSpace(e.DriverName))
        {
            var a = Normalize(driver);
            var b = Normalize(e.DriverName);
            // The REST name must contain the first word of the entry's name after Normalize, so an
            // entry name "Ab Cd" matches a REST name "AB CDEF" through "AB".
            if (a.Contains(b.Split(' ').FirstOrDefault() ?? "_"))
                score += 8;
        }

        return score;
    }

    /// <summary>
    /// Non-positive, NaN or infinite input gives 0, which callers skip; 92.345 s gives 92345 ms.
    /// </summary>
    private static int SecondsToMs(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            return 0;

        return (int)Math.Round(seconds * 1000.0);
    }

    /// <summary>
    /// NaN or infinity becomes 0, and other values are clamped to 0..1.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0;
        return Math.Max(0, Math.Min(1, value));
    }

    /// <summary>
    /// Matches both "SECTOR2"-style names and bare digits, and returns 0 for anything else.
    /// </summary>
    private static int ParseSector(string value)
    {
        var u = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (u.Contains("SECTOR1") || u == "1") return 1;
        if (u.Contains("SECTOR2") || u == "2") return 2;
        if (u.Contains("SECTOR3") || u == "3") return 3;
        return 0;
    }

    /// <summary>
    /// Checks run in order, so DQ wins over the others, and any text containing "RET" maps to RET.
    /// An empty result means a non-terminal or unknown status.
    /// </summary>
    private static string MapFinishStatus(string value)
    {
        var u = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (u.Contains("FSTAT_DQ") || u.Contains("FSTAT_DSQ") || u == "DQ" || u == "DSQ") return "DQ";
        if (u.Contains("FSTAT_DNF") || u == "DNF") return "DNF";
        if (u.Contains("FSTAT_DNS") || u == "DNS") return "DNS";
        if (u.Contains("RET") || u.Contains("RETIRED")) return "RET";
        return string.Empty;
    }

    private static bool IsTerminalStatus(string value)
        => value == "DQ" || value == "DNF" || value == "DNS" || value == "RET";

    /// <summary>
    /// Looks only at top-level properties, with keys compared ignoring case. The first matching
    /// non-null property decides: a number, or text parseable with the invariant culture, is
    /// returned; otherwise the result is false without trying later properties.
    /// </summary>
    private static bool TryGetDirectDouble(JsonObject obj, string name, out double value)
    {
        value = 0;
        foreach (var property in obj)
        {
            if (!string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
                continue;

            if (property.Value == null)
                continue;

            try
            {
                value = property.Value.GetValue<double>();
                return true;
            }
            catch { }

            if (double.TryParse(property.Value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return true;

            return false;
        }

        return false;
    }

    /// <summary>
    /// Reads obj[objectName][valueName] with keys compared ignoring case. A non-object value under
    /// objectName, a null value, or a missing key returns defaultValue, so callers can choose a
    /// default that cannot occur as a real reading.
    /// </summary>
    private static double GetNestedDouble(JsonNode node, string objectName, string valueName, double defaultValue = 0)
    {
        if (node is not JsonObject obj)
            return defaultValue;

        foreach (var property in obj)
        {
            if (!string.Equals(property.Key, objectName, StringComparison.OrdinalIgnoreCase))
                continue;

            if (property.Value is not JsonObject child)
                return defaultValue;

            foreach (var childProperty in child)
            {
                if (!string.Equals(childProperty.Key, valueName, StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    return childProperty.Value?.GetValue<double>() ?? defaultValue;
                }
                catch
                {
                    if (double.TryParse(childProperty.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                        return parsed;
                }
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// The new map is built fully before the lock is taken, so a reader never sees a half-filled
    /// map; the swap clears and refills inside the lock. For duplicate names the first seen wins,
    /// unless it has no country and a later row has one.
    /// </summary>
    private static void RebuildDriverMetadata(JsonNode vehicles)
    {
        var rows = ExtractObjects(vehicles).ToList();
        var metadata = new Dictionary<string, (string CountryCode, string Skill)>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            if (row is not JsonObject vehicle)
                continue;

            // Only objects with a "drivers" array contribute; nested objects yielded by
            // ExtractObjects without such an array are skipped.
            if (vehicle["drivers"] is not JsonArray drivers)
                continue;

            foreach (var driver in drivers.OfType<JsonObject>())
            {
                var name = GetString(driver, "name");
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var key = Normalize(name);
                var country = PayloadHelpers.NormalizeCountryCode(GetString(driver, "nationality")).Trim().ToUpperInvariant();
                var skill = GetString(driver, "skill").Trim();
                if (!metadata.TryGetValue(key, out var existing) ||
                    (string.IsNullOrWhiteSpace(existing.CountryCode) && !string.IsNullOrWhiteSpace(country)))
                {
                    metadata[key] = (country, skill);
                }
            }
        }

        lock (DriverMetadata)
        {
            DriverMetadata.Clear();
            foreach (var entry in metadata)
                DriverMetadata[entry.Key] = entry.Value;
        }
    }

    /// <summary>
    /// The profile step runs first and overwrites the player's country and id. The metadata step
    /// only fills blank fields, so it never overrides a country that came from the profile. Returns
    /// true when any entry field changed.
    /// </summary>
    private static bool EnrichDriverMetadata(TelemetrySnapshot snapshot)
    {
        bool updated = false;
        // With no profile payload these lookups return empty strings, and only the metadata step
        // below has any effect.
        var profileName = GetString(_lastProfileInfo, "name", "nick");
        var profileCountry = PayloadHelpers.NormalizeCountryCode(GetString(_lastProfileInfo, "nationality")).Trim().ToUpperInvariant();
        var profileSteamId = GetString(_lastProfileInfo, "steamID", "steamId");

        foreach (var entry in snapshot.RaceLiveEntries ?? new List<RaceLiveEntrySnapshot>())
        {
            // An entry counts as the player either by flag or by a normalized name equal to the
            // profile name.
            if (entry.IsPlayer || (!string.IsNullOrWhiteSpace(profileName) && Normalize(entry.DriverName) == Normalize(profileName)))
            {
                if (!string.IsNullOrWhiteSpace(profileCountry) && entry.DriverCountryCode != profileCountry)
                {
                    entry.DriverCountryCode = profileCountry;
                    updated = true;
                }

                if (!string.IsNullOrWhiteSpace(profileSteamId) && entry.SteamId != profileSteamId)
                {
                    entry.SteamId = profileSteamId;
                    updated = true;
                }
            }

            // The key uses the same Normalize as RebuildDriverMetadata, so names differing only in
            // case or punctuation still match.
            var key = Normalize(entry.DriverName);
            lock (DriverMetadata)
            {
                if (DriverMetadata.TryGetValue(key, out var meta))
                {
                    if (string.IsNullOrWhiteSpace(entry.DriverCountryCode) && !string.IsNullOrWhiteSpace(meta.CountryCode))
                    {
                        entry.DriverCountryCode = meta.CountryCode;
                        updated = true;
                    }

                    if (string.IsNullOrWhiteSpace(entry.DriverSkill) && !string.IsNullOrWhiteSpace(meta.Skill))
                    {
                        entry.DriverSkill = meta.Skill;
                        updated = true;
                    }
                }
            }
        }

        return updated;
    }

    /// <summary>
    /// Pre-order walk: an object is yielded before its descendants, and array elements are
    /// flattened. Scalars and null yield nothing. The sequence is lazy, so it walks the tree again
    /// each time it is enumerated.
    /// </summary>
    private static IEnumerable<JsonNode> ExtractObjects(JsonNode node)
    {
        if (node == null)
            yield break;

        if (node is JsonObject obj)
            yield return obj;

        if (node is JsonArray arr)
        {
            foreach (var child in arr)
                foreach (var found in ExtractObjects(child))
                    yield return found;
        }
        else if (node is JsonObject objChild)
        {
            foreach (var pair in objChild)
                foreach (var found in ExtractObjects(pair.Value))
                    yield return found;
        }
    }

    /// <summary>
    /// String values are returned as-is. Other nodes fall back to their text with surrounding
    /// quotes removed, so 12 gives "12" and an object gives its JSON. A missing key gives "".
    /// </summary>
    private static string GetString(JsonNode node, params string[] names)
    {
        var n = FindNode(node, names);
        if (n == null) return "";
        try { return n.GetValue<string>() ?? ""; } catch { }
        return n.ToString().Trim('"');
    }

    /// <summary>
    /// -1 stands for missing or unparseable, which is why callers test for &gt;= 0 or &gt; 0.
    /// </summary>
    private static int GetInt(JsonNode node, params string[] names)
    {
        var n = FindNode(node, names);
        if (n == null) return -1;
        try { return n.GetValue<int>(); } catch { }
        if (int.TryParse(n.ToString(), out var i)) return i;
        return -1;
    }

    /// <summary>
    /// Missing or unparseable values give 0, so a real 0 cannot be told apart from an absent field.
    /// </summary>
    private static double GetDouble(JsonNode node, params string[] names)
    {
        var n = FindNode(node, names);
        if (n == null) return 0;
        try { return n.GetValue<double>(); } catch { }
        if (double.TryParse(n.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
        return 0;
    }

    /// <summary>
    /// Besides JSON booleans, text such as "1", "yes", "ok", "allowed" or "finished" counts as
    /// true; anything else and a missing key count as false.
    /// </summary>
    private static bool GetBool(JsonNode node, params string[] names)
    {
        var n = FindNode(node, names);
        if (n == null) return false;
        try { return n.GetValue<bool>(); } catch { }

        var s = n.ToString().Trim().Trim('"').ToLowerInvariant();
        return s == "1" || s == "true" || s == "yes" || s == "ok" || s == "allowed" || s == "finished";
    }

    /// <summary>
    /// Searches in two passes at the top level. First the names are tried as exact direct keys in
    /// the given order, so the earlier name wins. Then properties are walked in document order,
    /// matching keys ignoring case or recursing depth-first into each value. Below the top level,
    /// document order decides rather than name order. Null values are never returned.
    /// </summary>
    private static JsonNode FindNode(JsonNode node, params string[] names)
    {
        if (node == null)
            return null;

        var set = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

        if (node is JsonObject obj)
        {
            foreach (var name in names)
                if (obj.TryGetPropertyValue(name, out var direct) && direct != null)
                    return direct;

            foreach (var pair in obj)
            {
                if (set.Contains(pair.Key) && pair.Value != null)
                    return pair.Value;

                var found = FindNode(pair.Value, names);
                if (found != null)
                    return found;
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var child in arr)
            {
                var found = FindNode(child, names);
                if (found != null)
                    return found;
            }
        }

        return null;
    }

    private static double NormalizeEnergyPercentLikeLmu(double value)
    {
        if (value <= 1.0)
            return value * 100.0;

        if (value <= 100.0)
            return value;

        return Math.Min(100.0, value / 1000.0);
    }

    /// <summary>
    /// Uppercases and keeps letters, digits and spaces, then trims, so "a.b-c " becomes "ABC". Used
    /// as the shared key for name matching.
    /// </summary>
    private static string Normalize(string s)
        => new string((s ?? "").ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim();

    /// <summary>
    /// Returns "" when every value is null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
