using System.Collections.Generic;

namespace IxriRa.Core;

/// <summary>
/// What the document-link checkup found.
/// </summary>
public sealed class DocumentLinkReport
{
    /// <summary>Did the pass actually look. False when it could not — the
    /// outcome says why, and it is not a verdict the vault is fine.</summary>
    public bool Completed { get; set; }

    /// <summary>
    /// Counters start at zero, so a pass that did not run can read as zero documents. Check
    /// Completed before trusting them.
    /// </summary>
    public int Total { get; set; }
    public int Reachable { get; set; }
    public int Remapped { get; set; }
    public int Unreachable { get; set; }

    /// <summary>"ok", or the reason the pass did not run.</summary>
    public string Outcome { get; set; } = "ok";

    /// <summary>The line a help button prints when the pass could not run.</summary>
    public string? Detail { get; set; }

    /// <summary>Sample of what was rewritten.</summary>
    public List<string> Mappings { get; set; } = new();

    /// <summary>Sample of the stored paths nothing reachable answers for.</summary>
    public List<string> SampleUnreachable { get; set; } = new();

    public override string ToString()
    {
        // Only Mappings are appended, and only when there are some. Completed, Detail and the
        // unreachable sample never appear in this line.
        return $"documents={Total} reachable={Reachable} remapped={Remapped} unreachable={Unreachable} outcome={Outcome}"
            + (Mappings.Count == 0
                ? ""
                : " [" + string.Join("; ", Mappings) + "]");
    }
}
