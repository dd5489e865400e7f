using TalvaVik.Bridge;

namespace TalvaVik;

internal static class Program
{
    [STAThread]
    internal static void Main(string[] args)
    {
        // Updater mode: the same exe applies a downloaded package and never opens the window.
        if (UpdateBootstrapper.TryHandleCommandLine(args))
            return;
        if (StartupManager.TryRunGameWatchdog(args))
            return;
        // Held while this Bridge runs: the game watchdog starts a Bridge only when none holds it.
        using var bridgeLock = StartupManager.LockBridgeRunning();

        var tokenIndex = Array.FindIndex(args, a => string.Equals(a, "--update-token", StringComparison.OrdinalIgnoreCase));
        if (tokenIndex >= 0 && tokenIndex + 1 < args.Length)
            UpdateBootstrapper.ConfirmStartup(args[tokenIndex + 1]);

        ApplicationConfiguration.Initialize();

        var splash = new StartupSplashForm();
        splash.Show();
        Application.DoEvents();

        var form = new MainForm(args.Contains("--minimized", StringComparer.OrdinalIgnoreCase));
        form.StartupStatusChanged += splash.SetStatus;
        form.StartupUiReady += (_, _) => splash.CloseSafe();
        Application.Run(form);
    }
}
