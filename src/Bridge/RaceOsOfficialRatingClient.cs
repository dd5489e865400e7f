/*
 * Offers async fetches for player data, official statistics, a race-history index, a single race's
 * detail and an upcoming schedule, but each one returns a completed task holding an empty result.
 * The nested types and record structs set the shapes those results take. No state is shared except
 * the source constant, so the methods can be awaited in any order, and their parameters are never
 * read.
 */
namespace TalvaVik.Bridge;

/// <summary>
/// Remote HTTP access is disabled; every fetch returns an empty result.
/// </summary>
internal static class RaceOsOfficialRatingClient
{
    /// <summary>
    /// Every result's Source field is set to this constant, so callers can recognise these canned
    /// results by it.
    /// </summary>
    private const string Off = "raceos_off_v1.16";

    /// <summary>
    /// Always true, so callers can check it before issuing any fetch.
    /// </summary>
    internal static bool RemoteRequestsSuspended => true;

    /// <summary>
    /// Task.FromResult yields an already-completed task, so awaiting it never suspends. Player is
    /// null and TokenFound and Authenticated are both false.
    /// </summary>
    public static Task<FetchResult> FetchPlayerAsync()
        => Task.FromResult(new FetchResult(null, false, false, Off));

    public static Task<StatisticsFetchResult> FetchStatisticsAsync()
        => Task.FromResult(new StatisticsFetchResult(null, false, false, Off));

    /// <summary>
    /// maxPages and take are ignored. Both lists come back as empty arrays rather than null, so
    /// callers can enumerate them without a null check.
    /// </summary>
    public static Task<RaceHistoryIndexFetchResult> FetchRaceHistoryIndexAsync(int maxPages = 8, int take = 50)
        => Task.FromResult(new RaceHistoryIndexFetchResult(Array.Empty<RaceHistoryReference>(), Array.Empty<string>(), false, Off));

    /// <summary>
    /// reference and playerNames are ignored, even when null, and Race is always null.
    /// </summary>
    public static Task<RaceHistoryDetailFetchResult> FetchRaceHistoryDetailAsync(RaceHistoryReference reference, IReadOnlyCollection<string>? playerNames = null)
        => Task.FromResult(new RaceHistoryDetailFetchResult(null, false, Off));

    /// <summary>
    /// Both schedule lists are empty arrays, and all three flags are false.
    /// </summary>
    public static Task<UpcomingScheduleFetchResult> FetchUpcomingScheduleAsync()
        => Task.FromResult(new UpcomingScheduleFetchResult(Array.Empty<UpcomingScheduleRace>(), Array.Empty<UpcomingScheduleRace>(), false, false, false, Off));

    internal readonly record struct FetchResult(System.Text.Json.Nodes.JsonNode? Player, bool TokenFound, bool Authenticated, string Source);

    internal sealed class OfficialStatistics
    {
        public int Races { get; init; }
        public int Wins { get; init; }
        public int Podiums { get; init; }
        public int Top5 { get; init; }
        public int Dnfs { get; init; }
        public int FastestLaps { get; init; }
        public int LapsCompleted { get; init; }
        public int PolePositions { get; init; }
    }

    internal readonly record struct StatisticsFetchResult(
        OfficialStatistics? Statistics,
        bool TokenFound,
        bool Authenticated,
        string Source);

    internal sealed class RaceHistoryReference
    {
        public string EventId { get; init; } = string.Empty;
        public string EventType { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to 1 when the initializer leaves it unset.
        /// </summary>
        public int SplitNo { get; init; } = 1;
        public string EndedAt { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        /// <summary>
        /// Built on each read from the three parts, joined by colons. For example, EventType "x",
        /// EventId "42" and the default SplitNo give "x:42:1".
        /// </summary>
        public string HistoryKey => $"{EventType}:{EventId}:{SplitNo}";
    }

    internal sealed class RaceHistoryEntry
    {
        public int Position { get; set; }
        public int ClassPosition { get; set; }
        public int LapsCompleted { get; set; }
        public int BestLapMs { get; set; }
        public int DriverRating { get; set; }
        public bool IsPlayer { get; set; }
        public string DriverName { get; set; } = string.Empty;
        public string TeamName { get; set; } = string.Empty;
        public string CarCategory { get; set; } = string.Empty;
        public string CarName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "OK" unless set.
        /// </summary>
        public string Status { get; set; } = "OK";
    }

    internal sealed class RaceHistoryRace
    {
        /// <summary>
        /// Stored as given, unlike the computed key on RaceHistoryReference, so nothing here keeps
        /// it consistent with EventType, EventId or SplitNo.
        /// </summary>
        public string HistoryKey { get; init; } = string.Empty;
        public string EventId { get; init; } = string.Empty;
        public string EventType { get; init; } = string.Empty;
        public int SplitNo { get; init; } = 1;
        public string EndedAt { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string CircuitName { get; init; } = string.Empty;
        public string ServerName { get; init; } = string.Empty;
        public List<RaceHistoryEntry> Entries { get; init; } = new();
    }

    internal readonly record struct RaceHistoryIndexFetchResult(
        IReadOnlyList<RaceHistoryReference> References,
        IReadOnlyList<string> PlayerNames,
        bool Authenticated,
        string Source);

    internal readonly record struct RaceHistoryDetailFetchResult(
        RaceHistoryRace? Race,
        bool Authenticated,
        string Source);

    internal sealed class UpcomingScheduleRace
    {
        public string RaceType { get; init; } = string.Empty;
        public string EventType { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Track { get; init; } = string.Empty;
        public string Level { get; init; } = string.Empty;
        public int SrTier { get; init; }
        public string SrRank { get; init; } = string.Empty;
        /// <summary>
        /// Nullable, so an unknown length stays distinct from zero minutes.
        /// </summary>
        public int? RaceMinutes { get; init; }
        public string[] Classes { get; init; } = Array.Empty<string>();
        public string Setup { get; init; } = string.Empty;
        public string NextStartIso { get; init; } = string.Empty;
        public string SeriesId { get; init; } = string.Empty;
        public string EventId { get; init; } = string.Empty;
    }

    /// <summary>
    /// WeeklyFetched and SpecialFetched describe each list separately, so an empty list with its
    /// flag false can be told apart from one that was fetched and found empty.
    /// </summary>
    internal readonly record struct UpcomingScheduleFetchResult(
        IReadOnlyList<UpcomingScheduleRace> Weekly,
        IReadOnlyList<UpcomingScheduleRace> Special,
        bool WeeklyFetched,
        bool SpecialFetched,
        bool Authenticated,
        string Source);
}
