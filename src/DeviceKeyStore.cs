/*
 * Returns this device's WireGuard public key and creates a private key the first time it is
 * called. It needs wg.exe under Program Files. It runs "wg genkey" to get a base64 private key,
 * stores the raw bytes encrypted with current-user DPAPI, and on each call decrypts them and pipes
 * them to "wg pubkey" to derive the public key. The secret buffer is zeroed after the public key
 * is derived, or when the first write fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoVik;

/// <summary>
/// Uses the official local WireGuard tools as the cryptography primitive. No enrollment or network access occurs here;
/// only the public key is returned, and the private key remains behind Windows DPAPI in user scope.
/// </summary>
public static class DeviceKeyStore
{
    public static async Task<string> PublicKey()
    {
        var wg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wg.exe");
        if (!File.Exists(wg)) throw new InvalidOperationException("Install the official WireGuard application before enrolling this device.");
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALNOVIK");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "device-key.dpapi");
        byte[] secret;
        if (File.Exists(path))
        {
            var cipher = await File.ReadAllBytesAsync(path);
            secret = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
        }
        else
        {
            // genkey prints base64 followed by a newline, so the output is trimmed before
            // decoding; output that is not base64 throws FormatException.
            secret = Convert.FromBase64String((await Run(wg, "genkey", null)).Trim());
            try
            {
                var cipher = ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser);
                // CreateNew fails if the file already exists, for example because another call
                // created it after the Exists check, instead of overwriting a stored key; the
                // catch then zeroes the secret and rethrows.
                await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await file.WriteAsync(cipher);
            }
            catch
            {
                CryptographicOperations.ZeroMemory(secret);
                throw;
            }
        }
        try
        {
            // WireGuard private keys are 32 bytes, so this rejects both a damaged stored key and
            // unexpected genkey output.
            if (secret.Length != 32) throw new InvalidOperationException("The saved device key is invalid.");
            // The key is passed on standard input rather than as an argument.
            return (await Run(wg, "pubkey", Convert.ToBase64String(secret))).Trim();
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>
    /// Runs the executable with a single argument, optionally writes one line to its input, and
    /// enforces a 10-second limit that covers reading the output and waiting for exit.
    /// </summary>
    private static async Task<string> Run(string exe, string argument, string? input)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("WireGuard could not start.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            // Both output streams are read at the same time before input is written and the exit
            // is awaited, so a full pipe cannot stall the child process.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            if (input != null) await process.StandardInput.WriteLineAsync(input);
            // Closing input marks end of data even when nothing was written.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            // Standard error is read only to drain it; its text is discarded.
            await error;
            if (process.ExitCode != 0) throw new InvalidOperationException("WireGuard key generation failed.");
            return await output;
        }
        catch { if (!process.HasExited) process.Kill(entireProcessTree: true); throw; }
    }

    /// <summary>
    /// Must match between Protect and Unprotect, or the stored key can no longer be read.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CALNOVIK-device-key-v1");
}
