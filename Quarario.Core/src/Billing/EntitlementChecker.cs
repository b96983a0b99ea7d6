/*
 * Fetches the user's entitlement from the relay's /api/entitlement endpoint and caches each
 * successful answer in a JSON file. Server errors, status 0, connection failures, timeouts and a
 * null reply fall back to the cached entry while it is within QuararioOptions.OfflineGraceHours.
 * Past that window they fall back to Entitlement.Unreachable(). Any other relay rejection skips
 * the cache and yields an inactive entitlement.
 */
using System.Net;
using System.Text.Json;
using Quarario.Core;
using Quarario.Core.Support;

namespace Quarario.Core.Billing;

/// <summary>
/// Sunucudan yetki okur (/api/entitlement). Sunucuya ulaşılamıyorsa son
/// önbelleğe düşer — sunucu bilinmiyorken isteği asla engellemez.
/// </summary>
public sealed class EntitlementChecker
{
    private readonly RelayClient _relay;
    private readonly string _cachePath;

    public EntitlementChecker(RelayClient relay, string? cachePath = null)
    {
        _relay = relay;
        _cachePath = cachePath ?? Path.Combine(QuararioPaths.DataRoot, "entitlement.json");
    }

    public async Task<Entitlement> CurrentAsync(CancellationToken cancellationToken = default)
    {
        RelayException? rejected = null;

        try
        {
            var entitlement = await _relay.GetAsync<Entitlement>(
                "/api/entitlement", cancellationToken);

            if (entitlement is not null)
            {
                // CheckedAt is stamped locally before caching, and Cached measures the grace
                // window from it.
                entitlement.CheckedAt = DateTimeOffset.UtcNow;
                Cache(entitlement);
                return entitlement;
            }
        }
        catch (RelayException error) when (error.Status is >= 500 or 0)
        {
            // Sunucu hata verdi ya da hiç cevap vermedi: önbelleğe düş.
        }
        catch (RelayException error)
        {
            // Any status below 500 other than 0, such as 401 or 403, is a definite answer, so the
            // cache is not consulted.
            rejected = error;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Bağlantı yok: önbelleğe düş.
        }

        if (rejected is not null)
        {
            // 401 = oturum yok; diğer reddedilmeler = yetki yok.
            return new Entitlement
            {
                Active = false,
                Status = rejected.Status == (int)HttpStatusCode.Unauthorized ? "signed_out" : "none",
                CheckedAt = DateTimeOffset.UtcNow,
            };
        }

        return Cached() ?? Entitlement.Unreachable();
    }

    private Entitlement? Cached()
    {
        if (!File.Exists(_cachePath)) return null;

        try
        {
            var entitlement = JsonSerializer.Deserialize<Entitlement>(File.ReadAllText(_cachePath));
            if (entitlement is null) return null;
            // For example, with a grace of 24 hours, an entry checked 30 hours ago is ignored and
            // the caller gets Unreachable.
            if (DateTimeOffset.UtcNow - entitlement.CheckedAt
                > TimeSpan.FromHours(QuararioOptions.OfflineGraceHours))
            {
                return null;
            }
            // FromCache lets callers tell a fallback answer from a fresh one.
            entitlement.FromCache = true;
            return entitlement;
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            return null;
        }
    }

    private void Cache(Entitlement entitlement)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // Write failures are ignored, and the fresh entitlement is still returned.
            File.WriteAllText(_cachePath, entitlement.ToJson());
        }
        catch (IOException)
        {
            // Önbellek kritik değil.
        }
    }
}
