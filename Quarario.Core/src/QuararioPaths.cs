namespace Quarario.Core;

/// <summary>Where Quarario keeps its per-user data.</summary>
public static class QuararioPaths
{
    /// <summary>A file of this name beside the program makes it portable: its data then stays beside it.</summary>
    private const string PortableMarker = "portable.txt";

    /// <summary>
    /// Checked on every access, not cached. The marker appearing or vanishing while running moves
    /// DataRoot and every path built on it.
    /// </summary>
    public static bool IsPortable => File.Exists(Path.Combine(AppContext.BaseDirectory, PortableMarker));

    public static string DataRoot => IsPortable
        ? Path.Combine(AppContext.BaseDirectory, "Data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarario");

    /// <summary>Job files the elevated helper picks up, and the result and cancel files beside them.</summary>
    public static string JobsRoot => Path.Combine(DataRoot, "jobs");
}
