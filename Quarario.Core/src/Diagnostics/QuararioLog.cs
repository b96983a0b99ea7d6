namespace Quarario.Core.Diagnostics;

/// <summary>
/// Tek bir düz metin günlük: her satır zaman damgası, düzey ve alanla. Destek paketi
/// onu olduğu gibi ekler.
/// </summary>
public static class QuararioLog
{
    private static readonly object Gate = new();

    /// <summary>Ayrıntılı günlük açık mı; destek paketi bunu da bildirir.</summary>
    public static bool VerboseEnabled { get; set; }

    /// <summary>Günlüğün ve destek paketlerinin klasörü; yoksa oluşturulur.</summary>
    public static string Directory
    {
        get
        {
            var directory = Path.Combine(QuararioPaths.DataRoot, "logs");
            // Created on every read, so the log path built from it always points into an existing
            // folder.
            System.IO.Directory.CreateDirectory(directory);
            return directory;
        }
    }

    private static string FilePath => Path.Combine(Directory, "quarario.log");

    public static void Info(string area, string message) => Append("INFO", area, message);

    public static void Warn(string area, string message) => Append("WARN", area, message);

    public static void Error(string area, string message) => Append("ERROR", area, message);

    /// <summary>Günlüğün tamamı; hiç yazılmadıysa boş.</summary>
    public static string ReadAll()
    {
        // Same gate as Append, so a read never overlaps a write made from this process.
        lock (Gate)
        {
            try
            {
                return File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }
    }

    private static void Append(string level, string area, string message)
    {
        lock (Gate)
        {
            try
            {
                // The level is padded to five characters so INFO and WARN line up with ERROR. The
                // time is local, with its UTC offset and milliseconds.
                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level,-5} [{area}] {message}{Environment.NewLine}");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Günlük yazılamadı; asıl işi durdurmak için sebep değil.
            }
        }
    }
}
