using System.Text.RegularExpressions;
using IxdeRix.Bridge;
using IxdeRix.Protocol;
using IxdeRix.Serial;

namespace IxdeRix.Tests;

/// <summary>Jobs 3 to 7: the bridge as MainForm creates it, between two virtual serial lines.</summary>
public class BridgeTests
{
    private static readonly IdentityConfig Identity = new()
    {
        Manufacturer = "Sartorius", Model = "BSA124", Serial = "0012345", SoftwareVersion = "4.32",
    };

    private static BridgeEngine NewEngine(BridgeConfig.Retning direction, VirtualLine scale, VirtualLine client) =>
        new(new BridgeConfig { Direction = direction, WeightPort = scale.Port, ClientPort = client.Port, Identity = Identity });

    /// <summary>Sends from the client side and waits until what came back matches.</summary>
    private static async Task<string> Ask(VirtualLine client, string send, string expect)
    {
        client.Sim.Clear();
        client.Sim.SendText(send);
        var reply = await client.Sim.WaitForTextAsync(t => Regex.IsMatch(t, expect), 15000, CancellationToken.None);
        Assert.Matches(expect, reply);
        return reply;
    }

    [Fact]
    public async Task SbiTilSics_serves_a_Mettler_client_from_a_Sartorius_scale()
    {
        using var scale = await VirtualLine.OpenAsync();
        using var client = await VirtualLine.OpenAsync();
        var weight = "+    1.234 g\r\n";
        using var fake = new FakeDevice(scale.Sim, (_, cmd) => cmd == "\u001bP" ? weight : null);
        using var engine = NewEngine(BridgeConfig.Retning.SbiTilSics, scale, client);
        WeightReading? first = null;
        engine.WeightUpdated += r => first ??= r;
        await engine.StartAsync();

        // The scale is polled with ESC P; before any weight, SI would get S I.
        await VirtualLine.Until(() => first is { Value: 1.234m, Stable: false }, "no weight from the scale");
        await Ask(client, "SI\r\n", @"S [SD]      1\.234 g\r\n");
        await Ask(client, "S\r\n", "S S      1.234 g\r\n");
        await Ask(client, "I4\r\n", "I4 A \"0012345\"\r\n");
        Assert.Equal(SicsCodec.FormatCommandList(), await Ask(client, "I0\r\n", "I0 A 2 \"I14\"\r\n"));
        await Ask(client, "I14 3\r\n", "I14 A 3 1 \"0012345\"\r\n");
        await Ask(client, "Z\r\n", "Z A\r\n");
        await Ask(client, "T\r\n", "T S          0 g\r\n");
        // SBI has no clear-tare command, so TAC is answered as not executable.
        await Ask(client, "TAC\r\n", "TAC I\r\n");
        await VirtualLine.Until(() => fake.Received.Contains("\u001bf3_") && fake.Received.Contains("\u001bf4_"), "zero and tare not forwarded");
        await Ask(client, "XYZ\r\n", "ES\r\n");

        // SIR streams the latest weight until SI.
        await Ask(client, "SIR\r\n", @"(S [SD]      1\.234 g\r\n){3}");
        await Ask(client, "SI\r\n", "");
        await Task.Delay(300);
        client.Sim.Clear();
        await Task.Delay(700);
        Assert.Equal("", client.Sim.SnapshotText());

        // A new weight is pushed unasked once the scale settles.
        weight = "+    2.500 g\r\n";
        await VirtualLine.Until(() => client.Sim.SnapshotText().Contains("S S      2.500 g\r\n"), "settled weight not pushed");
    }

