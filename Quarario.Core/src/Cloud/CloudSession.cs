using System.Text.Json.Serialization;
using Quarario.Core.Auth;

namespace Quarario.Core.Cloud;

/// <summary>What the app's sync surface needs to say about the account.</summary>
/// <param name="State">disconnected · locked · connected</param>
public sealed record CloudStatus(string State, string? Name, string? Email)
{
    public static readonly CloudStatus Disconnected = new("disconnected", null, null);
    public static readonly CloudStatus Locked = new("locked", null, null);
}

/// <summary>
/// The account lifecycle the app needs, with the token refresh that would otherwise
/// make every call expire silently — and, worse, permanently on a rotating refresh
/// token.
/// </summary>
public sealed class CloudSession
{
    private readonly TokenStore _store;
    private readonly MicrosoftAccount _accounts;
    private readonly OneDriveClient _drive;
    private MicrosoftPendingLogin? _pending;

    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>Microsoft can push this out from under us if we ask too often.</summary>
    private int _interval = 5;

    public CloudSession(TokenStore? store = null, MicrosoftAccount? accounts = null, OneDriveClient? drive = null)
    {
        _store = store ?? new TokenStore(DefaultPath);
        _accounts = accounts ?? new MicrosoftAccount();
        _drive = drive ?? new OneDriveClient();
    }

    /// <summary>Under the per-user data root.</summary>
    public static string DefaultPath => Path.Combine(QuararioPaths.DataRoot, "onedrive.dat");

    /// <summary>The pending login, so the shell knows whether to be waiting.</summary>
    public MicrosoftPendingLogin? Pending => _pending;

    public int PollIntervalSeconds => _interval;

    public CloudStatus Status()
    {
        try
        {
            var session = _store.Get();
            // A token we can no longer refresh is not a connection.
            if (session is null || (session.IsExpired && !session.CanRefresh))
                return CloudStatus.Disconnected;
            return new CloudStatus("connected", session.Name, session.Email);
        }
        catch (TokenProtectionUnavailableException)
        {
            return CloudStatus.Locked;
        }
    }

    public async Task<MicrosoftPendingLogin> BeginAsync(CancellationToken cancellationToken = default)
    {
        _pending = await _accounts.BeginAsync(cancellationToken);
        // At least one second, so a zero or negative interval from the server cannot turn polling
        // into a tight loop.
        _interval = Math.Max(1, _pending.Interval);
        return _pending;
    }

    /// <returns>true once the person has signed in and the token is stored</returns>
    public async Task<bool> PollAsync(CancellationToken cancellationToken = default)
    {
        // With no login started, this reads the same as still waiting.
        if (_pending is null) return false;

        try
        {
            var session = await _accounts.PollAsync(_pending.DeviceCode, cancellationToken);
            try
            {
                var profile = await _drive.ProfileAsync(session.AccessToken, cancellationToken);
                session.Name = profile.Name;
                session.Email = profile.Email;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CloudException)
            {
                // Signed in is signed in; a missing display name is not a reason to
                // undo a login that just succeeded.
            }
            // If storing throws, the pending login stays set and the exception reaches the caller.
            _store.Put(session);
            _pending = null;
            return true;
        }
        catch (AuthorizationPendingException ex)
        {
            // Each slow-down answer adds five seconds, and the additions accumulate across polls
            // until the next BeginAsync resets the interval.
            if (ex.SlowDown) _interval += 5;
            return false;
        }
    }

    /// <summary>
    /// A token good for one more request — refreshing first when it must.
    ///
    /// Refreshing is serialised. When the refresh token rotates, two concurrent
    /// refreshes both present the same old one: the second loses, and is read as the
    /// account having been broken — signing out over an answer it can simply wait for.
    /// </summary>
    public async Task<AccessToken> AccessTokenAsync(CancellationToken cancellationToken = default)
    {
        StoredSession? session;
        try
        {
            session = _store.Get();
        }
        catch (TokenProtectionUnavailableException)
        {
            return new AccessToken(TokenState.Locked, null);
        }

        if (session is null) return new AccessToken(TokenState.SignedOut, null);
        if (!session.NeedsRefresh)
            return new AccessToken(TokenState.Ready, session.AccessToken);

        // With no refresh token, the current access token is still handed out until it actually
        // expires.
        if (!session.CanRefresh)
            return session.IsExpired
                ? new AccessToken(TokenState.SignedOut, null)
                : new AccessToken(TokenState.Ready, session.AccessToken);

        // The wait sits outside the try, so a cancelled wait throws without reaching the finally
        // and never releases a slot it did not take.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Another thread may have refreshed while this one waited.
            var current = _store.Get();
            if (current is not null && !current.NeedsRefresh)
                return new AccessToken(TokenState.Ready, current.AccessToken);

            // Another thread may have rotated the refresh token while this one waited. That case
            // returns above, so the token from the first read is only presented when no newer
            // session exists.
            var renewed = await _accounts.RefreshAsync(session.RefreshToken!, cancellationToken);
            // The refresh response has no profile, so the name and email are carried over for
            // Status to keep showing.
            renewed.Name = session.Name;
            renewed.Email = session.Email;
            // Microsoft does not always rotate; the one we have then stays valid.
            renewed.RefreshToken ??= session.RefreshToken;
            // Stored before returning. Once Microsoft rotates, the old refresh token may no longer
            // work, so losing the renewed one would end the session.
            _store.Put(renewed);
            return new AccessToken(TokenState.Ready, renewed.AccessToken);
        }
        catch (AuthorizationFailedException)
        {
            // The refresh token itself is gone. There is nothing to do but ask again.
            return new AccessToken(TokenState.SignedOut, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Off the network: if the token is actually still usable, use it rather
            // than reporting a fault the person did nothing to cause.
            return session.IsExpired
                ? new AccessToken(TokenState.Offline, null)
                : new AccessToken(TokenState.Ready, session.AccessToken);
        }
        catch (TokenProtectionUnavailableException)
        {
            return new AccessToken(TokenState.Locked, null);
        }
        finally
        {
            // Runs on every path that took the lock, including the early return.
            _refreshLock.Release();
        }
    }

    public void Disconnect()
    {
        _store.Forget();
        // Clearing the pending login keeps a later poll from storing a sign-in that was just
        // abandoned.
        _pending = null;
    }
}

/// <summary>
/// What the person needs to do in a browser. The user code is the thing they must
/// type, so it has to be on screen while we wait.
/// </summary>
public sealed class MicrosoftPendingLogin
{
    [JsonPropertyName("device_code")] public string DeviceCode { get; set; } = "";
    [JsonPropertyName("user_code")] public string UserCode { get; set; } = "";
    [JsonPropertyName("verification_uri")] public string VerificationUri { get; set; } = "https://microsoft.com/devicelogin";
    /// <summary>
    /// These defaults apply when the response omits the field.
    /// </summary>
    [JsonPropertyName("interval")] public int Interval { get; set; } = 5;
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; } = 900;
}
