namespace TalvaVik.Utils;

/// <summary>
/// The heavy debug log file (%LOCALAPPDATA%\TalvaVik\bridge_debug.log). Nothing is written unless
/// the "heavy debug logs" setting is on; MainForm sets Enabled wherever it applies that setting.
/// </summary>
internal static class BridgeDebugLog
{
    private static readonly object Gate = new();

    public static bool Enabled { get; set; }

    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik", "bridge_debug.log");

    public static void Write(string message)
    {
        if (!Enabled) return;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }

    public static void WriteException(string tag, Exception ex) => Write($"{tag} {ex.GetType().Name}: {ex.Message}");
}
