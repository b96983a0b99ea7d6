// STAND-IN: the device-code sign-in (RFC 8628) and refresh-token logic that both the
// Quarario hub and the Microsoft identity platform serve. HubStandIn and MicrosoftStandIn
// build on it. It runs in process as an HttpMessageHandler: no network is involved.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Quarario.Stubs;

public abstract class DeviceFlowStandIn : HttpMessageHandler
{
    private const string DeviceCodeGrant = "urn:ietf:params:oauth:grant-type:device_code";

    // device_code → the user code and whether the person approved it in the browser.
    private readonly ConcurrentDictionary<string, PendingCode> _pending = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();
    private readonly ConcurrentDictionary<string, bool> _refreshTokens = new();

    protected abstract HttpResponseMessage Answer(HttpRequestMessage request, byte[] body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        return Answer(request, body);
    }

    /// <summary>A new device code; the person approves it by opening the address with its user code.</summary>
    protected HttpResponseMessage BeginDeviceFlow(string verificationUri)
    {
        var deviceCode = NewToken();
        var userCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8);
        _pending[deviceCode] = new PendingCode(userCode);
        return Json(HttpStatusCode.OK, new
        {
            device_code = deviceCode,
            user_code = userCode,
            verification_uri = verificationUri,
            verification_uri_complete = verificationUri + "?user_code=" + userCode,
            interval = 1,
            expires_in = 900,
        });
    }

    /// <summary>What the browser does: a GET of the verification address with the user code approves it.</summary>
    protected HttpResponseMessage Approve(HttpRequestMessage request)
    {
        var userCode = HttpUtility.ParseQueryString(request.RequestUri!.Query)["user_code"];
        var pending = _pending.Values.FirstOrDefault(code => code.UserCode == userCode);
        if (pending is null) return new HttpResponseMessage(HttpStatusCode.NotFound);
        pending.Approved = true;
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("Approved. You can close this window.") };
    }

    protected HttpResponseMessage Token(byte[] body)
    {
        var form = Form(body);
        if (form["grant_type"] == DeviceCodeGrant)
        {
            var deviceCode = form["device_code"] ?? "";
            if (!_pending.TryGetValue(deviceCode, out var pending)) return OAuthError("invalid_grant");
            if (!pending.Approved) return OAuthError("authorization_pending");
            _pending.TryRemove(deviceCode, out _);
            return IssueTokens();
        }

        if (form["grant_type"] == "refresh_token")
        {
            // Refresh tokens rotate: the one presented is spent.
            return _refreshTokens.TryRemove(form["refresh_token"] ?? "", out _) ? IssueTokens() : OAuthError("invalid_grant");
        }

        return OAuthError("unsupported_grant_type");
    }

    protected bool Authorized(HttpRequestMessage request) =>
        request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } token } && _accessTokens.ContainsKey(token);

    protected static NameValueCollection Form(byte[] body) => HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));

    protected static string Root(HttpRequestMessage request) => request.RequestUri!.GetLeftPart(UriPartial.Authority);

    protected static HttpResponseMessage Json(HttpStatusCode status, object value) =>
        new(status) { Content = JsonContent.Create(value) };

    private HttpResponseMessage IssueTokens()
    {
        var access = NewToken();
        var refresh = NewToken();
        _accessTokens[access] = true;
        _refreshTokens[refresh] = true;
        return Json(HttpStatusCode.OK, new { access_token = access, refresh_token = refresh, token_type = "Bearer", expires_in = 3600 });
    }

    private static HttpResponseMessage OAuthError(string error) => Json(HttpStatusCode.BadRequest, new { error });

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private sealed class PendingCode(string userCode)
    {
        public string UserCode { get; } = userCode;

        public bool Approved { get; set; }
    }
}
