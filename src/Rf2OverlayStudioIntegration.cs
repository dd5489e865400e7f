/*
 * Installs a bundled overlay profile into a detected game folder and starts companion PowerShell
 * editor scripts. EnsureOnStartup runs once per process under a lock. It refreshes the tool
 * scripts in a per-user folder, finds the game, saves the path it found, and calls InstallOverlay.
 * InstallOverlay checks the bundled profile against SHA-256 hashes in a manifest. It then either
 * moves a fully copied staging folder into place or only adds missing files, and selects the
 * profile in the player's overlay config only when no choice is set. ApplyOfficialProfile is the
 * manual path: it zips the existing profile and then overwrites it. Problems are written to a log
 * in the user folder instead of being thrown.
 */
namespace TalvaVik;

using Microsoft.Win32;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Rf2OverlayStudioIntegration
{
    /// <summary>
    /// Serializes EnsureOnStartup, which is called at startup and again by the editor buttons and
    /// the manual apply. Together with _preparedThisProcess, this makes the install work run at
    /// most once per process.
    /// </summary>
    static readonly object Lock = new();
    /// <summary>
    /// Writable per-user area. It holds the log, the remembered game path, the copied tool scripts
    /// and the ZIP backups made before a manual reinstall.
    /// </summary>
    static readonly string UserFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalvaVik", "RF2ColorStudio");
    /// <summary>
    /// Read-only source shipped beside the executable. Files are copied out of it and never written
    /// into it.
    /// </summary>
    static readonly string EmbeddedFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "RF2ColorStudio");
    static readonly string OfficialFolder = Path.Combine(EmbeddedFolder, "OfficialOverlay");
    static readonly string OfficialManifest = Path.Combine(EmbeddedFolder, "OfficialOverlayManifest.json");
    /// <summary>
    /// Set in EnsureOnStartup's finally block even when the install fails, so a failed attempt is
    /// not retried until the process restarts.
    /// </summary>
    static bool _preparedThisProcess;
    static string LogPath => Path.Combine(UserFolder, "INSTALLATION_RF2.log");

    /// <summary>
    /// Any logging failure is swallowed, so a locked or unwritable log never interrupts the install
    /// or the UI.
    /// </summary>
    static void Log(string value)
    {
        try
        {
            Directory.CreateDirectory(UserFolder);
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {value}{Environment.NewLine}",
                Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A folder counts as the game only when both Bin64 and UserData\player exist. The second
    /// folder is also where InstallOverlay reads and writes overlays-config.json.
    /// </summary>
    static bool ValidGame(string path) => !string.IsNullOrWhiteSpace(path)
        && Directory.Exists(Path.Combine(path, "Bin64"))
        && Directory.Exists(Path.Combine(path, "UserData", "player"));

    /// <summary>
    /// Candidates are yielded lazily, and FindGame stops at the first valid one. The fixed drive
    /// guesses therefore win over registry and library entries. Registry or file read errors end
    /// the sequence instead of throwing.
    /// </summary>
    static IEnumerable<string> GameCandidates()
    {
        foreach (var drive in new[] { "C", "D", "E", "F", "G" })
        {
            yield return $"{drive}:\\Program Files (x86)\\Steam\\steamapps\\common\\rFactor 2";
            yield return $"{drive}:\\Program Files\\Steam\\steamapps\\common\\rFactor 2";
            yield return $"{drive}:\\SteamLibrary\\steamapps\\common\\rFactor 2";
            yield return $"{drive}:\\Steam\\steamapps\\common\\rFactor 2";
        }

        string steam = null;
        try
        {
            steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath")?.ToString();
        }
        catch
        {
        }

        if (string.IsNullOrWhiteSpace(steam))
            yield break;

        // The registry value may use forward slashes; for example "c:/games/steam" becomes
        // "c:\games\steam" before the game subfolder is appended.
        var steamRoot = steam.Replace('/', '\\');
        yield return Path.Combine(steamRoot, "steamapps", "common", "rFactor 2");
        var library = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(library))
            yield break;

        string content = null;
        try
        {
            content = File.ReadAllText(library);
        }
        catch
        {
        }

        if (content == null)
            yield break;

        // Captures every quoted value that follows a "path" key in the library file. The file
        // stores doubled backslashes, so the text D:\\Lib is collapsed to D:\Lib before the game
        // folder is appended.
        foreach (Match match in Regex.Matches(content, "\\\"path\\\"\\s*\\\"(?<path>[^\\\"]+)\\\"",
                     RegexOptions.IgnoreCase))
        {
            yield return Path.Combine(match.Groups["path"].Value.Replace("\\\\", "\\"), "steamapps", "common",
                "rFactor 2");
        }
    }

    /// <summary>
    /// Tries the remembered path first; EnsureOnStartup rewrites that file whenever a game is
    /// found. A stale or unreadable remembered path falls through to the search. Distinct with a
    /// case-insensitive comparer checks a path that appears both as a fixed guess and from the
    /// registry only once. Returns null when nothing is valid.
    /// </summary>
    static string FindGame()
    {
        var remembered = Path.Combine(UserFolder, "rf2_game_path.txt");
        if (File.Exists(remembered))
        {
            try
            {
                var value = File.ReadAllText(remembered).Trim();
                if (ValidGame(value))
                    return value;
            }
            catch
            {
            }
        }

        foreach (var candidate in GameCandidates().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (ValidGame(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Copies only the five listed files. A byte-for-byte comparison skips files that are already
    /// identical, and a missing source is logged and skipped. A copy error is not caught here; it
    /// reaches EnsureOnStartup's catch, which then skips the game search and the install.
    /// </summary>
    static void UpdateBundledFiles()
    {
        foreach (var relative in new[]
                 {
                     "tools\\SRH_RF2_VisualEditor.ps1", "tools\\DIAGNOSTIC_RF2_REEL.ps1",
                     "tools\\SRH_RF2_EditorAvance.ps1", "tools\\SRH_RF2_AdvancedLauncher.ps1", "assets\\default_palette.json"
                 })
        {
            var source = Path.Combine(EmbeddedFolder, relative);
            var destination = Path.Combine(UserFolder, relative);
            if (!File.Exists(source))
            {
                Log("Asset manquant : " + source);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination) &&
                File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(destination)))
            {
                continue;
            }

            File.Copy(source, destination, true);
        }
    }

    /// <summary>
    /// Expects a "files" object in the manifest that maps forward-slash relative paths to objects
    /// carrying a "sha256" hex string, with at least 15 entries. Any exception, including malformed
    /// JSON, becomes the error text and a false result.
    /// </summary>
    static bool VerifyOfficialFiles(out string error)
    {
        error = string.Empty;
        try
        {
            if (!Directory.Exists(OfficialFolder) || !File.Exists(OfficialManifest))
            {
                error = "Profil officiel 1.16.18 absent de la publication";
                return false;
            }

            var manifest = JsonNode.Parse(File.ReadAllText(OfficialManifest)) as JsonObject;
            var files = manifest?["files"] as JsonObject;
            if (files == null || files.Count < 15)
            {
                error = "Manifest du profil RF2 incomplet";
                return false;
            }

            // The root gets a trailing separator so that the prefix test rejects a sibling such as
            // "OfficialOverlayX". A key containing ".." that resolves outside the profile also
            // fails.
            var root = Path.GetFullPath(OfficialFolder).TrimEnd(Path.DirectorySeparatorChar) +
                       Path.DirectorySeparatorChar;
            foreach (var item in files)
            {
                if (item.Value is not JsonObject expected)
                {
                    error = "Manifest invalide : " + item.Key;
                    return false;
                }

                var relative = item.Key.Replace('/', Path.DirectorySeparatorChar);
                var full = Path.GetFullPath(Path.Combine(OfficialFolder, relative));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                {
                    error = "Fichier absent ou hors profil : " + item.Key;
                    return false;
                }

                // Convert.ToHexString returns uppercase, so the case-insensitive comparison also
                // accepts lowercase hashes in the manifest.
                var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full)));
                if (!actual.Equals(expected["sha256"]?.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Empreinte invalide : " + item.Key;
                    return false;
                }
            }

            // config.json must parse as a JSON object whether or not the manifest lists it. A
            // parse exception lands in the catch below.
            if (!(JsonNode.Parse(File.ReadAllText(Path.Combine(OfficialFolder, "config.json"))) is JsonObject) ||
                !File.Exists(Path.Combine(OfficialFolder, "custom.css")))
            {
                error = "config.json ou custom.css non valide";
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    // Copie une arborescence officielle. Sans écrasement elle ne complète que
    // les fichiers manquants, pour ne jamais remplacer des réglages utilisateur.
    static int CopyOfficialTree(string dest, bool overwrite)
    {
        Directory.CreateDirectory(dest);
        // Subfolders are created first, so empty folders in the bundled profile are reproduced as
        // well.
        foreach (var directory in Directory.GetDirectories(OfficialFolder, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(OfficialFolder, directory)));
        int count = 0;
        foreach (var file in Directory.GetFiles(OfficialFolder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dest, Path.GetRelativePath(OfficialFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Without overwrite, copying is attempted only for absent targets. The returned count
            // is the number of files actually copied, so for an existing profile it is the number
            // of files that were missing.
            if (overwrite || !File.Exists(target)) { File.Copy(file, target, overwrite); count++; }
        }
        return count;
    }

    // Le profil officiel fourni est la source.
    static void InstallOverlay(string game)
    {
        var overlaysRoot = Path.Combine(game, "overlays");
        var destination = Path.Combine(overlaysRoot, "BrinoDex");
        // Verification comes before any change in the game folder, so a profile with a bad hash
        // leaves the game untouched.
        if (!VerifyOfficialFiles(out var error))
        {
            Log("Profil 1.16.18 non installe (integrite) : " + error);
            return;
        }
        Directory.CreateDirectory(overlaysRoot);

        if (!Directory.Exists(destination))
        {
            // Installation isolee : le profil est prepare hors du dossier overlays
            // puis renomme d'un bloc. Une coupure ne laisse jamais de demi-profil.
            var staging = Path.Combine(overlaysRoot, ".BrinoDex_srh118_" + Guid.NewGuid().ToString("N"));
            try
            {
                var copied = CopyOfficialTree(staging, false);
                Directory.Move(staging, destination);
                Log("Profil officiel 1.16.18 installe : " + copied + " fichiers sans modification du jeu.");
            }
            finally
            {
                // After a successful Move the staging folder is gone, so this only removes a
                // partial copy after a failure. The exception still propagates to EnsureOnStartup.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }
        else
        {
            // An existing profile is only completed, never overwritten. Edited files stay as they
            // are and deleted files come back.
            var completed = CopyOfficialTree(destination, false);
            Log("Profil existant preserve; fichiers manquants installes : " + completed);
        }

        // Checked before touching the player config, so the profile is never selected while its
        // main file is missing.
        if (!File.Exists(Path.Combine(destination, "config.json")))
        {
            Log("Profil RF2 incomplet : config.json absent; conserver les autres fichiers.");
            return;
        }

        var configPath = Path.Combine(game, "UserData", "player", "overlays-config.json");
        if (!File.Exists(configPath))
        {
            // Aucun choix existant : BrinoDex devient le choix initial de ce profil.
            File.WriteAllText(configPath, "{\"customConfig\":\"BrinoDex\",\"clients\":[]}" + Environment.NewLine,
                Encoding.UTF8);
            Log("overlays-config.json cree : profil BrinoDex selectionne.");
        }
        else
        {
            try
            {
                // A config that is valid JSON but not an object is left untouched.
                var root = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
                if (root == null)
                {
                    Log("overlays-config.json invalide ou non objet : conserve.");
                    return;
                }

                // GetValue<string> throws when customConfig is a number or an object. The catch
                // below then logs the error and leaves the file as it is.
                var current = root["customConfig"]?.GetValue<string>();
                // Only a missing or blank choice is replaced. Another profile name is left alone,
                // and "BrinoDex" needs no change.
                if (string.IsNullOrWhiteSpace(current))
                {
                    // Choix vide : BrinoDex est selectionne apres sauvegarde.
                    var backup = configPath + ".srh118-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
                    // The backup name has one-second resolution and overwrite is false. A second
                    // run in the same second therefore throws here, before anything is written,
                    // and the config stays unchanged.
                    File.Copy(configPath, backup, false);
                    root["customConfig"] = "BrinoDex";
                    // The new content goes to a temporary file first and then replaces the config
                    // in a single move, so a failed write leaves the original readable.
                    var temp = configPath + ".srh118.tmp";
                    File.WriteAllText(temp, root.ToJsonString(new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true
                    }) + Environment.NewLine);
                    File.Move(temp, configPath, true);
                    Log("Profil BrinoDex active; sauvegarde " + backup);
                }
                else if (!current.Equals("BrinoDex", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Profil existant " + current + " conserve, selection manuelle possible.");
                }
            }
            catch (Exception e)
            {
                Log("Config RF2 conservee, parse/write echoue : " + e.Message);
            }
        }

        // Reached whenever the config step does not return early, including when another profile
        // choice is kept or a config error was caught.
        Log("Profil RF2 present : " + destination + "; personnalisation preservee.");
    }

    /// <summary>
    /// Steps run in order: startup preparation, game search, integrity check, user confirmation,
    /// ZIP backup, then an overwriting copy. Declining the dialog, a missing game or a failed check
    /// all return before anything is changed.
    /// </summary>
    public static void ApplyOfficialProfile(IWin32Window owner)
    {
        try
        {
            EnsureOnStartup();
            var game = FindGame();
            if (game == null)
            {
                MessageBox.Show(owner, "Installation rFactor 2 introuvable.", "Profil RF2", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!VerifyOfficialFiles(out var integrityError))
            {
                MessageBox.Show(owner, integrityError, "Profil RF2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var destination = Path.Combine(game, "overlays", "BrinoDex");
            if (MessageBox.Show(owner,
                    "Reappliquer le dossier complet fourni pour la 1.16.18 ?\n\nCela remplace les fichiers portant le meme nom (config.json, CSS, images, etc.). Une sauvegarde ZIP du profil existant sera creee AVANT modification.\n\nLes couleurs personnelles seront remplacees par celles du theme officiel.",
                    "Confirmer le theme officiel RF2", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // Le dossier existant est remplace. Le ZIP garde l'etat utilisateur
            // complet : couleurs, config.json, CSS et images.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string backup = null;
            if (Directory.Exists(destination))
            {
                // The millisecond timestamp keeps backups from repeated applies as separate files.
                Directory.CreateDirectory(Path.Combine(UserFolder, "sauvegardes_officielles"));
                backup = Path.Combine(UserFolder, "sauvegardes_officielles",
                    "BrinoDex_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".zip");
                // The ZIP is written before any copy. If zipping throws, the catch below runs and
                // the profile is not modified.
                ZipFile.CreateFromDirectory(destination, backup);
                Log("Sauvegarde avant reinstallation manuelle : " + backup);
            }

            // Same-named files are replaced. Extra files the user added to the profile are kept,
            // because nothing is deleted.
            int copied = CopyOfficialTree(destination, true);
            Log("Reinstallation manuelle du profil officiel : " + copied + " fichiers.");
            MessageBox.Show(owner,
                "Theme officiel installe (" + copied + " fichiers).\n" +
                (backup == null ? "Aucun ancien profil present." : "Sauvegarde : " + backup) +
                "\nDesactiver/reactiver les overlays ou recharger OBS; aucun redemarrage du jeu requis.",
                "SimRace Hub RF2 1.16.18", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // The full exception, including the stack trace, goes to the log. Nothing is rolled
            // back, which is why the message points to the backups.
            Log("Application manuelle interrompue : " + exception);
            MessageBox.Show(owner,
                "Operation interrompue. Aucune restauration automatique n'a ete confirmee.\nConsulter les sauvegardes et le journal : " +
                LogPath + "\n" + exception.Message, "Profil RF2", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Safe to call repeatedly: after the first call it returns immediately. Each successful search
    /// refreshes the remembered path that FindGame reads first.
    /// </summary>
    public static void EnsureOnStartup()
    {
        lock (Lock)
        {
            if (_preparedThisProcess)
                return;
            try
            {
                UpdateBundledFiles();
                var game = FindGame();
                if (game == null)
                {
                    Log("rFactor 2 non detecte : Bridge demarre normalement.");
                    return;
                }

                File.WriteAllText(Path.Combine(UserFolder, "rf2_game_path.txt"), game);
                InstallOverlay(game);
            }
            catch (Exception exception)
            {
                Log("Installation non bloquante : " + exception);
            }
            finally
            {
                // Also runs on the early return when no game is found, so the search is not
                // repeated during this process.
                _preparedThisProcess = true;
            }
        }
    }

    public static void OpenEditor(IWin32Window owner)
    {
        Launch(owner, "SRH_RF2_VisualEditor.ps1");
    }

    public static void OpenAdvancedEditor(IWin32Window owner)
    {
        Launch(owner, "SRH_RF2_EditorAvance.ps1");
    }

    /// <summary>
    /// EnsureOnStartup runs first so the scripts have been copied into the user folder. The script
    /// is launched from that copy, not from the bundled folder.
    /// </summary>
    static void Launch(IWin32Window owner, string script)
    {
        EnsureOnStartup();
        var path = Path.Combine(UserFolder, "tools", script);
        if (!File.Exists(path))
        {
            MessageBox.Show(owner,
                "Color Studio indisponible. Relancer le Bridge et consulter " + LogPath,
                "Bridge 1.16.18", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // ArgumentList passes each argument separately, so a path containing spaces reaches
            // -File intact. The Bypass policy applies to this PowerShell process only. The process
            // is not awaited, so this method returns as soon as it starts.
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = UserFolder,
                ArgumentList =
                {
                    "-NoProfile", "-ExecutionPolicy", "Bypass", "-STA", "-File",
                    path
                }
            });
        }
        catch (Exception exception)
        {
            Log("Editeur : " + exception);
            MessageBox.Show(owner, exception.Message, "RF2 Color Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
