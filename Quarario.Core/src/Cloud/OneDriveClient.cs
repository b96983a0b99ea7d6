using System.Net.Http.Headers;
using System.Text.Json;
using Quarario.Core.Localization;

namespace Quarario.Core.Cloud;

/// <summary>The Microsoft Graph calls the OneDrive surface makes with a signed-in account.</summary>
public sealed class OneDriveClient
{
    private const string Graph = "https://graph.microsoft.com/v1.0";

    private readonly HttpClient _http;

    public OneDriveClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Display name and address of the signed-in account (/me).</summary>
    public async Task<(string? Name, string? Email)> ProfileAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Graph + "/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // The response body goes into the message unchanged.
        if (!response.IsSuccessStatusCode)
            throw new CloudException(Strings.Get("cloud.rejected", (int)response.StatusCode, body));

        var me = JsonSerializer.Deserialize<JsonElement>(body);
        // Personal accounts often have no mail; the sign-in name is then their address.
        return (Text(me, "displayName"), Text(me, "mail") ?? Text(me, "userPrincipalName"));
    }

    /// <summary>
    /// Checks the driveItem the last chunk returned against what was sent. Verified only
    /// when at least one hash could be compared: a skipped range leaves nothing to compare.
    /// </summary>
    public static UploadOutcome Verify(JsonElement item, long expectedSize, string sha1, string sha256)
    {
        var name = Text(item, "name") ?? "";
        // An absent size reads as -1, which never equals a real length, so it fails as a size
        // mismatch.
        var size = item.TryGetProperty("size", out var sizeElement) ? sizeElement.GetInt64() : -1;
        if (size != expectedSize)
            throw new CloudException(Strings.Get("cloud.size_mismatch", name, expectedSize, size));

        var compared = false;
        if (item.TryGetProperty("file", out var file) && file.TryGetProperty("hashes", out var hashes))
        {
            // Each hash is checked only when both sides have it. Any mismatch fails, even if the
            // other hash agreed.
            foreach (var (local, remote) in new[] { (sha1, Text(hashes, "sha1Hash")), (sha256, Text(hashes, "sha256Hash")) })
            {
                if (string.IsNullOrEmpty(local) || string.IsNullOrEmpty(remote)) continue;
                // The comparison is case-insensitive, since the two sides may write hex in
                // different cases.
                if (!string.Equals(local, remote, StringComparison.OrdinalIgnoreCase))
                    throw new CloudException(Strings.Get("cloud.hash_mismatch", name));
                compared = true;
            }
        }

        return new UploadOutcome(name, size, compared);
    }

    /// <summary>
    /// A missing or non-string property reads as null.
    /// </summary>
    private static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
