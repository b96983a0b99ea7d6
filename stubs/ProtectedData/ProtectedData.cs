// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists
// only on Windows. Core compiles this file instead of the package when it is not built
// on Windows. It encrypts for real: AES-GCM under a random per-user key kept in a file
// that only this user can read, with the caller's entropy bound in as associated data.
// A wrong entropy or changed data throws CryptographicException, as DPAPI does.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), Associated(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, Associated(optionalEntropy, scope));
        return plain;
    }

    private static byte[] Associated(byte[]? entropy, DataProtectionScope scope) =>
        [.. Encoding.UTF8.GetBytes(scope.ToString()), 0, .. entropy ?? []];

    private static byte[] LoadOrCreateKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "protected-data");
        var path = Path.Combine(directory, "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);

        Directory.CreateDirectory(directory);
#pragma warning disable CA1416 // this file is compiled only off Windows
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        {
            stream.Write(RandomNumberGenerator.GetBytes(32));
        }
#pragma warning restore CA1416

        try
        {
            File.Move(temporary, path, overwrite: false);
        }
        catch (IOException)
        {
            // Another process made the key first: use that one.
            File.Delete(temporary);
        }

        return File.ReadAllBytes(path);
    }
}
