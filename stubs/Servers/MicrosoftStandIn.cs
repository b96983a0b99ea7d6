// STAND-IN for the Microsoft identity platform and OneDrive through Microsoft Graph. It
// serves only the routes Quarario.Core calls: device-code sign-in and refresh, /v1.0/me,
// createUploadSession, and resumable upload sessions that keep the bytes they are sent
// and compute the finished item's size and hashes from them.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace Quarario.Stubs;

public sealed class MicrosoftStandIn : DeviceFlowStandIn
{
    public const string AccountName = "Stand-in OneDrive";
    public const string AccountEmail = "onedrive@microsoft.invalid";

    private const string UploadPrefix = "/upload/";
    private readonly ConcurrentDictionary<string, UploadSession> _uploads = new();

    protected override HttpResponseMessage Answer(HttpRequestMessage request, byte[] body)
    {
        var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);
        var method = request.Method.Method;

        if (method == "POST" && path.EndsWith("/oauth2/v2.0/devicecode")) return BeginDeviceFlow(Root(request) + "/devicelogin");
        if (method == "POST" && path.EndsWith("/oauth2/v2.0/token")) return Token(body);
        if (method == "GET" && path == "/devicelogin") return Approve(request);

        if (path.StartsWith(UploadPrefix) && _uploads.TryGetValue(path[UploadPrefix.Length..], out var upload))
        {
            if (method == "PUT") return upload.Receive(request.Content?.Headers.ContentRange, body);
            if (method == "GET") return Json(HttpStatusCode.OK, new { nextExpectedRanges = new[] { upload.Received + "-" } });
        }

        if (path.StartsWith("/v1.0/me") && !Authorized(request)) return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        if (method == "GET" && path == "/v1.0/me") return Json(HttpStatusCode.OK, new { displayName = AccountName, mail = AccountEmail });
        if (method == "POST" && path.StartsWith("/v1.0/me/drive/root:/") && path.EndsWith(":/createUploadSession"))
        {
            // Opening the session is the caller's part, as with Graph; the item is named by its path.
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _uploads[id] = new UploadSession(Path.GetFileName(path[..^":/createUploadSession".Length]));
            return Json(HttpStatusCode.OK, new { uploadUrl = Root(request) + UploadPrefix + id });
        }

        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private sealed class UploadSession(string name)
    {
        private readonly MemoryStream _bytes = new();

        public long Received => _bytes.Length;

        public HttpResponseMessage Receive(System.Net.Http.Headers.ContentRangeHeaderValue? range, byte[] chunk)
        {
            lock (_bytes)
            {
                // Only the range that starts where the last one ended is taken.
                if (range is not { From: { } from, To: { } to, Length: { } total } || from != Received || to - from + 1 != chunk.Length)
                    return new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable);

                _bytes.Write(chunk);
                if (Received < total)
                    return Json(HttpStatusCode.Accepted, new { nextExpectedRanges = new[] { $"{Received}-{total - 1}" } });

                var all = _bytes.ToArray();
                return Json(HttpStatusCode.Created, new
                {
                    name,
                    size = all.Length,
                    file = new { hashes = new { sha1Hash = Convert.ToHexString(SHA1.HashData(all)), sha256Hash = Convert.ToHexString(SHA256.HashData(all)) } },
                });
            }
        }
    }
}
