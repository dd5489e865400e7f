namespace TalvaVik;

public partial class MainForm
{
    private void ToggleLaunchBridgeWithGames(bool enabled)
    {
        _settings.LaunchBridgeWithLmuOrRf2 = enabled;
        StartupManager.SetGameWatchdogOnStartup(enabled, Application.ExecutablePath);
        SaveSettings();
    }

    /// <summary>
    /// Switches the interface language, keeps the choice and, with refresh, re-translates every
    /// built page, the shell and the form at once.
    /// </summary>
    private void ApplyLanguage(string? language, bool refresh)
    {
        // Selecting the combo entry below raises its SelectedIndexChanged, which calls back here.
        if (_proUpdatingLanguageCombo) return;
        _proUpdatingLanguageCombo = true;
        try
        {
            BridgeLocalizer.SetLanguage(language ?? "auto");
            _settings.UiLanguage = BridgeLocalizer.SelectedLanguage;
            if (_proLanguageCombo != null)
                _proLanguageCombo.SelectedIndex = Math.Max(0, _proLanguageCombo.Items.IndexOf(_settings.UiLanguage));
            SaveSettings();
            if (refresh)
            {
                RefreshProSimulatorPageContext(true);
                RefreshLocalizedUi(true);
            }
        }
        finally
        {
            _proUpdatingLanguageCombo = false;
        }
    }

    /// <summary>
    /// "Réimporter tous mes résultats XML": forgets what was already sent for this account and
    /// scans the whole LMU Results folder again; the engine reports progress in the log.
    /// </summary>
    private Task ImportAllLmuResultsInFolderAsync() => Task.Run(() => _bridge.RequestFullResultsRescan());
}
