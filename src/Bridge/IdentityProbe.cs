/*
 * Opens a temporary serial channel and asks the connected scale for its model, serial number and
 * software version, using either Mettler SICS I-commands or Sartorius SBI commands. ReadAsync
 * tries the preferred protocol first and, when allowed, the other one on the same open channel;
 * each attempt clears the channel before sending. An attempt yields null when none of its
 * identifying fields came back.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IxdeRix.Protocol;
using IxdeRix.Serial;

namespace IxdeRix.Bridge;

/// <summary>
/// Spoerger den tilsluttede vaegt om dens egen identitet (model, serienummer og
/// software), til visning og til at udfylde identitets-oversaettelsen.
/// </summary>
public static class IdentityProbe
{
    /// <summary>
    /// Tries SICS first and falls back to SBI.
    /// </summary>
    public static async Task<IdentityConfig?> ReadAsync(SerialPortSettings settings, CancellationToken ct)
        => await ReadAsync(settings, preferSbi: false, bothProtocols: true, ct);

    /// <summary>
    /// Aflaeser identiteten. Den foretrukne protokol proeves foerst; giver den intet
    /// svar, og er bothProtocols sat, proeves den anden bagefter.
    /// </summary>
    public static async Task<IdentityConfig?> ReadAsync(SerialPortSettings settings, bool preferSbi, bool bothProtocols, CancellationToken ct)
    {
        // The channel lives only for this call and is disposed on return, including when an open
        // or query throws.
        using var ch = new SerialChannel(settings);
        await ch.OpenAsync(ct);

        if (preferSbi)
        {
            var sbi = await TrySbiAsync(ch, ct);
            if (sbi != null) return sbi;
            // With bothProtocols false, a silent preferred protocol gives null without trying the
            // other.
            return bothProtocols ? await TrySicsAsync(ch, ct) : null;
        }

        var mt = await TrySicsAsync(ch, ct);
        if (mt != null) return mt;
        return bothProtocols ? await TrySbiAsync(ch, ct) : null;
    }

    private static async Task<IdentityConfig?> TrySicsAsync(SerialChannel ch, CancellationToken ct)
    {
        // The four queries run one after another, each waiting up to 1.2 seconds, so a silent
        // scale costs about 4.8 seconds before SBI is tried.
        var model = await SicsField(ch, "I2", ct);    // Model
        var navn  = await SicsField(ch, "I11", ct);   // Weighing device name
        var snr   = await SicsField(ch, "I4", ct);    // Serial number
        var sw    = await SicsField(ch, "I3", ct);    // Software version

        // A software version alone does not count as an answer; a model, device name or serial
        // must be non-blank.
        if ((model + navn + snr).Trim().Length == 0) return null;

        // Manufacturer is fixed by the protocol that answered, and Model falls back to the I11
        // device name when I2 gave nothing.
        return new IdentityConfig
        {
            Manufacturer    = "Mettler-Toledo",
            Model           = !string.IsNullOrEmpty(model) ? model : navn,
            Serial          = snr,
            SoftwareVersion = sw,
        };
    }

    private static async Task<IdentityConfig?> TrySbiAsync(SerialChannel ch, CancellationToken ct)
    {
        // Clearing first keeps earlier traffic, such as replies to the SICS queries, out of the
        // snapshot read below.
        ch.Clear();
        ch.Send(SbiCodec.CmdModel);
        // No reply detection here: each command just gets 450 ms and all answers are read
        // together, so this attempt always takes about 1.35 seconds.
        await Task.Delay(450, ct);
        ch.Send(SbiCodec.CmdSerial);
        await Task.Delay(450, ct);
        ch.Send(SbiCodec.CmdVersion);
        await Task.Delay(450, ct);

        var tekst = ch.SnapshotText();
        var model = ""; var snr = ""; var sw = "";

        foreach (var lin in tekst.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Svarene ser saadan ud:  "Model   BSA124SCE1"  eller  "Ver.     4.32.16"
            var m = Regex.Match(lin.Trim(), @"^([A-Za-z][A-Za-z.\-]{1,})\s+(\S.*)$");
            if (!m.Success) continue;
            // Keys are matched by lowercase prefix and only the first value per field is kept;
            // "SerNo.  12345" gives key "serno." and sets the serial.
            var noegle = m.Groups[1].Value.ToLowerInvariant();
            var vaerdi = m.Groups[2].Value.Trim();
            if (noegle.StartsWith("mod") && model == "") model = vaerdi;
            else if ((noegle.StartsWith("ser") || noegle.StartsWith("sn")) && snr == "") snr = vaerdi;
            else if (noegle.StartsWith("ver") && sw == "") sw = vaerdi;
        }
        // A version alone is not enough; a model or serial is required.
        if ((model + snr).Trim().Length == 0) return null;

        return new IdentityConfig
        {
            Manufacturer    = "Sartorius",
            Model           = model,
            Serial          = snr,
            SoftwareVersion = sw,
        };
    }

    private static async Task<string> SicsField(SerialChannel ch, string cmd, CancellationToken ct)
    {
        ch.Clear();
        ch.SendLine(cmd);
        // Waits until the text holds the command name, whitespace, a letter and a line ending, or
        // until the 1.2-second timeout.
        var tekst = await ch.WaitForTextAsync(ErEtSvar, timeoutMs: 1200, ct);
        foreach (var lin in tekst.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            // "I2 A \"CP224\""  ->  "CP224"
            var dele = lin.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // Splitting into at most three parts keeps spaces inside the value; lines for another
            // command, or with a status other than A, are skipped.
            if (dele.Length < 3 || dele[0] != cmd || dele[1] != "A") continue;
            var v = dele[2].Trim();
            int q1 = v.IndexOf('"'), q2 = v.LastIndexOf('"');
            // Returns the text between the first and last quote, or the value as is when it has no
            // quote pair.
            return q1 >= 0 && q2 > q1 ? v.Substring(q1 + 1, q2 - q1 - 1).Trim() : v;
        }
        // Returns an empty string rather than null, so TrySicsAsync can concatenate the fields
        // directly.
        return "";

        // Local predicate over cmd; "I4 A" followed by a line feed counts as complete, and a reply
        // to a longer command such as "I41" does not match, because whitespace must follow the
        // name.
        bool ErEtSvar(string t) =>
            Regex.IsMatch(t, cmd + @"\s+[A-Za-z].*?(\r\n|\n)");
    }
}
