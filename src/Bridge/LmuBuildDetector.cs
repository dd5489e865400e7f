/*
 * Finds the installed Steam build id of the game and caches it for 30 seconds behind a single
 * lock. Detection tries the Steam app manifest next to a running game executable, then manifests
 * in every Steam library found via the registry and Program Files, then the running executable's
 * version resource. A successful result is written to a small file in local application data. When
 * live detection finds nothing, that file supplies a "last_known:"-tagged fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalvaVik.Bridge
{
    /// <summary>
    /// Detects the currently installed Steam build of Le Mans Ultimate and caches the result briefly.
    /// A Steam appmanifest buildid is the primary signal; running-module version data is the fallback.
    /// </summary>
    internal static class LmuBuildDetector
    {
        /// <summary>
        /// Steam app id used to build every manifest file name, giving "appmanifest_" + this id +
        /// ".acf".
        /// </summary>
        private const string LmuSteamAppId = "2399420";
        private static readonly object Gate = new();
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// DateTime.MinValue means nothing has been detected yet, so the first call always runs
        /// detection.
        /// </summary>
        private static DateTime _cachedAtUtc = DateTime.MinValue;
        private static LmuBuildInfo _cached = new(string.Empty, "unavailable");

        /// <summary>
        /// Matches a line such as "buildid" "12345678" in a Steam .acf file and captures the
        /// digits. Only the first match is used.
        /// </summary>
        private static readonly Regex BuildIdRegex = new(
            "\"buildid\"\\s+\"(?<id>\\d+)\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches each "path" entry in libraryfolders.vdf. Backslashes are still doubled in the
        /// captured value.
        /// </summary>
        private static readonly Regex LibraryPathRegex = new(
            "\"path\"\\s+\"(?<path>[^\"]+)\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns the cached result while it is younger than CacheTtl unless forceRefresh is set.
        /// Otherwise it re-detects under the lock, so concurrent callers wait rather than scanning
        /// processes and disks in parallel.
        /// </summary>
        public static LmuBuildInfo GetCurrent(bool forceRefresh = false)
        {
            lock (Gate)
            {
                if (!forceRefresh && _cachedAtUtc != DateTime.MinValue && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
                    return _cached;

                var current = DetectNow();
                // Only a freshly detected id is persisted. A last-known fallback is never
                // re-saved, so the file always holds the newest live detection.
                if (!string.IsNullOrWhiteSpace(current.BuildId))
                {
                    _cached = current;
                    _cachedAtUtc = DateTime.UtcNow;
                    SaveLastKnown(current);
                    return _cached;
                }

                var lastKnown = LoadLastKnown();
                if (!string.IsNullOrWhiteSpace(lastKnown.BuildId))
                    current = lastKnown;

                // An unavailable or last-known result is also cached for the full TTL, so repeated
                // calls in that window skip detection.
                _cached = current;
                _cachedAtUtc = DateTime.UtcNow;
                return _cached;
            }
        }

        /// <summary>
        /// Tries sources in priority order and returns the first non-empty id. The Source string
        /// records which step produced it.
        /// </summary>
        private static LmuBuildInfo DetectNow()
        {
            var runningExe = TryGetRunningLmuExecutable();
            if (!string.IsNullOrWhiteSpace(runningExe))
            {
                var appmanifest = FindManifestFromExecutable(runningExe);
                var id = ReadSteamBuildId(appmanifest);
                if (!string.IsNullOrWhiteSpace(id))
                    return new LmuBuildInfo(id, "steam_appmanifest_running_game");
            }

            // Lazy enumeration stops reading manifests as soon as one yields a build id.
            foreach (var path in EnumerateSteamManifests())
            {
                var id = ReadSteamBuildId(path);
                if (!string.IsNullOrWhiteSpace(id))
                    return new LmuBuildInfo(id, "steam_appmanifest");
            }

            // Reached only when no manifest anywhere gave an id. ProductVersion is preferred over
            // FileVersion and is capped at 100 characters.
            if (!string.IsNullOrWhiteSpace(runningExe) && File.Exists(runningExe))
            {
                try
                {
                    var info = FileVersionInfo.GetVersionInfo(runningExe);
                    var raw = FirstNonEmpty(info.ProductVersion, info.FileVersion);
                    raw = CleanVersion(raw);
                    if (!string.IsNullOrWhiteSpace(raw))
                        return new LmuBuildInfo(raw, "lmu_exe_version");
                }
                catch { /* not every game build exposes version resources */ }
            }

            return new LmuBuildInfo(string.Empty, "unavailable");
        }

        internal static readonly string[] LmuProcessNames =
        {
            "Le Mans Ultimate",
            "Le Mans Ultimate-Win64-Shipping",
            "LeMansUltimate"
        };

        /// <summary>
        /// First looks up the exact process names. If none yields a readable main module path, it
        /// falls back to scanning every process whose name contains "Le Mans" or "LeMans". Returns
        /// an empty string if nothing matches.
        /// </summary>
        private static string TryGetRunningLmuExecutable()
        {
            foreach (var name in LmuProcessNames)
            {
                Process[] processes = Array.Empty<Process>();
                try
                {
                    processes = Process.GetProcessesByName(name);
                    foreach (var process in processes)
                    {
                        try
                        {
                            // MainModule can throw for exited or protected processes. That is
                            // caught per process, so the remaining processes are still checked.
                            var path = process.MainModule?.FileName;
                            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                                return path;
                        }
                        catch { /* process exited or access was denied */ }
                    }
                }
                catch { }
                finally
                {
                    // Runs even when a path is returned from inside the loop, so every process
                    // fetched for this name is disposed.
                    foreach (var process in processes)
                        process.Dispose();
                }
            }

            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    using (process)
                    {
                        try
                        {
                            var name = process.ProcessName ?? string.Empty;
                            if (!name.Contains("Le Mans", StringComparison.OrdinalIgnoreCase) &&
                                !name.Contains("LeMans", StringComparison.OrdinalIgnoreCase))
                                continue;

                            var path = process.MainModule?.FileName;
                            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                                return path;
                        }
                        catch { /* access denied for some processes is normal */ }
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Climbs at most 10 ancestor folders looking for one named "common", then checks its
        /// parent for the manifest. For example, X\steamapps\common\Game\Bin\game.exe leads to
        /// X\steamapps\appmanifest_&lt;id&gt;.acf. If a "common" folder has no manifest, the climb
        /// continues upward.
        /// </summary>
        private static string FindManifestFromExecutable(string exePath)
        {
            try
            {
                var dir = new FileInfo(exePath).Directory;
                for (var i = 0; dir != null && i < 10; i++, dir = dir.Parent)
                {
                    if (!dir.Name.Equals("common", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var steamApps = dir.Parent;
                    if (steamApps == null) break;

                    var manifest = Path.Combine(steamApps.FullName, $"appmanifest_{LmuSteamAppId}.acf");
                    if (File.Exists(manifest)) return manifest;
                }
            }
            catch { }

            return string.Empty;
        }

        private static System.Collections.Generic.IEnumerable<string> EnumerateSteamManifests()
        {
            // Different roots can list the same library. Comparing normalised full paths
            // case-insensitively makes each manifest get read once.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var steamRoot in EnumerateSteamRoots())
            {
                foreach (var library in EnumerateSteamLibraries(steamRoot))
                {
                    var manifest = Path.Combine(library, "steamapps", $"appmanifest_{LmuSteamAppId}.acf");
                    string full;
                    try { full = Path.GetFullPath(manifest); }
                    catch { continue; }

                    if (seen.Add(full) && File.Exists(full))
                        yield return full;
                }
            }
        }

        /// <summary>
        /// Collects candidate Steam install folders from the user registry key, the machine
        /// registry key and both Program Files locations. Only folders that exist are kept, and
        /// duplicates are dropped case-insensitively.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> EnumerateSteamRoots()
        {
            var roots = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var currentUser = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                Add(currentUser?.GetValue("SteamPath") as string, roots);
                // SteamExe points at a file, so Add replaces it with its containing directory.
                Add(currentUser?.GetValue("SteamExe") as string, roots);
            }
            catch { }

            try
            {
                using var localMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
                Add(localMachine?.GetValue("InstallPath") as string, roots);
            }
            catch { }

            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"), roots);
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"), roots);

            return roots;

            // Strips whitespace and surrounding quotes and turns forward slashes into the platform
            // separator, since registry values can use "c:/program files/steam" style paths.
            static void Add(string value, System.Collections.Generic.HashSet<string> target)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                try
                {
                    var path = value.Trim().Trim('"').Replace('/', Path.DirectorySeparatorChar);
                    if (File.Exists(path)) path = Path.GetDirectoryName(path) ?? path;
                    if (Directory.Exists(path)) target.Add(Path.GetFullPath(path));
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the Steam root itself plus every existing library folder listed in
        /// steamapps\libraryfolders.vdf. A missing or unreadable vdf leaves just the root.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> EnumerateSteamLibraries(string steamRoot)
        {
            var libraries = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Add(steamRoot);

            var libraryFolders = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
            if (File.Exists(libraryFolders))
            {
                try
                {
                    var text = File.ReadAllText(libraryFolders);
                    foreach (Match match in LibraryPathRegex.Matches(text))
                        Add(match.Groups["path"].Value);
                }
                catch { }
            }

            return libraries;

            void Add(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                try
                {
                    // VDF escapes backslashes, so "D:\\SteamLibrary" becomes D:\SteamLibrary
                    // before the existence check.
                    var path = value.Replace(@"\\", @"\").Replace('/', Path.DirectorySeparatorChar);
                    if (Directory.Exists(path)) libraries.Add(Path.GetFullPath(path));
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns an empty string for a blank path, a missing file, a read error or a manifest
        /// without a buildid entry.
        /// </summary>
        private static string ReadSteamBuildId(string manifestPath)
        {
            if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
                return string.Empty;

            try
            {
                var text = File.ReadAllText(manifestPath);
                var match = BuildIdRegex.Match(text);
                return match.Success ? match.Groups["id"].Value.Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FirstNonEmpty(params string[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;

        /// <summary>
        /// Null becomes empty. The value is trimmed and capped at 100 characters, so a version
        /// string or a corrupted saved line stays bounded.
        /// </summary>
        private static string CleanVersion(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length > 100) value = value[..100];
            return value;
        }

        private static string LastKnownPath
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalvaVik", "lmu_build.txt");

        /// <summary>
        /// Writes three lines: build id, source and an ISO 8601 UTC timestamp. Write failures are
        /// ignored, so detection still succeeds without persistence.
        /// </summary>
        private static void SaveLastKnown(LmuBuildInfo info)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LastKnownPath)!);
                File.WriteAllLines(LastKnownPath, new[]
                {
                    info.BuildId,
                    info.Source,
                    DateTime.UtcNow.ToString("O")
                });
            }
            catch { }
        }

        /// <summary>
        /// Reads only the first two saved lines, ignoring the timestamp. The source gets the prefix
        /// "last_known:", giving for example "last_known:steam_appmanifest", or
        /// "last_known:last_known" when the second line is missing.
        /// </summary>
        private static LmuBuildInfo LoadLastKnown()
        {
            try
            {
                if (!File.Exists(LastKnownPath))
                    return new LmuBuildInfo(string.Empty, "unavailable");

                var lines = File.ReadAllLines(LastKnownPath);
                var id = lines.Length > 0 ? CleanVersion(lines[0]) : string.Empty;
                if (string.IsNullOrWhiteSpace(id))
                    return new LmuBuildInfo(string.Empty, "unavailable");

                var source = lines.Length > 1 && !string.IsNullOrWhiteSpace(lines[1])
                    ? lines[1].Trim()
                    : "last_known";
                return new LmuBuildInfo(id, "last_known:" + source);
            }
            catch
            {
                return new LmuBuildInfo(string.Empty, "unavailable");
            }
        }
    }

    /// <summary>
    /// An empty BuildId means no build was found. Source then is "unavailable".
    /// </summary>
    internal readonly record struct LmuBuildInfo(string BuildId, string Source);
}
