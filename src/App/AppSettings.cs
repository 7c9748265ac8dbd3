/*
 * Stores user settings as indented JSON, with enums written as names, in a fixed folder under the
 * roaming application-data folder, and manages a login autostart entry in the registry. Load falls
 * back to default values when the file is missing, cannot be parsed or holds null, and Save
 * creates the folder and overwrites the whole file. AutoStart keeps one value under the current
 * user's Run key that starts the executable with a --tray argument. Every method here swallows its
 * exceptions, so callers never see a failure.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxdeRix.Bridge;
using IxdeRix.Serial;

namespace IxdeRix.App;

/// <summary>Brugerindstillinger – gemmes som JSON i %APPDATA%\Zentech\ScaleTranslate.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions JsonOpt = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Built fresh on each access; FileLog also puts its logs folder under this directory.
    /// </summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorrotro", "ScaleTranslate");

    public static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// Property initializers act as defaults: a property missing from the JSON keeps its value from
    /// here.
    /// </summary>
    public SerialPortSettings WeightPort { get; set; } = new();
    public SerialPortSettings ClientPort { get; set; } = new();
    public IdentityConfig Identity { get; set; } = new();
    public BridgeConfig.Retning Retning { get; set; } = BridgeConfig.Retning.SicsTilSbi;
    public bool StartMinimized { get; set; } = false;
    public bool AutoStartBridge { get; set; } = true;
    public bool AutoConnect { get; set; } = true;

    /// <summary>Start ved Windows-login (Run-noegle i HKCU).</summary>
    public bool RunAtWindowsStartup { get; set; } = false;

    public static AppSettings Load()
    {
        try
        {
            // The existence check keeps a first run from going through the exception path.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOpt) ?? new AppSettings();
        }
        catch { /* korrupt fil -> standardvaerdier */ }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // A no-op when the folder already exists, but needed before the very first save.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpt));
        }
        catch { }
    }
}

/// <summary>Start af programmet ved login – via HKCU\...\Run (ingen administratorrettigheder).</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Navn = "DorrotroScaleTranslate";

    public static bool IsEnabled()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key or a value that is not a string both count as disabled; the path
            // stored in the value is not compared with the running executable.
            return k?.GetValue(Navn) is string;
        }
        catch { return false; }
    }

    public static void Set(bool enabled)
    {
        try
        {
            // OpenSubKey returns null when the key is absent, and CreateSubKey then creates it.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                          ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (k is null) return;

            if (enabled)
            {
                // If the process path is null or empty, nothing is written and enabling has no
                // effect; quoting keeps paths with spaces intact.
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                    k.SetValue(Navn, $"\"{exe}\" --tray");
            }
            else if (k.GetValue(Navn) is not null)
            {
                k.DeleteValue(Navn, throwOnMissingValue: false);
            }
        }
        catch { }
    }
}
