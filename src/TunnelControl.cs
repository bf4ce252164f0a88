/*
 * Connects and disconnects a WireGuard tunnel service by relaunching the same executable with
 * elevation. Request runs unelevated: for connect it writes a handoff file holding a timestamp and
 * the sign-in token, encrypted with DPAPI for the current user. It then starts the executable with
 * "runas" and "--connect" or "--disconnect", and deletes the file whatever the outcome. Elevated
 * runs in that child and returns numeric codes. It takes a global mutex, consumes the handoff,
 * fetches settings through the portal client and writes the configuration into an
 * administrators-only folder. It then installs that configuration through Run. Status reports the
 * service state.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;

namespace CalnoVik;

public static class TunnelControl
{
    /// <summary>
    /// Extra DPAPI entropy; Elevated must pass the same bytes to decrypt what Request wrote.
    /// </summary>
    private static readonly byte[] HandoffEntropy = System.Text.Encoding.UTF8.GetBytes("CALNOVIK-connect-v1");
    public const string Name = "CALNOVIK";
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALNOVIK");

    public static string Status()
    {
        using ServiceController service = new("WireGuardTunnel$" + Name);
        // Running only means the service process is up; any failure to query it, such as the
        // service not being installed, is reported as not running.
        try { return service.Status == ServiceControllerStatus.Running ? "Tunnel service running — internet protection not yet verified"
            : "Tunnel service: " + service.Status; }
        catch { return "Tunnel service not running"; }
    }

    public static async Task Request(string action, string? token = null)
    {
        // Checked before anything touches disk, so no other value can reach the elevated command
        // line.
        if (action is not ("connect" or "disconnect")) throw new ArgumentException("Invalid action");
        Directory.CreateDirectory(Folder);
        string handoff = Path.Combine(Folder, "connect-request.dpapi");
        if (action == "connect")
        {
            // Plaintext is "<unix seconds>\n<token>"; a null token leaves the second line empty,
            // and Elevated rejects a timestamp more than 120 seconds from its own clock.
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "\n" + token);
            try { await File.WriteAllBytesAsync(handoff, ProtectedData.Protect(plain, HandoffEntropy, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        try
        {
            // Verb "runas" with shell execute raises the elevation prompt; a declined prompt
            // surfaces to the caller as an exception.
            ProcessStartInfo start = new(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            start.ArgumentList.Add("--" + action);
            using Process process = Process.Start(start) ?? throw new InvalidOperationException("Administrator approval was not granted.");
            await process.WaitForExitAsync();
            // A nonzero code is one of Elevated's own codes or the exit code WireGuard returned.
            if (process.ExitCode != 0) throw new InvalidOperationException("Tunnel operation failed (code " + process.ExitCode + "). Confirm WireGuard is installed, your device is ready, and no other WireGuard tunnel is active.");
        }
        finally { if (File.Exists(handoff)) File.Delete(handoff); }
    }

    public static async Task<int> Elevated(string action)
    {
        WindowsPrincipal principal = new(WindowsIdentity.GetCurrent());
        // Codes 10 to 16 mark specific refusals, 20 means any exception and 21 means a WireGuard
        // run that did not finish; the parent only ever sees the number.
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) return 10;
        string wireguardFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");
        string wireguard = Path.Combine(wireguardFolder, "wireguard.exe");
        if (!File.Exists(wireguard)) return 11;
        using Mutex operation = new(false, @"Global\CALNOVIK-tunnel-operation");
        // WaitOne(0) does not wait, so a second concurrent operation gets 12 at once; the try that
        // releases the mutex starts only after it is held.
        if (!operation.WaitOne(0)) return 12;
        try
        {
            if (action == "disconnect")
            {
                int code = await Run(wireguard, "/uninstalltunnelservice", Name);
                if (code == 0)
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CALNOVIK Preview");
                    // The configuration is removed only after the service uninstall succeeds, and
                    // not when the folder is a link or junction.
                    if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0)
                    {
                        string config = Path.Combine(folder, "CALNOVIK.conf");
                        if (File.Exists(config)) File.Delete(config);
                    }
                }
                return code;
            }
            if (action != "connect") return 13;
            foreach (ServiceController service in ServiceController.GetServices())
            {
                using (service)
                {
                    // Any WireGuard tunnel service that is not stopped, this app's own included,
                    // blocks a connect with 14.
                    if (service.ServiceName.StartsWith("WireGuardTunnel$", StringComparison.OrdinalIgnoreCase)
                        && service.Status != ServiceControllerStatus.Stopped) return 14;
                }
            }
            string request = Path.Combine(Folder, "connect-request.dpapi");
            byte[] encrypted = await File.ReadAllBytesAsync(request);
            // The handoff is deleted before decryption, so it can be used at most once even if
            // later steps fail.
            File.Delete(request);
            byte[] plain = ProtectedData.Unprotect(encrypted, HandoffEntropy, DataProtectionScope.CurrentUser);
            string[] handoff;
            try { handoff = System.Text.Encoding.UTF8.GetString(plain).Split('\n'); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            // Exactly two lines are required, so a token containing a newline fails; a stamp of
            // 1000 against a clock of 1121 differs by 121 and returns 15.
            if (handoff.Length != 2 || !long.TryParse(handoff[0], out long handoffTime)
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - handoffTime) > 120) return 15;
            using PortalClient api = new();
            api.SetToken(handoff[1]);
            string publicKey = await DeviceKeyStore.PublicKey();
            VpnSettings settings = VpnSettings.Parse(await api.Call("settings", new { publicKey }), publicKey);
            byte[] encryptedKey = await File.ReadAllBytesAsync(Path.Combine(Folder, "device-key.dpapi"));
            // The device key uses its own entropy and is zeroed in the finally below once the
            // configuration is written.
            byte[] key = ProtectedData.Unprotect(encryptedKey, System.Text.Encoding.UTF8.GetBytes("CALNOVIK-device-key-v1"), DataProtectionScope.CurrentUser);
            try
            {
                string protectedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CALNOVIK Preview");
                DirectoryInfo info = new(protectedFolder);
                // An existing folder that is a reparse point returns 16, so the permissions below
                // are never applied through a link.
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) return 16;
                Directory.CreateDirectory(protectedFolder);
                DirectorySecurity security = new();
                // Drops inherited rules; Administrators own the folder, and only they and SYSTEM
                // get full control, which children inherit.
                security.SetAccessRuleProtection(true, false);
                SecurityIdentifier administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
                security.SetOwner(administrators);
                foreach (SecurityIdentifier sid in new[] { administrators, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
                    security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit |
                        InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                info.SetAccessControl(security);
                string config = Path.Combine(protectedFolder, "CALNOVIK.conf");
                if (File.Exists(config)) File.Delete(config);
                // CreateNew fails if a file reappears between the delete and this open; the catch
                // then returns 20.
                await using (FileStream file = new(config, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] configuration = System.Text.Encoding.UTF8.GetBytes(settings.Configuration(key));
                    try { await file.WriteAsync(configuration); }
                    finally { CryptographicOperations.ZeroMemory(configuration); }
                }
                int code = await Run(wireguard, "/installtunnelservice", config);
                // A failed install deletes the file so the configuration holding the key is not
                // left behind.
                if (code != 0) File.Delete(config);
                return code;
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        catch { return 20; }
        finally { operation.ReleaseMutex(); }
    }

    private static async Task<int> Run(string exe, params string[] args)
    {
        ProcessStartInfo start = new(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process p = Process.Start(start)!;
        // Both streams are read concurrently with the wait, so a full output pipe cannot stall the
        // child.
        Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(45));
        try
        {
            await p.WaitForExitAsync(timeout.Token);
            await Task.WhenAll(output, error);
            return p.ExitCode;
        }
        catch
        {
            if (!p.HasExited) p.Kill();
            return 21;
        }
    }
}
