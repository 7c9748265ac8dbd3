using hhdvspkit;
using IxdeRix.Bridge;

namespace IxdeRix.Tests;

/// <summary>Jobs 11 and 12 through the hhdvspkit stand-in; one class, so its port list is not shared.</summary>
public class PortManagerTests
{
    [Fact]
    public void CreatePair_lists_the_pair_and_DeleteAllBridges_removes_every_port()
    {
        HhdPortManager.DeleteAllBridges();
        Assert.Equal(new VirtualPair("COM20", "COM21"), HhdPortManager.CreatePair(20, 21));
        Assert.Throws<InvalidOperationException>(() => HhdPortManager.CreatePair(21, 22));

        Assert.Equal(new[] { new VirtualPair("COM20", "COM21") }, HhdPortManager.ListPairs());
        Assert.Equal("COM21", HhdPortManager.ClientEndFor("com20"));
        Assert.Equal("COM20", HhdPortManager.ClientEndFor("COM21"));
        Assert.Null(HhdPortManager.ClientEndFor("COM22"));
        Assert.Equal(new HashSet<string> { "COM20", "COM21" }, HhdPortManager.VirtualPortNames());

        // A port that points at another without being pointed back is no pair.
        new SerialPortLibraryClass().createBridgePort(30, null).bridgePort = 20;
        Assert.Single(HhdPortManager.ListPairs());

        Assert.Equal(3, HhdPortManager.DeleteAllBridges());
        Assert.Empty(HhdPortManager.ListPairs());
        Assert.Equal(0, HhdPortManager.DeleteAllBridges());
    }
}
