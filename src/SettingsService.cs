global using SettingsService = TalvaVik.Bridge.SettingsStore;
using System.Text.Json;

namespace TalvaVik.Bridge;

/// <summary>
/// Reads and writes the AppSettings as settings.json under %LOCALAPPDATA%\TalvaVik, next to the
/// other state files. SettingsService is the same class under the name most callers use.
/// </summary>
internal static class SettingsStore
{
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik", "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a first start or a damaged file still
    /// opens the Bridge.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception)
        {
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            TalvaVik.Utils.BridgeDebugLog.WriteException("SETTINGS_SAVE", ex);
        }
    }
}
