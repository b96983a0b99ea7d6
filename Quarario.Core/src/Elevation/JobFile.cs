namespace Quarario.Core.Elevation;

/// <summary>The files the UI and the elevated helper exchange beside one job file.</summary>
public static class JobFile
{
    /// <summary>Where the helper writes the job's status, progress and result.</summary>
    public static string ResultPath(string jobPath) => Path.ChangeExtension(jobPath, ".result.json");

    /// <summary>Its presence asks the helper to stop.</summary>
    public static string CancelPath(string jobPath) => Path.ChangeExtension(jobPath, ".cancel");
}
