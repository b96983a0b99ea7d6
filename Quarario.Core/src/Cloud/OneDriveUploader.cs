/*
 * Uploads an IRecoverySource to an upload URL in chunks of at most 10 MiB, reading each chunk into
 * one pooled buffer and passing it to SendChunkAsync, which returns either a completion result or
 * the next offset the server expects. While the server accepts chunks in order, SHA-1 and SHA-256
 * digests are built over the bytes sent. If the server asks for any other offset, the digests are
 * abandoned. On completion the length and the digests, or empty strings in their place, go to
 * OneDriveClient.Verify. NextStart reads the first start offset out of a nextExpectedRanges array,
 * and TryResumeAsync applies it to the body of a GET on the upload URL.
 */
using System.Net.Http.Json;
using Quarario.Core.Localization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Quarario.Core.Cloud;

public sealed partial class OneDriveUploader
{
    public const int ChunkBytes = 10 * 1024 * 1024;

    private const int MaxAttempts = 5;

    private readonly HttpClient _http;

    internal TimeSpan RetryDelay { get; init; }

    public async Task<UploadOutcome> UploadAsync(
        IRecoverySource source,
        string uploadUrl,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var total = source.Length;

        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var hashUsable = true;

        // Only the first ChunkBytes of the rented array are used, and the finally block returns it
        // on every exit path, including exceptions.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(ChunkBytes);
        try
        {
            long sent = 0;

            while (sent < total)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // For a 25 MiB source this yields chunks of 10, 10 and 5 MiB. The cast is safe
                // because the value never exceeds ChunkBytes.
                var length = (int)Math.Min(ChunkBytes, total - sent);
                var read = source.Read(sent, buffer.AsSpan(0, length));

                // A zero or negative read before sent reaches total means the source delivered
                // fewer bytes than its Length reported.
                if (read <= 0)
                {
                    throw new IOException(Strings.Get("read.interrupted"));
                }

                var (complete, nextStart) = await SendChunkAsync(
                    buffer, read, sent, total, uploadUrl, cancellationToken);

                if (complete is not null)
                {
                    // The final chunk is hashed before the digests are taken, so when no skip
                    // occurred they cover the whole source.
                    Feed(sha1, sha256, buffer, read, hashUsable);
                    progress?.Report(total);

                    return OneDriveClient.Verify(
                        complete.Value,
                        total,
                        hashUsable ? Convert.ToHexString(sha1.GetHashAndReset()) : "",
                        hashUsable ? Convert.ToHexString(sha256.GetHashAndReset()) : "");
                }

                // With sent 0, read 10485760 and a server that expects 10485760, the chunk counts
                // as accepted and is hashed.
                if (nextStart == sent + read)
                {
                    Feed(sha1, sha256, buffer, read, hashUsable);
                    sent = nextStart;
                }
                else if (nextStart == sent)
                {
                    // The server wants the same offset again, so the same range is reread and
                    // resent without a progress report.
                    continue;
                }
                else
                {
                    // A jump forward or back means the hashed bytes no longer form one contiguous
                    // prefix, so hashing stops for the rest of the upload.
                    hashUsable = false;
                    sent = nextStart;
                }

                progress?.Report(sent);
            }

            // Reached when every byte was sent but no chunk response reported completion.
            throw new CloudException(Strings.Get("cloud.incomplete"));
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static void Feed(
        IncrementalHash sha1, IncrementalHash sha256, byte[] buffer, int length, bool usable)
    {
        if (!usable)
        {
            return;
        }

        sha1.AppendData(buffer, 0, length);
        sha256.AppendData(buffer, 0, length);
    }

    private async Task<long?> TryResumeAsync(
        string uploadUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(uploadUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // The fallback of -1 lets a missing or unparsable range list become null.
            var next = NextStart(await response.Content.ReadAsStringAsync(cancellationToken), -1);
            return next < 0 ? null : next;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first non-empty entry whose text before any dash parses as a long wins. ["26-"] gives 26
    /// and ["100-199"] gives 100. Entries that do not parse are skipped. A missing array or invalid
    /// JSON returns fallback.
    /// </summary>
    internal static long NextStart(string body, long fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("nextExpectedRanges", out var ranges)
                || ranges.ValueKind != JsonValueKind.Array)
            {
                return fallback;
            }

            foreach (var entry in ranges.EnumerateArray())
            {
                var value = entry.GetString();
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                var dash = value.IndexOf('-');
                if (long.TryParse(dash < 0 ? value : value[..dash], out var start))
                {
                    return start;
                }
            }

            return fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
