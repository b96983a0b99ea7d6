/*
 * Tests the encrypted token store, the login QR code, and reading a file's bytes from NTFS data
 * runs on a raw volume image. Token tests write through TokenStore in a temporary folder, then
 * inspect or damage the file on disk. The run tests share a 64-byte image and the Runs table, and
 * read it through MftRecoverySource or DataRuns.Read with 8-byte clusters.
 */
using Quarario.Core.Auth;
using Quarario.Core.Cloud;
using Quarario.Core.Model;
using Quarario.Core.Ntfs;

namespace Quarario.Tests;

public sealed class StorageTests
{
    [Fact]
    public void TokenStoreKeepsTheSessionEncryptedAndForgetsIt()
    {
        using var folder = new TempFolder();
        var store = new TokenStore(folder.File("session.dat"));
        store.Put(new StoredSession { AccessToken = "secret-access", RefreshToken = "r", ExpiresAt = 42, Name = "Ada" });

        // The access token must not appear as plain text in the file, yet reading it back gives
        // every field unchanged.
        Assert.DoesNotContain("secret-access", File.ReadAllText(folder.File("session.dat")));
        var read = store.Get()!;
        Assert.Equal(("secret-access", "r", 42L, "Ada"), (read.AccessToken, read.RefreshToken, read.ExpiresAt, read.Name));

        store.Forget();
        Assert.Null(store.Get());
        // Once the file is forgotten, a session over the store is anonymous.
        Assert.Equal(SessionStatus.Anonymous, new QuararioSession(store).Status());
    }

    [Fact]
    public void ChangedSessionFileLocksRatherThanSigningOut()
    {
        using var folder = new TempFolder();
        var store = new TokenStore(folder.File("session.dat"));
        store.Put(new StoredSession { AccessToken = "a" });
        var bytes = File.ReadAllBytes(folder.File("session.dat"));
        // Flipping the last byte corrupts the protected data. Get then throws instead of returning
        // null, the session reports Locked, and the file stays in place.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(folder.File("session.dat"), bytes);

        Assert.Throws<TokenProtectionUnavailableException>(store.Get);
        Assert.Equal(SessionStatus.Locked, new QuararioSession(store).Status());
        Assert.True(File.Exists(folder.File("session.dat")));
    }

    [Fact]
    public void LoginQrCodeIsAPngDataUri()
    {
        var uri = LoginQrCode.DataUri("https://hub.vendor.example/activate?user_code=BCDFGHJK");

        Assert.StartsWith("data:image/png;base64,", uri);
        // The bytes after the 22-character data URI prefix begin with the PNG signature. Blank
        // text gives an empty string instead of an image.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], Convert.FromBase64String(uri[22..])[..4]);
        Assert.Equal("", LoginQrCode.DataUri(" "));
    }

    // An image of 8 clusters of 8 bytes; byte i holds i. The file: clusters 2-3, a sparse cluster, cluster 6.
    private static readonly DataRun[] Runs = [new(2, 2), new(null, 1), new(6, 1)];

    private static RawVolume Image(TempFolder folder)
    {
        File.WriteAllBytes(folder.File("volume.img"), Enumerable.Range(0, 64).Select(i => (byte)i).ToArray());
        return new RawVolume(folder.File("volume.img"));
    }

    [Fact]
    public void MftRecoverySourceStreamsTheFileOffItsRuns()
    {
        using var folder = new TempFolder();
        using var volume = Image(folder);
        // The file is 30 bytes: clusters 2-3 give bytes 16 to 31, the sparse cluster gives 8
        // zeros, and the first 6 bytes of cluster 6 give 48 to 53. A read at offset 30 returns 0.
        using var source = new MftRecoverySource(volume, Runs, size: 30, clusterSize: 8);

        var buffer = new byte[40];
        Assert.Equal(30, source.Read(0, buffer));
        byte[] expected = [.. Enumerable.Range(16, 16).Select(i => (byte)i), .. new byte[8], 48, 49, 50, 51, 52, 53];
        Assert.Equal(expected, buffer[..30]);
        Assert.Equal(0, source.Read(30, buffer));
    }

    [Fact]
    public void DataRunsReadAcrossRunsAndStopWhereTheyEnd()
    {
        using var folder = new TempFolder();
        using var volume = Image(folder);

        // Offset 13 lands in cluster 3 at value 29, and a 5-byte read runs into the sparse run as
        // zeros. Offset 22 is 6 bytes into the sparse run, after which cluster 6 starts at 48.
        // Offset 30 is 6 bytes into cluster 6 (value 54), and a 10-byte request stops after 2
        // bytes because the runs end there.
        Assert.Equal([29, 30, 31, 0, 0], DataRuns.Read(volume, Runs, 13, 5, 8));
        Assert.Equal([0, 0, 48, 49], DataRuns.Read(volume, Runs, 22, 4, 8));
        Assert.Equal([54, 55], DataRuns.Read(volume, Runs, 30, 10, 8));
    }
}
