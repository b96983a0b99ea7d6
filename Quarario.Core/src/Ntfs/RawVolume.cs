using Microsoft.Win32.SafeHandles;

namespace Quarario.Core.Ntfs;

/// <summary>
/// A volume opened for raw reading by its path: <c>\\.\C:</c> on Windows, or a disk
/// image file anywhere. Reads go straight to the handle at the offset given.
/// </summary>
public sealed class RawVolume : IDisposable
{
    private readonly SafeFileHandle _handle;

    public RawVolume(string path)
    {
        // ReadWrite sharing lets the volume or image stay open for writing elsewhere while it is
        // read here.
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    /// <summary>Fills <paramref name="destination"/> from <paramref name="offset"/>; returns the bytes read, short at the end.</summary>
    public int Read(long offset, Span<byte> destination)
    {
        var total = 0;
        // RandomAccess.Read may return fewer bytes than asked, so this loops until the span is
        // full or a read returns nothing.
        while (total < destination.Length)
        {
            var read = RandomAccess.Read(_handle, destination[total..], offset + total);
            if (read <= 0) break;
            total += read;
        }

        return total;
    }

    public void Dispose() => _handle.Dispose();
}
