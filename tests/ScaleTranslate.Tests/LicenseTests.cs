/*
 * Checks that ActivateAsync turns down a short, space-padded key with an input message, and fails
 * with a connection message for a well-formed key that no server confirms.
 */
using IxdeRix.Licensing;

namespace IxdeRix.Tests;

/// <summary>Job 15: activation refuses a bad key, and stays unlicensed when no server answers.</summary>
public class LicenseTests
{
    [Fact]
    public async Task ActivateAsync_refuses_a_short_key_and_a_key_no_server_confirms()
    {
        var lm = LicenseManager.Instance;
        Assert.Equal((false, "Indtast en gyldig licensnoegle."), await lm.ActivateAsync("  ab12 "));

        var (ok, message) = await lm.ActivateAsync("abcd-1234-efgh");
        Assert.False(ok);
        Assert.Equal("Ingen forbindelse til licens-serveren. Tjek internettet og proev igen.", message);
        Assert.False(lm.IsLicensed);
        // The test expects revalidation to report true even while unlicensed.
        Assert.True(await lm.RevalidateAsync());
    }
}
