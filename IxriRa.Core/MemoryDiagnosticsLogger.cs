using System.Runtime;

namespace IxriRa.Core;

/// <summary>
/// The diagnostics log of the document pipeline (ingestion, OCR, embedding).
///
/// <para>Every line carries the process's memory figures (managed heap, Large Object Heap,
/// working set) beside a tag, so a long run can be told apart from a hung one, and a memory
/// climb can be tied to the file or page that caused it.</para>
///
/// <para>Written to <c>logs\memory_diagnostics.log</c> in the data folder.  Logging never
/// throws: a diagnostics line is not worth failing a document for.</para>
/// </summary>
public sealed class MemoryDiagnosticsLogger
{
    public static MemoryDiagnosticsLogger Instance { get; } = new();

    /// <summary>Shortest gap between two <see cref="Sample"/> lines of the same tag.</summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>A log bigger than this at the first line of a session is moved aside.</summary>
    private const long RollBytes = 5 * 1024 * 1024;

    private readonly object _lock = new();
    private readonly Dictionary<string, long> _lastSampleAt = new(StringComparer.Ordinal);
    private bool _rolled;

    private MemoryDiagnosticsLogger() { }

    public void Warn(string message) => Write("WARN", message);

    /// <summary>One line that always lands: the start, end or turning point of a job.</summary>
    public void Checkpoint(string tag, string detail) => Write(tag, detail);

    /// <summary>
    /// A progress line that is dropped when the same tag was written less than
    /// <see cref="SampleInterval"/> ago — a few lines per second, never a line per file.
    /// </summary>
    public void Sample(string tag, string detail)
    {
        long now = Environment.TickCount64;
        lock (_lock)
        {
            // Throttling is per tag, so distinct tags never suppress each other, and each distinct
            // tag keeps one entry for the life of the process. TickCount64 is monotonic, so a
            // wall-clock change cannot stall or flood samples.
            if (_lastSampleAt.TryGetValue(tag, out long last) && now - last < (long)SampleInterval.TotalMilliseconds)
                return;
            // The stamp is recorded before writing, so a sample whose write fails still counts
            // against the interval.
            _lastSampleAt[tag] = now;
        }
        Write(tag, detail);
    }

    /// <summary>One rasterised page about to be OCRed, with the size of its BGRA bitmap.</summary>
    public void LogOcrPage(int page, int pageCount, int width, int height) =>
        Write("OCR_PAGE", $"page={page}/{pageCount} size={width}x{height} bitmap={Mb((long)width * height * 4)}");

    /// <summary>
    /// Compacts the Large Object Heap now (one blocking full collection), so the next file starts
    /// from a clean floor instead of a heap fragmented by the last file's page bitmaps.
    /// </summary>
    public void ForceLohCompaction(string reason)
    {
        long before = GC.GetTotalMemory(false);
        // CompactOnce applies only to the next blocking full collection and then reverts, so the
        // forced collection must come straight after it.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        Write("LOH_COMPACT", $"{reason} managed {Mb(before)} -> {Mb(GC.GetTotalMemory(false))}");
    }

    private void Write(string tag, string detail)
    {
        try
        {
            var gen = GC.GetGCMemoryInfo().GenerationInfo;
            // GenerationInfo lists gen0, gen1, gen2 and then the Large Object Heap at index 3. The
            // guard reports 0 if that entry is absent.
            long loh = gen.Length > 3 ? gen[3].SizeAfterBytes : 0;
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {tag} {detail}  " +
                          $"| managed={Mb(GC.GetTotalMemory(false))} loh={Mb(loh)} ws={Mb(Environment.WorkingSet)}" +
                          Environment.NewLine;

            string folder = Path.Combine(AppPaths.AppFolder, "logs");
            string path = Path.Combine(folder, "memory_diagnostics.log");
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                // The size check runs only for the first line this process writes. _rolled is set
                // first, so a failed move is not retried on every line. An earlier rolled file is
                // overwritten.
                if (!_rolled)
                {
                    _rolled = true;
                    if (File.Exists(path) && new FileInfo(path).Length > RollBytes)
                        File.Move(path, Path.Combine(folder, "memory_diagnostics.old.log"), overwrite: true);
                }
                File.AppendAllText(path, line);
            }
        }
        catch { /* log must never throw */ }
    }

    /// <summary>
    /// Sizes are in binary megabytes, so 16,000,000 bytes prints as 15.3MB.
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / (1024.0 * 1024.0):F1}MB";
}
