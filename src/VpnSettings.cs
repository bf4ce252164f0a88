/*
 * Checks a JSON VPN assignment against a fixed gateway endpoint, the server key and this device's
 * public key, then turns the accepted address and a 32-byte device private key into
 * WireGuard-style configuration text.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CalnoVik;
public sealed record VpnSettings(string Address, string PublicKey)
{
    public const string Endpoint = "203.0.113.10:51820";
    public const string ServerKey = "6vOneNliTmtAzA2ua+SdGlYwEgcnDfKTpdLVLYXEGFc=";
    public static VpnSettings Parse(JsonElement data, string localPublicKey)
    {
        var address = data.GetProperty("address").GetString() ?? "";
        if (!Regex.IsMatch(address, @"\A10\.66\.66\.(?:[3-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-4])/32\z"))
            throw new InvalidOperationException("Invalid assigned VPN address.");
        if (data.GetProperty("endpoint").GetString() != Endpoint ||
            data.GetProperty("server_public_key").GetString() != ServerKey ||
            data.GetProperty("public_key").GetString() != localPublicKey)
            throw new InvalidOperationException("VPN settings did not match the expected gateway and device.");
        var expires = data.GetProperty("expires_at").GetInt64();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Expiry must be strictly future and at most 180 seconds ahead; with now 1000, only 1001
        // through 1180 pass.
        if (expires <= now || expires > now + 180)
            throw new InvalidOperationException("VPN settings have expired.");
        return new VpnSettings(address, localPublicKey);
    }
    public string Configuration(byte[] key)
    {
        if (key.Length != 32) throw new InvalidOperationException("Invalid device key.");
        // AllowedIPs send all IPv4 and IPv6 traffic through the peer.
        return $"[Interface]\nPrivateKey = {Convert.ToBase64String(key)}\nAddress = {Address}\nDNS = 1.1.1.1, 1.0.0.1\n\n[Peer]\nPublicKey = {ServerKey}\nEndpoint = {Endpoint}\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n";
    }
}
