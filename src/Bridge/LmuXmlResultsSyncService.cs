/*
 * Uploads local race result files to a remote results service, signing every request with an
 * HMAC-SHA256 over a timestamp, a nonce and the body. RatingResultsApiClient reads one JSON
 * result, rewrites it with bridge metadata and posts it. LmuXmlResultsSyncService finds the game's
 * results folder and posts at most eight new XML files per pass. It keeps per-account sets of
 * uploaded and 422-rejected file fingerprints, persisted as JSON lists under local application
 * data, plus retry deadlines held only in memory. QueueScan and QueueManualScan run passes on a
 * background task, and an interlocked busy flag allows only one UploadNewFilesAsync at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalvaVik.Bridge;

/// <summary>
/// Posts a single JSON result file as a signed request and reports the outcome as a flag plus a
/// shortened detail string.
/// </summary>
internal sealed class RatingResultsApiClient
{
    /// <summary>
    /// A request that exceeds ten seconds throws, and SendFileAsync reports that as a failure.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Never throws: a missing file or any exception (unreadable file, invalid JSON, network error)
    /// becomes (false, message). The signature is computed over the exact body string that is sent,
    /// so the body must not change after signing.
    /// </summary>
    public async Task<(bool Ok, string Detail)> SendFileAsync(string filePath, string authenticatedUser, int authenticatedUserId)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return (false, "Fichier résultat introuvable");
        try
        {
            var raw = await File.ReadAllTextAsync(filePath, Encoding.UTF8).ConfigureAwait(false);
            var body = BuildSignedRatingPayload(raw, filePath, authenticatedUser, authenticatedUserId);
            // The timestamp is in Unix seconds with invariant digits, and the nonce is a GUID
            // written as 32 hex digits with no dashes. Both feed the signature and are also sent
            // as headers so the receiver can recompute the HMAC.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var nonce = Guid.NewGuid().ToString("N");
            var signature = ComputeSignature(body, timestamp, nonce, "REPLACE_WITH_SIGNING_SECRET");
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://results.example/api/bridge/rating/signed-result/")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Timestamp", timestamp);
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Nonce", nonce);
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Signature", signature);
            // Negative ids are clamped to 0, the same value written into the payload.
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Bridge-User-Id", Math.Max(0, authenticatedUserId).ToString(CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Bridge-Username", authenticatedUser ?? string.Empty);
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // On success the detail is the trimmed response body; on failure it is prefixed with
            // the status, e.g. "HTTP 500 ...".
            return response.IsSuccessStatusCode
                ? (true, Trim(responseBody))
                : (false, $"HTTP {(int)response.StatusCode} {Trim(responseBody)}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Copies each top-level property of the original object except any "source" key, matched
    /// case-insensitively, then appends five bridge fields. Dropping the old key before writing the
    /// new "source" keeps a single key. The root must be an object, otherwise EnumerateObject
    /// throws and SendFileAsync reports the error. The output is compact UTF-8 JSON.
    /// </summary>
    private static string BuildSignedRatingPayload(string raw, string filePath, string authenticatedUser, int authenticatedUserId)
    {
        using var doc = JsonDocument.Parse(raw);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "source", StringComparison.OrdinalIgnoreCase)) continue;
                property.WriteTo(writer);
            }
            writer.WriteString("source", "bridge_signed_live");
            writer.WriteString("bridge_authenticated_user", authenticatedUser ?? string.Empty);
            writer.WriteNumber("authenticated_user_id", Math.Max(0, authenticatedUserId));
            writer.WriteString("bridge_source_file", Path.GetFileName(filePath));
            writer.WriteString("server_kind", DetectServerKind(doc.RootElement));
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Returns "official" when the lowercased serverName contains any of the four markers, e.g.
    /// "Weekly Race #3" becomes "weekly race #3" and matches; a missing or empty name gives "host".
    /// </summary>
    private static string DetectServerKind(JsonElement root)
    {
        var name = GetString(root, "serverName").ToLowerInvariant();
        return name.Contains("official") || name.Contains("officiel") || name.Contains("daily race") || name.Contains("weekly race")
            ? "official"
            : "host";
    }

    /// <summary>
    /// String values come back as-is, other kinds as their JSON text (number 12 gives "12"); a
    /// non-object root or an absent property gives an empty string.
    /// </summary>
    private static string GetString(JsonElement root, string propertyName)
    {
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(propertyName, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString()
            : string.Empty;
    }

    /// <summary>
    /// Signs "timestamp\nnonce\njson" and returns 64 lowercase hex characters. A null secret is
    /// treated as an empty key.
    /// </summary>
    internal static string ComputeSignature(string json, string timestamp, string nonce, string secret)
    {
        var message = timestamp + "\n" + nonce + "\n" + json;
        var key = Encoding.UTF8.GetBytes(secret ?? string.Empty);
        var data = Encoding.UTF8.GetBytes(message);
        using var hmac = new System.Security.Cryptography.HMACSHA256(key);
        return Convert.ToHexString(hmac.ComputeHash(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Replaces line breaks with spaces so the detail fits one log line, then caps it at 220
    /// characters plus "...": a 300-character body becomes 223 characters.
    /// </summary>
    private static string Trim(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= 220 ? value : value[..220] + "...";
    }
}

/// <summary>
/// Scans the game's results folder and uploads each stable XML file once per account, with per-pass
/// limits, retry deadlines and persisted history.
/// </summary>
internal sealed class LmuXmlResultsSyncService
{
    private const string UploadUrl = "https://results.example/api/bridge/xml-results/upload/";
    /// <summary>
    /// Static, so one client is shared by every instance. The 90-second timeout covers uploads of
    /// up to 32 MiB.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(90) };
    /// <summary>
    /// Guards only the throttle check and the timestamp update in QueueScan.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Accepted fingerprints. Together with _rejected422 and _retryAfter, this set decides which
    /// files a pass skips. _retryAfter is never saved, so its deadlines are lost when the process
    /// restarts.
    /// </summary>
    private readonly HashSet<string> _uploaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _rejected422 = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _retryAfter = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 0 means idle and 1 means a pass is running; it is claimed with CompareExchange and released
    /// in each task's finally block.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Keeps QueueScan starting passes while the game is not running, until a pass ends with
    /// nothing left to do.
    /// </summary>
    private bool _backlogPending;
    private bool _forceFullRescan;
    private DateTime _lastScanUtc = DateTime.MinValue;
    /// <summary>
    /// -1 means no account state is loaded. Because _startupScanAccount starts at -1, the first
    /// QueueScan for a user counts as a startup catch-up.
    /// </summary>
    private int _accountLoaded = -1;
    private int _startupScanAccount = -1;
    private string _stateFile = string.Empty;
    private string _rejectedStateFile = string.Empty;

    /// <summary>
    /// Returns false without starting work when the user is not authenticated or a pass is already
    /// running. True means a pass was queued, not that it succeeded. Unlike QueueScan, it ignores
    /// the auto-upload setting and the 55-second throttle. It also clears 422 rejections and all
    /// retry deadlines, so every refused file gets one more attempt.
    /// </summary>
    public bool QueueManualScan(bool authenticated, string pluginFolder, string username, int userId, Action<string> log)
    {
        if (!authenticated || userId <= 0)
        {
            log?.Invoke("DORSANEX_XML_SYNC_ERR connexion au compte Bridge requise");
            return false;
        }
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            log?.Invoke("DORSANEX_XML_SYNC_INFO synchronisation déjà en cours");
            return false;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                LoadAccountState(userId);
                if (_rejected422.Count > 0)
                {
                    var count = _rejected422.Count;
                    _rejected422.Clear();
                    SaveRejectedState();
                    _retryAfter.Clear();
                    log?.Invoke($"DORSANEX_XML_MANUAL_RETRY {count} XML précédemment rejetés réexaminés à la demande");
                }
                await UploadNewFilesAsync(pluginFolder, username, userId, log).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log?.Invoke("DORSANEX_XML_SYNC_ERR " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        });
        return true;
    }

    /// <summary>
    /// Tries candidate roots in order: the given plugin folder with spaces and quotes trimmed, the
    /// default Program Files (x86) install, then two library layouts on each ready fixed drive. For
    /// each root it looks for UserData\Log\Results in the root and up to three parents, so a plugin
    /// folder nested up to three levels below the game folder still resolves. Errors from a root or
    /// from drive enumeration are swallowed, and the method returns null when nothing matches.
    /// </summary>
    public static string? ResolveFolder(string pluginFolder)
    {
        var roots = new List<string>();
        if (!string.IsNullOrWhiteSpace(pluginFolder)) roots.Add(pluginFolder.Trim().Trim('"'));
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", "Le Mans Ultimate"));
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                roots.Add(Path.Combine(drive.RootDirectory.FullName, "SteamLibrary", "steamapps", "common", "Le Mans Ultimate"));
                roots.Add(Path.Combine(drive.RootDirectory.FullName, "Steam", "steamapps", "common", "Le Mans Ultimate"));
            }
        }
        catch (Exception) { }

        foreach (var root in roots)
        {
            try
            {
                var candidate = Path.GetFullPath(root);
                for (var i = 0; i < 4; i++)
                {
                    var results = Path.Combine(candidate, "UserData", "Log", "Results");
                    if (Directory.Exists(results)) return results;
                    var parent = Directory.GetParent(candidate);
                    if (parent == null) break;
                    candidate = parent.FullName;
                }
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Forgets all upload history for the account, both in memory and on disk, so the next pass
    /// resends every file. Resetting _lastScanUtc lets the next QueueScan skip the 55-second
    /// throttle.
    /// </summary>
    public void RequestFullRescan(int userId)
    {
        if (userId <= 0) return;
        LoadAccountState(userId);
        _uploaded.Clear();
        _rejected422.Clear();
        _retryAfter.Clear();
        SaveAccountState();
        SaveRejectedState();
        _forceFullRescan = true;
        _backlogPending = true;
        _lastScanUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Starts a pass only when the game is running, has just closed, this is the first call for the
    /// user, backlog is pending, or a rescan was requested. Apart from a just-closed signal, passes
    /// start at most once every 55 seconds: a call 30 seconds after the previous one returns
    /// without scanning.
    /// </summary>
    public void QueueScan(bool gameRunning, bool justClosed, bool authenticated, bool autoUploadEnabled, string pluginFolder, string authenticatedUser, int userId, Action<string> log)
    {
        if (!authenticated || !autoUploadEnabled || userId <= 0) return;
        var startupCatchUp = _startupScanAccount != userId;
        if (!gameRunning && !justClosed && !startupCatchUp && !_backlogPending && !_forceFullRescan) return;
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            // The timestamps are updated before the busy check. A call that then finds a pass
            // already running still uses up the throttle window.
            if (!justClosed && (now - _lastScanUtc).TotalSeconds < 55) return;
            _lastScanUtc = now;
            _startupScanAccount = userId;
        }
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // After the game closes, the pass waits 3.5 seconds before scanning.
                if (justClosed) await Task.Delay(3500).ConfigureAwait(false);
                await UploadNewFilesAsync(pluginFolder, authenticatedUser, userId, log).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log?.Invoke("DORSANEX_XML_SYNC_ERR " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        });
    }

    /// <summary>
    /// Reads from disk only when the account changes. Switching users first clears all three
    /// collections, so no history carries over between accounts. A missing, unreadable or malformed
    /// state file leaves its set empty.
    /// </summary>
    private void LoadAccountState(int userId)
    {
        if (_accountLoaded == userId) return;
        _accountLoaded = userId;
        _uploaded.Clear();
        _rejected422.Clear();
        _retryAfter.Clear();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik", "XmlResultSync");
        Directory.CreateDirectory(dir);
        // Per-account file names, e.g. account_42.json and account_42_rejected422.json.
        _stateFile = Path.Combine(dir, $"account_{userId}.json");
        _rejectedStateFile = Path.Combine(dir, $"account_{userId}_rejected422.json");
        try
        {
            if (File.Exists(_stateFile))
            {
                var values = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_stateFile)) ?? [];
                foreach (var value in values) _uploaded.Add(value);
            }
        }
        catch (Exception) { }

        try
        {
            if (File.Exists(_rejectedStateFile))
            {
                var values = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_rejectedStateFile)) ?? [];
                foreach (var value in values) _rejected422.Add(value);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so the state file is replaced as a
    /// whole. Failures are ignored and the next save tries again. The saved list is capped at 12000
    /// entries.
    /// </summary>
    private void SaveAccountState()
    {
        try
        {
            var values = _uploaded.TakeLast(12000).ToArray();
            var tmp = _stateFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(values));
            File.Move(tmp, _stateFile, true);
        }
        catch (Exception) { }
    }

    private void SaveRejectedState()
    {
        try
        {
            var values = _rejected422.TakeLast(12000).ToArray();
            var tmp = _rejectedStateFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(values));
            File.Move(tmp, _rejectedStateFile, true);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// One pass: resolve the folder, load account state, list stable XML files, upload up to eight
    /// unknown ones, and sort each result into accepted, rejected-422 or retry-later. It logs
    /// progress and a summary line.
    /// </summary>
    private async Task UploadNewFilesAsync(string pluginFolder, string userName, int userId, Action<string> log)
    {
        const int maxPerCycle = 8;
        const int maxFileBytes = 32 * 1024 * 1024;
        var folder = ResolveFolder(pluginFolder);
        if (folder == null)
        {
            log?.Invoke("DORSANEX_XML_FOLDER_NOT_FOUND : UserData\\Log\\Results. Vérifie le chemin LMU dans Paramètres.");
            return;
        }
        LoadAccountState(userId);
        FileInfo[] files;
        try
        {
            // Keeps only top-level .xml files of 1 byte to 32 MiB that have not been written for
            // at least 10 seconds, oldest first, so the backlog drains in time order. Only
            // IOException is caught here; other errors propagate to the caller's catch.
            files = new DirectoryInfo(folder)
                .EnumerateFiles("*.xml", SearchOption.TopDirectoryOnly)
                .Where(f => f.Length > 0 && f.Length <= maxFileBytes && f.LastWriteTimeUtc <= DateTime.UtcNow.AddSeconds(-10))
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToArray();
        }
        catch (IOException)
        {
            log?.Invoke("DORSANEX_XML_SYNC_ERR lecture du dossier XML impossible");
            return;
        }
        var sent = 0;
        var accepted = 0;
        var declined = 0;
        var already = 0;
        var retriedLater = 0;
        var total = files.Length;
        // done and blocked are counted over the whole folder before uploading, so progress reports
        // cover every file and not just this pass.
        var done = files.Count(f => _uploaded.Contains(Fingerprint(f, userId)));
        var blocked = files.Count(f => _rejected422.Contains(Fingerprint(f, userId)));
        void progress() => log?.Invoke($"DORSANEX_XML_PROGRESS done={done} total={total} sent={accepted} errors={declined} blocked={blocked} scope=all");
        progress();
        // Both flags are cleared before the loop and set again by any skip, cap or failure. After
        // the pass they tell whether work remains.
        _backlogPending = false;
        _forceFullRescan = false;
        foreach (var file in files)
        {
            var cacheKey = Fingerprint(file, userId);
            if (_uploaded.Contains(cacheKey)) { already++; continue; }
            if (_rejected422.Contains(cacheKey)) continue;
            // Files still inside their retry window are skipped, but the backlog stays pending.
            if (_retryAfter.TryGetValue(cacheKey, out var retryAt) && DateTime.UtcNow < retryAt)
            {
                retriedLater++;
                _backlogPending = true;
                continue;
            }
            // Once eight uploads have been attempted, the remaining new files wait for a later
            // pass, keeping oldest-first order.
            if (sent >= maxPerCycle)
            {
                _backlogPending = true;
                break;
            }
            sent++;
            var (ok, status, detail) = await UploadFileAsync(file, userName, userId).ConfigureAwait(false);
            if (ok)
            {
                accepted++;
                _uploaded.Add(cacheKey);
                done++;
                // History is saved after each acceptance, so files already accepted are not resent
                // if the pass stops partway.
                SaveAccountState();
                log?.Invoke("DORSANEX_XML_IMPORT_OK " + file.Name + " " + detail);
            }
            else if (status == 422)
            {
                declined++;
                _rejected422.Add(cacheKey);
                blocked++;
                SaveRejectedState();
                log?.Invoke($"DORSANEX_XML_REJET_422 {file.Name} {detail} | Corriger alias/XML puis Synchroniser maintenant");
            }
            else
            {
                declined++;
                _backlogPending = true;
                // Other failures, including status 0 from an exception, are retried after 30
                // minutes, or 60 minutes for 429. On 401, 403 or 429 the pass stops early instead
                // of trying more files.
                _retryAfter[cacheKey] = DateTime.UtcNow.AddMinutes(status == 429 ? 60 : 30);
                log?.Invoke("DORSANEX_XML_IMPORT_ERR " + file.Name + " " + detail);
                if (status is 401 or 403 or 429)
                {
                    progress();
                    break;
                }
            }
            progress();
        }
        log?.Invoke($"DORSANEX_XML_SCAN total={total} deja={already} envoyes={sent} " +
            $"acceptes={accepted} rejetes={declined} bloques422={blocked} attente={retriedLater} reste={_backlogPending}");
        // Final state: empty folder; everything uploaded; everything either uploaded or rejected
        // with nothing pending; otherwise one more progress line.
        if (total == 0)
            log?.Invoke("DORSANEX_XML_SYNC_INFO aucun XML local stable à synchroniser");
        else if (done == total && blocked == 0 && !_backlogPending)
            log?.Invoke($"DORSANEX_XML_SYNC_A_JOUR done={done} total={total} scope=all");
        else if (done + blocked == total && !_backlogPending)
            log?.Invoke($"DORSANEX_XML_SYNC_COMPLETE done={done} total={total} blocked={blocked} | XML refusés conservés pour réexamen manuel");
        else
            progress();
    }

    /// <summary>
    /// Identifies one version of a file by user, full path, size and last-write ticks. Changing the
    /// size or timestamp, or moving the file, produces a new fingerprint, so that version is
    /// uploaded again. The result is 64 uppercase hex characters.
    /// </summary>
    private static string Fingerprint(FileInfo file, int userId)
    {
        var material = $"{userId}|{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// A status of 0 means an exception occurred. Empty or oversized content returns 422 without
    /// any request, so the caller files it as a permanent rejection. The signed material is
    /// "timestamp\nnonce\n" followed by the raw file bytes, the same layout as ComputeSignature but
    /// without decoding the XML as text.
    /// </summary>
    private static async Task<(bool Ok, int Status, string Detail)> UploadFileAsync(FileInfo file, string name, int userId)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(file.FullName).ConfigureAwait(false);
            if (bytes.Length == 0 || bytes.Length > 32 * 1024 * 1024) return (false, 422, "fichier invalide");
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var nonce = Guid.NewGuid().ToString("N");
            var prefix = Encoding.UTF8.GetBytes(timestamp + "\n" + nonce + "\n");
            var material = new byte[prefix.Length + bytes.Length];
            Buffer.BlockCopy(prefix, 0, material, 0, prefix.Length);
            Buffer.BlockCopy(bytes, 0, material, prefix.Length, bytes.Length);
            var signature = Convert.ToHexString(new HMACSHA256(Encoding.UTF8.GetBytes("REPLACE_WITH_SIGNING_SECRET")).ComputeHash(material)).ToLowerInvariant();
            using var request = new HttpRequestMessage(HttpMethod.Post, UploadUrl)
            {
                Content = new ByteArrayContent(bytes)
            };
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Timestamp", timestamp);
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Nonce", nonce);
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Signature", signature);
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Bridge-User-Id", userId.ToString(CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("X-DORSANEX-Bridge-Username", name ?? string.Empty);
            request.Headers.TryAddWithoutValidation("X-DORSANEX-XML-File", file.Name);
            using var response = await Client.SendAsync(request).ConfigureAwait(false);
            var detail = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // Ok is true only for 2xx responses; the detail includes at most 200 characters of the
            // response body.
            return (status is >= 200 and < 300, status, $"HTTP {status} {(detail.Length > 200 ? detail[..200] : detail)}");
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }
}
