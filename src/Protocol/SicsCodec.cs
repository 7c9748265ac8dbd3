using System.Globalization;
using System.Text.RegularExpressions;
using IxdeRix.Serial;

namespace IxdeRix.Protocol;

/// <summary>
/// Kodning/dekodning af Mettler <b>SICS</b>-protokollen (Level 0 og Level 1).
///
/// Al ASCII. Linjeslutning er CRLF.
/// </summary>
public static class SicsCodec
{
    public enum Kind
    {
        SendStable,
        SendImmediate,
        SendRepeat,
        SendRepeatStable,
        Cancel,
        Zero,
        ZeroImmediate,
        Tare,
        TareImmediate,
        ClearTare,
        Identify,   // I1..I5
        Reset,      // @
        Unknown
    }

    public readonly record struct ParsedCommand(Kind Kind, int IdNumber, string Raw);

    /// <summary>Find den matchende SICS-kommando i en linje. Små/store bogstaver
    /// er ligegyldige.</summary>
    public static ParsedCommand Parse(string line)
    {
        var t = line.Trim();
        if (t.Length == 0) return new(Kind.Unknown, 0, line);
        // Only the first word counts; trailing arguments are kept in Raw only.
        var first = t.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
        // One or two digits after I, so "I14" parses with IdNumber 14 while "I140" is Unknown.
        var m = Regex.Match(first, @"^I(\d{1,2})$");
        if (m.Success) return new(Kind.Identify, int.Parse(m.Groups[1].Value), t);
        return first switch
        {
            "S"   => new(Kind.SendStable, 0, t),
            "SI"  => new(Kind.SendImmediate, 0, t),
            "SIR" => new(Kind.SendRepeat, 0, t),
            "SR"  => new(Kind.SendRepeatStable, 0, t),
            "@"   => new(Kind.Reset, 0, t),
            "Z"   => new(Kind.Zero, 0, t),
            "ZI"  => new(Kind.ZeroImmediate, 0, t),
            "T"   => new(Kind.Tare, 0, t),
            "TI"  => new(Kind.TareImmediate, 0, t),
            "TAC" => new(Kind.ClearTare, 0, t),
            _ => new(Kind.Unknown, 0, t)
        };
    }

    /// <summary>Formattér en værdi: højrejusteret til mindst 10
    /// tegn (tegnet fylder med), eller længere hvis nødvendigt.</summary>
    public static string FormatValue(decimal v)
    {
        var s = v.ToString(CultureInfo.InvariantCulture);
        // A leading minus counts toward the 10 characters; longer values are never cut.
        return s.Length < 10 ? s.PadLeft(10) : s;
    }

    /// <summary>Formattér en vejning. <paramref name="allowDynamic"/> angiver om
    /// mode <c>D</c> må sendes – hvis ikke, sendes altid <c>S</c>.</summary>
    public static string FormatWeight(WeightReading r, bool allowDynamic)
    {
        // Stable readings, or a caller that forbids dynamic mode, always get 'S'.
        char mode = (r.Stable || !allowDynamic) ? 'S' : 'D';
        var unit = string.IsNullOrEmpty(r.Unit) ? "g" : r.Unit;
        return $"S {mode} {FormatValue(r.Value)} {unit}\r\n";
    }

    /// <summary>Overload – SICS: <c>S +</c>.</summary>
    public static string Overload() => "S +\r\n";
    /// <summary>Underload – SICS: <c>S -</c>.</summary>
    public static string Underload() => "S -\r\n";
    /// <summary>Busy – SICS: <c>S I</c>.</summary>
    public static string Busy() => "S I\r\n";

    public static string FormatId(int n, string value)
        => $"I{n} A \"{value}\"\r\n";

    /// <summary>Den særlige <c>I14</c>-syntaks med et parameternummer.</summary>
    public static string FormatI14(int param, string value)
        => $"I14 A {param} 1 \"{value}\"\r\n";

    /// <summary>I0-svar med de kommandoer, der i denne bro er
    /// implementeret: I0-I5, S, SI, SIR, Z, ZI, @, SR, T, TAC, TI, I11 og I14.</summary>
    public static string FormatCommandList()
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < SupportedCommands.Length; i++)
        {
            var e = SupportedCommands[i];
            // Every line but the last is marked B, and the final line gets A to close the list.
            char mark = i == SupportedCommands.Length - 1 ? 'A' : 'B';
            sb.Append($"I0 {mark} {e.Level} \"{e.Key}\"\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Order here is the order of the I0 reply; the last entry receives the A mark.
    /// </summary>
    private static readonly (int Level, string Key)[] SupportedCommands =
    {
        (0,"I0"),(0,"I1"),(0,"I2"),(0,"I3"),(0,"I4"),(0,"I5"),(0,"S"),(0,"SI"),
        (0,"SIR"),(0,"Z"),(0,"ZI"),(0,"@"),(1,"SR"),(1,"T"),(1,"TAC"),(1,"TI"),
        (2,"I11"),(2,"I14")
    };

    public static string ZeroAck() => "Z A\r\n";
    public static string TareAck(decimal tara, string unit)
        => $"T S {FormatValue(tara)} {(string.IsNullOrEmpty(unit) ? "g" : unit)}\r\n";

    /// <summary>Syntaksfejl (ukendt kommando).</summary>
    public static string SyntaxError() => "ES\r\n";

    /// <summary>Parse en mode S/D-vejning tilbage.</summary>
    public static WeightReading? ParseWeight(string line)
    {
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "S S 0.298 g" eller "S D 0.298 g"
        if (parts.Length < 4 || parts[0] != "S") return null;
        if (parts[1] != "S" && parts[1] != "D") return null;
        if (!decimal.TryParse(parts[2], NumberStyles.Float,
                              CultureInfo.InvariantCulture, out var v)) return null;
        // Only the sign and digits of the third field are parsed, and the fourth field becomes the
        // unit.
        return new WeightReading(v, parts[3], Stable: parts[1] == "S", Raw: line.Trim());
    }
}
