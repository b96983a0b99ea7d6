using System.Net.Http.Headers;
using System.Text.Json;
using Quarario.Core.Localization;

namespace Quarario.Core.Cloud;

public sealed partial class OneDriveUploader
{
    public OneDriveUploader(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // The wait between failed attempts; the number of attempts is bounded by MaxAttempts.
        RetryDelay = TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// PUTs one chunk. Returns the driveItem once the upload is complete, else where the
    /// server expects the next byte. A failing server or connection is retried after
    /// asking the session where it stands.
    /// </summary>
    private async Task<(JsonElement? Complete, long NextStart)> SendChunkAsync(
        byte[] buffer, int length, long start, long total, string uploadUrl, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // No Authorization header: the upload URL carries its own.
                using var content = new ByteArrayContent(buffer, 0, length);
                // The Content-Range end is inclusive: start 0 with length 327680 gives bytes
                // 0-327679/total.
                content.Headers.ContentRange = new ContentRangeHeaderValue(start, start + length - 1, total);
                using var response = await _http.PutAsync(uploadUrl, content, cancellationToken);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                var status = (int)response.StatusCode;

                // The last chunk returns the item, and total as the next start marks the upload
                // done.
                if (status is 200 or 201) return (JsonSerializer.Deserialize<JsonElement>(body), total);
                // The chunk was accepted but the upload is not complete; the next offset is read
                // from the body.
                if (status == 202) return (null, NextStart(body, start + length));
                if (status == 507) throw new CloudException(Strings.Get("cloud.out_of_space"));
                // A 4xx other than 429 is final, while 429, 5xx and connection failures fall
                // through to the retry.
                if (status < 500 && status != 429) throw new CloudException(Strings.Get("cloud.rejected", status, body));
            }
            catch (HttpRequestException)
            {
                // No connection: retried like a failing server.
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timed out: the same.
            }

            if (attempt >= MaxAttempts) throw new CloudException(Strings.Get("cloud.incomplete"));
            await Task.Delay(RetryDelay, cancellationToken);

            // The chunk may have arrived even though the answer did not.
            var resumed = await TryResumeAsync(uploadUrl, cancellationToken);
            // If the session has already moved past start, the upload continues from there;
            // otherwise the same chunk is sent again.
            if (resumed is { } next && next != start) return (null, next);
        }
    }
}
