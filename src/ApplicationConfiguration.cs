/// <summary>
/// Call Initialize before the first form is created, since these process-wide settings cannot be
/// applied once a window exists.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // .NET Framework allows two connections per host by default; the portal clients run
        // side by side (uploads, polls, the realtime socket), as on newer runtimes with no cap.
        System.Net.ServicePointManager.DefaultConnectionLimit = int.MaxValue;
    }
}
