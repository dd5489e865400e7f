using Xunit.Abstractions;
using Xunit.Sdk;

internal static class TestStart
{
    private static readonly Lazy<SynchronizationContext> UiThread = new(StartUiThread);

    /// <summary>The UI thread: the one thread that runs the forms' awaited continuations.</summary>
    internal static SynchronizationContext Ui => UiThread.Value;

    // The tests run in one process like the program, with the program's own process-wide start settings.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => ApplicationConfiguration.Initialize();

    // Mono's WinForms sync context posts every awaited continuation to the one thread that first made it,
    // so that thread is a message loop of its own that always runs. Started at the first test with forms,
    // not while xunit discovers the tests.
    private static SynchronizationContext StartUiThread()
    {
        using var ready = new ManualResetEventSlim();
        SynchronizationContext? ui = null;
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(ui = new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true }.Start();
        ready.Wait();
        return ui!;
    }
}

/// <summary>
/// A test with forms: it runs on the UI thread, test class constructor and Dispose included, as the program
/// runs its forms on one thread. Forms made on an xunit thread would have their continuations run on another
/// thread, at the same time, which Mono's WinForms does not survive.
/// </summary>
[XunitTestCaseDiscoverer("UiFactDiscoverer", "TalvaVik.Tests")]
public sealed class UiFactAttribute : FactAttribute { }

[XunitTestCaseDiscoverer("UiTheoryDiscoverer", "TalvaVik.Tests")]
public sealed class UiTheoryAttribute : TheoryAttribute { }

public sealed class UiFactDiscoverer : FactDiscoverer
{
    public UiFactDiscoverer(IMessageSink sink) : base(sink) { }

    protected override IXunitTestCase CreateTestCase(ITestFrameworkDiscoveryOptions options, ITestMethod method, IAttributeInfo attribute)
        => new UiTestCase(DiagnosticMessageSink, options.MethodDisplayOrDefault(), options.MethodDisplayOptionsOrDefault(), method);
}

public sealed class UiTheoryDiscoverer : TheoryDiscoverer
{
    public UiTheoryDiscoverer(IMessageSink sink) : base(sink) { }

    protected override IEnumerable<IXunitTestCase> CreateTestCasesForDataRow(ITestFrameworkDiscoveryOptions options, ITestMethod method, IAttributeInfo attribute, object[] row)
        => new[] { new UiTestCase(DiagnosticMessageSink, options.MethodDisplayOrDefault(), options.MethodDisplayOptionsOrDefault(), method, row) };
}

public sealed class UiTestCase : XunitTestCase
{
    [Obsolete("For deserialization only")]
    public UiTestCase() { }

    public UiTestCase(IMessageSink sink, TestMethodDisplay display, TestMethodDisplayOptions options, ITestMethod method, object[]? arguments = null)
        : base(sink, display, options, method, arguments) { }

    public override Task<RunSummary> RunAsync(IMessageSink sink, IMessageBus bus, object[] args, ExceptionAggregator aggregator, CancellationTokenSource cancellation)
    {
        var done = new TaskCompletionSource<RunSummary>();
        TestStart.Ui.Post(async _ =>
        {
            try { done.SetResult(await base.RunAsync(sink, bus, args, aggregator, cancellation)); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }
}
