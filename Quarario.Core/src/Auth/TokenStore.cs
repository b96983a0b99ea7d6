/*
 * Persists one StoredSession as JSON encrypted with Windows DPAPI for the current user, at the
 * default or a given path. Put serializes and encrypts the session, then replaces the file. Get
 * reverses this and returns null when the file is missing, unreadable or holds bad JSON. When
 * decryption fails it throws TokenProtectionUnavailableException instead, so callers can report a
 * locked session rather than an absent one. Forget deletes the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Quarario.Core.Localization;

namespace Quarario.Core.Auth;

/// <summary>
/// Hub token'ı düz metin saklanmaz. DPAPI kullanıcıya özeldir, plaintext diske
/// hiç düşmez.
/// </summary>
public sealed class TokenStore
{
    // Değişmez: değişirse mevcut oturum dosyası çözülemez.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quarario.TokenStore.v2");

    private readonly string _path;

    public TokenStore(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    public static string DefaultPath => Path.Combine(QuararioPaths.DataRoot, "session.dat");

    public void Put(StoredSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(session);

        try
        {
            var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write never leaves a partial session file in place.
            var temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, cipher);
            File.Move(temporary, _path, overwrite: true);
        }
        catch (CryptographicException error)
        {
            throw new TokenProtectionUnavailableException(Strings.Get("token.encrypt_failed"), error);
        }
    }

    public StoredSession? Get()
    {
        if (!File.Exists(_path)) return null;

        byte[] cipher;
        try
        {
            cipher = File.ReadAllBytes(_path);
        }
        catch (IOException)
        {
            // A read failure, such as a locked file, counts as no session for this call only.
            return null;
        }

        byte[] plain;
        try
        {
            plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException error)
        {
            throw new TokenProtectionUnavailableException(Strings.Get("token.decrypt_failed"), error);
        }

        try
        {
            return JsonSerializer.Deserialize<StoredSession>(plain);
        }
        catch (JsonException)
        {
            // Bozuk ama çözülebilen dosya: oturumu kapat. (Şifre çözülemiyorsa
            // yukarıdaki catch'e düşer; oturum yok sayılmaz.)
            Forget();
            return null;
        }
    }

    public void Forget()
    {
        try
        {
            // Deletion failures are swallowed, so Logout still goes on to clear the pending login.
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (IOException)
        {
            // Silinemedi; yok say.
        }
    }
}
