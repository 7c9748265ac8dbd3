using System.Runtime.CompilerServices;

namespace IxdeRix.Tests;

internal static class TestSetup
{
    /// <summary>Settings, logs and the stand-in's port list go to a temp dir, never the real one.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("scaletranslate-").FullName);
}
