// Stand-in for the CalnoVik portal, which can't be had here: a small in-memory API for the two
// calls the app makes, sign-in and VPN settings. No accounts, no persistence.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var tokens = new ConcurrentDictionary<string, bool>();
var addresses = new Dictionary<string, int>();

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/login", (Login login) =>
{
    if (string.IsNullOrEmpty(login.Email) || string.IsNullOrEmpty(login.Password)) return Results.Unauthorized();
    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    tokens[token] = true;
    return Results.Ok(new { token });
});

app.MapPost("/api/settings", (HttpRequest request, Enrol enrol) =>
{
    string header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !tokens.ContainsKey(header["Bearer ".Length..])) return Results.Unauthorized();
    var key = new byte[32];
    if (enrol.PublicKey is null || !Convert.TryFromBase64String(enrol.PublicKey, key, out int length) || length != 32)
        return Results.BadRequest();
    int host;
    // Hosts are handed out from .3 upward, one per public key; .254 is the last.
    lock (addresses)
    {
        if (!addresses.TryGetValue(enrol.PublicKey, out host))
        {
            if (addresses.Count >= 252) return Results.StatusCode(503);
            addresses[enrol.PublicKey] = host = addresses.Count + 3;
        }
    }
    return Results.Ok(new Dictionary<string, object>
    {
        ["address"] = $"10.66.66.{host}/32",
        ["endpoint"] = "203.0.113.10:51820",
        ["server_public_key"] = "6vOneNliTmtAzA2ua+SdGlYwEgcnDfKTpdLVLYXEGFc=",
        ["public_key"] = enrol.PublicKey,
        ["expires_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120,
    });
});

app.Run();

record Login(string? Email, string? Password);
record Enrol(string? PublicKey);
