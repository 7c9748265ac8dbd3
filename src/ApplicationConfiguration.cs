namespace IxdeRix;

/// <summary>
/// What the WinForms generator writes on .NET 6 and later; net48 has no generator, so it is here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
