using System.Diagnostics;
using Microsoft.Win32;
using TalvaVik.Bridge;
using TalvaVik.Bridge.DorsanexLmu;

namespace TalvaVik;

/// <summary>
/// Start with Windows and launch with the games, both through the current user's Run key
/// (HKCU\Software\Microsoft\Windows\CurrentVersion\Run), which Windows reads at sign-in.
/// "Launch with LMU / rFactor 2" is a second Run entry that starts this same exe as a small
/// watchdog (--game-watchdog): it starts the Bridge each time one of the games starts.
/// </summary>
internal static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string RunValueName = "TalvaVik";
    internal const string WatchdogValueName = "TalvaVikGameWatchdog";
    internal const string WatchdogArgument = "--game-watchdog";
    private static readonly string[] GameProcessNames = LmuBuildDetector.LmuProcessNames.Append(BridgeEngine.Rf2ProcessName).ToArray();

    public static void SetLaunchOnStartup(bool enabled, string exePath, bool minimized)
        => SetRunValue(RunValueName, enabled ? $"\"{exePath}\"" + (minimized ? " --minimized" : "") : null);

    public static bool IsGameWatchdogOnStartupEnabled() => ReadRunValue(WatchdogValueName) != null;

    /// <summary>
    /// Writes or removes the watchdog's Run entry. Turning it on also starts the watchdog now, so
    /// the choice works without signing out first; a watchdog stops by itself once its entry is
    /// gone.
    /// </summary>
    public static void SetGameWatchdogOnStartup(bool enabled, string exePath)
    {
        var wasEnabled = IsGameWatchdogOnStartupEnabled();
        SetRunValue(WatchdogValueName, enabled ? $"\"{exePath}\" {WatchdogArgument}" : null);
        if (enabled && !wasEnabled)
        {
            try { Process.Start(new ProcessStartInfo(exePath, WatchdogArgument) { UseShellExecute = false }); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Runs the watchdog when the command line asks for it and returns true; otherwise returns
    /// false at once.
    /// </summary>
    public static bool TryRunGameWatchdog(string[] args)
    {
        if (!args.Contains(WatchdogArgument, StringComparer.OrdinalIgnoreCase)) return false;
        var exePath = Application.ExecutablePath;
        // A game already running when the watchdog starts does not launch the Bridge; only a
        // game that starts afterwards does.
        var wasRunning = IsGameRunning();
        while (IsGameWatchdogOnStartupEnabled())
        {
            var running = IsGameRunning();
            if (running && !wasRunning && !IsBridgeRunning())
            {
                try { Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false }); }
                catch (Exception) { }
            }
            wasRunning = running;
            Thread.Sleep(3000);
        }
        return true;
    }

    internal static bool IsGameRunning()
    {
        foreach (var name in GameProcessNames)
        {
            var processes = Process.GetProcessesByName(name);
            foreach (var p in processes) p.Dispose();
            if (processes.Length > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Locks the file a running Bridge holds for its whole life (Program.Main); null when another
    /// process holds it. Under Mono every managed process is named mono-sgen and named mutexes are
    /// per process, but this lock (fcntl) is seen by other processes, as LockFile is on Windows.
    /// </summary>
    internal static FileStream? LockBridgeRunning()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvaVik", "bridge.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { file.Lock(0, 1); return file; }
        catch (IOException) { file.Dispose(); return null; }
    }

    internal static bool IsBridgeRunning()
    {
        using var file = LockBridgeRunning();
        return file == null;
    }

    internal static string? ReadRunValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(name) as string;
    }

    private static void SetRunValue(string name, string? command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (command != null) key.SetValue(name, command);
        else if (key.GetValue(name) != null) key.DeleteValue(name);
    }
}
