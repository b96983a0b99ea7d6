using System.Net;
using Quarario.Core;
using Quarario.Core.Auth;
using Quarario.Core.Billing;
using Quarario.Core.Support;
using Quarario.Stubs;

namespace Quarario.Tests;

public sealed class BillingTests
{
    [Fact]
    public async Task SubscriptionOfASignedInAccountIsUnpaid()
    {
        using var folder = new TempFolder();
        var hub = new HttpClient(new HubStandIn());
        var session = await SignIn.HubAsync(hub, new TokenStore(folder.File("session.dat")));

        var entitlement = await new EntitlementChecker(new RelayClient(session, hub), folder.File("entitlement.json")).CurrentAsync();

        Assert.Equal((false, "none", false, false), (entitlement.Active, entitlement.Status, entitlement.IsTrial, entitlement.FromCache));
    }

    [Fact]
    public async Task TrialIsCachedAndKeptOnlyWithinTheGraceWhenTheHubFails()
    {
        using var folder = new TempFolder();
        var server = new HubStandIn();
        var hub = new HttpClient(server);
        var session = await SignIn.HubAsync(hub, new TokenStore(folder.File("session.dat")));
        // The trial ends 2.5 days from now, and TrialDaysLeft reports 3, so a partial day counts
        // as a whole one.
        server.SetEntitlement(true, "trialing", DateTimeOffset.UtcNow.AddDays(2.5));
        // Each check builds a new checker on the same cache file, so only that file carries a
        // result from one check to the next.
        Task<Entitlement> Check(HttpClient relay) =>
            new EntitlementChecker(new RelayClient(session, relay), folder.File("entitlement.json")).CurrentAsync();

        var trial = await Check(hub);
        Assert.Equal((true, true, 3, false), (trial.Active, trial.IsTrial, trial.TrialDaysLeft(), trial.FromCache));

        // A 503 answer and a lost connection both fall back to the cached trial. With no inner
        // handler, Scripted throws HttpRequestException when the script returns null.
        var failing = await Check(new HttpClient(new Scripted(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))));
        var unreachable = await Check(new HttpClient(new Scripted(_ => null)));
        foreach (var cached in new[] { failing, unreachable })
            Assert.Equal((true, "trialing", true), (cached.Active, cached.Status, cached.FromCache));

        // The grace period is a static setting, so it is saved here and restored in finally. Tests
        // run one at a time because of the assembly attribute in Helpers.cs.
        var grace = QuararioOptions.OfflineGraceHours;
        try
        {
            // With zero grace hours the cached trial is already too old, so an unreachable relay
            // yields status unreachable and nothing from the cache.
            QuararioOptions.OfflineGraceHours = 0;
            var expired = await Check(new HttpClient(new Scripted(_ => null)));
            Assert.Equal(("unreachable", false), (expired.Status, expired.FromCache));
        }
        finally
        {
            QuararioOptions.OfflineGraceHours = grace;
        }
    }

    [Fact]
    public async Task SignedOutOrRefusedTokenIsSignedOut()
    {
        using var folder = new TempFolder();
        var hub = new HttpClient(new HubStandIn());
        var store = new TokenStore(folder.File("session.dat"));
        // No sign-in happens here, so the token store starts empty.
        var checker = new EntitlementChecker(new RelayClient(new QuararioSession(store, new PrivedorAccounts(hub)), hub), folder.File("entitlement.json"));

        var signedOut = await checker.CurrentAsync();
        store.Put(new StoredSession { AccessToken = "not-issued", ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 });
        var refused = await checker.CurrentAsync();

        foreach (var entitlement in new[] { signedOut, refused })
            Assert.Equal((false, "signed_out"), (entitlement.Active, entitlement.Status));
    }
}
