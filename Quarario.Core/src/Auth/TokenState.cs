namespace Quarario.Core.Auth;

/// <summary>Sıradaki hesap isteği için token'ın durumu.</summary>
public enum TokenState
{
    /// <summary>Kullanılabilir bir access_token var.</summary>
    Ready,

    /// <summary>Oturum yok ya da yenileme reddedildi: yeniden giriş gerekir.</summary>
    SignedOut,

    /// <summary>Token'ın süresi geçti ve ağ olmadığı için yenilenemedi.</summary>
    Offline,

    /// <summary>Kayıtlı oturum şu an çözülemiyor (DPAPI); oturum kapalı sayılmaz.</summary>
    Locked,
}
