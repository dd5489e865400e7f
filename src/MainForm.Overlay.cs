using TalvaVik.Overlay;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Time of the last snapshot handed to the overlays. The form hides them itself while no game
    /// runs, another game runs or nobody is signed in; a gap in the snapshots tells they must be
    /// laid out again.
    /// </summary>
    private DateTime _overlaySnapshotUtc = DateTime.MinValue;

    private bool OverlaysLive => (DateTime.UtcNow - _overlaySnapshotUtc).TotalSeconds <= 3;

    /// <summary>
    /// Start-up: per-simulator overlay profiles, the master switch, the manager on the active game
    /// with the saved layout (nothing shows before the first snapshot).
    /// </summary>
    private void InitializeOverlays()
    {
        OverlaySimulatorProfiles.Initialize(_settings);
        // Loading the saved value must not run the handler's save (the sign-in fields are not restored yet).
        bool loading = _initializingSettings;
        _initializingSettings = true;
        chkOverlayMaster.Checked = _settings.OverlayMasterEnabled;
        _initializingSettings = loading;
        _overlayManager.ResetForSimulatorSwitch(_settings.SimulatorOverlayActiveGame);
        _overlayManager.ApplyConfig(OverlayConfig());
    }

    /// <summary>
    /// Keeps the positions the blocks were dragged to, then re-lays out and restyles every block
    /// from the settings.
    /// </summary>
    private void ApplyOverlaySettings()
    {
        OverlayControlForm.StoreLayout(_settings, _overlayManager.CaptureCurrentLayout());
        _overlayManager.ApplyConfig(OverlayConfig());
    }

    /// <summary>
    /// The settings' layout; the master also needs the switch on (a missing permission clears it)
    /// and snapshots coming in.
    /// </summary>
    private OverlayLayoutConfig OverlayConfig()
    {
        var config = OverlayControlForm.BuildConfig(_settings);
        config.MasterEnabled &= chkOverlayMaster.Checked && OverlaysLive;
        return config;
    }

    private void chkOverlayMaster_CheckedChanged(object? sender, EventArgs e)
    {
        if (_initializingSettings || _switchingOverlaySimulator)
            return;
        // A permission change that clears the switch hides the overlays but keeps the saved choice.
        if (!_applyingPermissions)
            _settings.OverlayMasterEnabled = chkOverlayMaster.Checked;
        ApplyOverlaySettings();
        if (!_applyingPermissions)
            SaveSettings();
    }

    private void btnOverlayManager_Click(object? sender, EventArgs e)
    {
        if (_overlayControlForm == null || _overlayControlForm.IsDisposed)
            _overlayControlForm = new OverlayControlForm(_settings, () => { ApplyOverlaySettings(); SaveSettings(); });
        if (!_overlayControlForm.Visible)
            _overlayControlForm.Show(this);
        _overlayControlForm.Activate();
    }

    /// <summary>
    /// Runs on every accepted snapshot, before the manager gets it. After a gap the overlays are laid
    /// out again; a change of game stores the current layout in the outgoing profile, loads the
    /// other one and resets the manager.
    /// </summary>
    private void SwitchOverlaySimulator(string game)
    {
        bool resume = !OverlaysLive;
        _overlaySnapshotUtc = DateTime.UtcNow;
        if (_switchingOverlaySimulator)
            return;
        if (OverlaySimulatorProfiles.Normalize(game) == OverlaySimulatorProfiles.Normalize(_settings.SimulatorOverlayActiveGame))
        {
            if (resume)
                _overlayManager.ApplyConfig(OverlayConfig());
            return;
        }
        _switchingOverlaySimulator = true;
        try
        {
            // The dialog would show the outgoing profile's values; it is reopened on demand.
            _overlayControlForm?.Close();
            OverlayControlForm.StoreLayout(_settings, _overlayManager.CaptureCurrentLayout());
            if (!OverlaySimulatorProfiles.Switch(_settings, game))
                return;
            // The master switch is part of each simulator's profile.
            chkOverlayMaster.Checked = _settings.OverlayMasterEnabled && chkOverlayMaster.Enabled;
            _overlayManager.ResetForSimulatorSwitch(game);
            _overlayManager.ApplyConfig(OverlayConfig());
            SaveSettings();
        }
        finally
        {
            _switchingOverlaySimulator = false;
        }
    }
}
