/*
 * Backs the form's option controls and its shutdown. The auto upload, broadcast director and
 * valid-lap toggles push their state into the bridge and save settings. The plugin path controls
 * locate, browse to and report the shared-memory plugin DLL, and the log buttons copy or clear the
 * log box. Shutdown runs in two phases: OnFormClosing stops the timer and closes or hides overlay
 * windows, then OnFormClosed stops the realtime transport and disposes overlay resources, with
 * each phase swallowing exceptions so the base handling still runs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TalvaVik.Bridge;
using TalvaVik.Models;
using TalvaVik.Overlay;

namespace TalvaVik;

public partial class MainForm : Form
{
    private void chkAutoUpload_CheckedChanged(object? sender, EventArgs e)
    {
        // The bridge flag is set before the guard, so it follows the checkbox even while settings
        // load or permissions are applied; only the save is skipped then.
        _bridge.AutoUploadEnabled = chkAutoUpload.Checked;
        if (_initializingSettings || _applyingPermissions)
            return;
        SaveSettings();
    }

    private void chkAutoStream_CheckedChanged(object? sender, EventArgs e)
    {
        if (_initializingSettings)
            return;
        // Both flags need the BroadcastDirector permission, and replay also needs auto stream
        // checked.
        _bridge.AutoStreamEnabled = chkAutoStream.Checked && _modulePermissions.BroadcastDirector;
        _bridge.BroadcastReplayEnabled = chkBroadcastReplay.Checked && chkAutoStream.Checked && _modulePermissions.BroadcastDirector;
        if (chkAutoStream.Checked && !_modulePermissions.BroadcastDirector)
        {
            // Unchecking raises this handler again, and that nested call clears both flags, logs
            // the deactivation and saves, so this call returns without saving.
            chkAutoStream.Checked = false;
            Log("BROADCAST_DIRECTOR_AI bloqué par rôle/permissions bridge.");
            return;
        }
        Log(chkAutoStream.Checked
            ? "BROADCAST_DIRECTOR_AI option activée. Replay Director=" + (chkBroadcastReplay.Checked ? "ON" : "OFF") + "."
            : "BROADCAST_DIRECTOR_AI option désactivée.");
        SaveSettings();
    }

    private void chkOnlyValid_CheckedChanged(object? sender, EventArgs e)
    {
        _bridge.OnlyValidLaps = chkOnlyValid.Checked;
        SaveSettings();
    }

    private void txtPluginPath_TextChanged(object? sender, EventArgs e)
    {
        // Runs on every text change, so each typed character saves settings and rechecks the DLL.
        SaveSettings();
        RefreshPluginStatus();
    }

    private void btnBrowsePlugin_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choisir le dossier Plugins de Le Mans Ultimate",
            SelectedPath = string.IsNullOrWhiteSpace(txtPluginPath.Text) ? DefaultPluginPath : txtPluginPath.Text
        };
        if (dialog.ShowDialog() == DialogResult.OK)
            txtPluginPath.Text = dialog.SelectedPath;
    }

    private async void btnInstallPlugin_Click(object? sender, EventArgs e)
    {
        await SyncSharedMemoryPluginFromSiteAsync(verifyHash: true, showDialogs: true);
    }

    private static string ResolvePreferredPluginPath()
    {
        try
        {
            // Order of preference: the DLL already in the default folder, then in the legacy
            // folder, then whichever folder exists, default first; an exception or no match falls
            // back to the default.
            var newTarget = DefaultPluginPath;
            var legacyTarget = LegacyPluginPath;
            var newFile = Path.Combine(newTarget, SharedMemoryPluginFile);
            var legacyFile = Path.Combine(legacyTarget, SharedMemoryPluginFile);
            if (File.Exists(newFile))
                return newTarget;
            if (File.Exists(legacyFile))
                return legacyTarget;
            if (Directory.Exists(newTarget))
                return newTarget;
            if (Directory.Exists(legacyTarget))
                return legacyTarget;
        }
        catch
        {
        }
        return DefaultPluginPath;
    }

    private bool TryExtractEmbeddedPluginDll(string targetPath)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // Matched by suffix because manifest resource names carry a prefix; the first match
            // with a stream overwrites the target file.
            if (!name.EndsWith(SharedMemoryPluginFile, StringComparison.OrdinalIgnoreCase))
                continue;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream == null)
                continue;
            using var file = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
            stream.CopyTo(file);
            return true;
        }
        return false;
    }

    private void RefreshPluginStatus()
    {
        var pluginDir = txtPluginPath.Text.Trim();
        var dll = Path.Combine(pluginDir, SharedMemoryPluginFile);
        // The blank check matters because combining an empty folder yields just the file name,
        // which File.Exists would resolve against the current directory.
        if (!string.IsNullOrWhiteSpace(pluginDir) && File.Exists(dll))
        {
            // The site version is appended only when one has been recorded, for example "Shared
            // memory installée • 1.2".
            var ver = string.IsNullOrWhiteSpace(_sharedMemoryPluginSiteVersion) ? string.Empty : " • " + _sharedMemoryPluginSiteVersion;
            lblPluginStatusValue.Text = "Shared memory installée" + ver;
            lblPluginStatusValue.ForeColor = Color.FromArgb(46, 204, 113);
            return;
        }
        lblPluginStatusValue.Text = "Shared memory absente";
        lblPluginStatusValue.ForeColor = Color.FromArgb(232, 0, 30);
    }

    private void btnCopyLogs_Click(object? sender, EventArgs e)
    {
        try
        {
            Clipboard.SetText(txtLogs.Text);
            Log("Logs copiés.");
        }
        catch (Exception ex)
        {
            Log("Copie impossible: " + ex.Message);
        }
    }

    private void btnClearLogs_Click(object? sender, EventArgs e)
    {
        txtLogs.Clear();
        Log("Logs vidés.");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        try
        {
            _timer.Stop();
            _overlayControlForm?.Close();
            _rf2AutoEpoch++;
            ResetRf2ReplayStinger();
            _rf2NativeBroadcastCenter?.Close();
            _overlayManager.HideAll();
        }
        catch { }
        // Called outside the try, so closing continues even if cleanup throws.
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        try
        {
            // Disposal happens here, after the close has gone through, rather than in
            // OnFormClosing where it could still be cancelled.
            StopRealtimeUiTransport();
            _overlayControlForm?.Dispose();
            _overlayManager.Dispose();
            _rf2ReplayStinger?.Dispose();
        }
        catch { }
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // components holds designer-created components owned by the form.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }
}