    [Fact]
    public async Task SicsTilSbi_serves_a_Sartorius_client_from_a_Mettler_scale()
    {
        using var scale = await VirtualLine.OpenAsync();
        using var client = await VirtualLine.OpenAsync();
        using var fake = new FakeDevice(scale.Sim, (d, cmd) =>
        {
            if (cmd == "SIR") d.Stream = "S S      0.298 g\r\n";
            return null;
        });
        using var engine = NewEngine(BridgeConfig.Retning.SicsTilSbi, scale, client);
        WeightReading? last = null;
        engine.WeightUpdated += r => last = r;
        await engine.StartAsync();

        // The scale is asked to stream; a print request is answered once a weight has come.
        await VirtualLine.Until(() => last is { Value: 0.298m, Unit: "g", Stable: true }, "no weight from the scale");
        Assert.StartsWith("SIR\r\n", fake.Received);

        await Ask(client, "\u001bP", Regex.Escape(SbiCodec.FormatWeightLine(new WeightReading(0.298m, "g", true, ""))));
        await Ask(client, "\u001bx1_", "Model   BSA124\r\n");
        await Ask(client, "\u001bx2_", "SerNo.  0012345\r\n");
        client.Sim.SendText("\u001bf4_");
        await VirtualLine.Until(() => fake.Received.Contains("T\r\n"), "tare not forwarded");
    }

    [Fact]
    public async Task Medlyt_passes_bytes_unchanged_both_ways_and_logs_text_and_hex()
    {
        using var scale = await VirtualLine.OpenAsync();
        using var client = await VirtualLine.OpenAsync();
        using var engine = NewEngine(BridgeConfig.Retning.Medlyt, scale, client);
        var log = new List<string>();
        engine.Log += s => { lock (log) log.Add(s); };
        await engine.StartAsync();

        client.Sim.Send(new byte[] { 0x1B, (byte)'P', 0x00, 0xFF });
        await VirtualLine.Until(() => scale.Sim.Snapshot().Length >= 4, "client bytes not passed");
        Assert.Equal(new byte[] { 0x1B, (byte)'P', 0x00, 0xFF }, scale.Sim.Snapshot());

        scale.Sim.SendText("+    1.0 g\r\n");
        await VirtualLine.Until(() => client.Sim.SnapshotText() == "+    1.0 g\r\n", "scale bytes not passed");

        await VirtualLine.Until(() => { lock (log) return log.Contains("Klient -> Vaegt [4]  .P..   |  1B 50 00 FF"); }, "client bytes not logged");
        lock (log) Assert.Contains(log, l => l.StartsWith("Vaegt -> Klient [12]  +    1.0 g..   |  2B 20 20 20 20 31 2E 30 20 67 0D 0A"));
    }

    [Fact]
    public async Task Stop_closes_both_ports_and_Sladder_logs_raw_traffic_only_when_on()
    {
        using var scale = await VirtualLine.OpenAsync();
        using var client = await VirtualLine.OpenAsync();
        using var fake = new FakeDevice(scale.Sim, (_, cmd) => cmd == "\u001bP" ? "+    1.0 g\r\n" : null);
        using var engine = NewEngine(BridgeConfig.Retning.SbiTilSics, scale, client);
        var running = new List<bool>();
        var log = new List<string>();
        engine.RunningChanged += r => { lock (running) running.Add(r); };
        engine.Log += s => { lock (log) log.Add(s); };

        await engine.StartAsync();
        await Ask(client, "I4\r\n", "I4 A");
        engine.Stop();
        Assert.False(engine.Running);
        Assert.Equal(new[] { true, false }, running);
        lock (log) Assert.DoesNotContain(log, l => l.StartsWith("["));

        // The ports were let go: the same lines open again, now with raw traffic logged.
        engine.Sladder = true;
        await engine.StartAsync();
        await Ask(client, "I4\r\n", "I4 A");
        await VirtualLine.Until(() => { lock (log) return log.Contains("[Calibry->bro] I4"); }, "raw line not logged");
        lock (log) Assert.Contains("[bro->Calibry] I4 A \"0012345\"<CR><LF>", log);
        engine.Stop();
        Assert.Equal(new[] { true, false, true, false }, running);
    }
}
