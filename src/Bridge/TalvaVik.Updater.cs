/*
 * Applies a full zip update to the installation folder by handing the work to a copy of the
 * running executable. Launch copies the executable, its DLLs and its config into a per-token
 * folder under LocalApplicationData, writes apply.json there and starts the copy with
 * --apply-update and --wait-pid, elevating when the install folder is not writable. In the copy,
 * TryHandleCommandLine calls ApplyUpdate. ApplyUpdate waits for the old process to exit, extracts
 * the package, backs up every file it will touch, copies and deletes files, then relaunches the
 * app with --update-token. The relaunched app must call ConfirmStartup with that token within 35
 * seconds; otherwise the updater kills it, restores the backup and starts the restored app with
 * --update-rollback-notice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace TalvaVik.Bridge
{
    internal static class UpdateBootstrapper
    {
        /// <summary>
        /// A file with this name is read as the package manifest and is never copied into the
        /// install folder, at whatever depth it sits in the zip.
        /// </summary>
        private const string PackageManifestName = "_dorsanex_update_manifest.json";

        /// <summary>
        /// One options object serves every read and write here; case-insensitive names let manifest
        /// keys differ in case from the property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Handoff record that Launch writes to apply.json and ApplyUpdate reads back in the copied
        /// process. Launch stores every path as a full path and always sets PackageKind to "full",
        /// which ApplyUpdate insists on.
        /// </summary>
        private sealed class ApplyManifest
        {
            public string Token { get; set; } = string.Empty;
            public string PackagePath { get; set; } = string.Empty;
            public string AppDirectory { get; set; } = string.Empty;
            public string ExecutablePath { get; set; } = string.Empty;
            public string CurrentVersion { get; set; } = string.Empty;
            public string TargetVersion { get; set; } = string.Empty;
            public string PackageKind { get; set; } = "full";
            public string BackupDirectory { get; set; } = string.Empty;
            public string ConfirmMarkerPath { get; set; } = string.Empty;
        }

        /// <summary>
        /// Optional metadata inside the zip, mapped from snake_case keys. Kind and TargetVersion
        /// are checked against the apply manifest, and DeleteFiles lists relative paths to remove
        /// after copying.
        /// </summary>
        private sealed class PackageManifest
        {
            [System.Text.Json.Serialization.JsonPropertyName("schema")] public int Schema { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("app")] public string App { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("base_version")] public string BaseVersion { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("target_version")] public string TargetVersion { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("changed_files")] public List<string> ChangedFiles { get; set; } = new();
            [System.Text.Json.Serialization.JsonPropertyName("delete_files")] public List<string> DeleteFiles { get; set; } = new();
        }

        /// <summary>
        /// Saved as rollback.json in the backup folder once before any file changes and again after
        /// deletions. BackedUpFiles have an original copy in BackupDirectory, and NewlyCreatedFiles
        /// had no file at the destination, so Rollback deletes them.
        /// </summary>
        private sealed class RollbackState
        {
            public string Token { get; set; } = string.Empty;
            public string PreviousVersion { get; set; } = string.Empty;
            public string TargetVersion { get; set; } = string.Empty;
            public List<string> BackedUpFiles { get; set; } = new();
            public List<string> NewlyCreatedFiles { get; set; } = new();
            public List<string> DeletedFiles { get; set; } = new();
            public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns false when args lack --apply-update. Otherwise it runs the update and returns
        /// true whether or not the update succeeded. The manifest path is the argument right after
        /// the flag; if it is missing it becomes empty and ApplyUpdate reports a missing file.
        /// </summary>
        public static bool TryHandleCommandLine(string[] args)
        {
            var markerIndex = Array.FindIndex(args, a => string.Equals(a, "--apply-update", StringComparison.OrdinalIgnoreCase));
            if (markerIndex < 0) return false;

            var manifestPath = markerIndex + 1 < args.Length ? args[markerIndex + 1] : string.Empty;
            // A missing or unparsable --wait-pid gives 0, which makes WaitForProcessExit return at
            // once.
            var waitPid = ReadIntArg(args, "--wait-pid");
            try
            {
                ApplyUpdate(manifestPath, waitPid);
            }
            catch (Exception ex)
            {
                Log("BOOTSTRAP_FATAL " + ex);
                // A failure to show the dialog is swallowed so the method still returns true after
                // logging.
                try
                {
                    MessageBox.Show(
                        "La mise à jour BrinoDex Bridge n'a pas pu être appliquée.\n\n" + ex.Message + "\n\n" +
                        "La version installée n'a pas été volontairement supprimée.",
                        "BrinoDex Bridge - Mise à jour",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Prepares and starts the updater copy, then returns without waiting. The copy waits up to
        /// 90 seconds for this process id to end and fails if it does not. Exceptions from copying
        /// or starting propagate to the caller.
        /// </summary>
        public static bool Launch(string packagePath, string currentVersion, string targetVersion)
        {
            // SafeDestination later adds exactly one separator to the root, so the trailing one is
            // trimmed here.
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var mainExe = Application.ExecutablePath;
            // The "N" format gives 32 hex digits with no dashes. The token names the updater
            // folder and the marker file, and it is passed to the relaunched app so that
            // ConfirmStartup writes the same marker name.
            var token = Guid.NewGuid().ToString("N");
            var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik");
            var updaterDir = Path.Combine(stateRoot, "updater", token);
            // Sanitize keeps the target version usable as a folder name, for example "1.2/beta"
            // becomes "1.2_beta_" followed by the local timestamp. Only the parent folder is
            // created here; ApplyUpdate creates this one.
            var backupDir = Path.Combine(stateRoot, "rollback", $"{Sanitize(targetVersion)}_{DateTime.Now:yyyyMMdd_HHmmss}");
            var confirmMarker = Path.Combine(stateRoot, "update-confirm-" + token + ".ok");

            Directory.CreateDirectory(updaterDir);
            Directory.CreateDirectory(Path.GetDirectoryName(backupDir)!);
            // Clearing any existing marker with this name makes sure that only a confirmation
            // written after this point counts.
            try { File.Delete(confirmMarker); } catch { }

            var launcher = Path.Combine(updaterDir, "TalvaVik.Updater.exe");
            // ApplyUpdate overwrites files in the install folder, including the main executable,
            // so the updater runs from this copy outside it.
            File.Copy(mainExe, launcher, overwrite: true);
            // Under net48 the copy loads its DLLs and its binding redirects (.exe.config) from its own folder.
            foreach (var dll in Directory.GetFiles(appDir, "*.dll"))
                File.Copy(dll, Path.Combine(updaterDir, Path.GetFileName(dll)), overwrite: true);
            if (File.Exists(mainExe + ".config")) File.Copy(mainExe + ".config", launcher + ".config", overwrite: true);

            var manifest = new ApplyManifest
            {
                Token = token,
                PackagePath = Path.GetFullPath(packagePath),
                AppDirectory = Path.GetFullPath(appDir),
                ExecutablePath = Path.GetFullPath(mainExe),
                CurrentVersion = currentVersion,
                TargetVersion = targetVersion,
                PackageKind = "full",
                BackupDirectory = backupDir,
                ConfirmMarkerPath = confirmMarker
            };

            // ApplyUpdate extracts the package into an "extract" folder beside this file.
            var manifestPath = Path.Combine(updaterDir, "apply.json");
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, JsonOptions));

            var startInfo = new ProcessStartInfo
            {
                FileName = launcher,
                Arguments = $"--apply-update \"{manifestPath}\" --wait-pid {Environment.ProcessId}",
                UseShellExecute = true,
                WorkingDirectory = updaterDir
            };

            // A throwaway write test decides elevation, so the elevation prompt appears only when
            // the install folder rejects the write. If the prompt is declined, Process.Start
            // throws and the exception reaches the caller.
            if (!CanWriteDirectory(appDir))
                startInfo.Verb = "runas";

            Process.Start(startInfo);
            Log($"UPDATER_LAUNCHED token={token} kind=full {currentVersion}->{targetVersion}");
            return true;
        }

        /// <summary>
        /// The marker name matches the ConfirmMarkerPath that Launch built for the same token, so
        /// writing it is what lets WaitForConfirmation succeed. An empty token does nothing, and
        /// every error is swallowed so this call never throws.
        /// </summary>
        public static void ConfirmStartup(string token)
        {
            token = (token ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(token)) return;
            try
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik");
                Directory.CreateDirectory(root);
                // Only the existence of the file is checked; the timestamp is informational.
                File.WriteAllText(Path.Combine(root, $"update-confirm-{token}.ok"), DateTime.UtcNow.ToString("O"));
                Log("UPDATE_STARTUP_CONFIRMED token=" + token);
            }
            catch { }
        }

        /// <summary>
        /// The steps run in this order: validate, wait for the old instance, extract, check the
        /// package, back up, save the rollback record, copy, delete, relaunch and confirm. Only the
        /// steps from copying onward sit inside the try that triggers Rollback.
        /// </summary>
        private static void ApplyUpdate(string manifestPath, int waitPid)
        {
            // Inputs are validated before the wait, so a bad manifest fails immediately.
            if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
                throw new FileNotFoundException("Manifest de mise à jour introuvable.", manifestPath);

            var apply = JsonSerializer.Deserialize<ApplyManifest>(File.ReadAllText(manifestPath), JsonOptions)
                        ?? throw new InvalidDataException("Manifest de mise à jour invalide.");

            if (!File.Exists(apply.PackagePath))
                throw new FileNotFoundException("Package téléchargé introuvable.", apply.PackagePath);
            if (string.IsNullOrWhiteSpace(apply.AppDirectory) || !Directory.Exists(apply.AppDirectory))
                throw new DirectoryNotFoundException("Dossier d'installation introuvable.");

            // Files are touched only after the old instance has exited and released them. A
            // timeout throws before any backup exists, so nothing has to be restored.
            WaitForProcessExit(waitPid, TimeSpan.FromSeconds(90));

            var extractDir = Path.Combine(Path.GetDirectoryName(manifestPath)!, "extract");
            // A leftover extraction from an earlier attempt is removed because ExtractToDirectory
            // throws when a target file already exists.
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, recursive: true);
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(apply.PackagePath, extractDir);

            var sourceRoot = ResolvePackageRoot(extractDir);
            var pkg = ReadPackageManifest(sourceRoot);
            // The kind check comes after extraction, so a refused package has still been unpacked
            // into extractDir.
            if (!string.Equals(apply.PackageKind, "full", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Updater v1.14.51 : package non-FULL refusé.");
            if (pkg is not null)
            {
                // An empty kind or target version in the package manifest is accepted; only a
                // differing value rejects the package. For example "v1.2.0" and "1.2.0" count as
                // equal.
                if (!string.IsNullOrWhiteSpace(pkg.Kind) && !string.Equals(pkg.Kind, "full", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Manifest invalide : kind=" + pkg.Kind + ", FULL attendu.");
                if (!string.IsNullOrWhiteSpace(pkg.TargetVersion) && !VersionsEquivalent(pkg.TargetVersion, apply.TargetVersion))
                    throw new InvalidDataException($"Manifest invalide : cible {pkg.TargetVersion}, version annoncée {apply.TargetVersion}.");
            }

            Directory.CreateDirectory(apply.BackupDirectory);
            var rollback = new RollbackState
            {
                Token = apply.Token,
                PreviousVersion = apply.CurrentVersion,
                TargetVersion = apply.TargetVersion
            };

            var sourceFiles = Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
                .Where(p => !string.Equals(Path.GetFileName(p), PackageManifestName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var deleteFiles = pkg?.DeleteFiles ?? new List<string>();
            var exeName = Path.GetFileName(apply.ExecutablePath);
            // Any file at any depth named like the current executable, or named TalvaVik.exe,
            // satisfies this check.
            if (!sourceFiles.Any(p => string.Equals(Path.GetFileName(p), exeName, StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(Path.GetFileName(p), "TalvaVik.exe", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Package de mise à jour invalide : TalvaVik.exe absent.");

            // The set is case-insensitive, so a path that is both in the package and in the delete
            // list is backed up once. NormalizeRelative throws on an unsafe delete entry before
            // anything changes.
            var affected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sourceFiles)
                affected.Add(Path.GetRelativePath(sourceRoot, source));
            foreach (var relative in deleteFiles)
                affected.Add(NormalizeRelative(relative));

            // This backup loop sits outside the try, so a path rejected by SafeDestination aborts
            // the update before any install file is written.
            foreach (var relative in affected)
            {
                var destination = SafeDestination(apply.AppDirectory, relative);
                if (File.Exists(destination))
                {
                    var backup = SafeDestination(apply.BackupDirectory, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(destination, backup, overwrite: true);
                    rollback.BackedUpFiles.Add(relative);
                }
                else
                {
                    rollback.NewlyCreatedFiles.Add(relative);
                }
            }

            var rollbackPath = Path.Combine(apply.BackupDirectory, "rollback.json");
            // The record is saved before any change, so it exists even if the process dies partway
            // through copying.
            File.WriteAllText(rollbackPath, JsonSerializer.Serialize(rollback, JsonOptions));

            // The handle is declared outside the try so the catch block can kill a relaunched
            // instance that did not confirm.
            Process? relaunched = null;
            try
            {
                foreach (var source in sourceFiles)
                {
                    var relative = Path.GetRelativePath(sourceRoot, source);
                    var destination = SafeDestination(apply.AppDirectory, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Retries cover files that stay locked for a short time after the old instance
                    // exits.
                    CopyWithRetry(source, destination);
                }

                // Deletions run after the copies, so a path that appears both in the package and
                // in the delete list ends up deleted. Every deleted file existed during the backup
                // pass, so Rollback restores it from BackedUpFiles.
                foreach (var relative in deleteFiles)
                {
                    var normalized = NormalizeRelative(relative);
                    var destination = SafeDestination(apply.AppDirectory, normalized);
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                        rollback.DeletedFiles.Add(normalized);
                    }
                }

                // The second save adds DeletedFiles to the record.
                File.WriteAllText(rollbackPath, JsonSerializer.Serialize(rollback, JsonOptions));

                if (!File.Exists(apply.ExecutablePath))
                    throw new FileNotFoundException("L'exécutable Bridge est absent après installation.", apply.ExecutablePath);

                relaunched = Process.Start(new ProcessStartInfo
                {
                    FileName = apply.ExecutablePath,
                    Arguments = "--update-token " + apply.Token,
                    UseShellExecute = true,
                    WorkingDirectory = apply.AppDirectory
                });
                if (relaunched is null)
                    throw new InvalidOperationException("Impossible de relancer le Bridge après la mise à jour.");

                // The check fails on a 35-second timeout and also fails as soon as the relaunched
                // process exits without writing the marker.
                if (!WaitForConfirmation(apply.ConfirmMarkerPath, relaunched, TimeSpan.FromSeconds(35)))
                    throw new InvalidOperationException("La nouvelle version ne confirme pas son démarrage. Restauration automatique.");

                try { File.Delete(apply.ConfirmMarkerPath); } catch { }
                WriteLastUpdateInfo(apply, true, "OK");
                // Rollback folders are sorted by creation time, so keeping 2 retains this run's
                // backup and one before it.
                PruneOldRollbacks(Path.GetDirectoryName(apply.BackupDirectory)!, keep: 2);
                try { File.Delete(apply.PackagePath); } catch { }
                Log($"UPDATE_SUCCESS {apply.CurrentVersion}->{apply.TargetVersion} kind={apply.PackageKind}");
            }
            catch (Exception ex)
            {
                Log("UPDATE_APPLY_ERROR " + ex);
                // Kill(true) ends the whole process tree of the unconfirmed instance before its
                // files are restored.
                try { if (relaunched is not null && !relaunched.HasExited) { relaunched.Kill(true); relaunched.WaitForExit(5000); } } catch { }
                Rollback(apply, rollback);
                WriteLastUpdateInfo(apply, false, ex.Message);
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = apply.ExecutablePath,
                        Arguments = "--update-rollback-notice",
                        UseShellExecute = true,
                        WorkingDirectory = apply.AppDirectory
                    });
                }
                catch { }
                // Rethrowing lets TryHandleCommandLine log the error and show it in a dialog after
                // the restore has run.
                throw;
            }
        }

        /// <summary>
        /// Returns null both when the file is absent and when it cannot be parsed. ApplyUpdate then
        /// skips the kind and target checks and uses an empty delete list.
        /// </summary>
        private static PackageManifest? ReadPackageManifest(string sourceRoot)
        {
            var path = Path.Combine(sourceRoot, PackageManifestName);
            if (!File.Exists(path)) return null;
            try { return JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(path), JsonOptions); }
            catch { return null; }
        }

        /// <summary>
        /// New files are removed first, then the backups are copied back. Each file has its own
        /// try, so one failure does not stop the rest.
        /// </summary>
        private static void Rollback(ApplyManifest apply, RollbackState rollback)
        {
            foreach (var relative in rollback.NewlyCreatedFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var dest = SafeDestination(apply.AppDirectory, relative);
                    if (File.Exists(dest)) File.Delete(dest);
                }
                catch { }
            }

            foreach (var relative in rollback.BackedUpFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var backup = SafeDestination(apply.BackupDirectory, relative);
                    var dest = SafeDestination(apply.AppDirectory, relative);
                    if (!File.Exists(backup)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    CopyWithRetry(backup, dest);
                }
                catch { }
            }

            Log("UPDATE_ROLLBACK_DONE target=" + apply.TargetVersion);
        }


        /// <summary>
        /// Polls every 500 ms and checks the marker before the exit state, so an instance that
        /// confirms and then exits still counts as confirmed. The last check after the loop catches
        /// a marker written during the final sleep.
        /// </summary>
        private static bool WaitForConfirmation(string markerPath, Process process, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                if (File.Exists(markerPath)) return true;
                try
                {
                    if (process.HasExited)
                        return false;
                }
                catch { }
                Thread.Sleep(500);
            }
            return File.Exists(markerPath);
        }

        /// <summary>
        /// A pid of 0 or below is skipped. GetProcessById throws ArgumentException when no such
        /// process is running, which is treated as already exited; a TimeoutException propagates.
        /// </summary>
        private static void WaitForProcessExit(int pid, TimeSpan timeout)
        {
            if (pid <= 0) return;
            try
            {
                using var process = Process.GetProcessById(pid);
                // Under Mono WaitForExit returns false at once while a process that is not our child
                // still runs, so it is asked again until the timeout.
                var sw = Stopwatch.StartNew();
                while (!process.WaitForExit(500))
                {
                    if (sw.Elapsed >= timeout)
                        throw new TimeoutException("L'ancienne instance du Bridge ne se ferme pas.");
                    Thread.Sleep(250);
                }
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// A zip whose only top-level entry is one folder, such as everything under "Release/",
        /// resolves to that folder. Anything else uses the extraction folder itself.
        /// </summary>
        private static string ResolvePackageRoot(string extractDir)
        {
            var files = Directory.GetFiles(extractDir);
            var dirs = Directory.GetDirectories(extractDir);
            return files.Length == 0 && dirs.Length == 1 ? dirs[0] : extractDir;
        }

        /// <summary>
        /// Both slash kinds become the platform separator, and leading separators are stripped. For
        /// example, on Windows "/lib/x.dll" becomes "lib\x.dll". Empty results and any ".." segment
        /// throw.
        /// </summary>
        private static string NormalizeRelative(string value)
        {
            var rel = (value ?? string.Empty).Replace('/', Path.DirectorySeparatorChar)
                                           .Replace('\\', Path.DirectorySeparatorChar)
                                           .Trim();
            rel = rel.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(rel) || rel.Split(Path.DirectorySeparatorChar).Any(p => p == ".."))
                throw new InvalidDataException("Chemin de mise à jour non sûr : " + value);
            return rel;
        }

        /// <summary>
        /// A second guard after normalization: the combined path is resolved to a full path and
        /// must start with the root plus a separator. For example "D:\evil.dll" survives
        /// normalization, but Path.Combine returns it unchanged and the prefix check rejects it.
        /// The added separator also stops "C:\App2" from matching the root "C:\App".
        /// </summary>
        private static string SafeDestination(string root, string relative)
        {
            var rel = NormalizeRelative(relative);
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var destination = Path.GetFullPath(Path.Combine(root, rel));
            if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Chemin de mise à jour hors installation : " + relative);
            return destination;
        }

        /// <summary>
        /// Makes 8 attempts, sleeping 350, 500 and so on up to 1400 ms after each failure, which
        /// adds up to 7 seconds of sleep including the one after the final failure. The last error
        /// is wrapped in the thrown IOException.
        /// </summary>
        private static void CopyWithRetry(string source, string destination)
        {
            Exception? last = null;
            for (var i = 0; i < 8; i++)
            {
                try
                {
                    File.Copy(source, destination, overwrite: true);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Thread.Sleep(350 + i * 150);
                }
            }
            throw new IOException("Impossible de remplacer " + destination, last);
        }

        /// <summary>
        /// Uses a GUID-named file so it never collides with an existing file; any exception means
        /// the folder is not writable.
        /// </summary>
        private static bool CanWriteDirectory(string directory)
        {
            try
            {
                var test = Path.Combine(directory, ".dorsanex_update_write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(test, "test");
                File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites last_update.json with the latest outcome only; errors are swallowed so
        /// reporting cannot change the result of the update.
        /// </summary>
        private static void WriteLastUpdateInfo(ApplyManifest apply, bool success, string message)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik");
                Directory.CreateDirectory(dir);
                var info = new
                {
                    success,
                    from = apply.CurrentVersion,
                    to = apply.TargetVersion,
                    kind = apply.PackageKind,
                    message,
                    utc = DateTime.UtcNow,
                    backup = apply.BackupDirectory
                };
                File.WriteAllText(Path.Combine(dir, "last_update.json"), JsonSerializer.Serialize(info, JsonOptions));
            }
            catch { }
        }

        private static void PruneOldRollbacks(string root, int keep)
        {
            try
            {
                if (!Directory.Exists(root)) return;
                var dirs = new DirectoryInfo(root).GetDirectories().OrderByDescending(d => d.CreationTimeUtc).ToList();
                // Math.Max keeps at least the newest folder even when keep is 0 or negative.
                foreach (var old in dirs.Skip(Math.Max(1, keep)))
                {
                    try { old.Delete(true); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when the flag is absent, has no following value, or the value is not an
        /// integer.
        /// </summary>
        private static int ReadIntArg(string[] args, string name)
        {
            var idx = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            if (idx < 0 || idx + 1 >= args.Length) return 0;
            return int.TryParse(args[idx + 1], out var value) ? value : 0;
        }

        /// <summary>
        /// Trims the value and strips one leading "v" or "V", so " V1.2 " becomes "1.2". Null
        /// becomes empty.
        /// </summary>
        internal static string NormalizeVersion(string v)
        {
            var t = (v ?? string.Empty).Trim();
            return t.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? t[1..] : t;
        }

        private static bool VersionsEquivalent(string a, string b)
        {
            return string.Equals(NormalizeVersion(a), NormalizeVersion(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string Sanitize(string value)
        {
            // Both slash kinds are replaced explicitly as well, whatever the platform counts as
            // invalid.
            foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value.Replace('/', '_').Replace('\\', '_');
        }

        /// <summary>
        /// Appends one timestamped line per call; failures are ignored so logging never interrupts
        /// an update.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "update.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
