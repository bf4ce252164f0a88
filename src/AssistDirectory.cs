/*
 * Keeps a list of user-grouped computer entries in one file, serialized as JSON and encrypted with
 * DPAPI for the current Windows user plus fixed extra entropy. Load returns an empty list when the
 * file is absent, and otherwise decrypts and deserializes it. Save encrypts the whole list and
 * replaces the file through a temporary copy. Create only validates and builds an entry; callers
 * append it and call Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalnoVik;

/// <summary>
/// Client-local planning preview of computers grouped by the user. Entries grant no access to any computer; the document
/// is protected with Windows DPAPI in user scope and is readable only by the same Windows account.
/// </summary>
public sealed class AssistDirectory
{
    private readonly string path;

    public AssistDirectory(string? path = null) => this.path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALNOVIK", "assist-directory.dpapi");

    public List<AssistComputer> Load()
    {
        if (!File.Exists(path)) return [];
        var cipher = File.ReadAllBytes(path);
        // Unprotect throws when the file is corrupt or was written by another account; the caller
        // has to handle that.
        var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
        // A JSON literal null deserializes to null, which is turned into an exception rather than
        // returned; the decrypted bytes are zeroed either way.
        try { return JsonSerializer.Deserialize<List<AssistComputer>>(plain) ?? throw new InvalidDataException("Invalid directory."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static AssistComputer Create(string name, string group)
    {
        name = name.Trim(); group = group.Trim();
        // Lengths are checked after trimming, so "  a  " counts as one character; an empty group
        // passes and gets the default name below.
        if (name.Length is < 1 or > 60 || group.Length > 60 || name.Any(char.IsControl) || group.Any(char.IsControl))
            throw new ArgumentException("Use a computer name of 1–60 characters and a group of up to 60 characters, without control characters.");
        return new(Guid.NewGuid(), name, group.Length == 0 ? "My computers" : group, DateTimeOffset.UtcNow);
    }

    public void Save(List<AssistComputer> computers)
    {
        if (computers.Count > 500) throw new InvalidOperationException("This preview supports up to 500 planning entries.");
        var plain = JsonSerializer.SerializeToUtf8Bytes(computers);
        // A fresh temporary name per call keeps separate saves apart, and the overwriting move
        // means a failed write leaves the previous file in place; any leftover temporary file is
        // deleted in the finally block.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(tmp, cipher);
            File.Move(tmp, path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// Must stay byte-identical between Save and Load, or existing files can no longer be
    /// decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("STS-Assist-directory-v1");
}
