/*
 * Fetches one JSON dashboard payload over HTTP and maps it into a DashboardFeed of schedule tabs,
 * races, hotlaps and events, reporting failure through the feed rather than by throwing.
 * FetchAsync walks the root object in a fixed order: the three schedule tabs, then a legacy
 * schedule block that can only fill a missing daily tab, then the daily group's races copied to
 * the top level, then performance hotlaps, then events gathered from many property names. Absent
 * or wrongly typed properties are skipped and leave defaults in place. The *Any helpers try a list
 * of alternative property names in order, while the plain GetString and GetBool helpers accept
 * only exact JSON types.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace TalvaVik.Bridge;

internal sealed class HomeDynamicApiClient
{
    /// <summary>
    /// One client serves every call on this instance; a request that outlives the 8-second timeout
    /// throws, and the catch in FetchAsync turns that into the feed's Message.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Ok ends true only when the status was a success and every parsing step finished. On a
    /// non-success status the feed returns at once with Message such as "HTTP 503" and all
    /// collections empty.
    /// </summary>
    public async Task<DashboardFeed> FetchAsync()
    {
        DashboardFeed result = new();
        try
        {
            using var response = await _httpClient.GetAsync("https://simrace-hub.example/api/home/dynamic/");
            if (!response.IsSuccessStatusCode)
            {
                result.Message = $"HTTP {(int)response.StatusCode}";
                return result;
            }

            // The document is disposed when the try block ends, so every value must be copied into
            // the plain Dashboard* objects before leaving; no JsonElement may be kept in the
            // result.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            JsonElement root = document.RootElement;

            if (root.TryGetProperty("schedule_tabs", out JsonElement tabs) && tabs.ValueKind == JsonValueKind.Object)
            {
                // Only these three tab keys are read and others are ignored. JSON property lookup
                // here is case-sensitive, even though the ScheduleTabs dictionary compares keys
                // case-insensitively.
                foreach (string tab in new[] { "daily", "weekly", "special" })
                {
                    if (tabs.TryGetProperty(tab, out JsonElement scheduleTab) && scheduleTab.ValueKind == JsonValueKind.Object)
                    {
                        result.ScheduleTabs[tab] = ParseScheduleGroup(scheduleTab);
                    }
                }
            }

            // The legacy block is always parsed but kept only as a fallback. If schedule_tabs
            // already supplied a daily object, this group is discarded; if not, it becomes the
            // daily tab.
            if (root.TryGetProperty("schedule", out JsonElement schedule) && schedule.ValueKind == JsonValueKind.Object)
            {
                var legacy = ParseScheduleGroup(schedule);
                if (!result.ScheduleTabs.ContainsKey("daily"))
                {
                    result.ScheduleTabs["daily"] = legacy;
                }
            }

            // The top-level schedule fields mirror the daily tab. With no daily tab at all they
            // come from an empty group: not available, not stale, no races.
            DashboardScheduleGroup daily = result.ScheduleTabs.TryGetValue("daily", out DashboardScheduleGroup? selectedDaily) ? selectedDaily : new DashboardScheduleGroup();
            result.ScheduleAvailable = daily.Available;
            result.ScheduleStale = daily.Stale;
            result.Races.AddRange(daily.Races);

            if (root.TryGetProperty("performance", out JsonElement performance) && performance.ValueKind == JsonValueKind.Object)
            {
                // The flag turns true as soon as either game block is an object, even one with no
                // hotlap arrays, and that alone stops the flat arrays below from being read.
                bool parsedGameScopedHotlaps = false;
                if (performance.TryGetProperty("games", out JsonElement games) && games.ValueKind == JsonValueKind.Object)
                {
                    foreach (string game in new[] { "lmu", "rf2" })
                    {
                        if (games.TryGetProperty(game, out JsonElement gameBlock) && gameBlock.ValueKind == JsonValueKind.Object)
                        {
                            parsedGameScopedHotlaps = true;
                            // The game key is passed only as a fallback tag; a hotlap that carries
                            // its own game or simulator text keeps that text.
                            ParseHotlapArray(gameBlock, "latest_chronos", result.LatestChronos, game);
                            ParseHotlapArray(gameBlock, "records", result.Records, game);
                        }
                    }
                }

                if (!parsedGameScopedHotlaps)
                {
                    // Flat performance arrays carry no game scope, so their entries are tagged
                    // with the first game key unless the entry names its own.
                    ParseHotlapArray(performance, "latest_chronos", result.LatestChronos, "lmu");
                    ParseHotlapArray(performance, "records", result.Records, "lmu");
                }
            }

            // Order matters because ParseEventProperty drops items matching ones already
            // collected, so the first occurrence wins. The plain lists are read first, then the
            // award lists with forceAward, which marks all their items as awards. Because IsAward
            // is part of the match, the same event in a plain list and an award list is kept
            // twice.
            ParseEventProperty(root, "events", result.Events, forceAward: false);
            ParseEventProperty(root, "user_events", result.Events, forceAward: false);
            ParseEventProperty(root, "upcoming_events", result.Events, forceAward: false);
            ParseEventProperty(root, "auto_events", result.Events, forceAward: true);
            ParseEventProperty(root, "srh_events_awards", result.Events, forceAward: true);
            ParseEventProperty(root, "srh_event_awards", result.Events, forceAward: true);
            ParseEventProperty(root, "event_awards", result.Events, forceAward: true);
            ParseEventProperty(root, "awards", result.Events, forceAward: true);

            // The nested feed is read after all root lists, so its items are added only when they
            // match nothing collected from the root.
            if (root.TryGetProperty("events_feed", out JsonElement eventsFeed) && eventsFeed.ValueKind == JsonValueKind.Object)
            {
                ParseEventProperty(eventsFeed, "events", result.Events, forceAward: false);
                ParseEventProperty(eventsFeed, "user_events", result.Events, forceAward: false);
                ParseEventProperty(eventsFeed, "auto_events", result.Events, forceAward: true);
                ParseEventProperty(eventsFeed, "awards", result.Events, forceAward: true);
                ParseEventProperty(eventsFeed, "srh_events_awards", result.Events, forceAward: true);
            }

            result.Ok = true;
            result.Message = "OK";
        }
        catch (Exception ex)
        {
            // Whatever was added before the exception stays in the feed; callers must check Ok
            // rather than rely on the lists being empty.
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Appends to the shared list instead of replacing it. A missing or non-array property is
    /// ignored, and array entries that are not objects are skipped.
    /// </summary>
    private static void ParseEventProperty(JsonElement parent, string propertyName, List<DashboardEvent> target, bool forceAward)
    {
        if (!parent.TryGetProperty(propertyName, out JsonElement eventsElement) || eventsElement.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement ev in eventsElement.EnumerateArray())
        {
            if (ev.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            DashboardEvent item = ParseEvent(ev, forceAward);
            // An item is dropped if an existing one has the same IsAward flag and either the same
            // positive Id, or the same name (ignoring case) and equal StartDate. With Id 0, only
            // name and date can match; two same-named items that both lack a parsable date also
            // count as equal, since both dates are null.
            if (!string.IsNullOrWhiteSpace(item.Name) && !target.Exists(x => (item.Id > 0 && x.Id == item.Id && x.IsAward == item.IsAward) || (string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase) && x.StartDate == item.StartDate && x.IsAward == item.IsAward)))
            {
                target.Add(item);
            }
        }
    }

    private static DashboardEvent ParseEvent(JsonElement ev, bool forceAward)
    {
        // The award flag is true when the caller forces it or any of the three flag names is
        // truthy under GetBoolAny's rules.
        bool flaggedAward = forceAward || GetBoolAny(ev, "is_award", "award", "is_srh_award");
        string name = GetStringAny(ev, "name", "title", "event_name", "award_name");
        string awardLabel = GetStringAny(ev, "award_label", "award", "result", "placement", "rank", "badge", "label");
        string track = GetStringAny(ev, "track", "track_name", "circuit", "circuit_name");
        string platform = GetStringAny(ev, "platform", "game", "sim");
        string league = GetStringAny(ev, "league", "league_name", "organizer", "organiser");
        string format = GetStringAny(ev, "format", "race_format", "event_format", "type");
        string url = GetStringAny(ev, "url", "detail_url", "event_url", "href");
        string date = GetStringAny(ev, "start_date", "event_date", "date", "created_at", "awarded_at");

        // The name is defaulted before the label, so an award with neither gets the generic award
        // caption as both name and label. An award with only a label uses that label as its name.
        if (string.IsNullOrWhiteSpace(name) && flaggedAward)
        {
            name = string.IsNullOrWhiteSpace(awardLabel) ? "SRH Events Award" : awardLabel;
        }

        if (string.IsNullOrWhiteSpace(awardLabel) && flaggedAward)
        {
            awardLabel = "SRH Events Award";
        }

        // Awards are always marked special. A non-award with no name falls back to the generic
        // event caption here.
        DashboardEvent item = new()
        {
            Id = GetIntAny(ev, "id", "event_id", "award_id"),
            Name = string.IsNullOrWhiteSpace(name) ? "Événement SimRace Hub" : name,
            Platform = platform,
            Track = track,
            Country = GetStringAny(ev, "country", "country_code"),
            Format = format,
            League = league,
            Url = url,
            IsSpecial = flaggedAward || GetBoolAny(ev, "is_special", "special"),
            IsAward = flaggedAward,
            AwardLabel = awardLabel,
            SourceLabel = GetStringAny(ev, "source_label", "source", "organizer", "organiser"),
            ImageUrl = GetStringAny(ev, "image_url", "image", "cover_url", "banner_url", "poster_url"),
            RewardPoints = GetIntAny(ev, "srh_points", "reward_points", "points", "award_points"),
            HasTrophy = GetBoolAny(ev, "has_trophy", "trophy", "award_trophy"),
            HasCertificate = GetBoolAny(ev, "has_certificate", "certificate", "award_certificate"),
            ParticipantsCount = GetIntAny(ev, "participants_count", "participants", "entries_count"),
            MaxParticipants = GetIntAny(ev, "max_participants", "max_entries", "capacity"),
            StartDate = ParseDate(date)
        };

        // Categories from the array names come first, then one single-category string is appended
        // if it is not already present, ignoring case. For example, categories ["GT3"] plus class
        // "gt3" leave just ["GT3"].
        foreach (string category in GetStringArrayAny(ev, "categories", "classes", "car_classes"))
        {
            if (!item.Categories.Exists(x => string.Equals(x, category, StringComparison.OrdinalIgnoreCase)))
            {
                item.Categories.Add(category);
            }
        }

        string singleCategory = GetStringAny(ev, "category", "class", "car_class");
        if (!string.IsNullOrWhiteSpace(singleCategory) && !item.Categories.Exists(x => string.Equals(x, singleCategory, StringComparison.OrdinalIgnoreCase)))
        {
            item.Categories.Add(singleCategory);
        }

        return item;
    }

    /// <summary>
    /// Returns the values from the first alternative name that yields at least one non-blank entry,
    /// trimmed. The list is still empty whenever the loop moves on, so values never mix across
    /// names. String values are split on comma, semicolon, pipe and slash; "GT3, LMP2 | Hyper"
    /// becomes ["GT3", "LMP2", "Hyper"].
    /// </summary>
    private static List<string> GetStringArrayAny(JsonElement parent, params string[] names)
    {
        List<string> values = new();
        foreach (string name in names)
        {
            if (!parent.TryGetProperty(name, out JsonElement element))
            {
                continue;
            }

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in element.EnumerateArray())
                {
                    // Non-string array items are kept as their JsonElement text, so a number like
                    // 3 becomes "3".
                    string raw = item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.ToString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        values.Add(raw.Trim());
                    }
                }

                if (values.Count > 0)
                {
                    return values;
                }
            }
            else if (element.ValueKind == JsonValueKind.String)
            {
                string raw = element.GetString() ?? string.Empty;
                foreach (string piece in raw.Split(new[] { ',', ';', '|', '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(piece))
                    {
                        values.Add(piece.Trim());
                    }
                }

                if (values.Count > 0)
                {
                    return values;
                }
            }
        }

        return values;
    }

    /// <summary>
    /// The first name holding a string, number or boolean wins, and numbers and booleans are
    /// returned as their JsonElement text. Objects, arrays and nulls move on to the next name. An
    /// empty string still counts as found and ends the search: name "" with title "X" returns "",
    /// which ParseEvent then defaults.
    /// </summary>
    private static string GetStringAny(JsonElement parent, params string[] names)
    {
        foreach (string name in names)
        {
            if (parent.TryGetProperty(name, out JsonElement item))
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    return item.GetString() ?? string.Empty;
                }

                if (item.ValueKind == JsonValueKind.Number || item.ValueKind == JsonValueKind.True || item.ValueKind == JsonValueKind.False)
                {
                    return item.ToString();
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32, or a string parsed with the invariant culture;
    /// "12" gives 12, while 12.5 or "12.5" fails and the next name is tried. The result is 0 when
    /// nothing parses, so callers cannot tell zero from absent.
    /// </summary>
    private static int GetIntAny(JsonElement parent, params string[] names)
    {
        foreach (string name in names)
        {
            if (!parent.TryGetProperty(name, out JsonElement item))
            {
                continue;
            }

            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int number))
            {
                return number;
            }

            if (item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                return parsed;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns true if any listed name holds a truthy value: JSON true, a string that bool.TryParse
    /// reads as true in any letter case, or a nonzero Int32. False and unreadable values do not
    /// stop the search, so award false with is_srh_award 1 still gives true.
    /// </summary>
    private static bool GetBoolAny(JsonElement parent, params string[] names)
    {
        foreach (string name in names)
        {
            if (!parent.TryGetProperty(name, out JsonElement item))
            {
                continue;
            }

            if (item.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (item.ValueKind == JsonValueKind.False)
            {
                continue;
            }

            if (item.ValueKind == JsonValueKind.String && bool.TryParse(item.GetString(), out bool parsed) && parsed)
            {
                return true;
            }

            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int number) && number != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike the *Any helpers, GetBool accepts only real JSON booleans, so "available": "true" as
    /// a string leaves Available false.
    /// </summary>
    private static DashboardScheduleGroup ParseScheduleGroup(JsonElement schedule)
    {
        DashboardScheduleGroup group = new()
        {
            Available = GetBool(schedule, "available"),
            Stale = GetBool(schedule, "stale"),
            Source = GetString(schedule, "source")
        };

        if (schedule.TryGetProperty("races", out JsonElement races) && races.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement race in races.EnumerateArray())
            {
                if (race.ValueKind == JsonValueKind.Object)
                {
                    group.Races.Add(ParseRace(race));
                }
            }
        }

        return group;
    }

    /// <summary>
    /// The Title and Track fallbacks repeat the DashboardRace defaults. Unparsable or missing ISO
    /// dates become null rather than failing the race.
    /// </summary>
    private static DashboardRace ParseRace(JsonElement race)
    {
        DashboardRace item = new()
        {
            Title = GetString(race, "title", "Course LMU"),
            Track = GetString(race, "track", "Circuit"),
            RaceType = GetString(race, "race_type"),
            Level = GetString(race, "level"),
            Countdown = GetString(race, "countdown_label"),
            Country = GetString(race, "country"),
            NextStart = ParseDate(GetString(race, "next_start_iso")),
            IsLive = GetBool(race, "is_live"),
            SessionEnd = ParseDate(GetString(race, "session_end_iso"))
        };

        // Numeric fields stay null unless the value is a JSON number that fits in Int32;
        // race_minutes 45.5 or "45" leaves RaceMinutes null, which keeps unknown apart from zero.
        if (race.TryGetProperty("race_minutes", out JsonElement raceMinutes) && raceMinutes.ValueKind == JsonValueKind.Number && raceMinutes.TryGetInt32(out int parsedRaceMinutes))
        {
            item.RaceMinutes = parsedRaceMinutes;
        }

        if (race.TryGetProperty("minutes_remaining", out JsonElement minutesRemaining) && minutesRemaining.ValueKind == JsonValueKind.Number && minutesRemaining.TryGetInt32(out int parsedMinutesRemaining))
        {
            item.MinutesRemaining = parsedMinutesRemaining;
        }

        if (race.TryGetProperty("weather", out JsonElement weather) && weather.ValueKind == JsonValueKind.Object)
        {
            item.WeatherLabel = GetString(weather, "label");
            item.WeatherIconKey = GetString(weather, "icon_key");
            if (weather.TryGetProperty("temperature_c", out JsonElement temperature) && temperature.ValueKind == JsonValueKind.Number && temperature.TryGetInt32(out int temperatureC))
            {
                item.TemperatureC = temperatureC;
            }

            if (weather.TryGetProperty("rain_probability", out JsonElement rain) && rain.ValueKind == JsonValueKind.Number && rain.TryGetInt32(out int rainProbability))
            {
                item.RainProbability = rainProbability;
            }
        }

        // Only non-blank strings are kept and duplicates are not removed, unlike event categories.
        if (race.TryGetProperty("classes", out JsonElement classes) && classes.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement clazz in classes.EnumerateArray())
            {
                if (clazz.ValueKind == JsonValueKind.String)
                {
                    string value = clazz.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        item.Classes.Add(value);
                    }
                }
            }
        }

        return item;
    }

    /// <summary>
    /// Appends and never clears, so both game blocks and both array names feed the same lists in
    /// the order they are read.
    /// </summary>
    private static void ParseHotlapArray(JsonElement parent, string name, List<DashboardHotlap> target, string knownGame)
    {
        if (!parent.TryGetProperty(name, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement hotlap in array.EnumerateArray())
        {
            if (hotlap.ValueKind == JsonValueKind.Object)
            {
                target.Add(new DashboardHotlap
                {
                    Game = string.IsNullOrWhiteSpace(GetString(hotlap, "game", GetString(hotlap, "simulator"))) ? knownGame : GetString(hotlap, "game", GetString(hotlap, "simulator")),
                    Driver = GetString(hotlap, "driver", "Pilote"),
                    Circuit = GetString(hotlap, "circuit", "Circuit"),
                    Category = GetString(hotlap, "category"),
                    Car = GetString(hotlap, "car"),
                    LapTime = GetString(hotlap, "lap_time", "--:--.---"),
                    Country = GetString(hotlap, "country"),
                    IsRecord = GetBool(hotlap, "is_record"),
                    CreatedAt = ParseDate(GetString(hotlap, "created_at"))
                });
            }
        }
    }

    /// <summary>
    /// Any value that is not a JSON string, such as a number, yields the fallback rather than its
    /// text.
    /// </summary>
    private static string GetString(JsonElement parent, string name, string fallback = "")
    {
        return parent.TryGetProperty(name, out JsonElement item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? fallback : fallback;
    }

    private static bool GetBool(JsonElement parent, string name)
    {
        // GetBoolean is reached only after the kind check, so a non-boolean value returns false
        // instead of throwing.
        return parent.TryGetProperty(name, out JsonElement item) && (item.ValueKind == JsonValueKind.True || item.ValueKind == JsonValueKind.False) && item.GetBoolean();
    }

    private static int GetInt(JsonElement parent, string name)
    {
        return parent.TryGetProperty(name, out JsonElement item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int value) ? value : 0;
    }

    private static DateTimeOffset? ParseDate(string value)
    {
        // Parsing uses the invariant culture, and text without an offset is taken as UTC rather
        // than local time. Empty or unreadable text gives null.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed) ? parsed : null;
    }

    /// <summary>
    /// Races holds the same race objects as the daily tab's group, added by reference. ScheduleTabs
    /// keys ignore case.
    /// </summary>
    internal sealed class DashboardFeed
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool ScheduleAvailable { get; set; }
        public bool ScheduleStale { get; set; }
        public List<DashboardRace> Races { get; } = new();
        public Dictionary<string, DashboardScheduleGroup> ScheduleTabs { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<DashboardHotlap> LatestChronos { get; } = new();
        public List<DashboardHotlap> Records { get; } = new();
        public List<DashboardEvent> Events { get; } = new();
    }

    /// <summary>
    /// One schedule tab's flags, source text and races, filled by ParseScheduleGroup.
    /// </summary>
    internal sealed class DashboardScheduleGroup
    {
        public bool Available { get; set; }
        public bool Stale { get; set; }
        public string Source { get; set; } = string.Empty;
        public List<DashboardRace> Races { get; } = new();
    }

    /// <summary>
    /// Nullable numbers stay null when the payload lacked a usable value. The text defaults are the
    /// same fallbacks ParseRace passes.
    /// </summary>
    internal sealed class DashboardRace
    {
        public string Title { get; set; } = "Course LMU";
        public string Track { get; set; } = "Circuit";
        public string RaceType { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public int? RaceMinutes { get; set; }
        public string Countdown { get; set; } = string.Empty;
        public DateTimeOffset? NextStart { get; set; }
        public bool IsLive { get; set; }
        public DateTimeOffset? SessionEnd { get; set; }
        public int? MinutesRemaining { get; set; }
        public string Country { get; set; } = string.Empty;
        public string WeatherLabel { get; set; } = string.Empty;
        public string WeatherIconKey { get; set; } = string.Empty;
        public int? TemperatureC { get; set; }
        public int? RainProbability { get; set; }
        public List<string> Classes { get; } = new();
    }

    /// <summary>
    /// Id 0 means no usable id was found; duplicate checks in ParseEventProperty compare ids only
    /// when positive.
    /// </summary>
    internal sealed class DashboardEvent
    {
        public int Id { get; set; }
        public string Name { get; set; } = "Événement SimRace Hub";
        public string Platform { get; set; } = string.Empty;
        public string Track { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string Format { get; set; } = string.Empty;
        public string League { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public bool IsSpecial { get; set; }
        public bool IsAward { get; set; }
        public string AwardLabel { get; set; } = string.Empty;
        public string SourceLabel { get; set; } = string.Empty;
        public string ImageUrl { get; set; } = string.Empty;
        public int RewardPoints { get; set; }
        public bool HasTrophy { get; set; }
        public bool HasCertificate { get; set; }
        public int ParticipantsCount { get; set; }
        public int MaxParticipants { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public List<string> Categories { get; } = new();
    }

    /// <summary>
    /// The placeholder defaults for driver, circuit and lap time match the fallbacks
    /// ParseHotlapArray passes when those fields are missing.
    /// </summary>
    internal sealed class DashboardHotlap
    {
        public string Game { get; set; } = string.Empty;
        public string Driver { get; set; } = "Pilote";
        public string Circuit { get; set; } = "Circuit";
        public string Category { get; set; } = string.Empty;
        public string Car { get; set; } = string.Empty;
        public string LapTime { get; set; } = "--:--.---";
        public string Country { get; set; } = string.Empty;
        public bool IsRecord { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
    }
}
