namespace IxriRa.Core;

/// <summary>
/// Outcome of the pre-decrypt integrity pass on a database file. A clean file
/// yields the ordinary report (<c>Healthy</c>, <c>QuickCheck "ok"</c>,
/// <c>Action</c> <c>none</c>); when the file was damaged, <c>Notice</c> is
/// filled with everything the repair actually did so the caller/banner can
/// be honest about it — the transparency contract. Plain class so it
/// serializes with <c>System.Text.Json</c> for the <c>--health --json</c>
/// line and reads naturally from C# too.
/// </summary>
public sealed class HealthReport
{
    /// <summary>True when the file was openable and schema-current on exit.</summary>
    public bool Healthy { get; set; }
    /// <summary><c>ok</c> for a clean file; otherwise the first
    /// <c>PRAGMA quick_check</c> result row (<c>malformed</c>, …).</summary>
    public string QuickCheck { get; set; } = "ok";
    /// <summary>
    /// Printed by ToString with a "v" prefix.
    /// </summary>
    public long SchemaVersion { get; set; }
    /// <summary><c>none</c> for a clean file; otherwise the repair action taken.</summary>
    public string Action { get; set; } = "none";
    /// <summary>
    /// Null for a clean file. It is filled only when a repair ran, so a banner can say exactly what
    /// was done.
    /// </summary>
    public RecoveryNotice? Notice { get; set; }
    public string? Detail { get; set; }

    /// <summary>
    /// One-line form, for example "Healthy=True quick_check=ok schema=v7 action=none". Detail
    /// follows a dash only when it is set.
    /// </summary>
    public override string ToString() =>
        $"Healthy={Healthy} quick_check={QuickCheck} schema=v{SchemaVersion} action={Action}" +
        (Detail is null ? "" : " — " + Detail);
}
