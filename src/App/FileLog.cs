/*
 * Appends one timestamped line per call to a file named after the local date in the logs folder,
 * so each day gets a new file; the lock serializes writes and failures are discarded.
 */
using System.IO;

namespace IxdeRix.App;

/// <summary>Daglig tekst-log i samme mappe som indstillingerne.</summary>
public static class FileLog
{
    private static readonly object Gate = new();

    public static void Write(string s)
    {
        try
        {
            var mappe = Path.Combine(AppSettings.Dir, "logs");
            Directory.CreateDirectory(mappe);
            var fil = Path.Combine(mappe, $"{DateTime.Now:yyyy-MM-dd}.log");
            lock (Gate)
                File.AppendAllText(fil, $"{DateTime.Now:HH:mm:ss.fff}  {s}\r\n");
        }
        catch { }
    }
}
