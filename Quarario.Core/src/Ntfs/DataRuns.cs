using Quarario.Core.Model;

namespace Quarario.Core.Ntfs;

public static class DataRuns
{
    /// <summary>
    /// The file's bytes from <paramref name="offset"/>, walking its runs in order. Whole
    /// clusters are read, as a raw volume requires; sparse runs read as zeros. Shorter
    /// than <paramref name="count"/> where the runs end.
    /// </summary>
    public static byte[] Read(RawVolume volume, IReadOnlyList<DataRun> runs, long offset, int count, long clusterSize)
    {
        var data = new byte[count];
        var filled = 0;
        long runStart = 0;

        foreach (var run in runs)
        {
            if (filled == count) break;

            // The byte range this run covers within the file. Runs follow one another, so each
            // starts where the last ended.
            var runEnd = runStart + run.Length * clusterSize;
            var position = offset + filled;
            if (position < runEnd)
            {
                var within = position - runStart;
                var take = (int)Math.Min(count - filled, runEnd - position);
                // A sparse run copies nothing; its bytes stay zero from the allocation, and only
                // filled moves on.
                if (run.StartCluster is { } startCluster)
                {
                    // With 8-byte clusters, within 3 and take 10 read clusters 0 to 1 (16 bytes)
                    // and copy from byte 3.
                    var firstCluster = within / clusterSize;
                    var lastCluster = (within + take - 1) / clusterSize;
                    var clusters = new byte[(lastCluster - firstCluster + 1) * clusterSize];
                    volume.Read((startCluster + firstCluster) * clusterSize, clusters);
                    clusters.AsSpan((int)(within - firstCluster * clusterSize), take).CopyTo(data.AsSpan(filled));
                }

                filled += take;
            }

            runStart = runEnd;
        }

        return filled == count ? data : data[..filled];
    }
}
