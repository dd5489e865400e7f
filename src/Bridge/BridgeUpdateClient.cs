/*
 * Asks the release service whether a build newer than ApiConfig.BridgeVersion exists, picks which
 * package fields to use, and streams that package to a local folder while hashing it.
 * CheckLatestAsync turns every failure into null. SelectFullPackage builds the BridgeUpdatePackage
 * that DownloadUpdateAsync takes. DownloadUpdateAsync refuses a package without a Sha256 before
 * making any request.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using TalvaVik.Models;

namespace TalvaVik;

/// <summary>
/// Latest-release check and package download for the bridge's own updates.
/// </summary>
internal sealed class BridgeUpdateClient
{
    /// <summary>
    /// The ten-minute limit is sized for package downloads; the release check cuts itself off
    /// earlier with its own 15 s token.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Null when the service cannot be reached or answers with an error or unreadable JSON.
    /// </summary>
    public async Task<BridgeUpdateInfo?> CheckLatestAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The current version goes in the query, escaped. GetAsync buffers the whole body
            // here, so the 15 s token covers reading it as well.
            using var response = await _httpClient.GetAsync(ApiConfig.BridgeLatestReleaseUrl + "?current=" + Uri.EscapeDataString(ApiConfig.BridgeVersion), cts.Token);
            if (!response.IsSuccessStatusCode) return null;
            // A JSON body of null also yields null.
            return JsonSerializer.Deserialize<BridgeUpdateInfo>(await response.Content.ReadAsStringAsync());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The full package fields win; the plain download fields are the fallback.
    /// </summary>
    public BridgeUpdatePackage SelectFullPackage(BridgeUpdateInfo update)
    {
        // A whitespace-only FullDownloadUrl counts as absent. SizeBytes is only known for the full
        // package; the fallback leaves it at 0, so progress then depends on Content-Length alone.
        bool full = !string.IsNullOrWhiteSpace(update.FullDownloadUrl);
        return new BridgeUpdatePackage
        {
            Kind = "full",
            DownloadUrl = (full ? update.FullDownloadUrl : update.DownloadUrl ?? string.Empty).Trim(),
            Sha256 = (full ? update.FullSha256 : update.Sha256 ?? string.Empty).Trim(),
            SizeBytes = full ? update.FullSizeBytes : 0,
            BaseVersion = string.Empty
        };
    }

    /// <summary>
    /// Downloads into %LOCALAPPDATA%\TalvaVik\updates, reporting 0–100 %, and returns the file path
    /// only when its SHA-256 equals the published one; otherwise the file is deleted and it throws.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(BridgeUpdateInfo update, BridgeUpdatePackage package, IProgress<double> progress)
    {
        if (string.IsNullOrWhiteSpace(package.Sha256))
            throw new InvalidOperationException("Empreinte SHA-256 du package absente : téléchargement refusé.");

        // An absolute DownloadUrl is used as it is; a relative one is resolved against the
        // release-check URL.
        var uri = new Uri(new Uri(ApiConfig.BridgeLatestReleaseUrl), package.DownloadUrl);
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik", "updates");
        Directory.CreateDirectory(dir);
        // Keeps letters, digits, dots and dashes, so "1.4.2 rc/1" becomes "1.4.2rc1"; a missing
        // version becomes "latest".
        string safeVersion = string.Concat((update.Version ?? "latest").Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-'));
        string path = Path.Combine(dir, $"TalvaVik_{safeVersion}_full.zip");

        // Reading headers first lets the body be streamed in 80 KB pieces instead of held in
        // memory. FileMode.Create overwrites an earlier download of the same version.
        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // With neither Content-Length nor SizeBytes, total is 0 and only the 0 and final 100
        // reports are made.
        long total = response.Content.Headers.ContentLength ?? package.SizeBytes;

        string hash;
        using (var input = await response.Content.ReadAsStreamAsync())
        using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var sha = SHA256.Create())
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            progress.Report(0);
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await output.WriteAsync(buffer, 0, read);
                // Hashes exactly the bytes just written, so the file never has to be read back.
                // For example, 40 MB done of 80 MB reports 50.
                sha.TransformBlock(buffer, 0, read, null, 0);
                done += read;
                if (total > 0) progress.Report(done * 100.0 / total);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            hash = Convert.ToHexString(sha.Hash!);
        }

        // Convert.ToHexString gives upper case, hence the case-insensitive comparison. The using
        // block has already closed the file, which lets the delete go through.
        if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(path); } catch { }
            throw new InvalidOperationException("Empreinte SHA-256 invalide : package refusé.");
        }

        progress.Report(100);
        return path;
    }
}
