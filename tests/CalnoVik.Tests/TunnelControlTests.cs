/*
 * Checks that TunnelControl.Request rejects an unknown action name with ArgumentException.
 */
namespace CalnoVik.Tests;

public class TunnelControlTests
{
    [Fact]
    public async Task RequestRefusesAnUnknownAction()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => TunnelControl.Request("restart"));
    }
}
