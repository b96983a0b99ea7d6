using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Quarario.Core.Auth;
using Quarario.Core.Cloud;
using Quarario.Core.Model;
using Quarario.Core.Ntfs;
using Quarario.Stubs;

namespace Quarario.Tests;

public sealed class CloudTests
{
    /// <summary>
    /// NextStart takes the start of the first non-empty entry in nextExpectedRanges, so the second
    /// case skips the empty entry and yields 12. It returns the given fallback, -1 here, when the
    /// field is missing, is not an array, or the body is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"nextExpectedRanges":["26-"]}""", 26)]
    [InlineData("""{"nextExpectedRanges":["", "12-55", "77-"]}""", 12)]
    [InlineData("""{"nextExpectedRanges":"12-"}""", -1)]
    [InlineData("""{}""", -1)]
    [InlineData("""<html>""", -1)]
    public void NextStartReadsTheFirstExpectedRange(string body, long expected)
    {
        Assert.Equal(expected, OneDriveUploader.NextStart(body, -1));
    }

    /// <summary>
    /// The raw hashes text is spliced inside the hashes object, so an empty string gives an item
    /// with no hashes at all.
    /// </summary>
    private static JsonElement Item(long size, string hashes) =>
        JsonSerializer.Deserialize<JsonElement>($$"""{"name":"a.jpg","size":{{size}},"file":{"hashes":{""" + hashes + "}}}");

    [Fact]
    public void VerifyComparesSizeAndHashes()
    {
        // Hashes are compared without regard to case: the item holds upper-case values and the
        // expected ones are lower-case.
        var item = Item(5, """ "sha1Hash":"ABCD","sha256Hash":"EF01" """);

        Assert.Equal(new UploadOutcome("a.jpg", 5, true), OneDriveClient.Verify(item, 5, "abcd", "ef01"));
        // A wrong size fails with the expected and arrived byte counts in the message. A wrong
        // hash fails with a message saying the file was not marked as recovered.
        var size = Assert.Throws<CloudException>(() => OneDriveClient.Verify(item, 6, "abcd", "ef01"));
        Assert.Equal("a.jpg did not upload completely (6 bytes expected, 5 arrived).", size.Message);
        var hash = Assert.Throws<CloudException>(() => OneDriveClient.Verify(item, 5, "abcd", "ef02"));
        Assert.Equal("The content of a.jpg did not match after upload; it was not marked as recovered.", hash.Message);
    }

    [Fact]
    public void VerifyWithNothingToCompareIsNotVerified()
    {
        // Empty expected hashes, or an item that carries no hashes, give an outcome marked not
        // verified rather than an exception.
        Assert.False(OneDriveClient.Verify(Item(5, """ "sha1Hash":"ABCD" """), 5, "", "").Verified);
        Assert.False(OneDriveClient.Verify(Item(5, ""), 5, "abcd", "ef01").Verified);
    }
}

public sealed class OneDriveTests
{
    [Fact]
    public async Task OneDriveConnectsRefreshesAndDisconnects()
    {
        using var folder = new TempFolder();
        var store = new TokenStore(folder.File("onedrive.dat"));
        var cloud = await SignIn.OneDriveAsync(new HttpClient(new MicrosoftStandIn()), store);
        Assert.Equal(new CloudStatus("connected", MicrosoftStandIn.AccountName, MicrosoftStandIn.AccountEmail), cloud.Status());

        var stored = store.Get()!;
        // An ExpiresAt of 0 marks the stored token as expired, which forces AccessTokenAsync to
        // refresh it. The refreshed token differs from the old one, and the account name is kept
        // in the store.
        stored.ExpiresAt = 0;
        store.Put(stored);
        var token = await cloud.AccessTokenAsync();
        Assert.Equal(TokenState.Ready, token.State);
        Assert.NotEqual(stored.AccessToken, token.Value);
        Assert.Equal(MicrosoftStandIn.AccountName, store.Get()!.Name);

        cloud.Disconnect();
        Assert.Equal(CloudStatus.Disconnected, cloud.Status());
        Assert.Equal(TokenState.SignedOut, (await cloud.AccessTokenAsync()).State);
    }

    [Fact]
    public async Task FailingProfileStillConnects()
    {
        using var folder = new TempFolder();
        var microsoft = new HttpClient(new MicrosoftStandIn());
        var graph = new HttpClient(new Scripted(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError)));

        var cloud = await SignIn.OneDriveAsync(microsoft, new TokenStore(folder.File("onedrive.dat")), graph);

