/*
 * Fetches JSON from the hub's API with the session's access token, and turns token, connection and
 * status failures into a RelayException whose Status tells callers what went wrong. A token that
 * is not Ready is refused before any request goes out: SignedOut becomes 401, while Offline and
 * Locked become 0, the same as a connection that cannot be made. Once a response arrives, 401
 * again means signed out, and any other non-success status is passed on.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Quarario.Core;
using Quarario.Core.Auth;
using Quarario.Core.Localization;

namespace Quarario.Core.Support;

/// <summary>The hub refused or did not answer; Status is the HTTP status, 0 when no answer came.</summary>
public sealed class RelayException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Calls the hub's /api on behalf of the signed-in account.</summary>
public sealed class RelayClient
{
    private readonly QuararioSession _session;
    private readonly HttpClient _http;

    public RelayClient(QuararioSession session, HttpClient? http = null)
    {
        _session = session;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        var token = await _session.AccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // Ready has no case, so it falls through to the request below.
        switch (token.State)
        {
            case TokenState.SignedOut:
                throw new RelayException((int)HttpStatusCode.Unauthorized, Strings.Get("relay.signed_out"));
            case TokenState.Offline:
            case TokenState.Locked:
                // A locked store is not a signed-out user: the token is there, just unreadable now.
                throw new RelayException(0, Strings.Get("relay.unreachable"));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, QuararioOptions.HubUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

        // Only an HttpRequestException from the send is mapped to status 0; any other exception
        // from it, such as a cancellation, reaches the caller unchanged.
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new RelayException(0, Strings.Get("relay.unreachable"));
        }

        using (response)
        {
            // This is checked before the general failure so that a token the hub no longer accepts
            // reads as signed out, like the SignedOut case above.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new RelayException((int)HttpStatusCode.Unauthorized, Strings.Get("relay.signed_out"));
            if (!response.IsSuccessStatusCode)
                throw new RelayException((int)response.StatusCode, Strings.Get("relay.no_answer", (int)response.StatusCode));

            // A success body is deserialized as JSON into T; a JSON null gives default.
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false);
        }
    }
}
