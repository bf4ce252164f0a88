using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalnoVik;

/// <summary>
/// Calls the portal's JSON API. Each action is a POST to &lt;base&gt;/&lt;action&gt;; CALNOVIK_PORTAL
/// replaces the base address, for example to point at the stand-in portal on this machine.
/// </summary>
public sealed class PortalClient : IDisposable
{
    private readonly HttpClient http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("CALNOVIK_PORTAL") ?? "https://vpn.soldedor.net/api/")
    };

    public void SetToken(string token) => http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

    public async Task<JsonElement> Call(string action, object payload)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync(action, payload);
        // Any answer outside 2xx fails the call; its body is not shown to the user.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("The portal refused the request (" + (int)response.StatusCode + ").");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public void Dispose() => http.Dispose();
}
