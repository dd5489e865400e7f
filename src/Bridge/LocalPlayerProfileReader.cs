/*
 * Reads the driver's name, nickname, nationality and team from the game's player JSON file
 * (player.JSON or Settings.JSON). It builds a prioritised list of candidate paths from an optional
 * plugin folder, the default Program Files Steam folder and Steam folders on each fixed drive. The
 * first readable file whose DRIVER object has a name or nickname wins. Results, including empty
 * ones, are cached per game kind and re-read at most every 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TalvaVik.Bridge
{
    /// <summary>
    /// Reads the driver identity configured in LMU/rFactor 2.
    /// </summary>
    internal sealed record LocalPlayerProfile(string PlayerName, string Nickname, string Nationality, string TeamName, string SourcePath)
    {
        /// <summary>
        /// Returned when no candidate file yields a driver name. Every field is an empty string.
        /// </summary>
        internal static LocalPlayerProfile Empty { get; } = new("", "", "", "", "");
    }

    internal sealed class LocalPlayerProfileReader
    {
        /// <summary>
        /// 1 MiB upper bound on a config file. Larger files are skipped without parsing.
        /// </summary>
        private const long MaxConfigBytes = 1024 * 1024;
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
        private readonly Dictionary<string, LocalPlayerProfile> _cache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _nextReadUtc = new(StringComparer.OrdinalIgnoreCase);

        public LocalPlayerProfile Read(string game, string? lmuPluginFolder = null)
        {
            // Any game value other than "rf2" is treated as "lmu".
            var kind = string.Equals(game, "rf2", StringComparison.OrdinalIgnoreCase) ? "rf2" : "lmu";
            var now = DateTime.UtcNow;
            if (_nextReadUtc.TryGetValue(kind, out var nextRead) && now < nextRead)
                return _cache.TryGetValue(kind, out var cached) ? cached : LocalPlayerProfile.Empty;

            // The next read time is set before scanning, so a scan that finds nothing is also
            // throttled for 30 seconds.
            _nextReadUtc[kind] = now + RefreshInterval;
            var profile = LocalPlayerProfile.Empty;
            foreach (var path in CandidateFiles(kind, lmuPluginFolder))
            {
                try
                {
                    var file = new FileInfo(path);
                    if (!file.Exists || file.Length is < 2 or > MaxConfigBytes) continue;
                    // Shares write and delete access so the game can keep saving its settings
                    // while this read is open.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                    var root = document.RootElement;
                    // Files without a top-level DRIVER object are skipped, and the next candidate
                    // is tried.
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("DRIVER", out var driver)) continue;
                    var fullName = Field(driver, "Player Name");
                    var nick = Field(driver, "Player Nick");
                    if (fullName.Length == 0 && nick.Length == 0) continue;
                    // Player Nick is only used as the display name when no Player Name is set.
                    profile = new LocalPlayerProfile(fullName.Length > 0 ? fullName : nick,
                                                     nick, Field(driver, "Nationality"),
                                                     Field(driver, "Team"), path);
                    // Stops at the first usable file, so the order from CandidateFiles decides
                    // which profile wins.
                    break;
                }
                catch (IOException)
                {
                    // Normal while another application is saving the file.
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (JsonException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
            _cache[kind] = profile;
            return profile;
        }

        private static string Field(JsonElement obj, string key)
        {
            // Missing keys and non-string values such as numbers or null both yield an empty
            // string.
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
                return string.Empty;
            var result = (value.GetString() ?? string.Empty).Trim();
            // Config text is display-only; neutralise line breaks.
            result = result.Replace('\r', ' ').Replace('\n', ' ');
            // Caps each field at 96 characters.
            return result.Length <= 96 ? result : result[..96];
        }

        /// <summary>
        /// Builds the full list eagerly so filesystem errors surface inside this method's try
        /// blocks. The list is de-duplicated case-insensitively and keeps first-seen order.
        /// </summary>
        private static IEnumerable<string> CandidateFiles(string game, string? lmuPluginFolder)
        {
            var gameFolder = game == "rf2" ? "rFactor 2" : "Le Mans Ultimate";
            var file = game == "rf2" ? "player.JSON" : "Settings.JSON";
            var roots = new List<string>();
            if (game == "lmu" && !string.IsNullOrWhiteSpace(lmuPluginFolder))
                roots.Add(lmuPluginFolder.Trim().Trim('"'));

            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrWhiteSpace(programFilesX86))
                roots.Add(Path.Combine(programFilesX86, "Steam", "steamapps", "common", gameFolder));

            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    var driveRoot = drive.RootDirectory.FullName;
                    roots.Add(Path.Combine(driveRoot, "SteamLibrary", "steamapps", "common", gameFolder));
                    roots.Add(Path.Combine(driveRoot, "Steam", "steamapps", "common", gameFolder));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var root in roots)
            {
                try
                {
                    var current = Path.GetFullPath(root);
                    for (var i = 0; i < 5; i++)
                    {
                        // Walk up from the given root, e.g. from a selected .../Plugins folder.
                        var candidate = Path.Combine(current, "UserData", "player", file);
                        if (yielded.Add(candidate)) result.Add(candidate);

                        // Also recognise a root that already is the UserData folder.
                        if (Path.GetFileName(current).Equals("UserData", StringComparison.OrdinalIgnoreCase))
                        {
                            candidate = Path.Combine(current, "player", file);
                            if (yielded.Add(candidate)) result.Add(candidate);
                        }

                        var parent = Directory.GetParent(current);
                        // Stops early at the drive root, which has no parent.
                        if (parent == null) break;
                        current = parent.FullName;
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (IOException)
                {
                }
            }
            return result;
        }
    }
}
