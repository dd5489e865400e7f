internal static class TestStart
{
    // The tests run in one process like the program, with the program's own process-wide start settings.
    // Mono's WinForms sync context posts every awaited continuation to the one thread that first made it;
    // xunit runs tests on several threads, so that thread is a message loop of its own that always runs.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        ApplicationConfiguration.Initialize();
        using var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true }.Start();
        ready.Wait();
    }
}
