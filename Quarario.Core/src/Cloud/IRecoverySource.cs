namespace Quarario.Core.Cloud;

/// <summary>The bytes of one recovered file, read at any offset, for upload.</summary>
public interface IRecoverySource : IDisposable
{
    /// <summary>
    /// Total byte count; reads past it return 0.
    /// </summary>
    long Length { get; }

    /// <summary>Fills <paramref name="destination"/> from <paramref name="offset"/>; returns the bytes read, 0 at the end.</summary>
    int Read(long offset, Span<byte> destination);
}
