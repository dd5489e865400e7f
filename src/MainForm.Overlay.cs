using TalvaVik.Overlay;

namespace TalvaVik;

public partial class MainForm : Form
{
    /// <summary>
    /// Start-up: per-simulator overlay profiles, the manager on the active game, the saved layout
    /// and the master switch.
    /// </summary>
    private void InitializeOverlays()
    {
        OverlaySimulatorProfiles.Initialize(_settings);
        _overlayManager.ResetForSimulatorSwitch(_settings.SimulatorOverlayActiveGame);
        _overlayManager.ApplyConfig(OverlayControlForm.BuildConfig(_settings));
        chkOverlayMaster.Checked = _settings.OverlayMasterEnabled;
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
    /// The settings' layout; the master also needs the switch on, which a missing permission clears.
    /// </summary>
    private OverlayLayoutConfig OverlayConfig()
    {
        var config = OverlayControlForm.BuildConfig(_settings);
        config.MasterEnabled &= chkOverlayMaster.Checked;
        return config;
    }

    private void chkOverlayMaster_CheckedChanged(object? sender, EventArgs e)
    {
        if (_switchingOverlaySimulator)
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
    /// Runs on every accepted snapshot; only a change of game stores the current layout in the
    /// outgoing profile, loads the other one and resets the manager.
    /// </summary>
    private void SwitchOverlaySimulator(string game)
    {
        if (_switchingOverlaySimulator || OverlaySimulatorProfiles.Normalize(game) == OverlaySimulatorProfiles.Normalize(_settings.SimulatorOverlayActiveGame))
            return;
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
