using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Quarario.Core;
using Quarario.Core.Diagnostics;
using Quarario.Core.Elevation;
using Quarario.Core.Localization;

namespace Quarario.App.Bridge;

/// <summary>
/// Bridges the unprivileged UI to the elevated helper process
/// (<c>--elevated-job</c>): it serializes a job,
/// launches Quarario under UAC,
/// polls the result file while forwarding progress, and cleans up.
/// </summary>
public sealed class ElevatedRunner
{
    /// <summary>The shared filesystem-rendezvous directory — the same one the helper polls.</summary>
    private static string JobDirectory => QuararioPaths.JobsRoot;

    /// <summary>
    /// Runs one job in the elevated helper and resolves with its raw result <c>data</c> element.
    /// Progress frames (percent) are
    /// forwarded to <paramref name="onProgress"/>. Throws <see cref="ElevationDeclinedException"/>
    /// when the user declines UAC, <see cref="OperationCanceledException"/> on cancellation, and a
    /// <see cref="InvalidOperationException"/> whose message is user-presentable on a helper error.
    /// </summary>
    public async Task<JsonElement> RunAsync(
        object job, Action<string> onProgress, CancellationToken cancellationToken = default)
    {
        // The helper is handed only a path, so the directory must exist before the job file is
        // written.
        Directory.CreateDirectory(JobDirectory);

        // A fresh GUID per job keeps concurrent runs from sharing job, result or cancel files,
        // which are all named from this path.
        var jobPath = Path.Combine(JobDirectory, $"{Guid.NewGuid():N}.json");
        var resultPath = JobFile.ResultPath(jobPath);
        var cancelPath = JobFile.CancelPath(jobPath);

        // Written before the helper starts, since the helper reads the job from this file alone.
        await File.WriteAllTextAsync(jobPath, JsonSerializer.Serialize(job, BridgeJson.Options), cancellationToken);
        try
        {
            onProgress(Strings.Get("elevation.prompt"));
            QuararioLog.Info("elevation", $"Yükseltilmiş iş başlatılıyor: {Path.GetFileName(jobPath)}");
            // Disposing the Process releases only this side's handle; it does not stop the helper.
            using var process = StartElevated(jobPath);
            QuararioLog.Info("elevation", $"Yardımcı süreç başladı (pid {process.Id}).");
            onProgress(Strings.Get("elevation.started"));
            return await WaitForResultAsync(process, resultPath, cancelPath, onProgress, cancellationToken);
        }
        finally
        {
            TryDelete(jobPath);
            TryDelete(resultPath);
            // On cancel the file stays: the helper polls for it, and only then stops.
            if (!cancellationToken.IsCancellationRequested) TryDelete(cancelPath);
        }
    }

    private static Process StartElevated(string jobPath)
    {
        var exe = Environment.ProcessPath
                  ?? throw new FileNotFoundException(Strings.Get("elevation.self_path"));
        // Verb only takes effect with UseShellExecute; ArgumentList quotes a job path that
        // contains spaces.
        var startInfo = new ProcessStartInfo
        {
            FileName = exe,
            ArgumentList = { "--elevated-job", jobPath },
            UseShellExecute = true,
            Verb = "runas", // triggers the UAC prompt
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            return Process.Start(startInfo)
                   ?? throw new InvalidOperationException(Strings.Get("elevation.start_failed"));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This native code is the one logged as the user declining the prompt. A distinct
            // exception lets callers tell it apart from a launch failure.
            QuararioLog.Info("elevation", "Kullanıcı UAC penceresinde reddetti (1223).");
            throw new ElevationDeclinedException();
        }
    }

    private static async Task<JsonElement> WaitForResultAsync(
        Process process, string resultPath, string cancelPath,
        Action<string> onProgress, CancellationToken cancellationToken)
    {
        // Starts below any real percent, so the first running frame is forwarded even at 0.
        var lastPercent = -1;
        // Used only for the lifetime shown in the exit log.
        var startedAt = DateTime.Now;
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                TryWriteCancel(cancelPath); // cooperative cancel
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Read before the exit check on every tick, so a result already on disk wins over the
            // process having ended.
            var result = TryReadResult(resultPath);
            var status = result is { } r && r.TryGetProperty("status", out var s) ? s.GetString() : null;
            if (status == "done")
            {
                QuararioLog.Info("elevation", "Yükseltilmiş iş tamamlandı.");
                // A done result must carry data; GetProperty throws if it is absent.
                return result!.Value.GetProperty("data");
            }

            if (status == "error")
            {
                var message = result is { } fail && fail.TryGetProperty("message", out var m)
                    ? m.GetString() ?? Strings.Get("elevation.unknown_error")
                    : Strings.Get("elevation.unknown_error");
                QuararioLog.Error("elevation", $"Yükseltilmiş iş hata döndürdü: {message}");
                throw new InvalidOperationException(message);
            }

            if (status == "running" && result is { } running)
                Report(running, onProgress, ref lastPercent);

            if (process.HasExited)
            {
                // The file may have been written in the same instant the process exited.
                await Task.Delay(400, cancellationToken);
                var last = TryReadResult(resultPath);
                var lastStatus = last is { } l && l.TryGetProperty("status", out var ls) ? ls.GetString() : null;
                if (lastStatus == "done") return last!.Value.GetProperty("data");
                if (lastStatus == "error")
                {
                    var message = last is { } fail && fail.TryGetProperty("message", out var m)
                        ? m.GetString() ?? Strings.Get("elevation.unknown_error")
                        : Strings.Get("elevation.unknown_error");
                    throw new InvalidOperationException(message);
                }
                // Records exit code, lifetime and whether any result file existed. This separates
                // a helper that never wrote from one that stopped mid-job.
                QuararioLog.Error("elevation",
                    $"Yardımcı süreç sonuç yazmadan kapandı · çıkış kodu {process.ExitCode} · " +
                    $"yaşadığı süre {(DateTime.Now - startedAt).TotalSeconds:F1} sn · " +
                    $"sonuç dosyası {(File.Exists(resultPath) ? "var, durum '" + (lastStatus ?? "?") + "'" : "hiç yazılmadı")}");
                throw new InvalidOperationException(Strings.Get("elevation.died", process.ExitCode));
            }

            // A cancel ends the wait without throwing, so the loop's top writes the cancel file first.
            await Task.WhenAny(Task.Delay(500, cancellationToken));
        }
    }

    private static void Report(JsonElement result, Action<string> onProgress, ref int lastPercent)
    {
        var percent = result.TryGetProperty("percent", out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetInt32()
            : 0;

        // Only forward on change.
        if (percent == lastPercent) return;
        // found is forwarded only alongside a percent change; a new found count at the same
        // percent is not reported.
        lastPercent = percent;

        var found = result.TryGetProperty("found", out var f) && f.ValueKind == JsonValueKind.Number
            ? f.GetInt32()
            : 0;
        onProgress(Strings.Get("elevation.progress", percent, found));
    }

    /// <summary>
    /// Reads the helper's result file, tolerating mid-write races: a read can briefly observe
    /// a truncated file.
    /// </summary>
    private static JsonElement? TryReadResult(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // The clone outlives the document, which is disposed when this method returns.
            return doc.RootElement.Clone();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null; // partially written — try again on the next tick
        }
    }

    private static void TryWriteCancel(string path)
    {
        try
        {
            // Created only once, because its existence is what the helper polls for; later ticks
            // leave it alone.
            if (!File.Exists(path)) File.WriteAllText(path, "1");
        }
        catch (IOException) { /* helper already gone — nothing left to cancel */ }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* best effort */ }
    }
}
