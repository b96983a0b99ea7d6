using System.Net;
using Quarario.Core.Auth;
using Quarario.Core.Localization;
using Quarario.Stubs;

namespace Quarario.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task SignInShowsTheAccountAndSignOutForgetsIt()
    {
        using var folder = new TempFolder();
        var hub = new HttpClient(new HubStandIn());
        var session = new QuararioSession(new TokenStore(folder.File("session.dat")), new PrivedorAccounts(hub));

        var login = await session.BeginLoginAsync();
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", login.FormattedCode);
        Assert.EndsWith("user_code=" + login.UserCode, login.BestUri);
        Assert.False(await session.PollAsync());
        (await hub.GetAsync(login.BestUri)).EnsureSuccessStatusCode();
        Assert.True(await session.PollAsync());

        Assert.Equal(new SessionStatus("authenticated", HubStandIn.AccountName, HubStandIn.AccountEmail), session.Status());
        session.Logout();
        Assert.Equal(SessionStatus.Anonymous, session.Status());
    }

    /// <summary>
    /// A scripted hub: the device code comes with interval 2, and every token request gets a 400
    /// with the given OAuth error.
    /// </summary>
    private static HttpClient Hub(string tokenError) => new(new Scripted(request =>
        request.RequestUri!.AbsolutePath == "/oauth/device/code"
            ? Scripted.Json(HttpStatusCode.OK, """{"device_code":"d","user_code":"ABCD1234","verification_uri":"https://hub/activate","interval":2}""")
            : Scripted.Json(HttpStatusCode.BadRequest, $$"""{"error":"{{tokenError}}"}""")));

    [Fact]
    public async Task SlowDownWaitsFiveSecondsLonger()
    {
        using var folder = new TempFolder();
        var session = new QuararioSession(new TokenStore(folder.File("session.dat")), new PrivedorAccounts(Hub("slow_down")));
        await session.BeginLoginAsync();

        Assert.False(await session.PollAsync());
        // The scripted interval of 2 plus 5 for slow_down gives 7.
        Assert.Equal(7, session.PollIntervalSeconds);
    }

    [Theory]
    [InlineData("access_denied", "login.denied")]
    [InlineData("expired_token", "login.expired")]
    public async Task RefusedSignInSaysWhyInTheUsersLanguage(string error, string key)
    {
        using var folder = new TempFolder();
        var session = new QuararioSession(new TokenStore(folder.File("session.dat")), new PrivedorAccounts(Hub(error)));
        await session.BeginLoginAsync();
        try
        {
            // The language is switched inside try so that finally restores English even when an
            // assertion fails; the message must match the Turkish text for the key.
            Strings.Language = "tr";
            var failed = await Assert.ThrowsAsync<AuthorizationFailedException>(() => session.PollAsync());
            Assert.Equal(Strings.Get(key), failed.Message);
        }
        finally
        {
            Strings.Language = "en";
        }
    }

    [Fact]
    public async Task AccessTokenIsReadyAndRefreshedQuietlyNearExpiry()
    {
        using var folder = new TempFolder();
        var store = new TokenStore(folder.File("session.dat"));
        var session = await SignIn.HubAsync(new HttpClient(new HubStandIn()), store);
        var first = store.Get()!;

        Assert.Equal(new AccessToken(TokenState.Ready, first.AccessToken), await session.AccessTokenAsync());

        // With only 60 seconds left the token counts as near expiry, so the next call refreshes it
        // instead of returning it.
        first.ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60;
        store.Put(first);
        var refreshed = await session.AccessTokenAsync();

        var stored = store.Get()!;
        Assert.Equal(TokenState.Ready, refreshed.State);
        Assert.NotEqual(first.AccessToken, refreshed.Value);
        Assert.Equal((refreshed.Value, HubStandIn.AccountName, HubStandIn.AccountEmail), (stored.AccessToken, stored.Name, stored.Email));
        Assert.NotEqual(first.RefreshToken, stored.RefreshToken);
        Assert.False(stored.NeedsRefresh);
    }

    [Theory]
    [InlineData(true, -10, TokenState.SignedOut)]
    [InlineData(false, -10, TokenState.Offline)]
    [InlineData(false, 60, TokenState.Ready)]
    public async Task FailedRefresh(bool hubAnswers, int secondsLeft, TokenState expected)
    {
        using var folder = new TempFolder();
        var store = new TokenStore(folder.File("session.dat"));
        store.Put(new StoredSession { AccessToken = "old", RefreshToken = "unknown", ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + secondsLeft });
        var hub = new HttpClient(hubAnswers ? new HubStandIn() : new Scripted(_ => null));

        var token = await new QuararioSession(store, new PrivedorAccounts(hub)).AccessTokenAsync();

        Assert.Equal(expected, token.State);
        // Only a Ready token carries a value; the other states carry null.
        Assert.Equal(expected == TokenState.Ready ? "old" : null, token.Value);
    }

    [Fact]
    public async Task GatewayErrorPageDuringRefreshKeepsTheCurrentToken()
    {
        using var folder = new TempFolder();
        var store = new TokenStore(folder.File("session.dat"));
        store.Put(new StoredSession { AccessToken = "old", RefreshToken = "r", ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60 });
        // A 502 with an HTML body is no token answer; the still-valid old token is kept rather
        // than the call failing.
        var hub = new HttpClient(new Scripted(_ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>Bad Gateway</html>") }));

        var token = await new QuararioSession(store, new PrivedorAccounts(hub)).AccessTokenAsync();

        Assert.Equal(new AccessToken(TokenState.Ready, "old"), token);
    }

    [Fact]
    public async Task LockedStoreGivesALockedToken()
    {
        using var folder = new TempFolder();
        // 64 bytes that were never protected cannot be unprotected, so the store reads as Locked
        // rather than signed out.
        File.WriteAllBytes(folder.File("session.dat"), new byte[64]);

        var token = await new QuararioSession(new TokenStore(folder.File("session.dat"))).AccessTokenAsync();

        Assert.Equal(new AccessToken(TokenState.Locked, null), token);
    }
}
