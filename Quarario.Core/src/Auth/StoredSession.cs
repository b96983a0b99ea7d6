using System.Text.Json.Serialization;

namespace Quarario.Core.Auth;

/// <summary>Hub /oauth/token cevabı + hesapla ilgili alanlar.</summary>
public sealed class StoredSession
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }

    /// <summary>Unix epoch, UTC. Hub access_token ömrü varsayılan 1 saat.</summary>
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }

    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }

    /// <summary>
    /// Counts as expired from the ExpiresAt second itself. NeedsRefresh turns true 300 seconds
    /// earlier: ExpiresAt 10000 needs refresh from 9700.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAt;

    /// <summary>Süresi geçmek üzere ya da geçmiş: sessizce yenilenmeli.</summary>
    public bool NeedsRefresh => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAt - 300;

    /// <summary>
    /// Null and empty both mean no refresh is possible.
    /// </summary>
    public bool CanRefresh => !string.IsNullOrEmpty(RefreshToken);
}
