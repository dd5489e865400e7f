namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

internal static class TestStart
{
    // The tests run in one process like the program, with the program's own process-wide start settings.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => ApplicationConfiguration.Initialize();
}
