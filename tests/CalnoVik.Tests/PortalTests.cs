/*
 * StandInPortal runs Portal.dll from the test output folder under dotnet. It reads the process's
 * standard output to learn the loopback URL it bound to, then sets CALNOVIK_PORTAL. PortalClient
 * reads that variable when it is constructed, so every client created afterwards in the process
 * talks to this portal. PortalTests shares one portal across its tests through IClassFixture.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace CalnoVik.Tests;

/// <summary>Starts the stand-in portal from stubs/Portal on a free loopback port and points PortalClient at it.</summary>
public sealed class StandInPortal : IDisposable
{
    private readonly Process process;

    public StandInPortal()
    {
        ProcessStartInfo start = new("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Port 0 lets the operating system pick a free port, which is why the actual URL has to be
        // read from the log.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Portal.dll"), "--urls", "http://127.0.0.1:0" })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        TaskCompletionSource<string> listening = new();
        process.OutputDataReceived += (_, e) =>
        {
            // Null data marks the end of the output stream, meaning the process ended before it
            // reported a listening address.
            if (e.Data is null) listening.TrySetException(new InvalidOperationException("The stand-in portal exited."));
            else if (e.Data.Contains("Now listening on: ")) listening.TrySetResult(e.Data[(e.Data.IndexOf("http"))..].Trim());
        };
        process.BeginOutputReadLine();
        // This blocks the fixture constructor for up to 60 seconds until the listening line
        // arrives or the exception above is set.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The stand-in portal did not start.");
        // The trailing slash matters: without it, relative actions such as "login" would replace
        // the last path segment instead of being appended under /api/.
        Environment.SetEnvironmentVariable("CALNOVIK_PORTAL", listening.Task.Result + "/api/");
    }

    public void Dispose()
    {
        // The whole process tree is killed so that no child process keeps the port.
        process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}

public class PortalTests : IClassFixture<StandInPortal>
{
    // The elevated side of connect: sign in, fetch settings for this device's key, build its configuration.
    [Fact]
    public async Task SignedInClientGetsSettingsThatParse()
    {
        using PortalClient api = new();
        var login = await api.Call("login", new { email = "user@example.com", password = "secret" });
        // The token goes on as a Bearer header only after login, so the settings call that follows
        // is authorised.
        api.SetToken(login.GetProperty("token").GetString()!);
        string publicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        VpnSettings settings = VpnSettings.Parse(await api.Call("settings", new { publicKey }), publicKey);

        Assert.Matches(@"\A10\.66\.66\.\d+/32\z", settings.Address);
        Assert.Contains("\nAddress = " + settings.Address + "\n", settings.Configuration(new byte[32]));
    }

    [Fact]
    public async Task UnknownTokenIsRefused()
    {
        using PortalClient api = new();
        // This token was never issued, so the portal answers outside 2xx, and Call turns that into
        // InvalidOperationException.
        api.SetToken("not-issued");
        string publicKey = Convert.ToBase64String(new byte[32]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call("settings", new { publicKey }));
    }
}
