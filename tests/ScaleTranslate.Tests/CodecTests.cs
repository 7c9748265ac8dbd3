using IxdeRix.Protocol;
using IxdeRix.Serial;

namespace IxdeRix.Tests;

public class SicsCodecTests
{
    [Theory]
    [InlineData("S", SicsCodec.Kind.SendStable, 0)]
    [InlineData("si", SicsCodec.Kind.SendImmediate, 0)]
    [InlineData("SIR", SicsCodec.Kind.SendRepeat, 0)]
    [InlineData("SR 5 g", SicsCodec.Kind.SendRepeatStable, 0)]
    [InlineData("@", SicsCodec.Kind.Reset, 0)]
    [InlineData("ZI", SicsCodec.Kind.ZeroImmediate, 0)]
    [InlineData("TAC", SicsCodec.Kind.ClearTare, 0)]
    [InlineData("I4", SicsCodec.Kind.Identify, 4)]
    [InlineData(" i14 2 ", SicsCodec.Kind.Identify, 14)]
    [InlineData("I140", SicsCodec.Kind.Unknown, 0)]
    [InlineData("XYZ", SicsCodec.Kind.Unknown, 0)]
    [InlineData("   ", SicsCodec.Kind.Unknown, 0)]
    public void Parse_takes_the_first_word_and_one_or_two_digit_I_numbers(string line, SicsCodec.Kind kind, int id)
    {
        var cmd = SicsCodec.Parse(line);
        Assert.Equal(kind, cmd.Kind);
        Assert.Equal(id, cmd.IdNumber);
    }

    [Fact]
    public void FormatWeight_sends_D_only_for_an_unstable_reading_when_dynamic_is_allowed()
    {
        var unstable = new WeightReading(-1.5m, "", false, "");
        Assert.Equal("S D       -1.5 g\r\n", SicsCodec.FormatWeight(unstable, allowDynamic: true));
        Assert.Equal("S S       -1.5 g\r\n", SicsCodec.FormatWeight(unstable, allowDynamic: false));
        Assert.Equal("S S    123.456 kg\r\n", SicsCodec.FormatWeight(new WeightReading(123.456m, "kg", true, ""), allowDynamic: true));
    }

    [Fact]
    public void FormatCommandList_marks_every_line_B_and_closes_with_A()
    {
        var lines = SicsCodec.FormatCommandList().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("I0 B 0 \"I0\"", lines[0]);
        Assert.All(lines[..^1], l => Assert.StartsWith("I0 B ", l));
        Assert.Equal("I0 A 2 \"I14\"", lines[^1]);
        Assert.Contains("I0 B 1 \"TAC\"", lines);
    }

    [Theory]
    [InlineData("S S      0.298 g", 0.298, "g", true)]
    [InlineData("S D     -12.5 kg", -12.5, "kg", false)]
    public void ParseWeight_reads_mode_value_and_unit(string line, double value, string unit, bool stable)
    {
        var r = SicsCodec.ParseWeight(line)!;
        Assert.Equal((decimal)value, r.Value);
        Assert.Equal(unit, r.Unit);
        Assert.Equal(stable, r.Stable);
    }

    [Theory]
    [InlineData("S S 0.298")]
    [InlineData("S I")]
    [InlineData("S + 1 g")]
    [InlineData("T S 0.298 g")]
    [InlineData("S S abc g")]
    [InlineData("ES")]
    public void ParseWeight_rejects_lines_that_are_no_weight(string line) => Assert.Null(SicsCodec.ParseWeight(line));
}

public class SbiCodecTests
{
    private static byte[] B(string s) => System.Text.Encoding.ASCII.GetBytes(s);

    [Fact]
    public void MatchCommand_finds_the_longer_commands_before_print()
    {
        Assert.Equal(SbiCodec.Command.Print, SbiCodec.MatchCommand(B("\u001bP")));
        Assert.Equal(SbiCodec.Command.Model, SbiCodec.MatchCommand(B("\u001bP\u001bx1_")));
        Assert.Equal(SbiCodec.Command.Serial, SbiCodec.MatchCommand(B("xx\u001bx2_")));
        Assert.Equal(SbiCodec.Command.Version, SbiCodec.MatchCommand(B("\u001bx3_")));
        Assert.Equal(SbiCodec.Command.Zero, SbiCodec.MatchCommand(B("\u001bf3_\u001bf4_")));
        Assert.Equal(SbiCodec.Command.Tare, SbiCodec.MatchCommand(B("\u001bf4_")));
        Assert.Equal(SbiCodec.Command.Ingen, SbiCodec.MatchCommand(B("P x1_")));
    }

    [Fact]
    public void FindWeightLine_skips_status_and_empty_lines()
    {
        Assert.Equal("+    0.298 g", SbiCodec.FindWeightLine("Stat     \r\n\r\nErr 12\r\n+    0.298 g\r\n"));
        Assert.Equal("12 kg", SbiCodec.FindWeightLine("High\n12 kg\n"));
        Assert.Null(SbiCodec.FindWeightLine("Low 1.5 g\r\nCal\r\n"));
        Assert.Null(SbiCodec.FindWeightLine("Model   BSA124"));
    }

    [Fact]
    public void ParseLine_reads_sign_comma_decimal_and_unit()
    {
        var r = SbiCodec.ParseLine("-    0,298 g")!;
        Assert.Equal(-0.298m, r.Value);
        Assert.Equal("g", r.Unit);
        Assert.Null(SbiCodec.ParseLine("Stat"));
    }

    [Fact]
    public void FormatWeightLine_signs_and_pads_the_value()
    {
        Assert.Equal("-    0.298 g\r\n", SbiCodec.FormatWeightLine(new WeightReading(-0.298m, "g", true, "")));
        Assert.Equal("+     5.00 g\r\n", SbiCodec.FormatWeightLine(new WeightReading(5m, "", true, "")));
    }
}

public class StabilityTrackerTests
{
    [Fact]
    public void A_reading_is_stable_only_once_unchanged_for_StabilMs()
    {
        var t = new StabilityTracker { StabilMs = 150 };
        var r = new WeightReading(1.2m, "g", true, "");
        Assert.False(t.Apply(r).Stable);
        Assert.False(t.Apply(r).Stable);
        Thread.Sleep(200);
        var stable = t.Apply(r with { Unit = "" });
        Assert.True(stable.Stable);
        Assert.Equal("g", stable.Unit);
        Assert.False(t.Apply(r with { Value = 1.3m }).Stable);
    }
}
