using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using hhdvspkit;
using IxdeRix.Licensing;

namespace IxdeRix.Bridge;

/// <summary>Et virtuelt port-par: en ende til softwaren, en til broen.</summary>
public sealed record VirtualPair(string BridgeEnd, string ClientEnd);

/// <summary>
/// Opretter og vedligeholder virtuelle port-par via HhdVirtualSerialPortKit's COM-objekt.
/// </summary>
public static class HhdPortManager
{
    /// <summary>
    /// true hvis HhdVirtualSerialPortKit's COM-objekt kan oprettes.
    /// </summary>
    public static bool IsInstalled
    {
        get
        {
            try
            {
                // Creating and releasing one instance is the whole test; any exception, whatever
                // its cause, reports false.
                Marshal.ReleaseComObject(new SerialPortLibraryClass());
                return true;     // COM-objektet kan i det mindste oprettes
            }
            catch
            {
                return false;    // hverken UserMode-DLL eller COM-server til stede
            }
        }
    }

    /// <summary>
    /// Giver kitets COM-objekt licens-noeglen, hvis den findes.
    /// Uden noegle goeres intet.
    /// </summary>
    public static void EnsureLicensed()
    {
        try
        {
            var noegle = VsptLicense.Bytes;
            // With no key bytes the kit is left as is; errors while installing are swallowed.
            if (noegle is null || noegle.Length == 0) return;
            var com = new SerialPortLibraryClass();
            try { com.installLicenseInMemory(noegle); }
            finally { Marshal.ReleaseComObject(com); }
        }
        catch
        {
        }
    }

    public static bool IsAdmin()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>Par af virtuelle porte der allerede ligger inde (UserPort-typen).</summary>
    public static List<VirtualPair> ListPairs()
    {
        var com = new SerialPortLibraryClass();
        var par = new List<VirtualPair>();
        // getPorts can return null when there are no ports; that yields an empty list.
        var ports = (object[]?)com.getPorts(SerialPortType.SPT_UserPort);
        if (ports is null) return par;

        // Koblingen fremgaar af bridgePort-feltet paa hver lokale port:
        // port A har bridgePort = B og omvendt. Adskillelsen i "bridge" og "klient" er
        // kun navn - i parret er de ligeverdige.
        var naboTil = new Dictionary<uint, uint>();
        foreach (var o in ports)
            if (o is IBridgePortDevice d && d.isLocal) naboTil[d.port] = d.bridgePort;

        var brugt = new HashSet<uint>();
        // Sorting by port number makes the lower number the bridge end, e.g. COM20/COM21 gives
        // bridge COM20, client COM21.
        foreach (var (a, b) in naboTil.OrderBy(k => k.Key))
        {
            if (brugt.Contains(a) || brugt.Contains(b)) continue;   // allerede skrevet
            // Only mutual links count: A must point to B and B back to A, otherwise the port is
            // skipped.
            if (!naboTil.TryGetValue(b, out var c) || c != a) continue; // ikke et ordentligt par
            brugt.Add(a); brugt.Add(b);
            par.Add(new VirtualPair($"COM{a}", $"COM{b}"));
        }
        return par;
    }

    /// <summary>
    /// Giver den anden ende af det virtuelle par, som den givne port hoerer til,
    /// eller null hvis porten ikke er en del af et par.
    /// </summary>
    public static string? ClientEndFor(string bridgeEnd)
    {
        if (string.IsNullOrEmpty(bridgeEnd)) return null;
        try
        {
            foreach (var p in ListPairs())
            {
                // Either end of a pair may be given; the other end is returned.
                if (string.Equals(p.BridgeEnd, bridgeEnd, StringComparison.OrdinalIgnoreCase)) return p.ClientEnd;
                if (string.Equals(p.ClientEnd, bridgeEnd, StringComparison.OrdinalIgnoreCase)) return p.BridgeEnd;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Alle COM-navne der er virtuelle porte (begge ender), uanset om de er i brug.</summary>
    public static HashSet<string> VirtualPortNames()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try { foreach (var p in ListPairs()) { set.Add(p.BridgeEnd); set.Add(p.ClientEnd); } }
        catch { }
        return set;
    }

    /// <summary>Opret et par (admin-rettigheder kraeves).</summary>
    public static VirtualPair CreatePair(int a, int b)
    {
        var com = new SerialPortLibraryClass();
        var pA = com.createBridgePort(a, null);   // IBridgePortDevice = BridgePort
        // Each end is linked to the other so ListPairs recognises them as a mutual pair.
        pA.bridgePort = (uint)b;
        var pB = com.createBridgePort(b, null);
        pB.bridgePort = (uint)a;
        return new VirtualPair($"COM{a}", $"COM{b}");
    }

    /// <summary>Slet alle lokale virtuelle porte - bruges til at rydde op efter sig selv.</summary>
    public static int DeleteAllBridges()
    {
        var com = new SerialPortLibraryClass();
        var liste = new List<IBridgePortDevice>();
        var ports = (object[]?)com.getPorts(SerialPortType.SPT_UserPort);
        if (ports is not null)
            foreach (var o in ports)
                if (o is IBridgePortDevice d && d.isLocal) liste.Add(d);

        int slettet = 0;
        // Devices are collected first and deleted afterwards, so the count returned is only those
        // deletes that did not throw.
        foreach (var d in liste)
        {
            try { d.deleteDevice(); slettet++; }
            catch { /* maaske lukket allerede */ }
        }
        return slettet;
    }

    /// <summary>Find to ledige COM-numre til et nyt par.</summary>
    public static (int A, int B) FindFreeNumbers()
    {
        var iBrug = new HashSet<int>();
        foreach (var n in SerialPort.GetPortNames())
        {
            // Only the digits of each name are kept, e.g. "COM12" gives 12.
            var cifre = new string(n.Where(char.IsDigit).ToArray());
            if (int.TryParse(cifre, out var x)) iBrug.Add(x);
        }
        // Searching starts at COM20; b is the next free number above a, not necessarily a+1.
        int a = 20;
        while (iBrug.Contains(a)) a++;
        int b = a + 1;
        while (iBrug.Contains(b)) b++;
        return (a, b);
    }
}
