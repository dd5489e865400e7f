/*
 * Downloads the shared-memory plugin DLL named by a JSON info document on the site and writes it
 * into the plugin folder. When verifyHash is set, the download must match the published SHA-256.
 * If fetching the site copy fails at any step, the copy embedded in the program is extracted
 * instead. A busy flag makes overlapping calls return at once. Every outcome is logged and the
 * plugin status is refreshed, and a message box is shown when asked for.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// One client serves every install; the 60 s timeout applies separately to the info request and
    /// to the DLL download.
    /// </summary>
    private static readonly HttpClient SharedMemoryPluginHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Installs the shared-memory plugin into the plugin folder (the text box, else the preferred
    /// folder): the site's copy described by SharedMemoryPluginInfoUrl
    /// ({version, download_url, sha256}), checked against its SHA-256 when verifyHash is set; when
    /// the site cannot be reached, the copy embedded in the program. A hash mismatch is refused and
    /// nothing is written.
    /// </summary>
    private async Task SyncSharedMemoryPluginFromSiteAsync(bool verifyHash, bool showDialogs)
    {
        // A second call made while an install runs returns without doing anything. The flag is
        // cleared in finally, so a failed install never leaves it set.
        if (_autoPluginInstallBusy) return;
        _autoPluginInstallBusy = true;
        string message;
        bool ok = false;
        try
        {
            string folder = txtPluginPath.Text.Trim();
            // A blank text box falls back to the preferred folder; the text box is updated to that
            // folder further down, and only after a successful install.
            if (string.IsNullOrWhiteSpace(folder)) folder = ResolvePreferredPluginPath();
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, SharedMemoryPluginFile);

            byte[]? bytes = null;
            string version = string.Empty;
            string siteError = string.Empty;
            string expectedHash = string.Empty;
            // Any failure here leaves bytes null and keeps the error text for the fallback branch.
            // That covers an HTTP error status, a timeout, invalid JSON or a missing link.
            try
            {
                using var infoResponse = await SharedMemoryPluginHttp.GetAsync(ApiConfig.SharedMemoryPluginInfoUrl);
                infoResponse.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await infoResponse.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                // Each field is read only when it is a JSON string; a missing field or one of
                // another kind becomes empty.
                string url = root.TryGetProperty("download_url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() ?? string.Empty : string.Empty;
                expectedHash = root.TryGetProperty("sha256", out var h) && h.ValueKind == JsonValueKind.String ? (h.GetString() ?? string.Empty).Trim() : string.Empty;
                version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
                if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("lien de téléchargement absent");
                // download_url is resolved against the info URL, so a relative path points beside
                // the info document and an absolute URL is used as it stands.
                bytes = await SharedMemoryPluginHttp.GetByteArrayAsync(new Uri(new Uri(ApiConfig.SharedMemoryPluginInfoUrl), url));
            }
            catch (Exception ex)
            {
                siteError = ex.Message;
            }

            if (bytes != null)
            {
                // Convert.ToHexString produces uppercase hex, which is why the comparison below
                // ignores case.
                string actualHash = Convert.ToHexString(SHA256.HashData(bytes));
                // With verifyHash set, an absent or empty sha256 field also fails this comparison,
                // so the download is refused.
                if (verifyHash && !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    message = "Plugin refusé : empreinte SHA-256 invalide.";
                    Log($"PLUGIN_HASH_ERR expected={expectedHash} actual={actualHash}");
                }
                else
                {
                    File.WriteAllBytes(target, bytes);
                    _sharedMemoryPluginSiteVersion = version;
                    ok = true;
                    message = "Plugin shared memory installé depuis le site" + (string.IsNullOrWhiteSpace(version) ? "." : " (" + version + ").");
                }
            }
            else if (TryExtractEmbeddedPluginDll(target))
            {
                ok = true;
                message = "Site indisponible (" + siteError + ") : plugin intégré installé.";
            }
            else
            {
                message = "Installation impossible : site indisponible (" + siteError + ") et aucun plugin intégré.";
            }

            // The field is rewritten only when its trimmed text differs, which avoids a needless
            // text change event.
            if (ok && !string.Equals(txtPluginPath.Text.Trim(), folder, StringComparison.Ordinal))
                txtPluginPath.Text = folder;
            Log((ok ? "PLUGIN_INSTALL_OK " : "PLUGIN_INSTALL_ERR ") + message + " → " + target);
        }
        catch (Exception ex)
        {
            message = "Installation du plugin impossible : " + ex.Message;
            Log("PLUGIN_INSTALL_ERR " + ex.Message);
        }
        finally
        {
            _autoPluginInstallBusy = false;
        }

        // The status refresh and the dialog run after finally, so they happen on success and on
        // failure alike.
        RefreshPluginStatus();
        if (showDialogs)
            MessageBox.Show(message, "Plugin shared memory", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
