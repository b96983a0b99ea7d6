namespace Quarario.Core.Model;

/// <summary>One NTFS data run: where it starts on the volume, in clusters (null when sparse), and how many clusters it spans.</summary>
public readonly record struct DataRun(long? StartCluster, long Length);
