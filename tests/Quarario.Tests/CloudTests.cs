using System.Text.Json;
using Quarario.Core.Cloud;

namespace Quarario.Tests;

public sealed class CloudTests
{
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

    private static JsonElement Item(long size, string hashes) =>
        JsonSerializer.Deserialize<JsonElement>($$"""{"name":"a.jpg","size":{{size}},"file":{"hashes":{""" + hashes + "}}}");

    [Fact]
    public void VerifyComparesSizeAndHashes()
    {
        var item = Item(5, """ "sha1Hash":"ABCD","sha256Hash":"EF01" """);

        Assert.Equal(new UploadOutcome("a.jpg", 5, true), OneDriveClient.Verify(item, 5, "abcd", "ef01"));
        var size = Assert.Throws<CloudException>(() => OneDriveClient.Verify(item, 6, "abcd", "ef01"));
        Assert.Equal("a.jpg did not upload completely (6 bytes expected, 5 arrived).", size.Message);
        var hash = Assert.Throws<CloudException>(() => OneDriveClient.Verify(item, 5, "abcd", "ef02"));
        Assert.Equal("The content of a.jpg did not match after upload; it was not marked as recovered.", hash.Message);
    }

    [Fact]
    public void VerifyWithNothingToCompareIsNotVerified()
    {
        Assert.False(OneDriveClient.Verify(Item(5, """ "sha1Hash":"ABCD" """), 5, "", "").Verified);
        Assert.False(OneDriveClient.Verify(Item(5, ""), 5, "abcd", "ef01").Verified);
    }
}