        Assert.Equal(new CloudStatus("connected", null, null), cloud.Status());
    }

    [Fact]
    public async Task GatewayErrorPageDuringRefreshKeepsTheCurrentToken()
    {
        using var folder = new TempFolder();
        var store = new TokenStore(folder.File("onedrive.dat"));
        // The token expires within 60 seconds. The 502 page returned during refresh leaves the old
        // token in use rather than signing out.
        store.Put(new StoredSession { AccessToken = "old", RefreshToken = "r", ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60 });
        var microsoft = new HttpClient(new Scripted(_ => new HttpResponseMessage(HttpStatusCode.BadGateway)));

        var token = await new CloudSession(store, new MicrosoftAccount(microsoft), new OneDriveClient(microsoft)).AccessTokenAsync();

        Assert.Equal(new AccessToken(TokenState.Ready, "old"), token);
    }

    private static async Task<(MicrosoftStandIn Server, string UploadUrl)> UploadSessionAsync(TempFolder folder, string name)
    {
        var server = new MicrosoftStandIn();
        var microsoft = new HttpClient(server);
        var cloud = await SignIn.OneDriveAsync(microsoft, new TokenStore(folder.File("onedrive.dat")));
        return (server, await SignIn.UploadUrlAsync(microsoft, cloud, name));
    }

    [Fact]
    public async Task FileLargerThanAChunkArrivesWholeAndVerified()
    {
        using var folder = new TempFolder();
        // One chunk plus 1000 bytes forces two PUTs. Progress reports the bytes sent so far after
        // each PUT: ChunkBytes, then the full length.
        var bytes = RandomNumberGenerator.GetBytes(OneDriveUploader.ChunkBytes + 1000);
        File.WriteAllBytes(folder.File("photo.jpg"), bytes);
        var (server, uploadUrl) = await UploadSessionAsync(folder, "photo.jpg");
        var progress = new List<long>();

        using var source = new FileRecoverySource(folder.File("photo.jpg"));
        var outcome = await new OneDriveUploader(new HttpClient(server)).UploadAsync(source, uploadUrl, new SyncProgress(progress.Add));

        Assert.Equal(new UploadOutcome("photo.jpg", bytes.Length, true), outcome);
        Assert.Equal([OneDriveUploader.ChunkBytes, bytes.Length], progress);
    }

    [Fact]
    public async Task FailingChunkIsRetriedAndStillVerified()
    {
        using var folder = new TempFolder();
        var (server, uploadUrl) = await UploadSessionAsync(folder, "a.txt");
        var puts = 0;
        var flaky = new Scripted(request => request.Method == HttpMethod.Put && ++puts == 1
            ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null, server);

        // A zero RetryDelay keeps the retry from waiting.
        var uploader = new OneDriveUploader(new HttpClient(flaky)) { RetryDelay = TimeSpan.Zero };
        var outcome = await uploader.UploadAsync(new BytesRecoverySource("hello"u8.ToArray()), uploadUrl);

        Assert.Equal(new UploadOutcome("a.txt", 5, true), outcome);
        Assert.Equal(2, puts);
    }

    [Fact]
    public async Task ChunkTheServerAlreadyHasIsSkippedAndNotVerified()
    {
        var puts = 0;
        // The first reply says the server expects bytes from 6 onward, so the uploader resumes
        // there with Content-Range bytes 6-9/10 instead of resending from 0. Because bytes 0-5
        // were never sent, the outcome is not verified.
        var server = new Scripted(_ => ++puts == 1
            ? Scripted.Json(HttpStatusCode.Accepted, """{"nextExpectedRanges":["6-9"]}""")
            : Scripted.Json(HttpStatusCode.Created, """{"name":"a.txt","size":10,"file":{"hashes":{"sha1Hash":"00"}}}"""));

        var outcome = await new OneDriveUploader(new HttpClient(server)).UploadAsync(new BytesRecoverySource(new byte[10]), "https://upload.invalid/1");

        Assert.Equal(new UploadOutcome("a.txt", 10, false), outcome);
        Assert.Equal("bytes 6-9/10", server.Requests[1].Content!.Headers.ContentRange!.ToString());
    }

    /// <summary>
    /// A 507 fails at once with a free-space message. A 503 is retried until five PUTs have failed.
    /// A 403 is not retried, and its message carries the status and the response body.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InsufficientStorage, 1, "There is not enough free space in your OneDrive.")]
    [InlineData(HttpStatusCode.ServiceUnavailable, 5, "The upload could not be completed.")]
    [InlineData(HttpStatusCode.Forbidden, 1, "OneDrive refused the request (HTTP 403). denied")]
    public async Task FailedUploadSaysWhy(HttpStatusCode status, int puts, string message)
    {
        var server = new Scripted(_ => new HttpResponseMessage(status) { Content = new StringContent("denied") });
        var uploader = new OneDriveUploader(new HttpClient(server)) { RetryDelay = TimeSpan.Zero };

        var failed = await Assert.ThrowsAsync<CloudException>(() => uploader.UploadAsync(new BytesRecoverySource(new byte[10]), "https://upload.invalid/1"));

        Assert.Equal(message, failed.Message);
        Assert.Equal(puts, server.Requests.Count(request => request.Method == HttpMethod.Put));
    }

    [Fact]
    public async Task FileOffAnImageUploads()
    {
        using var folder = new TempFolder();
        // The image has 64 bytes where byte i holds i. With 8-byte clusters, the runs cover
        // clusters 5-6 and then cluster 1, and the 20-byte file is cut from those 24 bytes.
        var image = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(folder.File("volume.img"), image);
        var (server, uploadUrl) = await UploadSessionAsync(folder, "found.bin");

        using var volume = new RawVolume(folder.File("volume.img"));
        using var source = new MftRecoverySource(volume, [new DataRun(5, 2), new DataRun(1, 1)], 20, 8);
        var outcome = await new OneDriveUploader(new HttpClient(server)).UploadAsync(source, uploadUrl);

        Assert.Equal(new UploadOutcome("found.bin", 20, true), outcome);
    }
}
