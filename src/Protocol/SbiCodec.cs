using System.Globalization;
using System.Text.RegularExpressions;
using IxdeRix.Serial;

namespace IxdeRix.Protocol;

/// <summary>
/// Kodning/dekodning af SBI-protokollen.
/// </summary>
public static class SbiCodec
{
    public enum Command
    {
        Ingen,
        Print,  // ESC "P"     – vejeresultat
        Model,  // ESC "x1_"   – modeltype
        Serial, // ESC "x2_"   – serienummer
        Version,// ESC "x3_"   – softwareversion
        Zero,   // ESC "f3_"   – nulstil
        Tare    // ESC "f4_"   – tara
    }

    public static readonly byte[] CmdPrint    = { 27, (byte)'P' };
    public static readonly byte[] CmdModel    = { 27, (byte)'x', (byte)'1', (byte)'_' };
    public static readonly byte[] CmdSerial   = { 27, (byte)'x', (byte)'2', (byte)'_' };
    public static readonly byte[] CmdVersion  = { 27, (byte)'x', (byte)'3', (byte)'_' };
    public static readonly byte[] CmdZero     = { 27, (byte)'f', (byte)'3', (byte)'_' };
    public static readonly byte[] CmdTare     = { 27, (byte)'f', (byte)'4', (byte)'_' };

    /// <summary>Find hvilken kendt kommando der forekommer i et bufferudsnit.</summary>
    public static Command MatchCommand(byte[] bytes)
    {
        // The longer x/f commands are checked before Print; ESC P alone would never match them,
        // and the first hit wins when several occur.
        if (Contains(bytes, CmdModel))   return Command.Model;
        if (Contains(bytes, CmdSerial))  return Command.Serial;
        if (Contains(bytes, CmdVersion)) return Command.Version;
        if (Contains(bytes, CmdZero))    return Command.Zero;
        if (Contains(bytes, CmdTare))    return Command.Tare;
        if (Contains(bytes, CmdPrint))   return Command.Print;
        return Command.Ingen;
    }

    /// <summary>
    /// A plain forward scan; an empty needle matches at index 0.
    /// </summary>
    private static bool Contains(byte[] hay, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= hay.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
                if (hay[i + j] != needle[j]) { match = false; break; }
            if (match) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Vægt-output: "  0.298 g\r\n" eller " +   0.298 g\r\n" osv.
    /// <summary>
    /// Find i et vægt-output den linje, der faktisk indeholder vægten – spring
    /// "Err", "Stat", "High", "Low", "Cal" og tomme linjer over.
    /// </summary>
    public static string? FindWeightLine(string text)
    {
        // A bare CR is not a separator here, so "a\rb" stays one line.
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Status words are matched as whole words, so a unit such as "kg" is not caught by
            // "Low".
            if (Regex.IsMatch(line, @"\b(Err|Stat|High|Low|Cal)\b", RegexOptions.IgnoreCase))
                continue;
            // Skal ende med et decimaltal (evt. med enhed) eller et heltal med enhed.
            var m = Regex.IsMatch(line, @"[-+]?\s*\d+[.,]\d+\s*[a-zA-Z%]{0,3}\s*$")
                 || Regex.IsMatch(line, @"[-+]?\s*\d+\s*[a-zA-Z%]{1,3}\s*$");
            if (m) return line;
        }
        return null;
    }

    /// <summary>Parse en linje til værdi + enhed + stabilitet.</summary>
    public static WeightReading? ParseLine(string linje)
    {
        // Et valgfrit fortegn, mellemrum, tal, valgfri decimal, enhed.
        var m = Regex.Match(linje, @"([-+]?)\s*(\d+[.,]?\d*)\s*([a-zA-Z%]*)");
        if (!m.Success) return null;

        // A comma decimal separator is turned into a point so invariant parsing accepts "0,298".
        var tal = (m.Groups[1].Value + m.Groups[2].Value).Replace(",", ".");
        if (!decimal.TryParse(
                tal, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            return null;

        string unit = m.Groups[3].Value;
        // Always reports Stable true; StabilityTracker decides real stability afterwards.
        return new WeightReading(val, unit, true, linje);
    }

    /// <summary>Formatér en vægt som SBI-vægtlinje.</summary>
    public static string FormatWeightLine(WeightReading r)
    {
        var sign = r.Value < 0 ? "-" : "+";
        // Keeps at least two and at most six decimals, for example 0.298 becomes "0.298" and 5
        // becomes "5.00".
        var num  = Math.Abs(r.Value).ToString("0.00####",
                                              CultureInfo.InvariantCulture);
        var unit = string.IsNullOrEmpty(r.Unit) ? "g" : r.Unit;
        // The number is right-aligned in 8 characters, giving "-    0.298 g" for -0.298.
        return $"{sign} {num,8} {unit}\r\n";
    }
}

/// <summary>
/// Simpelt stabilitets-mærking: vi siger "stabil" hvis værdien ikke har ændret
/// sig i StabilMs millisekunder.
/// </summary>
public sealed class StabilityTracker
{
    public int StabilMs { get; init; } = 700;

    private decimal? _sidsteVaerdi;
    private long    _sidsteAendringTick;
    private string   _sidsteEnhed = "";

    public WeightReading Apply(WeightReading r)
    {
        long now = Environment.TickCount64;
        // An empty unit reuses the last one seen; a non-empty unit also replaces the stored one.
        var unit = string.IsNullOrEmpty(r.Unit) ? _sidsteEnhed : (_sidsteEnhed = r.Unit);

        // Any change restarts the timer and reports unstable, so the first reading is always
        // unstable.
        if (_sidsteVaerdi != r.Value)
        {
            _sidsteVaerdi       = r.Value;
            _sidsteAendringTick = now;
            return new WeightReading(r.Value, unit, false, r.Raw);
        }

        // Stable only after the same value has repeated for at least StabilMs, 700 ms by default.
        bool stabil = (now - _sidsteAendringTick) >= StabilMs;
        return new WeightReading(r.Value, unit, stabil, r.Raw);
    }
}
