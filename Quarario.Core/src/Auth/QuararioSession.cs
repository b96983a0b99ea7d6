/*
 * Manages an optional hub account sign-in through the OAuth device flow and keeps the resulting
 * tokens in a TokenStore. BeginLoginAsync gets a device code from PrivedorAccounts. The caller
 * shows the code and calls PollAsync every PollIntervalSeconds until it returns true, at which
 * point the session is written to the store. From then on AccessTokenAsync reads the stored
 * session and refreshes it through PrivedorAccounts when it nears expiry, while Status reports
 * whether a usable session exists. PrivedorAccounts turns the hub's HTTP and JSON replies into
 * sessions, or into the pending and failed exceptions that drive the polling loop.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quarario.Core;
using Quarario.Core.Diagnostics;
using Quarario.Core.Localization;

namespace Quarario.Core.Auth;
/// <summary>
/// Privedor hesabı girişi. Zorunlu bir adım değil: uygulama hesapsız da çalışır.
///
/// Hub OAuth2 Device Flow (RFC 8628): uygulama device_code alır, kullanıcı
/// tarayıcıda onaylar, uygulama poll eder.
/// </summary>
public sealed class QuararioSession
{
    private readonly TokenStore _store;
    private readonly PrivedorAccounts _accounts;
    /// <summary>
    /// One permit, so concurrent AccessTokenAsync calls send at most one refresh request at a time;
    /// the permit is released in the finally block.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Device-flow state kept from BeginLoginAsync until a successful PollAsync; it is also cleared
    /// by Logout.
    /// </summary>
    private PendingLogin? _pending;
    /// <summary>
    /// Seconds the caller should wait between polls; it is reset from the server's interval on each
    /// BeginLoginAsync and raised by slow_down replies.
    /// </summary>
    private int _interval = 5;

    public QuararioSession(TokenStore? store = null, PrivedorAccounts? accounts = null)
    {
        _store = store ?? new TokenStore();
        _accounts = accounts ?? new PrivedorAccounts();
    }

    /// <summary>
    /// A decryption failure maps to Locked rather than Anonymous, because the stored token may
    /// still be valid and only unreadable at the moment.
    /// </summary>
    public SessionStatus Status()
    {
        StoredSession? session;
        try
        {
            session = _store.Get();
        }
        catch (TokenProtectionUnavailableException)
        {
            return SessionStatus.Locked;
        }

        if (session is null) return SessionStatus.Anonymous;

        // Süresi geçmiş ve yenilenemiyorsa oturum yok say.
        if (session.IsExpired && !session.CanRefresh) return SessionStatus.Anonymous;

        // An expired session that still has a refresh token counts as authenticated, since
        // AccessTokenAsync can renew it.
        return SessionStatus.Authenticated(session);
    }

    /// <summary>
    /// Çağrılacak sıradaki hesap isteği için access_token.
    /// Yakında bitecekse ya da bittiyse sessizce yeniler.
    /// </summary>
    public async Task<AccessToken> AccessTokenAsync(CancellationToken cancellationToken = default)
    {
        StoredSession? session;
        try { session = _store.Get(); }
        catch (TokenProtectionUnavailableException) { return new(TokenState.Locked, null); }

        if (session is null) return new(TokenState.SignedOut, null);

        // NeedsRefresh turns true 300 seconds before ExpiresAt, so a token expiring at T is handed
        // out unchanged until T-300 and refreshed from then on.
        if (!session.NeedsRefresh) return new(TokenState.Ready, session.AccessToken);
        if (!session.CanRefresh)
        {
            // Süresi geçmiş ama yenileyecek bir şey yok: oturum kapalı say.
            return session.IsExpired ? new(TokenState.SignedOut, null) : new(TokenState.Ready, session.AccessToken);
        }

        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Kilit beklerken başka bir çağrı çoktan yenilemiş olabilir.
            var fresh = _store.Get();
            if (fresh is not null && !fresh.NeedsRefresh)
            {
                return new(TokenState.Ready, fresh.AccessToken);
            }

            // The refresh token is non-null here because CanRefresh was checked above. Failures
            // surface as AuthorizationFailedException (signed out), as HttpRequestException or
            // TaskCanceledException (offline, including a non-JSON error page), or as
            // TokenProtectionUnavailableException (locked).
            var refreshed = await _accounts
                .RefreshAsync(session.RefreshToken!, cancellationToken)
                .ConfigureAwait(false);

            // Sunucu bu alanları yenilemede döndürmüyor; yoksa önceki değerler kaybolur.
            refreshed.Name ??= session.Name;
            refreshed.Email ??= session.Email;

            // When the refresh reply carries no refresh_token, the old one is kept so the next
            // refresh can still run.
            refreshed.RefreshToken ??= session.RefreshToken;
            // Put re-encrypts and replaces the file; if encryption fails, the catch below reports
            // Locked.
            _store.Put(refreshed);
            return new(TokenState.Ready, refreshed.AccessToken);
        }
        catch (AuthorizationFailedException)
        {
            // A rejected or expired refresh token ends as SignedOut; the stored file is left in
            // place.
            return new(TokenState.SignedOut, null);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Ağ yok: süresi geçmemişse mevcut token'ı dene.
            return session.IsExpired ? new(TokenState.Offline, null) : new(TokenState.Ready, session.AccessToken);
        }
        catch (TokenProtectionUnavailableException)
        {
            return new(TokenState.Locked, null);
        }
        finally
        {
            // Runs on every path, including the early return when another call already refreshed.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Yeni giriş başlatır. Kullanıcı kodunu ve tarayıcı adresini döndürür;
    /// adresi açıp kodu göstermek çağıranın işi.
    /// </summary>
    public async Task<PendingLogin> BeginLoginAsync(CancellationToken cancellationToken = default)
    {
        // Replaces any earlier pending login, so later polls use the newest device code.
        _pending = await _accounts.BeginAsync(cancellationToken).ConfigureAwait(false);
        // Clamped to at least 1, so a zero or negative interval from the server never yields a
        // zero wait.
        _interval = Math.Max(1, _pending.Interval);
        return _pending;
    }

    public PendingLogin? Pending => _pending;

    /// <returns>true → giriş tamamlandı; false → henüz onaylanmadı.</returns>
    /// <exception cref="AuthorizationFailedException">Reddedildi ya da süresi doldu.</exception>
    public async Task<bool> PollAsync(CancellationToken cancellationToken = default)
    {
        // With no login begun there is nothing to poll, so this reports "not yet" instead of
        // throwing.
        if (_pending is null) return false;

        try
        {
            var session = await _accounts.PollAsync(_pending.DeviceCode, cancellationToken)
                .ConfigureAwait(false);
            // If Put throws, the exception propagates and _pending is kept; an
            // AuthorizationFailedException from the poll also propagates with _pending still set.
            _store.Put(session);
            _pending = null;
            return true;
        }
        catch (AuthorizationPendingException error)
        {
            // Each slow_down reply adds 5 seconds to the wait, e.g. 5 → 10 → 15 after two of them;
            // the increase lasts until the next BeginLoginAsync.
            if (error.SlowDown) _interval += 5;
            return false;
        }
    }

    public int PollIntervalSeconds => _interval;

    public void Logout()
    {
        // Only local state is cleared; no request is sent to the hub.
        _store.Forget();
        _pending = null;
    }
}

/// <summary>Henüz onaylanmadı; uygulama beklemeye devam eder.</summary>
public sealed class AuthorizationPendingException : Exception
{
    public AuthorizationPendingException(bool slowDown = false) => SlowDown = slowDown;

    /// <summary>
    /// True when the server asked the client to poll less often.
    /// </summary>
    public bool SlowDown { get; }
}

/// <summary>Reddedildi veya süresi doldu.</summary>
public sealed class AuthorizationFailedException : Exception
{
    public AuthorizationFailedException(string message) : base(message) { }
}

/// <summary>device/code cevabı ve tarayıcıda gösterilecek kod.</summary>
public sealed class PendingLogin
{
    [JsonPropertyName("device_code")] public string DeviceCode { get; set; } = "";
    [JsonPropertyName("user_code")] public string UserCode { get; set; } = "";
    [JsonPropertyName("verification_uri")] public string VerificationUri { get; set; } = "";
    [JsonPropertyName("verification_uri_complete")] public string? VerificationUriComplete { get; set; }
    /// <summary>
    /// When the device/code reply omits them, interval and expires_in default to 5 and 900 seconds.
    /// </summary>
    [JsonPropertyName("interval")] public int Interval { get; set; } = 5;
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; } = 900;

    /// <summary>QR/link için tek adres; kod zaten içinde.</summary>
    public string BestUri => !string.IsNullOrEmpty(VerificationUriComplete) ? VerificationUriComplete! : VerificationUri;

    /// <summary>Kullanıcının elle yazacağı biçim: 8 haneli kod ortadan tireyle bölünür.</summary>
    public string FormattedCode =>
        UserCode.Length == 8 ? $"{UserCode[..4]}-{UserCode[4..]}" : UserCode;
}

/// <summary>Hub'ın /account OAuth API'si.</summary>
public sealed class PrivedorAccounts
{
    private readonly HttpClient _http;

    public PrivedorAccounts(HttpClient? http = null)
    {
        // The default client times out after 20 seconds; a timeout surfaces as
        // TaskCanceledException, which AccessTokenAsync treats as offline.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<PendingLogin> BeginAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync(
            Url("/oauth/device/code"),
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = QuararioOptions.OAuthClientId,
                ["scope"] = "",
            }),
            cancellationToken).ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Unlike TokenAsync, any non-success status here becomes AuthorizationFailedException with
        // the numeric status in the message.
        if (!response.IsSuccessStatusCode)
        {
            throw new AuthorizationFailedException(Strings.Get("login.start_failed_http", (int)response.StatusCode));
        }

        // A body that is the JSON literal null also becomes AuthorizationFailedException.
        return JsonSerializer.Deserialize<PendingLogin>(body)
            ?? throw new AuthorizationFailedException(Strings.Get("login.bad_response"));
    }

    /// <returns>Tamamlanınca oturum; hâlâ bekleniyorsa AuthorizationPendingException.</returns>
    public async Task<StoredSession> PollAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        // Pending and slow_down answers from TokenAsync propagate unchanged to
        // QuararioSession.PollAsync.
        var session = await TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            ["device_code"] = deviceCode,
            ["client_id"] = QuararioOptions.OAuthClientId,
        }, cancellationToken).ConfigureAwait(false);

        // The profile is fetched right away with the new access token, so name and email are
        // stored together with the session.
        try
        {
            (session.Name, session.Email) = await ProfileAsync(session.AccessToken, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Ad/e-posta yalnızca görünüm için; olmadan da oturum geçerli.
        }

        return session;
    }

    /// <summary>
    /// Refresh replies get no profile lookup; AccessTokenAsync copies name and email over from the
    /// previous session.
    /// </summary>
    public Task<StoredSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
        => TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = QuararioOptions.OAuthClientId,
            ["scope"] = "",
        }, cancellationToken);

    /// <summary>
    /// Shared by polling and refresh. A non-JSON error body becomes HttpRequestException, a JSON
    /// error body becomes one of the authorization exceptions, and success becomes a new session.
    /// </summary>
    private async Task<StoredSession> TokenAsync(Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        var response = await _http.PostAsync(Url("/oauth/token"), new FormUrlEncodedContent(form), cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // JSON olmayan hata cevabı (ör. ağ geçidinin hata sayfası) ağ hatası sayılır.
        if (!response.IsSuccessStatusCode && !body.TrimStart().StartsWith('{')) response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            // RFC 8628: cevap HTTP 400 + {"error": ...}
            var error = root.TryGetProperty("error", out var errorElement) ? errorElement.GetString() : null;
            // For example, 400 with {"error":"slow_down"} gives
            // AuthorizationPendingException(true), and a 400 with no error field fails with the
            // unknown-error text.
            switch (error)
            {
                case "authorization_pending": throw new AuthorizationPendingException(false);
                case "slow_down": throw new AuthorizationPendingException(true);
                case "access_denied": throw new AuthorizationFailedException(Strings.Get("login.denied"));
                case "expired_token": throw new AuthorizationFailedException(Strings.Get("login.expired"));
                default: throw new AuthorizationFailedException(Strings.Get("login.failed_with",
                    error ?? Strings.Get("login.unknown_error")));
            }
        }

        // ExpiresAt is absolute: a reply at Unix time 1000 with expires_in 3600 gives 4600, and a
        // missing expires_in assumes 3600. Name and Email stay null here.
        return new StoredSession
        {
            AccessToken = root.GetProperty("access_token").GetString() ?? "",
            RefreshToken = root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                        + (root.TryGetProperty("expires_in", out var expires) ? expires.GetInt64() : 3600),
        };
    }

    /// <summary>Ad ve e-posta (/account/api/userinfo).</summary>
    public async Task<(string? Name, string? Email)> ProfileAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url("/account/api/userinfo"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException; a missing name or email field becomes
        // null.
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken)
            .ConfigureAwait(false);
        return (
            body.TryGetProperty("name", out var name) ? name.GetString() : null,
            body.TryGetProperty("email", out var email) ? email.GetString() : null);
    }

    /// <summary>
    /// Trailing slashes on HubUrl are trimmed, so a base ending in '/' does not produce a double
    /// slash before the path.
    /// </summary>
    private static string Url(string path) => QuararioOptions.HubUrl.TrimEnd('/') + path;
}
