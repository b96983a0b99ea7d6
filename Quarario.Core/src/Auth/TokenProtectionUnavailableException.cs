using Quarario.Core;

namespace Quarario.Core.Auth;

/// <summary>
/// DPAPI geçici olarak kullanılamıyor: profil henüz yüklenmedi ya da başka bir
/// servis hesabında. Bunu "kullanıcı anahtarsız" saymak yanlış olurdu — büyük
/// olasılıkla elimizde sağlam bir token var, şifresi çözülmemiş. Çağırıcı bu
/// durumda oturumu SIFIR SAYMAMALI.
/// </summary>
public sealed class TokenProtectionUnavailableException : Exception
{
    /// <summary>
    /// TokenStore throws this for both encryption and decryption failures; the inner
    /// CryptographicException keeps the cause.
    /// </summary>
    public TokenProtectionUnavailableException(string message, Exception? inner = null)
        : base(message, inner) { }
}
