// STAND-IN for the Quarario hub (account sign-in and the relay). It serves only the routes
// Quarario.Core calls: device-code sign-in and refresh, /account/api/userinfo of its one
// account, and /api/entitlement, which answers unpaid unless a test's own call sets another answer.
using System.Net;

namespace Quarario.Stubs;

public sealed class HubStandIn : DeviceFlowStandIn
{
    public const string AccountName = "Stand-in Account";
    public const string AccountEmail = "account@hub.invalid";

    private object _entitlement = new { active = false, status = "none" };

    /// <summary>For a test's own call only: what /api/entitlement answers from now on.</summary>
    public void SetEntitlement(bool active, string status, DateTimeOffset? trialEndsAt = null) =>
        _entitlement = new { active, status, trial_ends_at = trialEndsAt };

    protected override HttpResponseMessage Answer(HttpRequestMessage request, byte[] body) =>
        (request.Method.Method, request.RequestUri!.AbsolutePath) switch
        {
            ("POST", "/oauth/device/code") => BeginDeviceFlow(Root(request) + "/activate"),
            ("POST", "/oauth/token") => Token(body),
            ("GET", "/activate") => Approve(request),
            ("GET", "/account/api/userinfo") when Authorized(request) =>
                Json(HttpStatusCode.OK, new { name = AccountName, email = AccountEmail }),
            ("GET", "/api/entitlement") when Authorized(request) => Json(HttpStatusCode.OK, _entitlement),
            ("GET", "/account/api/userinfo" or "/api/entitlement") => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
}
