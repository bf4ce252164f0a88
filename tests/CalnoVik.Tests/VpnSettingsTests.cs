/*
 * Tests for VpnSettings.Parse and Configuration. Answer builds a JSON element shaped like the
 * portal's settings reply; its defaults pass validation, and each test overrides one field. The
 * tests check the address range and prefix, the gateway endpoint and server key, the echoed device
 * key, the expiry window, and the text of the generated configuration.
 */
using System.Text.Json;

namespace CalnoVik.Tests;

public class VpnSettingsTests
{
    /// <summary>
    /// The device key is the bytes 1 to 32 in base64, a valid 32-byte key that differs from
    /// VpnSettings.ServerKey.
    /// </summary>
    private static readonly string Device = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

    /// <summary>
    /// expires_at is computed from the current time when the element is built, so expiresIn is
    /// seconds from now.
    /// </summary>
    private static JsonElement Answer(string address = "10.66.66.3/32", string endpoint = VpnSettings.Endpoint,
        string server = VpnSettings.ServerKey, string? device = null, long expiresIn = 120) =>
        JsonSerializer.SerializeToElement(new Dictionary<string, object>
        {
            ["address"] = address, ["endpoint"] = endpoint, ["server_public_key"] = server,
            ["public_key"] = device ?? Device, ["expires_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn,
        });

    /// <summary>
    /// Hosts 3 and 254 with /32 pass, while host 2, host 255 and a /24 prefix are all rejected.
    /// </summary>
    [Theory]
    [InlineData("10.66.66.3/32", true)]
    [InlineData("10.66.66.254/32", true)]
    [InlineData("10.66.66.2/32", false)]
    [InlineData("10.66.66.255/32", false)]
    [InlineData("10.66.66.3/24", false)]
    public void AddressMustBeAHostInTheRange(string address, bool accepted)
    {
        if (accepted) Assert.Equal(address, VpnSettings.Parse(Answer(address), Device).Address);
        else Assert.Throws<InvalidOperationException>(() => VpnSettings.Parse(Answer(address), Device));
    }

    [Fact]
    public void GatewayAndDeviceMustMatch()
    {
        Assert.Throws<InvalidOperationException>(() => VpnSettings.Parse(Answer(endpoint: "203.0.113.11:51820"), Device));
        // This reply uses the device's own key as the server key, so its server key differs from
        // ServerKey.
        Assert.Throws<InvalidOperationException>(() => VpnSettings.Parse(Answer(server: Device), Device));
        // Here the echoed public_key differs from the key passed to Parse.
        Assert.Throws<InvalidOperationException>(() => VpnSettings.Parse(Answer(device: VpnSettings.ServerKey), Device));
    }

    /// <summary>
    /// An expiry 180 seconds ahead passes, but one at now or 190 seconds ahead fails, so the
    /// accepted limit lies above 180 and no higher than 190 seconds.
    /// </summary>
    [Theory]
    [InlineData(180, true)]
    [InlineData(0, false)]
    [InlineData(190, false)]
    public void ExpiryMustBeSoonAfterNow(long expiresIn, bool accepted)
    {
        if (accepted) VpnSettings.Parse(Answer(expiresIn: expiresIn), Device);
        else Assert.Throws<InvalidOperationException>(() => VpnSettings.Parse(Answer(expiresIn: expiresIn), Device));
    }

    [Fact]
    public void ConfigurationCarriesKeyAddressAndGateway()
    {
        // The constructor takes the address and device key directly, without going through Parse's
        // checks.
        VpnSettings settings = new("10.66.66.7/32", Device);
        byte[] key = Enumerable.Repeat((byte)9, 32).ToArray();
        string config = settings.Configuration(key);
        Assert.Contains("PrivateKey = " + Convert.ToBase64String(key) + "\n", config);
        Assert.Contains("Address = 10.66.66.7/32\n", config);
        Assert.Contains("PublicKey = " + VpnSettings.ServerKey + "\n", config);
        Assert.Contains("Endpoint = " + VpnSettings.Endpoint + "\n", config);
        // A 31-byte private key is refused instead of being written into the configuration.
        Assert.Throws<InvalidOperationException>(() => settings.Configuration(new byte[31]));
    }
}
