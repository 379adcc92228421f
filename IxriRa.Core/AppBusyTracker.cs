namespace IxriRa.Core;

/// <summary>
/// Which long jobs are running right now (OCR, a backup, a backup copy), so an update is not
/// applied under their feet.
///
/// A job holds its reason for as long as the handle from <see cref="Begin"/> is not disposed;
/// <see cref="Blockers"/> is what <c>UpdateScheduling.Decide</c> receives.
/// </summary>
public static class AppBusyTracker
{
    private static readonly object _lock = new();
    /// <summary>
    /// Counts are kept per reason, so two jobs of the same kind can overlap and the reason stays a
    /// blocker until both handles are disposed. Keys ignore case, so "OCR" and "ocr" share one
    /// count.
    /// </summary>
    private static readonly Dictionary<string, int> _active = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Marks <paramref name="reason"/> as running until the handle is disposed.</summary>
    public static IDisposable Begin(string reason)
    {
        lock (_lock)
        {
            _active[reason] = _active.TryGetValue(reason, out int n) ? n + 1 : 1;
        }
        return new Handle(reason);
    }

    /// <summary>The reasons running at this moment, once each.</summary>
    public static IEnumerable<string> Blockers()
    {
        // The keys are copied under the lock, so a caller can enumerate them while jobs begin and
        // end.
        lock (_lock) return _active.Keys.ToArray();
    }

    private static void End(string reason)
    {
        lock (_lock)
        {
            // A reason that is no longer held is ignored, so a count never drops below zero.
            if (!_active.TryGetValue(reason, out int n)) return;
            if (n <= 1) _active.Remove(reason);
            else _active[reason] = n - 1;
        }
    }

    private sealed class Handle(string reason) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose must not end another holder's hold on the same reason.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) End(reason);
        }
    }
}
