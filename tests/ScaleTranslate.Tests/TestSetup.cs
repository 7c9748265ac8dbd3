using System.Runtime.CompilerServices;

// The program's own waits (1.2 s an identity field) are fixed, and one was once missed in a CI run
// with every test running side by side on two cores; the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeRix.Tests;

internal static class TestSetup
{
    /// <summary>Settings, logs and the stand-in's port list go to a temp dir, never the real one.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("scaletranslate-").FullName);
}
