// Local REST API of the game stand-in: LMU (localhost:6397) or rF2 (127.0.0.1:5397), answered from
// the same simulated frame as the shared memory. Focus, camera, replay on/off, replay time and the
// race start requested by PUT/POST are kept and show in the next GET.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace GameStandIn;

public static class GameRest
{
    public static string Bind = "";
    public static int Port;

    static readonly object Gate = new();
    static HttpListener _listener;

    /// <summary>Closes the listener started by Start (used by the tests, so the port is free afterwards).</summary>
    public static void Stop() => _listener?.Close();
    static int _focus = -1;
    static bool _replay;
    static string _camera = "", _cameraGroup = "", _replayCommand = "";
    static double _replayTime;

    static readonly string[] PhaseNames =
        { "BEFORE_SESSION", "RECONNAISSANCE", "GRID_WALK", "FORMATION", "COUNTDOWN", "GREEN_FLAG", "FULL_COURSE_YELLOW", "SESSION_STOPPED", "SESSION_OVER", "PAUSED" };

    public static void Start(Scenario s)
    {
        bool rf2 = s.Game == "rf2";
        // A comma-separated list of loopback host names; LMU is called on both localhost and 127.0.0.1.
        Bind = string.IsNullOrWhiteSpace(s.Bind) ? (rf2 ? "127.0.0.1" : "localhost,127.0.0.1") : s.Bind;
        Port = s.Port > 0 ? s.Port : rf2 ? 5397 : 6397;
        var listener = _listener = new HttpListener();
        foreach (var host in Bind.Split(','))
            listener.Prefixes.Add($"http://{host.Trim()}:{Port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context, s));
            }
        }) { IsBackground = true }.Start();
    }

    static void Handle(HttpListenerContext context, Scenario s)
    {
        int status;
        object body;
        try
        {
            (status, body) = Answer(context.Request.HttpMethod.ToUpperInvariant(), context.Request.Url.AbsolutePath.TrimEnd('/'), s);
        }
        catch (Exception ex)
        {
            (status, body) = (500, ex.Message);
        }
        var response = context.Response;
        try
        {
            response.StatusCode = status;
            if (status != 204 && body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or HttpListenerException or IOException)
        {
            // The client went away, or Mono's listener already answered (411 on a PUT/POST sent without Content-Length).
        }
    }

    static (int, object) Answer(string method, string path, Scenario s)
    {
        var frame = Sim.Compute();
        var player = frame.Player;
        string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        string lower = path.ToLowerInvariant();
        lock (Gate)
        {
            if (_focus < 0 && frame.Cars.Count > 0) _focus = (player ?? frame.Cars[0]).Slot;

            if (method == "GET")
            {
                switch (lower)
                {
                    case "/rest/watch/standings": return (200, frame.Cars.OrderBy(c => c.Place).Select(c => Row(c, frame)).ToList());
                    case "/rest/watch/sessioninfo": return (200, SessionInfo(frame, s));
                    case "/rest/watch/focus": return (200, _focus);
                    case "/rest/replay/isactive":
                    case "/rest/watch/replay/isactive": return (200, _replay);
                    case "/rest/replay/cameracontroller/getcamerainfo":
                        return (200, new { cameraType = _camera, group = _cameraGroup, focusSlot = _focus, replayActive = _replay, replayTime = _replayTime, lastReplayCommand = _replayCommand });
                    case "/rest/watch/trackmap":
                        double radius = s.TrackLength / (2 * Math.PI);
                        // The map is always a flat circle of 240 points whose circumference equals
                        // TrackLength, while the game's map follows the real track outline.
                        return (200, Enumerable.Range(0, 240).Select(i => new { type = 0, x = radius * Math.Cos(i * Math.PI / 120), y = 0.0, z = radius * Math.Sin(i * Math.PI / 120) }).ToList());
                    // The incident list is always empty here, while the game fills it as incidents
                    // happen during the session.
                    case "/rest/watch/getincidentslist/2": return (200, Array.Empty<object>());
                    case "/rest/sessions/getgamestate":
                        return (200, new
                        {
                            gamePhase = PhaseNames[frame.Phase], raceFinished = frame.Phase == 8, inRealtime = frame.InRealtime, startLightFrame = frame.Phase == 4 ? 3 : 0,
                            numRedLights = 5, sector1Flag = Flag(frame, 0), sector2Flag = Flag(frame, 1), sector3Flag = Flag(frame, 2),
                        });
                    case "/rest/race/getallowedtostartracing": return (200, frame.Phase < 5);
                    case "/rest/sessions/weather": return (200, s.Weather);
                    case "/rest/profile/profileinfo/getprofileinfo":
                        return (200, new { name = player?.Spec.Driver, nationality = player?.Spec.Nationality, steamID = player?.Spec.SteamId.ToString(CultureInfo.InvariantCulture), dr = player?.Spec.Dr, sr = player?.Spec.Sr });
                    case "/rest/profile": return (200, new { name = player?.Spec.Driver, dr = player?.Spec.Dr, sr = player?.Spec.Sr });
                    case "/rest/garage/tireinfo": return (200, new { frontTyreCompound = player?.Spec.Compound, rearTyreCompound = player?.Spec.Compound });
                    case "/rest/garage/getvehiclecondition":
                        return (200, new { fuel = player?.Fuel, fuelCapacity = player?.Spec.FuelCapacity, tyreWear = Math.Min(1, 0.012 * (player?.Progress ?? 0)) });
                    case "/rest/race/track": return (200, new { trackName = s.Track, lapDistance = s.TrackLength });
                    case "/rest/race/car":
                        return (200, frame.Cars.Select(c => new { id = c.Slot, vehicleName = c.VehicleName, model = c.Spec.Model, carClass = c.Spec.Class, carNumber = c.Spec.Number }).ToList());
                    case "/rest/sessions/getallvehicles":
                        return (200, frame.Cars.Select(c => new
                        {
                            id = c.Slot, vehicleName = c.VehicleName, carClass = c.Spec.Class, carNumber = c.Spec.Number,
                            drivers = new[] { new { name = c.Spec.Driver, nationality = c.Spec.Nationality, skill = c.Spec.Player ? "PRO" : "AM" } },
                        }).ToList());
                }
                return (404, "not found: " + path);
            }

            // PUT /rest/watch/focus/{slot}: focus that car; PUT /rest/watch/focus/{camera}/{group}/{advance}: camera.
            if (lower.StartsWith("/rest/watch/focus/") && method == "PUT")
            {
                if (parts.Length == 4)
                {
                    if (!int.TryParse(parts[3], out int slot) || frame.Cars.All(c => c.Slot != slot)) return (404, "no such slot");
                    _focus = slot;
                    return (204, null);
                }
                if (parts.Length == 6)
                {
                    _camera = parts[3];
                    _cameraGroup = parts[4];
                    return (204, null);
                }
                return (400, "bad focus path");
            }
            if ((lower == "/rest/replay/toggleactive" && method == "POST") || (lower == "/rest/watch/replay/toggleactive" && method == "PUT"))
            {
                _replay = !_replay;
                return (204, null);
            }
            if (lower == "/rest/sessions/returntomonitor" && method == "POST")
            {
                _replay = false;
                return (204, null);
            }
            if (lower.StartsWith("/rest/watch/replaycommand/") && method == "PUT" && parts.Length == 4)
            {
                _replayCommand = parts[3];
                if (_replayCommand is "stop" or "exit" or "close") _replay = false;
                return (204, null);
            }
            if (lower.StartsWith("/rest/watch/replaytime/") && method == "PUT" && parts.Length == 4)
            {
                if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds < 0) return (400, "bad time");
                _replayTime = seconds;
                return (204, null);
            }
            if (lower == "/rest/race/startrace" && method == "POST")
            {
                Sim.StartRequested = true;
                return (204, null);
            }
            return (404, "not found: " + method + " " + path);
        }
    }

    static string Flag(Frame f, int sector) => f.Yellow(sector) ? "YEL" : f.InRealtime ? "GRN" : "";

    static object SessionInfo(Frame f, Scenario s)
    {
        var w = s.Weather;
        return new
        {
            trackName = s.Track,
            session = s.Session switch { "race" => "RACE1", "qualifying" => "QUALIFY1", _ => "PRACTICE1" },
            numberOfVehicles = f.Cars.Count, inRealtime = f.InRealtime, lapDistance = s.TrackLength,
            currentEventTime = f.Time, endEventTime = s.SessionMinutes * 60, gamePhase = f.Phase, serverName = s.ServerName,
            playerName = f.Player?.Spec.Driver, ambientTemp = w.AmbientC, trackTemp = w.TrackC, raining = w.Rain, darkCloud = w.DarkCloud,
            averagePathWetness = w.Wetness, maxPathWetness = w.Wetness,
            windSpeed = new { x = w.WindX, y = 0.0, z = w.WindZ, velocity = Math.Sqrt(w.WindX * w.WindX + w.WindZ * w.WindZ) },
        };
    }

    /// <summary>
    /// Every car is always reported out of the pits and out of its garage stall, unfinished,
    /// without penalties and server-scored. The game reports each of these per car as it changes.
    /// </summary>
    static object Row(CarState c, Frame f) => new
    {
        slotID = c.Slot, position = c.Place, driverName = c.Spec.Driver, carNumber = c.Spec.Number, carClass = c.Spec.Class,
        fullTeamName = c.Spec.Team, vehicleName = c.VehicleName, lapsCompleted = c.Laps, lapsBehindLeader = c.LapsBehindLeader,
        timeBehindLeader = c.GapLeader, timeBehindNext = c.GapNext, bestLapTime = c.BestLap, lastLapTime = c.LastLap,
        carVelocity = new { velocity = c.SpeedMs }, carPosition = new { x = c.X, y = 0.0, z = c.Z },
        sector = "SECTOR" + (c.Sector + 1), inGarageStall = false, pitting = false, pitState = "NONE", player = c.Spec.Player,
        hasFocus = c.Slot == _focus, finishStatus = "FSTAT_NONE", penalties = 0, fuelFraction = c.Fuel / c.Spec.FuelCapacity,
        lapDistance = c.LapDist, underYellow = f.Yellow(c.Sector), serverScored = true,
    };
}
