/*
 * Stores one string per file under the user's local application data folder, encrypted with
 * ProtectedData in the current-user scope.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalroRex.AppCore.Storage;

public sealed class DpapiStore
{
    private readonly string _filePath;

    public DpapiStore(string appName, string fileName)
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
        // Creates the folder when the store is built, so later writes need no directory check.
        Directory.CreateDirectory(baseDir);
        _filePath = Path.Combine(baseDir, fileName);
    }

    public void SaveString(string plaintext)
    {
        byte[] data = Encoding.UTF8.GetBytes(plaintext);
        byte[] protectedBytes = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        // Overwrites any previous contents of the file.
        File.WriteAllBytes(_filePath, protectedBytes);
    }

    public string? LoadString()
    {
        if (!File.Exists(_filePath)) return null;
        try
        {
            byte[] protectedBytes = File.ReadAllBytes(_filePath);
            byte[] data = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            // A read or decryption failure returns null, the same as a missing file, so callers
            // cannot tell the two apart.
            return null;
        }
    }

    public void Delete()
    {
        if (File.Exists(_filePath)) File.Delete(_filePath);
    }
}
