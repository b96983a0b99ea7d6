/*
 * Three IRecoverySource implementations serve a file's bytes by absolute offset: from a file on
 * disk, from an in-memory array, and from NTFS data runs on a raw volume. Each one returns 0 for
 * an offset at or past Length. Otherwise it returns at most destination.Length bytes, and fewer
 * near the end.
 */
using Quarario.Core.Ntfs;
using Quarario.Core.Model;

namespace Quarario.Core.Cloud;

/// <summary>Streams a recovered file straight off disk for upload.</summary>
public sealed class FileRecoverySource : IRecoverySource
{
    private readonly FileStream _stream;

    public FileRecoverySource(string path)
    {
        // FileShare.ReadWrite lets the file open even while other handles hold it for writing.
        _stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    public long Length => _stream.Length;

    public int Read(long offset, Span<byte> destination)
    {
        if (offset >= _stream.Length)
        {
            return 0;
        }

        _stream.Seek(offset, SeekOrigin.Begin);

        var total = 0;
        // FileStream.Read may return fewer bytes than requested, so it is called in a loop.
        // Hitting end of file ends the loop early with a short count.
        while (total < destination.Length)
        {
            var read = _stream.Read(destination[total..]);
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>Serves bytes that already exist in memory.</summary>
public sealed class BytesRecoverySource : IRecoverySource
{
    private readonly byte[] _data;

    public BytesRecoverySource(byte[] data) => _data = data;

    public long Length => _data.Length;

    public int Read(long offset, Span<byte> destination)
    {
        if (offset >= _data.Length)
        {
            return 0;
        }

        // With 25 bytes of data, offset 20 and a 10-byte destination, count is 5. The int cast of
        // offset holds because offset is below the array length.
        var count = (int)Math.Min(destination.Length, _data.Length - offset);
        _data.AsSpan((int)offset, count).CopyTo(destination);
        return count;
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Streams a recovered file straight off an MFT run list, so a large file never has
/// to be staged in memory before it can be uploaded.
/// </summary>
public sealed class MftRecoverySource : IRecoverySource
{
    private readonly RawVolume _volume;

    private readonly IReadOnlyList<DataRun> _runs;

    private readonly long _length;

    private readonly long _clusterSize;

    public MftRecoverySource(
        RawVolume volume, IReadOnlyList<DataRun> runs, long size, long clusterSize)
    {
        _volume = volume;
        _runs = runs;
        _length = size;
        _clusterSize = clusterSize;
    }

    public long Length => _length;

    public int Read(long offset, Span<byte> destination)
    {
        if (offset >= _length)
        {
            return 0;
        }

        // The request is capped at the logical size, so the slack past the file's end in its last
        // cluster is never asked for.
        var count = (int)Math.Min(destination.Length, _length - offset);
        var data = DataRuns.Read(_volume, _runs, offset, count, _clusterSize);
        data.CopyTo(destination);
        // The count returned is the length DataRuns.Read produced, which the caller compares
        // against what it expected.
        return data.Length;
    }

    public void Dispose()
    {
    }
}
