/*
 * Runs the OAuth 2.0 device authorization flow against the Microsoft identity endpoint. BeginAsync
 * asks for a device code, and PollAsync is then called with that code until sign-in finishes;
 * RefreshAsync later trades a refresh token for a new session. Both token calls go through
 * TokenAsync, which turns error answers into pending or failed exceptions and a success into a
 * StoredSession. One HttpClient serves every request.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quarario.Core.Auth;
using Quarario.Core.Localization;

namespace Quarario.Core.Cloud;

public sealed class MicrosoftAccount
{
    private const string Authority = "https://login.microsoftonline.com/common/oauth2/v2.0";
    private const string Scope = "Files.ReadWrite offline_access User.Read";

    private readonly HttpClient _http;

    public MicrosoftAccount(HttpClient? http = null)
    {
        // With no client supplied, one is created here with a 30-second timeout per request.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<MicrosoftPendingLogin> BeginAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsync(Authority + "/devicecode", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = QuararioOptions.OneDriveClientId,
            ["scope"] = Scope,
        }), cancellationToken);

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new AuthorizationFailedException(Strings.Get("login.start_failed_http", (int)response.StatusCode));
        // A body of JSON null deserializes to null, which is reported as a bad response rather
        // than returned.
        return JsonSerializer.Deserialize<MicrosoftPendingLogin>(body)
               ?? throw new AuthorizationFailedException(Strings.Get("login.bad_response"));
    }

    /// <summary>
    /// The same device code from BeginAsync is sent on every poll; each call is a single request,
    /// so retrying and waiting belong to the caller.
    /// </summary>
    public Task<StoredSession> PollAsync(string deviceCode, CancellationToken cancellationToken = default) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            ["client_id"] = QuararioOptions.OneDriveClientId,
            ["device_code"] = deviceCode,
        }, cancellationToken);

    public Task<StoredSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = QuararioOptions.OneDriveClientId,
            ["refresh_token"] = refreshToken,
            ["scope"] = Scope,
        }, cancellationToken);

    private async Task<StoredSession> TokenAsync(Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsync(Authority + "/token", new FormUrlEncodedContent(form), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // An error answer that is not JSON (a gateway's error page, say) counts as a network failure.
        if (!response.IsSuccessStatusCode && !body.TrimStart().StartsWith('{')) response.EnsureSuccessStatusCode();
        // A success body that is not JSON makes Parse throw here; error bodies reaching this point
        // start with '{'.
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            var error = root.TryGetProperty("error", out var value) ? value.GetString() : null;
            switch (error)
            {
                // Pending and slow_down both mean the user has not finished yet; the slowDown flag
                // lets the caller tell them apart.
                case "authorization_pending":
                    throw new AuthorizationPendingException();
                case "slow_down":
                    throw new AuthorizationPendingException(slowDown: true);
                case "authorization_declined":
                    throw new AuthorizationFailedException(Strings.Get("login.denied"));
                case "expired_token":
                    throw new AuthorizationFailedException(Strings.Get("login.expired"));
                default:
                    throw new AuthorizationFailedException(Strings.Get(
                        "login.failed_with",
                        error ?? Strings.Get("login.unknown_error")));
            }
        }

        // ExpiresAt is an absolute time in Unix seconds: for example, with a current time of
        // 1,000,000 and expires_in 3600 it becomes 1,003,600. A missing expires_in is taken as
        // 3600, and a missing refresh_token leaves RefreshToken null.
        return new StoredSession
        {
            AccessToken = root.GetProperty("access_token").GetString() ?? "",
            RefreshToken = root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                        + (root.TryGetProperty("expires_in", out var expiresIn) ? expiresIn.GetInt64() : 3600L),
        };
    }
}

public readonly record struct DriveQuota(long Total, long Used, long Remaining);

public readonly record struct UploadOutcome(string Name, long Size, bool Verified);
