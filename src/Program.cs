using System;
using System.IO;
using System.Linq;
using IxdeRix.Bridge;
using IxdeRix.App;

// Lille ekstra konsol-entry til HHD-portoprettelse og -sletning; resultatet
// skrives til createport.log i programmappen.
namespace IxdeRix;

internal static class Program
{
    // Standard for en Windows-batchapp (og til WinForms). [STAThread] er påkrævet
    // hos WinForms, som MainForm bruger.
    [STAThread]
    private static int Main(string[] args)
    {
        // Port creation needs the subcommand plus two integer port numbers; anything shorter or
        // non-numeric falls through to the normal window start.
        if (args.Length >= 3 && args[0] == "--create-port"
            && int.TryParse(args[1], out int rx) && int.TryParse(args[2], out int tx))
        {
            string hjaelpLog = Path.Combine(AppContext.BaseDirectory, "createport.log");
            try
            {
                // Licensing runs before any port is created; a failure here lands in the catch and
                // yields exit code 1.
                HhdPortManager.EnsureLicensed();
                HhdPortManager.CreatePair(rx, tx);
                // Logging is best effort: a failed write must not turn a created pair into exit
                // code 1.
                try { File.WriteAllText(hjaelpLog, $"OK {rx}/{tx}"); } catch { }
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged, overwriting the previous result
                // in the same file.
                try { File.WriteAllText(hjaelpLog, "FEJL: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                return 1;
            }
        }

        // --delete-ports: fjerner alle vores bro-porte i én aktivering.
        if (args.Length >= 1 && args[0] == "--delete-ports")
        {
            string dellog = Path.Combine(AppContext.BaseDirectory, "createport.log");
            try
            {
                HhdPortManager.EnsureLicensed();
                // The returned count is written to the log so the caller can read how many bridges
                // were removed.
                int slettet = HhdPortManager.DeleteAllBridges();
                try { File.WriteAllText(dellog, $"DELETED {slettet}"); } catch { }
                return 0;
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(dellog, "FEJL: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                return 1;
            }
        }

        // Almindelig programstart. --tray starter direkte i systemstatusfeltet.
        bool startIStatusfelt = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
        // Must run before any form is created so application-wide settings apply to MainForm.
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new MainForm(startIStatusfelt));
        return 0;
    }
}
