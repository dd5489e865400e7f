/*
 * Turns race telemetry into delayed post-race sync jobs. The observe methods remember the last
 * finished flag for each race session id, and a false-to-true change queues that race with a due
 * time 3 or 5 minutes ahead. A caller polls IsDue or TryBeginDue, runs its sync, then calls
 * CompleteOnce to drop the queue head. No race is recorded and no job begins while the LMU-running
 * flag is off or remote requests are suspended. Gate guards all state, and changing account
 * discards it.
 */
using TalvaVik.Models;

namespace TalvaVik.Bridge;

internal static class RaceOsPostRaceScheduler
{
    private static readonly object Gate = new();
    private static readonly Queue<(string RaceId, DateTime DueUtc)> Pending = new();
    /// <summary>
    /// Holds the last seen finished flag per race session id. A key must already exist before a
    /// true flag can count as a finish.
    /// </summary>
    private static readonly Dictionary<string, bool> LastRestFinishedByRace =
        new(StringComparer.OrdinalIgnoreCase);

    private static string _account = string.Empty;
    private static int _delayMinutes = 5;
    private static bool _lmuRunning;
    private static bool _syncInProgress;

    public static bool IsLmuRunning
    {
        get { lock (Gate) { return _lmuRunning; } }
    }

    public static bool IsSyncInProgress
    {
        get { lock (Gate) { return _syncInProgress; } }
    }

    public static bool HasPending
    {
        get
        {
            if (RaceOsOfficialRatingClient.RemoteRequestsSuspended) return false;
            lock (Gate) { return Pending.Count > 0; }
        }
    }

    public static bool IsDue
    {
        get
        {
            if (RaceOsOfficialRatingClient.RemoteRequestsSuspended) return false;
            lock (Gate)
            {
                PruneExpiredWork();
                return _lmuRunning &&
                       !_syncInProgress &&
                       Pending.Count > 0 &&
                       Pending.Peek().DueUtc <= DateTime.UtcNow;
            }
        }
    }

    public static void Configure(int minutes)
    {
        lock (Gate)
        {
            // Only 3 is kept; any other value, such as 10 or 0, becomes 5.
            _delayMinutes = minutes == 3 ? 3 : 5;
        }
    }

    public static void SetAccount(string account)
    {
        account = (account ?? string.Empty).Trim();
        lock (Gate)
        {
            if (string.Equals(_account, account, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A new account drops queued jobs and clears the in-progress flag, so a later
            // CompleteOnce does nothing until a new TryBeginDue succeeds.
            _account = account;
            Pending.Clear();
            LastRestFinishedByRace.Clear();
            _syncInProgress = false;
        }
    }

    public static void SetLmuRunning(bool running)
    {
        lock (Gate)
        {
            _lmuRunning = running;
        }
    }

    private static void PruneExpiredWork()
    {
        // Only the head is checked: entries are dropped while the head is more than 30 minutes
        // past due, so a job due at 20:05 is gone at 20:36.
        while (Pending.Count > 0 &&
               DateTime.UtcNow > Pending.Peek().DueUtc.AddMinutes(30))
        {
            Pending.Dequeue();
        }
    }

    public static void ObserveRaceActive(TelemetrySnapshot? snapshot)
    {
        if (RaceOsOfficialRatingClient.RemoteRequestsSuspended) return;
        if (snapshot is null || !IsRace(snapshot)) return;

        var raceId = PayloadHelpers.BuildSessionUid(snapshot);
        if (string.IsNullOrWhiteSpace(raceId)) return;

        lock (Gate)
        {
            if (!_lmuRunning) return;
            if (!LastRestFinishedByRace.ContainsKey(raceId))
            {
                // Seeding false lets the next finished observation read as a false-to-true change
                // and queue the race.
                LastRestFinishedByRace[raceId] = false;
            }
            TrimTrackedIfNecessary();
        }
    }

    public static void ObserveRaceFinished(TelemetrySnapshot? snapshot)
    {
        if (RaceOsOfficialRatingClient.RemoteRequestsSuspended) return;
        if (snapshot is null || !IsRace(snapshot)) return;

        var raceId = PayloadHelpers.BuildSessionUid(snapshot);
        if (string.IsNullOrWhiteSpace(raceId)) return;

        lock (Gate)
        {
            if (!_lmuRunning) return;

            var restFinished = snapshot.RaceFinished;
            if (!LastRestFinishedByRace.TryGetValue(raceId, out var previousRestFinished))
            {
                // A race first seen here, whether already finished or not, is only recorded; no
                // job is queued.
                LastRestFinishedByRace[raceId] = restFinished;
                return;
            }

            if (restFinished && !previousRestFinished)
            {
                // With a 5 minute delay, a finish seen at 20:00 UTC is due at 20:05. A flag that
                // stays true on later snapshots queues nothing more.
                Pending.Enqueue((raceId, DateTime.UtcNow.AddMinutes(_delayMinutes)));
            }

            LastRestFinishedByRace[raceId] = restFinished;
            TrimTrackedIfNecessary();
        }
    }

    public static bool TryBeginDue()
    {
        if (RaceOsOfficialRatingClient.RemoteRequestsSuspended) return false;
        lock (Gate)
        {
            PruneExpiredWork();

            if (!_lmuRunning ||
                _syncInProgress ||
                Pending.Count == 0 ||
                Pending.Peek().DueUtc > DateTime.UtcNow)
            {
                return false;
            }

            // The job stays at the head of the queue until CompleteOnce removes it, and this flag
            // blocks a second begin in the meantime.
            _syncInProgress = true;
            return true;
        }
    }

    public static void CompleteOnce()
    {
        lock (Gate)
        {
            if (!_syncInProgress)
            {
                return;
            }

            if (Pending.Count > 0)
            {
                Pending.Dequeue();
            }

            _syncInProgress = false;
        }
    }

    private static bool IsRace(TelemetrySnapshot snapshot)
    {
        return (string.Equals(snapshot.SessionMode?.Trim(), "r", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(snapshot.SessionMode?.Trim(), "race", StringComparison.OrdinalIgnoreCase)) &&
               !string.IsNullOrWhiteSpace(snapshot.TrackName);
    }

    private static void TrimTrackedIfNecessary()
    {
        // The map is cleared only when nothing is queued; afterwards every race is treated as
        // first seen again.
        if (LastRestFinishedByRace.Count > 256 && Pending.Count == 0)
        {
            LastRestFinishedByRace.Clear();
        }
    }
}
