using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quarario.Core.Auth;
using Quarario.Core.Localization;

namespace Quarario.Core.Cloud;

public sealed class CloudException(string message) : Exception(message);

public sealed record CloudStatus(string State, string? Name, string? Email)
{
    public static readonly CloudStatus Disconnected = new("disconnected", null, null);
    public static readonly CloudStatus Locked = new("locked", null, null);
}

public sealed class CloudSession
{
    private readonly TokenStore _store;
    private readonly MicrosoftAccount _accounts;
    private readonly OneDriveClient _drive;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private MicrosoftPendingLogin? _pending;
    private int _interval = 5;

    public CloudSession(TokenStore? store = null, MicrosoftAccount? accounts = null, OneDriveClient? drive = null)
    {
        _store = store ?? new TokenStore(DefaultPath);
        _accounts = accounts ?? new MicrosoftAccount();
        _drive = drive ?? new OneDriveClient();
    }

    public static string DefaultPath => Path.Combine(QuararioPaths.DataRoot, "onedrive.dat");

    /// <summary>The pending sign-in while one is in flight, for the UI to show its code.</summary>
    public MicrosoftPendingLogin? Pending => _pending;

    /// <summary>How long to wait between polls — Microsoft may ask for longer.</summary>
    public int PollIntervalSeconds => _interval;

    public CloudStatus Status()
    {
        try
        {
            var session = _store.Get();
            if (session is null || (session.IsExpired && !session.CanRefresh)) return CloudStatus.Disconnected;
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
        _interval = Math.Max(1, _pending.Interval);
        return _pending;
    }

    /// <summary>
    /// One poll of the pending sign-in. True once the account is connected; false
    /// while Microsoft is still waiting on the user. Throws if the attempt is
    /// abandoned or the tokens cannot be protected on this computer.
    /// </summary>
    public async Task<bool> PollAsync(CancellationToken cancellationToken = default)
    {
        if (_pending is null) return false;
        try
        {
            var session = await _accounts.PollAsync(_pending.DeviceCode, cancellationToken);
            try
            {
                var (name, email) = await _drive.ProfileAsync(session.AccessToken, cancellationToken);
                session.Name = name;
                session.Email = email;
            }
            catch (Exception exception)
                when (exception is HttpRequestException or TaskCanceledException or CloudException)
            {
                // Optional, cosmetic detail. A sign-in that succeeded must never be
                // reported as a failure because Microsoft's profile endpoint stalled.
            }
            _store.Put(session);
            _pending = null;
            return true;
        }
        catch (AuthorizationPendingException stillWaiting)
        {
            if (stillWaiting.SlowDown) _interval += 5;
            return false;
        }
    }

    /// <summary>A usable access token, refreshing quietly when the stored one has expired.</summary>
    public async Task<AccessToken> AccessTokenAsync(CancellationToken cancellationToken = default)
    {
        StoredSession? session;
        try
        {
            session = _store.Get();
        }
        catch (TokenProtectionUnavailableException)
        {
            return new AccessToken(TokenState.Locked);
        }
        if (session is null) return new AccessToken(TokenState.SignedOut);
        if (!session.NeedsRefresh) return new AccessToken(TokenState.Ready, session.AccessToken);
        if (!session.CanRefresh)
            return session.IsExpired ? new AccessToken(TokenState.SignedOut) : new AccessToken(TokenState.Ready, session.AccessToken);

        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Another request may have refreshed while this one waited for the lock.
            var current = _store.Get();
            if (current is not null && !current.NeedsRefresh) return new AccessToken(TokenState.Ready, current.AccessToken);

            var renewed = await _accounts.RefreshAsync(session.RefreshToken!, cancellationToken);
            renewed.Name = session.Name;
            renewed.Email = session.Email;
            renewed.RefreshToken ??= session.RefreshToken;
            _store.Put(renewed);
            return new AccessToken(TokenState.Ready, renewed.AccessToken);
        }
        catch (AuthorizationFailedException)
        {
            return new AccessToken(TokenState.SignedOut);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return session.IsExpired
                ? new AccessToken(TokenState.Offline)
                : new AccessToken(TokenState.Ready, session.AccessToken);
        }
        catch (TokenProtectionUnavailableException)
        {
            return new AccessToken(TokenState.Locked);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public void Disconnect()
    {
        _store.Forget();
        _pending = null;
    }
}
