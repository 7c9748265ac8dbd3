using IxdeRix.Bridge;

namespace IxdeRix.Tests;

/// <summary>Job 10: the identity read from a fake scale of each dialect, as SetupForm asks for it.</summary>
public class IdentityProbeTests
{
    private static string? Sics(FakeDevice _, string cmd) => cmd switch
    {
        "I2" => "I2 A \"XS205DU\"\r\n",
        "I11" => "I11 A \"XS205\"\r\n",
        "I4" => "I4 A \"B123456789\"\r\n",
        "I3" => "I3 A \"2.10\"\r\n",
        _ => null,
    };

    private static string? Sbi(FakeDevice _, string cmd) => cmd switch
    {
        "\u001bx1_" => "Model   BSA124SCE1\r\n",
        "\u001bx2_" => "SerNo.  0034567\r\n",
        "\u001bx3_" => "Ver.    4.32.16\r\n",
        _ => null,
    };

    [Fact]
    public async Task ReadAsync_reads_either_dialect_and_falls_back_to_the_other()
    {
        using var mettler = await VirtualLine.OpenAsync();
        using var sartorius = await VirtualLine.OpenAsync();
        using var silent = await VirtualLine.OpenAsync();
        using var fakeMettler = new FakeDevice(mettler.Sim, Sics);
        using var fakeSartorius = new FakeDevice(sartorius.Sim, Sbi);

        var mt = await IdentityProbe.ReadAsync(mettler.Port, CancellationToken.None);
        Assert.Equal(("Mettler-Toledo", "XS205DU", "B123456789", "2.10"), (mt!.Manufacturer, mt.Model, mt.Serial, mt.SoftwareVersion));

        var sb = await IdentityProbe.ReadAsync(sartorius.Port, preferSbi: true, bothProtocols: false, CancellationToken.None);
        Assert.Equal(("Sartorius", "BSA124SCE1", "0034567", "4.32.16"), (sb!.Manufacturer, sb.Model, sb.Serial, sb.SoftwareVersion));

        // SBI first finds nothing on the Mettler scale; the fallback asks in SICS.
        var fallback = await IdentityProbe.ReadAsync(mettler.Port, preferSbi: true, bothProtocols: true, CancellationToken.None);
        Assert.Equal("Mettler-Toledo", fallback!.Manufacturer);

        Assert.Null(await IdentityProbe.ReadAsync(silent.Port, preferSbi: true, bothProtocols: false, CancellationToken.None));
    }
}
