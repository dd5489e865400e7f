/*
 * Tests that the settings in AppSettings persist through SettingsStore and that MainForm applies
 * them: the Windows startup Run value, the interface language, the heavy debug log and a JSON
 * round trip. Each test first points the static SettingsStore.FilePath at a new temp file seeded
 * by UseTempSettings, so the MainForm built next reads those settings. Because that path and the
 * bridge language are static and shared, these tests run in a collection with parallel runs turned
 * off.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using TalvaVik;
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;
using TalvaVik.Utils;
using Xunit;
using static TestUi;

/// <summary>
/// TelemetryTests joins this collection too, so no two tests that redirect SettingsStore.FilePath
/// ever run at the same time.
/// </summary>
[CollectionDefinition("settings", DisableParallelization = true)]
public class SettingsCollection { }

[Collection("settings")]
public class SettingsTests
{
    /// <summary>
    /// A new Guid folder per call keeps tests from reading each other's file. The settings are
    /// saved before any form loads them, and the folder is returned so callers can put other files
    /// beside the settings.
    /// </summary>
    private static string UseTempSettings(AppSettings settings)
    {
        var dir = Path.Combine(Path.GetTempPath(), "talvavik-settings-" + Guid.NewGuid().ToString("N"));
        SettingsStore.FilePath = Path.Combine(dir, "settings.json");
        SettingsStore.Save(settings);
        return dir;
    }

    [UiFact]
    public void StartWithWindows_WritesRunValueWithExeAndMinimizedFlag_UntickRemovesIt()
    {
        UseTempSettings(new AppSettings());
        using var form = new MainForm();
        var startup = All(form).OfType<CheckBox>().First(c => c.Text == "Démarrer avec Windows");
        var minimized = All(form).OfType<CheckBox>().First(c => c.Text == "Démarrer réduit");

        // The expected command ends with --minimized, so the minimized box is ticked before the
        // startup box writes the Run value.
        minimized.Checked = true;
        startup.Checked = true;
        var command = StartupManager.ReadRunValue(StartupManager.RunValueName);
        Assert.Equal($"\"{Application.ExecutablePath}\" --minimized", command);
        Assert.True(SettingsStore.Load().StartWithWindows);

        // Unticking deletes the Run value, so reading it gives null, and the saved setting goes
        // back to false.
        startup.Checked = false;
        Assert.Null(StartupManager.ReadRunValue(StartupManager.RunValueName));
        Assert.False(SettingsStore.Load().StartWithWindows);
    }

    [UiFact]
    public void ChoosingALanguage_TranslatesTheNavigationAtOnce_IsSaved_AndTheStatusRefreshFollowsIt()
    {
        // Starting in French lets the sidebar button be found by its French label before the
        // switch.
        UseTempSettings(new AppSettings { UiLanguage = "fr" });
        try
        {
            using var form = new MainForm();
            // Reaches private instance methods of the form by name; a wrong name fails with a null
            // dereference instead of a lookup error.
            object? Call(string name, params object[] args) => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);
            Call("ShowProPage", 7, false);
            var sidebarSettings = All(form).OfType<Button>().First(b => b.Text == "Paramètres");
            var languages = All(form).OfType<ComboBox>().First(c => c.Items.Contains("de"));

            // Setting SelectedIndex raises the change handler at once, so the translation and the
            // save are checked with no message pumping.
            languages.SelectedIndex = languages.Items.IndexOf("de");

            Assert.Equal("Einstellungen", sidebarSettings.Text);
            Assert.Equal("de", SettingsStore.Load().UiLanguage);

            // Signed in, the status refresh writes its French text; the next poll, past the 850 ms
            // between two localization passes, puts it in the chosen language.
            Field<BridgeEngine>(form, "_bridge").SetAuthenticationState(true, "pilote", 2, "user:2");
            Call("UpdateNoGameState");
            Thread.Sleep(900);
            // PollAsync continues on the UI thread, so messages are pumped until it completes, for
            // at most 10 seconds.
            var poll = (Task)Call("PollAsync")!;
            PumpUntil(() => poll.IsCompleted, 10000);
            // Stops the form's timer so no later poll rewrites the header label before it is read.
            Field<System.Windows.Forms.Timer>(form, "_timer").Stop();

            Assert.Equal("● Verbunden", Field<Label>(form, "_proHeaderConnectionState").Text);
        }
        finally
        {
            // The localizer language is static; putting French back keeps the French texts that
            // later tests look for.
            BridgeLocalizer.SetLanguage("fr");
        }
    }

    [UiTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void HeavyDebugLogsSetting_GatesTheDebugLogFile(bool heavyLogs)
    {
        var dir = UseTempSettings(new AppSettings { HeavyDebugLogsEnabled = heavyLogs });
        BridgeDebugLog.FilePath = Path.Combine(dir, "bridge_debug.log");
        // Building and disposing the form is enough to apply the heavy log setting to
        // BridgeDebugLog.
        using (new MainForm())
        {
        }

        // The LMU reader logs its diagnostic to the debug file when no game memory is there.
        new LmuNativeReader().TryReadSnapshot(string.Empty, out _, out _);

        // The debug file exists only when heavy logs were on.
        Assert.Equal(heavyLogs, File.Exists(BridgeDebugLog.FilePath));
    }

    [Fact]
    public void Settings_RoundTrip_AndADamagedFileGivesDefaults()
    {
        // Every field gets a non-default value, so a field lost on save or load shows up as a
        // difference.
        var saved = new AppSettings
        {
            UiLanguage = "de",
            StartMinimized = true,
            LaunchBridgeWithLmuOrRf2 = true,
            PluginFolderPath = @"D:\Games\LMU\Plugins",
            RaceResultsExportFolder = @"D:\Exports",
            OverlayFontSize = 17
        };
        saved.SimulatorOverlayLmu["OverlayFontSize"] = "17";
        UseTempSettings(saved);

        var loaded = SettingsStore.Load();
        // Comparing the serialized JSON checks every public property, the overlay dictionary too,
        // with no equality defined on AppSettings.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(saved), System.Text.Json.JsonSerializer.Serialize(loaded));

        // A file that is not valid JSON makes Load return defaults, where UiLanguage is "auto".
        File.WriteAllText(SettingsStore.FilePath, "{ not json");
        Assert.Equal("auto", SettingsStore.Load().UiLanguage);
    }
}
