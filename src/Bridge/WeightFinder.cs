using System.IO.Ports;
using IxdeRix.Serial;

namespace IxdeRix.Bridge;

/// <summary>
/// Finder ud af: <b>hvilken COM-port er selve vægten på</b>.
///
/// Hver fysisk COM-port Windows rapporterer proeves i tur og orden; virtuelle porte fra
/// <see cref="HhdPortManager"/> springes over. Den gemte port proeves foerst. En port regnes
/// kun som vaegten, naar den svarer paa en identitetsforespoergsel.
/// </summary>
public static class WeightFinder
{
    /// <summary>
    /// Result of a successful scan: the port name, the exact settings that got an answer, and the
    /// identity the scale reported.
    /// </summary>
    public sealed record Fund(string PortName, SerialPortSettings Settings, IdentityConfig Identity);

    /// <summary>
    /// Returns null when no port answers. Cancellation through ct is rethrown, but every per-port
    /// failure is swallowed.
    /// </summary>
    public static async Task<Fund?> ScanAsync(BridgeConfig.Retning retning,
        SerialPortSettings? gemt, CancellationToken ct, Action<string>? status = null)
    {
        var virtuelle = HhdPortManager.VirtualPortNames();

        // De fysiske COM-porte Windows kender til. Ingen aabning – rene portnavne.
        var coms = SerialPort.GetPortNames()
            .Where(p => p.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            .Where(p => !virtuelle.Contains(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(NaturalKey)
            .ToList();

        // Den gemte port proeves foerst.
        var foretrukken = gemt?.PortName;
        // Remove is case-sensitive, so a saved name that differs only in case is not moved to the
        // front; it is still probed in its sorted position, with the saved settings.
        if (!string.IsNullOrEmpty(foretrukken) && coms.Remove(foretrukken))
            coms.Insert(0, foretrukken);

        foreach (var com in coms)
        {
            // Checked per port so that cancelling stops the scan between probes.
            ct.ThrowIfCancellationRequested();
            status?.Invoke($"Soeger efter vaegt paa {com} ...");

            // Paa den gemte port bruges den gemte opsaetning, ellers vaegtens standard.
            var s = !string.IsNullOrEmpty(foretrukken) &&
                    com.Equals(foretrukken, StringComparison.OrdinalIgnoreCase) && gemt is not null
                ? gemt.Clone()
                : StandardForVaegt(retning, com);

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each port gets at most 4 seconds, so ten silent ports cost about 40 seconds
                // before null is returned.
                cts.CancelAfter(4_000);

                // Alternativ opsaetning proeves kun, naar vaegten taler SBI.
                var proevSbi = retning == BridgeConfig.Retning.SbiTilSics;
                // Only an identity reply counts as a find. An open port that stays silent or
                // answers garbage is skipped.
                var id = await IdentityProbe.ReadAsync(s, proevSbi, false, cts.Token);

                if (id is not null)
                    return new Fund(com, s, id);
            }
            catch { } // ugyldig/optaget/ingen svar – naeste
        }

        // A cancel during the last probe is swallowed above, so it is rethrown here.
        ct.ThrowIfCancellationRequested();
        // Also reached when there are no COM ports at all, or when every port is virtual.
        return null;
    }

    /// <summary>Vaegtsiden: SBI 9600/8/O/1, SICS 9600/8/N/1.</summary>
    private static SerialPortSettings StandardForVaegt(BridgeConfig.Retning retning, string com) =>
        new()
        {
            PortName = com,
            BaudRate = 9600,
            DataBits = 8,
            Parity = retning == BridgeConfig.Retning.SbiTilSics ? Parity.Odd : Parity.None,
            StopBits = StopBits.One,
            Handshake = Handshake.None,
        };

    /// <summary>Saa COM2 kommer foer COM10.</summary>
    private static string NaturalKey(string com)
    {
        // All digits in the name are joined, so "COM2" gives "0002" and "COM10" gives "0010".
        // Names without digits sort by their raw text.
        var tal = new string(com.Where(char.IsDigit).ToArray());
        return int.TryParse(tal, out var n) ? n.ToString("D4") : com;
    }
}
